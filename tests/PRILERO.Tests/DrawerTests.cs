using PRILERO.Example;
using UnityEngine;
using Xunit;

/// <summary>The item drawer mods' stand-ins loaded by the start (world Worlds/Drawers.json): drawers stay out of PRILERO.</summary>
public sealed class DrawerTests : StartedGame
{
    public DrawerTests()
        : base("Worlds/Drawers.json")
    {
    }

    [Fact]
    public void RossDrawerIsLeftOutOfStashCleanupAndThePanel()
    {
        Inventory drawer = game.Chests.First(x => x.m_name == "Stone drawer").GetInventory();
        Assert.Contains("RossItemDrawers found; reserved-drawer filling needs the AzuAutoStore integration", output.ToString());
        // With mkz's drawers loaded too, the bundled MultiUserChest copy also patches its drawer compatibility and stays active.
        Assert.Contains("PRILERO's MultiUserChest: active.", output.ToString());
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
