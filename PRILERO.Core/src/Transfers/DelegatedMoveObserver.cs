/*
 * Tracks a move handed off to another handler by comparing item counts against a baseline captured
 * at the start. It runs until the move is confirmed, refused or out of time. The caller polls
 * Observe with fresh counts, while SourceTaken and SourceUnknown change how the source count is
 * interpreted between polls. Once a terminal state is set, Observe returns it unchanged.
 */
using System;

namespace PRILERO.Core.Transfers
{
    public sealed class DelegatedMoveObserver
    {
        public const double DefaultWindowSeconds = 40;
        private readonly int destinationBefore;
        private readonly int otherDestinationBefore;
        private int sourceBefore;
        private bool sourceUnknown;
        private readonly double deadline;
        private bool taken;

        public MoveRoute Route { get; }
        public int Units { get; }
        public DelegatedMoveState State { get; private set; }
        public int MovedUnits { get; private set; }
        public string Detail { get; private set; } = "";

        /// <summary>
        /// Direct routes are rejected. The source must hold at least the units being moved, and the
        /// deadline is now plus a positive window.
        /// </summary>
        public DelegatedMoveObserver(MoveRoute route, int units,
            int sourceBefore, int destinationBefore, int otherDestinationBefore,
            double now, double windowSeconds = DefaultWindowSeconds)
        {
            if (route == MoveRoute.Direct)
                throw new ArgumentException("Direct moves are verified synchronously.", nameof(route));
            if (units < 1 || sourceBefore < units || destinationBefore < 0 || otherDestinationBefore < 0)
                throw new ArgumentOutOfRangeException(nameof(units));
            if (double.IsNaN(now) || double.IsInfinity(now) || windowSeconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(now));
            Route = route;
            Units = units;
            this.sourceBefore = sourceBefore;
            this.destinationBefore = destinationBefore;
            this.otherDestinationBefore = otherDestinationBefore;
            deadline = now + windowSeconds;
        }

        /// <summary>
        /// Lowers the source baseline by units removed for another reason, so they are not counted
        /// as taken by this move.
        /// </summary>
        public void SourceTaken(int units)
        {
            if (units < 0)
                throw new ArgumentOutOfRangeException(nameof(units));
            sourceBefore -= units;
        }

        /// <summary>
        /// After this call, the MucAdd branch stops inferring refunds from the source count and
        /// waits only for arrival or the deadline.
        /// </summary>
        public void SourceUnknown() { sourceUnknown = true; }

        public DelegatedMoveState Observe(double now, int source, int destination,
            int otherDestination, bool sessionCurrent)
        {
            if (State != DelegatedMoveState.Pending)
                return State;
            if (!sessionCurrent)
                return Finish(DelegatedMoveState.Unconfirmed, 0,
                    "the session ended while MultiUserChest was moving it");
            // A drop in the destination counts as zero arrived. Taken can be negative when the
            // source has grown.
            int arrived = Math.Max(0, destination - destinationBefore);
            int taken = sourceBefore - source;
            if (Route == MoveRoute.MucAdd)
            {
                // Records that the source was drawn down at some poll, so a later return to the
                // baseline reads as a refund. Example: moving 10 units from a source of 10, a poll
                // with source 0 sets this flag. A later poll with source 4 and destination +6
                // gives taken 6 equal to arrived 6, which is a partial move of 6.
                if (taken > 0) this.taken = true;
                if (arrived >= Units)
                    return Finish(DelegatedMoveState.Moved, Units, "arrived");
                if (sourceUnknown)
                    return now < deadline
                        ? State
                        : Finish(DelegatedMoveState.Unconfirmed, 0,
                            $"after {DefaultWindowSeconds:0} s: destination +{arrived}; " +
                            "another move changed the source");
                if (this.taken && taken <= 0 && arrived == 0)
                    return Finish(DelegatedMoveState.Refused, 0, "refunded by MultiUserChest");
                if (this.taken && arrived > 0 && taken == arrived)
                    return Finish(DelegatedMoveState.Moved, arrived, "partly arrived; the rest was refunded");
            }
            else
            {
                // Another item arriving at the other destination makes the outcome ambiguous, so
                // the move ends Unconfirmed.
                if (otherDestination > otherDestinationBefore)
                    return Finish(DelegatedMoveState.Unconfirmed, 0, "a different item arrived");
                if (arrived >= Units)
                    return Finish(DelegatedMoveState.Moved, Units, "arrived");
            }
            return now < deadline ? State : Finish(
                DelegatedMoveState.Unconfirmed, 0,
                $"after {DefaultWindowSeconds:0} s: source −{taken}, destination +{arrived}");
        }

        private DelegatedMoveState Finish(
            DelegatedMoveState state, int moved, string detail)
        {
            State = state;
            MovedUnits = moved;
            Detail = detail;
            return state;
        }
    }
}
