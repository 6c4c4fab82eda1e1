using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers;

/// <summary>Which kinds of delivery a destination takes.</summary>
public sealed class DestinationEligibility
{
    public DestinationEligibility(bool stash, bool cleanup, bool storeKey)
    {
        Stash = stash;
        Cleanup = cleanup;
        StoreKey = storeKey;
    }

    public bool Stash { get; }
    public bool Cleanup { get; }
    public bool StoreKey { get; }
}

/// <summary>A chest that may receive an item, with its parsed rules. Compared by reference.</summary>
public sealed class DestinationCandidate
{
    public DestinationCandidate(string id, ChestRules rules, DestinationEligibility eligibility, object extra = null)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        Eligibility = eligibility ?? throw new ArgumentNullException(nameof(eligibility));
        Extra = extra;
    }

    public string Id { get; }
    public ChestRules Rules { get; }
    public DestinationEligibility Eligibility { get; }
    public object Extra { get; }
}

/// <summary>One candidate that takes an item, with how it matched.</summary>
public sealed class RankedDestination
{
    public RankedDestination(DestinationCandidate candidate, AcceptanceMatch match, int generality, bool existingItemFallback,
        ClassificationFilterRule rule = null, string category = null)
    {
        Candidate = candidate;
        Match = match;
        Generality = generality;
        ExistingItemFallback = existingItemFallback;
        Rule = rule;
        Category = category;
    }

    public DestinationCandidate Candidate { get; }
    public AcceptanceMatch Match { get; }

    /// <summary>How many levels the matching category stands above the item's own; lower is more specific.</summary>
    public int Generality { get; }

    public bool ExistingItemFallback { get; }

    /// <summary>The rule that matched, when one did.</summary>
    public ClassificationFilterRule Rule { get; }

    /// <summary>The category that matched, when one did.</summary>
    public string Category { get; }
}

/// <summary>
/// Ranks the chests that take an item, best first: non-overflow chests before overflow ones, then higher priority,
/// then the more specific match, then the narrower category (see <see cref="CleanupPlanner.Better"/>). Chests that
/// exclude the item or whose rule does not take it are left out. Ties keep the order the candidates came in.
/// </summary>
public static class DestinationRouting
{
    public static IReadOnlyList<RankedDestination> Rank(ClassificationResult item, string prefab, IEnumerable<DestinationCandidate> candidates,
        IReadOnlyList<FacetEvidence> facets, ClassificationTaxonomy taxonomy, Func<string, int> categorySize = null)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        if (candidates == null) throw new ArgumentNullException(nameof(candidates));
        if (taxonomy == null) throw new ArgumentNullException(nameof(taxonomy));
        // Checked once here, so a malformed facet list fails before any chest is looked at.
        var instance = ClassificationFilters.InstanceFacets(item, facets);
        var rows = new List<RankedDestination>();
        foreach (var candidate in candidates)
        {
            var rules = candidate.Rules;
            if (Listed(rules.Excludes, prefab)) continue;
            if (rules.State != ChestRuleState.Configured)
            {
                // An unconfigured chest takes an item only by already holding it; the planner checks the holding.
                if (rules.ExistingItemFallback) rows.Add(new RankedDestination(candidate, AcceptanceMatch.None, 0, true));
                continue;
            }
            if (Listed(rules.Includes, prefab)) { rows.Add(new RankedDestination(candidate, AcceptanceMatch.ExactItem, 0, false)); continue; }
            var best = Best(rules.Acceptance.Rules, item, instance, taxonomy, categorySize);
            if (best.Match != AcceptanceMatch.None)
                rows.Add(new RankedDestination(candidate, best.Match, best.Generality, false, best.Rule, best.Category));
        }
        return Order(rows);
    }

    /// <summary>The chests whose Always list names the prefab, best first; used when the item has no categories.</summary>
    public static IReadOnlyList<RankedDestination> ExactOnly(string prefab, IEnumerable<DestinationCandidate> candidates)
    {
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        if (candidates == null) throw new ArgumentNullException(nameof(candidates));
        // Excludes win over includes, as in the rule evaluator.
        return Order(candidates
            .Where(x => x.Rules.State == ChestRuleState.Configured && !Listed(x.Rules.Excludes, prefab) && Listed(x.Rules.Includes, prefab))
            .Select(x => new RankedDestination(x, AcceptanceMatch.ExactItem, 0, false)).ToList());
    }

    /// <summary>
    /// The most specific rule of a chest that takes the item, and within it the category closest above the item's own
    /// (Generality counts the levels between them; a smaller member count breaks a tie).
    /// A rule with categories matches as Category (or CategoryAndFilter with filters), a rule with only filters as
    /// Filter, and a rule with neither as InventoryWideFilter.
    /// </summary>
    private static (AcceptanceMatch Match, int Generality, ClassificationFilterRule Rule, string Category) Best(
        IReadOnlyList<ClassificationFilterRule> rules, ClassificationResult item, FacetEvidence[] instance, ClassificationTaxonomy taxonomy,
        Func<string, int> categorySize)
    {
        (AcceptanceMatch Match, int Generality, ClassificationFilterRule Rule, string Category) best = (AcceptanceMatch.None, 0, null, null);
        foreach (var rule in rules)
        {
            if (!ClassificationFilters.MatchesValidated(item, rule, instance)) continue;
            bool filtered = rule.Filters.Values.Any(x => x.Count > 0);
            string category = null;
            int generality = 0, size = 0;
            foreach (var id in rule.Categories)
            {
                if (!item.Memberships.Any(x => x.Category == id)) continue;
                int levels = item.Memberships.Where(x => taxonomy.IsAncestorOrSelf(id, x.Category))
                    .Max(x => taxonomy.DepthOf(x.Category)) - taxonomy.DepthOf(id);
                int members = categorySize?.Invoke(id) ?? 0;
                if (category == null || levels < generality || levels == generality && members < size) { category = id; generality = levels; size = members; }
            }
            var match = rule.Categories.Count > 0
                ? (filtered ? AcceptanceMatch.CategoryAndFilter : AcceptanceMatch.Category)
                : (filtered ? AcceptanceMatch.Filter : AcceptanceMatch.InventoryWideFilter);
            if (match > best.Match || match == best.Match && generality < best.Generality)
                best = (match, generality, rule, category);
        }
        return best;
    }

    /// <summary>Existing-item fallback rows come after every rule match; the rest as <see cref="CleanupPlanner.Better"/>.</summary>
    private static IReadOnlyList<RankedDestination> Order(List<RankedDestination> rows) =>
        rows.OrderBy(x => x.ExistingItemFallback)
            .ThenBy(x => x.Candidate.Rules.Overflow)
            .ThenByDescending(x => x.Candidate.Rules.Priority)
            .ThenByDescending(x => x.Match)
            .ThenBy(x => x.Generality)
            .ToList().AsReadOnly();

    /// <summary>The rule lists are kept ordinally sorted.</summary>
    private static bool Listed(IReadOnlyList<string> sorted, string prefab)
    {
        int low = 0, high = sorted.Count - 1;
        while (low <= high)
        {
            int middle = low + (high - low) / 2, order = string.CompareOrdinal(sorted[middle], prefab);
            if (order == 0) return true;
            if (order < 0) low = middle + 1; else high = middle - 1;
        }
        return false;
    }
}
