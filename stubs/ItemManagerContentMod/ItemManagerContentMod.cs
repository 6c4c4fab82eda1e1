// Stands in for a content mod that carries its own ItemManager (made up, no real mod): in its Awake it builds one
// item, Iron bark, registers it as an ItemManager.Item and hooks the game so the item reaches it.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ItemManagerContentMod
{
    [BepInPlugin(Guid, "ItemManager content mod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private const string Guid = "example.itemmanagercontentmod";
        private readonly Harmony harmony = new(Guid);

        private void Awake()
        {
            // A prefab is kept inactive, as the game keeps its prefabs.
            var held = new GameObject("ItemManagerContentMod prefabs");
            held.SetActive(false);
            var prefab = new GameObject("IronBark");
            prefab.transform.SetParent(held.transform, false);
            ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "Iron bark";
            data.m_shared.m_itemType = ItemDrop.ItemData.SharedData.ItemType.Material;
            data.m_shared.m_maxStackSize = 50;
            data.m_shared.m_weight = 1f;
            data.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32) { name = prefab.name }, new Rect(0f, 0f, 32f, 32f), Vector2.zero) };
            data.m_dropPrefab = prefab;
            _ = new ItemManager.Item(prefab);
            ItemManager.Item.Patch(harmony);
        }

        private void OnDestroy() => harmony.UnpatchAll(Guid);
    }
}
