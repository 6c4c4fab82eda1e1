using PRILERO.Example;
using UnityEngine;
using PRILERO.Interface;
using Xunit;

/// <summary>Content mods' items played through the start: a world names a Jotunn content mod and one that carries its
/// own ItemManager, and each mod's item carries that mod as its "Item origin".</summary>
public sealed class ItemOriginTests : IDisposable
{
    readonly TextWriter was = System.Console.Out;
    readonly StringWriter output = new();
    readonly string folder = Directory.CreateTempSubdirectory("prilero-").FullName;
    readonly Game game;

    public ItemOriginTests()
    {
        Host.Reset();
        System.Console.SetOut(output);
        game = Game.Start(Path.Combine(AppContext.BaseDirectory, "Worlds", "ItemOrigins.json"), folder);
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
