namespace PRILERO.Core.Interface;

using System.Linq;
using PRILERO.Core.Messages;
using MarksResult = System.Collections.Generic.IReadOnlyList<IntegrationMark>;

/// <summary>
/// The marks PRILERO's placement panel shows: one per feature or integration, each line stating that feature's state.
/// </summary>
public static class PanelMarks
{
    /// <summary>A mark's line with the state's own word before its {text}.</summary>
    public static Message Word(MarkState state) => Message.Of(state switch
    {
        MarkState.Working => "prilero_mark_working",
        MarkState.Broken => "prilero_mark_broken",
        MarkState.Caution => "prilero_mark_caution",
        MarkState.Limited => "prilero_mark_limited",
        _ => "prilero_mark_off",
    });

    static MarkLine Line(string key, MarkState state) => new(Message.Of(key), state);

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
        Message keptOut = null,
        Message exclusionsProblem = null
    )
    {
        // A null version means AzuAutoStore is not installed and no mark is shown. An empty
        // version means it is installed but its version is unknown, so the name carries no suffix.
        if (version is null)
            return null;
        var name = version.Length == 0 ? Message.Of("prilero_mark_azu") : Message.Of("prilero_mark_azu_version").With("version", version);
        // An unrecognised rules hook outweighs every other flag. The mark then has only this
        // Broken line, and order, pickup, exclusions, pause and keptOut are all ignored.
        if (!rules)
            return new IntegrationMark(MarkKind.Azu, name, [Line("prilero_mark_azu_rules_broken", MarkState.Broken)]);
        // The lines always come in this order, one per part, whether each part works or not. Only
        // keptOut can add a line after them.
        System.Collections.Generic.IEnumerable<MarkLine> body =
        [
            Line("prilero_mark_azu_rules", MarkState.Working),
            order ? Line("prilero_mark_azu_order", MarkState.Working) : Line("prilero_mark_azu_order_own", MarkState.Caution),
            pickup ? Line("prilero_mark_azu_pickup", MarkState.Working) : Line("prilero_mark_azu_pickup_own", MarkState.Caution),
            exclusions && exclusionsProblem is null
                ? Line("prilero_mark_azu_exclusions", MarkState.Working)
                : new MarkLine(exclusionsProblem ?? Message.Of("prilero_mark_azu_exclusions_unreadable"), MarkState.Limited),
            pause ? Line("prilero_mark_azu_pause", MarkState.Working) : Line("prilero_mark_azu_pause_unreadable", MarkState.Broken),
        ];
        // A null keptOut adds nothing. Any other line is added last, as a Caution line.
        return new IntegrationMark(
            MarkKind.Azu,
            name,
            keptOut is null
                ? body
                : body.Concat([new MarkLine(keptOut, MarkState.Caution)])
        );
    }

    /// <summary>
    /// Stashing's mark: allowed is the server's Server.AllowStashing; reader tells whether the inventory can be read exactly; chests whether chests can be read at all.
    /// </summary>
    public static IntegrationMark Stashing(bool allowed, bool reader, string storeKey, string itemKey, bool chests = true) =>
        new(
            MarkKind.Stashing,
            Message.Of("prilero_mark_stashing"),
            [
                !chests
                    ? Line("prilero_mark_stashing_chests", MarkState.Broken)
                    : !reader
                        ? Line("prilero_mark_stashing_reader", MarkState.Broken)
                        : allowed
                            ? new MarkLine(Message.Of("prilero_mark_stashing_keys").With("store", storeKey).With("item", itemKey), MarkState.Working)
                            : new MarkLine(Message.Of("prilero_mark_stashing_off").With("setting", "Server.AllowStashing"), MarkState.Off),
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
        var name = Message.Of("prilero_mark_cleanup");
        if (!chests)
            return new IntegrationMark(MarkKind.Cleanup, name, [Line("prilero_mark_cleanup_chests", MarkState.Broken)]);
        // This is checked only when chests can be read at all.
        if (!reader)
            return new IntegrationMark(MarkKind.Cleanup, name, [Line("prilero_mark_cleanup_reader", MarkState.Broken)]);
        // The server setting is reported only when clean up could otherwise work.
        if (!allowed)
            return new IntegrationMark(MarkKind.Cleanup, name,
                [new MarkLine(Message.Of("prilero_mark_cleanup_off").With("setting", "Server.AllowCleanup"), MarkState.Off)]);
        // Null here means clean up works. Shown drops it, so the panel then has no Clean up mark
        // at all.
        return azuUnreadable
            ? new IntegrationMark(MarkKind.Cleanup, name, [Line("prilero_mark_cleanup_azu", MarkState.Broken)])
            : null;
    }

    /// <summary>
    /// The Display mark for the display features switched off after an error, named in one line. At most the Limited state: every other feature goes on working. Null when nothing is off.
    /// </summary>
    public static IntegrationMark Display(System.Collections.Generic.IEnumerable<DisplayPart> off)
    {
        // A null list throws, and a part named twice counts once.
        var parts = (off ?? throw new System.ArgumentNullException(nameof(off))).Distinct().ToList();
        // Returning null lets Shown leave the mark out when nothing is off.
        if (parts.Count == 0)
            return null;
        // For three parts the list reads "a, b and c"; the count picks the plural sentence.
        var names = MessageList.Of(ListKind.And, parts.Select(x => Message.Of("prilero_mark_display_" + x.ToString().ToLowerInvariant())));
        return new IntegrationMark(
            MarkKind.Display,
            Message.Of("prilero_mark_display"),
            [new MarkLine(Message.Of("prilero_mark_display_off").With("parts", names).Count(parts.Count), MarkState.Limited)]
        );
    }

    /// <summary>The Categories mark: when ready, the item count and whose category settings apply, plus a Limited line when the last update here or on the server gave up. When not ready: Broken after the server's settings were rejected, the build gave up or the server's build failed, otherwise Limited while still loading.</summary>
    public static IntegrationMark Categories(bool ready, int items, bool fromServer, bool gaveUp = false, bool serverRejected = false,
        bool serverFailed = false, bool serverRebuildFailed = false)
    {
        var name = Message.Of("prilero_mark_categories");
        // A rejected server setting or a failed server build matters only while categories are
        // not ready. Once they are ready, both are ignored.
        if (!ready && serverRejected)
            return new IntegrationMark(MarkKind.Categories, name, [Line("prilero_mark_categories_rejected", MarkState.Broken)]);
        // gaveUp means Broken only when there are no categories at all. When categories are ready,
        // it adds a Limited line instead. Giving up here outranks a failure on the server.
        if (!ready)
            return new IntegrationMark(MarkKind.Categories, name,
                [gaveUp ? Line("prilero_mark_categories_failed", MarkState.Broken)
                    : serverFailed ? Line("prilero_mark_categories_server_failed", MarkState.Broken)
                    : Line("prilero_mark_categories_loading", MarkState.Limited)]);
        // The count is drawn with digit grouping: 1234 shows as "1,234".
        System.Collections.Generic.IEnumerable<MarkLine> lines =
        [
            new MarkLine(Message.Of("prilero_mark_categories_ready").Count(items), MarkState.Working),
            Line(fromServer ? "prilero_mark_categories_server" : "prilero_mark_categories_own", MarkState.Working),
        ];
        if (gaveUp)
            lines = lines.Concat([Line("prilero_mark_categories_gave_up", MarkState.Limited)]);
        if (serverRebuildFailed)
            lines = lines.Concat([Line("prilero_mark_categories_server_rebuild_failed", MarkState.Limited)]);
        return new IntegrationMark(MarkKind.Categories, name, lines);
    }

    /// <summary>The Server mark on a client: shown only when the server has no PRILERO; null otherwise.</summary>
    public static IntegrationMark Server(bool withoutPrilero)
    {
        // A client on a server with PRILERO gets null, so Shown omits this mark.
        return withoutPrilero
            ? new IntegrationMark(MarkKind.Server, Message.Of("prilero_mark_server"), [Line("prilero_mark_server_without", MarkState.Working)])
            : null;
    }

    /// <summary>
    /// The MultiUserChest mark: moves into another player's open chest go through the named copy when one is available; otherwise such chests are skipped.
    /// </summary>
    public static IntegrationMark MultiUserChest(Transfers.MultiUserChestCopy copy, bool available)
    {
        // copy is used only when available is true. The mark is always shown, Working or Broken.
        return new IntegrationMark(
            MarkKind.MultiUserChest,
            Message.Of("prilero_mark_muc"),
            [available
                ? new MarkLine(Message.Of("prilero_mark_muc_through").With("copy", Message.Of("prilero_mark_muc_copy_" + copy.ToString().ToLowerInvariant())), MarkState.Working)
                : Line("prilero_mark_muc_unavailable", MarkState.Broken)]
        );
    }

    /// <summary>The EpicLoot mark: whether the rarity filter can read each item's rarity. Null when EpicLoot isn't installed.</summary>
    public static IntegrationMark EpicLoot(bool installed, bool reader)
    {
        // Null keeps an uninstalled mod out of the panel.
        if (!installed)
            return null;
        return new IntegrationMark(
            MarkKind.EpicLoot,
            Message.Of("prilero_mark_epicloot"),
            [reader ? Line("prilero_mark_epicloot_rarity", MarkState.Working) : Line("prilero_mark_epicloot_broken", MarkState.Broken)]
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
            MarkKind.Drawers,
            Message.Of("prilero_mark_drawers"),
            [working
                ? Line("prilero_mark_drawers_reserved", MarkState.Working)
                : Line(azu ? "prilero_mark_drawers_broken" : "prilero_mark_drawers_need_azu", MarkState.Broken)]
        );
    }

    /// <summary>The marks present, in the order given, without the nulls.</summary>
    public static MarksResult Shown(params IntegrationMark[] marks) =>
        marks
            .Where(x => x is not null)
            .Select(x => x)
            .ToList()
            .AsReadOnly();

    /// <summary>A key for a set of marks: each mark's kind, state and tooltip, so a change in any of them gives a different key.</summary>
    public static string Key(MarksResult marks) =>
        string.Join(
            "\n\n",
            marks.Select(x => x.Kind + "|" + x.State + "|" + Said(x.Tooltip.Heading) + "|" + Said(x.Tooltip.Body))
        );

    /// <summary>A message's key with its count and values, nested parts included, as one line.</summary>
    static string Said(object part) => part switch
    {
        null => "",
        Message message => message.Key + "#" + message.Number + "(" + string.Join(",", message.Values.Select(x => x.Name + "=" + Said(x.Value))) + ")",
        MessageList list => list.Kind + "+" + list.More + "[" + string.Join(",", list.Items.Select(Said)) + "]",
        Tinted tinted => tinted.Tone + ":" + Said(tinted.Message),
        _ => System.Convert.ToString(part, System.Globalization.CultureInfo.InvariantCulture),
    };
}
