/*
 * Sends a version-check message with the mod's name followed by its minimum and current versions.
 * It sends only from a client and only when the mod is not marked required; otherwise it returns
 * false and sends nothing. Each string is written with BinaryWriter's length prefix in UTF-8.
 */
namespace PRILERO.Networking;

internal static class ServerSyncVersionAdvertisement
{
    public static bool TrySend(bool isServer, bool modRequired, string currentVersion,
                               string minimumVersion, System.Action<string, byte[]> send)
    {
        if (isServer || modRequired) return false;
        using (var stream = new System.IO.MemoryStream())
        {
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
}
