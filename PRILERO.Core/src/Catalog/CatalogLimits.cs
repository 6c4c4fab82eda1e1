/*
 * Holds validated limits for catalog capture and build; each default is also the largest accepted
 * value, so callers can only tighten them.
 */
using System;

namespace PRILERO.Core.Catalog
{
    /// <summary>Immutable production fact bounds.</summary>
    public sealed class CatalogLimits
    {
        public int MaxItems { get; }
        public int MaxRecipes { get; }
        public int MaxRows { get; }
        public int MaxScalarBytes { get; }
        public int StepsPerTick { get; }
        /// <summary>
        /// CatalogCache uses SliceMilliseconds to bound one tick's capture loop and BuildSeconds as
        /// the deadline for capture and build together.
        /// </summary>
        public double SliceMilliseconds { get; }
        public double BuildSeconds { get; }
        public CatalogLimits(int maxItems = 16384, int maxRecipes = 32768, int maxRows = 131072,
            int maxScalarBytes = 33554432, int stepsPerTick = 64, double sliceMilliseconds = 2, double buildSeconds = 30)
        {
            // Every count must be at least 1, and the slice and deadline must be finite and above
            // zero; NaN and infinity are rejected separately because range comparisons alone let
            // NaN through.
            if (maxItems < 1 || maxItems > 16384 || maxRecipes < 1 || maxRecipes > 32768 || maxRows < 1 || maxRows > 131072
                || maxScalarBytes < 1 || maxScalarBytes > 33554432 || stepsPerTick < 1 || stepsPerTick > 64
                || !Finite(sliceMilliseconds) || sliceMilliseconds <= 0 || sliceMilliseconds > 2
                || !Finite(buildSeconds) || buildSeconds <= 0 || buildSeconds > 30)
                throw new ArgumentOutOfRangeException(nameof(maxItems), "Catalog limits must remain within production safety caps.");
            MaxItems = maxItems; MaxRecipes = maxRecipes; MaxRows = maxRows; MaxScalarBytes = maxScalarBytes;
            StepsPerTick = stepsPerTick; SliceMilliseconds = sliceMilliseconds; BuildSeconds = buildSeconds;
        }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
