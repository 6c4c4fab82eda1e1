// Stand-in for the MultiUserChest copy AzuAutoStore carries, written from the plug-in's calls: its item writer (the older
// layout, without the cheated flag) and its intercept on Inventory.AddItem, which turns an add into a chest another peer
// owns into a request to that peer instead of a local write.
using AzuAutoStore.Util;
using HarmonyLib;

namespace AzuAutoStore.APIs.MUC.MUCSrc.Helper
{
    public static class InventoryHelper
    {
        public static void WriteItemToPackage(ZPackage package, ItemDrop.ItemData? item)
        {
            package.Write(item != null);
            if (item == null) return;
            package.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            package.Write(item.m_stack);
            package.Write(item.m_durability);
            package.Write(item.m_gridPos.x);
            package.Write(item.m_gridPos.y);
            package.Write(item.m_quality);
            package.Write(item.m_variant);
            package.Write(item.m_crafterID);
            package.Write(item.m_crafterName);
            package.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
            package.Write(item.m_pickedUp);
            package.Write(item.m_worldLevel);
        }
    }
}

namespace AzuAutoStore.APIs.MUC.MUCSrc
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    public static class InventoryAddItemPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
        {
            Container chest = Boxes.Containers.FirstOrDefault(c => c && c.GetInventory() == __instance);
            ZNetView? view = chest ? chest.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || view.IsOwner() || !view.GetZDO().HasOwner() || ZRoutedRpc.instance == null) return true;
            var package = new ZPackage();
            package.Write(x);
            package.Write(y);
            package.Write(amount);
            Helper.InventoryHelper.WriteItemToPackage(package, item);
            ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), "RequestItemAdd", view.GetZDO().m_uid, package);
            __result = false;
            return false;
        }
    }
}
