/*
 * Runs a queue of item moves for cleanup across several frames. MoveRun holds one run's state: the
 * move list and its cursor Next, moves set aside in Deferred, moves awaiting a delegated result in
 * Delegated, and the report. MoveRunner.Update starts up to eight moves per frame while under 2 ms
 * have passed, polls delegated moves every PollSeconds, and calls Finish once all three are empty.
 * A changed ZNet instance or a missing local player aborts the run. Subclasses supply the move
 * details and ExecuteChecked, and use WriteDirect and Report to perform and classify a direct
 * inventory move.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using PRILERO.Core.Transfers;
using PRILERO.Transfers;

namespace PRILERO.Cleanup
{
    internal abstract class MoveRun<TMove> where TMove : class
    {
        internal CleanupReport Report = new CleanupReport();
        internal readonly List<MovePending<TMove>> Delegated = new List<MovePending<TMove>>();
        internal readonly List<TMove> Deferred = new List<TMove>();
        internal readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Update, Poll and WriteDirect compare this with ZNet.instance by reference, so it must
        /// hold the instance that was current when the run began.
        /// </summary>
        internal object Session;
        internal Dictionary<string, Container> Chests;
        internal GameInventorySnapshotAdapter Adapter;
        internal abstract IReadOnlyList<TMove> Moves { get; }
        internal float Radius;
        /// <summary>
        /// Index of the next move in Moves to take. Every move before it was started, set aside or
        /// refused.
        /// </summary>
        internal int Next;
        internal bool PolicyChanged;
        /// <summary>
        /// Execute clears this before each move, and WriteDirect sets it just before the game
        /// write. On an exception it decides between a refused and an unconfirmed report.
        /// </summary>
        internal bool MayHaveWritten;
        /// <summary>
        /// Next poll time, in Time.unscaledTime seconds.
        /// </summary>
        internal float NextPoll;
    }

    internal sealed class MovePending<TMove> where TMove : class
    {
        /// <summary>
        /// A move whose outcome its Observer settles over later polls.
        /// </summary>
        internal TMove Move;
        internal Container Source;
        internal Container Destination;
        internal string Key = "";
        internal PRILERO.Core.Transfers.DelegatedMoveObserver Observer;
    }

    internal abstract class MoveRunner<TMove, TRun> where TMove : class where TRun : MoveRun<TMove>
    {
        /// <summary>
        /// Setting a move aside counts toward this limit too.
        /// </summary>
        private const int MovesPerFrame = 8;
        private const double FrameBudgetMilliseconds = 2d;
        protected readonly ManualLogSource log;
        private readonly Interface.RunResults results;
        protected TRun active;
        internal bool Running => active != null;
        /// <summary>
        /// Example: 10 moves, Next 6 and 2 deferred gives "4/10 started", because set-aside moves
        /// passed the cursor without starting.
        /// </summary>
        internal string Progress => active is { } run
            ? $"{run.Next - run.Deferred.Count}/{run.Moves.Count} started, {run.Delegated.Count} pending, {run.Deferred.Count} set aside"
            : "idle";
        internal string LastSummary { get; private set; } = "";

        protected MoveRunner(ManualLogSource log, Interface.RunResults results)
        {
            this.log = log;
            this.results = results;
        }

        // A move that must wait is set aside and retried on a later attempt.
        protected virtual bool Waits(TRun run, TMove next) { return false; }

        // True stops this frame's starts; the next move stays queued for the next frame.
        protected virtual bool HoldNext(TRun run) { return false; }

        internal void EndWorld()
        {
            if (active != null) Abort(TransferRefusal.WorldChanged);
        }

        protected static string Cause(Exception error) => error.GetType().Name + ": " + error.Message;

        internal void Update()
        {
            var run = active;
            if (run == null) return;
            // A changed world or a missing player refuses everything not yet started.
            if (ZNet.instance != run.Session || !Player.m_localPlayer)
            {
                Abort(TransferRefusal.WorldChanged);
                return;
            }
            var started = 0;
            var stopwatch = Stopwatch.StartNew();
            while (started < MovesPerFrame && stopwatch.Elapsed.TotalMilliseconds < FrameBudgetMilliseconds)
            {
                // Set-aside moves are retried first. The earliest one that no longer waits is
                // taken.
                var next = run.Deferred.FindIndex(x => !Waits(run, x));
                if (next < 0)
                {
                    // When nothing set aside can run and the cursor is at the end, the loop stops.
                    // The run stays open until the set-aside moves can run.
                    if (run.Next >= run.Moves.Count) break;
                    if (Waits(run, run.Moves[run.Next]))
                    {
                        // The cursor's next move waits: set it aside.
                        run.Deferred.Add(run.Moves[run.Next++]);
                        started++;
                        continue;
                    }
                }
                // Checked before a move is removed from either list, so a held move stays queued.
                if (HoldNext(run)) break;
                TMove move;
                if (next >= 0)
                {
                    move = run.Deferred[next];
                    run.Deferred.RemoveAt(next);
                }
                else
                {
                    move = run.Moves[run.Next++];
                }
                Execute(run, move);
                started++;
            }
            if (run.Delegated.Count > 0 && UnityEngine.Time.unscaledTime >= run.NextPoll)
            {
                // Polling is throttled to once per PollSeconds, and only while delegated moves
                // exist.
                run.NextPoll = UnityEngine.Time.unscaledTime + PollSeconds;
                Poll(run);
            }
            // Finish needs the cursor at the end and nothing delegated or set aside.
            if (run.Next >= run.Moves.Count && run.Delegated.Count == 0 && run.Deferred.Count == 0) Finish();
        }

        protected abstract float PollSeconds { get; }

        private void Poll(TRun run)
        {
            var now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            // The array copy lets Delegated be changed inside the loop.
            foreach (var pending in run.Delegated.ToArray())
            {
                // When invalid, the observer is still called, with zero counts and valid false, so
                // it can settle the move.
                var valid = ZNet.instance == run.Session && PendingCurrent(run, pending);
                var observed = (default(int), default(int), default(int));
                // A failed observation marks this move invalid without stopping the poll.
                // OutOfMemoryException propagates.
                if (valid) { try { observed = Observe(run, pending); } catch (Exception error) when (!(error is OutOfMemoryException)) { valid = false; Log(pending.Move, "observation failed: " + Cause(error)); } }
                var state = pending.Observer.Observe(now, observed.Item1, observed.Item2, observed.Item3, valid);
                if (state == DelegatedMoveState.Pending) continue;
                run.Delegated.Remove(pending);
                Resolve(run, pending);
            }
        }

        protected abstract (int, int, int) Observe(TRun run, MovePending<TMove> pending);
        protected abstract bool PendingCurrent(TRun run, MovePending<TMove> pending);

        private void Resolve(TRun run, MovePending<TMove> pending)
        {
            var observer = pending.Observer;
            var move = pending.Move;
            // Example: Units 20 and MovedUnits 15 reports 15 moved and one DestinationFull
            // remainder. Refused reports Cancelled, and any other settled state is unconfirmed.
            switch (observer.State)
            {
                case DelegatedMoveState.Verified:
                    run.Report.Moved(observer.MovedUnits, true, Prefab(move), Stack(move));
                    if (observer.MovedUnits < observer.Units) run.Report.Remain(CleanupReason.DestinationFull, Prefab(move));
                    log.LogInfo(MovedViaMuc(move, observer));
                    break;
                case DelegatedMoveState.Refused:
                    run.Report.Refuse(TransferRefusal.Cancelled, Prefab(move));
                    Log(move, "MultiUserChest: " + observer.Detail);
                    break;
                default:
                    run.Report.Unconfirm(true, Prefab(move));
                    Log(move, "unconfirmed via MultiUserChest: " + observer.Detail + ". Not corrected (D041).");
                    break;
            }
        }

        protected abstract string MovedViaMuc(TMove move, DelegatedMoveObserver observer);

        // Nothing already moved is undone; every move not started is reported refused.
        private void Abort(TransferRefusal reason)
        {
            // Refusals are reported in order: moves after the cursor first, then set-aside moves.
            var run = active;
            while (run.Next < run.Moves.Count) run.Report.Refuse(reason, Prefab(run.Moves[run.Next++]));
            foreach (var move in run.Deferred) run.Report.Refuse(reason, Prefab(move));
            run.Deferred.Clear();
            // Delegated moves still waiting are reported unconfirmed, not cancelled.
            foreach (var pending in run.Delegated)
            {
                run.Report.Unconfirm(true, Prefab(pending.Move));
                Log(pending.Move, "the run ended before MultiUserChest answered");
            }
            run.Delegated.Clear();
            Finish();
        }

        protected void Finish()
        {
            // active is cleared first, so Running is already false while the summary is published.
            // An exception from Dispose is swallowed so the summary and report still go out.
            var run = active;
            active = null;
            try { run.Adapter.Dispose(); } catch { }
            LastSummary = run.Report.Summary();
            log.LogInfo(LastSummary + $" ({run.Clock.Elapsed.TotalMilliseconds:0} ms)");
            CleanupRunner.Say(LastSummary);
            results.Publish(run.Report);
        }

        private void Execute(TRun run, TMove move)
        {
            run.MayHaveWritten = false;
            try { ExecuteChecked(run, move); }
            catch (Exception error) when (!(error is OutOfMemoryException))
            {
                if (run.MayHaveWritten)
                {
                    // The first argument is true when the move has a non-default route.
                    run.Report.Unconfirm(Route(move) != default(CleanupRoute), Prefab(move));
                    Log(move, "failed after the write (" + Cause(error) + "); result unconfirmed. Not corrected (D041).");
                }
                else
                {
                    run.Report.Refuse(TransferRefusal.ExecutionFailed, Prefab(move));
                    Log(move, "failed before any write: " + Cause(error));
                }
            }
        }

        protected abstract string Prefab(TMove move);
        protected abstract Guid Stack(TMove move);
        protected abstract CleanupRoute Route(TMove move);
        protected abstract string PolicyStamp(TRun run);
        protected abstract void Log(TMove move, string text);
        protected abstract void ExecuteChecked(TRun run, TMove move);

        /// <summary>
        /// Plans the deposit, asks the game to move the item, recaptures both inventories and
        /// verifies the change. It returns Moved, Refused or Unconfirmed, and only a refusal from
        /// the plan comes before any write.
        /// </summary>
        protected DirectMoveResult WriteDirect(TRun run, TMove move, Func<GameInventoryCapture> captureSource, Func<GameInventoryCapture> captureDestination, GameInventoryCapture before, GameInventoryCapture beforeDestination, Inventory source, Inventory destination, ItemDrop.ItemData item, Guid handle, TransferItemIdentity identity, int units, int x, int y, Guid? merge, string ruleStamp, Func<((long, ushort), (long, ushort))> owners, Func<bool> ownersLocal, (string Source, string Destination) labels)
        {
            var now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            // Example: 50 units asked of a stack of 30 makes actual 30. If the source then drops
            // by 20, Report adds a DestinationFull remainder.
            var actual = Math.Min(units, item.m_stack);
            // The plan's deadline is five seconds after now. Returning here leaves MayHaveWritten
            // false.
            var refusal = DepositPlan.TryCreateAt(Guid.NewGuid(), Guid.NewGuid(), PolicyStamp(run), ruleStamp, before.Snapshot, beforeDestination.Snapshot, handle, units, x, y, merge, now, now + 5d, out var plan);
            if (refusal != TransferRefusal.None) return DirectMoveResult.Refused(refusal, null);
            var operation = new TransferOperation(plan);
            operation.BeginApplying();
            // Owner keys are read before the write so that a change of owner during the move fails
            // verification.
            var keysBefore = owners();
            // Set before the write, so any later exception reports the move unconfirmed, not
            // refused.
            run.MayHaveWritten = true;
            try { destination.MoveItemToThis(source, item, plan.PlannedUnits, plan.DestinationX, plan.DestinationY); }
            catch (Exception error) when (!(error is OutOfMemoryException))
            {
                operation.Refuse(TransferRefusal.WriteThrew);
                return DirectMoveResult.Unconfirmed("the game's move threw " + Cause(error) + "; result unconfirmed");
            }
            // Names the source until its recapture returns, then the destination, so the message
            // names whichever capture failed.
            var afterSourceLabel = labels.Source;
            GameInventoryCapture after, afterDestination;
            try { after = captureSource(); afterSourceLabel = labels.Destination; afterDestination = captureDestination(); }
            catch (Exception error) when (!(error is OutOfMemoryException))
            {
                operation.Refuse(TransferRefusal.WriteThrew);
                return DirectMoveResult.Unconfirmed("recapture of the " + afterSourceLabel + " failed: " + Cause(error) + "; result unconfirmed");
            }
            var mergeKey = MoveVerification.MergeKey(before.Snapshot, handle, identity);
            var observed = MoveVerification.Observe(before.Snapshot, beforeDestination.Snapshot, after.Snapshot, afterDestination.Snapshot, mergeKey, plan.DestinationX, plan.DestinationY);
            var keysAfter = owners();
            // Owners count as current only if both keys are unchanged, the session is the same and
            // ownersLocal agrees.
            var ownersCurrent = keysBefore.Item1 == keysAfter.Item1 && keysBefore.Item2 == keysAfter.Item2
                             && ZNet.instance == run.Session && ownersLocal();
            if (operation.Verify(observed.Decrease, observed.Increase, observed.OthersUnchanged,
                    ownersCurrent, observed.CellHoldsKey) == TransferRefusal.None)
                return DirectMoveResult.Moved(observed.Decrease, actual);
            // A failed check with no change anywhere is a refusal, not an unconfirmed result.
            if (observed.NothingChanged) return DirectMoveResult.Refused(TransferRefusal.NothingChanged, "the game refused the move; nothing changed");
            return DirectMoveResult.Unconfirmed(string.Format("unconfirmed: {0} -{1}, {2} +{3}, others unchanged {4}, ",
                labels.Item1, observed.Decrease, labels.Item2, observed.Increase, observed.OthersUnchanged)
                + string.Format("owners current {0}, cell {1}. Not corrected (D041).", ownersCurrent, observed.CellHoldsKey));
        }

        /// <summary>
        /// Returns true only for a verified move.
        /// </summary>
        protected bool Report(TRun run, TMove move, DirectMoveResult result)
        {
            switch (result.Outcome)
            {
                case DirectMoveOutcome.Moved:
                    run.Report.Moved(result.Units, false, Prefab(move), Stack(move));
                    if (result.Units < result.Planned) run.Report.Remain(CleanupReason.DestinationFull, Prefab(move));
                    return true;
                case DirectMoveOutcome.Refused:
                    run.Report.Refuse(result.Refusal, Prefab(move));
                    break;
                default:
                    run.Report.Unconfirm(false, Prefab(move));
                    break;
            }
            // A Moved result carries no detail, so only refusals and unconfirmed results are
            // logged.
            if (result.Detail != null) Log(move, result.Detail);
            return false;
        }
    }

    /// <summary>
    /// Planned is set only by Moved. Unconfirmed always carries the WriteUnconfirmable refusal.
    /// </summary>
    internal readonly struct DirectMoveResult
    {
        internal DirectMoveOutcome Outcome { get; }
        internal int Units { get; }
        internal TransferRefusal Refusal { get; }
        internal string Detail { get; }
        internal int Planned { get; }

        private DirectMoveResult(DirectMoveOutcome outcome, int units, TransferRefusal refusal, string detail, int planned = 0)
        { Outcome = outcome; Units = units; Refusal = refusal; Detail = detail; Planned = planned; }

        internal static DirectMoveResult Moved(int units, int planned) => new DirectMoveResult(DirectMoveOutcome.Moved, units, TransferRefusal.None, null, planned);
        internal static DirectMoveResult Refused(TransferRefusal refusal, string detail) => new DirectMoveResult(DirectMoveOutcome.Refused, 0, refusal, detail);
        internal static DirectMoveResult Unconfirmed(string detail) => new DirectMoveResult(DirectMoveOutcome.Unconfirmed, 0, TransferRefusal.WriteUnconfirmable, detail);
    }
}
