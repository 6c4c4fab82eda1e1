using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers
{
    /// One reachable chest plus its rule payload.
    public sealed class StashChest
    {
        public StashChest(string id, string rulePayload,
            TransferInventorySnapshot inventory, bool locallyOwned,
            OwnerMucState ownerMuc = OwnerMucState.Usable,
            ContainerFilter filter = null)
        {
            Filter = filter;
            // The id is canonicalized here, so StashInput's duplicate check compares canonical
            // ids.
            Id = TransferCanonical.Text(id, 256, false);
            RulePayload = rulePayload ?? throw new ArgumentNullException(nameof(rulePayload));
            Inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            LocallyOwned = locallyOwned;
            OwnerMuc = ownerMuc;
        }
        public string Id { get; }
        public string RulePayload { get; }
        public TransferInventorySnapshot Inventory { get; }
        public bool LocallyOwned { get; }
        public OwnerMucState OwnerMuc { get; }
        /// Advisory prefab restriction, enforced by the planner on every tier; a
        /// refused prefab is never routed into this chest.
        public ContainerFilter Filter { get; }
    }

    public sealed class StashInput
    {
        /// <summary>
        /// Rejects a null chest, duplicate chest ids, and any two inventories sharing one id, the
        /// player's included. A null held list means nothing is held. A null Only means every stack
        /// is considered; an empty Only means none is.
        /// </summary>
        public StashInput(ClassificationTaxonomy taxonomy, ICategoryAnswers answers,
            TransferInventorySnapshot player, IEnumerable<StashChest> chests,
            Func<string, int> categorySize = null, bool mucAvailable = false,
            IEnumerable<Guid> held = null, IEnumerable<Guid> only = null,
            Func<TransferStack, IReadOnlyList<FacetEvidence>> instanceFacets = null,
            bool azuStores = false,
            Func<string, TransferItemIdentity, bool> azuAllows = null,
            Func<string, TransferStack, bool> takes = null,
            CategoryWaitState categoriesWait = CategoryWaitState.Loading)
        {
            InstanceFacets = instanceFacets;
            AzuStores = azuStores;
            AzuAllows = azuAllows;
            Takes = takes;
            TakesCheck = new ChestTakes(takes);
            CategoriesWait = categoriesWait;
            Taxonomy = taxonomy ?? throw new ArgumentNullException(nameof(taxonomy));
            Answers = answers ?? throw new ArgumentNullException(nameof(answers));
            Player = player ?? throw new ArgumentNullException(nameof(player));
            Chests = Array.AsReadOnly((chests ?? throw new ArgumentNullException(nameof(chests))).ToArray());
            if (Chests.Any(x => x == null)) throw new ArgumentException("Null stash chest.");
            if (Chests.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != Chests.Count)
                throw new ArgumentException("Duplicate stash chest id.");
            // The player inventory joins the set, so no chest may be the player's own inventory.
            if (Chests.Select(x => x.Inventory.Stamp.InventoryId).Append(
                    player.Stamp.InventoryId).Distinct(StringComparer.Ordinal).Count()
                != Chests.Count + 1)
                throw new ArgumentException("Two stash inventories share one id.");
            CategorySize = categorySize;
            MucAvailable = mucAvailable;
            Held = new HashSet<Guid>(held ?? Array.Empty<Guid>());
            Only = only == null ? null : new HashSet<Guid>(only);
        }
        public ClassificationTaxonomy Taxonomy { get; }
        public ICategoryAnswers Answers { get; }
        public TransferInventorySnapshot Player { get; }
        public IReadOnlyList<StashChest> Chests { get; }
        public Func<string, int> CategorySize { get; }
        public bool MucAvailable { get; }
        public IReadOnlyCollection<Guid> Held { get; }
        public IReadOnlyCollection<Guid> Only { get; }
        /// The held piece's own scanned facets, or null (the definition is the truth).
        public Func<TransferStack, IReadOnlyList<FacetEvidence>> InstanceFacets { get; }
        /// When on, unruled holder chests are not offered as destinations.
        public bool AzuStores { get; }
        /// Eligibility predicate per destination id and item identity; a refusal
        /// blocks the route. Null admits every destination.
        public Func<string, TransferItemIdentity, bool> AzuAllows { get; }
        /// The engine's insertability check built from Takes; a destination it
        /// refuses is skipped unless the route is already blocked.
        internal ChestTakes TakesCheck { get; }
        /// Why a stack waiting on categories is reported.
        public CategoryWaitState CategoriesWait { get; }

        public Func<string, TransferStack, bool> Takes { get; }
    }

    public sealed class StashMove
    {
        internal StashMove(string destination, Guid handle, TransferItemIdentity identity,
            int units, int sourceX, int sourceY, int x, int y, Guid? merge, MoveRoute route,
            StashTier tier, bool mergesPlanned = false)
        {
            MergesPlanned = mergesPlanned;
            DestinationId = destination;
            Handle = handle;
            Identity = identity;
            Units = units;
            SourceX = sourceX;
            SourceY = sourceY;
            DestinationX = x;
            DestinationY = y;
            MergeHandle = merge;
            Route = route;
            Tier = tier;
        }
        public string DestinationId { get; }
        public Guid Handle { get; }
        public TransferItemIdentity Identity { get; }
        /// How many units of the stack move.
        public int Units { get; }
        public int SourceX { get; }
        public int SourceY { get; }
        public int DestinationX { get; }
        public int DestinationY { get; }
        public Guid? MergeHandle { get; }
        public MoveRoute Route { get; }
        public StashTier Tier { get; }
        /// Whether this move stacks with a planned outcome at its destination cell.
        public bool MergesPlanned { get; }
        /// Resolves the merge target against the live source and destination snapshots.
        public bool TryMergeTarget(TransferInventorySnapshot source,
            TransferInventorySnapshot destination, out Guid? merge)
            => TransferGrid.TryMergeTarget(MergesPlanned, MergeHandle, source, Handle,
                destination, DestinationX, DestinationY, out merge);
    }

    public sealed class StashRemainder
    {
        internal StashRemainder(Guid handle, TransferItemIdentity identity, int units,
            RunReason reason)
        {
            Handle = handle;
            Identity = identity;
            Units = units;
            Reason = reason;
        }
        public Guid Handle { get; }
        public TransferItemIdentity Identity { get; }
        /// The units that could not be given a destination — not the whole stack, so a
        /// stack the route filled part-way is not reported as all of it unfiled.
        public int Units { get; }
        public RunReason Reason { get; }
    }

    public sealed class StashPlan
    {
        internal StashPlan(string stamp, bool pending, IReadOnlyList<StashMove> moves,
            IReadOnlyList<StashRemainder> remainders, int skipped)
        {
            PolicyStamp = stamp;
            CategoriesPending = pending;
            Moves = moves;
            Remainders = remainders;
            SkippedChests = skipped;
        }
        public string PolicyStamp { get; }
        /// Category answers were not ready when the plan was made.
        public bool CategoriesPending { get; }
        public IReadOnlyList<StashMove> Moves { get; }
        public IReadOnlyList<StashRemainder> Remainders { get; }
        public int SkippedChests { get; }
    }

    /// Plans moves from the player inventory into reachable chests: ruled chests in
    /// rank order first, then unruled chests that already hold the same prefab.
    /// Deterministic; at most MaximumChests chests and MaximumMoves moves.
    public static class StashPlanner
    {
        public const int MaximumChests = 512;
        public const int MaximumMoves = 512;

        /// <summary>
        /// Chests are used in input order and only the first MaximumChests are kept; the rest are
        /// counted in SkippedChests. Stacks are planned in player-snapshot order, and each stack
        /// sees the space taken by the stacks before it.
        /// </summary>
        public static StashPlan Plan(StashInput input,
            ChestRuleEvaluator evaluator = null)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            evaluator = evaluator ?? new ChestRuleEvaluator(1024, 131072);
            ClassificationTaxonomy taxonomy = input.Taxonomy;
            ICategoryAnswers answers = input.Answers;
            // The stamp ties the plan to the taxonomy fingerprint and the answer generation it was
            // built from.
            string stamp = taxonomy.Fingerprint + ":" + answers.Generation;
            List<StashMove> moves = new List<StashMove>();
            List<StashRemainder> remainders = new List<StashRemainder>();
            bool pending = !answers.CategoriesReady;

            List<StashChest> chests = input.Chests.Take(MaximumChests).ToList();
            int skipped = input.Chests.Count - chests.Count;
            // Each grid is updated by every planned move, so a later stack never counts cells an
            // earlier move already filled.
            Dictionary<string, TransferGrid> grids = chests.ToDictionary(
                x => x.Id, x => new TransferGrid(x.Inventory, mergePlanned: true),
                StringComparer.Ordinal);
            TransferGrid playerGrid = new TransferGrid(input.Player, mergePlanned: false);

            // Reachable chests parse once; specificities and sizes are reused below.
            (List<(StashChest Chest, DestinationCandidate Candidate)> ruled,
                List<StashChest> unruled) = Receivers(chests, evaluator, taxonomy);

            foreach (TransferStack stack in input.Player.Stacks)
            {
                if (input.Only != null && !input.Only.Contains(stack.Handle)) continue;
                // A protected stack is skipped silently and never becomes a remainder.
                if (Kept(input, stack)) continue;
                List<Route> routes = Routes(input, evaluator, ruled, unruled, stack);
                if (routes.Count == 0)
                {
                    // Nothing to file at all is not unfiled; only a stack some ruled
                    // chest is still waiting to decide on is reported.
                    bool pends = Waiting(input, evaluator, ruled, stack.Identity.Prefab).Count != 0;
                    if (pends && !Kept(input, stack))
                        remainders.Add(new StashRemainder(stack.Handle, stack.Identity,
                            stack.Quantity, RunReasons.Waiting(input.CategoriesWait)));
                    continue;
                }
                // These checks come after routing, so a stack with no route is never reported as
                // unsupported or held. When reported, its whole quantity is recorded.
                if (!stack.TransferSupported)
                    remainders.Add(new StashRemainder(stack.Handle, stack.Identity,
                        stack.Quantity, RunReason.Unsupported));
                else if (input.Held.Contains(stack.Handle))
                    remainders.Add(new StashRemainder(stack.Handle, stack.Identity,
                        stack.Quantity, RunReason.Held));
                else
                {
                    int remaining = stack.Quantity;
                    RunReason? blocked = null;
                    foreach (Route route in routes)
                    {
                        if (remaining == 0) break;
                        // The move cap is shared by all stacks. Once it is reached, every later
                        // stack that has a route becomes a remainder with Budget.
                        if (moves.Count >= MaximumMoves) break;
                        // Only the first blocked reason is kept. Later unblocked routes are still
                        // tried.
                        if (route.Blocked != null) { blocked = blocked ?? route.Blocked; continue; }
                        TransferGrid grid = grids[route.Chest.Id];
                        // One chest can take several moves across cells. With 50 remaining and
                        // free spaces of 30 then 20, two moves go to this chest. The player grid
                        // is reduced in step.
                        while (remaining > 0 && moves.Count < MaximumMoves
                            && grid.TryFind(stack.MergeKey, stack.MaximumStack,
                                out int x, out int y, out Guid? merge, out int free,
                                out bool addsStack))
                        {
                            int moved = Math.Min(remaining, free);
                            grid.Add(x, y, stack.MergeKey, stack.MaximumStack, moved);
                            playerGrid.Remove(stack.X, stack.Y, moved);
                            moves.Add(new StashMove(route.Chest.Id, stack.Handle,
                                stack.Identity, moved, stack.X, stack.Y, x, y, merge,
                                route.Via, route.Tier, addsStack));
                            remaining -= moved;
                        }
                    }
                    // The cap reason wins. A blocked reason is reported only when nothing at all
                    // moved; otherwise the chests that take the stack are full (NoCapacity).
                    if (remaining > 0)
                        remainders.Add(new StashRemainder(stack.Handle, stack.Identity,
                            remaining, moves.Count >= MaximumMoves ? RunReason.Budget
                                : remaining == stack.Quantity && blocked is RunReason reason
                                    ? reason : RunReason.NoCapacity));
                }
            }
            return new StashPlan(stamp, pending, moves.AsReadOnly(),
                remainders.AsReadOnly(), skipped);
        }

        /// Splits the chests into ruled destination candidates, parsed once, and
        /// unruled chests.
        internal static (List<(StashChest Chest, DestinationCandidate Candidate)> Ruled,
            List<StashChest> Unruled) Receivers(IEnumerable<StashChest> chests,
                ChestRuleEvaluator evaluator, ClassificationTaxonomy taxonomy)
        {
            List<(StashChest Chest, DestinationCandidate Candidate)> ruled = new List<(StashChest, DestinationCandidate)>();
            List<StashChest> unruled = new List<StashChest>();
            foreach (StashChest chest in chests)
            {
                if (evaluator.Unruled(chest.RulePayload, taxonomy)) { unruled.Add(chest); continue; }
                DestinationCandidate candidate = StoreOrder.Candidate(chest.Id, chest.RulePayload, evaluator, taxonomy);
                if (candidate != null) ruled.Add((chest, candidate));
            }
            return (ruled, unruled);
        }

        /// <summary>
        /// Protected cells are indexed row-major: with width 8, x 3, y 2 is cell 19.
        /// </summary>
        internal static bool Kept(StashInput input, TransferStack stack) =>
            stack.Protected || input.Player.ProtectedCells.Contains(
                stack.Y * input.Player.Width + stack.X);

        /// <summary>
        /// Ruled routes come first in the order the store ordering yields them, then holder routes
        /// in chest order. Blocked routes stay in the list so their reason can be reported.
        /// </summary>
        internal static List<Route> Routes(StashInput input, ChestRuleEvaluator evaluator,
            List<(StashChest Chest, DestinationCandidate Candidate)> ruled,
            List<StashChest> unruled, TransferStack stack)
        {
            ClassificationTaxonomy taxonomy = input.Taxonomy;
            ICategoryAnswers answers = input.Answers;
            string prefab = stack.Identity.Prefab;
            List<Route> routes = new List<Route>();
            void Add(StashChest chest, StashTier tier, RankedDestination ranked)
            {
                // Prefab filter: an excluded prefab is never attempted into a
                // filtered chest, on any tier.
                if (ContainerFilter.Refuses(chest.Filter, prefab)) return;
                // The gate runs before the Takes check, so a blocked route keeps its reason even
                // where the engine would refuse the stack.
                Route route = Gate(input, chest, tier, ranked, stack);
                // A container the engine would refuse the stack into is skipped;
                // a route that is already blocked is kept for its reason.
                if (route.Blocked == null && input.TakesCheck.Refuses(chest.Id,
                        chest.Inventory, stack))
                    return;
                routes.Add(route);
            }
            // Without category answers only exact-prefab rules are ranked, and each must still
            // evaluate to Accept.
            ClassificationResult result = answers.CategoriesReady ? answers.Resolve(prefab) : null;
            if (result == null)
            {
                Dictionary<DestinationCandidate, StashChest> chests = ruled.ToDictionary(
                    x => x.Candidate, x => x.Chest);
                foreach (RankedDestination ranked in DestinationRouting.ExactOnly(prefab,
                    ruled.Select(x => x.Candidate)))
                {
                    if (evaluator.Evaluate(chests[ranked.Candidate].RulePayload, prefab,
                            taxonomy, answers) == ChestRuleDecision.Accept)
                        Add(chests[ranked.Candidate], StashTier.Ruled, ranked);
                }
                // A ruled chest still waiting on categories holds back every route
                // it outranks, and the holder tier is not reached.
                List<(StashChest Chest, DestinationCandidate Candidate)> waiting = Waiting(input, evaluator, ruled, prefab);
                if (waiting.Count > 0)
                {
                    // This finds the first route that any waiting chest outranks, and drops it and
                    // every route after it.
                    int waitRank = routes.FindIndex(route => waiting.Any(x =>
                        Outranks(x.Candidate.Rules, route.Ranked.Candidate.Rules)));
                    if (waitRank >= 0)
                        routes.RemoveRange(waitRank, routes.Count - waitRank);
                    // Returning here skips the holder tier while any ruled chest is still waiting.
                    return routes;
                }
            }
            else
            {
                IReadOnlyList<FacetEvidence> instance = input.InstanceFacets?.Invoke(stack);
                Dictionary<DestinationCandidate, StashChest> chests = ruled
                    .ToDictionary(x => x.Candidate, x => x.Chest);
                foreach (RankedDestination ranked in StoreOrder.Accepting(
                    result, prefab,
                    ruled.Select(x => x.Candidate),
                    chest => chests[chest].RulePayload,
                    instance, taxonomy, answers,
                    input.CategorySize, evaluator))
                    Add(chests[ranked.Candidate], StashTier.Ruled, ranked);
            }
            // With AzuStores on, only ruled routes are offered.
            if (input.AzuStores)
                return routes;
            // Holder chests match on prefab alone, by ordinal compare. Any one stack of that
            // prefab qualifies the chest.
            Func<TransferStack, bool> sameIdentity = x =>
                StringComparer.Ordinal.Equals(x.Identity.Prefab, prefab);
            foreach (StashChest chest in unruled)
                if (chest.Inventory.Stacks.Any(sameIdentity))
                    Add(chest, StashTier.Holder, null);
            return routes;
        }

        /// Non-overflow rules outrank overflow ones; otherwise the higher priority wins.
        static bool Outranks(ChestRules a, ChestRules b)
        {
            // A non-overflow rule beats an overflow one whatever the priorities. Equal priority
            // does not outrank.
            if (a.Overflow != b.Overflow) return !a.Overflow;
            return a.Priority > b.Priority;
        }

        /// The ruled chests, not refusing the prefab by filter, whose rule cannot yet
        /// decide because category answers are still pending.
        internal static List<(StashChest Chest, DestinationCandidate Candidate)> Waiting(StashInput input,
            ChestRuleEvaluator evaluator,
            List<(StashChest Chest, DestinationCandidate Candidate)> ruled, string prefab)
        {
            // Ready answers mean no chest can be waiting.
            if (input.Answers.CategoriesReady) return new List<(StashChest Chest, DestinationCandidate Candidate)>();
            return ruled.Where(x => !ContainerFilter.Refuses(x.Chest.Filter, prefab)
                && evaluator.Evaluate(x.Chest.RulePayload, prefab, input.Taxonomy, input.Answers)
                    == ChestRuleDecision.RejectCategoriesPending).ToList();
        }

        /// <summary>
        /// Eligibility is checked before ownership, so an excluded chest reports AzuExcluded even
        /// when it is not locally owned. A chest owned elsewhere always routes through MucAdd, and
        /// is blocked outright when that route is not available.
        /// </summary>
        static Route Gate(StashInput input, StashChest chest, StashTier tier,
            RankedDestination ranked, TransferStack stack)
        {
            // The full identity is handed to the eligibility predicate.
            if (input.AzuAllows != null
                && !input.AzuAllows(chest.Id, stack.Identity))
                return new Route(chest, tier, ranked, MoveRoute.Direct, RunReason.AzuExcluded);
            if (!chest.LocallyOwned)
                return input.MucAvailable
                    ? new Route(chest, tier, ranked, MoveRoute.MucAdd,
                        OwnerMucStates.Skip(chest.OwnerMuc))
                    : new Route(chest, tier, ranked, MoveRoute.MucAdd, RunReason.OtherOwnerNoMuc);
            return new Route(chest, tier, ranked, MoveRoute.Direct, null);
        }

        internal sealed class Route
        {
            internal readonly StashChest Chest; internal readonly StashTier Tier;
            internal readonly RankedDestination Ranked; internal readonly MoveRoute Via;
            internal readonly RunReason? Blocked;
            internal Route(StashChest chest, StashTier tier, RankedDestination ranked,
                MoveRoute via, RunReason? blocked)
            { Chest = chest; Tier = tier; Ranked = ranked; Via = via; Blocked = blocked; }
        }
    }
}
