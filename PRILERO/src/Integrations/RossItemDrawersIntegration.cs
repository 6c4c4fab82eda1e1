/*
 * Lets the auto-store integration fill empty drawers that a drawer mod has reserved for an item.
 * Initialize checks the drawer component's shape by reflection, caches the members in static
 * fields, and registers Wants as auto-store's reserved-drawer predicate. TryRead separately
 * exposes a drawer's item and count when the count field also checks out. IsDrawer, TryRead and
 * Wants all depend on the fields Initialize sets.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations;

internal static class RossItemDrawersIntegration {
  internal const string RossGuid = "com.rossdwest.itemdrawers";
  private static System.Type drawerType;
  private static PropertyInfo snapshot;
  private static FieldInfo itemName;
  private static FieldInfo amount;

  // Called after the AzuAutoStore integration has decided.
  internal static void Initialize(ManualLogSource log) {
    // Nothing happens unless the drawer plugin is loaded and instantiated.
    if (!Chainloader.PluginInfos.TryGetValue(RossGuid, out var plugin)
        || plugin?.Instance == null) return;
    if (AzuAutoStoreIntegration.State != AzuIntegrationState.Active) {
      log.LogInfo("RossItemDrawers found; reserved-drawer filling needs the " +
                  "AzuAutoStore integration, which is not active.");
      return;
    }
    var version = plugin.Metadata.Version.ToString();
    try {
      drawerType = plugin.Instance.GetType().Assembly.GetType("ItemDrawers.Game.DrawerComponent", false);
      snapshot = drawerType is null ? null : AccessTools.DeclaredProperty(drawerType, "Snapshot");
      var snapshotType = snapshot?.PropertyType;
      itemName = snapshotType is null ? null : AccessTools.DeclaredField(snapshotType, "ItemName");
      // Drawers must be Containers with a readable Snapshot whose ItemName is a string; otherwise
      // Wants is never registered.
      if (drawerType is null || !typeof(Container).IsAssignableFrom(drawerType)
          || snapshot?.GetGetMethod() is null || itemName is null
          || itemName.FieldType != typeof(string)) {
        log.LogWarning("RossItemDrawers " + version +
          " changed shape; reserved empty drawers are not filled by AzuAutoStore. Chest rules are unaffected.");
        return;
      }
      // Registered before Amount is probed, so a missing count only disables TryRead, not filling.
      AzuAutoStoreIntegration.ReservedDrawerWants = Wants;
      log.LogInfo("RossItemDrawers " + version + ": AzuAutoStore fills reserved empty drawers.");
      amount = snapshotType is null ? null : AccessTools.DeclaredField(snapshotType, "Amount");
      // A missing field also fails this comparison; with amount null, TryRead always returns
      // false.
      if (amount?.FieldType != typeof(int)) {
        amount = null;
        log.LogWarning("RossItemDrawers " + version + ": a drawer's count can't be read; the " +
          "store key's result shows drawer stores as unconfirmed.");
      }
    } catch (Exception error) {
      log.LogWarning("RossItemDrawers " + version + " support disabled: " +
        error.GetType().Name + ". Chest rules are unaffected.");
    }
  }

  /// <summary>
  /// The (bool) conversion is Unity's object test, false for null and for destroyed objects.
  /// </summary>
  internal static bool IsDrawer(Container chest) =>
    drawerType != null && (bool) chest && drawerType.IsInstanceOfType(chest);

  // What the drawer holds and how many — for the store key's explanation.
  internal static bool TryRead(Container chest, out string item, out int count) {
    item = ""; count = 0;
    if (amount == null || !IsDrawer(chest)
        || snapshot.GetValue(chest) is not { } state) return false;
    item = itemName.GetValue(state) as string ?? "";
    // The unboxing matches because Amount's type was checked as int.
    count = (int) amount.GetValue(state);
    return true;
  }

  private static bool Wants(Container chest, ItemDrop.ItemData item) {
    // drawerType needs no null check here because Wants is only registered after it was found.
    if (!chest || !drawerType.IsInstanceOfType(chest)) return false;
    if (snapshot.GetValue(chest) is not { } state) return false;
    // Passes the reserved name from the snapshot, possibly null, and the item's drop prefab name,
    // or null when there is no prefab.
    return ReservedDrawer.Wants(itemName.GetValue(state) as string,
                                item.m_dropPrefab ? item.m_dropPrefab.name : null);
  }
}
