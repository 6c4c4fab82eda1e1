using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;
using PRILERO.Core.Policy;

namespace PRILERO.Classification
{
    // One bounded request per catalog snapshot, with a 30-second safety deadline.
    internal sealed class ClassificationHost : IDisposable
    {
        private readonly ClassificationCache cache;
        private readonly Action<string> info;
        private readonly Action<string> warning;
        private readonly PolicyLifecycle policy;
        private readonly Func<CatalogSnapshot> getCatalog;
        private readonly Func<ClassificationSourceSnapshot> getSources;
        private readonly bool requireSources;
        private CatalogSnapshot lastCatalog;
        private CategoryPolicy lastPolicy;
        private ClassificationSourceSnapshot sources;
        private ClassificationState reported;

        // Writing/stashing callers use this to obtain a compatible read-only snapshot; it is null while
        // policy/catalog identifiers are changing or while a request is pending.
        internal ClassifiedCatalog Current
        {
            // Compares against the inputs observed by Update, so a caller never receives a result
            // computed for an older policy, catalog or sources object.
            get { return InputsAreCurrent() && (!requireSources || sources != null) ? cache.Current : null; }
        }

        internal long Revision
        {
            get { return cache.Revision; }
        }

        internal string GaveUp
        {
            // Null in every state other than GaveUp, so callers can test for a diagnostic without
            // checking the state separately.
            get { return cache.State == ClassificationState.Failed ? cache.Diagnostic : null; }
        }

        internal double RetryInSeconds => cache.RetryInSeconds;

        internal ClassificationHost(Action<string> info, Action<string> warning, PolicyLifecycle policy,
            Func<CatalogSnapshot> getCatalog, ClassificationCache cache = null,
            Func<ClassificationSourceSnapshot> getSources = null, bool requireSources = false)
        {
            this.requireSources = requireSources;
            this.info       = info;
            this.warning    = warning;
            this.policy     = policy;
            this.getCatalog = getCatalog;
            this.getSources = getSources;
            // Passing null delegates leaves the work functions to the cache's own handling; 30000d
            // is the 30-second deadline in milliseconds.
            this.cache      = cache ?? new ClassificationCache(
                (Func<CatalogSnapshot, ClassificationRuleSet, ClassificationSourceSnapshot, CancellationToken, Task<ClassifiedCatalog>>)null,
                (Func<double>)null, 30000d,
                (Func<Func<ClassifiedCatalog>, CancellationToken, Task<ClassifiedCatalog>>)null);
        }

        // Applies one settings generation. Lifetime is the owner's/session's job.
        internal void BeginSession(bool active)
        {
            lastCatalog = null;
            lastPolicy = null;
            sources = null;
            cache.BeginSession(active);
            // Seeded from the fresh state so Update reports only changes that happen after the
            // session begins, not the initial state.
            reported = cache.State;
        }

        // Composition replaces unrelated managers in place. Clearing the observed snapshots forces the new
        // pipeline to consume the current one even if a previous manager happened to expose the same object.
        internal void InvalidateCatalog()
        {
            lastCatalog = null;
            sources = null;
            // Null inputs drop any pending or published result, so Current stays null until Update
            // supplies the new catalog.
            cache.SetInputs(null, null, null);
        }

        // Metadata-only reload: preserve already-valid profiles/costs but make source-dependent outputs pending
        // until the post-reload pipeline publishes a fresh sources object bound to this snapshot/rule set.
        internal void InvalidateSources()
        {
            sources = null;
            cache.SetInputs(null, null, null);
        }

        // Returns false for a local generator. When the host owns the reload pipeline, the sources value is
        // snapshot-bound and installed through the same publication fence as the generation that produced it.
        internal bool TrySetSources(long expectedRevision, ClassificationSourceSnapshot next)
        {
            // With an external sources generator, Update pulls sources itself each tick, so values
            // pushed in here are refused.
            if (getSources != null)
                return false;
            // Never reset the expected publication when a replacement snapshot is waiting for its first emit.
            if (!InputsAreCurrent())
                return false;
            // The cache rejects the value when the revision has moved on; sources is only updated
            // after the cache accepts it, keeping both in step.
            if (!cache.TrySetSources(expectedRevision, next))
                return false;
            sources = next;
            return true;
        }

        private bool InputsAreCurrent()
        {
            // Uses reference equality throughout, so an equal but newly built policy or catalog
            // still counts as changed.
            return policy.PolicyReady && lastPolicy != null && lastCatalog != null
                && policy.Effective == lastPolicy && getCatalog() == lastCatalog
                && (getSources == null || getSources() == sources);
        }

        internal void Update()
        {
            CatalogSnapshot catalog = getCatalog();
            // A new catalog object invalidates sources, since sources are bound to the snapshot
            // that produced them.
            if (catalog != lastCatalog)
            {
                lastCatalog = catalog;
                sources = null;
            }
            if (getSources != null)
                sources = getSources();

            // Any missing precondition clears the inputs but still ticks, letting the cache settle
            // or cancel in-flight work.
            if (!policy.PolicyReady || policy.Mode == PolicyMode.Offline || catalog == null
                || (requireSources && getSources != null && sources == null))
            {
                cache.SetInputs(null, null, null);
                cache.Tick();
                return;
            }

            CategoryPolicy effective = policy.Effective;
            // Recorded before SetPolicyInputs so InputsAreCurrent matches the policy this request
            // was made with.
            lastPolicy = effective;
            cache.SetPolicyInputs(catalog, effective, sources);
            cache.Tick();

            // Logging happens only on a state transition, so a steady Ready or GaveUp state is
            // reported once.
            if (reported == cache.State)
                return;

            reported = cache.State;
            if (reported == ClassificationState.Ready)
            {
                ClassifiedCatalog current = cache.Current;
                info("Read-only classification: " + current.Index.Items.Count + " player-item profiles, "
                    + current.ProfileScope.Excluded.Count + " excluded definitions, "
                    + "SHA-256 " + current.Index.Fingerprint + ".");
                // skippedReported outlives sessions, so a given skipped row is warned about once
                // per host even across reloads.
                foreach (string skip in current.Index.Skipped)
                    if (skippedReported.Add(skip))
                        warning("Classification skipped " + skip + ". Only this row is affected; report it to the mod that adds the item.");
            }
            else if (reported == ClassificationState.Failed)
                warning("Classification rejected: " + cache.Diagnostic);
        }

        public void Dispose()
        {
            cache.Dispose();
        }

        private readonly HashSet<string> skippedReported = new HashSet<string>(StringComparer.Ordinal);
    }
}
