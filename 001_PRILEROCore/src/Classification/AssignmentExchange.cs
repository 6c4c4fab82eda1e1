using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRILERO.Core.Catalog;
using PRILERO.Core.Policy;

namespace PRILERO.Core.Classification
{
    /// <summary>
    /// Owns session-local authoritative snapshot lifecycle and identity-keyed async validation.
    /// </summary>
    public sealed class AssignmentExchange : IDisposable
    {
        private readonly Func<Func<AssignmentPublication>, CancellationToken, Task<AssignmentPublication>> schedule;
        private readonly Func<double> clock;
        private readonly double deadline;
        private CatalogSnapshot catalog;
        private CategoryPolicy policy;
        private ClassifiedCatalog classified;
        private string wire = "";
        private bool server;
        private bool active;
        private bool pending;
        private bool disposed;
        private long revision;
        private long workerRevision;
        private double started;
        private Task<AssignmentPublication> worker;
        private CancellationTokenSource cancellation;

        public AssignmentPublication Current { get; private set; }
        public bool Faulted { get; private set; }
        public long Revision => revision;
        public string Diagnostic { get; private set; } = "Authoritative assignments pending.";

        public AssignmentExchange(Func<Func<AssignmentPublication>, CancellationToken, Task<AssignmentPublication>> schedule = null, Func<double> clock = null, double deadlineSeconds = 30.0)
        {
            // The deadline must lie in (0, 300] seconds; NaN is rejected explicitly because it
            // fails both comparisons.
            if (deadlineSeconds <= 0.0 || deadlineSeconds > 300.0 || double.IsNaN(deadlineSeconds))
                throw new ArgumentOutOfRangeException(nameof(deadlineSeconds));
            // By default the work runs on the thread pool; the clock uses the monotonic Stopwatch
            // timestamp in seconds.
            this.schedule = schedule ?? ((work, token) => Task.Run(work, token));
            this.clock = clock ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
            deadline = deadlineSeconds;
        }

        public void BeginSession(bool enabled)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(AssignmentExchange));
            active = enabled;
            catalog = null;
            policy = null;
            classified = null;
            wire = "";
            // Clearing all inputs first makes Invalidate leave pending false until SetInputs
            // supplies new ones.
            Invalidate();
        }

        public void Invalidate()
        {
            revision++;
            Current = null;
            Faulted = false;
            // Work is due only in an active session with both catalog and policy; a client also
            // needs a non-empty payload, while the host builds its own.
            pending = active && catalog != null && policy != null && (server || wire.Length > 0);
            cancellation?.Cancel();
            Diagnostic = "Authoritative assignments pending.";
        }

        public void SetInputs(
            bool isServer,
            CatalogSnapshot nextCatalog,
            CategoryPolicy nextPolicy,
            ClassifiedCatalog nextClassified = null,
            string payload = "")
        {
            if (disposed)
                return;
            // Inputs are compared by reference, so handing in an equal but new catalog or policy
            // object still invalidates and restarts the work.
            if (server == isServer && ReferenceEquals(catalog, nextCatalog) && ReferenceEquals(policy, nextPolicy) && ReferenceEquals(classified, nextClassified) && wire == payload)
                return;
            Invalidate();
            server = isServer;
            catalog = nextCatalog;
            policy = nextPolicy;
            classified = nextClassified;
            wire = payload;
            // Pending is recomputed after the fields change, because the Invalidate call above saw
            // the previous inputs.
            pending = active && catalog != null && policy != null && (server || wire.Length > 0);
        }

        public void Tick()
        {
            if (worker != null)
            {
                // The deadline only faults the run still matching the current revision; a
                // superseded worker is left to finish and be discarded as stale. Invalidate bumps
                // the revision, so the late result of this run is dropped too.
                if (clock() - started >= deadline && workerRevision == revision)
                {
                    Invalidate();
                    // Invalidate recomputes pending from the unchanged inputs, so it is cleared
                    // here; otherwise the next tick would start the same work again right after
                    // the timeout.
                    pending = false;
                    Faulted = true;
                    Diagnostic = "Authoritative assignment worker deadline exceeded; readiness blocked.";
                }
                // While the timed-out or superseded task is still running, no new worker starts;
                // only one task and one cancellation source are owned at a time.
                if (!worker.IsCompleted)
                    return;
                var finishedTask = worker;
                worker = null;
                // A worker whose revision no longer matches, or whose token was cancelled, is
                // still drained and its source disposed, but its result or fault is discarded so
                // it cannot overwrite state for newer inputs.
                bool stale = disposed || !active || workerRevision != revision || cancellation.IsCancellationRequested;
                cancellation.Dispose();
                cancellation = null;
                try
                {
                    AssignmentPublication result = finishedTask.GetAwaiter().GetResult();
                    // A worker that returns null is turned into a rejection by the throw below,
                    // which the catch reports as a fault.
                    if (!stale)
                    {
                        Current = result ?? throw new InvalidOperationException("Assignment worker returned no result.");
                        Diagnostic = "Authoritative assignments validated.";
                    }
                }
                catch (Exception exception)
                {
                    if (!stale)
                    {
                        Current = null;
                        Faulted = true;
                        Diagnostic = "Authoritative assignments rejected; readiness blocked: " + exception.Message;
                    }
                }
            }
            if (!disposed && active && pending && worker == null)
                StartWorker();
        }

        private void StartWorker()
        {
            pending = false;
            cancellation = new CancellationTokenSource();
            workerRevision = revision;
            started = clock();
            CancellationToken token = cancellation.Token;
            // Inputs are copied into locals so the background delegate sees one consistent set
            // even if SetInputs replaces the fields meanwhile.
            CatalogSnapshot capturedCatalog = catalog;
            CategoryPolicy capturedPolicy = policy;
            ClassifiedCatalog capturedClassified = classified;
            string capturedWire = wire;
            bool capturedServer = server;
            try
            {
                worker = schedule(() =>
                {
                    token.ThrowIfCancellationRequested();
                    AuthoritativeAssignmentSnapshot result = capturedServer
                        ? (capturedClassified == null
                            ? AuthoritativeAssignmentSnapshot.CreateIdentity(capturedCatalog, capturedPolicy, token)
                            : AuthoritativeAssignmentSnapshot.Create(capturedCatalog, capturedClassified, capturedPolicy, token))
                        : AuthoritativeAssignmentsCodec.ParseWire(capturedWire, capturedPolicy, null, token);
                    // A client republishes the exact payload it parsed rather than re-encoding it.
                    string payload = capturedServer
                        ? AuthoritativeAssignmentsCodec.ToWire(result, token)
                        : capturedWire;
                    // A second cancellation check after encoding keeps a run cancelled mid-way
                    // from producing a publication.
                    token.ThrowIfCancellationRequested();
                    return new AssignmentPublication(result, payload);
                }, token) ?? throw new InvalidOperationException("Assignment scheduler returned no task.");
            }
            catch (Exception exception)
            {
                cancellation.Dispose();
                cancellation = null;
                Faulted = true;
                Diagnostic = "Authoritative assignments rejected; readiness blocked: " + exception.Message;
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            active = false;
            Invalidate();
            if (worker != null)
            {
                CancellationTokenSource owned = cancellation;
                // The task cannot be awaited here, so the continuation observes its exception and
                // disposes the source it captured after completion.
                worker.ContinueWith(task =>
                {
                    _ = task.Exception;
                    owned.Dispose();
                }, TaskScheduler.Default);
                worker = null;
                cancellation = null;
            }
        }
    }

    /// <summary>Finite immutable server assignment for Catalog schema 3.</summary>
    public sealed class AuthoritativeAssignmentSnapshot
    {
        public const string FallbackCategory = "misc";
        public int Schema => 3;
        public AssignmentCapabilities Capabilities { get; }
        public bool IdentityReady => (Capabilities & AssignmentCapabilities.Identity) != 0;
        public bool CategoriesReady => (Capabilities & AssignmentCapabilities.Categories) != 0;
        public bool HasFacetEvidence(string prefab, string dimension) =>
            CategoriesReady && Items.TryGetValue(prefab, out ClassificationResult result) &&
            result.Facets.Any(facet => facet.Dimension == dimension);
        public string ClassifierVersion { get; }
        public string PipelineVersion { get; }
        public string CatalogFingerprint { get; }
        public string PolicyFingerprint { get; }
        public string TaxonomyFingerprint { get; }
        public string SourceFingerprint { get; }
        public string Fingerprint { get; private set; } = "";
        public ItemProfileScope ProfileScope { get; }
        private readonly ClassificationTaxonomy taxonomy;
        public System.Collections.Generic.IReadOnlyDictionary<string, ClassificationResult> Items { get; }

        public ClassificationResult Resolve(string prefab, CatalogSnapshot local)
        {
            if (prefab == null || local == null)
                throw new ArgumentNullException(nameof(prefab));
            // Before categories are ready, and for items excluded by the profile scope, no result
            // is given even if the item exists locally.
            if (!CategoriesReady || ProfileScope.Excluded.ContainsKey(prefab))
                return null;
            if (Items.TryGetValue(prefab, out ClassificationResult authoritative))
                return authoritative;
            if (!local.Items.TryGetValue(prefab, out CatalogFact fact))
                return null;
            // Customization items get no result; every other local item without
            // server evidence gets the Misc catch-all membership.
            string localType = fact.Value("type");
            if (localType == "Customization")
                return null;
            // A missing or unparsable flag parses as false.
            bool.TryParse(fact.Value("quest"), out bool questItem);
            bool.TryParse(fact.Value("hasIcon"), out bool hasIcon);
            return new ClassificationResult(
                prefab, FallbackCategory, questItem, hasIcon, false,
                AuthoritativeAssignmentsCodec.InstanceRarityType(localType),
                null,
                CategoryClosure.Apply(new[]
                {
                    new MembershipEvidence(
                        FallbackCategory,
                        "server-fallback",
                        "No server classification for this local item; Misc catch-all (D042).")
                }, taxonomy),
                Array.Empty<FacetEvidence>());
        }

        internal AuthoritativeAssignmentSnapshot(
            string classifier,
            string pipeline,
            string catalog,
            string policy,
            ClassificationTaxonomy taxonomy,
            string source,
            System.Collections.Generic.SortedDictionary<string, ClassificationResult> items,
            ItemProfileScope profileScope,
            CancellationToken cancellation,
            AssignmentCapabilities capabilities = AssignmentCapabilities.Identity | AssignmentCapabilities.Categories)
        {
            this.taxonomy = taxonomy;
            Capabilities = capabilities;
            ProfileScope = profileScope;
            ClassifierVersion = classifier;
            PipelineVersion = pipeline;
            CatalogFingerprint = catalog;
            PolicyFingerprint = policy;
            TaxonomyFingerprint = taxonomy.Fingerprint;
            SourceFingerprint = source;
            // The read-only wrapper keeps the ordinal sorted order of the given dictionary, which
            // the fingerprint body is built from.
            Items = new System.Collections.ObjectModel.ReadOnlyDictionary<string, ClassificationResult>(items);
            // The fingerprint is computed last, after every field it covers has been set.
            Fingerprint = AuthoritativeAssignmentsCodec.Digest(AuthoritativeAssignmentsCodec.Body(this, cancellation));
        }

        /// <summary>Schema 3 identity-only publication: no categories, no
        /// synthesized Misc membership, no fake rarity/root signals.</summary>
        public static AuthoritativeAssignmentSnapshot CreateIdentity(
            CatalogSnapshot catalog,
            CategoryPolicy policy,
            CancellationToken cancellation = default)
        {
            if (catalog == null || policy == null)
                throw new ArgumentNullException(nameof(catalog));
            cancellation.ThrowIfCancellationRequested();
            ClassificationTaxonomy taxonomy = ClassificationRuleSet.FromSchema1(policy).Taxonomy;
            // The identity snapshot carries the profile scope built from the
            // catalog, so its exclusions match those of a classified publication.
            ItemProfileScope scope = ItemProfileScope.Build(catalog, null, cancellation);
            return new AuthoritativeAssignmentSnapshot(
                "prilero-classifier-12",
                "prilero-classification-pipeline-5",
                catalog.Fingerprint,
                policy.Fingerprint,
                taxonomy,
                source: "none",
                new System.Collections.Generic.SortedDictionary<string, ClassificationResult>(StringComparer.Ordinal),
                scope,
                cancellation,
                AssignmentCapabilities.Identity);
        }

        /// <summary>Pins the exact local catalog fact and policy used to create
        /// each authoritative item. Missing, stale, malformed, or mismatched
        /// input rejects the whole server publication (D021/D034).</summary>
        public static AuthoritativeAssignmentSnapshot Create(
            CatalogSnapshot catalog,
            ClassifiedCatalog classified,
            CategoryPolicy policy,
            CancellationToken cancellation = default)
        {
            if (catalog == null || classified == null || policy == null)
                throw new ArgumentNullException(nameof(catalog));
            cancellation.ThrowIfCancellationRequested();
            ClassificationTaxonomy taxonomy = ClassificationRuleSet.FromSchema1(policy).Taxonomy;
            // All three fingerprints must match, so a classification made from any other catalog,
            // policy or taxonomy is rejected as a whole.
            if (classified.CatalogFingerprint != catalog.Fingerprint ||
                classified.PolicyFingerprint != policy.Fingerprint ||
                classified.Index.Taxonomy.Fingerprint != taxonomy.Fingerprint)
                throw new InvalidDataException("Classification inputs do not match the authoritative catalog/policy/taxonomy.");
            var items = new System.Collections.Generic.SortedDictionary<string, ClassificationResult>(StringComparer.Ordinal);
            // Running total shared across all items by ref, so ValidateItem can enforce a limit on
            // the whole set.
            int analysisBytes = 0;
            foreach (ClassificationResult result in classified.Index.Items.Values)
            {
                cancellation.ThrowIfCancellationRequested();
                AuthoritativeAssignmentsCodec.ValidateItem(result, catalog, taxonomy, ref analysisBytes);
                // Add throws on a duplicate prefab, which rejects the whole publication.
                items.Add(result.Prefab, result);
            }
            // Whole-set check against the catalog and profile scope (D005/D035).
            AuthoritativeAssignmentsCodec.RequireWholeSet(items, catalog, classified.ProfileScope);
            return new AuthoritativeAssignmentSnapshot(
                "prilero-classifier-12",
                "prilero-classification-pipeline-5",
                catalog.Fingerprint,
                policy.Fingerprint,
                taxonomy,
                classified.SourceFingerprint,
                items,
                classified.ProfileScope,
                cancellation,
                AssignmentCapabilities.Identity | AssignmentCapabilities.Categories);
        }
    }
}
