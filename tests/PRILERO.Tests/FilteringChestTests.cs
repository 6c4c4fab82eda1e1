using PRILERO.Example;
using UnityEngine;
using Xunit;

/// <summary>A content mod's chest type that takes only ammunition (world Worlds/Filtering.json): PRILERO reads its filter
/// and gives it its own category and automatic rule.</summary>
public sealed class FilteringChestTests : StartedGame
{
    public FilteringChestTests()
        : base("Worlds/Filtering.json")
    {
    }

    [Fact]
    public void ArrowCrateGetsItsOwnCategoryAndAutomaticRuleAndTakesTheArrows()
    {
        Assert.Contains("Container filters read: 1 of 1 container types filter their items", output.ToString());
        string said = Play("open ArrowCrate", "click PRILERO", "wait 0.3", "screen", "close");
        Assert.Contains("| Automatic rule\n  | Arrow crate", said.Replace("\r", ""));
        Assert.Contains("Stash stored 40 ArrowWood in ArrowCrate (Ruled).", Play("key Period", "wait 2"));
        Assert.Equal(40, game.Chests.First(x => x.m_name == "ArrowCrate").GetInventory().GetAllItems().Where(x => x.m_dropPrefab.name == "ArrowWood").Sum(x => x.m_stack));
    }
}
