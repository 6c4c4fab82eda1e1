/*
 * Holds an immutable set of per-item classification results for schema 3, bound to the
 * fingerprints of the catalog, policy, taxonomy and source it came from. CreateIdentity publishes
 * an identity-only snapshot with an empty item map, so category lookups resolve to nothing. Create
 * first checks that the classified catalog was built from the same catalog, policy and taxonomy,
 * then validates each result through AuthoritativeAssignmentsCodec and requires the whole set
 * before constructing. The constructor assigns every property and then derives Fingerprint from
 * the codec body of the finished instance. Resolve answers per-prefab lookups, preferring a server
 * result and otherwise synthesizing a Misc fallback from the local catalog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRILERO.Core.Catalog;
using PRILERO.Core.Policy;

namespace PRILERO.Core.Classification;

/// <summary>Finite immutable server assignment for Catalog schema 3.</summary>
public sealed class AuthoritativeAssignmentSnapshot
{
    public const string FallbackCategory = "misc";
    public int Schema => 3;
    public AssignmentCapabilities Capabilities { get; }
    /// <summary>
    /// Capabilities is a flag set and each Ready property tests one bit; CreateIdentity sets only
    /// Identity, so CategoriesReady is false there.
    /// </summary>
    public bool IdentityReady => (Capabilities & AssignmentCapabilities.Identity) != 0;
    public bool CategoriesReady => (Capabilities & AssignmentCapabilities.Categories) != 0;
    /// <summary>
    /// False when categories are not ready or the prefab has no server result; fallback results
    /// built by Resolve carry no facets, so only server items can answer true.
    /// </summary>
    public bool HasFacetEvidence(string prefab, string dimension) =>
        CategoriesReady && Items.TryGetValue(prefab, out ClassificationResult result) &&
        result.Facets.Any(facet => facet.Dimension == dimension);
    public string ClassifierVersion { get; }
    public string PipelineVersion { get; }
    public string CatalogFingerprint { get; }
    public string PolicyFingerprint { get; }
    public string TaxonomyFingerprint { get; }
    public string SourceFingerprint { get; }
    /// <summary>
    /// Set once, at the end of the constructor.
    /// </summary>
    public string Fingerprint { get; private set; } = "";
    public ItemProfileScope ProfileScope { get; }
    /// <summary>
    /// Kept only so Resolve can close the fallback membership over the same taxonomy the snapshot
    /// was fingerprinted with.
    /// </summary>
    private readonly ClassificationTaxonomy taxonomy;
    public System.Collections.Generic.IReadOnlyDictionary<string, ClassificationResult> Items { get; }

    /// <summary>
    /// Returns null when categories are not ready, the prefab is excluded, it is absent from the
    /// local catalog, or its local type is Customization; otherwise it returns the server result if
    /// one exists, else a new Misc fallback.
    /// </summary>
    public ClassificationResult Resolve(string prefab, CatalogSnapshot local)
    {
        if (prefab == null || local == null)
            throw new ArgumentNullException(nameof(prefab));
        // The exclusion check comes before the Items lookup, so an excluded prefab yields null
        // even if Items holds a result for it.
        if (!CategoriesReady || ProfileScope.Excluded.ContainsKey(prefab))
            return null;
        if (Items.TryGetValue(prefab, out ClassificationResult authoritative))
            return authoritative;
        if (!local.Items.TryGetValue(prefab, out CatalogFact fact))
            return null;
        // Customization items get no result; every other local item without
        // server evidence gets the Misc catch-all membership.
        string localType = fact.Value("type");
        if (localType == "Customization")
            return null;
        // A missing or unparsable flag leaves the value false.
        bool.TryParse(fact.Value("quest"), out bool questItem);
        bool.TryParse(fact.Value("hasIcon"), out bool hasIcon);
        // Arguments run prefab, primary, quest, icon, catalog-only (false), instance rarity,
        // selected override (none), memberships and facets; the single misc membership is expanded
        // by CategoryClosure.Apply and no facets are given.
        return new ClassificationResult(
            prefab, FallbackCategory, questItem, hasIcon, false,
            AuthoritativeAssignmentsCodec.InstanceRarityType(localType),
            null,
            CategoryClosure.Apply(new[]
            {
                new MembershipEvidence(
                    FallbackCategory,
                    "server-fallback",
                    "No server classification for this local item; Misc catch-all (D042).")
            }, taxonomy),
            Array.Empty<FacetEvidence>());
    }

    internal AuthoritativeAssignmentSnapshot(
        string classifier,
        string pipeline,
        string catalog,
        string policy,
        ClassificationTaxonomy taxonomy,
        string source,
        System.Collections.Generic.SortedDictionary<string, ClassificationResult> items,
        ItemProfileScope profileScope,
        CancellationToken cancellation,
        AssignmentCapabilities capabilities = AssignmentCapabilities.Identity | AssignmentCapabilities.Categories)
    {
        // TaxonomyFingerprint is read from this object rather than passed separately, so it always
        // matches the taxonomy Resolve uses.
        this.taxonomy = taxonomy;
        Capabilities = capabilities;
        ProfileScope = profileScope;
        ClassifierVersion = classifier;
        PipelineVersion = pipeline;
        CatalogFingerprint = catalog;
        PolicyFingerprint = policy;
        TaxonomyFingerprint = taxonomy.Fingerprint;
        SourceFingerprint = source;
        Items = new System.Collections.ObjectModel.ReadOnlyDictionary<string, ClassificationResult>(items);
        // Runs last because the body is built from this instance, after every other property has
        // been assigned.
        Fingerprint = AuthoritativeAssignmentsCodec.Digest(AuthoritativeAssignmentsCodec.Body(this, cancellation));
    }

    /// <summary>Schema 3 identity-only publication: no categories, no
    /// synthesized Misc membership, no fake rarity/root signals.</summary>
    public static AuthoritativeAssignmentSnapshot CreateIdentity(
        CatalogSnapshot catalog,
        CategoryPolicy policy,
        CancellationToken cancellation = default)
    {
        if (catalog == null || policy == null)
            throw new ArgumentNullException(nameof(catalog));
        cancellation.ThrowIfCancellationRequested();
        // The taxonomy is derived from the policy, exactly as in Create, so both factories
        // fingerprint against the same taxonomy.
        ClassificationTaxonomy taxonomy = ClassificationRuleSet.FromPolicy(policy).Taxonomy;
        // The identity snapshot carries the profile scope built from the
        // catalog, so its exclusions match those of a classified publication.
        ItemProfileScope scope = ItemProfileScope.Build(catalog, null, cancellation);
        // Source "none", an empty ordinal item map and the Identity flag alone mark this as a
        // publication without categories.
        return new AuthoritativeAssignmentSnapshot(
            "prilero-classifier-12",
            "prilero-classification-pipeline-5",
            catalog.Fingerprint,
            policy.Fingerprint,
            taxonomy,
            source: "none",
            new System.Collections.Generic.SortedDictionary<string, ClassificationResult>(StringComparer.Ordinal),
            scope,
            cancellation,
            AssignmentCapabilities.Identity);
    }

    /// <summary>Pins the exact local catalog fact and policy used to create
    /// each authoritative item. Missing, stale, malformed, or mismatched
    /// input rejects the whole server publication.</summary>
    public static AuthoritativeAssignmentSnapshot Create(
        CatalogSnapshot catalog,
        ClassifiedCatalog classified,
        CategoryPolicy policy,
        CancellationToken cancellation = default)
    {
        if (catalog == null || classified == null || policy == null)
            throw new ArgumentNullException(nameof(catalog));
        cancellation.ThrowIfCancellationRequested();
        ClassificationTaxonomy taxonomy = ClassificationRuleSet.FromPolicy(policy).Taxonomy;
        // All three inputs must match before any item is read; one mismatch rejects the whole
        // publication.
        if (classified.CatalogFingerprint != catalog.Fingerprint ||
            classified.PolicyFingerprint != policy.Fingerprint ||
            classified.Index.Taxonomy.Fingerprint != taxonomy.Fingerprint)
            throw new InvalidDataException("Classification inputs do not match the authoritative catalog/policy/taxonomy.");
        var items = new System.Collections.Generic.SortedDictionary<string, ClassificationResult>(StringComparer.Ordinal);
        // Running total passed by reference into ValidateItem, so it accumulates across every item
        // rather than per item.
        int analysisBytes = 0;
        foreach (ClassificationResult result in classified.Index.Items.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            AuthoritativeAssignmentsCodec.ValidateItem(result, catalog, taxonomy, ref analysisBytes);
            // Add rather than the indexer, so a second result with the same Prefab throws instead
            // of replacing the first.
            items.Add(result.Prefab, result);
        }
        // Whole-set check against the catalog and profile scope.
        AuthoritativeAssignmentsCodec.RequireWholeSet(items, catalog, classified.ProfileScope);
        return new AuthoritativeAssignmentSnapshot(
            "prilero-classifier-12",
            "prilero-classification-pipeline-5",
            catalog.Fingerprint,
            policy.Fingerprint,
            taxonomy,
            classified.SourceFingerprint,
            items,
            classified.ProfileScope,
            cancellation,
            AssignmentCapabilities.Identity | AssignmentCapabilities.Categories);
    }
}
