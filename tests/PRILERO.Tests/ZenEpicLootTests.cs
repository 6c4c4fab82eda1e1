using PRILERO.Example;
using UnityEngine;
using Xunit;

/// <summary>Zen.ModLib's outline and EpicLoot's items and rarities, each loaded by the start from a world that names it.</summary>
public sealed class ZenEpicLootTests : IDisposable
{
    readonly TextWriter was = System.Console.Out;
    readonly StringWriter output = new();
    readonly string folder = Directory.CreateTempSubdirectory("prilero-").FullName;
    Game game;

    public ZenEpicLootTests()
    {
        Host.Reset();
        System.Console.SetOut(output);
    }

    public void Dispose()
    {
        game?.Stop();
        Host.Step(Game.Frame);
        Host.Reset();
        System.Console.SetOut(was);
        Directory.Delete(folder, true);
    }

    string Play(params string[] lines)
    {
        int from = output.GetStringBuilder().Length;
        game.Run(new StringReader(string.Join("\n", lines)));
        return output.GetStringBuilder().ToString(from, output.GetStringBuilder().Length - from);
    }

    Container Chest(string name) => game.Chests.First(x => x.m_name == name);

    static int Markers() => UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Count(x => x.name == "PRILERO chest marker");

    [Fact]
    public void GlowingChestsAreOutlinedThroughZenAndALostOutlineFallsBackToTheMarker()
    {
        game = Game.Start(Path.Combine(AppContext.BaseDirectory, "Worlds", "ZenOutline.json"), folder);
        string said = Play("open Lumber", "click PRILERO", "click Materials", "close", "prilero cleanup", "wait 1.5", "screen");
        Assert.Contains("[outline Lumber] RGBA(1.000, 0.780, 0.250, 1.000)", said);
        Assert.Contains("[outline Workshop] RGBA(1.000, 0.420, 0.200, 1.000)", said);
        Assert.DoesNotContain("Zen.ModLib outline", said);
        Assert.Equal(0, Markers());
        // Another mod selects Lumber in its own colour: the outline is no longer PRILERO's, so Lumber gets the marker.
        Zen.Lib.Highlight.Select(Chest("Lumber").GetComponent<Piece>(), -1f, true, Color.blue, null);
        Assert.Contains("[outline Lumber] RGBA(0.000, 0.000, 1.000, 1.000)", Play("wait 1.5", "screen"));
        Assert.Equal(1, Markers());
    }
}
