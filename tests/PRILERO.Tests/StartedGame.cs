using PRILERO.Example;
using UnityEngine;

/// <summary>A game played through the start's own Game from a fresh host and config folder, with what it prints kept.</summary>
public abstract class StartedGame : IDisposable
{
    readonly TextWriter was = System.Console.Out;
    protected readonly StringWriter output = new();
    protected readonly string folder = Directory.CreateTempSubdirectory("prilero-").FullName;
    protected Game game;

    /// <summary>Starts on a world file of the test output (e.g. "Worlds/Drawers.json"), or, with none, later through Start.</summary>
    protected StartedGame(string world = null)
    {
        Host.Reset();
        System.Console.SetOut(output);
        if (world != null) Start(world);
    }

    protected void Start(string world) => game = Game.Start(Path.Combine(AppContext.BaseDirectory, world), folder);

    public virtual void Dispose()
    {
        game?.Stop();
        Host.Step(Game.Frame);
        Host.Reset();
        System.Console.SetOut(was);
        Directory.Delete(folder, true);
    }

    /// <summary>Plays the lines and returns what they printed.</summary>
    protected string Play(params string[] lines)
    {
        int from = output.GetStringBuilder().Length;
        game.Run(new StringReader(string.Join("\n", lines)));
        return output.GetStringBuilder().ToString(from, output.GetStringBuilder().Length - from);
    }

    protected static int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(x => x.m_dropPrefab.name == prefab).Sum(x => x.m_stack);
}
