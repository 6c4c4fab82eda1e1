using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Transfers;

namespace PRILERO.Interface;

/// <summary>
/// Adds a chest's rule, in the same label the panel uses, to the chest's hover text.
/// Runs after MK_BetterUI's own hover patch. Plain text only, in one colour.
///
/// Only for chests the local player could open, and only when the labels setting is on.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
internal static class ChestLabels
{
    internal const string BetterUi = "MK_BetterUI";

    /// <summary>
    /// Once set, the label is never added again for the rest of the session.
    /// </summary>
    private static bool failed;

    /// <summary>The game's own access check, when it has one.</summary>
    private static Func<Container, long, bool> Bind()
    {
        try
        {
            // Bound once, at type load, to Container.CheckAccess(long) when it exists and returns
            // bool; otherwise only the ward decides.
            var ask = AccessTools.DeclaredMethod(typeof(Container), "CheckAccess", [typeof(long)]);
            return ask?.ReturnType == typeof(bool)
                ? AccessTools.MethodDelegate<Func<Container, long, bool>>(ask, null, true)
                : null;
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error))
        {
            return null;
        }
    }

    private static readonly Func<Container, long, bool> CheckAccess = Bind();

    /// <summary>Whether the player could open the chest: its ward, when it checks one,
    /// and the game's own access check, when there is one.</summary>
    private static bool Accessible(Container chest, long player) =>
        (!chest.m_checkGuardStone
            || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
        && (CheckAccess == null || CheckAccess(chest, player));

    /// <summary>
    /// The last label worked out for a chest, kept while the chest lives.
    /// </summary>
    private sealed class Cached
    {
        /// <summary>Starts as a value no payload has, so the first hover always reads.</summary>
        internal string Payload = "\0";
        internal object Taxonomy;
        internal string Line = "";
    }

    /// <summary>
    /// Weak keys, so a destroyed chest's cached label goes with it and does not keep the chest
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Container, Cached> Cache = new();

    [HarmonyPostfix]
    [HarmonyAfter(BetterUi)]
    [HarmonyPriority(Priority.Low)]
    private static void Append(Container __instance, ref string __result)
    {
        // An empty hover text means nothing is shown for this chest, so nothing is added.
        if (failed || string.IsNullOrEmpty(__result)) return;
        var plugin = Plugin.Instance;
        if (plugin == null || !plugin.Settings.ShowChestLabels.Value) return;
        try
        {
            string payload = ChestRuleStore.Payload(__instance);
            if (payload.Length == 0) return;
            var local = Player.m_localPlayer;
            if (!local || !Accessible(__instance, local.GetPlayerID())) return;
            var taxonomy = plugin.RuleTaxonomy;
            var cache = Cache.GetOrCreateValue(__instance);
            // A reference check first, then an exact one, so an unchanged chest is not
            // read again.
            bool changed = !ReferenceEquals(cache.Payload, payload)
                && !StringComparer.Ordinal.Equals(cache.Payload, payload);
            // A new taxonomy object also rebuilds the label, since the same rule can read
            // differently under it.
            if (changed || !ReferenceEquals(cache.Taxonomy, taxonomy))
            {
                cache.Payload = payload;
                cache.Taxonomy = taxonomy;
                var read = plugin.RuleEvaluator.Read(payload, taxonomy);
                string label = read.HasRule
                    ? RuleText.Label(read.Rules, taxonomy, RuleControls.ItemName, RuleControls.OpenValueName)
                    : null;
                // With no rule or no label, the cache holds "", so later hovers add nothing
                // without reading again.
                cache.Line = label == null ? "" : "\n<color=#E8B04A>" + Plain(label) + "</color>";
            }
            if (cache.Line.Length > 0) __result += cache.Line;
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error))
        {
            // One mistake ends the marking for this session, with one sentence of why;
            // a hover-text patch must never be the thing that throws on every hover.
            failed = true;
            // Uses the same text as DisplayFaults.Labels, so the panel reports it once.
            DisplayFaults.Add("chest hover labels");
            Log?.LogWarning("Chest labels turned off: " + error.GetType().Name + ": " + error.Message);
        }
    }

    private static string Plain(string text)
    {
        // Angle brackets become look-alikes, so a label cannot open a rich-text tag.
        return text.Replace("<", "‹").Replace(">", "›");
    }

    /// <summary>The plugin's log; null until it is set.</summary>
    internal static BepInEx.Logging.ManualLogSource Log;
}
