/*
 * Holds the read-only views a policy editor works with: a parsed policy snapshot and a normalized
 * edit of a chest's ordinary rule. ChestRuleEdit's constructor copies, deduplicates and sorts
 * every list and filter, and bounds their sizes. From projects stored ChestRules onto an edit:
 * Alternatives lists full and preserved rules, Key gives each a canonical filter string, and
 * Edited picks the rows the edit will carry. Rows left out, plus an overflow flag, are counted in
 * HiddenParts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers;

/// <summary>Immutable editor view over one supported policy snapshot.</summary>
public sealed class ContainerPolicyRead
{
    public ContainerPolicyReadState State { get; }
    public string OriginalPayload { get; }
    public ulong Revision { get; }
    public ChestRules? Rules { get; }
    internal ContainerPolicyRead(ContainerPolicyReadState state,string payload,ulong revision=0,ChestRules? rules=null)
    { State=state; OriginalPayload=payload; Revision=revision; Rules=rules; }
    /// <summary>
    /// False when Rules is null or not Configured, even for a supported snapshot.
    /// </summary>
    public bool HasRule=>State==ContainerPolicyReadState.Supported&&Rules?.State==ChestRuleState.Configured;
}

/// <summary>Immutable ordinary-rule edit; every array is copied at the boundary.</summary>
public sealed class ChestRuleEdit
{
    /// <summary>
    /// Priorities must lie in [-999, 999]; the constructor rejects values outside it and From
    /// clamps stored ones into it.
    /// </summary>
    public const int MaximumPriority=999;
    public IReadOnlyList<string> Categories { get; }
    public IReadOnlyList<string> Includes { get; }
    public IReadOnlyList<string> Excludes { get; }
    public IReadOnlyList<string> UnknownCategories { get; }
    /// <summary>Alternatives not carried by the edit, plus one when the rules are an overflow target.</summary>
    public int HiddenParts { get; private set; }
    public int? Priority { get; }
    public IReadOnlyDictionary<string,IReadOnlyList<string>> Filters { get; }
    public IReadOnlyDictionary<string,IReadOnlyList<string>> EditedFilters { get; }
    public ChestRuleEdit(IEnumerable<string> categories,IEnumerable<string> includes,IEnumerable<string> excludes,
        IEnumerable<string>? unknownCategories=null,int? priority=null,
        IEnumerable<KeyValuePair<string,IEnumerable<string>>>? filters=null,
        IEnumerable<KeyValuePair<string,IEnumerable<string>>>? editedFilters=null)
    { Categories=Own(categories,256);Includes=Own(includes,2048);Excludes=Own(excludes,2048);UnknownCategories=Own(unknownCategories,256);
      // A null priority is allowed and stored as null.
      if (priority is<-MaximumPriority or > MaximumPriority) throw new ArgumentOutOfRangeException(nameof(priority));
      Priority=priority; Filters=OwnFilters(filters); EditedFilters=OwnFilters(editedFilters); }
    public static ChestRuleEdit From(ChestRules rules,bool withFilters=false)
    {
        if (rules is null) throw new ArgumentNullException(nameof(rules));
        var alternatives=Alternatives(rules).ToArray();
        var key="";
        // A stored priority of 1500 becomes 999, and -2000 becomes -999.
        var priority=Math.Max(-MaximumPriority,Math.Min(MaximumPriority,rules.Priority));
        // A filtered alternative is chosen only when no unfiltered one has categories. All
        // filtered alternatives must then share one key, and either all have categories or there
        // is exactly one. Otherwise key stays empty and only unfiltered alternatives with
        // categories are edited.
        if (withFilters&&!alternatives.Any(x=>x.Key.Length==0&&x.HasCategories))
        {
            var filtered=alternatives.Where(x=>x.Key.Length!=0).ToArray();
            var keys=filtered.Select(x=>x.Key).Distinct(StringComparer.Ordinal).ToArray();
            if (keys.Length==1&&(filtered.All(x=>x.HasCategories)||filtered.Length==1)) key=keys[0];
        }
        var editable=alternatives.Where(x=>Edited(x,key)).ToArray();
        // Filters come from the first editable row, and the same array is passed as both Filters
        // and EditedFilters.
        var edited=key.Length==0?null:editable[0].Filters.Select(x=>new KeyValuePair<string,IEnumerable<string>>(x.Key,x.Value)).ToArray();
        // With three alternatives, one of them edited, on an overflow chest, HiddenParts is 3 - 1
        // + 1 = 3.
        return new(editable.SelectMany(x=>x.Known),rules.Includes,rules.Excludes,editable.SelectMany(x=>x.Unknown),priority,edited,edited){HiddenParts=alternatives.Length-editable.Length+((rules.Overflow)?1:0)};
    }
    /// <summary>
    /// Full rules are yielded before preserved ones. A preserved rule always counts as having
    /// categories, and its known categories are empty when it has no effective rule.
    /// </summary>
    internal static IEnumerable<Alternative> Alternatives(ChestRules rules)
    {
        foreach (var rule in rules.FullRules)
            yield return new() {Key=Key(rule.Filters),HasCategories=rule.Categories.Count!=0,Filters=rule.Filters,Known=rule.Categories,Full=rule};
        foreach (var rule in rules.Preserved)
            yield return new() {Key=Key(rule.Filters),HasCategories=true,Filters=rule.Filters,Known=rule.Effective?.Categories ?? [],Unknown=rule.UnknownCategories,Preserved=rule};
    }
    internal sealed class Alternative
    {
        internal string Key="";
        internal bool HasCategories;
        internal IEnumerable<string> Known=[];
        internal IEnumerable<string> Unknown=[];
        internal IReadOnlyDictionary<string,IReadOnlyList<string>> Filters=null!;
        internal ClassificationFilterRule? Full;
        internal ChestRuleAlternative? Preserved;
    }
    /// <summary>
    /// An unfiltered row is editable only if it has categories; a filtered row needs just a
    /// matching key.
    /// </summary>
    internal static bool Edited(Alternative row,string key)=>row.Key==key&&(row.HasCategories||key.Length!=0);

    /// <summary>
    /// Builds an order-independent key, skipping empty dimensions: {rarity:[unknown,magic],
    /// tier:[]} gives "rarity=magic,unknown".
    /// </summary>
    internal static string Key(IReadOnlyDictionary<string,IReadOnlyList<string>> filters)
    =>string.Join(";",filters.Where(x=>x.Value.Count!=0).OrderBy(x=>x.Key,StringComparer.Ordinal)
        .Select(x=>x.Key+"="+string.Join(",",x.Value.OrderBy(v=>v,StringComparer.Ordinal))));
    /// <summary>
    /// Input is passed through ClassificationValidation.Bounded with a limit of 32 dimensions and
    /// 64 values each. A null value list throws, and a dimension already stored throws as a
    /// duplicate. Dimensions left with no values are validated but not stored.
    /// </summary>
    private static IReadOnlyDictionary<string,IReadOnlyList<string>> OwnFilters(IEnumerable<KeyValuePair<string,IEnumerable<string>>>? input)
    {
        var sorted=new SortedDictionary<string,IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var entry in ClassificationValidation.Bounded(input??[],32))
        {
            var values=ClassificationValidation.Bounded(entry.Value??throw new ArgumentNullException(nameof(input)),64)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(x=>x,StringComparer.Ordinal).ToArray();
            ClassificationFilters.ValidateRuleFilter(entry.Key,values);
            if (sorted.ContainsKey(entry.Key)) throw new ArgumentException("Duplicate filter dimension.");
            if (values.Length!=0) sorted.Add(entry.Key,Array.AsReadOnly(values));
        }
        return new ReadOnlyDictionary<string,IReadOnlyList<string>>(sorted);
    }
    /// <summary>
    /// A null input becomes an empty list. Each value is text-checked against 2048 characters, then
    /// duplicates are dropped and the rest are sorted ordinally.
    /// </summary>
    private static IReadOnlyList<string> Own(IEnumerable<string>? input,int limit)
    { var values=ClassificationValidation.Bounded(input??[],limit);
      foreach (var value in values) ClassificationValidation.Text(value,2048);
      return Array.AsReadOnly(values.Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray()); }
}
