/*
 * Plans and carries out a stash run that moves the local player's stacks into nearby containers
 * according to each container's rules. Start checks the game state. Gather then captures the
 * player's inventory and every container in range into snapshots, Input wraps them for
 * StashPlanner, and the resulting plan is stored as the active run. ExecuteChecked handles each
 * planned move. It rechecks the live world, captures both inventories again, and then either
 * writes directly (when this peer owns the chest) or sends a MultiUserChest request that stays in
 * run.Delegated until it is observed. Explain reuses the same capture and input path as a
 * coroutine and only builds a tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using PRILERO.Configuration;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Interface;
using PRILERO.Transfers;
using static PRILERO.Cleanup.CleanupRunner;

namespace PRILERO.Cleanup
{
    // Stashes the player's items into nearby chests by their rules. The shared move mechanics
    // (stack keys, observation, refusals, MultiUserChest requests) live in `MoveRunner` and
    // `CleanupRunner`; `StashPlanner` decides where each stack goes.
    internal sealed class StashRunner : MoveRunner<StashMove, StashRunner.Run>
    {
        /// <summary>
        /// Per-run state. Plan supplies the moves. Keys maps each player stack handle to its merge
        /// key as captured at planning time, which lets Waits hold back a MultiUserChest move while
        /// a request for the same stack is still pending.
        /// </summary>
        internal sealed class Run : MoveRun<StashMove>
        {
            internal StashPlan Plan;
            internal Dictionary<Guid, string> Keys = new Dictionary<Guid, string>();
            /// <summary>
            /// Moves reads through Plan, so Plan must be set before the run is used; Start assigns
            /// it before making the run active.
            /// </summary>
            internal override IReadOnlyList<StashMove> Moves => Plan.Moves;

            internal Run() { Report = CleanupReport.ForStash(); }
        }

        /// <summary>
        /// Stashing is enabled only while no plugin with that key is loaded. When one is, Start
        /// refuses to run, and Explain (where azu = !Enabled) switches to that plugin's chest order
        /// and skip rules.
        /// </summary>
        internal static bool Enabled => !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Azumatt.AzuAutoStore");

        /// <summary>
        /// Fixed id that Capture uses for the player side; chests are captured under their ZDO uid
        /// strings, so the two never collide.
        /// </summary>
        const string PlayerId = "player";
        readonly PluginSettings settings;

        internal StashRunner(PluginSettings settings, ManualLogSource log, RunResults results) : base(log, results)
        {
            this.settings = settings;
        }

        protected override float PollSeconds => 0.25f;

        protected override string Prefab(StashMove move) => move.Identity.Prefab;
        protected override Guid Stack(StashMove move) => move.Handle;
        protected override CleanupRoute Route(StashMove move) => move.Route;
        /// <summary>
        /// Recheck compares this stamp against the taxonomy fingerprint joined to the category
        /// answers generation to detect rule changes during the run.
        /// </summary>
        protected override string PolicyStamp(Run run) => run.Plan.PolicyStamp;

        // A MultiUserChest move waits while a request to the same chest or of the same stack
        // is still pending.
        protected override bool Waits(Run run, StashMove next) { return next.Route != CleanupRoute.None && run.Delegated.Any(x => x.Move.DestinationId == next.DestinationId || (run.Keys.TryGetValue(next.Handle, out var key) && x.Key == key)); }

        /// <summary>
        /// The bool casts use Unity's object conversion, which is false for destroyed objects, so a
        /// vanished chest or player makes the pending request non-current.
        /// </summary>
        protected override bool PendingCurrent(Run run, MovePending<StashMove> pending) => (bool)pending.Destination && (bool)Player.m_localPlayer;

        /// <summary>
        /// Both sides are captured live, and the units under the pending merge key are counted in
        /// each, so the delegated observer can see what actually moved.
        /// </summary>
        protected override (int, int, int) Observe(Run run, MovePending<StashMove> pending) => MoveVerification.Counts(
            CapturePlayer(run, Player.m_localPlayer).Snapshot,
            Capture(run.Adapter, pending.Destination, pending.Move.DestinationId).Snapshot,
            pending.Key);

        protected override string MovedViaMuc(StashMove move, DelegatedMoveObserver observer) =>
            $"Stash stored {observer.MovedUnits} {Name(move.Identity.Prefab)} via MultiUserChest ({observer.Detail}).";

        static ICategoryAnswers Answers(Plugin plugin) => plugin.CategoryAnswers;

        /// <summary>
        /// Returns the message to show. A given radius replaces the configured stash range but is
        /// still clamped to MaximumRange. A single item limits the plan to that one stack. The
        /// checks run in order, and the first that fails returns its message without creating any
        /// run state.
        /// </summary>
        internal string Start(float? radius = null, ItemDrop.ItemData single = null)
        {
            var plugin = Plugin.Instance;
            var player = Player.m_localPlayer;
            if (!Enabled)
                return Say("Stashing is AzuAutoStore's in this game.", false);
            if (plugin == null || !player || player.IsDead() || !ZNet.instance)
                return Say("Stashing needs a player in the world.", false);
            // Only one stash or cleanup may run at a time; active is the run the base runner is
            // currently driving.
            if (active != null || plugin.Cleanup.Running)
                return Say("A stash or cleanup is already running.", false);
            if (!settings.AllowStashing.Value)
                return Say("Stashing is turned off on this server.", false);
            if (!NativeInventoryProbe.Supported)
                return Say($"Stashing is unavailable: {NativeInventoryProbe.Status}.", false);
            var answers = Answers(plugin);
            if (answers == null)
                return Say("PRILERO categories are still loading. Try again shortly.", false);

            // Example: radius 30 with MaximumRange 20 gives a run radius of 20; with no radius,
            // EffectiveStashRange is clamped the same way.
            var run = new Run
            {
                Session = ZNet.instance,
                Radius = Math.Min(radius ?? settings.EffectiveStashRange, settings.MaximumRange.Value),
                Adapter = new GameInventorySnapshotAdapter(),
                Chests = new Dictionary<string, Container>(StringComparer.Ordinal)
            };
            var input = Gather(plugin, answers, player, run, single,
                out var unreadable, out var mucSource, out var failure);
            // The adapter is disposed on every early return after it is created, because the run
            // never becomes active and nothing else would release it.
            if (input == null) { run.Adapter.Dispose(); return Say(failure, false); }

            var plan = StashPlanner.Plan(input, plugin.RuleEvaluator);
            // A plan made while categories are pending still runs if it has any moves; it is
            // refused only when it would do nothing.
            if (plan.CategoriesPending && plan.Moves.Count == 0)
            {
                run.Adapter.Dispose();
                return Say("PRILERO categories are still loading; only Always items and chests already holding an item take items now. Try again shortly.", false);
            }
            run.Plan = plan;
            // Keys covers every captured player stack, not just the planned ones, so Waits can
            // match any handle.
            foreach (var stack in input.Player.Stacks) run.Keys[stack.Handle] = stack.MergeKey;
            // Each remainder, each unreadable chest and each skipped chest adds one report line,
            // so the summary accounts for items and containers that take no move.
            foreach (var remainder in plan.Remainders) run.Report.Remain(remainder.Reason, remainder.Identity.Prefab);
            for (var i = 0; i < unreadable; i++) run.Report.Remain(CleanupReason.Unidentifiable);
            for (var i = 0; i < plan.SkippedChests; i++) run.Report.Remain(CleanupReason.ContainerUnsupported);

            log.LogInfo($"Stash planned {plan.Moves.Count} moves into {input.Chests.Count} containers " +
                        $"within {run.Radius:0.#} m in {run.Clock.Elapsed.TotalMilliseconds:0.0} ms" +
                        (unreadable == 0 ? "" : $" ({unreadable} unreadable skipped)") + "; " +
                        (input.MucAvailable ? $"other players' chests through {mucSource}." : "no MultiUserChest, other players' chests are skipped."));
            // An empty plan is made active and finished at once, so the caller gets the final
            // summary instead of "Stash started."
            active = run;
            if (plan.Moves.Count == 0) { Finish(); return LastSummary; }
            return "Stash started.";
        }

        /// <summary>
        /// Returns null with failure set when the player's inventory cannot be captured or the
        /// single item has no handle. Unreadable counts chests whose capture threw; they are
        /// skipped rather than ending the run.
        /// </summary>
        StashInput Gather(Plugin plugin, ICategoryAnswers answers, Player player, Run run, ItemDrop.ItemData single,
                          out int unreadable, out string mucSource, out string failure)
        {
            unreadable = 0;
            mucSource = "";
            failure = "";
            GameInventoryCapture own;
            // Only capture failures are caught here; OutOfMemoryException is left to propagate, as
            // in every catch in this class.
            try { own = CapturePlayer(run, player); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                log.LogWarning($"Stash could not read your inventory: {exception.GetType().Name}: {exception.Message}");
                failure = "Stashing is unavailable: your inventory could not be read exactly.";
                return null;
            }
            foreach (var reason in own.Uncapturable)
            {
                // A null from LogLimit skips the warning; otherwise its text is appended. Keying
                // on "player|" plus the reason limits repeats of each reason separately.
                var limit = LogLimit("player|" + reason);
                if (limit != null) log.LogWarning($"Stash leaves {reason} in your inventory: PRILERO can't move it without changing it.{limit}");
            }

            // The item on the cursor is held back; a single item limits the run to that stack.
            var held = new List<Guid>();
            var only = new List<Guid>();
            // DragItem may be unset or the inventory GUI absent; either way no cursor item is held
            // back.
            var drag = DragItem != null && InventoryGui.instance ? DragItem(InventoryGui.instance) : null;
            if (drag != null && run.Adapter.TryHandle(player.GetInventory(), drag, out var dragged)) held.Add(dragged);
            if (single != null)
            {
                // If the requested single item has no handle, the whole run is refused rather than
                // stashing everything else.
                if (!run.Adapter.TryHandle(player.GetInventory(), single, out var handle))
                {
                    failure = "That item cannot be stashed.";
                    return null;
                }
                only.Add(handle);
            }

            var chests = new List<StashChest>();
            // Example: 30 containers in range with a limit of 20 reports Range(30, 20), and only
            // the first 20 in Nearby's order are read.
            var scanned = Nearby(player, run.Radius).ToList();
            var limitChests = settings.EffectiveMaximumChests;
            run.Report.Range(scanned.Count, Math.Min(scanned.Count, limitChests));
            foreach (var container in scanned.Take(limitChests))
                if (!GatherChest(run, container, chests)) unreadable++;

            // only is passed as null when no single item was given, so null means no restriction
            // while a one-entry list limits the plan.
            return Input(plugin, answers, player, run, own, chests, held, single == null ? null : only, out mucSource);
        }

        /// <summary>
        /// Returns true both when the chest is captured and when its ZDO uid was already captured
        /// this run, so duplicates are counted once and are not unreadable. It returns false only
        /// when the capture throws.
        /// </summary>
        bool GatherChest(Run run, Container container, List<StashChest> chests)
        {
            var holder = ChestRuleStore.View(container);
            var zdo = holder.GetZDO();
            var id = zdo.m_uid.ToString();
            if (run.Chests.ContainsKey(id)) return true;
            try
            {
                var captured = Capture(run.Adapter, container, id);
                // Items that cannot be captured exactly stay in the chest and keep their slot
                // occupied in the snapshot.
                foreach (var reason in captured.Uncapturable)
                {
                    var limit = LogLimit(id + "|" + reason);
                    if (limit != null)
                        log.LogInfo($"Stash: {reason} in {Localize(container.m_name)} at {container.transform.position} can't be read exactly; it stays and holds its slot.{limit}");
                }
                // Besides the snapshot and rule payload, each chest records whether this peer owns
                // it and whether its owner id has a format MultiUserChest can address.
                chests.Add(new StashChest(id, ChestRuleStore.Payload(container), captured.Snapshot,
                                          holder.IsOwner(), MucRoute.OwnerFormatKnown(zdo.GetOwner())));
                // The chest is added only after a successful capture, so later Recheck lookups
                // fail (Stale) for any container that could not be read.
                run.Chests.Add(id, container);
                return true;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A chest that cannot be read is skipped without ending the run.
                var limit = LogLimit(id + "|" + exception.GetType().Name);
                if (limit != null)
                    log.LogWarning($"Stash skipped container {Localize(container.m_name)} at {container.transform.position}: it could not be read " +
                                   $"({exception.GetType().Name}: {exception.Message}); its items stay and it takes nothing this run.{limit}");
                return false;
            }
        }

        /// <summary>
        /// Builds the planner input. Facets are resolved lazily per stack handle; a handle that no
        /// longer resolves to an item gets Plugin.UnreadableFacets for its prefab. With azu set, an
        /// exclusion check is attached as well.
        /// </summary>
        StashInput Input(Plugin plugin, ICategoryAnswers answers, Player player, Run run, GameInventoryCapture own,
                         List<StashChest> chests, List<Guid> held, List<Guid> only, out string mucSource)
        {
            var muc = MucRoute.Available(out mucSource);
            var inventory = player.GetInventory();
            var adapter = run.Adapter;
            // One plan may ask each handle's facets through several callers; the answers are
            // cached for as long as the run.
            var facets = new Dictionary<Guid, IReadOnlyList<FacetEvidence>>();
            // From Start this is always false, since Start returns early whenever Enabled is
            // false; only Explain reaches here with it true.
            var azu = !Enabled;
            return new StashInput(plugin.RuleTaxonomy, answers, own.Snapshot, chests,
                name => plugin.CategoryMemberCount(name), muc, held, only,
                stack => facets.TryGetValue(stack.Handle, out var cached) ? cached
                    : facets[stack.Handle] = adapter.TryItem(inventory, stack.Handle, out var item)
                        ? plugin.InstanceFacets(item, answers) : Plugin.UnreadableFacets(stack.Identity.Prefab, answers),
                azu,
                // With AzuAutoStore present, its per-chest exclusions also apply.
                azu ? (id, identity) =>
                {
                    // A chest missing from run.Chests is allowed, and Allows blocks only on an
                    // explicit false, so a null (unknown) answer also lets the item through.
                    if (!run.Chests.TryGetValue(id, out var container)) return true;
                    return AzuExclusions.Allows(container, identity.Prefab) != false;
                } : null);
        }

        // Preview only: moves no item and changes no chest.
        internal IEnumerator<bool> Explain(ItemDrop.ItemData item, Container open, Action<string, string> done)
        {
            var plugin = Plugin.Instance;
            var player = Player.m_localPlayer;
            var note = "";
            var azu = !Enabled;
            // With that plugin present, the preview depends on its chest order being available;
            // without it no explanation is given.
            if (azu && !AzuStoreOrder.Active)
            {
                done(null, "The store key (AzuAutoStore) is not following chest priority in this game: PRILERO could not line it up with this AzuAutoStore version.");
                yield break;
            }
            // note is still empty at this point, so this exit shows nothing.
            if (plugin == null || !player || player.IsDead() || !ZNet.instance) { done(null, note); yield break; }
            if (!NativeInventoryProbe.Supported)
            {
                done(null, $"Stashing is unavailable: {NativeInventoryProbe.Status}.");
                yield break;
            }
            var answers = Answers(plugin);
            if (answers == null) { done(null, "PRILERO categories are still loading."); yield break; }
            // The server setting is only checked without the plugin present. When stashing is off,
            // the preview still runs and the note explains that it shows a hypothetical result.
            if (!azu && !settings.AllowStashing.Value) note = "Stashing is turned off on this server; this is what it would do.";
            var run = new Run
            {
                Session = ZNet.instance,
                Radius = Math.Min(settings.EffectiveStashRange, settings.MaximumRange.Value),
                Adapter = new GameInventorySnapshotAdapter(),
                Chests = new Dictionary<string, Container>(StringComparer.Ordinal)
            };
            long phase;
            try
            {
                phase = UiCost.Start();
                // Through the plugin, chests come in its own order, limited to those with a rule
                // payload the player can access and capped at 256; otherwise the usual radius scan
                // and chest limit apply.
                var near = (azu ? AzuStoreOrder.Nearby(player).Where(x => ChestRuleStore.Payload(x).Length != 0 && ChestRuleStore.HasAccess(x, player)) : Nearby(player, run.Radius, Scene()))
                    .Take(azu ? 256 : settings.EffectiveMaximumChests).ToList();
                UiCost.Stop("stash explain scan", phase);
                var chests = new List<StashChest>();
                for (var i = 0; i < near.Count; i++)
                {
                    // Yield every few containers so the open panel is not held in one frame.
                    if (i != 0 && i % 8 == 0) yield return true;
                    // The player may vanish between frames, so this is checked after every resume.
                    if (!player) { done(null, ""); yield break; }
                    // Destroyed containers are skipped. GatherChest's result is ignored, so
                    // unreadable chests simply drop out of the preview.
                    if (near[i]) GatherChest(run, near[i], chests);
                }
                yield return true;
                if (!player || player.IsDead()) { done(null, ""); yield break; }
                phase = UiCost.Start();
                GameInventoryCapture own;
                // With azu the player capture uses that plugin's skip rules instead of the hotbar
                // and quick-slot settings.
                try { own = CapturePlayer(run, player, azu); }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    done(null, "Stashing is unavailable: your inventory could not be read exactly.");
                    yield break;
                }
                var held = new List<Guid>();
                var drag = DragItem != null && InventoryGui.instance ? DragItem(InventoryGui.instance) : null;
                if (drag != null && run.Adapter.TryHandle(player.GetInventory(), drag, out var dragged)) held.Add(dragged);
                UiCost.Stop("stash explain player", phase);
                phase = UiCost.Start();
                // Preview only: no container is opened and no write is buffered.
                var ask = Input(plugin, answers, player, run, own, chests, held, null, out var mucSource);
                UiCost.Stop("stash explain input", phase);
                yield return true;
                if (!player || player.IsDead()) { done(null, ""); yield break; }
                // The item must map to a handle that appears among the captured player stacks;
                // held-back or unresolved items cannot be explained.
                if (!run.Adapter.TryHandle(player.GetInventory(), item, out var handle) ||
                    ask.Player.Stacks.All(x => x.Handle != handle))
                {
                    done(null, "That item cannot be stashed.");
                    yield break;
                }
                var name = ChestNamer(player, open, run.Chests);
                phase = UiCost.Start();
                var explanation = PlacementExplainer.Stash(ask, handle, plugin.RuleEvaluator, name, Name,
                    seamsFor: null, choice: PRILERO.Interface.RuleControls.OpenValueName, diagnostics: false);
                UiCost.Stop("stash explain plan", phase);
                done(ExplanationView.Tooltip(explanation, false, name, azu, CleanupTriggers.StackKey(azu, settings.StashItemShortcut)), note);
            }
            finally { run.Adapter.Dispose(); }
        }

        /// <summary>
        /// Steps run in a fixed order, and each refusal ends the move: policy flag, live recheck,
        /// fresh captures, staleness, cursor item, protected cell, pending request of the same key,
        /// then delegation or a direct write. Once PolicyChanged is set, every later move is
        /// refused without being rechecked.
        /// </summary>
        protected override void ExecuteChecked(Run run, StashMove move)
        {
            if (run.PolicyChanged) { run.Report.Refuse(TransferRefusal.PolicyChanged, move.Identity.Prefab); return; }
            var refusal = Recheck(run, move, out var player, out var destination);
            // Only PolicyChanged sets the sticky run flag; other refusals affect this move alone.
            if (refusal == TransferRefusal.PolicyChanged)
            {
                run.PolicyChanged = true;
                run.Report.Refuse(refusal, move.Identity.Prefab);
                return;
            }
            if (refusal != TransferRefusal.None) { run.Report.Refuse(refusal, move.Identity.Prefab); return; }
            GameInventoryCapture before, beforeDestination;
            // side tracks which capture was in progress so the log names the inventory that
            // failed.
            var side = "your inventory";
            try
            {
                before = CapturePlayer(run, player);
                side = "the chest";
                beforeDestination = Capture(run.Adapter, destination, move.DestinationId);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                run.Report.Refuse(TransferRefusal.CaptureFailed, move.Identity.Prefab);
                Log(move, $"capture of {side} failed: {Cause(exception)}");
                return;
            }

            var inventory = player.GetInventory();
            var chestInventory = destination.GetInventory();
            // The handle must resolve at the snapshot's instance generation. The captured stack
            // must also keep the planned identity and must not be protected; otherwise the plan is
            // out of date for this stack.
            if (!run.Adapter.TryResolve(inventory, before.Snapshot.Stamp.InstanceGeneration, move.Handle, out var item) ||
                item == null ||
                !before.Snapshot.Stacks.Any(x => x.Handle == move.Handle && x.Identity.Equals(move.Identity) && !x.Protected))
            {
                run.Report.Refuse(TransferRefusal.Stale, move.Identity.Prefab);
                return;
            }
            // An item held on the cursor stays where it is.
            if ((DragItem != null && InventoryGui.instance ? DragItem(InventoryGui.instance) : null) == item)
            {
                run.Report.Remain(CleanupReason.HeldItem, move.Identity.Prefab);
                return;
            }
            var stack = before.Snapshot.Stacks.First(x => x.Handle == move.Handle);
            // Protected cells are indexed row-major. Example: width 8, stack at X 3, Y 2 gives
            // cell 2 * 8 + 3 = 19.
            if (before.Snapshot.ProtectedCells.Contains(stack.Y * before.Snapshot.Width + stack.X))
            {
                run.Report.Refuse(TransferRefusal.ProtectedItem, move.Identity.Prefab);
                return;
            }
            var key = MoveVerification.MergeKey(before.Snapshot, move.Handle, move.Identity);
            // A routed move is not sent while another request of the same merge key is pending,
            // because the two could not be told apart when observed.
            if (move.Route != CleanupRoute.None && run.Delegated.Any(x => x.Key == key))
            {
                run.Report.Remain(CleanupReason.PendingDelivery, move.Identity.Prefab);
                return;
            }
            if (move.Route != CleanupRoute.None) { Delegate(run, move, destination, before, beforeDestination, item, key); return; }

            // The merge target computed for the plan is confirmed now, against the source AND
            // the destination as captured above: the chest may have filled or changed since.
            if (!move.TryMergeTarget(before.Snapshot, beforeDestination.Snapshot, out var target))
            {
                run.Report.Refuse(TransferRefusal.Stale, move.Identity.Prefab);
                return;
            }

            // WriteDirect gets callbacks to recapture both sides, the owner and revision of each
            // side, and a check that this peer still owns the chest, so it can verify the write
            // against fresh state.
            var result = WriteDirect(run, move,
                () => CapturePlayer(run, player), () => Capture(run.Adapter, destination, move.DestinationId),
                before, beforeDestination, inventory, chestInventory, item,
                move.Handle, move.Identity, move.Units, move.DestinationX, move.DestinationY,
                target,
                "Stash", () => (PlayerOwner(player), Owner(destination)),
                () => ChestRuleStore.View(destination).IsOwner(), ("inventory", "chest"));
            // Pending MultiUserChest requests of the same stack learn what the direct write took.
            foreach (var pending in run.Delegated.Where(x => x.Key == key))
                if (result.Outcome == DirectMoveOutcome.Moved) pending.Observer.SourceTaken(result.Units);
                else if (result.Outcome == DirectMoveOutcome.Unconfirmed) pending.Observer.SourceUnknown();
            // The success line is logged only when Report accepts the result as a move.
            if (Report(run, move, result))
                log.LogInfo($"Stash stored {result.Units} {Name(move.Identity.Prefab)} in {Localize(destination.m_name)} ({move.Tier}).");
        }

        /// <summary>
        /// Sends the move as a MultiUserChest request to the chest owner's peer. The baseline
        /// counts are taken from the pre-write snapshots. The request is tracked in run.Delegated
        /// only when the player's inventory visibly changed after the call.
        /// </summary>
        void Delegate(Run run, StashMove move, Container destination,
                      GameInventoryCapture before, GameInventoryCapture beforeDestination, ItemDrop.ItemData item, string key)
        {
            var player = Player.m_localPlayer;
            if (!MucRoute.Available(out var mucSource))
            {
                run.Report.Remain(CleanupReason.DelegationUnavailable, move.Identity.Prefab);
                return;
            }
            var view = ChestRuleStore.View(destination);
            var chestZdo = view.GetZDO();
            // A chest with no owner cannot receive a request, which is an authority refusal; an
            // owner id in an unknown format leaves the item in place instead.
            if (!chestZdo.HasOwner())
            {
                run.Report.Refuse(TransferRefusal.Authority, move.Identity.Prefab);
                return;
            }
            if (!MucRoute.OwnerFormatKnown(chestZdo.GetOwner()))
            {
                run.Report.Remain(CleanupReason.UnknownOwnerFormat, move.Identity.Prefab);
                return;
            }

            // Units are clamped to the live stack. Example: 20 planned with only 12 left sends 12;
            // 0 left is refused as stale.
            var units = Math.Min(move.Units, item.m_stack);
            if (units < 1) { run.Report.Refuse(TransferRefusal.Stale, move.Identity.Prefab); return; }
            var counts = MoveVerification.Counts(before.Snapshot, beforeDestination.Snapshot, key);
            // Set before the call, so a request that throws still counts as possibly having
            // written.
            run.MayHaveWritten = true;
            try { destination.GetInventory().MoveItemToThis(player.GetInventory(), item, units, -1, -1); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // The write ran on the chest owner's peer; whether it committed cannot be read here.
                run.Report.Unconfirm(true, move.Identity.Prefab);
                Log(move, $"the MultiUserChest request threw {Cause(exception)}; result unconfirmed");
                return;
            }
            var after = CapturePlayer(run, player);
            // An unchanged content fingerprint means the inventory did not change, and the request
            // is treated as not taken.
            if (string.Equals(after.Snapshot.ContentFingerprint, before.Snapshot.ContentFingerprint, StringComparison.Ordinal))
            {
                run.Report.Refuse(TransferRefusal.Rejected, move.Identity.Prefab);
                Log(move, "MultiUserChest did not take the request");
                return;
            }
            run.Delegated.Add(new MovePending<StashMove>
            {
                Move = move,
                Destination = destination,
                Key = key,
                Observer = new DelegatedMoveObserver(CleanupRoute.MultiUserChest, units,
                                                     counts.Item1, counts.Item2, counts.Item3,
                                                     UnityEngine.Time.realtimeSinceStartupAsDouble, 40)
            });
        }

        /// <summary>
        /// Validates one move against the live world and returns the first failing check, or None.
        /// The destination and player are returned for the caller's use. Destination stays null
        /// whenever the chest lookup fails.
        /// </summary>
        TransferRefusal Recheck(Run run, StashMove move, out Player player, out Container destination)
        {
            destination = null;
            player = Player.m_localPlayer;
            var plugin = Plugin.Instance;
            // A different ZNet instance than the one captured at Start means the session changed,
            // and the move is cancelled.
            if (plugin == null || !player || player.IsDead() || ZNet.instance != run.Session)
                return TransferRefusal.Cancelled;
            if (!settings.AllowStashing.Value) return TransferRefusal.Disabled;
            var answers = Answers(plugin);
            // Any change to the taxonomy fingerprint or the answers generation since planning, or
            // answers becoming unavailable, is reported as a policy change.
            if (answers == null || !string.Equals(plugin.RuleTaxonomy.Fingerprint + ":" + answers.Generation,
                                                  run.Plan.PolicyStamp, StringComparison.Ordinal))
                return TransferRefusal.PolicyChanged;
            if (!run.Chests.TryGetValue(move.DestinationId, out destination) || !destination ||
                ChestRuleStore.Eligibility(destination) != ChestEligibility.Eligible)
                return TransferRefusal.Stale;
            // Ownership must still match the route: direct moves need this peer to own the chest,
            // and routed moves need another peer to own it.
            if (ChestRuleStore.View(destination).IsOwner() != (move.Route == CleanupRoute.None))
                return TransferRefusal.Authority;
            if (!ChestRuleStore.HasAccess(destination, player)) return TransferRefusal.PermissionLost;
            // Two metres of slack over the run radius. Example: radius 20 allows up to 22 m,
            // compared as squared distance against 484.
            var limit = run.Radius + 2f;
            if ((destination.transform.position - player.transform.position).sqrMagnitude > limit * limit)
                return TransferRefusal.Range;
            var prefab = move.Identity.Prefab;
            var payload = ChestRuleStore.Payload(destination);
            // Exact-tier moves re-evaluate the chest's rules using the current item's instance
            // facets, or null facets if the handle no longer resolves.
            if (move.Tier == StashTier.Exact)
            {
                // An owner who closed the list since the snapshot leaves the move `DestinationRefused`.
                var facets = plugin.InstanceFacetsFor(payload, prefab, run.Adapter.TryItem(player.GetInventory(), move.Handle, out var current) ? current : null, answers);
                return plugin.RuleEvaluator.Evaluate(payload, prefab, plugin.RuleTaxonomy, answers, facets) ==
                       ChestRuleDecision.Accepted ? TransferRefusal.None : TransferRefusal.DestinationRefused;
            }
            // Other tiers need a chest without rules that still holds the same item.
            return plugin.RuleEvaluator.Unruled(payload, plugin.RuleTaxonomy) &&
                   destination.GetInventory().GetAllItems().Any(x => x != null && x.m_dropPrefab && x.m_dropPrefab.name == prefab)
                ? TransferRefusal.None : TransferRefusal.DestinationRefused;
        }

        /// <summary>
        /// Captures the player inventory under the fixed player id along with the ZDO owner and
        /// revision. Outside azu mode it marks do-not-stash cells and protects quick-slot items.
        /// </summary>
        GameInventoryCapture CapturePlayer(Run run, Player player, bool azu = false)
        {
            var inventory = player.GetInventory();
            var view = player.GetComponent<ZNetView>().GetZDO();
            // AzuAutoStore's own skip rules, and only them.
            if (azu) return run.Adapter.Capture(inventory, PlayerId, view.GetOwner(), view.OwnerRevision,
                Registration, AzuStoreOrder.Skips, Array.Empty<int>(), () => NativeInventoryProbe.Supported, true);
            var quick = QuickSlots.Items(inventory, log);
            var keepQuick = !settings.StashQuickSlots.Value;
            // Example: width 8 without StashHotbar makes cells 0 to 7 do-not-stash; quick-slot
            // cells are added unless StashQuickSlots is on, and Distinct removes any overlap.
            var doNotStashCells = (settings.StashHotbar.Value ? Enumerable.Empty<int>() : Enumerable.Range(0, inventory.GetWidth()))
                .Concat(keepQuick ? quick.Cells : Enumerable.Empty<int>());
            return run.Adapter.Capture(inventory, PlayerId, view.GetOwner(), view.OwnerRevision, Registration,
                item => keepQuick && quick.Items.Contains(item), doNotStashCells.Distinct().ToArray(), () => NativeInventoryProbe.Supported, true);
        }

        /// <summary>
        /// Owner id and revision of the player's ZDO, which WriteDirect uses for its ownership
        /// checks on the inventory side.
        /// </summary>
        static (long, ushort) PlayerOwner(Player player)
        {
            var zdo = player.GetComponent<ZNetView>().GetZDO();
            return (zdo.GetOwner(), zdo.OwnerRevision);
        }

        protected override void Log(StashMove move, string text)
        {
            // Every move failure is logged as a warning naming the item, the planned units and the
            // destination id.
            log.LogWarning($"Stash {Name(move.Identity.Prefab)} x{move.Units} (-> {move.DestinationId}): {text}");
        }
    }
}
