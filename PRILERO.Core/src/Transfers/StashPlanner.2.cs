/*
 * Plans how a player's inventory stacks are moved into stash chests, working on TransferGrid
 * copies rather than the live inventories. StashInput validates and freezes the player snapshot,
 * the chests and the options. StashPlanner.Plan splits chests into ruled receivers (those whose
 * rules give a configured candidate) and unruled ones, and builds an ordered Route list for each
 * player stack. It then fills each route's grid in order, recording StashMove entries and a
 * StashRemainder for whatever could not move. Grids change as moves are planned, so later stacks
 * see the space taken by earlier ones.
 */
namespace PRILERO.Core.Transfers;

using PRILERO.Core.Classification;

/// <summary>
/// Immutable description of one chest; Gate uses LocallyOwned and OwnerFormatKnown to pick a Direct
/// or MucAdd route.
/// </summary>
public sealed class StashChest
{
    public StashChest(string id, string rulePayload, TransferInventorySnapshot inventory, bool locallyOwned,
        bool ownerFormatKnown = true)
    {
        // Id is stored after TransferCanonical.Text, so the duplicate-id check in StashInput and
        // the grid lookup in Plan both compare this stored form.
        this.Id = TransferCanonical.Text(id, 256, false);
        this.RulePayload = rulePayload ?? throw new ArgumentNullException(nameof(rulePayload));
        this.Inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        this.LocallyOwned = locallyOwned;
        // OwnerFormatKnown only matters for chests that are not locally owned and only when
        // MucAvailable is true.
        this.OwnerFormatKnown = ownerFormatKnown;
    }

    public string Id { get; }
    public string RulePayload { get; }
    public TransferInventorySnapshot Inventory { get; }
    public bool LocallyOwned { get; }
    public bool OwnerFormatKnown { get; }
}

/// <summary>
/// Validated, read-only bundle of everything Plan needs; the chest sequence and the Held and Only
/// collections are copied, so later changes to the caller's collections do not reach the plan.
/// </summary>
public sealed class StashInput
{
    public StashInput(ClassificationTaxonomy taxonomy, ICategoryAnswers answers,
        TransferInventorySnapshot player, IEnumerable<StashChest> chests, Func<string, int>? categorySize = null,
        bool mucAvailable = false, IEnumerable<Guid>? held = null, IEnumerable<Guid>? only = null,
        Func<TransferStack, IReadOnlyList<FacetEvidence>>? instanceFacets = null, bool azuStores = false,
        Func<string, TransferItemIdentity, bool>? azuAllows = null)
    {
        this.Taxonomy = taxonomy ?? throw new ArgumentNullException(nameof(taxonomy));
        this.Answers = answers ?? throw new ArgumentNullException(nameof(answers));
        this.Player = player ?? throw new ArgumentNullException(nameof(player));
        // The sequence is materialized once, so the checks below and Plan all work on the same
        // stable array.
        this.Chests = Array.AsReadOnly((chests ?? throw new ArgumentNullException(nameof(chests))).ToArray());
        if (this.Chests.Any(static x => x == null)) throw new ArgumentException("Null stash chest.");
        if (this.Chests.Select(static x => x.Id).Distinct(StringComparer.Ordinal).Count() != this.Chests.Count)
        {
            throw new ArgumentException("Duplicate stash chest id.");
        }

        // Inventory ids must be unique across every chest and the player; e.g. two chests and a
        // player with ids A, B, A give 2 distinct ids against the expected 3 and throw.
        if (this.Chests.Select(static x => x.Inventory.Stamp.InventoryId)
                .Append(player.Stamp.InventoryId).Distinct(StringComparer.Ordinal).Count() != this.Chests.Count + 1)
        {
            throw new ArgumentException("Two stash inventories share one id.");
        }

        this.CategorySize = categorySize;
        this.MucAvailable = mucAvailable;
        // A missing Held list becomes an empty set, while a missing Only list stays null, which
        // Plan reads as no filter; an empty Only set filters out every stack.
        this.Held = new HashSet<Guid>(held ?? Array.Empty<Guid>());
        this.Only = only == null ? null : new HashSet<Guid>(only);
        this.InstanceFacets = instanceFacets;
        this.AzuStores = azuStores;
        this.AzuAllows = azuAllows;
    }

    public ClassificationTaxonomy Taxonomy { get; }
    public ICategoryAnswers Answers { get; }
    public TransferInventorySnapshot Player { get; }
    public IReadOnlyList<StashChest> Chests { get; }
    public Func<string, int>? CategorySize { get; }
    public bool MucAvailable { get; }
    public IReadOnlyCollection<Guid> Held { get; }
    public IReadOnlyCollection<Guid>? Only { get; }
    public Func<TransferStack, IReadOnlyList<FacetEvidence>>? InstanceFacets { get; }
    public bool AzuStores { get; }
    public Func<string, TransferItemIdentity, bool>? AzuAllows { get; }
}

/// <summary>
/// One planned transfer of Units from the player cell (SourceX, SourceY) to a cell in chest
/// DestinationId, possibly merging into MergeHandle.
/// </summary>
public sealed class StashMove
{
    internal StashMove(string destination, Guid handle, TransferItemIdentity identity, int units,
        int sourceX, int sourceY, int x, int y,
        Guid? merge, CleanupRoute route, StashTier tier, bool mergesPlanned = false)
    {
        this.MergesPlanned = mergesPlanned;
        this.DestinationId = destination; this.Handle = handle; this.Identity = identity; this.Units = units;
        this.SourceX = sourceX; this.SourceY = sourceY;
        this.DestinationX = x; this.DestinationY = y; this.MergeHandle = merge; this.Route = route; this.Tier = tier;
    }

    public string DestinationId { get; }
    public Guid Handle { get; }
    public TransferItemIdentity Identity { get; }
    public int Units { get; }
    public int SourceX { get; }
    public int SourceY { get; }
    public int DestinationX { get; }
    public int DestinationY { get; }
    public Guid? MergeHandle { get; }
    public CleanupRoute Route { get; }
    public StashTier Tier { get; }
    public bool MergesPlanned { get; }

    /// <summary>
    /// Re-resolves the merge target against snapshots given at execution time, passing
    /// TransferGrid.TryMergeTarget the handle, destination cell and MergesPlanned flag recorded
    /// during planning.
    /// </summary>
    public bool TryMergeTarget(TransferInventorySnapshot source, TransferInventorySnapshot destination, out Guid? merge)
    {
        return TransferGrid.TryMergeTarget(MergesPlanned, MergeHandle, source, Handle, destination, DestinationX,
            DestinationY, out merge);
    }
}

/// <summary>
/// Units of one player stack left unmoved, with the reason Plan chose for them.
/// </summary>
public sealed class StashRemainder
{
    internal StashRemainder(Guid handle, TransferItemIdentity identity, int units, CleanupReason reason)
    { this.Handle = handle; this.Identity = identity; this.Units = units; this.Reason = reason; }
    public Guid Handle { get; }
    public TransferItemIdentity Identity { get; }
    public int Units { get; }
    public CleanupReason Reason { get; }
}

/// <summary>
/// SkippedChests counts chests beyond MaximumChests that Plan ignored; CategoriesPending is true
/// when answers were not ready at planning time.
/// </summary>
public sealed class StashPlan
{
    internal StashPlan(string stamp, bool pending, IReadOnlyList<StashMove> moves,
        IReadOnlyList<StashRemainder> remainders, int skipped)
    {
        this.PolicyStamp = stamp; this.CategoriesPending = pending; this.Moves = moves;
        this.Remainders = remainders; this.SkippedChests = skipped;
    }
    public string PolicyStamp { get; }
    public bool CategoriesPending { get; }
    public IReadOnlyList<StashMove> Moves { get; }
    public IReadOnlyList<StashRemainder> Remainders { get; }
    public int SkippedChests { get; }
}

public static class StashPlanner
{
    /// <summary>
    /// Plan considers only the first MaximumChests chests and adds no moves past MaximumMoves;
    /// stacks still needing moves after that report LimitReached.
    /// </summary>
    public const int MaximumChests = 256;
    public const int MaximumMoves = 512;

    public static StashPlan Plan(StashInput input, ChestRuleEvaluator? evaluator = null)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        evaluator ??= new ChestRuleEvaluator(MaximumChests, 65536);
        var taxonomy = input.Taxonomy;
        var answers = input.Answers;
        // Ties the plan to the taxonomy fingerprint and answers generation it was computed
        // against.
        var stamp = taxonomy.Fingerprint + ":" + answers.Generation;
        var moves = new List<StashMove>();
        var remainders = new List<StashRemainder>();
        var pending = !answers.CategoriesReady;
        // Chests past the cap are dropped in input order and counted in skipped.
        var chests = input.Chests.Take(MaximumChests).ToList();
        var skipped = input.Chests.Count - chests.Count;
        // Each chest and the player get a TransferGrid working copy; Add and Remove on these track
        // the space consumed by earlier moves within this same plan.
        var grids = chests.ToDictionary(static x => x.Id, static x => new TransferGrid(x.Inventory, true), StringComparer.Ordinal);
        var player = new TransferGrid(input.Player, false);
        var (ruled, unruled) = Receivers(chests, evaluator, taxonomy);
        foreach (var stack in input.Player.Stacks)
        {
            // Stacks outside a non-null Only set, and kept stacks, are skipped silently with no
            // remainder.
            if (input.Only != null && !input.Only.Contains(stack.Handle)) continue;
            if (Kept(input, stack)) continue;
            var routes = Routes(input, evaluator, ruled, unruled, stack);
            // With no route at all, the stack is reported only when some ruled chest is waiting on
            // categories; otherwise it stays put with no remainder.
            if (routes.Count == 0)
            {
                if (Waiting(input, evaluator, ruled, stack.Identity.Prefab).Count != 0 && !Kept(input, stack))
                {
                    remainders.Add(new StashRemainder(stack.Handle, stack.Identity, stack.Quantity,
                        CleanupReason.CategoriesPending));
                }

                continue;
            }
            // Support and Held are checked only once a route exists, so a stack with nowhere to go
            // never reports Unsupported or Held.
            if (!stack.TransferSupported)
            {
                remainders.Add(new StashRemainder(stack.Handle, stack.Identity, stack.Quantity,
                    CleanupReason.Unsupported));
                continue;
            }
            if (input.Held.Contains(stack.Handle))
            {
                remainders.Add(new StashRemainder(stack.Handle, stack.Identity, stack.Quantity, CleanupReason.Held));
                continue;
            }
            var remaining = stack.Quantity;
            CleanupReason? blocked = null;
            // Routes are tried in ranked order, ruled chests before holder chests, and each chest
            // is filled before the next one is tried.
            foreach (var route in routes)
            {
                if (remaining == 0) break;
                if (moves.Count >= MaximumMoves) break;
                // Blocked routes receive nothing, but the first blocking reason is kept for the
                // remainder.
                if (route.Blocked != null)
                {
                    blocked ??= route.Blocked;
                    continue;
                }
                var grid = grids[route.Chest.Id];
                // TryFind returns a cell and how many units fit there; each Add changes the grid,
                // so the next call sees the reduced space.
                while (remaining > 0 && moves.Count < MaximumMoves && grid.TryFind(
                           stack.MergeKey, stack.MaximumStack, out var x, out var y, out var merge,
                           out var emptyAvailable, out var mergesPlanned))
                {
                    // E.g. 70 units remaining with room for 50 moves 50, then loops to place the
                    // other 20.
                    var count = Math.Min(remaining, emptyAvailable);
                    grid.Add(x, y, stack.MergeKey, stack.MaximumStack, count);
                    player.Remove(stack.X, stack.Y, count);
                    moves.Add(new StashMove(route.Chest.Id, stack.Handle, stack.Identity, count,
                        stack.X, stack.Y, x, y, merge, route.Via, route.Tier, mergesPlanned));
                    remaining -= count;
                }
            }
            // Reason order: hitting the move cap wins; otherwise, if nothing moved and some route
            // was blocked, that route's reason; otherwise ChestFull. E.g. a 50-unit stack whose
            // first route is AzuExcluded and whose second chest is full reports 50 as AzuExcluded,
            // but if 20 had moved the other 30 report ChestFull.
            if (remaining > 0)
            {
                remainders.Add(new StashRemainder(stack.Handle, stack.Identity, remaining,
                    moves.Count >= MaximumMoves
                        ? CleanupReason.LimitReached
                        : remaining == stack.Quantity && blocked != null
                            ? blocked.Value
                            : CleanupReason.ChestFull));
            }
        }

        return new StashPlan(stamp, pending, moves.AsReadOnly(), remainders.AsReadOnly(), skipped);
    }

    /// <summary>
    /// One destination for a stack; Ranked is null for Holder routes, and a non-null Blocked means
    /// the route is listed but gets no items.
    /// </summary>
    internal sealed class Route
    {
        internal readonly StashChest Chest;
        internal readonly StashTier Tier;
        internal readonly RankedDestination Ranked;
        internal readonly CleanupRoute Via;
        internal readonly CleanupReason? Blocked;

        internal Route(StashChest chest, StashTier tier, RankedDestination ranked, CleanupRoute via,
            CleanupReason? blocked)
        {
            this.Chest = chest; this.Tier = tier; this.Ranked = ranked; this.Via = via; this.Blocked = blocked;
        }
    }

    /// <summary>
    /// Chests whose payload is neither unruled nor yields a candidate end up in neither list and
    /// receive nothing.
    /// </summary>
    internal static (List<(StashChest, DestinationCandidate)>, List<StashChest>) Receivers(
        IEnumerable<StashChest> chests, ChestRuleEvaluator evaluator, ClassificationTaxonomy taxonomy)
    {
        var ruled = new List<(StashChest, DestinationCandidate)>();
        var unruled = new List<StashChest>();
        foreach (var chest in chests)
        {
            if (evaluator.Unruled(chest.RulePayload, taxonomy)) { unruled.Add(chest); continue; }
            var candidate = StoreOrder.Candidate(chest.Id, chest.RulePayload, evaluator, taxonomy);
            if (candidate != null) ruled.Add((chest, candidate));
        }

        return (ruled, unruled);
    }

    internal static bool Kept(StashInput input, TransferStack stack)
    {
        // Protected cells are row-major indices; width 8, x 3, y 2 gives 19.
        return stack.Protected || input.Player.ProtectedCells.Contains(stack.Y * input.Player.Width + stack.X);
    }

    /// <summary>
    /// Builds one stack's ordered destinations: ruled chests first, then, unless AzuStores is set,
    /// unruled chests that already hold the same prefab.
    /// </summary>
    internal static List<Route> Routes(StashInput input, ChestRuleEvaluator evaluator,
        List<(StashChest, DestinationCandidate)> ruled, List<StashChest> unruled, TransferStack stack)
    {
        var taxonomy = input.Taxonomy;
        var answers = input.Answers;
        var prefab = stack.Identity.Prefab;
        var routes = new List<Route>();
        // Categories are resolved only when answers are ready; otherwise the item is treated as
        // unresolved.
        var item = answers.CategoriesReady ? answers.Resolve(prefab) : null;
        if (item == null)
        {
            var chests = ruled.ToDictionary(static x => x.Item2, static x => x.Item1);
            // Without a resolved item, only exact-prefab rule matches are considered, and they are
            // evaluated without facets.
            foreach (var ranked in DestinationRouting.ExactOnly(prefab, ruled.Select(static x => x.Item2)))
            {
                if (evaluator.Evaluate(chests[ranked.Candidate].RulePayload, prefab, taxonomy, answers, null)
                    == ChestRuleDecision.Accept)
                {
                    routes.Add(Gate(input, chests[ranked.Candidate], StashTier.Ruled, ranked, stack));
                }
            }

            // While a ruled chest still waits on categories, routes it would outrank are cut off
            // and no holder chests are added, so items don't go to a lower choice before the
            // better chest can decide; this runs before any Holder route, whose Ranked is null, is
            // appended.
            var waiting = Waiting(input, evaluator, ruled, prefab);
            if (waiting.Count != 0)
            {
                var at = routes.FindIndex(route => waiting.Any(x => Outranks(x.Item2.Rules, route.Ranked.Candidate.Rules)));
                if (at >= 0) routes.RemoveRange(at, routes.Count - at);
                return routes;
            }
        }
        else
        {
            // Instance facets feed both ranking and rule evaluation inside StoreOrder.Accepting.
            var facets = input.InstanceFacets?.Invoke(stack);
            var chests = ruled.ToDictionary(static x => x.Item2, static x => x.Item1);
            foreach (var ranked in StoreOrder.Accepting(item, prefab,
                         ruled.Select(static x => x.Item2), x => chests[x].RulePayload, facets, taxonomy,
                         answers, input.CategorySize, evaluator))
                routes.Add(Gate(input, chests[ranked.Candidate], StashTier.Ruled, ranked, stack));
        }

        if (input.AzuStores) return routes;
        foreach (var chest in unruled)
        {
            // A holder matches when any stack it already contains has the exact prefab string,
            // compared ordinally.
            if (chest.Inventory.Stacks.Any(x => StringComparer.Ordinal.Equals(x.Identity.Prefab, prefab)))
            {
                routes.Add(Gate(input, chest, StashTier.Holder, null, stack));
            }
        }

        return routes;
    }

    /// <summary>
    /// Ruled chests whose rule rejects the prefab only because categories are pending; always empty
    /// once answers are ready.
    /// </summary>
    internal static List<(StashChest, DestinationCandidate)> Waiting(StashInput input, ChestRuleEvaluator evaluator,
        List<(StashChest, DestinationCandidate)> ruled, string prefab)
    {
        return input.Answers.CategoriesReady
            ? new List<(StashChest, DestinationCandidate)>()
            : ruled.Where(x => evaluator.Evaluate(x.Item1.RulePayload, prefab, input.Taxonomy, input.Answers, null)
                == ChestRuleDecision.RejectCategoriesPending).ToList();
    }

    /// <summary>
    /// A non-overflow chest outranks an overflow one whatever the priority; with equal overflow, a
    /// strictly higher priority wins, so equal priorities do not outrank each other.
    /// </summary>
    private static bool Outranks(ChestRules a, ChestRules b)
    {
        return a.Overflow == b.Overflow ? a.Priority > b.Priority : !a.Overflow;
    }

    /// <summary>
    /// An AzuAllows refusal blocks first; chests not locally owned go through MucAdd and are
    /// blocked when MucAvailable is false or the owner format is unknown; local chests get an
    /// unblocked Direct route.
    /// </summary>
    private static Route Gate(StashInput input, StashChest chest, StashTier tier, RankedDestination? ranked,
        TransferStack stack)
    {
        if (input.AzuAllows != null && !input.AzuAllows(chest.Id, stack.Identity))
            return new Route(chest, tier, ranked!, CleanupRoute.Direct, CleanupReason.AzuExcluded);
        if (!chest.LocallyOwned)
        {
            return input.MucAvailable
                ? chest.OwnerFormatKnown
                    ? new Route(chest, tier, ranked!, CleanupRoute.MucAdd, null)
                    : new Route(chest, tier, ranked!, CleanupRoute.MucAdd, CleanupReason.OtherOwnerFormatUnknown)
                : new Route(chest, tier, ranked!, CleanupRoute.MucAdd, CleanupReason.OtherOwnerNoMuc);
        }
        return new Route(chest, tier, ranked!, CleanupRoute.Direct, null);
    }
}
