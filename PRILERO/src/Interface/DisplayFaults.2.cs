using System.Collections.Generic;

namespace PRILERO.Interface;

/// <summary>
/// What has been turned off for this session, so the panel can say so where the
/// player sees it, not only in the log.
///
/// The strings below say exactly what is switched off.
/// </summary>
internal static class DisplayFaults
{
    private static readonly List<string> off = [];

    /// <summary>
    /// These texts are shown to the player as they stand, so each has to name exactly what was
    /// switched off.
    /// </summary>
    internal const string Where = "\"where it would go\" in item tooltips";
    internal const string Search = "the panel's search";
    internal const string Categories = "categories in item tooltips";
    internal const string Labels = "chest hover labels";
    internal const string Results = "the result panel (results still show as a message)";

    internal static IReadOnlyList<string> Off => off;

    internal static void Add(string part)
    {
        // A repeated report is ignored, so each part appears once however often it fails.
        if (!off.Contains(part)) off.Add(part);
    }
}
