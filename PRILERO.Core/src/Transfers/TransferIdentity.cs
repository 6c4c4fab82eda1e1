/*
 * Checks text fields and hashes transfer data with a size bound. Hash runs a writer callback into
 * a memory stream that throws once more than maximumBytes would be written, then returns the
 * SHA-256 digest as 64 lowercase hex characters.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PRILERO.Core.Transfers
{
    internal static class TransferCanonical
    {
        /// <summary>
        /// Writes no BOM, and invalid UTF-16 such as a lone surrogate throws when counted instead
        /// of being replaced.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        internal static string Text(string value, int maximumBytes, bool empty = false)
        {
            // The character-length test is a cheap first bound, since each char encodes to at
            // least one UTF-8 byte.
            if (value == null || (!empty && value.Length == 0) || value.Length > maximumBytes || Utf8.GetByteCount(value) > maximumBytes) { throw new ArgumentException("Invalid or oversized transfer text."); }
            return value;
        }
        internal static string Hash(Action<BinaryWriter> write, int maximumBytes = 1048576)
        {
            using (var stream = new BoundedTransferStream(maximumBytes))
            {
                // The writer leaves the stream open, and disposing it flushes, so ToArray sees
                // every byte.
                using (var writer = new BinaryWriter(stream, Utf8, true)) { write(writer); }
                using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "").ToLowerInvariant(); }
            }
        }
    }

    internal sealed class BoundedTransferStream : MemoryStream
    {
        private readonly int maximum;
        internal BoundedTransferStream(int maximum) { this.maximum = maximum; }
        private void Check(int count)
        {
            // Comparing against maximum - count avoids overflow in Position + count; with maximum
            // 10 and Position 8, a 3-byte write throws.
            if (count < 0 || Position > maximum - count) { throw new InvalidDataException("Transfer data bound exceeded."); }
        }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        public override void WriteByte(byte value) { Check(1); base.WriteByte(value); }
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override void SetLength(long value)
        {
            if (value < 0L || value > maximum) { throw new InvalidDataException("Transfer data bound exceeded."); }
            base.SetLength(value);
        }
    }
}
