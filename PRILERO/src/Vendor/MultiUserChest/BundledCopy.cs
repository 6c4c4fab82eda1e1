using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace PRILERO.Vendor.MultiUserChest {
  /// PRILERO's copy of MultiUserChest. Its patches are applied on request, not by a bulk
  /// PatchAll.
  internal static class BundledCopy {
    public const string HarmonyId = "com.prisaro.prilero.multiuserchest";

    private static Harmony harmony;

    public static bool Active => harmony != null;

    /// Idempotent.
    public static void Activate(ManualLogSource logger) {
      // A non-null harmony means patching already ran, so a second call does nothing.
      if (harmony != null) {
        return;
      }
      Log.Init(logger);
      harmony = new Harmony(HarmonyId);
      try {
        // Only classes in this namespace or below that declare [HarmonyPatch] themselves
        // (inherited attributes are ignored). ItemDrawerCompat goes through the separate PatchAll
        // below.
        foreach (var type in typeof(BundledCopy).Assembly.GetTypes()
                     .Where(IsAnnotatedPatchClass)) {
          harmony.CreateClassProcessor(type).Patch();
        }
        // The ItemDrawers compatibility is patched only when that mod is loaded.
        if (Chainloader.PluginInfos.ContainsKey("mkz.itemdrawers")) {
          harmony.PatchAll(typeof(ItemDrawerCompat));
        }
      } catch {
        // A half-run class processor leaves earlier classes patched: undo ours and stay
        // inactive.
        harmony.UnpatchSelf();
        // Cleared before rethrowing so Active reads false and a later Activate tries again from
        // scratch.
        harmony = null;
        throw;
      }
    }

    /// <summary>
    /// An ordinal prefix test, so a sibling namespace such as "…MultiUserChestX" also matches.
    /// </summary>
    private static bool IsAnnotatedPatchClass(System.Type type) =>
      type.Namespace != null
      && type.Namespace.StartsWith(typeof(BundledCopy).Namespace, System.StringComparison.Ordinal)
      && type.IsDefined(typeof(HarmonyPatch), false);

    public static void Deactivate() {
      // Does nothing when never activated. Activate may run again afterwards.
      harmony?.UnpatchSelf();
      harmony = null;
    }
  }
}
