/*
 * Builds a cleanup plan that moves stacks out of nearby chests into chests whose rules rank them
 * better. Plan keeps only the nearest chests, picks the nearest non-empty sources among them, and
 * turns every considered chest with rules into a receiver. For each source stack, Assess sets the
 * kind from the source's own rule decision (rejected, unruled or re-sort) and gives every ranked
 * receiver a gate. Plan then fills the usable receivers slot by slot through per-chest
 * TransferGrid objects that all sources share, so earlier moves use up capacity. Any quantity that
 * cannot move becomes a remainder with a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers;

public static class CleanupPlanner
{
    /// <summary>
    /// Only this many nearest chests are considered; chests beyond it count toward the plan's
    /// skipped total.
    /// </summary>
    public const int MaximumChests = 256;
    /// <summary>
    /// Cap on how many chests may give up stacks in one plan.
    /// </summary>
    public const int MaximumSources = 64;
    /// <summary>
    /// Once this many moves exist, each later stack that has a usable receiver gets a Budget
    /// remainder instead of moves.
    /// </summary>
    public const int MaximumMoves = 512;

    public static CleanupPlan Plan(CleanupInput input, ChestRuleEvaluator? evaluator = null)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        // A fresh evaluator is built for each call when none is passed in.
        evaluator ??= new ChestRuleEvaluator(MaximumChests, 65_536);
        var taxonomy = input.Taxonomy;
        var answers = input.Answers;
        // Ties the plan to the taxonomy and the answer generation; for example, fingerprint "T1"
        // with generation 4 gives "T1:4".
        var fingerprint = taxonomy.Fingerprint + ":" + answers.Generation.ToString();
        var moves = new List<CleanupMove>();
        var remainders = new List<CleanupRemainder>();
        // Until categories are ready nothing is assessed: the plan carries the true flag, no moves
        // or remainders, and a skipped count of zero.
        if (!answers.CategoriesReady) return new CleanupPlan(fingerprint, true, moves.AsReadOnly(), remainders.AsReadOnly(), 0);

        var considered = Considered(input.Chests);
        // Chests cut by the Considered cap count as skipped; for example, 300 input chests give
        // 256 considered and a starting skipped count of 44.
        var skipped = input.Chests.Count - considered.Count;
        var sources = Sources(considered);
        // Grids are keyed by ordinal id and shared by all sources, so room used by one move is
        // gone for the rest of the plan; duplicate ids make ToDictionary throw.
        var byId = considered.ToDictionary(
            x => x.Id,
            x => new TransferGrid(x.Inventory, true),
            StringComparer.Ordinal);
        var ruled = Receivers(considered, evaluator, taxonomy);
        // Holds the MUC keys already spent by a move in this plan: the source id for MucRemove
        // routes and the destination id for MucAdd routes.
        var mucTargets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in considered)
        {
            if (source.OptOut || source.Inventory.Stacks.Count == 0) continue;
            // Non-empty, non-opt-out chests outside the MaximumSources nearest are counted as
            // skipped rather than emptied.
            if (!sources.Contains(source.Id)) { skipped++; continue; }
            var grid = byId[source.Id];
            foreach (var stack in source.Inventory.Stacks)
            {
                var assessment = Assess(input, evaluator, ruled, source, stack);
                // A null kind means the source's decision was none of reject, no rule or accept,
                // so the stack is left out of the plan.
                if (assessment.Kind is not { } kind) continue;
                // With no classification, no exact-name receiver and no stay, only unruled stacks
                // are reported; rejected and re-sort stacks are dropped without a remainder.
                if (assessment.Item is null && assessment.Destinations.Count == 0
                    && !assessment.Stays)
                {
                    if (kind == CleanupKind.Unruled)
                        remainders.Add(new CleanupRemainder(
                            source.Id,
                            stack.Handle,
                            stack.Identity,
                            stack.Quantity,
                            CleanupReason.NoDestination));
                    continue;
                }
                if (assessment.Stays) continue;
                // Usable receivers keep the ranking order from Assess, so the best-ranked one is
                // filled first.
                var ordered = assessment.Destinations
                    .Where(x => x.Gate == CleanupGate.Usable)
                    .Select(x => (x.Chest, x.Via))
                    .ToList();
                // The first blocked receiver in rank order supplies the reason; ranks A BothRemote
                // then B AzuExcluded give BothRemote, and then no Azu chest id is attached.
                var gate = assessment.Destinations.FirstOrDefault(x => x.Gate == CleanupGate.Blocked)?.Blocked;
                var azu = assessment.Destinations.FirstOrDefault(x =>
                    x.Blocked == CleanupReason.AzuExcluded)?.Chest.Id;
                if (ordered.Count == 0)
                {
                    var reason = gate ?? CleanupReason.NoDestination;
                    // Re-sort stacks never report here, and rejected stacks report only when some
                    // receiver was blocked; unruled stacks always report, with NoDestination when
                    // nothing was blocked.
                    if (kind != CleanupKind.Resort && (gate is not null || kind == CleanupKind.Unruled))
                        remainders.Add(new CleanupRemainder(
                            source.Id,
                            stack.Handle,
                            stack.Identity,
                            stack.Quantity,
                            reason,
                            reason == CleanupReason.AzuExcluded ? azu : null));
                    continue;
                }
                // These checks run only once a usable receiver exists. Protected cells are indexed
                // row by row, so width 8, x 3, y 2 gives cell 19.
                if (stack.Protected || !stack.TransferSupported
                    || source.Inventory.ProtectedCells.Contains(stack.Y * source.Inventory.Width + stack.X))
                {
                    remainders.Add(new CleanupRemainder(source.Id, stack.Handle, stack.Identity, stack.Quantity, CleanupReason.Unsupported));
                    continue;
                }
                // A stack whose handle is held stays where it is and gets a Held remainder.
                if (input.Held.Contains(stack.Handle))
                {
                    remainders.Add(new CleanupRemainder(source.Id, stack.Handle, stack.Identity, stack.Quantity, CleanupReason.Held));
                    continue;
                }
                var left = stack.Quantity;
                var usedMuc = false;
                foreach (var destination in ordered)
                {
                    if (left == 0) break;
                    // A MUC membership is committed once, by the first move
                    // that needs it.
                    var mucKey = destination.Via switch
                    {
                        CleanupRoute.MucRemove => source.Id,
                        CleanupRoute.MucAdd => destination.Chest.Id,
                        _ => null
                    };
                    // A destination whose MUC key is already spent is skipped whole, and the stack
                    // is marked so any leftover reports MucUnavailable.
                    if (mucKey is not null && mucTargets.Contains(mucKey)) { usedMuc = true; }
                    else
                    {
                        var targetGrid = byId[destination.Chest.Id];
                    // Each TryFind reports a slot with free capacity for the merge key. The loop
                    // stops when the stack is placed, the budget is reached or no slot is left.
                    while (
                        left > 0
                        && moves.Count < MaximumMoves
                        && targetGrid.TryFind(
                                stack.MergeKey,
                                stack.MaximumStack,
                                out var slotX,
                                out var slotY,
                                out var residents,
                                out var capacity,
                                out var sourceResident))
                    {
                        // For example, 50 left with 20 free gives a move of 20 and leaves 30 for
                        // the next slot.
                        var quantity = Math.Min(left, capacity);
                        targetGrid.Add(slotX, slotY, stack.MergeKey, stack.MaximumStack, quantity);
                        // Both grids are updated so later stacks and sources see the new contents.
                        grid.Remove(stack.X, stack.Y, quantity);
                        moves.Add(new CleanupMove(source.Id, destination.Chest.Id, stack.Handle, stack.Identity, quantity, slotX, slotY, residents, destination.Via, kind, sourceResident));
                        left -= quantity;
                        // A MUC route allows one move per key across the whole plan, so the first
                        // move commits the key and any rest goes to the next destination.
                        if (mucKey is not null) { mucTargets.Add(mucKey); break; }
                    }
                    }
                    if (left == 0) break;
                    if (moves.Count >= MaximumMoves) break;
                }
                if (left > 0)
                {
                    // Budget takes precedence; MucUnavailable needs a destination skipped for a
                    // spent key; otherwise the receivers ran out of room.
                    var reason = moves.Count >= MaximumMoves ? CleanupReason.Budget
                        : usedMuc ? CleanupReason.MucUnavailable
                        : CleanupReason.NoCapacity;
                    // Re-sort leftovers are dropped quietly unless the budget stopped them.
                    if (kind != CleanupKind.Resort || reason == CleanupReason.Budget)
                        remainders.Add(new CleanupRemainder(source.Id, stack.Handle, stack.Identity, left, reason));
                }
            }
        }
        // Skipped counts chests cut by the cap and sources left unserved; opt-out and empty chests
        // are not counted.
        return new CleanupPlan(fingerprint, false, moves.AsReadOnly(), remainders.AsReadOnly(), skipped);
    }

    // Whether the destination's rules rank the item strictly above the
    // source's rules.
    public static bool ResortStillBetter(
        ClassificationResult? item,
        string prefab,
        ChestRules? source,
        ChestRules? destination,
        IEnumerable<FacetEvidence>? facets,
        ClassificationTaxonomy taxonomy)
    {
        // Missing or unconfigured rules on either side mean no improvement.
        if (source is null || destination is null
            || source.State != ChestRuleState.Configured
            || destination.State != ChestRuleState.Configured) return false;
        // Both sides get the same eligibility, so only their rules decide the ranking.
        var permissive = new DestinationEligibility(true, true, true);
        var sourceCandidate = new DestinationCandidate(
            "source", source, permissive);
        var destinationCandidate = new DestinationCandidate(
            "destination", destination, permissive);
        var facetArray = facets?.ToArray();
        // Each side is ranked alone, and an unclassified item falls back to matching by exact
        // name.
        var sourceRank = item is null
            ? DestinationRouting.ExactOnly(prefab, [sourceCandidate]).FirstOrDefault()
            : DestinationRouting.Rank(item, prefab, [sourceCandidate], facetArray, taxonomy).FirstOrDefault();
        var destinationRank = item is null
            ? DestinationRouting.ExactOnly(prefab, [destinationCandidate]).FirstOrDefault()
            : DestinationRouting.Rank(item, prefab, [destinationCandidate], facetArray, taxonomy).FirstOrDefault();
        // If either side fails to rank the item, the result is false.
        return sourceRank is not null && destinationRank is not null
            && Better(destinationRank, sourceRank);
    }

    /// <summary>
    /// A strict ordering, tested in turn: lower Overflow, then higher Priority, then higher Match,
    /// then lower Generality. Equal overflow with priorities 3 against 2 returns true, and full
    /// equality returns false, so a tie never moves a stack.
    /// </summary>
    public static bool Better(RankedDestination candidate, RankedDestination current)
    {
        var overflow = current.Candidate.Rules.Overflow.CompareTo(candidate.Candidate.Rules.Overflow);
        if (overflow != 0) return overflow > 0;
        var priority = candidate.Candidate.Rules.Priority.CompareTo(current.Candidate.Rules.Priority);
        if (priority != 0) return priority > 0;
        var match = candidate.Match.CompareTo(current.Match);
        return match != 0 ? match > 0
            : current.Generality.CompareTo(candidate.Generality) > 0;
    }

    // Every configured chest may RECEIVE, whatever the source is: source
    // exclusion applies to where stacks may LEAVE, not where they fit.
    internal static List<(CleanupChest Chest, DestinationCandidate Candidate)> Receivers(
        IEnumerable<CleanupChest> chests,
        ChestRuleEvaluator evaluator,
        ClassificationTaxonomy taxonomy)
    {
        var result = new List<(CleanupChest, DestinationCandidate)>();
        foreach (var chest in chests)
        {
            // Chests whose payload yields no candidate cannot receive. Source chests stay in the
            // list because Assess finds their own rules here by reference.
            var candidate = StoreOrder.Candidate(chest.Id, chest.RulePayload, evaluator, taxonomy);
            if (candidate is not null) result.Add((chest, candidate));
        }
        return result;
    }

    // The nearest chests up to the cap, in id order.
    internal static List<CleanupChest> Considered(IEnumerable<CleanupChest> chests) => chests
        .OrderBy(x => x.Distance).ThenBy(x => x.Id, StringComparer.Ordinal)
        .Take(MaximumChests).OrderBy(x => x.Id, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Picks the MaximumSources nearest chests that are not opted out and hold stacks, with ties
    /// broken by ordinal id; Plan still walks the sources in id order.
    /// </summary>
    internal static HashSet<string> Sources(IEnumerable<CleanupChest> considered) => considered
        .Where(x => !x.OptOut && x.Inventory.Stacks.Count != 0)
        .OrderBy(x => x.Distance).ThenBy(x => x.Id, StringComparer.Ordinal)
        .Take(MaximumSources).Select(x => x.Id).ToHashSet(StringComparer.Ordinal);

    internal static int Compare<T>(T left, T right) where T : IComparable<T> => left.CompareTo(right);

    /// <summary>
    /// One ranked receiver with its gate. Via stays Direct unless MUC is needed, and Blocked holds
    /// a reason only for the Blocked gate.
    /// </summary>
    internal sealed record Destination(
        CleanupChest Chest,
        RankedDestination Ranked,
        CleanupGate Gate,
        CleanupRoute Via = CleanupRoute.Direct,
        CleanupReason? Blocked = null);

    /// <summary>
    /// Per-stack result of Assess. Current is the source's own rank for re-sort stacks, Stays marks
    /// a re-sort stack its own rules do not rank, and Destinations keeps each non-fallback receiver
    /// in rank order.
    /// </summary>
    internal sealed class Assessment
    {
        public ChestRuleDecision Decision;
        public CleanupKind? Kind;
        public ClassificationResult? Item;
        public bool Stays;
        public RankedDestination? Current;
        public List<Destination> Destinations = new();
    }

    internal static Assessment Assess(
        CleanupInput input,
        ChestRuleEvaluator evaluator,
        List<(CleanupChest Chest, DestinationCandidate Candidate)> ruled,
        CleanupChest source,
        TransferStack stack)
    {
        var taxonomy = input.Taxonomy;
        var answers = input.Answers;
        var prefab = stack.Identity.Prefab;
        // Instance facets are optional and stay null when no provider is set.
        var facets = input.InstanceFacets?.Invoke(stack);
        var result = new Assessment
        {
            Decision = evaluator.Evaluate(source.RulePayload, prefab, taxonomy, answers, facets),
        };
        // Reject maps to Rejected, no rule to Unruled and accept to Resort; any other decision
        // leaves Kind null, and Assess returns early.
        result.Kind = result.Decision switch
        {
            ChestRuleDecision.Reject => CleanupKind.Rejected,
            ChestRuleDecision.NoRule => CleanupKind.Unruled,
            ChestRuleDecision.Accept => CleanupKind.Resort,
            _ => null
        };
        var kind = result.Kind;
        if (kind is null) return result;
        var item = result.Item = answers.Resolve(prefab);

        // An unclassified item can only be routed by its exact name.
        if (item is null)
        {
            if (kind == CleanupKind.Resort)
            {
                // The source is found by reference; if it has no candidate, the default tuple
                // gives a null Candidate.
                var sameKind = ruled.FirstOrDefault(x => ReferenceEquals(x.Chest, source)).Candidate;
                result.Current = sameKind is null ? null
                    : DestinationRouting.ExactOnly(prefab, [sameKind]).FirstOrDefault();
                // A re-sort item that its own chest cannot match even by name stays put.
                if (result.Current is null)
                {
                    result.Stays = true;
                    return result;
                }
            }
            // The source itself is left out of the receivers.
            foreach (var row in DestinationRouting.ExactOnly(prefab, ruled
                .Where(x => !ReferenceEquals(x.Chest, source)).Select(x => x.Candidate)))
                Evaluate(row);
            return result;
        }

        // Kind is decided by the source's own rules BEFORE any improvement
        // comparison.
        if (kind == CleanupKind.Resort)
        {
            var sameKind = ruled.FirstOrDefault(x => ReferenceEquals(x.Chest, source)).Candidate;
            // The source's own rank here is computed without CategorySize, unlike the receiver
            // ranking below.
            result.Current = sameKind is null ? null
                : DestinationRouting.Rank(
                    item,
                    prefab,
                    [sameKind],
                    facets,
                    taxonomy).FirstOrDefault();
            if (result.Current is null)
            {
                result.Stays = true;
                return result;
            }
        }

        // Only candidates other than the source are ranked, and the category size is passed in as
        // well.
        foreach (var row in DestinationRouting.Rank(
            item,
            prefab,
            ruled.Where(x => !ReferenceEquals(x.Chest, source)).Select(x => x.Candidate),
            facets,
            taxonomy,
            input.CategorySize))
            Evaluate(row);
        return result;

        void Evaluate(RankedDestination row)
        {
            // Fallback rows never receive.
            if (row.ExistingItemFallback) return;
            // Every row comes from a ruled candidate, so this reference lookup finds its chest.
            var chest = ruled.First(x => ReferenceEquals(x.Candidate, row.Candidate)).Chest;
            // The store-order guarantee is ABSOLUTE for Re-sort: any
            // receiver not STRICTLY better than the source rule chest keeps
            // the stack where it is.
            if (result.Current is not null && !Better(row, result.Current))
            {
                // Current is set only for re-sort stacks, so rejected and unruled stacks never
                // meet this gate.
                result.Destinations.Add(new Destination(chest, row, CleanupGate.NotBetter));
                return;
            }
            // The target must still accept under ITS OWN current rules.
            if (evaluator.Evaluate(chest.RulePayload, prefab, taxonomy, answers, facets)
                    != ChestRuleDecision.Accept)
            {
                result.Destinations.Add(new Destination(chest, row, CleanupGate.RuleMismatch));
                return;
            }
            // Per-(chest, instance) Azu exclusion: a listed instance never
            // selects that destination; the stack then waits with
            // AzuExcluded as the reason.
            if (input.AzuAllows is not null && !input.AzuAllows(chest.Id, stack.Identity))
            {
                result.Destinations.Add(new Destination(
                    chest, row, CleanupGate.Blocked, Blocked: CleanupReason.AzuExcluded));
                return;
            }
            // Ownership decides the route: local to local moves directly, remote to remote is
            // blocked, and mixed ownership needs MUC.
            if (source.LocallyOwned && chest.LocallyOwned)
            {
                result.Destinations.Add(new Destination(chest, row, CleanupGate.Usable));
                return;
            }
            if (!source.LocallyOwned && !chest.LocallyOwned)
            {
                result.Destinations.Add(new Destination(
                    chest, row, CleanupGate.Blocked, Blocked: CleanupReason.BothRemote));
                return;
            }
            // With mixed ownership and no MUC, the receiver is blocked.
            if (!input.MucAvailable)
            {
                result.Destinations.Add(new Destination(
                    chest, row, CleanupGate.Blocked,
                    Blocked: CleanupReason.OtherOwnerNoMuc));
                return;
            }
            // A local source adds MUC on the remote destination, and a remote source removes it
            // from itself, which is why Plan keys these routes by destination id and source id.
            result.Destinations.Add(new Destination(
                chest,
                row,
                CleanupGate.Usable,
                source.LocallyOwned
                    ? CleanupRoute.MucAdd
                    : CleanupRoute.MucRemove,
                Blocked: null));
        }
    }
}
