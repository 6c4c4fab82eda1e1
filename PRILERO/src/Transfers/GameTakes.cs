using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;

namespace PRILERO.Transfers;

// Asks the game whether a container's inventory takes an item. If the game's method is
// missing, or asking it throws, asking stops and callers plan without that check.
internal static class GameTakes
{
    private static ManualLogSource log;
    private static bool? usable;
    private static string fault;

    internal static void Initialize(ManualLogSource logger) { log = logger; }
    internal static ManualLogSource Log => log;
    /// <summary>
    /// Probe runs only while usable is null; once Probe or Disable leaves it false, it stays false
    /// and Probe is not run again.
    /// </summary>
    internal static bool Usable => usable ?? (usable = Probe()).Value;
    internal static string Fault => Usable ? null : fault;

    // Whether this container takes the item. Null where the game's check is unusable or failed.
    internal static bool? Takes(Inventory inventory, ItemDrop.ItemData item)
    {
        // A null inventory, item or shared data gives null like an unusable check, but does not
        // turn asking off.
        if (inventory is null || item?.m_shared is null || !Usable) return null;
        try { return Ask(inventory, item); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // One throw turns asking off for every later call, and its type and message become
            // Fault.
            Disable(ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    // Kept out of line so a failure to bind the game's method is raised here and caught in Takes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool Ask(Inventory inventory, ItemDrop.ItemData item) => inventory.CanAddItem(item, 1);

    private static bool Probe()
    {
        var target = AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.CanAddItem),
            [typeof(ItemDrop.ItemData), typeof(int)]);
        // Only an instance overload returning bool counts; a static one or one with another return
        // type is treated as missing.
        if (target is not null && !target.IsStatic && target.ReturnType == typeof(bool)) return true;
        fault = "Inventory.CanAddItem(ItemData, int) returning bool was not found";
        log?.LogWarning("PRILERO doesn't ask chests whether they take an item (" + fault +
                        "); cleanup and stash plan without that check.");
        return false;
    }

    private static void Disable(string why)
    {
        usable = false;
        fault = why;
        log?.LogWarning("PRILERO stopped asking chests whether they take an item (" + why +
                        "); cleanup and stash plan without that check this session.");
    }
}
