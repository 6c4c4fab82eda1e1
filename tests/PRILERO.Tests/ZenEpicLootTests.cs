using PRILERO.Example;
using UnityEngine;
using Xunit;

/// <summary>Zen.ModLib's outline and EpicLoot's items and rarities, each loaded by the start from a world that names it.</summary>
public sealed class ZenEpicLootTests : StartedGame
{
    const string Rarity = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

    Container Chest(string name) => game.Chests.First(x => x.m_name == name);

    static int Markers() => UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Count(x => x.name == "PRILERO chest marker");

    [Fact]
    public void GlowingChestsAreOutlinedThroughZenAndALostOutlineFallsBackToTheMarker()
    {
        Start("Worlds/ZenOutline.json");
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

    [Fact]
    public void EpicLootItemsGetTheirCategoriesAndARarityRuleTakesOnlyThatRarity()
    {
        Start("Worlds/EpicLoot.json");
        Assert.Contains("Magic materials, EpicLoot dust, Other Materials", Play("open Armory", "hover DustRare", "wait 0.5", "screen"));
        Assert.Contains("Tools, EpicLoot socket tools, Miscellaneous", Play("hover ChiselRare", "wait 0.5", "screen"));
        Assert.Contains("Unidentified EpicLoot items, Miscellaneous", Play("hover MysterySword", "wait 0.5", "screen"));
        // Armory takes weapons, only rare ones: the cleanup and the stash read each sword's rarity from its custom data.
        string said = Play("click PRILERO", "click EpicLoot", "wait 0.5", "screen", "click Weapons", "click Filters", "click rare",
            "click Categories", "click Search categories and items…", "type EpicLoot", "wait 0.5", "screen");
        Assert.Contains("Working: the rarity filter reads each item's rarity.", said);
        Assert.Contains("EpicLoot socket materials", said);
        said = Play("close", "prilero cleanup", "wait 2", "key Period", "wait 2");
        Assert.Contains("Cleanup moved 1 SwordIron from Pile to Armory", said);
        Assert.Contains("Stash stored 1 SwordIron in Armory (Ruled)", said);
        Assert.Equal(new[] { "{\"Rarity\":1}", "{\"Rarity\":1}" }, Chest("Armory").GetInventory().GetAllItems().Where(x => x.m_dropPrefab.name == "SwordIron").Select(x => x.m_customData[Rarity]));
    }
}
