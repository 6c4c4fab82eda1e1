using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Core.Interface;
using PRILERO.Integrations;

namespace PRILERO.Interface;

/// Holds the item the player or container grid is describing, readable only while the
/// inventory is on screen.
[HarmonyPatch]
internal static class WhereTooltip
{
    private static ItemDrop.ItemData item;
    private static bool missingReported;

    /// Present only while the inventory is on screen — one left armed after it closed
    /// would otherwise carry into the next tooltip.
    internal static ItemDrop.ItemData Item => item != null && InventoryGui.IsVisible() ? item : null;

    private static MethodBase TargetMethod()
    {
        MethodBase method = AccessTools.DeclaredMethod(typeof(InventoryGrid), "CreateItemTooltip",
            new[] { typeof(ItemDrop.ItemData), typeof(UITooltip) });
        return method;
    }

    /// Skipped, with one line, when the member is gone. Disabling this patch costs the
    /// one annotation in the item tooltip; the rest of the mod still works.
    private static bool Prepare()
    {
        // With no target method, Harmony is told not to patch, and a missing member becomes one
        // warning instead of a failed patch.
        if (TargetMethod() != null) return true;
        if (!missingReported)
        {
            missingReported = true;
            DisplayFaults.Add("\"where it would go\" in item tooltips");
            ItemTooltips.Log?.LogWarning("\"Where would it go?\" in item tooltips turned off: "
                + "InventoryGrid.CreateItemTooltip(ItemData, UITooltip) not found. "
                + "Stashing and the rule panel keep working.");
        }
        return false;
    }

    /// <summary>
    /// Runs first, so the item is recorded before the grid builds the tooltip text.
    /// </summary>
    [HarmonyPriority(Priority.First), HarmonyPrefix]
    private static void Before(InventoryGrid __instance, ItemDrop.ItemData item)
    {
        InventoryGui gui = InventoryGui.instance;
        // Other grids clear the field, so a stale item from a previous grid is never described.
        WhereTooltip.item = gui && (__instance == gui.m_playerGrid || __instance == gui.ContainerGrid) ? item : null;
    }
}
