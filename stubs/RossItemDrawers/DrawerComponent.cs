// Stand-in for the RossItemDrawers mod's drawer, written from the plug-in's calls: a Container that reports, in its
// Snapshot, the item it holds (or, once emptied, the item it stays reserved for) and how many it holds.
namespace ItemDrawers.Game
{
    /// <summary>What a drawer shows on its front: the item's prefab name (empty if it was never filled) and its count.</summary>
    public struct DrawerSnapshot
    {
        public string ItemName;
        public int Amount;
    }

    /// <summary>A drawer: a chest for one item. It remembers its item in its ZDO, so an emptied drawer stays reserved
    /// for that item.</summary>
    public class DrawerComponent : Container
    {
        private static readonly int ItemKey = "ItemDrawers.Item".GetStableHashCode();

        public DrawerSnapshot Snapshot
        {
            get
            {
                ItemDrop.ItemData held = GetInventory()?.GetAllItems().FirstOrDefault(x => x.m_dropPrefab);
                if (held == null)
                    return new DrawerSnapshot { ItemName = GetComponent<ZNetView>().GetZDO()?.GetString(ItemKey) ?? "", Amount = 0 };
                string name = held.m_dropPrefab.name;
                return new DrawerSnapshot { ItemName = name, Amount = GetInventory().GetAllItems().Where(x => x.m_dropPrefab && x.m_dropPrefab.name == name).Sum(x => x.m_stack) };
            }
        }

        /// <summary>Records the held item each frame (the owner's ZDO), so the drawer keeps it once emptied.</summary>
        private void Update()
        {
            ZDO zdo = GetComponent<ZNetView>().GetZDO();
            string held = Snapshot.ItemName;
            if (zdo != null && zdo.IsOwner() && held.Length != 0 && zdo.GetString(ItemKey) != held) zdo.Set(ItemKey, held);
        }
    }
}
