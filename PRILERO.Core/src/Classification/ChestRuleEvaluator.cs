/*
 * Caches parsed container-policy payloads and per-prefab chest decisions. Read keys parsed
 * envelopes by payload string and drops every cache when a different taxonomy instance arrives or
 * the rule cache is full. Evaluate and CouldAccept check exclude and include lists by binary
 * search before running category acceptance. Evaluate caches each result per parsed read and
 * prefab until the answers' Generation changes. Decisions that need per-instance facets bypass
 * that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Transfers;

namespace PRILERO.Core.Classification;

/// <summary>Strict bounded chest-payload cache/evaluator for acceptance, not classification identity.</summary>
public sealed class ChestRuleEvaluator
{
    private readonly int maximumRules, maximumDecisions;
    private ClassificationTaxonomy? taxonomy;
    private readonly Dictionary<string, ContainerPolicyRead> rules = new(StringComparer.Ordinal);
    /// <summary>
    /// Decisions are keyed by the parsed read together with the prefab, so they are only reusable
    /// while that read object stays cached.
    /// </summary>
    private readonly Dictionary<(ContainerPolicyRead Rule, string Prefab), ChestRuleDecision> decisions = new();
    private readonly Dictionary<ContainerPolicyRead, bool> instanceRules = new();
    /// <summary>
    /// Starting at long.MinValue means the first Evaluate adopts the answers' generation, unless
    /// that generation is long.MinValue too.
    /// </summary>
    private long generation = long.MinValue;
    public ChestRuleEvaluator(int maximumRules = 256, int maximumDecisions = 65536)
    {
        if (maximumRules < 1) throw new ArgumentOutOfRangeException(nameof(maximumRules));
        if (maximumDecisions < 1) throw new ArgumentOutOfRangeException(nameof(maximumDecisions));
        this.maximumRules = maximumRules; this.maximumDecisions = maximumDecisions;
    }
    public int CachedRules => rules.Count;
    public int CachedDecisions => decisions.Count;
    public ContainerPolicyRead Read(string payload, ClassificationTaxonomy currentTaxonomy)
    {
        if (payload == null) throw new ArgumentNullException(nameof(payload));
        if (currentTaxonomy == null) throw new ArgumentNullException(nameof(currentTaxonomy));
        // The taxonomy is compared by reference, so an equal but distinct instance still clears
        // all three caches.
        if (!ReferenceEquals(taxonomy, currentTaxonomy)) { taxonomy = currentTaxonomy; rules.Clear(); decisions.Clear(); instanceRules.Clear(); }
        if (rules.TryGetValue(payload, out var cached)) return cached;
        var parsed = ContainerPolicyEnvelope.Read(payload, currentTaxonomy);
        // At capacity everything is cleared rather than one entry evicted; decisions and instance
        // flags go too, since they key on reads.
        if (rules.Count >= maximumRules) { rules.Clear(); decisions.Clear(); instanceRules.Clear(); }
        rules.Add(payload, parsed);
        return parsed;
    }
    /// <summary>
    /// True for a null or empty payload, or for a supported read that is unconfigured with an empty
    /// exclude list; a null Excludes gives false.
    /// </summary>
    public bool Unruled(string payload, ClassificationTaxonomy currentTaxonomy) => string.IsNullOrEmpty(payload) || (Read(payload, currentTaxonomy) is { State: ContainerPolicyReadState.Supported, Rules: { State: ChestRuleState.Unconfigured } rule } && rule.Excludes?.Count == 0);
    public bool UsesInstanceFilters(string? payload, ClassificationTaxonomy currentTaxonomy)
    {
        if (string.IsNullOrEmpty(payload)) return false;
        return UsesInstanceFilters(Read(payload!, currentTaxonomy));
    }
    private bool UsesInstanceFilters(ContainerPolicyRead read)
    {
        var chest = read.Rules;
        if (chest == null || chest.State != ChestRuleState.Configured) return false;
        if (instanceRules.TryGetValue(read, out var cached)) return cached;
        // Only non-empty filters on instance dimensions count; the answer is cached per read.
        var uses = chest.Acceptance.Rules.Any(x => x.Filters.Any(f => f.Value.Count != 0 && ClassificationFilters.InstanceDimensions.Contains(f.Key)));
        instanceRules[read] = uses;
        return uses;
    }
    public ChestRuleDecision Evaluate(string? payload, string prefab, ClassificationTaxonomy currentTaxonomy, ICategoryAnswers answers, IReadOnlyList<FacetEvidence>? currentInstanceFacets = null)
    {
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        if (answers == null) throw new ArgumentNullException(nameof(answers));
        // Only the empty string means no rule here; a null payload reaches Read, which throws
        // ArgumentNullException.
        if (payload != null && payload.Length == 0) return ChestRuleDecision.NoRule;
        var read = Read(payload!, currentTaxonomy);
        if (read.State == ContainerPolicyReadState.Unsupported) return ChestRuleDecision.RejectUnreadable;
        var chest = read.Rules;
        if (chest == null) return ChestRuleDecision.NoRule;
        // An unconfigured chest rejects only prefabs on its exclude list.
        if (chest.State == ChestRuleState.Unconfigured) { if (!Contains(chest.Excludes!, prefab)) return ChestRuleDecision.NoRule; return ChestRuleDecision.Reject; }
        // Instance facets vary per item, so this path is decided fresh and never cached.
        if (currentInstanceFacets != null && currentInstanceFacets.Count != 0 && UsesInstanceFilters(read)) return Decide(chest, prefab, answers, currentInstanceFacets);
        // A new answer generation invalidates every cached decision.
        if (generation != answers.Generation) { generation = answers.Generation; decisions.Clear(); }
        if (decisions.TryGetValue((read, prefab), out var cached)) return cached;
        var decision = Decide(chest, prefab, answers);
        // A full decision cache is cleared as a whole before the new entry is added.
        if (decisions.Count >= maximumDecisions) decisions.Clear();
        decisions.Add((read, prefab), decision);
        return decision;
    }
    /// <summary>Bounded accepting-side preview; excludes always win and pending categories cannot admit a rule.</summary>
    public bool CouldAccept(string? payload, string prefab, ClassificationTaxonomy currentTaxonomy, ICategoryAnswers answers)
    {
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        if (answers == null) throw new ArgumentNullException(nameof(answers));
        if (string.IsNullOrEmpty(payload)) return false;
        var read = Read(payload!, currentTaxonomy); var chest = read.Rules;
        if (read.State == ContainerPolicyReadState.Unsupported || chest == null || chest.State != ChestRuleState.Configured) return false;
        if (Contains(chest.Excludes!, prefab)) return false;
        if (Contains(chest.Includes!, prefab)) return true;
        // While categories are pending, the preview reports false instead of a guess.
        if (chest.Acceptance.Rules.Count == 0 || !answers.CategoriesReady) return false;
        var result = answers.Resolve(prefab); return result != null && chest.Acceptance.CouldAccept(result);
    }
    /// <summary>
    /// Excludes are checked before includes, so a prefab listed in both is rejected. An empty
    /// acceptance list rejects everything not included.
    /// </summary>
    private static ChestRuleDecision Decide(ChestRules chest, string prefab, ICategoryAnswers answers, IReadOnlyList<FacetEvidence>? instance = null)
    {
        if (Contains(chest.Excludes!, prefab)) return ChestRuleDecision.Reject;
        if (Contains(chest.Includes!, prefab)) return ChestRuleDecision.Accept;
        if (chest.Acceptance.Rules.Count == 0) return ChestRuleDecision.Reject;
        if (!answers.CategoriesReady) return ChestRuleDecision.RejectCategoriesPending;
        var result = answers.Resolve(prefab);
        if (result == null || !chest.Acceptance.Accepts(result, instance)) return ChestRuleDecision.Reject;
        return ChestRuleDecision.Accept;
    }
    /// <summary>
    /// Requires a list sorted by ordinal order. Searching ["a","c","e"] for "d": middle "c" is
    /// smaller so low becomes 2, then "e" is larger so high becomes 1, and the loop ends with
    /// false.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> sorted, string prefab)
    { var low = 0; var high = sorted.Count - 1; while (low <= high) { var middle = low + (high - low) / 2; var order = string.CompareOrdinal(sorted[middle], prefab); if (order == 0) return true; if (order < 0) low = middle + 1; else high = middle - 1; } return false; }
}
