/*
 * Holds the authoritative assignment view for one session. Each Update samples the catalogue,
 * effective policy, classification and sources, feeds them to an AssignmentExchange, and exposes
 * the result only while those inputs are still the same object references. A server in
 * ManagedServer mode encodes the exchange's wire record into a synced string, together with the
 * session id and an increasing sequence. Clients decode that string through an
 * AssignmentEnvelopeReceiver in the ValueChanged callback, and the payload reaches the exchange on
 * the next Update. Retained category answers and the policy's assignment evidence are withdrawn on
 * each invalidation and refreshed by Update, and BeginSession resets all of this for a new
 * session.
 */
using System;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;
using PRILERO.Core.Policy;
using ServerSync;
using UnityEngine;

namespace PRILERO.Networking;

// Coordinates one assignment view per game session. Remote updates arrive through the synced
// value's ValueChanged callback; the view itself is rebuilt on each Update.
internal sealed class AssignmentHost : IDisposable
{
    /// <summary>
    /// Used as the synced value's identifier in the constructor.
    /// </summary>
    internal const string SyncIdentifier = "authoritative-assignments-v1";

    private readonly ConfigSync sync;
    private readonly CustomSyncedValue<string> value;
    private readonly PolicyLifecycle policy;
    private readonly BepInEx.Logging.ManualLogSource log;
    private readonly Func<PRILERO.Core.Catalog.CatalogSnapshot> getCatalog;
    private readonly Func<PRILERO.Core.Classification.ClassifiedCatalog> getClassification;
    private readonly Func<PRILERO.Core.Classification.ClassificationSourceSnapshot> getSources;
    /// <summary>
    /// Last receiver diagnostic that was logged, so a repeated rejection is warned only once; an
    /// accepted value clears it.
    /// </summary>
    private string rejectedLogged;
    /// <summary>
    /// Incremented by each BeginSession and handed to the retained answers through SetScope and
    /// Accept as the session tag.
    /// </summary>
    private long session;
    /// <summary>
    /// Inputs sampled by the latest Update. Current compares them by reference with the live
    /// getters and returns null as soon as any of them has been replaced.
    /// </summary>
    private PRILERO.Core.Catalog.CatalogSnapshot lastCatalog;
    private PRILERO.Core.Policy.CategoryPolicy lastPolicy;
    private PRILERO.Core.Classification.ClassifiedCatalog lastClassification;
    private PRILERO.Core.Classification.ClassificationSourceSnapshot lastSources;
    /// <summary>
    /// Last assignment that Update saw with a catalogue, plus the catalogue and policy it was built
    /// from. IdentityReady requires both of these to still be the live ones.
    /// </summary>
    private PRILERO.Core.Classification.AuthoritativeAssignmentSnapshot identity;
    private PRILERO.Core.Catalog.CatalogSnapshot identityCatalog;
    private PRILERO.Core.Policy.CategoryPolicy identityPolicy;
    private bool disposed;
    private bool hasPublished;
    /// <summary>
    /// Pre-incremented on each publish, so the first envelope of a session carries 1.
    /// </summary>
    private long publicationSequence;
    /// <summary>
    /// Records whether answers were rebuilding when categories went missing; it only selects the
    /// wording of the "Categories ready" log line.
    /// </summary>
    private bool categoriesMissingInRebuild;

    // Identity-visible, but not yet a full view.
    internal bool IdentityReady => !disposed && policy.PolicyReady
        && (identity?.IdentityReady ?? false)
        && ReferenceEquals(identityCatalog, getCatalog())
        && ReferenceEquals(identityPolicy, policy.Effective);

    /// <summary>
    /// Returns null unless the policy is ready and the catalogue and effective policy are the ones
    /// sampled by the last Update. In the three modes that classify locally, the classification and
    /// sources must match as well. For example, a catalogue swapped after Update makes Current null
    /// until the next Update resamples it.
    /// </summary>
    internal PRILERO.Core.Classification.AuthoritativeAssignmentSnapshot Current
    {
        get
        {
            if (!policy.PolicyReady || !ReferenceEquals(lastCatalog, getCatalog())
                || !ReferenceEquals(lastPolicy, policy.Effective))
                return null;
            if ((policy.Mode == PolicyMode.ManagedServer || policy.Mode == PolicyMode.UnmanagedLocal
                    || policy.Mode == PolicyMode.AwaitingServer)
                && (!ReferenceEquals(lastClassification, getClassification())
                    || !ReferenceEquals(lastSources, getSources())))
                return null;
            // The exchange may have no current result yet, hence the null-conditional.
            return exchange.Current?.Snapshot;
        }
    }

    internal ICategoryAnswers Answers => answers;

    internal int CategoryMemberCount(string category) => answers.MemberCount(category);

    internal bool CategoriesRebuilding => answers.Rebuilding;

    internal string ServerSession => serverSession;

    internal string ReceivedSession => receiver.Session;

    /// <summary>
    /// Null while the exchange is not faulted, so callers can treat a non-null value as the failure
    /// signal.
    /// </summary>
    internal string SnapshotFailure => exchange.Faulted ? exchange.Diagnostic : null;

    internal double SnapshotRetryInSeconds => exchange.RetryInSeconds;

    private readonly AssignmentExchange exchange = new AssignmentExchange(null, null, 30d);
    private readonly AssignmentEnvelopeReceiver receiver = new AssignmentEnvelopeReceiver();
    private readonly RetainedCategoryAnswers answers = new RetainedCategoryAnswers();
    /// <summary>
    /// Latest payload taken from the receiver; it is passed to the exchange only in modes that do
    /// not classify locally.
    /// </summary>
    private string incoming = "";
    /// <summary>
    /// Last record written to the synced value; Update compares against it so an unchanged record
    /// is not republished.
    /// </summary>
    private string published = "";
    /// <summary>
    /// Last fingerprint or diagnostic handled by Update's reporting, so each distinct report is
    /// processed once.
    /// </summary>
    private string reported = "";
    private string serverSession = "";
    /// <summary>
    /// Real-time timestamp at which categories were first seen missing, or -1 while they are ready;
    /// used to log how long readiness took.
    /// </summary>
    private double categoriesMissingSince = -1;

    internal AssignmentHost(ConfigSync sync, PolicyLifecycle policy, BepInEx.Logging.ManualLogSource log,
        Func<PRILERO.Core.Catalog.CatalogSnapshot> getCatalog,
        Func<PRILERO.Core.Classification.ClassifiedCatalog> getClassification,
        Func<PRILERO.Core.Classification.ClassificationSourceSnapshot> getSources)
    {
        this.sync = sync;
        this.policy = policy;
        this.log = log;
        this.getCatalog = getCatalog;
        this.getClassification = getClassification;
        this.getSources = getSources;
        // Registers the synced string with an empty default and subscribes, so every later change
        // runs OnRemoteChanged.
        value = new CustomSyncedValue<string>(sync, SyncIdentifier, "", 0);
        value.ValueChanged += OnRemoteChanged;
    }

    /// <summary>
    /// Clears identity, envelopes and cached inputs, starts a fresh server session id and
    /// increments the session counter, so the next Update rebuilds from nothing. The synced value
    /// is reset only locally through AssignLocalValue, and the policy's evidence is withdrawn.
    /// </summary>
    internal void BeginSession(bool active)
    {
        identity = null;
        identityCatalog = null;
        identityPolicy = null;
        exchange.BeginSession(active);
        incoming = published = reported = "";
        receiver.Reset();
        // A fresh random id, encoded into every envelope this session publishes.
        serverSession = Guid.NewGuid().ToString("N");
        // Sequences restart at 1 with this session.
        publicationSequence = 0;
        hasPublished = false;
        lastCatalog = null;
        lastPolicy = null;
        lastClassification = null;
        lastSources = null;
        session++;
        answers.SetScope(session, "");
        categoriesMissingSince = -1;
        value.AssignLocalValue("");
        policy.SetAssignmentEvidence(null, false);
    }

    // Local assignment state changed; the current identity and categories are withdrawn until
    // the next Update rebuilds them.
    internal void Invalidate()
    {
        identity = null;
        InvalidateCategories();
    }

    /// <summary>
    /// Keeps identity but drops the exchange's result and starts a rebuild of the retained answers.
    /// Clearing lastCatalog and lastPolicy makes Current return null until the next Update
    /// resamples them.
    /// </summary>
    internal void InvalidateCategories()
    {
        exchange.Invalidate();
        policy.SetAssignmentEvidence(null, false);
        answers.BeginRebuild();
        lastCatalog = null;
        lastPolicy = null;
    }

    // Clients take the value; a server ignores foreign values.
    private void OnRemoteChanged()
    {
        // The source of truth publishes this value itself, so changes it sees here are ignored.
        if (disposed || sync.IsSourceOfTruth)
            return;
        // These modes never take the server's value; AwaitingServer and ManagedClient continue.
        if (policy.Mode == PolicyMode.Offline || policy.Mode == PolicyMode.UnmanagedLocal || policy.Mode == PolicyMode.ManagedServer)
            return;
        // False means there is nothing to apply. A rejected envelope still continues below, so the
        // view is withdrawn in that case too.
        if (!receiver.Receive(value.Value))
            return;
        if (receiver.Rejected)
        {
            if (receiver.Diagnostic != rejectedLogged)
            {
                rejectedLogged = receiver.Diagnostic;
                log.LogWarning(receiver.Diagnostic
                    + ". Categories are withdrawn until the server sends a valid value; a server and client on different PRILERO versions can cause this.");
            }
        }
        else
        {
            rejectedLogged = null;
        }

        // Accepted and rejected values alike withdraw identity, the exchange result, the evidence
        // and the answers; the next Update rebuilds from the new payload.
        identity = null;
        incoming = receiver.Payload;
        exchange.Invalidate();
        policy.SetAssignmentEvidence(null, false);
        answers.Withdraw();
    }

    /// <summary>
    /// Samples the inputs, ticks the exchange and reconciles the retained answers with the new
    /// view. It then updates the policy's evidence, publishes when acting as a managed server, and
    /// finally reports a changed fingerprint or diagnostic.
    /// </summary>
    internal void Update()
    {
        if (disposed)
            return;
        // These are the modes in which this side computes assignments from its own classification;
        // in every other mode the exchange receives the server's incoming payload instead.
        var effective = policy.Mode == PolicyMode.UnmanagedLocal || policy.Mode == PolicyMode.AwaitingServer
            || policy.Mode == PolicyMode.ManagedServer;
        lastCatalog = getCatalog();
        lastPolicy = policy.PolicyReady ? policy.Effective : null;
        lastClassification = effective ? getClassification() : null;
        lastSources = effective ? getSources() : null;
        exchange.SetInputs(
            effective,
            lastCatalog,
            lastPolicy,
            effective ? lastClassification : null,
            effective ? "" : incoming);
        exchange.Tick();
        var assignment = Current;
        answers.SetScope(session, lastPolicy?.Fingerprint ?? "");
        // True when the new view has an identity but no categories yet, while the previously
        // accepted answers are still complete. Those answers are then kept instead of calling
        // Accept, and the publish step below repeats the previously published record.
        var identityOnlyRebuild = assignment != null
            && !assignment.CategoriesReady
            && answers.Rebuilding
            && answers.CategoriesReady;
        if (assignment != null && lastCatalog != null)
        {
            identity = assignment;
            identityCatalog = lastCatalog;
            identityPolicy = lastPolicy;
            var answerUpdate = identityOnlyRebuild
                ? CategoryAnswerUpdate.MissingCurrentMemberships
                : answers.Accept(assignment, lastCatalog, session);
            // Logs the elapsed milliseconds once per gap. For example, missing since 12.0 s and
            // ready at 12.25 s logs 250 ms; the marker is then reset to -1.
            if (assignment.CategoriesReady && categoriesMissingSince >= 0)
            {
                log.LogInfo(
                    $"Categories ready {(Time.realtimeSinceStartupAsDouble - categoriesMissingSince) * 1000:F0} ms after "
                    + $"{(categoriesMissingInRebuild ? "the rebuild started" : "they were withdrawn or the session started")} "
                    + $"({answerUpdate}).");
                categoriesMissingSince = -1;
            }
        }
        else
        {
            // No authoritative view is available for the requested scope. Never restore a stale
            // one; the next policy/server evidence can rebuild from the immutable catalogue.
            answers.BeginRebuild();
        }

        // Starts timing at the first Update without ready categories; later Updates keep that
        // original start.
        if (assignment?.CategoriesReady != true && categoriesMissingSince < 0)
        {
            categoriesMissingSince = Time.realtimeSinceStartupAsDouble;
            categoriesMissingInRebuild = answers.Rebuilding;
        }
        policy.SetAssignmentEvidence(assignment?.Fingerprint, assignment?.CategoriesReady ?? false);

        // Publishing is skipped while ConfigSync is processing a server update.
        if (policy.Mode == PolicyMode.ManagedServer && sync.IsSourceOfTruth
            && !ConfigSync.ProcessingServerUpdate)
        {
            // Normally this is the exchange's wire record. During a rebuild the last published
            // record is repeated, and with neither a view nor a rebuild an empty record is sent.
            var record = assignment != null && !identityOnlyRebuild
                ? exchange.Current.Wire
                // Keep clients withdrawn across rebuilds while still publishing an explicit record.
                : answers.Rebuilding ? published : "";
            // hasPublished forces the first publish of a session even when the record equals the
            // initial empty string. After that only changed records are sent, each with the next
            // sequence number.
            if (!hasPublished || published != record)
            {
                published = record;
                hasPublished = true;
                value.Value = AssignmentEnvelope.Encode(serverSession, ++publicationSequence, record);
            }
        }

        // Reports only when the fingerprint or diagnostic changes. Diagnostics are logged only if
        // they mention a rejection or a deadline; others stay silent.
        var report = assignment?.Fingerprint ?? exchange.Diagnostic;
        if (report == reported)
            return;
        reported = report;
        var message = assignment != null
            ? $"Assignment evidence ready: {assignment.Fingerprint}"
            : exchange.Diagnostic;
        if (assignment != null)
        {
            log.LogInfo(message + ". Capabilities=" + assignment.Capabilities + ".");
        }
        else if (message.Contains("rejected") || message.Contains("deadline"))
        {
            log.LogWarning(message);
        }
    }

    /// <summary>
    /// Idempotent. It unsubscribes from the synced value and withdraws answers and evidence, so
    /// nothing stale stays visible after disposal.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        identity = null;
        answers.Withdraw();
        value.ValueChanged -= OnRemoteChanged;
        exchange.Dispose();
        policy.SetAssignmentEvidence(null, false);
    }
}
