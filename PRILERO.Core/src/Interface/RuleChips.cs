using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;

namespace PRILERO.Core.Interface
{
 /// <summary>The one place a chip list and its note are decided — the drawn list and its cap readout call here, so a count on screen always means the rule's count.</summary>
 public static class RuleChips
 {
  /// <summary>The most characters a chip's face shows; the whole word is in its tooltip.</summary>
  public const int MaximumText = 40;

  /// <summary>How many rows a rule's words may wrap onto before the overflow is folded.</summary>
  public const int Rows = 2;

  /// <summary>How many chips one "+ more" tooltip gives up before it folds too.</summary>
  public const int MaximumListed = 20;

  /// <summary>The name of the AzuAutoStore setting the no-rule note points the player at.</summary>
  public const string AzuMustHaveExisting = "Must Have Existing Item To Pull";

  /// <summary>A rule's chips in drawing order: its note, its categories, its filters, its always and never words, then how many parts were ignored.</summary>
  public static IReadOnlyList<RuleChip> Build(IEnumerable<string> categories, MessageList filters, IEnumerable<string> always, IEnumerable<string> never, int ignored = 0, Stasher stasher = Stasher.Prilero, ISet<string> outside = null, string container = "")
  {
   if (categories == null || always == null || never == null)
    throw new ArgumentNullException(nameof(categories));

   // Blank words are dropped and repeats merged under the current culture, keeping first-seen
   // order: "Wood", " ", "Wood", "Stone" gives "Wood", "Stone".
   var names = new Func<IEnumerable<string>, List<string>>(list => list.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCulture).ToList());
   var wanted = names(categories);
   var includes = names(always);
   var excludes = names(never);

   var chips = new List<RuleChip>();

   // The note is decided on the cleaned counts, so a rule made only of blank words counts as
   // empty. A null filters list means the rule has no filters.
   var note = Note(wanted.Count, includes.Count, excludes.Count, filters != null, ignored, stasher);
   if (note != null)
    chips.Add(note);

   //   A word the container doesn't know is shown as a Note rather than passed off as a working category.
   var known = new Func<string, RuleChip>(x => outside != null && outside.Contains(x)
    ? new RuleChip(Cut(x), ChipKind.Note, Tooltip.Named(x, Message.Of("prilero_chip_outside_tip").With("container", container)))
    : null);

   chips.AddRange(wanted.Select(x => known(x) ?? new RuleChip(Cut(x), ChipKind.Category, Tooltip.Named(x, Message.Of("prilero_chip_category_tip")))));

   if (filters != null)
    chips.Add(new RuleChip(Message.Of("prilero_chip_filters").With("filters", filters), ChipKind.Filter,
     Tooltip.Of(Message.Of("prilero_chip_filters_heading").With("filters", filters), Message.Of("prilero_chip_filters_tip"))));

   // Always words are checked against the outside set too. Never words below are not, so they
   // always show as Never chips.
   chips.AddRange(includes.Select(x => known(x) ?? new RuleChip(Cut(x), ChipKind.Always,
    Tooltip.Of(Always(x), Message.Of("prilero_chip_always_tip")))));

   chips.AddRange(excludes.Select(x => new RuleChip(Cut(x), ChipKind.Never, Tooltip.Of(Never(x), Message.Of("prilero_chip_never_tip")))));

   // The ignored count always comes last, after every word chip.
   if (ignored > 0)
    chips.Add(new RuleChip(Message.Of("prilero_chip_ignored").Count(ignored), ChipKind.Note,
     Tooltip.Of(Message.Of("prilero_chip_ignored_tip").With("section", Message.Of("prilero_tab_heading")))));

   return chips.AsReadOnly();
  }

  /// <summary>The note an Azu bank with no rule of its own wears — the same chip on every such bank.</summary>
  public static RuleChip Automatic(string container, int level, Message levelName) =>
   new RuleChip(Message.Of("prilero_chip_automatic"), ChipKind.Note,
    Tooltip.Of(Message.Of("prilero_chip_automatic"),
     Message.Of("prilero_chip_automatic_tip").With("container", container).With("level", level).With("name", levelName)));

  /// <summary>The line pointing at the Cleanup button, shared by every no-rule tooltip.</summary>
  private static readonly Message NoRuleCleanup = Message.Of("prilero_chip_norule_cleanup_tip").With("button", Message.Of("prilero_cleanup_button"));

  /// <summary>The note a bank without a rule wears, according to what it stashes then.</summary>
  public static RuleChip NoRule(NoRuleStash stash) =>
   stash switch
   {
    NoRuleStash.ExistingOnly => new RuleChip(Message.Of("prilero_chip_norule_existing"), ChipKind.Note,
     Tooltip.Of(Message.Of("prilero_chip_norule_existing_tip"), NoRuleCleanup)),
    NoRuleStash.Anything => new RuleChip(Message.Of("prilero_chip_norule_anything"), ChipKind.Note,
     Tooltip.Of(Message.Of("prilero_chip_norule_anything_tip").With("setting", AzuMustHaveExisting), NoRuleCleanup)),
    _ => new RuleChip(Message.Of("prilero_chip_norule_unknown"), ChipKind.Note,
     Tooltip.Of(Message.Of("prilero_chip_norule_unknown_tip"), NoRuleCleanup)),
   };

  private static Message Always(string name) =>
   Message.Of("prilero_chip_always_heading").With("name", name);

  private static Message Never(string name) =>
   Message.Of("prilero_chip_never_heading").With("name", name);

  public static RuleChip Note(int categories, int always, int never, bool filters, int ignored, Stasher stasher)
  {
   //   Filters with no category: say that the rule holds only filters.
   if (categories + ignored == 0 && filters)
    return new RuleChip(Message.Of(always == 0 ? "prilero_chip_filters_only" : "prilero_chip_filters_only_always"), ChipKind.Note,
     Tooltip.Of(Message.Of("prilero_chip_filters_only_tip")));

   // Any category, always word or ignored part means the chips speak for themselves. Past this
   // point filters are also absent.
   if (categories + always + ignored != 0)
    return null;

   if (never == 0)
    return new RuleChip(Message.Of("prilero_chip_nothing_usable"), ChipKind.Caution,
     Tooltip.Of(Message.Of("prilero_chip_nothing_usable_tip")));

   // Only never words are left, so nothing is ever pulled in. The tooltip differs for
   // AzuAutoStore.
   return new RuleChip(Message.Of("prilero_chip_never_only"), ChipKind.Caution,
    Tooltip.Of(Message.Of(stasher == Stasher.AzuAutoStore ? "prilero_chip_never_only_tip_azu" : "prilero_chip_never_only_tip")));
  }

  /// <summary>The chip that stands for the chips past <paramref name="shown"/> — one entry, its tooltip listing what is hidden.</summary>
  public static RuleChip Folded(IReadOnlyList<RuleChip> chips, int shown)
  {
   if (chips == null)
    throw new ArgumentNullException(nameof(chips));

   // The face counts the chips past the shown ones: 12 chips with 7 shown reads as five more.
   return new RuleChip(Message.Of("prilero_chip_folded").Count(chips.Count - shown), ChipKind.Note, More(chips, shown));
  }

  /// <summary>The page's forecast of <see cref="Folded(IReadOnlyList{RuleChip}, int)"/>: the same face for a count, without a tooltip, so its width can be measured before a list exists.</summary>
  public static RuleChip Folded(int count) =>
   new RuleChip(Message.Of("prilero_chip_folded").Count(count), ChipKind.Note, null);

  /// <summary>Lays the chips out on up to <see cref="Rows"/> rows of <paramref name="rowWidth"/>.</summary>
  /// <returns>How many chips fit; when not all of them do, as many as fit beside a "+ more" chip, whose place is given in <paramref name="more"/> (null when everything fit).</returns>
  public static int Fit(IReadOnlyList<float> widths, float rowWidth, float gap, Func<int, float> moreWidth, out (float X, int Row)[] places, out (float X, int Row)? more)
  {
   if (widths == null || moreWidth == null)
    throw new ArgumentNullException(nameof(widths));

   // Everything is tried first; a null more tells the caller nothing was folded.
   var all = Place(widths, widths.Count, rowWidth, gap);
   if (all != null)
   {
    places = all;
    more = null;

    return widths.Count;
   }

   // Counting down means the first layout that fits keeps the most chips. Each try lays the row
   // out again from the start.
   for (var shown = widths.Count - 1; 0 <= shown; shown--)
   {
    // The "+ more" width is asked for each hidden count because its face carries the number. It is
    // capped to a row like every chip.
    var folded = widths.Take(shown).Append(Math.Min(moreWidth(widths.Count - shown), rowWidth)).ToList();
    var laid = Place(folded, folded.Count, rowWidth, gap);
    if (laid != null)
    {
     places = laid.Take(shown).ToArray();
     more = laid[shown];

     return shown;
    }
   }

   //   Nothing fits: no chips, and the "+ more" chip at the start.
   places = Array.Empty<(float, int)>();
   more = (0, 0);

   return 0;
  }

  private static (float X, int Row)[] Place(IReadOnlyList<float> widths, int count, float rowWidth, float gap)
  {
   var places = new (float X, int Row)[count];
   var x = 0F;
   var row = 0;

   for (var i = 0; i < count; i++)
   {
    // A chip wider than a row is clamped so it takes a row of its own instead of never fitting.
    var width = Math.Min(widths[i], rowWidth);

    // The gap is added after each chip, so it only counts against the chip that follows. With a
    // row of 100 and a gap of 4, widths 50 and 46 share a row, since 54 + 46 = 100.
    if (x > 0 && x + width > rowWidth)
    {
     x = 0;
     row++;
    }

    // Needing a third row rejects the whole layout; a partial placement is never returned.
    if (Rows <= row)
     return null;

    places[i] = (x, row);
    x += width + gap;
   }

   return places;
  }

  /// <summary>The "+ more" chip's tooltip: the hidden chips, up to <see cref="MaximumListed"/>, then a count of the rest.</summary>
  public static Tooltip More(IReadOnlyList<RuleChip> chips, int shown)
  {
   if (chips == null)
    throw new ArgumentNullException(nameof(chips));

   var hidden = chips.Skip(shown).ToList();
   const int foldAt = MaximumListed;
   // Always and never chips show only the cut word on their face, so their headings are rebuilt
   // from the full name. Other chips fall back to Name when Said is null.
   var listed = MessageList.Of(ListKind.Lines, hidden.Take(foldAt).Select(chip => chip.Kind switch
   {
    ChipKind.Always => (object)Always(chip.Name),
    ChipKind.Never => Never(chip.Name),
    _ => (object)chip.Said ?? chip.Name,
   })).WithMore(Math.Max(0, hidden.Count - foldAt));

   return Tooltip.Of(Message.Of("prilero_chip_more_heading"), listed);
  }

  /// <summary>Bounded ahead of drawing — a word longer than the cap would otherwise widen the row; the tooltip names it by <see cref="RuleChip.Name"/>, the whole word.</summary>
  public static string Cut(string text) => ResultSummary.Bound(text, MaximumText);
 }
}
