// Stands in for the item-manager code a content mod carries inside its own assembly (namespace ItemManager, class Item),
// written from the plug-in's reads: the static registeredItems list and each entry's Prefab. The mod's Harmony hooks put
// every registered prefab in the game's item list when ObjectDB wakes and among ZNetScene's prefabs when it wakes.
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public class Item
    {
        public static readonly List<Item> registeredItems = new();

        public readonly GameObject Prefab;

        public Item(GameObject prefab)
        {
            Prefab = prefab;
            registeredItems.Add(this);
        }

        /// <summary>Hooks the game so the registered items reach it.</summary>
        public static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(Item), nameof(RegisterItems)));
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(Item), nameof(RegisterPrefabs)));
        }

        private static void RegisterItems(ObjectDB __instance)
        {
            int before = __instance.m_items.Count;
            // A prefab of an earlier game in this process is gone; only living ones are added.
            foreach (Item item in registeredItems)
                if (item.Prefab && !__instance.GetItemPrefab(item.Prefab.name)) __instance.m_items.Add(item.Prefab);
            if (__instance.m_items.Count != before) __instance.UpdateRegisters();
        }

        private static void RegisterPrefabs(ZNetScene __instance)
        {
            foreach (Item item in registeredItems)
                if (item.Prefab && !__instance.m_prefabs.Contains(item.Prefab)) __instance.m_prefabs.Add(item.Prefab);
        }
    }
}
