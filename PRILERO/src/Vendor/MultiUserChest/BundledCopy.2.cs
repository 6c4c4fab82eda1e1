using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Logger = BepInEx.Logging.ManualLogSource;

namespace PRILERO.Vendor.MultiUserChest
{
    /// Activation of the inlined copy (PRILERO.Vendor.MultiUserChest): call Activate() from the parent's Awake().
    internal static class BundledCopy
    {
        /// Harmony id of the instance this copy owns.
        public const string HarmonyId = "com.prisaro.prilero.multiuserchest";
        private static Harmony harmony;

        public static bool Active => harmony != null;

        /// Patches every annotated class in this copy's namespace, plus the ItemDrawers
        /// compatibility patches when ItemDrawers is installed.
        public static void Activate(Logger logger)
        {
            // A repeat call does nothing while patches are applied; Deactivate clears the instance
            // so Activate can run again.
            if (harmony != null) return;
            Log.Init(logger);
            harmony = new Harmony(HarmonyId);
            try
            {
                // Only types whose namespace starts with this copy's namespace and that carry a
                // HarmonyPatch attribute of their own are patched.
                foreach (Type type in typeof(BundledCopy).Assembly.GetTypes().Where(IsAnnotatedPatchClass))
                {
                    harmony.CreateClassProcessor(type).Patch();
                }

                // The ItemDrawers patches are applied only when a plugin with this GUID is loaded.
                if (Chainloader.PluginInfos.ContainsKey("mkz.itemdrawers")) harmony.PatchAll(typeof(ItemDrawerCompat));
            }
            catch
            {
                // Undo any partial patching and release the instance before rethrowing.
                harmony.UnpatchSelf();
                harmony = null;
                throw;
            }
        }

        private static bool IsAnnotatedPatchClass(Type type) =>
            type.Namespace != null &&
            type.Namespace.StartsWith(typeof(BundledCopy).Namespace, StringComparison.Ordinal) &&
            type.IsDefined(typeof(HarmonyPatch), inherit: false);

        public static void Deactivate()
        {
            harmony?.UnpatchSelf();
            harmony = null;
        }
    }
}
