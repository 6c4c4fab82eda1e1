// Stand-in for the standalone MultiUserChest mod's plug-in and patches, written from PRILERO's calls: PRILERO finds it by
// its GUID and steps its own copy aside, looks for its prefix on Inventory.AddItem(ItemData, int, int, int, bool) under the
// mod's Harmony id, and moves with MoveItemToThis(source, item, units, -1, -1), which on a chest another peer owns this
// copy turns into a request to that peer.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MultiUserChest
{
    [BepInPlugin(ModGuid, "MultiUserChest", "0.6.2")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.maxsch.valheim.MultiUserChest";

        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(ModGuid);
            harmony.PatchAll(typeof(MultiUserChestPlugin).Assembly);
        }

        private void OnDestroy() => harmony?.UnpatchAll(ModGuid);
    }

    /// <summary>Which chest each inventory belongs to.</summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerPatch
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, Container> Chests = new();

        private static void Postfix(Container __instance) => Chests.AddOrUpdate(__instance.GetInventory(), __instance);

        /// <summary>The chest of the inventory when another peer owns it.</summary>
        internal static bool Remote(Inventory inventory, out Container chest)
        {
            chest = null;
            if (inventory == null || !Chests.TryGetValue(inventory, out chest) || !chest) return false;
            ZNetView view = chest.GetComponent<ZNetView>();
            return view && view.IsValid() && !view.IsOwner() && view.GetZDO().GetOwner() != 0L;
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetPatch
    {
        private static void Postfix(ZNet __instance)
        {
            Requests.Register(ZRoutedRpc.instance);
            __instance.gameObject.AddComponent<RequestClock>();
        }
    }

    /// <summary>Units added to a chest another peer owns go to its owner; the caller has handed them over, so a refusal gives
    /// them to the player.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    internal static class AddItemPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
        {
            if (!ContainerPatch.Remote(__instance, out Container chest)) return true;
            __result = amount > 0;
            if (!__result) return false;
            ItemDrop.ItemData units = item.Clone();
            units.m_stack = amount;
            Requests.SendAdd(chest, Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null, new Vector2i(-1, -1), units, x, y);
            return false;
        }
    }

    /// <summary>A move into another peer's chest takes the units and asks its owner to add them; a move out of one asks the
    /// owner to remove them.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis))]
    internal static class MoveItemToThisPatch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
        {
            bool into = ContainerPatch.Remote(__instance, out Container destination);
            Container source = null;
            bool outOf = !into && ContainerPatch.Remote(fromInventory, out source);
            if (!into && !outOf) return true;
            amount = Math.Min(amount, item.m_stack);
            if (amount < 1 || !fromInventory.ContainsItem(item)) return false;
            if (outOf)
            {
                Requests.SendRemove(source, __instance, item, amount, x, y);
                return false;
            }
            ItemDrop.ItemData units = item.Clone();
            units.m_stack = amount;
            Vector2i cell = item.m_gridPos;
            fromInventory.RemoveItem(item, amount);
            Requests.SendAdd(destination, fromInventory, cell, units, x, y);
            return false;
        }
    }

    internal sealed class RequestClock : MonoBehaviour
    {
        private void Update() => Requests.Expire(Time.unscaledTime);
    }
}
