/*
 * Builds the player-facing account of a finished transfer run. ResultItem pairs a display name
 * with a count, ResultLine groups items under a label along with a kind and an optional reason or
 * refusal, and ResultSummary holds those lines under a title chosen by the run kind. The displayed
 * text is built as Message values each time Shown, Text or Title is read. Bound shortens plain
 * strings to a length limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Transfers
{
    public sealed class ResultItem : IEquatable<ResultItem>
    {
        public ResultItem(string name, int count)
        {
            // A null name becomes empty, so Equals, GetHashCode and ToString never see null.
            Name = name ?? "";
            Count = count;
        }
        public string Name { get; }
        public int Count { get; }
        /// <summary>
        /// A count of 1 or less shows the bare name; a count of 3 gives the item message with name
        /// and times set to 3.
        /// </summary>
        public object Shown =>
            Count > 1 ? Message.Of("prilero_result_item").With("name", Name).With("times", Count) : (object)Name;
        public bool Equals(ResultItem other) =>
            other != null && other.Name == Name && other.Count == Count;
        public override bool Equals(object obj) =>
            obj is ResultItem other && Equals(other);
        public override int GetHashCode() =>
            StringComparer.Ordinal.GetHashCode(Name) ^ Count;
        public override string ToString() =>
            Count > 1 ? Name + " ×" + Count : Name;
    }

    public sealed class ResultLine
    {
        private readonly Message said;
        internal ResultLine(ResultKind kind, RunReason? reason, TransferRefusal? refusal,
            int count, Message label, IReadOnlyList<ResultItem> items = null, int more = 0,
            Message said = null)
        {
            Kind = kind;
            Reason = reason;
            Refusal = refusal;
            Count = count;
            Label = label;
            // Null items become an empty array, so Text can read Items.Count without a null check.
            Items = items ?? Array.Empty<ResultItem>();
            More = more;
            this.said = said;
        }
        public ResultKind Kind { get; }
        public RunReason? Reason { get; }
        public TransferRefusal? Refusal { get; }
        public int Count { get; }
        public Message Label { get; }
        public IReadOnlyList<ResultItem> Items { get; }
        public int More { get; }
        /// <summary>
        /// A supplied said message overrides everything else. Otherwise a line with no items is
        /// just the label, and a line with items adds them as a comma list, passing More to
        /// WithMore.
        /// </summary>
        public Message Text => said ?? (Items.Count == 0 ? Label
            : Message.Of("prilero_result_line").With("label", Label)
                .With("items", MessageList.Of(ListKind.Comma,
                        Items.Select(x => x.Shown)).WithMore(More)));
    }

    /// The small player-facing account of a finished transfer run: what moved, what
    /// is not in that container yet and why, and what could not be filed at all.
    public sealed class ResultSummary
    {
        /// Bound for player-facing description text.
        public const int MaximumText = 200;

        public RunKind Kind { get; }
        /// <summary>
        /// Any kind other than Stash or StoreKey falls through to the cleanup title.
        /// </summary>
        public Message Title => Kind == RunKind.Stash
            ? Message.Of("prilero_result_title_stash")
            : Kind == RunKind.StoreKey ? Message.Of("prilero_result_title_stash_key")
            : Message.Of("prilero_result_title_cleanup");
        public Message Headline { get; }
        public IReadOnlyList<ResultLine> Lines { get; }
        public int MoreLines { get; }

        public bool Empty => Lines.Count == 0;

        internal ResultSummary(RunKind kind, Message headline,
            IReadOnlyList<ResultLine> lines, int more = 0)
        {
            Kind = kind;
            Headline = headline;
            Lines = lines;
            MoreLines = more;
        }

        public static string Bound(string text, int maximum)
        {
            // A limit below 1 is refused because one character is always reserved for the
            // ellipsis.
            if (maximum < 1) throw new ArgumentOutOfRangeException(nameof(maximum));
            if (text == null || text.Length <= maximum) return text ?? "";
            // With text "abcdefg" and maximum 5, the cut is 4, giving "abcd…". With maximum 1, the
            // result is just "…".
            int cut = maximum - 1;
            // Never split a surrogate pair into an unpaired (invalid) UTF-16 unit.
            if (cut > 0 && char.IsHighSurrogate(text[cut - 1])) cut--;
            return text.Substring(0, cut) + "…";
        }
    }
}
