using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Transfers;

namespace PRILERO.Interface;

// Appends a chest's rule label and its highlight reason to the hover text,
// after BetterUI's postfix has written its own.
[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
internal static class ChestLabels
{
    internal const string BetterUi = "MK_BetterUI";

    private static bool failed;
    internal static ManualLogSource Log;

    /// <summary>
    /// Looks up the game's CheckAccess(long). Returns null when it is absent, does not return bool,
    /// or the lookup throws a recoverable error.
    /// </summary>
    private static Func<Container, long, bool> Bind()
    {
        try
        {
            MethodInfo method = AccessTools.DeclaredMethod(typeof(Container), "CheckAccess", new[] { typeof(long) });
            return method != null && method.ReturnType == typeof(bool)
                ? AccessTools.MethodDelegate<Func<Container, long, bool>>(method)
                : null;
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e)) { return null; }
    }

    // Null when the game declares no such access test; then only the ward check applies.
    private static readonly Func<Container, long, bool> CheckAccess = Bind();

    // The built label is kept per chest until its payload, the taxonomy or the language changes.
    private sealed class Cached
    {
        internal object Taxonomy;
        internal string Payload = "\0";
        internal int Language = -1;
        internal string Line = "";
    }

    private static readonly ConditionalWeakTable<Container, Cached> Cache = new();

    /// <summary>
    /// The ward check runs only for chests with m_checkGuardStone set. The game's own access test
    /// runs only when it was bound.
    /// </summary>
    private static bool Accessible(Container chest, long player) =>
        (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
        && (CheckAccess == null || CheckAccess(chest, player));

    [HarmonyPostfix]
    [HarmonyAfter(BetterUi)]
    [HarmonyPriority(Priority.Low)]
    private static void Append(Container __instance, ref string __result)
    {
        // After a failure the patch stays inert, and an empty hover text is never given a label.
        if (failed || string.IsNullOrEmpty(__result)) return;
        Plugin plugin = Plugin.Instance;
        if (plugin == null) return;
        try
        {
            string payload = plugin.Settings.ShowChestLabels.Value ? ChestRuleStore.Payload(__instance) : "";
            var reason = plugin.Arrivals.Reason(__instance) ?? plugin.Highlight.Reason(__instance);
            if (payload.Length == 0 && reason is null) return;
            var player = Player.m_localPlayer;
            // Without a local player or without access, neither the rule label nor the highlight
            // reason is added.
            if (!player || !Accessible(__instance, player.GetPlayerID())) { return; }
            string why = reason is { } value ? WhyLine(value.Item1, value.Item2) : "";
            if (payload.Length == 0)
            {
                __result += why;
                return;
            }
            // Rebuilt only when the payload, the taxonomy or the language generation changes.
            ClassificationTaxonomy taxonomy = plugin.RuleTaxonomy;
            Cached memo = Cache.GetOrCreateValue(__instance);
            // && binds tighter than ||, so this reads: the payload differs, or the taxonomy
            // differs, or the language differs. The reference test skips the string compare when
            // the same instance comes back.
            if (!ReferenceEquals(memo.Payload, payload)
                && !StringComparer.Ordinal.Equals(memo.Payload, payload)
                || !ReferenceEquals(memo.Taxonomy, taxonomy)
                || memo.Language != Texts.Generation)
            {
                memo.Payload = payload;
                memo.Taxonomy = taxonomy;
                memo.Language = Texts.Generation;
                string label = Label(plugin, payload, taxonomy);
                // A chest whose payload holds no rule caches an empty line, so later hovers add
                // nothing.
                memo.Line = label is null ? "" : "\n<color=#E8B04A>" + label + "</color>";
            }
            if (memo.Line.Length != 0) { __result += memo.Line; }
            __result += why;
        }
        // A failure turns the labels off for the session; the hover text is left as it was.
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
            failed = true;
            DisplayFaults.Add(DisplayPart.Labels);
            Log?.LogWarning("Chest labels turned off: " + e.GetType().Name + ": " + e.Message);
        }
    }

    internal static string Label(Plugin plugin, string payload, ClassificationTaxonomy taxonomy)
    {
        ContainerPolicyRead read = plugin.RuleEvaluator.Read(payload, taxonomy);
        var text = read.HasRule
            ? Core.Interface.RuleText.Label(read.Rules, CategoryText.For(taxonomy), RuleControls.ItemName, Texts.Get, RuleControls.OpenValueName)
            : null;
        // Plain swaps one character for one character, so it keeps the length Cut produced.
        return text is null ? null : Plain(Core.Interface.RuleText.Cut(Texts.Get(text), 56));
    }

    /// <summary>
    /// This is a single entry shared by all chests, so only repeated hovers with the same kind,
    /// message, colour and language reuse it.
    /// </summary>
    private static string whyLine = "";

    // Recomputed only when the kind, its message, the colour or the language changes.
    private static (ChestHighlight.Kind, Core.Messages.Message, UnityEngine.Color, int) whyKey;

    private static string WhyLine(ChestHighlight.Kind kind, Core.Messages.Message why)
    {
        var colour = ChestHighlight.ColorOf(kind);
        // The message is compared by reference, so an equal but newly built Message still rebuilds
        // the line.
        if (whyKey.Item1 != kind || !ReferenceEquals(whyKey.Item2, why) || whyKey.Item3 != colour || whyKey.Item4 != Texts.Generation)
        {
            whyKey = (kind, why, colour, Texts.Generation);
            whyLine = "\n<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(colour) + ">" + Texts.Get(why) + "</color>";
        }
        return whyLine;
    }

    // A name is data and may itself carry angle-bracket markup, and the
    // hover line parses rich text, so the brackets must not survive.
    private static string Plain(string text) => text.Replace("<", "‹").Replace(">", "›");
}
