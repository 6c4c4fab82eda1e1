/*
 * Lists which configured chests accept a given item prefab, in ranked order. The constructor reads
 * chest id and payload pairs once and keeps only chests whose payload reads as configured rules.
 * For then resolves the prefab's category and returns the ids that DestinationRouting ranks and
 * the evaluator accepts. StashPlanner reuses Candidate and Accepting, so both paths filter and
 * rank chests the same way.
 */
namespace PRILERO.Core.Transfers;

using PRILERO.Core.Classification;

public sealed class StoreOrder
{
    private readonly ClassificationTaxonomy taxonomy;
    private readonly ICategoryAnswers answers;
    private readonly Func<string, int>? categorySize;
    private readonly ChestRuleEvaluator evaluator;
    private readonly List<(DestinationCandidate Candidate, string Payload)> ruled =
        new List<(DestinationCandidate, string)>();

    public StoreOrder(ClassificationTaxonomy taxonomy, ICategoryAnswers answers,
        IEnumerable<KeyValuePair<string, string>> chests, Func<string, int>? categorySize = null,
        ChestRuleEvaluator? evaluator = null)
    {
        this.taxonomy = taxonomy ?? throw new ArgumentNullException(nameof(taxonomy));
        this.answers = answers ?? throw new ArgumentNullException(nameof(answers));
        this.categorySize = categorySize;
        this.evaluator = evaluator ?? new ChestRuleEvaluator(256, 65536);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // At most 4096 entries are read through ClassificationValidation.Bounded, and a repeated
        // id throws even when its payload is empty.
        foreach (var entry in ClassificationValidation.Bounded(
                     chests ?? throw new ArgumentNullException(nameof(chests)), 4096))
        {
            if (!ids.Add(entry.Key)) throw new ArgumentException("Duplicate chest id.", nameof(chests));
            var candidate = Candidate(entry.Key, entry.Value ?? "", this.evaluator, taxonomy);
            // A null payload becomes empty and yields no candidate, so only non-null payloads are
            // stored.
            if (candidate != null) this.ruled.Add((candidate, entry.Value!));
        }
    }

    public int Count => this.ruled.Count;

    public IReadOnlyList<string> For(string prefab, IReadOnlyList<FacetEvidence>? facets = null)
    {
        // Returns empty when there is nothing to rank, categories are not ready, or the prefab
        // does not resolve.
        if (string.IsNullOrEmpty(prefab) || this.ruled.Count == 0 || !this.answers.CategoriesReady)
            return Array.Empty<string>();
        var item = this.answers.Resolve(prefab);
        if (item == null) return Array.Empty<string>();
        var payloads = this.ruled.ToDictionary(static x => x.Candidate, static x => x.Payload);
        return Accepting(item, prefab, this.ruled.Select(static x => x.Candidate), x => payloads[x], facets,
            this.taxonomy, this.answers, this.categorySize, this.evaluator).Select(static x => x.Candidate.Id).ToArray();
    }

    internal static DestinationCandidate? Candidate(string id, string payload, ChestRuleEvaluator evaluator,
        ClassificationTaxonomy taxonomy)
    {
        // No payload, an unsupported policy read, or rules not in the Configured state give no
        // candidate; accepted chests are marked fully eligible.
        if (payload.Length == 0) return null;
        var read = evaluator.Read(payload, taxonomy);
        return read.State == ContainerPolicyReadState.Unsupported
               || read.Rules?.State != ChestRuleState.Configured
            ? null
            : new DestinationCandidate(id, read.Rules, new DestinationEligibility(true, true, true));
    }

    internal static IEnumerable<RankedDestination> Accepting(ClassificationResult item, string prefab,
        IEnumerable<DestinationCandidate> candidates, Func<DestinationCandidate, string> payload,
        IReadOnlyList<FacetEvidence>? facets, ClassificationTaxonomy taxonomy,
        ICategoryAnswers answers, Func<string, int>? categorySize, ChestRuleEvaluator evaluator)
    {
        foreach (var ranked in DestinationRouting.Rank(item, prefab, candidates, facets, taxonomy, categorySize))
        {
            // Runs lazily as the caller enumerates, dropping existing-item fallback entries and
            // keeping only destinations whose rule evaluates to Accept with the same facets.
            if (!ranked.ExistingItemFallback
                && evaluator.Evaluate(payload(ranked.Candidate), prefab, taxonomy, answers, facets)
                == ChestRuleDecision.Accept)
            {
                yield return ranked;
            }
        }
    }
}
