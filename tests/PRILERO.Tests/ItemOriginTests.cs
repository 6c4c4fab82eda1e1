using PRILERO.Example;
using UnityEngine;
using PRILERO.Interface;
using Xunit;

/// <summary>Content mods' items played through the start: a world names a Jotunn content mod and one that carries its
/// own ItemManager, and each mod's item carries that mod as its "Item origin".</summary>
public sealed class ItemOriginTests : StartedGame
{
    public ItemOriginTests()
        : base("Worlds/ItemOrigins.json")
    {
    }

    [Fact]
    public void EachContentModsItemHasThatModAsItemOrigin()
    {
        string said = Play("open Lumber", "click PRILERO", "click " + Texts.Get("prilero_category_materials"), "click Filters", "wait 0.3", "screen");
        Assert.Contains("| Item origin\n  | ItemManager content mod\n  | Jotunn content mod\n  | Base game\n", said);
        said = Play("click Jotunn content mod", "wait 0.3", "hover GlowMoss", "wait 0.5", "screen", "hover IronBark", "wait 0.5", "screen");
        Assert.Contains("[hover Lumber] Lumber / [E] Open / Materials › from Jotunn content mod", said);
        Assert.Matches("Glow moss(\n.*)*: this chest.*(\n.*)*Iron bark(\n.*)*: stays in your inventory", said);
        said = Play("click Jotunn content mod", "click ItemManager content mod", "wait 0.3", "hover IronBark", "wait 0.5", "screen", "hover GlowMoss", "wait 0.5", "screen");
        Assert.Matches("Iron bark(\n.*)*: this chest.*(\n.*)*Glow moss(\n.*)*: stays in your inventory", said);
    }
}
