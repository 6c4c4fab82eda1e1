using System;
using System.Collections.Generic;

namespace PRILERO.Core.Templates
{
    /// <summary>Exact-ID admin-list matching for the template library. Pure: the host feeds the
    /// admin list as the server stores it — dedicated and listen servers store the Steam ID, loopback stores
    /// the platform ID — and the grantee's two identity forms computed with the
    /// same node classification TownChests' GuardTracker.Allowed already uses.
    /// Name matching is impossible in the shipped artifact: ent_get returns the inventory holder's NetworkId,
    /// never names; that is the standing decision. The byte-pinned fr text
    /// lives in yav-i18n.js; the stdlib refusal wordings (en only) are host-owned.
    /// </summary>
    public static class AdminListMatch
    {
        /// <summary>True when any entry equals an identity form computed on this node — a platform ID on
        /// Steam nodes (the same form GetClientPlatformId yields on loopback) or a Steam ID on loopback.
        /// An entry that is itself well-formed still matches on its own comparison, so the stored form is
        /// whichever the admin provided. Comparison is ordinal and exact: no match is no access.</summary>
        public static bool Contains(IReadOnlyCollection<string> adminList, string platformId, string bareId, bool steam)
        {
            // A null or empty list grants no access.
            if (adminList == null || adminList.Count == 0) { return false; }
            foreach (var entry in adminList)
            {
                // Entries are trimmed, but comparison stays ordinal and case-sensitive. Null or
                // blank entries are skipped.
                var candidate = entry?.Trim();
                if (string.IsNullOrEmpty(candidate)) { continue; }
                // The platform ID is compared on every node.
                if (!string.IsNullOrEmpty(platformId) && string.Equals(candidate, platformId, StringComparison.Ordinal))
                {
                    return true;
                }
                // The bare ID counts only on Steam nodes.
                if (steam && !string.IsNullOrEmpty(bareId) && string.Equals(candidate, bareId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
