// Stand-in for Jotunn's plug-in class Jotunn.Main, written from the plug-in's calls: its GUID, and the BepInEx
// plug-in the start loads (Chainloader.Load(typeof(Jotunn.Main))) so the plug-in finds Jotunn and its types. When it
// wakes it hooks the game's ObjectDB and ZNetScene, so the items mods add through ItemManager reach the game.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.2";

        private Harmony? harmony;

        private void Awake()
        {
            harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(ItemManager), nameof(ItemManager.RegisterItems)));
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(ItemManager), nameof(ItemManager.RegisterPrefabs)));
        }

        private void OnDestroy() => harmony?.UnpatchAll(ModGuid);
    }
}
