/*
 * Appends a hint-coloured item category line to item tooltips. For the item whose tooltip the
 * player or container grid is building while the inventory is open, it also appends a "Where would
 * it go?" line. WhereTooltip's prefix on InventoryGrid.CreateItemTooltip records that item, and
 * ItemTooltips' postfix on ItemData.GetTooltip matches against it by reference. Category lines are
 * cached by drop prefab name and rebuilt when the answers, taxonomy, teleport setting or text
 * generation change. Each part switches itself off after its first exception that
 * OptionalFailure.Recoverable accepts, and adds a display fault.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PRILERO.Core.Messages;
using PRILERO.Integrations;

namespace PRILERO.Interface
{
    /// Item category lines in item tooltips, where the item's drop prefab is known.
    /// The "Where would it go?" line is gated by WhereTooltip.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class ItemTooltips
    {
        // Maps a drop prefab name, compared ordinally, to the full text to append, including ""
        // when an item has no summary.
        static readonly Dictionary<string, string> Lines = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // These four fields record the state the cached Lines were built under; any mismatch in
        // Line clears the cache.
        static long generation = long.MinValue;
        static object taxonomy;
        static int language = -1;
        static bool portalsMatter = true;
        // Once set, a flag is never cleared here, so the matching tooltip part stays off from then
        // on.
        static bool failed, whereFailed;

        internal static BepInEx.Logging.ManualLogSource Log;

        [HarmonyPostfix, HarmonyPriority(Priority.Low)]
        static void Append(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Returns early with the result unchanged when appending is set, the item is null or
            // there is no tooltip text.
            if (appending || item == null || __result == null)
                return;
            var plugin = Plugin.Instance;
            if (plugin == null)
                return;
            if (!failed && plugin.Settings.ShowItemCategories.Value)
            {
                try { __result += Line(plugin, item); }
                catch (Exception ex) when (OptionalFailure.Recoverable(ex))
                {
                    failed = true;
                    DisplayFaults.Add(Core.Interface.DisplayPart.Categories);
                    Log?.LogWarning("Item category tooltips turned off: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // WhereTooltip.Item is null unless the inventory is visible, so this reference check
            // passes only for the item whose grid tooltip is being built.
            if (!whereFailed && item == WhereTooltip.Item)
            {
                try
                {
                    // RuleEditor may be null; a null or empty answer adds nothing, otherwise a
                    // blank line separates it from the text above.
                    string where = plugin.RuleEditor?.TooltipLine(item);
                    if (where != null && where.Length > 0)
                        __result += "\n\n" + where;
                }
                catch (Exception ex) when (OptionalFailure.Recoverable(ex))
                {
                    whereFailed = true;
                    DisplayFaults.Add(Core.Interface.DisplayPart.Where);
                    Log?.LogWarning("\"Where would it go?\" tooltip line turned off: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        static string Line(Plugin plugin, ItemDrop.ItemData item)
        {
            // Unity's object truthiness treats a missing or destroyed drop prefab as absent,
            // giving null here.
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null;
            var answers = plugin.BaseCategoryAnswers;
            // Nothing is cached on this path, so the line appears once categories become ready.
            if (prefab == null || answers?.CategoriesReady != true) return "";
            var taxonomy = plugin.RuleTaxonomy;
            // When TeleportAll returns true, portal rules are passed to ItemLine as not mattering.
            bool portalMatters = !RuleControls.TeleportAll();
            if (answers.Generation != generation || taxonomy != ItemTooltips.taxonomy
                || portalMatters != portalsMatter || language != Texts.Generation)
            {
                Lines.Clear();
                generation = answers.Generation;
                ItemTooltips.taxonomy = taxonomy;
                portalsMatter = portalMatters;
                language = Texts.Generation;
            }
            if (Lines.TryGetValue(prefab, out var cached))
                return cached;

            var summary = Core.Interface.RuleText.ItemLine(answers.Resolve(prefab), CategoryText.For(taxonomy),
                Texts.Get, RuleControls.OpenValueName, portalMatters);
            // Cut runs before Escape, so shortening to 80 characters cannot split an escape
            // sequence; the leading newline puts the line under the tooltip text.
            cached = summary == null ? ""
                : "\n<color=" + Texts.Color(Tone.Hint) + ">" + Texts.Escape(Core.Interface.RuleText.Cut(Texts.Get(summary), 80)) + "</color>";
            // Caps the cache at 4096 prefabs; past that, lines are still built but recomputed on
            // each call.
            if (Lines.Count < 4096)
                Lines[prefab] = cached;
            return cached;
        }
    }

    /// "Where would it go?" only on the item whose tooltip is created by the player
    /// or container grid while the inventory is visible.
    [HarmonyPatch]
    internal static class WhereTooltip
    {
        /// <summary>
        /// Set on every CreateItemTooltip call, and null when the grid is neither the player grid
        /// nor the container grid.
        /// </summary>
        static ItemDrop.ItemData item;
        static bool missingReported;

        /// <summary>
        /// Also requires the inventory to be visible, so an item left over after closing it never
        /// matches.
        /// </summary>
        internal static ItemDrop.ItemData Item => item != null && InventoryGui.IsVisible() ? item : null;

        static System.Reflection.MethodBase TargetMethod()
            => AccessTools.DeclaredMethod(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip),
                new[] { typeof(ItemDrop.ItemData), typeof(UITooltip) });

        /// <summary>
        /// Returning false makes Harmony skip this patch class; the warning and fault are reported
        /// only once.
        /// </summary>
        static bool Prepare()
        {
            if (TargetMethod() != null)
                return true;
            if (!missingReported)
            {
                missingReported = true;
                DisplayFaults.Add(Core.Interface.DisplayPart.Where);
                ItemTooltips.Log?.LogWarning("\"Where would it go?\" in item tooltips turned off: "
                    + "InventoryGrid.CreateItemTooltip(ItemData, UITooltip) not found. "
                    + "Stashing and the rule panel keep working.");
            }
            return false;
        }

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Before(InventoryGrid __instance, ItemDrop.ItemData item)
        {
            var gui = InventoryGui.instance;
            // Unity truthiness on gui avoids using a destroyed InventoryGui.
            WhereTooltip.item = gui && (__instance == gui.m_playerGrid || __instance == gui.ContainerGrid) ? item : null;
        }
    }
}
