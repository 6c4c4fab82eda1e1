/*
 * Keeps the latest authoritative category assignment and its matching catalog snapshot for one
 * session and policy, and answers lookups from them. Accept admits snapshots only for the current
 * scope, and every real change bumps Generation and clears the lookup caches; SetScope with a
 * different scope withdraws everything.
 */
using System;
using System.Collections.Generic;

using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification
{
    /// <summary>Exposes only the current bounded authoritative snapshot as read-only category answers.</summary>
    public sealed class RetainedCategoryAnswers : ICategoryAnswers
    {
        public long Generation { get; private set; }
        public bool CategoriesReady => snapshot?.CategoriesReady == true;
        public bool Rebuilding { get; private set; }
        public string Fingerprint => snapshot?.Fingerprint ?? "";
        public void SetScope(long currentSession, string policyFingerprint)
        {
            if (policyFingerprint is null) throw new ArgumentNullException(nameof(policyFingerprint));
            // Repeating the same scope keeps the current answers.
            if (session == currentSession && string.Equals(policy, policyFingerprint, StringComparison.Ordinal)) return;
            session = currentSession;
            policy = policyFingerprint;
            Withdraw();
        }
        public void Withdraw()
        {
            Rebuilding = false;
            // Generation moves only if something was actually withdrawn.
            if (snapshot is null) return;
            snapshot = null; catalog = null; Changed();
        }
        public void BeginRebuild() { if (snapshot is not null) Rebuilding = true; }
        public CategoryAnswerUpdate Accept(AuthoritativeAssignmentSnapshot next, CatalogSnapshot local, long expectedSession)
        {
            if (next is null) throw new ArgumentNullException(nameof(next));
            if (local is null) throw new ArgumentNullException(nameof(local));
            // Until SetScope supplies a non-empty policy, every snapshot is rejected.
            if (expectedSession != session || policy.Length == 0
                || !string.Equals(next.PolicyFingerprint, policy, StringComparison.Ordinal))
                return CategoryAnswerUpdate.RejectedLate;
            Rebuilding = false;
            // Matching assignment and catalog fingerprints count as unchanged: the newer objects
            // are kept and member counts are recomputed on next use, but resolved answers and
            // Generation stay.
            if (snapshot is not null && string.Equals(snapshot.Fingerprint, next.Fingerprint, StringComparison.Ordinal)
                && string.Equals(catalog!.Fingerprint, local.Fingerprint, StringComparison.Ordinal))
            {
                snapshot = next; catalog = local; counts = null; return CategoryAnswerUpdate.Unchanged;
            }
            snapshot = next; catalog = local; Changed(); return CategoryAnswerUpdate.Replaced;
        }
        public int MemberCount(string category)
        {
            if (category is null) throw new ArgumentNullException(nameof(category));
            if (snapshot is null) return 0;
            // Counts are built on first use and reused until the next change; an unknown category
            // counts 0.
            counts ??= CategorySelection.MemberCounts(snapshot.Items.Values);
            return counts.TryGetValue(category, out int value) ? value : 0;
        }
        public ClassificationResult? Resolve(string prefab)
        {
            if (prefab is null) throw new ArgumentNullException(nameof(prefab));
            if (snapshot is null) return null;
            if (resolved.TryGetValue(prefab, out ClassificationResult? found)) return found;
            found = snapshot.Resolve(prefab, catalog!);
            // A null answer is cached only for prefabs the catalog knows, so unknown names are
            // looked up again each time and do not grow the cache.
            if (found is not null || catalog!.Items.ContainsKey(prefab)) resolved.Add(prefab, found);
            return found;
        }
        private void Changed() { Generation++; resolved.Clear(); counts = null; }
        private AuthoritativeAssignmentSnapshot? snapshot;
        private CatalogSnapshot? catalog;
        private Dictionary<string, int>? counts;
        private readonly Dictionary<string, ClassificationResult?> resolved = new(StringComparer.Ordinal);
        /// <summary>
        /// long.MinValue marks no session yet, so a first SetScope with any other session is
        /// treated as a change.
        /// </summary>
        private long session = long.MinValue;
        private string policy = "";
    }
}
