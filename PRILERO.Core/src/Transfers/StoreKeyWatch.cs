using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Transfers
{
    /// <summary>A run-scoped `::store selected` confirmation. Store-key arrival is asynchronous and its
    /// server stack_id matches no planned move id, so it can never use the id-based verification: this
    /// watch instead counts the named destination's same-prefab items against a baseline captured with the
    /// write verdict. It owns no messaging and no store-key code — injectable evidence only.</summary>
    public sealed class StoreKeyWatch
    {
        /// <summary>40 s: the normal 30 s arrival window after a 10 s pacing retry, so a command that paces on
        /// both attempts is still observed. No failure evidence exists in that gap — items are only ever in
        /// flight on the server — and the deadline merely ends observation.</summary>
        public const double WindowSeconds = 40.0;

        /// <summary>
        /// Entries are never removed. A finished entry stays Done, so a later store for the same
        /// destination and item opens a fresh entry with its own baseline.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();

        /// <summary>The manual run's own handover path; ',transfer-run' reports use
        /// <c>Muc.TransferMucReportRoom</c> instead.</summary>
        public RunReport Report { get; } = RunReport.ForStoreKey();

        public bool Pending => entries.Any(x => !x.Done);

        /// <summary>`before` is the observation recorded with the 'moved' verdict — the same piece already
        /// counted by the pulled result is never claimed (no failure evidence exists in the gap, so a sequential
        /// failure can never confirm it). A null baseline means no count existed when the verdict was written:
        /// the whole pull is then unconfirmed rather than guessed, and no watch opens.</summary>
        public void Stored(string destination, string item, int units, int? before, bool viaMuc, Guid stack, double now)
        {
            if (destination == null) { throw new ArgumentNullException(nameof(destination)); }
            if (item == null) { throw new ArgumentNullException(nameof(item)); }
            // A zero or negative pull opens no watch and reports nothing.
            if (units < 1) { return; }
            if (before == null) { Report.Unconfirm(viaMuc, item); return; }
            // A negative baseline or a non-finite clock would make both the arrival arithmetic and
            // the deadline meaningless, so either is rejected.
            if (before.Value < 0 || double.IsNaN(now) || double.IsInfinity(now))
            {
                throw new ArgumentOutOfRangeException(nameof(before));
            }
            // Stores to the same open destination and item share one entry. The first baseline is
            // kept and later `before` values are ignored, while claims accumulate.
            var entry = entries.FirstOrDefault(x => !x.Done && x.Destination == destination && x.Item == item);
            if (entry == null) { entries.Add(entry = new Entry { Destination = destination, Item = item, ViaMuc = viaMuc, Baseline = before.Value }); }
            entry.Claimed += units;
            // Each further store restarts the window, so the deadline is always the last store
            // time plus 40 s.
            entry.Deadline = now + WindowSeconds;
            // Parts are keyed by stack id, so repeated pulls of one stack add to a single part.
            var part = entry.Parts.Find(x => x.Stack == stack);
            if (part == null) { entry.Parts.Add(new Part { Stack = stack, Units = units }); }
            else { part.Units += units; }
        }

        /// <summary>`count` is null while the destination's contents are unreadable — that read alone neither
        /// confirms nor closes, since the arrival may raise or keep the count past the window. Returns true once
        /// nothing is pending, so the fixed authorization can retire.</summary>
        public bool Observe(double now, Func<string, string, int?> count)
        {
            if (count == null) { throw new ArgumentNullException(nameof(count)); }
            foreach (var entry in entries.Where(x => !x.Done))
            {
                var observed = count(entry.Destination, entry.Item);
                // Worked example: with baseline 5, observed 12 and claimed 10, arrived is 7. The
                // entry stays open until the count reaches 15 or the deadline passes.
                var arrived = observed == null ? 0 : Math.Max(0, observed.Value - entry.Baseline);
                // A null count credits nothing and leaves the entry open until the deadline.
                // The negated comparison also ends observation when `now` is NaN.
                if (arrived >= entry.Claimed || !(now < entry.Deadline))
                {
                    // The cap keeps same-prefab items arriving from elsewhere from being credited
                    // beyond the claim.
                    Finish(entry, Math.Min(arrived, entry.Claimed));
                }
            }
            return !Pending;
        }

        /// <summary>Whole commands only: a partial verdict would waste the commands whose pieces a known count
        /// already shows. In unknown even-chunking order the moved verdict is the arbitrary prefix that arrived;
        /// every unproven remainder becomes 'unconfirmed', naming its arguments for a read verify.</summary>
        private void Finish(Entry entry, int arrived)
        {
            // Arrivals are allotted to parts in insertion order. With parts of 4 and 6 and 7
            // arrived, the first is moved in full, the second moves 3 and is also reported
            // unconfirmed.
            entry.Done = true;
            foreach (var part in entry.Parts)
            {
                var moved = Math.Min(arrived, part.Units);
                arrived -= moved;
                if (moved > 0) { Report.Moved(moved, entry.ViaMuc, entry.Item, part.Stack, entry.Destination); }
                // One unconfirm is reported per short part, not per missing unit.
                if (moved < part.Units) { Report.Unconfirm(entry.ViaMuc, entry.Item); }
            }
        }

        private sealed class Part
        {
            internal Guid Stack;
            internal int Units;
        }

        private sealed class Entry
        {
            internal string Destination = "";
            internal string Item = "";
            internal bool ViaMuc;
            internal int Baseline;
            internal int Claimed;
            internal double Deadline;
            internal bool Done;
            internal readonly List<Part> Parts = new List<Part>();
        }
    }
}
