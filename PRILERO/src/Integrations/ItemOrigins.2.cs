/*
 * Records the names of the game's own items from the first ObjectDB that has any, and collects
 * items that ItemManager-based plugins register. Harmony prefixes on ObjectDB Awake and
 * CopyOtherDB run at first priority and feed Note, which fills baseGame once. Managers reads each
 * plugin assembly's registry by reflection, and both Managers and BaseGame report their results as
 * OptionalCapability values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations;

/// <summary>
/// Where items come from: the game's own item list, recorded before mods add to
/// it, and the items that ItemManager-based mods register.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ItemOrigins
{
    /// <summary>
    /// Adapter names that label the OptionalCapability reports built below.
    /// </summary>
    internal const string ManagerAdapter = "item-manager";
    internal const string BaseAdapter = "base-game";

    /// <summary>
    /// Null until a list has been recorded; after that, Note ignores every later ObjectDB.
    /// </summary>
    private static HashSet<string> baseGame;
    private static string noteFailure;

    /// <summary>
    /// Priority.First runs this ahead of other prefixes on Awake, before they can add their items.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Record(ObjectDB __instance) => Note(__instance);

    /// <summary>Records the game's item list once, from the first ObjectDB that
    /// carries items.</summary>
    internal static void Note(ObjectDB db)
    {
        // An ObjectDB without items is not recorded, so a later one that has items can still be.
        if (baseGame != null || !db || db.m_items == null || db.m_items.Count == 0) return;
        try
        {
            // Destroyed entries are dropped and duplicate names collapse in the ordinal set.
            baseGame = new HashSet<string>(
                db.m_items.Where(x => x).Select(x => x.name), StringComparer.Ordinal);
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
            // A failed read leaves the list null, so a later ObjectDB can try again; the type name
            // is kept for BaseGame's message.
            baseGame = null;
            noteFailure = e.GetType().Name;
        }
    }

    /// <summary>
    /// The registered items of every plugin whose assembly carries ItemManager's
    /// `ItemManager.Item.registeredItems` with the expected field shape, read by
    /// reflection. Plugins with another shape are listed as skipped.
    /// </summary>
    internal static OptionalCapability Managers(List<(string name, string requester)> output)
    {
        int read = 0;
        var others = new List<string>();
        // Plugins that share an assembly share one registry, so each assembly is read once.
        var seenAssemblies = new HashSet<Assembly>();
        try
        {
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info?.Instance == null || info.Metadata == null) continue;
                Assembly assembly = info.Instance.GetType().Assembly;
                if (!seenAssemblies.Add(assembly)) continue;
                Type itemType;
                // A lookup error skips only this plugin.
                try { itemType = assembly.GetType("ItemManager.Item", throwOnError: false); }
                catch (Exception e) when (e is ArgumentException or TypeLoadException or BadImageFormatException)
                { continue; }
                if (itemType == null) continue;
                var registry = AccessTools.DeclaredField(itemType, "registeredItems");
                var prefab = AccessTools.DeclaredField(itemType, "Prefab");
                // The registry has to be a static enumerable and Prefab a GameObject field; any
                // other shape is reported as skipped.
                if (registry == null || !registry.IsStatic
                    || !typeof(IEnumerable).IsAssignableFrom(registry.FieldType)
                    || prefab == null || prefab.FieldType != typeof(UnityEngine.GameObject))
                {
                    others.Add(info.Metadata.GUID);
                    continue;
                }
                if (registry.GetValue(null) is not IEnumerable items) continue;
                read++;
                foreach (var registered in items)
                {
                    if (registered == null) continue;
                    if (prefab.GetValue(registered) is UnityEngine.GameObject item && item)
                    {
                        output.Add((item.name, info.Metadata.GUID));
                        // Stops this plugin's list once output passes 16384 entries; each later
                        // plugin can then add at most one more before breaking.
                        if (output.Count > 16384) break;
                    }
                }
            }
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
            // A recoverable failure discards everything already gathered.
            output.Clear();
            return OptionalCapability.Incompatible(ManagerAdapter, "",
                "registry read failed: " + e.GetType().Name);
        }

        string detail = "mods read=" + read
                        + (others.Count == 0 ? "" : "; other shape (skipped)=" + string.Join(",", others));
        // Details longer than 500 characters are cut to 499 plus an ellipsis, giving exactly 500.
        return new OptionalCapability(ManagerAdapter, OptionalCapabilityState.Available,
                                      "", detail.Length <= 500 ? detail : detail[..499] + "…");
    }

    /// <summary>
    /// Without a recorded list, items is an empty array and the report is Incompatible.
    /// </summary>
    internal static OptionalCapability BaseGame(out IReadOnlyCollection<string> items)
    {
        var set = baseGame;
        items = set ?? (IReadOnlyCollection<string>)Array.Empty<string>();
        return set is { Count: > 0 }
            ? new OptionalCapability(BaseAdapter, OptionalCapabilityState.Available,
                                     "", "items=" + set.Count + "; value=vanilla")
            : OptionalCapability.Incompatible(BaseAdapter, "",
                "the game's item list was not recorded before mods added to it" + (noteFailure == null
                    ? ""
                    : " (reading it threw " + noteFailure + ")"));
    }
}

/// <summary>Records the game's item list when ObjectDB copies it from another ObjectDB.</summary>
[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class BaseGameCopy
{
    /// <summary>
    /// Records the source ObjectDB; the parameter name other must match the original's for Harmony
    /// to pass it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Record(ObjectDB other) => ItemOrigins.Note(other);
}
