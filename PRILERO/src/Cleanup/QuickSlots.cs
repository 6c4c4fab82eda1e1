using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace PRILERO.Cleanup
{
    // AzuExtendedPlayerInventory stores quick-slot membership on each item's save data rather than in a Unity
    // component or a well-known Inventory slot. Cleanup uses its public API when present and otherwise protects
    // every row below Valheim's own four.
    internal static class QuickSlots
    {
        /// <summary>
        /// Compared against BepInEx's loaded-plugin table; without that plugin no quick-slot
        /// protection is applied at all.
        /// </summary>
        private const string Guid = "Azumatt.AzuExtendedPlayerInventory";

        private static Func<List<ItemDrop.ItemData>> read;
        private static bool bound;

        // Reads membership and the slot offsets of protected backing-inventory rows.
        internal static (HashSet<ItemDrop.ItemData> Stacks, IEnumerable<int> Offsets) Items(Inventory inventory, ManualLogSource log = null)
        {
            var none = (new HashSet<ItemDrop.ItemData>(), Enumerable.Empty<int>());
            if (!Chainloader.PluginInfos.ContainsKey(Guid))
                return none;

            if (!bound)
            {
                // Set before the lookup so a missing or mismatched API is searched only once per
                // process, not on every stash.
                bound = true;
                MethodInfo method =
                    new[] { "AzuEPI.API", "AzuExtendedPlayerInventory.API" }
                        .Select(AccessTools.TypeByName)
                        .Where(x => x != null)
                        .Select(x => AccessTools.DeclaredMethod(x, "GetQuickSlotsItems", Type.EmptyTypes))
                        .FirstOrDefault(x => x != null && x.IsStatic && x.ReturnType == typeof(List<ItemDrop.ItemData>));

                // Only a static, parameterless method returning exactly List<ItemDrop.ItemData> is
                // bound; any other shape leaves read null and takes the row fallback.
                if (method != null)
                    read = (Func<List<ItemDrop.ItemData>>)Delegate.CreateDelegate(typeof(Func<List<ItemDrop.ItemData>>), method);
            }

            string what;
            try
            {
                List<ItemDrop.ItemData> items = read?.Invoke();
                if (items != null)
                    return (new HashSet<ItemDrop.ItemData>(items), Enumerable.Empty<int>());
                what = read == null ? "API.GetQuickSlotsItems() not found or of another shape" : "API.GetQuickSlotsItems() returned no list";
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Once cleared, later calls skip the API and always use the row fallback for the
                // rest of the session.
                read = null; // present but broken – fall through to the row fallback
                Exception actual = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                what = "API.GetQuickSlotsItems() threw " + actual.GetType().Name + ": " + actual.Message;
            }

            // Keyed on the text before the first colon, so repeated throws of one exception type
            // log once even when their messages differ.
            if (Reported.Add(what.Split(':')[0]))
                log?.LogWarning("AzuExtendedPlayerInventory's quick slots could not be read (" + what + "); stashing leaves every row below the fourth in place.");

            // Offsets start after four full rows; for a width of 8 and height of 6 this yields
            // slots 32 through 47, and a height of four or less yields no offsets.
            int width = inventory.GetWidth();
            return (new HashSet<ItemDrop.ItemData>(),
                Enumerable.Range(4 * width, Math.Max(0, inventory.GetHeight() - 4) * width));
        }

        // One line per failing shape.
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);
    }
}
