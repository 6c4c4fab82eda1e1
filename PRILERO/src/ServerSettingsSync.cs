/*
 * Hooks two library calls with Harmony. A prefix on ConfigSync's sync RPC handler sends PRILERO
 * client updates on a managed server to the plugin's CaptureSettingsUpdate, and the handler runs
 * only when that returns a state. A postfix then passes the state and the handler's result to
 * CompleteSettingsUpdate. A high-priority prefix on ConfigEntryBase.GetSerializedValue returns the
 * plugin's locally kept text in place of normal serialization whenever TrySerializeLocalShared
 * supplies one.
 */
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;

namespace PRILERO
{
    [HarmonyPatch(typeof(ConfigSync), "HandleConfigSyncRPC")]
    internal static class ServerSettingsAcceptedPatch
    {
        [HarmonyPrefix]
        private static bool Before(ConfigSync __instance, long sender, ZPackage package, bool clientUpdate,
            out long? __state)
        {
            // The postfix reads __state even when this prefix returns early, so it must start as
            // null.
            __state = null;
            // Only PRILERO client updates on a managed server are intercepted; everything else runs
            // unchanged.
            if (__instance.Name != "com.prisaro.prilero" || !clientUpdate
                || Plugin.Instance?.IsManagedServer != true)
            {
                return true;
            }

            __state = Plugin.Instance.CaptureSettingsUpdate(sender, package);
            // A null capture returns false, which skips the library's handler for this update.
            return __state != null;
        }

        [HarmonyPostfix]
        private static void After(ConfigSync __instance, bool __result, long? __state)
        {
            if (__instance.Name == "com.prisaro.prilero")
            {
                // Runs for every PRILERO sync call, so CompleteSettingsUpdate receives a null state
                // when nothing was captured.
                Plugin.Instance?.CompleteSettingsUpdate(__state, __result);
            }
        }
    }

    [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue))]
    internal static class LocalSharedSettingsSavePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool PreserveLocal(ConfigEntryBase __instance, ref string __result)
        {
            var plugin = Plugin.Instance;
            // With no plugin, or when the plugin declines the entry, the entry's usual serialized
            // value is produced.
            if (plugin == null || !plugin.TrySerializeLocalShared(__instance, out var localValue))
            {
                return true;
            }

            __result = localValue;
            // Returning false skips the original method, so the substituted text is what gets
            // saved.
            return false;
        }
    }
}
