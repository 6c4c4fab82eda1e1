using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// Words describing what highlighting is doing — state first, where it points second.
    /// </summary>
    public static class HighlightText
    {
        /// <summary>The most names in a tooltip before the rest are said as a count.</summary>
        public const int MaximumListed = 12;

        /// <summary>How many chest names a tooltip gives before the rest are counted.</summary>
        public const int LabelNames = 2;

        /// <summary>The search indicator: what is being looked for and what it is doing.</summary>
        public static Message Status(bool active, int holds, int takes, bool scanning, float range, int subjects, bool withTakes)
        {
            // An inactive search shows no indicator at all, not even the "none found" line.
            if (!active)
            {
                return null;
            }

            // A zero or negative subject count is treated as one, so the plural forms never see
            // zero.
            subjects = Math.Max(1, subjects);
            if (holds == 0 && takes == 0)
            {
                // While a scan is still running, an empty result is not reported. Only a finished
                // search says nothing was found, with the range rounded half away from zero, so
                // 12.5 becomes 13 meters.
                return scanning
                    ? null
                    : Message.Of(withTakes ? "prilero_search_status_none_accepts" : "prilero_search_status_none")
                        .With("meters", (long)Math.Round(range, MidpointRounding.AwayFromZero))
                        .Count(subjects);
            }

            // `it` is the selection, agreeing in number with the count of subjects.
            Message it = Message.Of("prilero_search_this").Count(subjects);
            // When nothing holds the item, the holds phrase carries no count.
            Message holding = holds == 0
                ? Message.Of("prilero_search_status_holds_none").With("this", it)
                : Message.Of("prilero_search_status_holds").With("this", it).Count(holds);

            List<Message> parts = new List<Message> { holding };
            if (withTakes)
            {
                Message tagged = Message.Of("prilero_search_it").Count(subjects);
                // The "accepts_more" wording is used when some chests already hold the item, so
                // the takers read as extra chests.
                parts.Add(takes == 0
                    ? Message.Of("prilero_search_status_accepts_none").With("it", tagged)
                    : Message.Of(holds == 0 ? "prilero_search_status_accepts" : "prilero_search_status_accepts_more").With("it", tagged).Count(takes));
            }

            return Message.Of("prilero_search_status").With("parts", MessageList.Of(ListKind.Parts, parts));
        }

        /// <summary>
        /// The names a tooltip says: the first few distinct names, the rest given as a count.
        /// </summary>
        public static MessageList Names(IEnumerable<string> names, int shown = LabelNames)
        {
            if (names == null)
            {
                throw new ArgumentNullException(nameof(names));
            }
            // Empty names are dropped, and repeats are dropped by ordinal (case-sensitive)
            // comparison before counting, so duplicates never inflate the remainder.
            List<string> all = names.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).ToList();
            if (all.Count == 0)
            {
                // No usable name gives null rather than an empty list.
                return null;
            }

            // Five names with shown at 2 give two names and "3 more". A shown value below 1 still
            // lists one name.
            shown = Math.Max(1, shown);
            return MessageList.Of(ListKind.Comma, all.Take(shown)).WithMore(Math.Max(0, all.Count - shown));
        }

        /// <summary>
        /// What a tooltip says about the chests holding and accepting the thing searched for:
        /// a heading for the subject, then one line per chest, the rest given as a count.
        /// </summary>
        public static Tooltip Tooltip(
            MessageList subject,
            IReadOnlyList<Message> holding,
            IReadOnlyList<Message> taking)
        {
            if (holding == null || taking == null)
            {
                throw new ArgumentNullException(nameof(holding));
            }
            // With nothing to list, no tooltip is made.
            if (holding.Count == 0 && taking.Count == 0)
            {
                return null;
            }

            // Holding lines come before accepting lines, and the MaximumListed cap covers both
            // together: 10 holding and 5 accepting show 12 lines and "3 more".
            List<Message> lines = holding.Select(x => Message.Of("prilero_search_tip_holds").With("chest", x))
                .Concat(taking.Select(x => Message.Of("prilero_search_tip_accepts").With("chest", x))).ToList();
            MessageList details = MessageList.Of(ListKind.Lines, lines.Take(MaximumListed))
                .WithMore(Math.Max(0, lines.Count - MaximumListed));
            // A missing subject, or one with no names and no remainder, falls back to a heading
            // that says "it".
            return PRILERO.Core.Messages.Tooltip.Of(subject == null || (subject.Items.Count == 0 && subject.More == 0)
                    ? Message.Of("prilero_search_tip_heading_it")
                    : Message.Of("prilero_search_tip_heading").With("subject", subject),
                details);
        }

        /// <summary>The sentence a chest is headlined with on a hover — its name and how far away it is.</summary>
        public static Message TipChest(string chest, long meters, StackPlace stack)
        {
            Message stacked = ChestPlaceText.Stack(stack);
            if (stacked == null)
            {
                return Message.Of("prilero_search_tip_chest").With("chest", chest ?? "").With("meters", meters);
            }

            // With its place in a stack, when there is one.
            return Message.Of("prilero_search_tip_chest_at")
                .With("chest", chest ?? "").With("meters", meters).With("place", stacked);
        }

        /// <summary>
        /// Negative counts of other items are clamped to zero before they are said as "more".
        /// </summary>
        public static Message Holds(string name, int count, int otherItems) =>
            Message.Of("prilero_highlight_holds").With("items",
                MessageList.Of(ListKind.Comma, new[] { Message.Of("prilero_highlight_amount").With("item", name ?? "").With("amount", count) }).WithMore(Math.Max(0, otherItems)));

        /// <summary>
        /// Without names, the sentence falls back to "it".
        /// </summary>
        public static Message Accepts(MessageList names) => names == null
            ? Message.Of("prilero_highlight_accepts_it")
            : Message.Of("prilero_highlight_accepts").With("items", names);

        public static Message Stays(string name, int otherItems, bool full)
        {
            otherItems = Math.Max(0, otherItems);
            // The count covers the named item plus the others, so 2 others give 3 for the plural
            // choice.
            return Message.Of(full ? "prilero_highlight_stays_full" : "prilero_highlight_stays")
                .With("items", MessageList.Of(ListKind.Comma, new[] { name ?? "" }).WithMore(otherItems))
                .Count(1 + otherItems);
        }

        /// <summary>The takers setting's sentence, when its button is what is being pointed at.</summary>
        public static Tooltip TakesToggle(bool on) => PRILERO.Core.Messages.Tooltip.Of(
            Message.Of("prilero_search_takers"),
            Message.Of(on ? "prilero_search_takers_on" : "prilero_search_takers_off"));
    }
}
