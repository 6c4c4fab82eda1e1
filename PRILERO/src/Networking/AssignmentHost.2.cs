namespace PRILERO.Networking;

/// <summary>
/// Drives the assignment exchange each tick and owns the synced assignment value, publishing it
/// when this side is source of truth and receiving it otherwise.
/// </summary>
internal sealed class AssignmentHost : System.IDisposable
{
    internal const string SyncIdentifier = "authoritative-assignments-v1";
    private readonly ServerSync.ConfigSync sync;
    private readonly ServerSync.CustomSyncedValue<string> value;
    /// <summary>
    /// The exchange is built with no inputs; Update feeds catalog, policy and classification
    /// through SetInputs every tick.
    /// </summary>
    private readonly PRILERO.Core.Classification.AssignmentExchange exchange = new(null, null, 30d);
    private readonly PRILERO.Core.Policy.PolicyLifecycle policy;
    private readonly PRILERO.Core.Classification.AssignmentEnvelopeReceiver receiver = new();
    private readonly BepInEx.Logging.ManualLogSource log;
    private readonly System.Func<PRILERO.Core.Catalog.CatalogSnapshot> getCatalog;
    private readonly System.Func<PRILERO.Core.Classification.ClassifiedCatalog> getClassification;
    private readonly System.Func<PRILERO.Core.Classification.ClassificationSourceSnapshot> getSources;
    private readonly PRILERO.Core.Classification.RetainedCategoryAnswers answers = new();
    private string rejectedLogged;
    private string incoming = "";
    private string published = "";
    private string reported = "";
    private string serverSession = "";
    private long session;
    private PRILERO.Core.Catalog.CatalogSnapshot lastCatalog;
    private PRILERO.Core.Policy.CategoryPolicy lastPolicy;
    private PRILERO.Core.Classification.ClassifiedCatalog lastClassification;
    private PRILERO.Core.Classification.ClassificationSourceSnapshot lastSources;
    private PRILERO.Core.Classification.AuthoritativeAssignmentSnapshot identity;
    private PRILERO.Core.Catalog.CatalogSnapshot identityCatalog;
    private PRILERO.Core.Policy.CategoryPolicy identityPolicy;
    private bool disposed;
    private bool hasPublished;
    private long publicationSequence;
    /// <summary>
    /// -1 means categories are not currently missing; any other value is the realtime start of the
    /// gap being timed.
    /// </summary>
    private double categoriesMissingSince = -1d;
    private bool categoriesMissingInRebuild;
    /// <summary>
    /// Identity counts only while the catalog and effective policy it was captured against are
    /// still the live references.
    /// </summary>
    internal bool IdentityReady => !disposed && policy.PolicyReady
        && identity?.IdentityReady == true && ReferenceEquals(identityCatalog, getCatalog())
        && ReferenceEquals(identityPolicy, policy.Effective);

    internal PRILERO.Core.Classification.AuthoritativeAssignmentSnapshot Current
    {
        get
        {
            // The exchange reports CategoriesReady against the catalog it was
            // last told about. Treating a wipe as current would render its
            // per-entry unassigned fallbacks as real categories -- a filter
            // would then hide every unclassified entry along with them.
            if (!policy.PolicyReady || !ReferenceEquals(lastCatalog, getCatalog())
                || !ReferenceEquals(lastPolicy, policy.Effective)
                || policy.Mode is PRILERO.Core.Policy.PolicyMode.Standalone
                       or PRILERO.Core.Policy.PolicyMode.ClientClassify
                       or PRILERO.Core.Policy.PolicyMode.ServerClassify
                   && (!ReferenceEquals(lastClassification, getClassification())
                || !ReferenceEquals(lastSources, getSources())))
                return null;

            return exchange.Current?.Snapshot;
        }
    }

    // Category writes go through ICategoryAnswers and nothing else, so the
    // compiler stops a code path from reading the raw exchange snapshot -- the
    // read that let an unverified publication render as a confirmed category.
    // It is the same reference seen at a narrower static type.
    internal PRILERO.Core.Classification.ICategoryAnswers Answers => answers;

    internal int CategoryMemberCount(string category) => answers.MemberCount(category);

    internal bool CategoriesRebuilding => answers.Rebuilding;

    internal AssignmentHost(ServerSync.ConfigSync sync,
                            PRILERO.Core.Policy.PolicyLifecycle policy,
                            BepInEx.Logging.ManualLogSource log,
                            System.Func<PRILERO.Core.Catalog.CatalogSnapshot> getCatalog,
                            System.Func<PRILERO.Core.Classification.ClassifiedCatalog> getClassification,
                            System.Func<PRILERO.Core.Classification.ClassificationSourceSnapshot> getSources)
    {
        this.sync = sync;
        this.policy = policy;
        this.log = log;
        this.getCatalog = getCatalog;
        this.getClassification = getClassification;
        this.getSources = getSources;
        value = new ServerSync.CustomSyncedValue<string>(sync, SyncIdentifier, "");
        value.ValueChanged += OnRemoteChanged;
    }

    /// <summary>
    /// Resets every per-session field and mints a fresh server session id, so a publication from an
    /// earlier session cannot be mistaken for a current one.
    /// </summary>
    internal void BeginSession(bool active)
    {
        identity = null; identityCatalog = null; identityPolicy = null;
        exchange.BeginSession(active);
        incoming = published = reported = ""; receiver.Reset();
        serverSession = System.Guid.NewGuid().ToString("N");
        publicationSequence = 0L; hasPublished = false;
        lastCatalog = null; lastPolicy = null;
        lastClassification = null; lastSources = null; session++;
        // Scope uses an empty fingerprint until Update knows the effective policy.
        answers.SetScope(session, "");
        categoriesMissingSince = -1d;
        value.AssignLocalValue(""); policy.SetAssignmentEvidence(null, false);
    }

    /// <summary>
    /// Drops the captured identity and then does everything InvalidateCategories does.
    /// </summary>
    internal void Invalidate()
    {
        identity = null;
        InvalidateCategories();
    }

    // Called when the assignment evidence changes but the catalog and its
    // policy still describe the entries the game holds -- a new exchange
    // session, a wipe, a late server classification. No entries were added or
    // removed IN that catalog, so the classapplier keeps its derived list and
    // only relabels it. Anything that does change the entries invalidates the
    // CatalogSnapshot itself, and ClassifierCoordinator treats that as entries
    // and classifies the new catalog before anyone is told to project.
    internal void InvalidateCategories()
    {
        exchange.Invalidate(); policy.SetAssignmentEvidence(null, false);
        answers.BeginRebuild();
        // The cached catalog and policy are exchange inputs; without forgetting
        // them an unchanged pair would never reach SetInputs and the new
        // session would sit idle until some unrelated change re-fed it.
        lastCatalog = null; lastPolicy = null;
    }

    /// <summary>
    /// Only a client in a mode that takes server assignments reacts; the server and locally
    /// classifying modes ignore the echo of the synced value.
    /// </summary>
    private void OnRemoteChanged()
    {
        if (disposed || sync.IsSourceOfTruth
            || policy.Mode is PRILERO.Core.Policy.PolicyMode.Disabled
                   or PRILERO.Core.Policy.PolicyMode.Standalone
                   or PRILERO.Core.Policy.PolicyMode.ServerClassify) return;

        // A false return means the envelope changed nothing, so the current answers stay in place.
        if (!receiver.Receive(value.Value)) return;
        // Each distinct rejection is logged once; a later accepted value clears the memory so a
        // recurrence is logged again.
        if (receiver.Rejected && receiver.Diagnostic != rejectedLogged)
        {
            rejectedLogged = receiver.Diagnostic;
            log.LogWarning(receiver.Diagnostic + ". Categories are withdrawn until the server sends a valid value; a server and client on different PRILERO versions can cause this.");
        }
        else if (!receiver.Rejected) rejectedLogged = null;
        // Any accepted or rejected envelope withdraws answers until the next Update re-runs the
        // exchange on the new payload.
        identity = null; incoming = receiver.Payload; exchange.Invalidate();
        policy.SetAssignmentEvidence(null, false);
        answers.Withdraw();
    }

    /// <summary>
    /// Runs once per frame: refreshes exchange inputs, accepts answers, times category gaps, and
    /// publishes when this side is the server.
    /// </summary>
    internal void Update()
    {
        if (disposed) return;

        bool local = policy.Mode is PRILERO.Core.Policy.PolicyMode.Standalone
                         or PRILERO.Core.Policy.PolicyMode.ClientClassify
                         or PRILERO.Core.Policy.PolicyMode.ServerClassify;
        var catalog = getCatalog(); var current = policy.PolicyReady ? policy.Effective : null;
        var base_ = local ? getClassification() : null;
        var source = local ? getSources() : null;
        // These caches are what Current compares against; they must be set before Current is read
        // a few lines below.
        lastCatalog = catalog; lastPolicy = current;
        lastClassification = base_; lastSources = source;
        // Local modes classify on their own inputs, so the remote payload is passed only in
        // non-local modes.
        exchange.SetInputs(local, catalog, current, base_, local ? "" : incoming);
        exchange.Tick();
        var snapshot = Current;
        answers.SetScope(session, current?.Fingerprint ?? "");
        // While the game is regrouping, the answers leaving this method are the
        // exchange's withdrawn fallbacks. Only the server's own copy -- or a
        // publication whose member categories are in hand -- may stand in for
        // them; a client's applier recovers from the persisted snapshot instead.
        bool serverWithdrawn = snapshot is not null
                               && !snapshot.CategoriesReady
                               && answers.Rebuilding && answers.CategoriesReady;
        if (snapshot is not null && catalog is not null)
        {
            identity = snapshot; identityCatalog = catalog; identityPolicy = current;
            var change = serverWithdrawn
                         ? PRILERO.Core.Classification.CategoryAnswerUpdate.Deferred
                         : answers.Accept(snapshot, catalog, session);
            if (snapshot.CategoriesReady && categoriesMissingSince >= 0)
            {
                log.LogInfo($"Categories ready {(UnityEngine.Time.realtimeSinceStartupAsDouble - categoriesMissingSince) * 1000.0:F0} ms after {(categoriesMissingInRebuild ? "the rebuild started" : "they were withdrawn or the session started")} ({change}).");
                categoriesMissingSince = -1d;
            }
        }
        else answers.BeginRebuild();
        // The timer starts only on the first frame without ready categories, so the logged
        // duration covers the whole gap.
        if (snapshot?.CategoriesReady != true && categoriesMissingSince < 0)
        {
            categoriesMissingSince = UnityEngine.Time.realtimeSinceStartupAsDouble;
            categoriesMissingInRebuild = answers.Rebuilding;
        }
        policy.SetAssignmentEvidence(snapshot?.Fingerprint, snapshot?.CategoriesReady == true);
        if (policy.Mode == PRILERO.Core.Policy.PolicyMode.ServerClassify && sync.IsSourceOfTruth
            && !ServerSync.ConfigSync.ProcessingServerUpdate)
        {
            // While the game is regrouping, the exchange is reporting its
            // withdrawn identity -- which round-trips as "". Sending that would
            // withdraw every client's categories for the whole manual wipe;
            // the last genuine publication is what belongs on the wire until
            // the answers return.
            var wire = snapshot is not null && !serverWithdrawn ? exchange.Current.Wire
                       : answers.Rebuilding ? published : "";
            // Publishing only on change keeps the sequence number from advancing on every frame;
            // the first publication is forced even when the wire is empty.
            if (!hasPublished || published != wire)
            {
                published = wire; hasPublished = true;
                // The pre-increment makes the first sequence sent 1, since BeginSession reset it
                // to 0.
                value.Value = PRILERO.Core.Classification.AssignmentEnvelope.Encode(
                    serverSession, ++publicationSequence, wire);
            }
        }

        string diagnostic = snapshot?.Fingerprint ?? exchange.Diagnostic;
        // Logging happens only when the fingerprint or diagnostic changes, not every frame.
        if (diagnostic == reported) return;
        reported = diagnostic;
        string state = snapshot is not null
            ? "Assignment evidence ready: " + snapshot.Fingerprint
            : exchange.Diagnostic;
        if (snapshot is not null)
            log.LogInfo($"{state}. Capabilities={snapshot.Capabilities}.");
        else if (state.Contains("rejected") || state.Contains("deadline"))
            log.LogWarning(state);
    }

    /// <summary>
    /// Idempotent; unsubscribing stops late remote changes from reaching a disposed host.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        identity = null;
        answers.Withdraw();
        value.ValueChanged -= OnRemoteChanged;
        exchange.Dispose();
        policy.SetAssignmentEvidence(null, false);
    }
}
