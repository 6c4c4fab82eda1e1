/*
 * Plays the AzuAutoStore world with an AzuAutoStore config that keeps Resin out of Lumber. Lumber
 * and Pantry get category rules through the panel. The test then checks where dropped wood, the
 * stash key, the store key and the Ctrl+L cleanup put items, and what each reports.
 */
using PRILERO.Example;
using UnityEngine;
using Xunit;

/// <summary>AzuAutoStore's stand-in loaded by the start (world Worlds/AzuAutoStore.json) with PRILERO's chest rules.</summary>
public sealed class AzuAutoStoreTests : StartedGame
{
    /// <summary>
    /// Looks up the first chest with that name and counts the prefab's items through the base
    /// class's inventory Count.
    /// </summary>
    int Count(string chest, string prefab) => Count(game.Chests.First(x => x.m_name == chest).GetInventory(), prefab);

    [Fact]
    public void AzuAutoStoreFollowsChestRulesAndItsExclusions()
    {
        // The config is written before Start so that it is present when the world starts.
        File.WriteAllText(Path.Combine(folder, "Azumatt.AzuAutoStore.yml"), "Lumber:\n  exclude:\n    - Resin\n");
        Start("Worlds/AzuAutoStore.json");
        Assert.Contains("PRILERO/AzuAutoStore 3.0.0 integrated chest rules active.", output.ToString());
        Assert.DoesNotContain("changed in ways PRILERO does not recognise", output.ToString());
        Play("open Lumber", "click PRILERO", "click Materials", "close", "open Pantry", "click Food", "close", "wait 1");

        // Loose wood goes to the empty ruled chest, not to the nearer one that holds wood.
        Play("drop Wood", "wait 2");
        // All loose wood lands in Lumber, which has the materials rule; Smithy keeps its 2.
        Assert.Equal((30, 2), (Count("Lumber", "Wood"), Count("Smithy", "Wood")));

        // PRILERO's stash key does nothing: AzuAutoStore's store key does the stashing.
        int carried = game.Player.GetInventory().GetAllItems().Sum(x => x.m_stack);
        // The period key leaves the total carried stack count unchanged.
        Play("key Period", "wait 1");
        Assert.Equal(carried, game.Player.GetInventory().GetAllItems().Sum(x => x.m_stack));
        string stored = Play("key L", "wait 1", "screen");
        // Resin stays out of Lumber because the config excludes it there.
        Assert.Equal((35, 20, 0, 1, 10), (Count("Lumber", "Wood"), Count("Lumber", "Stone"), Count("Lumber", "Resin"), Count("Pantry", "Stone"), Count("Smithy", "Resin")));
        Assert.Contains("PRILERO store key result", stored);
        Assert.Contains("Lumber, 3 m away: Wood ×5, Stone ×20", stored);

        string cleaned = Play("key LeftControl+L", "wait 3", "screen");
        // Cleanup moves Pantry's single Stone into Lumber (20 + 1 = 21) and Smithy's 2 Wood into
        // Lumber (35 + 2 = 37).
        Assert.Equal((0, 21, 0, 37), (Count("Pantry", "Stone"), Count("Lumber", "Stone"), Count("Smithy", "Wood"), Count("Lumber", "Wood")));
        Assert.Contains("left in place (AzuAutoStore's config excludes it from Lumber): Resin", cleaned);

        Assert.Contains("Caution: its config keeps Resin out of this chest type", Play("open Lumber", "wait 1.5", "click AzuAutoStore 3.0.0", "screen"));
    }
}
