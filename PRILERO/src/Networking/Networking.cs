/*
 * Carries chest rule edits between players, and synchronizes settings and a server status report
 * through the game's routed messages and ServerSync. RuleWriteChannel sends a write request to
 * whichever peer owns a chest's network object. That owner applies the request and answers, and
 * the sender settles its pending write from the reply or from the replicated chest value checked
 * in Update. ServerSyncSessionCache and ServerPrileroProbe reach ServerSync's private fields by
 * reflection, while ServerSyncSettingsBridge validates incoming settings payloads and defers
 * republishing while an update is in flight. StageStateHost publishes the server's stage report or
 * mirrors it on a client, and StartWorld and BeginSession must run at each world or session start
 * so per-session state resets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using PRILERO.Core.Classification;
using PRILERO.Core.Policy;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Transfers;
using PRILERO.Core.Messages;

namespace PRILERO.Networking
{
    /// <summary>
    /// Both ends of the edit protocol live here: the sending side tracks pending writes per chest
    /// in tracker, and the owning side validates and applies requests in Apply, limiting each
    /// sender through rate.
    /// </summary>
    internal sealed class RuleWriteChannel
    {
        /// <summary>
        /// Both names must match on every peer, because Register and InvokeRoutedRPC route by name.
        /// </summary>
        internal const string RequestName = "com.prisaro.prilero.rule-write";
        internal const string ReplyName = "com.prisaro.prilero.rule-write-reply";
        private readonly ManualLogSource log;
        private readonly RuleWriteTracker<ZDOID> tracker = new();
        private readonly RuleWriteRate rate = new();
        /// <summary>
        /// Remembers which routed-message instance holds the handlers; a new world brings a new
        /// ZRoutedRpc.instance, so a reference comparison tells whether registration must run
        /// again.
        /// </summary>
        private ZRoutedRpc registered;
        /// <summary>
        /// Once registration throws, this stays true for the lifetime of the object and no later
        /// StartWorld retries.
        /// </summary>
        private bool failed;
        /// <summary>
        /// The one-shot warning flags keep repeated bad traffic from flooding the log; EndWorld
        /// never resets them.
        /// </summary>
        private bool warnedMalformed;
        private bool warnedFailure;

        /// <summary>
        /// Raised for each write the tracker settles, either from Update or from a reply; Raise
        /// catches recoverable handler exceptions.
        /// </summary>
        internal event Action<RuleWriteSettled<ZDOID>> Settled;

        internal RuleWriteChannel(ManualLogSource log)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        internal bool Available
        {
            // Edits are offered only when registration succeeded against the current
            // routed-message instance; after EndWorld or a world change this reads false until
            // StartWorld registers again.
            get { return !failed && registered != null && ReferenceEquals(registered, ZRoutedRpc.instance); }
        }

        internal void StartWorld()
        {
            // Pending writes and rate counts from an earlier world are discarded first, even when
            // registration is skipped below.
            tracker.Clear();
            rate.Clear();
            // Skips registration when it already failed, when no routed-message instance exists
            // yet, or when this instance already has the handlers, so a second StartWorld never
            // registers twice.
            if (failed || ZRoutedRpc.instance == null || ReferenceEquals(registered, ZRoutedRpc.instance)) return;
            try
            {
                // Requests carry the chest id as a typed argument plus the encoded request;
                // replies carry only a package, because the request id inside identifies the
                // write.
                ZRoutedRpc.instance.Register<ZDOID, ZPackage>(RequestName, OnRequest);
                ZRoutedRpc.instance.Register<ZPackage>(ReplyName, OnReply);
                registered = ZRoutedRpc.instance;
            }
            catch (Exception error) when (error is MissingMethodException || error is MemberAccessException ||
                                          error is ArgumentException || error is InvalidOperationException)
            {
                // Only the listed exception kinds turn the feature off; any other exception
                // propagates to the caller.
                failed = true;
                log.LogWarning("Edits on other players' chests turned off: the game's routed messages couldn't be " +
                               "registered (" + error.GetType().Name + ": " + error.Message + "). Those chests stay " +
                               "read-only; everything else keeps working.");
            }
        }

        internal void EndWorld()
        {
            tracker.Clear();
            rate.Clear();
            // Clearing this makes Available false until the next StartWorld.
            registered = null;
        }

        internal void Forget(ZDOID chest) { tracker.Forget(chest); }
        internal bool Blocking(ZDOID chest) { return tracker.Blocking(chest); }
        internal RuleWritePending<ZDOID> Waiting(ZDOID chest) { return tracker.For(chest); }

        /// <summary>
        /// Returns true only on a client, when the chest's owner is the server peer and no listed
        /// player's character carries that peer's id; a server that also appears as a player
        /// returns false.
        /// </summary>
        internal static bool ServerOwns(ZDO zdo)
        {
            var znet = ZNet.instance;
            if (!znet || znet.IsServer()) return false;
            var server = znet.GetServerPeer();
            if (server == null || zdo.GetOwner() != server.m_uid) return false;

            foreach (var player in znet.GetPlayerList())
            {
                if (player.m_characterID.UserID == server.m_uid) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null once the request is sent, or a message key explaining the refusal; the
        /// write then waits in the tracker until a reply or the replicated value settles it.
        /// </summary>
        internal Message Send(Container container, RuleWriteKind kind, string before, string value, bool optOut, int control)
        {
            if (!Available) return Message.Of("prilero_edit_chest_in_use");
            var zdo = ChestRuleStore.View(container)?.GetZDO();
            var player = Player.m_localPlayer;
            if (zdo == null || !player) return Message.Of("prilero_edit_no_player");
            // The request is routed to the chest's current owner; zero means no peer owns it now,
            // so the player is asked to retry.
            long target = zdo.GetOwner();
            if (target == 0) return Message.Of("prilero_edit_try_again");
            // When a new write can't start, a write already pending on this chest yields the
            // saving message and any other block yields busy.
            if (!tracker.CanStart(zdo.m_uid)) return Message.Of(tracker.For(zdo.m_uid) != null ? "prilero_edit_saving" : "prilero_edit_busy");

            // The tracker assigns the request id that ties the later reply back to this write;
            // real time is used, so game time scaling doesn't affect how long a write waits.
            var pending = tracker.Start(zdo.m_uid, target, kind, before, value, optOut, control,
                                        Time.realtimeSinceStartupAsDouble);
            // An opt-out change sends only the flag, while a rule edit sends both the previous
            // text and the new one for the owner's decision in Apply.
            var request = kind == RuleWriteKind.CleanupOptOut
                ? RuleWriteRequest.SetCleanupOptOut(pending.RequestId, player.GetPlayerID(), optOut)
                : RuleWriteRequest.WriteRule(pending.RequestId, player.GetPlayerID(), before, value);
            Invoke(target, zdo.m_uid, request);
            return null;
        }

        private static void Invoke(long target, ZDOID chest, RuleWriteRequest request)
        {
            // The encoded bytes are wrapped in a package so the call's arguments match the
            // registered request handler: a ZDOID followed by a ZPackage.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RequestName, chest, new ZPackage(RuleWriteCodec.Encode(request)));
        }

        internal void Update()
        {
            // Returns at once when no write is pending, which keeps the common frame cheap.
            if (tracker.Count == 0) return;
            // Step may settle several writes at once; each goes through Raise, so one failing
            // handler doesn't stop the rest.
            foreach (var settled in tracker.Step(Time.realtimeSinceStartupAsDouble, Seen))
                Raise(settled);
        }

        /// <summary>
        /// Null means the chest isn't loaded here and can't be compared; otherwise it is true when
        /// the replicated field already holds what this write asked for. For example, an opt-out
        /// write of true is seen once the stored flag reads true; a missing flag reads false and a
        /// missing rule reads as empty text.
        /// </summary>
        private static bool? Seen(RuleWritePending<ZDOID> write)
        {
            var zdo = ZDOMan.instance?.GetZDO(write.Chest);
            if (zdo == null) return null;
            return write.Kind == RuleWriteKind.CleanupOptOut
                ? zdo.GetBool("com.prisaro.prilero.cleanup-optout", false) == write.OptOut
                : StringComparer.Ordinal.Equals(zdo.GetString("com.prisaro.prilero.container-policy", ""), write.Value);
        }

        private void Raise(RuleWriteSettled<ZDOID> settled)
        {
            // Only recoverable exceptions are swallowed, and this warning repeats each time,
            // unlike the one-shot warnings elsewhere.
            try { Settled?.Invoke(settled); }
            catch (Exception error) when (OptionalFailure.Recoverable(error))
            {
                log.LogWarning("A remote rule write's result couldn't be shown (" + error.GetType().Name + ": " +
                               error.Message + ").");
            }
        }

        private void OnReply(long sender, ZPackage package)
        {
            // Errors while handling a reply go to the one-shot Failed warning instead of escaping
            // into the routed-message dispatch.
            try { Replied(sender, package); }
            catch (Exception error) when (OptionalFailure.Recoverable(error)) { Failed("reply", error); }
        }

        private void Replied(long sender, ZPackage package)
        {
            // Replies that can't be read or decoded are dropped without a log entry.
            if (!RuleWriteCodec.TryDecodeReply(Bytes(package), out ulong requestId, out RuleWriteOutcome outcome)) return;
            var chest = ZDOID.None;
            long target = 0;
            // Finds the write this reply answers and reads its chest's current owner, which Reply
            // receives alongside the sender; if nothing matches, chest stays None and target stays
            // zero.
            foreach (var pending in tracker.Waiting)
            {
                if (pending.RequestId != requestId) continue;
                chest = pending.Chest;
                target = ZDOMan.instance?.GetZDO(pending.Chest)?.GetOwner() ?? 0;
                break;
            }
            var settled = tracker.Reply(sender, requestId, outcome, target, Time.realtimeSinceStartupAsDouble,
                                        out RuleWritePending<ZDOID> retry);
            // A retry resends under the same request id to retry.Target; without a local player it
            // isn't sent and nothing is raised.
            if (retry != null)
            {
                var player = Player.m_localPlayer;
                if (!player) return;
                var request = retry.Kind == RuleWriteKind.CleanupOptOut
                    ? RuleWriteRequest.SetCleanupOptOut(retry.RequestId, player.GetPlayerID(), retry.OptOut)
                    : RuleWriteRequest.WriteRule(retry.RequestId, player.GetPlayerID(), retry.Before, retry.Value);
                Invoke(retry.Target, chest, request);
            }
            else if (settled.HasValue) Raise(settled.Value);
            else log.LogDebug("Dropped a rule-write reply " + requestId + " (" + outcome + ") from " + sender +
                              ": nothing waits for it.");
        }

        private void OnRequest(long sender, ZDOID chest, ZPackage package)
        {
            // A sender of zero is refused before any decoding.
            if (sender == 0) return;
            try { Requested(sender, chest, package); }
            catch (Exception error) when (OptionalFailure.Recoverable(error)) { Failed("request", error); }
        }

        /// <summary>
        /// Both handlers share this, so only the first failure in either direction is logged for
        /// the lifetime of the channel.
        /// </summary>
        private void Failed(string what, Exception error)
        {
            if (warnedFailure) return;
            warnedFailure = true;
            log.LogWarning("A remote rule-write " + what + " failed (" + error.GetType().Name + ": " + error.Message +
                           "); logged once. The other player sees no answer.");
        }

        /// <summary>
        /// Runs on the chest's owner: it decodes the request, decides, and answers the sender with
        /// the outcome, so the pending write can settle from the reply and not only from
        /// replication.
        /// </summary>
        private void Requested(long sender, ZDOID chest, ZPackage package)
        {
            // A malformed request gets no reply at all, only the one-shot warning.
            if (!RuleWriteCodec.TryDecode(Bytes(package), out RuleWriteRequest request))
            {
                if (!warnedMalformed)
                {
                    warnedMalformed = true;
                    log.LogWarning("Ignored a malformed rule-write request from " + sender + " (logged once).");
                }
                return;
            }

            var outcome = Apply(sender, chest, request);
            // The reply goes to the requesting peer only and echoes its request id.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyName,
                new ZPackage(RuleWriteCodec.EncodeReply(request.RequestId, outcome)));
        }

        /// <summary>
        /// Each condition builds on the one before: the chest must be loaded with a valid view,
        /// then this peer must own it, then it must be eligible, then the requesting player must
        /// pass the privacy check. RuleWriteOwner.Decide turns these facts and the stored values
        /// into the outcome.
        /// </summary>
        private RuleWriteOutcome Apply(long sender, ZDOID chest, RuleWriteRequest request)
        {
            var zdo = ZDOMan.instance?.GetZDO(chest);
            var view = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
            var container = view ? FindContainer(view) : null;
            bool target = container != null && view.IsValid();
            bool owner = target && view.IsOwner();
            bool eligible = target && ChestRuleStore.Eligibility(container) == RuleEligibility.Eligible;
            bool access = eligible && ChestRuleStore.PrivacyAccess(container, request.PlayerId);
            // The rate limit is consulted only for a sender that passed the access check, so
            // refused requests don't spend its allowance; when access is false, allowed reads
            // true.
            bool allowed = !access || rate.Allow(sender, Time.realtimeSinceStartupAsDouble);
            // Without a target, both stored values default to empty and false instead of being
            // read from a chest that isn't there.
            string rule = target ? zdo.GetString("com.prisaro.prilero.container-policy", "") : "";
            bool optOut = target && zdo.GetBool("com.prisaro.prilero.cleanup-optout", false);
            var result = RuleWriteOwner.Decide(request, new RuleWriteOwnerView(target, owner, eligible, access,
                                                                                allowed, rule, optOut));
            // Any outcome that doesn't write returns without touching the chest.
            if (!result.Write) return result.Outcome;

            if (request.Operation == RuleWriteOperation.SetCleanupOptOut)
            {
                // The flag is read back after writing; if ownership moved during the call or the
                // stored flag differs, the sender hears Unavailable instead of Accepted.
                zdo.Set("com.prisaro.prilero.cleanup-optout", result.OptOut);
                return !view.IsOwner() || zdo.GetBool("com.prisaro.prilero.cleanup-optout", false) != result.OptOut
                    ? RuleWriteOutcome.Unavailable : RuleWriteOutcome.Accepted;
            }

            // The rule text is written, then read back and compared ordinally; a mismatch or a
            // loss of ownership reports Unavailable.
            zdo.Set("com.prisaro.prilero.container-policy", result.Payload);
            string committed = zdo.GetString("com.prisaro.prilero.container-policy", "");
            return !view.IsOwner() || !StringComparer.Ordinal.Equals(committed, result.Payload)
                ? RuleWriteOutcome.Unavailable : RuleWriteOutcome.Accepted;
        }

        /// <summary>
        /// Searches the view's children, inactive ones included, and returns the container whose
        /// own store view is this exact view, so a nested object with a different view doesn't
        /// match.
        /// </summary>
        private static Container FindContainer(ZNetView view)
        {
            foreach (var container in view.GetComponentsInChildren<Container>(true))
                if (ReferenceEquals(ChestRuleStore.View(container), view)) return container;
            return null;
        }

        /// <summary>
        /// Returns null instead of throwing when the package's array can't be read; any other
        /// exception propagates to the caller.
        /// </summary>
        private static byte[] Bytes(ZPackage package)
        {
            try { return package?.GetArray(); }
            catch (Exception error) when (error is System.IO.EndOfStreamException || error is ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Holds live references into a ConfigSync's private caches so they can be emptied between
    /// sessions; construction throws NotSupportedException if any field is missing or has another
    /// shape, so incompatibility surfaces once at setup.
    /// </summary>
    internal sealed class ServerSyncSessionCache
    {
        private readonly IDictionary fragments;
        private readonly IList expirations;
        private readonly FieldInfo incomingRpc;

        /// <summary>
        /// Read from the static field on every access, so it reflects whatever routed call
        /// ServerSync is handling at that moment, or null.
        /// </summary>
        public ZRpc IncomingRpc { get { return incomingRpc.GetValue(null) as ZRpc; } }

        public ServerSyncSessionCache(ConfigSync sync)
        {
            // The dictionary and list objects themselves are held, so Clear empties ServerSync's
            // own collections.
            fragments = AccessTools.Field(typeof(ConfigSync), "configValueCache")?.GetValue(sync) as IDictionary ??
                        throw new NotSupportedException("Pinned ServerSync fragment-cache contract is unavailable.");
            expirations = AccessTools.Field(typeof(ConfigSync), "cacheExpirations")?.GetValue(sync) as IList ??
                         throw new NotSupportedException("Pinned ServerSync cache-expiration contract is unavailable.");
            incomingRpc = AccessTools.Field(AccessTools.Inner(typeof(ConfigSync), "SnatchCurrentlyHandlingRPC"),
                                            "currentRpc") ??
                          throw new NotSupportedException("Pinned ServerSync routed-message ingress contract is unavailable.");
            // A static ZRpc field is required, because IncomingRpc reads it with a null instance
            // and casts it to ZRpc.
            if (incomingRpc.FieldType != typeof(ZRpc) || !incomingRpc.IsStatic)
                throw new NotSupportedException("Pinned ServerSync routed-message ingress type is incompatible.");
        }

        public void Clear()
        {
            fragments.Clear();
            expirations.Clear();
        }
    }

    /// <summary>
    /// Validates client settings requests before they are applied, and tracks when the server
    /// should republish its settings after accepting one.
    /// </summary>
    internal sealed class ServerSyncSettingsBridge
    {
        /// <summary>
        /// 256 KiB, the bound for both the raw payload and its decompressed form.
        /// </summary>
        internal const int MaxRequestBytes = 256 * 1024;
        /// <summary>
        /// Throws on invalid byte sequences instead of substituting characters, so a malformed
        /// string fails validation with DecoderFallbackException.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Increments at each BeginSession, so an update captured under an older number can't mark
        /// a publish after the session changed.
        /// </summary>
        private long session;
        private bool publishPending;

        public void BeginSession()
        {
            session++;
            publishPending = false;
        }

        /// <summary>
        /// Returns the current session number only for a client update that arrives through the
        /// current peer on a managed server; otherwise it returns null, which never equals a
        /// session in CompleteUpdate.
        /// </summary>
        public long? CaptureUpdate(bool managedServer, bool clientUpdate, bool currentPeer)
        {
            return managedServer && clientUpdate && currentPeer ? session : null;
        }

        public void CompleteUpdate(long? capturedSession, bool accepted)
        {
            // For example, an update captured as session 3 that completes after BeginSession moved
            // to 4 leaves publishPending false.
            if (accepted && capturedSession == session) publishPending = true;
        }

        /// <summary>
        /// Returns true only when a pending publish ran. Leaving managed-server mode drops the
        /// pending publish, while an update still being processed keeps it pending for a later
        /// call.
        /// </summary>
        public bool Publish(bool managedServer, bool processingUpdate, Action publishCurrentSettings)
        {
            if (!managedServer)
            {
                publishPending = false;
                return false;
            }
            if (!publishPending | processingUpdate) return false;
            publishPending = false;
            publishCurrentSettings();
            return true;
        }

        /// <summary>
        /// Produces text only for a synchronized value on a managed overlay with a non-null value;
        /// otherwise serialized is empty and the result is false.
        /// </summary>
        public static bool TrySerializeLocal(bool managedOverlay, bool synchronized, object localValue,
                                             Type valueType, Func<object, Type, string> serialize,
                                             out string serialized)
        {
            serialized = "";
            if (!managedOverlay || !synchronized || localValue == null) return false;
            serialized = serialize(localValue, valueType);
            return true;
        }

        /// <summary>
        /// Returns true only when the whole payload parses as an acceptable request; on a read,
        /// format or decoding failure it returns false with the exception's message in diagnostic,
        /// and other exceptions propagate.
        /// </summary>
        public static bool ValidateRequest(byte[] payload, int maxEntries, Func<string, string, Type> settingType,
                                           out string diagnostic)
        {
            diagnostic = "";
            try
            {
                // Checked before any parsing, so oversized input is rejected without reading it.
                if (payload.Length > MaxRequestBytes) throw new System.IO.InvalidDataException("Settings request exceeds 256 KiB.");
                using var outer = new System.IO.MemoryStream(payload, false);
                using var reader = new System.IO.BinaryReader(outer, StrictUtf8);
                // A leading byte of 4 selects the compressed form: a length, then exactly that
                // many deflated bytes up to the end of the payload.
                if (reader.ReadByte() == 4)
                {
                    int length = reader.ReadInt32();
                    // The declared length must equal the bytes left; for example, a 100-byte
                    // payload with a 5-byte header must declare 95.
                    if (length < 0 || length != outer.Length - outer.Position) throw new System.IO.InvalidDataException("Invalid compressed settings envelope.");
                    using var compressed = new System.IO.MemoryStream(reader.ReadBytes(length), false);
                    using var inflater = new System.IO.Compression.DeflateStream(compressed, System.IO.Compression.CompressionMode.Decompress);
                    using var expanded = new System.IO.MemoryStream();
                    byte[] buffer = new byte[4096];
                    int read;
                    // Each read asks for at most one byte past the limit, so inflating can't run
                    // far beyond 256 KiB: once 262144 bytes are buffered, the next read requests
                    // one byte, and if data remains, the check below throws.
                    while ((read = inflater.Read(buffer, 0, Math.Min(buffer.Length,
                                                                     MaxRequestBytes + 1 - (int)expanded.Length))) != 0)
                    {
                        expanded.Write(buffer, 0, read);
                        if (expanded.Length > MaxRequestBytes) throw new System.IO.InvalidDataException("Expanded settings request exceeds 256 KiB.");
                    }
                    using var expandedReader = new System.IO.BinaryReader(
                        new System.IO.MemoryStream(expanded.ToArray(), false), StrictUtf8);
                    ValidateEntries(expandedReader, maxEntries, settingType);
                }
                else
                {
                    // Any other first byte means an uncompressed request, so the stream rewinds
                    // and that byte is read again as the request's own leading byte.
                    outer.Position = 0;
                    ValidateEntries(reader, maxEntries, settingType);
                }
                return true;
            }
            catch (Exception error) when (error is System.IO.IOException || error is System.IO.InvalidDataException ||
                                         error is System.Text.DecoderFallbackException)
            {
                diagnostic = error.Message;
                return false;
            }
        }

        private static void ValidateEntries(System.IO.BinaryReader reader, int maxEntries,
                                            Func<string, string, Type> settingType)
        {
            // The first byte must be 1, and the count must be from one to maxEntries, so an empty
            // request fails too.
            if (reader.ReadByte() != 1) throw new System.IO.InvalidDataException("Only complete partial-settings requests are supported.");
            int count = reader.ReadInt32();
            if (count < 1 || count > maxEntries) throw new System.IO.InvalidDataException("Invalid settings entry count.");
            for (int i = 0; i < count; i++)
            {
                // Names are bounded to 128 bytes and the type name to 1024.
                string section = ReadString(reader, 128), key = ReadString(reader, 128),
                       valueType = ReadString(reader, 1024);
                // The Internal section is always refused, as is any entry for which settingType
                // returns no type.
                Type authoritative = section == "Internal" ? null : settingType(section, key);
                if (authoritative == null) throw new System.IO.InvalidDataException("Unknown or server-owned settings entry.");
                // An enum travels as its underlying type, so the type name must name that type;
                // for example, an int-backed enum arrives as Int32, and its number must be a
                // defined member.
                Type expected = authoritative.IsEnum ? Enum.GetUnderlyingType(authoritative) : authoritative;
                if (valueType != expected.AssemblyQualifiedName) throw new System.IO.InvalidDataException("Settings entry type mismatch.");
                // A Boolean is one byte and must be 0 or 1.
                if (expected == typeof(bool)) { if (reader.ReadByte() > 1) throw new System.IO.InvalidDataException("Invalid Boolean settings value."); }
                else if (expected == typeof(int))
                {
                    int value = reader.ReadInt32();
                    if (authoritative.IsEnum && !Enum.IsDefined(authoritative, value))
                        throw new System.IO.InvalidDataException("Unknown settings enumeration value.");
                }
                else if (expected == typeof(float))
                {
                    float value = reader.ReadSingle();
                    // NaN and infinities are rejected.
                    if (float.IsNaN(value) || float.IsInfinity(value)) throw new System.IO.InvalidDataException("Nonfinite settings value.");
                }
                else if (expected == typeof(string)) ReadString(reader, MaxRequestBytes);
                else throw new System.IO.InvalidDataException("Unsupported settings value type.");
            }
            // Extra bytes after the last entry fail the request, so the count must describe the
            // whole payload.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
                throw new System.IO.InvalidDataException("Trailing settings request data.");
        }
        /// <summary>
        /// Reads a 7-bit-encoded length, the same prefix BinaryWriter writes before strings, then
        /// that many bytes as strict UTF-8. At most five bytes form the length, and the fifth may
        /// carry only its low three bits, so the length stays within Int32 range.
        /// </summary>
        private static string ReadString(System.IO.BinaryReader reader, int limit)
        {
            uint length = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte octet = reader.ReadByte();
                if (shift == 28 && octet > 7) throw new System.IO.InvalidDataException("Invalid settings string length.");
                length |= (uint)(octet & 127) << shift;
                if ((octet & 128) == 0)
                {
                    // The length is checked against the caller's limit and the bytes left, so a
                    // truncated payload fails before ReadBytes could return a short array.
                    if (length > limit || length > reader.BaseStream.Length - reader.BaseStream.Position)
                        throw new System.IO.InvalidDataException("Settings string exceeds its bound or is truncated.");
                    byte[] bytes = reader.ReadBytes((int)length);
                    return StrictUtf8.GetString(bytes);
                }
            }
            throw new System.IO.InvalidDataException("Invalid settings string length.");
        }
    }
    /// <summary>
    /// Sends this mod's version record through ServerSync's version-check channel from a client
    /// when the mod isn't required; servers and required-mod setups return false without sending.
    /// </summary>
    internal static class ServerSyncVersionAdvertisement
    {
        public static bool TrySend(bool isServer, bool modRequired, string currentVersion, string minimumVersion,
                                   Action<string, byte[]> send)
        {
            if (isServer || modRequired) return false;
            using var stream = new System.IO.MemoryStream();
            // The writer leaves the stream open, so ToArray runs after disposal has flushed the
            // three length-prefixed strings: identifier, minimum version, current version.
            using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write("com.prisaro.prilero");
                writer.Write(minimumVersion);
                writer.Write(currentVersion);
            }
            send("ServerSync VersionCheck", stream.ToArray());
            return true;
        }
    }

    /// <summary>
    /// Reads ServerSync's private version-check list to tell whether the server sent this mod's
    /// version.
    /// </summary>
    internal static class ServerPrileroProbe
    {
        private static readonly FieldInfo Checks = typeof(VersionCheck).GetField(
            "versionChecks", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo Received = typeof(VersionCheck).GetField(
            "ReceivedCurrentVersion", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// True only when both private fields exist with the expected types; otherwise
        /// TryVersionReceived does nothing.
        /// </summary>
        internal static bool Supported
        {
            get
            {
                return Checks != null && typeof(IEnumerable).IsAssignableFrom(Checks.FieldType) &&
                       Received != null && Received.FieldType == typeof(string);
            }
        }

        /// <summary>
        /// Returns true only when an entry for this mod is found, and received then tells whether
        /// its received version is non-null. A missing list, a missing entry or a listed reflection
        /// error returns false with received false.
        /// </summary>
        internal static bool TryVersionReceived(out bool received)
        {
            received = false;
            if (!Supported) return false;
            try
            {
                if (!(Checks.GetValue(null) is IEnumerable values)) return false;
                foreach (object value in values)
                {
                    if (value is VersionCheck check && check.Name == "com.prisaro.prilero")
                    {
                        received = Received.GetValue(check) != null;
                        return true;
                    }
                }
            }
            catch (Exception error) when (error is TargetException || error is FieldAccessException ||
                                          error is InvalidOperationException) { }
            return false;
        }
    }

    /// <summary>Publishes the dedicated server's stage report to joined clients, at most about once a second, and
    /// mirrors the received report on a client.</summary>
    internal sealed class StageStateHost : IDisposable
    {
        private const double MinimumPublishSeconds = 1.0;

        private readonly ConfigSync sync;
        private readonly CustomSyncedValue<string> value;
        private readonly PolicyLifecycle policy;
        private readonly ManualLogSource log;
        private readonly Func<string> serverSession;
        private readonly Func<string> receivedSession;
        private readonly Func<ServerStageReport> report;
        private readonly ServerStageReceiver receiver = new ServerStageReceiver();
        /// <summary>
        /// The last report compared against: a change marks dirty even while publishing is
        /// throttled, so the newest report goes out when the interval ends.
        /// </summary>
        private ServerStageReport reported;
        private bool dirty;
        private bool disposed;
        /// <summary>
        /// Numbers each published report within a session; the checked increment throws instead of
        /// wrapping.
        /// </summary>
        private long sequence;
        /// <summary>
        /// Unix seconds at which the report last changed, not when it was published.
        /// </summary>
        private long changedAt;
        private double nextPublishAt;
        /// <summary>
        /// The last diagnostic and the last failure key that were logged, kept to suppress repeats.
        /// </summary>
        private string rejectedLogged;
        private string failureLogged;

        internal StageStateHost(ConfigSync sync, PolicyLifecycle policy, ManualLogSource log,
                                Func<string> serverSession, Func<string> receivedSession,
                                Func<ServerStageReport> report)
        {
            this.sync = sync;
            this.policy = policy;
            this.log = log;
            this.serverSession = serverSession;
            this.receivedSession = receivedSession;
            this.report = report;
            // Registers a synced string under this name with an empty default; OnRemoteChanged
            // runs on every change until Dispose.
            value = new CustomSyncedValue<string>(sync, "server-stage-state-v1", "");
            value.ValueChanged += OnRemoteChanged;
        }

        /// <summary>The stage a joined client received for the current server session, or null when not a
        /// client.</summary>
        internal ServerStageState Current
        {
            // Null after disposal or in any mode other than a managed client; otherwise it is
            // whatever the receiver holds for the received session id.
            get { return disposed || policy.Mode != PolicyMode.ManagedClient ? null : receiver.For(receivedSession()); }
        }

        /// <summary>Starts a fresh session: no sequence carries over from an earlier one, and the next published
        /// report uses sequence one.</summary>
        internal void BeginSession()
        {
            receiver.Reset();
            reported = null;
            dirty = false;
            sequence = 0;
            changedAt = 0;
            nextPublishAt = 0;
            rejectedLogged = failureLogged = null;
            // Clears the synced value locally to empty.
            value.AssignLocalValue("");
        }

        private void OnRemoteChanged()
        {
            // Only a client that isn't the source of truth decodes incoming values; the server,
            // offline and unmanaged modes ignore them.
            if (disposed || sync.IsSourceOfTruth || policy.Mode is PolicyMode.UnmanagedLocal or PolicyMode.Offline or
                                                                     PolicyMode.ManagedServer) return;
            receiver.Receive(value.Value, receivedSession());
            // A rejection is warned once per distinct diagnostic, and a valid value clears that
            // memory, so the same problem warns again if it returns.
            if (receiver.Rejected && receiver.Diagnostic != rejectedLogged)
            {
                rejectedLogged = receiver.Diagnostic;
                log.LogWarning(receiver.Diagnostic + ". The panel shows categories as loading until the server sends a " +
                               "valid value; a server and client on different PRILERO versions can cause this.");
            }
            else if (!receiver.Rejected) rejectedLogged = null;
        }

        internal void Update(double now)
        {
            if (disposed) return;
            // The server publishes; every other mode only watches the mirrored state for failures.
            if (policy.Mode == PolicyMode.ManagedServer) Publish(now);
            else LogServerState();
        }

        private void Publish(double now)
        {
            // Nothing is published while this side isn't the source of truth or while ConfigSync
            // is processing a server update.
            if (!sync.IsSourceOfTruth || ConfigSync.ProcessingServerUpdate) return;
            var current = report();
            if (!current.Equals(reported))
            {
                reported = current;
                changedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                dirty = true;
            }
            // For example, a report that changes at now 10.2 after a publish at 10.0 stays dirty
            // until now reaches 11.0, and then the latest report goes out with the next sequence.
            if (!dirty || now < nextPublishAt) return;
            dirty = false;
            nextPublishAt = now + MinimumPublishSeconds;
            value.Value = ServerStageCodec.Encode(reported.ToState(serverSession(), checked(++sequence), changedAt));
        }

        /// <summary>Logs each distinct server failure once, and a single note when it clears.</summary>
        private void LogServerState()
        {
            var state = Current;
            // The failure key joins stage and failure text, so a new failure on the same stage, or
            // the same failure on another stage, logs again.
            string failure = state is { Condition: ServerStageCondition.Failed }
                ? state.Stage + "|" + state.Failure : null;
            if (failure == failureLogged) return;
            if (failure != null)
            {
                // The retry time is the server's Unix seconds, shown as a UTC time of day.
                string retry = DateTimeOffset.FromUnixTimeSeconds(state.RetryAtUnixSeconds).UtcDateTime
                    .ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                log.LogWarning("The server couldn't build the categories: its " + ServerStageCodec.Stage(state.Stage) +
                               " stage failed: " + state.Failure + " It tries again at " + retry + " UTC by the " +
                               "server's clock; the server's log says more.");
            }
            else if (failureLogged != null)
                log.LogInfo("The server's categories are " +
                            (state is { Condition: ServerStageCondition.Ready } ? "ready" : "loading") + " again.");
            // Stored even when null, so the recovery note prints once after a failure and not
            // again while the state stays healthy.
            failureLogged = failure;
        }

        /// <summary>
        /// Repeat calls return at once; the first unhooks the value handler, so later server values
        /// no longer reach the receiver.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            value.ValueChanged -= OnRemoteChanged;
            receiver.Reset();
        }
    }
}
