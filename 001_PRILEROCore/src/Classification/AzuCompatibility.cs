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
        /// The checks of Check, each problem put in its section with the same text; a new write
        /// path appears by name in NewWritePaths. A null expectedSinkCallers means
        /// ExpectedSinkCallers.
        /// </summary>
        public static AzuCompatibility Assess(AzuAssemblyShape shape, IReadOnlyList<string> expectedSinkCallers = null) {
            if (shape == null) throw new ArgumentNullException("shape");
            var expectedSinks = expectedSinkCallers ?? ExpectedSinkCallers;
            var whole = new List<string>();
            var emptyChests = new List<string>();
            var pickup = new List<string>();
            var notes = new List<string>();
            // Missing members and a missing TryStore leave nothing to hang the rule gate on.
            foreach (var member in shape.MissingMembers) whole.Add("Missing member: " + member);
            if (shape.TryStore == null) whole.Add("TryStore(Container, ref ItemData, bool, bool) not found.");
            else {
                // The TryStore prefix gates every store whatever its body; the body's shape only
                // matters to the transpiler that lets empty ruled chests take items.
                RequireOnce(shape.TryStore, HaveItem, emptyChests); RequireOnce(shape.TryStore, CanItemBeStored, emptyChests);
                var calls = shape.TryStore.Calls;
                int write = calls.Select((call, index) => new { call, index }).Where(x => OwnerWrites.Contains(x.call, StringComparer.Ordinal)).Select(x => x.index).DefaultIfEmpty(-1).Min();
                if (write < 0) emptyChests.Add("TryStore no longer writes through MoveStack/TryStoreToOtherOwner.");
                else if (IndexOf(calls, HaveItem) > write || IndexOf(calls, CanItemBeStored) > write) emptyChests.Add("TryStore checks no longer precede its writes.");
            }
            if (shape.AnyContainerWants == null) pickup.Add("AnyContainerWants(ItemDrop) not found.");
            else {
                RequireOnce(shape.AnyContainerWants, HaveItem, pickup); RequireOnce(shape.AnyContainerWants, CanItemBeStored, pickup); RequireOnce(shape.AnyContainerWants, GetInventory, pickup);
                if (shape.AnyContainerWants.LocalTypes.Count(x => x == "Container") != 1) pickup.Add("AnyContainerWants no longer keeps exactly one Container local.");
            }
            // A new deposit target writes through its own methods, which show up as new write
            // paths and are watched; a vanished target or path writes nothing.
            var actualImplementers = new HashSet<string>(shape.ContainerImplementers, StringComparer.Ordinal);
            foreach (var added in actualImplementers.Except(ExpectedImplementers, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)) notes.Add("New deposit target type: " + added);
            foreach (var missing in ExpectedImplementers.Except(actualImplementers, StringComparer.Ordinal)) notes.Add("Missing deposit target type: " + missing);
            var actualSinks = new HashSet<string>(shape.SinkCallers, StringComparer.Ordinal);
            var newPaths = actualSinks.Except(expectedSinks, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            foreach (var missing in expectedSinks.Except(actualSinks, StringComparer.Ordinal)) notes.Add("Write path moved or removed: " + missing);
            return new AzuCompatibility(whole.AsReadOnly(), emptyChests.AsReadOnly(), pickup.AsReadOnly(), notes.AsReadOnly(), Array.AsReadOnly(newPaths));
        }
    }
}
