using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers;

/// <summary>Decides one sorting run for the whole base.</summary>
public static class CleanupPlanner
{
    /// <summary>Largest number of receiving chests one run mirrors; the rest are ignored and counted.</summary>
    public const int MaximumChests = 512;

    /// <summary>Largest number of chests whose contents one run examines.</summary>
    public const int MaximumSources = 256;

    /// <summary>The source budget chosen when none is given.</summary>
    public const int DefaultSources = 64;

    /// <summary>Largest number of moves a single run performs; the rest are left and reported as a remainder.</summary>
    public const int MaximumMoves = 512;

    /// <summary>
    /// Plans one sorting run: sorts nothing, edits no inventory, refreshes no container. The evaluator belongs to
    /// the caller so its cache survives the whole run.
    /// </summary>
    public static CleanupPlan Plan(CleanupInput input, ChestRuleEvaluator? evaluator = null)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // Without a Timed callback no clock exists, and every lap below is skipped.
        if (input.Timed == null) return Plan(input, evaluator, null);
        var clock = new PlanClock();
        long wall = System.Diagnostics.Stopwatch.GetTimestamp();
        var plan = Plan(input, evaluator, clock);
        clock.Report(input.Timed, System.Diagnostics.Stopwatch.GetTimestamp() - wall);
        return plan;
    }

    internal sealed class PlanClock
    {
        internal long Facets, Evaluate, Rank, Azu, Takes, Sources;

        /// <summary>
        /// The end timestamp is returned so that consecutive laps can share one start without
        /// reading the clock again.
        /// </summary>
        internal static long Lap(ref long bucket, long since)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            bucket += now - since;
            return now;
        }

        internal void Report(Action<string, double> timed, long total)
        {
            double Ms(long ticks) => ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            timed("facets", Ms(Facets));
            timed("evaluate", Ms(Evaluate));
            timed("rank", Ms(Rank));
            timed("azu", Ms(Azu));
            timed("takes", Ms(Takes));
            timed("sources", Ms(Sources));
            // "other" is the wall time not covered by any bucket, so the reported figures add up
            // to the total.
            timed("other", Ms(total - Facets - Evaluate - Rank - Azu - Takes - Sources));
            timed("total", Ms(total));
        }
    }

    /// <summary>
    /// Route outcome shared between items with the same <see cref="RouteCache.Key"/>. Only the orderings are kept:
    /// per-instance checks — ownership, the Azu exclusion, the protected cells and the take inhibitor — still run
    /// for each container instance.
    /// </summary>
    internal sealed class RouteCache
    {
        private readonly Dictionary<string, IReadOnlyList<RankedDestination>> rows = new(StringComparer.Ordinal);

        internal bool TryGet(string key, out IReadOnlyList<RankedDestination> ranked) => rows.TryGetValue(key, out ranked!);

        internal void Set(string key, IReadOnlyList<RankedDestination> ranked) => rows[key] = ranked;

        private Dictionary<DestinationCandidate, CleanupChest>? chests;

        internal CleanupChest Chest(List<(CleanupChest Chest, DestinationCandidate Candidate)> ruled, DestinationCandidate candidate)
        {
            // The map is built from the first list passed and reused afterwards. That only holds
            // because one RouteCache serves a single run with a single ruled list.
            chests ??= ruled.ToDictionary(x => x.Candidate, x => x.Chest);
            return chests[candidate];
        }

        internal static string Key(string prefab, IReadOnlyList<FacetEvidence>? facets)
        {
            if (facets == null || facets.Count == 0) return prefab;
            var key = new StringBuilder(prefab);
            // Facets are sorted so their order never changes the key. '?' keeps unrecognized
            // evidence apart from recognized evidence with the same value.
            foreach (var facet in facets.OrderBy(x => x.Dimension, StringComparer.Ordinal).ThenBy(x => x.Value, StringComparer.Ordinal))
                key.Append('\u0001').Append(facet.Dimension).Append('=').Append(facet.Value).Append(facet.Recognized ? "" : "?");
            return key.ToString();
        }
    }

    private static CleanupPlan Plan(CleanupInput input, ChestRuleEvaluator? evaluator, PlanClock? clock)
    {
        var shared = new RouteCache();
        evaluator ??= new ChestRuleEvaluator();
        var taxonomy = input.Taxonomy;
        var answers = input.Answers;
        // The basis ties the plan to the taxonomy fingerprint and the answers generation it was
        // computed from.
        string basis = taxonomy.Fingerprint + ":" + answers.Generation;

        var moves = new List<CleanupMove>();
        var remainders = new List<CleanupRemainder>();

        // persisted categories missing from the current taxonomy leave every reference unanswered, so nothing is sorted
        if (!answers.CategoriesReady) return new CleanupPlan(basis, true, moves.AsReadOnly(), remainders.AsReadOnly(), 0);

        var considered = Considered(input.Chests, input.MaximumChests);
        int ignored = input.Chests.Count - considered.Count;

        // mirrors start as snapshots; on top of them sit the changes the run already planned
        var mirrors = considered.ToDictionary(x => x.Id, x => new TransferGrid(x.Inventory), StringComparer.Ordinal);
        var ruled = Receivers(considered, evaluator, taxonomy);
        long since = clock == null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
        var sources = Sources(considered, input, evaluator, ruled);
        if (clock != null) PlanClock.Lap(ref clock.Sources, since);
        var removedFrom = new HashSet<string>(StringComparer.Ordinal);

        foreach (var source in considered)
        {
            if (source.OptOut || source.Inventory.Stacks.Count == 0) continue;
            // ignored counts both the chests Considered dropped and non-empty chests left out of
            // the source budget. Opted-out and empty chests are not counted.
            if (!sources.Contains(source.Id)) { ignored++; continue; }
            var mirror = mirrors[source.Id];
            foreach (var stack in source.Inventory.Stacks)
            {
                var verdict = Assess(input, evaluator, ruled, source, stack, clock, shared);
                if (verdict.Kind == null) continue;

                var kind = verdict.Kind.Value;
                // With no item, no destinations and no stay, only unruled stacks are reported;
                // rejected stacks with nowhere to go are dropped without a remainder.
                if (verdict.Item == null && verdict.Destinations.Count == 0 && !verdict.Stays)
                {
                    if (kind == CleanupKind.Unruled)
                        remainders.Add(new CleanupRemainder(source.Id, stack.Handle, stack.Identity, stack.Quantity, RunReason.NoDestination));
                    continue;
                }
                if (verdict.Stays) continue;

                var usable = verdict.Destinations.Where(x => x.Gate == CleanupGate.Usable)
                    .Select(x => (x.Chest, x.Via)).ToList();
                // Destinations are in ranking order, so the best-ranked blocked destination
                // supplies the reason.
                var reason = verdict.Destinations.FirstOrDefault(x => x.Gate == CleanupGate.Blocked)?.Blocked;
                string? azuChest = verdict.Destinations.FirstOrDefault(x => x.Blocked == RunReason.AzuExcluded)?.Chest.Id;
                if (usable.Count == 0)
                {
                    var why = reason ?? RunReason.NoDestination;
                    // Resorts are never reported here. Rejected stacks are reported only when a
                    // destination was blocked for a stated reason.
                    if (kind != CleanupKind.Resort && (reason != null || kind == CleanupKind.Unruled))
                        remainders.Add(new CleanupRemainder(source.Id, stack.Handle, stack.Identity, stack.Quantity, why,
                            why == RunReason.AzuExcluded ? azuChest : null));
                    continue;
                }

                // Protection is checked only once a usable destination exists. Cells are indexed
                // row by row: width 8, X 3, Y 2 gives cell 19.
                if (stack.Protected || !stack.TransferSupported
                    || source.Inventory.ProtectedCells.Contains(stack.Y * source.Inventory.Width + stack.X))
                    { remainders.Add(new CleanupRemainder(source.Id, stack.Handle, stack.Identity, stack.Quantity, RunReason.Unsupported)); continue; }
                if (input.Held.Contains(stack.Handle))
                    { remainders.Add(new CleanupRemainder(source.Id, stack.Handle, stack.Identity, stack.Quantity, RunReason.Held)); continue; }

                int left = stack.Quantity;
                bool facetReserved = false;
                foreach (var (target, via) in usable)
                {
                    if (left == 0) break;
                    string? reservedFor = via switch
                    {
                        MoveRoute.MucRemove => source.Id,
                        MoveRoute.MucAdd => target.Id,
                        _ => null,
                    };
                    // A MUC move claims the chest id picked above, and each id takes at most one
                    // such move per run. A destination whose id is already claimed is skipped, not
                    // filled, and any leftover is reported as MucBusy instead of
                    // NoCapacity.
                    if (reservedFor != null && removedFrom.Contains(reservedFor)) { facetReserved = true; continue; }
                    var into = mirrors[target.Id];
                    while (left > 0 && moves.Count < MaximumMoves
                           && into.TryFind(stack.MergeKey, stack.MaximumStack, out int atX, out int atY,
                               out Guid? existing, out int room, out bool stacked))
                    {
                        // Each pass fills one slot. With 50 left and a slot that has room for 20,
                        // the move takes 20 and the next TryFind looks for a home for the
                        // remaining 30.
                        int amount = Math.Min(left, room);
                        into.Add(atX, atY, stack.MergeKey, stack.MaximumStack, amount);
                        // The source mirror shrinks by the same amount, so a later stack routed
                        // into this chest sees the room that was freed.
                        mirror.Remove(stack.X, stack.Y, amount);
                        moves.Add(new CleanupMove(source.Id, target.Id, stack.Handle, stack.Identity, amount,
                            atX, atY, existing, via, kind, stacked));
                        left -= amount;
                        // After the first move through a claimed id, the stack leaves this
                        // destination even if it has room left, so the rest of the stack tries the
                        // next usable destination.
                        if (reservedFor != null) { removedFrom.Add(reservedFor); break; }
                    }
                    // Once the budget is spent, every later stack that has a usable destination
                    // falls straight through and is reported as Budget.
                    if (moves.Count >= MaximumMoves) break;
                }
                if (left > 0)
                {
                    // a destination skipped for a reserved source may still have room for this item, so it is not
                    // reported as full
                    var about = moves.Count >= MaximumMoves ? RunReason.Budget
                        : facetReserved ? RunReason.MucBusy : RunReason.NoCapacity;
                    // resorts are only reported when the move budget ran out: their outcome is recomputed on every plan
                    if (kind != CleanupKind.Resort || about == RunReason.Budget)
                        remainders.Add(new CleanupRemainder(source.Id, stack.Handle, stack.Identity, left, about));
                }
            }
        }
        return new CleanupPlan(basis, false, moves.AsReadOnly(), remainders.AsReadOnly(), ignored);
    }

    /// <summary>
    /// Whether an item would now rank better in the destination chest than in its source chest. Both chests' own
    /// rules serve as candidates, so the tiered order still gates the comparison; an unconfigured or absent chest is
    /// not a destination.
    /// </summary>
    public static bool ResortStillBetter(ClassificationResult? item, string prefab, ChestRules? source, ChestRules? destination,
        IEnumerable<FacetEvidence>? facets, ClassificationTaxonomy taxonomy)
    {
        // A missing or unconfigured chest on either side always answers false.
        if (source?.State != ChestRuleState.Configured || destination?.State != ChestRuleState.Configured) return false;
        var eligible = new DestinationEligibility(true, true, true);
        var origin = new[] { new DestinationCandidate("source", source, eligible) };
        var received = new[] { new DestinationCandidate("destination", destination, eligible) };
        var evidence = facets?.ToArray();

        var better = (item == null
            ? DestinationRouting.ExactOnly(prefab, origin).FirstOrDefault()
            : DestinationRouting.Rank(item, prefab, origin, evidence, taxonomy).FirstOrDefault())!;
        var newBetter = (item == null
            ? DestinationRouting.ExactOnly(prefab, received).FirstOrDefault()
            : DestinationRouting.Rank(item, prefab, received, evidence, taxonomy).FirstOrDefault())!;
        // If either chest does not rank the item, the answer is false. Ties are not better.
        return better != null && newBetter != null && Better(newBetter, better);
    }

    /// <summary>Whether a candidate destination ranks above the current one: non-overflow first, then priority, match and generality.</summary>
    public static bool Better(RankedDestination candidate, RankedDestination current)
    {
        // Bools compare false before true, so a non-overflow candidate beats an overflow current.
        // Next, a larger Priority wins, then a larger Match.
        int order = Compare(current.Candidate.Rules.Overflow, candidate.Candidate.Rules.Overflow);
        if (order != 0) return order > 0;
        order = Compare(candidate.Candidate.Rules.Priority, current.Candidate.Rules.Priority);
        if (order != 0) return order > 0;
        order = Compare((int)candidate.Match, (int)current.Match);
        if (order != 0) return order > 0;
        // Lower generality wins. A full tie returns false, so an equal row never displaces the
        // current one.
        return Compare(current.Generality, candidate.Generality) > 0;
    }

    internal static List<(CleanupChest Chest, DestinationCandidate Candidate)> Receivers(
        IEnumerable<CleanupChest> chests, ChestRuleEvaluator evaluator, ClassificationTaxonomy taxonomy)
    {
        var list = new List<(CleanupChest, DestinationCandidate)>();
        foreach (var chest in chests)
        {
            var candidate = StoreOrder.Candidate(chest.Id, chest.RulePayload, evaluator, taxonomy);
            // A chest without a candidate cannot receive, but it can still be a source.
            if (candidate != null) list.Add((chest, candidate));
        }
        return list;
    }

    /// <summary>
    /// Picks the nearest chests, breaking ties by id, and never more than MaximumChests even if the
    /// caller asks for more. The final sort by id makes processing order independent of distance.
    /// </summary>
    internal static List<CleanupChest> Considered(IEnumerable<CleanupChest> chests, int limit = MaximumChests) =>
        chests.OrderBy(x => x.Distance).ThenBy(x => x.Id, StringComparer.Ordinal).Take(Math.Min(limit, MaximumChests))
            .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();

    internal static HashSet<string> Sources(IEnumerable<CleanupChest> considered, CleanupInput input,
                                           ChestRuleEvaluator evaluator, List<(CleanupChest Chest, DestinationCandidate Candidate)> ruled)
    {
        var candidates = considered.Where(x => !x.OptOut && x.Inventory.Stacks.Count != 0)
            .OrderBy(x => x.Distance).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
        int limit = input.MaximumSources;
        // Within budget every non-empty, non-opted-out chest is a source, and no rule is
        // evaluated.
        if (candidates.Count <= limit)
            return new HashSet<string>(candidates.Select(x => x.Id), StringComparer.Ordinal);

        var taxonomy = input.Taxonomy;
        var answers = input.Answers;
        // the prefabs the player has rules for: a chest holding only unwanted items gains nothing from a sorting run
        var wanted = new Dictionary<string, bool>(StringComparer.Ordinal);
        bool Wanted(string prefab)
        {
            if (wanted.TryGetValue(prefab, out var known)) return known;
            known = false;
            foreach (var (chest, _) in ruled)
            {
                // The answer is cached per prefab for the rest of this call. It is evaluated
                // without instance facets.
                if (ContainerFilter.Narrow(evaluator.Evaluate(chest.RulePayload, prefab, taxonomy, answers), chest.Filter, prefab) == ChestRuleDecision.Accept)
                {
                    known = true;
                    break;
                }
            }
            wanted.Add(prefab, known);
            return known;
        }

        bool Work(CleanupChest chest)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var stack in chest.Inventory.Stacks)
            {
                string prefab = stack.Identity.Prefab;
                if (!seen.Add(prefab)) continue;
                var decision = ContainerFilter.Narrow(evaluator.Evaluate(chest.RulePayload, prefab, taxonomy, answers), chest.Filter, prefab);
                // Only items the chest's own rules accept or reject can move, so other decisions
                // give no reason to prefer the chest.
                if (decision is not (ChestRuleDecision.Accept or ChestRuleDecision.Reject)) continue;
                if (Wanted(prefab)) return true;
            }
            return false;
        }

        var chosen = new HashSet<string>(StringComparer.Ordinal);
        var stale = new List<CleanupChest>();
        foreach (var chest in candidates)
        {
            // Chests are taken nearest first. Once the budget is full, the remaining chests are
            // not even examined.
            if (chosen.Count == limit) break;
            if (Work(chest)) chosen.Add(chest.Id);
            else stale.Add(chest);
        }
        // a chest holding something the player wants is never left behind for one that does not, however empty it is
        foreach (var chest in stale)
        {
            if (chosen.Count == limit) break;
            chosen.Add(chest.Id);
        }
        return chosen;
    }

    internal static Assessment Assess(CleanupInput input, ChestRuleEvaluator evaluator,
                                      List<(CleanupChest Chest, DestinationCandidate Candidate)> ruled,
                                      CleanupChest source, TransferStack stack, PlanClock? clock = null,
                                      RouteCache? routes = null)
    {
        var taxonomy = input.Taxonomy;
        var answers = input.Answers;
        string prefab = stack.Identity.Prefab;

        // the instance facets bend the verdict but never the category
        long since = clock == null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
        var facets = input.InstanceFacets?.Invoke(stack);
        if (clock != null) since = PlanClock.Lap(ref clock.Facets, since);

        var result = new Assessment
        {
            Decision = ContainerFilter.Narrow(evaluator.Evaluate(source.RulePayload, prefab, taxonomy, answers, facets), source.Filter, prefab),
        };
        if (clock != null) PlanClock.Lap(ref clock.Evaluate, since);
        // Any other decision leaves Kind null, and Plan skips the stack without a remainder.
        result.Kind = result.Decision switch
        {
            ChestRuleDecision.Reject => CleanupKind.Rejected,
            ChestRuleDecision.NoRule => CleanupKind.Unruled,
            ChestRuleDecision.Accept => CleanupKind.Resort,
            _ => null,
        };
        if (result.Kind == null) return result;

        var item = result.Item = answers.Resolve(prefab);

        if (item == null)
        {
            // an item the answers cannot resolve is routed only to chests naming it exactly; a resort first needs its
            // current chest to name it, or it stays where it is
            if (result.Kind == CleanupKind.Resort)
            {
                // When the source has no rules candidate, the default tuple yields a null
                // candidate and the resort stays put.
                var exact = ruled.FirstOrDefault(x => x.Chest == source).Candidate;
                long started = clock == null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
                result.Current = exact == null ? null
                    : DestinationRouting.ExactOnly(prefab, [exact]).FirstOrDefault();
                if (clock != null) PlanClock.Lap(ref clock.Rank, started);
                if (result.Current == null) { result.Stays = true; return result; }
            }
            long began = clock == null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            // The exact-only ranking ignores facets and takes an "exact" prefix, so it never
            // shares a cache row with the ranked routes of the same prefab.
            var fallback = OrderRoutes(OrderRoutes(routes,
                RouteCache.Key("exact\x01" + prefab, null),
                () => DestinationRouting.ExactOnly(prefab, ruled.Select(x => x.Candidate))),
                source, ruled,
                () => DestinationRouting.ExactOnly(prefab, ruled.Where(x => x.Chest != source).Select(x => x.Candidate)));
            if (clock != null) PlanClock.Lap(ref clock.Rank, began);
            foreach (var row in fallback)
                Route(input, evaluator, ruled, source, result, stack, prefab, row, taxonomy, answers, facets, clock, routes);
            return result;
        }

        if (result.Kind == CleanupKind.Resort)
        {
            var current = ruled.FirstOrDefault(x => x.Chest == source).Candidate;
            long begin = clock == null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            result.Current = current == null ? null
                : DestinationRouting.Rank(item, prefab, [current], facets, taxonomy, input.CategorySize).FirstOrDefault();
            if (clock != null) PlanClock.Lap(ref clock.Rank, begin);
            if (result.Current == null) { result.Stays = true; return result; }
        }
        long start = clock == null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
        var rows = OrderRoutes(OrderRoutes(routes, RouteCache.Key(prefab, facets),
            () => DestinationRouting.Rank(item, prefab, ruled.Select(x => x.Candidate), facets, taxonomy, input.CategorySize)),
            source, ruled,
            () => DestinationRouting.Rank(item, prefab, ruled.Where(x => x.Chest != source).Select(x => x.Candidate), facets, taxonomy, input.CategorySize));
        if (clock != null) PlanClock.Lap(ref clock.Rank, start);
        foreach (var row in rows) Route(input, evaluator, ruled, source, result, stack, prefab, row, taxonomy, answers, facets, clock, routes);
        return result;
    }

    /// <summary>Routes computed once per key and reused for every item sharing that key this run.</summary>
    private static IReadOnlyList<RankedDestination>? OrderRoutes(RouteCache? routes, string key,
        Func<IReadOnlyList<RankedDestination>> rankAll)
    {
        if (routes == null) return null;
        // rankAll runs only on the first miss for a key. CategorySize is not part of the key
        // because it is fixed for the run.
        if (!routes.TryGet(key, out var all)) routes.Set(key, all = rankAll());
        return all;
    }

    /// <summary>
    /// The cached full ranking, minus this source chest. Every candidate is already in the ordering, so excluding the
    /// source cannot change where anywhere else ranks; if the source is not one of them the full ranking is the answer.
    /// </summary>
    private static IEnumerable<RankedDestination> OrderRoutes(IReadOnlyList<RankedDestination>? all, CleanupChest source,
        List<(CleanupChest Chest, DestinationCandidate Candidate)> ruled, Func<IReadOnlyList<RankedDestination>> rankOthers)
    {
        // Without a cache, the ranking is computed directly over every chest except the source.
        if (all == null) return rankOthers();
        var own = ruled.FirstOrDefault(x => x.Chest == source).Candidate;
        return own == null ? all : all.Where(x => x.Candidate != own);
    }

    private static void Route(CleanupInput input, ChestRuleEvaluator evaluator, List<(CleanupChest Chest, DestinationCandidate Candidate)> ruled,
                             CleanupChest source, Assessment result, TransferStack stack, string prefab,
                             RankedDestination row, ClassificationTaxonomy taxonomy,
                             ICategoryAnswers answers, IReadOnlyList<FacetEvidence>? facetEvidence = null,
                             PlanClock? clock = null, RouteCache? routes = null)
    {
        // Existing-item fallback rows add no destination entry at all, so they are neither usable
        // nor reported.
        if (row.ExistingItemFallback) return;

        var chest = routes != null ? routes.Chest(ruled, row.Candidate) : ruled.First(x => x.Candidate == row.Candidate).Chest;
        // For a resort, a destination must strictly outrank the row the item already has in its
        // own chest.
        if (result.Current != null && !Better(row, result.Current))
            { result.Destinations.Add(new(chest, row, CleanupGate.NotBetter)); return; }

        long since = clock == null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
        // The destination's rules are evaluated without its filter, which is checked on its own
        // below so the two refusals stay distinct gates.
        bool accepts = evaluator.Evaluate(chest.RulePayload, prefab, taxonomy, answers, facetEvidence) == ChestRuleDecision.Accept;
        if (clock != null) since = PlanClock.Lap(ref clock.Evaluate, since);
        if (!accepts)
            { result.Destinations.Add(new(chest, row, CleanupGate.RuleMismatch)); return; }

        if (ContainerFilter.Refuses(chest.Filter, prefab))
            { result.Destinations.Add(new(chest, row, CleanupGate.Refused)); return; }

        // the caller may rule out a receiving chest for this item
        bool allowed = input.AzuAllows == null || input.AzuAllows(chest.Id, stack.Identity);
        // This lap measures from after the rule evaluation, so it includes the filter check.
        if (clock != null && input.AzuAllows != null) PlanClock.Lap(ref clock.Azu, since);
        if (!allowed)
            { result.Destinations.Add(new(chest, row, CleanupGate.Blocked, MoveRoute.Direct, RunReason.AzuExcluded)); return; }

        if (source.LocallyOwned && chest.LocallyOwned)
            { Admit(input, source, chest, result, stack, row, MoveRoute.Direct, clock); return; }

        if (!source.LocallyOwned && !chest.LocallyOwned)
            { result.Destinations.Add(new(chest, row, CleanupGate.Blocked, MoveRoute.Direct, RunReason.BothRemote)); return; }

        if (!input.MucAvailable)
            { result.Destinations.Add(new(chest, row, CleanupGate.Blocked, MoveRoute.Direct, RunReason.OtherOwnerNoMuc)); return; }

        // the chest the local player does not own decides whether the move can go through its owner
        var owner = source.LocallyOwned ? chest : source;
        // A non-null reason means the owner's MUC state rules the move out.
        var skip = OwnerMucStates.Skip(owner.OwnerMuc);
        if (skip != null)
            { result.Destinations.Add(new(chest, row, CleanupGate.Blocked, MoveRoute.Direct, skip)); return; }

        // MucAdd is used when the source is local and the receiver is not; MucRemove is used the
        // other way round.
        Admit(input, source, chest, result, stack, row, source.LocallyOwned ? MoveRoute.MucAdd : MoveRoute.MucRemove, clock);
    }

    private static void Admit(CleanupInput input, CleanupChest source, CleanupChest chest, Assessment result,
                              TransferStack stack, RankedDestination row, MoveRoute via, PlanClock? clock)
    {
        long began = clock == null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
        // The check sees the chest's snapshot inventory, not its mirror, so moves planned earlier
        // in the run are not considered.
        bool refused = input.TakesCheck.Refuses(chest.Id, chest.Inventory, stack);
        // The lap is recorded only when Takes is set; otherwise the time falls into "other".
        if (clock != null && input.Takes != null) PlanClock.Lap(ref clock.Takes, began);
        result.Destinations.Add(refused
            ? new(chest, row, CleanupGate.Refused)
            : new(chest, row, CleanupGate.Usable, via));
    }

    /// <summary>
    /// Via matters only for a Usable gate, and Blocked is set only for a Blocked gate.
    /// </summary>
    internal sealed class Destination(CleanupChest chest, RankedDestination ranked, CleanupGate gate,
                                      MoveRoute via = MoveRoute.Direct, RunReason? blocked = null)
    {
        internal readonly CleanupChest Chest = chest;
        internal readonly RankedDestination Ranked = ranked;
        internal readonly CleanupGate Gate = gate;
        internal readonly MoveRoute Via = via;
        internal readonly RunReason? Blocked = blocked;
    }

    /// <summary>How one stack is judged against its chest's rules, and where it could go.</summary>
    internal sealed class Assessment
    {
        internal ChestRuleDecision Decision;
        internal CleanupKind? Kind;
        internal ClassificationResult? Item;
        /// <summary>
        /// Stays is set when a resort's own chest does not rank the item; Current then stays null.
        /// </summary>
        internal bool Stays;
        internal RankedDestination? Current;
        internal List<Destination> Destinations = [];
    }

    internal static int Compare<T>(T a, T b) where T : IComparable<T> => a.CompareTo(b);
}
