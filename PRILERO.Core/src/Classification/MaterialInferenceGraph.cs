/*
 * Defines one edge of the material graph, plus the limits that bound loaded-source capture and
 * receipt building. MaterialLink normalizes its four strings through MaterialRoute.Identity, and
 * CarriesMaterial decides whether an edge moves material. LoadedSourceLimits checks every range
 * once, so consumers use the values directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Classification;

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
    /// Kind is matched after normalization against a fixed list; an upgrade-only, disabled or
    /// zero-amount link never carries material.
    /// </summary>
    internal bool CarriesMaterial => Enabled && Amount > 0 && !UpgradeOnly &&
        (Kind is "craft" or "smelt" or "cook" or "ferment" or "cultivate" or "produce" or "hatch" or "grow" or "exchange" or "disenchant");
}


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
        // Allowed ranges are 1–65536 facts, 1 byte–8 MiB, 1–256 steps, slices above 0 up to 10 ms,
        // and builds above 0 up to 900 s; any value outside them throws.
        if (maxFacts is < 1 or > 65536 || maxScalarBytes is < 1 or > 8 * 1024 * 1024 || stepsPerTick is < 1 or > 256 ||
            double.IsNaN(sliceMilliseconds) || sliceMilliseconds <= 0 || sliceMilliseconds > 10 ||
            double.IsNaN(buildSeconds) || buildSeconds <= 0 || buildSeconds > 900) throw new ArgumentOutOfRangeException(nameof(maxFacts));
        MaxFacts = maxFacts; MaxScalarBytes = maxScalarBytes; StepsPerTick = stepsPerTick; SliceMilliseconds = sliceMilliseconds; BuildSeconds = buildSeconds;
    }
}
