/*
 * Connects ItemDrawers to the AzuAutoStore integration by reflecting over the drawer component
 * once at startup. Initialize stores the drawer type, its Snapshot property and the snapshot's
 * ItemName and Amount fields in static state, then registers Wants as the reserved-drawer
 * callback. IsDrawer, TryRead and Wants all read through that state afterwards.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using PRILERO.Core.Classification;
using UnityEngine;
using System;
using System.Reflection;

namespace PRILERO.Integrations;

// Bridge for ItemDrawers. Once the AzuAutoStore integration is active, its
// reserved empty drawers may be filled, matching the item name in the
// drawer's Snapshot against the item's drop prefab name (ReservedDrawer).
// Shape-checked; on any surprise a notice, chest rules untouched.
internal static class RossItemDrawersIntegration
{
    internal const string RossGuid = "com.rossdwest.itemdrawers";

    private static System.Type? drawerType;
    private static PropertyInfo? snapshot;
    private static FieldInfo? itemName;
    private static FieldInfo? amount;

    internal static void Initialize(ManualLogSource log)
    {
        // Without the plugin loaded nothing is logged and every static stays null, so IsDrawer and
        // TryRead return false.
        if (!Chainloader.PluginInfos.TryGetValue(RossGuid, out PluginInfo? info) ||
            info?.Instance == null)
            return;
        // State is read once here, so the AzuAutoStore integration has to be set up first for
        // filling to be enabled.
        if (AzuAutoStoreIntegration.State != AzuIntegrationState.Active)
        {
            log.LogInfo("RossItemDrawers found; reserved-drawer filling needs the " +
                "AzuAutoStore integration, which is not active.");
            return;
        }
        string version = info.Metadata.Version.ToString();
        try
        {
            // Snapshot and ItemName are declared-only lookups, so members inherited from a base
            // type are not found.
            drawerType = info.Instance.GetType().Assembly.GetType("ItemDrawers.Game.DrawerComponent");
            snapshot = drawerType == null ? null : AccessTools.DeclaredProperty(drawerType, "Snapshot");
            System.Type? snapshotType = snapshot?.PropertyType;
            itemName = snapshotType == null ? null : AccessTools.DeclaredField(snapshotType, "ItemName");
            if (drawerType is null || !typeof(Container).IsAssignableFrom(drawerType) ||
                snapshot?.GetGetMethod() is null || itemName is null || itemName.FieldType != typeof(string))
            {
                log.LogWarning("RossItemDrawers " + version + " changed shape; reserved empty drawers are not filled " +
                    "by AzuAutoStore. Chest rules are unaffected.");
                return;
            }
            // The callback is registered before the count field is checked, so filling works even
            // when Amount can't be read.
            AzuAutoStoreIntegration.ReservedDrawerWants = Wants;
            log.LogInfo("RossItemDrawers " + version + ": AzuAutoStore fills reserved empty drawers.");
            // Amount is optional: when it is absent or not an int it is left null, which makes
            // TryRead return false for every chest.
            amount = snapshotType == null ? null : AccessTools.DeclaredField(snapshotType, "Amount");
            if (amount?.FieldType != typeof(int))
            {
                amount = null;
                log.LogWarning("RossItemDrawers " + version + ": a drawer's count can't be read; the store key's " +
                    "result shows drawer stores as unconfirmed.");
            }
        }
        catch (System.Exception error)
        {
            log.LogWarning("RossItemDrawers " + version + " support disabled: " + error.GetType().Name +
                ". Chest rules are unaffected.");
        }
    }

    /// <summary>
    /// Unity's bool conversion of chest is false for null or destroyed objects.
    /// </summary>
    internal static bool IsDrawer(Container? chest) => drawerType != null && chest && drawerType.IsInstanceOfType(chest);

    internal static bool TryRead(Container? chest, out string item, out int count)
    {
        item = "";
        count = 0;
        // Gated on amount, which is set only after the full shape check passed; a null item name
        // reads as an empty string.
        if (amount != null && IsDrawer(chest) && snapshot!.GetValue(chest) is object state)
        {
            item = itemName!.GetValue(state) as string ?? "";
            count = (int)amount.GetValue(state);
            return true;
        }
        return false;
    }

    private static bool Wants(Container chest, ItemDrop.ItemData item)
    {
        // drawerType is non-null here because Wants is registered only after the shape check.
        // ReservedDrawer matches the drop prefab's name, or null without one, against the
        // snapshot's item name.
        if (chest == null || !drawerType!.IsInstanceOfType(chest)) return false;
        object? state = snapshot!.GetValue(chest);
        return state != null && ReservedDrawer.Wants(itemName!.GetValue(state) as string,
            item.m_dropPrefab ? item.m_dropPrefab.name : null);
    }
}
