using PRILERO.Example;
using UnityEngine;
using Xunit;

/// <summary>ZenSign named in the world: a stack-key click that PRILERO stashes doesn't also open ZenSign's inventory search on the
/// same key, while a plain click still does.</summary>
public sealed class ZenSignTests : StartedGame
{
    public ZenSignTests()
        : base("Worlds/ZenSign.json")
    {
    }

    [Fact]
    public void StackKeyClickStashesWithoutSearchingAndAPlainClickSearches()
    {
        string said = Play("open Box", "hover Wood", "key LeftShift+Mouse2", "wait 1");
        Assert.Contains("ZenSign's inventory search found (input ZenSign_InventorySearch, key Mouse2)", said);
        Assert.Contains("[message] PRILERO: Stashed 1 stack (30 items)", said);
        Assert.DoesNotContain("Inventory search opened.", said);
        Assert.Contains("Inventory search opened.", Play("key Mouse2"));
    }
}
