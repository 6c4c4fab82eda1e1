/*
 * Keeps the category policy for each session. It reads the categories XML file from the config
 * folder, hands it to PolicyLifecycle, and, on the server, publishes the accepted canonical XML
 * through a synced value that clients receive. File edits are noticed by a FileSystemWatcher and
 * by a five-second stat poll, and server values arrive through the synced value's callback. Both
 * only post into the PolicyMailbox. Update, on the main thread, drains it, delays reloads by 0.35
 * seconds and applies remote policy once ServerSync's initial sync is done.
 */
using System;

namespace PRILERO.Networking;

internal sealed class PolicyHost : System.IDisposable
{
    private readonly ServerSync.ConfigSync sync;
    private readonly ServerSync.CustomSyncedValue<string> wirePolicy;
    private readonly PRILERO.Core.Policy.PolicyLifecycle state = new();
    private readonly BepInEx.Logging.ManualLogSource log;
    private readonly string path;
    private readonly ServerSyncSessionCache sessionCache;
    /// <summary>
    /// Shared with the watcher thread and ServerSync callbacks; it holds a dirty flag and a remote
    /// payload stamped with the session.
    /// </summary>
    private readonly PolicyMailbox mailbox = new();
    private System.IO.FileSystemWatcher watcher;
    /// <summary>
    /// Set to 1 by OnWatcherError on a worker thread and swapped back to 0 in Update, so it is only
    /// touched through Interlocked.
    /// </summary>
    private int watcherFailed;
    private bool reloadPending;
    private float reloadAt, pollAt;
    /// <summary>
    /// The starting values match a missing file (DateTime.MinValue and -1), so the first poll marks
    /// the file dirty only if it exists.
    /// </summary>
    private long lastLength = -1L;
    private System.DateTime lastWrite;
    private bool disposed;

    public PRILERO.Core.Policy.PolicyLifecycle State => state;
    public ZRpc IncomingRpc => sessionCache.IncomingRpc;

    public PolicyHost(ServerSync.ConfigSync sync, string configDirectory,
                      BepInEx.Logging.ManualLogSource log)
    {
        this.sync = sync; this.log = log;
        sessionCache = new ServerSyncSessionCache(sync);
        path = System.IO.Path.Combine(configDirectory, "com.prisaro.prilero.categories.xml");
        // Clients receive the server's canonical policy XML through this synced value, which
        // starts as an empty string.
        wirePolicy = new ServerSync.CustomSyncedValue<string>(sync, "category-policy-v1", "");
        sync.SourceOfTruthChanged += OnSourceChanged;
        wirePolicy.ValueChanged += OnRemoteChanged;
        try
        {
            System.IO.Directory.CreateDirectory(configDirectory);
            // Atomic create-new makes starting the server twice on the same
            // machine safe: one server wins the file and the other reads it.
            using var stream = new System.IO.FileStream(
                path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write,
                System.IO.FileShare.Read);
            // Seeds a missing file with the empty policy document; when the file already exists,
            // CreateNew throws IOException and the first catch ignores it.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(PRILERO.Core.Policy.CategoryPolicyCodec.EmptyDocument);
            stream.Write(bytes, 0, bytes.Length);
        }
        catch (System.IO.IOException) when (System.IO.File.Exists(path)) { }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        { log.LogWarning($"Could not create the categories file {path} ({ex.GetType().Name}: {ex.Message}). Check the folder's permissions."); }
        // Runs even if creation failed, so an existing readable file, or the built-in fallback
        // inside ReloadLocal, sets the local policy before watching starts.
        ReloadLocal();
        try
        {
            // Watches only this one file name. Any failure here leaves watcher null, and the
            // five-second poll in Update, which runs in any case, is then the only change
            // detection.
            watcher = new System.IO.FileSystemWatcher(configDirectory, "com.prisaro.prilero.categories.xml")
            { NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.Size,
              IncludeSubdirectories = false };
            watcher.Changed += OnFileChanged; watcher.Created += OnFileChanged;
            watcher.Deleted += OnFileChanged; watcher.Renamed += OnFileChanged;
            watcher.Error += OnWatcherError;
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
                                   or PlatformNotSupportedException or ArgumentException)
        { log.LogWarning("Category watcher unavailable; using five-second file-stat polling: " + ex.Message); }
    }

    // Starting a new session re-reads the file so a category reassignment
    // saved since the client's last visit is what this visit publishes.
    public void BeginSession(PRILERO.Core.Policy.PolicyMode mode)
    {
        // The lifecycle starts its new session first, so mailbox.Reset stamps the mailbox with the
        // new session number and drops any remote payload posted for the old one.
        state.BeginSession(mode); sessionCache.Clear(); mailbox.Reset(state.Stamp.Session);
        ReloadLocal();
        log.LogInfo($"Policy mode: {mode}. {state.Diagnostic}");
    }

    // Detects edits that Windows delivered without notification or that the watcher dropped.
    public void Update(float now)
    {
        if (disposed) return;
        // A watcher error raised on a worker thread is consumed once here and forces a reload,
        // because lost events may have hidden an edit.
        if (System.Threading.Interlocked.Exchange(ref watcherFailed, 0) != 0)
        {
            log.LogWarning("Category watcher lost events; rescanning and retaining five-second polling.");
            mailbox.MarkFileDirty();
        }
        if (now >= pollAt)
        {
            pollAt = now + 5f;
            try
            {
                var info = new System.IO.FileInfo(path);
                var stamp = info.Exists ? info.LastWriteTimeUtc : System.DateTime.MinValue;
                long length = info.Exists ? info.Length : -1L;
                // A change in either write time or size marks the file dirty; for example, a save
                // that keeps the size but moves the timestamp still triggers a reload.
                if (stamp != lastWrite || length != lastLength)
                { lastWrite = stamp; lastLength = length; mailbox.MarkFileDirty(); }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            { log.LogWarning("Cannot inspect category file: " + ex.Message); }
        }
        // Each dirty signal restarts a 0.35-second delay, so a burst of events during one save
        // causes a single reload after the writes settle.
        if (mailbox.TakeFileDirty()) { reloadPending = true; reloadAt = now + 0.35f; }
        if (reloadPending && now >= reloadAt) { reloadPending = false; ReloadLocal(); }
        // Remote policy is applied only on a client, after ServerSync's initial sync and outside
        // its own update processing; otherwise the payload stays in the mailbox for a later tick.
        if (!sync.IsSourceOfTruth && sync.InitialSyncDone && !ServerSync.ConfigSync.ProcessingServerUpdate)
        {
            if (mailbox.TakeRemote(state.Stamp.Session) is { } payload)
            {
                var result = state.ApplyRemote(state.Stamp.Session, payload);
                Report(result, "Server");
            }
        }
    }

    // A client's own file must never be copied over the local one by its own
    // synced value; waiting restores the server policy's file instead.
    private void OnSourceChanged(bool local)
    {
        if (disposed) return;
        // Only losing source-of-truth status acts here: the lifecycle waits for the server and the
        // mailbox is reset, which drops any pending remote payload.
        if (!local) { state.AwaitServer(); mailbox.Reset(state.Stamp.Session); }
    }

    private void OnRemoteChanged()
    {
        if (disposed || sync.IsSourceOfTruth || state.Mode == PRILERO.Core.Policy.PolicyMode.Disabled)
            return;

        // The server echoes its own publication back on joined peers; parsing
        // and categorising dozens of entries again on every join is wasted
        // work. Any validated policy already in force with the same canonical
        // document makes the echo a no-op. A policy that FAILED validation
        // never set Effective, so its echo still applies -- that is the retry
        // path after the file is corrected.
        if (state.Mode == PRILERO.Core.Policy.PolicyMode.Synchronized && state.PolicyReady
            && state.Effective?.CanonicalXml == wirePolicy.Value)
            return;

        // The value is only queued here; Update applies it on a later tick, once ServerSync is not
        // processing an update.
        state.AwaitServer(); mailbox.PostRemote(state.Stamp.Session, wirePolicy.Value);
    }

    private void ReloadLocal()
    {
        try
        {
            // ReadWrite and Delete sharing let the file be read while an editor still holds it
            // open or is replacing it.
            using var stream = System.IO.File.Open(path, System.IO.FileMode.Open,
                                                   System.IO.FileAccess.Read,
                                                   System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            if (!CategoryPolicyFileReader.TryRead(stream, out var payload, out var readDiagnostic))
            { log.LogWarning("Cannot reload " + path + "; last accepted policy retained: " + readDiagnostic); return; }
            ApplyLocal(payload);
        }
        catch (Exception ex) when (ex is System.IO.IOException or
            System.UnauthorizedAccessException or System.Text.DecoderFallbackException)
        {
            // The built-in empty document is used only when no local policy was ever accepted and
            // the file is gone; otherwise the last accepted policy stays.
            if (state.Local is null && !System.IO.File.Exists(path))
            { log.LogWarning($"Cannot read {path} ({ex.Message}); using the built-in categories."); ApplyLocal(PRILERO.Core.Policy.CategoryPolicyCodec.EmptyDocument); }
            else log.LogWarning("Cannot reload " + path + "; last accepted policy retained: " + ex.Message);
        }
    }

    private void ApplyLocal(string payload)
    {
        var result = state.ApplyLocal(payload);
        // Accepted local policy goes onto the wire only from the server, outside ServerSync's
        // update processing; a client instead assigns it as the synced value's local value.
        if (result == PRILERO.Core.Policy.PolicyUpdate.Accepted && sync.IsSourceOfTruth && !ServerSync.ConfigSync.ProcessingServerUpdate)
            wirePolicy.Value = state.Local.CanonicalXml;
        else if (result == PRILERO.Core.Policy.PolicyUpdate.Accepted && !sync.IsSourceOfTruth)
            wirePolicy.AssignLocalValue(state.Local.CanonicalXml);
        Report(result, "Local");
    }

    private void Report(PRILERO.Core.Policy.PolicyUpdate result, string source)
    {
        if (result == PRILERO.Core.Policy.PolicyUpdate.Rejected)
        { log.LogWarning(state.Diagnostic); return; }
        if (result == PRILERO.Core.Policy.PolicyUpdate.Accepted)
        {
            // A local result reports the file's policy, and a server result reports the effective
            // one.
            var policy = source == "Local" ? state.Local : state.Effective;
            log.LogInfo($"{source} category policy accepted: revision {policy.Revision}, SHA-256 {policy.Fingerprint}. Classification remains pending.");
        }
    }

    // Runs on a FileSystemWatcher worker thread; the flag is consumed on the main thread.
    private void OnFileChanged(object sender, System.IO.FileSystemEventArgs args)
    { mailbox.MarkFileDirty(); }
    /// <summary>
    /// Runs on a watcher thread, so it only raises a flag for Update to consume.
    /// </summary>
    private void OnWatcherError(object sender, System.IO.ErrorEventArgs args)
    { System.Threading.Interlocked.Exchange(ref watcherFailed, 1); }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Leaves the lifecycle in a Disabled session and clears ServerSync's caches before the
        // event handlers are unhooked.
        state.BeginSession(PRILERO.Core.Policy.PolicyMode.Disabled);
        sessionCache.Clear();
        mailbox.Reset(state.Stamp.Session);
        sync.SourceOfTruthChanged -= OnSourceChanged;
        wirePolicy.ValueChanged -= OnRemoteChanged; watcher?.Dispose();
    }
}
