namespace PRILERO.Core.Interface;

using System.Linq;
using PRILERO.Core.Classification;



/// <summary>
/// One bubble: what the panel draws for a part of a rule, with its kind and hover text.
/// </summary>
public sealed class RuleChip
{
    public RuleChip(string text, ChipKind kind, string detail = "")
    {
        // The text is required. A null detail becomes empty, so Detail is never null.
        Text = text ?? throw new System.ArgumentNullException(nameof(text));
        Kind = kind;
        Detail = detail ?? "";
    }

    /// <summary>The text, bounded.</summary>
    public string Text { get; }

    public ChipKind Kind { get; }

    /// <summary>The hover text: what the bubble stands for, in full.</summary>
    public string Detail { get; }
}

/// <summary>
/// A chest's rule as bubbles: a note when needed, the ticked categories, the filters, the Always and Never items, and the ignored categories.
/// </summary>
public static class RuleChips
{
    /// <summary>The longest text a bubble shows; longer text is cut and ends in an ellipsis.</summary>
    public const int MaximumText = 40;

    /// <summary>The rows of bubbles the panel lays out.</summary>
    public const int Rows = 2;

    /// <summary>The most bubbles <see cref="More"/> lists by name.</summary>
    public const int MaximumListed = 20;

    const string NoRuleCleanup = "Clean up nearby can move items out of a chest without a rule into a chest whose rule takes them.";

    /// <summary>
    /// The bubbles for a rule: a note when the rule needs one, the ticked categories, any filter, the Always items, the Never items, and the count of ignored categories.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<RuleChip> Build(
        System.Collections.Generic.IEnumerable<string> categories,
        string filters,
        System.Collections.Generic.IEnumerable<string> always,
        System.Collections.Generic.IEnumerable<string> never,
        int ignored = 0,
        string stasher = "stashing"
    )
    {
        // Blank names are dropped, and the first copy of each duplicate keeps its place. The
        // comparison uses the current culture, so which names count as duplicates depends on the
        // player's culture settings.
        static System.Collections.Generic.List<string> Names(
            System.Collections.Generic.IEnumerable<string> names
        ) =>
            names
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(System.StringComparer.CurrentCulture)
                .ToList();

        // Any null argument throws, but the exception always names categories.
        if (categories is null || filters is null || always is null || never is null)
            throw new System.ArgumentNullException(nameof(categories));
        var ticked = Names(categories);
        var pinned = Names(always);
        var excluded = Names(never);
        var bubbles = new System.Collections.Generic.List<RuleChip>();
        // The note uses counts taken after blanks and duplicates are removed. Any non-empty
        // filters string counts as a filter, even one made only of spaces.
        var note = Note(ticked.Count, pinned.Count, excluded.Count, filters.Length != 0, ignored, stasher);
        if (note is not null)
            bubbles.Add(note);
        // Only the bubble text is shortened; the hover text keeps the full name.
        bubbles.AddRange(
            ticked.Select(x => new RuleChip(Bound(x), ChipKind.Category, x + "\nEvery item in this category, unless a filter or Never says otherwise."))
        );
        if (filters.Length != 0)
            bubbles.Add(
                new RuleChip(
                    Bound("only " + filters),
                    ChipKind.Filter,
                    "Only " + filters + "\nAn item must match every filter. Rarity, upgrade level, damaged and crafter are checked on each stack as it moves."
                )
            );
        bubbles.AddRange(
            pinned.Select(x => new RuleChip(Bound(x), ChipKind.Always, "Always: " + x + "\nTaken whatever the categories and filters say, and preferred over chests that take it only by category, at the same priority."))
        );
        bubbles.AddRange(excluded.Select(x => new RuleChip(Bound(x), ChipKind.Never, "Never: " + x + "\nNever stored here, whatever the categories say.")));
        // Zero or a negative count adds nothing. 1 gives "1 ignored category" and 3 gives "3
        // ignored categories". This text is not shortened.
        if (ignored > 0)
            bubbles.Add(
                new RuleChip(
                    ignored + " ignored categor" + (ignored == 1 ? "y" : "ies"),
                    ChipKind.Note,
                    "Categories this rule names that this game doesn't have (removed, or from another version). They take nothing; Edit lists them."
                )
            );
        return bubbles.AsReadOnly();
    }

    /// <summary>
    /// The note for a chest without a rule, by what stashing does with such a chest.
    /// </summary>
    public static RuleChip NoRule(NoRuleStash stash) =>
        stash switch
        {
            NoRuleStash.ExistingOnly => new RuleChip(
                "No rule: stashing adds only items already in this chest.",
                ChipKind.Note,
                "Stashing puts an item here only if this chest already holds some of it.\n\n" + NoRuleCleanup
            ),
            NoRuleStash.Anything => new RuleChip(
                "No rule: stashing can put anything here.",
                ChipKind.Note,
                "AzuAutoStore's \"Must Have Existing Item To Pull\" is off, so its stashing fills chests without a rule with anything, after chests whose rules take the item.\n\n" + NoRuleCleanup
            ),
            _ => new RuleChip(
                "No rule: AzuAutoStore treats it normally.",
                ChipKind.Note,
                "AzuAutoStore stores into this chest as it would without PRILERO.\n\n" + NoRuleCleanup
            ),
        };

    /// <summary>
    /// The one note a rule can carry: filters alone deciding, or a rule that takes nothing; null otherwise.
    /// </summary>
    public static RuleChip Note(int categories, int always, int never, bool filters, int ignored, string stasher)
    {
        // Ignored categories count as categories here, so a rule that names an unknown category
        // gets no filters-only note. Always changes only the wording.
        if (categories + ignored == 0 && filters)
            return new RuleChip(
                always != 0
                    ? "Any item that matches the filters, and the Always items."
                    : "Any item that matches the filters.",
                ChipKind.Note,
                "No category is ticked, so the filters alone decide: every item that matches them is taken."
            );
        // Any category, Always item or ignored category means the rule takes something, so no note
        // is needed.
        if (categories + always + ignored != 0)
            return null;
        // Never never adds anything, so a rule with only Never items still takes nothing.
        return never == 0
            ? new RuleChip(
                "Takes nothing from " + stasher + ".",
                ChipKind.Caution,
                "This rule has no part this version can use. Tick a category or mark an item Always."
            )
            : new RuleChip(
                "Takes nothing: Never alone takes nothing.",
                ChipKind.Caution,
                "A rule with only Never items stores nothing here (" + stasher + " included). Tick a category or mark an item Always."
            );
    }

    /// <summary>
    /// Lays the bubbles out in at most two rows, in order: returns how many are shown. When not all fit, as many as fit are shown followed by a "+ more" bubble, whose place is returned in <paramref name="more"/>.
    /// </summary>
    public static int Fit(
        System.Collections.Generic.IReadOnlyList<float> widths,
        float rowWidth,
        float gap,
        System.Func<int, float> moreWidth,
        out (float Left, int Row)[] places,
        out (float Left, int Row)? more
    )
    {
        if (widths is null || moreWidth is null)
            throw new System.ArgumentNullException(nameof(widths));
        // The "+ more" bubble is tried only when the full list does not fit.
        var all = Place(widths, widths.Count, rowWidth, gap);
        if (all is not null)
        {
            places = all;
            more = null;
            return widths.Count;
        }
        // Bubbles are dropped from the end one at a time. The "+ more" width is asked for the
        // number hidden, so the bubble can grow as that number grows, and it is capped at the row
        // width.
        for (var shown = widths.Count - 1; shown >= 0; shown--)
        {
            var reserved = widths
                .Take(shown)
                .Append(System.Math.Min(moreWidth(widths.Count - shown), rowWidth))
                .ToList();
            var placed = Place(reserved, reserved.Count, rowWidth, gap);
            if (placed is not null)
            {
                places = placed.Take(shown).ToArray();
                more = placed[shown];
                return shown;
            }
        }
        places = System.Array.Empty<(float, int)>();
        more = (0f, 0);
        return 0;
    }

    /// <summary>In order, two rows, none wider than the row: null when they don't all fit.</summary>
    static (float Left, int Row)[] Place(
        System.Collections.Generic.IReadOnlyList<float> widths,
        int count,
        float rowWidth,
        float gap
    )
    {
        var places = new (float Left, int Row)[count];
        var left = 0f;
        var row = 0;
        for (var i = 0; i < count; i++)
        {
            // A bubble wider than the row is counted at the row width, so it takes a row by
            // itself.
            var width = System.Math.Min(widths[i], rowWidth);
            // The first bubble on a row never wraps, so an over-wide bubble cannot push the layout
            // onto new rows forever.
            if (left > 0f && left + width > rowWidth)
            {
                left = 0f;
                row++;
            }
            // There are only Rows (2) rows; a bubble that needs a third row makes the whole layout
            // fail.
            if (row >= Rows)
                return null;
            places[i] = (left, row);
            // A gap is added after every bubble, but a row ends without one. Example: row 100, gap
            // 4, widths 60 and 40 give 64 + 40 = 104 > 100, so the second bubble goes to row 1 at
            // 0.
            left += width + gap;
        }
        return places;
    }

    /// <summary>
    /// The text behind the "+ more" bubble: the bubbles after the first <paramref name="shown"/>, at most <see cref="MaximumListed"/> of them by name, then a count of the rest.
    /// </summary>
    public static string More(
        System.Collections.Generic.IReadOnlyList<RuleChip> chips,
        int shown
    )
    {
        if (chips is null)
            throw new System.ArgumentNullException(nameof(chips));
        // A shown count past the end gives an empty list, and a negative one skips nothing.
        var rest = chips.Skip(shown).ToList();
        static string Name(RuleChip chip) =>
            chip.Kind switch
            {
                ChipKind.Always => "Always: " + chip.Text,
                ChipKind.Never => "Never: " + chip.Text,
                _ => chip.Text,
            };
        // With 25 bubbles left over, 20 are listed by name and then "… and 5 more".
        return "Also in this rule\n"
            + string.Join("\n", rest.Take(MaximumListed).Select(Name))
            + (rest.Count > MaximumListed ? "\n… and " + (rest.Count - MaximumListed) + " more" : "");
    }

    /// <summary>
    /// 39 characters plus the ellipsis make exactly MaximumText (40), so a cut text is never longer
    /// than one that fits.
    /// </summary>
    static string Bound(string text) => text.Length <= MaximumText ? text : text.Substring(0, MaximumText - 1) + "…";
}
