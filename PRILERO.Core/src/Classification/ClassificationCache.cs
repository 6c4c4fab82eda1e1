/*
 * Keeps the latest catalog, rule or policy inputs and source snapshot, and builds a
 * ClassifiedCatalog from them on a scheduled worker. BeginSession, SetInputs, SetPolicyInputs and
 * TrySetSources change the inputs. Any real change goes through Invalidate, which bumps the
 * revision, clears Current, cancels the running build and returns to Pending. The owner calls Tick
 * repeatedly from one thread. Tick collects a finished worker, enforces the deadline, lets
 * StageRetry re-arm failed builds and starts a new build when Pending. A result is accepted only
 * if the revision it was started under is still current, so stale builds are dropped.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PRILERO.Core.Catalog;
using PRILERO.Core.Policy;

namespace PRILERO.Core.Classification;

public sealed class ClassificationCache : IDisposable
{
    /// <summary>
    /// Optional injected builder, used only on the rule-set path; when null,
    /// ClassificationPipeline.Build runs through schedule instead.
    /// </summary>
    private readonly Func<CatalogSnapshot, ClassificationRuleSet, ClassificationSourceSnapshot, CancellationToken, Task<ClassifiedCatalog>>? build;
    /// <summary>
    /// Runs build work off the caller's thread; it defaults to Task.Run with the cancellation
    /// token.
    /// </summary>
    private readonly Func<Func<ClassifiedCatalog>, CancellationToken, Task<ClassifiedCatalog>> schedule;
    private readonly Func<double> clock;
    /// <summary>
    /// Retry state shared by Tick, Fail and the public Retries/RetryInSeconds; every Invalidate
    /// resets it.
    /// </summary>
    private readonly StageRetry retry = new(0, 0d, 1000d);
    private readonly double deadlineMilliseconds;
    private CatalogSnapshot? catalog;
    private ClassificationRuleSet? rules;
    private CategoryPolicy? policy;
    private ClassificationSourceSnapshot? sources;
    private Task<ClassifiedCatalog>? worker;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Incremented by every Invalidate; workerRevision records its value when a build starts, and
    /// Tick compares the two to reject results built from replaced inputs.
    /// </summary>
    private long revision;
    private long workerRevision;
    private bool active, disposed;
    /// <summary>
    /// Clock reading in milliseconds when the current build started, measured against
    /// deadlineMilliseconds.
    /// </summary>
    private double started;
    public int Retries => retry.Attempts;
    public double RetryInSeconds => retry.SecondsUntil(clock());
    public ClassificationState State { get; private set; }
    public string Diagnostic { get; private set; } = "No active classification session.";
    public ClassifiedCatalog? Current { get; private set; }
    public long Revision => revision;
    public ClassificationCache(
        Func<CatalogSnapshot, ClassificationRuleSet, ClassificationSourceSnapshot, CancellationToken, Task<ClassifiedCatalog>>? build = null,
        Func<double>? milliseconds = null,
        double deadlineMilliseconds = 30000,
        Func<Func<ClassifiedCatalog>, CancellationToken, Task<ClassifiedCatalog>>? schedule = null)
    {
        // The deadline must be finite and in (0, 300000] milliseconds, so NaN, zero, negatives and
        // anything over five minutes throw.
        if (double.IsNaN(deadlineMilliseconds) || double.IsInfinity(deadlineMilliseconds) ||
            deadlineMilliseconds <= 0 || deadlineMilliseconds > 300000)
            throw new ArgumentOutOfRangeException(nameof(deadlineMilliseconds));
        this.deadlineMilliseconds = deadlineMilliseconds;
        this.build = build;
        this.schedule = schedule ?? ((work, token) => Task.Run(work, token));
        // Converts Stopwatch ticks to milliseconds as timestamp × 1000 / Frequency.
        clock = milliseconds ?? (() => Stopwatch.GetTimestamp() * (1000d / Stopwatch.Frequency));
    }
    public void BeginSession(bool isActive)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ClassificationCache));
        // A new session always starts with no inputs, so nothing builds until inputs are supplied
        // again.
        active = isActive; catalog = null; rules = null; policy = null; sources = null; Invalidate();
    }
    public void SetInputs(
        CatalogSnapshot? nextCatalog,
        ClassificationRuleSet? nextRules,
        ClassificationSourceSnapshot? nextSources = null) =>
        SetInputsCore(nextCatalog, nextRules, null, nextSources);
    /// Canonical path: compiles policy rules only at the cold worker boundary.
    public void SetPolicyInputs(
        CatalogSnapshot? nextCatalog,
        CategoryPolicy? nextPolicy,
        ClassificationSourceSnapshot? nextSources = null) =>
        SetInputsCore(nextCatalog, null, nextPolicy, nextSources);
    private void SetInputsCore(
        CatalogSnapshot? nextCatalog,
        ClassificationRuleSet? nextRules,
        CategoryPolicy? nextPolicy,
        ClassificationSourceSnapshot? nextSources)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ClassificationCache));
        // A missing catalog, or missing both rules and policy, collapses all four inputs to null,
        // so a partial set behaves exactly like no inputs.
        if (nextCatalog == null || (nextRules == null && nextPolicy == null))
        { nextCatalog = null; nextRules = null; nextPolicy = null; nextSources = null; }
        // A source receipt must carry the fingerprint of the catalog it is paired with.
        if (nextSources != null && nextSources.CatalogFingerprint != nextCatalog?.Fingerprint)
            throw new ArgumentException("Source receipt does not match catalog.");
        // Equal fingerprints on all four inputs return early, so repeating the same inputs neither
        // bumps the revision nor restarts a build.
        if (catalog?.Fingerprint == nextCatalog?.Fingerprint &&
            rules?.Fingerprint == nextRules?.Fingerprint &&
            policy?.Fingerprint == nextPolicy?.Fingerprint &&
            sources?.Fingerprint == nextSources?.Fingerprint) return;
        catalog = nextCatalog; rules = nextRules; policy = nextPolicy; sources = nextSources; Invalidate();
    }
    /// Attach a source receipt to the already-current fingerprints without changing either value.
    public bool TrySetSources(long expectedRevision, ClassificationSourceSnapshot? next)
    {
        // The caller passes the revision it observed; any change since then, an inactive session
        // or a receipt for another catalog returns false instead of applying it.
        if (disposed || !active || expectedRevision != revision || catalog == null ||
            (rules == null && policy == null) || next == null || next.CatalogFingerprint != catalog.Fingerprint)
            return false;
        SetInputsCore(catalog, rules, policy, next); return true;
    }
    public void Invalidate()
    {
        // The revision is bumped before cancelling, so a worker that still completes fails the
        // workerRevision check in Tick.
        revision++; Current = null; cancellation?.Cancel(); retry.Reset();
        State = active ? ClassificationState.Pending : ClassificationState.Idle;
        Diagnostic = active ? "Classification inputs pending." : "No active classification session.";
    }
    /// Single-consumer owner tick only; never blocks or touches OS services.
    public void Tick()
    {
        if (disposed) return;
        if (worker != null)
        {
            if (!worker.IsCompleted)
            {
                // A Fail here cancels the token but leaves the worker in place; later Ticks return
                // early until it completes, and its result is then ignored because State is no
                // longer Building.
                if (State == ClassificationState.Building &&
                    clock() - started >= deadlineMilliseconds)
                    Fail("Classification deadline exceeded.");
                return;
            }
            try
            {
                var result = worker.GetAwaiter().GetResult();
                // The result counts only if the session is still active, still Building and
                // unchanged since the build started.
                if (active && State == ClassificationState.Building && workerRevision == revision)
                {
                    // The deadline is checked again because completion may be noticed only on a
                    // later Tick.
                    if (clock() - started >= deadlineMilliseconds)
                        Fail("Classification deadline exceeded.");
                    else
                    {
                        // A null result throws into the catch below and becomes a failure.
                        Current = result ?? throw new InvalidOperationException("Empty classification worker result.");
                        State = ClassificationState.Ready;
                        Diagnostic = "Read-only classification ready; automation authority remains pending.";
                    }
                }
            }
            catch (Exception failure) { if (State == ClassificationState.Building && workerRevision == revision) Fail(failure.GetType().Name + ": " + failure.Message); }
            finally { worker = null; cancellation!.Dispose(); cancellation = null; }
        }
        // When the retry gate allows it at the current time, a failed build returns to Pending and
        // restarts further down in the same Tick.
        if (active && State == ClassificationState.Failed && retry.Take(clock()))
        { State = ClassificationState.Pending; Diagnostic = "Trying again after a failure."; }
        if (!active || State != ClassificationState.Pending || catalog == null || (rules == null && policy == null)) return;
        // The revision and start time are captured before the worker exists, so any Invalidate
        // during start-up is still detected.
        cancellation = new CancellationTokenSource(); workerRevision = revision; started = clock();
        State = ClassificationState.Building;
        try
        {
            worker = StartBuild(catalog, rules, policy, sources, cancellation.Token);
            if (worker == null) throw new InvalidOperationException("Classification worker not created.");
        }
        catch (Exception failure) { Fail(failure.GetType().Name + ": " + failure.Message); cancellation.Dispose(); cancellation = null; }
    }
    private Task<ClassifiedCatalog> StartBuild(
        CatalogSnapshot capturedCatalog,
        ClassificationRuleSet? capturedRules,
        CategoryPolicy? capturedPolicy,
        ClassificationSourceSnapshot? capturedSources,
        CancellationToken token)
    {
        // Without a policy, the rules are used as given; with a policy, compilation happens inside
        // the scheduled work.
        if (capturedPolicy == null)
            return build == null
                ? schedule(() => ClassificationPipeline.Build(
                    capturedCatalog, capturedRules!, capturedSources, token,
                    5000000), token)
                : build(capturedCatalog, capturedRules!, capturedSources, token);
        // Descriptor flattening and full formula compilation may be expensive.
        // They stay on the worker completely; Tick never compiles on the render path.
        return schedule(() =>
        {
            // The token is checked before compiling, so a build cancelled before it runs skips the
            // policy compilation.
            token.ThrowIfCancellationRequested();
            var compiledRules = ClassificationRuleSet.FromPolicy(capturedPolicy, null);
            return ClassificationPipeline.Build(
                capturedCatalog, compiledRules, capturedSources, token,
                5000000);
        }, token);
    }
    private void Fail(string message)
    {
        // Fail cancels the worker but leaves it set, so Tick still collects it and disposes the
        // token source.
        cancellation?.Cancel(); Current = null; State = ClassificationState.Failed;
        // Retry scheduling text is appended only for an active session.
        Diagnostic = message + (active ? retry.Schedule(clock()) : "");
    }
    public void Dispose()
    {
        if (disposed) return;
        // BeginSession(false) runs before disposed is set because it throws once disposed; it
        // clears inputs and cancels any build.
        BeginSession(false);
        disposed = true;
        if (worker != null)
        {
            CancellationTokenSource? owned = cancellation;
            // The worker is not awaited; when it finishes, the continuation observes its exception
            // and disposes the token source it was using.
            worker.ContinueWith(
                task => { _ = task.Exception; owned?.Dispose(); },
                TaskScheduler.Default);
            worker = null;
            cancellation = null;
        }
    }
}
