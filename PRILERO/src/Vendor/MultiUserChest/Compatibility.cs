/*
 * Expands an inventory into the list of inventories it stands for, so callers can treat a
 * composite inventory and a plain one alike.
 */
using System.Collections.Generic;

namespace PRILERO.Vendor.MultiUserChest
{
    internal static class Compatibility
    {
        /// <summary>
        /// ExtendedInventory support using Reflection
        /// </summary>
        private static bool IsExtendedInventory(this Inventory inventory, out List<Inventory> inventories)
        {
            if (ReflectionHelper.IsType(inventory, "ExtendedInventory") && ReflectionHelper.HasField(inventory, "_inventories"))
            {
                inventories = ReflectionHelper.GetField<List<Inventory>>(inventory, "_inventories");
                return true;
            }

            inventories = null;
            return false;
        }

        /// <summary>
        /// A plain inventory yields a new one-element list holding itself, while a composite one
        /// yields the _inventories list read by reflection.
        /// </summary>
        public static List<Inventory> GetInventories(this Inventory inventory)
        {
            if (IsExtendedInventory(inventory, out List<Inventory> inventories)) return inventories;
            return new List<Inventory>() { inventory };
        }
    }
}
