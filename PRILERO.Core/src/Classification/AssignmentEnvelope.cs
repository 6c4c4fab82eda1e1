/*
 * Frames assignment wire text in versioned envelopes and turns it into validated publications on a
 * worker. Encode joins the version, a 32-character lowercase hex session, a positive decimal
 * sequence and the payload with colons, and Decode reads them back from fixed positions. The
 * receiver binds to the first session it accepts and then takes only strictly newer envelopes from
 * that session until Reset. The exchange builds a publication from catalog, policy and
 * classification inputs on the server, or parses received wire text on a client. It tags each run
 * with a revision, so changed inputs, a deadline overrun or disposal drop the run's result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PRILERO.Core.Classification;

// Versioned delivery framing for authoritative assignment evidence. The payload is the
// authoritative-assignments wire text; versioning governs the envelope only.
public sealed class AssignmentEnvelopeReceiver
{
    /// <summary>
    /// Null until the first envelope is accepted. After that, only envelopes carrying this same
    /// session are taken.
    /// </summary>
    private string? session;
    /// <summary>
    /// Sequence of the last accepted envelope, which a new one must exceed. After 5, an envelope
    /// with 5 or 4 is ignored and one with 6 is taken.
    /// </summary>
    private long sequence;

    public string Payload { get; private set; } = "";
    public bool Rejected { get; private set; }
    public string Diagnostic { get; private set; } = "Authoritative assignment delivery pending.";
    public string? Session => session;

    public void Reset()
    {
        session = null;
        sequence = 0L;
        Payload = "";
        Rejected = false;
        Diagnostic = "Authoritative assignment delivery pending.";
    }

    /// <summary>
    /// Returns false only when a well-formed envelope is ignored, and then nothing changes. A
    /// decode failure returns true, clears Payload and sets Rejected, but it leaves session and
    /// sequence as they were, so a later valid envelope is still compared with the last accepted
    /// one.
    /// </summary>
    public bool Receive(string envelope)
    {
        try
        {
            AssignmentEnvelope.Decode(envelope, out string nextSession, out long nextSequence, out string payload);
            if (session != null && (session != nextSession || nextSequence <= sequence))
            {
                return false;
            }
            session = nextSession;
            sequence = nextSequence;
            Payload = payload;
            Rejected = false;
            // An empty payload is accepted as a withdrawal, not treated as an error.
            Diagnostic = payload.Length == 0
                ? "Server withdrew authoritative assignment evidence."
                : "Complete authoritative assignment delivery pending validation.";
            return true;
        }
        catch (InvalidDataException error)
        {
            Payload = "";
            Rejected = true;
            Diagnostic = "Authoritative assignment envelope rejected: " + error.Message;
            return true;
        }
    }
}

public static class AssignmentEnvelope
{
    public const string Version = "yae1";
    /// <summary>
    /// The overall limit adds 58 characters: 5 for the version and its colon, 32 for the session, 1
    /// colon, 19 sequence digits and 1 colon.
    /// </summary>
    private const int MaximumPayloadCharacters = 699057;
    // Version prefix, session, separators and a sequence of at most 19 digits.
    public const int MaximumCharacters = MaximumPayloadCharacters + 58;

    /// <summary>
    /// The payload may contain colons, because Decode keeps everything after the colon that closes
    /// the sequence.
    /// </summary>
    public static string Encode(string session, long sequence, string payload)
    {
        RequireSession(session);
        if (sequence <= 0L || payload == null || payload.Length > MaximumPayloadCharacters)
        {
            throw new InvalidDataException("Invalid assignment envelope sequence/payload bound.");
        }
        return Version + ":" + session + ":" + sequence.ToString(CultureInfo.InvariantCulture) + ":" + payload;
    }

    public static void Decode(string? envelope, out string session, out long sequence, out string payload)
    {
        if (envelope == null || envelope.Length > MaximumCharacters || !envelope.StartsWith(Version + ":", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Missing, oversized or unsupported assignment envelope.");
        }
        // The layout is fixed. Indices 0-4 hold the version and its colon, 5-36 the session and 37
        // a colon, and the sequence starts at 38. Forty characters is the shortest envelope: one
        // digit, its colon and an empty payload.
        if (envelope.Length < 40 || envelope[37] != ':')
        {
            throw new InvalidDataException("Malformed assignment envelope.");
        }
        // Searching from 38 finds the colon that closes the sequence. Requiring it at 39 or later
        // means there is at least one digit.
        int sequenceEnd = envelope.IndexOf(':', 38);
        if (sequenceEnd < 39)
        {
            throw new InvalidDataException("Malformed assignment envelope.");
        }
        session = envelope.Substring(5, 32);
        RequireSession(session);
        string sequenceText = envelope.Substring(38, sequenceEnd - 38);
        // NumberStyles.None refuses signs and spaces, and the round-trip check refuses leading
        // zeros. "007" parses to 7 but fails because "7" differs, so each sequence has only the
        // spelling Encode writes.
        if (!long.TryParse(sequenceText, NumberStyles.None, CultureInfo.InvariantCulture, out sequence) || sequence <= 0L ||
            sequenceText != sequence.ToString(CultureInfo.InvariantCulture))
        {
            throw new InvalidDataException("Invalid assignment envelope sequence.");
        }
        payload = envelope.Substring(sequenceEnd + 1);
        // This check is needed besides the envelope bound. With a one-digit sequence the framing
        // takes 40 characters rather than 58, so the payload could otherwise pass its own limit by
        // up to 18.
        if (payload.Length > MaximumPayloadCharacters)
        {
            throw new InvalidDataException("Assignment envelope payload bound exceeded.");
        }
    }

    private static void RequireSession(string? session)
    {
        // Uppercase hex is refused.
        if (session == null || session.Length != 32 || session.Any(c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))))
        {
            throw new InvalidDataException("Invalid assignment session identity.");
        }
    }
}

/// <summary>
/// Pairs a snapshot with its wire text. On the server the text is the snapshot's encoding, and on a
/// client it is the received text it was parsed from.
/// </summary>
public sealed class AssignmentPublication
{
    public AssignmentPublication(AuthoritativeAssignmentSnapshot snapshot, string wire)
    {
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        Wire = wire ?? throw new ArgumentNullException(nameof(wire));
    }

    public AuthoritativeAssignmentSnapshot Snapshot { get; }
    public string Wire { get; }
}

// Builds or validates the authoritative assignments on a worker, one revision at a time.
// Inputs are captured before the work is scheduled; a result from a stale revision is dropped.
public sealed class AssignmentExchange : IDisposable
{
    /// <summary>
    /// Runs the work off the caller's thread, by default with Task.Run. A null task from it is
    /// treated as a failed run.
    /// </summary>
    private readonly System.Func<System.Func<AssignmentPublication>, System.Threading.CancellationToken, System.Threading.Tasks.Task<AssignmentPublication>> schedule;
    /// <summary>
    /// Time in seconds. Only differences are used, for the deadline and the retry timing.
    /// </summary>
    private readonly System.Func<double> clock;
    private readonly double deadline;
    private PRILERO.Core.Catalog.CatalogSnapshot? catalog;
    private PRILERO.Core.Policy.CategoryPolicy? policy;
    private ClassifiedCatalog? classified;
    /// <summary>
    /// pending means a run is due on the next Tick. active is the switch set by BeginSession.
    /// </summary>
    private bool server, active, pending, disposed;
    /// <summary>
    /// revision counts invalidations. workerRevision is the revision a worker started under, and
    /// its result is kept only while the two match.
    /// </summary>
    private long revision, workerRevision;
    private double started;
    private string wire = "";
    private readonly StageRetry retry = new StageRetry(0, 0d, 1d);
    private System.Threading.Tasks.Task<AssignmentPublication>? worker;
    /// <summary>
    /// Non-null exactly while worker is non-null. Invalidate cancels it, and whatever clears worker
    /// disposes it.
    /// </summary>
    private System.Threading.CancellationTokenSource? cancellation;

    public string Diagnostic { get; private set; } = "Authoritative assignments pending.";
    public int Retries => retry.Attempts;
    public double RetryInSeconds => retry.SecondsUntil(clock());
    public AssignmentPublication? Current { get; private set; }
    public bool Faulted { get; private set; }
    public long Revision => revision;

    public AssignmentExchange(System.Func<System.Func<AssignmentPublication>,
        System.Threading.CancellationToken, System.Threading.Tasks.Task<AssignmentPublication>>? schedule = null,
        System.Func<double>? clock = null, double deadlineSeconds = 30.0)
    {
        // The deadline must lie in (0, 300]. NaN needs its own test because it fails both
        // comparisons.
        if (deadlineSeconds <= 0.0 || deadlineSeconds > 300.0 || double.IsNaN(deadlineSeconds))
        {
            throw new ArgumentOutOfRangeException(nameof(deadlineSeconds));
        }
        this.schedule = schedule ?? ((work, token) => System.Threading.Tasks.Task.Run(work, token));
        this.clock = clock ?? (() => System.Diagnostics.Stopwatch.GetTimestamp() /
            (double)System.Diagnostics.Stopwatch.Frequency);
        deadline = deadlineSeconds;
    }

    public void BeginSession(bool enabled)
    {
        if (disposed)
        {
            throw new System.ObjectDisposedException(nameof(AssignmentExchange));
        }
        active = enabled;
        // Clearing the catalog leaves nothing pending until SetInputs supplies inputs again.
        catalog = null; policy = null; classified = null; wire = "";
        Invalidate();
    }

    public void Invalidate()
    {
        // Bumping the revision makes a running worker's result stale, and cancelling its token
        // lets the work stop early. A server then needs only a catalog and policy to be pending,
        // while a client also needs non-empty wire text.
        revision++;
        Current = null;
        Faulted = false;
        retry.Reset();
        pending = active && catalog != null && policy != null && (server || wire.Length != 0);
        cancellation?.Cancel();
        Diagnostic = "Authoritative assignments pending.";
    }

    // Identity-based authority scope. Same references and same inbound text are a no-op; a new
    // catalog/policy/classification/resolution keeps behaviour stale until one exact replacement validates.
    public void SetInputs(bool isServer, PRILERO.Core.Catalog.CatalogSnapshot? nextCatalog,
        PRILERO.Core.Policy.CategoryPolicy? nextPolicy, ClassifiedCatalog? nextClassified = null, string payload = "")
    {
        if (disposed)
        {
            return;
        }
        // Inputs are compared by reference and the payload by value, so an equal but newly built
        // catalog still counts as a change.
        if (server == isServer && ReferenceEquals(catalog, nextCatalog) && ReferenceEquals(policy, nextPolicy) &&
            ReferenceEquals(classified, nextClassified) && wire == payload)
        {
            return;
        }
        // Invalidate runs before the new inputs are stored, so the pending value it computes
        // reflects the old inputs. The next line recomputes it for the new ones.
        Invalidate();
        server = isServer; catalog = nextCatalog; policy = nextPolicy; classified = nextClassified; wire = payload;
        pending = active && catalog != null && policy != null && (server || wire.Length != 0);
    }

    public void Tick()
    {
        if (worker != null)
        {
            // The deadline is checked before completion, so a late result that has not yet been
            // collected is dropped too. Invalidate bumps the revision and cancels the token, which
            // makes the result unaccepted below.
            if (clock() - started >= deadline && workerRevision == revision)
            {
                Invalidate();
                // Stops the pending step below from restarting at once, which leaves the restart
                // to the retry schedule.
                pending = false;
                Faulted = true;
                Diagnostic = "Authoritative assignment worker deadline exceeded; readiness blocked." + retry.Schedule(clock());
            }
            if (!worker.IsCompleted)
            {
                return;
            }
            System.Threading.Tasks.Task<AssignmentPublication> finished = worker;
            worker = null;
            // Decided before the token source is disposed. A result counts only if the exchange is
            // live, nothing was invalidated since the start and the token was not cancelled.
            bool accepted = !disposed && active && workerRevision == revision && !cancellation!.IsCancellationRequested;
            cancellation!.Dispose();
            cancellation = null;
            try
            {
                // GetResult rethrows the worker's own exception, including cancellation. Results
                // and errors that are not accepted leave the state unchanged.
                AssignmentPublication result = finished.GetAwaiter().GetResult();
                if (accepted)
                {
                    Current = result ?? throw new InvalidOperationException("Assignment worker returned no result.");
                    Faulted = false;
                    Diagnostic = "Authoritative assignments validated.";
                }
            }
            catch (System.Exception error)
            {
                if (accepted)
                {
                    Current = null;
                    Faulted = true;
                    Diagnostic = "Authoritative assignments rejected; readiness blocked: " + error.Message + retry.Schedule(clock());
                }
            }
        }
        // A faulted, idle exchange restarts only once the retry schedule allows it.
        if (!disposed && active && Faulted && worker == null && retry.Take(clock()))
        {
            pending = catalog != null && policy != null && (server || wire.Length != 0);
        }
        if (!disposed && active && pending && worker == null)
        {
            StartWorker();
        }
    }

    private void StartWorker()
    {
        pending = false;
        cancellation = new System.Threading.CancellationTokenSource();
        workerRevision = revision;
        started = clock();
        System.Threading.CancellationToken token = cancellation.Token;
        // The inputs are copied so the worker never reads fields that SetInputs or BeginSession
        // replace while it runs. The server builds and encodes a snapshot, an identity one when no
        // classification is set, while a client parses and republishes the received text.
        PRILERO.Core.Catalog.CatalogSnapshot capturedCatalog = catalog!;
        PRILERO.Core.Policy.CategoryPolicy capturedPolicy = policy!;
        ClassifiedCatalog? capturedClassified = classified;
        string capturedWire = wire;
        bool capturedServer = server;
        try
        {
            worker = schedule(() =>
            {
                // The token is checked before and after the work, so an invalidated run ends
                // without a publication.
                token.ThrowIfCancellationRequested();
                AuthoritativeAssignmentSnapshot snapshot = capturedServer
                    ? (capturedClassified == null
                        ? AuthoritativeAssignmentSnapshot.CreateIdentity(capturedCatalog, capturedPolicy, token)
                        : AuthoritativeAssignmentSnapshot.Create(capturedCatalog, capturedClassified, capturedPolicy, token))
                    : AuthoritativeAssignmentsCodec.ParseWire(capturedWire, capturedPolicy, null, token);
                string encoded = capturedServer ? AuthoritativeAssignmentsCodec.ToWire(snapshot, token) : capturedWire;
                token.ThrowIfCancellationRequested();
                return new AssignmentPublication(snapshot, encoded);
            }, token) ?? throw new InvalidOperationException("Assignment scheduler returned no task.");
        }
        catch (System.Exception error)
        {
            // A scheduler that throws or returns no task leaves worker null and Faulted set, so
            // Tick's retry path treats this like a failed run.
            cancellation.Dispose();
            cancellation = null;
            Faulted = true;
            Diagnostic = "Authoritative assignments rejected; readiness blocked: " + error.Message + retry.Schedule(clock());
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        active = false;
        Invalidate();
        if (worker != null)
        {
            // A running worker cannot be awaited here. Its token source goes to a continuation
            // that reads the task's exception, keeping it observed, and disposes the source once
            // the work ends.
            System.Threading.CancellationTokenSource owned = cancellation!;
            worker.ContinueWith(task => { _ = task.Exception; owned.Dispose(); }, System.Threading.Tasks.TaskScheduler.Default);
            worker = null;
            cancellation = null;
        }
    }
}
