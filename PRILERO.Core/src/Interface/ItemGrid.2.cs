using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface;

/// <summary>The per-rule item grid's section; rows are ordered by it. Values are meaningful and must not be renumbered.</summary>
public enum GridSection { Found, Marked, Everything, Also }

/// <summary>A row's explicit per-item mark; None defers to the item's categories.</summary>
public enum GridMark { None, Always, Never }

/// <summary>One candidate row: a catalogue item, or a player mark for a name the catalogue does not hold.</summary>
public sealed class GridEntry
{
    public string Prefab { get; }
    /// <summary>The one row's displayed name (over every combined copy's).</summary>
    public string Name { get; }
    public GridSection Section { get; }
    public GridMark Mark { get; }
    public bool Taken { get; }
    public IReadOnlyList<string> Copies { get; }
    internal GridEntry(string prefab, string name, GridSection section, GridMark mark, bool taken, IReadOnlyList<string>? copies = null)
    {
        Prefab = prefab;
        Name = name;
        Section = section;
        Mark = mark;
        Taken = taken;
        Copies = copies ?? new[] { prefab };
    }
}

/// <summary>A catalogue item as presented to the grid: its name, its classification and whether the catalogue lists it.</summary>
public sealed class GridSource
{
    public string Prefab { get; }
    public string Name { get; }
    public ClassificationResult Item { get; }
    /// <summary>False for an item that is not catalogued: it never shows in the Everything or Also sections.</summary>
    public bool Listed { get; }
    /// <summary>The item's description, when there is one.</summary>
    public string Look { get; }
    /// <summary>Preferred first among copies that share one row.</summary>
    public bool Preferred { get; }

    public GridSource(string prefab, string name, ClassificationResult item, bool listed = true, string look = null, bool preferred = false)
    {
        Prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
        Name = string.IsNullOrEmpty(name) ? prefab : name;
        Item = item;
        Listed = listed;
        Look = look;
        Preferred = preferred;
    }
}

/// <summary>
/// Rows of the per-rule item selector. One plan: <see cref="Build"/>.
/// </summary>
public static class ItemGrid
{
    /// <summary>
    /// Caps how many catalogue items are read, so a huge catalogue cannot stall the grid build.
    /// </summary>
    public const int MaximumItems = 8192;

    public static IReadOnlyList<GridEntry> Build(
        IEnumerable<GridSource> catalog, IReadOnlyCollection<string> categories,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? filters,
        IReadOnlyCollection<string>? includes, IReadOnlyCollection<string>? excludes, IReadOnlyCollection<string>? here,
        string? query = null, Func<ClassificationResult, string, bool>? canHave = null)
    {
        if (catalog == null) throw new ArgumentNullException(nameof(catalog));
        var want = new HashSet<string>(includes ?? Array.Empty<string>(), StringComparer.Ordinal);
        var dont = new HashSet<string>(excludes ?? Array.Empty<string>(), StringComparer.Ordinal);
        var spot = new HashSet<string>(here ?? Array.Empty<string>(), StringComparer.Ordinal);
        var text = (query ?? "").Trim();
        var collected = new List<GridEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var known = new Dictionary<string, GridSource>(StringComparer.Ordinal);
        foreach (var option in ClassificationValidation.Bounded(catalog, MaximumItems))
        {
            // Null sources and repeated prefabs are skipped; the first copy of a prefab wins.
            if (option == null || !seen.Add(option.Prefab)) continue;
            known[option.Prefab] = option;
            var matches = option.Item != null && Takes(option.Item, categories, filters, canHave);
            var mark = want.Contains(option.Prefab) ? GridMark.Always : dont.Contains(option.Prefab) ? GridMark.Never : GridMark.None;
            // Section order of precedence: present here, then a mark that disagrees with the rule,
            // then taken by the rule, then the rest.
            var section = spot.Contains(option.Prefab) ? GridSection.Found : mark != GridMark.None && !matches ? GridSection.Marked : matches ? GridSection.Everything : GridSection.Also;
            // With a query every section is filtered by it; without one, Also rows are dropped,
            // so they show only when searched for.
            if (text.Length != 0 ? !Matches(option, text) : section == GridSection.Also) continue;
            // Uncatalogued items show only when they are found here or marked.
            if (!option.Listed && (section == GridSection.Also || section == GridSection.Everything)) continue;
            // A row is ticked when marked Always, or unmarked and taken by its categories; Never
            // always unticks.
            var ticked = mark == GridMark.Always || (mark == GridMark.None && matches);
            collected.Add(new GridEntry(option.Prefab, option.Name, section, mark, ticked));
        }
        // Marks and found names the catalogue lacks still get a row, named by their prefab; seen
        // stops repeats of catalogue rows.
        foreach (var prefab in want.Concat(dont).Concat(spot))
        {
            if (!seen.Add(prefab)) continue;
            // These rows have no display name, so the query is matched against the prefab alone.
            if (text.Length != 0 && prefab.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var mark = want.Contains(prefab) ? GridMark.Always : dont.Contains(prefab) ? GridMark.Never : GridMark.None;
            collected.Add(new GridEntry(prefab, prefab, spot.Contains(prefab) ? GridSection.Found : GridSection.Marked, mark, mark == GridMark.Always));
        }
        // Rows are sorted by the enum's numeric section, which is why the section values must not
        // be renumbered.
        return Merge(collected, known)
            .OrderBy(row => row.Section)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.Prefab, StringComparer.Ordinal)
            .ToArray();
    }

    static IEnumerable<GridEntry> Merge(List<GridEntry> rows, Dictionary<string, GridSource> sources)
    {
        // Rows share a group only when they have the same name and the same description; without a
        // description the prefab keys its own group, and the null character keeps that key apart
        // from any name-based one.
        foreach (var group in rows.GroupBy(row => (sources.TryGetValue(row.Prefab, out var option) && option.Look != null ? row.Name + "\n" + option.Look : null) ?? "\0" + row.Prefab, StringComparer.Ordinal))
        {
            // The group's shown prefab is chosen from Found first, then Preferred, then the
            // shortest prefab, then ordinal order.
            var ordered = group.OrderBy(x => x.Section == GridSection.Found ? 0 : 1).ThenBy(x => sources.TryGetValue(x.Prefab, out var option) && option.Preferred ? 0 : 1).ThenBy(x => x.Prefab.Length).ThenBy(x => x.Prefab, StringComparer.Ordinal).ToList();
            var first = ordered[0];
            if (ordered.Count == 1) { yield return first; continue; }
            var marks = ordered.Select(x => x.Mark).Distinct().ToList();
            // Mixed marks resolve to Always if any copy has it, otherwise Never; unmarked copies
            // never erase a mark.
            var mark = marks.Count == 1 ? marks[0] : marks.Contains(GridMark.Always) ? GridMark.Always : GridMark.Never;
            // The merged row takes the earliest section of any copy, is ticked if any copy is, and
            // keeps every copy's prefab.
            yield return new GridEntry(first.Prefab, first.Name, ordered.Min(x => x.Section), mark, ordered.Any(x => x.Taken), ordered.Select(x => x.Prefab).ToArray());
        }
    }

    /// <summary>Whether the rule would put the item into its chests: any of its categories holds, and every word filter takes one of its values.</summary>
    public static bool Takes(ClassificationResult item, IReadOnlyCollection<string>? categories, IReadOnlyDictionary<string, IReadOnlyList<string>>? filters, Func<ClassificationResult, string, bool>? canHave = null)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        var dimensions = (filters ?? new Dictionary<string, IReadOnlyList<string>>()).Where(x => x.Value.Count != 0).ToList();
        // A rule with no categories and no non-empty filters takes nothing.
        if ((categories?.Count ?? 0) == 0 && dimensions.Count == 0) return false;
        if ((categories?.Count ?? 0) != 0 && !item.Memberships.Any(x => categories.Contains(x.Category))) return false;
        foreach (var dimension in dimensions)
        {
            // This filter is answered only by canHave; without it every item counts as "no".
            if (dimension.Key == "upgradable")
            {
                if (!dimension.Value.Contains(canHave != null && canHave(item, dimension.Key) ? "yes" : "no", StringComparer.Ordinal)) return false;
                continue;
            }
            if (ClassificationFilters.InstanceDimensions.Contains(dimension.Key, StringComparer.Ordinal))
            {
                // An instance dimension passes when the item can have it or the filter accepts
                // "unknown".
                if (!((canHave != null ? canHave(item, dimension.Key) : ClassificationFilters.IsInstanceDimension(item, dimension.Key)) || dimension.Value.Contains("unknown", StringComparer.Ordinal))) return false;
                continue;
            }
            var found = false;
            var fits = false;
            foreach (var facet in item.Facets) if (facet.Dimension == dimension.Key) { found = true; fits |= dimension.Value.Contains(facet.Value, StringComparer.Ordinal); }
            // When the item has no facet in this dimension, only an "unknown" choice lets it
            // through; otherwise any matching value does.
            if (!(found ? fits : dimension.Value.Contains("unknown", StringComparer.Ordinal))) return false;
        }
        return true;
    }

    /// <summary>The mark a row takes when clicked: None → Always → Never → None.</summary>
    public static GridMark Next(GridMark mark) => mark == GridMark.None ? GridMark.Always : mark == GridMark.Always ? GridMark.Never : GridMark.None;

    /// <summary>A row's tooltip: what its mark, and the rule's categories, say about whether a chest takes it.</summary>
    public static string MarkText(GridMark mark, bool byCategory)
    {
        var state = mark == GridMark.Always ? (byCategory
            ? "Always here: ignores this rule's filters and wins over chests that take it only by category, at the same priority."
            : "Always here, although no ticked category takes it.") : mark == GridMark.Never ? "Never here, whatever the categories say." : byCategory ? "Taken by this rule's categories." : "Not taken by this rule.";
        return state + " Click: Always → Never → clear.";
    }

    /// <summary>
    /// Names are matched ignoring case and accents in the current culture; prefabs ignore case
    /// only.
    /// </summary>
    static bool Matches(GridSource source, string text)
        => CultureInfo.CurrentCulture.CompareInfo.IndexOf(source.Name, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 || source.Prefab.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
}
