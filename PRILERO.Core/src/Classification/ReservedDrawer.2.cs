/*
 * True only when both names are non-empty and ordinally equal.
 */
using System;
namespace PRILERO.Core.Classification {
    public static class ReservedDrawer {
        public static bool Wants(string assignedItem, string itemPrefab) {
            return !string.IsNullOrEmpty(assignedItem) && !string.IsNullOrEmpty(itemPrefab) && StringComparer.Ordinal.Equals(assignedItem, itemPrefab);
        }
    }
}
