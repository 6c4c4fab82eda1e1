/*
 * Decides when current settings should be republished after a client's settings update is
 * accepted, and checks the binary settings requests that ServerSync carries. A session counter
 * ties each captured update to its session. CaptureUpdate stamps the update, CompleteUpdate sets
 * the publish flag only if the update was accepted and the session is unchanged, and Publish runs
 * the callback once per flag. ValidateRequest unwraps an optional deflate envelope, bounds both
 * the raw and the expanded size at 256 KiB, and walks every entry, rejecting unknown keys, type
 * mismatches and trailing bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PRILERO.Networking;

// ServerSync serialises only *changed* settings into RPC_ConfigSync, so a
// player's own choice is byte-identical to every other player's and produces
// no traffic at all -- it is stored locally and discarded at the next
// connection. Seeding after each handoff fixes that by re-presenting the
// player's live value as if it had been changed.
internal sealed class ServerSyncSettingsBridge
{
    private static readonly System.Text.Encoding StrictUtf8 =
        new System.Text.UTF8Encoding(false, true);
    internal const int MaxRequestBytes = 256 * 1024;
    /// <summary>
    /// Incremented by BeginSession, so a capture from an earlier session never matches in
    /// CompleteUpdate.
    /// </summary>
    private long session;
    private bool publishPending;

    public void BeginSession() { session++; publishPending = false; }

    // Capture only for an authorised operation issued by the live managed
    // server for the current peer. The peer check makes no trusted-admin claim.
    public long? CaptureUpdate(bool managedServer, bool clientUpdate, bool currentPeer)
    => managedServer && clientUpdate && currentPeer ? (long?)session : null;

    public void CompleteUpdate(long? capturedSession, bool accepted)
    {
        if (accepted && capturedSession == session) publishPending = true;
    }

    public bool Publish(bool managedServer, bool processingUpdate,
                        System.Action publishCurrentSettings)
    {
        // A call that is not from a managed server clears any pending publish instead of keeping
        // it.
        if (!managedServer) { publishPending = false; return false; }
        // While ServerSync is processing an update the flag stays set, so the next call made
        // outside that processing publishes.
        if (!publishPending || processingUpdate) return false;
        publishPending = false;
        publishCurrentSettings();
        return true;
    }

    public static bool TrySerializeLocal(bool managedOverlay, bool synchronized, object localValue,
                                         System.Type valueType,
                                         System.Func<object, System.Type, string> serialize,
                                         out string serialized)
    {
        // Nothing is serialized unless the overlay is managed, the setting is synchronized and a
        // value exists; in any other case, serialized stays empty.
        serialized = ""; if (!managedOverlay || !synchronized || localValue is null) return false;
        serialized = serialize(localValue, valueType); return true;
    }

    public static bool ValidateRequest(byte[] payload, int maxEntries,
                                       System.Func<string, string, System.Type> settingType, out string diagnostic)
    {
        diagnostic = "";
        try
        {
            // Bound the expanded representation too; a small compressed payload
            // cannot force unbounded decompression or typed-object parsing.
            if (payload.Length > MaxRequestBytes) throw new InvalidDataException("Settings request exceeds 256 KiB.");
            using var wire = new MemoryStream(payload, false);
            using var outerReader = new BinaryReader(wire, StrictUtf8);
            // 4 is ServerSync's compressed-package flag.
            if (outerReader.ReadByte() == 4)
            {
                // The declared length must match the remaining bytes exactly; for example, a
                // 100-byte payload has 95 bytes left after the flag and the length, so only 95
                // passes.
                var compressedLength = outerReader.ReadInt32();
                if (compressedLength < 0 || compressedLength != wire.Length - wire.Position)
                    throw new InvalidDataException("Invalid compressed settings envelope.");
                using var compressed = new MemoryStream(outerReader.ReadBytes(compressedLength), false);
                using var deflate = new DeflateStream(compressed, CompressionMode.Decompress);
                using var expanded = new MemoryStream();
                var buffer = new byte[4096];
                int read;
                // Each read asks for at most the bytes left before the cap plus one, so an
                // expansion past 256 KiB is detected after reading just one extra byte.
                while ((read = deflate.Read(buffer, 0, Math.Min(buffer.Length, MaxRequestBytes + 1 - (int)expanded.Length))) != 0)
                {
                    expanded.Write(buffer, 0, read);
                    if (expanded.Length > MaxRequestBytes)
                        throw new InvalidDataException("Expanded settings request exceeds 256 KiB.");
                }
                using var reader = new BinaryReader(new MemoryStream(expanded.ToArray(), false), StrictUtf8);
                ValidateEntries(reader, maxEntries, settingType);
                return true;
            }
            // Without the compression flag, the first byte belongs to the entries, so the stream
            // is rewound before validation.
            wire.Position = 0L;
            ValidateEntries(outerReader, maxEntries, settingType);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or DecoderFallbackException)
        {
            diagnostic = ex.Message;
            return false;
        }
    }

    private static void ValidateEntries(BinaryReader reader, int maxEntries,
                                        System.Func<string, string, System.Type> settingType)
    {
        if (reader.ReadByte() != 1)
            throw new InvalidDataException("Only complete partial-settings requests are supported.");
        // A count below one or above maxEntries fails before any entry is read.
        var entries = reader.ReadInt32();
        if (entries < 1 || entries > maxEntries)
            throw new InvalidDataException("Invalid settings entry count.");
        for (var i = 0; i < entries; i++)
        {
            var section = ReadString(reader, 128); var key = ReadString(reader, 128);
            var wireType = ReadString(reader, 1024);
            // Entries in the Internal section are always refused; every other entry must resolve
            // to a known type through settingType.
            var type = section == "Internal" ? null : settingType(section, key);
            if (type is null) throw new InvalidDataException("Unknown or server-owned settings entry.");
            // An enum is compared by its underlying type's name, so an int-backed enum must arrive
            // as System.Int32 and its value must be a defined member.
            var fieldType = type.IsEnum ? System.Enum.GetUnderlyingType(type) : type;
            if (wireType != fieldType.AssemblyQualifiedName)
                throw new InvalidDataException("Settings entry type mismatch.");
            // A Boolean byte must be exactly 0 or 1.
            if (fieldType == typeof(bool)) { if (reader.ReadByte() > 1) throw new InvalidDataException("Invalid Boolean settings value."); }
            else if (fieldType == typeof(int))
            {
                var v = reader.ReadInt32();
                if (type.IsEnum && !System.Enum.IsDefined(type, v))
                    throw new InvalidDataException("Unknown settings enumeration value.");
            }
            else if (fieldType == typeof(float))
            {
                var v = reader.ReadSingle();
                if (float.IsNaN(v) || float.IsInfinity(v))
                    throw new InvalidDataException("Nonfinite settings value.");
            }
            else if (fieldType == typeof(string)) ReadString(reader, MaxRequestBytes);
            else throw new InvalidDataException("Unsupported settings value type.");
        }
        // Every byte must be consumed, so any data after the last entry fails validation.
        if (reader.BaseStream.Position != reader.BaseStream.Length)
            throw new InvalidDataException("Trailing settings request data.");
    }

    /// <summary>
    /// Reads the 7-bit-encoded length prefix that BinaryWriter writes for strings, then decodes
    /// that many bytes as strict UTF-8.
    /// </summary>
    private static string ReadString(BinaryReader reader, int limit)
    {
        uint length = 0;
        for (var i = 0; i < 35; i += 7)
        {
            var b = reader.ReadByte();
            // The fifth byte may only hold values up to 7, which keeps the length below 2^31 so it
            // fits an int; this also rejects a continuation bit in that byte.
            if (i == 28 && b > 7) throw new InvalidDataException("Invalid settings string length.");
            length |= (uint)(b & 0x7F) << i;
            if ((b & 0x80) == 0)
            {
                // The length must stay within both the caller's limit and the bytes actually left;
                // for example, a length of 200 against a limit of 128 fails.
                if (length > (uint)limit || length > reader.BaseStream.Length - reader.BaseStream.Position)
                    throw new InvalidDataException("Settings string exceeds its bound or is truncated.");
                var bytes = reader.ReadBytes(checked((int)length));
                return StrictUtf8.GetString(bytes);
            }
        }
        throw new InvalidDataException("Invalid settings string length.");
    }
}
