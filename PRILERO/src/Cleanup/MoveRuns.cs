/*
 * Carries out a finished list of moves across frames. A MoveRunner holds at most one active
 * MoveRun, and its Update, called each frame, takes moves in order through the Next cursor. Moves
 * that Waits sets aside are kept in Deferred and retried first. Moves handed to MultiUserChest are
 * kept in Delegated and polled every PollSeconds until their observer settles. Every outcome goes
 * into the run's RunReport, and Finish publishes the summary once no planned, deferred or
 * delegated move is left. Subclasses supply the per-move details and the execution; WriteDirect
 * and Report are helpers for a direct move checked against before and after snapshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;
using PRILERO.Interface;
using PRILERO.Integrations;
using PRILERO.Transfers;

namespace PRILERO.Cleanup
{
    /// <summary>
    /// Phased execution of a finished transfer plan: a bounded number of moves per frame,
    /// with moves handed to MultiUserChest polled until they resolve.
    /// </summary>
    internal abstract class MoveRun<TMove> where TMove : class
    {
        /// <summary>
        /// Moves whose result MultiUserChest has not yet shown; Poll removes each one once its
        /// observer leaves Pending.
        /// </summary>
        internal readonly List<MovePending<TMove>> Delegated = [];
        /// <summary>
        /// Moves that Waits held back; Update retries them ahead of the next planned move.
        /// </summary>
        internal readonly List<TMove> Deferred = [];
        /// <summary>
        /// Times the whole run for the duration that Finish logs.
        /// </summary>
        internal readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// The ZNet instance at the start, compared by reference, so a world change ends the run as
        /// Disconnected.
        /// </summary>
        internal object? Session;
        internal Dictionary<string, Container>? Chests;
        internal GameInventorySnapshotAdapter? Adapter;
        internal float Radius;
        /// <summary>
        /// Index of the next planned move not yet taken. Deferred moves also advance it, so
        /// Progress subtracts them: Next 10 with 3 deferred shows 7 started.
        /// </summary>
        internal int Next;
        internal bool PolicyChanged;
        internal RunReport Report = RunReport.ForCleanup();
        /// <summary>
        /// Execute clears it before each move and WriteDirect sets it just before the game move; if
        /// an exception escapes, it decides between refused and unconfirmed.
        /// </summary>
        internal bool MayHaveWritten;
        /// <summary>
        /// Counts verified direct moves whose planned cell did not hold the moved stack; Finish
        /// logs the total.
        /// </summary>
        internal int OtherCell;
        /// <summary>
        /// Unscaled time before which Update does not poll delegated moves again.
        /// </summary>
        internal float NextPoll;
        internal abstract IReadOnlyList<TMove> Moves { get; }
    }

    /// <summary>
    /// One move handed to MultiUserChest, with its two containers and the observer that settles its
    /// outcome.
    /// </summary>
    internal sealed class MovePending<TMove> where TMove : class
    {
        internal TMove? Move;
        internal Container? Source;
        internal Container? Destination;
        internal DelegatedMoveObserver? Observer;
        internal string Key = "";
    }

    /// <summary>
    /// The outcome of starting a run; Message is null when there is nothing to tell the player, and
    /// ToString uses English for logs.
    /// </summary>
    internal readonly struct RunStart
    {
        internal RunStart(RunOutcome outcome, Message? message = null)
        {
            Outcome = outcome;
            Message = message;
        }

        internal RunOutcome Outcome { get; }
        internal Message? Message { get; }

        internal static RunStart Summary(Message summary) => new(RunOutcome.Summary, summary);

        public override string ToString()
            => Message is not null ? Outcome.ToString() + ": " + Texts.English(Message) : Outcome.ToString();
    }

    internal abstract class MoveRunner<TMove, TRun> where TMove : class where TRun : MoveRun<TMove>
    {
        /// <summary>
        /// Together with FrameBudgetMilliseconds, this ends the loop at whichever limit comes
        /// first: eight steps or two milliseconds. A single slow move can overrun the budget, but
        /// no further move starts after it.
        /// </summary>
        private const int MovesPerFrame = 8;
        private const double FrameBudgetMilliseconds = 2d;
        protected readonly BepInEx.Logging.ManualLogSource log;
        private readonly RunResults results;
        /// <summary>
        /// Makes a failing Finished hook log only once per runner.
        /// </summary>
        private bool finishedFailed;
        /// <summary>
        /// Null while idle; Finish clears it before publishing, so Running is already false when
        /// the summary goes out.
        /// </summary>
        protected TRun? active;
        protected abstract float PollSeconds { get; }
        protected abstract string Prefab(TMove move);
        protected abstract string Destination(TMove move);
        protected abstract Guid Stack(TMove move);
        protected abstract MoveRoute Route(TMove move);
        protected abstract void ExecuteChecked(TRun run, TMove move);
        protected abstract (int decrease, int increase, int others) Observe(TRun run, MovePending<TMove> pending);
        protected abstract bool PendingCurrent(TRun run, MovePending<TMove> pending);
        protected abstract string MovedViaMuc(TMove move, DelegatedMoveObserver observer);
        protected abstract void Log(TMove move, string text);
        protected abstract string PolicyStamp(TRun run);
        internal Message? LastSummary { get; private set; }
        internal bool Running => active is not null;
        internal string Progress => active switch
        {
            null => "idle",
            var run => $"{run.Next - run.Deferred.Count}/{run.Moves.Count} started, {run.Delegated.Count} pending, {run.Deferred.Count} set aside"
        };
        protected MoveRunner(BepInEx.Logging.ManualLogSource log, RunResults results) { this.log = log; this.results = results; }

        /// <summary>
        /// By default no move waits; a subclass that overrides this makes Update set moves aside in
        /// Deferred.
        /// </summary>
        protected virtual bool Waits(TRun run, TMove next) => false;

        /// <summary>
        /// Lets a subclass stop starting moves for this frame. It is checked before the chosen move
        /// leaves Deferred or advances Next, so nothing is lost.
        /// </summary>
        protected virtual bool HoldNext(TRun run) => false;

        protected static string Cause(Exception error) => error.GetType().Name + ": " + error.Message;

        internal void Update()
        {
            TRun? run = active;
            if (run is null)
            {
                return;
            }
            // A changed world or a missing local player refuses every remaining move as
            // Disconnected.
            if (!ReferenceEquals(ZNet.instance, run.Session) || !Player.m_localPlayer)
            {
                Abort(TransferRefusal.Disconnected);
                return;
            }
            Stopwatch frame = Stopwatch.StartNew();
            for (int moved = 0; moved < MovesPerFrame && frame.Elapsed.TotalMilliseconds < FrameBudgetMilliseconds; ++moved)
            {
                // Ready deferred moves run before later planned moves, so a set-aside move goes as
                // soon as its wait clears.
                int move = run.Deferred.FindIndex(x => !Waits(run, x));
                if (move < 0)
                {
                    // When no deferred move is ready and the plan is used up, the frame ends even
                    // if some deferred moves still wait.
                    if (run.Next >= run.Moves.Count)
                    {
                        break;
                    }
                    // Setting a waiting move aside uses one of the eight steps, because continue
                    // still increments the counter.
                    if (Waits(run, run.Moves[run.Next]))
                    {
                        run.Deferred.Add(run.Moves[run.Next++]);
                        continue;
                    }
                }
                if (HoldNext(run))
                {
                    break;
                }
                // A non-negative index means a ready deferred move was found; otherwise the next
                // planned move is taken.
                TMove next = move >= 0 ? run.Deferred[move] : run.Moves[run.Next++];
                if (move >= 0)
                {
                    run.Deferred.RemoveAt(move);
                }
                Execute(run, next);
            }
            // Polls only while moves are delegated, paced by unscaled time so that pausing or a
            // changed time scale does not stall it.
            if (run.Delegated.Count > 0 && Time.unscaledTime >= run.NextPoll)
            {
                run.NextPoll = Time.unscaledTime + PollSeconds;
                Poll(run);
            }
            // The run stays open while any move remains planned, deferred or delegated.
            if (run.Next >= run.Moves.Count && run.Delegated.Count == 0 && run.Deferred.Count == 0)
            {
                Finish();
            }
        }

        internal void EndWorld()
        {
            if (active is not null)
            {
                Abort(TransferRefusal.Disconnected);
            }
        }

        private void Poll(TRun run)
        {
            // One timestamp is shared by every observer in this poll.
            double seconds = Time.realtimeSinceStartupAsDouble;
            // Iterates over a copy because settled entries are removed from the list inside the
            // loop.
            foreach (MovePending<TMove> pending in run.Delegated.ToArray())
            {
                // A move that is no longer current, because the world changed or the subclass says
                // so, is observed with zero counts and current set to false; the observer decides
                // what that means.
                bool current = ReferenceEquals(ZNet.instance, run.Session) && PendingCurrent(run, pending);
                (int decrease, int increase, int others) observation = default;
                if (current)
                {
                    try
                    {
                        observation = Observe(run, pending);
                    }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        // A failed observation is treated like a move that is no longer current.
                        current = false;
                        Log(pending.Move!, "observation failed: " + Cause(error));
                    }
                }
                // Only a settled state removes the move and records it; Pending keeps it for the
                // next poll.
                if (pending.Observer!.Observe(seconds, observation.decrease, observation.increase, observation.others, current)
                    != DelegatedMoveState.Pending)
                {
                    run.Delegated.Remove(pending);
                    Resolve(run, pending);
                }
            }
        }

        private void Resolve(TRun run, MovePending<TMove> pending)
        {
            DelegatedMoveObserver observer = pending.Observer!;
            TMove move = pending.Move!;
            switch (observer.State)
            {
                // The observer's moved units count, even when partial; any shortfall is also
                // recorded as a NoCapacity remainder, and only a nonzero move notifies the arrival
                // watcher.
                case DelegatedMoveState.Moved:
                    run.Report.Moved(observer.MovedUnits, true, Prefab(move), Stack(move), Destination(move));
                    if (observer.MovedUnits < observer.Units)
                    {
                        run.Report.Remain(RunReason.NoCapacity, Prefab(move));
                    }
                    log.LogInfo(MovedViaMuc(move, observer));
                    if (observer.MovedUnits > 0)
                    {
                        Arrived(pending.Destination!);
                    }
                    break;
                case DelegatedMoveState.Refused:
                    run.Report.Refuse(TransferRefusal.Busy, Prefab(move));
                    Log(move, "MultiUserChest: " + observer.Detail);
                    break;
                // Any other settled state counts as unconfirmed.
                default:
                    run.Report.Unconfirm(true, Prefab(move));
                    Log(move, "unconfirmed via MultiUserChest: " + observer.Detail + ". Not corrected (D041).");
                    break;
            }
        }

        private void Abort(TransferRefusal reason)
        {
            // Unstarted planned moves and deferred moves are refused for the given reason;
            // delegated moves count as unconfirmed because MultiUserChest may still complete them.
            TRun run = active!;
            while (run.Next < run.Moves.Count)
            {
                run.Report.Refuse(reason, Prefab(run.Moves[run.Next++]));
            }
            foreach (TMove move in run.Deferred)
            {
                run.Report.Refuse(reason, Prefab(move));
            }
            run.Deferred.Clear();
            foreach (MovePending<TMove> pending in run.Delegated)
            {
                run.Report.Unconfirm(true, Prefab(pending.Move!));
                Log(pending.Move!, "the run ended before MultiUserChest answered");
            }
            run.Delegated.Clear();
            Finish();
        }

        /// <summary>
        /// Tells the arrival watcher that a move filled a container.
        /// </summary>
        protected static void Arrived(Container destination) => Plugin.Instance?.Arrivals?.Arrived(destination);

        protected void Finish()
        {
            // Cleared first so the runner is idle before disposal, logging and publishing happen.
            TRun run = active!;
            active = null;
            try
            {
                // A failing dispose is swallowed so that the summary is still logged, shown and
                // published.
                run.Adapter!.Dispose();
            }
            catch
            {
            }
            Message summary = run.Report.Summary();
            LastSummary = summary;
            log.LogInfo(Texts.English(summary) + string.Format(CultureInfo.InvariantCulture, " ({0:0} ms)", run.Clock.Elapsed.TotalMilliseconds));
            if (run.OtherCell > 0)
            {
                log.LogInfo($"{run.OtherCell} direct move(s) landed in another cell than planned (a mod's own slots, such as Storehouse's); counts matched, so they count as moved (F13).");
            }
            GameText.Say(summary);
            // Published before the Finished hook, so a failing hook cannot stop the result from
            // being published.
            results.Publish(run.Report, run.Chests);
            try
            {
                Finished(run);
            }
            catch (Exception error) when (OptionalFailure.Recoverable(error))
            {
                if (!finishedFailed)
                {
                    log.LogWarning($"After a run: {error.GetType().Name}: {error.Message} (display only; the run's result stands).");
                }
                finishedFailed = true;
            }
        }

        /// <summary>After-run display that belongs to one runner and must not block the other's completion.</summary>
        protected virtual void Finished(TRun run)
        {
        }

        /// <summary>
        /// An exception escaping the subclass becomes a Disconnected refusal if no write was
        /// reached. After a write it counts as unconfirmed, flagged as MultiUserChest unless the
        /// route is Direct.
        /// </summary>
        private void Execute(TRun run, TMove move)
        {
            run.MayHaveWritten = false;
            try
            {
                ExecuteChecked(run, move);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                if (run.MayHaveWritten)
                {
                    run.Report.Unconfirm(Route(move) != MoveRoute.Direct, Prefab(move));
                    Log(move, "failed after the write (" + Cause(error) + "); result unconfirmed. Not corrected (D041).");
                }
                else
                {
                    run.Report.Refuse(TransferRefusal.Disconnected, Prefab(move));
                    Log(move, "failed before any write: " + Cause(error));
                }
            }
        }

        protected DirectMoveResult WriteDirect(
            TRun run,
            TMove move,
            Func<GameInventoryCapture> captureSource,
            Func<GameInventoryCapture> captureDestination,
            GameInventoryCapture before,
            GameInventoryCapture beforeDestination,
            Inventory source,
            Inventory destination,
            ItemDrop.ItemData item,
            Guid handle,
            TransferItemIdentity identity,
            int units,
            int x,
            int y,
            Guid? merge,
            string ruleStamp,
            Func<((long source, ushort cell) fromOwner, (long destination, ushort cell) toOwner)> owners,
            Func<bool> ownersLocal,
            (string donor, string recipient) labels)
        {
            // The plan is given a window from now until five seconds later.
            double started = Time.realtimeSinceStartupAsDouble;
            // Units capped at the current stack; for example, 50 requested from a stack of 20
            // gives 20, and Report compares this figure with the units actually moved to flag a
            // partial move.
            int planned = Math.Min(units, item.m_stack);
            // The plan is built from the before snapshots; any refusal returns before anything is
            // written.
            TransferRefusal refused = DepositPlan.TryCreateAt(
                Guid.NewGuid(),
                Guid.NewGuid(),
                PolicyStamp(run),
                ruleStamp,
                before.Snapshot,
                beforeDestination.Snapshot,
                handle,
                units,
                x,
                y,
                merge,
                started,
                started + 5d,
                out DepositPlan? plan);
            if (refused != TransferRefusal.None)
            {
                return DirectMoveResult.Refused(refused);
            }
            TransferOperation operation = new(plan!);
            operation.BeginApplying(TransferRefusal.None);
            // Owners are read before the write so they can be compared with a second read
            // afterwards.
            var @from = owners();
            // From here on, an exception escaping WriteDirect is recorded by Execute as
            // unconfirmed instead of refused.
            run.MayHaveWritten = true;
            try
            {
                destination.MoveItemToThis(source, item, plan!.PlannedUnits, plan.DestinationX, plan.DestinationY);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                operation.Refuse(TransferRefusal.InvariantFailed);
                return DirectMoveResult.Unconfirmed(
                    "the game's move threw " + Cause(error) + "; result unconfirmed");
            }
            // Names the side being recaptured in a failure message; it switches to the recipient
            // only after the source capture succeeds.
            string label = labels.donor;
            GameInventoryCapture after;
            GameInventoryCapture afterDestination;
            try
            {
                after = captureSource();
                label = labels.recipient;
                afterDestination = captureDestination();
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                operation.Refuse(TransferRefusal.InvariantFailed);
                return DirectMoveResult.Unconfirmed(
                    $"recapture of the {label} failed: {Cause(error)}; result unconfirmed");
            }
            // Key for the moved item in the before snapshot, so that counts on both sides can be
            // compared before and after the move.
            string merged = MoveVerification.MergeKey(before.Snapshot, handle, identity);
            var observation = MoveVerification.Observe(
                before.Snapshot,
                beforeDestination.Snapshot,
                after.Snapshot,
                afterDestination.Snapshot,
                merged,
                plan.DestinationX,
                plan.DestinationY);
            var now = owners();
            // Ownership holds only if both owners and cells match their values from before the
            // write, the session is the same and ownersLocal agrees.
            bool ownership = @from.fromOwner.source == now.fromOwner.source
                && @from.fromOwner.cell == now.fromOwner.cell
                && @from.toOwner.destination == now.toOwner.destination
                && @from.toOwner.cell == now.toOwner.cell
                && ReferenceEquals(ZNet.instance, run.Session)
                && ownersLocal();
            TransferRefusal finish = MoveVerification.Verify(operation, observation, ownership);
            if (finish == TransferRefusal.None)
            {
                // Verified, but the planned cell lacks the key; Finish logs the total of such
                // moves.
                if (!observation.CellHoldsKey) ++run.OtherCell;
                // The observed source decrease is the moved count; planned lets Report flag a
                // partial move.
                return DirectMoveResult.Moved(observation.Decrease, planned);
            }
            // A failed check with nothing changed is a plain refusal; any other mismatch is
            // unconfirmed, with the counts given in the detail.
            if (observation.NothingChanged)
            {
                return DirectMoveResult.Refused(
                    TransferRefusal.InventoryChanged,
                    "the game refused the move; nothing changed");
            }
            return DirectMoveResult.Unconfirmed(string.Format(CultureInfo.InvariantCulture,
                "unconfirmed: {0} -{1}, {2} +{3}, others unchanged {4}, ",
                labels.donor, observation.Decrease, labels.recipient, observation.Increase, observation.OthersUnchanged)
                + string.Format(CultureInfo.InvariantCulture,
                    "owners current {0}, cell {1}. Not corrected (D041).", ownership, observation.CellHoldsKey));
        }

        /// <summary>
        /// Returns true only for a move; refused and unconfirmed results also log their detail when
        /// one is present.
        /// </summary>
        protected bool Report(TRun run, TMove move, DirectMoveResult result)
        {
            switch (result.Outcome)
            {
                case DirectMoveOutcome.Moved:
                    run.Report.Moved(result.Units, false, Prefab(move), Stack(move), Destination(move));
                    if (result.Units < result.Planned)
                    {
                        run.Report.Remain(RunReason.NoCapacity, Prefab(move));
                    }
                    return true;
                case DirectMoveOutcome.Refused:
                    run.Report.Refuse(result.Refusal, Prefab(move));
                    break;
                default:
                    run.Report.Unconfirm(false, Prefab(move));
                    break;
            }
            if (result.Detail is not null)
            {
                Log(move, result.Detail);
            }
            return false;
        }
    }
}
