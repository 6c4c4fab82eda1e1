/*
 * Gathers which mod brought which item from two sources: the names in the game's item list before
 * mods add to it, and the prefabs mods registered through an embedded ItemManager. Harmony
 * prefixes on ObjectDB.Awake and ObjectDB.CopyOtherDB both call Note, and the first non-empty list
 * Note reads is kept for the rest of the session. BaseGame reports that recorded list, while
 * Managers reads each plugin assembly's registry by reflection. Both report their outcome as an
 * OptionalCapability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations
{
    // Which mod registered which item. Two adapters:
    // - item-manager reads the static registeredItems list of each mod's embedded
    //   ItemManager.Item type and the Prefab of every entry.
    // - base-game records the names in the game's item list before ObjectDB.Awake runs,
    //   via a high-priority prefix.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ItemOrigins
    {
        internal const string ManagerAdapter = "item-manager";
        internal const string BaseAdapter = "base-game";

        /// <summary>
        /// Null until a read succeeds; once it is set, Note ignores every later database.
        /// </summary>
        private static HashSet<string> baseGame;
        /// <summary>
        /// Type name of the exception from the last failed read, which BaseGame shows in its
        /// detail.
        /// </summary>
        private static string noteFailure;

        /// <summary>
        /// Priority 800 runs this prefix ahead of lower-priority prefixes on the same method.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        private static void Record(ObjectDB __instance)
        {
            Note(__instance);
        }

        internal static void Note(ObjectDB db)
        {
            // The Unity null check also skips destroyed databases. An empty or missing list
            // records nothing, so a later call can still record.
            if (baseGame != null || !db || db.m_items == null || db.m_items.Count == 0) return;
            // The Unity boolean check drops null or destroyed entries.
            try { baseGame = new HashSet<string>(db.m_items.Where(x => x).Select(x => x.name), StringComparer.Ordinal); }
            catch (Exception exception) when (OptionalFailure.Recoverable(exception))
            {
                // Left null so that a later Awake or copy can try again.
                baseGame = null;
                noteFailure = exception.GetType().Name;
            }
        }

        // Lists each prefab a mod registered through an embedded ItemManager, with the mod's GUID.
        internal static OptionalCapability Managers(List<ValueTuple<string, string>> output)
        {
            int mods = 0;
            List<string> skipped = new List<string>();
            HashSet<Assembly> seen = new HashSet<Assembly>();
            string skippedDetail;
            try
            {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info?.Instance == null || info.Metadata == null) continue;
                    // Each mod assembly is read once.
                    Assembly assembly = info.Instance.GetType().Assembly;
                    if (!seen.Add(assembly)) continue;
                    Type manager;
                    // The type is looked up without throwing when it is absent, and the listed
                    // load errors are treated as absent too.
                    try { manager = assembly.GetType("ItemManager.Item", false); }
                    catch (Exception exception) when (exception is ArgumentException || exception is TypeLoadException || exception is BadImageFormatException) { manager = null; }
                    if (manager == null) continue;
                    // Only a static enumerable registry with GameObject prefabs is read.
                    FieldInfo listField = AccessTools.DeclaredField(manager, "registeredItems");
                    FieldInfo prefabField = AccessTools.DeclaredField(manager, "Prefab");
                    // A type named ItemManager.Item with other fields is named in the detail as
                    // skipped and is not read.
                    if (listField == null || !listField.IsStatic || !typeof(System.Collections.IEnumerable).IsAssignableFrom(listField.FieldType) ||
                        prefabField == null || prefabField.FieldType != typeof(GameObject))
                    {
                        skipped.Add(info.Metadata.GUID);
                        continue;
                    }
                    System.Collections.IEnumerable entries = listField.GetValue(null) as System.Collections.IEnumerable;
                    // A null registry is skipped without counting the mod.
                    if (entries == null) continue;
                    mods++;
                    // Entries with no live prefab are skipped. 16 << 10 is 16384: once the list
                    // passes that size this loop stops, though each later mod still adds its first
                    // prefab before stopping.
                    foreach (object entry in entries)
                    {
                        GameObject prefab = entry == null ? null : prefabField.GetValue(entry) as GameObject;
                        if (!prefab) continue;
                        output.Add(new ValueTuple<string, string>(prefab.name, info.Metadata.GUID));
                        // A memory bound on the collected names.
                        if (output.Count > 16 << 10) break;
                    }
                }
            }
            catch (Exception exception) when (OptionalFailure.Recoverable(exception))
            {
                // The caller's list is emptied completely, so a failed read reports no origins
                // rather than a partial set.
                output.Clear();
                return OptionalCapability.Incompatible(ManagerAdapter, "", "registry read failed: " + exception.GetType().Name);
            }
            skippedDetail = "mods read=" + mods + (skipped.Count == 0 ? "" : "; other shape (skipped)=" + string.Join(",", skipped));
            // A detail longer than 500 characters is cut to 499 characters plus an ellipsis, 500
            // in all.
            return new OptionalCapability(ManagerAdapter, OptionalCapabilityState.Supported, "",
                skippedDetail.Length <= 500 ? skippedDetail : skippedDetail.Substring(0, 499) + "…");
        }

        internal static OptionalCapability BaseGame(out IReadOnlyCollection<string> items)
        {
            IReadOnlyCollection<string> recorded = baseGame;
            // items is never null; it is empty until something has been recorded.
            items = recorded ?? Array.Empty<string>();
            // A recorded set can still be empty if every entry was null, and that case is reported
            // as not recorded.
            if (baseGame != null && baseGame.Count > 0) return new OptionalCapability(BaseAdapter, OptionalCapabilityState.Supported, "", "items=" + baseGame.Count + "; value=vanilla");
            return OptionalCapability.Incompatible(BaseAdapter, "",
                "the game's item list was not recorded before mods added to it" + (noteFailure == null ? "" : " (reading it threw " + noteFailure + ")"));
        }
    }

    // Records the source list of a database copy when none was recorded yet.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class BaseGameCopy
    {
        [HarmonyPrefix, HarmonyPriority(800)]
        private static void Record(ObjectDB other)
        {
            ItemOrigins.Note(other);
        }
    }
}
