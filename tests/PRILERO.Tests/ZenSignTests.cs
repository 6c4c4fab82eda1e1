using PRILERO.Example;
using UnityEngine;
using Xunit;

/// <summary>ZenSign named in the world: a stack-key click that PRILERO stashes doesn't also open ZenSign's inventory search on the
/// same key, while a plain click still does.</summary>
public sealed class ZenSignTests : IDisposable
{
    readonly TextWriter was = System.Console.Out;
    readonly StringWriter output = new();
    readonly string folder = Directory.CreateTempSubdirectory("prilero-").FullName;
    readonly Game game;

    public ZenSignTests()
    {
        Host.Reset();
        System.Console.SetOut(output);
        game = Game.Start(Path.Combine(AppContext.BaseDirectory, "Worlds", "ZenSign.json"), folder);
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
    public void StackKeyClickStashesWithoutSearchingAndAPlainClickSearches()
    {
        string said = Play("open Box", "hover Wood", "key LeftShift+Mouse2", "wait 1");
        Assert.Contains("ZenSign's inventory search found (input ZenSign_InventorySearch, key Mouse2)", said);
        Assert.Contains("[message] PRILERO: Stashed 1 stack (30 items)", said);
        Assert.DoesNotContain("Inventory search opened.", said);
        Assert.Contains("Inventory search opened.", Play("key Mouse2"));
    }
}
