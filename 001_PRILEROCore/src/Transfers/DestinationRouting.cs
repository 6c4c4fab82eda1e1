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

    /// <summary>How broad the matching category is (its member count); lower is more specific.</summary>
    public int Generality { get; }

    public bool ExistingItemFallback { get; }

    /// <summary>The rule that matched, when one did.</summary>
    public ClassificationFilterRule Rule { get; }

    /// <summary>The category that matched, when one did.</summary>
    public string Category { get; }
}

/// <summary>Ranks the chests that take an item.</summary>
public static class DestinationRouting
{
    public static IReadOnlyList<RankedDestination> Rank(ClassificationResult item, string prefab, IEnumerable<DestinationCandidate> candidates,
        IReadOnlyList<FacetEvidence> facets, ClassificationTaxonomy taxonomy, Func<string, int> categorySize = null)
        => throw new NotImplementedException();

    public static IReadOnlyList<RankedDestination> ExactOnly(string prefab, IEnumerable<DestinationCandidate> candidates)
        => throw new NotImplementedException();
}
