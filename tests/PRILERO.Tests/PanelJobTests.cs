/*
 * Plays scripted input against the real panel: the constructor resets the host and starts a world
 * with a fresh config folder, and Dispose stops the game before resetting and deleting that
 * folder. Play joins its lines into one script for game.Run, Label reads a chest's hover text and
 * Screen lists the visible texts as shown, so tests check results through what the player would
 * see and through the saved files.
 */
using PRILERO.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The panel, template and chest-display jobs played through the start, each on a fresh world and config folder.</summary>
public sealed class PanelJobTests : IDisposable
{
    readonly string config = Path.Combine(Path.GetTempPath(), "prilero-test-" + Guid.NewGuid().ToString("N"));
    readonly Game game;

    public PanelJobTests()
    {
        Host.Reset();
        game = Game.Start(Path.Combine(AppContext.BaseDirectory, "world.json"), config);
    }

    public void Dispose()
    {
        game.Stop();
        Host.Reset();
        Directory.Delete(config, true);
    }

    void Play(params string[] lines) => game.Run(new StringReader(string.Join("\n", lines)));

    /// <summary>
    /// First throws if no chest has this name, so a misspelt chest fails the test at once.
    /// </summary>
    string Label(string chest) => game.Chests.First(x => x.m_name == chest).GetHoverText();

    static List<string> Screen() => Host.VisibleTexts().Select(Host.Shown).ToList();

    [Fact]
    public void MarksFromTheGridAreSavedOnTheChestAndUndoTakesTheLastBack()
    {
        // Marks ArrowWood and then Stone from the item grid, then closes and reopens Lumber so the
        // label is read fresh.
        Play("open Lumber", "click PRILERO", "click Items", "click Search all items…", "type arrow", "wait 0.5", "click ArrowWood",
            "wait 0.3", "click arrow", "type ston", "wait 0.5", "click Stone", "wait 0.3", "close", "open Lumber", "wait 0.3");
        Assert.Contains("ArrowWood, Stone", Label("Lumber"));
        // The marks are stored on the chest's ZDO under the container-policy key, not only in the
        // panel.
        Assert.False(string.IsNullOrEmpty(game.Chests.First(x => x.m_name == "Lumber").GetComponent<ZNetView>().GetZDO().GetString("com.prisaro.prilero.container-policy")));
        // Undo takes back only the last mark, Stone, and leaves ArrowWood.
        Play("key LeftControl+Z", "wait 0.3");
        Assert.DoesNotContain("Stone", Label("Lumber"));
        Assert.Contains("ArrowWood", Label("Lumber"));
    }

    [Fact]
    public void DraggingTheTitleMovesThePanelAndSavesTheOffset()
    {
        Play("open Lumber", "click PRILERO", "wait 0.3");
        Text title = Host.VisibleTexts().OfType<Text>().First(x => x.text.StartsWith("PRILERO") && !x.GetComponentInParent<Selectable>());
        // Drags the title 40 left and 30 down from its center; the saved offsets are -40 and 30,
        // so Y is stored with the opposite sign of the screen move.
        Assert.True(Host.Drag(title.gameObject, (Vector2)title.rectTransform.TransformPoint(title.rectTransform.rect.center) + new Vector2(-40f, -30f)));
        Play("wait 0.3");
        string settings = File.ReadAllText(Path.Combine(config, "com.prisaro.prilero.cfg"));
        Assert.Contains("PanelOffsetX = -40", settings);
        Assert.Contains("PanelOffsetY = 30", settings);
    }

    [Fact]
    public void PersonalTemplatesAreSavedAppliedRenamedAndDeleted()
    {
        string file = Path.Combine(config, "com.prisaro.prilero.personal-templates.xml");
        Play("open Lumber", "click PRILERO", "click Take Wood", "wait 0.3", "click Templates", "click Save as template",
            "type Lumber rule\\n", "wait 0.3", "close");
        Assert.Contains("name=\"Lumber rule\"", File.ReadAllText(file));
        // Applies the template saved on Lumber to Smithy, then renames it, which rewrites the
        // personal templates file.
        Play("open Smithy", "wait 0.3", "click Templates", "click Apply", "wait 0.3", "click Rename", "type Wood pile\\n", "wait 0.3");
        Assert.Contains("Wood", Label("Smithy"));
        Assert.Contains("name=\"Wood pile\"", File.ReadAllText(file));
        // Deleting the only template leaves no template element in the file.
        Play("click Delete", "click Yes", "wait 0.3");
        Assert.DoesNotContain("<template ", File.ReadAllText(file));
    }

    [Fact]
    public void TheHostOfAWorldOpenToOthersSharesAndRenamesServerTemplates()
    {
        // The world is open to others, so the panel offers Share and the template lands in the
        // shared templates file.
        ZNet.IsSinglePlayer = false;
        Play("open Lumber", "click PRILERO", "click Take Wood", "wait 0.3", "click Templates", "click Save as template",
            "type Lumber rule\\n", "wait 0.3", "click Share", "wait 0.3", "click Rename", "type Shared wood\\n", "click Yes", "wait 0.3");
        // The by attribute records the player who shared it.
        Assert.Contains("name=\"Shared wood\" by=\"Erika\"", File.ReadAllText(Path.Combine(config, "com.prisaro.prilero.templates.xml")));
    }

    [Fact]
    public void SearchingLightsChestsWithLabelsAndMarkersAndCleanupShowsItsResult()
    {
        // Hovering an inventory slot puts the item name on its own line in the last visible text.
        Play("open Lumber", "hover Wood", "wait 0.3");
        Assert.Contains("Wood", Screen().Last().Split('\n'));
        // Searching lights chests holding wood: Workshop's label gains a count line and chest
        // markers appear under the host roots.
        Play("click PRILERO", "click Items", "click Search all items…", "type wood", "wait 1.5");
        Assert.Contains("Holds Wood ×10", Label("Workshop"));
        Assert.Contains(Host.Roots.SelectMany(x => x.GetComponentsInChildren<RectTransform>()), x => x.name == "PRILERO chest marker");
        // The cleanup console command shows its result as visible text after the panel is closed.
        Play("close", "prilero cleanup", "wait 1");
        Assert.Contains("PRILERO cleanup result", Screen());
    }
}
