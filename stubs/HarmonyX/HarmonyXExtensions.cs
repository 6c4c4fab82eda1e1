// Stand-in for HarmonyX's Harmony.PatchAll(Type) and Harmony.UnpatchSelf(), written from the plug-in's calls:
// extensions handing on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches one [HarmonyPatch] class declares.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch made under this instance's id, and no other, even where another id patched a
        /// method with the same patch method (Lib.Harmony's UnpatchAll(id) removes by patch method).</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            foreach (var original in Harmony.GetAllPatchedMethods().ToList())
                if (Harmony.GetPatchInfo(original)?.Owners.Contains(harmony.Id) == true)
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
        }
    }
}
