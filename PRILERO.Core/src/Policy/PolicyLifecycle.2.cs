/*
 * Tracks which category policy is in force for a world session, choosing between the locally
 * loaded policy and one sent by a server, and decides whether automation may run. Sessions start
 * with BeginSession. ApplyLocal, ApplyRemote, AwaitServer and ServerLacksPrilero then move the
 * mode and the accepted policies, and SetAssignmentEvidence reports catalog readiness. Changes
 * that affect results bump a generation counter, so a PolicyStamp taken earlier fails IsCurrent
 * and dependent work can be discarded.
 */
using System;
using System.Text;

namespace PRILERO.Core.Policy;

/// <summary>
/// Pairs a session number with a generation number; two stamps are equal only when both numbers
/// match.
/// </summary>
public readonly struct PolicyStamp : IEquatable<PolicyStamp>
{
    public long Session { get; }
    public long Generation { get; }

    public PolicyStamp(long session, long generation)
    {
        Session = session;
        Generation = generation;
    }

    public bool Equals(PolicyStamp other) => Session == other.Session && Generation == other.Generation;
    public override bool Equals(object? obj) => obj is PolicyStamp other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Session, Generation);
}

public sealed class PolicyLifecycle
{
    CategoryPolicy? local;
    CategoryPolicy? remote;
    /// <summary>
    /// Raw payload text last accepted or found unchanged, which lets an identical reload skip
    /// parsing.
    /// </summary>
    string? localInput, remoteInput;
    bool remoteAccepted, catalogReady;
    string? assignments;
    /// <summary>
    /// session counts BeginSession calls; generation grows on every invalidation and every evidence
    /// change.
    /// </summary>
    long session, generation;

    public PolicyMode Mode { get; private set; }
    public PolicyStamp Stamp => new(session, generation);
    public CategoryPolicy? Local => local;
    /// <summary>
    /// While a server policy is awaited or in force, the remote policy is effective even when it is
    /// null, so the local one is never a fallback.
    /// </summary>
    public CategoryPolicy? Effective => Mode is PolicyMode.AwaitingServer or PolicyMode.ManagedClient ? remote : local;
    public bool PolicyReady => Mode != PolicyMode.Offline && Mode != PolicyMode.AwaitingServer && Effective is not null &&
                                (Mode != PolicyMode.ManagedClient || remoteAccepted);
    /// <summary>
    /// catalogReady is cleared by every invalidation, so automation resumes only after
    /// SetAssignmentEvidence reports readiness again.
    /// </summary>
    public bool CanAutomate => PolicyReady && catalogReady;
    public bool RemoteRejected => Mode == PolicyMode.ManagedClient && !remoteAccepted;
    public string Diagnostic { get; private set; } = "No active world.";

    public void BeginSession(PolicyMode mode)
    {
        // ManagedClient is reached only through ApplyRemote. The local policy survives across
        // sessions, while all remote state is cleared.
        if (mode == PolicyMode.ManagedClient)
            throw new ArgumentException("Begin as AwaitingServer until a server policy is accepted.", nameof(mode));
        // A new session number makes ApplyRemote and ServerLacksPrilero calls that carry the
        // previous session return without effect.
        session++;
        Mode = mode;
        remote = null;
        remoteInput = null;
        remoteAccepted = false;
        assignments = null;
        Invalidate();
        Diagnostic = mode == PolicyMode.AwaitingServer ? "Waiting for valid managed policy." :
                     mode == PolicyMode.Offline ? "No active world." : "Catalog/classifier readiness is pending.";
    }

    public PolicyUpdate ApplyLocal(string payload)
    {
        // The same raw text or the stored canonical form returns Unchanged without reparsing and
        // without touching the diagnostic.
        if (local is not null && MatchesValidatedInput(payload, localInput, local.CanonicalXml)) return PolicyUpdate.Unchanged;
        if (!CategoryPolicyCodec.TryParse(payload, out CategoryPolicy? candidate, out string error) || candidate is null)
        {
            Diagnostic = "Local reload rejected; last accepted policy retained: " + error;
            return PolicyUpdate.Rejected;
        }
        // For example, with local at revision 5, revision 6 is accepted and identical revision-5
        // content is unchanged. A different revision-5 payload, or any revision-4 payload, is
        // rejected and the old policy is kept.
        PolicyUpdate update = Compare(local, candidate, out error);
        if (update == PolicyUpdate.Rejected) Diagnostic = "Local reload rejected: " + error;
        if (update != PolicyUpdate.Rejected) localInput = payload;
        if (update != PolicyUpdate.Accepted) return update;
        local = candidate;
        // The local policy is not effective in awaiting or managed-client mode, so there it is
        // stored without invalidating.
        if (Mode is not (PolicyMode.AwaitingServer or PolicyMode.ManagedClient))
        {
            Invalidate();
            Diagnostic = Mode == PolicyMode.Offline ? "No active world." : "Local policy accepted; catalog/classifier readiness is pending.";
        }
        return update;
    }

    public PolicyUpdate ApplyRemote(long expectedSession, string payload)
    {
        // Only AwaitingServer and ManagedClient take remote payloads. The mode switches to
        // ManagedClient before validation, so a rejected first payload leaves RemoteRejected true.
        if (expectedSession != session || Mode is PolicyMode.Offline or PolicyMode.UnmanagedLocal or PolicyMode.ManagedServer)
            return PolicyUpdate.StaleSession;
        Mode = PolicyMode.ManagedClient;
        if (remote is not null && MatchesValidatedInput(payload, remoteInput, remote.CanonicalXml))
        {
            // Re-sending the accepted text after AwaitServer restores acceptance without
            // reparsing.
            if (!remoteAccepted)
            {
                remoteAccepted = true;
                Invalidate();
                Diagnostic = "Managed policy accepted; catalog/classifier readiness is pending.";
            }
            return PolicyUpdate.Unchanged;
        }
        if (!CategoryPolicyCodec.TryParse(payload, out CategoryPolicy? candidate, out string error) || candidate is null)
        {
            remoteAccepted = false;
            Invalidate();
            Diagnostic = "Managed policy rejected; automation blocked: " + error;
            return PolicyUpdate.Rejected;
        }
        PolicyUpdate update = Compare(remote, candidate, out error);
        if (update == PolicyUpdate.Rejected)
        {
            remoteAccepted = false;
            Invalidate();
            Diagnostic = "Managed policy rejected; automation blocked: " + error;
            return update;
        }
        remoteInput = payload;
        // An equal policy still invalidates and is accepted again when acceptance had been
        // cleared, for example by AwaitServer.
        if (update != PolicyUpdate.Unchanged || !remoteAccepted)
        {
            remote = candidate;
            remoteAccepted = true;
            Invalidate();
            Diagnostic = "Managed policy accepted; catalog/classifier readiness is pending.";
        }
        return update;
    }

    public void AwaitServer()
    {
        // Modes that do not take remote policy are left as they are. The remote policy is kept so
        // that a resend can be accepted again.
        if (Mode is PolicyMode.Offline or PolicyMode.UnmanagedLocal or PolicyMode.ManagedServer) return;
        Mode = PolicyMode.AwaitingServer;
        remoteAccepted = false;
        Invalidate();
    }

    public bool ServerLacksPrilero(long expectedSession)
    {
        if (expectedSession != session || Mode != PolicyMode.AwaitingServer) return false;
        Mode = PolicyMode.UnmanagedLocal;
        remote = null;
        remoteInput = null;
        remoteAccepted = false;
        Invalidate();
        Diagnostic = "Server without PRILERO; local policy applies. Catalog/classifier readiness is pending.";
        return true;
    }

    public void SharedSettingsChanged() => Invalidate();

    public void SetAssignmentEvidence(string fingerprint, bool categoriesReady)
    {
        // Repeats with the same fingerprint and flag are ignored. After an invalidation the stored
        // flag is false, so reporting readiness again bumps the generation. An empty fingerprint
        // never counts as ready, so repeated calls with it and true always bump.
        if (assignments == fingerprint && catalogReady == categoriesReady) return;
        generation++;
        assignments = fingerprint;
        catalogReady = categoriesReady && !string.IsNullOrEmpty(fingerprint);
        Diagnostic = catalogReady ? "Policy and catalog are ready." : "Catalog/classifier readiness is pending.";
    }

    public bool IsCurrent(PolicyStamp stamp) => Stamp.Equals(stamp);

    /// <summary>
    /// Matches either the raw text last validated or the exact canonical XML, the latter only
    /// within the codec size limits; null never matches.
    /// </summary>
    static bool MatchesValidatedInput(string? payload, string? input, string canonical)
        => payload is not null && (payload == input ||
           payload == canonical && payload.Length <= CategoryPolicyCodec.MaxPayloadBytes &&
            Encoding.UTF8.GetByteCount(payload) <= CategoryPolicyCodec.MaxPayloadBytes);

    void Invalidate()
    {
        generation++;
        catalogReady = false;
    }

    static PolicyUpdate Compare(CategoryPolicy? current, CategoryPolicy candidate, out string error)
    {
        error = "";
        if (current is null || candidate.Revision > current.Revision) return PolicyUpdate.Accepted;
        // The fingerprint covers the revision, so equal fingerprints imply equal revisions.
        if (current.Fingerprint == candidate.Fingerprint) return PolicyUpdate.Unchanged;
        error = "Increase revision for every changed policy; revision rollback/conflicting reuse is refused.";
        return PolicyUpdate.Rejected;
    }
}

public static class ServerDetection
{
    /// <summary>Absent requires both PRILERO responses to remain absent through readable handshake completion.</summary>
    public static ServerPrilero AtHandshake(bool readable, bool versionReceived, bool settingsReceived)
    {
        // An unreadable handshake yields Unknown even when a response flag is already set.
        if (!readable) return ServerPrilero.Unknown;
        return versionReceived || settingsReceived ? ServerPrilero.Present : ServerPrilero.Absent;
    }
}
