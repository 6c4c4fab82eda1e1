/*
 * Caches category answers from the latest accepted assignment snapshot for one session and policy
 * fingerprint. SetScope must set a session and a non-empty policy before Accept will install
 * anything. Accept then replaces the snapshot, or swaps references without invalidating cached
 * lookups when both the snapshot and catalog fingerprints are unchanged. Generation rises whenever
 * answers may have changed, and per-prefab results and category counts are computed lazily and
 * cleared together.
 */
using System;
using System.Collections.Generic;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification
{
    /// <summary>Owned retained answer mechanism. Its synchronization belongs to the delegated facade.</summary>
    public sealed class RetainedCategoryAnswers : ICategoryAnswers
    {
        AuthoritativeAssignmentSnapshot snapshot; CatalogSnapshot catalog;
        readonly Dictionary<string, ClassificationResult> resolved = new Dictionary<string, ClassificationResult>(StringComparer.Ordinal);
        Dictionary<string, int> counts;
        /// <summary>
        /// With the empty initial policy, Accept rejects every snapshot until SetScope supplies a
        /// real one.
        /// </summary>
        long session = long.MinValue; string policy = "";
        public long Generation { get; private set; }
        /// <summary>True while a retained snapshot reports its categories ready.</summary>
        public bool CategoriesReady { get { return snapshot != null && snapshot.CategoriesReady; } }
        public bool Rebuilding { get; private set; }
        public string Fingerprint { get { return snapshot == null ? "" : snapshot.Fingerprint; } }

        public void SetScope(long currentSession, string policyFingerprint)
        {
            if (policyFingerprint == null) throw new ArgumentNullException("policyFingerprint");
            // Repeating the current scope does nothing; any change of session or policy withdraws
            // the retained answer.
            if (session == currentSession && StringComparer.Ordinal.Equals(policy, policyFingerprint)) return;
            session = currentSession; policy = policyFingerprint; Withdraw();
        }

        /// <summary>Clears any retained snapshot, count, and queried result (setting off, zero candidates).</summary>
        public void Withdraw()
        {
            // Generation advances only when a snapshot was actually held, so repeated withdrawals
            // do not look like changes.
            Rebuilding = false; if (snapshot == null) return;
            snapshot = null; catalog = null; Changed();
        }

        public void BeginRebuild() { if (snapshot != null) Rebuilding = true; }

        /// <summary>Identity-stable distinct material installs without replacing a valid answer.</summary>
        public CategoryAnswerUpdate Accept(AuthoritativeAssignmentSnapshot next, CatalogSnapshot local, long expectedSession)
        {
            if (next == null) throw new ArgumentNullException("next"); if (local == null) throw new ArgumentNullException("local");
            // A snapshot from another session or a different policy is refused as late without
            // touching any state.
            if (expectedSession != session || policy.Length == 0 || !StringComparer.Ordinal.Equals(next.PolicyFingerprint, policy))
                return CategoryAnswerUpdate.RejectedLate;
            Rebuilding = false;
            // Equal fingerprints keep Generation and the resolve cache; only counts are dropped so
            // they are rebuilt from the new snapshot.
            if (snapshot != null && StringComparer.Ordinal.Equals(snapshot.Fingerprint, next.Fingerprint) &&
                StringComparer.Ordinal.Equals(catalog.Fingerprint, local.Fingerprint)) { snapshot = next; catalog = local; counts = null; return CategoryAnswerUpdate.Unchanged; }
            snapshot = next; catalog = local; Changed(); return CategoryAnswerUpdate.Replaced;
        }

        public int MemberCount(string category)
        {
            if (category == null) throw new ArgumentNullException("category");
            if (snapshot == null) return 0;
            // Counts are built on the first request after each change and reused until the next
            // one.
            if (counts == null) counts = CategorySelection.MemberCounts(snapshot.Items.Values);
            int value; return counts.TryGetValue(category, out value) ? value : 0;
        }

        public ClassificationResult Resolve(string prefab)
        {
            if (prefab == null) throw new ArgumentNullException("prefab");
            if (snapshot == null) return null;
            ClassificationResult value;
            if (resolved.TryGetValue(prefab, out value)) return value;
            value = snapshot.Resolve(prefab, catalog);
            // Memoize the negative only for a prefab inside the frozen catalog,
            // so probes for unknown prefabs never grow the cache.
            if (value != null || catalog.Items.ContainsKey(prefab)) resolved.Add(prefab, value);
            return value;
        }

        /// <summary>
        /// Runs whenever the answer changes, so readers comparing Generation refetch and no cached
        /// result from an older snapshot survives.
        /// </summary>
        void Changed() { Generation++; resolved.Clear(); counts = null; }
    }
}
