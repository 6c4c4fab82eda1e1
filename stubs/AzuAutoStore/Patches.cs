// Stand-in for AzuAutoStore's container patch, written from the plug-in's calls: every chest that wakes is registered,
// and the ZDO key of a chest's "storing paused" flag.
using AzuAutoStore.Util;
using HarmonyLib;

namespace AzuAutoStore.Patches
{
    [HarmonyPatch(typeof(Container), "Awake")]
    public static class ContainerAwakePatch
    {
        public static int storingPausedHash = "storingPaused".GetStableHashCode();

        private static void Postfix(Container __instance) => Boxes.Containers.Add(__instance);
    }
}
