/*
 * Drives one loaded-source capture across repeated Tick calls. SetCatalog and BeginSession reset
 * state through Invalidate. While Pending, Tick opens the source enumerable and drains it a few
 * steps per call, then hands the captured list to an asynchronous build delegate. Later ticks poll
 * that worker and publish its receipt as Current only if neither the revision nor the catalog
 * changed since launch. Invalidate, Fail and Dispose share the revision counter, the cancellation
 * source and the enumerator, and each releases them; Fail can also return the cache to Pending for
 * a limited number of delayed retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

/// <summary>Frame-bounded coordinator: each tick advances at most a fixed number
/// of resumable enumerator steps and measures the longest step using a
/// nonblocking clock.</summary>
public sealed class LoadedSourceCache : IDisposable
{
    private readonly LoadedSourceLimits limits;
    private readonly Func<CatalogSnapshot, IReadOnlyList<LoadedSourceFact>, CancellationToken, Task<LoadedSourceReceipt>> build;
    private readonly Func<double> clock;
    private CatalogSnapshot? catalog;
    /// <summary>
    /// Enumerator drained a few steps per tick; this cache owns it and disposes it only through
    /// ReleaseCapture.
    /// </summary>
    private IEnumerator<LoadedSourceFact>? reader;
    private List<LoadedSourceFact>? rows;
    private Task<LoadedSourceReceipt>? worker;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Incremented by every Invalidate; a worker result is accepted only while workerRevision still
    /// equals it, so results built from older inputs are dropped.
    /// </summary>
    private long revision;
    private long workerRevision;
    private CatalogSnapshot? workerCatalog;
    private bool active;
    /// <summary>
    /// Clock reading in milliseconds when capture began; the BuildSeconds deadline is measured from
    /// here and so covers capture and build together.
    /// </summary>
    private double started;
    /// <summary>
    /// Running UTF-8 byte total of the facts stored so far, compared with MaxScalarBytes.
    /// </summary>
    private int bytes;
    /// <summary>
    /// Retries used since the last Invalidate; Fail stops scheduling retries once this reaches
    /// retries.
    /// </summary>
    private int attempts;
    private readonly int retries;
    private readonly double retryMilliseconds;
    /// <summary>
    /// Clock time before which a Pending tick will not reopen the source; Invalidate resets it to 0
    /// so the first attempt is immediate.
    /// </summary>
    private double retryAt;
    public LoadedSourceState State { get; private set; }
    public LoadedSourceReceipt? Current { get; private set; }
    public long Revision => revision;
    public double MaximumStepMilliseconds { get; private set; }
    public int Retries => attempts;
    public string Diagnostic { get; private set; } = "No active source session.";

    /// <summary>
    /// retries must be 0–10 and retrySeconds 0–60, otherwise construction throws. The default build
    /// runs LoadedSourceReceipt.Build on the thread pool with the token, and the default clock
    /// turns Stopwatch ticks into milliseconds.
    /// </summary>
    public LoadedSourceCache(LoadedSourceLimits? limits = null,
        Func<CatalogSnapshot, IReadOnlyList<LoadedSourceFact>, CancellationToken, Task<LoadedSourceReceipt>>? build = null,
        Func<double>? milliseconds = null, int retries = 0, double retrySeconds = 3)
    {
        if (retries is < 0 or > 10 || double.IsNaN(retrySeconds) || retrySeconds < 0 || retrySeconds > 60)
            throw new ArgumentOutOfRangeException(nameof(retries));
        this.retries = retries; retryMilliseconds = retrySeconds * 1000;
        this.limits = limits ?? new LoadedSourceLimits();
        this.build = build ?? ((loaded, facts, token) => Task.Run(() =>
            LoadedSourceReceipt.Build(loaded, facts, this.limits, token), token));
        clock = milliseconds ?? (() => Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    /// <summary>
    /// Clears the catalog as well, so even an active session does nothing in Tick until SetCatalog
    /// supplies one.
    /// </summary>
    public void BeginSession(bool isActive)
    {
        active = isActive; catalog = null; Invalidate(); MaximumStepMilliseconds = 0;
    }

    /// <summary>
    /// Compares by reference: passing the same instance keeps progress, while any other instance,
    /// even with equal content, restarts capture.
    /// </summary>
    public void SetCatalog(CatalogSnapshot next) { if (!ReferenceEquals(catalog, next)) { catalog = next; Invalidate(); } }
    /// <summary>
    /// Cancels a running worker but leaves it in place; Tick later collects it and discards its
    /// result because the revision no longer matches. In an active session, an enumerator Dispose
    /// failure leaves the state Failed with no retry.
    /// </summary>
    public void Invalidate()
    {
        revision++;
        Current = null;
        cancellation?.Cancel();
        attempts = 0;
        retryAt = 0;
        var cleanup = ReleaseCapture();
        State = active ? LoadedSourceState.Pending : LoadedSourceState.Idle;
        Diagnostic = active ? "Fresh loaded source inputs pending." : "No active source session.";
        if (cleanup != null && active)
        {
            State = LoadedSourceState.Failed;
            Diagnostic = "Source cleanup failed: " + cleanup.Message;
        }
    }

    public void Tick(Func<IEnumerable<LoadedSourceFact>> open)
    {
        if (worker != null)
        {
            // While the worker runs, only the deadline is checked, measured from capture start
            // rather than from launch.
            if (!worker.IsCompleted)
            {
                if (State is LoadedSourceState.Building && clock() - started >= limits.BuildSeconds * 1000) Fail("Loaded source build deadline exceeded.");
                return;
            }
            try
            {
                var result = worker.GetAwaiter().GetResult();
                // Any other outcome is discarded silently, keeping whatever state Invalidate or
                // Fail already set.
                if (active && State is LoadedSourceState.Building
                    && workerRevision == revision && ReferenceEquals(workerCatalog, catalog))
                {
                    if (clock() - started >= limits.BuildSeconds * 1000) Fail("Loaded source build deadline exceeded.");
                    else if (result.Snapshot.CatalogFingerprint != catalog.Fingerprint) Fail("Source worker returned a different catalog binding.");
                    else { Current = result; State = LoadedSourceState.Ready; Diagnostic = "Fresh bounded loaded-definition receipt ready; coverage is partial."; }
                }
            }
            catch (Exception error) { if (State is LoadedSourceState.Building && workerRevision == revision) Fail(error.GetType().Name + ": " + error.Message); }
            finally { worker = null; workerCatalog = null; cancellation!.Dispose(); cancellation = null; }
        }
        if (!active || catalog == null || State is LoadedSourceState.Ready or LoadedSourceState.Building) return;
        try
        {
            double now = clock();
            if (State == LoadedSourceState.Pending)
            {
                // A null source means inputs are not yet available; the cache stays Pending and
                // asks again next tick.
                if (now < retryAt) return;
                var source = open();
                if (source == null) return;
                started = now; rows = []; bytes = 0; reader = source.GetEnumerator();
                State = LoadedSourceState.Capturing;
            }
            if (clock() - started >= limits.BuildSeconds * 1000) { Fail("Loaded source build deadline exceeded."); return; }
            // Stops at whichever comes first, StepsPerTick steps or SliceMilliseconds since this
            // tick began; with defaults, 32 steps or 1 ms. Time is checked only before each step,
            // so one slow MoveNext can overrun the slice, which MaximumStepMilliseconds records.
            for (int i = 0; i < limits.StepsPerTick && clock() - now < limits.SliceMilliseconds; i++)
            {
                double before = clock();
                bool moved = reader!.MoveNext();
                // Null items are consumed but neither stored nor counted toward the limits.
                if (moved && reader.Current != null)
                {
                    // Checked before adding: with MaxFacts 65536, the 65537th stored fact throws
                    // and the catch routes it to Fail.
                    if (rows!.Count >= limits.MaxFacts) throw new InvalidOperationException("Loaded source fact limit exceeded.");
                    bytes = checked(bytes + reader.Current.ScalarBytes);
                    if (bytes > limits.MaxScalarBytes) throw new InvalidOperationException("Loaded source scalar limit exceeded.");
                    rows.Add(reader.Current);
                }
                MaximumStepMilliseconds = Math.Max(MaximumStepMilliseconds, clock() - before);
                if (!moved)
                {
                    // The read-only wrapper keeps the list alive after ReleaseCapture clears the
                    // rows field.
                    var captured = rows!.AsReadOnly();
                    var cleanup = ReleaseCapture();
                    if (cleanup != null) throw cleanup;
                    cancellation = new CancellationTokenSource();
                    // Revision and catalog are recorded before launch so the poll above can tell
                    // whether the result still matches; if build throws synchronously, Fail sees
                    // no worker and disposes the new cancellation source.
                    workerRevision = revision;
                    workerCatalog = catalog;
                    State = LoadedSourceState.Building;
                    worker = build(catalog, captured, cancellation.Token) ?? throw new InvalidOperationException("Source worker was not created.");
                    break;
                }
            }
        }
        catch (Exception error) { Fail(error.GetType().Name + ": " + error.Message); }
    }

    /// <summary>
    /// Returns the Dispose exception instead of throwing, so each caller chooses between failing
    /// and reporting it.
    /// </summary>
    private Exception? ReleaseCapture()
    {
        var closing = reader; reader = null; rows = null;
        try { closing?.Dispose(); return null; }
        catch (Exception error) { return error; }
    }

    /// <summary>
    /// A worker still running keeps its cancellation source for Tick's finally to dispose. A retry
    /// happens only when the session is active, cleanup succeeded and attempts &lt; retries. With
    /// retries 2 and 3 s, the first two failures return to Pending with retryAt now+3000 and a note
    /// like "(1 of 2)", and the third stays Failed.
    /// </summary>
    private void Fail(string message)
    {
        cancellation?.Cancel();
        if (worker == null) { cancellation?.Dispose(); cancellation = null; }
        var cleanup = ReleaseCapture();
        Current = null;
        State = LoadedSourceState.Failed;
        Diagnostic = message + (cleanup == null ? "" : " Cleanup: " + cleanup.Message);
        if (!active || cleanup != null || attempts >= retries) return;
        attempts++;
        retryAt = clock() + retryMilliseconds;
        State = LoadedSourceState.Pending;
        Diagnostic += $" Trying again in {retryMilliseconds / 1000:0.#} s ({attempts} of {retries}).";
    }

    /// <summary>
    /// BeginSession(false) cancels and goes Idle; a running worker is detached, and its
    /// continuation observes any exception and disposes the cancellation source once the worker
    /// finishes.
    /// </summary>
    public void Dispose()
    {
        BeginSession(false);
        if (worker != null)
        {
            var owned = cancellation!;
            _ = worker.ContinueWith(task => { _ = task.Exception; owned.Dispose(); }, TaskScheduler.Default);
            worker = null; workerCatalog = null; cancellation = null;
        }
    }
}
