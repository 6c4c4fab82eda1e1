/*
 * Checks panel helpers on their own, with no world: undo history, priority levels, filter choices,
 * key names, marks, messages and the strip, fold layout, arrival glow and the result countdown.
 * Texts gives localization templates with placeholders, and Say fills them, so worded results are
 * compared as the player reads them.
 */
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using Xunit;
using static World;

public class PanelTests
{
    /// <summary>
    /// Templates for the keys the tests format; {key}, {number}, {text} and {count} are filled from
    /// the message's arguments.
    /// </summary>
    static readonly Dictionary<string, string> Texts = new()
    {
        ["prilero_key_ctrl"] = "Ctrl", ["prilero_key_shift"] = "Shift", ["prilero_key_numpad"] = "Num {key}", ["prilero_key_mouse"] = "Mouse {number}",
        ["prilero_mark_server"] = "Server", ["prilero_mark_working"] = "On: {text}", ["prilero_mark_caution"] = "This chest: {text}",
        ["prilero_mark_server_without"] = "this server has no PRILERO", ["prilero_mark_categories_ready"] = "ready: {count} items sorted",
    };

    [Fact]
    public void UndoFlipsBetweenUndoAndRedo()
    {
        var history = new RuleHistory<int>();
        history.Changed(1, "A", "B");
        // A change whose before and after are equal leaves the recorded A to B step as it was.
        history.Changed(1, "B", "B");
        Assert.Equal(("A", "B", false), (history.For(1).Before, history.For(1).After, history.For(1).Redo));
        // Restoring swaps the record to B to A and marks it as a redo, so the next restore goes
        // forward again.
        history.Restored(1, "A");
        Assert.Equal(("B", "A", true), (history.For(1).Before, history.For(1).After, history.For(1).Redo));
        // Restoring a key with no record creates none.
        history.Restored(2, "A");
        Assert.Null(history.For(2));
    }

    [Fact]
    public void PriorityLevelsAndRanksMeetAndClampAtTheEnds()
    {
        // Levels and ranks map one to one: level 1 is rank 4, falling by one per level down to
        // rank -5 at level 10. Out-of-range input clamps: Rank(15) is -5 and Level(-8) is 10.
        Assert.Equal((4, 1, -5, 10), (ChestPriority.Rank(1), ChestPriority.Level(4), ChestPriority.Rank(15), ChestPriority.Level(-8)));
        // Stepping up one from rank 0 gives rank -1, and there is no step past the end at level
        // 10.
        Assert.Equal(-1, ChestPriority.Step(0, 1));
        Assert.Null(ChestPriority.Step(ChestPriority.Rank(10), 1));
    }

    [Fact]
    public void ASavedCrafterNoItemCarriesIsOfferedOnceSoItCanBeRemoved()
    {
        var saved = new Dictionary<string, IReadOnlyList<string>> { ["crafter"] = ["other:7:Bob"] };
        // No item carries the saved crafter, yet it is still offered with Applies false so the
        // player can remove it.
        var choices = FilterChoices.Compute([], [], (_, _) => false, saved, ["mine:1:Ann"]);
        var crafter = Assert.Single(choices, x => x.Dimension == "crafter");
        Assert.Equal(["other:7:Bob"], crafter.Values);
        Assert.False(crafter.Applies);
    }

    [Fact]
    public void KeysReadAsThePlayerSeesThem()
    {
        // Both controls collapse to one Ctrl, None is dropped and Period reads as a dot.
        Assert.Equal("Ctrl + .", Say(KeyNames.Format("Period", ["LeftControl", "RightControl", "None"]), Texts));
        Assert.Equal("Shift + Num 5", Say(new KeyChord("Keypad5", ["LeftShift"]).Name(), Texts));
        // Mouse buttons are shown one-based, so Mouse3 reads as Mouse 4.
        Assert.Equal("Mouse 4", Say(KeyNames.Format("Mouse3"), Texts));
        // A chord with no main key has no name, whatever its modifiers.
        Assert.Null(new KeyChord("None", ["LeftShift"]).Name());
    }

    [Fact]
    public void MarksLeaveOutWhatIsFineAndKeyTheirWords()
    {
        // Fine marks are dropped: one Server mark remains, worded as a server without PRILERO.
        var marks = PanelMarks.Shown(PanelMarks.Server(true), PanelMarks.Server(false), PanelMarks.Cleanup(true, true));
        var mark = Assert.Single(marks);
        Assert.Equal((MarkKind.Server, MarkState.Working), (mark.Kind, mark.State));
        var (main, extra) = mark.Tooltip.Format(Texts.GetValueOrDefault, null, null);
        Assert.Equal(("Server", "On: this server has no PRILERO"), (main, extra));
        // Keys differ when only the sorted count differs.
        Assert.NotEqual(PanelMarks.Key([PanelMarks.Categories(true, 1, false)]), PanelMarks.Key([PanelMarks.Categories(true, 2, false)]));
        // With every flag set and one message, the Azu mark is Caution with six lines.
        var azu = PanelMarks.Azu("", true, true, true, true, true, Message.Of("prilero_mark_azu_kept_out"));
        Assert.Equal((MarkState.Caution, 6), (azu.State, azu.Lines.Count));
        Assert.Equal(MarkState.Broken, PanelMarks.Categories(false, 0, true, serverFailed: true).State);
    }

    [Fact]
    public void MessagesFlagTheirControlUntilThePlayerActs()
    {
        var messages = new PanelMessages();
        messages.Say(PanelControl.Paste, Message.Of("no"), MessageKind.Error);
        int revision = messages.Revision;
        // Repeating the same message keeps the revision, but the control stays flagged.
        messages.Say(PanelControl.Paste, Message.Of("no"), MessageKind.Error);
        Assert.Equal((true, false, revision), (messages.Flagged(PanelControl.Paste), messages.Flagged(PanelControl.Rule), messages.Revision));
        // A flagged error gives a Picking strip, while a ReadOnly banner gives Resting even with
        // the same messages.
        Assert.Equal(StripKind.Picking, PanelStrip.Of(messages, StripBanner.None, Stasher.Prilero, "Ores", false).Kind);
        Assert.Equal(StripKind.Resting, PanelStrip.Of(messages, StripBanner.ReadOnly, Stasher.Prilero, "Ores", false).Kind);
        // An Info message does not flag its control.
        messages.Say(PanelControl.Rule, Message.Of("done"), MessageKind.Info);
        Assert.False(messages.Flagged(PanelControl.Rule));
        // Any player action clears the message text.
        messages.Action();
        Assert.Null(messages.Text);
        // Folded with nothing to say, the strip shows the folded label.
        var resting = PanelStrip.Of(messages, StripBanner.None, Stasher.Prilero, "Ores", true);
        Assert.Equal((StripKind.Folded, "Ores"), (resting.Kind, resting.Label));
    }

    [Fact]
    public void FoldedPanelKeepsItsHeightAndTheButtonHangsUnderTheChest()
    {
        Assert.Equal((true, false), (PanelFold.Shows(PanelPart.Strip, true), PanelFold.Shows(PanelPart.Rule, true)));
        // Folded keeps the full height of 300 in place; unfolded places 40.
        Assert.Equal((300f, 40f), (PanelFold.PlacedHeight(true, 40f, 300f), PanelFold.PlacedHeight(false, 40f, 300f)));
        var chest = new PanelRect(100f, 50f, 200f, 300f);
        // Center puts the 90-wide button at 100 + 200 / 2 - 45 = 155, 6 below the top 50, giving
        // 44. Right lines its right edge up with the chest's, 300 - 90 = 210, and a NaN gap leaves
        // y at 50.
        Assert.Equal((155f, 44f), PanelToggle.Place(chest, 90f, ToggleButtonPlace.Center, 0f, 6f));
        Assert.Equal((210f, 50f), PanelToggle.Place(chest, 90f, ToggleButtonPlace.Right, 0f, float.NaN));
    }

    [Fact]
    public void ArrivalGlowPlaysOnceFadesAndExpires()
    {
        var glow = new ArrivalGlow<string>();
        // The first arrival plays, a repeat of a while it still glows does not, and b with the
        // last flag false does not play.
        Assert.True(glow.Arrive("a", 0f, 10, true));
        Assert.False(glow.Arrive("a", 1f, 10, true));
        Assert.False(glow.Arrive("b", 5f, 10, false));
        // Gain fades as time passes.
        Assert.True(glow.Light("a", 1f).Value.Gain > glow.Light("a", 9f).Value.Gain);
        // Expiring at 12 removes a, which arrived at 0 with length 10; b, which arrived at 5,
        // stays.
        Assert.Equal(["a"], glow.Expire(12f));
        Assert.Equal((1, (0.4f, 0.5f)), (glow.Count, glow.Light("b", 12f).Value));
        // The Highlight effect spawns no prefab.
        Assert.Equal("", ChestArrivalEffects.Prefab(ChestArrivalEffect.Highlight));
    }

    [Fact]
    public void ResultCountdownHoldsInTheInventoryAndThenRunsOut()
    {
        var countdown = new ResultCountdown();
        // Before Restart the countdown is not running.
        Assert.False(countdown.Tick(1f, 10f, false, false));
        countdown.Restart();
        // After Restart it keeps running past the limit while both flags are true, even after a
        // 20-second tick.
        Assert.True(countdown.Tick(20f, 10f, true, true));
        Assert.True(countdown.Tick(9f, 10f, true, false));
        // With both flags false the countdown runs out and stays out.
        Assert.False(countdown.Tick(1f, 10f, false, false));
        Assert.False(countdown.Tick(0f, 10f, false, false));
    }
}
