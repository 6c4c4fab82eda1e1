using System;
using System.Collections.Generic;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// The undo for what the panel changed at each chest: the rule the panel put
    /// there, and, once undone, the one it wrote back.
    /// </summary>
    /// <typeparam name="TKey">How a chest is identified.</typeparam>
    public sealed class RuleHistory<TKey>
    {
        /// <summary>
        /// One record per chest: only the latest change can be undone, with no deeper history.
        /// </summary>
        private readonly Dictionary<TKey, RuleUndo> records = new Dictionary<TKey, RuleUndo>();

        /// <summary>How many chests have anything to undo, or to redo.</summary>
        public int Count => records.Count;

        /// <summary>Where the chest stands, for the button's state and its tooltip; <see langword="null"/> when the panel has changed nothing there.</summary>
        public RuleUndo For(TKey chest) =>
            records.TryGetValue(chest, out var record) ? record : null;

        /// <summary>What the panel wrote, over what was there; replaces any earlier record for the chest. A change that leaves the rule as it was is ignored.</summary>
        public void Changed(TKey chest, string before, string after)
        {
            if (before == null) throw new ArgumentNullException(nameof(before));
            if (after == null) throw new ArgumentNullException(nameof(after));
            // An edit that changes nothing leaves any earlier record for the chest in place.
            if (StringComparer.Ordinal.Equals(before, after)) return;
            records[chest] = new RuleUndo(before, after, redo: false);
        }

        /// <summary>The rule the writer put in its place: the record flips between undo and redo.</summary>
        public void Restored(TKey chest, string written)
        {
            if (written == null) throw new ArgumentNullException(nameof(written));
            // A chest with no record stays without one.
            if (!records.TryGetValue(chest, out var record)) return;
            // The undone rule becomes the new before, and Redo flips. Changed(A, B) then
            // Restored(A) gives (B, A, redo), so the next restore writes B back.
            records[chest] = new RuleUndo(record.After, written, redo: !record.Redo);
        }

        /// <summary>Forgets the chest.</summary>
        public void Drop(TKey chest) => records.Remove(chest);

        /// <summary>Forgets every chest.</summary>
        public void Clear() => records.Clear();
    }
}
