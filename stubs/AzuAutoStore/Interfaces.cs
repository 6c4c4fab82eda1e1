// Stand-in for AzuAutoStore's deposit targets, written from the plug-in's calls: the interface its nearby-chest search
// returns, and the one for the game's own chests (its quick-slot and equipped exception included).
using AzuAutoStore.Util;

namespace AzuAutoStore.Interfaces
{
    public interface IContainer
    {
        /// <summary>Stores the stack (every stack of the inventory when null) here; the units stored.</summary>
        int StoreItems(ItemDrop.ItemData? item, Inventory source);
    }

    public class VanillaContainers : IContainer
    {
        private readonly Container _container;

        public VanillaContainers(Container container) => _container = container;

        public int StoreItems(ItemDrop.ItemData? item, Inventory source)
        {
            if (!_container) return 0;
            List<ItemDrop.ItemData> slots = QuickSlots();
            int stored = 0;
            foreach (ItemDrop.ItemData stack in item != null ? new List<ItemDrop.ItemData> { item } : source.GetAllItems().ToList())
            {
                if (stack.m_stack <= 0 || !stack.m_dropPrefab || ShouldSkip(stack, slots)) continue;
                int before = stack.m_stack;
                ItemDrop.ItemData moving = stack;
                Functions.storeSource = source;
                if (Functions.TryStore(_container, ref moving, false, true)) stored += before - moving.m_stack;
            }
            return stored;
        }

        /// <summary>Equipped items, the hotbar row and quick-slot items stay with the player.</summary>
        public static bool ShouldSkip(ItemDrop.ItemData item, List<ItemDrop.ItemData> quickSlots)
            => item.m_equipped || item.m_gridPos.y == 0 || quickSlots.Contains(item);

        /// <summary>Quick slots come from an inventory mod; the game has none.</summary>
        public static List<ItemDrop.ItemData> QuickSlots() => new();
    }
}
