/*
 * Holds a validated set of category overrides and picks at most one of them for a prefab. Exact
 * selectors are looked up first, then glob selectors are tried from most to least specific. The
 * rows are checked against the taxonomy and put in ordinal order. That order feeds both Overrides
 * and a fingerprint over taxonomy, policy and rules.
 */
using System.Collections.ObjectModel;
using PRILERO.Core.Policy;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

public sealed class ClassificationRuleSet
{
    readonly IReadOnlyDictionary<string, ClassificationOverride> exact;
    readonly ClassificationOverride[] globs;
    public ClassificationTaxonomy Taxonomy { get; }
    public string Fingerprint { get; }
    public string PolicyFingerprint { get; }
    public IReadOnlyList<ClassificationOverride> Overrides { get; }
    public ClassificationRuleSet(ClassificationTaxonomy taxonomy,
        IEnumerable<ClassificationOverride>? overrides = null,
        string policyFingerprint = "none")
    {
        Taxonomy = taxonomy ?? throw new ArgumentNullException(nameof(taxonomy));
        ClassificationValidation.Text(policyFingerprint, 128); PolicyFingerprint = policyFingerprint;
        var rows = ClassificationValidation.Bounded(overrides ?? [], 2048);
        // The null check runs first and || short-circuits, so a null row throws here before
        // x.Match is read. Two rows with the same Match and Selector are rejected even if their
        // operations differ.
        if (rows.Any(x => x is null) || rows.Select(x => (x.Match, x.Selector)).Distinct().Count() != rows.Length)
            throw new ArgumentException("Duplicate or null classification override.");
        foreach (var row in rows)
        {
            // Every category named as a membership, removal or primary must exist in the taxonomy.
            foreach (var id in row.Memberships) taxonomy.Require(id);
            foreach (var id in row.Removals) taxonomy.Require(id);
            if (row.Primary is not null) taxonomy.Require(row.Primary);
        }
        // Ordinal sort by Match then Selector makes Overrides and the fingerprint independent of
        // input order.
        var ordered = rows.OrderBy(x => x.Match, StringComparer.Ordinal)
            .ThenBy(x => x.Selector, StringComparer.Ordinal).ToArray();
        Overrides = Array.AsReadOnly(ordered);
        // Exact selectors cannot collide here because duplicate (Match, Selector) pairs were
        // already rejected.
        exact = new ReadOnlyDictionary<string, ClassificationOverride>(
            ordered.Where(x => x.Match == "exact").ToDictionary(x => x.Selector, StringComparer.Ordinal));
        // Most specific first: more literals, then fewer stars, then fewer question marks, then
        // selector. For example, "wood_*" (5 literals) is tried before "w*" (1 literal).
        globs = ordered.Where(x => x.Match == "glob")
            .OrderByDescending(x => x.Pattern!.Literals).ThenBy(x => x.Pattern!.Stars)
            .ThenBy(x => x.Pattern!.Questions).ThenBy(x => x.Selector, StringComparer.Ordinal)
            .ToArray();
        // Each list is prefixed with its count so list boundaries are unambiguous. Removals are
        // hashed only for non-Replace rows.
        Fingerprint = ClassificationValidation.Hash(writer =>
        {
            writer.Write("prilero-classification-rules-1"); writer.Write(taxonomy.Fingerprint);
            writer.Write(policyFingerprint); writer.Write(ordered.Length);
            foreach (var row in ordered)
            {
                writer.Write(row.Match); writer.Write(row.Selector);
                writer.Write((int)row.Operation); writer.Write(row.Primary ?? "");
                writer.Write(row.Memberships.Count); foreach (var id in row.Memberships) writer.Write(id);
                if (row.Operation != OverrideOperation.Replace)
                {
                    writer.Write(row.Removals.Count); foreach (var id in row.Removals) writer.Write(id);
                }
                writer.Write(row.Facets.Count);
                foreach (var facet in row.Facets)
                {
                    writer.Write(facet.Dimension); writer.Write((int)facet.Operation);
                    writer.Write(facet.Values.Count); foreach (var value in facet.Values) writer.Write(value);
                }
            }
        });
    }
    /// <summary>
    /// Policy rows with Replaces become Replace overrides without removals, while other rows become
    /// Add overrides that carry their removals. Without a defaults taxonomy, the built-in default
    /// taxonomy is extended with the policy.
    /// </summary>
    public static ClassificationRuleSet FromPolicy(CategoryPolicy policy, ClassificationTaxonomy? defaults = null)
    {
        if (policy is null) throw new ArgumentNullException(nameof(policy));
        return new(
            (defaults ?? DefaultClassificationTaxonomy.Create()).WithPolicy(policy),
            policy.Assignments.Select(row => row.Replaces
                ? new ClassificationOverride(row.Match, row.Selector, OverrideOperation.Replace,
                    row.Memberships, row.Primary)
                : new ClassificationOverride(row.Match, row.Selector, OverrideOperation.Add,
                    row.Memberships, row.Primary, removals: row.Removals)),
            policy.Fingerprint);
    }
    /// <summary>
    /// Spends one work unit per call, and glob matching is also charged to work. The first match
    /// wins, and null means no override applies.
    /// </summary>
    internal ClassificationOverride? Select(string prefab, ClassificationWork work)
    {
        work.Spend();
        if (exact.TryGetValue(prefab, out var row)) return row;
        foreach (var candidate in globs) if (candidate.Pattern!.Matches(prefab, work)) return candidate;
        return null;
    }
}
