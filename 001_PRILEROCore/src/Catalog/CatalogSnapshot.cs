namespace PRILERO.Core.Catalog;

public sealed class CatalogSnapshot
{
    public string Fingerprint { get; }
    public IReadOnlyDictionary<string, CatalogFact> Items { get; }
    public IReadOnlyList<CatalogFact> Recipes { get; }
    public IReadOnlyList<CatalogFact> Facts { get; }
    public long ScalarBytes { get; }

    public static CatalogSnapshot Build(IReadOnlyList<CatalogFact> facts, CatalogLimits limits, CancellationToken cancellation) => throw new NotImplementedException();

    public static void CheckBounds(CatalogFact fact, CatalogLimits limits, int rowCount, ref int bytes, ref int items, ref int recipes) => throw new NotImplementedException();
}
