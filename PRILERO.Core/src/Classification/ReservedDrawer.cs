using System;

namespace PRILERO.Core.Classification
{
    /// <summary>A reserved kg drawer can accept matching candidates before CanItemBeStored.</summary>
    public static class ReservedDrawer
    {
        /// <summary>
        /// Null or empty on either side never matches, so an unassigned drawer wants nothing.
        /// </summary>
        public static bool Wants(string assignedItem, string itemPrefab) =>
            !string.IsNullOrEmpty(assignedItem) && !string.IsNullOrEmpty(itemPrefab) &&
            StringComparer.Ordinal.Equals(assignedItem, itemPrefab);
    }
}
