using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PRILERO.Core.Catalog;

/// <summary>Resumable catalog capture in bounded steps per tick, with the build on a worker; never blocks the caller.</summary>
public sealed class CatalogCache :
  IDisposable
{
  private readonly CatalogLimits limits;
  private readonly Func<
    IReadOnlyList<CatalogFact>,
    CancellationToken,
    Task<CatalogSnapshot>
  > build;
  private readonly Func<double> clock;
  private IEnumerator<CatalogFact> reader;
  private List<CatalogFact> rows;
  private Task<CatalogSnapshot> worker;
  private CancellationTokenSource cancellation;
  private long revision;
  /// <summary>
  /// The generation a running build belongs to; a result whose stamp no longer equals revision is
  /// discarded.
  /// </summary>
  private long workerRevision;
  private bool active;
  private double started;
  private double working;
  private double buildStarted;

  /// <summary>Wall-clock ceiling on one capture, counted from its start.</summary>
  public const double CaptureWallMilliseconds = 600000.0;
  /// <summary>Failed generations are retried only while the session still wants this one.</summary>
  private readonly StageRetry retry;
  private int bytes;
  private int items;
  private int recipes;

  /// <summary>How many times this generation has been re-asked after a failure.</summary>
  public int Retries => retry.Attempts;

  /// <summary>Seconds until this generation may be asked again.</summary>
  public double RetryInSeconds => retry.SecondsUntil(clock());

  /// <summary>Whether the automatic retries are over.</summary>
  public bool GaveUp => State == CatalogState.Failed;

  public CatalogState State { get; private set; }
  public CatalogSnapshot Current { get; private set; }
  public string Diagnostic { get; private set; } = "No active catalog session.";
  public long Revision => revision;
  public double MaximumStepMilliseconds { get; private set; }
  /// <summary>Time in bounded steps.</summary>
  public double LastCaptureWorkMilliseconds { get; private set; }
  /// <summary>Start-to-finish across all ticks, inflated by up to one tick of both budgets.</summary>
  public double LastCaptureElapsedMilliseconds { get; private set; }
  public double LastBuildMilliseconds { get; private set; }

  private void RecordTiming()
  {
    LastCaptureWorkMilliseconds = working;
    // Measured up to the build's start, so elapsed capture time never includes the build.
    LastCaptureElapsedMilliseconds = buildStarted - started;
    LastBuildMilliseconds = clock() - buildStarted;
  }

  /// <exception cref="ArgumentOutOfRangeException">
  /// <paramref name="retries"/> is outside 0..10, or <paramref name="retrySeconds"/> is
  /// NaN or outside 0..60.
  /// </exception>
  public CatalogCache(
    CatalogLimits limits = null,
    Func<IReadOnlyList<CatalogFact>, CancellationToken, Task<CatalogSnapshot>> build = null,
    Func<double> milliseconds = null,
    int retries = 0,
    double retrySeconds = 3d
  )
  {
    if (
      retries < 0
      || retries > 10
      || double.IsNaN(retrySeconds)
      || retrySeconds < 0d
      || retrySeconds > 60d
    )
    {
      throw new ArgumentOutOfRangeException(nameof(retries));
    }
    retry = new StageRetry(retries, retrySeconds, 1000d);
    this.limits = limits ?? new CatalogLimits(16384, 32768, 131072, 33554432, 64, 2.0, 30.0);
    this.build = build ?? new Func<IReadOnlyList<CatalogFact>, CancellationToken, Task<CatalogSnapshot>>((facts, token) =>
      Task.Run(() => CatalogSnapshot.Build(facts, this.limits, token), token));
    // Stopwatch ticks converted to milliseconds.
    clock = milliseconds ?? (() => Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
  }

  public void BeginSession(bool isActive)
  {
    active = isActive;
    Invalidate();
    MaximumStepMilliseconds = 0;
  }

  /// <summary>
  /// Starts a fresh generation after explicit scans and dependency changes; an inactive session discards old work.
  /// </summary>
  public void Invalidate()
  {
    // Bumped before cancelling, so a build that finishes after this fails the generation check in
    // Tick.
    revision++;
    Current = null;
    retry.Reset();
    // The worker itself is kept; Tick returns early until it completes, so the next capture waits
    // for the cancelled build to end.
    cancellation?.Cancel();
    var failure = ReleaseCapture();
    State = active ? CatalogState.Pending : CatalogState.Dormant;
    Diagnostic = active
      ? "Loaded catalog inputs changed; facts pending."
      : "No active catalog session.";
    if (failure != null && active)
    {
      State = CatalogState.Failed;
      Diagnostic = "Capture cleanup failed: " + failure.Message;
    }
  }

  /// <summary>
  /// Immediately enumerates at most one budget. A zero that does not close a generation is the
  /// deterministic safety terminator paired with an inspectable diagnostic.
  /// </summary>
  public void Tick(Func<IEnumerable<CatalogFact>> open)
  {
    if (worker != null)
    {
      if (!worker.IsCompleted)
      {
        // The build deadline applies only while Building; after Fail the worker is still awaited
        // and its token disposed once it finishes.
        if (
          State == CatalogState.Building
          && clock() - buildStarted >= limits.BuildSeconds * 1000d
        )
        {
          Fail("Catalog build deadline exceeded.");
        }
        return;
      }
      try
      {
        var snapshot = worker.GetAwaiter().GetResult();
        if (active && State == CatalogState.Building && workerRevision == revision)
        {
          // Checked again because the worker may finish between ticks after the deadline had
          // already passed.
          if (clock() - buildStarted >= limits.BuildSeconds * 1000d)
          {
            Fail("Catalog build deadline exceeded.");
          }
          else
          {
            RecordTiming();
            Current = snapshot;
            State = CatalogState.FactsReady;
            Diagnostic = "Loaded facts ready; classification remains pending.";
          }
        }
      }
      catch (Exception ex)
      {
        // A stale generation's exception is retrieved and dropped.
        if (State == CatalogState.Building && workerRevision == revision)
        {
          Fail(ex.GetType().Name + ": " + ex.Message);
        }
      }
      finally
      {
        worker = null;
        cancellation.Dispose();
        cancellation = null;
      }
    }
    if (!active || State == CatalogState.FactsReady)
    {
      return;
    }
    if (State == CatalogState.Failed)
    {
      // A Failed state is left only once the retry allows it at this moment.
      if (!retry.Take(clock()))
      {
        return;
      }
      State = CatalogState.Pending;
      Diagnostic = "Trying again after a failure; facts pending.";
    }
    try
    {
      var now = clock();
      if (State == CatalogState.Pending)
      {
        if (retry.Scheduled && !retry.Take(now))
        {
          // Not yet: the gap since the failure hasn't run out.
          return;
        }
        var enumerable = open();
        if (enumerable == null)
        {
          // A null source leaves the generation Pending, to be opened again on a later tick.
          return;
        }
        started = now;
        working = 0;
        rows = new List<CatalogFact>();
        bytes = items = recipes = 0;
        reader = enumerable.GetEnumerator();
        State = CatalogState.Capturing;
      }
      // Checked only at the start of a tick, so capture work can run past the budget by up to one
      // slice: 30 s of budget allows just over 30000 ms.
      if (working >= limits.BuildSeconds * 1000d)
      {
        Fail(string.Format(
          "Catalog capture deadline exceeded ({0:0.#} s of capture work).",
          limits.BuildSeconds
        ));
        return;
      }
      if (now - started >= CaptureWallMilliseconds)
      {
        Fail(
          "Catalog capture deadline exceeded (10 min since the capture started)."
        );
        return;
      }
      // At most one step budget and one time slice per tick.
      for (int step = 0; step < limits.StepsPerTick && clock() - now < limits.SliceMilliseconds; step++)
      {
        var stepStarted = clock();
        var available = reader.MoveNext();
        // A null row is skipped but still uses up a step.
        if (available && reader.Current != null)
        {
          CatalogSnapshot.CheckBounds(reader.Current, limits, rows.Count + 1, ref bytes, ref items, ref recipes);
          rows.Add(reader.Current);
        }
        MaximumStepMilliseconds = Math.Max(MaximumStepMilliseconds, clock() - stepStarted);
        if (available)
        {
          continue;
        }
        // The wrapper keeps the list alive after ReleaseCapture clears the field.
        var capturedRows = rows.AsReadOnly();
        var cleanupFailure = ReleaseCapture();
        if (cleanupFailure != null)
        {
          // A capture whose reader failed to dispose doesn't go on to a build.
          throw cleanupFailure;
        }
        cancellation = new CancellationTokenSource();
        workerRevision = revision;
        State = CatalogState.Building;
        // The build deadline runs from here, not from the start of the capture.
        buildStarted = clock();
        worker = build(capturedRows, cancellation.Token)
          ?? throw new InvalidOperationException("Catalog worker was not created.");
        break;
      }
      // Only time spent inside this tick counts toward the capture budget.
      working += clock() - now;
    }
    catch (Exception e)
    {
      Fail(e.GetType().Name + ": " + e.Message);
    }
  }

  /// <summary>
  /// Returns the dispose failure instead of throwing, so callers still finish resetting their
  /// state.
  /// </summary>
  private Exception ReleaseCapture()
  {
    var resource = reader;
    reader = null;
    rows = null;
    try
    {
      resource?.Dispose();
      return null;
    }
    catch (Exception ex)
    {
      return ex;
    }
  }

  private void Fail(string message)
  {
    cancellation?.Cancel();
    // A running worker still owns the token; Tick's finally or Dispose's continuation releases it.
    if (worker == null)
    {
      cancellation?.Dispose();
      cancellation = null;
    }
    var cleanupFailure = ReleaseCapture();
    Current = null;
    State = CatalogState.Failed;
    Diagnostic = message + (cleanupFailure == null
      ? ""
      : " Cleanup: " + cleanupFailure.Message);
    // Inactive sessions and failed cleanups aren't retried.
    if (!active || cleanupFailure != null)
    {
      retry.Hold();
      return;
    }
    Diagnostic += retry.Schedule(clock());
    // Pending again unless the retry has slowed; the diagnostic above still says what went wrong.
    if (!retry.Slow)
    {
      State = CatalogState.Pending;
    }
  }

  /// <summary>Releases reader, task, and cancellation token; non-blocking and idempotent.</summary>
  public void Dispose()
  {
    BeginSession(false);
    if (worker != null)
    {
      // Captured because the field is cleared before the continuation runs.
      var owned = cancellation;
      // A normal continuation keeps a long extractor off the caller and retrieves its result
      // or exception instead of leaking or making component disposal block.
      _ = worker.ContinueWith(task =>
      {
        _ = task.Exception;
        owned.Dispose();
      }, TaskScheduler.Default);
      worker = null;
      cancellation = null;
    }
  }
}

/// <summary>One managed fact frame; copies its scalar set and never carries game objects.</summary>
public sealed class CatalogFact
{
  /// <summary>The category this row belongs to.</summary>
  public CatalogFactKind Kind { get; }
  /// <summary>The row's own key within its catalog.</summary>
  public string Identity { get; }
  /// <summary>At most 64 scalar fields, sorted ordinally by key.</summary>
  public IReadOnlyDictionary<string, string> Values { get; }
  public int ScalarBytes { get; }

  /// <exception cref="ArgumentNullException"><paramref name="values"/> is null.</exception>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> is out of range.</exception>
  /// <exception cref="ArgumentException">
  /// The identity or a key is missing or blank, a scalar is longer than 2048 characters or carries invalid UTF-16,
  /// a key repeats, or the row has more than 64 values.
  /// </exception>
  public CatalogFact(
    CatalogFactKind kind,
    string identity,
    IEnumerable<KeyValuePair<string, string>> values
  )
  {
    if (!Enum.IsDefined(typeof(CatalogFactKind), kind))
    {
      throw new ArgumentOutOfRangeException(nameof(kind));
    }
    Check(identity, false);
    if (values == null)
    {
      throw new ArgumentNullException(nameof(values));
    }
    var copy = new SortedDictionary<string, string>(StringComparer.Ordinal);
    // Counted in UTF-8 bytes over identity, keys and values, so "é" counts as 2.
    var total = Encoding.UTF8.GetByteCount(identity);
    foreach (var field in values)
    {
      Check(field.Key, false);
      Check(field.Value, true);
      // Checked before adding, so the 65th field throws.
      if (copy.Count == 64)
      {
        throw new ArgumentException("Catalog fact exceeds 64 scalar fields.");
      }
      // A repeated key makes Add throw ArgumentException.
      copy.Add(field.Key, field.Value);
      total += Encoding.UTF8.GetByteCount(field.Key)
        + Encoding.UTF8.GetByteCount(field.Value);
    }
    Kind = kind;
    Identity = identity;
    Values = new ReadOnlyDictionary<string, string>(copy);
    ScalarBytes = total;
  }

  /// <summary>Empty string when <paramref name="key"/> isn't present.</summary>
  /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
  public string Value(string key) =>
    Values.TryGetValue(key, out var result) ? result : "";

  /// <summary>
  /// Keys and identities must be nonblank; values may be empty. 2048 counts UTF-16 units.
  /// </summary>
  private static void Check(string value, bool allowEmpty)
  {
    if (
      value == null
      || value.Length > 2048
      || (!allowEmpty && string.IsNullOrWhiteSpace(value))
    )
    {
      throw new ArgumentException(
        "Catalog scalar must be present and at most 2048 characters."
      );
    }
    for (int index = 0; index < value.Length; index++)
    {
      if (!char.IsSurrogate(value[index]))
      {
        continue;
      }
      // ++index consumes the low half only when it is one; otherwise the scalar is rejected
      // anyway.
      if (
        char.IsHighSurrogate(value[index])
        && index + 1 != value.Length
        && char.IsLowSurrogate(value[++index])
      )
      {
        continue;
      }
      throw new ArgumentException("Catalog scalar contains invalid UTF-16.");
    }
  }
}

/// <summary>Absolute per-step and per-build ceilings; 30 seconds is the outer deadline for all steps of a build.</summary>
/// <exception cref="ArgumentOutOfRangeException">
/// Any cap is out of range, or a double is NaN/infinite.
/// </exception>
public sealed class CatalogLimits
{
  public int MaxItems { get; }
  public int MaxRecipes { get; }
  public int MaxRows { get; }
  public int MaxScalarBytes { get; }
  public int StepsPerTick { get; }
  public double SliceMilliseconds { get; }
  public double BuildSeconds { get; }

  public CatalogLimits(
    int maxItems = 16384,
    int maxRecipes = 32768,
    int maxRows = 131072,
    int maxScalarBytes = 33554432,
    int stepsPerTick = 64,
    double sliceMilliseconds = 2.0,
    double buildSeconds = 30.0
  )
  {
    // Each default is also its cap, so limits can be lowered but never raised.
    if (
      maxItems < 1
      || maxItems > 16384
      || maxRecipes < 1
      || maxRecipes > 32768
      || maxRows < 1
      || maxRows > 131072
      || maxScalarBytes < 1
      || maxScalarBytes > 33554432
      || stepsPerTick < 1
      || stepsPerTick > 64
      || !Finite(sliceMilliseconds)
      || sliceMilliseconds <= 0
      || sliceMilliseconds > 2.0
      || !Finite(buildSeconds)
      || buildSeconds <= 0
      || buildSeconds > 30d
    )
    {
      throw new ArgumentOutOfRangeException(
        nameof(maxItems),
        "Catalog limits must remain within production safety caps."
      );
    }
    MaxItems = maxItems;
    MaxRecipes = maxRecipes;
    MaxRows = maxRows;
    MaxScalarBytes = maxScalarBytes;
    StepsPerTick = stepsPerTick;
    SliceMilliseconds = sliceMilliseconds;
    BuildSeconds = buildSeconds;
  }

  private static bool Finite(double value) =>
    !double.IsNaN(value) && !double.IsInfinity(value);
}
