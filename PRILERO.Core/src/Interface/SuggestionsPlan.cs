using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// The categorisation hints the panel turns into buttons: a category that covers <see cref="RuleSuggestion.Percent"/>
    /// of the range, and the catalogued items no everything-keyword matches
    /// (<docs mode="excerpt" location="docs/configuration.md#categorisation-hints">Categorisation
    /// hints</docs>).
    /// </summary>
    public sealed class RuleSuggestions
    {
        internal RuleSuggestions(string category, int stacks, int total, IReadOnlyList<string> missed) =>
            (Category, Stacks, Total, Missed) = (category, stacks, total, missed);

        /// <summary>The single category a rule would cover, or <see langword="null"/> when no catalogued category reaches <see cref="RuleSuggestion.Percent"/>.</summary>
        public string Category { get; }

        /// <summary>Categorised stacks that reach <see cref="Category"/>, children included.</summary>
        public int Stacks { get; }

        /// <summary>Categorised stacks in the range.</summary>
        public int Total { get; }

        /// <summary>The prefabs, distinct, of stacks that are neither accepted nor marked never, in first-seen order.</summary>
        public IReadOnlyList<string> Missed { get; }

        /// <summary>Whether there is a button to draw.</summary>
        public bool Any => Category != null || Missed.Count != 0;

        /// <summary>The buttons, for spotting a re-read that changed nothing.</summary>
        public string Signature => Category + "|" + string.Join(",", Missed);

        /// <summary>The empty result: no button, so the rows keep the height they always had.</summary>
        public static readonly RuleSuggestions None = new RuleSuggestions(null, 0, 0, System.Array.Empty<string>());
    }

    /// <summary>
    /// Computes what the panel should suggest, and where each button goes.
    /// </summary>
    public static class RuleSuggestion
    {
        /// <summary>The share of the range, in percent, a category needs to cover before the button appears.</summary>
        public const int Percent = 60;

        /// <summary>The fewest stacks a category can cover before the button is worth the row.</summary>
        public const int MinimumStacks = 1;

        /// <summary>The items the DELETE ALWAYS note names before it counts the rest.</summary>
        public const int Listed = 12;

        /// <summary>The categorisation hints the panel turns into buttons: a category covering <see cref="Percent"/>
        /// of the range, and the catalogued items no everything-keyword matches
        /// (<docs mode="excerpt" location="docs/configuration.md#categorisation-hints">Categorisation
        /// hints</docs>).</summary>
        /// <param name="stacks">Every stack in the range.</param>
        /// <param name="memberCount">The items in a category, children included; breaks a tie (the fewer, the more proper). May be <see langword="null"/> to leave ties to the name.</param>
        public static RuleSuggestions Find(
            ClassificationTaxonomy taxonomy, IReadOnlyList<SuggestionStack> stacks, bool hasRule, System.Func<string, int> memberCount = null)
        {
            if (taxonomy == null) throw new System.ArgumentNullException(nameof(taxonomy));
            if (stacks == null) throw new System.ArgumentNullException(nameof(stacks));

            // Missed is gathered even when the chest has a rule. Ordinal comparison keeps prefabs
            // that differ only in case apart, and first-seen order is kept.
            var missed = stacks.Where(x => !x.Accepted && !x.Never)
                .Select(x => x.Prefab)
                .Distinct(StringComparer.Ordinal).ToList();

            string category = null; int count = 0;
            // With a rule in place only the missed list is offered. With MinimumStacks at 1, an
            // empty range skips the counting.
            if (!hasRule && stacks.Count >= MinimumStacks)
            {
                // A stack counts once for a category whatever its own tags, climbed once.
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var stack in stacks)
                {
                    // Per-stack set: a stack tagged with two leaves under one parent still adds
                    // only one to that parent.
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var leaf in stack.Categories)
                    {
                        // The body is empty because the climb happens in the condition. It stops
                        // at a null parent, at an id the taxonomy does not hold, or at an id this
                        // stack already reached, which also ends a climb that meets a walked path.
                        for (var id = leaf; id != null && taxonomy.Categories.ContainsKey(id) && seen.Add(id); id = taxonomy.ParentOf(id))
                        {
                        }
                    }
                    foreach (var id in seen) counts[id] = counts.TryGetValue(id, out var c) ? c + 1 : 1;
                }
                foreach (var entry in counts)
                {
                    // Integer form of count/total >= 60%, widened to long against overflow. The
                    // denominator is every stack, untagged ones included. With 10 stacks, 6 pass
                    // (600 >= 600) and 5 fail.
                    if (entry.Value < MinimumStacks || entry.Value * 100L < stacks.Count * (long)Percent) continue;
                    // Dictionary order is not fixed, so Better must settle every tie to make the
                    // pick repeatable.
                    if (category == null || Better(taxonomy, entry.Key, entry.Value, category, count, memberCount))
                    {
                        category = entry.Key; count = entry.Value;
                    }
                }
            }

            // Nothing to show returns the shared None instance.
            return category == null && missed.Count == 0 ? RuleSuggestions.None : new RuleSuggestions(category, count, stacks.Count, missed.AsReadOnly());
        }

        /// <summary>
        /// True when id should replace best as the suggestion.
        /// </summary>
        private static bool Better(ClassificationTaxonomy taxonomy, string id, int count, string best, int bestCount, System.Func<string, int> memberCount)
        {
            // The deeper category wins, then the one covering more stacks, then the one with fewer members, then the name.
            var depth = taxonomy.DepthOf(id);
            var bestDepth = taxonomy.DepthOf(best);
            // An ancestor always counts at least as many stacks as its descendants, so comparing
            // count first would always favour the broadest category.
            if (depth != bestDepth) return depth > bestDepth;
            if (count != bestCount) return count > bestCount;
            if (memberCount != null)
            {
                var members = memberCount(id);
                var bestMembers = memberCount(best);
                if (members != bestMembers) return members < bestMembers;
            }
            return StringComparer.Ordinal.Compare(id, best) < 0;
        }

        /// <summary>The button's face: it names the category, so reading it is reading what the rule will say.</summary>
        public static Message SetText(string category) =>
            Message.Of("prilero_suggest_set").With("category", category ?? "");

        /// <summary>The button's explanation: what it sets, over how many of the stacks.</summary>
        public static Tooltip SetTip(string category, int stacks, int total) =>
            Tooltip.Of(SetText(category),
                Message.Of("prilero_suggest_set_tip").With("category", category ?? "").With("stacks", stacks).Count(total));

        /// <summary>The note's heading.</summary>
        public static Message AlwaysText => Message.Of("prilero_suggest_always");

        /// <summary>The note's explanation: the items themselves, with the count of the rest when the list runs past <see cref="Listed"/>.</summary>
        /// <param name="names">The item names, one per distinct item; duplicates are dropped.</param>
        public static Tooltip AlwaysTip(IReadOnlyList<string> names, bool hasRule)
        {
            if (names == null) throw new System.ArgumentNullException(nameof(names));
            // These are display names, so duplicates are judged by the current culture rather than
            // ordinally.
            var distinct = names.Distinct(StringComparer.CurrentCulture).ToList();
            // Of 15 distinct names, 12 are listed and WithMore gets 3. Of 5, it gets 0.
            var list = MessageList.Of(ListKind.Comma, distinct.Take(Listed)).WithMore(System.Math.Max(0, distinct.Count - Listed));
            return Tooltip.Of(AlwaysText, Message.Of(hasRule ? "prilero_suggest_always_tip_rule" : "prilero_suggest_always_tip")
                .With("items", list, Tone.Label));
        }

        /// <summary>The dismiss button's explanation; the cross already says it closes.</summary>
        public static Tooltip DismissTip =>
            Tooltip.Of(Message.Of("prilero_suggest_dismiss"), Message.Of("prilero_suggest_dismiss_tip"));

        /// <summary>The widths of the Set button and the note beside the dismiss button, and how many rows the Set button takes.</summary>
        public static (float set, float always, int lines) Rows(float set, float always, float dismiss, float row, float gap)
        {
            // Space left beside the dismiss button, never negative. With row 300, dismiss 20 and
            // gap 4, that is 276. When Set shows, it takes that space and the note drops to a row
            // of its own up to the full width. Otherwise the note sits beside dismiss and no Set
            // row is counted.
            var width = System.Math.Max(0, row - dismiss - gap);
            return set > 0
                ? (System.Math.Min(set, width), always > 0 ? System.Math.Min(always, row) : 0, 1)
                : (0, always > 0 ? System.Math.Min(always, width) : 0, 0);
        }
    }
}
