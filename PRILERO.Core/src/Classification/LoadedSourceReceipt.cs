/*
 * Turns captured facts into an immutable receipt bound to one catalog. Build bounds the facts and
 * sorts them by ordinal Identity, rejecting duplicates. It keeps Coverage rows as text and groups
 * route rows by Route into MaterialRoute objects. Those routes and a shared scalar budget go to
 * LoadedItemSemantics and ItemProfileScope, and every fact is hashed into the digest used for
 * ClassificationSourceSnapshot. Cancellation is checked between stages and inside loops, so a
 * token canceled by LoadedSourceCache ends the build with an exception. LoadedSourceFact validates
 * its strings at construction and precomputes the UTF-8 size that both byte limits use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

/// <summary>Immutable loaded-source observations/evidence.</summary>
public sealed class LoadedSourceReceipt
{
    /// <summary>
    /// Written first into the digest, so changing this constant changes every receipt digest.
    /// </summary>
    public const string Version = "prilero-loaded-sources-17";
    public ClassificationSourceSnapshot Snapshot { get; }
    public IReadOnlyList<LoadedSourceFact> Facts { get; }
    public IReadOnlyList<string> Coverage { get; }
    public int ScalarBytes { get; }
    private LoadedSourceReceipt(ClassificationSourceSnapshot snapshot, LoadedSourceFact[] facts, string[] coverage, int bytes)
    { Snapshot = snapshot; Facts = Array.AsReadOnly(facts); Coverage = Array.AsReadOnly(coverage); ScalarBytes = bytes; }

    public static LoadedSourceReceipt Build(CatalogSnapshot catalog, IEnumerable<LoadedSourceFact> observations,
        LoadedSourceLimits? limits = null, CancellationToken cancellation = default)
    {
        if (catalog == null || observations == null) throw new ArgumentNullException(nameof(catalog));
        limits ??= new LoadedSourceLimits();
        List<LoadedSourceFact> rows = [];
        int bytes = 0;
        foreach (var row in observations)
        {
            cancellation.ThrowIfCancellationRequested();
            // The same fact and byte limits as the cache, checked again here because Build can be
            // called directly.
            if (row == null || rows.Count >= limits.MaxFacts) throw new InvalidDataException("Loaded source fact limit exceeded.");
            if (row.Kind == LoadedSourceFactKind.ProfileScope)
                throw new InvalidDataException("Ordinary category evidence cannot claim inventory-census observations.");
            bytes = checked(bytes + row.ScalarBytes);
            if (bytes > limits.MaxScalarBytes) throw new InvalidDataException("Loaded source scalar limit exceeded.");
            rows.Add(row);
        }
        cancellation.ThrowIfCancellationRequested();
        // Ordinal sorting makes the digest and route grouping independent of input order;
        // duplicates then sit next to each other, so one adjacent comparison finds them.
        rows.Sort((a, b) => string.Compare(a.Identity, b.Identity, StringComparison.Ordinal));
        for (int i = 1; i < rows.Count; i++) if (rows[i - 1].Identity == rows[i].Identity)
                throw new InvalidDataException("Ambiguous loaded source fact identity.");
        // Every catalog item name is charged to the budget before any loaded name is added.
        var compactBudget = new ClassificationSourceSnapshot.ScalarBudget(cancellation);
        var names = new HashSet<string>(catalog.Items.Keys, StringComparer.Ordinal);
        foreach (var name in names) compactBudget.Charge(name);
        // Charges only names the catalog and earlier rows lack; the 16384 cap counts catalog names
        // too.
        void AddItem(string? name)
        {
            if (names.Contains(name!)) return;
            if (names.Count >= 16384) throw new InvalidDataException("Loaded source identity bound exceeded.");
            compactBudget.Charge(name);
            names.Add(name!);
        }
        var routes = new List<MaterialRoute>();
        var coverage = new List<string>();
        var groups = new Dictionary<string, List<LoadedSourceFact>>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            cancellation.ThrowIfCancellationRequested();
            // Coverage rows become "Identity:Detail" strings and never form routes.
            if (row.Kind == LoadedSourceFactKind.Coverage) { coverage.Add(row.Identity + ":" + row.Detail); continue; }
            if (row.Output.Length == 0) throw new InvalidDataException("Missing loaded source output identity.");
            if (row.Output.StartsWith("prilero:missing-source:", StringComparison.Ordinal))
                throw new InvalidDataException("Reserved missing source input identity cannot be an output.");
            // Byproduct, Replacement and Reversible rows get only the output checks; they stay in
            // rows for semantics and the digest but join no route group.
            if (row.Kind is not (LoadedSourceFactKind.Byproduct or LoadedSourceFactKind.Replacement or LoadedSourceFactKind.Reversible))
            {
                AddItem(row.Output);
                if (row.Input.Length == 0 || row.Route.Length == 0 || row.Method.Length == 0)
                    throw new InvalidDataException("Incomplete loaded source route input.");
                if (row.Input.StartsWith("prilero:missing-source:", StringComparison.Ordinal) &&
                    catalog.Items.ContainsKey(row.Input))
                    throw new InvalidDataException("Missing source input placeholder collides with a loaded item.");
                AddItem(row.Input);
                if (!groups.TryGetValue(row.Route, out var bucket)) groups.Add(row.Route, bucket = []);
                bucket.Add(row);
            }
        }
        foreach (var group in groups.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            var first = group.Value[0];
            // Every fact in one Route group must share Output and Method, with at most 256 facts
            // per group.
            if (group.Value.Count > 256 || group.Value.Any(x => x.Output != first.Output || x.Method != first.Method))
                throw new InvalidDataException("Inconsistent/oversized loaded source route.");
            // A group with any ineligible fact or non-positive amount is dropped whole rather than
            // rejected.
            if (group.Value.Any(x => !x.Eligible || x.Amount <= 0)) continue;
            if (routes.Count >= 65536) throw new InvalidDataException("Loaded source route bound exceeded.");
            // Charges 5 bytes plus the key's UTF-8 length per route, e.g. key "mill" costs 9.
            compactBudget.ChargeBytes(5 + Encoding.UTF8.GetByteCount(group.Key));
            foreach (var item in group.Value)
            {
                compactBudget.Charge(item.Input);
                compactBudget.Charge(item.Output);
                compactBudget.Charge(item.Method);
                compactBudget.Charge(group.Key);
            }
            // Method becomes each link's Kind and the route key its Producer; the route itself is
            // named "live:" plus the key.
            routes.Add(new MaterialRoute("live:" + group.Key,
                group.Value.Select(x => new MaterialLink(x.Input, x.Output, x.Method, group.Key, true, x.Amount))));
        }
        if (names.Count > 16384 || routes.Count > 65536) throw new InvalidDataException("Loaded source inference bounds exceeded.");
        var semantics = LoadedItemSemantics.Build(catalog, rows, routes, compactBudget, cancellation, coverage);
        // Hashes every sorted row, including coverage and non-route kinds, so changing any fact
        // field changes the digest.
        string digest = ClassificationValidation.Hash(writer =>
        {
            writer.Write(Version); writer.Write(catalog.Fingerprint); writer.Write(rows.Count);
            foreach (var row in rows)
            {
                cancellation.ThrowIfCancellationRequested();
                writer.Write((int)row.Kind); writer.Write(row.Identity); writer.Write(row.Output); writer.Write(row.Input);
                writer.Write(row.Route); writer.Write(row.Method); writer.Write(row.Detail); writer.Write(row.Amount); writer.Write(row.Eligible);
            }
        });
        var snapshot = ClassificationSourceSnapshot.FromLoadedReceipt(catalog, digest, routes, semantics,
            ItemProfileScope.Build(catalog, rows, cancellation), cancellation);
        cancellation.ThrowIfCancellationRequested();
        return new(snapshot, rows.ToArray(), coverage.OrderBy(x => x, StringComparer.Ordinal).ToArray(), bytes);
    }
}

/// <summary>
/// Identity must be non-empty; output, input, route and method may be empty but are otherwise
/// checked up to 1024 chars. Detail allows up to 4096 non-control chars, and the throwing UTF-8
/// encoder rejects unpaired surrogates. Amount and Eligible are not checked here, since Build
/// filters on them.
/// </summary>
public sealed class LoadedSourceFact
{
    public LoadedSourceFactKind Kind { get; }
    public string Identity { get; }
    public string Output { get; }
    public string Input { get; }
    public string Route { get; }
    public string Method { get; }
    public string Detail { get; }
    public int Amount { get; }
    public bool Eligible { get; }
    public int ScalarBytes { get; }
    public LoadedSourceFact(LoadedSourceFactKind kind, string identity, string output = "", string input = "",
        string route = "", string method = "", string detail = "", int amount = 1, bool eligible = true)
    {
        if (!Enum.IsDefined(typeof(LoadedSourceFactKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        ClassificationValidation.Text(identity, 1024);
        foreach (var value in new[] { output, input, route, method })
            if (value == null) throw new ArgumentException("Invalid source scalar.");
            else if (value.Length != 0) ClassificationValidation.Text(value, 1024);
        if (detail == null || detail.Length > 4096 || detail.Any(char.IsControl)) throw new ArgumentException("Invalid source detail.");
        _ = new UTF8Encoding(false, true).GetByteCount(detail);
        Kind = kind; Identity = identity; Output = output; Input = input; Route = route; Method = method;
        Detail = detail; Amount = amount; Eligible = eligible;
        // Sum of the UTF-8 lengths of the six strings; identity "a1" plus output "é" with the rest
        // empty gives 2+2=4.
        ScalarBytes = new[] { identity, output, input, route, method, detail }.Sum(Encoding.UTF8.GetByteCount);
    }
}

public static class LoadedSourceSemantics
{
    /// <summary>
    /// "Iron(Clone)" gives "Iron"; a bare "(Clone)" or a name without that exact suffix gives null.
    /// </summary>
    public static string? CloneBaseName(string name)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        var suffix = "(Clone)";
        return name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.Ordinal)
            ? name[..^suffix.Length] : null;
    }
}
