/*
 * Binds lazily to ZenSign's inventory-search input and clears it when a stack-key click PRILERO
 * handles uses the same main key. Acted attempts the binding while unchecked and arms the shared
 * ClickConsume; Update feeds it whether the key is still held each frame, and Reset runs whenever
 * Consume.Frame reports true. State moves from Unchecked to Active, Off or Absent; Off and Absent
 * are never left, and any recoverable failure in binding or resetting goes to Off.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using PRILERO.Core.Interface;
using System;
using System.Reflection;

namespace PRILERO.Integrations;

// When ZenSign's inventory search shares the stack key, a stack-key click
// PRILERO acts on resets ZenSign's search input so it doesn't also search.
// Any surprise turns the guard off with a warning.
internal static class ZenSignSearchGuard
{
    internal const string ZenSignGuid = "ZenDragon.ZenSign";

    private static GuardState state;
    private static ConfigEntry<KeyCode>? searchKey;
    private static ManualLogSource? log;

    internal static void Initialize(ManualLogSource logger) => log = logger;

    /// <summary>
    /// Shows the state name, plus the button and current key while Active.
    /// </summary>
    internal static string Status => state + (state == GuardState.Active ? " (" + button + ", key " +
        searchKey?.Value + ")" : "");

    internal static void Acted(KeyCode main)
    {
        // Keys are compared by their KeyCode names through PartnerKeys; Frame(true) handles the
        // click frame itself.
        if (!Bound() || !PartnerKeys.SameMainKey(main.ToString(), searchKey!.Value.ToString())) return;
        Consume.Arm();
        if (Consume.Frame(true)) Reset();
    }

    internal static void Update(KeyCode main)
    {
        // Nothing happens unless Acted armed the consume; if the guard left Active meanwhile, the
        // pending consume is dropped.
        if (!Consume.Armed) return;
        if (state != GuardState.Active)
        {
            Consume.Cancel();
            return;
        }
        if (Consume.Frame(UnityInput.Current.GetKey(main))) Reset();
    }

    private static bool Bound()
    {
        if (state == GuardState.Active) return true;
        if (state != GuardState.Unchecked) return false;
        if (!Chainloader.PluginInfos.TryGetValue(ZenSignGuid, out PluginInfo? info) || info?.Instance == null)
        {
            state = GuardState.Absent;
            return false;
        }
        // Without a ZInput instance yet, state stays Unchecked so the binding is retried on a
        // later click.
        if (ZInput.instance == null) return false;
        try
        {
            Assembly zenSign = info.Instance.GetType().Assembly;
            // InventorySearch is read from the nested Inputs type; its Name must be a string
            // property and must name a button the game's ZInput defines.
            var inputs = (zenSign.GetType("ZenSign.SignUI+Inputs") ?? throw new MissingMemberException("ZenSign.SignUI+Inputs")).GetField("InventorySearch", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) ?? throw new MissingMemberException("SignUI.Inputs.InventorySearch");
            PropertyInfo? name = inputs.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
            if (name?.PropertyType != typeof(string))
                throw new MissingMemberException(inputs.GetType().FullName + ".Name");
            FieldInfo? bindingField = (zenSign.GetType("ZenSign.Configs") ?? throw new MissingMemberException("ZenSign.Configs")).GetField("InventorySearchKeyboard", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (bindingField?.FieldType != typeof(ConfigEntry<KeyCode>))
                throw new MissingMemberException("Configs.InventorySearchKeyboard as ConfigEntry<KeyCode>");
            // The direct ResetButtonStatus call is confirmed here by reflection, so a missing
            // method turns the guard off now rather than at the first reset.
            if (typeof(ZInput).GetMethod("ResetButtonStatus", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string) }, null) == null)
                throw new MissingMemberException("ZInput.ResetButtonStatus(string)");
            string? searchButton = name.GetValue(inputs) as string;
            if (string.IsNullOrEmpty(searchButton))
                throw new MissingMemberException("ZenSign's search button has no name");
            if (ZInput.instance.GetButtonDef(searchButton!) == null)
                throw new MissingMemberException("ZenSign's search button " + searchButton + " isn't one of the game's input buttons");
            // The config entry itself is kept, so later changes to ZenSign's search key are seen
            // through searchKey.Value.
            searchKey = bindingField.GetValue(null) as ConfigEntry<KeyCode>
                        ?? throw new MissingMemberException("Configs.InventorySearchKeyboard is null");
            button = searchButton!;
            state = GuardState.Active;
            log?.LogInfo("ZenSign's inventory search found (input " + button + ", key " + searchKey.Value +
                "): a stack-key click PRILERO acts on doesn't also search.");
            return true;
        }
        catch (System.Exception error) when (OptionalFailure.Recoverable(error))
        {
            TurnOff(error);
            return false;
        }
    }

    private static void Reset()
    {
        try { ResetButton(button); }
        catch (System.Exception error) when (OptionalFailure.Recoverable(error)) { TurnOff(error); }
    }

    /// <summary>
    /// NoInlining keeps the direct ZInput call in its own method, so a binding failure raised when
    /// it is compiled surfaces inside Reset's try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ResetButton(string name)
    {
        // Rechecks the instance and button at call time and skips silently when either is gone.
        if (ZInput.instance != null && ZInput.instance.GetButtonDef(name) != null)
            ZInput.ResetButtonStatus(name);
    }

    private static void TurnOff(System.Exception error)
    {
        state = GuardState.Off;
        Consume.Cancel();
        // Reflected GetValue wraps thrown exceptions in TargetInvocationException, so the inner
        // one is reported when present.
        System.Exception reported = error is TargetInvocationException invoked && invoked.InnerException is not null
            ? invoked.InnerException
            : error;
        log?.LogWarning("PRILERO couldn't find or reset ZenSign's inventory search input (" + reported.GetType().Name +
            ": " + reported.Message + "), so a stack-key click can also run ZenSign's search. The stack key still stashes.");
    }

    private static string button = "";
    private static readonly PRILERO.Core.Interface.ClickConsume Consume = new PRILERO.Core.Interface.ClickConsume();
    /// <summary>
    /// Unchecked is the default value, so the guard starts unbound.
    /// </summary>
    private enum GuardState
    {
        Unchecked,
        Active,
        Off,
        Absent
    }
}
