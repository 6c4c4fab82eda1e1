/*
 * Decides which MultiUserChest copy to run from a predicate over loaded plugin ids, and checks a
 * native binary inventory payload before a transfer uses it. The codec's three entry points share
 * ValidateCore: Validate and Decode start at offset zero and require the payload to end exactly
 * after the last item, while ValidatePrefix starts at a given offset and returns how many bytes
 * the inventory used. ValidateCore reads through a private little-endian Cursor and checks every
 * item's layout and canonical encoding first. It then asks the currentPrefab callback for each
 * item's limits, and only after that, for Decode, cuts per-item identity bytes into
 * NativeTransferRecord objects.
 */
using System.Text;
namespace PRILERO.Core.Transfers;

public static class MultiUserChestCopies
{
    public const string StandaloneGuid = "com.examplemodderone.valheim.MultiUserChest";
    public const string AzuGuid = "ExampleModderTwo.AzuAutoStore";
    public static readonly string[] Conflicting = ["org.bepinex.plugins.valheim.quick_stack",
        "examplemodderthree.SimpleSort", "examplemodderthree.QuickStore"];
    /// <summary>
    /// Order matters: a loaded standalone copy wins even when a conflicting plugin is also loaded.
    /// Otherwise any one id in Conflicting yields None before the AzuAutoStore check, and Prilero
    /// is chosen only when none of the listed ids is loaded. The predicate may be called up to five
    /// times.
    /// </summary>
    public static MultiUserChestCopy Choose(Func<string, bool> loaded)
    {
        if (loaded is null) throw new ArgumentNullException(nameof(loaded));
        if (loaded(StandaloneGuid)) return MultiUserChestCopy.Standalone;
        if (Conflicting.Any(loaded)) return MultiUserChestCopy.None;
        return loaded(AzuGuid) ? MultiUserChestCopy.AzuAutoStore : MultiUserChestCopy.Prilero;
    }
}

/// <summary>
/// Holds the limits the current registered prefab allows. ValidateCore refuses an item when
/// MaximumStack or MaximumQuality is outside 1 to 65535 or Variants is negative; this class itself
/// checks nothing.
/// </summary>
public sealed class NativeTransferPrefabLimits
{
    public int MaximumStack { get; }
    public int MaximumQuality { get; }
    public int Variants { get; }
    public NativeTransferPrefabLimits(int maximumStack, int maximumQuality, int variants)
    { MaximumStack = maximumStack; MaximumQuality = maximumQuality; Variants = variants; }
}

/// <summary>
/// One decoded item: its cell, its stack size and the item's bytes with position and stack count
/// removed. Two stacks of the same item in different cells or of different sizes therefore compare
/// equal by identity.
/// </summary>
public sealed class NativeTransferRecord
{
    private readonly byte[] identity;
    public int X { get; }
    public int Y { get; }
    public int Stack { get; }
    internal NativeTransferRecord(int x, int y, int stack, byte[] identity)
    { X = x; Y = y; Stack = stack; this.identity = identity; }
    /// <summary>
    /// Returns a copy so callers cannot alter the stored identity bytes.
    /// </summary>
    public byte[] CopyIdentity() => (byte[])identity.Clone();
    /// <summary>
    /// Compares byte for byte; a null other is never equal.
    /// </summary>
    public bool SameIdentity(NativeTransferRecord? other) =>
        other is not null && identity.SequenceEqual(other.identity);
}

public static class NativeTransferInventoryCodec
{
    /// <summary>
    /// Upper bound of 1 MiB: Validate and Decode refuse longer payloads outright, and ValidateCore
    /// never reads more than this many bytes past its start offset.
    /// </summary>
    public const int MaximumBytes = 1024 * 1024;
    public static void Validate(byte[] payload, int width, int height,
        Func<int, NativeTransferPrefabLimits?> currentPrefab)
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));
        if (payload.Length > MaximumBytes) throw new InvalidDataException("Unsupported bounded native inventory.");
        ValidateCore(payload, 0, width, height, currentPrefab, true, null);
    }
    public static IReadOnlyList<NativeTransferRecord> Decode(byte[] payload, int width, int height,
        Func<int, NativeTransferPrefabLimits?> currentPrefab)
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));
        if (payload.Length > MaximumBytes) throw new InvalidDataException("Unsupported bounded native inventory.");
        var decoded = new List<NativeTransferRecord>();
        ValidateCore(payload, 0, width, height, currentPrefab, true, decoded);
        return decoded.AsReadOnly();
    }
    /// <summary>
    /// Validates an inventory embedded at offset inside a larger buffer and allows bytes after it.
    /// It returns the number of bytes the inventory occupied, so a caller can continue reading at
    /// offset plus the result.
    /// </summary>
    public static int ValidatePrefix(byte[] payload, int offset, int width, int height,
        Func<int, NativeTransferPrefabLimits?> currentPrefab) =>
        ValidateCore(payload, offset, width, height, currentPrefab, false, null);

    /// <summary>
    /// Strict UTF-8 without a byte-order mark that throws on invalid bytes; Cursor.Text turns that
    /// into InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static int ValidateCore(byte[] payload, int start, int width, int height,
        Func<int, NativeTransferPrefabLimits?> currentPrefab, bool requireEnd,
        List<NativeTransferRecord>? decoded)
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));
        if (currentPrefab is null) throw new ArgumentNullException(nameof(currentPrefab));
        // Grids are 1 to 256 cells per side. A start equal to payload.Length passes here but fails
        // at the first read as truncated.
        if (start < 0 || start > payload.Length || width < 1 || height < 1 || width > 256 || height > 256)
            throw new InvalidDataException("Unsupported bounded native inventory.");
        // The long addition keeps start plus 1 MiB from overflowing; the cursor's end is the
        // smaller of the buffer end and that bound.
        var c = new Cursor(payload, start, (int)Math.Min(payload.Length, start + (long)MaximumBytes));
        // The payload must begin with the 32-bit little-endian value 110; any other value is
        // refused as an unknown format.
        if (c.Int() != 110) throw new InvalidDataException("Unknown native inventory format.");
        int count = c.UShort();
        // Each item needs its own cell, so more items than width times height cannot be valid; a 4
        // by 2 grid allows at most 8.
        if (count > width * height) throw new InvalidDataException("Unsupported native item count.");
        var cells = new HashSet<int>();
        // rows feeds the prefab check, which runs only after the whole payload parses. slices
        // keeps each item's byte range and stack field offset for building identities.
        var rows = new List<(int Identifier, int Stack, int Quality, int Variant)>(count);
        var slices = new List<(int Start, int End, int X, int Y, int Stack, int StackOffset)>(count);
        for (int n = 0; n < count; n++)
        {
            // Offsets within an item that are used later: durability is bytes 0 to 3, x is 4, y is
            // 5, slot is 6 and flags is 7.
            int itemStart = c.Offset;
            int durabilityBits = c.Int();
            // The value must survive float scaling by 0.01 and back by 100. For example, 100 gives
            // 1.0 and then 100 and passes, while 16777217 is first rounded to 16777216 as a float
            // and is refused. Negative values are refused too.
            float durability = durabilityBits * 0.01f * 100f;
            if (durabilityBits < 0 || durability > int.MaxValue || (int)durability != durabilityBits)
                throw new InvalidDataException("Native durability would normalize.");
            byte x = c.Byte(), y = c.Byte(), slot = c.Byte();
            if (x >= width || y >= height || !cells.Add(y * width + x))
                throw new InvalidDataException("Invalid or duplicate native item cell.");
            // Flag values 4, 8 and 16 mark the optional quality, stack and variant fields, which
            // default to 1, 1 and 0 when absent; stackOffset stays -1 when the stack field is
            // absent.
            byte flags = c.Byte();
            int quality = (flags & 4) == 0 ? 1 : c.UShort();
            int stackOffset = (flags & 8) == 0 ? -1 : c.Offset;
            int stack = (flags & 8) == 0 ? 1 : c.UShort();
            int variant = (flags & 16) == 0 ? 0 : c.Int();
            if (stack < 1 || quality < 1 || variant < 0)
                throw new InvalidDataException("Invalid native item scalar.");
            // An optional field may be present only when it differs from its default, so each item
            // has a single encoding; flag 8 with a stored stack of 1 is refused.
            if (((flags & 4) != 0 && quality == 1) || ((flags & 8) != 0 && stack == 1) ||
                ((flags & 16) != 0 && variant == 0))
                throw new InvalidDataException("Noncanonical native scalar flags.");
            // Flag 32 adds a 64-bit value that must be nonzero, followed by a text of at most 16
            // KiB that is checked but not kept.
            if ((flags & 32) != 0)
            {
                if (c.Long() == 0) throw new InvalidDataException("Noncanonical native crafter flag.");
                c.Text(16 * 1024, false);
            }
            // Flag 64 and a nonzero 32-bit identifier are mandatory; the identifier is what
            // currentPrefab is later asked about.
            if ((flags & 64) == 0) throw new InvalidDataException("Native item lacks prefab identity.");
            int identifier = c.Int();
            if (identifier == 0) throw new InvalidDataException("Native item has no registered identity.");
            // Flag 128 adds 1 to 2048 key and value text pairs. Keys, up to 16 KiB, must be
            // distinct under ordinal comparison; values, up to 64 KiB, are only checked.
            if ((flags & 128) != 0)
            {
                int metadata = c.NumItems();
                if (metadata < 1 || metadata > 2048) throw new InvalidDataException("Unsupported native metadata count.");
                var keys = new HashSet<string>(StringComparer.Ordinal);
                for (int m = 0; m < metadata; m++)
                {
                    if (!keys.Add(c.Text(16 * 1024, true))) throw new InvalidDataException("Duplicate native metadata key.");
                    c.Text(64 * 1024, false);
                }
            }
            // Each item ends with a byte in which only bit value 1 may be set.
            if ((c.Byte() & ~1) != 0) throw new InvalidDataException("Unknown native cheat flags.");
            rows.Add((identifier, stack, quality, variant));
            slices.Add((itemStart, c.Offset, x, y, stack, stackOffset));
        }
        // Validate and Decode refuse any bytes left after the last item; ValidatePrefix allows
        // them.
        if (requireEnd && c.Offset != payload.Length)
            throw new InvalidDataException("Trailing native inventory data.");
        // Runs only after every item has parsed, so a malformed payload never reaches the
        // callback. An unknown identifier (null) or limits outside 1 to 65535 refuse the whole
        // payload. Variant 0 is accepted even when Variants is 0, while variant 3 needs Variants
        // of at least 4.
        foreach (var row in rows)
        {
            var prefab = currentPrefab(row.Identifier);
            if (prefab == null || prefab.MaximumStack < 1 || prefab.MaximumStack > ushort.MaxValue ||
                prefab.MaximumQuality < 1 || prefab.MaximumQuality > ushort.MaxValue ||
                prefab.Variants < 0 || row.Stack > prefab.MaximumStack ||
                row.Quality > prefab.MaximumQuality || (row.Variant != 0 && row.Variant >= prefab.Variants))
                throw new InvalidDataException("Native item is not supported by its current registered prefab.");
        }
        if (decoded is not null)
        {
            foreach (var s in slices)
            {
                // Copies the item's bytes but drops x and y at offsets 4 and 5 and the two stack
                // bytes, and clears flag 8 at offset 7. A stack of 1 and a stack of 20 of the same
                // item thus yield the same identity. The slot byte and all other fields are kept.
                var identity = new List<byte>(s.End - s.Start);
                for (int i = s.Start; i < s.End; i++)
                {
                    int r = i - s.Start;
                    if (r == 4 || r == 5) continue;
                    if (s.StackOffset >= 0 && (i == s.StackOffset || i == s.StackOffset + 1)) continue;
                    identity.Add(r == 7 ? unchecked((byte)(payload[i] & ~8)) : payload[i]);
                }
                decoded.Add(new NativeTransferRecord(s.X, s.Y, s.Stack, identity.ToArray()));
            }
        }
        // Returns the bytes consumed from start, for example 6 for an empty inventory (4-byte
        // header plus 2-byte count).
        return c.Offset - start;
    }

    /// <summary>
    /// Forward-only reader over bytes between a start and an end bound. Every read checks the
    /// remaining length and throws InvalidDataException as truncated instead of reading past end.
    /// </summary>
    private sealed class Cursor
    {
        private readonly byte[] bytes;
        private int offset;
        private readonly int end;
        internal Cursor(byte[] bytes, int start, int end)
        { this.bytes = bytes; offset = start; this.end = end; }
        internal int Offset => offset;
        private void Require(int count)
        { if (count < 0 || count > end - offset) throw new InvalidDataException("Truncated native inventory."); }
        internal byte Byte() { Require(1); return bytes[offset++]; }
        /// <summary>
        /// Little-endian: bytes 0x34 0x12 give 0x1234. Operands are evaluated left to right, so the
        /// first byte read is the low byte.
        /// </summary>
        internal int UShort() => Byte() | Byte() << 8;
        internal int Int() => Byte() | Byte() << 8 | Byte() << 16 | Byte() << 24;
        /// <summary>
        /// The low 32 bits are taken unsigned so a set sign bit in the low half does not spread
        /// into the high half.
        /// </summary>
        internal long Long() => (uint)Int() | ((long)Int() << 32);
        /// <summary>
        /// One byte covers 0 to 127. Otherwise the first byte's low 7 bits are the high part of a
        /// two-byte value, so 0x81 0x00 is 256. Two-byte forms below 128 are refused so each count
        /// has one encoding.
        /// </summary>
        internal int NumItems()
        {
            byte first = Byte();
            if (first < 128) return first;
            int value = ((first & 127) << 8) | Byte();
            if (value < 128) throw new InvalidDataException("Noncanonical native metadata count.");
            return value;
        }
        /// <summary>
        /// Reads a length in 7-bit groups, low group first, where a set high bit means more
        /// follows; at most five bytes, and the fifth may use only its low 3 bits. A final zero
        /// byte after a continuation, such as 0x80 0x00, is refused. The text must fit maximum and
        /// the remaining bytes and be valid UTF-8. The string is built only when retain is true;
        /// otherwise null is returned.
        /// </summary>
        internal string? Text(int maximum, bool retain)
        {
            uint length = 0; int shift = 0;
            while (true)
            {
                byte b = Byte();
                if (shift == 28 && (b & 248) != 0) throw new InvalidDataException("Native text length overflow.");
                length |= (uint)(b & 127) << shift;
                if ((b & 128) == 0)
                {
                    if (shift != 0 && b == 0) throw new InvalidDataException("Noncanonical native text length.");
                    break;
                }
                shift += 7;
                if (shift > 28) throw new InvalidDataException("Native text length overflow.");
            }
            if (length > maximum) throw new InvalidDataException("Native text exceeds bound.");
            Require((int)length);
            try
            {
                // Counting characters decodes the bytes, which throws on invalid UTF-8 even when
                // the text is not kept; offset advances only after that succeeds.
                Utf8.GetCharCount(bytes, offset, (int)length);
                string? text = retain ? Utf8.GetString(bytes, offset, (int)length) : null;
                offset += (int)length;
                return text;
            }
            catch (DecoderFallbackException)
            { throw new InvalidDataException("Malformed native UTF-8."); }
        }
    }
}
