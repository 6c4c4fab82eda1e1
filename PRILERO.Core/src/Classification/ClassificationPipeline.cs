/*
 * Validates a loaded source receipt against count and byte bounds, then builds a classification
 * index that is bound to the catalog and to those sources. Build rejects a receipt whose catalog
 * fingerprint differs from the catalog's own. It hashes the pipeline version and the source
 * fingerprint into a salt for the index. It returns a ClassifiedCatalog that carries the index
 * with the source, catalog and policy fingerprints, so a result can be matched to its inputs.
 */
using System.Text;
using System.Threading;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

public sealed class ClassificationSourceSnapshot
{
    public string CatalogFingerprint { get; }
    public string Fingerprint { get; }
    public IReadOnlyList<MaterialRoute> Routes { get; }
    public IReadOnlyList<ItemClassificationEvidence> SemanticEvidence { get; }
    public ItemProfileScope ProfileScope { get; }
    public int ScalarBytes { get; }
    /// <summary>
    /// Private, so every snapshot comes through FromLoadedReceipt. ValidateCompact throws before
    /// Fingerprint, Routes and SemanticEvidence are assigned, so no instance with out-of-bound data
    /// is ever returned.
    /// </summary>
    ClassificationSourceSnapshot(CatalogSnapshot catalog, string fingerprint,
        MaterialRoute[] routes, ItemClassificationEvidence[] semanticEvidence,
        ItemProfileScope profileScope, CancellationToken cancellation)
    {
        ProfileScope = profileScope;
        ScalarBytes = ValidateCompact(routes, semanticEvidence, cancellation);
        CatalogFingerprint = catalog.Fingerprint; Fingerprint = fingerprint;
        Routes = Array.AsReadOnly(routes); SemanticEvidence = Array.AsReadOnly(semanticEvidence);
    }
    internal static ClassificationSourceSnapshot FromLoadedReceipt(CatalogSnapshot catalog,
        string fingerprint, IEnumerable<MaterialRoute> routes,
        IEnumerable<ItemClassificationEvidence> semanticEvidence,
        ItemProfileScope profileScope, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Routes are sorted by Id with ordinal comparison, so their order does not depend on how
        // the receipt enumerated them; semantic evidence keeps its given order.
        return new(catalog, fingerprint,
            routes.OrderBy(static x => x.Id, StringComparer.Ordinal).ToArray(),
            semanticEvidence.ToArray(), profileScope, cancellation);
    }
    /// <summary>
    /// Row counts are checked first, then every string field of each evidence row and route is
    /// charged to one shared budget; the result is the total UTF-8 byte count of all those strings.
    /// </summary>
    static int ValidateCompact(IReadOnlyList<MaterialRoute> routes,
        IReadOnlyList<ItemClassificationEvidence> semanticEvidence, CancellationToken cancellation)
    {
        if (routes.Count > 65536)
            throw new InvalidDataException("Compact classification source bounds exceeded.");
        if (semanticEvidence.Count > 16384)
            throw new InvalidDataException("Compact semantic evidence bounds exceeded.");
        var budget = new ScalarBudget(cancellation);
        foreach (var row in semanticEvidence)
        {
            budget.Charge(row.Prefab);
            foreach (var membership in row.Memberships)
                budget.Charge(membership.Category).Charge(membership.Source).Charge(membership.Reason);
            foreach (var facet in row.Facets)
                budget.Charge(facet.Dimension).Charge(facet.Value)
                    .Charge(facet.Source).Charge(facet.Reason);
        }
        foreach (var route in routes)
        {
            budget.Charge(route.Id);
            foreach (var input in route.Inputs)
                budget.Charge(input.Input).Charge(input.Output)
                    .Charge(input.Kind).Charge(input.Producer);
        }
        return budget.Bytes;
    }
    internal sealed class ScalarBudget(CancellationToken cancellation)
    {
        /// <summary>
        /// 32 MiB, which is 33,554,432 bytes, across all strings of one snapshot combined.
        /// </summary>
        internal const int MaximumBytes = 32 * 1024 * 1024;
        internal int Bytes { get; private set; }
        /// <summary>
        /// Counts UTF-8 bytes, not chars: "abc" charges 3 and "é" charges 2. It returns this so
        /// calls can be chained.
        /// </summary>
        internal ScalarBudget Charge(string value)
        {
            ChargeBytes(Encoding.UTF8.GetByteCount(value));
            return this;
        }
        internal void ChargeBytes(int count)
        {
            cancellation.ThrowIfCancellationRequested();
            // Comparing against MaximumBytes - Bytes avoids overflowing Bytes + count. For
            // example, with Bytes at 33,554,430 a count of 5 exceeds the remaining 2 and throws.
            // Cancellation is checked on every charge.
            if (count < 0 || count > MaximumBytes - Bytes)
                throw new InvalidDataException("Compact classification source scalar bound exceeded.");
            Bytes += count;
        }
    }
}

public sealed class ClassifiedCatalog
{
    public string CatalogFingerprint { get; }
    public string PolicyFingerprint { get; }
    public ClassificationIndex Index { get; }
    public ItemProfileScope ProfileScope { get; }
    public string SourceFingerprint { get; }
    internal ClassifiedCatalog(ClassificationIndex index, string sourceFingerprint,
        string catalogFingerprint, string policyFingerprint, ItemProfileScope profileScope)
    {
        ProfileScope = profileScope; Index = index; SourceFingerprint = sourceFingerprint;
        CatalogFingerprint = catalogFingerprint; PolicyFingerprint = policyFingerprint;
    }
}

public static class ClassificationPipeline
{
    public const string Version = "prilero-classification-pipeline-5";
    public static ClassifiedCatalog Build(CatalogSnapshot catalog, ClassificationRuleSet rules,
        ClassificationSourceSnapshot? sources = null, CancellationToken cancellation = default,
        int maxClassificationWork = 5000000)
    {
        if (catalog is null || rules is null) throw new ArgumentNullException(nameof(catalog));
        cancellation.ThrowIfCancellationRequested();
        // A receipt is valid only for the catalog it was loaded against; a mismatched fingerprint
        // is treated as bad data, not ignored.
        if (sources is not null && sources.CatalogFingerprint != catalog.Fingerprint)
            throw new InvalidDataException("Source receipt is bound to different loaded facts.");
        // "none" stands for the no-sources case, so it also feeds the salt and the result's
        // SourceFingerprint.
        var sourceFingerprint = sources?.Fingerprint ?? "none";
        var profileScope = sources?.ProfileScope ?? ItemProfileScope.Build(catalog, null, cancellation);
        // Different sources or a different pipeline Version give a different salt for the same
        // catalog and rules.
        var salt = ClassificationValidation.Hash(writer =>
        {
            writer.Write(Version); writer.Write(sourceFingerprint);
        });
        var evidence = sources?.SemanticEvidence ?? Array.Empty<ItemClassificationEvidence>();
        // maxClassificationWork (5,000,000 by default) is passed through as the index's work
        // bound.
        var index = ClassificationIndex.Build(catalog, rules, evidence, salt,
            maxClassificationWork, cancellation, profileScope);
        // Checked again after the index build, so a cancellation that arrives during the build
        // still returns no catalog.
        cancellation.ThrowIfCancellationRequested();
        return new(index, sourceFingerprint, catalog.Fingerprint, rules.PolicyFingerprint,
            profileScope);
    }
}
