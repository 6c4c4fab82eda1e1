/*
 * Plays cleanup, the stash key, the stack key and the "Where would it go?" tooltip on the start's
 * own world. Each test begins with Lumber given the materials rule. Assertions check chest and bag
 * counts alongside the messages, glow and tooltip lines the game prints.
 */
using PRILERO.Example;
using PRILERO.Interface;
using UnityEngine;
using Xunit;

/// <summary>Cleanup, stash and "Where would it go?" played through the start's own Game on its world, from a fresh host.</summary>
public sealed class MoveJobTests : StartedGame
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a fresh world with this
    /// rule already set.
    /// </summary>
    public MoveJobTests()
        : base("world.json")
    {
        // Lumber takes materials, set the way a player does: its panel's Categories tab.
        Play("open Lumber", "click PRILERO", "click " + Texts.Get("prilero_category_materials"), "close");
    }

    /// <summary>
    /// Finds the first chest with that name in the started game.
    /// </summary>
    Inventory Chest(string name) => game.Chests.First(x => x.m_name == name).GetInventory();

    [Fact]
    public void CleanupCommandMovesMaterialsIntoTheRuledChestAndSaysSo()
    {
        string said = Play("prilero cleanup", "wait 2", "screen");
        // Cleanup moves 10 Wood, 12 CopperOre and 6 Copper into Lumber: three stacks, 10 + 12 + 6
        // = 28 items.
        Assert.Equal((50, 12, 6), (Count(Chest("Lumber"), "Wood"), Count(Chest("Lumber"), "CopperOre"), Count(Chest("Lumber"), "Copper")));
        Assert.Equal((0, 5, 40), (Count(Chest("Workshop"), "Wood"), Count(Chest("Workshop"), "Raspberry"), Count(Chest("Smithy"), "Coins")));
        Assert.Contains("[message] PRILERO: Moved 3 stacks (28 items)", said);
        Assert.Contains("Lumber, 3 m away: Wood ×10, CopperOre ×12, Copper ×6", said);
        Assert.Contains("[glow Lumber]", said);
        Assert.Contains("Raspberry stays", said);
    }

    [Fact]
    public void StashKeyStoresThePlayersStacksButNotTheHotbars()
    {
        Inventory own = game.Player.GetInventory();
        ItemDrop.ItemData wood = own.GetAllItems().First(x => x.m_dropPrefab.name == "Wood");
        // Moving the wood to column 1 of row 0 puts it in the hotbar, which the stash skips, so
        // all 30 Wood stay.
        own.MoveItemToThis(own, wood, wood.m_stack, 1, 0);
        string said = Play("key Period", "wait 2", "screen");
        Assert.Equal((30, 0, 0, 0), (Count(own, "Wood"), Count(own, "Stone"), Count(own, "Resin"), Count(own, "Raspberry")));
        Assert.Equal((20, 9, 17), (Count(Chest("Lumber"), "Stone"), Count(Chest("Lumber"), "Resin"), Count(Chest("Workshop"), "Raspberry")));
        // Three stacks are stashed: 20 Stone, 9 Resin and 12 Raspberry (Workshop goes from 5 to
        // 17), 20 + 9 + 12 = 41 items.
        Assert.Contains("[message] PRILERO: Stashed 3 stacks (41 items)", said);
        Assert.Contains("PRILERO stash result", said);
    }

    [Fact]
    public void WhereTooltipNamesTheChestForStashAndCleanupAndTheStackKeyStoresThatStack()
    {
        string said = Play("open Workshop", "hover Stone", "wait 0.5", "screen");
        Assert.Contains("Lumber, 3 m away (category " + Texts.Get("prilero_category_materials") + ")", said);
        Assert.Contains("Clean up: moves to Lumber, 3 m away", Play("hover CopperOre", "wait 0.7", "screen"));
        // The stack key stores only the hovered Stone stack. The cleanup key, pressed with the
        // inventory still open, is refused.
        said = Play("hover Stone", "key LeftShift+Mouse2", "wait 1", "key LeftControl+Period");
        Assert.Equal((0, 30, 20), (Count(game.Player.GetInventory(), "Stone"), Count(game.Player.GetInventory(), "Wood"), Count(Chest("Lumber"), "Stone")));
        Assert.Contains("[message] PRILERO: Stashed 1 stack (20 items)", said);
        Assert.Contains("The cleanup key doesn't work while the inventory is open", said);
    }
}
