/*
 * Connects the ItemDrawers mod to the AzuAutoStore integration. It resolves the drawer component
 * and its reserved item name through reflection, then installs Wants as
 * AzuAutoStoreIntegration.ReservedDrawerWants.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations
{
    // Lets AzuAutoStore fill reserved empty ItemDrawers drawers with the item they are reserved for.
    // ItemDrawers is maintained separately and its layout may change: if the expected members are
    // missing, reserved empty drawers are simply not filled, and chest rules are unaffected.
    internal static class RossItemDrawersIntegration
    {
        internal const string RossGuid = "com.rossdwest.itemdrawers";

        private static Type? drawerType;
        private static System.Reflection.PropertyInfo? snapshot;
        private static System.Reflection.FieldInfo? itemName;

        /// <summary>
        /// Must run after the AzuAutoStore integration has set its State. It returns silently when
        /// ItemDrawers is not loaded, and only logs when the integration is inactive or a member is
        /// missing.
        /// </summary>
        internal static void Initialize(ManualLogSource log)
        {
            if (!Chainloader.PluginInfos.TryGetValue(RossGuid, out var info) || info?.Instance == null)
            {
                return;
            }

            if (AzuAutoStoreIntegration.State != AzuIntegrationState.Active)
            {
                log.LogInfo("RossItemDrawers found; reserved-drawer filling needs the AzuAutoStore "
                    + "integration, which is not active.");
                return;
            }

            var version = info.Metadata.Version.ToString();
            try
            {
                // With throwOnError false, a missing type comes back as null; each later lookup
                // then yields null too, and the single check below reports the problem.
                drawerType = info.Instance.GetType().Assembly
                    .GetType("ItemDrawers.Game.DrawerComponent", throwOnError: false);
                snapshot = drawerType == null ? null : AccessTools.DeclaredProperty(drawerType, "Snapshot");
                var snapshotType = snapshot?.PropertyType;
                itemName = snapshotType == null ? null : AccessTools.DeclaredField(snapshotType, "ItemName");
                // The drawer must derive from Container because Wants receives Container
                // instances, and ItemName must be a string field.
                if (drawerType == null || !typeof(Container).IsAssignableFrom(drawerType)
                    || snapshot?.GetGetMethod() == null || itemName == null
                    || itemName.FieldType != typeof(string))
                {
                    log.LogWarning("RossItemDrawers " + version + " changed shape; reserved empty drawers "
                        + "are not filled by AzuAutoStore. Chest rules are unaffected.");
                    return;
                }

                // Installed only after every check passes, which is what lets Wants use the fields
                // without null checks.
                AzuAutoStoreIntegration.ReservedDrawerWants = Wants;
                log.LogInfo("RossItemDrawers " + version + ": AzuAutoStore fills reserved empty drawers.");
            }
            catch (Exception error)
            {
                log.LogWarning("RossItemDrawers " + version + " support disabled: " + error.GetType().Name
                    + ". Chest rules are unaffected.");
            }
        }

        private static bool Wants(Container chest, ItemDrop.ItemData item)
        {
            // Unity's bool conversion treats a destroyed chest as missing, and containers that are
            // not drawers are never wanted.
            if (!chest || !drawerType!.IsInstanceOfType(chest)) return false;
            var state = snapshot!.GetValue(chest);
            if (state == null) return false;
            // Passes the drawer's reserved item name, and the item's prefab name or null when the
            // item has no drop prefab, to ReservedDrawer.Wants, which makes the decision.
            return ReservedDrawer.Wants(itemName!.GetValue(state) as string,
                item.m_dropPrefab ? item.m_dropPrefab.name : null);
        }
    }
}
