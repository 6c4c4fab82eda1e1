/*
 * After ObjectDB.UpdateRegisters runs on the live database instance, the plugin, if present,
 * invalidates its loaded catalog.
 */
using HarmonyLib;

namespace PRILERO.Catalog;

internal static class CatalogRegistryPatches
{
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
    [HarmonyPostfix]
    private static void Registered(ObjectDB __instance)
    {
        if (ReferenceEquals(ObjectDB.instance, __instance))
            Plugin.Instance?.InvalidateLoadedCatalog();
    }
}
