using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PRILERO.Cleanup;
using PRILERO.Example;
using PRILERO.Integrations;
using UnityEngine;
using Xunit;

/// <summary>AzuAutoStore's stand-in loaded by the start (world Worlds/AzuAutoStore.json) with PRILERO's chest rules, and
/// HarmonyX's ref bool __runOriginal that the integration's AddItem backstop takes.</summary>
public sealed class AzuAutoStoreTests : StartedGame
{
    public override void Dispose()
    {
        base.Dispose();
        if (game != null) Forget();
    }

    /// <summary>A game process loads AzuAutoStore once, and the tests start several games in one process: what the
    /// integration bound is forgotten, as a fresh process would have it.</summary>
    static void Forget()
    {
        const BindingFlags all = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        typeof(AzuAutoStoreIntegration).GetMethod("Disable", all).Invoke(null, ["", Array.Empty<string>()]);
        typeof(AzuAutoStoreIntegration).GetProperty("State", all).SetValue(null, AzuIntegrationState.Absent);
        typeof(AzuAutoStoreIntegration).GetProperty("Status", all).SetValue(null, "Isolated PRILERO stashing rules active.");
        typeof(AzuExclusions).GetProperty("State", all).SetValue(null, AzuExclusionState.Absent);
        typeof(AzuExclusions).GetProperty("PauseState", all).SetValue(null, AzuExclusionState.Absent);
        foreach (string key in new[] { "azuStore", "azuSingle", "azuPause", "watchedOwn" })
            typeof(CleanupTriggers).GetField(key, all).SetValue(null, null);
    }

    int Count(string chest, string prefab) => Count(game.Chests.First(x => x.m_name == chest).GetInventory(), prefab);

    [Fact]
    public void AzuAutoStoreFollowsChestRulesAndItsExclusions()
    {
        File.WriteAllText(Path.Combine(folder, "Azumatt.AzuAutoStore.yml"), "Lumber:\n  exclude:\n    - Resin\n");
        Start("Worlds/AzuAutoStore.json");
        Assert.Contains("PRILERO/AzuAutoStore 3.0.0 integrated chest rules active.", output.ToString());
        Assert.DoesNotContain("changed in ways PRILERO does not recognise", output.ToString());
        Play("open Lumber", "click PRILERO", "click Materials", "close", "open Pantry", "click Food", "close", "wait 1");

        // Loose wood goes to the empty ruled chest, not to the nearer one that holds wood.
        Play("drop Wood", "wait 2");
        Assert.Equal((30, 2), (Count("Lumber", "Wood"), Count("Smithy", "Wood")));

        Assert.Contains("AzuAutoStore is installed, so its store key does the stashing.", Play("key Period"));
        string stored = Play("key L", "wait 1", "screen");
        Assert.Equal((35, 20, 0, 1, 10), (Count("Lumber", "Wood"), Count("Lumber", "Stone"), Count("Lumber", "Resin"), Count("Pantry", "Stone"), Count("Smithy", "Resin")));
        Assert.Contains("PRILERO store key result", stored);
        Assert.Contains("Lumber, 3 m away: Wood ×5, Stone ×20", stored);

        string cleaned = Play("key LeftControl+L", "wait 3", "screen");
        Assert.Equal((0, 21, 0, 37), (Count("Pantry", "Stone"), Count("Lumber", "Stone"), Count("Smithy", "Wood"), Count("Lumber", "Wood")));
        Assert.Contains("left in place (AzuAutoStore's config excludes it from Lumber): Resin", cleaned);

        Assert.Contains("Caution: its config keeps Resin out of this chest type", Play("open Lumber", "wait 1.5", "click AzuAutoStore 3.0.0", "screen"));
    }

    public class Target
    {
        public int Calls;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Add(int units)
        {
            Calls++;
            return true;
        }
    }

    [HarmonyPatch(typeof(Target), nameof(Target.Add))]
    static class SkipNegative
    {
        static void Prefix(int units, ref bool __runOriginal, ref bool __result)
        {
            if (units >= 0) return;
            __runOriginal = false;
            __result = false;
        }
    }

    [Fact]
    public void HarmonyXPrefixSkipsTheOriginalBySettingRunOriginal()
    {
        var harmony = new Harmony("prilero.tests.runoriginal");
        harmony.PatchAll(typeof(SkipNegative));
        try
        {
            var target = new Target();
            Assert.Equal((true, false, 1), (target.Add(1), target.Add(-1), target.Calls));
        }
        finally
        {
            harmony.UnpatchSelf();
        }
    }
}
