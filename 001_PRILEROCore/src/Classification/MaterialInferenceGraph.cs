using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Classification;

/// <summary>
/// One input-to-output edge; all four identities must be nonblank and at most 2048 characters.
/// </summary>
public sealed class MaterialLink
{
    public string Input { get; }
    public string Output { get; }
    public string Kind { get; }
    public string Producer { get; }
    public bool Enabled { get; }
    public int Amount { get; }
    public bool UpgradeOnly { get; }
    public MaterialLink(string input, string output, string kind, string producer, bool enabled = true, int amount = 1, bool upgradeOnly = false)
    {
        Input = MaterialRoute.Identity(input);
        Output = MaterialRoute.Identity(output);
        Kind = MaterialRoute.Identity(kind);
        Producer = MaterialRoute.Identity(producer);
        Enabled = enabled;
        Amount = amount;
        UpgradeOnly = upgradeOnly;
    }
    /// <summary>
    /// Only enabled, positive, non-upgrade links of a listed creation kind count; any other Kind
    /// string never carries material.
    /// </summary>
    internal bool CarriesMaterial => Enabled && Amount > 0 && !UpgradeOnly &&
        (Kind is "craft" or "smelt" or "cook" or "ferment" or "cultivate" or "produce" or "hatch" or "grow" or "exchange" or "disenchant");
}

public sealed class MaterialRoute
{
    public string Id { get; }
    public string Output { get; }
    public bool AnyIngredient { get; }
    public IReadOnlyList<MaterialLink> Inputs { get; }
    public MaterialRoute(string id, IEnumerable<MaterialLink> inputs, bool anyIngredient = false)
    {
        Id = Identity(id);
        // Takes at most 257 rows so an oversized or unbounded source is detected without
        // enumerating it fully.
        var rows = inputs.Take(257).ToArray();
        if (rows.Length == 0 || rows.Length > 256 || rows.Any(x => x == null || !x.CarriesMaterial))
            throw new ArgumentException("A production route needs 1–256 positive enabled creation inputs.");
        // The output is taken from the first row, and the next check requires every row to share
        // it, along with the kind and producer.
        Output = rows[0].Output; AnyIngredient = anyIngredient;
        if (rows.Any(x => x.Output != Output || x.Kind != rows[0].Kind || x.Producer != rows[0].Producer))
            throw new ArgumentException("A route must describe one producer, kind and output.");
        // Duplicate inputs collapse to the link with the smallest Amount; the result is sorted
        // ordinally so equal routes always compare in the same order.
        Inputs = Array.AsReadOnly(rows.GroupBy(x => x.Input, StringComparer.Ordinal)
            .Select(g => g.OrderBy(x => x.Amount).First()).OrderBy(x => x.Input, StringComparer.Ordinal).ToArray());
    }
    internal static string Identity(string value) => string.IsNullOrWhiteSpace(value) || value.Length > 2048
        ? throw new ArgumentException("Expected a nonempty bounded identity/evidence value.") : value;
}

/// <summary>
/// Upper bounds are hard caps: facts up to 65536, scalar bytes up to 8 MiB, up to 256 steps per
/// tick, slices up to 10 ms and builds up to 900 s.
/// </summary>
public sealed class LoadedSourceLimits
{
    public int MaxFacts { get; }
    public int MaxScalarBytes { get; }
    public int StepsPerTick { get; }
    public double SliceMilliseconds { get; }
    public double BuildSeconds { get; }
    public LoadedSourceLimits(int maxFacts = 65536, int maxScalarBytes = 8 * 1024 * 1024,
        int stepsPerTick = 32, double sliceMilliseconds = 1, double buildSeconds = 30)
    {
        // All violations report maxFacts as the parameter name, whichever limit is out of range.
        if (maxFacts is < 1 or > 65536 || maxScalarBytes is < 1 or > 8 * 1024 * 1024 || stepsPerTick is < 1 or > 256 ||
            double.IsNaN(sliceMilliseconds) || sliceMilliseconds <= 0 || sliceMilliseconds > 10 ||
            double.IsNaN(buildSeconds) || buildSeconds <= 0 || buildSeconds > 900) throw new ArgumentOutOfRangeException(nameof(maxFacts));
        MaxFacts = maxFacts; MaxScalarBytes = maxScalarBytes; StepsPerTick = stepsPerTick; SliceMilliseconds = sliceMilliseconds; BuildSeconds = buildSeconds;
    }
}
