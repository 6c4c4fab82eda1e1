/*
 * Turns a stash or cleanup routing decision for a single stack into a PlacementExplanation: an
 * outcome, a one-line summary and, when detail is on, one row per chest saying how that chest
 * judged the item. Stash and Cleanup each rebuild the planner's own inputs, such as the considered
 * chest set, receivers, routes or assessed destinations, by calling StashPlanner or
 * CleanupPlanner. Each then picks the outcome through an ordered chain of checks and walks the
 * ranked destinations for the first one with room. A second pass labels the chests: those with a
 * route or destination go through Routed, and the rest get either a plain verdict or a rule
 * breakdown from Refusal and Missed. The nested Names class turns ids, priorities and filters into
 * display text for both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;

namespace PRILERO.Core.Transfers
{


    /// <summary>
    /// One row per chest; Ranked is only filled when the chest appeared as a route or destination,
    /// and is null for plain verdicts such as out of range, over limit or a rule refusal.
    /// </summary>
    public sealed record ChestExplanation(
        string ChestId,
        ChestVerdict Verdict,
        string Why,
        RankedDestination? Ranked);

    /// <summary>
    /// ChosenChestId is set only when a destination with room was picked; Blocked carries the block
    /// reason reported for the stack, and Chests is empty when detail was off.
    /// </summary>
    public sealed record PlacementExplanation(
        string Prefab,
        PlacementOutcome Outcome,
        string? ChosenChestId,
        CleanupReason? Blocked,
        string Summary,
        IReadOnlyList<ChestExplanation> Chests);

    // the routing decision itself (StashPlanner / CleanupPlanner) turned into words.
    public static class PlacementExplainer
    {
        /// <summary>
        /// Explains where one player stack would go on a stash run, identified by its handle among
        /// input.Player.Stacks; the name callbacks are optional and fall back to raw ids and
        /// prefabs.
        /// </summary>
        public static PlacementExplanation Stash(
            StashInput input,
            Guid handle,
            ChestRuleEvaluator? evaluator = null,
            Func<string, string?>? chestName = null,
            Func<string, string?>? itemName = null,
            IEnumerable<string>? outOfRange = null,
            Func<string, string, string?>? openName = null,
            bool detail = true)
        {
            if (input is null) throw new ArgumentNullException(nameof(input));
            // An unknown handle throws, so callers must pass a handle taken from the same
            // StashInput snapshot.
            var stack = input.Player.Stacks.FirstOrDefault(x => x.Handle == handle)
                ?? throw new ArgumentException("Unknown player stack.", nameof(handle));
            evaluator ??= new ChestRuleEvaluator();
            var names = new Names(input.Taxonomy, chestName, itemName, openName);
            var prefab = stack.Identity.Prefab;
            var item = names.Item(prefab);
            var rows = new List<ChestExplanation>();

            // Every return goes through here: with detail off the rows are dropped so only outcome
            // and summary remain, otherwise out-of-range chest ids are appended after the in-range
            // rows with no rule work done for them.
            PlacementExplanation Finish(PlacementOutcome outcome, string summary, string? chosen = null, CleanupReason? blocked = null)
            {
                if (!detail)
                {
                    rows.Clear();
                }
                else foreach (var beyond in outOfRange ?? Array.Empty<string>())
                    rows.Add(new(beyond, ChestVerdict.OutOfRange, "out of range", null));
                return new(prefab, outcome, chosen, blocked, summary, rows);
            }

            // same order as StashPlanner.Plan: the choice is reported against the chest set it would
            // actually take, so "beyond this run's limit" below reads off the same list.
            var considered = input.Chests.Take(256).ToList();
            // Receivers splits the considered chests into ruled receivers and holders (chests that
            // already contain the item), which Routes then ranks together.
            var (receivers, holders) = StashPlanner.Receivers(considered, evaluator, input.Taxonomy);
            // When Only is set, any stack not listed in it is treated as kept and reported as "not
            // selected".
            var held = input.Only is not null && !input.Only.Contains(stack.Handle);
            var kept = held || StashPlanner.Kept(input, stack);
            // A kept stack skips routing entirely, so its routes list stays empty and the later
            // checks see Count == 0.
            var routes = kept ? [] : StashPlanner.Routes(input, evaluator, receivers, holders, stack);

            // Categories still pending is not "no chest takes this": routing without them only sees
            // exact filters, so the player is told to wait a moment instead.
            if (!input.Answers.CategoriesReady && routes.Count == 0 && !kept)
            {
                // Uses every input chest, not just the considered ones, so chests past the 256
                // limit are also shown as pending here rather than over the limit.
                rows.AddRange(input.Chests.Select(x => new ChestExplanation(
                    x.Id, ChestVerdict.CategoriesPending, "categories not ready yet", null)));
                return Finish(PlacementOutcome.NotReady,
                    item + " stays: categories are not ready yet, try again shortly");
            }

            // Resolve can yield null when the prefab has no classification; facets then stay null
            // and Refusal reports "this item has no categories".
            var resolvedItem = input.Answers.Resolve(prefab);
            // Null when no InstanceFacets callback was supplied; InstanceFacets still builds
            // facets from the resolved item alone.
            var always = input.InstanceFacets?.Invoke(stack);
            var facets = resolvedItem is not null
                ? ClassificationFilters.InstanceFacets(resolvedItem, always)
                : null;

            // Holder-tier routes come from a chest without a rule that already has the item, so
            // they get a fixed phrase instead of a rule-based Why.
            string Why(StashPlanner.Route route) => route.Tier != StashTier.Holder
                ? names.Why(route.Ranked, resolvedItem, facets)
                : "no rule, already holds this item";

            // destinations that take the item but have no room for it
            StashPlanner.Route? chosen = null;
            // Routes tried before the pick that had no room; the row pass uses this set to tell
            // Full (tried, no room) from Backup (never tried because an earlier route won).
            var exactFull = new HashSet<StashPlanner.Route>();
            CleanupReason? blocked = null;
            PlacementOutcome outcome;
            string summary;
            // Order matters: kept beats everything, then no route, then an unsupported transfer,
            // then a held handle; only a stack passing all four reaches the route walk.
            if (kept)
            {
                outcome = PlacementOutcome.Kept;
                summary = item + " stays: " + (held
                    ? "not selected"
                    : "protected (equipped, quest item, hotbar or quick slot)");
            }
            else if (routes.Count == 0)
            {
                outcome = PlacementOutcome.NoChest;
                summary = item + " stays: no chest in range takes it";
            }
            else if (!stack.TransferSupported)
            {
                // A chest may take this exact item. The filing itself still refuses to touch it,
                // so the summary follows the actual move rather than the (correct) destination.
                outcome = PlacementOutcome.Kept;
                summary = item + " stays: " + CleanupReport.Describe(CleanupReason.Unsupported);
            }
            else if (input.Held.Contains(stack.Handle))
            {
                outcome = PlacementOutcome.Kept;
                summary = item + " stays: " + CleanupReport.Describe(CleanupReason.Held);
            }
            else
            {
                // Routes are walked in planner order and the first unblocked one with room wins.
                // Blocked routes only record the first reason seen and are not counted as full;
                // routes after the pick are never tested.
                foreach (var route in routes)
                {
                    if (route.Blocked is { } why)
                    {
                        blocked ??= why;
                        continue;
                    }
                    if (Room(route.Chest.Inventory, stack)) { chosen = route; break; }
                    exactFull.Add(route);
                }
                if (chosen is not null)
                {
                    outcome = PlacementOutcome.Goes;
                    summary = item + " → " + names.Chest(chosen.Chest.Id) + ": " + Why(chosen);
                    // A block seen on an earlier route is cleared once some route takes the item,
                    // so a successful move never carries a Blocked reason.
                    blocked = null;
                }
                else if (blocked is not null)
                {
                    // Reached only when no route had room and at least one was blocked: routes [A
                    // blocked as BothRemote, B full] give Blocked with BothRemote rather than
                    // NoRoom.
                    outcome = PlacementOutcome.Blocked;
                    summary = item + " stays: " + CleanupReport.Describe(blocked.Value);
                }
                else
                {
                    outcome = PlacementOutcome.NoRoom;
                    summary = item + " stays: the chests that take it are full";
                }
            }

            // With detail off no rows are built at all; Finish would clear them anyway.
            var considering = detail ? (IEnumerable<StashChest>)input.Chests : [];
            foreach (var chest in considering)
            {
                // A chest in the input but outside the first 256 never took part in routing, so it
                // gets OverLimit before any route lookup.
                if (!considered.Contains(chest))
                {
                    rows.Add(new(chest.Id, ChestVerdict.OverLimit, "beyond this run's chest limit", null));
                    continue;
                }
                // Matched by reference, because a route holds the same StashChest instance taken
                // from input.Chests.
                var route = routes.FirstOrDefault(x => ReferenceEquals(x.Chest, chest));
                if (route is not null)
                {
                    // Example with routes [A full, B chosen, C]: A is in exactFull and shows Full,
                    // B shows Chosen, C was never tried and shows Backup; with nothing chosen
                    // every unblocked route shows Full. A Kept outcome turns every routed chest
                    // into NotConsidered.
                    rows.Add(outcome == PlacementOutcome.Kept
                        ? new(chest.Id, ChestVerdict.NotConsidered, Why(route) + "; but the item stays", route.Ranked)
                        : Routed(chest.Id, route.Blocked,
                            ReferenceEquals(route, chosen),
                            chosen is not null && !exactFull.Contains(route),
                            Why(route), route.Ranked));
                }
                else if (kept)
                {
                    // A kept stack has no routes, so no rule breakdown is attempted for the
                    // remaining chests.
                    rows.Add(new(chest.Id, ChestVerdict.NotConsidered, "not considered", null));
                }
                else if (evaluator.Unruled(chest.RulePayload, input.Taxonomy))
                {
                    // Unruled chests without a route take nothing, so a plain NoRule row is given
                    // instead of a rule breakdown.
                    rows.Add(new(chest.Id, ChestVerdict.NoRule, "no rule, and it holds no " + item, null));
                }
                else
                {
                    // Any other ruled chest without a route is broken down rule by rule to find
                    // the first part that said no.
                    rows.Add(Refusal(chest.Id, chest.RulePayload, prefab, resolvedItem, input.Taxonomy,
                        input.Answers, evaluator, always, openName));
                }
            }
            return Finish(outcome, summary, chosen is not null ? chosen.Chest.Id : null, blocked);
        }

        /// <summary>
        /// Explains what cleanup would do with one stack in the chest sourceId; both the chest id
        /// (ordinal match) and the stack handle must come from the same CleanupInput or an
        /// ArgumentException is thrown.
        /// </summary>
        public static PlacementExplanation Cleanup(
            CleanupInput input,
            string sourceId,
            Guid handle,
            ChestRuleEvaluator? evaluator = null,
            Func<string, string?>? chestName = null,
            Func<string, string?>? itemName = null,
            IEnumerable<string>? outOfRange = null,
            Func<string, string, string?>? openName = null,
            bool detail = true)
        {
            if (input is null) throw new ArgumentNullException(nameof(input));
            var source = input.Chests.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.Ordinal))
                ?? throw new ArgumentException("Unknown source chest.", nameof(sourceId));
            var stack = source.Inventory.Stacks.FirstOrDefault(x => x.Handle == handle)
                ?? throw new ArgumentException("Unknown source stack.", nameof(handle));
            evaluator ??= new ChestRuleEvaluator();
            var names = new Names(input.Taxonomy, chestName, itemName, openName);
            var prefab = stack.Identity.Prefab;
            var item = names.Item(prefab);
            var rows = new List<ChestExplanation>();

            // every chest except the source gets the same verdict in these early-outs, so say it once
            void Uniform(ChestVerdict verdict, string text)
            {
                // The source chest keeps the Current verdict with "where it is", while every other
                // input chest gets the shared verdict; out-of-range ids are still added by Finish.
                foreach (var chest in input.Chests)
                    rows.Add(new(chest.Id, ReferenceEquals(chest, source) ? ChestVerdict.Current : verdict,
                        ReferenceEquals(chest, source) ? "where it is" : text, null));
            }

            // Same contract as the Stash Finish: detail off drops all rows, otherwise out-of-range
            // rows follow the in-range ones.
            PlacementExplanation Finish(PlacementOutcome outcome, string summary, string? chosen = null, CleanupReason? blocked = null)
            {
                if (!detail)
                {
                    rows.Clear();
                }
                else foreach (var beyond in outOfRange ?? Array.Empty<string>())
                    rows.Add(new(beyond, ChestVerdict.OutOfRange, "out of range", null));
                return new(prefab, outcome, chosen, blocked, summary, rows);
            }

            // Unlike Stash, pending categories stop cleanup before any planning, whether or not an
            // exact rule could take the item.
            if (!input.Answers.CategoriesReady)
            {
                Uniform(ChestVerdict.CategoriesPending, "categories not ready yet");
                return Finish(PlacementOutcome.NotReady,
                    item + " stays: categories are not ready yet, try again shortly");
            }
            // A source chest marked "Don't clean up" is reported as opted out without consulting
            // any planner.
            if (source.OptOut)
            {
                Uniform(ChestVerdict.NotConsidered, "not considered");
                return Finish(PlacementOutcome.OptedOut, item + " stays: its chest is set to \"Don't clean up\"");
            }
            var considered = CleanupPlanner.Considered(input.Chests);
            // The source must be both inside the considered set and among the chests
            // CleanupPlanner picks as sources; otherwise the run's chest limit is given as the
            // reason.
            if (!considered.Contains(source) || !CleanupPlanner.Sources(considered).Contains(source.Id))
            {
                Uniform(ChestVerdict.NotConsidered, "not considered");
                return Finish(PlacementOutcome.Skipped, item + " stays: " + CleanupReport.Describe(CleanupReason.ChestLimit));
            }
            var receivers = CleanupPlanner.Receivers(considered, evaluator, input.Taxonomy);
            // Assess yields the source's rule kind, the resolved item, whether it stays, the
            // source's own ranking (Current) and every destination with a gate saying why it can
            // or can't be used.
            var assessment = CleanupPlanner.Assess(input, evaluator, receivers, source, stack);
            var resolved = assessment.Item;
            var facets = resolved is not null
                ? ClassificationFilters.InstanceFacets(resolved, input.InstanceFacets?.Invoke(stack))
                : null;
            // Only Usable destinations are candidates for the move; the first Blocked one is kept
            // apart so a move stopped only by blocks can name the reason.
            var destinations = assessment.Destinations
                .Where(x => x.Gate == CleanupGate.Usable).ToList();
            var blockedOnly = assessment.Destinations.FirstOrDefault(x => x.Gate == CleanupGate.Blocked);

            CleanupPlanner.Destination? chosen = null;
            var exactFull = new HashSet<CleanupPlanner.Destination>();
            CleanupReason? blocked = null;
            PlacementOutcome outcome;
            string summary;
            // When false, the item is not moving, so chests with no destination entry get "not
            // considered" instead of a rule breakdown.
            var inspect = true;
            // A missing Kind means the source chest's rule could not be read, so nothing is moved
            // or inspected.
            if (!assessment.Kind.HasValue)
            {
                outcome = PlacementOutcome.Stays;
                summary = item + " stays: the rule of " + names.Chest(source.Id) + " can't be read by this version";
                inspect = false;
            }
            else if (resolved is null && assessment.Destinations.Count == 0 && !assessment.Stays)
            {
                outcome = assessment.Kind == CleanupKind.Rejected
                    ? PlacementOutcome.Stays
                    : PlacementOutcome.NoChest;
                summary = item + " stays: it has no categories, so no rule but an exact one takes it";
                inspect = false;
            }
            else if (assessment.Stays)
            {
                outcome = PlacementOutcome.Stays;
                inspect = false;
                summary = item + " stays in " + names.Chest(source.Id) + ": its rule takes it";
            }
            else if (destinations.Count == 0)
            {
                // A Resort kind means the source already accepts the item, so having no usable
                // destination just means nothing ranks better.
                if (assessment.Kind == CleanupKind.Resort)
                {
                    outcome = PlacementOutcome.Stays;
                    summary = item + " stays in " + names.Chest(source.Id) + ": no better chest takes it";
                }
                else if (blockedOnly is not null)
                {
                    // the only destinations are blocked: say why, instead of a generic "they take it
                    // but are full" which reads as a storage problem
                    outcome = PlacementOutcome.Blocked;
                    blocked = blockedOnly.Blocked;
                    summary = item + " stays: " + CleanupReport.Describe(blocked.Value);
                }
                else
                {
                    outcome = PlacementOutcome.NoChest;
                    summary = item + " stays: no chest in range takes it";
                }
            }
            else if (stack.Protected || !stack.TransferSupported ||
                     source.Inventory.ProtectedCells.Contains(stack.Y * source.Inventory.Width + stack.X))
            {
                outcome = PlacementOutcome.Kept;
                summary = item + " stays: " + CleanupReport.Describe(CleanupReason.Unsupported);
            }
            else if (input.Held.Contains(stack.Handle))
            {
                outcome = PlacementOutcome.Kept;
                summary = item + " stays: " + CleanupReport.Describe(CleanupReason.Held);
            }
            else
            {
                // Try every ranked destination in order. A full chest is skipped (its own row already
                // says "no room") instead of conceding the whole item, so an item with parallel
                // destinations is displaced into the next one rather than left behind while one of
                // them still has room.
                foreach (var destination in destinations)
                {
                    // Same room test as Stash; a destination without room is recorded in exactFull
                    // and the next one is tried.
                    if (Room(destination.Chest.Inventory, stack)) { chosen = destination; break; }
                    exactFull.Add(destination);
                }
                if (chosen is not null)
                {
                    outcome = PlacementOutcome.Goes;
                    summary = item + " → " + names.Chest(chosen.Chest.Id) + ": " + names.Why(chosen.Ranked, resolved, facets);
                }
                else if (assessment.Kind == CleanupKind.Resort)
                {
                    outcome = PlacementOutcome.Stays;
                    summary = item + " stays in " + names.Chest(source.Id) + ": the better chests are full";
                }
                else
                {
                    outcome = PlacementOutcome.NoRoom;
                    summary = item + " stays: the chests that take it are full";
                }
            }

            var considering = detail ? (IEnumerable<CleanupChest>)input.Chests : [];
            foreach (var chest in considering)
            {
                // The source row explains the source's own rule kind and carries
                // assessment.Current as its ranking.
                if (ReferenceEquals(chest, source))
                {
                    rows.Add(new(chest.Id, ChestVerdict.Current, assessment.Kind switch
                    {
                        CleanupKind.Rejected => "where it is; its rule doesn't take it",
                        CleanupKind.Unruled => "where it is; no rule",
                        CleanupKind.Resort when assessment.Current is not null
                            => "where it is; " + names.Why(assessment.Current, resolved, facets),
                        _ => "where it is"
                    }, assessment.Current));
                    continue;
                }
                if (!considered.Contains(chest))
                {
                    rows.Add(new(chest.Id, ChestVerdict.OverLimit, "beyond this run's chest limit", null));
                    continue;
                }
                // Searches all destinations, not just Usable ones, so NotBetter, RuleMismatch and
                // Blocked chests get their own rows.
                var entry = assessment.Destinations.FirstOrDefault(x => ReferenceEquals(x.Chest, chest));
                if (entry is not null)
                {
                    // Blocked entries go through Routed with chosen and backup both false, so the
                    // block reason sets the verdict; Usable entries use the same Chosen, Backup or
                    // Full split as Stash.
                    rows.Add(entry.Gate switch
                    {
                        CleanupGate.NotBetter => new(chest.Id, ChestVerdict.NotBetter,
                            names.Why(entry.Ranked, resolved, facets) + "; no better than " + names.Chest(source.Id),
                            entry.Ranked),
                        CleanupGate.RuleMismatch => new(chest.Id, ChestVerdict.RuleRejects,
                            "its rule doesn't take it", entry.Ranked),
                        CleanupGate.Blocked => Routed(chest.Id, entry.Blocked,
                            false, false, names.Why(entry.Ranked, resolved, facets), entry.Ranked),
                        _ => outcome == PlacementOutcome.Kept
                            ? new(chest.Id, ChestVerdict.NotConsidered, names.Why(entry.Ranked, resolved, facets) + "; but the item stays", entry.Ranked)
                            : Routed(chest.Id, null,
                                ReferenceEquals(entry, chosen),
                                chosen is not null && !exactFull.Contains(entry),
                                names.Why(entry.Ranked, resolved, facets), entry.Ranked)
                    });
                }
                else if (!inspect)
                {
                    // the item stays where it is: no destination exists to inspect.
                    rows.Add(new(chest.Id, ChestVerdict.NotConsidered, "not considered", null));
                }
                else if (evaluator.Unruled(chest.RulePayload, input.Taxonomy))
                {
                    // Cleanup only moves items into ruled chests, so an unruled chest gets a plain
                    // NoRule verdict.
                    rows.Add(new(chest.Id, ChestVerdict.NoRule, "no rule; cleanup only fills ruled chests", null));
                }
                else
                {
                    // The raw callback facets are passed here; Refusal merges them with the item's
                    // own facets itself.
                    rows.Add(Refusal(chest.Id, chest.RulePayload, prefab, resolved, input.Taxonomy,
                        input.Answers, evaluator, input.InstanceFacets?.Invoke(stack), openName));
                }
            }
            return Finish(outcome, summary, chosen is not null ? chosen.Chest.Id : null, blocked);
        }

        // what happened at a chest the plan considered: it was the pick, it takes the item but is
        // full, it has room but ranked lower, or the sweeper will not touch it at all.
        private static ChestExplanation Routed(string id, CleanupReason? blocked, bool chosen, bool backup, string why, RankedDestination rank)
        {
            if (blocked is { } reason)
            {
                return new(id, reason switch
                {
                    CleanupReason.OtherOwnerNoMuc => ChestVerdict.OtherOwnerNoMuc,
                    CleanupReason.OtherOwnerFormatUnknown => ChestVerdict.OtherOwnerFormatUnknown,
                    CleanupReason.BothRemote => ChestVerdict.BothRemote,
                    CleanupReason.AzuExcluded => ChestVerdict.AzuExcluded,
                    _ => ChestVerdict.RuleRejects
                }, why + "; but " + CleanupReport.Describe(reason), rank);
            }
            return chosen
                ? new(id, ChestVerdict.Chosen, why, rank)
                : backup
                    ? new(id, ChestVerdict.Backup, why + "; ranked lower", rank)
                    : new(id, ChestVerdict.Full, why + "; no room", rank);
        }

        // a chest not considered at all: break its rule into the individual decisions, exactly as
        // ChestRuleEvaluator reaches them, and give the first one that says no
        private static ChestExplanation Refusal(
            string id,
            string payload,
            string prefab,
            ClassificationResult? item,
            ClassificationTaxonomy taxonomy,
            ICategoryAnswers answers,
            ChestRuleEvaluator evaluator,
            IReadOnlyList<FacetEvidence>? facets,
            Func<string, string, string?>? openName)
        {
            // The checks run in the evaluator's order: unreadable rule, cleared rule, Never list,
            // pending categories, missing categories, then the rule itself.
            var read = evaluator.Read(payload, taxonomy);
            if (read.State == ContainerPolicyReadState.Unsupported)
                return new(id, ChestVerdict.RuleUnreadable, "its rule can't be read by this version", null);
            if (read.Rules is null || read.Rules.State == ChestRulesState.NoSupportedRules)
                return new(id, ChestVerdict.RuleCleared, "its rule was cleared", null);
            // A Never listing depends only on the prefab, so it is reported even while categories
            // are still pending.
            if (read.Rules.Excludes.Contains(prefab, StringComparer.Ordinal))
                return new(id, ChestVerdict.Never, "lists it under Never", null);
            // Same wording as the planners: pending categories must not read as a settled mismatch
            if (!answers.CategoriesReady && read.Rules.Acceptance.Rules.Count > 0)
                return new ChestExplanation(id, ChestVerdict.CategoriesPending, "categories not ready yet", null);
            if (item is null) return new(id, ChestVerdict.RuleRejects, "this item has no categories", null);
            // An Accept here means the rule itself would take the item, so its absence from the
            // routes came from ranking, not from the rule.
            if (evaluator.Evaluate(payload, prefab, taxonomy, answers, facets) == ChestRuleDecision.Accept)
                return new(id, ChestVerdict.RuleRejects, "its rule takes it, but routing ranked it out", null);
            // the rule turns the item down; say which part of it
            var instanceFacets = ClassificationFilters.InstanceFacets(item, facets);
            return new(id, ChestVerdict.RuleRejects,
                Missed(read.Rules, item, instanceFacets, taxonomy, openName), null);
        }

        // the first part of a rule that would take the item, but for which this item falls short.
        private static string Missed(
            ChestRules rules,
            ClassificationResult item,
            FacetEvidence[] facets,
            ClassificationTaxonomy taxonomy,
            Func<string, string, string?>? openName)
        {
            // Acceptance rules are walked in order; a rule naming categories is skipped unless the
            // item belongs to one of them, so only rules that could apply are explained.
            foreach (var rule in rules.Acceptance.Rules)
            {
                if (rule.Categories.Count > 0
                    && !item.Memberships.Any(x => rule.Categories.Contains(x.Category, StringComparer.Ordinal)))
                    continue;
                // Filters with an empty value list take part in no test and are skipped.
                foreach (var filter in rule.Filters.Where(x => x.Value.Count > 0))
                {
                    // A filter dimension this code does not know is reported as taking nothing,
                    // before any match is tried.
                    if (!ClassificationFilters.IsKnown(filter.Key))
                        return "its '" + filter.Key + "' filter is from another version or an add-on that isn't installed, so it takes nothing";
                    // The filter is tested alone, wrapped in a rule with no categories, so the
                    // message names exactly the filter that failed.
                    var one = new ClassificationFilterRule(taxonomy, [], [new(filter.Key, filter.Value)]);
                    // the two reports are told apart from the same evidence, so a broken reader is
                    // not reported as a filter that simply did not match
                    if (ClassificationFilters.MatchesValidated(item, one, facets) != true)
                        return facets.Any(x => x.Dimension == filter.Key && x.Value == "unreadable")
                            ? "its " + Names.Dimension(filter.Key) + " filter can't read this item's " + Names.Dimension(filter.Key) + " right now"
                            : "its " + Names.Dimension(filter.Key) + " filter (" + string.Join(", ", filter.Value.Select(
                                v => Names.Value(filter.Key, v, openName))) + ") doesn't match";
                }
            }
            // Reached when no applicable rule had a failing filter, for example when no rule's
            // categories matched the item.
            return "its rule doesn't take it";
        }

        // same fit test as TransferGrid.TryFind with that key and maximum
        private static bool Room(TransferInventorySnapshot inventory, TransferStack stack) =>
            new TransferGrid(inventory, false).TryFind(stack.MergeKey, stack.MaximumStack,
                out _, out _, out _, out _);

        // display words shared by both families
        private sealed class Names
        {
            /// <summary>
            /// The three callbacks are optional; Chest, Item and Value fall back to raw ids when
            /// they are absent or return nothing.
            /// </summary>
            private readonly ClassificationTaxonomy taxonomy;
            private readonly Func<string, string?>? chest;
            private readonly Func<string, string?>? item;
            private readonly Func<string, string, string?>? open;

            public Names(ClassificationTaxonomy taxonomy, Func<string, string?>? chest, Func<string, string?>? item,
                Func<string, string, string?>? open)
            {
                this.taxonomy = taxonomy;
                this.chest = chest;
                this.item = item;
                this.open = open;
            }

            /// <summary>
            /// A null, empty or whitespace name from the callback falls back to the chest id.
            /// </summary>
            public string Chest(string id) => Bounded(chest?.Invoke(id), id);
            public string Item(string prefab) => Bounded(item?.Invoke(prefab), prefab);

            /// <summary>
            /// Unknown category ids are shown as the raw id.
            /// </summary>
            public string Category(string id) =>
                taxonomy.Categories.TryGetValue(id, out var value) ? value.Name : id;

            // A range the taxonomy knows has its own words; any other is the custom-range reader's
            // job to resolve, falling back to its raw id.
            public static string Value(string dimension, string value, Func<string, string, string?>? open) =>
                value != "unknown" && ClassificationFilters.Values(dimension) is null && open is not null
                    ? open(dimension, value)
                    : RuleText.ValueName(dimension, value);

            /// <summary>
            /// Only these five dimension ids get reworded; any other id is shown as given.
            /// </summary>
            public static string Dimension(string id) => id switch
            {
                "mod" => "origin mod",
                "related-mod" => "related mod",
                "construction-mod" => "building mod",
                "food-stat" => "food stat",
                "eaten-by" => "eaten by",
                _ => id
            };

            /// <summary>
            /// Names longer than 64 characters are cut to 63 plus an ellipsis, so a 70-character
            /// name becomes 64 characters.
            /// </summary>
            private static string Bounded(string? text, string fallback) =>
                string.IsNullOrWhiteSpace(text) ? fallback : text!.Length > 64 ? text[..63] + "…" : text;

            // one phrase for why a ranked destination took it
            public string Why(RankedDestination rank, ClassificationResult? item, FacetEvidence[]? facets)
            {
                // The priority and overflow flags come from the candidate chest's rules, not from
                // the matching acceptance rule.
                var rule = rank.Candidate.Rules;
                // An existing-item fallback takes precedence over an exact Always match, and only
                // other matches are described by their filters.
                var what = rank.ExistingItemFallback
                    ? "already holds this item"
                    : rank.Match == AcceptanceMatch.ExactItem
                        ? "lists it under Always"
                        : FilterPhrase();
                // Zero priority adds nothing; a result can read "lists it under Always, overflow"
                // when only the overflow flag is set.
                if (rule.Priority != 0) what += ", " + ChestPriority.Short(rule.Priority);
                if (rule.Overflow) what += ", overflow";
                return what;

                // what the matching rule was about. A broad rule (a category or container) carries a
                // filter too, and that filter is what decided it: saying only "a category" would hide
                // the item-group or any other screening that's supposed to be the reason. The rule
                // rank itself already records how far from the item the match was.
                string FilterPhrase()
                {
                    // when the rank does not say which rule produced it, find the first one that says
                    // the same thing: a filter-only rule for the item, or for a category match one
                    // carrying categories with matching filters.
                    var chosen = rank.Rule
                                 ?? rule.Acceptance.Rules.FirstOrDefault(x =>
                                     (x.Categories.Count == 0
                                      && ClassificationFilters.MatchesValidated(item!, x, facets) == true)
                                     || (rank.Match is AcceptanceMatch.Category or AcceptanceMatch.Ancestor
                                         && x.Categories.Count > 0
                                         && ClassificationFilters.MatchesValidated(item!, x, facets) == true));
                    // The rank's own category is preferred; otherwise the first category of the
                    // chosen rule that the item is a member of is used.
                    var category = rank.Category
                                   ?? (chosen is null ? null
                                       : chosen.Categories.FirstOrDefault(c => item!.Memberships.Any(m => m.Category == c)));
                    // Without a category the phrase is "takes anything" for an Any match and "its
                    // filters" for every other match.
                    var phrase = category is not null
                        ? "category " + Category(category)
                        : rank.Match == AcceptanceMatch.Any ? "takes anything" : "its filters";
                    var filters = chosen is null ? "" : RuleText.Short(chosen.Filters, open);
                    // Filters follow a category after " › " and otherwise after a space, and
                    // nothing is added when RuleText.Short gives an empty string.
                    if (filters.Length > 0) phrase += (category is not null ? " › " : " ") + filters;
                    // Generality counts how far the matched category sits above the item's own: 1
                    // gives ", 1 level above…" and 2 gives ", 2 levels above…".
                    if (rank.Generality > 0)
                        phrase += ", " + rank.Generality + " level" + (rank.Generality == 1 ? "" : "s") + " above the item's own category";
                    return phrase;
                }
            }
        }
    }
}
