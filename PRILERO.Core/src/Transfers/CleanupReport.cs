using System;
using System.Collections.Generic;
using System.Linq;

using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers;

/// <summary>
/// Tallies for a cleanup run, shaped for one chat line plus actionability: how
/// many stacks moved and how many were left, and why things were left because
/// that is what someone acts on. The raw counts stay available for callers
/// that want them without parsing the sentence.
/// </summary>
public sealed class CleanupReport
{
    /// <summary>Stacks that took part in a committed move.</summary>
    public int MovedStacks { get; private set; }

    /// <summary>Units that moved. One move can partly fit, so units exceed stacks.</summary>
    public int MovedUnits { get; private set; }

    /// <doc>Stacks among <see cref="MovedStacks"/> that went through MUC's shared-chest commit.</doc>
    public int MucMovedStacks { get; private set; }

    public int Unconfirmed { get; private set; }

    public int MucUnconfirmed { get; private set; }

    readonly string title;

    /// <summary>Verb for transferred stacks: "moved" for nearby storage, "stored" for the stash.</summary>
    readonly string verb;

    /// <summary>How the summary says where items that were not moved stay.</summary>
    readonly string left;

    readonly Dictionary<CleanupReason, int> remaining = new();
    readonly Dictionary<TransferRefusal, int> refused = new();

    /// <summary>
    /// Exclusion rules are shown a few at a time, not as an unbounded list, so
    /// one line does not grow with the config.
    /// </summary>
    readonly List<string> excludedTypes = new();

    /// <doc>The most chest types <see cref="ExcludedChestTypes"/> lists.</doc>
    public const int MaximumExcludedTypes = 3;

    /// <summary>
    /// Distinct stacks acted on, so several <see cref="Moved"/> calls for one
    /// stack count it once. Calls without a stack id count each time.
    /// </summary>
    readonly HashSet<Guid> movedStacks = new();
    readonly HashSet<Guid> mucMovedStacks = new();

    /// <summary>Names worth a line each, per outcome, for the detailed view.</summary>
    readonly Dictionary<(ResultKind Kind, int Reason), List<Tally>> names = new();

    static readonly CleanupReason[] Left =
    {
        CleanupReason.NoCapacity,
        CleanupReason.NoDestination,
        CleanupReason.AzuExcluded,
        CleanupReason.Held,
        CleanupReason.Unsupported,
        CleanupReason.MucBusy,
        CleanupReason.Budget,
        CleanupReason.ChestLimit,
        CleanupReason.CategoriesPending,
        CleanupReason.OptedOut
    };

    static readonly CleanupReason[] Skipped =
    {
        CleanupReason.OtherOwnerNoMuc,
        CleanupReason.BothRemote,
        CleanupReason.OtherOwnerFormatUnknown
    };

    sealed class Tally
    {
        internal int Stacks;
        internal int Units;
        internal string Item = "";
    }

    public int Refused => refused.Values.Sum();

    public int Remaining => remaining.Values.Sum();

    /// <summary>How many left for a reason, whatever the rest said.</summary>
    public int Count(CleanupReason reason) => remaining.TryGetValue(reason, out int n) ? n : 0;

    /// <summary>How many were refused for a reason.</summary>
    public int Count(TransferRefusal reason) => refused.TryGetValue(reason, out int n) ? n : 0;

    CleanupReport(string title, string verb, string left)
    {
        this.title = title;
        this.verb = verb;
        this.left = left;
    }

    /// <summary>
    /// Cleanup: moves items between containers nearby. "Moved" already says
    /// the source gained room, so naming a field here adds nothing.
    /// </summary>
    public CleanupReport() : this("Cleanup", "moved", "left in place")
    {
    }

    /// <summary>Stash migration: items are stored, and what is not stays in the player's inventory.</summary>
    public static CleanupReport ForStash() => new("Stash", "stored", "left in your inventory");

    /// <summary>How many containers were in range and how many were examined of them.</summary>
    public void Range(int inRange, int handled)
    {
        if (inRange < 0 || handled < 0 || handled > inRange)
            throw new ArgumentOutOfRangeException(nameof(handled));

        ChestsInRange = inRange;
        ChestsHandled = handled;
    }

    public int ChestsInRange { get; private set; }
    public int ChestsHandled { get; private set; }

    /// <summary>
    /// Counts an item left behind. For an AzuAutoStore exclusion the excluding
    /// chest type is kept so the summary can name it.
    /// </summary>
    public void Remain(
        CleanupReason reason,
        string? item = null,
        string? excludedFrom = null
    )
    {
        remaining[reason] = Count(reason) + 1;
        Name(ResultKind.Remaining, (int)reason, item, 1);

        if (
            reason == CleanupReason.AzuExcluded
            && !string.IsNullOrWhiteSpace(excludedFrom)
            && !excludedTypes.Contains(excludedFrom!)
        )
        {
            if (excludedTypes.Count < MaximumExcludedTypes)
                excludedTypes.Add(excludedFrom!);
            else
                excludedTypesMore = true;
        }
    }

    /// <summary>
    /// Whether more chest types excluded something than <see cref="ExcludedChestTypes"/>
    /// keeps; shown as "and others".
    /// </summary>
    bool excludedTypesMore;

    /// <summary>The chest types named as excluding something, up to <see cref="MaximumExcludedTypes"/>.</summary>
    public IReadOnlyList<string> ExcludedChestTypes => excludedTypes;

    /// <summary>The exclusion that kept something, in the player's words rather than the reason name.</summary>
    string DescribedRun(CleanupReason reason)
    {
        if (reason == CleanupReason.AzuExcluded && excludedTypes.Count > 0)
        {
            var named = string.Join(", ", excludedTypes.Select(x => ResultSummary.Bound(x, 40)));
            return $"AzuAutoStore's config excludes it from {named}{(excludedTypesMore ? " and others" : "")}";
        }

        return Describe(reason);
    }

    public void Refuse(TransferRefusal reason, string? item = null)
    {
        if (reason == TransferRefusal.None || reason == TransferRefusal.Unconfirmed)
            throw new ArgumentException("Not a refusal.", nameof(reason));

        refused[reason] = Count(reason) + 1;
        Name(ResultKind.Refused, (int)reason, item, 1);
    }

    /// <summary>Counts a committed move of some units.</summary>
    /// <doc>
    /// <paramref name="stack"/> identifies the stack, so several calls for one
    /// stack count it once.
    /// </doc>
    public void Moved(int units, bool viaMuc = false, string? item = null,
        Guid? stack = null)
    {
        if (units < 1)
            throw new ArgumentOutOfRangeException(nameof(units));

        MovedUnits += units;

        if (stack == null || movedStacks.Add(stack.Value))
            MovedStacks += 1;

        if (viaMuc)
        {
            if (stack == null || mucMovedStacks.Add(stack.Value))
                MucMovedStacks += 1;
        }

        Name(ResultKind.Moved, 0, item, units);
    }

    public void Unconfirm(bool viaMuc = false, string? item = null)
    {
        Unconfirmed += 1;

        if (viaMuc)
            MucUnconfirmed += 1;

        Name(ResultKind.Unconfirmed, 0, item, 1);
    }

    /// <doc>Per outcome, the most distinct items kept for the detailed view.</doc>
    public const int MaximumNamesPerLine = 16;

    void Name(ResultKind kind, int reason, string? item, int units)
    {
        if (item == null) return;

        if (!names.TryGetValue((kind, reason), out var list))
            names.Add((kind, reason), list = new());

        var tally = list.Find(x => StringComparer.Ordinal.Equals(x.Item, item));

        if (tally == null)
        {
            if (list.Count == MaximumNamesPerLine)
                return;

            list.Add(tally = new Tally { Item = item });
        }

        tally.Stacks += 1;
        tally.Units += units;
    }

    /// <summary>
    /// The detailed view: the same picture as <see cref="Summary"/> but one
    /// reason per line, each with the item names behind it.
    /// </summary>
    public ResultSummary Detail(Func<string, string>? itemName = null, int maximumLines = 8, int namesPerLine = 4)
    {
        if (maximumLines < 1)
            throw new ArgumentOutOfRangeException(nameof(maximumLines));

        if (namesPerLine < 0)
            throw new ArgumentOutOfRangeException(nameof(namesPerLine));

        var lines = new List<ResultLine>();

        void Emit(ResultKind kind, int reason, int count, string label)
        {
            if (count == 0) return;

            Tally[] ranked = names.TryGetValue((kind, reason), out var list)
                ? list.Take(namesPerLine).ToArray()
                : Array.Empty<Tally>();

            string[] shownItems = ranked.Select(x =>
            {
                var name = ResultSummary.Bound(Display(itemName, x.Item), 40);
                var tallied = kind == ResultKind.Moved ? x.Units : x.Stacks;
                return name + (tallied > 1 ? " ×" + tallied : "");
            }).ToArray();

            lines.Add(new ResultLine(
                kind,
                kind == ResultKind.Remaining ? (CleanupReason?)reason : null,
                kind == ResultKind.Refused ? (TransferRefusal?)reason : null,
                count,
                label,
                shownItems,
                Math.Max(0, count - ranked.Sum(x => x.Stacks))));
        }

        Emit(ResultKind.Moved, 0, MovedStacks,
            $"{verb} {MovedStacks} stack{Plural(MovedStacks)} ({MovedUnits} item{Plural(MovedUnits)})" +
            (MucMovedStacks == 0 ? "" : $", {MucMovedStacks} via MultiUserChest"));

        foreach (var reason in Left.Concat(Skipped))
            Emit(ResultKind.Remaining, (int)reason, Count(reason),
                $"{Count(reason)} {(Skipped.Contains(reason) ? "skipped" : left)} ({DescribedRun(reason)})");

        Emit(ResultKind.Remaining, (int)CleanupReason.ChestUnreadable,
            Count(CleanupReason.ChestUnreadable), Unreadable());

        foreach (var reason in refused.OrderBy(x => x.Key))
            Emit(ResultKind.Refused, (int)reason.Key, reason.Value,
                $"{reason.Value} refused ({Describe(reason.Key)})");

        Emit(ResultKind.Unconfirmed, 0, Unconfirmed,
            $"{Unconfirmed} unconfirmed" +
            (MucUnconfirmed == 0 ? "" : $" ({MucUnconfirmed} via MultiUserChest)") +
            ", not retried");

        var shown = lines.Take(maximumLines).ToList();

        return new ResultSummary(
            title,
            Summary(),
            shown,
            Math.Max(0, lines.Count - shown.Count));
    }

    /// <summary>The caller supplies names; without one the item id is shown.</summary>
    static string Display(Func<string, string>? itemName, string item)
    {
        var name = itemName == null ? null : itemName(item);
        return string.IsNullOrWhiteSpace(name) ? item : name!;
    }

    /// <summary>One line for chat: what moved, then what did not and why.</summary>
    public string Summary()
    {
        var parts = new List<string>
        {
            $"{verb} {MovedStacks} stack{Plural(MovedStacks)} ({MovedUnits} item{Plural(MovedUnits)})" +
                (MucMovedStacks == 0 ? "" : $", {MucMovedStacks} via MultiUserChest")
        };

        var leftReasons = new[]
        {
            CleanupReason.NoCapacity,
            CleanupReason.NoDestination,
            CleanupReason.AzuExcluded,
            CleanupReason.Held,
            CleanupReason.Unsupported,
            CleanupReason.MucBusy,
            CleanupReason.Budget,
            CleanupReason.ChestLimit,
            CleanupReason.CategoriesPending,
            CleanupReason.OptedOut
        };
        var left = leftReasons.Where(x => Count(x) > 0).Select(x => Count(x) + " " + DescribedRun(x)).ToList();

        if (left.Count > 0)
            parts.Add(LeftTotal(leftReasons) + " " + this.left + " (" + string.Join(", ", left) + ")");

        var skippedReasons =
            new[]
            {
                CleanupReason.OtherOwnerNoMuc,
                CleanupReason.BothRemote,
                CleanupReason.OtherOwnerFormatUnknown
            }.Where(x => Count(x) > 0);
        foreach (var reason in skippedReasons)
            parts.Add(Count(reason) + " skipped (" + Describe(reason) + ")");

        if (Count(CleanupReason.ChestUnreadable) > 0)
            parts.Add(Unreadable());

        if (Refused > 0)
            parts.Add(Refused + " refused (" +
                string.Join(", ", refused.OrderBy(x => x.Key).Select(x => x.Value + " " + Describe(x.Key))) + ")");

        if (Unconfirmed > 0)
            parts.Add(Unconfirmed + " unconfirmed" +
                (MucUnconfirmed == 0 ? "" : $" ({MucUnconfirmed} via MultiUserChest)"));

        if (ChestsInRange > ChestsHandled)
            parts.Add($"{ChestsInRange} chests in range; only the nearest {ChestsHandled} could be handled");

        return title + ": " + string.Join(" · ", parts);
    }

    int LeftTotal(IEnumerable<CleanupReason> reasons) => reasons.Sum(Count);

    string Unreadable() =>
        $"{Count(CleanupReason.ChestUnreadable)} nearby chest{Plural(Count(CleanupReason.ChestUnreadable))} " +
        Describe(CleanupReason.ChestUnreadable);

    static string Plural(int count) => count == 1 ? "" : "s";

    public static string Describe(CleanupReason reason)
    {
        return reason switch
        {
            CleanupReason.NoCapacity => "no room",
            CleanupReason.NoDestination => "no chest takes it",
            CleanupReason.AzuExcluded => "AzuAutoStore's config excludes it",
            CleanupReason.Held => "in use",
            CleanupReason.Unsupported => "protected",
            CleanupReason.MucBusy => "other player's chest busy, run again",
            CleanupReason.Budget => "run limit reached, run again",
            CleanupReason.ChestLimit =>
                "in a chest farther than the nearest 64 " +
                "with items; clean up again closer to it",
            CleanupReason.OtherOwnerNoMuc => "another player's chest, no MultiUserChest",
            CleanupReason.BothRemote => "both chests are other players'",
            CleanupReason.OtherOwnerFormatUnknown => "another player's chest, their MultiUserChest format is unknown",
            CleanupReason.CategoriesPending => "waiting for categories to load, run again shortly",
            CleanupReason.OptedOut => "its chest was set to be left alone",
            CleanupReason.ChestUnreadable => "couldn't be read (see the log)",
            _ => reason.ToString()
        };
    }

    public static string Describe(TransferRefusal reason)
    {
        return reason switch
        {
            TransferRefusal.InventoryChanged => "chest changed",
            TransferRefusal.OwnerChanged => "a chest changed owner, run again",
            TransferRefusal.PolicyChanged => "rules or categories changed, run again",
            TransferRefusal.RuleMismatch => "rules changed, run again",
            TransferRefusal.AccessDenied => "no access",
            TransferRefusal.NoCapacity => "no room",
            TransferRefusal.Protected => "protected",
            TransferRefusal.Disconnected => "left the world",
            TransferRefusal.Expired => "too far or too late",
            TransferRefusal.UnsupportedCapability => "unsupported item",
            TransferRefusal.UnsupportedAuthority => "not the chest owner",
            TransferRefusal.Busy => "MultiUserChest refused or refunded it",
            TransferRefusal.TurnedOff => "turned off on this server",
            _ => reason.ToString()
        };
    }
}

/// <summary>
/// One outcome category of a command result: a reason, its count, and up to a
/// few item names so one failing command shows what is behind the number.
/// </summary>
public sealed class ResultLine
{
    public ResultKind Kind { get; }
    public CleanupReason? Reason { get; }
    public TransferRefusal? Refusal { get; }
    public int Count { get; }
    public string Label { get; }
    public IReadOnlyList<string> Items { get; }
    public int More { get; }
    public string Text { get; }

    internal ResultLine(ResultKind kind, CleanupReason? reason, TransferRefusal? refusal, int count,
        string label, IReadOnlyList<string> items, int more)
    {
        Kind = kind;
        Reason = reason;
        Refusal = refusal;
        Count = count;
        Label = label;
        Items = items;
        More = more;

        var shown = string.Join(", ", items) + (more == 0 ? "" : (items.Count == 0 ? "" : " ") + "+" + more + " more");
        Text = ResultSummary.Bound(label + (shown.Length == 0 ? "" : ": " + shown), 160);
    }
}

/// <summary>
/// One transient command result: a title, a headline and the lines behind it.
/// </summary>
public sealed class ResultSummary
{
    public string Title { get; }
    public string Headline { get; }
    public IReadOnlyList<ResultLine> Lines { get; }
    public int MoreLines { get; }

    /// <summary>The longest text a line carries.</summary>
    public const int MaximumText = 160;

    public bool Empty => Lines.Count == 0;

    internal ResultSummary(string title, string headline, IReadOnlyList<ResultLine> lines, int more)
    {
        Title = title;
        Headline = headline;
        Lines = lines;
        MoreLines = more;
    }

    /// <summary>Shortens text to a bound, ending it with an ellipsis.</summary>
    internal static string Bound(string text, int maximum)
        => text.Length <= maximum ? text : text.Substring(0, maximum - 1) + "…";
}

/// <summary>
/// What a reader understood from a Custom Container payload: its state, the
/// original payload, its revision and the rules it carries.
/// </summary>
public sealed class ContainerPolicyRead
{
    public ContainerPolicyReadState State { get; }
    public string? OriginalPayload { get; }
    public ulong Revision { get; }
    public ChestRules? Rules { get; }

    internal ContainerPolicyRead(
        ContainerPolicyReadState state,
        string? payload,
        ulong revision = 0,
        ChestRules? rules = null
    )
    {
        State = state;
        OriginalPayload = payload;
        Revision = revision;
        Rules = rules;
    }

    public bool HasRule
    {
        get
        {
            return State == ContainerPolicyReadState.Supported &&
                Rules?.State == ChestRuleState.Configured;
        }
    }
}
