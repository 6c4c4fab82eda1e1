/*
 * Stashes the local player's inventory into nearby containers, and prepares read-only explanations
 * of where a hovered stack would go. Start checks its preconditions and captures the player and up
 * to the chest cap of containers. It builds a StashInput, asks StashPlanner for moves and stores
 * the run in the base's active slot. The base MoveRunner then runs ExecuteChecked for each move,
 * which rechecks live state and either writes directly into a chest this client owns or delegates
 * the move, registering a pending observer that Waits, PendingCurrent and Observe consult. Prepare
 * gathers the same input as a frame-spread coroutine and hands a Prepared object to Answer. The
 * run's snapshot adapter is disposed on every early return; otherwise the active run or the
 * Prepared holder owns it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using PRILERO.Configuration;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Interface;
using PRILERO.Transfers;

namespace PRILERO.Cleanup
{
    /// <summary>Stores the current inventory into chests nearby by the player's chest rules.</summary>
    internal sealed class StashRunner : MoveRunner<StashMove, StashRunner.Run>
    {
        /// <summary>
        /// Reflected handle to UITooltip's static m_current field; if the field is not found it is
        /// null and ShownTooltip then returns null through the null-conditional read.
        /// </summary>
        private static readonly FieldInfo CurrentTooltip = AccessTools.DeclaredField(typeof(UITooltip), "m_current");
        /// <summary>
        /// Fixed id for the player's inventory in captures; chest captures use their ZDO uid string
        /// instead, so the two cannot collide.
        /// </summary>
        private const string PlayerId = "player";
        private readonly PluginSettings settings;

        /// <summary>Whether the stash runs at all: Azumatt's store command owns the game order when it is installed.</summary>
        internal static bool Enabled => !Chainloader.PluginInfos.ContainsKey("Azumatt.AzuAutoStore");

        /// <summary>
        /// Set after the first failed tooltip close, so the warning is logged at most once for the
        /// lifetime of this runner.
        /// </summary>
        private bool tooltipFailed;

        internal StashRunner(PluginSettings settings, BepInEx.Logging.ManualLogSource log, RunResults results)
            : base(log, results) { this.settings = settings; }

        /// <summary>
        /// Per-run state. Plan is only assigned after planning succeeds in Start, so Moves must not
        /// be read before that.
        /// </summary>
        internal sealed class Run : MoveRun<StashMove>
        {
            internal StashPlan Plan;
            /// <summary>
            /// Handle-to-merge-key map filled from the player's stacks at plan time; Waits uses it
            /// to match a move against pending delegated moves of the same kind of stack.
            /// </summary>
            internal Dictionary<Guid, string> Keys = new Dictionary<Guid, string>();

            /// <summary>Favourites found in the player's bags when the inventory was last read.</summary>
            internal Favorites.Found Favored = Favorites.Found.None;

            /// <summary>
            /// The one stack asked for in a single-item stash, or null for a full stash; Tooltip is
            /// the tooltip object that was showing when that single run began.
            /// </summary>
            internal ItemDrop.ItemData Single;
            internal object Tooltip;
            /// <summary>
            /// Set only by Gather when the single item is a favourite; Start prefers it over the
            /// plain failure key.
            /// </summary>
            internal Message Refusal;

            internal Run() { Report = RunReport.ForStash(); }

            internal override IReadOnlyList<StashMove> Moves => Plan.Moves;
        }

        /// <summary>
        /// Quarter-second interval given to the base runner.
        /// </summary>
        protected override float PollSeconds => 0.25F;

        /// <summary>
        /// These accessors expose the move's fields to the generic base without it knowing
        /// StashMove.
        /// </summary>
        protected override string Prefab(StashMove move) => move.Identity.Prefab;

        protected override string Destination(StashMove move) => move.DestinationId;

        protected override Guid Stack(StashMove move) => move.Handle;

        protected override MoveRoute Route(StashMove move) => move.Route;

        /// <summary>
        /// Compared by Recheck against the live taxonomy fingerprint, a colon, and the category
        /// answers generation.
        /// </summary>
        protected override string PolicyStamp(Run run) => run.Plan.PolicyStamp;

        /// <summary>
        /// Direct moves never wait. A delegated move waits while any pending delegated move targets
        /// the same chest, or shares its merge key. Because &amp;&amp; binds tighter than ||, the
        /// key test only applies when the handle was recorded in Keys. Example: two wood stacks
        /// bound for the same foreign chest; the second waits until the first is observed.
        /// </summary>
        protected override bool Waits(Run run, StashMove next)
            => next.Route != MoveRoute.Direct
                && run.Delegated.Any(x => x.Move.DestinationId == next.DestinationId
                    || run.Keys.TryGetValue(next.Handle, out string key) && x.Key == key);

        /// <summary>
        /// A pending move stays observable only while its destination container and the local
        /// player both still exist; Unity's bool conversion is false for destroyed objects.
        /// </summary>
        protected override bool PendingCurrent(Run run, MovePending<StashMove> pending)
            => pending.Destination && Player.m_localPlayer;

        /// <summary>
        /// Recaptures the player and the destination and counts units under the pending merge key,
        /// giving the source decrease, destination increase and other-side count that the base
        /// compares against the observer's baseline.
        /// </summary>
        protected override (int decrease, int increase, int others) Observe(Run run, MovePending<StashMove> pending)
        {
            Player player = Player.m_localPlayer;
            return MoveVerification.Counts(
                CapturePlayer(run, player).Snapshot,
                CleanupRunner.Capture(run.Adapter, pending.Destination, pending.Move.DestinationId).Snapshot,
                pending.Key);
        }

        protected override string MovedViaMuc(StashMove move, DelegatedMoveObserver observer)
            => $"Stash stored {observer.MovedUnits} {GameText.ItemName(move.Identity.Prefab)} via MultiUserChest ({observer.Detail}).";

        // -- Planning -----------------------------

        private static ICategoryAnswers Answers(Plugin plugin) => plugin.CategoryAnswers;

        /// <summary>
        /// Refusals are checked in a fixed order: store plugin present, no usable player or
        /// session, a run already busy, stashing off, inventory reader unsupported or unchecked,
        /// categories not loaded. Passing single restricts the plan to that one stack.
        /// </summary>
        internal RunStart Start(float? radius = null, ItemDrop.ItemData single = null)
        {
            Plugin plugin = Plugin.Instance;
            Player player = Player.m_localPlayer;
            if (!Enabled) return CleanupRunner.Refuse("prilero_stash_azu");
            if (plugin == null || !player || player.IsDead() || !ZNet.instance) return CleanupRunner.Refuse("prilero_stash_no_player");
            // Only one run at a time: neither a stash already active here nor a running cleanup
            // run.
            if (active != null || plugin.Cleanup.Running) return CleanupRunner.Refuse("prilero_run_busy");
            if (!settings.AllowStashing.Value) return CleanupRunner.Refuse("prilero_stash_off_server");
            // An unchecked probe yields the "checking" key; a probe that was checked and failed
            // yields the "broken" key.
            if (!NativeInventoryProbe.Supported)
                return CleanupRunner.Refuse(NativeInventoryProbe.Checked ? "prilero_stash_reader_broken" : "prilero_run_reader_checking");
            ICategoryAnswers answers = Answers(plugin);
            if (answers == null) return CleanupRunner.Refuse(Core.Interface.CategoryWait.Run(plugin.CategoriesWait));

            // A caller-supplied radius replaces the configured stash range but can never exceed
            // MaximumRange. Example: radius 30 with maximum 20 gives 20; no radius, range 8,
            // maximum 20 gives 8.
            float effective = Math.Min(radius ?? settings.EffectiveStashRange, settings.MaximumRange.Value);
            // The tooltip is captured only for single-item runs, so Finished can later tell
            // whether the player still looks at the same tooltip.
            Run run = new Run
            {
                Session = ZNet.instance,
                Radius = effective,
                Adapter = new GameInventorySnapshotAdapter(),
                Chests = new Dictionary<string, Container>(StringComparer.Ordinal),
                Single = single,
                Tooltip = single == null ? null : ShownTooltip()
            };
            StashInput input = Gather(plugin, answers, player, run, single,
                out int unreadable, out string mucSource, out string failure);
            if (input == null)
            {
                // The run never became active, so its adapter is disposed here; nothing else would
                // release it.
                run.Adapter.Dispose();
                // A favourite single item carries its own message; every other refusal names its failure key.
                return run.Refusal == null ? CleanupRunner.Refuse(failure) : CleanupRunner.Refuse(run.Refusal);
            }
            StashPlan plan = StashPlanner.Plan(input, plugin.RuleEvaluator);
            // When categories are still loading and nothing could be planned, the player gets a
            // wait message instead of an empty summary. If some moves were planned they proceed.
            if (plan.CategoriesPending && plan.Moves.Count == 0)
            {
                run.Adapter.Dispose();
                return CleanupRunner.Refuse(Core.Interface.CategoryWait.StashNothing(plugin.CategoriesWait));
            }
            run.Plan = plan;
            // Recorded from the gathered player capture so that Waits can match delegated moves by
            // merge key throughout the run.
            foreach (TransferStack stack in input.Player.Stacks) run.Keys[stack.Handle] = stack.MergeKey;

            // A bag that could not be read is not the same as having nothing favourited in it: say so, once,
            // instead of quietly treating the items as stashable.
            foreach (string unreadableBag in Favorites.TakeUnreadable())
                run.Report.Note(Message.Of("prilero_stash_favorites_unreadable").With("mod", unreadableBag));

            // Each remainder, each unreadable chest and each chest beyond the limit adds one
            // Remain entry to the report.
            foreach (StashRemainder remainder in plan.Remainders) run.Report.Remain(remainder.Reason, remainder.Identity.Prefab);
            for (int i = 0; i < unreadable; i++) run.Report.Remain(RunReason.ChestUnreadable);
            for (int i = 0; i < plan.SkippedChests; i++) run.Report.Remain(RunReason.ChestLimit);
            log.LogInfo($"Stash planned {plan.Moves.Count} moves into {input.Chests.Count} containers within {effective:0.#} m"
                + $" in {run.Clock.Elapsed.TotalMilliseconds:0.0} ms"
                + (unreadable == 0 ? "" : $" ({unreadable} unreadable skipped)")
                + (input.MucAvailable ? $"; other players' chests through {mucSource}." : "; no MultiUserChest, other players' chests are skipped."));

            // The run is made active before Finish, which works on the active run. With zero moves
            // the run ends at once and its summary is returned.
            active = run;
            if (plan.Moves.Count == 0) { Finish(); return RunStart.Summary(LastSummary); }
            return new RunStart(RunOutcome.Started);
        }

        /// <summary>
        /// Runs when the run ends; only acts for a single-item run whose stack has left the
        /// inventory while the same tooltip is still shown for that stack.
        /// </summary>
        protected override void Finished(Run run)
        {
            // When the single stored stack has left the inventory, close the tooltip that was shown for it.
            // Closing is best-effort: a failure is logged once and the tooltip closes when the pointer moves.
            ItemDrop.ItemData stack = run.Single;
            Player player = Player.m_localPlayer;
            if (stack == null || run.Tooltip == null || !player
                || player.GetInventory().GetAllItems().Contains(stack)
                || WhereTooltip.Item != stack) return;
            // A different tooltip object means the pointer is elsewhere, so nothing is closed.
            if (!ReferenceEquals(ShownTooltip(), run.Tooltip)) return; // the player moved to another item
            try { UITooltip.HideTooltip(); }
            catch (Exception e) when (OptionalFailure.Recoverable(e))
            {
                if (!tooltipFailed)
                    log.LogWarning($"Closing the stored stack's tooltip failed ({e.GetType().Name}: {e.Message}); it closes when the pointer moves.");
                tooltipFailed = true;
            }
        }

        /// <summary>The tooltip object the game is showing right now, or null.</summary>
        private static object ShownTooltip()
        {
            // Recoverable reflection failures read as no tooltip, so callers only need a null
            // check.
            try { return CurrentTooltip?.GetValue(null); }
            catch (Exception e) when (OptionalFailure.Recoverable(e)) { return null; }
        }

        // -- Observation -----------------------------

        private StashInput Gather(Plugin plugin, ICategoryAnswers answers, Player player, Run run, ItemDrop.ItemData single,
            out int unreadable, out string mucSource, out string failure)
        {
            // Out values are set first so every early return leaves defined strings.
            unreadable = 0; mucSource = ""; failure = "";
            GameInventoryCapture own;
            // Any failure other than out-of-memory while reading the player's inventory ends
            // gathering with a failure key; the run cannot plan without it.
            try { own = CapturePlayer(run, player); }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                log.LogWarning("Stash could not read your inventory: " + e.GetType().Name + ": " + e.Message);
                failure = "prilero_stash_inventory_unreadable";
                return null;
            }

            // LogLimit returns null once an item key has been logged enough, so repeated runs do
            // not flood the log; a non-null result is appended as a suffix.
            foreach (string item in own.Uncapturable)
            {
                string limited = CleanupRunner.LogLimit("player|" + item);
                if (limited != null) log.LogWarning(
                    "Stash leaves " + item + " in your inventory: PRILERO can't move it without changing it." + limited);
            }

            // Moved or dragged items are owned by an active UI operation; relocating them would double the stack.
            List<Guid> held = new List<Guid>();
            // DragItem is a delegate that may be absent; when present, the dragged stack's handle
            // is marked held so the planner leaves it in place.
            if (CleanupRunner.DragItem != null && InventoryGui.instance
                && CleanupRunner.DragItem(InventoryGui.instance) is ItemDrop.ItemData drag
                && run.Adapter.TryHandle(player.GetInventory(), drag, out Guid dragHandle)) held.Add(dragHandle);

            // Handles the plan is restricted to. It is passed on only for single-item runs; a full
            // stash passes null, meaning no restriction.
            List<Guid> only = new List<Guid>();
            if (single != null)
            {
                // A favourite single item is refused with a message naming the mod that marks it.
                if (run.Favored.ModOf(single) is string owner)
                {
                    failure = "prilero_stash_single_favorite";
                    run.Refusal = Message.Of(failure).With("item", GameText.Localize(single.m_shared.m_name)).With("mod", owner);
                    return null;
                }
                // The single item must resolve to a handle in this run's adapter, otherwise there
                // is nothing to plan for.
                if (!run.Adapter.TryHandle(player.GetInventory(), single, out Guid handle)) { failure = "prilero_stash_single_refused"; return null; }
                only.Add(handle);
            }

            List<StashChest> chests = new List<StashChest>();
            // Only the first cap containers in Nearby's order are gathered; Range records the
            // found and used counts. Example: 14 nearby with a cap of 10 records (14, 10) and
            // reads 10.
            List<Container> near = CleanupRunner.Nearby(player, run.Radius).ToList();
            int cap = settings.EffectiveMaximumChests;
            run.Report.Range(near.Count, Math.Min(near.Count, cap));
            foreach (Container container in near.Take(cap))
            {
                // Each chest that fails to read counts once toward the unreadable remainders in
                // Start.
                if (!GatherChest(run, container, chests)) unreadable++;
            }

            return Input(plugin, answers, player, run, own, chests, held, single == null ? null : only, out mucSource);
        }

        /// <summary>Captures one runtime chest, or says why it cannot be read. A chest PRILERO cannot account
        /// for is left alone AND takes no deposit this run.</summary>
        private bool GatherChest(Run run, Container container, List<StashChest> chests)
        {
            // The chest id is its ZDO uid as text, the same id moves carry as DestinationId.
            ZNetView view = ChestRuleStore.View(container);
            ZDO zdo = view.GetZDO();
            string id = zdo.m_uid.ToString();
            // A container already captured this run is reported as readable without being added
            // again.
            if (run.Chests.ContainsKey(id)) return true; // each container is captured once per run
            try
            {
                GameInventoryCapture captured = CleanupRunner.Capture(run.Adapter, container, id);
                foreach (string item in captured.Uncapturable)
                {
                    string limited = CleanupRunner.LogLimit(id + "|" + item);
                    if (limited != null) log.LogInfo($"Stash: {item} in {GameText.Localize(container.m_name)} at {container.transform.position}"
                        + " can't be read exactly; it stays and holds its slot." + limited);
                }
                (string payload, ContainerFilter filter) = Plugin.Instance.RuleOf(container);
                // IsOwner decides whether a direct write is possible; the ZDO owner's state
                // decides how a delegated move may treat the chest.
                chests.Add(new StashChest(id, payload, captured.Snapshot, view.IsOwner(),
                    MucRoute.OwnerState(zdo.GetOwner()), filter));
                // Added only after a successful capture, so a chest that failed to read never
                // becomes a destination: Recheck looks destinations up in this map.
                run.Chests.Add(id, container);
                return true;
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                // The log limit is keyed by chest and exception type, so each kind of failure per
                // chest is reported a bounded number of times.
                string limited = CleanupRunner.LogLimit(id + "|" + e.GetType().Name);
                if (limited != null) log.LogWarning($"Stash skipped container {GameText.Localize(container.m_name)} at {container.transform.position}: it could not be read "
                    + $"({e.GetType().Name}: {e.Message}); its items stay and it takes nothing this run.{limited}");
                return false;
            }
        }

        private StashInput Input(Plugin plugin, ICategoryAnswers answers, Player player, Run run, GameInventoryCapture own,
            List<StashChest> chests, List<Guid> held, List<Guid> only, out string mucSource)
        {
            // Other players' chests can only be filled through MultiUserChest.
            bool muc = MucRoute.Available(out mucSource);

            Inventory inventory = player.GetInventory();
            GameInventorySnapshotAdapter adapter = run.Adapter;

            // One facet read per stack per run: later questions about the same stack use the memo.
            Dictionary<Guid, IReadOnlyList<FacetEvidence>> facets = new Dictionary<Guid, IReadOnlyList<FacetEvidence>>();

            // Set when the store plugin is present; the planner then uses that plugin's per-chest
            // exclusions instead of the stash setting.
            bool azu = !Enabled;
            return new StashInput(plugin.RuleTaxonomy, answers, own.Snapshot, chests, plugin.CategoryMemberCount, muc, held, only,
                stack => {
                    // Facets are read at most once per handle per input; a handle that no longer
                    // resolves gets the prefab-only unreadable facets instead.
                    if (facets.TryGetValue(stack.Handle, out var memo)) return memo;
                    memo = adapter.TryItem(inventory, stack.Handle, out ItemDrop.ItemData item)
                        ? plugin.InstanceFacets(item, answers)
                        : Plugin.UnreadableFacets(stack.Identity.Prefab, answers);
                    facets.Add(stack.Handle, memo);
                    return memo;
                }, azu,
                // With AzuAutoStore installed, a chest's own per-prefab exclusions keep those items out.
                azu ? new Func<string, TransferItemIdentity, bool>((id, identity) =>
                    !(run.Chests.TryGetValue(id, out Container c) && PRILERO.Integrations.AzuExclusions.Allows(c, identity.Prefab) is false))
                    : null,
                // A chest the game's own take check says would not take the stack is left out for it.
                PRILERO.Transfers.GameTakes.Usable
                    ? new Func<string, TransferStack, bool>((id, stack) => {
                        // An unknown chest is kept. Otherwise only an explicit false from the
                        // game's take check excludes it; the item is passed as null when its
                        // handle does not resolve.
                        if (!run.Chests.TryGetValue(id, out Container c)) return true;
                        return PRILERO.Transfers.GameTakes.Takes(c.GetInventory(),
                            adapter.TryItem(inventory, stack.Handle, out ItemDrop.ItemData it) ? it : null) != false;
                    })
                    : null, plugin.CategoriesWait);
        }

        // -- Explanation -----------------------------

        internal sealed class Prepared : IDisposable
        {
            /// <summary>
            /// Owns the run's adapter once handed out; the receiver must dispose it. Run and
            /// Context are both null for a note-only result.
            /// </summary>
            internal readonly Run Run;
            internal readonly StashExplainContext Context;
            internal readonly Message Note; // why the explanation is limited, or null
            internal readonly Func<string, ChestName> Names;
            internal readonly bool Azu;

            internal Prepared(Run run, StashExplainContext context, Message note, bool azu = false,
                Func<string, ChestName> names = null) { Run = run; Context = context; Note = note; Azu = azu; Names = names; }

            /// <summary>
            /// A result that carries only a note, or nothing; Answer returns that note for every
            /// item.
            /// </summary>
            internal static Prepared Without(Message note) => new Prepared(null, null, note);

            public void Dispose() { Run?.Adapter.Dispose(); }
        }

        /// <summary>Observes the stash plan without moving anything — and without claiming a running run.
        /// Run state changes happen only after every container and inventory capture has succeeded.</summary>
        internal IEnumerator<bool> Prepare(Container open, Action<Prepared> done)
        {
            Plugin plugin = Plugin.Instance;
            Player player = Player.m_localPlayer;
            Message note = null;
            bool azu = !Enabled;
            // With the store plugin installed, explanations depend on that plugin's order hook;
            // without it only a note is returned.
            if (azu && !AzuStoreOrder.Active)
            {
                done(Prepared.Without(Message.Of("prilero_mark_azu_order_broken"))); yield break;
            }
            if (plugin == null || !player || player.IsDead() || !ZNet.instance) { done(Prepared.Without(null)); yield break; }
            if (!NativeInventoryProbe.Supported)
            {
                done(Prepared.Without(Message.Of(NativeInventoryProbe.Checked
                    ? "prilero_stash_reader_broken" : "prilero_run_reader_checking"))); yield break;
            }
            ICategoryAnswers answers = Answers(plugin);
            if (answers == null) { done(Prepared.Without(Message.Of("prilero_where_note_loading"))); yield break; }
            // Stashing being off only adds a note; the explanation is still built so the player
            // can see what would happen.
            if (!azu && !settings.AllowStashing.Value) note = Message.Of("prilero_where_note_stash_off");

            float effective = Math.Min(settings.EffectiveStashRange, settings.MaximumRange.Value);
            Run run = new Run
            {
                Session = ZNet.instance, Radius = effective,
                Adapter = new GameInventorySnapshotAdapter(),
                Chests = new Dictionary<string, Container>(StringComparer.Ordinal)
            };
            bool handed = false;
            try
            {
                // Chests are read in batches of eight, with a frame between batches.
                long started = UiCost.Start();
                // In the store plugin's mode, sources are that plugin's nearby list filtered to
                // chests with a non-empty rule payload the player may open, capped by the
                // planner's fixed maximum rather than the setting.
                IEnumerable<Container> sources = azu
                    ? AzuStoreOrder.Nearby(player).Where(x => plugin.RuleOf(x).Item1.Length != 0 && ChestRuleStore.HasAccess(x, player))
                    : CleanupRunner.Nearby(player, effective, CleanupRunner.Scene());
                List<Container> near = sources.Take(azu ? StashPlanner.MaximumChests : settings.EffectiveMaximumChests).ToList();
                UiCost.Stop("stash explain scan", started);
                List<StashChest> chests = new List<StashChest>();
                for (int i = 0; i < near.Count; i++)
                {
                    // Yields before the chests at positions 8, 16 and so on. Example: 20 chests
                    // yield before the ninth and seventeenth, then once more after the loop.
                    if (i > 0 && i % 8 == 0) yield return true;
                    if (!player) { done(Prepared.Without(null)); yield break; } // the player walked out of the world mid-observation
                    // A container destroyed since the scan is skipped; failures here are not
                    // counted, since the explanation keeps no remainder tally.
                    if (near[i]) GatherChest(run, near[i], chests);
                }
                yield return true;
                if (!player || player.IsDead()) { done(Prepared.Without(null)); yield break; }

                started = UiCost.Start();
                GameInventoryCapture own;
                // In the store plugin's mode the capture uses that plugin's skip test and protects
                // no cells, so Favored is not refreshed and stays at its initial None.
                try { own = CapturePlayer(run, player, azu); }
                catch (Exception e) when (!(e is OutOfMemoryException))
                { done(Prepared.Without(Message.Of("prilero_where_note_inventory_unreadable"))); yield break; }

                List<Guid> held = new List<Guid>();
                if (CleanupRunner.DragItem != null && InventoryGui.instance
                    && CleanupRunner.DragItem(InventoryGui.instance) is ItemDrop.ItemData drag
                    && run.Adapter.TryHandle(player.GetInventory(), drag, out Guid dragHandle)) held.Add(dragHandle);
                UiCost.Stop("stash explain player", started);

                // The full explanation context is built once here, then only question calls per hovered stack.
                started = UiCost.Start();
                // No only list: the whole inventory is explainable.
                StashInput input = Input(plugin, answers, player, run, own, chests, held, null, out _);
                UiCost.Stop("stash explain input", started);
                yield return true; // the context build is the largest remaining step of this preparation
                if (!player || player.IsDead()) { done(Prepared.Without(null)); yield break; }
                started = UiCost.Start();
                StashExplainContext context = new StashExplainContext(input, plugin.RuleEvaluator);
                UiCost.Stop("stash explain receivers", started);
                // Marked before done so the finally block does not dispose the adapter the
                // Prepared now owns.
                handed = true;
                done(new Prepared(run, context, note, azu, CleanupRunner.ChestNamer(player, open, run.Chests)));
            }
            finally { if (!handed) run.Adapter.Dispose(); }
        }

        internal Core.Interface.ExplanationAnswer Answer(Prepared prepared, ItemDrop.ItemData item)
        {
            // A note-only Prepared answers with its note for any item.
            if (prepared.Context == null || prepared.Run == null) return Core.Interface.ExplanationAnswer.Without(prepared.Note);
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead()) return Core.Interface.ExplanationAnswer.Without(null);
            // An item that does not resolve in this run's adapter, or was not part of the captured
            // input, cannot be explained.
            if (!prepared.Run.Adapter.TryHandle(player.GetInventory(), item, out Guid handle) || !prepared.Context.Has(handle))
                return Core.Interface.ExplanationAnswer.Without(Message.Of("prilero_stash_single_refused"));
            long started = UiCost.Start();
            PlacementExplanation placement = prepared.Context.Explain(
                handle, null, GameText.ItemName, null, RuleControls.OpenValueName,
                timed: UiCost.Timer("stash explain "));
            UiCost.Stop("stash explain plan", started);
            // Favourite reasons are only offered outside the store plugin's mode, where favourites
            // were read during capture.
            string favorite = prepared.Azu ? null : prepared.Run.Favored.ModOf(item);
            return new Core.Interface.ExplanationAnswer(placement, false, prepared.Note, prepared.Names, prepared.Azu,
                CleanupTriggers.StackKey(prepared.Azu, settings.StashItemShortcut),
                favorite == null ? null : Message.Of("prilero_where_reason_favorite").With("mod", favorite));
        }

        // -- Execution -----------------------------

        protected override void ExecuteChecked(Run run, StashMove move)
        {
            // Once any move saw a policy change, every later move of the run is refused without
            // rechecking.
            if (run.PolicyChanged) { run.Report.Refuse(TransferRefusal.PolicyChanged, move.Identity.Prefab); return; }
            // Recheck also supplies the live player and destination used for the rest of the move.
            TransferRefusal start = Recheck(run, move, out Player player, out Container destination);
            if (start == TransferRefusal.PolicyChanged) { run.PolicyChanged = true; run.Report.Refuse(start, move.Identity.Prefab); return; }
            if (start != TransferRefusal.None) { run.Report.Refuse(start, move.Identity.Prefab); return; }

            GameInventoryCapture before, beforeDestination;
            // Tracks which capture was in progress so the log names the side that failed.
            string side = "your inventory";
            try
            {
                before = CapturePlayer(run, player);
                side = "the chest";
                beforeDestination = CleanupRunner.Capture(run.Adapter, destination, move.DestinationId);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                run.Report.Refuse(TransferRefusal.InvariantFailed, move.Identity.Prefab);
                Log(move, $"capture of {side} failed: {Cause(e)}");
                return;
            }

            Inventory source = player.GetInventory(), target = destination.GetInventory();
            // The move's handle must still resolve against the fresh capture's generation and
            // still be an unprotected stack of the planned identity; otherwise the inventory
            // changed since planning.
            if (!run.Adapter.TryResolve(source, before.Snapshot.Stamp.InstanceGeneration, move.Handle, out ItemDrop.ItemData item)
                || item == null || !before.Snapshot.Stacks.Any(x => x.Handle == move.Handle && x.Identity.Equals(move.Identity) && !x.Protected))
            { run.Report.Refuse(TransferRefusal.InventoryChanged, move.Identity.Prefab); return; }

            // A stack the player is dragging now stays put and is reported as held, not refused.
            ItemDrop.ItemData dragged = CleanupRunner.DragItem != null && InventoryGui.instance ? CleanupRunner.DragItem(InventoryGui.instance) : null;
            if (ReferenceEquals(dragged, item)) { run.Report.Remain(RunReason.Held, move.Identity.Prefab); return; }

            // Protected cells (hotbar, kept quick slots, favourites) keep their stacks.
            TransferStack writeSource = before.Snapshot.Stacks.First(x => x.Handle == move.Handle);
            // Cells are numbered row-major. Example: width 8, stack at X 3, Y 0 gives cell 3,
            // which is protected when the hotbar row 0 to 7 is kept.
            if (before.Snapshot.ProtectedCells.Contains(writeSource.Y * before.Snapshot.Width + writeSource.X))
            { run.Report.Refuse(TransferRefusal.Protected, move.Identity.Prefab); return; }

            string key = MoveVerification.MergeKey(before.Snapshot, move.Handle, move.Identity);
            // A delegated move of a merge key that already has a pending delegated move remains
            // for this run instead of overlapping it.
            if (move.Route != MoveRoute.Direct && run.Delegated.Any(x => x.Key == key))
            { run.Report.Remain(RunReason.MucBusy, move.Identity.Prefab); return; }
            if (move.Route != MoveRoute.Direct) { Delegate(run, move, destination, before, beforeDestination, item, key); return; }

            // A destination that no longer offers the planned merge target is refused as changed.
            if (!move.TryMergeTarget(before.Snapshot, beforeDestination.Snapshot, out Guid? targetKey))
            { run.Report.Refuse(TransferRefusal.InventoryChanged, move.Identity.Prefab); return; }

            // WriteDirect receives recapture and owner callbacks so it can verify ownership and
            // contents around the write; the final tuple names the two sides for its messages.
            DirectMoveResult result = WriteDirect(run, move,
                () => CapturePlayer(run, player),
                () => CleanupRunner.Capture(run.Adapter, destination, move.DestinationId),
                before, beforeDestination, source, target, item, move.Handle, move.Identity, move.Units,
                move.DestinationX, move.DestinationY, targetKey, "Stash",
                () => (PlayerOwner(player), CleanupRunner.Owner(destination)),
                () => ChestRuleStore.View(destination).IsOwner(),
                ("inventory", "chest"));

            // A direct write of the same stack also changes what pending delegated moves of that stack can observe.
            foreach (MovePending<StashMove> pending in run.Delegated.Where(x => x.Key == key))
            {
                if (result.Outcome == DirectMoveOutcome.Moved) pending.Observer.SourceTaken(result.Units);
                else if (result.Outcome == DirectMoveOutcome.Unconfirmed) pending.Observer.SourceUnknown();
            }

            // Only a move the report accepts as stored triggers Arrived and the info log.
            if (Report(run, move, result))
            {
                Arrived(destination);
                log.LogInfo($"Stash stored {result.Units} {GameText.ItemName(move.Identity.Prefab)} in {GameText.Localize(destination.m_name)} ({move.Tier}).");
            }
        }

        private void Delegate(Run run, StashMove move, Container destination, GameInventoryCapture before, GameInventoryCapture beforeDestination, ItemDrop.ItemData item, string key)
        {
            Player player = Player.m_localPlayer;
            // The route is rechecked at execution; without it the move remains as unreachable
            // rather than refused.
            if (!MucRoute.Available(out string source)) { run.Report.Remain(RunReason.OtherOwnerNoMuc, move.Identity.Prefab); return; }
            ZDO zdo = ChestRuleStore.View(destination).GetZDO();
            // A chest with no owner cannot be delegated to; it is treated as an ownership change.
            if (!zdo.HasOwner()) { run.Report.Refuse(TransferRefusal.OwnerChanged, move.Identity.Prefab); return; }
            if (OwnerMucStates.Skip(MucRoute.OwnerState(zdo.GetOwner())) is RunReason skip) { run.Report.Remain(skip, move.Identity.Prefab); return; }

            // Never asks for more than the stack now holds. Example: 50 planned, 30 present gives
            // 30; an emptied stack gives 0 and is refused.
            int units = Math.Min(move.Units, item.m_stack);
            if (units < 1) { run.Report.Refuse(TransferRefusal.InventoryChanged, move.Identity.Prefab); return; }
            (int sourceBefore, int destinationBefore, int otherBefore) = MoveVerification.Counts(before.Snapshot, beforeDestination.Snapshot, key);
            // Marked before the request so that even a throw leaves the run recorded as possibly
            // having written.
            run.MayHaveWritten = true;
            try { destination.GetInventory().MoveItemToThis(player.GetInventory(), item, units, -1, -1); }
            catch (Exception e) when (!(e is OutOfMemoryException))
            { run.Report.Unconfirm(true, move.Identity.Prefab); Log(move, "the MultiUserChest request threw " + Cause(e) + "; result unconfirmed"); return; }
            // An unchanged player content fingerprint means the request was not taken, so no
            // observer is registered.
            if (string.Equals(CapturePlayer(run, player).Snapshot.ContentFingerprint, before.Snapshot.ContentFingerprint, StringComparison.Ordinal))
            { run.Report.Refuse(TransferRefusal.InventoryChanged, move.Identity.Prefab); Log(move, "MultiUserChest did not take the request"); return; }
            // The observer compares later Observe counts against these baselines within its time
            // window, starting now.
            run.Delegated.Add(new MovePending<StashMove>
            {
                Move = move, Destination = destination, Key = key,
                Observer = new DelegatedMoveObserver(
                    MoveRoute.MucAdd, units, sourceBefore, destinationBefore, otherBefore, Time.realtimeSinceStartupAsDouble, DelegatedMoveObserver.DefaultWindowSeconds)
            });
        }

        /// <summary>
        /// Checks in order: session and player, setting, rule stamp, destination existence and
        /// eligibility, ownership, access, distance, filter, then the rule itself. The first
        /// failure decides the refusal.
        /// </summary>
        private TransferRefusal Recheck(Run run, StashMove move, out Player player, out Container destination)
        {
            destination = null; player = Player.m_localPlayer;
            // The whole run state — plugin, player, session, settings, rule stamp — before anything.
            Plugin plugin = Plugin.Instance;
            // The session must be the same ZNet object the run started with; reconnecting counts
            // as disconnected.
            if (plugin == null || !player || player.IsDead() || ZNet.instance != run.Session)
                return TransferRefusal.Disconnected;
            if (!settings.AllowStashing.Value) return TransferRefusal.TurnedOff;
            ICategoryAnswers answers = Answers(plugin);
            // The stamp is the taxonomy fingerprint, a colon and the answers generation, the same
            // shape as the plan's PolicyStamp.
            if (answers == null || !string.Equals(plugin.RuleTaxonomy.Fingerprint + ":" + answers.Generation, run.Plan.PolicyStamp, StringComparison.Ordinal))
                return TransferRefusal.PolicyChanged;
            if (!run.Chests.TryGetValue(move.DestinationId, out destination) || !destination
                || ChestRuleStore.Eligibility(destination) != RuleEligibility.Eligible) return TransferRefusal.InventoryChanged;
            // Ownership must still match the route: a direct move needs this client to own the
            // chest, a delegated move needs it not to.
            if (ChestRuleStore.View(destination).IsOwner() != (move.Route == MoveRoute.Direct)) return TransferRefusal.OwnerChanged;
            if (!ChestRuleStore.HasAccess(destination, player)) return TransferRefusal.AccessDenied;
            // Two metres of slack over the planned radius, compared squared. Example: radius 10
            // allows 12, so squared distance up to 144.
            float limit = run.Radius + 2f;
            if ((destination.transform.position - player.transform.position).sqrMagnitude > limit * limit) return TransferRefusal.Expired;
            string prefab = move.Identity.Prefab;
            (string payload, ContainerFilter filter) = plugin.RuleOf(destination);
            if (ContainerFilter.Refuses(filter, prefab)) return TransferRefusal.RuleMismatch;
            // A rule-placed move is decided again against the live item's facets.
            if (move.Tier == StashTier.Ruled)
            {
                // A rule-placed move is evaluated again with the live item's facets; anything but
                // Accept is a mismatch.
                IReadOnlyList<FacetEvidence> liveFacets = plugin.InstanceFacetsFor(payload, prefab,
                    run.Adapter.TryItem(player.GetInventory(), move.Handle, out ItemDrop.ItemData stack) ? stack : null,
                    answers);
                return plugin.RuleEvaluator.Evaluate(payload, prefab, plugin.RuleTaxonomy, answers, liveFacets)
                    != ChestRuleDecision.Accept
                    ? TransferRefusal.RuleMismatch : TransferRefusal.None;
            }
            // A move not placed by a rule is only kept when the chest has no rules and already
            // holds an item of the same prefab.
            return plugin.RuleEvaluator.Unruled(payload, plugin.RuleTaxonomy)
                && destination.GetInventory().GetAllItems().Any(x => x != null && x.m_dropPrefab && x.m_dropPrefab.name == prefab)
                    ? TransferRefusal.None : TransferRefusal.RuleMismatch;
        }

        /// <summary>
        /// Both paths capture with the player's ZDO owner and revision. The store plugin's path
        /// uses that plugin's skip test; the normal path protects cells and skips kept quick-slot
        /// and favourite items.
        /// </summary>
        private GameInventoryCapture CapturePlayer(Run run, Player player, bool azu = false)
        {
            Inventory inventory = player.GetInventory();
            ZDO owner = player.GetComponent<ZNetView>().GetZDO();
            if (azu) return run.Adapter.Capture(inventory, PlayerId, owner.GetOwner(), owner.OwnerRevision,
                CleanupRunner.Registration, PRILERO.Integrations.AzuStoreOrder.Skips, Array.Empty<int>(),
                () => NativeInventoryProbe.Supported, readFacets: true);
            (HashSet<ItemDrop.ItemData> quickItems, IEnumerable<int> quick) = QuickSlots.Items(inventory, log);
            bool keepQuick = !settings.StashQuickSlots.Value;
            // Refreshes run.Favored on every normal capture, so favourite checks use the latest
            // read.
            Favorites.Found favorites = run.Favored = Favorites.Read(player, inventory);
            // The hotbar row (cells 0 to width-1) is protected unless hotbar stashing is on;
            // quick-slot cells when quick slots are kept; favourite cells always. Distinct removes
            // overlaps.
            IEnumerable<int> protectedCells = (settings.StashHotbar.Value ? Enumerable.Empty<int>()
                : Enumerable.Range(0, inventory.GetWidth())).Concat(keepQuick ? quick : Enumerable.Empty<int>()).Concat(favorites.Cells.Keys);
            return run.Adapter.Capture(inventory, PlayerId, owner.GetOwner(), owner.OwnerRevision,
                CleanupRunner.Registration, item => keepQuick && quickItems.Contains(item) || favorites.Items.ContainsKey(item), protectedCells.Distinct().ToArray(),
                () => NativeInventoryProbe.Supported, readFacets: true);
        }

        /// <summary>
        /// Owner id and revision of the player's ZDO, handed to WriteDirect so it can detect an
        /// ownership change around the write.
        /// </summary>
        private static (long, ushort) PlayerOwner(Player player)
        {
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            return (zdo.GetOwner(), zdo.OwnerRevision);
        }

        /// <summary>
        /// Every warning names the item, the planned units and the destination id.
        /// </summary>
        protected override void Log(StashMove move, string text)
            => log.LogWarning($"Stash {GameText.ItemName(move.Identity.Prefab)} x{move.Units} (-> {move.DestinationId}): {text}");
    }
}
