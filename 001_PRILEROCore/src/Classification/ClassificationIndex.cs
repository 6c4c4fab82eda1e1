using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

public sealed class ClassificationIndex
{
    public ClassificationTaxonomy Taxonomy { get; }
    public IReadOnlyDictionary<string, ClassificationResult> Items { get; }
    public string Fingerprint { get; }
    public IReadOnlyList<string> Skipped { get; }

    internal static ClassificationIndex Build(CatalogSnapshot catalog, ClassificationRuleSet rules, IReadOnlyList<ItemClassificationEvidence> evidence, string salt, int maxWork, CancellationToken cancellation, ItemProfileScope scope) => throw new NotImplementedException();

    public static bool IsInstanceRarityType(string itemType) => throw new NotImplementedException();
}

public static class DefaultClassificationTaxonomy
{
    public static ClassificationTaxonomy Create() => throw new NotImplementedException();
}

public static class OptionalDefinitionEvidence
{
    public static bool Scalar(string value) => throw new NotImplementedException();
    public static LoadedSourceFact Coverage(string adapter, string key, string detail) => throw new NotImplementedException();
    public static IReadOnlyList<LoadedSourceFact> Build(CatalogSnapshot catalog, OptionalCapability capability, IReadOnlyList<OptionalDefinitionObservation> observations, CancellationToken cancellation) => throw new NotImplementedException();
}
