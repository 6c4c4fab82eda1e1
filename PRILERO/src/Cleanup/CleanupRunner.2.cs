/*
 * Runs one cleanup pass that moves item stacks between nearby accessible chests according to their
 * chest rules. Start checks the preconditions, captures up to the configured number of nearest
 * containers through one snapshot adapter, has CleanupPlanner turn those captures into moves and
 * remainders, and stores the run as active. ExecuteChecked takes one planned move, rechecks it
 * against live state, recaptures both chests and then either writes it directly through
 * WriteDirect or hands it to the MultiUserChest route. Handed-off moves wait in run.Delegated and
 * are later counted through Observe. The static cursor-item accessor and the static log-repeat
 * table are shared by every run, and run.Chests maps each captured chest id back to its live
 * Container.
 */
using BepInEx.Logging;
using Diagnostics = System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PRILERO.Configuration;
using PRILERO.Core.Classification;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Interface;
using PRILERO.Transfers;

namespace PRILERO.Cleanup
{
    /// <summary>
    /// Specialises the generic move runner for cleanup moves: the overrides below tell it how to
    /// read a move's prefab, stack handle, route and policy stamp, and how to count a pending
    /// delegated move.
    /// </summary>
    internal sealed class CleanupRunner : MoveRunner<CleanupMove, CleanupRunner.Run>
    {
        /// <summary>
        /// Holds the exception type and message from a failed Bind, so the constructor's warning
        /// can say why held-stack protection is off; it stays empty when binding succeeds.
        /// </summary>
        private static string dragItemFailure = "";

        // InventoryGui.m_dragItem — the item currently held on the cursor
        // (vanilla's own drag-and-drop state).
        internal static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = Bind();

        /// <summary>
        /// Returns null instead of throwing when the field cannot be bound. Every reader checks
        /// DragItem for null before calling it, so the only effect is that a held stack is no
        /// longer protected.
        /// </summary>
        internal static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Bind()
        {
            try { return AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem"); }
            catch (Exception e)
            {
                dragItemFailure = e.GetType().Name + ": " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Per-run state. Moves reads Plan, which Start assigns only after planning succeeds, so
        /// Moves is meaningful only once Plan is set.
        /// </summary>
        internal sealed class Run : MoveRun<CleanupMove>
        {
            internal CleanupPlan Plan;
            internal override System.Collections.Generic.IReadOnlyList<CleanupMove> Moves => Plan.Moves;
        }

        private readonly PluginSettings settings;

        internal CleanupRunner(PluginSettings settings, ManualLogSource log, RunResults results)
            : base(log, results)
        {
            this.settings = settings;
            // Warns once per runner construction, because DragItem is bound a single time when the
            // class is first used.
            if (DragItem == null)
                log.LogWarning("Held-stack protection off: InventoryGui.m_dragItem not found (" + dragItemFailure
                    + "); a stack held on the cursor is not protected from stash or cleanup.");
        }

        internal const string Started = "Cleanup started.";
        private const string AzuUnreadable = "Cleanup is off: AzuAutoStore changed, and PRILERO can't read which chests it keeps items out of. AzuAutoStore and chest rules keep working.";
        internal const int ExplainBatch = 8;

        protected override float PollSeconds => 0.5f;

        protected override string Prefab(CleanupMove move) => move.Identity.Prefab;

        protected override Guid Stack(CleanupMove move) => move.Handle;

        protected override CleanupRoute Route(CleanupMove move) => move.Route;

        protected override string PolicyStamp(Run run) => run.Plan.PolicyStamp;

        /// <summary>
        /// A pending delegated move stays current only while both Unity objects still exist; a
        /// destroyed Container converts to false.
        /// </summary>
        protected override bool PendingCurrent(Run run, MovePending<CleanupMove> pending) => pending.Source && pending.Destination;

        /// <summary>
        /// Recaptures both chests and counts the pending merge key in each, using the same Counts
        /// call Delegate used for the initial counts, so both readings are comparable.
        /// </summary>
        protected override (int, int, int) Observe(Run run, MovePending<CleanupMove> pending)
            => MoveVerification.Counts(Capture(run.Adapter, pending.Source, pending.Move.SourceId).Snapshot,
                Capture(run.Adapter, pending.Destination, pending.Move.DestinationId).Snapshot, pending.Key);

        protected override string MovedViaMuc(CleanupMove move, DelegatedMoveObserver observer)
            => "Cleanup moved " + observer.MovedUnits + " " + Name(move.Identity.Prefab)
                + " via MultiUserChest (" + move.Route + ", " + observer.Detail + ").";

        /// <summary>
        /// Returns the text it shows the player. Every refusal happens before anything is captured,
        /// so a refused start leaves no run and no adapter behind.
        /// </summary>
        internal string Start(float? radius = null)
        {
            var plugin = Plugin.Instance; var player = Player.m_localPlayer;
            if (plugin == null || !player || player.IsDead() || !ZNet.instance)
                return Say("Cleanup needs a player in the world.");
            // Only one stash or cleanup pass may be active at a time.
            if (active != null || plugin.Stash.Running)
                return Say("A stash or cleanup is already running.");
            if (!settings.AllowCleanup.Value) return Say("Cleanup is turned off on this server.");
            var availability = NativeInventoryProbe.Supported;
            if (!availability)
                return Say("Cleanup is unavailable: " + NativeInventoryProbe.Status + ".");
            // Checked before anything is gathered: reading the other mod's
            // exclusions means reading its objects. Cleanup moves into chests,
            // so it cannot run when those exclusions cannot be read —
            // the chest rules and AzuAutoStore's own work are untouched.
            if (AzuExclusions.State == AzuExclusionState.Unavailable)
                return Say(AzuUnreadable);
            var answers = plugin.CategoryAnswers;
            if (answers == null || !answers.CategoriesReady)
                return Say("PRILERO categories are still loading. Try cleanup again shortly.");
            // An explicit radius and the configured effective range are both capped by
            // MaximumRange. For example, a request of 40 with a maximum of 30 gives 30.
            var currentRadius = Math.Min(radius ?? settings.EffectiveCleanupRange, settings.MaximumRange.Value);
            var run = new Run
            {
                Session = ZNet.instance,
                Radius = currentRadius,
                // One adapter per run: every chest's capture, merge fact and
                // destination probe afterwards read through it.
                Adapter = new GameInventorySnapshotAdapter(),
                Chests = new Dictionary<string, Container>(StringComparer.Ordinal)
            };
            // Besides the input, Gather reports how many containers could not be read and where
            // MultiUserChest support came from, for the report and the log line below.
            var input = Gather(plugin, answers, player, run, out var unreadable, out var mucSource);
            var plan = CleanupPlanner.Plan(input, plugin.RuleEvaluator);
            if (plan.CategoriesPending)
            {
                // A category's members changed during planning: these answers
                // are not the ones the server judged by. Nothing moves.
                run.Adapter.Dispose();
                return Say("PRILERO categories are still loading. Try cleanup again shortly.");
            }
            run.Plan = plan;
            // Remainders excluded by the other mod that have a known destination carry the chest's
            // name and get a log line. All other remainders are recorded without a chest name.
            foreach (var remainder in plan.Remainders)
            {
                if (remainder.Reason == CleanupReason.AzuExcluded
                    && remainder.DestinationId != null
                    && run.Chests.TryGetValue(remainder.DestinationId, out var holder))
                {
                    var chestName = Localize(holder.m_name);
                    run.Report.Remain(remainder.Reason, remainder.Identity.Prefab, chestName);
                    log.LogInfo("Cleanup: AzuAutoStore's config excludes " + Name(remainder.Identity.Prefab)
                        + " from " + chestName + "; left in place.");
                }
                else run.Report.Remain(remainder.Reason, remainder.Identity.Prefab, null);
            }
            // Each unreadable container and each chest skipped by the planner adds one remainder
            // with no item, so their counts still show in the report.
            for (var i = 0; i < unreadable; i++) run.Report.Remain(CleanupReason.UnreadableContainer, null, null);
            for (var i = 0; i < plan.SkippedChests; i++) run.Report.Remain(CleanupReason.ContainerLimit, null, null);
            log.LogInfo("Cleanup planned " + plan.Moves.Count + " moves over " + input.Chests.Count
                + " containers within " + currentRadius.ToString("0.#")
                + " m in " + run.Clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms"
                + (input.MucAvailable ? "; other players' chests through " + mucSource + "." : "; no MultiUserChest, other players' chests are skipped."));
            // The run is stored before the empty check, so a plan with no moves still goes through
            // Finish and Start returns its summary instead of the started line.
            active = run;
            if (plan.Moves.Count == 0) { Finish(); return LastSummary; }
            return Started;
        }

        /// <summary>
        /// Nearby orders containers nearest first, so Take(limit) keeps the closest ones.
        /// Report.Range receives both counts: for example, 25 found with a limit of 20 records (25,
        /// 20).
        /// </summary>
        private CleanupInput Gather(Plugin plugin, ICategoryAnswers answers, Player player, Run run, out int unreadable, out string mucSource)
        {
            var chests = new List<CleanupChest>();
            unreadable = 0;
            var held = new List<Guid>();
            // The cursor item is read once here, so every chest in this pass is matched against
            // the same held stack.
            var drag = DragItem != null && InventoryGui.instance ? DragItem(InventoryGui.instance) : null;
            var found = Nearby(player, run.Radius).ToList();
            var limit = settings.EffectiveMaximumChests;
            run.Report.Range(found.Count, Math.Min(found.Count, limit));
            foreach (var container in found.Take(limit))
                if (!GatherChest(run, container, chests, held, drag)) unreadable++;
            return Input(plugin, answers, run, chests, held, out mucSource);
        }

        // One container's capture, registered for the run; false when it could
        // not be read. A chest already gathered is done.
        private bool GatherChest(Run run, Container container, List<CleanupChest> chests, List<Guid> held, ItemDrop.ItemData drag)
        {
            // The id is the container's ZDO uid as text. A container already registered under that
            // id returns true without a second capture and is not counted as unreadable.
            var view = ChestRuleStore.View(container);
            var id = view.GetZDO().m_uid.ToString();
            if (run.Chests.ContainsKey(id)) return true;
            try
            {
                var facts = Capture(run.Adapter, container, id);
                // Items the capture cannot represent stay where they are. The log line is limited
                // per chest and item pair through LogLimit.
                foreach (string uncapturable in facts.Uncapturable)
                {
                    string extra = LogLimit(id + "|" + uncapturable);
                    if (extra != null) log.LogInfo("Cleanup leaves " + uncapturable + " in "
                        + Localize(container.m_name) + " at " + container.transform.position + ": PRILERO can't move it without changing it." + extra);
                }
                var me = Player.m_localPlayer;
                // The distance falls back to 0 when there is no local player.
                chests.Add(new CleanupChest(id, ChestRuleStore.Payload(container), facts.Snapshot, view.IsOwner(),
                    ChestRuleStore.CleanupOptOut(container),
                    me ? Vector3.Distance(me.transform.position, container.transform.position) : 0));
                // A chest is registered only after its capture succeeds, so run.Chests and the
                // chests list name the same containers, and a failed chest can never be a move
                // endpoint.
                run.Chests.Add(id, container);
                // When the held stack is in this chest, its capture handle is collected so the
                // planner can leave it alone.
                if (drag != null && run.Adapter.TryHandle(container.GetInventory(), drag, out var handle)) held.Add(handle);
                return true;
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                string extra = LogLimit(id + "|" + e.GetType().Name);
                if (extra != null) log.LogWarning("Cleanup skipped container " + Localize(container.m_name)
                    + " at " + container.transform.position + ": it could not be read "
                    + "(" + e.GetType().Name + ": " + e.Message + "); its items stay and it takes nothing this run." + extra);
                return false;
            }
        }

        /// <summary>
        /// Builds the planner input with a facet reader that runs lazily. The exclusion predicate
        /// exists only while the other mod's exclusions are Active or Partial, and it allows an
        /// item only when Allows returns exactly true; a null answer counts as excluded.
        /// </summary>
        private CleanupInput Input(Plugin plugin, ICategoryAnswers answers, Run run, List<CleanupChest> chests, List<Guid> held, out string mucSource)
        {
            // All the rule reading this run does lives here, over the captured
            // reads; each stack's facets are read once and kept for the run.
            var found = run.Chests;
            Func<string, TransferItemIdentity, bool> azu = AzuExclusions.State is AzuExclusionState.Active or AzuExclusionState.Partial
                ? (chest, item) => AzuExclusions.Allows(found[chest], item.Prefab) == true : null;
            var muc = MucRoute.Available(out mucSource);
            var adapter = run.Adapter;
            var perRun = new Dictionary<Guid, IReadOnlyList<FacetEvidence>>();
            // The handle-to-inventory map is built on the first facet request. It covers every
            // captured stack of every chest, so later lookups need no search.
            Dictionary<Guid, Inventory> holders = null;
            return new CleanupInput(plugin.RuleTaxonomy, answers, chests, plugin.CategoryMemberCount, muc, azu, held,
                stack =>
                {
                    // Each stack's facets are cached by handle, so the planner asking twice reads
                    // the live item only once.
                    if (perRun.TryGetValue(stack.Handle, out var known)) return known;
                    if (holders == null)
                    {
                        holders = new Dictionary<Guid, Inventory>();
                        foreach (var chest in chests)
                        {
                            Inventory holder = found[chest.Id].GetInventory();
                            foreach (var captured in chest.Inventory.Stacks) holders[captured.Handle] = holder;
                        }
                    }
                    // Unreadable = card-less facets only: the planner
                    // decides nothing by the rules for that stack.
                    IReadOnlyList<FacetEvidence> read = holders.TryGetValue(stack.Handle, out var inventory)
                            && adapter.TryItem(inventory, stack.Handle, out var live)
                        ? plugin.InstanceFacets(live, answers)
                        : Plugin.UnreadableFacets(stack.Identity.Prefab, answers);
                    perRun.Add(stack.Handle, read);
                    return read;
                });
        }

        internal static Container[] Scene() => ContainerRegistry.Scene();

        // The shared chest-name function: "this chest" for the open
        // container, otherwise localised name + rounded distance. The same
        // callback backs the mover's live message and the settled done-line, so
        // the two surfaces never disagree or go stale.
        internal static Func<string, string> ChestNamer(Player player, Container open, IReadOnlyDictionary<string, Container> chests)
        {
            var center = player.transform.position;
            return id =>
            {
                if (!chests.TryGetValue(id, out var container) || !container) return id;
                if (container == open) return "this chest";
                return Localize(container.m_name) + " " + Vector3.Distance(center, container.transform.position).ToString("0") + " m away";
            };
        }

        /// <summary>
        /// Refuses the move if a delegated move still waiting for confirmation shares either of its
        /// chests, in either role, so a later write never changes counts that pending observation
        /// depends on.
        /// </summary>
        protected override void ExecuteChecked(Run run, CleanupMove move)
        {
            if (run.Delegated.Any(x => x.Move.SourceId == move.SourceId || x.Move.DestinationId == move.SourceId
                || x.Move.SourceId == move.DestinationId || x.Move.DestinationId == move.DestinationId))
            {
                run.Report.Remain(CleanupReason.Busy, move.Identity.Prefab, null);
                return;
            }
            // Once the policy stamp has changed, no further move of this run
            // is committed.
            if (run.PolicyChanged)
            {
                run.Report.Refuse(TransferRefusal.ChestLimitChanged, move.Identity.Prefab);
                return;
            }
            // Recheck binds the live source and destination containers, which the rest of this
            // method writes through.
            var r = Recheck(run, move, out var source, out var destination);
            if (r == TransferRefusal.ChestLimitChanged)
            {
                run.PolicyChanged = true;
                run.Report.Refuse(r, move.Identity.Prefab);
                return;
            }
            // Opt-out is reported after Recheck with its own reason — opting a
            // chest out of cleanup mid-pass is a normal mid-run event, not a
            // chest change.
            if (r == TransferRefusal.DestinationRuleChanged && source && ChestRuleStore.CleanupOptOut(source))
            { run.Report.Remain(CleanupReason.CleanupExcluded, move.Identity.Prefab, null); return; }
            if (r == TransferRefusal.DestinationExcluded)
            { run.Report.Remain(CleanupReason.AzuExcluded, move.Identity.Prefab, destination ? Localize(destination.m_name) : null); return; }
            if (r != TransferRefusal.None)
            { run.Report.Refuse(r, move.Identity.Prefab); return; }
            // readSide records which capture was running when it threw, so the log names the chest
            // side that failed.
            GameInventoryCapture before, beforeDestination;
            string readSide = "source";
            try
            {
                before = Capture(run.Adapter, source, move.SourceId);
                readSide = "destination";
                beforeDestination = Capture(run.Adapter, destination, move.DestinationId);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                // The chest came apart between the eligibility read and the
                // capture — one move is refused before anything is written,
                // instead of one container aborting the whole pass.
                run.Report.Refuse(TransferRefusal.SourceInvalid, move.Identity.Prefab);
                Log(move, "capture of the " + readSide + " failed: " + Cause(e));
                return;
            }
            var si = source.GetInventory();
            var di = destination.GetInventory();
            // The handle must resolve in the source's current instance generation, and the fresh
            // snapshot must still hold that handle with an identical identity; otherwise the stack
            // counts as changed.
            if (!run.Adapter.TryResolve(si, before.Snapshot.Stamp.InstanceGeneration, move.Handle, out var item)
                || item == null || !before.Snapshot.Stacks.Any(x => x.Handle == move.Handle && x.Identity.Equals(move.Identity)))
            { run.Report.Refuse(TransferRefusal.SourceStackChanged, move.Identity.Prefab); return; }
            // A stack currently held on the cursor is vanilla's own pickup —
            // the player deliberately picked it up and has not placed it yet.
            // Never written while held.
            if (item == (DragItem != null && InventoryGui.instance ? DragItem(InventoryGui.instance) : null))
            { run.Report.Remain(CleanupReason.Held, move.Identity.Prefab, null); return; }
            // Routes other than Direct are handed off with the fresh captures and the resolved
            // item, and no direct write happens.
            if (move.Route != CleanupRoute.Direct) { Delegate(run, move, source, destination, before, beforeDestination, item); return; }
            // A direct move needs a merge target in the destination from the two fresh snapshots.
            // Without one, the move is refused as a changed source stack.
            if (!move.TryMergeTarget(before.Snapshot, beforeDestination.Snapshot, out var targetHandle))
            { run.Report.Refuse(TransferRefusal.SourceStackChanged, move.Identity.Prefab); return; }
            // WriteDirect receives recapture callbacks, owner readers and an ownership check
            // instead of values, so it can re-read both chests at the moment it writes.
            var write = WriteDirect(run, move,
                () => Capture(run.Adapter, source, move.SourceId), () => Capture(run.Adapter, destination, move.DestinationId),
                before, beforeDestination, si, di, item,
                move.Handle, move.Identity, move.Units, move.DestinationX, move.DestinationY, targetHandle, move.Kind.ToString(),
                () => (Owner(source), Owner(destination)),
                () => ChestRuleStore.View(source).IsOwner() && ChestRuleStore.View(destination).IsOwner(), ("source", "destination"));
            // The success line is logged only when Report accepts the write result.
            if (Report(run, move, write)) log.LogInfo("Cleanup moved " + write.Units + " " + Name(move.Identity.Prefab) + " from " + Localize(source.m_name) + " to " + Localize(destination.m_name) + " (" + move.Kind + ").");
        }

        /// <summary>
        /// Computes the merge key and initial counts before anything is written, so later
        /// observation measures change from this point. The amount is capped by the live stack: a
        /// move of 50 over a stack of 30 sends 30, and 0 is refused.
        /// </summary>
        private void Delegate(Run run, CleanupMove move, Container source, Container destination, GameInventoryCapture before, GameInventoryCapture beforeDestination, ItemDrop.ItemData item)
        {
            if (!MucRoute.Available(out var mucSource)) { run.Report.Remain(CleanupReason.MucUnavailable, move.Identity.Prefab, null); return; }
            var key = MoveVerification.MergeKey(before.Snapshot, move.Handle, move.Identity);
            var initial = MoveVerification.Counts(before.Snapshot, beforeDestination.Snapshot, key);
            var amount = Math.Min(move.Units, item.m_stack);
            if (amount < 1) { run.Report.Refuse(TransferRefusal.SourceStackChanged, move.Identity.Prefab); return; }
            // The carrier is the chest owned by the other player: the destination for
            // DestinationOwned, otherwise the source. It must have an owner in a format the route
            // can handle.
            Container carrier = move.Route == CleanupRoute.DestinationOwned ? destination : source;
            if (!ChestRuleStore.View(carrier).GetZDO().HasOwner()) { run.Report.Refuse(TransferRefusal.BackendChanged, move.Identity.Prefab); return; }
            if (!MucRoute.OwnerFormatKnown(ChestRuleStore.View(carrier).GetZDO().GetOwner()))
            { run.Report.Remain(CleanupReason.OwnerFormatUnknown, move.Identity.Prefab, null); return; }
            // The unconfirmed path below can be truthful (the game did move
            // the item) — so the run is marked as possibly written from here.
            run.MayHaveWritten = true;
            // The request goes through the game's own inventory move, with -1, -1 as the slot
            // coordinates, so the route can pick it up.
            try { destination.GetInventory().MoveItemToThis(source.GetInventory(), item, amount, -1, -1); }
            catch (Exception e) when (!(e is OutOfMemoryException))
            { run.Report.Unconfirm(true, move.Identity.Prefab); Log(move, "the MultiUserChest request threw " + Cause(e) + "; result unconfirmed"); return; }
            // A direct change is an ownership failure even if quantities match;
            // a changed carrier with no matching item signature is not this
            // request and cannot be observed or corrected.
            if (move.Route == CleanupRoute.DestinationOwned)
            {
                var after = Capture(run.Adapter, source, move.SourceId).Snapshot;
                if (StringComparer.Ordinal.Equals(after.ContentFingerprint, before.Snapshot.ContentFingerprint))
                { run.Report.Refuse(TransferRefusal.DelegatedMoveRejected, move.Identity.Prefab); Log(move, "MultiUserChest did not take the request"); return; }
            }
            else
            {
                // On the other routes, any change to either chest straight after the call is
                // treated as a direct game write rather than a delegated request.
                var afterSource = Capture(run.Adapter, source, move.SourceId).Snapshot;
                var afterDestination = Capture(run.Adapter, destination, move.DestinationId).Snapshot;
                if (!StringComparer.Ordinal.Equals(afterSource.ContentFingerprint, before.Snapshot.ContentFingerprint)
                    || !StringComparer.Ordinal.Equals(afterDestination.ContentFingerprint, beforeDestination.Snapshot.ContentFingerprint))
                {
                    run.Report.Unconfirm(true, move.Identity.Prefab);
                    log.LogError("Cleanup " + Name(move.Identity.Prefab) + " x" + amount + " (" + move.SourceId + " -> " + move.DestinationId
                        + "): the game changed chests directly instead of sending a MultiUserChest request; result unconfirmed. Not corrected (D041).");
                    return;
                }
            }
            // The move is only queued here. Its observer holds the amount, the three initial
            // counts and the current real time, and later polls compare counts through Observe.
            run.Delegated.Add(new MovePending<CleanupMove>
            {
                Move = move, Source = source, Destination = destination, Key = key,
                Observer = new DelegatedMoveObserver(move.Route, amount, initial.Item1, initial.Item2, initial.Item3,
                    Time.realtimeSinceStartupAsDouble, 40)
            });
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: session, setting, policy stamp,
        /// chest eligibility, ownership, access, distance, opt-out, then the rule decisions. The
        /// setting being off maps to GroupDropout, and a stamp mismatch maps to ChestLimitChanged.
        /// </summary>
        private TransferRefusal Recheck(Run run, CleanupMove move, out Container source, out Container destination)
        {
            source = destination = null;
            var plugin = Plugin.Instance; var player = Player.m_localPlayer;
            if (plugin == null || !player || player.IsDead() || ZNet.instance != run.Session) return TransferRefusal.CharacterChanged;
            if (!settings.AllowCleanup.Value) return TransferRefusal.GroupDropout;
            var answers = plugin.CategoryAnswers;
            // The stamp is the taxonomy fingerprint, a colon and the category answer generation.
            // Either one changing since planning invalidates the plan.
            if (answers == null || !StringComparer.Ordinal.Equals(plugin.RuleTaxonomy.Fingerprint + ":" + answers.Generation, run.Plan.PolicyStamp))
                return TransferRefusal.ChestLimitChanged;
            if (!run.Chests.TryGetValue(move.SourceId, out source) || !run.Chests.TryGetValue(move.DestinationId, out destination)
                || !source || !destination || ChestRuleStore.Eligibility(source) != ContainerEligibility.Eligible || ChestRuleStore.Eligibility(destination) != ContainerEligibility.Eligible)
                return TransferRefusal.SourceStackChanged;
            var sourceOwned = ChestRuleStore.View(source).IsOwner();
            var destinationOwned = ChestRuleStore.View(destination).IsOwner();
            // Direct needs both chests locally owned. SourceOwned needs the source not owned and
            // the destination owned. DestinationOwned needs the reverse. Any other combination
            // means the owner changed.
            if (sourceOwned != (move.Route != CleanupRoute.SourceOwned) || destinationOwned != (move.Route != CleanupRoute.DestinationOwned))
                return TransferRefusal.BackendChanged;
            if (!ChestRuleStore.HasAccess(source, player) || !ChestRuleStore.HasAccess(destination, player)) return TransferRefusal.AccessLost;
            // Allows 2 m beyond the run radius: a radius of 10 gives 144, so chests up to 12 m
            // away still pass.
            float currentSquared = (run.Radius + 2) * (run.Radius + 2);
            if ((source.transform.position - player.transform.position).sqrMagnitude > currentSquared
                || (destination.transform.position - player.transform.position).sqrMagnitude > currentSquared)
                return TransferRefusal.DistanceChanged;
            // The live chest's opt-out is read here but badged by the caller only
            // when the rule decision is still valid, so a stale destination rule
            // reports as a destination rule change, not as a cleanup opt-out.
            if (ChestRuleStore.CleanupOptOut(source)) return TransferRefusal.DestinationRuleChanged;
            var prefab = move.Identity.Prefab; var taxonomy = plugin.RuleTaxonomy;
            // The item is null when the handle no longer binds. Facet reading then receives null
            // instead of a live item.
            ItemDrop.ItemData item = run.Adapter.TryItem(source.GetInventory(), move.Handle, out var bound) ? bound : null;
            var destinationPayload = ChestRuleStore.Payload(destination);
            var sourcePayload = ChestRuleStore.Payload(source);
            if (plugin.RuleEvaluator.Evaluate(destinationPayload, prefab, taxonomy, answers, plugin.InstanceFacetsFor(destinationPayload, prefab, item, answers))
                != ChestRuleDecision.AllowsStack) return TransferRefusal.DestinationRuleChanged;
            var origin = plugin.RuleEvaluator.Evaluate(sourcePayload, prefab, taxonomy, answers, plugin.InstanceFacetsFor(sourcePayload, prefab, item, answers));
            // The source decision the planner relied on depends on the kind: Merge expects
            // AllowsOnlyStacksInRuleableChests, OriginReject expects ExcludesStack, and every
            // other kind expects AllowsStack.
            var expected = move.Kind switch { CleanupKind.Merge => ChestRuleDecision.AllowsOnlyStacksInRuleableChests, CleanupKind.OriginReject => ChestRuleDecision.ExcludesStack, _ => ChestRuleDecision.AllowsStack };
            if (origin != expected) return TransferRefusal.DestinationRuleChanged;
            if (move.Kind == CleanupKind.Rehome && !StillBetter(plugin, taxonomy, answers, prefab, source, destination, item))
                return TransferRefusal.DestinationRuleChanged;
            // Skipped only when the other mod is Missing; otherwise Allows must return exactly
            // true.
            if (AzuExclusions.State != AzuExclusionState.Missing && AzuExclusions.Allows(destination, prefab) != true)
                return TransferRefusal.DestinationExcluded;
            return TransferRefusal.None;
        }

        // Judged with this item's own facts (live binding), not the authored
        // card's; an unreadable item falls back to the card-less facets.
        private static bool StillBetter(Plugin plugin, ClassificationTaxonomy taxonomy, ICategoryAnswers answers,
            string prefab, Container source, Container destination, ItemDrop.ItemData live)
        {
            var result = answers.Resolve(prefab);
            var facts = live == null ? Plugin.UnreadableFacets(prefab, answers) : plugin.InstanceFacets(live, answers);
            var origin = plugin.RuleEvaluator.Read(ChestRuleStore.Payload(source), taxonomy).Rules;
            var target = plugin.RuleEvaluator.Read(ChestRuleStore.Payload(destination), taxonomy).Rules;
            // Returns false when either chest's rules read as null, so an unreadable rule set
            // never keeps a rehome move alive.
            return origin != null && target != null && CleanupPlanner.ResortStillBetter(result, prefab, origin, target, facts, taxonomy);
        }

        /// <summary>
        /// Filters by squared distance, eligibility and access, then sorts nearest first. The
        /// optional scene array lets a caller reuse one scan instead of querying the registry
        /// again.
        /// </summary>
        internal static IEnumerable<Container> Nearby(Player player, float range, Container[] scene = null)
        {
            var center = player.transform.position;
            var square = range * range;
            return (scene ?? Scene())
                .Where(x => x && (x.transform.position - center).sqrMagnitude <= square && ChestRuleStore.Eligibility(x) == ContainerEligibility.Eligible && ChestRuleStore.HasAccess(x, player))
                .OrderBy(x => (x.transform.position - center).sqrMagnitude);
        }

        /// <summary>
        /// Every capture in this class goes through here, so gather, pre-move, post-move and
        /// observation snapshots are all built with the same owner, revision and callback
        /// arguments.
        /// </summary>
        internal static GameInventoryCapture Capture(GameInventorySnapshotAdapter adapter, Container container, string id)
        {
            var zdo = ChestRuleStore.View(container).GetZDO();
            return adapter.Capture(container.GetInventory(), id, zdo.GetOwner(), zdo.OwnerRevision,
                Registration, _ => false, Array.Empty<int>(),
                () => NativeInventoryProbe.Supported, true);
        }

        /// <summary>
        /// Gives "catalog:" plus the prefab name only when the drop prefab exists, the loaded
        /// catalog lists that name, and ObjectDB returns the very same prefab object under that
        /// name; otherwise null.
        /// </summary>
        internal static string Registration(ItemDrop.ItemData item)
        {
            var prefab = item.m_dropPrefab;
            var catalog = Plugin.Instance?.LoadedCatalog;
            return prefab && catalog != null && catalog.Items.ContainsKey(prefab.name)
                && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(prefab.name) == prefab
                ? "catalog:" + prefab.name : null;
        }

        /// <summary>
        /// Owner id and owner revision, read together from the container's ZDO for WriteDirect's
        /// owner comparison.
        /// </summary>
        internal static (long, ushort) Owner(Container container)
        {
            var zdo = ChestRuleStore.View(container).GetZDO(); return (zdo.GetOwner(), zdo.OwnerRevision);
        }

        protected override void Log(CleanupMove move, string text) => log.LogWarning("Cleanup "
            + Name(move.Identity.Prefab) + " x" + move.Units + " (" + move.SourceId + " -> " + move.DestinationId + "): " + text);

        /// <summary>
        /// Center placement is used over the open inventory and top-left otherwise. The text is
        /// returned so callers can pass it on as their result.
        /// </summary>
        internal static string Say(string text, bool overInventory = false)
        {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(overInventory ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, "PRILERO: " + text);
            return text;
        }

        // Per-key repeat cap: the first LogRepeats occurrences of a
        // repeating condition are logged (the last followed by a notice that
        // further occurrences are not), later ones are not; the key set is
        // capped at 1024 distinct keys so many chests or items cannot grow it.
        internal const int LogRepeats = 3;
        /// <summary>
        /// Static, so the counts are shared by all runners and are never cleared while the game
        /// runs.
        /// </summary>
        static readonly Dictionary<string, int> logged = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// For one key, the first and second calls return "" and the third returns the notice; the
        /// fourth and later return null. A new key is refused once 1024 keys exist, while keys
        /// already present keep counting.
        /// </summary>
        internal static string LogLimit(string key)
        {
            logged.TryGetValue(key, out var count);
            if (count >= LogRepeats || (count == 0 && logged.Count >= 1024)) return null;
            logged[key] = ++count;
            return count == LogRepeats ? " Further repeats of this are not logged until the game restarts." : "";
        }

        // Shared item-name formatting — the game's own name (the token
        // resolved against the in-game items, or the prefab identity), never a
        // hardcoded name — behind both log lines.
        internal static string Localize(string token) => Localization.instance == null || string.IsNullOrEmpty(token) ? token : Localization.instance.Localize(token);
        /// <summary>
        /// Falls back to the raw prefab string when ObjectDB is absent, the prefab is unknown or
        /// has no ItemDrop, or its shared name is empty.
        /// </summary>
        internal static string Name(string prefab)
        {
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            var name = item ? item.m_itemData?.m_shared?.m_name : null;
            return string.IsNullOrEmpty(name) ? prefab : Localize(name);
        }
    }
}
