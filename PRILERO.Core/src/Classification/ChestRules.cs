/*
 * Builds a read-only, order-independent description of what a chest accepts, from filter rules,
 * include and exclude prefab lists, and preserved alternatives kept as raw XML. The constructor
 * enforces the count bounds and the state rules, then sorts and de-duplicates every list. It
 * builds a ClassificationAcceptance from the effective rules and finally hashes a canonical
 * serialization into Fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Classification;

public sealed class ChestRules
{
    public ChestRuleState State { get; }
    public int Priority { get; }
    public bool Overflow { get; }
    public bool ExistingItemFallback { get; }
    public IReadOnlyList<string> Includes { get; }
    public IReadOnlyList<string> Excludes { get; }
    public ClassificationAcceptance Acceptance { get; }
    public IReadOnlyList<ChestRuleAlternative> Preserved { get; }
    public IReadOnlyList<string> UnknownCategories { get; }
    public IReadOnlyList<ClassificationFilterRule> FullRules { get; }
    public string Fingerprint { get; }

    public ChestRules(ClassificationTaxonomy taxonomy, ChestRuleState state,
        IEnumerable<ClassificationFilterRule> rules = null, IEnumerable<string> includes = null,
        IEnumerable<string> excludes = null, int priority = 0, bool overflow = false,
        bool existingItemFallback = false, IEnumerable<ChestRuleAlternative> preserved = null)
    {
        if (taxonomy == null) throw new ArgumentNullException(nameof(taxonomy));
        if (!Enum.IsDefined(typeof(ChestRuleState), state)) throw new ArgumentOutOfRangeException(nameof(state));
        // Each rule is rebuilt against the taxonomy with empty filter value lists dropped, then
        // de-duplicated and sorted by its codec XML. The same rules given in any order, or
        // repeated, therefore yield the same array.
        var active = ClassificationValidation.Bounded(rules ?? Array.Empty<ClassificationFilterRule>(), 64);
        if (active.Any(x => x == null)) throw new ArgumentException("Null chest acceptance rule.");
        var xml = active.Select(x => new ClassificationFilterRule(taxonomy, x.Categories,
            x.Filters.Where(f => f.Value.Count != 0).Select(f => new KeyValuePair<string, IEnumerable<string>>(f.Key, f.Value))))
            .GroupBy(ChestRuleCodec.RuleXml, StringComparer.Ordinal).OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => x.First()).ToArray();
        Includes = OwnPrefabs(includes); Excludes = OwnPrefabs(excludes);
        var historical = ClassificationValidation.Bounded(preserved ?? Array.Empty<ChestRuleAlternative>(), 64);
        if (historical.Any(x => x == null)) throw new ArgumentException("Null preserved chest alternative.");
        Preserved = Array.AsReadOnly(historical.GroupBy(x => x.Xml, StringComparer.Ordinal)
            .OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.First()).ToArray());
        // The bound of 64 covers new and preserved alternatives together, counted after both are
        // de-duplicated.
        if (xml.Length + Preserved.Count > 64) throw new ArgumentException("Chest alternative count bound exceeded.");
        UnknownCategories = Array.AsReadOnly(Preserved.SelectMany(x => x.UnknownCategories)
            .Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray());
        // Unconfigured chests may still carry excludes and existing-item fallback, but nothing
        // that accepts items and no overflow.
        if (state == ChestRuleState.Unconfigured &&
            (xml.Length != 0 || Preserved.Count != 0 || Includes.Count != 0 || overflow))
            throw new ArgumentException("Unconfigured chests cannot have positive acceptance or overflow rules.");
        if (state == ChestRuleState.Configured && existingItemFallback)
            throw new ArgumentException("Existing-item fallback requires an explicitly unconfigured chest.");
        FullRules = Array.AsReadOnly(xml); State = state; Priority = priority; Overflow = overflow;
        ExistingItemFallback = existingItemFallback;
        // Preserved alternatives without an effective rule still count toward the bound and remain
        // in Preserved, but add nothing to acceptance.
        Acceptance = new ClassificationAcceptance(xml.Concat(Preserved.Where(x => x.Effective != null)
            .Select(x => x.Effective)), Includes, Excludes);
        // Serialize is handed this instance, so it runs only after the other properties are
        // assigned; a version string is hashed before the serialized text.
        var canonical = ChestRuleCodec.Serialize(this);
        Fingerprint = ClassificationValidation.Hash(w => { w.Write("prilero-chest-rules-1"); w.Write(canonical); });
    }

    /// <summary>
    /// Each prefab name is passed to Text with a limit of 2048, then duplicates are removed and the
    /// names are sorted ordinally.
    /// </summary>
    private static IReadOnlyList<string> OwnPrefabs(IEnumerable<string> prefabs)
    {
        var values = ClassificationValidation.Bounded(prefabs ?? Array.Empty<string>(), 2048);
        foreach (var value in values) ClassificationValidation.Text(value, 2048);
        return Array.AsReadOnly(values.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray());
    }
}

/// <summary>
/// Holds one preserved alternative: its raw XML, an Effective rule that may be null, the categories
/// listed as unknown, and its filters. Filtered is true when any filter is present.
/// </summary>
public sealed class ChestRuleAlternative
{
    public string Xml { get; }
    public ClassificationFilterRule Effective { get; }
    public IReadOnlyList<string> UnknownCategories { get; }
    public bool Filtered => Filters.Count != 0;
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Filters { get; }

    internal ChestRuleAlternative(string xml, ClassificationFilterRule effective,
        IEnumerable<string> unknown, IReadOnlyDictionary<string, IReadOnlyList<string>> filters)
    {
        // The unknown list is copied into a new array, while the filters dictionary is kept as
        // given.
        Xml = xml; Effective = effective;
        UnknownCategories = Array.AsReadOnly(unknown.ToArray()); Filters = filters;
    }
}
