// Stands in for a content mod built on Jotunn (made up, no real mod): in its Awake it builds one item, Glow moss, and
// adds it through Jotunn's ItemManager, which puts it in the game's item list when ObjectDB wakes.
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JotunnContentMod
{
    [BepInPlugin("example.jotunncontentmod", "Jotunn content mod", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // A prefab is kept inactive, as the game keeps its prefabs.
            var held = new GameObject("JotunnContentMod prefabs");
            held.SetActive(false);
            var prefab = new GameObject("GlowMoss");
            prefab.transform.SetParent(held.transform, false);
            ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "Glow moss";
            data.m_shared.m_itemType = ItemDrop.ItemData.SharedData.ItemType.Material;
            data.m_shared.m_maxStackSize = 50;
            data.m_shared.m_weight = 0.1f;
            data.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32) { name = prefab.name }, new Rect(0f, 0f, 32f, 32f), Vector2.zero) };
            data.m_dropPrefab = prefab;
            ItemManager.Instance.AddItem(new CustomItem(prefab, Info.Metadata));
        }
    }
}
