namespace PRILERO.Networking;

// Reader callbacks only retain session-stamped requests; the work on them
// begins after Take* on the main thread.
internal sealed class PolicyMailbox
{
    /// <summary>
    /// Guards activeSession and remote, which are touched from reader callbacks and the main
    /// thread.
    /// </summary>
    private readonly object gate = new();
    private long activeSession;
    private string remote;
    private int fileDirty;

    public void Reset(long session)
    {
        lock (gate) { activeSession = session; remote = null; }
    }
    // A file-change callback must only signal. Any number of callbacks and
    // polling passes coalesce into one reload on the next update tick.
    public void MarkFileDirty() => System.Threading.Interlocked.Exchange(ref fileDirty, 1);
    public bool TakeFileDirty() => System.Threading.Interlocked.Exchange(ref fileDirty, 0) != 0;

    public void PostRemote(long session, string value)
    {
        // A null or oversize value is stored as empty text, so the policy parser never sees it.
        lock (gate) { if (session != activeSession) return; remote = value is null || value.Length > 256 * 1024 ? "" : value; }
    }

    public string TakeRemote(long session)
    {
        // Taking clears the slot, so each posted value is applied once; a stale session gets null.
        lock (gate) { if (session != activeSession) return null; var v = remote; remote = null; return v; }
    }
}
