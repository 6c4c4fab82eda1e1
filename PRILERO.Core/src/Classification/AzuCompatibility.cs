using System;
using System.Collections.Generic;
using System.Linq;
namespace PRILERO.Core.Classification {
    /// <summary>
    /// Check's problems sorted by what they turn off. Whole problems turn the chest rules off in
    /// AzuAutoStore altogether; the empty-chest and pickup problems turn off only the rewrite of
    /// TryStore or AnyContainerWants; new write paths are watched (log only) and noted; Notes are
    /// differences the rules survive.
    /// </summary>
    public sealed class AzuCompatibility {
        public bool Rules { get; }
        public bool EmptyChests { get; }
        public bool Pickup { get; }
        public IEnumerable<string> Whole { get; }
        public IEnumerable<string> EmptyChestProblems { get; }
        public IEnumerable<string> PickupProblems { get; }
        public IEnumerable<string> Notes { get; }
        /// <summary>Type::Method names that newly write into chests, sorted.</summary>
        public IReadOnlyList<string> NewWritePaths { get; }
        internal AzuCompatibility(IReadOnlyList<string> whole, IReadOnlyList<string> emptyChests, IReadOnlyList<string> pickup, IReadOnlyList<string> notes, IReadOnlyList<string> newWritePaths) {
            Whole = whole; EmptyChestProblems = emptyChests; PickupProblems = pickup; Notes = notes; NewWritePaths = newWritePaths;
            Rules = whole.Count == 0;
            EmptyChests = Rules && emptyChests.Count == 0;
            Pickup = Rules && pickup.Count == 0;
        }
    }

    public static partial class AzuStoreCompatibility {
        /// <summary>
        /// Check's problems, each put in its section with the same text; a new write path appears
        /// by name in NewWritePaths. A null expectedSinkCallers means ExpectedSinkCallers.
        /// </summary>
        public static AzuCompatibility Assess(AzuAssemblyShape shape, IReadOnlyList<string> expectedSinkCallers = null) {
            var whole = new List<string>();
            var emptyChests = new List<string>();
            var pickup = new List<string>();
            var notes = new List<string>();
            var newPaths = new List<string>();
            const string NewPath = "New write path: ";
            foreach (var problem in Check(shape, expectedSinkCallers)) {
                // Missing members and a missing TryStore leave nothing to hang the rule gate on; the
                // TryStore prefix gates every store whatever its body, whose shape only matters to
                // the transpiler that lets empty ruled chests take items.
                if (problem.StartsWith("Missing member: ", StringComparison.Ordinal) || problem.StartsWith("TryStore(", StringComparison.Ordinal)) whole.Add(problem);
                else if (problem.StartsWith(NewPath, StringComparison.Ordinal)) newPaths.Add(problem.Substring(NewPath.Length));
                else if (problem.StartsWith("TryStore ", StringComparison.Ordinal) || problem.StartsWith(shape.TryStore?.Name + " calls ", StringComparison.Ordinal)) emptyChests.Add(problem);
                else if (problem.StartsWith("AnyContainerWants", StringComparison.Ordinal) || problem.StartsWith(shape.AnyContainerWants?.Name + " calls ", StringComparison.Ordinal)) pickup.Add(problem);
                // A new deposit target writes through its own methods, which show up as new write
                // paths and are watched; a vanished target or path writes nothing.
                else notes.Add(problem);
            }
            return new AzuCompatibility(whole.AsReadOnly(), emptyChests.AsReadOnly(), pickup.AsReadOnly(), notes.AsReadOnly(), newPaths.AsReadOnly());
        }
    }
}
