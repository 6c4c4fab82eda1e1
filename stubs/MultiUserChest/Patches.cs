// Stand-in for MultiUserChest's patches, written from the plug-in's callers: MucRoute looks for a prefix on
// Inventory.AddItem(ItemData, int, int, int, bool) owned by the bundled copy's Harmony id, and the runners move with
// MoveItemToThis(source, item, units, -1, -1). On a chest another peer owns, each becomes a request to that peer.
// BundledCopy.Activate patches every class here that carries [HarmonyPatch].
using HarmonyLib;
using UnityEngine;

namespace PRILERO.Vendor.MultiUserChest
{
    /// <summary>Every chest gets its ContainerExtend, which maps its inventory to the chest.</summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            if (!__instance.GetComponent<ContainerExtend>()) __instance.gameObject.AddComponent<ContainerExtend>();
        }
    }

    /// <summary>A new world: the requests are registered, and a clock gives back what goes unanswered.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        private static void Postfix(ZNet __instance)
        {
            ChestRequests.Register(ZRoutedRpc.instance);
            __instance.gameObject.AddComponent<RequestClock>();
        }
    }

    /// <summary>Adding units to a chest another peer owns asks its owner; the caller has handed them over, so a refusal
    /// gives them to the player.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    internal static class AddItemPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
        {
            if (!ContainerExtend.GetContainer(__instance, out ContainerInventoryOwner chest) || !chest.Remote) return true;
            __result = amount > 0;
            if (!__result) return false;
            ItemDrop.ItemData units = item.Clone();
            units.m_stack = amount;
            Player player = Player.m_localPlayer;
            ChestRequests.SendAdd(chest, player ? player.GetInventory() : null, new Vector2i(-1, -1), units, x, y);
            return false;
        }
    }

    /// <summary>A move into a chest another peer owns takes the units from the source and asks the owner to add them; a
    /// move out of one asks the owner to remove them, and nothing changes here until it answers.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis))]
    internal static class MoveItemToThisPatch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
        {
            bool into = ContainerExtend.GetContainer(__instance, out ContainerInventoryOwner destination) && destination.Remote;
            ContainerInventoryOwner source = null;
            bool outOf = !into && fromInventory != null && ContainerExtend.GetContainer(fromInventory, out source) && source.Remote;
            if (!into && !outOf) return true;
            amount = Mathf.Min(amount, item.m_stack);
            if (amount < 1 || !fromInventory.ContainsItem(item)) return false;
            if (outOf)
            {
                ChestRequests.SendRemove(source, __instance, item, amount, x, y);
                return false;
            }
            ItemDrop.ItemData units = item.Clone();
            units.m_stack = amount;
            Vector2i cell = item.m_gridPos;
            fromInventory.RemoveItem(item, amount);
            ChestRequests.SendAdd(destination, fromInventory, cell, units, x, y);
            return false;
        }
    }
}
