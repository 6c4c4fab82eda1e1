using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers
{
    /// <summary>The command-discovered `::store` destination set as ordered container ids: rule-bearing
    /// chests only, in the firmware's own priority model — CRoom::Store walks rules order (IDE_CHEST's case 0
    /// fallback is stored wooden chests, so a rule-less chest can never outrank a ruled one) and supports
    /// RULE_MEMORY only as "use the last successful destination" — which the host
    /// models as the currently highest ruled route with capacity for the pulled piece. Base route scoring still
    /// rejects priority 0 (ThNoStore) and honours ProcessFilters + first-fit existing merge.</summary>
    public sealed class StoreOrder
    {
        private readonly ClassificationTaxonomy taxonomy;
        private readonly ICategoryAnswers answers;
        private readonly Func<string, int> categorySize;
        private readonly ChestRuleEvaluator evaluator;
        private readonly Func<string, ContainerFilter> filters;
        /// <summary>
        /// Only chests whose payload yields a configured rule set are kept, in input order; their
        /// raw payload is kept for the final accept check.
        /// </summary>
        private readonly List<(DestinationCandidate Candidate, string Payload)> ruled = new List<(DestinationCandidate, string)>();

        /// <param name="chests">Every chest the sweep attributed to the store room, in position order, with
        /// its readBy rule payload — empty when the chest was opened or read unsupported.</param>
        public StoreOrder(ClassificationTaxonomy taxonomy, ICategoryAnswers answers,
            IEnumerable<KeyValuePair<string, string>> chests, Func<string, int> categorySize = null,
            ChestRuleEvaluator evaluator = null, Func<string, ContainerFilter> filters = null)
        {
            this.taxonomy = taxonomy ?? throw new ArgumentNullException(nameof(taxonomy));
            this.answers = answers ?? throw new ArgumentNullException(nameof(answers));
            this.categorySize = categorySize;
            this.evaluator = evaluator ?? new ChestRuleEvaluator(1024, 131072);
            this.filters = filters;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var chest in ClassificationValidation.Bounded(chests ?? throw new ArgumentNullException(nameof(chests)), 4096))
            {
                // Ids compare ordinally, and a repeated id throws rather than letting one chest
                // appear as two routes.
                if (!ids.Add(chest.Key)) { throw new ArgumentException("Duplicate chest id.", nameof(chests)); }
                // A null payload is treated as empty, which yields no candidate, so such a chest
                // is never stored.
                var candidate = Candidate(chest.Key, chest.Value ?? "", this.evaluator, taxonomy);
                if (candidate != null) { ruled.Add((candidate, chest.Value)); }
            }
        }

        /// <summary>
        /// This counts ruled chests only, not every chest that was passed in.
        /// </summary>
        public int Count => ruled.Count;

        /// <summary>The descending priority order as chest ids: every ruled chest that can accept the piece
        /// (container-side filters layered on top) in firmware fallback order, then every unrestricted chest of
        /// the agglomeration. Null answers resolve nothing and yield an empty order.</summary>
        public IReadOnlyList<string> For(string prefab, IReadOnlyList<FacetEvidence> facets = null)
        {
            // No envelope-complete unrestricted destination can be proven until a per-prefab gather has completed —
            // disk categories alone are never sufficient.
            if (string.IsNullOrEmpty(prefab) || ruled.Count == 0 || !answers.CategoriesReady)
            {
                return Array.Empty<string>();
            }
            var item = answers.Resolve(prefab);
            if (item == null) { return Array.Empty<string>(); }
            // The dictionary maps each ranked candidate back to its raw payload, so the evaluator
            // can re-read the chest's own rules.
            var payloads = ruled.ToDictionary(x => x.Candidate, x => x.Payload);
            // Rank order is preserved. Container filters only remove entries from it, and a null
            // filter source removes none.
            return Accepting(item, prefab, ruled.Select(x => x.Candidate), x => payloads[x], facets,
                taxonomy, answers, categorySize, evaluator)
                .Where(x => filters == null || !ContainerFilter.Refuses(filters(x.Candidate.Id), prefab))
                .Select(x => x.Candidate.Id).ToArray();
        }

        /// <summary>Builds a route candidate from a chest's client-visible rule payload and severity.
        /// ThNoStore excludes that chest from route discovery entirely — the firmware never visits it for any
        /// piece. A chest's private UseCustomFilter bytes are not
        /// modeled here: per-route ProcessFilters are already refused at discovery, and
        /// 'folder_general' / 'store_refusal' carry no evidence of persisted UseCustomFilter. Any feature that does consume
        /// them must first acquire and cite a transcribed read path.</summary>
        internal static DestinationCandidate Candidate(string id, string payload, ChestRuleEvaluator evaluator,
            ClassificationTaxonomy taxonomy)
        {
            // An empty payload means the chest is unread or unruled, so it never becomes a route.
            if (payload.Length == 0) { return null; }
            var read = evaluator.Read(payload, taxonomy);
            // An unsupported read, null rules or any state other than Configured all exclude the
            // chest.
            if (read.State == ContainerPolicyReadState.Unsupported
                || read.Rules?.State != ChestRuleState.Configured) { return null; }
            return new DestinationCandidate(id, read.Rules,
                new DestinationEligibility(true, true, true), null);
        }

        internal static IEnumerable<RankedDestination> Accepting(ClassificationResult item, string prefab,
            IEnumerable<DestinationCandidate> candidates, Func<DestinationCandidate, string> payload,
            IReadOnlyList<FacetEvidence> facets, ClassificationTaxonomy taxonomy, ICategoryAnswers answers,
            Func<string, int> categorySize, ChestRuleEvaluator evaluator)
        {
            foreach (var candidate in DestinationRouting.Rank(item, prefab, candidates, facets, taxonomy, categorySize))
            {
                // Candidates that rank only as existing-item fallback are skipped, so only rule
                // matches reach the evaluator.
                if (candidate.ExistingItemFallback) { continue; }
                // Ranking alone is not enough: the evaluator must return Accept. Results are
                // yielded lazily, so evaluation happens as the caller enumerates.
                if (evaluator.Evaluate(payload(candidate.Candidate), prefab, taxonomy, answers, facets)
                    == ChestRuleDecision.Accept) { yield return candidate; }
            }
        }
    }
}
