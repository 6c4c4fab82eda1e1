using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Integrations;

namespace PRILERO.Interface;

/// What an item already is and what its rules would do, on the item's own tooltip.
///
/// The tooltip layout belongs to the game, so this gets the finished text and adds a
/// line to it rather than building one.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class ItemTooltips
{
    /// Prefab name to the finished line — the tooltip runs every frame, and re-resolving
    /// an item's answer for each one was the whole cost. Cleared when the membership
    /// generation, the view's taxonomy or the portal toggle changes.
    private static readonly Dictionary<string, string> Lines = new(StringComparer.Ordinal);
    private static long generation = long.MinValue;
    private static object taxonomy;
    private static bool WithPortals = true;

    /// Disabled for good after the first failure — this handler runs for every item the
    /// game describes, so a throwing answer source would otherwise log many times over.
    private static bool failed;
    private static bool whereFailed;
    internal static ManualLogSource Log;

    [HarmonyPriority(Priority.Low), HarmonyPostfix]
    private static void Append(ItemDrop.ItemData item, bool appending, ref string __result)
    {
        // The appending variant is a nested call for the same item, so skipping it keeps the line
        // from being added twice.
        if (appending || item == null || __result == null) return;
        Plugin plugin = Plugin.Instance;
        if (plugin == null) return;
        if (!failed && plugin.Settings.ShowItemCategories.Value)
            try { __result += Line(plugin, item); }
            catch (Exception error) when (OptionalFailure.Recoverable(error))
            {
                failed = true;
                DisplayFaults.Add("categories in item tooltips");
                Log?.LogWarning("Item category tooltips turned off: " + error.GetType().Name + ": " + error.Message);
            }
        // Added only for the item a player or container grid is hovering. Tooltips from elsewhere
        // get no line.
        if (!whereFailed && item == WhereTooltip.Item)
            try { if (plugin.RuleEditor?.TooltipLine(item) is { Length: > 0 } line) __result += "\n\n" + line; }
            catch (Exception error) when (OptionalFailure.Recoverable(error))
            {
                whereFailed = true;
                DisplayFaults.Add("\"where it would go\" in item tooltips");
                Log?.LogWarning("\"Where would it go?\" tooltip line turned off: " + error.GetType().Name + ": " + error.Message);
            }
    }

    /// The same "is this routed?" question the rule panel answers, judged against the
    /// membership the rules actually produce — one answer, wherever it is shown.
    private static string Line(Plugin plugin, ItemDrop.ItemData item)
    {
        string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null;
        ICategoryAnswers answers = plugin.CategoryAnswers;
        if (prefab == null || answers == null || !answers.CategoriesReady) return "";

        ClassificationTaxonomy view = plugin.RuleTaxonomy;
        // The toggle is part of the key: when it flips, the derived membership flips with
        // it while the underlying generation does not, and an entry resolved one way would
        // sit in the dictionary forever.
        bool portalsMatter = !RuleControls.TeleportAll();
        // Any change of generation, view or portal setting drops the whole cache, not single
        // entries.
        if (answers.Generation != generation || !ReferenceEquals(view, taxonomy) || portalsMatter != WithPortals)
        {
            Lines.Clear();
            generation = answers.Generation; taxonomy = view; WithPortals = portalsMatter;
        }
        if (Lines.TryGetValue(prefab, out string cached)) return cached;

        string text = RuleText.ItemLine(answers.Resolve(prefab), view, RuleControls.OpenValueName,
            portalsMatter);
        cached = text.Length == 0 ? ""
            : "\n<color=#E8B04A>" + text.Replace("<", "‹").Replace(">", "›") + "</color>";
        // The cache is capped at 4096 entries. Past that, lines are still built but no longer
        // stored.
        if (Lines.Count < 4096) Lines[prefab] = cached;
        return cached;
    }
}
