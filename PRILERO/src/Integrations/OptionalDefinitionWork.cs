/*
 * Runs the optional definition evidence build on a worker so the calling thread can keep going.
 * Capture is an iterator the caller steps once per frame: it yields null while work is pending,
 * then yields the facts one by one. Only one job is held at a time. A new Capture first waits for
 * and releases any job left by an earlier, abandoned capture, and ReapRetired can release such a
 * job between captures. Dispose cancels a held job without waiting and makes every later call
 * throw ObjectDisposedException.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations
{
    // Builds the optional definition evidence on a worker task so the main thread is not
    // blocked; the caller enumerates Capture over several frames and receives the facts
    // once the worker has finished. At most one job is held at a time.
    internal sealed class OptionalDefinitionWork : System.IDisposable
    {
        /// <summary>
        /// Starts the build for a catalog, capability and observations. The default runs
        /// OptionalDefinitionEvidence.Build on the thread pool with the job's token; a function
        /// passed to the constructor replaces it.
        /// </summary>
        private readonly System.Func<
            PRILERO.Core.Catalog.CatalogSnapshot,
            PRILERO.Core.Classification.OptionalCapability,
            System.Collections.Generic.IReadOnlyList<
                PRILERO.Core.Classification.OptionalDefinitionObservation
            >,
            System.Threading.CancellationToken,
            System.Threading.Tasks.Task<
                System.Collections.Generic.IReadOnlyList<
                    PRILERO.Core.Classification.LoadedSourceFact
                >
            >
        > build;
        /// <summary>
        /// The one outstanding job. After an abandoned capture it can outlive that Capture until
        /// the next Capture or ReapRetired releases it.
        /// </summary>
        private OptionalDefinitionWork.Job job;
        /// <summary>
        /// True while a Capture enumeration is running, so a second one is refused.
        /// </summary>
        private bool capturing;
        private bool disposed;

        internal OptionalDefinitionWork(
            System.Func<
                PRILERO.Core.Catalog.CatalogSnapshot,
                PRILERO.Core.Classification.OptionalCapability,
                System.Collections.Generic.IReadOnlyList<
                    PRILERO.Core.Classification.OptionalDefinitionObservation
                >,
                System.Threading.CancellationToken,
                System.Threading.Tasks.Task<
                    System.Collections.Generic.IReadOnlyList<
                        PRILERO.Core.Classification.LoadedSourceFact
                    >
                >
            > build = null
        ) =>
            this.build =
                build
                ?? ((catalog, capability, input, token) => Task.Run(() =>
                    PRILERO.Core.Classification.OptionalDefinitionEvidence.Build(
                        catalog,
                        capability,
                        input,
                        token
                    ), token));


        /// <summary>
        /// Because this is an iterator, none of the body runs until the first MoveNext, and that
        /// includes the disposal and reentry checks. Disposing the enumerator before it ends
        /// cancels a worker that is still running.
        /// </summary>
        internal IEnumerable<LoadedSourceFact> Capture(CatalogSnapshot catalog, OptionalCapability capability, IReadOnlyList<OptionalDefinitionObservation> observations)
        {
            CheckDisposed();
            if (capturing) throw new System.InvalidOperationException("Optional definition capture is already active.");
            capturing = true;
            Job owned = null;
            try
            {
                // A job left by an abandoned capture is waited for one frame at a time and
                // released before a new job starts.
                while (job != null)
                {
                    if (!job.Task.IsCompleted)
                    {
                        yield return null;
                        CheckDisposed();
                    }
                    else
                    {
                        ReleaseCompleted();
                    }
                }
                CheckDisposed();
                // At most 16385 observations, which is (16 << 10) + 1, are copied, and none when
                // the capability is not supported; for 20000 observations, 16385 are passed. The
                // copy keeps later changes to the caller's list away from the worker.
                int count = capability.Supported ? System.Math.Min(observations.Count, (16 << 10) + 1) : 0;
                OptionalDefinitionObservation[] input = new OptionalDefinitionObservation[count];
                for (int i = 0; i < count; i++) input[i] = observations[i];
                owned = new Job();
                try
                {
                    owned.Task = build(catalog, capability, input, owned.Cancellation.Token)
                        ?? throw new System.InvalidOperationException("Optional definition worker was not created.");
                }
                catch
                {
                    // A build that throws or returns null never becomes the held job. Its token
                    // source is disposed and the error reaches the caller.
                    owned.Cancellation.Dispose();
                    owned = null;
                    throw;
                }
                // Stored before waiting, so an abandoned capture leaves the job for the next
                // Capture or ReapRetired.
                job = owned;
                while (!owned.Task.IsCompleted)
                {
                    yield return null;
                    CheckDisposed();
                }
                CheckDisposed();
                // GetResult rethrows the worker's exception or a cancellation exception. The job
                // then stays held until the next Capture or ReapRetired releases it.
                IReadOnlyList<LoadedSourceFact> facts = owned.Task.GetAwaiter().GetResult()
                    ?? throw new System.InvalidOperationException("Optional definition worker returned no facts.");
                // Released before the facts are handed out, so stopping partway through them
                // leaves no job behind.
                ReleaseCompleted();
                owned = null;
                foreach (LoadedSourceFact fact in facts)
                {
                    CheckDisposed();
                    yield return fact;
                }
            }
            finally
            {
                // Cancels only a worker this capture started and still holds, as when the
                // enumerator is disposed while waiting. After the release above, owned is null and
                // nothing is cancelled.
                if (owned != null && job == owned) owned.Cancellation.Cancel();
                capturing = false;
            }
        }

        private void ReleaseCompleted()
        {
            // Callers make sure a job is held and its task has finished.
            Job done = job;
            job = null;
            // Retrieve the exception so a fault cannot be reported as unobserved later.
            _ = done.Task.Exception;
            done.Cancellation.Dispose();
        }

        private void CheckDisposed()
        {
            if (disposed) throw new System.ObjectDisposedException(nameof(OptionalDefinitionWork));
        }

        // Releases a completed job left behind while no capture is running.
        internal void ReapRetired()
        {
            CheckDisposed();
            // Skipped while a capture is running, since that capture manages its own job, and
            // while the worker is still working.
            if (!capturing && job != null && job.Task.IsCompleted) ReleaseCompleted();
        }

        public void Dispose()
        {
            // Later calls do nothing. A capture in progress throws ObjectDisposedException on its
            // next step.
            if (disposed) return;
            disposed = true;
            Job old = job;
            job = null;
            if (old == null) return;
            old.Cancellation.Cancel();
            // Never block waiting for the worker; the continuation disposes the
            // cancellation source once the worker lets go.
            old.Task.ContinueWith(task =>
            {
                _ = task.Exception;
                old.Cancellation.Dispose();
            }, TaskScheduler.Default);
        }

        private sealed class Job
        {
            /// <summary>
            /// Assigned after construction, once build has returned the task.
            /// </summary>
            internal Task<IReadOnlyList<LoadedSourceFact>> Task;
            internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        }
    }
}
