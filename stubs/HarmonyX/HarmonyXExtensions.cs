// Stand-in for HarmonyX's Harmony.PatchAll(Type) and Harmony.UnpatchSelf(), written from the plug-in's calls:
// extensions handing on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches one [HarmonyPatch] class declares.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch made under this instance's id, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
