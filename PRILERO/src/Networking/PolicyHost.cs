/*
 * Loads the category policy file from the config directory, creating an empty template if the file
 * is absent, and feeds it into a PolicyLifecycle. Changes are detected in two ways: watcher events
 * and a five-second stat poll on the main thread both set a dirty flag in PolicyMailbox, and
 * Update reloads 0.35 s after the latest flag. On the source of truth, an accepted local policy is
 * written to a synced string and announced through Published. Clients post the server's string
 * into the mailbox from the sync callback and apply it in Update once the initial sync is done.
 * The mailbox is how watcher threads and the sync callback hand work to the main thread.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using PRILERO.Core.Catalog;
using PRILERO.Core.Policy;
using ServerSync;

namespace PRILERO.Networking;

// The authored file is the local category policy; a server publishes it through a synced value
// and clients apply the server's copy. In Rebuild-senses mode a client does not re-apply a value
// that already matches its effective policy. Lifecycle mutations precede classification rebuilds.
internal sealed class PolicyHost : IDisposable
{
    private const string FileName = "com.prisaro.prilero.categories.xml";

    public ZRpc IncomingRpc => sessionCache.IncomingRpc;

    /// <summary>
    /// Raised only on the source of truth, after an accepted local policy has been written to the
    /// synced value.
    /// </summary>
    public event Action<CategoryPolicy> Published;

    private readonly ConfigSync sync;
    private readonly CustomSyncedValue<string> wirePolicy;
    private readonly BepInEx.Logging.ManualLogSource log;
    private readonly string path;
    private readonly PolicyMailbox mailbox = new PolicyMailbox();
    private readonly ServerSyncSessionCache sessionCache;
    private FileSystemWatcher watcher;
    /// <summary>
    /// Flag set by the watcher's Error handler off the main thread and consumed with
    /// Interlocked.Exchange in Update.
    /// </summary>
    private int watcherFailed;
    private bool reloadPending;
    private float reloadAt;
    /// <summary>
    /// Starts at 0, so the first Update always polls the file.
    /// </summary>
    private float pollAt;
    private DateTime lastWrite;
    /// <summary>
    /// The defaults equal the values recorded for a missing file (MinValue and -1), so a file
    /// absent at the first poll is not marked dirty, while any existing file is.
    /// </summary>
    private long lastLength = -1;
    private bool disposed;

    public PolicyLifecycle State { get; } = new PolicyLifecycle();

    public PolicyHost(ConfigSync sync, string configDirectory, BepInEx.Logging.ManualLogSource log)
    {
        this.sync = sync;
        this.log = log;
        sessionCache = new ServerSyncSessionCache(sync);
        path = Path.Combine(configDirectory, FileName);
        // Registered under a fixed identifier with an empty default.
        wirePolicy = new CustomSyncedValue<string>(sync, "category-policy-v1", "", 0);
        sync.SourceOfTruthChanged += OnSourceChanged;
        wirePolicy.ValueChanged += OnRemoteChanged;
        try
        {
            Directory.CreateDirectory(configDirectory);
            // CreateNew fails when the file exists, so an authored file is never overwritten; the
            // File.Exists filter below treats that IOException as normal.
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                var template = Encoding.UTF8.GetBytes(CategoryPolicyCodec.EmptyDocument);
                file.Write(template, 0, template.Length);
            }
        }
        catch (IOException) when (File.Exists(path))
        {
            // The file already exists.
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.LogWarning($"Could not create the categories file {path} ({e.GetType().Name}: {e.Message}). Check the folder's permissions.");
        }
        // The initial load runs before the watcher starts; later edits are caught by watcher
        // events or by polling.
        ReloadLocal();
        try
        {
            watcher = new FileSystemWatcher(configDirectory, FileName);
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
            watcher.IncludeSubdirectories = false;
            watcher.Changed += OnFileChanged;
            watcher.Created += OnFileChanged;
            watcher.Deleted += OnFileChanged;
            watcher.Renamed += OnFileChanged;
            watcher.Error += OnWatcherError;
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PlatformNotSupportedException or ArgumentException)
        {
            log.LogWarning("Category watcher unavailable; using five-second file-stat polling: " + e.Message);
        }
    }

    /// <summary>
    /// Restarts the lifecycle for the given mode, then resets the mailbox to the new session stamp
    /// so a remote value posted for an earlier session is discarded.
    /// </summary>
    public void BeginSession(PolicyMode mode)
    {
        State.BeginSession(mode);
        sessionCache.Clear();
        mailbox.Reset(State.Stamp.Session);
        // Recheck immediately: the host may have edited before this client entered the world.
        ReloadLocal();
        log.LogInfo($"Policy mode: {mode}. {State.Diagnostic}");
    }

    // Main-thread polling backs the watcher: network filesystems and a file replaced under an
    // existing watcher both lose events, and five seconds of latency beats an ignored admin edit.
    public void Update(float now)
    {
        if (disposed)
            return;
        // Exchange both reads and clears the flag, so one Error event causes exactly one rescan.
        if (Interlocked.Exchange(ref watcherFailed, 0) != 0)
        {
            log.LogWarning("Category watcher lost events; rescanning and retaining five-second polling.");
            mailbox.MarkFileDirty();
        }
        if (now >= pollAt)
        {
            pollAt = now + 5f;
            try
            {
                var info = new FileInfo(path);
                // A missing file maps to MinValue and -1, so both deletion and recreation register
                // as changes.
                var writtenAt = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
                var byteLength = info.Exists ? info.Length : -1L;
                if (writtenAt != lastWrite || byteLength != lastLength)
                {
                    lastWrite = writtenAt;
                    lastLength = byteLength;
                    mailbox.MarkFileDirty();
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log.LogWarning("Cannot inspect category file: " + e.Message);
            }
        }
        // Each taken dirty flag pushes the reload 0.35 s past now. For example, flags taken at
        // 10.0 and 10.2 lead to a single reload at 10.55.
        if (mailbox.TakeFileDirty())
        {
            reloadPending = true;
            // Editors write files incrementally; a short settling delay costs little.
            reloadAt = now + 0.35f;
        }
        if (reloadPending && now >= reloadAt)
        {
            reloadPending = false;
            ReloadLocal();
        }
        // Clients apply the server's value once the initial sync is done.
        if (!sync.IsSourceOfTruth && sync.InitialSyncDone && !ConfigSync.ProcessingServerUpdate)
        {
            // Null when nothing new was posted or the session has changed, so each posted value is
            // applied at most once.
            var remote = mailbox.TakeRemote(State.Stamp.Session);
            if (remote != null)
            {
                var result = State.ApplyRemote(State.Stamp.Session, remote);
                Report(result, "Server");
            }
        }
    }

    /// <summary>
    /// When source-of-truth status moves away from this side, the lifecycle awaits the server and
    /// any queued remote value is cleared under the new stamp; gaining the status changes nothing
    /// here.
    /// </summary>
    private void OnSourceChanged(bool local)
    {
        if (disposed)
            return;
        if (!local)
        {
            State.AwaitServer();
            mailbox.Reset(State.Stamp.Session);
        }
    }

    private void OnRemoteChanged()
    {
        if (disposed || sync.IsSourceOfTruth || State.Mode == PolicyMode.Offline)
            return;
        // A value that mirrors the client's current definitions needs no server round-trip to
        // become applicable. Other modes still wait for the server.
        if (State.Mode == PolicyMode.ManagedClient && State.PolicyReady
            && State.Effective?.CanonicalXml == wirePolicy.Value)
            return;
        // The value is only queued, not applied: Update applies it on the main thread, and
        // PostRemote drops it when the stamp is not the mailbox's active session.
        State.AwaitServer();
        mailbox.PostRemote(State.Stamp.Session, wirePolicy.Value);
    }

    /// <summary>
    /// The share mode lets an editor keep writing, replacing or deleting the file while it is being
    /// read. A read or decode failure keeps the last accepted policy. Only when nothing was ever
    /// accepted and the file is gone does it fall back to the built-in empty document.
    /// </summary>
    private void ReloadLocal()
    {
        try
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
            {
                if (!CategoryPolicyFileReader.TryRead(file, out var payload, out var diagnostic))
                {
                    log.LogWarning($"Cannot reload {path}; last accepted policy retained: {diagnostic}");
                    return;
                }
                ApplyLocal(payload);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            if (State.Local == null && !File.Exists(path))
            {
                log.LogWarning($"Cannot read {path} ({e.Message}); using the built-in categories.");
                ApplyLocal(CategoryPolicyCodec.EmptyDocument);
            }
            else
            {
                log.LogWarning($"Cannot reload {path}; last accepted policy retained: {e.Message}");
            }
        }
    }

    private void ApplyLocal(string payload)
    {
        var result = State.ApplyLocal(payload);
        // Publishing is held back while ConfigSync is processing a server update; in that case the
        // result is still reported.
        if (result == PolicyUpdate.Accepted && sync.IsSourceOfTruth && !ConfigSync.ProcessingServerUpdate)
        {
            wirePolicy.Value = State.Local.CanonicalXml;
            Published?.Invoke(State.Local);
        }
        else if (result == PolicyUpdate.Accepted && !sync.IsSourceOfTruth)
        {
            // A client mirrors its accepted local policy into the synced value without publishing it.
            wirePolicy.AssignLocalValue(State.Local.CanonicalXml);
        }
        Report(result, "Local");
    }

    /// <summary>
    /// Rejected results log the lifecycle diagnostic, and accepted ones log the revision and
    /// fingerprint of the policy set by that source. Any other result is silent.
    /// </summary>
    private void Report(PolicyUpdate result, string source)
    {
        if (result == PolicyUpdate.Rejected)
        {
            log.LogWarning(State.Diagnostic);
            return;
        }
        if (result == PolicyUpdate.Accepted)
        {
            var policy = source == "Local" ? State.Local : State.Effective;
            log.LogInfo($"{source} category policy accepted: revision {policy.Revision}, SHA-256 {policy.Fingerprint}. Classification remains pending.");
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs args) =>
        mailbox.MarkFileDirty();

    private void OnWatcherError(object sender, ErrorEventArgs args) =>
        // Buffer overflow is a warning, not proof that this XML changed. Rescan once on the
        // next main-thread poll.
        Interlocked.Exchange(ref watcherFailed, 1);

    /// <summary>
    /// disposed is set first, so callbacks that race with disposal return early. The lifecycle then
    /// goes Offline and the mailbox is reset before the handlers are unsubscribed.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        State.BeginSession(PolicyMode.Offline);
        sessionCache.Clear();
        mailbox.Reset(State.Stamp.Session);
        sync.SourceOfTruthChanged -= OnSourceChanged;
        wirePolicy.ValueChanged -= OnRemoteChanged;
        watcher?.Dispose();
    }
}

/// <summary>
/// Hands work to the main thread. The file dirty flag is an int swapped with Interlocked, and the
/// remote value sits behind a lock and is tied to a session, so a value for an old session is
/// dropped both when posted and when taken.
/// </summary>
internal sealed class PolicyMailbox
{
    private readonly object gate = new object();
    private long activeSession;
    private string remote;
    private int fileDirty;

    public void Reset(long session)
    {
        lock (gate)
        {
            activeSession = session;
            remote = null;
        }
    }

    public void MarkFileDirty() => Interlocked.Exchange(ref fileDirty, 1);

    public bool TakeFileDirty() => Interlocked.Exchange(ref fileDirty, 0) != 0;

    /// <summary>
    /// Holds only the latest value, so a second post before Update replaces the first. The limit of
    /// 262144 matches the file reader's 256 KiB, but here it is counted in characters.
    /// </summary>
    public void PostRemote(long session, string value)
    {
        lock (gate)
        {
            if (session != activeSession)
                return;
            // Null or oversized values become empty; the policy lifecycle reports the result.
            remote = value == null || value.Length > 262144 ? "" : value;
        }
    }

    /// <summary>
    /// Taking clears the slot, so each value is handed out only once.
    /// </summary>
    public string TakeRemote(long session)
    {
        lock (gate)
        {
            if (session != activeSession)
                return null;
            var value = remote;
            remote = null;
            return value;
        }
    }
}
