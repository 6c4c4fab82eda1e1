using System.Collections;
using System.Reflection;
using PRILERO.Cleanup;
using PRILERO.Example;
using PRILERO.Integrations;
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
        Forget();
        if (world != null) Start(world);
    }

    protected void Start(string world) => game = Game.Start(Path.Combine(AppContext.BaseDirectory, world), folder);

    public virtual void Dispose()
    {
        game?.Stop();
        Host.Step(Game.Frame);
        Host.Reset();
        Forget();
        System.Console.SetOut(was);
        Directory.Delete(folder, true);
    }

    /// <summary>A game process binds the other mods it loads once, and the tests start several games in one process (some
    /// outside this base): what the plug-in bound is forgotten before and after each game, as a fresh process would have it.</summary>
    static void Forget()
    {
        const BindingFlags all = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        typeof(Favorites).GetField("installed", all).SetValue(null, null);
        ((IDictionary)typeof(Favorites).GetField("Broken", all).GetValue(null)).Clear();
        FieldInfo guard = typeof(ZenSignSearchGuard).GetField("state", all);
        guard.SetValue(null, Enum.ToObject(guard.FieldType, 0));
        typeof(ItemOrigins).GetField("baseGame", all).SetValue(null, null);
        typeof(ItemOrigins).GetField("noteFailure", all).SetValue(null, null);
        if (AzuAutoStoreIntegration.State == AzuIntegrationState.Absent) return;
        typeof(AzuAutoStoreIntegration).GetMethod("Disable", all).Invoke(null, ["", Array.Empty<string>()]);
        typeof(AzuAutoStoreIntegration).GetProperty("State", all).SetValue(null, AzuIntegrationState.Absent);
        typeof(AzuAutoStoreIntegration).GetProperty("Status", all).SetValue(null, "Isolated PRILERO stashing rules active.");
        typeof(AzuExclusions).GetProperty("State", all).SetValue(null, AzuExclusionState.Absent);
        typeof(AzuExclusions).GetProperty("PauseState", all).SetValue(null, AzuExclusionState.Absent);
        foreach (string key in new[] { "azuStore", "azuSingle", "azuPause", "watchedOwn" })
            typeof(CleanupTriggers).GetField(key, all).SetValue(null, null);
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
