using PRILERO.Example;
using UnityEngine;
using Xunit;

/// <summary>Favourites mods and AzuExtendedPlayerInventory's quick slots, each named in its world and played through the start: the
/// stash leaves their items and cells in the bags, and the stack key and the where-tooltip name the mod.</summary>
public sealed class FavoritesTests : StartedGame
{
    /// <summary>Writes the mod's config as a player would, starts the world that names the mod and plays the lines.</summary>
    string PlayWith(string world, string config, string settings, params string[] lines)
    {
        File.WriteAllText(Path.Combine(folder, config + ".cfg"), settings);
        Start("Worlds/" + world + ".json");
        Play(lines);
        return output.ToString();
    }

    string Kept => string.Join(" ", game.Player.GetInventory().GetAllItems().Select(x => x.m_dropPrefab.name).OrderBy(x => x));

    [Fact]
    public void ItemFavoriteFrameworkKeepsItsFavouriteItemAndCell()
    {
        string said = PlayWith("ItemFavoriteFramework", "MidnightsFX.ItemFavoriteFramework", "[Favorites]\nSlots = 2,2\n",
            "key Period", "wait 2", "open Box", "hover Raspberry", "wait 0.7", "screen", "key LeftShift+Mouse2", "wait 0.5");
        Assert.Equal("Raspberry Stone SwordBronze", Kept);
        Assert.Contains("Stash keeps ItemFavoriteFramework's favorites in your inventory.", said);
        Assert.Contains("stays in your inventory (a favourite in ItemFavoriteFramework)", said);
        Assert.Contains("[message] PRILERO: Raspberry is a favourite in ItemFavoriteFramework, so it stays.", said);
    }

    [Fact]
    public void QuickStackStoreKeepsThePlayersFavouriteItemNameAndCell()
    {
        string said = PlayWith("QuickStackStore", "goldenrevolver.quick_stack_store", "[Player 7]\nFavoritedItems = Raspberry\nFavoritedSlots = 2,2\n",
            "key Period", "wait 2", "open Box", "hover Stone", "key LeftShift+Mouse2", "wait 0.5");
        Assert.Equal("Raspberry Stone SwordBronze", Kept);
        Assert.Contains("Stash keeps Quick Stack Store's favorites in your inventory.", said);
        Assert.Contains("[message] PRILERO: Stone is a favourite in Quick Stack Store, so it stays.", said);
    }

    [Fact]
    public void AzuExtendedPlayerInventoryKeepsItsQuickSlotItemAndFavouriteCell()
    {
        string said = PlayWith("AzuExtendedPlayerInventory", "Azumatt.AzuExtendedPlayerInventory", "[Player 7]\nFavoritedSlots = 2,2\n",
            "key Period", "wait 2", "open Box", "hover Stone", "wait 0.7", "screen");
        Assert.Equal("Raspberry Stone SwordBronze", Kept);
        Assert.Contains("Stash keeps AzuExtendedPlayerInventory's favorites in your inventory.", said);
        Assert.Contains("stays in your inventory (a favourite in AzuExtendedPlayerInventory)", said);
    }
}
