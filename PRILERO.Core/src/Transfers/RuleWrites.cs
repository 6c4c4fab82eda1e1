using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PRILERO.Core.Transfers;

/// <summary>Whether a container may carry a PRILERO rule, and if not, why.</summary>
public enum RuleEligibility { Eligible, Missing, ItemDrawer, NotPlayerBuilt, OnCharacter, Tombstone }

/// <summary>What the panel asked another peer to write: an edit, an undo or redo walk, or the cleanup opt-out.</summary>
public enum RuleWriteKind { Edit, Undo, Redo, CleanupOptOut }

/// <summary>What a request asks the owner to write; the number goes on the wire.</summary>
public enum RuleWriteOperation { SetCleanupOptOut = 1, WriteRule = 2 }

/// <summary>
/// How a remote rule write ended. The owner sends the values up to Changed; NoAnswer is the
/// asker's own verdict and never travels.
/// </summary>
public enum RuleWriteOutcome { Accepted, Unavailable, NotOwner, NotEligible, NoAccess, Busy, Changed, NoAnswer }

/// <summary>One write sent to a chest's owner and not yet settled. A retry toward a new owner is a new instance with a fresh id.</summary>
public sealed class RuleWritePending<T>
{
    public ulong RequestId { get; }
    public T Chest { get; }
    /// <summary>The peer asked to write.</summary>
    public long Target { get; }
    public RuleWriteKind Kind { get; }
    /// <summary>The stored rule the write was built on; empty for the opt-out.</summary>
    public string Before { get; }
    /// <summary>The exact rule payload to store; empty for the opt-out.</summary>
    public string Value { get; }
    public bool OptOut { get; }
    /// <summary>The panel control that made the write, so its answer shows there.</summary>
    public int Control { get; }

    internal RuleWritePending(ulong requestId, T chest, long target, RuleWriteKind kind, string before, string value, bool optOut, int control)
    {
        RequestId = requestId; Chest = chest; Target = target; Kind = kind;
        Before = before; Value = value; OptOut = optOut; Control = control;
    }

    internal RuleWritePending<T> Toward(ulong requestId, long target)
        => new(requestId, Chest, target, Kind, Before, Value, OptOut, Control);
}

/// <summary>A write that has ended, with how.</summary>
public readonly struct RuleWriteSettled<T>
{
    public RuleWritePending<T> Write { get; }
    public RuleWriteOutcome Outcome { get; }
    public RuleWriteSettled(RuleWritePending<T> write, RuleWriteOutcome outcome) { Write = write; Outcome = outcome; }
}

/// <summary>
/// The asker's side: at most one write per chest in flight. A write settles on the owner's answer,
/// when the chest is seen holding the written value, or after <see cref="AnswerSeconds"/> without
/// either. An accepted write keeps its chest blocked until the value is seen here (or
/// <see cref="SyncSeconds"/> pass), so the next edit is not built on the old rule.
/// </summary>
public sealed class RuleWriteTracker<T>
{
    /// <summary>How long an answer is awaited before the write is reported unanswered.</summary>
    public const double AnswerSeconds = 10;
    /// <summary>How long an accepted write keeps its chest blocked while the new value travels.</summary>
    public const double SyncSeconds = 5;
    /// <summary>How often one write follows the chest to a new owner.</summary>
    public const int MaximumRetries = 2;
    /// <summary>Writes in flight at once, over all chests.</summary>
    public const int MaximumWrites = 32;

    sealed class Entry
    {
        internal RuleWritePending<T> Write;
        internal double Since;
        internal int Retries;
        /// <summary>Answered Accepted and already reported; waits only to be seen.</summary>
        internal bool Answered;
    }

    readonly Dictionary<T, Entry> entries = new();
    /// <summary>Never reset, so an answer to a write from before a Clear matches nothing.</summary>
    ulong next = 1;

    /// <summary>Writes in flight, accepted ones still travelling included.</summary>
    public int Count => entries.Count;

    /// <summary>The writes still awaiting an answer.</summary>
    public IEnumerable<RuleWritePending<T>> Waiting => entries.Values.Where(x => !x.Answered).Select(x => x.Write);

    /// <summary>The chest's write in flight (awaiting its answer, or accepted and travelling), or null.</summary>
    public RuleWritePending<T> For(T chest) => entries.TryGetValue(chest, out var entry) ? entry.Write : null;

    /// <summary>True while a write for the chest is in flight or its accepted value has not arrived.</summary>
    public bool Blocking(T chest) => entries.ContainsKey(chest);

    /// <summary>False while the chest is blocked (For names the write), or when MaximumWrites are in flight.</summary>
    public bool CanStart(T chest) => !entries.ContainsKey(chest) && entries.Count < MaximumWrites;

    public RuleWritePending<T> Start(T chest, long target, RuleWriteKind kind, string before, string value, bool optOut, int control, double now)
    {
        if (before == null) throw new ArgumentNullException(nameof(before));
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (target == 0) throw new ArgumentOutOfRangeException(nameof(target));
        if (!CanStart(chest)) throw new InvalidOperationException("A write for this chest is in flight, or too many are.");
        var write = new RuleWritePending<T>(next++, chest, target, kind, before, value, optOut, control);
        entries[chest] = new Entry { Write = write, Since = now };
        return write;
    }

    /// <summary>
    /// Settles what can be settled now. seen tells whether the chest holds the written value: true
    /// yes, false no, null cannot be told here; both of the last keep the write waiting.
    /// </summary>
    public IReadOnlyList<RuleWriteSettled<T>> Step(double now, Func<RuleWritePending<T>, bool?> seen)
    {
        if (seen == null) throw new ArgumentNullException(nameof(seen));
        var settled = new List<RuleWriteSettled<T>>();
        // The list is complete before it is returned, so handlers may start new writes.
        foreach (var (chest, entry) in entries.ToArray())
        {
            bool arrived = seen(entry.Write) == true;
            if (entry.Answered)
            {
                // Already reported; this only lifts the block.
                if (arrived || now - entry.Since >= SyncSeconds) entries.Remove(chest);
                continue;
            }
            if (!arrived && now - entry.Since < AnswerSeconds) continue;
            entries.Remove(chest);
            settled.Add(new RuleWriteSettled<T>(entry.Write, arrived ? RuleWriteOutcome.Accepted : RuleWriteOutcome.NoAnswer));
        }
        return settled;
    }

    /// <summary>
    /// Takes the owner's answer. Null for an answer nothing waits for, or from a peer that was not
    /// asked. When the asked peer no longer owns the chest and currentOwner is another peer, the
    /// write is sent on as <paramref name="retry"/> (a fresh id) instead of settling, up to
    /// <see cref="MaximumRetries"/> times.
    /// </summary>
    public RuleWriteSettled<T>? Reply(long sender, ulong requestId, RuleWriteOutcome outcome, long currentOwner, double now, out RuleWritePending<T> retry)
    {
        retry = null;
        var entry = entries.Values.FirstOrDefault(x => !x.Answered && x.Write.RequestId == requestId);
        if (entry == null || entry.Write.Target != sender) return null;
        if (outcome == RuleWriteOutcome.NotOwner && currentOwner != 0 && currentOwner != entry.Write.Target && entry.Retries < MaximumRetries)
        {
            entry.Write = retry = entry.Write.Toward(next++, currentOwner);
            entry.Since = now;
            entry.Retries++;
            return null;
        }
        if (outcome == RuleWriteOutcome.Accepted)
        {
            entry.Answered = true;
            entry.Since = now;
        }
        else entries.Remove(entry.Write.Chest);
        return new RuleWriteSettled<T>(entry.Write, outcome);
    }

    /// <summary>Drops the chest's write unreported, as when this peer wrote the chest itself.</summary>
    public void Forget(T chest) => entries.Remove(chest);

    public void Clear() => entries.Clear();
}

/// <summary>Bounded per-sender token buckets for rule writes, like TemplateChangeRate.</summary>
public sealed class RuleWriteRate
{
    /// <summary>A quick run of clicks on one chest panel.</summary>
    public const int Burst = 8;
    /// <summary>Two writes a second thereafter.</summary>
    public const double PerSecond = 2;
    public const int MaximumSenders = 256;

    readonly Dictionary<long, (double tokens, double at)> senders = new();

    public bool Allow(long sender, double now)
    {
        (double tokens, double at) state;
        // Refills for the time elapsed, capped at Burst; a clock running backwards adds nothing.
        if (senders.TryGetValue(sender, out var found))
            state = (Math.Min(Burst, found.tokens + Math.Max(0, now - found.at) * PerSecond), now);
        else
        {
            // A full table is cleared rather than grown.
            if (senders.Count >= MaximumSenders) senders.Clear();
            state = (Burst, now);
        }
        bool granted = state.tokens >= 1;
        senders[sender] = granted ? (state.tokens - 1, now) : state;
        return granted;
    }

    public void Clear() => senders.Clear();
}

/// <summary>What a peer asks a chest's owner to write on its behalf.</summary>
public sealed class RuleWriteRequest
{
    public ulong RequestId { get; }
    /// <summary>The asking player, whose access to the chest the owner checks.</summary>
    public long PlayerId { get; }
    public RuleWriteOperation Operation { get; }
    /// <summary>The wanted opt-out bit; false for a rule write.</summary>
    public bool OptOut { get; }
    /// <summary>The stored rule the write was built on; empty for the opt-out.</summary>
    public string Before { get; }
    /// <summary>The exact payload to store; empty clears the rule.</summary>
    public string Value { get; }

    RuleWriteRequest(ulong requestId, long playerId, RuleWriteOperation operation, bool optOut, string before, string value)
    {
        RequestId = requestId; PlayerId = playerId; Operation = operation; OptOut = optOut; Before = before; Value = value;
    }

    public static RuleWriteRequest SetCleanupOptOut(ulong requestId, long playerId, bool optOut)
        => new(requestId, playerId, RuleWriteOperation.SetCleanupOptOut, optOut, "", "");

    public static RuleWriteRequest WriteRule(ulong requestId, long playerId, string before, string value)
        => new(requestId, playerId, RuleWriteOperation.WriteRule, false,
            before ?? throw new ArgumentNullException(nameof(before)), value ?? throw new ArgumentNullException(nameof(value)));
}

/// <summary>
/// Wire form of a RuleWriteRequest and of its answer: schema byte 1, then little-endian fields.
/// A request is operation, request id, player id, then the opt-out byte or two length-prefixed
/// UTF-8 payloads; an answer is request id and outcome.
/// </summary>
public static class RuleWriteCodec
{
    /// <summary>A rule payload is at most what ContainerPolicyEnvelope reads: 65536 UTF-8 bytes.</summary>
    public const int MaximumPayloadBytes = 65536;
    public const int MaximumRequestBytes = 2 + 8 + 8 + 2 * (4 + MaximumPayloadBytes);
    const byte Schema = 1;
    const int ReplyBytes = 1 + 8 + 1;
    static readonly UTF8Encoding Utf8 = new(false, true);

    public static byte[] Encode(RuleWriteRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Utf8, true))
        {
            writer.Write(Schema);
            writer.Write((byte)request.Operation);
            writer.Write(request.RequestId);
            writer.Write(request.PlayerId);
            if (request.Operation == RuleWriteOperation.SetCleanupOptOut) writer.Write(request.OptOut);
            else { Payload(writer, request.Before); Payload(writer, request.Value); }
        }
        return stream.ToArray();
    }

    static void Payload(BinaryWriter writer, string text)
    {
        var bytes = Utf8.GetBytes(text);
        if (bytes.Length > MaximumPayloadBytes) throw new ArgumentException("Rule payload too large to send.");
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>False for anything but exactly one well-formed request: unknown schema or operation, id 0, a bool byte other than 0 or 1, a payload over the bound, invalid UTF-8, or trailing bytes.</summary>
    public static bool TryDecode(byte[] bytes, out RuleWriteRequest request)
    {
        request = null;
        if (bytes == null || bytes.Length < 18 || bytes.Length > MaximumRequestBytes) return false;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(bytes, false), Utf8);
            if (reader.ReadByte() != Schema) return false;
            var operation = (RuleWriteOperation)reader.ReadByte();
            ulong id = reader.ReadUInt64();
            long player = reader.ReadInt64();
            if (id == 0) return false;
            RuleWriteRequest read;
            if (operation == RuleWriteOperation.SetCleanupOptOut)
            {
                byte bit = reader.ReadByte();
                if (bit > 1) return false;
                read = RuleWriteRequest.SetCleanupOptOut(id, player, bit == 1);
            }
            else if (operation == RuleWriteOperation.WriteRule)
                read = RuleWriteRequest.WriteRule(id, player, Payload(reader), Payload(reader));
            else return false;
            if (reader.BaseStream.Position != bytes.Length) return false;
            request = read;
            return true;
        }
        catch (Exception error) when (error is EndOfStreamException || error is DecoderFallbackException || error is InvalidDataException)
        {
            return false;
        }
    }

    static string Payload(BinaryReader reader)
    {
        int length = reader.ReadInt32();
        if (length < 0 || length > MaximumPayloadBytes) throw new InvalidDataException("Rule payload length out of bounds.");
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return Utf8.GetString(bytes);
    }

    public static byte[] EncodeReply(ulong requestId, RuleWriteOutcome outcome)
    {
        var bytes = new byte[ReplyBytes];
        bytes[0] = Schema;
        BitConverter.GetBytes(requestId).CopyTo(bytes, 1);
        if (!BitConverter.IsLittleEndian) Array.Reverse(bytes, 1, 8);
        bytes[9] = (byte)outcome;
        return bytes;
    }

    /// <summary>False unless exactly one answer of schema 1 with an outcome an owner sends.</summary>
    public static bool TryDecodeReply(byte[] bytes, out ulong requestId, out RuleWriteOutcome outcome)
    {
        requestId = 0;
        outcome = default;
        if (bytes == null || bytes.Length != ReplyBytes || bytes[0] != Schema) return false;
        var id = new byte[8];
        Array.Copy(bytes, 1, id, 0, 8);
        if (!BitConverter.IsLittleEndian) Array.Reverse(id);
        if (bytes[9] > (byte)RuleWriteOutcome.Changed) return false;
        requestId = BitConverter.ToUInt64(id, 0);
        outcome = (RuleWriteOutcome)bytes[9];
        return requestId != 0;
    }
}

/// <summary>What the owner found about the chest a request names, read from the game by the caller.</summary>
public readonly struct RuleWriteOwnerView
{
    /// <summary>The chest is loaded here.</summary>
    public bool Target { get; }
    /// <summary>This peer owns the chest's data.</summary>
    public bool Owner { get; }
    public bool Eligible { get; }
    /// <summary>The asking player may use the chest.</summary>
    public bool Access { get; }
    /// <summary>The sender is within its rate.</summary>
    public bool Allowed { get; }
    /// <summary>The stored rule payload, empty for none.</summary>
    public string Rule { get; }
    public bool OptOut { get; }

    public RuleWriteOwnerView(bool target, bool owner, bool eligible, bool access, bool allowed, string rule, bool optOut)
    {
        Target = target; Owner = owner; Eligible = eligible; Access = access; Allowed = allowed; Rule = rule ?? ""; OptOut = optOut;
    }
}

/// <summary>The owner's decision: whether to write, what, and the answer if it does not.</summary>
public readonly struct RuleWriteOwnerResult
{
    public bool Write { get; }
    public RuleWriteOutcome Outcome { get; }
    public bool OptOut { get; }
    public string Payload { get; }
    internal RuleWriteOwnerResult(bool write, RuleWriteOutcome outcome, bool optOut = false, string payload = null)
    {
        Write = write; Outcome = outcome; OptOut = optOut; Payload = payload;
    }
}

/// <summary>The chest owner's side of a remote rule write.</summary>
public static class RuleWriteOwner
{
    /// <summary>
    /// Refuses in order: chest not here or not owned here (the asker may follow a new owner), not
    /// eligible, no access, over the rate. A rule write is compare-and-swap: the stored rule must
    /// still equal the request's Before, else Changed. A write that would change nothing is
    /// Accepted without writing.
    /// </summary>
    public static RuleWriteOwnerResult Decide(RuleWriteRequest request, RuleWriteOwnerView view)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (!view.Target || !view.Owner) return new(false, RuleWriteOutcome.NotOwner);
        if (!view.Eligible) return new(false, RuleWriteOutcome.NotEligible);
        if (!view.Access) return new(false, RuleWriteOutcome.NoAccess);
        if (!view.Allowed) return new(false, RuleWriteOutcome.Busy);
        if (request.Operation == RuleWriteOperation.SetCleanupOptOut)
            return new(view.OptOut != request.OptOut, RuleWriteOutcome.Accepted, request.OptOut);
        if (!StringComparer.Ordinal.Equals(view.Rule, request.Before)) return new(false, RuleWriteOutcome.Changed);
        return new(!StringComparer.Ordinal.Equals(view.Rule, request.Value), RuleWriteOutcome.Accepted, payload: request.Value);
    }
}

/// <summary>What the rule panel does when a remote write settles.</summary>
public readonly struct RuleWriteEffect
{
    /// <summary>Put the write in the chest's undo history.</summary>
    public bool Record { get; }
    /// <summary>Forget the chest's undo record, so a stale undo is not offered again.</summary>
    public bool DropRecord { get; }
    /// <summary>Clear the panel's message: the action went through.</summary>
    public bool ClearMessage { get; }
    /// <summary>The error to show at the write's control, or null.</summary>
    public string MessageKey { get; }

    RuleWriteEffect(bool record, bool dropRecord, bool clearMessage, string messageKey)
    {
        Record = record; DropRecord = dropRecord; ClearMessage = clearMessage; MessageKey = messageKey;
    }

    /// <summary>The keys match the ones the local write path shows for the same refusal.</summary>
    public static RuleWriteEffect Of<T>(RuleWriteSettled<T> settled)
    {
        var kind = settled.Write?.Kind ?? RuleWriteKind.Edit;
        return settled.Outcome switch
        {
            RuleWriteOutcome.Accepted => new(kind != RuleWriteKind.CleanupOptOut, false, true, null),
            // As locally, a refused undo or redo drops its record; a refused edit keeps the history.
            RuleWriteOutcome.Changed => kind switch
            {
                RuleWriteKind.Undo => new(false, true, false, "prilero_edit_undo_changed"),
                RuleWriteKind.Redo => new(false, true, false, "prilero_edit_redo_changed"),
                _ => new(false, false, false, "prilero_edit_rule_changed"),
            },
            RuleWriteOutcome.NotEligible => new(false, false, false, "prilero_edit_not_eligible"),
            RuleWriteOutcome.NoAccess => new(false, false, false, "prilero_edit_no_access"),
            RuleWriteOutcome.Busy => new(false, false, false, "prilero_edit_busy"),
            RuleWriteOutcome.NotOwner => new(false, false, false, "prilero_edit_try_again"),
            // Unavailable (the owner's write didn't hold) and NoAnswer leave the write unconfirmed.
            _ => new(false, false, false, "prilero_edit_unconfirmed"),
        };
    }
}
