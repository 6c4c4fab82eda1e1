/*
 * Captures a caller-supplied stream of catalog facts in time-boxed slices across repeated Tick
 * calls, then builds a CatalogSnapshot from them on a background task. State goes Pending,
 * Capturing, Building, then FactsReady or Failed, or Dormant when no session is active; only
 * BeginSession or Invalidate moves the cache out of FactsReady. Each Invalidate bumps revision,
 * and a worker started under an older revision has its outcome ignored. Failures retry after a
 * delay up to the configured count, and one deadline covers capture and build together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PRILERO.Core.Catalog
{
    /// <summary>Captures and validates only facts for the currently active bounded session.</summary>
    public sealed class CatalogCache : IDisposable
    {
        public string Diagnostic { get; private set; } = "No active catalog session.";
        public CatalogState State { get; private set; }
        public int Retries => attempts;
        public bool GaveUp => State == CatalogState.Failed;
        public CatalogSnapshot? Current { get; private set; }
        public long Revision => revision;
        public double MaximumStepMilliseconds { get; private set; }
        private readonly CatalogLimits limits;
        private readonly Func<IReadOnlyList<CatalogFact>, CancellationToken, Task<CatalogSnapshot>> build;
        private readonly Func<double> clock;
        private readonly int retries;
        private readonly double retryMilliseconds;
        private int attempts;
        private double retryAt;
        private IEnumerator<CatalogFact>? reader;
        private List<CatalogFact>? rows;
        private Task<CatalogSnapshot>? worker;
        private CancellationTokenSource? cancellation;
        private long revision;
        private long workerRevision;
        private bool active;
        private double started;
        private int bytes;
        private int items;
        private int recipes;
        public CatalogCache(CatalogLimits? limits = null,
            Func<IReadOnlyList<CatalogFact>, CancellationToken, Task<CatalogSnapshot>>? build = null, Func<double>? milliseconds = null, int retries = 0, double retrySeconds = 3)
        {
            // NaN is rejected explicitly because it fails every range comparison.
            if (retries < 0 || retries > 10 || double.IsNaN(retrySeconds) || retrySeconds < 0 || retrySeconds > 60)
                throw new ArgumentOutOfRangeException(nameof(retries));
            this.retries = retries; retryMilliseconds = retrySeconds * 1000;
            this.limits = limits ?? new CatalogLimits();
            this.build = build ?? ((facts, token) => Task.Run(() => CatalogSnapshot.Build(facts, this.limits, token), token));
            clock = milliseconds ?? (() => Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
        }
        /// <summary>
        /// The active flag is set first because Invalidate reads it to choose Pending or Dormant.
        /// </summary>
        public void BeginSession(bool isActive) { active = isActive; Invalidate(); MaximumStepMilliseconds = 0; }
        public void Invalidate()
        {
            // Raising revision orphans any running worker; its token source is cancelled here but
            // released later by Tick's finally block or Dispose.
            revision++; Current = null; attempts = 0; retryAt = 0; cancellation?.Cancel();
            var cleanup = ReleaseCapture();
            State = active ? CatalogState.Pending : CatalogState.Dormant;
            Diagnostic = active ? "Loaded catalog inputs changed; facts pending." : "No active catalog session.";
            // A failed enumerator disposal leaves the session Failed without going through Fail,
            // so no retry is scheduled.
            if (cleanup is not null && active) { State = CatalogState.Failed; Diagnostic = "Capture cleanup failed: " + cleanup.Message; }
        }
        public void Tick(Func<IEnumerable<CatalogFact>?> open)
        {
            if (worker is not null)
            {
                if (!worker.IsCompleted)
                {
                    // After a Fail here the cache waits for the old task to finish before any
                    // retry starts capturing.
                    if (State == CatalogState.Building && clock() - started >= limits.BuildSeconds * 1000) Fail("Catalog build deadline exceeded.");
                    return;
                }
                try
                {
                    CatalogSnapshot result = worker.GetAwaiter().GetResult();
                    // A result is kept only if the session is still active, still Building and on
                    // the same revision; the deadline is checked again because the task may have
                    // finished late.
                    if (active && State == CatalogState.Building && workerRevision == revision)
                        if (clock() - started >= limits.BuildSeconds * 1000) Fail("Catalog build deadline exceeded.");
                        else { Current = result; State = CatalogState.FactsReady; Diagnostic = "Loaded facts ready; classification remains pending."; }
                }
                catch (Exception e) { if (State == CatalogState.Building && workerRevision == revision) Fail(e.GetType().Name + ": " + e.Message); }
                finally { worker = null; cancellation!.Dispose(); cancellation = null; }
            }
            if (!active || State is CatalogState.FactsReady or CatalogState.Failed) return;
            try
            {
                double step = clock();
                if (State == CatalogState.Pending)
                {
                    if (step < retryAt) return;
                    IEnumerable<CatalogFact>? value = open();
                    // A null stream means inputs are not ready yet; the cache stays Pending and
                    // asks again next tick.
                    if (value is null) return;
                    started = step; rows = new(); bytes = items = recipes = 0; reader = value.GetEnumerator(); State = CatalogState.Capturing;
                }
                if (clock() - started >= limits.BuildSeconds * 1000) { Fail("Catalog build deadline exceeded."); return; }
                // Each tick reads at most StepsPerTick facts and stops early once
                // SliceMilliseconds have passed since this tick began, with time spent in open
                // counted.
                for (int i = 0; i < limits.StepsPerTick && clock() - step < limits.SliceMilliseconds; i++)
                {
                    double item = clock();
                    bool more = reader!.MoveNext(); if (more && reader.Current is not null)
                    {
                        // Running totals go by reference along with the row count this fact would
                        // make; anything CheckBounds throws reaches the catch below and fails the
                        // capture.
                        CatalogSnapshot.CheckBounds(reader.Current, limits, rows!.Count + 1, ref bytes, ref items, ref recipes);
                        rows!.Add(reader.Current);
                    }
                    MaximumStepMilliseconds = Math.Max(MaximumStepMilliseconds, clock() - item);
                    if (!more)
                    {
                        // The read-only wrapper keeps the list reachable after ReleaseCapture
                        // clears the field.
                        ReadOnlyCollection<CatalogFact> complete = rows!.AsReadOnly();
                        Exception? cleanup = ReleaseCapture(); if (cleanup is not null) throw cleanup;
                        cancellation = new CancellationTokenSource(); workerRevision = revision; State = CatalogState.Building;
                        worker = build(complete, cancellation.Token) ?? throw new InvalidOperationException("Catalog worker was not created.");
                        break;
                    }
                }
            }
            catch (Exception e) { Fail(e.GetType().Name + ": " + e.Message); }
        }
        private Exception? ReleaseCapture()
        {
            // Fields are cleared before disposal so they stay cleared if Dispose throws; the
            // exception is returned so the caller can fold it into the diagnostic.
            IEnumerator<CatalogFact>? value = reader; reader = null; rows = null;
            try { value?.Dispose(); return null; } catch (Exception e) { return e; }
        }
        private void Fail(string message)
        {
            cancellation?.Cancel();
            // The source is disposed here only when no worker holds its token; otherwise Tick's
            // finally block or Dispose releases it.
            if (worker is null) { cancellation?.Dispose(); cancellation = null; }
            Exception? cleanup = ReleaseCapture(); Current = null; State = CatalogState.Failed;
            Diagnostic = message + (cleanup is null ? "" : " Cleanup: " + cleanup.Message);
            // With retries 2 and a 3 second delay, the first failure sets attempts to 1 and
            // returns to Pending with the next open held back 3000 ms and "(1 of 2)" in the
            // diagnostic; the third failure stays Failed.
            if (!active || cleanup is not null || attempts >= retries) return;
            attempts++; retryAt = clock() + retryMilliseconds; State = CatalogState.Pending;
            Diagnostic += string.Format(" Trying again in {0:0.#} s ({1} of {2}).",
                retryMilliseconds / 1000, attempts, retries);
        }
        public void Dispose()
        {
            BeginSession(false);
            if (worker is not null)
            {
                var owned = cancellation;
                // Reading task.Exception keeps a faulted task from going unobserved, and the token
                // source is disposed only after the task is done with it.
                worker.ContinueWith(task => { _ = task.Exception; owned!.Dispose(); }, TaskScheduler.Default);
                worker = null;
                cancellation = null;
            }
        }
    }
}
