using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;

namespace PRILERO.Core.Interface
{
 /// <summary>
 /// Data, never a drawing surface: the working copy of one chest's rule that the rule page edits.
 /// </summary>
 public sealed class RuleEditState
 {
  public RuleEditState() { }

  public int Priority { get; set; }

  /// <summary>How many parts of the loaded rule the page has no control for.</summary>
  public int HiddenParts { get; private set; }

  /// <summary>Whether the state holds a rule loaded from a chest.</summary>
  public bool Stored { get; private set; }

  /// <summary>Category words the taxonomy doesn't know — kept to be given back on save.</summary>
  public SortedSet<string> Unknown { get; } = new SortedSet<string>(StringComparer.Ordinal);

  /// <summary>
  /// Ordinal sets keep a stable order and are case-sensitive, so "Wood" and "wood" stay apart.
  /// </summary>
  public SortedSet<string> Categories { get; } = new SortedSet<string>(StringComparer.Ordinal);

  public SortedSet<string> Includes { get; } = new SortedSet<string>(StringComparer.Ordinal);
  public SortedSet<string> Excludes { get; } = new SortedSet<string>(StringComparer.Ordinal);

  /// <summary>Named filters, each to the values chosen for it.</summary>
  public SortedDictionary<string, SortedSet<string>> Filters { get; } = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);

  /// <summary>
  /// Kept from the loaded rule and handed back unchanged by Edit. Only Clear and Load reset it.
  /// </summary>
  private IReadOnlyDictionary<string, IReadOnlyList<string>> editedFilters = new Dictionary<string, IReadOnlyList<string>>();

  public void Clear()
  {
   Categories.Clear();
   Includes.Clear();
   Excludes.Clear();
   Unknown.Clear();
   Filters.Clear();
   Priority = 0;
   HiddenParts = 0;
   editedFilters = new Dictionary<string, IReadOnlyList<string>>();
   Stored = false;
  }

  public void Load(ChestRules rules)
  {
   if (rules == null)
    throw new ArgumentNullException(nameof(rules));

   // Clear resets Stored to false, so Stored is set only after it.
   Clear();
   Stored = true;

   var edit = ChestRuleEdit.From(rules, true);
   Categories.UnionWith(edit.Categories);
   Includes.UnionWith(edit.Includes);
   Excludes.UnionWith(edit.Excludes);
   foreach (var filter in edit.Filters)
    Filters.Add(filter.Key, new SortedSet<string>(filter.Value, StringComparer.Ordinal));

   //   An "upgraded" filter is edited as the quality levels it stands for.
   if (Filters.TryGetValue("upgraded", out var upgraded))
   {
    Filters.Remove("upgraded");
    if (!Filters.TryGetValue("quality", out var quality))
     Filters.Add("quality", quality = new SortedSet<string>(StringComparer.Ordinal));

    quality.UnionWith(ClassificationFilters.LevelsFor(upgraded));
    // When "upgraded" maps to no levels and there was no quality filter, the empty dimension is
    // dropped. ToggleFilter and RemoveFilterValue likewise never leave a dimension with no values.
    if (quality.Count == 0)
     Filters.Remove("quality");
   }

   editedFilters = edit.EditedFilters;
   Priority = edit.Priority ?? 0;
   HiddenParts = edit.HiddenParts;
   Unknown.UnionWith(edit.UnknownCategories);
  }

  /// <summary>Replaces the rule with a copied one; a category the taxonomy doesn't know is kept as unknown.</summary>
  public void Paste(RuleCopy copy, ClassificationTaxonomy taxonomy)
  {
   if (copy == null)
    throw new ArgumentNullException(nameof(copy));
   if (taxonomy == null)
    throw new ArgumentNullException(nameof(taxonomy));

   // Stored, HiddenParts and the edited filters are left as loaded, so they still describe the
   // chest being pasted into.
   Categories.Clear();
   Includes.Clear();
   Excludes.Clear();
   Unknown.Clear();
   Filters.Clear();

   // Categories are sorted against this taxonomy, so a word the source knew may land in Unknown
   // here.
   foreach (var id in copy.Categories)
    (taxonomy.Categories.ContainsKey(id) ? Categories : Unknown).Add(id);

   // A copied unknown word that is a known category here stays only in Categories, never in both.
   Unknown.UnionWith(copy.Unknown.Where(x => !Categories.Contains(x)));
   Includes.UnionWith(copy.Includes);
   Excludes.UnionWith(copy.Excludes);
   foreach (var filter in copy.Filters)
    Filters.Add(filter.Key, new SortedSet<string>(filter.Value, StringComparer.Ordinal));

   Priority = copy.Priority;
  }

  public void ToggleFilter(string dimension, string value)
  {
   if (!Filters.TryGetValue(dimension, out var values))
    Filters.Add(dimension, values = new SortedSet<string>(StringComparer.Ordinal));

   // Remove reports false when the value was absent, so one call either adds or takes off.
   if (!values.Remove(value))
    values.Add(value);

   if (values.Count == 0)
    Filters.Remove(dimension);
  }

  public void RemoveFilter(string dimension) => Filters.Remove(dimension);

  public void RemoveFilterValue(string dimension, string value)
  {
   if (Filters.TryGetValue(dimension, out var values) && values.Remove(value) && values.Count == 0)
    Filters.Remove(dimension);
  }

  public void RemoveUnknown(string id) => Unknown.Remove(id);

  public void ToggleCategory(ClassificationTaxonomy taxonomy, string id)
  {
   var toggled = CategorySelection.Toggle(taxonomy, Categories, id);
   // The property has no setter, so its contents are replaced in place.
   Categories.Clear();
   Categories.UnionWith(toggled);
  }

  /// <summary>Puts a word on the always or never list, taking it off the other; a word already there is taken off.</summary>
  public void Choose(string prefab, bool always)
  {
   // A word is never on both lists: adding it to one takes it off the other.
   var list = always ? Includes : Excludes;
   var other = always ? Excludes : Includes;

   if (!list.Remove(prefab))
   {
    list.Add(prefab);
    other.Remove(prefab);
   }
  }

  /// <summary>Puts every word on the always list, taking each off the never list.</summary>
  public void AcceptAll(IEnumerable<string> prefabs)
  {
   if (prefabs == null)
    throw new ArgumentNullException(nameof(prefabs));

   foreach (var prefab in prefabs)
   {
    // Already-listed words stay put, and none is toggled off as Choose would.
    Includes.Add(prefab);
    Excludes.Remove(prefab);
   }
  }

  /// <summary>The named filters no control knows.</summary>
  public IReadOnlyList<string> UnknownFilters =>
   Filters.Keys.Where(x => !ClassificationFilters.IsKnown(x)).ToArray();

  /// <summary>The values of known filters that no control offers.</summary>
  public IReadOnlyList<(string, string)> UnknownFilterValues =>
   Filters.Where(x => ClassificationFilters.IsKnown(x.Key))
    .SelectMany(x => x.Value.Where(v => !ClassificationFilters.IsKnownRuleValue(x.Key, v)).Select(v => (x.Key, v)))
    .ToArray();

  /// <summary>The rule as an edit to save.</summary>
  public ChestRuleEdit Edit() =>
   new ChestRuleEdit(Categories, Includes, Excludes, Unknown, Priority,
    Filters.Select(x => new KeyValuePair<string, IEnumerable<string>>(x.Key, x.Value)).ToArray(),
    editedFilters.Select(x => new KeyValuePair<string, IEnumerable<string>>(x.Key, x.Value)).ToArray());
 }

 /// <summary>What Undo persists about one screen's last apply — its own named fields, not a hashtable of them.</summary>
 public sealed class RuleUndo
 {
  public string Before { get; }
  public string After { get; }
  public bool Redo { get; }

  internal RuleUndo(string before, string after, bool redo)
  {
   Before = before;
   After = after;
   Redo = redo;
  }
 }
}
