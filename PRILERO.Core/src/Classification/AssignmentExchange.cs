/*
 * Validates authoritative assignments in the background, one job at a time, for a session that is
 * either the server (builds and encodes a snapshot from the catalog) or a client (parses a
 * received wire payload). Callers feed inputs through SetInputs and call Tick repeatedly; Tick
 * starts a worker when inputs are complete, polls it, enforces the deadline and publishes Current
 * or sets Faulted. Every input change bumps revision and cancels the token, and a finished worker
 * whose captured revision no longer matches is discarded as stale. Dispose hands any running task
 * to a continuation that releases its token source.
 */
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
        /// <summary>
        /// Receives the work delegate plus its token and must return a task; the default runs the
        /// work on the thread pool.
        /// </summary>
        private readonly Func<Func<AssignmentPublication>, CancellationToken, Task<AssignmentPublication>> schedule;
        /// <summary>
        /// Returns seconds, the same unit as the deadline.
        /// </summary>
        private readonly Func<double> clock;
        private readonly double deadline;
        private CatalogSnapshot catalog;
        private CategoryPolicy policy;
        private ClassifiedCatalog classified;
        private string wire = "";
        private bool server;
        private bool active;
        /// <summary>
        /// True when inputs are complete and no worker has yet been started for the current
        /// revision.
        /// </summary>
        private bool pending;
        private bool disposed;
        /// <summary>
        /// Incremented on every Invalidate; workerRevision holds the value captured when the
        /// running worker started, and a mismatch marks its result stale.
        /// </summary>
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
            // NaN fails both range comparisons, so it needs its own check; accepted values are
            // greater than 0 and at most 300.
            if (deadlineSeconds <= 0.0 || deadlineSeconds > 300.0 || double.IsNaN(deadlineSeconds))
                throw new ArgumentOutOfRangeException(nameof(deadlineSeconds));
            this.schedule = schedule ?? ((work, token) => Task.Run(work, token));
            // Dividing ticks by ticks per second gives seconds.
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
            // With catalog cleared, Invalidate leaves pending false, so nothing runs until
            // SetInputs supplies inputs.
            Invalidate();
        }

        public void Invalidate()
        {
            revision++;
            Current = null;
            Faulted = false;
            // A client with an empty payload stays idle; a server needs no payload.
            pending = active && catalog != null && policy != null && (server || wire.Length > 0);
            // Only signals the running worker; Tick or Dispose disposes the source later.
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
            // Compares by reference, so a new object with equal content still restarts validation,
            // while identical inputs keep Current.
            if (server == isServer && ReferenceEquals(catalog, nextCatalog) && ReferenceEquals(policy, nextPolicy) && ReferenceEquals(classified, nextClassified) && wire == payload)
                return;
            // Invalidate runs before the fields change so the old worker is cancelled and made
            // stale; pending is recomputed below because Invalidate saw the old inputs.
            Invalidate();
            server = isServer;
            catalog = nextCatalog;
            policy = nextPolicy;
            classified = nextClassified;
            wire = payload;
            pending = active && catalog != null && policy != null && (server || wire.Length > 0);
        }

        public void Tick()
        {
            if (worker != null)
            {
                // Example: started at 100 with deadline 30, a clock of 130 times out. The revision
                // check keeps a timeout from firing again, since Invalidate moves revision past
                // workerRevision.
                if (clock() - started >= deadline && workerRevision == revision)
                {
                    Invalidate();
                    // Prevents relaunching the same inputs; only new inputs or a later Invalidate
                    // re-arm it.
                    pending = false;
                    Faulted = true;
                    Diagnostic = "Authoritative assignment worker deadline exceeded; readiness blocked.";
                }
                if (!worker.IsCompleted)
                    return;
                var finishedTask = worker;
                worker = null;
                // Evaluated before the source is disposed, since IsCancellationRequested needs it.
                bool stale = disposed || !active || workerRevision != revision || cancellation.IsCancellationRequested;
                cancellation.Dispose();
                cancellation = null;
                try
                {
                    // GetResult rethrows the task's own exception rather than an
                    // AggregateException, so its message reaches Diagnostic.
                    AssignmentPublication result = finishedTask.GetAwaiter().GetResult();
                    if (!stale)
                    {
                        // A null result goes through the catch below and faults the exchange.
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
            // Lets a newly pending job start in the same Tick that harvested the previous one.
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
            // Copies inputs into locals so the background work never reads fields that SetInputs
            // may change.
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
                    string payload = capturedServer
                        ? AuthoritativeAssignmentsCodec.ToWire(result, token)
                        : capturedWire;
                    // Checks again after the work so a result made obsolete meanwhile ends as
                    // cancelled.
                    token.ThrowIfCancellationRequested();
                    return new AssignmentPublication(result, payload);
                }, token) ?? throw new InvalidOperationException("Assignment scheduler returned no task.");
            }
            catch (Exception exception)
            {
                // Reached when the scheduler throws or returns no task; pending is already false,
                // so Tick does not retry.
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
            // With active now false, Invalidate leaves pending false and cancels any worker.
            Invalidate();
            if (worker != null)
            {
                CancellationTokenSource owned = cancellation;
                // The worker may still hold the token, so the source is disposed only after it
                // finishes; reading Exception marks any failure as observed.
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


}
