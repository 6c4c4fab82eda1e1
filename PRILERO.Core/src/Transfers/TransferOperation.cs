/*
 * Tracks one deposit plan through a one-way lifecycle. BeginApplying either refuses on fresh
 * validation or enters Applying. After that, Verify records the moved units, or Refuse marks the
 * outcome Unconfirmed because the move may already have happened. Moved units are 0 when nothing
 * ran, null while unknown, and the proven count once verified.
 */
using System;

namespace PRILERO.Core.Transfers
{
    public sealed class TransferOperation
    {
        public TransferOperation(DepositPlan plan)
        {
            Plan = plan ?? throw new ArgumentNullException(nameof(plan));
        }

        public DepositPlan Plan { get; }
        public TransferExecutionState State { get; private set; }
        public TransferRefusal Reason { get; private set; }
        public bool MayHaveExecuted { get { return State == TransferExecutionState.Applying; } }
        public int? VerifiedMovedUnits { get; private set; } = 0;
        /// <summary>
        /// With RequestedUnits 10 and 6 verified, 4 remain; the value is null while the moved count
        /// is unknown.
        /// </summary>
        public int? VerifiedRemainingUnits { get { return VerifiedMovedUnits == null ? (int?)null : Plan.RequestedUnits - VerifiedMovedUnits.Value; } }
        public bool IsTerminal { get { return State == TransferExecutionState.Verified || State == TransferExecutionState.Refused || State == TransferExecutionState.Unconfirmed; } }

        public TransferRefusal BeginApplying(TransferRefusal freshValidation)
        {
            Require(TransferExecutionState.Planned);
            // Unconfirmed is kept for refusals made after applying began, and undefined enum
            // values are rejected too.
            if (freshValidation == TransferRefusal.Unconfirmed) { throw new ArgumentException("Invalid refusal reason."); }
            if (!Enum.IsDefined(typeof(TransferRefusal), freshValidation)) { throw new ArgumentException("Invalid refusal reason."); }
            if (freshValidation != TransferRefusal.None)
            {
                Reason = freshValidation;
                State = TransferExecutionState.Refused; VerifiedMovedUnits = 0; return freshValidation;
            }
            // From here the move may have executed, so the moved count stays unknown until Verify
            // or Refuse settles it.
            State = TransferExecutionState.Applying; VerifiedMovedUnits = null; return TransferRefusal.None;
        }
        public TransferRefusal Verify(int sourceDecrease, int destinationIncrease, bool exactIdentityConserved, bool ownerAndSessionCurrent, bool finalStateMatchesPlan, int unexpectedGroundUnits = 0)
        {
            Require(TransferExecutionState.Applying);
            // Every check must pass: 1 to PlannedUnits units leave the source, the same number
            // arrive, and nothing lands on the ground; a decrease of 5 with an increase of 4
            // fails.
            if (sourceDecrease <= 0 || sourceDecrease > Plan.PlannedUnits || sourceDecrease != destinationIncrease
                || !exactIdentityConserved || !ownerAndSessionCurrent || !finalStateMatchesPlan || unexpectedGroundUnits != 0)
            {
                // While Applying, this ends as Unconfirmed, not Refused.
                return Refuse(TransferRefusal.InvariantFailed);
            }
            VerifiedMovedUnits = sourceDecrease; State = TransferExecutionState.Verified; return TransferRefusal.None;
        }
        public TransferRefusal Refuse(TransferRefusal reason)
        {
            if (reason == TransferRefusal.None || reason == TransferRefusal.Unconfirmed) { throw new ArgumentException("Invalid refusal reason."); }
            if (!Enum.IsDefined(typeof(TransferRefusal), reason)) { throw new ArgumentException("Invalid refusal reason."); }
            if (State == TransferExecutionState.Verified || State == TransferExecutionState.Refused) { throw new InvalidOperationException("Terminal live operation cannot be rewritten."); }
            // Repeated refusals of an unconfirmed operation keep the first reason and answer
            // Unconfirmed.
            if (State == TransferExecutionState.Unconfirmed) { return TransferRefusal.Unconfirmed; }
            Reason = reason;
            // Before applying nothing ran, so the refusal is final with zero units moved.
            if (!MayHaveExecuted) { State = TransferExecutionState.Refused; VerifiedMovedUnits = 0; return reason; }
            State = TransferExecutionState.Unconfirmed; VerifiedMovedUnits = null; return TransferRefusal.Unconfirmed;
        }
        private void Require(TransferExecutionState expected)
        {
            if (State != expected) { throw new InvalidOperationException("Illegal transfer lifecycle transition."); }
        }
    }
}
