/*
 * After the game database refreshes its registers, invalidates the plugin's loaded catalog, but
 * only for the live singleton instance.
 */
using HarmonyLib;

namespace PRILERO.Catalog;
internal static class CatalogRegistryPatches
{
    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    [HarmonyPostfix]
    private static void Registered(ObjectDB __instance)
    {
        if (ReferenceEquals(ObjectDB.instance, __instance))
            Plugin.Instance?.InvalidateLoadedCatalog();
    }
}
