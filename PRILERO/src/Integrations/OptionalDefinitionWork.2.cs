/*
 * Runs one background build of source facts from a copy of the caller's observations and hands the
 * result back through a cooperative iterator. Capture first waits out and releases any job still
 * held, yielding null while it runs, then copies the observations and starts the build with a
 * fresh cancellation source. It yields null until the build finishes and then yields each fact. A
 * second Capture is rejected while one is active. Dispose cancels a held job and disposes its
 * cancellation source once the task ends, and ReapRetired releases a finished job between
 * captures.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations
{
    /// <summary>
    /// Owns one copied-observation worker and preverified-fact transfer. It never
    /// promotes captured facts.
    /// </summary>
    internal sealed class OptionalDefinitionWork : IDisposable
    {
        /// <summary>
        /// Starts the worker; it receives the catalog, capability, copied observations and the
        /// job's token, and must return a non-null task.
        /// </summary>
        private readonly Func<CatalogSnapshot, OptionalCapability, IReadOnlyList<OptionalDefinitionObservation>, CancellationToken, Task<IReadOnlyList<LoadedSourceFact>>> build;
        private Job job;
        private bool capturing;
        private bool disposed;

        internal OptionalDefinitionWork(Func<CatalogSnapshot, OptionalCapability, IReadOnlyList<OptionalDefinitionObservation>, CancellationToken, Task<IReadOnlyList<LoadedSourceFact>>> build = null)
        {
            // The default runs the evidence build on the thread pool under the same token, so a
            // cancel before it starts skips the build.
            this.build = build ?? ((snapshot, capability, input, cancellation) =>
                Task.Run(() => OptionalDefinitionEvidence.Build(snapshot, capability, input, cancellation), cancellation));
        }

        internal IEnumerable<LoadedSourceFact> Capture(
            CatalogSnapshot catalog, OptionalCapability capability,
            IReadOnlyList<OptionalDefinitionObservation> observations)
        {
            CheckDisposed();
            // Overlapping enumerations are rejected because they would share the single job slot.
            if (capturing) throw new InvalidOperationException("Optional definition capture is already active.");
            capturing = true;
            Job owned = null;
            try
            {
                // A job left by an earlier enumeration that stopped before its worker finished was
                // cancelled in that finally but still fills the slot, so wait for it and then
                // release it.
                while (job != null)
                {
                    if (!job.Task.IsCompleted) { yield return null; CheckDisposed(); continue; }
                    ReleaseCompleted();
                }
                CheckDisposed();
                // Example: supported with 20000 observations copies 16385; unsupported copies none
                // and the worker gets an empty array.
                int observationCount = capability.Supported
                    ? Math.Min(observations.Count, 16385)
                    : 0;
                // The worker reads this private array, not the caller's list.
                var copy = new OptionalDefinitionObservation[observationCount];
                for (var i = 0; i < observationCount; i++) copy[i] = observations[i];
                owned = new Job();
                try
                {
                    owned.Task = build(catalog, capability, copy, owned.Cancellation.Token)
                        ?? throw new InvalidOperationException(
                            "Optional definition worker was not created.");
                }
                catch
                {
                    // The factory threw or returned null, so job never took ownership and the
                    // token source is disposed here.
                    owned.Cancellation.Dispose();
                    owned = null;
                    throw;
                }
                // Published only after the task exists, so ReleaseCompleted and Dispose find a
                // task to inspect.
                job = owned;
                while (!owned.Task.IsCompleted)
                {
                    yield return null;
                    CheckDisposed();
                }
                CheckDisposed();
                // GetResult rethrows the worker's own exception rather than an AggregateException.
                var captured = owned.Task.GetAwaiter().GetResult()
                    ?? throw new InvalidOperationException("Optional definition worker returned no facts.");
                // Released before facts are yielded, so the slot is already empty if the consumer
                // stops early.
                ReleaseCompleted();
                owned = null;
                foreach (var fact in captured)
                {
                    CheckDisposed();
                    yield return fact;
                }
            }
            finally
            {
                // Reached with owned set only when enumeration ends while the worker still runs;
                // it is cancelled but left in job for the next Capture or ReapRetired to release.
                if (owned != null && ReferenceEquals(job, owned)) owned.Cancellation.Cancel();
                capturing = false;
            }
        }

        private void ReleaseCompleted()
        {
            var completed = job; job = null;
            // Reading Exception marks a faulted task's exception as observed.
            _ = completed.Task.Exception;
            completed.Cancellation.Dispose();
        }

        private void CheckDisposed()
        {
            if (disposed) throw new ObjectDisposedException(nameof(OptionalDefinitionWork));
        }

        internal void ReapRetired()
        {
            CheckDisposed();
            // A job that an active capture is waiting on is left alone.
            if (!capturing && job != null && job.Task.IsCompleted) ReleaseCompleted();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            var old = job; job = null;
            if (old == null) return;
            old.Cancellation.Cancel();
            // The token source is disposed only after the task ends, since the worker may still
            // use its token.
            old.Task.ContinueWith(task => { _ = task.Exception; old.Cancellation.Dispose(); },
                TaskScheduler.Default);
        }

        private sealed class Job
        {
            internal Task<IReadOnlyList<LoadedSourceFact>> Task;
            internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        }
    }
}
