using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PRILERO.Core.Interface;

/// <summary>Texts shown while an item highlight is on.</summary>
public static class HighlightText
{
    public const int MaximumListed = 12;

    /// <summary>Status line of the highlight; empty when it is not active.</summary>
    public static string Status(bool active, int found, bool lit, bool scanning, float range, bool several)
        => !active ? "" : found == 0 ? scanning ? "" : $"No chest within {range.ToString("0", CultureInfo.InvariantCulture)} m takes {(several ? "these items." : "this.")}" : $"{(lit ? "Lit up " : "Found ")}{found.ToString(CultureInfo.InvariantCulture)} chest{(found == 1 ? "" : "s")}";

    /// <summary>Tooltip title and body listing the chests that take an item, or null when there are none.</summary>
    public static (string, string)? Tooltip(string? subject, IReadOnlyList<string> chests)
    {
        if (chests == null) throw new ArgumentNullException(nameof(chests));
        if (chests.Count == 0) return null;
        // Only the first twelve chests are listed; with 15 chests the body ends with "… and 3
        // more".
        return ((string.IsNullOrEmpty(subject) ? "Chests that take it" : "Chests that take " + subject),
            string.Join("\n", chests.Take(MaximumListed)) + (chests.Count > MaximumListed ? "\n… and " + (chests.Count - MaximumListed) + " more" : ""));
    }
}
