using System;
using System.Buffers;
using System.IO;
using System.Text;

namespace PRILERO.Networking;

// The 256 KiB cap is enforced while reading: a rented buffer one byte longer than the cap reports
// overflow rather than allocating the stream length or buffering an unbounded authored file.
internal static class CategoryPolicyFileReader
{
    private const int MaximumBytes = 256 * 1024;

    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public static bool TryRead(Stream stream, out string payload, out string diagnostic)
    {
        payload = "";
        diagnostic = "";
        try
        {
            // Rejects early when the length is known. The bounded read below still catches a file
            // that grows while being read.
            if (stream.Length > MaximumBytes)
                throw new InvalidDataException("Category file exceeds 256 KiB.");
            // With the cap at 262144, up to 262145 bytes are read; getting all 262145 proves the
            // file is over the cap.
            var capacity = MaximumBytes + 1;
            var rented = ArrayPool<byte>.Shared.Rent(capacity);
            try
            {
                var read = 0;
                while (read < capacity)
                {
                    var chunk = stream.Read(rented, read, capacity - read);
                    if (chunk <= 0)
                        break;
                    read += chunk;
                }
                if (read > MaximumBytes)
                    throw new InvalidDataException("Category file exceeds 256 KiB.");
                // The strict decoder throws on malformed input; a leading BOM is trimmed.
                payload = StrictUtf8.GetString(rented, 0, read).TrimStart('\uFEFF');
            }
            finally
            {
                // The pooled array may be longer than requested; only the first read bytes were
                // decoded.
                ArrayPool<byte>.Shared.Return(rented);
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or DecoderFallbackException or InvalidDataException)
        {
            diagnostic = e.Message;
            return false;
        }
    }
}
