// Stand-in for MultiUserChest's InventoryHelper and its request and answer packages, written from the bundled copy's
// FormatProbe (the layouts it writes and reads) and PeerFormat (which item layout a peer reads).
// A request: int id, the item's cell (x, y), the target cell (x, y; -1 for anywhere), int amount, bool item present, item.
// An answer: int id, bool success, int amount moved, bool cheated, bool item present, item.
// An item: string prefab, int stack, float durability, int x, int y, int quality, int variant, long crafter id,
// string crafter name, int custom data count and its key/value strings, bool picked up, then in format 2 (0.6.2) bool
// cheated, and last int world level. Format 1 has no cheated byte.
using UnityEngine;

namespace PRILERO.Vendor.MultiUserChest
{
    internal static class InventoryHelper
    {
        /// <summary>Writes the item in the layout of the peer in scope (PeerFormat.WithCheated).</summary>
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
            if (PeerFormat.WithCheated) package.Write(item.m_cheated);
            package.Write(item.m_worldLevel);
        }

        /// <summary>Reads an item in the layout of the peer in scope; null when this game has no such prefab.</summary>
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
            if (PeerFormat.WithCheated) item.m_cheated = package.ReadBool();
            item.m_worldLevel = package.ReadInt();
            GameObject drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (!drop || !drop.TryGetComponent(out ItemDrop shared)) return null;
            item.m_dropPrefab = drop;
            item.m_shared = shared.m_itemData.m_shared;
            return item;
        }
    }

    /// <summary>A request to add an item to a chest or to remove one from it.</summary>
    internal sealed class ItemRequest
    {
        public int Id;
        public Vector2i From = new Vector2i(-1, -1);
        public Vector2i To = new Vector2i(-1, -1);
        public int Amount;
        public ItemDrop.ItemData Item;

        public ZPackage Write()
        {
            var package = new ZPackage();
            package.Write(Id);
            package.Write(From.x);
            package.Write(From.y);
            package.Write(To.x);
            package.Write(To.y);
            package.Write(Amount);
            package.Write(Item != null);
            if (Item != null) InventoryHelper.WriteItemToPackage(Item, package);
            return package;
        }

        public static ItemRequest Read(ZPackage package) => new ItemRequest
        {
            Id = package.ReadInt(),
            From = new Vector2i(package.ReadInt(), package.ReadInt()),
            To = new Vector2i(package.ReadInt(), package.ReadInt()),
            Amount = package.ReadInt(),
            Item = package.ReadBool() ? InventoryHelper.ReadItemFromPackage(package) : null,
        };
    }

    /// <summary>The owner's answer: how many units it moved, and the item it hands back (what it removed, or what it
    /// could not add).</summary>
    internal sealed class ItemAnswer
    {
        public int Id;
        public bool Success;
        public int Amount;
        public bool Cheated;
        public ItemDrop.ItemData Item;

        public ZPackage Write()
        {
            var package = new ZPackage();
            package.Write(Id);
            package.Write(Success);
            package.Write(Amount);
            package.Write(Cheated);
            package.Write(Item != null);
            if (Item != null) InventoryHelper.WriteItemToPackage(Item, package);
            return package;
        }

        public static ItemAnswer Read(ZPackage package) => new ItemAnswer
        {
            Id = package.ReadInt(),
            Success = package.ReadBool(),
            Amount = package.ReadInt(),
            Cheated = package.ReadBool(),
            Item = package.ReadBool() ? InventoryHelper.ReadItemFromPackage(package) : null,
        };
    }
}
