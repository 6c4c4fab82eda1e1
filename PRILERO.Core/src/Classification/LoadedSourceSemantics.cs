/*
 * Turns a stream of observed source facts into a bounded, hashed receipt bound to a catalog
 * snapshot, and adds standalone rules for producers. LoadedSourceCache drives the work through
 * repeated Tick calls: it opens a fact enumerator, reads it a few steps at a time within a time
 * slice, then hands the captured list to a background build, by default LoadedSourceReceipt.Build.
 * Build validates and sorts the facts, groups Conversion and RecipeEdge facts into routes by route
 * key, and feeds rows, routes and one shared scalar budget to the item and profile builders. A
 * revision counter, raised by BeginSession, SetCatalog and Invalidate, lets the cache drop any
 * build whose inputs have since changed. Tick does nothing until a session is active and a catalog
 * is set.
 */
namespace PRILERO.Core.Classification;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRILERO.Core.Catalog;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Conversion and RecipeEdge are route edges (input to output); ItemUse (a consumer uses the item),
/// OwnerUse (a facet: Method is the dimension, Detail the value) and Acquisition (a producer gives
/// the item) name no input; Coverage records what was read or missed.
/// </summary>
public enum LoadedSourceFactKind { Conversion, RecipeEdge, ItemUse, OwnerUse, Acquisition, ProfileScope, Coverage }
/// <summary>
/// Immutable fact checked once in its constructor; Amount and Eligible are stored unchecked and are
/// judged later when routes are grouped.
/// </summary>
public sealed class LoadedSourceFact
{
    public LoadedSourceFactKind Kind { get; }
    public string Identity { get; }
    public string Output { get; }
    public string Input { get; }
    public string Route { get; }
    public string Method { get; }
    public string Detail { get; }
    public int Amount { get; }
    public bool Eligible { get; }
    public int ScalarBytes { get; }
    public LoadedSourceFact(LoadedSourceFactKind kind, string identity, string output = "", string input = "", string route = "", string method = "", string detail = "", int amount = 1, bool eligible = true)
    {
        // A cast such as (LoadedSourceFactKind)99 compiles, so an undefined kind is refused here.
        if (!Enum.IsDefined(typeof(LoadedSourceFactKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        ClassificationValidation.Text(identity, 1024);
        // An empty string is how a kind says it has no output, input, route or method; any
        // non-empty value gets the same 1024 check as the identity.
        foreach (string? value in new[] { output, input, route, method })
        {
            if (value == null) throw new ArgumentException("Invalid source scalar.");
            if (value.Length != 0) ClassificationValidation.Text(value, 1024);
        }
        // Detail may be empty but is capped at 4096 chars and may hold no control characters, so
        // newlines and tabs are refused.
        if (detail == null || detail.Length > 4096 || detail.Any(char.IsControl)) throw new ArgumentException("Invalid source detail.");
        // The strict UTF-8 encoder throws on an unpaired surrogate, so a detail that cannot be
        // encoded fails at construction; the count itself is thrown away.
        _ = new System.Text.UTF8Encoding(false, true).GetByteCount(detail);
        Kind = kind; Identity = identity; Output = output; Input = input; Route = route; Method = method; Detail = detail; Amount = amount; Eligible = eligible;
        // Sum of UTF-8 bytes over all six strings; for example identity "a1", output "é" and the
        // rest empty give 2 + 2 = 4. Build and Tick both add this up against MaxScalarBytes.
        ScalarBytes = new[] { identity, output, input, route, method, detail }.Sum(System.Text.Encoding.UTF8.GetByteCount);
    }
}
/// <summary>
/// Allowed ranges: facts 1..65536, scalar bytes 1..8388608, steps 1..256, slice (0, 10] ms, build
/// (0, 900] s. NaN is tested for separately because it fails every comparison and would slip past
/// the range tests.
/// </summary>
public sealed class LoadedSourceLimits
{
    /// <summary>
    /// The cache multiplies BuildSeconds by 1000 and uses it both as the capture-work deadline and
    /// as the build deadline.
    /// </summary>
    public int MaxFacts { get; } public int MaxScalarBytes { get; } public int StepsPerTick { get; } public double SliceMilliseconds { get; } public double BuildSeconds { get; }
    public LoadedSourceLimits(int maxFacts = 65_536, int maxScalarBytes = 8_388_608, int stepsPerTick = 32, double sliceMilliseconds = 1, double buildSeconds = 30)
    {
        if (maxFacts < 1 || maxFacts > 65_536 || maxScalarBytes < 1 || maxScalarBytes > 8_388_608 ||
            stepsPerTick < 1 || stepsPerTick > 256 || double.IsNaN(sliceMilliseconds) || sliceMilliseconds <= 0 || sliceMilliseconds > 10 ||
            double.IsNaN(buildSeconds) || buildSeconds <= 0 || buildSeconds > 900) throw new ArgumentOutOfRangeException(nameof(maxFacts));
        MaxFacts = maxFacts; MaxScalarBytes = maxScalarBytes; StepsPerTick = stepsPerTick; SliceMilliseconds = sliceMilliseconds; BuildSeconds = buildSeconds;
    }
}
/// <summary>
/// Result of Build, the only thing that constructs it: the snapshot, the facts sorted by identity,
/// the sorted coverage strings and the total scalar bytes.
/// </summary>
public sealed class LoadedSourceReceipt
{
    /// <summary>
    /// Version is the first value hashed, so changing it changes every receipt hash even for the
    /// same facts.
    /// </summary>
    public const string Version = "prilero-loaded-sources-17";
    public ClassificationSourceSnapshot Snapshot { get; } public IReadOnlyList<LoadedSourceFact> Facts { get; }
    public IReadOnlyList<string> Coverage { get; } public int ScalarBytes { get; }
    private LoadedSourceReceipt(ClassificationSourceSnapshot snapshot, LoadedSourceFact[] facts, string[] coverage, int bytes)
    { Snapshot = snapshot; Facts = Array.AsReadOnly(facts); Coverage = Array.AsReadOnly(coverage); ScalarBytes = bytes; }
    public static LoadedSourceReceipt Build(CatalogSnapshot catalog, IEnumerable<LoadedSourceFact> observations, LoadedSourceLimits? limits = null, CancellationToken cancellation = default)
    {
        if (catalog == null || observations == null) throw new ArgumentNullException(nameof(catalog));
        limits ??= new LoadedSourceLimits();
        List<LoadedSourceFact> rows = new(); int bytes = 0;
        foreach (var fact in observations)
        {
            cancellation.ThrowIfCancellationRequested();
            // The count is tested before Add, so at most MaxFacts rows are kept; a null fact fails
            // under the same message.
            if (fact == null || rows.Count >= limits.MaxFacts) throw new InvalidDataException("Loaded source fact limit exceeded.");
            // ProfileScope facts are never accepted as observations.
            if (fact.Kind == LoadedSourceFactKind.ProfileScope) throw new InvalidDataException("Ordinary category evidence cannot claim inventory-census observations.");
            // checked makes an overflowing running total throw rather than wrap below the limit.
            bytes = checked(bytes + fact.ScalarBytes); if (bytes > limits.MaxScalarBytes) throw new InvalidDataException("Loaded source scalar limit exceeded.");
            rows.Add(fact);
        }
        cancellation.ThrowIfCancellationRequested();
        // Ordinal sort makes the receipt and its hash independent of the order the facts arrived
        // in.
        rows.Sort((a, b) => StringComparer.Ordinal.Compare(a.Identity, b.Identity));
        // After sorting, equal identities sit side by side, so one pass finds them; ["a", "a",
        // "b"] fails at i = 1.
        for (int i = 1; i < rows.Count; i++) if (rows[i - 1].Identity == rows[i].Identity) throw new InvalidDataException("Ambiguous loaded source fact identity.");
        // Each catalog item name is charged up front and counts toward the 16384 name bound; the
        // same budget is then charged for routes and passed to the item builder.
        var compactBudget = new ClassificationSourceSnapshot.ScalarBudget(cancellation); var names = new HashSet<string>(catalog.Items.Keys, StringComparer.Ordinal);
        foreach (string name in names) compactBudget.Charge(name);
        // Adds a route identity not already known; since catalog names count too, a catalog of
        // 16384 items leaves room for no new name.
        void Name(string name)
        {
            if (names.Contains(name)) return;
            if (names.Count >= 16384) throw new InvalidDataException("Loaded source identity bound exceeded.");
            compactBudget.Charge(name); names.Add(name);
        }
        List<MaterialRoute> routes = new(); List<string> coverage = new();
        Dictionary<string, List<LoadedSourceFact>> groups = new(StringComparer.Ordinal);
        foreach (LoadedSourceFact fact in rows)
        {
            cancellation.ThrowIfCancellationRequested();
            // Coverage facts skip every output rule and become "identity:detail", so identity a
            // with detail b gives "a:b".
            if (fact.Kind == LoadedSourceFactKind.Coverage) { coverage.Add(fact.Identity + ":" + fact.Detail); continue; }
            if (fact.Output.Length == 0) throw new InvalidDataException("Missing loaded source output identity.");
            // The reserved prefix may appear only as an input placeholder, never as a produced
            // output.
            if (fact.Output.StartsWith("prilero:missing-source:", StringComparison.Ordinal)) throw new InvalidDataException("Reserved missing source input identity cannot be an output.");
            // Kinds without an input must name an output but form no route; they still reach the
            // item and profile builders through rows.
            if (fact.Kind is LoadedSourceFactKind.ItemUse or LoadedSourceFactKind.OwnerUse or LoadedSourceFactKind.Acquisition) continue;
            Name(fact.Output);
            // Only Conversion and RecipeEdge reach here, and each needs all three of input, route
            // and method.
            if (fact.Input.Length == 0 || fact.Route.Length == 0 || fact.Method.Length == 0) throw new InvalidDataException("Incomplete loaded source route input.");
            // A placeholder input is allowed only while no catalog item has that exact key.
            if (fact.Input.StartsWith("prilero:missing-source:", StringComparison.Ordinal) && catalog.Items.ContainsKey(fact.Input)) throw new InvalidDataException("Missing source input placeholder collides with a loaded item.");
            Name(fact.Input);
            // Facts sharing a route key become the links of one MaterialRoute.
            if (!groups.TryGetValue(fact.Route, out var group)) groups.Add(fact.Route, group = new List<LoadedSourceFact>());
            group.Add(fact);
        }
        // Ordinal key order keeps the routes list, and so what the budget is charged for, the same
        // on every run.
        foreach (var group in groups.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            var first = group.Value[0];
            // All facts in a route must share output and method, up to 256 of them; route r with
            // a→x and b→x, both "craft", passes, but adding c→y throws.
            if (group.Value.Count > 256 || group.Value.Any(x => x.Output != first.Output || x.Method != first.Method)) throw new InvalidDataException("Inconsistent/oversized loaded source route.");
            // One ineligible or non-positive fact drops the whole route without error, yet its
            // facts stay in rows, in the hash and in the item builders' input.
            if (group.Value.Any(x => !x.Eligible || x.Amount <= 0)) continue;
            if (routes.Count >= 65536) throw new InvalidDataException("Loaded source route bound exceeded.");
            // Each kept route costs 5 bytes plus its key, and then four strings per link.
            compactBudget.ChargeBytes(5 + System.Text.Encoding.UTF8.GetByteCount(group.Key));
            foreach (LoadedSourceFact fact in group.Value) { compactBudget.Charge(fact.Input); compactBudget.Charge(fact.Output); compactBudget.Charge(fact.Method); compactBudget.Charge(group.Key); }
            // The fact's Method becomes the link's Kind and the route key its Producer, while the
            // route id gets a "live:" prefix: key "oven" gives "live:oven".
            routes.Add(new MaterialRoute("live:" + group.Key, group.Value.Select(x => new MaterialLink(x.Input, x.Output, x.Method, group.Key, amount: x.Amount)), false));
        }
        if (names.Count > 16384 || routes.Count > 65536)
            throw new InvalidDataException("Loaded source inference bounds exceeded.");
        // Gets every row, including use and acquisition facts, along with the routes, the shared
        // budget and the coverage list, which is sorted only after this call.
        var loadedItems = LoadedItemSemantics.Build(catalog, rows, routes, compactBudget, cancellation, coverage);
        // Hashes version, catalog fingerprint, row count and every field of each sorted row, so
        // any change to a fact or to the catalog changes it, but arrival order does not.
        string hash = ClassificationValidation.Hash(writer =>
        { writer.Write(Version); writer.Write(catalog.Fingerprint); writer.Write(rows.Count); foreach (LoadedSourceFact fact in rows) { cancellation.ThrowIfCancellationRequested(); writer.Write((int)fact.Kind); writer.Write(fact.Identity); writer.Write(fact.Output); writer.Write(fact.Input); writer.Write(fact.Route); writer.Write(fact.Method); writer.Write(fact.Detail); writer.Write(fact.Amount); writer.Write(fact.Eligible); } });
        var snapshot = ClassificationSourceSnapshot.FromLoadedReceipt(catalog, hash, routes, loadedItems, ItemProfileScope.Build(catalog, rows, cancellation), cancellation);
        cancellation.ThrowIfCancellationRequested();
        // bytes is the scalar total of all accepted facts, Coverage ones included.
        return new LoadedSourceReceipt(snapshot, rows.ToArray(), coverage.OrderBy(x => x, StringComparer.Ordinal).ToArray(), bytes);
    }
}
public static class LoadedSourceSemantics
{
    /// <summary>
    /// Strips a trailing "(Clone)": "Torch(Clone)" gives "Torch", while "(Clone)" alone or "Torch"
    /// gives null, since the name must be longer than the suffix.
    /// </summary>
    public static string? CloneBaseName(string name)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        return name.Length > "(Clone)".Length && name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - "(Clone)".Length) : null;
    }
}
/// <summary>
/// Link whose four strings all pass through MaterialRoute.Identity before they are stored, so later
/// comparisons see the stored form.
/// </summary>
public sealed class MaterialLink
{
    public string Input { get; } public string Output { get; } public string Kind { get; }
    public string Producer { get; } public bool Enabled { get; } public int Amount { get; }
    public bool UpgradeOnly { get; }
    public MaterialLink(string input, string output, string kind, string producer, bool enabled = true, int amount = 1, bool upgradeOnly = false)
    {
        Input = MaterialRoute.Identity(input); Output = MaterialRoute.Identity(output); Kind = MaterialRoute.Identity(kind);
        Producer = MaterialRoute.Identity(producer); Enabled = enabled; Amount = amount; UpgradeOnly = upgradeOnly;
    }
    /// <summary>
    /// True only for an enabled, positive, non-upgrade link of one of ten kinds: "craft" with
    /// amount 2 is true; "repair", amount 0 or UpgradeOnly make it false.
    /// </summary>
    internal bool CarriesMaterial => Enabled && Amount > 0 && !UpgradeOnly &&
        (Kind == "craft" || Kind == "smelt" || Kind == "cook" || Kind == "ferment" || Kind == "cultivate" || Kind == "produce" || Kind == "hatch" || Kind == "grow" || Kind == "exchange" || Kind == "disenchant");
}
/// <summary>
/// Inactive means no session; Pending waits for open(); Capturing reads the enumerator; Building
/// waits for the worker; Ready holds Current; Failed waits on the retry schedule.
/// </summary>
public enum LoadedSourceState { Inactive, Pending, Capturing, Building, Ready, Failed }
/// <summary>
/// Captures facts over many Tick calls and builds a receipt off the calling thread. Call
/// BeginSession(true) and SetCatalog, then Tick repeatedly; Current is set only in Ready.
/// </summary>
public sealed class LoadedSourceCache : IDisposable
{
    private readonly LoadedSourceLimits limits;
    private readonly Func<CatalogSnapshot, IReadOnlyList<LoadedSourceFact>, CancellationToken, Task<LoadedSourceReceipt>> build;
    private readonly Func<double> clock;
    private CatalogSnapshot? catalog;
    private IEnumerator<LoadedSourceFact>? reader;
    private List<LoadedSourceFact>? rows;
    private Task<LoadedSourceReceipt>? worker;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// revision rises on every Invalidate; workerRevision and workerCatalog record what a running
    /// build started from, and its result is kept only if both still match.
    /// </summary>
    private long revision, workerRevision;
    private CatalogSnapshot? workerCatalog;
    private bool active;
    /// <summary>
    /// started is when the capture opened, working the capture time summed inside ticks only, and
    /// buildStarted when the worker was launched.
    /// </summary>
    private double started, working, buildStarted;
    /// <summary>
    /// Ten minutes of wall time since capture started, no matter how little work each tick did.
    /// </summary>
    public const double CaptureWallMilliseconds = 600_000;
    public double LastCaptureWorkMilliseconds { get; private set; }
    /// <summary>How long the source box was open — cross-frame work
    /// included. What the capture deadline compares against.</summary>
    public double LastCaptureElapsedMilliseconds { get; private set; }
    public double LastBuildMilliseconds { get; private set; }
    /// <summary>
    /// Called only when a result is accepted, so the three values describe the last successful
    /// build.
    /// </summary>
    private void RecordTiming()
    {
        LastCaptureWorkMilliseconds = working;
        LastCaptureElapsedMilliseconds = buildStarted - started;
        LastBuildMilliseconds = clock() - buildStarted;
    }
    /// <summary>
    /// Running scalar total for the capture in progress, checked against MaxScalarBytes just as
    /// Build checks it.
    /// </summary>
    private int bytes;
    public LoadedSourceState State { get; private set; }
    public LoadedSourceReceipt? Current { get; private set; }
    public long Revision => revision;
    /// <summary>
    /// Longest single MoveNext step seen; only BeginSession resets it.
    /// </summary>
    public double MaximumStepMilliseconds { get; private set; }
    private readonly StageRetry retry;
    public int Retries => retry.Attempts;
    public double RetryInSeconds => retry.SecondsUntil(clock());
    public string Diagnostic { get; private set; } = "No active source session.";
    /// <summary>
    /// retries must be 0..10 and retrySeconds 0..60; both failures name retries.
    /// </summary>
    public LoadedSourceCache(LoadedSourceLimits? limits = null, Func<CatalogSnapshot, IReadOnlyList<LoadedSourceFact>, CancellationToken, Task<LoadedSourceReceipt>>? build = null, Func<double>? milliseconds = null, int retries = 0, double retrySeconds = 3)
    {
        if (retries < 0 || retries > 10 || double.IsNaN(retrySeconds) || retrySeconds < 0 || retrySeconds > 60) throw new ArgumentOutOfRangeException(nameof(retries));
        retry = new StageRetry(retries, retrySeconds, 1000d);
        this.limits = limits ?? new LoadedSourceLimits();
        // The default build runs Build on the thread pool with the same limits the capture used.
        this.build = build ?? ((loaded, facts, token) => Task.Run(() => LoadedSourceReceipt.Build(loaded, facts, this.limits, token), token));
        // Converts Stopwatch ticks to milliseconds; a caller may pass its own clock for tests.
        clock = milliseconds ?? (() => System.Diagnostics.Stopwatch.GetTimestamp() * (1000.0 / System.Diagnostics.Stopwatch.Frequency));
    }
    public void BeginSession(bool isActive)
    { active = isActive; catalog = null; Invalidate(); MaximumStepMilliseconds = 0; }
    /// <summary>
    /// Compares by reference: passing the same instance keeps the work, while an equal but
    /// different instance restarts it.
    /// </summary>
    public void SetCatalog(CatalogSnapshot next) { if (ReferenceEquals(catalog, next)) return; catalog = next; Invalidate(); }
    public void Invalidate()
    {
        // The worker is not cleared here; it keeps running with a cancelled token and its result
        // is ignored because the revision no longer matches.
        revision++; Current = null; cancellation?.Cancel(); retry.Reset(); Exception? cleanup = ReleaseCapture();
        State = active ? LoadedSourceState.Pending : LoadedSourceState.Inactive;
        Diagnostic = active ? "Fresh loaded source inputs pending." : "No active source session.";
        if (cleanup != null && active) { State = LoadedSourceState.Failed; Diagnostic = "Source cleanup failed: " + cleanup.Message; }
    }
    public void Tick(Func<IEnumerable<LoadedSourceFact>> open)
    {
        // While a worker exists, Tick only polls it and never starts a new capture.
        if (worker != null)
        {
            // The deadline is checked even before the worker finishes, so a stuck build still
            // fails on time.
            if (!worker.IsCompleted) { if (State == LoadedSourceState.Building && clock() - buildStarted >= limits.BuildSeconds * 1000) Fail("Loaded source build deadline exceeded."); return; }
            try
            {
                var result = worker.GetAwaiter().GetResult();
                // A result is kept only if the session is active, still building, and both
                // revision and catalog instance match the launch; otherwise it is dropped without
                // changing state.
                if (active && State == LoadedSourceState.Building && workerRevision == revision && ReferenceEquals(workerCatalog, catalog))
                    if (clock() - buildStarted >= limits.BuildSeconds * 1000) Fail("Loaded source build deadline exceeded.");
                    else if (result.Snapshot.CatalogFingerprint != catalog!.Fingerprint) Fail("Source worker returned a different catalog binding.");
                    else { RecordTiming(); Current = result; State = LoadedSourceState.Ready; Diagnostic = "Fresh bounded loaded-definition receipt ready; coverage is partial."; }
            }
            catch (Exception exception)
            { if (State == LoadedSourceState.Building && workerRevision == revision) Fail(exception.GetType().Name + ": " + exception.Message); }
            finally { worker = null; workerCatalog = null; cancellation!.Dispose(); cancellation = null; }
        }
        // Ready is final until something invalidates it.
        if (!active || catalog == null || State == LoadedSourceState.Ready) return;
        if (State == LoadedSourceState.Failed)
        {
            // Take decides whether the retry schedule allows a new attempt now.
            if (!retry.Take(clock())) return;
            State = LoadedSourceState.Pending; Diagnostic = "Trying again after a failure; fresh loaded source inputs pending.";
        }
        try
        {
            double now = clock();
            if (State == LoadedSourceState.Pending)
            {
                if (retry.Scheduled && !retry.Take(now)) return;
                IEnumerable<LoadedSourceFact>? source = open();
                // A null source leaves the state Pending, so open() is tried again on the next
                // tick.
                if (source == null) return;
                started = now; working = 0; rows = new(); bytes = 0; reader = source.GetEnumerator(); State = LoadedSourceState.Capturing;
            }
            // working counts only time spent inside ticks, so a capture spread over many frames is
            // measured by its real work.
            if (working >= limits.BuildSeconds * 1000)
            { Fail($"Loaded source capture deadline exceeded ({limits.BuildSeconds:0.#} s of capture work)."); return; }
            if (now - started >= CaptureWallMilliseconds)
            { Fail($"Loaded source capture deadline exceeded ({CaptureWallMilliseconds / 60000:0} min since the capture started)."); return; }
            // Stops at StepsPerTick or once the slice is used up; the first step always runs
            // because almost no time has passed yet.
            for (int step = 0; step < limits.StepsPerTick && clock() - now < limits.SliceMilliseconds; step++)
            {
                double stepStarted = clock(); bool more = reader!.MoveNext();
                // Null entries are skipped and do not count against the limits.
                if (more && reader.Current != null)
                {
                    // These exceptions are caught below and turned into Fail.
                    if (rows!.Count >= limits.MaxFacts) throw new InvalidOperationException("Loaded source fact limit exceeded.");
                    bytes = checked(bytes + reader.Current.ScalarBytes); if (bytes > limits.MaxScalarBytes) throw new InvalidOperationException("Loaded source scalar limit exceeded.");
                    rows.Add(reader.Current);
                }
                MaximumStepMilliseconds = Math.Max(MaximumStepMilliseconds, clock() - stepStarted);
                if (!more)
                {
                    // captured still wraps the list after ReleaseCapture clears the rows field,
                    // and a failed Dispose of the enumerator fails the capture.
                    var captured = rows!.AsReadOnly(); Exception? cleanup = ReleaseCapture(); if (cleanup != null) throw cleanup;
                    // Revision and catalog are recorded here so the result check above can spot a
                    // later invalidation.
                    cancellation = new System.Threading.CancellationTokenSource(); workerRevision = revision; workerCatalog = catalog; State = LoadedSourceState.Building; buildStarted = clock();
                    // A null task counts as a failure instead of leaving Building with nothing to
                    // poll.
                    worker = build(catalog, captured, cancellation.Token) ?? throw new InvalidOperationException("Source worker was not created.");
                    break;
                }
            }
            // Also adds the time spent in the tick that launched the build.
            working += clock() - now;
        }
        catch (Exception exception) { Fail(exception.GetType().Name + ": " + exception.Message); }
    }
    private Exception? ReleaseCapture()
    { IEnumerator<LoadedSourceFact>? source = reader; reader = null; rows = null; try { source?.Dispose(); return null; } catch (Exception exception) { return exception; } }
    private void Fail(string message)
    {
        // A source held by a running worker is only cancelled; the finally block in Tick disposes
        // it once the worker ends.
        cancellation?.Cancel(); if (worker == null) { cancellation?.Dispose(); cancellation = null; }
        Exception? cleanup = ReleaseCapture(); Current = null; State = LoadedSourceState.Failed;
        Diagnostic = message + (cleanup == null ? string.Empty : " Cleanup: " + cleanup.Message);
        // Inactive sessions and cleanup failures hold the retry schedule and stay Failed.
        if (!active || cleanup != null) { retry.Hold(); return; }
        Diagnostic += retry.Schedule(clock());
        // A retry that is not slow goes straight back to Pending, where the schedule check gates
        // the next open().
        if (!retry.Slow) State = LoadedSourceState.Pending;
    }
    public void Dispose()
    {
        BeginSession(false);
        // The continuation reads task.Exception so a failed worker's exception is observed, and
        // disposes the token source only after the worker ends.
        if (worker != null) { var stale = cancellation!; worker.ContinueWith(task => { _ = task.Exception; stale.Dispose(); }, TaskScheduler.Default); worker = null; workerCatalog = null; cancellation = null; }
    }
}
public static class LoadedProducerSemantics
{
    public const int MaxIncineratorConversions = 256;
    public const int MaxIncineratorRequirements = 256;
    /// <summary>
    /// maximum must lie strictly between 1 and 2^31 and regeneration must be finite and
    /// non-negative: (100, 0) is true, (1, 5) false, and NaN regeneration fails the &gt;= test.
    /// </summary>
    public static bool ResourceRootSupportsExtraction(float maximum, float regeneration)
    {
        return maximum > 1F && maximum < 2147483648F && regeneration >= 0F && !float.IsInfinity(regeneration);
    }
    /// <summary>
    /// With RequireOnlyOne, any met requirement fires; otherwise all must be met. With no
    /// requirements it fires only when RequireOnlyOne is false.
    /// </summary>
    public static bool IncineratorFires(IncineratorConversionShape conversion, IReadOnlyDictionary<string, int> inventory)
    {
        if (conversion == null || inventory == null) throw new ArgumentNullException(nameof(conversion));
        if (!conversion.Safe) throw new ArgumentException("Unsafe incinerator conversion.", nameof(conversion));
        foreach (KeyValuePair<string, int> row in conversion.Requirements)
        {
            // Integer division: needing 3 with 5 held gives 5 / 3 = 1, which is met; holding 2
            // gives 0, which is not.
            bool present = inventory.TryGetValue(row.Key, out int amount) && amount / row.Value >= 1;
            if (conversion.RequireOnlyOne && present) return true;
            if (!conversion.RequireOnlyOne && !present) return false;
        }
        return !conversion.RequireOnlyOne;
    }
    /// <summary>
    /// Asks whether a target conversion, or one chosen requirement of it, can fire on the smallest
    /// inventory that meets it without another conversion of equal or higher priority also firing.
    /// </summary>
    public static bool IncineratorAlternativeReachable(IReadOnlyList<IncineratorConversionShape> conversions, int conversion, int requirement)
    {
        if (conversions == null) throw new ArgumentNullException(nameof(conversions));
        // Every count below is bounded; check before Linq charges per element.
        if (conversions.Count > MaxIncineratorConversions || conversions.Any(x => x == null) ||
            conversions.Sum(x => x.Requirements.Count) > MaxIncineratorRequirements) throw new ArgumentException("Invalid/oversized incinerator definition.", nameof(conversions));
        if (conversion < 0 || conversion >= conversions.Count) throw new ArgumentOutOfRangeException(nameof(conversion));
        var target = conversions[conversion];
        // A RequireOnlyOne target needs a valid requirement index; any other target needs exactly
        // -1.
        if (target.RequireOnlyOne ? requirement < 0 || requirement >= target.Requirements.Count : requirement != -1)
            throw new ArgumentOutOfRangeException(nameof(requirement));
        // Any unsafe conversion, or a target with no requirements, makes the answer false before
        // any inventory is built.
        if (conversions.Any(x => !x.Safe) || target.Requirements.Count == 0) return false;
        var inventory = new Dictionary<string, int>(StringComparer.Ordinal);
        // Duplicate keys keep the larger amount, so wood:2 and wood:5 give wood 5.
        void Add(KeyValuePair<string, int> row) => inventory[row.Key] = inventory.TryGetValue(row.Key, out int have) ? Math.Max(have, row.Value) : row.Value;
        if (target.RequireOnlyOne) Add(target.Requirements[requirement]);
        else foreach (KeyValuePair<string, int> row in target.Requirements) Add(row);
        // A rival of equal or higher priority that fires on the same inventory makes the target
        // unreachable.
        for (int i = 0; i < conversions.Count; i++)
            if (i != conversion && conversions[i].Priority >= target.Priority && IncineratorFires(conversions[i], inventory))
                return false;
        return IncineratorFires(target, inventory);
    }
    /// <summary>
    /// True for any non-NaN chance below 1.
    /// </summary>
    public static bool ProcreationInitiates(float pregnancyChance) => !float.IsNaN(pregnancyChance) && pregnancyChance < 1F;
    /// <summary>
    /// True for any finite duration; NaN and infinities fail.
    /// </summary>
    public static bool ProcreationCompletes(float pregnancyDuration) => !float.IsNaN(pregnancyDuration) && !float.IsInfinity(pregnancyDuration);
    public static bool ProcreationCapacity(int maxCreatures, bool partnerAtInitiation, bool separatePartner, bool offspringIsParent, bool offspringIsPartner)
    {
        // The population counts the parent's own prefab, so only a partner of that same prefab
        // adds to it. Example: a same-prefab partner present at initiation, offspring counted as
        // parent, gives 2 + 2 = 4, so maxCreatures must be at least 5.
        int initiation = 1 + (partnerAtInitiation && !separatePartner ? 1 : 0);
        // A separate partner counts only when the offspring is counted as partner: present at
        // initiation, separate, offspring as partner and not parent gives 1 + 1 = 2, so
        // maxCreatures must be at least 3.
        int surviving = (offspringIsParent ? initiation : 0) + (partnerAtInitiation && separatePartner && offspringIsPartner ? 1 : 0);
        return initiation + surviving < maxCreatures;
    }
    /// <summary>
    /// A negative price buys nothing; otherwise the stack is clamped to 0..maxStackSize, so stack
    /// 50 with max 20 gives 20 and stack -3 gives 0.
    /// </summary>
    public static int PurchaseAmount(int stack, int maxStackSize, int price) => price < 0 ? 0 : Math.Max(0, Math.Min(stack, maxStackSize));
}
