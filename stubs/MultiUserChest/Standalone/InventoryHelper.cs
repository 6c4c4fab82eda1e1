// Stand-in for the standalone MultiUserChest mod's InventoryHelper, written from PRILERO's calls: PRILERO reads from the IL
// of WriteItemToPackage whether it writes ItemData.m_cheated (the 0.6.2 item layout). The layout: string prefab, int stack,
// float durability, int x, int y, int quality, int variant, long crafter id, string crafter name, int custom data count
// and its key/value strings, bool picked up, bool cheated, int world level.
using UnityEngine;

namespace MultiUserChest
{
    public static class InventoryHelper
    {
        public static void WriteItemToPackage(ItemDrop.ItemData item, ZPackage package)
        {
            package.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            package.Write(item.m_stack);
            package.Write(item.m_durability);
            package.Write(item.m_gridPos.x);
            package.Write(item.m_gridPos.y);
            package.Write(item.m_quality);
            package.Write(item.m_variant);
            package.Write(item.m_crafterID);
            package.Write(item.m_crafterName ?? "");
            package.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
            package.Write(item.m_pickedUp);
            package.Write(item.m_cheated);
            package.Write(item.m_worldLevel);
        }

        /// <summary>Null when this game has no such prefab.</summary>
        public static ItemDrop.ItemData ReadItemFromPackage(ZPackage package)
        {
            string prefab = package.ReadString();
            var item = new ItemDrop.ItemData
            {
                m_stack = package.ReadInt(),
                m_durability = package.ReadSingle(),
                m_gridPos = new Vector2i(package.ReadInt(), package.ReadInt()),
                m_quality = package.ReadInt(),
                m_variant = package.ReadInt(),
                m_crafterID = package.ReadLong(),
                m_crafterName = package.ReadString(),
            };
            for (int count = package.ReadInt(); count > 0; count--) item.m_customData[package.ReadString()] = package.ReadString();
            item.m_pickedUp = package.ReadBool();
            item.m_cheated = package.ReadBool();
            item.m_worldLevel = package.ReadInt();
            GameObject drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (!drop || !drop.TryGetComponent(out ItemDrop shared)) return null;
            item.m_dropPrefab = drop;
            item.m_shared = shared.m_itemData.m_shared;
            return item;
        }
    }
}
