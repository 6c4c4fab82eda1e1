using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Transfers;

namespace PRILERO.Integrations;

// Reads AzuAutoStore's exclusion config and its "storing paused" flag through reflection, so
// chests it would refuse an item for can be recognised. Where AzuAutoStore is absent or its shape
// can't be used, the state says so and callers fall back to their own rules.
internal static class AzuExclusions {
  // Counts every failed call. RecentErrors is true while the last failure is less than five
  // minutes old.
  internal static int Errors { get; private set; }
  /// <summary>
  /// The five-minute window is 300 seconds of real time since startup, so pausing the game doesn't
  /// stretch it.
  /// </summary>
  internal static bool RecentErrors => Errors > 0 && Time.realtimeSinceStartup - lastError < 300f;
  private static Func<string, string, bool> canStore;
  private static Func<string, string> prefabName;
  private static FieldInfo yamlData;
  private static ManualLogSource log;

  internal static AzuExclusionState State { get; private set; } = AzuExclusionState.Absent;

  internal static void Initialize(Assembly azu, ManualLogSource logger) {
    log = logger;
    try {
      Type boxes = azu.GetType("AzuAutoStore.Util.Boxes", false);
      Type misc = azu.GetType("AzuAutoStore.Util.MiscFunctions", false);
      Type plugin = azu.GetType("AzuAutoStore.AzuAutoStorePlugin", false);
      MethodInfo storing = boxes == null ? null : AccessTools.DeclaredMethod(boxes, "CanItemBeStored", new[] { typeof(string), typeof(string) });
      MethodInfo prefab = misc == null ? null : AccessTools.DeclaredMethod(misc, "GetPrefabName", new[] { typeof(string) });
      FieldInfo data = plugin == null ? null : AccessTools.DeclaredField(plugin, "yamlData");
      try {
        if (prefab != null && prefab.IsStatic && prefab.ReturnType == typeof(string))
          prefabName = AccessTools.MethodDelegate<Func<string, string>>(prefab);
      } catch (Exception error) when (OptionalFailure.Recoverable(error)) { prefabName = null; }
      if (data != null && data.IsStatic && typeof(IDictionary).IsAssignableFrom(data.FieldType))
        yamlData = data;

      // Without the prefab name and the config nothing can be answered; without the storing
      // method the config alone gives a limited answer.
      try {
        if (storing != null && storing.IsStatic && storing.ReturnType == typeof(bool))
          canStore = AccessTools.MethodDelegate<Func<string, string, bool>>(storing);
      } catch (Exception error) when (OptionalFailure.Recoverable(error)) { canStore = null; }
      // Both are needed to name the chest type and read its config; canStore alone can't answer
      // anything.
      if (prefabName == null || yamlData == null)
        Unavailable("MiscFunctions.GetPrefabName or yamlData has a different shape");
      else if (canStore == null) {
        // Limited still answers yes for chest types whose config lists no exclusions, and no
        // opinion otherwise.
        State = AzuExclusionState.Limited;
        log.LogWarning("AzuAutoStore's Boxes.CanItemBeStored has a different shape; cleanup reads its exclusion config instead and moves items only into chest types that have no exclusions there. AzuAutoStore and chest rules keep working.");
      } else
        State = AzuExclusionState.Active;
    } catch (Exception error) { Unavailable(error.GetType().Name); }

    // The ZDO key of the pause flag is read from AzuAutoStore's container patch.
    try {
      Type awake = azu.GetType("AzuAutoStore.Patches.ContainerAwakePatch", false);
      FieldInfo paused = awake == null ? null : AccessTools.DeclaredField(awake, "storingPausedHash");
      // The early return leaves PauseState as set by FailPause; the exclusion state above is
      // already decided.
      if (paused == null || !paused.IsStatic || paused.FieldType != typeof(int)) { FailPause("ContainerAwakePatch.storingPausedHash has a different shape"); return; }
      // A static field is read with a null target.
      pausedKey = (int)paused.GetValue(null);
      PauseState = AzuExclusionState.Active;
    } catch (Exception error) { FailPause(error.GetType().Name); }
  }

  // null when the flag can't be read for this chest.
  internal static bool? Paused(Container chest) {
    // Without AzuAutoStore no chest is paused; a pause state that couldn't be read gives null so
    // the caller decides.
    if (PauseState == AzuExclusionState.Absent) return false;
    if (PauseState != AzuExclusionState.Active || !chest) return null;
    ZNetView view = ChestRuleStore.View(chest);
    if (!view || !view.IsValid()) return null;
    // pausedKey is always set when PauseState is Active, since both are assigned together in
    // Initialize.
    return view.GetZDO().GetBool(pausedKey.Value, false);
  }

  private static void FailPause(string reason) {
    // Logged once; later failures leave the state as it is.
    if (PauseState == AzuExclusionState.Unavailable) return;
    PauseState = AzuExclusionState.Unavailable;
    log?.LogWarning($"AzuAutoStore's \"storing paused\" flag cannot be read ({reason}); ground pickup may fill chests whose storing is paused. Everything else keeps working.");
  }

  // The chest's store type, as AzuAutoStore's GetPrefabName derives it from the root object name.
  internal static string ChestType(Container chest) {
    // Only Active and Limited have a usable prefabName delegate.
    if (State == AzuExclusionState.Absent || State == AzuExclusionState.Unavailable || !chest) return null;
    try {
      return prefabName(chest.transform.root.name);
    } catch (Exception error) { Error("MiscFunctions.GetPrefabName", error); return null; }
  }

  // nullable: no opinion means the caller falls back to PRILERO's own rules.
  internal static bool? Allows(Container chest, string prefab) {
    // Absent means AzuAutoStore isn't loaded, so nothing refuses the item and every chest is
    // allowed.
    if (State == AzuExclusionState.Absent) return true;
    string type = ChestType(chest);
    if (type == null || prefab == null) return null;
    // A config that reads as null (field empty or not a dictionary) gives no opinion, the same as
    // a failed read.
    if (!Config(out IDictionary config) || config == null) return null;

    if (State == AzuExclusionState.Active)
      try { return canStore(type, prefab); }
      catch (Exception error) { Error("Boxes.CanItemBeStored", error); }

    // Limited, or the storing call failed: only a chest type without exclusions is allowed.
    return Excludes(config, type) == false ? true : null;
  }

  // An exclusion list that can't be read counts as none.
  internal static bool HasExclusions(Container chest) {
    string type = ChestType(chest);
    // Unreadable sections count as no exclusions, so this errs towards false.
    return type != null && Config(out IDictionary config) && config != null
      && (Excludes(config, type) ?? false);
  }

  private static bool Config(out IDictionary data) {
    data = null;
    if (yamlData == null) return false;
    try {
      // The field is read on every call, so a config AzuAutoStore reloads into a new dictionary is
      // picked up.
      data = yamlData.GetValue(null) as IDictionary;
      return true;
    } catch (Exception error) { Error("yamlData", error); return false; }
  }

  // Whether the config holds a non-empty exclude list for a chest type, with the key read
  // case-insensitively. false when the config has no section for the type, null when the section
  // isn't a mapping or can't be read.
  private static bool? Excludes(IDictionary config, string type) {
    try {
      // Contains uses the dictionary's own key comparer; only the inner "exclude" key is matched
      // ignoring case.
      if (!config.Contains(type)) return false;
      if (!(config[type] is IDictionary section)) return null;
      foreach (DictionaryEntry entry in section)
        if (entry.Key is string key && key.Equals("exclude", StringComparison.OrdinalIgnoreCase)
          && entry.Value is ICollection { Count: > 0 })
          return true;
      return false;
    } catch (Exception error) { Error("yamlData entry", error); return null; }
  }

  // Counted every time, and logged once per call and exception type per session.
  private static void Error(string call, Exception error) {
    Errors++;
    lastError = Time.realtimeSinceStartup;
    // The set key is call plus exception type name, so each pair logs once while Errors still
    // counts every failure.
    if (reported.Add($"{call}|{error.GetType().Name}")) log?.LogWarning($"AzuAutoStore's {call} failed ({error.GetType().Name}: {error.Message}); it is tried again on the next check. Meanwhile cleanup moves items only into chest types without exclusions in its config. AzuAutoStore and chest rules keep working.");
  }

  private static void Unavailable(string reason) {
    // Keeps Unavailable from being logged twice when Initialize reaches it from both the shape
    // check and the outer catch.
    if (State == AzuExclusionState.Unavailable) return;
    State = AzuExclusionState.Unavailable;
    log?.LogWarning($"AzuAutoStore's exclusion list cannot be read ({reason}); conflicts are not shown and cleanup is off, since it can't tell which chests AzuAutoStore keeps items out of. AzuAutoStore and chest rules keep working.");
  }

  private static readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);
  /// <summary>
  /// Negative infinity keeps RecentErrors false until a first error sets a real time.
  /// </summary>
  private static float lastError = float.NegativeInfinity;

  internal static AzuExclusionState PauseState { get; private set; } = AzuExclusionState.Absent;
  private static int? pausedKey;
}
