// A coherency guard, not an adapter: ZenSign's inventory-search key can be the
// same key as the store key, so after a stack-key click PRILERO acts on, the
// search button's status is reset and the click doesn't also search. Anything
// unexpected turns the guard off and leaves ZenSign's button alone.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Core.Interface;

namespace PRILERO.Integrations;

/// <summary>
/// Guard states: Unchecked until the first Acted call binds; then Active, or Off or Absent, which
/// are final.
/// </summary>
internal static class ZenSignSearchGuard {
  internal const string ZenSignGuid = "ZenDragon.ZenSign";
  private const string LiveName = "InventorySearch";

  private static GuardState state;            // once, not every click
  private static ConfigEntry<KeyCode> searchKey;
  private static string button = "";         // as ZenSign names it
  private static ManualLogSource log;
  private static readonly ClickConsume Consume = new();

  internal static void Initialize(ManualLogSource logger) => log = logger;

  /// <summary>
  /// For example: "Active (SomeButton, key F)"; other states print only their name.
  /// </summary>
  internal static string Status => state switch {
    GuardState.Active => state + " (" + button + ", key " + searchKey?.Value + ")",
    _ => state.ToString() };

  /// <summary>
  /// Binding happens lazily on the first matching action. The reset is armed only when the acted
  /// key shares its main key with ZenSign's search key, and it runs at once if this frame already
  /// completes it.
  /// </summary>
  internal static void Acted(KeyCode main) {
    if (!Bound() || !PartnerKeys.SameMainKey(main.ToString(), searchKey.Value.ToString())) return;
    Consume.Arm();
    if (Consume.Frame(true)) Reset();
  }

  /// <summary>
  /// Runs per frame while a reset is armed, passing whether the main key is still held; once the
  /// guard has left Active, the pending reset is dropped.
  /// </summary>
  internal static void Update(KeyCode main) {
    if (!Consume.Armed) return;
    if (state != GuardState.Active) { Consume.Cancel(); return; }
    if (Consume.Frame(BepInEx.UnityInput.Current.GetKey(main))) Reset();
  }

  private static bool Bound() {
    if (state == GuardState.Active) return true;
    // Off and Absent never retry; Unchecked probes once.
    if (state != GuardState.Unchecked) return false;
    if (!Chainloader.PluginInfos.TryGetValue(ZenSignGuid, out var info) || info?.Instance == null) {
      state = GuardState.Absent; return false;
    }
    if (ZInput.instance is null) return false;     // early, not permanent
    try {
      var signUi = info.Instance.GetType().Assembly;
      // ZenSign's search input is a static field on a nested type, and its Name property gives the
      // game's button name.
      var inputs = signUi.GetType("ZenSign.SignUI+Inputs")
                   ?? throw new MissingMemberException("ZenSign.SignUI+Inputs");
      var search = inputs.GetField(LiveName,
                                   BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null)
                   ?? throw new MissingMemberException("SignUI.Inputs." + LiveName);
      var name = search.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
      if (name?.PropertyType != typeof(string))
        throw new MissingMemberException(search.GetType().FullName + ".Name");
      var configs = signUi.GetType("ZenSign.Configs")
                    ?? throw new MissingMemberException("ZenSign.Configs");
      var keyField = configs.GetField("InventorySearchKeyboard",
                                      BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
      // Exact type: a different configuration must not be routed through the wrong cast.
      if (keyField?.FieldType != typeof(ConfigEntry<KeyCode>))
        throw new MissingMemberException("Configs.InventorySearchKeyboard as ConfigEntry<KeyCode>");
      // ResetButtonStatus(string) is confirmed before first use, so its absence turns the guard
      // off at bind time rather than on a click.
      if (typeof(ZInput)
          .GetMethod(nameof(ZInput.ResetButtonStatus),
                     BindingFlags.Public | BindingFlags.Static,
                     null, new[] { typeof(string) }, null) is null)
        throw new MissingMemberException("ZInput.ResetButtonStatus(string)");
      var live = name.GetValue(search) as string;
      if (string.IsNullOrEmpty(live))
        throw new MissingMemberException("ZenSign's search button has no name");
      // The button name must already be registered with the game's input system.
      if (ZInput.instance.GetButtonDef(live) is null)
        throw new MissingMemberException($"ZenSign's search button {live} isn't one of the game's input buttons");
      // Only publish completed state.
      searchKey = keyField.GetValue(null) as ConfigEntry<KeyCode>
                  ?? throw new MissingMemberException("Configs.InventorySearchKeyboard is null");
      // Active is set last, so other code never sees Active with a missing key or button.
      button = live;
      state = GuardState.Active;
      log?.LogInfo($"ZenSign's inventory search found (input {button}, key {searchKey.Value}): " +
                   "a stack-key click PRILERO acts on doesn't also search.");
      return true;
    } catch (Exception error) when (OptionalFailure.Recoverable(error)) {
      TurnOff(error);
      return false;
    }
  }

  private static void Reset() {
    // Any recoverable failure while resetting turns the guard off for good.
    try { ResetButton(button); } catch (Exception error) when (OptionalFailure.Recoverable(error)) { TurnOff(error); }
  }

  /// <summary>
  /// Keeps the direct reference to ZInput.ResetButtonStatus in its own method, so a failure to bind
  /// that call is thrown inside Reset's try rather than where Reset is compiled.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private static void ResetButton(string name) {
    // Rechecked on every reset; if input is gone or the button is no longer defined, nothing is
    // reset.
    if (ZInput.instance?.GetButtonDef(name) is not null)
        ZInput.ResetButtonStatus(name);
  }

  private static void TurnOff(Exception error) {
    state = GuardState.Off;                      // every later ZenSign click untouched
    // Drops any armed reset so Update stops calling Frame.
    Consume.Cancel();
    // Reflection failures arrive wrapped in TargetInvocationException, so the inner cause is
    // logged when present.
    var inner = error is TargetInvocationException wrapped ? wrapped.InnerException : null;
    var cause = inner ?? error;
    log?.LogWarning("PRILERO couldn't find or reset ZenSign's inventory search input (" + cause.GetType().Name + ": " + cause.Message + "), " +
                    "so a stack-key click can also run ZenSign's search. The stack key still stashes.");
  }

  private enum GuardState { Unchecked, Active, Off, Absent }
}
