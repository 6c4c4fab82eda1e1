using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using PRILERO.Configuration;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Interface;
using PRILERO.Transfers;
using static PRILERO.Transfers.ChestRuleStore;

namespace PRILERO.Cleanup
{
    /// <summary>
    /// Tidies the nearby chests, each item to the nearby chest whose own list covers it. A failed item stays and is counted.
    /// </summary>
    sealed class CleanupRunner : MoveRunner<CleanupMove, CleanupRunner.Run>
    {
        /// <summary>
        /// Finds the game's drag stack field, or records why it is missing.
        /// </summary>
        internal static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Bind()
        {
            try { return AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem"); }
            catch (Exception caught) { dragItemFailure = caught.GetType().Name + ": " + caught.Message; return null; }
        }

        /// <summary>
        /// This initializer must stay above DragItem. Static fields initialize in textual order, so
        /// if this came later it would overwrite the failure text Bind records with an empty
        /// string.
        /// </summary>
        static string dragItemFailure = "";
        internal static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = Bind();

        readonly PluginSettings settings;

        /// <summary>Marks each chest whose stacks stayed put, naming the first such item and counting the others.</summary>
        protected override void Finished(Run run)
        {
            var arrivals = Plugin.Instance?.Arrivals;
            if (arrivals == null || run.Plan == null) return;
            foreach (var group in run.Plan.Remainders.Where(x => x.Reason is RunReason.NoDestination or RunReason.NoCapacity).GroupBy(x => x.SourceId))
            {
                if (!run.Chests.TryGetValue(group.Key, out var chest)) continue;
                var first = group.First();
                // This counts distinct prefabs besides the first one shown. Remainders of prefabs
                // A, A and B give 1.
                var others = group.Select(x => x.Identity.Prefab).Distinct(StringComparer.Ordinal).Count() - 1;
                arrivals.Stayed(chest, HighlightText.Stays(Texts.Escape(GameText.ItemName(first.Identity.Prefab)), others, first.Reason == RunReason.NoCapacity));
            }
        }

        internal CleanupRunner(PluginSettings settings, ManualLogSource log, RunResults results) : base(log, results)
        {
            this.settings = settings;
            if (DragItem == null)
                log.LogWarning("Held-stack protection off: InventoryGui.m_dragItem not found (" + dragItemFailure + "); a stack held on the cursor is not protected from stash or cleanup.");
        }

        const int WarmIdle = 0, WarmPlanning = 1, WarmReading = 2, WarmDone = 3;
        static int warm;
        static string warmReport;
        float nextWarmRead;

        /// <summary>How many chests the explanation reads before it yields a frame.</summary>
        internal const int ExplainBatch = 8;

        /// <summary>One cleanup run and its plan.</summary>
        internal sealed class Run : MoveRun<CleanupMove>
        {
            internal CleanupPlan Plan;
            internal override IReadOnlyList<CleanupMove> Moves => Plan.Moves;
        }

        protected override float PollSeconds => 0.5f;
        protected override string Prefab(CleanupMove move) => move.Identity.Prefab;
        protected override string Destination(CleanupMove move) => move.DestinationId;
        protected override Guid Stack(CleanupMove move) => move.Handle;
        protected override MoveRoute Route(CleanupMove move) => move.Route;
        protected override string PolicyStamp(Run run) => run.Plan.PolicyStamp;
        /// <summary>
        /// A pending move stays current only while both of its chests still exist.
        /// </summary>
        protected override bool PendingCurrent(Run run, MovePending<CleanupMove> pending) => pending.Source && pending.Destination;

        protected override (int decrease, int increase, int others) Observe(Run run, MovePending<CleanupMove> pending) =>
            MoveVerification.Counts(Capture(run.Adapter, pending.Source, pending.Move.SourceId).Snapshot,
                Capture(run.Adapter, pending.Destination, pending.Move.DestinationId).Snapshot, pending.Key);

        /// <summary>The log line for a move MultiUserChest carried out.</summary>
        protected override string MovedViaMuc(CleanupMove move, DelegatedMoveObserver observer) =>
            $"Cleanup moved {observer.MovedUnits} {GameText.ItemName(move.Identity.Prefab)} via MultiUserChest ({move.Route}, {observer.Detail}).";

        /// <summary>Starts a cleanup within the given radius, clamped to the maximum range; without one, the configured cleanup range.</summary>
        internal RunStart Start(float? radius = null)
        {
            var plugin = Plugin.Instance; var player = Player.m_localPlayer;
            if (plugin == null || player == null || player.IsDead() || ZNet.instance == null) return Refuse("prilero_cleanup_no_player");
            if (active != null || plugin.Stash.Running) return Refuse("prilero_run_busy");
            if (!settings.AllowCleanup.Value) return Refuse("prilero_cleanup_off_server");
            if (!NativeInventoryProbe.Supported) return Refuse(NativeInventoryProbe.Checked ? "prilero_cleanup_reader_broken" : "prilero_run_reader_checking");
            if (AzuExclusions.State == AzuExclusionState.Unavailable) return Refuse("prilero_cleanup_azu_unreadable");
            var answers = plugin.CategoryAnswers;
            if (answers == null || !answers.CategoriesReady) return Refuse(CategoryWait.Run(plugin.CategoriesWait));
            // A requested radius is clamped to the maximum. A request of 50 m with a 30 m maximum
            // runs at 30 m.
            var started = new Run { Session = ZNet.instance, Radius = Math.Min(radius ?? settings.EffectiveCleanupRange, settings.MaximumRange.Value), Adapter = new GameInventorySnapshotAdapter(), Chests = new Dictionary<string, Container>(StringComparer.Ordinal) };
            var gather = UiCost.Start();
            var gathered = Gather(plugin, answers, player, started, out var unreadable, out var mucSource);
            UiCost.Stop("cleanup gather", gather);
            var plan = CleanupPlanner.Plan(gathered, plugin.RuleEvaluator);
            if (plan.CategoriesPending)
            {
                // The run never becomes active, so its adapter is released here.
                started.Adapter.Dispose();
                return Refuse(CategoryWait.Run(plugin.CategoriesWait));
            }
            started.Plan = plan;
            // a stack refused by a chest's AzuAutoStore exclusion names that chest
            foreach (var stayed in plan.Remainders)
                if (stayed.Reason == RunReason.AzuExcluded && stayed.DestinationId != null && started.Chests.TryGetValue(stayed.DestinationId, out var excluded))
                {
                    var name = GameText.Localize(excluded.m_name);
                    started.Report.Remain(stayed.Reason, stayed.Identity.Prefab, Texts.Escape(name));
                    log.LogInfo($"Cleanup: AzuAutoStore's config excludes {GameText.ItemName(stayed.Identity.Prefab)} from {name}; left in place.");
                }
                else started.Report.Remain(stayed.Reason, stayed.Identity.Prefab);
            // Each unreadable chest and each chest over the limit adds one remainder with no item
            // named.
            for (var i = 0; i < unreadable; i++) started.Report.Remain(RunReason.ChestUnreadable);
            for (var i = 0; i < plan.SkippedChests; i++) started.Report.Remain(RunReason.ChestLimit);
            log.LogInfo($"Cleanup planned {plan.Moves.Count} moves over {gathered.Chests.Count} containers within {started.Radius:0.#} m in {started.Clock.Elapsed.TotalMilliseconds:0.0} ms" + (gathered.MucAvailable ? $"; other players' chests through {mucSource}." : "; no MultiUserChest, other players' chests are skipped."));
            active = started;
            // A plan with no moves finishes at once and returns its summary instead of a started
            // message.
            if (plan.Moves.Count == 0)
            {
                Finish();
                return RunStart.Summary(LastSummary);
            }
            return new RunStart(RunOutcome.Started, Message.Of("prilero_cleanup_started"));
        }

        /// <summary>Warms the planner on a made-up base off the game thread, then reads one nearby chest, so the first real cleanup does not pay the one-time cost. Neither writes.</summary>
        internal void WarmUp()
        {
            // warm is static, so the warm-up runs at most once per game process, whatever the
            // number of runners.
            if (warm == WarmDone) return;
            if (warm == WarmIdle)
            {
                var justLoaded = Plugin.Instance;
                if (justLoaded?.CategoryAnswers?.CategoriesReady != true) return;
                // Set before queuing, so later frames fall through to the Planning check and never
                // queue a second job.
                warm = WarmPlanning;
                // The report is written before the Volatile.Write that publishes WarmReading. The
                // game thread's Volatile.Read therefore sees the finished report once it sees the
                // new state. Swapping these two steps could log a null report or lose it.
                ThreadPool.QueueUserWorkItem(_ => { var timer = Stopwatch.StartNew(); try { var made = CleanupWarmup.Plan(); warmReport = $"Cleanup warm-up planned {made.Moves.Count} moves over a made-up base off the game thread in {timer.Elapsed.TotalMilliseconds:0.0} ms."; } catch (Exception caught) { warmReport = "Cleanup warm-up stopped (" + caught.GetType().Name + ": " + caught.Message + "); the first cleanup pays the one-time cost instead."; } Volatile.Write(ref warm, WarmReading); });
                return;
            }
            // This pairs with the Volatile.Write on the pool thread. Until the plan finishes, each
            // call returns here without touching warmReport.
            if (Volatile.Read(ref warm) == WarmPlanning) return;
            if (warmReport != null) { log.LogInfo(warmReport); warmReport = null; }
            // A real run already in progress makes the read pointless, so the warm-up ends without
            // it.
            if (active != null) { warm = WarmDone; return; }
            // With no chest nearby or the game not ready, the read is retried at most every 5
            // seconds of unscaled time.
            if (Time.unscaledTime < nextWarmRead) return;
            nextWarmRead = Time.unscaledTime + 5f;
            var player = Player.m_localPlayer; var answers = Plugin.Instance?.CategoryAnswers;
            if (Plugin.Instance == null || answers?.CategoriesReady != true || player == null || player.IsDead() || ZNet.instance == null || !NativeInventoryProbe.Supported) return;
            var leader = Nearby(player, settings.EffectiveCleanupRange).FirstOrDefault();
            if (!leader) return;
            // the same read a real run makes of one chest, into nothing
            var clock = Stopwatch.StartNew();
            var gather = UiCost.Start();
            var made = new Run { Session = ZNet.instance, Radius = settings.EffectiveCleanupRange, Adapter = new GameInventorySnapshotAdapter(), Chests = new Dictionary<string, Container>(StringComparer.Ordinal) };
            try
            {
                var scratch = new List<CleanupChest>();
                var held = new List<Guid>();
                // This runs quiet, with no cursor stack, so the warm-up neither logs skipped
                // stacks nor marks a held stack.
                if (GatherChest(made, leader, scratch, held, null, quiet: true) && scratch.Count != 0)
                {
                    var scratchInput = Input(Plugin.Instance, answers, made, scratch, held, out _);
                    var aStack = scratch[0].Inventory.Stacks.FirstOrDefault();
                    // The facets are read only to pay their first-use cost. The result is
                    // discarded.
                    if (aStack != null) scratchInput.InstanceFacets?.Invoke(aStack);
                }
            }
            catch (Exception caught) when (caught is not OutOfMemoryException) { log.LogInfo("Cleanup warm-up skipped the chest read (" + caught.GetType().Name + ")."); }
            finally { made.Adapter.Dispose(); }
            UiCost.Stop("cleanup warm-up read", gather);
            // This is reached even when the read failed, so the read is tried only once.
            warm = WarmDone;
            log.LogInfo($"Cleanup warm-up read one nearby chest in {clock.Elapsed.TotalMilliseconds:0.0} ms.");
        }

        /// <summary>Says that nothing ran, to the player and back to the caller.</summary>
        internal static RunStart Refuse(string key) => Refuse(Message.Of(key));

        internal static RunStart Refuse(Message message)
        {
            GameText.Say(message);
            return new RunStart(RunOutcome.Refused, message);
        }

        /// <summary>Reads the nearby chests up to the configured maximum; a chest that cannot be read is counted.</summary>
        CleanupInput Gather(Plugin plugin, ICategoryAnswers answers, Player player, Run run, out int unreadable, out string mucSource)
        {
            var chests = new List<CleanupChest>(); unreadable = 0;
            var held = new List<Guid>();
            var drag = DragItem != null && InventoryGui.instance ? DragItem(InventoryGui.instance) : null;
            // Only the nearest chests up to the maximum are read. With 12 in range and a maximum
            // of 8, the report gets 12 and 8 and the 4 farthest are not read.
            var wanted = Nearby(player, run.Radius).ToList(); var usable = Math.Min(wanted.Count, settings.EffectiveMaximumChests);
            run.Report.Range(wanted.Count, usable);
            foreach (var container in wanted.Take(settings.EffectiveMaximumChests))
                if (!GatherChest(run, container, chests, held, drag)) unreadable++;
            return Input(plugin, answers, run, chests, held, out mucSource);
        }

        /// <summary>
        /// One capture, recording the chest and remembering a held stack under the handle the capture assigned. Stacks that cannot be captured are logged unless quiet; a chest that cannot be read returns false.
        /// </summary>
        bool GatherChest(Run run, Container container, List<CleanupChest> chests, List<Guid> held, ItemDrop.ItemData drag, bool quiet = false)
        {
            var view = ChestRuleStore.View(container); var z = view.GetZDO();
            var chestId = z.m_uid.ToString();
            // Returning true here keeps the duplicate out of the unreadable count.
            if (run.Chests.ContainsKey(chestId)) return true;  // the same view seen from two places the game counts as one container
            try
            {
                var captured = Capture(run.Adapter, container, chestId);
                if (!quiet) foreach (var skipped in captured.Uncapturable)
                {
                    var limited = LogLimit(chestId + "|" + skipped);
                    if (limited != null) log.LogInfo($"Cleanup leaves {skipped} in {GameText.Localize(container.m_name)} at {container.transform.position}: PRILERO can't move it without changing it.{limited}");
                }
                var thisPlayer = Player.m_localPlayer;
                var (chestRule, filter) = Plugin.Instance.RuleOf(container);
                chests.Add(new CleanupChest(chestId, chestRule, captured.Snapshot, view.IsOwner(), ChestRuleStore.CleanupOptOut(container), thisPlayer ? Vector3.Distance(thisPlayer.transform.position, container.transform.position) : 0f, view.IsOwner() ? OwnerMucState.Usable : MucRoute.OwnerState(z.GetOwner()), filter));
                run.Chests.Add(chestId, container);
                // Only the chest whose inventory holds the cursor stack yields a handle, so at
                // most one handle per chest is added.
                if (drag != null && run.Adapter.TryHandle(container.GetInventory(), drag, out var handle)) held.Add(handle);
                return true;
            }
            catch (Exception caught) when (caught is not OutOfMemoryException)
            {
                if (!quiet)
                {
                    // limited per chest and exception type
                    var rejectLimited = LogLimit(chestId + "|" + caught.GetType().Name);
                    if (rejectLimited != null) log.LogWarning($"Cleanup skipped container {GameText.Localize(container.m_name)} at {container.transform.position}: it could not be read ({caught.GetType().Name}: {caught.Message}); its items stay and it takes nothing this run.{rejectLimited}");
                }
                return false;
            }
        }

        /// <summary>The gathered chests as the planner reads them: their rules, AzuAutoStore's exclusions, MultiUserChest's availability and each stack's facets.</summary>
        CleanupInput Input(Plugin plugin, ICategoryAnswers answers, Run run, List<CleanupChest> chests, List<Guid> held, out string mucSource)
        {
            var found = run.Chests;
            // The delegate is null when AzuAutoStore is Missing. Otherwise only an explicit true
            // counts as agreeing, so an unknown answer excludes the item.
            Func<string, TransferItemIdentity, bool> agreesItem = AzuExclusions.State is AzuExclusionState.Active or AzuExclusionState.Limited or AzuExclusionState.Unavailable
                ? (chest, item) => AzuExclusions.Allows(found[chest], item.Prefab) == true : null;
            var mucAvailable = MucRoute.Available(out mucSource);
            var adapter = run.Adapter;
            Dictionary<Guid, Inventory> holders = null;
            // each stack's facets are read once per handle and remembered
            var facets = new Dictionary<Guid, IReadOnlyList<FacetEvidence>>();
            ItemDrop.ItemData Live(TransferStack stack)
            {
                // The handle-to-inventory map covers every gathered chest. It is built once, on
                // the first stack asked about.
                if (holders == null)
                {
                    // each stack's holding inventory, built on first use
                    holders = new Dictionary<Guid, Inventory>();
                    foreach (var chest in chests)
                    {
                        var holder = found[chest.Id].GetInventory();
                        foreach (var nativeStack in chest.Inventory.Stacks) holders[nativeStack.Handle] = holder;
                    }
                }
                // This returns null when the handle belongs to no gathered chest or no longer
                // resolves. The facets then come from the prefab alone.
                return holders.TryGetValue(stack.Handle, out var inventory) && adapter.TryItem(inventory, stack.Handle, out var item) ? item : null;
            }
            Func<TransferStack, IReadOnlyList<FacetEvidence>> facetsOf = stack =>
            {
                // The prefab-only result for an unreadable stack is cached too, so a handle is
                // never read twice.
                if (facets.TryGetValue(stack.Handle, out var read)) return read;
                var item = Live(stack);
                read = item != null ? plugin.InstanceFacets(item, answers) : Plugin.UnreadableFacets(stack.Identity.Prefab, answers);
                facets.Add(stack.Handle, read);
                return read;
            };
            // The delegate is null when GameTakes is unusable. Only an explicit false counts as a
            // refusal, so an unknown answer lets the stack go.
            Func<string, TransferStack, bool> sourceTakes = GameTakes.Usable ? (chest, stack) => GameTakes.Takes(found[chest].GetInventory(), Live(stack)) != false : null;
            var maximumSources = settings.EffectiveMaximumSources;
            // This is a static setting, so it holds for every run until the next input is built.
            RunReport.SourcesPerRun = maximumSources;
            return new CleanupInput(plugin.RuleTaxonomy, answers, chests, plugin.CategoryMemberCount, mucAvailable, agreesItem, held, facetsOf, UiCost.Timer("cleanup plan "), sourceTakes, plugin.CategoriesWait, settings.EffectiveMaximumChests, maximumSources);
        }

        /// <summary>One chest's name as the player gets it: its authored name and its place, the place as one run's chests share it.</summary>
        internal static Func<string, ChestName> ChestNamer(Player player, Container open, IReadOnlyDictionary<string, Container> chests)
        {
            var last = player.transform.position;
            Dictionary<Container, StackPlace> stacks = null;
            return id =>
            {
                // A chest that has been destroyed since the run was gathered has no name.
                if (!chests.TryGetValue(id, out var container) || !container) return null;
                if (container == open) return ChestName.Open;
                // While the player is gone, distances are measured from the last known position.
                if (player) last = player.transform.position;
                // The stack places are worked out once per namer, over all the run's chests, on
                // the first name asked for.
                stacks ??= ChestStackPlaces.Of(chests.Values);
                stacks.TryGetValue(container, out var stack);
                return ChestName.Away(GameText.Localize(container.m_name), ChestStackPlaces.Across(last, container.transform.position), stack);
            };
        }

        /// <summary>Prepares the explanation for one open chest in steps, yielding a frame between batches of chests, and hands the result, or a note on why there is none, to done.</summary>
        internal System.Collections.Generic.IEnumerator<bool> Prepare(Container source, Action<Prepared> done)
        {
            var plugin = Plugin.Instance; var player = Player.m_localPlayer;
            Message note = null;
            // note is still null at this point, so this exit carries no note.
            if (plugin == null || player == null || player.IsDead() || ZNet.instance == null || !source) { done(Prepared.Without(note)); yield break; }
            if (!NativeInventoryProbe.Supported) { done(Prepared.Without(Message.Of(NativeInventoryProbe.Checked ? "prilero_cleanup_reader_broken" : "prilero_run_reader_checking"))); yield break; }
            if (AzuExclusions.State == AzuExclusionState.Unavailable) { done(Prepared.Without(Message.Of("prilero_cleanup_azu_unreadable"))); yield break; }
            var answers = plugin.CategoryAnswers;
            if (answers == null) { done(Prepared.Without(Message.Of("prilero_where_note_loading"))); yield break; }
            // Cleanup being off still allows the explanation, but the answer carries this note.
            if (!settings.AllowCleanup.Value) note = Message.Of("prilero_where_note_cleanup_off");
            var radius = Math.Min(settings.EffectiveCleanupRange, settings.MaximumRange.Value);
            var run = new Run { Session = ZNet.instance, Radius = radius, Adapter = new GameInventorySnapshotAdapter(), Chests = new Dictionary<string, Container>(StringComparer.Ordinal) };
            var handed = false;
            try
            {
                var timer = UiCost.Start();
                var scene = Scene();
                var near = Nearby(player, radius, scene).Take(settings.EffectiveMaximumChests).ToList();
                UiCost.Stop("explain scan", timer);
                var chests = new List<CleanupChest>();
                var held = new List<Guid>();
                var drag = DragItem != null && InventoryGui.instance ? DragItem(InventoryGui.instance) : null;
                for (var i = 0; i < near.Count; i++)
                {
                    // This yields a frame after every ExplainBatch chests. With 20 chests it
                    // yields before the 9th and the 17th.
                    if (i != 0 && i % ExplainBatch == 0) yield return true;
                    // If the player or the open chest is gone, preparation ends with no note.
                    if (!player || !source) { done(Prepared.Without(null)); yield break; }
                    timer = UiCost.Start();
                    if (near[i]) GatherChest(run, near[i], chests, held, drag);
                    UiCost.Stop("explain chest", timer);
                }
                yield return true;
                if (!player || player.IsDead() || !source) { done(Prepared.Without(null)); yield break; }
                timer = UiCost.Start();
                var input = Input(plugin, answers, run, chests, held, out _);
                UiCost.Stop("explain input", timer);
                yield return true;
                if (!player || player.IsDead() || !source) { done(Prepared.Without(null)); yield break; }
                timer = UiCost.Start();
                var context = new CleanupExplainContext(input, plugin.RuleEvaluator);
                UiCost.Stop("explain receivers", timer);
                // From here the Prepared owns the adapter and disposes it with the run. The
                // finally block disposes it only when nothing was handed, which includes early
                // exits and the iterator being disposed mid-way, since C# runs the finally then.
                handed = true;
                done(new Prepared(run, context, note, source, ChestNamer(player, source, run.Chests)));
            }
            finally { if (!handed) run.Adapter.Dispose(); }
        }

        /// <summary>Explains where a stack in the open chest would go, from the prepared context.</summary>
        internal ExplanationAnswer Answer(Prepared prepared, ItemDrop.ItemData item)
        {
            // A Prepared built by Without has no run or context, only its note.
            if (prepared.Context == null || prepared.Run == null) return ExplanationAnswer.Without(prepared.Note);
            var source = prepared.Source;
            if (!Player.m_localPlayer || !source) return ExplanationAnswer.Without(null);
            var sourceId = ChestRuleStore.View(source)?.GetZDO()?.m_uid.ToString();
            if (sourceId == null || !prepared.Run.Chests.ContainsKey(sourceId))
                return ExplanationAnswer.Without(Message.Of("prilero_where_note_out_of_reach"));
            // Only a stack the prepared context captured can be explained.
            if (!prepared.Run.Adapter.TryHandle(source.GetInventory(), item, out var handle) || !prepared.Context.Has(sourceId, handle))
                return ExplanationAnswer.Without(Message.Of("prilero_where_note_cleanup_cant_move"));
            var timer = UiCost.Start();
            var explanation = prepared.Context.Explain(sourceId, handle, null, GameText.ItemName, null, RuleControls.OpenValueName, false, UiCost.Timer("explain "));
            UiCost.Stop("explain plan", timer);
            return new ExplanationAnswer(explanation, true, prepared.Note, prepared.Names);
        }

        internal sealed class Prepared : IDisposable
        {
            /// <summary>The nearby chests' run, or null when there is nothing to ask (the note explains why). Disposed with it.</summary>
            internal readonly Run Run;
            internal readonly CleanupExplainContext Context;
            internal readonly Message Note;
            /// <summary>The chest this opening was prepared for.</summary>
            internal readonly Container Source;
            /// <summary>The chest names this opening resolved, so a refresh does not read every nearby chest again.</summary>
            internal readonly Func<string, ChestName> Names;
            internal static Prepared Without(Message note) => new Prepared(null, null, note);

            internal Prepared(Run run, CleanupExplainContext context, Message note, Container source = null, Func<string, ChestName> names = null)
            { Run = run; Context = context; Note = note; Source = source; Names = names; }

            public void Dispose() => Run?.Adapter.Dispose();
        }

        /// <summary>Rechecks one planned move against the live chests and rules, then moves it directly or through MultiUserChest.</summary>
        protected override void ExecuteChecked(Run run, CleanupMove move)
        {
            // Any pending delegated move that touches either chest, as source or destination,
            // defers this one. Its result is still being observed through those chests' counts.
            if (run.Delegated.Any(x => x.Move.SourceId == move.SourceId || x.Move.DestinationId == move.SourceId || x.Move.SourceId == move.DestinationId || x.Move.DestinationId == move.DestinationId))
            { run.Report.Remain(RunReason.MucBusy, move.Identity.Prefab); return; }
            // After a policy change, every remaining move is refused the same way.
            if (run.PolicyChanged) { run.Report.Refuse(TransferRefusal.PolicyChanged, move.Identity.Prefab); return; }
            var refusal = Recheck(run, move, out var source, out var destination);
            // Marking the run makes every later move refuse at once, without rechecking, on the
            // check above.
            if (refusal == TransferRefusal.PolicyChanged) { run.PolicyChanged = true; run.Report.Refuse(refusal, move.Identity.Prefab); return; }
            // A chest that opted out is reported as excluded rather than refused, but only while
            // it still exists.
            if (refusal == TransferRefusal.RuleMismatch && source && CleanupOptOut(source)) { run.Report.Remain(RunReason.OptedOut, move.Identity.Prefab); return; }
            if (refusal == TransferRefusal.AzuSlotExcludes) { run.Report.Remain(RunReason.AzuExcluded, move.Identity.Prefab, destination ? Texts.Escape(GameText.Localize(destination.m_name)) : null); return; }
            if (refusal != TransferRefusal.None) { run.Report.Refuse(refusal, move.Identity.Prefab); return; }
            PRILERO.Transfers.GameInventoryCapture before, beforeDestination; string side = "source";
            // side names which capture threw, for the log line.
            try { before = Capture(run.Adapter, source, move.SourceId); side = "destination"; beforeDestination = Capture(run.Adapter, destination, move.DestinationId); }
            // either capture may throw; the move is refused and logged
            catch (Exception caught) when (caught is not OutOfMemoryException) { run.Report.Refuse(TransferRefusal.InvariantFailed, move.Identity.Prefab); Log(move, "capture of the " + side + " failed: " + Cause(caught)); return; }
            var original = source.GetInventory(); var originalDestination = destination.GetInventory();
            // The handle must resolve in the generation captured just now, and the captured stack
            // must still carry the planned identity.
            if (!run.Adapter.TryResolve(original, before.Snapshot.Stamp.InstanceGeneration, move.Handle, out var item) || item == null || !before.Snapshot.Stacks.Any(x => x.Handle == move.Handle && x.Identity.Equals(move.Identity)))
            { run.Report.Refuse(TransferRefusal.InventoryChanged, move.Identity.Prefab); return; }
            // a stack held on the cursor stays
            if (DragItem != null && InventoryGui.instance && DragItem(InventoryGui.instance) == item) { run.Report.Remain(RunReason.Held, move.Identity.Prefab); return; }
            // Every route but None goes through MultiUserChest.
            if (move.Route != MoveRoute.Direct) { Delegate(run, move, source, destination, before, beforeDestination, item); return; }
            if (!move.TryMergeTarget(before.Snapshot, beforeDestination.Snapshot, out var mergedTo)) { run.Report.Refuse(TransferRefusal.InventoryChanged, move.Identity.Prefab); return; }
            var direct = WriteDirect(run, move,
                () => Capture(run.Adapter, source, move.SourceId), () => Capture(run.Adapter, destination, move.DestinationId),
                before, beforeDestination, original, originalDestination, item, move.Handle, move.Identity, move.Units, move.DestinationX, move.DestinationY, mergedTo, move.Kind.ToString(),
                () => (Owner(source), Owner(destination)),
                () => ChestRuleStore.View(source).IsOwner() && ChestRuleStore.View(destination).IsOwner(),
                ("source", "destination"));
            // Arrival is marked only when the move was reported as done.
            if (Report(run, move, direct))
            {
                Arrived(destination);
                log.LogInfo($"Cleanup moved {direct.Units} {GameText.ItemName(move.Identity.Prefab)} from {GameText.Localize(source.m_name)} to {GameText.Localize(destination.m_name)} ({move.Kind}).");
            }
        }

        /// <summary>
        /// A source or chosen chest is owned by another player: the move is sent as a MultiUserChest request and recorded, to be observed afterwards. Neither chest may have changed directly by then.
        /// </summary>
        void Delegate(Run run, CleanupMove move, Container source, Container destination, PRILERO.Transfers.GameInventoryCapture before, PRILERO.Transfers.GameInventoryCapture beforeDestination, ItemDrop.ItemData item)
        {
            // MultiUserChest may have gone away since planning, so it is checked again here.
            if (!MucRoute.Available(out _)) { run.Report.Remain(RunReason.OtherOwnerNoMuc, move.Identity.Prefab); return; }
            var key = MoveVerification.MergeKey(before.Snapshot, move.Handle, move.Identity);
            var originalCounts = MoveVerification.Counts(before.Snapshot, beforeDestination.Snapshot, key);
            // The planned count is capped by what the stack holds now. With 50 planned and 30
            // left, 30 are sent. Zero or fewer means the stack is gone.
            var units = Math.Min(move.Units, item.m_stack);
            if (units < 1) { run.Report.Refuse(TransferRefusal.InventoryChanged, move.Identity.Prefab); return; }
            // The owning chest is the one the request must go through: the destination on
            // MucAdd, otherwise the source.
            var owningChest = move.Route == MoveRoute.MucAdd ? destination : source;
            var ownerProof = ChestRuleStore.View(owningChest).GetZDO().GetOwner();
            // An owner id of zero is not accepted as proof of an owner.
            if (ownerProof == 0) { run.Report.Refuse(TransferRefusal.OwnerChanged, move.Identity.Prefab); return; }
            // an owner MultiUserChest cannot reach leaves the stack in place
            { var ownerState = OwnerMucStates.Skip(MucRoute.OwnerState(ChestRuleStore.View(owningChest).GetZDO().GetOwner())); if (ownerState != null) { run.Report.Remain(ownerState.Value, move.Identity.Prefab); return; } }
            // once the call is sent either chest may already have changed
            run.MayHaveWritten = true;
            try { destination.GetInventory().MoveItemToThis(source.GetInventory(), item, units, -1, -1); }
            catch (Exception caught) when (caught is not OutOfMemoryException) { run.Report.Unconfirm(true, move.Identity.Prefab); Log(move, "the MultiUserChest request threw " + Cause(caught) + "; result unconfirmed"); return; }
            if (move.Route == MoveRoute.MucAdd)
            {
                // On MucAdd the source is ours. If the request was taken, the source has
                // already changed, so an unchanged fingerprint means nothing was taken.
                var current = Capture(run.Adapter, source, move.SourceId).Snapshot.ContentFingerprint;
                if (StringComparer.Ordinal.Equals(current, before.Snapshot.ContentFingerprint)) { run.Report.Refuse(TransferRefusal.InventoryChanged, move.Identity.Prefab); Log(move, "MultiUserChest did not take the request"); return; }
            }
            else
            {
                // the request goes through the owner, so neither chest may have changed here yet
                var afterSource = Capture(run.Adapter, source, move.SourceId).Snapshot;
                var afterDestination = Capture(run.Adapter, destination, move.DestinationId).Snapshot;
                if (!StringComparer.Ordinal.Equals(afterSource.ContentFingerprint, before.Snapshot.ContentFingerprint)
                    || !StringComparer.Ordinal.Equals(afterDestination.ContentFingerprint, beforeDestination.Snapshot.ContentFingerprint))
                { run.Report.Unconfirm(true, move.Identity.Prefab); log.LogError($"Cleanup {GameText.ItemName(move.Identity.Prefab)} x{units} ({move.SourceId} -> {move.DestinationId}): the game changed chests directly instead of sending a MultiUserChest request; result unconfirmed. Not corrected (D041)."); return; }
            }
            run.Delegated.Add(new MovePending<CleanupMove> { Move = move, Source = source, Destination = destination, Key = key,
                Observer = new DelegatedMoveObserver(move.Route, units, originalCounts.source, originalCounts.destination, originalCounts.other, Time.realtimeSinceStartupAsDouble, DelegatedMoveObserver.DefaultWindowSeconds) });
        }

        /// <summary>
        /// Rechecks a planned move against the live chests, the player, the run's pinned policy and both chests' current rules; Proceed when it may go ahead.
        /// </summary>
        TransferRefusal Recheck(Run run, CleanupMove move, out Container source, out Container destination)
        {
            source = destination = null;
            var plugin = Plugin.Instance; var player = Player.m_localPlayer;
            if (plugin == null || player == null || player.IsDead() || ZNet.instance != run.Session) return TransferRefusal.Disconnected;
            if (!settings.AllowCleanup.Value) return TransferRefusal.TurnedOff;
            var answers = plugin.CategoryAnswers;
            // The stamp compared is the taxonomy fingerprint, a colon, then the answers
            // generation. Any difference from the plan's stamp refuses.
            if (answers == null || !StringComparer.Ordinal.Equals(plugin.RuleTaxonomy.Fingerprint + ":" + answers.Generation.ToString(), run.Plan.PolicyStamp)) return TransferRefusal.PolicyChanged;
            if (!run.Chests.TryGetValue(move.SourceId, out source) || !run.Chests.TryGetValue(move.DestinationId, out destination) || !source || !destination
                || ChestRuleStore.Eligibility(source) != RuleEligibility.Eligible || ChestRuleStore.Eligibility(destination) != RuleEligibility.Eligible) return TransferRefusal.InventoryChanged;
            var sourceView = ChestRuleStore.View(source); var destinationView = ChestRuleStore.View(destination);
            // Each route fixes who must own each chest. On MucRemove the source is another
            // player's and the destination ours. On MucAdd the source is ours and the
            // destination another's. On Direct both are ours. Any other ownership refuses, so no
            // route writes to two foreign chests.
            if (sourceView.IsOwner() == (move.Route == MoveRoute.MucRemove) || destinationView.IsOwner() == (move.Route == MoveRoute.MucAdd)) return TransferRefusal.OwnerChanged;
            if (!ChestRuleStore.HasAccess(source, player) || !ChestRuleStore.HasAccess(destination, player)) return TransferRefusal.AccessDenied;
            // This allows 2 m of slack past the run radius, compared squared. A 10 m run keeps
            // chests within 12 m, a squared distance of 144.
            var leash = run.Radius + 2f;
            if ((source.transform.position - player.transform.position).sqrMagnitude > leash * leash || (destination.transform.position - player.transform.position).sqrMagnitude > leash * leash) return TransferRefusal.Expired;
            // The opt-out is checked before any rule is evaluated.
            if (ChestRuleStore.CleanupOptOut(source)) return TransferRefusal.RuleMismatch;
            var prefab = move.Identity.Prefab; var taxonomy = plugin.RuleTaxonomy;
            ItemDrop.ItemData live = run.Adapter.TryItem(source.GetInventory(), move.Handle, out var readItem) ? readItem : null;
            var (destinationRule, destinationFilter) = plugin.RuleOf(destination);
            var destinationDecision = ContainerFilter.Narrow(plugin.RuleEvaluator.Evaluate(destinationRule, prefab, taxonomy, answers, plugin.InstanceFacetsFor(destinationRule, prefab, live, answers)), destinationFilter, prefab);
            // The destination must still want the stack stored after its filter narrows the rule's
            // decision.
            if (destinationDecision != ChestRuleDecision.Accept) return TransferRefusal.RuleMismatch;
            var (originRule, originFilter) = plugin.RuleOf(source);
            var originDecision = ContainerFilter.Narrow(plugin.RuleEvaluator.Evaluate(originRule, prefab, taxonomy, answers, plugin.InstanceFacetsFor(originRule, prefab, live, answers)), originFilter, prefab);
            // The origin's decision must still be the one that made the kind. Filing expects
            // Leave, Collecting expects Ignore, and Resorting expects Store.
            var expected = move.Kind switch { CleanupKind.Rejected => ChestRuleDecision.Reject, CleanupKind.Unruled => ChestRuleDecision.NoRule, _ => ChestRuleDecision.Accept };
            if (originDecision != expected) return TransferRefusal.RuleMismatch;
            if (move.Kind == CleanupKind.Resort && !StillBetter(plugin, taxonomy, answers, prefab, source, destination, live)) return TransferRefusal.RuleMismatch;
            // AzuAutoStore's slot exclusion, sampled at the decision: the config may have changed since the gather
            if (AzuExclusions.State != AzuExclusionState.Absent && AzuExclusions.Allows(destination, prefab) != true) return TransferRefusal.AzuSlotExcludes;
            return TransferRefusal.None;
        }

        /// <summary>Whether the destination still suits the stack better than the source, by both chests' current rules.</summary>
        static bool StillBetter(Plugin plugin, ClassificationTaxonomy taxonomy, ICategoryAnswers answers, string prefab, Container source, Container destination, ItemDrop.ItemData live)
        {
            var current = answers.Resolve(prefab);
            // The cast gives both branches of the conditional the same type.
            var facets = (IReadOnlyList<FacetEvidence>)(live != null ? plugin.InstanceFacets(live, answers) : Plugin.UnreadableFacets(prefab, answers));
            var sourceRule = plugin.RuleEvaluator.Read(plugin.RuleOf(source).Item1, taxonomy).Rules;
            var destinationRule = plugin.RuleEvaluator.Read(plugin.RuleOf(destination).Item1, taxonomy).Rules;
            // A chest whose rules cannot be read is never counted as better.
            return sourceRule != null && destinationRule != null
                && CleanupPlanner.ResortStillBetter(current, prefab, sourceRule, destinationRule, facets, taxonomy);
        }

        /// <summary>The loaded containers, as the registry lists them.</summary>
        internal static Container[] Scene() => ContainerRegistry.Scene();

        /// <summary>Eligible containers the player may open within range, nearest first.</summary>
        internal static IEnumerable<Container> Nearby(Player player, float range, Container[] scene = null)
        {
            var center = player.transform.position;
            var square = range * range;
            // The Unity bool check drops destroyed containers. Comparing squared distances avoids
            // a square root.
            return (scene ?? Scene()).Where(x => x && (x.transform.position - center).sqrMagnitude <= square && Eligibility(x) == RuleEligibility.Eligible && HasAccess(x, player))
                .OrderBy(x => (x.transform.position - center).sqrMagnitude);
        }

        /// <summary>Captures one chest's inventory under its id, stamped with the chest's owner and owner revision.</summary>
        internal static PRILERO.Transfers.GameInventoryCapture Capture(GameInventorySnapshotAdapter adapter, Container container, string id)
        {
            var zdo = ChestRuleStore.View(container).GetZDO();
            return adapter.Capture(container.GetInventory(), id, zdo.GetOwner(), zdo.OwnerRevision, Registration, _ => false, Array.Empty<int>(), () => NativeInventoryProbe.Supported, true);
        }

        /// <summary>
        /// How the native name-only reader registers a stack's item, or null when it does not: only the session's own <c>ObjectDB.GetItemPrefab</c> match for a catalogued prefab declares the transformless assumption.
        /// </summary>
        internal static string Registration(ItemDrop.ItemData item)
        {
            var prefab = item.m_dropPrefab;
            // The result is null unless the prefab exists, is catalogued and is the very object
            // ObjectDB returns for its name.
            if (!prefab || Plugin.Instance?.LoadedCatalog?.Items.ContainsKey(prefab.name) != true
                || !ObjectDB.instance || ObjectDB.instance.GetItemPrefab(prefab.name) != prefab)
                return null;
            return "catalog:" + prefab.name;
        }

        /// <summary>Owner and owner revision as the guarded writes see them now, for the move's device-owner recheck.</summary>
        internal static (long owner, ushort revision) Owner(Container container)
        {
            var z = ChestRuleStore.View(container).GetZDO();
            return (z.GetOwner(), z.OwnerRevision);
        }

        protected override void Log(CleanupMove move, string text) => log.LogWarning($"Cleanup {GameText.ItemName(move.Identity.Prefab)} x{move.Units} ({move.SourceId} -> {move.DestinationId}): {text}");

        internal const int LogRepeats = 3; static readonly Dictionary<string, int> logged = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Limits a repeating log note to <see cref="LogRepeats"/> times per key. Returns null once the limit is reached, otherwise the text to append: empty, or a closing notice on the last allowed repeat.
        /// </summary>
        internal static string LogLimit(string key)
        {
            logged.TryGetValue(key, out var count);
            // at most 1024 distinct keys are tracked
            if (count >= LogRepeats || (count == 0 && logged.Count >= 1024)) return null;
            logged[key] = ++count;
            const string more = " Further repeats of this are not logged until the game restarts.";
            // With LogRepeats at 3, the first two calls return empty, the third returns the notice
            // and the fourth returns null.
            return count == LogRepeats ? more : "";
        }
    }
}
