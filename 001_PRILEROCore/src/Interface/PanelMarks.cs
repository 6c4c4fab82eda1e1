namespace PRILERO.Core.Interface;

using System.Linq;
using MarksResult = System.Collections.Generic.IReadOnlyList<IntegrationMark>;

/// <summary>
/// The marks PRILERO's placement panel shows: one per feature or integration, each line stating that feature's state.
/// </summary>
public static class PanelMarks
{
    /// <summary>The first word of a mark: the state's own words.</summary>
    public static string Word(MarkState state) => state switch
    {
        MarkState.Working => "On: ",
        MarkState.Broken => "Not working: ",
        MarkState.Caution => "This chest: ",
        MarkState.Limited => "Partly working: ",
        _ => "Off: ",
    };

    /// <summary>
    /// AzuAutoStore's mark: null when <paramref name="version"/> is null (not installed); the version, when known, follows the name. When its rules hook is not recognised only that is said; otherwise each part of the integration gets its own line.
    /// </summary>
    public static IntegrationMark Azu(
        string version,
        bool rules,
        bool order,
        bool pickup,
        bool exclusions,
        bool pause,
        string keptOut = null,
        string exclusionsProblem = null
    )
    {
        // A null version means AzuAutoStore is not installed and no mark is shown. An empty
        // version means it is installed but its version is unknown, so the name carries no suffix.
        if (version is null)
            return null;
        var name = "AzuAutoStore" + (version.Length == 0 ? "" : " " + version);
        // An unrecognised rules hook outweighs every other flag. The mark then has only this
        // Broken line, and order, pickup, exclusions, pause and keptOut are all ignored.
        if (!rules)
            return new IntegrationMark(
                name,
                [
                    new MarkLine(
                        "chest rules: AzuAutoStore changed in a way PRILERO does not recognise, so rules do not affect its store key. AzuAutoStore keeps working on its own.",
                        MarkState.Broken
                    ),
                ]
            );
        // The lines always come in this order, one per part, whether each part works or not. Only
        // keptOut can add a line after them.
        System.Collections.Generic.IEnumerable<MarkLine> body =
        [
            new MarkLine("chest rules apply to its store key and pickup", MarkState.Working),
            new MarkLine(
                order
                    ? "its store key fills chests in PRILERO's order (priority, then most specific)"
                    : "chest order: its store key keeps its own order",
                order ? MarkState.Working : MarkState.Caution
            ),
            new MarkLine(
                pickup
                    ? "ground pickup goes to the best ruled chest"
                    : "ground pickup keeps AzuAutoStore's own choice",
                pickup ? MarkState.Working : MarkState.Caution
            ),
            exclusions && exclusionsProblem is null
                ? new MarkLine(
                    "its excluded items are respected by clean up",
                    MarkState.Working
                )
                : new MarkLine(
                    exclusionsProblem
                        ?? "its exclusion list can't be read, so clean up is off: it can't tell which chests AzuAutoStore keeps items out of. Everything else works.",
                    MarkState.Limited
                ),
            new MarkLine(
                pause
                    ? "its pause key pauses ground pickup into nearby ruled chests"
                    : "its pause key can't be read, so ground pickup may still fill chests while paused",
                pause ? MarkState.Working : MarkState.Broken
            ),
        ];
        // A null or empty keptOut adds nothing. Any other text is added last, as a Caution line.
        return new IntegrationMark(
            name,
            string.IsNullOrEmpty(keptOut)
                ? body
                : body.Concat([new MarkLine(keptOut, MarkState.Caution)])
        );
    }

    /// <summary>
    /// Stashing's mark: allowed is the server's Server.AllowStashing; reader tells whether the inventory can be read exactly; chests whether chests can be read at all.
    /// </summary>
    public static IntegrationMark Stashing(bool allowed, bool reader, string storeKey, string itemKey, bool chests = true) =>
        new(
            "Stashing",
            [
                !chests
                    ? new MarkLine(ChestsUnbound("stashing"), MarkState.Broken)
                    : !reader
                        ? new MarkLine("stashing: your inventory can't be read exactly in this game version", MarkState.Broken)
                        : allowed
                            ? new MarkLine(storeKey + " stores nearby, " + itemKey + " on a stack stores it", MarkState.Working)
                            : new MarkLine("stashing is turned off by the server setting Server.AllowStashing", MarkState.Off),
            ]
        );

    /// <summary>
    /// The panel's Clean up mark; null when clean up works. Off when the server's Server.AllowCleanup is off, broken when chests or AzuAutoStore's exclusion list can't be read.
    /// </summary>
    public static IntegrationMark Cleanup(bool allowed, bool reader, bool azuUnreadable = false, bool chests = true)
    {
        // The checks run from the most basic failure to the least, and only the first one that
        // applies is shown. Unreadable chests hide an unreadable inventory, which in turn hides
        // the server switch.
        if (!chests)
            return new IntegrationMark(
                "Clean up",
                [new MarkLine(ChestsUnbound("clean up"), MarkState.Broken)]
            );
        // This is checked only when chests can be read at all.
        if (!reader)
            return new IntegrationMark(
                "Clean up",
                [
                    new MarkLine(
                        "clean up: chests can't be read exactly in this game version",
                        MarkState.Broken
                    ),
                ]
            );
        // The server setting is reported only when clean up could otherwise work.
        if (!allowed)
            return new IntegrationMark(
                "Clean up",
                [
                    new MarkLine(
                        "clean up is turned off by the server setting Server.AllowCleanup",
                        MarkState.Off
                    ),
                ]
            );
        // Null here means clean up works. Shown drops it, so the panel then has no Clean up mark
        // at all.
        return azuUnreadable
            ? new IntegrationMark(
                "Clean up",
                [
                    new MarkLine(
                        "clean up is off: AzuAutoStore's exclusion list can't be read, so it can't tell which chests AzuAutoStore keeps items out of. See the AzuAutoStore line.",
                        MarkState.Broken
                    ),
                ]
            )
            : null;
    }

    /// <summary>The sentence shared by every feature's line that needs chests.</summary>
    static string ChestsUnbound(string feature) =>
        feature + " is off: PRILERO can't read chests in this game version (see the log)";

    /// <summary>
    /// The Display mark for the display features switched off after an error, named in one line. At most the Limited state: every other feature goes on working. Null when nothing is off.
    /// </summary>
    public static IntegrationMark Display(System.Collections.Generic.IEnumerable<string> off)
    {
        // A null list throws. Blank names are dropped, and duplicates are removed by exact ordinal
        // comparison, so "Map" and "map" count as two names.
        var names = (off ?? throw new System.ArgumentNullException(nameof(off)))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(System.StringComparer.Ordinal)
            .ToList();
        // Returning null lets Shown leave the mark out when nothing is off.
        if (names.Count == 0)
            return null;
        // For ["a", "b", "c"] this gives "a, b and c", and the sentence then uses "are" and
        // "them". A single name uses "is" and "it".
        var joined = names.Count == 1
            ? names[0]
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        return new IntegrationMark(
            "Display",
            [
                new MarkLine(
                    joined
                        + (names.Count == 1 ? " is" : " are")
                        + " off after an error (see the log); a game restart turns "
                        + (names.Count == 1 ? "it" : "them")
                        + " back on. Chest rules, stashing and clean up still work.",
                    MarkState.Limited
                ),
            ]
        );
    }

    /// <summary>The Categories mark: when ready, the item count as plain 1,234 and whose category settings apply, plus a Limited line when the last update gave up. When not ready: Broken after the server's settings were rejected or the build gave up, otherwise Limited while still loading.</summary>
    public static IntegrationMark Categories(bool ready, int items, bool fromServer, bool gaveUp = false, bool serverRejected = false)
    {
        // A rejected server setting matters only while categories are not ready. Once they are
        // ready, serverRejected is ignored.
        if (!ready && serverRejected)
            return new IntegrationMark(
                "Categories",
                [new MarkLine("the server's category settings could not be read, so category rules take nothing. Exact items (Always, Never) still work. The log says why; a server and game on different PRILERO versions can cause this.", MarkState.Broken)]
            );
        // gaveUp means Broken only when there are no categories at all. When categories are ready,
        // it adds a Limited line instead.
        if (!ready)
            return gaveUp
                ? new IntegrationMark(
                    "Categories",
                    [new MarkLine("categories could not be built, so category rules take nothing. Exact items (Always, Never) still work. The log says why; it tries again when mods or settings change.", MarkState.Broken)]
                )
                : new IntegrationMark(
                    "Categories",
                    [new MarkLine("still loading. Exact items (Always, Never) already work; category parts start working when it's ready.", MarkState.Limited)]
                );
        // The invariant culture groups digits the same way for every player: 1234 shows as
        // "1,234".
        return new IntegrationMark(
            "Categories",
            new[]
            {
                new MarkLine("ready: " + items.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " items sorted", MarkState.Working),
                new MarkLine(fromServer ? "the server's category settings apply" : "this game's own category settings apply", MarkState.Working),
            }.Concat(
                gaveUp
                    ? [new MarkLine("the last update gave up, so these are the categories from before the latest mod or settings change. The log says why; it tries again when mods or settings change.", MarkState.Limited)]
                    : System.Array.Empty<MarkLine>()
            )
        );
    }

    /// <summary>The Server mark on a client: shown only when the server has no PRILERO; null otherwise.</summary>
    public static IntegrationMark Server(bool withoutPrilero)
    {
        // A client on a server with PRILERO gets null, so Shown omits this mark.
        return withoutPrilero
            ? new IntegrationMark(
                "Server",
                [new MarkLine("this server has no PRILERO, so your own categories and settings apply", MarkState.Working)]
            )
            : null;
    }

    /// <summary>
    /// The MultiUserChest mark: moves into another player's open chest go through the named copy when one is available; otherwise such chests are skipped.
    /// </summary>
    public static IntegrationMark MultiUserChest(string copy, bool available)
    {
        // copy is used only when available is true. The mark is always shown, Working or Broken.
        return new IntegrationMark(
            "MultiUserChest",
            [available
                ? new MarkLine("moves into another player's open chest go through " + copy, MarkState.Working)
                : new MarkLine("no working copy, so clean up and stashing skip chests another player has open", MarkState.Broken)]
        );
    }

    /// <summary>The EpicLoot mark: whether the rarity filter can read each item's rarity. Null when EpicLoot isn't installed.</summary>
    public static IntegrationMark EpicLoot(bool installed, bool reader)
    {
        // Null keeps an uninstalled mod out of the panel.
        if (!installed)
            return null;
        return new IntegrationMark(
            "EpicLoot",
            [reader
                ? new MarkLine("the rarity filter reads each item's rarity", MarkState.Working)
                : new MarkLine("rarity filter: EpicLoot changed in a way PRILERO does not recognise. Everything else works.", MarkState.Broken)]
        );
    }

    /// <summary>The Item drawers mark: working means AzuAutoStore fills drawers reserved for an item; not working with the AzuAutoStore integration up means the drawers mod changed. Null when the drawers aren't installed.</summary>
    public static IntegrationMark Drawers(bool installed, bool working, bool azu)
    {
        // azu only picks the wording of the Broken line. Either way, drawers that are not working
        // show as Broken.
        if (!installed)
            return null;
        return new IntegrationMark(
            "Item drawers",
            [working
                ? new MarkLine("AzuAutoStore fills empty drawers reserved for an item", MarkState.Working)
                : new MarkLine(
                    azu
                        ? "reserved drawers: RossItemDrawers changed in a way PRILERO does not recognise. Drawers keep working on their own."
                        : "reserved drawers need the AzuAutoStore integration, which is not working",
                    MarkState.Broken
                )]
        );
    }

    /// <summary>The marks present, in the order given, without the nulls.</summary>
    public static MarksResult Shown(params IntegrationMark[] marks) =>
        marks
            .Where(x => x is not null)
            .Select(x => x)
            .ToList()
            .AsReadOnly();

    /// <summary>A key for a set of marks: each mark's name, state and tooltip, so a change in any of them gives a different key.</summary>
    public static string Key(MarksResult marks) =>
        string.Join(
            "\n\n",
            marks.Select(x => x.Name + "|" + x.State.ToString() + "|" + x.Tooltip)
        );
}
