/*
 * Answers "where does this item go, and why" for a stash from the player's inventory or for a
 * cleanup out of a chest. Each context class reads its input once at construction. It caps the
 * chests and splits them into rule-bearing receivers and the rest, then keeps that split so
 * repeated Explain calls reuse it. Explain hands the context to PlacementExplainer. That returns a
 * PlacementExplanation with one summary and one ChestExplanation row per chest.
 */
using System.Diagnostics;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers;

public sealed class ChestExplanation
{
    public string ChestId { get; }
    public ChestVerdict Verdict { get; }
    public string Text { get; }
    public RankedDestination? Rank { get; }
    internal ChestExplanation(string id, ChestVerdict verdict, string text, RankedDestination rank)
    { ChestId = id; Verdict = verdict; Text = text; Rank = rank; }
}

public sealed class PlacementExplanation
{
    public string Prefab { get; }
    public PlacementOutcome Outcome { get; }
    public string? ChosenId { get; }
    public RunReason? Blocked { get; }
    public PlacementBasis Basis { get; }
    public string? Category { get; }
    public object? CategoryName { get; }
    public string Summary { get; }
    public IReadOnlyList<ChestExplanation> Chests { get; }
    internal PlacementExplanation(string prefab, PlacementOutcome outcome, string? chosen,
        RunReason? blocked, string summary, List<ChestExplanation> chests,
        PlacementBasis basis = PlacementBasis.None,
        (string Category, object CategoryName)? category = null)
    {
        Prefab = prefab; Outcome = outcome; ChosenId = chosen; Blocked = blocked; Summary = summary;
        // AsReadOnly wraps the caller's list rather than copying it, so later changes to that list
        // show through Chests.
        Chests = chests.AsReadOnly();
        // Basis is None whenever no chest was chosen, whatever the caller passed.
        Basis = chosen is null ? PlacementBasis.None : basis;
        // Category details are kept only for category-based placements.
        if (Basis == PlacementBasis.Category && category is { } c)
        { Category = c.Category; CategoryName = c.CategoryName; }
    }
    /// <summary>
    /// Matches ids ordinally and case-sensitively; with repeated ids the first row wins, and an
    /// unknown id gives null.
    /// </summary>
    public ChestExplanation? For(string chestId) => Chests.FirstOrDefault(
        x => StringComparer.Ordinal.Equals(x.ChestId, chestId));
}

public sealed class StashExplainContext
{
    public StashInput Input { get; }
    internal ChestRuleEvaluator Evaluator { get; }
    internal List<StashChest> Chests { get; }
    internal List<(StashChest Chest, DestinationCandidate Descriptor)> Ruled { get; }
    internal List<StashChest> Unruled { get; }
    public StashExplainContext(StashInput input, ChestRuleEvaluator? evaluator = null)
    {
        Input = input ?? throw new ArgumentNullException(nameof(input));
        Evaluator = evaluator ?? new ChestRuleEvaluator();
        // At most the first 512 chests are considered.
        Chests = input.Chests.Take(StashPlanner.MaximumChests).ToList();
        // Receivers splits the capped list once, and ToList above means later changes to
        // input.Chests are not seen by this context.
        var (ruled, unruled) = StashPlanner.Receivers(Chests, Evaluator, input.Taxonomy);
        Ruled = ruled; Unruled = unruled;
    }
    /// <summary>
    /// Looks only at the player's own stacks, never at any chest's inventory.
    /// </summary>
    public bool Has(Guid handle) => Input.Player.Stacks.Any(x => x.Handle == handle);
    /// <summary>
    /// A Stopwatch is started only when timed is supplied, and before the explainer runs, so any
    /// reported times cover the whole call.
    /// </summary>
    public PlacementExplanation Explain(Guid handle, Func<string, string>? chestName = null,
        Func<string, string>? itemName = null, IEnumerable<string>? outOfRange = null,
        Func<string, string, string>? openName = null, bool detail = true,
        Action<string, double>? timed = null) =>
        PlacementExplainer.Stash(this, handle, chestName, itemName, outOfRange, openName,
            detail, timed, timed is null ? null : Stopwatch.StartNew());
}

public sealed class CleanupExplainContext
{
    public CleanupInput Input { get; }
    internal ChestRuleEvaluator Evaluator { get; }
    internal List<CleanupChest> Ordered { get; }
    internal HashSet<string> Sources { get; }
    internal List<(CleanupChest Chest, DestinationCandidate Descriptor)> Ruled { get; }
    public CleanupExplainContext(CleanupInput input, ChestRuleEvaluator? evaluator = null)
    {
        Input = input ?? throw new ArgumentNullException(nameof(input));
        Evaluator = evaluator ?? new ChestRuleEvaluator();
        // Order matters here: Receivers works on Ordered, and Sources needs both Ordered and the
        // Ruled list built from it.
        Ordered = CleanupPlanner.Considered(input.Chests, input.MaximumChests);
        Ruled = CleanupPlanner.Receivers(Ordered, Evaluator, input.Taxonomy);
        Sources = CleanupPlanner.Sources(Ordered, input, Evaluator, Ruled);
    }
    /// <summary>
    /// Searches every chest in Input, not only those Considered kept, so it can be true for a chest
    /// beyond the MaximumChests cap.
    /// </summary>
    public bool Has(string sourceId, Guid handle) => Input.Chests.Any(
        x => StringComparer.Ordinal.Equals(x.Id, sourceId) &&
        x.Inventory.Stacks.Any(s => s.Handle == handle));
    public PlacementExplanation Explain(string sourceId, Guid handle,
        Func<string, string>? chestName = null, Func<string, string>? itemName = null,
        IEnumerable<string>? outOfRange = null, Func<string, string, string>? openName = null,
        bool detail = true, Action<string, double>? timed = null) =>
        PlacementExplainer.Cleanup(this, sourceId, handle, chestName, itemName, outOfRange,
            openName, detail, timed, timed is null ? null : Stopwatch.StartNew());
}
