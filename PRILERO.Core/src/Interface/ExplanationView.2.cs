/*
 * Turns a placement explanation into text for players: a full sentence for one placement, and a
 * shorter hover-card line worded for either clean-up or the store key. Both methods take the same
 * path. A Move with a chosen chest names where the item goes. Any other outcome maps to a short
 * reason. For store-key NoChest, NoRoom and Blocked outcomes, AzuAutoStore wording takes over, and
 * otherwise the text says the item stays put. Display names come from optional caller callbacks
 * through Shown, and every returned string passes through Bound, so none exceeds MaximumText.
 */
using System;
using PRILERO.Core.Transfers;

namespace PRILERO.Core.Interface;

/// <summary>How a <see cref="PlacementExplanation"/> reads for a player.
/// Shared so every place that explains a placement says the same thing
/// for the same decision. Pure - no game API.</summary>
public static class ExplanationView
{
    /// <summary>
    /// Length cap that Bound applies; a longer text is cut to 159 characters plus an ellipsis, 160
    /// in total.
    /// </summary>
    public const int MaximumText = 160;

    /// <summary>`cleanup` words the sentence for clean-up rather than the
    /// store key. Names come from the caller so this stays free of game
    /// lookups; a null or blank name falls back to the prefab or
    /// "a chest nearby". `azuStores` rewords the cases no rule can take as
    /// left to AzuAutoStore's own settings.</summary>
    public static string Sentence(
        PlacementExplanation explanation,
        bool cleanup,
        Func<string, string> chestName = null,
        Func<string, string> itemName = null,
        bool azuStores = false)
    {
        if (explanation == null)
        {
            throw new ArgumentNullException(nameof(explanation));
        }

        // If the callback is null, or returns null, empty or whitespace, the raw prefab is used as
        // the item's name.
        var item = Shown(itemName?.Invoke(explanation.Prefab), explanation.Prefab);
        if (explanation.Outcome == PlacementOutcome.Move && explanation.ChosenId != null)
        {
            var chest = Shown(chestName?.Invoke(explanation.ChosenId), "a chest nearby");
            // Chest names get a leading article, except the exact phrase "this chest", which reads
            // correctly without one.
            if (chest != "this chest")
            {
                chest = "the " + chest;
            }

            return Bound(cleanup
                ? $"Clean up nearby would move {item} to {chest}."
                : $"The store key would put {item} in {chest}.");
        }

        // Reason clause for outcomes that are not a move; a Move with no chosen chest, or Blocked
        // with no reason attached, maps to empty, which later drops the colon and reason.
        var why = explanation.Outcome switch
        {
            PlacementOutcome.NoRoom => "the chests that take it are full",
            PlacementOutcome.NoChest => "no chest nearby takes it",
            PlacementOutcome.Blocked when explanation.Blocked != null =>
                CleanupReport.Describe(explanation.Blocked.Value),
            PlacementOutcome.Stays => "it belongs here",
            PlacementOutcome.Kept => "it is protected or in use",
            PlacementOutcome.NotReady => "categories are still loading",
            PlacementOutcome.OptedOut => "this chest is set to \"Don't clean up\"",
            PlacementOutcome.Skipped => CleanupReport.Describe(CleanupReason.ChestLimit),
            _ => string.Empty,
        };
        // Only store-key wording with AzuAutoStore present hands these no-rule cases to that mod;
        // clean-up wording always falls through to the general sentence below.
        if (!cleanup && azuStores && explanation.Outcome is
                PlacementOutcome.NoChest or PlacementOutcome.NoRoom or PlacementOutcome.Blocked)
        {
            return Bound((explanation.Outcome == PlacementOutcome.NoChest
                              ? "No chest rule nearby takes " + item
                              : explanation.Outcome == PlacementOutcome.NoRoom
                                  ? "The chests whose rules take " + item + " are full"
                                  : "No ruled chest can take " + item +
                                    (why.Length == 0 ? string.Empty : " (" + why + ")")) +
                          ", so AzuAutoStore's own settings decide where the store key puts it.");
        }

        // General case, which also covers NoChest, NoRoom and Blocked when AzuAutoStore is absent:
        // clean-up leaves the item in the chest, and the store key keeps it in the inventory; an
        // empty reason ends the sentence at a plain period.
        return Bound((cleanup ? $"Clean up nearby would leave {item} in this chest" : $"The store key would keep {item} in your inventory") +
                     (why.Length == 0 ? "." : ": " + why + "."));
    }

    /// <summary>A hover card's line: where the item would go, prefixed by
    /// the action and, when given, the stash stack key.</summary>
    public static string Tooltip(
        PlacementExplanation explanation,
        bool cleanup,
        Func<string, string> chestName = null,
        bool azuStores = false,
        string stackKey = null)
    {
        if (explanation == null)
        {
            throw new ArgumentNullException(nameof(explanation));
        }

        // Store-key lines show the stack key in brackets only when one is given, e.g. "Stash stack
        // [3]: ".
        var verb = cleanup ? "Clean up: " :
            string.IsNullOrEmpty(stackKey) ? "Stash stack: " : $"Stash stack [{stackKey}]: ";
        if (explanation.Outcome == PlacementOutcome.Move && explanation.ChosenId != null)
        {
            var chest = Shown(chestName?.Invoke(explanation.ChosenId), "a chest nearby");
            // Clean-up into the chest being viewed reads as staying; other clean-up targets read
            // "moves to X", while store-key lines give just the chest name after the prefix.
            return Bound(verb + (cleanup && chest == "this chest" ? "stays here" : (cleanup ? "moves to " : string.Empty) + chest));
        }

        // Unlike Sentence, Stays has no reason here, so its line is a bare "stays here".
        var why = explanation.Outcome switch
        {
            PlacementOutcome.NoRoom => "the chests that take it are full",
            PlacementOutcome.NoChest => "no chest nearby takes it",
            PlacementOutcome.Blocked when explanation.Blocked != null =>
                CleanupReport.Describe(explanation.Blocked.Value),
            PlacementOutcome.Kept => "protected or in use",
            PlacementOutcome.NotReady => "categories are still loading",
            PlacementOutcome.OptedOut => "this chest is set to \"Don't clean up\"",
            PlacementOutcome.Skipped => CleanupReport.Describe(CleanupReason.ChestLimit),
            _ => string.Empty,
        };
        if (!cleanup && azuStores && explanation.Outcome is
                PlacementOutcome.NoChest or PlacementOutcome.NoRoom or PlacementOutcome.Blocked)
        {
            // NoChest uses its own rule-specific phrase, while NoRoom and Blocked reuse the reason
            // clause computed above.
            return Bound(verb + "AzuAutoStore's own settings decide (" +
                         (explanation.Outcome == PlacementOutcome.NoChest
                              ? "no chest rule nearby takes it"
                              : why) + ")");
        }

        return Bound(verb + (cleanup ? "stays here" : "stays in your inventory") +
                     (why.Length == 0 ? string.Empty : " (" + why + ")"));
    }

    private static string Shown(string text, string fallback)
    {
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    private static string Bound(string text)
    {
        // Example: a 200-character text becomes its first 159 characters plus "…", exactly
        // MaximumText long; text of 160 or fewer characters is returned unchanged.
        return text.Length > MaximumText ? text.Substring(0, MaximumText - 1) + "…" : text;
    }
}
