// Stand-in for a content mod that adds a chest type taking only some items, written from the plug-in's calls: PRILERO
// finds the chest's piece prefab among the game's registered prefabs and asks Inventory.CanAddItem which items it takes.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FilteringChest
{
    /// <summary>Adds the arrow crate, a piece prefab "ArrowCrate" with a 4 × 2 chest that takes ammunition only. It
    /// registers the prefab with the game's prefab registry (ZNetScene) when that wakes, and its patch makes an
    /// inventory of the crate refuse every other item.</summary>
    [BepInPlugin("com.standin.filteringchest", "FilteringChest", "1.0.0")]
    public class ArrowCratePlugin : BaseUnityPlugin
    {
        /// <summary>The prefab name, which is also the crate's container (and so inventory) name.</summary>
        public const string Crate = "ArrowCrate";
        private static GameObject prefab;
        private Harmony harmony;

        private void Awake()
        {
            prefab = new GameObject(Crate);
            prefab.SetActive(false);
            prefab.AddComponent<Piece>().m_name = "$piece_arrowcrate";
            Container chest = prefab.AddComponent<Container>();
            chest.m_name = Crate;
            chest.m_width = 4;
            chest.m_height = 2;
            Localization.instance.AddWord("piece_arrowcrate", "Arrow crate");
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(typeof(Patches));
        }

        private void OnDestroy() => harmony?.UnpatchSelf();

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
            private static void Register(ZNetScene __instance)
            {
                if (prefab && !__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
            private static void AmmunitionOnly(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__result && __instance.GetName() == Crate && item.m_shared.m_itemType != ItemDrop.ItemData.SharedData.ItemType.Ammo)
                    __result = false;
            }
        }
    }
}
