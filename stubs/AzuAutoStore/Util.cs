// Stand-in for AzuAutoStore's Util classes, written from the plug-in's calls: Functions (the store key, the single-item
// key, storing into one chest, ground pickup), Boxes (registered chests, the nearby search, the exclusion check),
// MiscFunctions and InventoryMove. The plug-in reads the IL of TryStore, AnyContainerWants, TryStore() and
// TryStoreThisItem, so they are written plainly: their calls are the ones it expects, in that order.
using System.Collections;
using AzuAutoStore.Interfaces;
using AzuAutoStore.Patches;
using UnityEngine;

namespace AzuAutoStore.Util
{
    public static class Functions
    {
        /// <summary>The inventory the current store takes from.</summary>
        internal static Inventory? storeSource;

        /// <summary>Units sent to each chest by the current key press.</summary>
        private static readonly Dictionary<Container, int> pendingSends = new();

        /// <summary>Stores the item into the chest, as far as it fits: only where the chest already holds it (when "Must
        /// Have Existing Item To Pull" is on) and its chest type does not exclude it. From the ground the item itself
        /// shrinks; otherwise the units leave storeSource.</summary>
        public static bool TryStore(Container nearbyContainer, ref ItemDrop.ItemData item, bool fromGround, bool ping)
        {
            Inventory inventory = nearbyContainer.GetInventory();
            if (AzuAutoStorePlugin.MustHaveExistingItemToPull.Value == AzuAutoStorePlugin.Toggle.On && !inventory.HaveItem(item.m_shared.m_name, true))
                return false;
            if (!Boxes.CanItemBeStored(MiscFunctions.GetPrefabName(nearbyContainer.transform.root.name), item.m_dropPrefab.name))
                return false;
            int moved = InventoryMove.MoveStack(inventory, item, fromGround ? null : storeSource);
            if (moved <= 0) return false;
            pendingSends[nearbyContainer] = (pendingSends.TryGetValue(nearbyContainer, out int sent) ? sent : 0) + moved;
            if (ping && !Boxes.ContainersToPing.Contains(nearbyContainer)) Boxes.ContainersToPing.Add(nearbyContainer);
            return true;
        }

        /// <summary>The store key: every stack of the player's inventory into the nearby chests, nearest first.</summary>
        public static void TryStore()
        {
            if (!Player.m_localPlayer) return;
            Boxes.ContainersToPing.Clear();
            ClearPendingSends();
            int stored = 0;
            foreach (IContainer container in Boxes.GetNearbyContainers(Player.m_localPlayer, AzuAutoStorePlugin.PlayerRange.Value))
                stored += StoreToContainer(container, null, null);
            StoreSuccess(stored);
        }

        /// <summary>The single-item key: that stack of the inventory into the nearby chests, nearest first.</summary>
        public static void TryStoreThisItem(ItemDrop.ItemData itemData, Inventory m_inventory)
        {
            if (!Player.m_localPlayer) return;
            Boxes.ContainersToPing.Clear();
            ClearPendingSends();
            int stored = 0;
            foreach (IContainer container in Boxes.GetNearbyContainers(Player.m_localPlayer, AzuAutoStorePlugin.PlayerRange.Value))
                stored += StoreToContainer(container, itemData, m_inventory ?? Player.m_localPlayer.GetInventory());
            StoreSuccess(stored);
        }

        /// <summary>Stores the item (every player stack when null) into one chest; the units stored.</summary>
        public static int StoreToContainer(IContainer container, ItemDrop.ItemData? item, Inventory? inventory)
            => container.StoreItems(item, inventory ?? Player.m_localPlayer.GetInventory());

        public static void StoreSuccess(int stored)
        {
            if (stored > 0 && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"Stored {stored} items in {pendingSends.Count} containers");
        }

        public static void ClearPendingSends() => pendingSends.Clear();

        /// <summary>Whether a registered chest in range of the loose item, not paused, would take some of it.</summary>
        public static bool AnyContainerWants(ItemDrop itemDrop)
        {
            ItemDrop.ItemData item = itemDrop.m_itemData;
            foreach (Container container in Boxes.Containers)
            {
                if (!container || Boxes.Paused(container)) continue;
                float range = GetContainerRange(container);
                if (range < 0f || Vector3.Distance(container.transform.position, itemDrop.transform.position) > range) continue;
                Inventory inventory = container.GetInventory();
                if (AzuAutoStorePlugin.MustHaveExistingItemToPull.Value == AzuAutoStorePlugin.Toggle.On && !inventory.HaveItem(item.m_shared.m_name, true))
                    continue;
                if (!Boxes.CanItemBeStored(MiscFunctions.GetPrefabName(container.transform.root.name), item.m_dropPrefab.name)) continue;
                if (InventoryMove.HowMuchFits(inventory, item) > 0) return true;
            }
            return false;
        }

        /// <summary>Stores the loose item into the chests in range, nearest first; gone from the ground once all stored.</summary>
        public static void CheckItemDropInstanceAndStore(ItemDrop itemDrop)
        {
            ItemDrop.ItemData item = itemDrop.m_itemData;
            Vector3 point = itemDrop.transform.position;
            foreach (Container container in Boxes.Containers.Where(x => x && !Boxes.Paused(x)).OrderBy(x => Vector3.Distance(x.transform.position, point)).ToList())
            {
                float range = GetContainerRange(container);
                if (range < 0f || Vector3.Distance(container.transform.position, point) > range) continue;
                if (TryStore(container, ref item, true, true) && item.m_stack <= 0) break;
            }
            if (item.m_stack <= 0) UnityEngine.Object.Destroy(itemDrop.gameObject);
        }

        /// <summary>The chest type's "range" in the exclusion config, else the fallback range.</summary>
        public static float GetContainerRange(Container container)
            => AzuAutoStorePlugin.yamlData[MiscFunctions.GetPrefabName(container.transform.root.name)] is IDictionary section
               && section["range"] is string range && float.TryParse(range, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value)
                ? value : AzuAutoStorePlugin.FallbackRange.Value;
    }

    public static class Boxes
    {
        /// <summary>Every chest that woke (ContainerAwakePatch); destroyed ones are dropped by the nearby search.</summary>
        public static List<Container> Containers = new();

        /// <summary>The chests the last key press stored into.</summary>
        public static List<Container> ContainersToPing = new();

        /// <summary>Whether the chest type's config excludes the item prefab.</summary>
        public static bool CanItemBeStored(string container, string prefab)
            => !(AzuAutoStorePlugin.yamlData[container] is IDictionary section && section["exclude"] is IList exclude && exclude.Contains(prefab));

        internal static bool Paused(Container container)
            => container.GetComponent<ZNetView>() is { } view && view.GetZDO() is { } zdo && zdo.GetBool(ContainerAwakePatch.storingPausedHash);

        /// <summary>The registered chests within range of the object that the local player may open and that are not
        /// paused, nearest first.</summary>
        public static List<IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            Containers.RemoveAll(x => !x);
            Vector3 point = gameObject.transform.position;
            return Containers
                .Where(x => !Paused(x) && Vector3.Distance(x.transform.position, point) <= rangeToUse && PrivateArea.CheckAccess(x.transform.position, 0f, false))
                .OrderBy(x => Vector3.Distance(x.transform.position, point))
                .Select(x => (IContainer)new VanillaContainers(x)).ToList();
        }
    }

    public static class MiscFunctions
    {
        /// <summary>The prefab name of an instance's object name ("piece_chest_wood(Clone)" gives "piece_chest_wood").</summary>
        public static string GetPrefabName(string name)
        {
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (clone < 0 ? name : name.Substring(0, clone)).Trim();
        }
    }

    public static class InventoryMove
    {
        /// <summary>How many units of the item fit: onto stacks of its kind and into empty cells.</summary>
        public static int HowMuchFits(Inventory inventory, ItemDrop.ItemData item)
        {
            int max = item.m_shared.m_maxStackSize;
            int room = 0;
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                    room += inventory.GetItemAt(x, y) is not { } at ? max : at != item && at.IsSameType(item) ? Math.Max(0, max - at.m_stack) : 0;
            return room;
        }

        /// <summary>Moves what fits of the stack into the inventory (onto stacks of its kind first, then into empty cells),
        /// taking the units from the source, or from the item itself when there is none; the units moved.</summary>
        public static int MoveStack(Inventory to, ItemDrop.ItemData item, Inventory? from)
        {
            int max = item.m_shared.m_maxStackSize;
            int left = Math.Min(item.m_stack, HowMuchFits(to, item));
            int moved = 0;
            for (int pass = 0; pass < 2; pass++)
                for (int y = 0; y < to.GetHeight() && left > 0; y++)
                    for (int x = 0; x < to.GetWidth() && left > 0; x++)
                    {
                        ItemDrop.ItemData at = to.GetItemAt(x, y);
                        int room = pass == 0 ? (at != null && at != item && at.IsSameType(item) ? max - at.m_stack : 0) : (at == null ? max : 0);
                        int units = Math.Min(left, room);
                        if (units <= 0 || !to.AddItem(item, units, x, y, true)) continue;
                        moved += units;
                        left -= units;
                    }
            if (from != null) from.RemoveItem(item, moved);
            else item.m_stack -= moved;
            return moved;
        }
    }
}
