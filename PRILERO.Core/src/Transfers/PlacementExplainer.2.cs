/*
 * Works out where one stack would go, and why, for a stash (player inventory into nearby chests)
 * or a cleanup (one chest into the others). It returns a PlacementExplanation holding an outcome,
 * a one-line summary and, when detail is on, one verdict row per chest. Each public entry checks
 * its arguments, builds a context that reads the chest rules once, and hands off to an internal
 * overload. That overload asks StashPlanner or CleanupPlanner for candidates and picks the first
 * one whose real grid has room. It then labels every chest and finishes through a local Conclude.
 * Names turns ranks, categories and filter keys into display text, and the optional timing
 * callback gets elapsed milliseconds for the "receivers" and "routes" steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;

namespace PRILERO.Core.Transfers;

/// <summary>
/// Reasons a move would have taken: for every nearby chest, whether it takes the item and
/// why or why not. Owns no rules (reads them), no game calls and no I/O, so it is exact on
/// any captured inventory.
/// </summary>
public static class PlacementExplainer
{
    /// <summary>
    /// Shared wording for a chest whose rules take the item but whose own filter or take check
    /// turns it away; both the stash rows and the cleanup rows append it after "but".
    /// </summary>
    private const string RefusedText = "the chest itself refuses it (the game's check, which a mod can narrow)";

    /// <summary>
    /// Public stash entry. It rejects a null input or a handle that is not among the player's
    /// stacks before any chest is read. The name providers are optional, outOfRange lists chest ids
    /// that get "out of range" rows, and detail=false returns the outcome and summary with an empty
    /// rows list.
    /// </summary>
    public static PlacementExplanation Stash(StashInput input, Guid handle, ChestRuleEvaluator? evaluator = null,
        Func<string, string>? chestName = null, Func<string, string>? itemName = null,
        IEnumerable<string>? outOfRange = null, Func<string, string, string>? openName = null,
        bool detail = true, Action<string, double>? timed = null)
    {
        if (input is null)
            throw new ArgumentNullException(nameof(input));
        if (!input.Player.Stacks.Any(x => x.Handle == handle))
            throw new ArgumentException("Unknown player stack.", nameof(handle));

        // The clock starts before the context is built, so its reads are billed to
        // "receivers". Bare callers pay for no clock at all.
        Stopwatch? clock = timed is null ? null : Stopwatch.StartNew();
        // The context carries the input, the evaluator and the chest reads (Ruled, Unruled and the
        // set of chests read this run) that the internal overload consumes.
        StashExplainContext context = new(input, evaluator);
        // Lap reports the time so far and then restarts the clock, so the later "routes" lap
        // measures only route planning.
        Lap(timed, clock, "receivers");
        return Stash(context, handle, chestName, itemName, outOfRange, openName, detail, timed, clock);
    }

    // Split from the public entry so a caller holding a context reuses its chest reads
    // instead of reading the chests a second time.
    internal static PlacementExplanation Stash(StashExplainContext context, Guid handle, Func<string, string>? chestName,
        Func<string, string>? itemName, IEnumerable<string>? outOfRange, Func<string, string, string>? openName,
        bool detail, Action<string, double>? timed, Stopwatch? clock)
    {
        StashInput input = context.Input;
        ChestRuleEvaluator? evaluator = context.Evaluator;
        // The handle lookup is repeated here because callers that already hold a context come in
        // through this overload and skip the public checks.
        TransferStack stack = input.Player.Stacks.FirstOrDefault(x => x.Handle == handle)
            ?? throw new ArgumentException("Unknown player stack.", nameof(handle));
        Names names = new(input.Taxonomy, chestName, itemName, openName);
        string prefab = stack.Identity.Prefab;
        string item = names.Item(prefab);
        List<ChestExplanation> rows = new();

        // Every return passes through here, so out-of-range rows always come after the rows for
        // chests that were read. With detail off, rows is cleared no matter what the early
        // branches added.
        PlacementExplanation Conclude(PlacementOutcome outcome, string summary, string? chosen = null,
            (PlacementBasis Basis, (string Display, object? Arg)? Category) basis = default,
            RunReason? blocked = null)
        {
            // Without detail only the outcome is wanted, not the other chests' rows.
            if (!detail)
                rows.Clear();
            else
            {
                // The chests the routing never read, named as out of range rather than as
                // one whose rule refused the item.
                foreach (string away in outOfRange ?? Array.Empty<string>())
                    rows.Add(new ChestExplanation(away, ChestVerdict.OutOfRange, "out of range", null));
            }

            return new PlacementExplanation(prefab, outcome, chosen, blocked, summary, rows, basis.Basis, basis.Category);
        }

        // A Holder-tier route was picked because the chest already holds the item, not by a rule,
        // so it gets fixed wording; every other route is described from its rank by Names.Why.
        string Why(StashPlanner.Route route, ClassificationResult? answer, FacetEvidence[]? facets)
            => route.Tier == StashTier.Holder ? "no rule, already holds this item" : names.Why(route.Ranked, answer, facets);

        // When Only is set, it limits the run to the listed handles. A stack outside it is handled
        // like a protected one: routes stays empty and the outcome is Kept.
        bool notSelected = input.Only is not null && !input.Only.Contains(stack.Handle);
        bool kept = notSelected || StashPlanner.Kept(input, stack);
        List<StashPlanner.Route> routes = kept
            ? new List<StashPlanner.Route>()
            : StashPlanner.Routes(input, evaluator, context.Ruled, context.Unruled, stack);
        Lap(timed, clock, "routes");

        // The not-ready answer is given only when nothing routed. If some chest already takes the
        // item (an Always entry, say), the explanation goes ahead while categories load. Kept
        // stacks skip this branch too, so they read as kept rather than pending.
        if (!input.Answers.CategoriesReady && routes.Count == 0 && !kept)
        {
            // Nothing routed while the categories are still loading: the answer may change
            // once they arrive.
            rows.AddRange(input.Chests.Select(x => new ChestExplanation(x.Id, ChestVerdict.CategoriesPending, "categories not ready yet", null)));
            // NotReady turns a plain CategoriesPending wait into "try again shortly" and any other
            // wait reason, such as a failed build, into its Diagnostic text.
            RunReason waiting = RunReasons.Waiting(input.CategoriesWait);
            return Conclude(PlacementOutcome.NotReady, item + " stays: " + NotReady(waiting), blocked: waiting);
        }

        // answer is null for an item with no categories; facets then stays null as well, and
        // Names.Decider falls back to the rule and category the rank recorded.
        ClassificationResult? answer = input.Answers.Resolve(prefab);
        IReadOnlyList<FacetEvidence>? instanceFacets = input.InstanceFacets?.Invoke(stack);
        FacetEvidence[]? facets = answer is null ? null : ClassificationFilters.InstanceFacets(answer, instanceFacets);

        // chosen is the first unblocked route with room. full collects the routes passed over for
        // lack of room, so the rows can tell Full apart from Backup.
        StashPlanner.Route? chosen = null;
        HashSet<StashPlanner.Route> full = new();
        RunReason? blocked = null;
        PlacementOutcome outcome;
        string summary;
        // The order of these checks decides which reason is shown: not selected or protected, then
        // no route, then unsupported transfer, then held, then the route walk. For example, a held
        // stack that no chest takes reads "no chest in range takes it", not "in use".
        if (kept)
        {
            outcome = PlacementOutcome.Kept;
            summary = item + " stays: "
                + (notSelected
                    ? "not selected"
                    : "protected (equipped, quest item, hotbar, quick slot or favorite)");
        }
        else if (routes.Count == 0)
        {
            outcome = PlacementOutcome.NoChest;
            summary = item + " stays: no chest in range takes it";
        }
        else if (!stack.TransferSupported)
        {
            // An unsupported transfer reads as "protected", because Diagnostic maps
            // RunReason.Unsupported to that word.
            outcome = PlacementOutcome.Kept;
            summary = item + " stays: " + Diagnostic(RunReason.Unsupported);
        }
        else if (input.Held.Contains(stack.Handle))
        {
            outcome = PlacementOutcome.Kept;
            summary = item + " stays: " + Diagnostic(RunReason.Held);
        }
        else
        {
            // Routes are walked in planner order. A blocked route is skipped, but the first block
            // reason is kept, and the first route with room wins. With [A blocked by BothRemote, B
            // full, C with room], chosen is C, full is {B}, and blocked is later cleared.
            foreach (StashPlanner.Route route in routes)
            {
                if (route.Blocked is not null)
                {
                    blocked ??= route.Blocked;
                    continue;
                }
                if (Room(route.Chest.Inventory, stack))
                {
                    chosen = route;
                    break;
                }
                full.Add(route);
            }

            if (chosen is not null)
            {
                outcome = PlacementOutcome.Goes;
                summary = item + " → " + names.Chest(chosen.Chest.Id) + ": " + Why(chosen, answer, facets);
                // The remembered block is dropped once a route is chosen, so a move that happens
                // is never reported with a block reason.
                blocked = null;
            }
            else if (blocked is not null)
            {
                // When no route had room, a block wins over fullness. If any route was blocked,
                // the summary names the first block even though other routes were merely full.
                outcome = PlacementOutcome.Blocked;
                summary = item + " stays: " + Diagnostic(blocked.Value);
            }
            else
            {
                outcome = PlacementOutcome.NoRoom;
                summary = item + " stays: the chests that take it are full";
            }
        }

        // With detail off, no chest rows are built at all, which saves the per-chest rule reads
        // that Conclude would only discard.
        IEnumerable<StashChest> reasoned = detail ? input.Chests : Enumerable.Empty<StashChest>();
        foreach (StashChest chest in reasoned)
        {
            // A chest in the input but outside the context's chest set was never read because of
            // the per-run chest limit, so it is labelled as over the limit, not refused.
            if (!context.Chests.Contains(chest))
            {
                rows.Add(new ChestExplanation(chest.Id, ChestVerdict.OverLimit, "beyond this run's chest limit", null));
                continue;
            }
            // A route is matched to a chest by reference, so the route must carry the same
            // StashChest instance that the input lists.
            StashPlanner.Route? route = routes.FirstOrDefault(x => ReferenceEquals(x.Chest, chest));
            if (route is not null)
            {
                // Routes exist here only when the stack was not kept by the first check, so a Kept
                // outcome at this point means unsupported or held; each routed chest then says why
                // it would take the item. Otherwise Routed gets chosen by reference, and backup
                // for a route that is not in full while something was chosen. Routes after the
                // chosen one were never room-checked, so they read as ranked lower.
                rows.Add(outcome == PlacementOutcome.Kept
                    ? new ChestExplanation(chest.Id, ChestVerdict.NotConsidered, Why(route, answer, facets) + "; but the item stays", route.Ranked)
                    : Routed(chest.Id, route.Blocked, chosen is not null && ReferenceEquals(chosen, route), chosen is not null && !full.Contains(route), Why(route, answer, facets), route.Ranked));
            }
            else if (kept)
                rows.Add(new ChestExplanation(chest.Id, ChestVerdict.NotConsidered, "not considered", null));
            else if (evaluator.Unruled(chest.RulePayload, input.Taxonomy))
            {
                // No rule at all: if the chest already holds this item (and AzuAutoStore is not
                // on), the chest's own refusal is what stops it - say that, and not "it holds no
                // X", which reads as if nothing were wrong.
                bool holds = !input.AzuStores && chest.Inventory.Stacks.Any(x => StringComparer.Ordinal.Equals(x.Identity.Prefab, prefab));
                // The refusal wording is used only when the chest holds the item and its own check
                // refuses it. Every other unruled chest reads as holding none, so nothing takes
                // it.
                rows.Add(holds && Refuses(input, chest, stack)
                    ? new ChestExplanation(chest.Id, ChestVerdict.Refused, "no rule, already holds this item; but " + RefusedText, null)
                    : new ChestExplanation(chest.Id, ChestVerdict.NoRule, "no rule, and it holds no " + item, null));
            }
            else
                rows.Add(Refusal(chest.Id, chest.RulePayload, prefab, answer, input.Taxonomy, input.Answers, evaluator, instanceFacets, openName,
                    refuses: () => Refuses(input, chest, stack)));
        }

        (PlacementBasis Basis, (string, object?)? Category) basis = chosen is null
                ? default
                : chosen.Tier != StashTier.Holder
                    ? names.Basis(chosen.Ranked, answer, facets)
                    : (PlacementBasis.Holds, null);
        // When nothing was chosen, the chosen id is null and the basis is the default value with
        // no category. The blocked reason is non-null only for the Blocked outcome and the
        // not-ready wait.
        return Conclude(outcome, summary, chosen is not null ? chosen.Chest.Id : null, basis, blocked);
    }

    /// <summary>
    /// Public cleanup entry. The source chest is found by ordinal id match, and the stack must sit
    /// in that chest's inventory; either lookup failing throws before any rule is read.
    /// </summary>
    public static PlacementExplanation Cleanup(CleanupInput input, string sourceId, Guid handle,
        ChestRuleEvaluator? evaluator = null, Func<string, string>? chestName = null, Func<string, string>? itemName = null,
        IEnumerable<string>? outOfRange = null, Func<string, string, string>? openName = null,
        bool detail = true, Action<string, double>? timed = null)
    {
        if (input is null)
            throw new ArgumentNullException(nameof(input));
        CleanupChest source = input.Chests.FirstOrDefault(x => StringComparer.Ordinal.Equals(x.Id, sourceId))
            ?? throw new ArgumentException("Unknown source chest.", nameof(sourceId));
        if (!source.Inventory.Stacks.Any(x => x.Handle == handle))
            throw new ArgumentException("Unknown source stack.", nameof(handle));

        Stopwatch? clock = timed is null ? null : Stopwatch.StartNew();
        // Besides the input and evaluator, the context supplies Ordered (the chests this run
        // covers), Sources (the ids allowed as sources) and Ruled (the ruled destination
        // candidates).
        CleanupExplainContext context = new(input, evaluator);
        Lap(timed, clock, "receivers");
        return Cleanup(context, sourceId, handle, chestName, itemName, outOfRange, openName, detail, timed, clock);
    }

    internal static PlacementExplanation Cleanup(CleanupExplainContext context, string sourceId, Guid handle,
        Func<string, string>? chestName, Func<string, string>? itemName, IEnumerable<string>? outOfRange,
        Func<string, string, string>? openName, bool detail, Action<string, double>? timed, Stopwatch? clock)
    {
        CleanupInput input = context.Input;
        ChestRuleEvaluator? evaluator = context.Evaluator;
        CleanupChest source = input.Chests.FirstOrDefault(x => StringComparer.Ordinal.Equals(x.Id, sourceId))
            ?? throw new ArgumentException("Unknown source chest.", nameof(sourceId));
        TransferStack stack = source.Inventory.Stacks.FirstOrDefault(x => x.Handle == handle)
            ?? throw new ArgumentException("Unknown source stack.", nameof(handle));
        Names names = new(input.Taxonomy, chestName, itemName, openName);
        string prefab = stack.Identity.Prefab;
        string item = names.Item(prefab);
        List<ChestExplanation> rows = new();

        // One row per chest: the source is where the item is, every other chest gets the
        // same verdict.
        void Everywhere(ChestVerdict verdict, string text)
        {
            // The source chest, matched by reference, always gets Current and "where it is"; only
            // the other chests take the verdict passed in, for example CategoriesPending or
            // NotConsidered.
            foreach (CleanupChest chest in input.Chests)
                rows.Add(new ChestExplanation(chest.Id, ReferenceEquals(chest, source) ? ChestVerdict.Current : verdict, ReferenceEquals(chest, source) ? "where it is" : text, null));
        }

        // As in Stash, out-of-range rows come last, and with detail off every row is dropped.
        PlacementExplanation Conclude(PlacementOutcome outcome, string summary, string? chosen = null,
            (PlacementBasis Basis, (string Display, object? Arg)? Category) basis = default,
            RunReason? blocked = null)
        {
            // Without detail only the outcome is wanted, not the other chests' rows.
            if (!detail)
                rows.Clear();
            else
            {
                foreach (string away in outOfRange ?? Array.Empty<string>())
                    rows.Add(new ChestExplanation(away, ChestVerdict.OutOfRange, "out of range", null));
            }

            return new PlacementExplanation(prefab, outcome, chosen, blocked, summary, rows, basis.Basis, basis.Category);
        }

        // Unlike Stash, cleanup waits whenever categories are not ready, even if some chest could
        // already take the stack, because a ruled chest may match by a membership not yet
        // reported.
        if (!input.Answers.CategoriesReady)
        {
            // Absence of a category filter is not readiness: a ruled chest could take this
            // stack by a category membership the server has not reported yet.
            Everywhere(ChestVerdict.CategoriesPending, "categories not ready yet");
            RunReason waiting = RunReasons.Waiting(input.CategoriesWait);
            return Conclude(PlacementOutcome.NotReady, item + " stays: " + NotReady(waiting), blocked: waiting);
        }
        // This runs after the readiness check, so with categories still loading an opted-out chest
        // reads as not ready rather than opted out.
        if (source.OptOut)
        {
            // Nothing moves out of an opted-out chest; the summary names that guard.
            Everywhere(ChestVerdict.NotConsidered, "not considered");
            return Conclude(PlacementOutcome.OptedOut, item + " stays: its chest is set to \"Don't clean up\"");
        }
        List<CleanupChest> ordered = context.Ordered;
        // The source must be both among the ordered chests and among the allowed source ids;
        // failing either one reads as the chest limit, and the count quoted is
        // input.MaximumSources.
        if (!ordered.Contains(source) || !context.Sources.Contains(source.Id))
        {
            // A source outside this run's chests is named as the chest limit.
            Everywhere(ChestVerdict.NotConsidered, "not considered");
            return Conclude(PlacementOutcome.Skipped, item + " stays: " + Diagnostic(RunReason.ChestLimit, input.MaximumSources));
        }

        // The destination is assessed here, so the basis named matches the move.
        List<ValueTuple<CleanupChest, DestinationCandidate>> ruled = context.Ruled;
        // The assessment supplies Kind (how the source's own rule relates to the stack), Item (the
        // classification), the Destinations with their gates, Stays and the Current rank.
        CleanupPlanner.Assessment assessment = CleanupPlanner.Assess(input, evaluator, ruled, source, stack);
        Lap(timed, clock, "routes");
        ClassificationResult? answer = assessment.Item;
        FacetEvidence[]? facets = answer is null ? null : ClassificationFilters.InstanceFacets(answer, input.InstanceFacets?.Invoke(stack));
        // usable keeps the planner's order, which the room walk below relies on; blocked is only
        // the first Blocked destination, and its reason is the one reported.
        List<CleanupPlanner.Destination> usable = assessment.Destinations.Where(x => x.Gate == CleanupGate.Usable).ToList();
        CleanupPlanner.Destination? blocked = assessment.Destinations.FirstOrDefault(x => x.Gate == CleanupGate.Blocked);
        CleanupPlanner.Destination? chosen = null;
        HashSet<CleanupPlanner.Destination> full = new();
        RunReason? reason = null;
        PlacementOutcome outcome;
        string summary;
        // When scanned is false, a branch has decided without weighing other chests by rule, so
        // chests with no destination row read "not considered" instead of getting a Refusal
        // reason.
        bool scanned = true;
        string name = names.Chest(source.Id);
        // A null Kind means the source chest's own rule could not be read, and nothing is moved
        // out of it.
        if (assessment.Kind is null)
        {
            outcome = PlacementOutcome.Stays;
            summary = item + " stays: the rule of " + name + " can't be read by this version";
            scanned = false;
        }
        else if (answer is null && assessment.Destinations.Count == 0 && !assessment.Stays)
        {
            // With no categories, no destination and no keep-in-place, the outcome is NoRule for a
            // source whose rule rejects the stack and Stays otherwise; the summary is the same
            // either way.
            outcome = assessment.Kind == CleanupKind.Rejected ? PlacementOutcome.NoRule : PlacementOutcome.Stays;
            summary = item + " stays: it has no categories, so no rule but an exact one takes it";
            scanned = false;
        }
        else if (assessment.Stays)
        {
            // The source's own rule takes the stack, so it stays and no destination is weighed.
            outcome = PlacementOutcome.Stays;
            scanned = false;
            summary = item + " stays in " + name + ": its rule takes it";
        }
        else if (usable.Count == 0)
        {
            // For a Resort source, having no usable destination means the stack stays where it is,
            // not that it failed. For other kinds, a blocked destination beats plain "no chest".
            if (assessment.Kind == CleanupKind.Resort)
            {
                outcome = PlacementOutcome.Stays;
                summary = item + " stays in " + name + ": no better chest takes it";
            }
            else if (blocked is not null)
            {
                outcome = PlacementOutcome.Blocked;
                reason = blocked.Blocked;
                summary = item + " stays: " + Diagnostic(reason!.Value);
            }
            else
            {
                outcome = PlacementOutcome.NoChest;
                summary = item + " stays: no chest in range takes it";
            }
        }
        else if (stack.Protected || !stack.TransferSupported
            || source.Inventory.ProtectedCells.Contains(stack.Y * source.Inventory.Width + stack.X))
        {
            // The condition above also checks the source grid's protected cells by row-major
            // index. For example, width 8, X 3 and Y 2 give cell 19. These protection checks run
            // only after usable destinations exist, so a protected stack with nowhere to go reads
            // as no chest.
            outcome = PlacementOutcome.Kept;
            summary = item + " stays: " + Diagnostic(RunReason.Unsupported);
        }
        else if (input.Held.Contains(stack.Handle))
        {
            // A stack the run is holding right now is in use.
            outcome = PlacementOutcome.Kept;
            summary = item + " stays: " + Diagnostic(RunReason.Held);
        }
        else
        {
            // Of the chests able to hold it, the first in the sorter's order with room.
            foreach (CleanupPlanner.Destination destination in usable)
            {
                // Room tests the destination's actual grid for a merge or an empty slot; a
                // destination that fails it is recorded in full for the rows.
                if (Room(destination.Chest.Inventory, stack))
                {
                    chosen = destination;
                    break;
                }
                full.Add(destination);
            }

            if (chosen is not null)
            {
                outcome = PlacementOutcome.Goes;
                summary = item + " → " + names.Chest(chosen.Chest.Id) + ": " + names.Why(chosen.Ranked, answer, facets);
            }
            else if (assessment.Kind == CleanupKind.Resort)
            {
                // For a Resort source, full destinations leave the stack in its current chest,
                // reported as Stays rather than NoRoom.
                outcome = PlacementOutcome.Stays;
                summary = item + " stays in " + name + ": the better chests are full";
            }
            else
            {
                outcome = PlacementOutcome.NoRoom;
                summary = item + " stays: the chests that take it are full";
            }
        }

        // With detail off, no rows are built here, so nothing is computed only to be discarded.
        IEnumerable<CleanupChest> ordering = detail ? input.Chests : Enumerable.Empty<CleanupChest>();
        foreach (CleanupChest chest in ordering)
        {
            if (ReferenceEquals(chest, source))
            {
                // The source row wording follows the assessment kind, and it carries the Current
                // rank so the caller can show why the stack sits there.
                switch (assessment.Kind)
                {
                    case CleanupKind.Resort:
                        // Current can be null; the row is then just "where it is" with no reason
                        // appended.
                        string where = "where it is" + (assessment.Current is null ? "" : "; " + names.Why(assessment.Current, answer, facets));
                        rows.Add(new ChestExplanation(chest.Id, ChestVerdict.Current, where, assessment.Current));
                        break;
                    case CleanupKind.Rejected:
                        rows.Add(new ChestExplanation(chest.Id, ChestVerdict.Current, "where it is; its rule doesn't take it", assessment.Current));
                        break;
                    case CleanupKind.Unruled:
                        rows.Add(new ChestExplanation(chest.Id, ChestVerdict.Current, "where it is; no rule", assessment.Current));
                        break;
                    default:
                        rows.Add(new ChestExplanation(chest.Id, ChestVerdict.Current, "where it is", assessment.Current));
                        break;
                }
                continue;
            }
            // A chest outside Ordered was never reached this run, so it is labelled as over the
            // limit even if its rule would take the stack.
            if (!ordered.Contains(chest))
            {
                rows.Add(new ChestExplanation(chest.Id, ChestVerdict.OverLimit, "beyond this run's chest limit", null));
                continue;
            }
            // The destination row for the sorter's gates, including the destination the
            // cleanup would enter.
            CleanupPlanner.Destination? destinationRow = assessment.Destinations.FirstOrDefault(x => ReferenceEquals(x.Chest, chest));
            // Each gate maps to its own verdict. Usable destinations (the default case) show "but
            // the item stays" when protection or holding kept the stack; otherwise they become
            // chosen, backup (not full, with something chosen) or full through Routed.
            if (destinationRow is not null)
            {
                string why = names.Why(destinationRow.Ranked, answer, facets);
                rows.Add(destinationRow.Gate switch
                {
                    CleanupGate.NotBetter => new ChestExplanation(chest.Id, ChestVerdict.NotBetter, why + "; no better than " + name, destinationRow.Ranked),
                    CleanupGate.RuleMismatch => new ChestExplanation(chest.Id, ChestVerdict.RuleRejects, "its rule doesn't take it", destinationRow.Ranked),
                    CleanupGate.Refused => new ChestExplanation(chest.Id, ChestVerdict.Refused, why + "; but " + RefusedText, destinationRow.Ranked),
                    CleanupGate.Blocked => Routed(chest.Id, destinationRow.Blocked, false, false, why, destinationRow.Ranked),
                    _ => outcome == PlacementOutcome.Kept
                        ? new ChestExplanation(chest.Id, ChestVerdict.NotConsidered, why + "; but the item stays", destinationRow.Ranked)
                        : Routed(chest.Id, null, ReferenceEquals(destinationRow, chosen), chosen is not null && !full.Contains(destinationRow), why, destinationRow.Ranked)
                });
                continue;
            }
            // No Refusal callback is passed here, so cleanup rows built by Refusal never read as
            // Refused; the chest's own refusal shows up only through the Refused gate above.
            if (!scanned)
                rows.Add(new ChestExplanation(chest.Id, ChestVerdict.NotConsidered, "not considered", null));
            else if (evaluator.Unruled(chest.RulePayload, input.Taxonomy))
                rows.Add(new ChestExplanation(chest.Id, ChestVerdict.NoRule, "no rule; cleanup only fills ruled chests", null));
            else
                rows.Add(Refusal(chest.Id, chest.RulePayload, prefab, answer, input.Taxonomy, input.Answers, evaluator, input.InstanceFacets?.Invoke(stack), openName));
        }

        (PlacementBasis Basis, (string, object?)? Category) basis = chosen is not null
                ? names.Basis(chosen.Ranked, answer, facets)
                : default;
        // The reported reason is set only in the Blocked branch, so every other cleanup outcome
        // carries no blocked reason.
        return Conclude(outcome, summary, chosen is not null ? chosen.Chest.Id : null, basis, reason);
    }

    // The row of a chest the routing admitted: stopped by what blocked it, chosen, a
    // lower-ranked backup, or full.
    private static ChestExplanation Routed(string id, RunReason? blocked, bool chosen, bool backup, string why, RankedDestination rank)
    {
        // The owner, remote and AzuAutoStore reasons have their own verdicts. Any other block
        // reason falls back to the RuleRejects verdict, but its text still comes from Diagnostic.
        if (blocked is not null)
            // The chest's rule takes the stack; the wording names what stopped it.
            return new ChestExplanation(id, blocked switch
            {
                RunReason.OtherOwnerNoMuc => ChestVerdict.OtherOwnerNoMuc,
                RunReason.OtherOwnerFormatUnknown => ChestVerdict.OtherOwnerFormatUnknown,
                RunReason.OtherOwnerMucUnusable => ChestVerdict.OtherOwnerMucUnusable,
                RunReason.OtherOwnerMucSilent => ChestVerdict.OtherOwnerMucSilent,
                RunReason.OtherOwnerMucChecking => ChestVerdict.OtherOwnerMucChecking,
                RunReason.BothRemote => ChestVerdict.BothRemote,
                RunReason.AzuExcluded => ChestVerdict.AzuExcluded,
                _ => ChestVerdict.RuleRejects
            }, why + "; but " + Diagnostic(blocked.Value), rank);
        // Precedence is chosen, then backup, then full. A route with neither flag set is reported
        // as having no room.
        return chosen
            ? new ChestExplanation(id, ChestVerdict.Chosen, why, rank)
            : backup
                ? new ChestExplanation(id, ChestVerdict.Backup, why + "; ranked lower", rank)
                : new ChestExplanation(id, ChestVerdict.Full, why + "; no room", rank);
    }

    // Which rule of the chest's failed to take the item, for a chest the candidate routing
    // never admitted: unreadable, cleared, listed under Never, or one no accepts rule
    // names.
    private static ChestExplanation Refusal(string id, string payload, string prefab, ClassificationResult? item,
        ClassificationTaxonomy taxonomy, ICategoryAnswers answers, ChestRuleEvaluator? evaluator,
        IReadOnlyList<FacetEvidence>? facets, Func<string, string, string>? openName, Func<bool>? refuses = null)
    {
        // The checks run from cheapest to most specific: unreadable, cleared, Never list, pending
        // categories, no categories, a rule mismatch (named by Missed), the chest's own refusal,
        // and finally accepted but ranked out by routing.
        ContainerPolicyRead read = evaluator.Read(payload, taxonomy);
        if (read.State == ContainerPolicyReadState.Unsupported)
            return new ChestExplanation(id, ChestVerdict.RuleUnreadable, "its rule can't be read by this version", null);
        // A missing rule set is reported the same way as an explicitly unconfigured one.
        if (read.Rules is null || read.Rules.State == ChestRuleState.Unconfigured)
            return new ChestExplanation(id, ChestVerdict.RuleCleared, "its rule was cleared", null);
        // The Never list is matched by exact ordinal prefab, before any category logic, so a
        // listed item is refused even if a category rule would take it.
        if (read.Rules.Excludes.Contains(prefab, StringComparer.Ordinal))
            return new ChestExplanation(id, ChestVerdict.Never, "lists it under Never", null);

        // A rule whose membership the server has not reported yet can take it once the
        // report arrives, so naming a rule's first criterion as "doesn't match" meanwhile
        // misreports.
        if (!answers.CategoriesReady && read.Rules.Acceptance.Rules.Count != 0)
            return new ChestExplanation(id, ChestVerdict.CategoriesPending, "categories not ready yet", null);

        // With no classification, only exact entries could take the item, and those would have
        // routed; so no rule evaluation is attempted.
        if (item is null)
            return new ChestExplanation(id, ChestVerdict.RuleRejects, "this item has no categories", null);

        // The evaluator gets the raw instance facets, while Missed gets them narrowed to this item
        // by ClassificationFilters.InstanceFacets.
        if (evaluator.Evaluate(payload, prefab, taxonomy, answers, facets) != ChestRuleDecision.Accept)
            return new ChestExplanation(id, ChestVerdict.RuleRejects, Missed(read.Rules, item, ClassificationFilters.InstanceFacets(item, facets), taxonomy, openName), null);

        // The rule takes it, but the chest's own refusal blocked the move: say that.
        if (refuses is not null && refuses())
            return new ChestExplanation(id, ChestVerdict.Refused, "its rule takes it; but " + RefusedText, null);
        // Reached when the rule accepts the stack and the chest does not refuse it, yet routing
        // never admitted this chest.
        return new ChestExplanation(id, ChestVerdict.RuleRejects, "its rule takes it, but routing ranked it out", null);
    }

    // The specific reason a chest's rule still turned an item away: the first Accepts rule
    // reaching it (no categories, or one the item belongs to), walked in the order the list
    // shows, and within it the first filter that doesn't match.
    [SuppressMessage("Design", "MA0051:Method is too long", Justification = "One decision, listed in order.")]
    private static string Missed(ChestRules rules, ClassificationResult item, FacetEvidence[] facets,
        ClassificationTaxonomy taxonomy, Func<string, string, string>? openName)
    {
        // A rule with categories is skipped unless the item belongs to one of them; a rule with no
        // categories reaches every item. The first reaching rule whose filters fail decides the
        // message.
        foreach (ClassificationFilterRule rule in rules.Acceptance.Rules)
        {
            if (rule.Categories.Count != 0 && !item.Memberships.Any(x => rule.Categories.Contains(x.Category, StringComparer.Ordinal)))
                continue;
            // Each non-empty filter is tested alone as a category-free single-filter rule, so the
            // message names the first filter that fails. For example, with a material filter that
            // matches and an origin mod filter that does not, the text names the origin mod filter
            // and its values.
            foreach (KeyValuePair<string, IReadOnlyList<string>> filter in rule.Filters.Where(x => x.Value.Count != 0))
            {
                // A filter key this build does not recognise makes the whole rule take nothing, so
                // that is reported before any matching is tried.
                if (!ClassificationFilters.IsKnown(filter.Key))
                    return "its '" + filter.Key + "' filter is from another version or an add-on that isn't installed, so it takes nothing";
                ClassificationFilterRule single = new(taxonomy, Array.Empty<string>(),
                    new[] { new KeyValuePair<string, IEnumerable<string>>(filter.Key, filter.Value) });
                // If the item's facet for this dimension has the value "unreadable", the failure
                // is reported as a read problem rather than a mismatch.
                if (!ClassificationFilters.MatchesValidated(item, single, facets, false))
                    return facets.Any(x => x.Dimension == filter.Key && StringComparer.Ordinal.Equals(x.Value, "unreadable"))
                        ? "its " + Names.Dimension(filter.Key) + " filter can't read this item's " + Names.Dimension(filter.Key) + " right now"
                        : "its " + Names.Dimension(filter.Key) + " filter (" + string.Join(", ", filter.Value.Select(x => Names.Value(filter.Key, x, openName))) + ") doesn't match";
            }
        }
        // Reached when no accepting rule reaches the item's categories, or when every filter of
        // the reaching rules matched on its own.
        return "its rule doesn't take it";
    }

    private static string NotReady(RunReason waiting)
        => waiting == RunReason.CategoriesPending
            ? "categories are not ready yet, try again shortly"
            : Diagnostic(waiting);

    /// <summary>
    /// sources is used only in the ChestLimit text; an unmapped reason prints its enum name.
    /// </summary>
    private static string Diagnostic(RunReason reason, int sources = 64) => reason switch
    {
        RunReason.NoCapacity => "no room",
        RunReason.NoDestination => "no chest takes it",
        RunReason.AzuExcluded => "AzuAutoStore's config excludes it",
        RunReason.Held => "in use",
        RunReason.Unsupported => "protected",
        RunReason.MucBusy => "other player's chest busy, run again",
        RunReason.Budget => "run limit reached, run again",
        RunReason.ChestLimit => "in a chest this cleanup didn't reach (it takes items out of " + sources + " chests per run); clean up again",
        RunReason.OtherOwnerNoMuc => "another player's chest, no MultiUserChest",
        RunReason.BothRemote => "both chests are other players'",
        RunReason.OtherOwnerMucUnusable => "another player's chest; their MultiUserChest can't take requests",
        RunReason.OtherOwnerMucSilent => "another player's chest; no MultiUserChest answered",
        RunReason.OtherOwnerMucChecking => "another player's chest; still checking their MultiUserChest, run again in a moment",
        RunReason.OtherOwnerFormatUnknown => "another player's chest; their MultiUserChest format is unknown",
        RunReason.CategoriesPending => "waiting for categories to load, run again shortly",
        RunReason.CategoriesServerFailed => "the server couldn't build the categories (see the server's log)",
        RunReason.CategoriesFailed => "PRILERO couldn't build the categories (see the log)",
        RunReason.OptedOut => "its chest was set to be left alone",
        RunReason.ChestUnreadable => "couldn't be read (see the log)",
        _ => reason.ToString()
    };

    /// <summary>
    /// Does nothing unless a callback was given, since only then does the public entry create a
    /// clock.
    /// </summary>
    private static void Lap(Action<string, double>? timed, Stopwatch? clock, string step)
    {
        if (timed is null || clock is null)
            return;

        timed(step, clock.Elapsed.TotalMilliseconds);
        clock.Restart();
    }

    // Whether the chest itself refuses the stack: its own filter or the input's take check.
    private static bool Refuses(StashInput input, StashChest chest, TransferStack stack)
        => ContainerFilter.Refuses(chest.Filter, stack.Identity.Prefab)
            || input.TakesCheck.Refuses(chest.Id, chest.Inventory, stack);

    // Whether the chest's real grid, not a simulated one, has room for the stack.
    private static bool Room(TransferInventorySnapshot inventory, TransferStack stack)
        => new TransferGrid(inventory, false).TryFind(stack.MergeKey, stack.MaximumStack,
            out _, out _, out _, out _);

    // The English presentation of the decisive categories, dimension keys and values.
    // Localisation comes from the provider closures; absent providers keep the stable id.
    private sealed class Names
    {
        /// <summary>
        /// The three providers may be null; each lookup then falls back to the raw id.
        /// </summary>
        private readonly ClassificationTaxonomy taxonomy;
        private readonly Func<string, string>? chest;
        private readonly Func<string, string>? item;
        private readonly Func<string, string, string>? open;

        internal Names(ClassificationTaxonomy taxonomy, Func<string, string>? chest, Func<string, string>? item, Func<string, string, string>? open)
        {
            this.taxonomy = taxonomy;
            this.chest = chest;
            this.item = item;
            this.open = open;
        }

        /// <summary>
        /// Provider names are bounded: a blank name falls back to the id, and a 70-character name
        /// becomes its first 63 characters plus an ellipsis, 64 characters in all.
        /// </summary>
        internal string Chest(string id) => Bounded(chest?.Invoke(id), id);

        internal string Item(string prefab) => Bounded(item?.Invoke(prefab), prefab);

        /// <summary>
        /// A category id missing from the taxonomy is shown as the raw id.
        /// </summary>
        internal string Category(string id) => taxonomy.Categories.TryGetValue(id, out ClassificationCategory category) ? category.Name : id;

        // The value's display name from the provider for a dimension without a fixed value
        // list; the plain id otherwise.
        internal static string Value(string dimension, string value, Func<string, string, string>? open)
            => value != "unknown" && ClassificationFilters.Values(dimension) is null && open is not null ? open(dimension, value) : value;

        /// <summary>
        /// Only these five keys get friendlier wording; every other dimension key is shown
        /// unchanged.
        /// </summary>
        internal static string Dimension(string id) => id switch
        {
            "mod" => "origin mod",
            "related-mod" => "related mod",
            "construction-mod" => "building mod",
            "food-stat" => "food stat",
            "eaten-by" => "eaten by",
            _ => id
        };

        // Provider names are capped at 64 characters; blank ones fall back to the id.
        private static string Bounded(string? text, string fallback)
            => string.IsNullOrWhiteSpace(text) ? fallback : text.Length > 64 ? text[..63] + "…" : text;

        // The criteria of the rule that placed the item - the one the sorter ranked the
        // destination by - with it the category that decided, or none of a rule that takes
        // everything this way.
        private static (ClassificationFilterRule? Rule, string? Category) Decider(RankedDestination rank, ClassificationResult? item, FacetEvidence[]? facets)
        {
            // Without a classification or facets there is nothing to re-match, so the rule and
            // category the rank recorded are used as they are.
            if (item is null || facets is null)
                return (rank.Rule, rank.Category);

            // The rank never recorded the deciding rule, yet the chest still accepted the
            // item by one of its own rules: name that one rather than printing neither the
            // rule nor the category.
            ClassificationFilterRule? rule = rank.Rule ?? rank.Candidate.Rules.Acceptance.Rules.FirstOrDefault(x => (x.Categories.Count == 0 && ClassificationFilters.MatchesValidated(item, x, facets, false))
                || (rank.Match is AcceptanceMatch.Filter or AcceptanceMatch.CategoryAndFilter && x.Categories.Count != 0 && ClassificationFilters.MatchesValidated(item, x, facets, false)));
            // The rank's category wins; otherwise the first of the rule's categories that the item
            // belongs to, taken in the rule's own order.
            return (rule, rank.Category ?? rule?.Categories.FirstOrDefault(c => item.Memberships.Any(m => m.Category == c)));
        }

        /// <summary>
        /// Checks run in order: already holds, then Always entry, then a deciding category (display
        /// name plus the CategoryNames argument), then AcceptsAnything for an inventory-wide
        /// filter, and Filters otherwise.
        /// </summary>
        internal (PlacementBasis Basis, (string Display, object? Arg)? Category) Basis(RankedDestination rank, ClassificationResult? item, FacetEvidence[]? facets)
        {
            if (rank.ExistingItemFallback)
                return (PlacementBasis.Holds, null);
            if (rank.Match == AcceptanceMatch.ExactItem)
                return (PlacementBasis.Always, null);

            (ClassificationFilterRule? rule, string? category) = Decider(rank, item, facets);
            return category is not null
                ? (PlacementBasis.Category, (Category(category), CategoryNames.Of(taxonomy, category)))
                : ((rank.Match == AcceptanceMatch.InventoryWideFilter ? PlacementBasis.AcceptsAnything : PlacementBasis.Filters), null);
        }

        /// <summary>
        /// The text is built up in pieces. For example, category Tools decided by a rule with a
        /// material filter of wood and iron, at Generality 2, gives "category Tools › material
        /// wood/iron, 2 levels above the item's own category". Priority and overflow are then
        /// added.
        /// </summary>
        internal string Why(RankedDestination rank, ClassificationResult? item, FacetEvidence[]? facets)
        {
            ChestRules rules = rank.Candidate.Rules;
            string what;
            if (rank.ExistingItemFallback)
                what = "already holds this item";
            else if (rank.Match == AcceptanceMatch.ExactItem)
                what = "lists it under Always";
            else
            {
                (ClassificationFilterRule? rule, string? category) = Decider(rank, item, facets);
                what = category is not null
                    ? "category " + Category(category)
                    : rank.Match == AcceptanceMatch.InventoryWideFilter ? "takes anything" : "its filters";
                // Filters with empty value lists are left out, as in Missed, so a rule with no
                // active filters adds no criteria text.
                string criteria = rule is null ? "" : string.Join(", ", rule.Filters.Where(x => x.Value.Count != 0)
                    .Select(x => Dimension(x.Key) + " " + string.Join("/", x.Value.Select(v => Value(x.Key, v, open)))));
                if (criteria.Length != 0)
                    what += (category is not null ? " › " : " ") + criteria;
                // Generality 1 gives the singular "level"; zero or less adds nothing.
                if (rank.Generality > 0)
                    what += ", " + rank.Generality + " level" + (rank.Generality == 1 ? "" : "s") + " above the item's own category";
            }

            // Priority and overflow come from the chest's rules, so they are added even for the
            // holds and Always wordings.
            if (rules.Priority != 0)
                what += ", priority " + ChestPriority.Level(rules.Priority);
            if (rules.Overflow)
                what += ", overflow";
            return what;
        }
    }
}
