/*
 * Reads a category policy file from a stream into a string, capped at 256 KiB and decoded as
 * strict UTF-8, and reports an I/O, access, decoding or size failure as a false result carrying
 * the exception message instead of throwing.
 */
using System;
using System.Buffers;
using System.IO;
using System.Text;

namespace PRILERO.Networking;

internal static class CategoryPolicyFileReader
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
    public static bool TryRead(Stream stream, out string payload, out string diagnostic)
    {
        payload = ""; diagnostic = "";
        try
        {
            if (stream.Length > 256 * 1024)
                throw new InvalidDataException("Category file exceeds 256 KiB.");
            // Reads up to one byte past the cap, so a file that grew after the Length check is
            // still caught: 262145 bytes read means it is too large.
            var limit = 256 * 1024 + 1;
            var buffer = ArrayPool<byte>.Shared.Rent(limit);
            try
            {
                var count = 0;
                while (count < limit)
                {
                    var read = stream.Read(buffer, count, limit - count);
                    if (read == 0) break;
                    count += read;
                }
                if (count > 256 * 1024) throw new InvalidDataException("Category file exceeds 256 KiB.");
                // Drops a leading byte-order mark, which GetString keeps; invalid byte sequences
                // make the strict decoder throw DecoderFallbackException.
                payload = StrictUtf8.GetString(buffer, 0, count).TrimStart('\uFEFF');
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer, false);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or DecoderFallbackException or InvalidDataException)
        {
            diagnostic = ex.Message;
            return false;
        }
    }
}
