/*
 * Decides, per server session, whether the local file or the server-sent policy applies and
 * whether automation may run. Two counters drive this: session rises on BeginSession so callbacks
 * carrying an older session are ignored, and generation rises on each invalidation or evidence
 * change so an earlier PolicyStamp stops matching IsCurrent. Both inputs go through
 * CategoryPolicyCodec and Compare, which accepts only a higher revision or an identical
 * fingerprint. A typical flow is BeginSession, then ApplyRemote or ServerLacksPrilero while
 * AwaitingServer, then SetAssignmentEvidence once the catalog is known.
 */
using System;
using System.Text;

namespace PRILERO.Core.Policy
{
    /// <summary>Opaque lifecycle stamp.</summary>
    public readonly struct PolicyStamp : IEquatable<PolicyStamp>
    {
        /// <summary>Login/session sequence.</summary>
        public long Session { get; }
        /// <summary>Assignment/policy/catalog readiness sequence.</summary>
        public long Generation { get; }
        /// <summary>Creates a stamp.</summary>
        public PolicyStamp(long session, long generation) { Session = session; Generation = generation; }
        /// <inheritdoc />
        public bool Equals(PolicyStamp other) => Session == other.Session && Generation == other.Generation;
        /// <inheritdoc />
        public override bool Equals(object obj) => obj is PolicyStamp other && Equals(other);
        /// <inheritdoc />
        public override int GetHashCode() => HashCode.Combine(Session, Generation);
    }

    /// <summary>Client lifecycle/hysteresis for one server session.</summary>
    public sealed class PolicyLifecycle
    {
        /// <summary>Current mode.</summary>
        public PolicyMode Mode { get; private set; }
        /// <summary>Human-readable state.</summary>
        public string Diagnostic { get; private set; } = "No active world.";
        /// <summary>
        /// remote can keep a previously parsed server policy while remoteAccepted is false.
        /// </summary>
        private CategoryPolicy local, remote;
        /// <summary>
        /// Raw text of the last successful parse, so identical reloads skip parsing.
        /// </summary>
        private string localInput, remoteInput;
        /// <summary>
        /// catalogReady is cleared by Invalidate and set only by SetAssignmentEvidence.
        /// </summary>
        private bool remoteAccepted, catalogReady;
        /// <summary>
        /// Holds the fingerprint last passed to SetAssignmentEvidence.
        /// </summary>
        private string assignments;
        private long session, generation;

        /// <summary>Current guard stamp.</summary>
        public PolicyStamp Stamp => new(session, generation);
        /// <summary>Last valid local policy.</summary>
        public CategoryPolicy Local => local;
        /// <summary>Policy used by reads/automation.</summary>
        public CategoryPolicy Effective => Mode == PolicyMode.AwaitingServer || Mode == PolicyMode.ManagedClient ? remote : local;
        /// <summary>Whether assignment material may be used.</summary>
        public bool PolicyReady => Mode != PolicyMode.Offline && Mode != PolicyMode.AwaitingServer && Effective != null && (Mode != PolicyMode.ManagedClient || remoteAccepted);
        /// <summary>Whether automation may run on the current generation.</summary>
        public bool CanAutomate => PolicyReady && catalogReady;
        /// <summary>Whether the latest server input was rejected.</summary>
        public bool RemoteRejected => Mode == PolicyMode.ManagedClient && !remoteAccepted;

        /// <summary>Starts a session and invalidates earlier work.</summary>
        public void BeginSession(PolicyMode mode)
        {
            // ManagedClient is entered only through ApplyRemote.
            if (mode == PolicyMode.ManagedClient) throw new ArgumentException("Begin as AwaitingServer until a server policy is accepted.", "mode");
            // Advancing first makes ApplyRemote and ServerLacksPrilero calls carrying the previous
            // session return without effect.
            session++;
            Mode = mode;
            remote = null;
            remoteInput = null;
            remoteAccepted = false;
            // Cleared so the next SetAssignmentEvidence with a non-null fingerprint counts as a
            // change.
            assignments = null;
            Invalidate();
            Diagnostic = mode == PolicyMode.AwaitingServer ? "Waiting for valid managed policy." : mode == PolicyMode.Offline ? "No active world." : "Catalog/classifier readiness is pending.";
        }

        /// <summary>Applies a validated or invalid local reload.</summary>
        public PolicyUpdate ApplyLocal(string payload)
        {
            // Identical text returns Unchanged without touching the diagnostic or generation.
            if (local != null && MatchesValidatedInput(payload, localInput, local.CanonicalXml)) return PolicyUpdate.Unchanged;
            if (!CategoryPolicyCodec.TryParse(payload, out var candidate, out var error))
            {
                Diagnostic = "Local reload rejected; last accepted policy retained: " + error;
                return PolicyUpdate.Rejected;
            }
            var update = Compare(local, candidate, out error);
            if (update == PolicyUpdate.Rejected) Diagnostic = "Local reload rejected: " + error;
            else localInput = payload;
            if (update != PolicyUpdate.Accepted) return update;
            local = candidate;
            // While a server policy governs, a local change does not alter Effective, so it causes
            // no invalidation.
            if (Mode != PolicyMode.AwaitingServer && Mode != PolicyMode.ManagedClient)
            {
                Invalidate();
                Diagnostic = Mode == PolicyMode.Offline ? "No active world." : "Local policy accepted; catalog/classifier readiness is pending.";
            }
            return update;
        }

        /// <summary>Applies a handshake/sync policy for the current session.</summary>
        public PolicyUpdate ApplyRemote(long expectedSession, string payload)
        {
            // Only AwaitingServer and ManagedClient accept server input.
            if (expectedSession != session || Mode is PolicyMode.Offline or PolicyMode.UnmanagedLocal or PolicyMode.ManagedServer)
                return PolicyUpdate.StaleSession;
            // Set before parsing, so a bad payload still leaves ManagedClient with RemoteRejected
            // true and PolicyReady false.
            Mode = PolicyMode.ManagedClient;
            // Re-sent text after AwaitServer cleared acceptance re-accepts the stored policy
            // without parsing.
            if (remote != null && MatchesValidatedInput(payload, remoteInput, remote.CanonicalXml))
            {
                if (!remoteAccepted)
                {
                    remoteAccepted = true;
                    Invalidate();
                    Diagnostic = "Managed policy accepted; catalog/classifier readiness is pending.";
                }
                return PolicyUpdate.Unchanged;
            }
            if (!CategoryPolicyCodec.TryParse(payload, out var candidate, out var error))
            {
                // The previous remote policy stays stored but is blocked until a later payload is
                // accepted.
                remoteAccepted = false;
                Invalidate();
                Diagnostic = "Managed policy rejected; automation blocked: " + error;
                return PolicyUpdate.Rejected;
            }
            var update = Compare(remote, candidate, out error);
            if (update == PolicyUpdate.Rejected)
            {
                remoteAccepted = false;
                Invalidate();
                Diagnostic = "Managed policy rejected; automation blocked: " + error;
                return update;
            }
            remoteInput = payload;
            // An Unchanged result on an already accepted policy leaves generation alone, so
            // captured stamps stay current.
            if (update != PolicyUpdate.Unchanged || !remoteAccepted)
            {
                remote = candidate;
                remoteAccepted = true;
                Invalidate();
                Diagnostic = "Managed policy accepted; catalog/classifier readiness is pending.";
            }
            return update;
        }

        /// <summary>Enters the server-managed handshake hysteresis state.</summary>
        public void AwaitServer()
        {
            // Only ManagedClient and AwaitingServer continue; remote is kept so a matching resend
            // is re-accepted cheaply.
            if (Mode is PolicyMode.Offline or PolicyMode.UnmanagedLocal or PolicyMode.ManagedServer) return;
            Mode = PolicyMode.AwaitingServer;
            remoteAccepted = false;
            Invalidate();
        }

        /// <summary>Confirms absent server PRILERO after a bounded grace period.</summary>
        public bool ServerLacksPrilero(long expectedSession)
        {
            // Only a current-session call while still AwaitingServer can fall back to the local
            // policy.
            if (expectedSession != session || Mode != PolicyMode.AwaitingServer) return false;
            Mode = PolicyMode.UnmanagedLocal;
            remote = null;
            remoteInput = null;
            remoteAccepted = false;
            Invalidate();
            Diagnostic = "Server without PRILERO; local policy applies. Catalog/classifier readiness is pending.";
            return true;
        }

        /// <summary>Invalidates automation when another mounted settings schema changes.</summary>
        public void SharedSettingsChanged() => Invalidate();

        /// <summary>Publishes current assignment/catalog material and compatibility evidence.</summary>
        public void SetAssignmentEvidence(string fingerprint, bool categoriesReady)
        {
            // A repeated identical report keeps generation, so stamps captured before it stay
            // valid.
            if (assignments == fingerprint && catalogReady == categoriesReady) return;
            generation++;
            assignments = fingerprint;
            // A null or empty fingerprint is never ready, whatever categoriesReady says.
            catalogReady = categoriesReady && !string.IsNullOrEmpty(fingerprint);
            Diagnostic = catalogReady ? "Policy and catalog are ready." : "Catalog/classifier readiness is pending.";
        }

        /// <summary>Returns whether a captured stamp is still current.</summary>
        public bool IsCurrent(PolicyStamp stamp) => stamp.Equals(Stamp);

        /// <summary>
        /// True when the text equals the last accepted input, or equals the stored canonical XML
        /// and is within the byte limit.
        /// </summary>
        private static bool MatchesValidatedInput(string payload, string input, string canonical)
            => payload != null && (payload == input || payload == canonical && payload.Length <= CategoryPolicyCodec.MaxPayloadBytes && Encoding.UTF8.GetByteCount(payload) <= CategoryPolicyCodec.MaxPayloadBytes);
        /// <summary>
        /// Every call makes earlier stamps stale and blocks automation until new evidence arrives.
        /// </summary>
        private void Invalidate() { generation++; catalogReady = false; }
        /// <summary>
        /// With current at revision 5: revision 6 returns Accepted; revision 5 with the same
        /// fingerprint returns Unchanged; any other revision 5, or any lower revision, returns
        /// Rejected, because the revision is part of the hashed text.
        /// </summary>
        private static PolicyUpdate Compare(CategoryPolicy current, CategoryPolicy candidate, out string error)
        {
            error = "";
            if (current == null || candidate.Revision > current.Revision) return PolicyUpdate.Accepted;
            if (current.Fingerprint == candidate.Fingerprint) return PolicyUpdate.Unchanged;
            error = "Increase revision for every changed policy; revision rollback/conflicting reuse is refused.";
            return PolicyUpdate.Rejected;
        }
    }
}
