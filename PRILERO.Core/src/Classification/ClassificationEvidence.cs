/*
 * Defines category nodes, the taxonomy built from them, and the per-item evidence and override
 * records used by classification. ClassificationTaxonomy takes validated categories and resolves
 * each parent, either explicitly or from the nearest defined dotted prefix. It rejects cycles and
 * adds a generated ".other" child under each parent. It then precomputes children, depths and an
 * order-independent fingerprint. WithPolicy merges policy descriptors into the named categories
 * and rebuilds the taxonomy. The evidence classes validate text lengths and drop duplicate rows,
 * sorting them ordinally so equal inputs yield identical lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Catalog;
using PRILERO.Core.Policy;

namespace PRILERO.Core.Classification;

public sealed class ClassificationCategory
{
    /// <summary>
    /// Umbrella names longer than this get a bare "Other" name.
    /// </summary>
    internal const int OtherNameLimit = 120;
    /// <summary>
    /// Generated Other nodes sit near the top of the 0–999 rank range.
    /// </summary>
    internal const int OtherRank = 998;
    public string Id { get; }
    public string Name { get; }
    public int DisplayRank { get; }
    public string? Parent { get; }
    public bool Generated { get; }
    public string? NameKey { get; }
    public ClassificationCategory(string id, string name, int displayRank, string? parent = null)
        : this(id, name, displayRank, parent, false, null) { }
    private ClassificationCategory(string id, string name, int displayRank, string? parent,
        bool generated, string? nameKey)
    {
        ClassificationValidation.Category(id); ClassificationValidation.Text(name, 128);
        if (displayRank is < 0 or > 999) throw new ArgumentOutOfRangeException(nameof(displayRank));
        // A parent must be a valid category id and must differ from the node's own id.
        if (parent != null) { ClassificationValidation.Category(parent); if (parent == id) throw new ArgumentException("A category cannot be its own parent."); }
        Id = id; Name = name; DisplayRank = displayRank; Parent = parent;
        Generated = generated; NameKey = nameKey;
    }
    /// <summary>
    /// Built-in categories must carry a name key; generated and policy-created ones have none.
    /// </summary>
    internal static ClassificationCategory BuiltIn(
        string id, string nameKey, string name, int displayRank, string? parent = null) =>
        new(id, name, displayRank, parent, false,
            nameKey ?? throw new ArgumentNullException(nameof(nameKey)));
    internal static ClassificationCategory Other(ClassificationCategory umbrella, string id) =>
        new(id, OtherName(umbrella), OtherRank, umbrella.Id, true, null);
    /// <summary>
    /// "Tools" gives "Tools · Other"; any name over 120 characters gives "Other", so the result
    /// never exceeds 128 characters.
    /// </summary>
    internal static string OtherName(ClassificationCategory umbrella) =>
        umbrella.Name.Length > OtherNameLimit ? "Other" : umbrella.Name + " · Other";
}

public sealed class ClassificationTaxonomy
{
    public const int MaximumNamedCategories = 512;
    public const string OtherSuffix = ".other";
    public IReadOnlyDictionary<string, ClassificationCategory> Categories { get; }
    public string Fingerprint { get; }
    /// <summary>
    /// The lookup tables are filled once in the constructor and read by ParentOf, ChildrenOf,
    /// OtherOf and DepthOf.
    /// </summary>
    private readonly Dictionary<string, string> parents = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<string>> children = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> others = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> depths = new(StringComparer.Ordinal);
    public ClassificationTaxonomy(IEnumerable<ClassificationCategory> categories)
    {
        // At most 1024 categories are read, and null entries throw.
        var all = ClassificationValidation.Bounded(categories, 1024);
        var owned = new SortedDictionary<string, ClassificationCategory>(StringComparer.Ordinal);
        foreach (var category in all) {
            if (category == null) throw new ArgumentException("Ambiguous taxonomy category.");
            // Built-ins may not collide; generated Other nodes are rebuilt below.
            if (!category.Generated && !owned.TryAdd(category.Id, category))
                throw new ArgumentException("Ambiguous taxonomy category.");
        }
        // The 512 limit counts only non-generated categories.
        if (owned.Count > MaximumNamedCategories)
            throw new ArgumentException("Too many taxonomy categories.");
        if (!owned.ContainsKey("misc"))
            throw new ArgumentException("Taxonomy must define the misc fallback.");
        foreach (var category in owned.Values)
        {
            // With no explicit parent, "tools.hand.saw" becomes a child of "tools.hand" if
            // defined, otherwise of "tools", otherwise a root.
            var parent = category.Parent ?? NearestPrefix(category.Id, owned);
            if (parent != null)
            {
                // An explicit parent id must also be in the set, or construction throws.
                if (!owned.ContainsKey(parent)) throw new ArgumentException("Unknown parent category: " + parent);
                parents.Add(category.Id, parent);
            }
        }
        foreach (var id in owned.Keys)
        {
            // Walking up more steps than there are categories can only mean a loop, so a cycle
            // throws instead of spinning.
            int steps = 0; var current = id;
            while (parents.TryGetValue(current, out var up))
            { if (++steps > owned.Count) throw new ArgumentException("Cyclic parent category: " + id); current = up; }
        }
        // The parent list is copied first because the loop adds generated entries to parents.
        foreach (var parent in parents.Values.Distinct(StringComparer.Ordinal).ToArray())
        {
            var other = parent + OtherSuffix;
            if (owned.TryGetValue(other, out var explicitOther))
            {
                // An explicit "<parent>.other" is recorded as that parent's Other only if it is a
                // direct child; otherwise the parent gets no Other at all.
                if (parents.TryGetValue(other, out var otherParent) && otherParent == parent) others.Add(parent, other);
                continue;
            }
            // Generated ids over 64 characters are skipped, so such a parent has no Other.
            if (other.Length > 64) continue;
            owned.Add(other, ClassificationCategory.Other(owned[parent], other));
            parents.Add(other, parent); others.Add(parent, other);
        }
        // Child lists include generated Other nodes and are sorted ordinally.
        foreach (var group in parents.GroupBy(x => x.Value, x => x.Key, StringComparer.Ordinal))
            children.Add(group.Key, Array.AsReadOnly(group.OrderBy(x => x, StringComparer.Ordinal).ToArray()));
        foreach (var id in owned.Keys)
        {
            // Roots have depth 0; each step up to a parent adds one.
            int depth = 0; var current = id;
            while (parents.TryGetValue(current, out var up)) { depth++; current = up; }
            depths.Add(id, depth);
        }
        Categories = new System.Collections.ObjectModel.ReadOnlyDictionary<string, ClassificationCategory>(owned);
        // owned is sorted by id, so the same categories give the same fingerprint in any input
        // order. NameKey is not hashed.
        Fingerprint = ClassificationValidation.Hash(writer =>
        {
            writer.Write("prilero-taxonomy-2"); writer.Write(owned.Count);
            foreach (var c in owned.Values)
            {
                writer.Write(c.Id); writer.Write(c.Name); writer.Write(c.DisplayRank);
                writer.Write(parents.TryGetValue(c.Id, out var p) ? p : ""); writer.Write(c.Generated);
            }
        });
    }
    private static string? NearestPrefix(string id, IDictionary<string, ClassificationCategory> owned)
    {
        // The search scans dots from right to left, so the longest defined prefix wins; a leading
        // dot at index 0 is never treated as a split point.
        for (int i = id.LastIndexOf('.'); i > 0; i = id.LastIndexOf('.', i - 1))
        { var candidate = id[..i]; if (owned.ContainsKey(candidate)) return candidate; }
        return null;
    }
    public ClassificationTaxonomy WithPolicy(CategoryPolicy policy)
    {
        if (policy == null) throw new ArgumentNullException(nameof(policy));
        // Generated nodes are dropped so the rebuilt taxonomy regenerates them.
        var next = Categories.Values.Where(x => !x.Generated)
            .ToDictionary(x => x.Id, x => x, StringComparer.Ordinal);
        foreach (var descriptor in policy.Categories)
        {
            // For an existing id, the old node is kept if the name matches; otherwise it is
            // rebuilt with the old rank and parent but loses its NameKey. A new id gets rank 998
            // if it replaces a generated Other, else 500, and it becomes an explicit,
            // non-generated node.
            next[descriptor.Id] = next.TryGetValue(descriptor.Id, out var old)
                ? string.Equals(descriptor.DisplayName, old.Name, StringComparison.Ordinal)
                    ? old
                    : new ClassificationCategory(
                        descriptor.Id, descriptor.DisplayName, old.DisplayRank, old.Parent)
                : new ClassificationCategory(
                    descriptor.Id, descriptor.DisplayName,
                    descriptor.Id.EndsWith(OtherSuffix, StringComparison.Ordinal) &&
                        Categories.TryGetValue(descriptor.Id, out var generated) && generated.Generated
                        ? ClassificationCategory.OtherRank : 500);
        }
        // The constructor re-runs every check, so a policy that breaks parent rules or limits
        // throws here.
        return new ClassificationTaxonomy(next.Values);
    }
    internal void Require(string id)
    { if (!Categories.ContainsKey(id)) throw new ArgumentException("Unknown/retired category: " + id); }
    public string? ParentOf(string id) => parents.TryGetValue(id, out var value) ? value : null;
    public IReadOnlyList<string> ChildrenOf(string id) =>
        children.TryGetValue(id, out var value) ? value : Array.Empty<string>();
    public string? OtherOf(string id) => others.TryGetValue(id, out var value) ? value : null;
    /// <summary>
    /// Unknown ids return -1 rather than throwing.
    /// </summary>
    public int DepthOf(string id) => depths.TryGetValue(id, out var value) ? value : -1;
    public bool IsAncestorOrSelf(string ancestor, string id)
    {
        // An id is its own ancestor; unknown ids return false even when ancestor equals id.
        if (!depths.ContainsKey(id)) return false;
        for (var current = id; current != null; current = ParentOf(current))
            if (StringComparer.Ordinal.Equals(current, ancestor)) return true;
        return false;
    }
}

public sealed class MembershipEvidence
{
    public string Category { get; }
    public string Source { get; }
    public string Reason { get; }
    public MembershipEvidence(string category, string source, string reason)
    {
        ClassificationValidation.Category(category);
        ClassificationValidation.Text(source, 256); ClassificationValidation.Text(reason, 2048);
        Category = category; Source = source; Reason = reason;
    }
}

public sealed class FacetEvidence
{
    public string Dimension { get; }
    public string Value { get; }
    public string Source { get; }
    public string Reason { get; }
    /// Unknown received values are deliberately preserved as receipts.
    public bool Recognized { get; }
    public FacetEvidence(string dimension, string value, string source, string reason) :
        this(dimension, value, source, reason, false) { }
    private FacetEvidence(string dimension, string value, string source, string reason,
        bool receivedFromUntrustedProducer)
    {
        // Through the public constructor Recognized is always true; only Received can mark an
        // unknown producer value as unrecognized.
        Recognized = !receivedFromUntrustedProducer ||
            ClassificationFilters.IsKnownValue(dimension, value);
        // Recognized values get full dimension validation, and unrecognized ones only bounded text
        // checks.
        if (Recognized) ClassificationFilters.ValidateValue(dimension, value, false);
        else
        {
            ClassificationValidation.Category(dimension);
            ClassificationValidation.Text(value, 128);
            // Only unresolved dimensions use this branch. Never allow either
            // neutral state to become an authoritative named value.
            if (value is "unknown" or "unreadable")
                throw new ArgumentException("Unknown and unreadable are not facet values.");
        }
        ClassificationValidation.Text(source, 256); ClassificationValidation.Text(reason, 2048);
        Dimension = dimension; Value = value; Source = source; Reason = reason;
    }
    /// <summary>
    /// Producer data enters here, where an unknown value is kept and flagged instead of rejected.
    /// </summary>
    internal static FacetEvidence Received(
        string dimension, string value, string source, string reason) =>
        new(dimension, value, source, reason, true);
}

public sealed class ItemClassificationEvidence
{
    public string Prefab { get; }
    public IReadOnlyList<MembershipEvidence> Memberships { get; }
    public IReadOnlyList<FacetEvidence> Facets { get; }
    public ItemClassificationEvidence(string prefab,
        IEnumerable<MembershipEvidence>? memberships = null, IEnumerable<FacetEvidence>? facets = null)
    {
        ClassificationValidation.Text(prefab, 2048); Prefab = prefab;
        // Lists are capped at 128 memberships and 64 facets, and null lists become empty.
        var members = ClassificationValidation.Bounded(memberships ?? Array.Empty<MembershipEvidence>(), 128);
        var values = ClassificationValidation.Bounded(facets ?? Array.Empty<FacetEvidence>(), 64);
        if (members.Any(x => x == null) || values.Any(x => x == null)) throw new ArgumentException("Null evidence row.");
        // Exact duplicate rows keep their first occurrence, then everything is sorted ordinally by
        // each field in turn.
        Memberships = Array.AsReadOnly(members.GroupBy(x => (x.Category, x.Source, x.Reason)).Select(x => x.First())
            .OrderBy(x => x.Category, StringComparer.Ordinal).ThenBy(x => x.Source, StringComparer.Ordinal)
            .ThenBy(x => x.Reason, StringComparer.Ordinal).ToArray());
        Facets = Array.AsReadOnly(values.GroupBy(x => (x.Dimension, x.Value, x.Source, x.Reason)).Select(x => x.First())
            .OrderBy(x => x.Dimension, StringComparer.Ordinal).ThenBy(x => x.Value, StringComparer.Ordinal)
            .ThenBy(x => x.Source, StringComparer.Ordinal).ThenBy(x => x.Reason, StringComparer.Ordinal).ToArray());
    }
}

public sealed class FacetOverride
{
    public string Dimension { get; }
    public OverrideOperation Operation { get; }
    public IReadOnlyList<string> Values { get; }
    public FacetOverride(string dimension, OverrideOperation operation, IEnumerable<string> values)
    {
        ClassificationValidation.Operation(operation);
        // Values are de-duplicated and sorted before validation, so order and repeats in the input
        // have no effect.
        var sorted = ClassificationValidation.Bounded(values, 64).Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
        ClassificationFilters.ValidateDimension(dimension);
        // Condition dimensions throw even when they are otherwise valid.
        if (dimension is "upgraded" or "damaged" or "upgradable" or "quality")
            throw new ArgumentException("Item condition is current instance evidence; it has no prefab override.");
        foreach (var value in sorted) ClassificationFilters.ValidateValue(dimension, value, false);
        // Only Clear may have an empty value list.
        if (operation != OverrideOperation.Clear && sorted.Length == 0)
            throw new ArgumentException("Add/remove facet override needs values.");
        Dimension = dimension; Operation = operation; Values = Array.AsReadOnly(sorted);
    }
}
