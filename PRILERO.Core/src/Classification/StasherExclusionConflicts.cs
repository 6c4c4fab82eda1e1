/*
 * Lists prefabs that a rule accepts but the Stasher exclusion does not allow, keeping the full
 * ordinal-sorted list and its first five entries as examples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Classification
{
    /// <summary>Reports rule matches that the Stasher exclusion will suppress.</summary>
    public sealed class StasherExclusionConflicts
    {
        public const int MaximumExamples = 5;
        public int Count { get; }
        public IReadOnlyList<string> Examples { get; }
        public IReadOnlyList<string> Items { get; }
        private StasherExclusionConflicts(IReadOnlyList<string> items)
        {
            Items = items;
            Count = items.Count;
            Examples = Array.AsReadOnly(items.Take(MaximumExamples).ToArray());
        }
        public static StasherExclusionConflicts Find(
            IEnumerable<string?> prefabs,
            Func<string, bool> ruleAccepts,
            Func<string, bool> stasherAllows)
        {
            if (prefabs is null) throw new ArgumentNullException(nameof(prefabs));
            if (ruleAccepts is null) throw new ArgumentNullException(nameof(ruleAccepts));
            if (stasherAllows is null) throw new ArgumentNullException(nameof(stasherAllows));
            // Nulls and ordinal duplicates are dropped first, and stasherAllows is called only
            // when ruleAccepts returns true; prefabs b, a, b and null, with every rule accepting
            // and only a allowed, give Items [b] and Count 1.
            return new StasherExclusionConflicts(prefabs.Where(x => x is not null)
                .Distinct(StringComparer.Ordinal)!.Where(x => ruleAccepts(x!) && !stasherAllows(x!))
                .OrderBy(x => x, StringComparer.Ordinal).ToList().AsReadOnly());
        }
    }
}
