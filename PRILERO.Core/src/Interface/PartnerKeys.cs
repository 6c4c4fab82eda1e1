/*
 * Keys match only when ours is non-empty, not "None", and ordinally equal to theirs.
 */
using System;

namespace PRILERO.Core.Interface;

public static class PartnerKeys
{
    public static bool SameMainKey(string? ours, string? theirs)
    {
        return !string.IsNullOrEmpty(ours) && ours != "None" && string.Equals(ours, theirs, StringComparison.Ordinal);
    }
}
