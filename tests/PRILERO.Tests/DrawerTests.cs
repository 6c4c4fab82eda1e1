using PRILERO.Example;
using UnityEngine;
using Xunit;

/// <summary>The item drawer mods' stand-ins loaded by the start (world Worlds/Drawers.json): drawers stay out of PRILERO.</summary>
public sealed class DrawerTests : IDisposable
{
    readonly TextWriter was = System.Console.Out;
    readonly StringWriter output = new();
    readonly string folder = Directory.CreateTempSubdirectory("prilero-").FullName;
    readonly Game game;

    public DrawerTests()
    {
        Host.Reset();
        System.Console.SetOut(output);
        game = Game.Start(Path.Combine(AppContext.BaseDirectory, "Worlds", "Drawers.json"), folder);
    }

    public void Dispose()
    {
        game.Stop();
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

    int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(x => x.m_dropPrefab.name == prefab).Sum(x => x.m_stack);

    [Fact]
    public void RossDrawerIsLeftOutOfStashCleanupAndThePanel()
    {
        Inventory drawer = game.Chests.First(x => x.m_name == "Stone drawer").GetInventory();
        Assert.Contains("RossItemDrawers found; reserved-drawer filling needs the AzuAutoStore integration", output.ToString());
        // The drawer is the only chest holding Stone, yet the stash key leaves the player's Stone in the bag.
        Assert.Contains("Nothing to stash nearby.", Play("key Period", "wait 2"));
        Assert.Equal((20, 10), (Count(game.Player.GetInventory(), "Stone"), Count(drawer, "Stone")));
        string said = Play("open Lumber", "click PRILERO", "click Materials", "click Item drawers", "wait 0.3", "screen", "close", "prilero cleanup", "wait 2");
        Assert.Contains("| Item drawers", said);
        Assert.Contains("needs PRILERO's AzuAutoStore support", said);
        Assert.Equal(10, Count(drawer, "Stone"));
        Assert.Contains("nothing to click named \"PRILERO\"", Play("open Stone drawer", "click PRILERO"));
    }
}
