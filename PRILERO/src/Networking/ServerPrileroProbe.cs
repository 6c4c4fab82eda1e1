using System;
using System.Collections;
using System.Reflection;
using ServerSync;

namespace PRILERO.Networking;

/// <summary>
/// Reads the multiplayer peers' version replies that ServerSync keeps in private.
/// Every read goes by name through reflection, so a renamed field reads as "cannot
/// check" rather than as a wrong answer.
/// </summary>
internal static class ServerPrileroProbe
{
    // The peers' replies as ServerSync keeps them, and as the notices say them.
    private static readonly FieldInfo Checks = typeof(VersionCheck).GetField(
        "versionChecks", BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>
    /// This read-out is kept per entry, so it is read from each VersionCheck found in the list.
    /// </summary>
    private static readonly FieldInfo Received = typeof(VersionCheck).GetField(
        "ReceivedCurrentVersion", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Whether ServerSync still keeps the replies in the shape this knows: the
    /// list, and one line's read-out.</summary>
    internal static bool Supported
    {
        get
        {
            return Checks != null
                && typeof(IEnumerable).IsAssignableFrom(Checks.FieldType)
                && Received != null && Received.FieldType == typeof(string);
        }
    }

    /// <summary>Whether the line for this mod has arrived, when there is one at all. The
    /// result is only meaningful when this returns true.</summary>
    internal static bool TryVersionReceived(out bool received)
    {
        received = false;
        // Without the expected list and field, the answer is "cannot check" rather than a guess,
        // so callers must not read a false here as "not received".
        if (!Supported) return false;
        try
        {
            // The list is static, so it is read with a null target; anything other than a sequence
            // counts as not checked.
            if (!(Checks.GetValue(null) is IEnumerable all)) return false;
            foreach (object one in all)
            {
                // Only the first entry with this exact name counts; later ones with the same name
                // are never looked at.
                if (one is VersionCheck mine && mine.Name == "com.prisaro.prilero")
                {
                    // A null read-out means the reply for this line has not arrived, while any
                    // string, even an empty one, counts as arrived.
                    received = Received.GetValue(mine) != null;
                    return true;
                }
            }
        }
        catch (Exception error)
            when (error is TargetException || error is FieldAccessException
                || error is InvalidOperationException)
        {
            // A failed read is reported as not checked.
        }
        // Reached both when no line for this mod exists and when a read failed, so the two cannot
        // be told apart.
        return false;
    }
}
