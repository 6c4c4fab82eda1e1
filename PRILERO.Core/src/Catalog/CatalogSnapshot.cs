using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PRILERO.Core.Catalog;

/// <summary>
/// The immutable captured catalog: every row in one canonical order, so the same facts captured in
/// any order give the same snapshot and fingerprint.
/// </summary>
public sealed class CatalogSnapshot
{
    public const string Version = "prilero-loaded-catalog-1";
    /// <summary>SHA-256 over the canonical rows, as 64 lowercase hex characters.</summary>
    public string Fingerprint { get; }
    /// <summary>Item rows keyed by their identity (the prefab name), in ordinal order.</summary>
    public IReadOnlyDictionary<string, CatalogFact> Items { get; }
    public IReadOnlyList<CatalogFact> Recipes { get; }
    /// <summary>Every row, ordered by kind, identity and content.</summary>
    public IReadOnlyList<CatalogFact> Facts { get; }
    public long ScalarBytes { get; }

    private CatalogSnapshot(CatalogFact[] facts, SortedDictionary<string, CatalogFact> items, long bytes)
    {
        Facts = Array.AsReadOnly(facts);
        Items = new ReadOnlyDictionary<string, CatalogFact>(items);
        Recipes = Array.AsReadOnly(facts.Where(x => x.Kind == CatalogFactKind.Recipe).ToArray());
        ScalarBytes = bytes;
        using var sha = SHA256.Create();
        using (var stream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
        using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true)))
        {
            // Length-prefixed strings and counts keep every field boundary unambiguous.
            writer.Write(Version);
            writer.Write(facts.Length);
            foreach (var fact in facts) Write(writer, fact);
            writer.Flush();
            stream.FlushFinalBlock();
            Fingerprint = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <exception cref="InvalidDataException">
    /// A row is null, a bound of <paramref name="limits"/> is exceeded, or two Item rows share an
    /// identity.
    /// </exception>
    public static CatalogSnapshot Build(IReadOnlyList<CatalogFact> facts, CatalogLimits limits, CancellationToken cancellation)
    {
        if (facts == null) throw new ArgumentNullException(nameof(facts));
        limits ??= new CatalogLimits();
        int bytes = 0, items = 0, recipes = 0;
        var byIdentity = new SortedDictionary<string, CatalogFact>(StringComparer.Ordinal);
        for (int i = 0; i < facts.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var fact = facts[i] ?? throw new InvalidDataException("Null catalog row.");
            CheckBounds(fact, limits, i + 1, ref bytes, ref items, ref recipes);
            if (fact.Kind == CatalogFactKind.Item && !byIdentity.TryAdd(fact.Identity, fact))
                throw new InvalidDataException("Duplicate catalog item: " + fact.Identity);
        }
        cancellation.ThrowIfCancellationRequested();
        var ordered = facts.ToArray();
        // Kind, then identity, then the canonical content; equal rows are interchangeable.
        Array.Sort(ordered, (a, b) =>
        {
            var order = a.Kind.CompareTo(b.Kind);
            if (order == 0) order = string.CompareOrdinal(a.Identity, b.Identity);
            return order != 0 ? order : CompareValues(a, b);
        });
        return new CatalogSnapshot(ordered, byIdentity, bytes);
    }

    /// <summary>
    /// Adds one row to the running totals of a capture; <paramref name="rowCount"/> counts this
    /// row. Throws when the rows, UTF-8 scalar bytes, items or recipes pass their limit.
    /// </summary>
    public static void CheckBounds(CatalogFact fact, CatalogLimits limits, int rowCount, ref int bytes, ref int items, ref int recipes)
    {
        if (fact == null || limits == null) throw new ArgumentNullException(nameof(fact));
        if (rowCount > limits.MaxRows) throw new InvalidDataException("Catalog row limit exceeded.");
        // Long arithmetic, so a sum past int range is refused rather than wrapped.
        long total = (long)bytes + fact.ScalarBytes;
        if (total > limits.MaxScalarBytes) throw new InvalidDataException("Catalog scalar byte limit exceeded.");
        if (fact.Kind == CatalogFactKind.Item && items >= limits.MaxItems)
            throw new InvalidDataException("Catalog item limit exceeded.");
        if (fact.Kind == CatalogFactKind.Recipe && recipes >= limits.MaxRecipes)
            throw new InvalidDataException("Catalog recipe limit exceeded.");
        bytes = (int)total;
        if (fact.Kind == CatalogFactKind.Item) items++;
        if (fact.Kind == CatalogFactKind.Recipe) recipes++;
    }

    private static void Write(BinaryWriter writer, CatalogFact fact)
    {
        writer.Write((int)fact.Kind);
        writer.Write(fact.Identity);
        writer.Write(fact.Values.Count);
        // Values are held in ordinal key order already.
        foreach (var value in fact.Values) { writer.Write(value.Key); writer.Write(value.Value); }
    }

    /// <summary>Orders rows of equal kind and identity; zero only for identical content.</summary>
    private static int CompareValues(CatalogFact a, CatalogFact b)
    {
        var order = a.Values.Count.CompareTo(b.Values.Count);
        using var left = a.Values.GetEnumerator();
        using var right = b.Values.GetEnumerator();
        while (order == 0 && left.MoveNext() && right.MoveNext())
        {
            order = string.CompareOrdinal(left.Current.Key, right.Current.Key);
            if (order == 0) order = string.CompareOrdinal(left.Current.Value, right.Current.Value);
        }
        return order;
    }
}
