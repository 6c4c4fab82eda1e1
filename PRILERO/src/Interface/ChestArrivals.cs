using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using PRILERO.Configuration;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Integrations;

namespace PRILERO.Interface {
  /// <summary>Presents chests PRILERO just made its own (PRILERO_20); every
  /// presentation is optional. Two marks stay distinguishable: a chest PRILERO
  /// filled glows for the configured time and may play an effect; a chest
  /// that stays after a limited pass keeps a residual mark for the configured
  /// time without repeating notices. Chest effects are prefabs looked up in
  /// the game's scene table and destroyed after a fixed lifetime. A broken
  /// effect or glow logs once and is turned off.</summary>
  internal sealed class ChestArrivals {
    internal const float EffectLifetime = 5f;
    internal const float EffectHeight = 0.4f;

    private readonly ManualLogSource log;
    private readonly ChestHighlight highlight;
    private readonly PluginSettings settings;
    private bool effectsOff;
    private bool glowOff;
    private readonly ArrivalGlow<Container> glow = new ArrivalGlow<Container>();
    private readonly Dictionary<Container, GameObject> targets = new Dictionary<Container, GameObject>();
    /// <summary>Chests that stayed after a limited pass, with the reason.</summary>
    private readonly Dictionary<Container, Message> kept = new Dictionary<Container, Message>();
    private string missing = "";

    internal ChestArrivals(ManualLogSource log, ChestHighlight highlight, PluginSettings settings) {
      this.log = log;
      this.highlight = highlight;
      this.settings = settings;
    }

    internal void Arrived(Container chest) {
      try {
        if (!chest || glowOff) return;
        // A new fill replaces any stays mark on this chest.
        kept.Remove(chest);
        highlight.Recheck(chest);
        // Without highlight support the time is 0: the effect may still play, but no target is
        // tracked.
        int seconds = highlight.Supported ? settings.HighlightSecondsAfterClose.Value : 0;
        // The effect plays only when Arrive reports true; Stayed never calls Effect, so it never
        // plays one.
        if (glow.Arrive(chest, Time.unscaledTime, seconds, true)) Effect(chest);
        // The target is looked up once per chest and kept until its glow expires.
        if (seconds > 0 && !targets.ContainsKey(chest)) targets[chest] = ChestHighlight.Target(chest);
      } catch (System.Exception error) when (OptionalFailure.Recoverable(error)) {
        log.LogWarning("Chest arrival effect failed: " + error.GetType().Name + ": " + error.Message);
      }
    }

    /// <summary>A limited pass filled this chest and chose to stay (PRILERO_22):
    /// keep a residual mark without repeating any notice.</summary>
    internal void Stayed(Container chest, Message why) {
      try {
        if (!chest || glowOff || !highlight.Supported) return;
        int seconds = settings.HighlightSecondsAfterClose.Value;
        // Zero or negative seconds means no stays mark at all.
        if (seconds <= 0) return;
        glow.Arrive(chest, Time.unscaledTime, seconds, false);
        kept[chest] = why;
        if (!targets.ContainsKey(chest)) targets[chest] = ChestHighlight.Target(chest);
      } catch (System.Exception error) when (OptionalFailure.Recoverable(error)) {
        log.LogWarning("Chest stays mark failed: " + error.GetType().Name + ": " + error.Message);
      }
    }

    /// <summary>Why a stayed chest's mark is alive now, if it is.</summary>
    internal System.ValueTuple<ChestHighlight.Kind, Message>? Reason(Container chest) {
      Message why;
      // A reason is reported only while the chest's glow is still lit.
      return kept.TryGetValue(chest, out why) && glow.Light(chest, Time.unscaledTime) != null
             ? (ChestHighlight.Kind.Stays, why) : (System.ValueTuple<ChestHighlight.Kind, Message>?)null;
    }

    /// <summary>Whether one of the marked chests owns this target.</summary>
    internal bool Owns(GameObject target) => targets.Count != 0 && targets.ContainsValue(target);

    internal void AddLit(List<System.ValueTuple<Container, ChestHighlight.Kind>> into) {
      if (glowOff || glow.Count == 0) return;
      float now = Time.unscaledTime;
      foreach (Container chest in glow.Lit) {
        // Destroyed chests or targets (Unity null) are skipped.
        if (chest && targets.TryGetValue(chest, out GameObject target) && target
            && glow.Light(chest, now) != null)
          into.Add((chest, kept.ContainsKey(chest)
                           ? ChestHighlight.Kind.Stays : ChestHighlight.Kind.Arrived));
      }
    }

    internal void Update() {
      if (glowOff || glow.Count == 0) return;
      // The first failure turns the glow off for the rest of the session.
      try { Paint(); } catch (System.Exception error) when (OptionalFailure.Recoverable(error)) {
        glowOff = true;
        DisplayFaults.Add(DisplayPart.Glow);
        // Restore whatever was painted now.
        try { Clear(); } catch (System.Exception roll) when (OptionalFailure.Recoverable(roll)) { }
        log.LogWarning("Chest glow after stash and cleanup turned off after " + error.GetType().Name + ": "
                       + error.Message + "; stashing and cleanup keep working.");
      }
    }

    private void Paint() {
      float now = Time.unscaledTime;
      // Expired chests are reset before painting, so their targets aren't painted again.
      foreach (Container chest in glow.Expire(now)) {
        kept.Remove(chest);
        if (targets.TryGetValue(chest, out GameObject target)) { targets.Remove(chest); highlight.ResetArrival(target); }
      }
      foreach (Container chest in glow.Lit) {
        if (chest && targets.TryGetValue(chest, out GameObject target) && target) {
          ChestHighlight.Kind kind = kept.ContainsKey(chest) ? ChestHighlight.Kind.Stays : ChestHighlight.Kind.Arrived;
          // One target that can't be painted clears every mark.
          if (glow.Light(chest, now) is { } light && !highlight.PaintArrival(target, light.Item1, light.Item2, kind)) {
            Clear();
            return;
          }
        }
      }
    }

    internal void Clear() {
      // Targets are reset before the maps are emptied, so nothing stays painted.
      foreach (GameObject target in targets.Values) highlight.ResetArrival(target);
      targets.Clear();
      glow.Clear();
      kept.Clear();
    }

    private void Effect(Container chest) {
      string prefab = ChestArrivalEffects.Prefab(settings.ChestArrivalEffect.Value);
      // An empty prefab name means no effect was chosen.
      if (effectsOff || prefab.Length == 0 || !ZNetScene.instance) return;
      GameObject resource = ZNetScene.instance.GetPrefab(prefab);
      if (!resource) {
        // Warns once per missing prefab name, again only when the chosen name changes.
        if (missing != prefab) { missing = prefab; log.LogWarning("Chest arrival effect " + prefab
          + " not found in this game; chests still light up."); }
        return;
      }
      try { Spawn(resource, chest.transform.position + Vector3.up * EffectHeight); }
      catch (System.Exception error) when (OptionalFailure.Recoverable(error)) {
        effectsOff = true;
        log.LogWarning("Chest arrival effects turned off after " + error.GetType().Name + ": " + error.Message
                       + "; chests still light up.");
      }
    }

    /// <summary>Local effect without ZNetView side effects: the game's init
    /// suppression while instantiating, and Unity's own destroy-over-time
    /// timer.</summary>
    private static void Spawn(GameObject prefab, Vector3 position) {
      // The flag is set only around Instantiate; finally resets it even when Instantiate throws.
      ZNetView.m_forceDisableInit = true;
      GameObject obj;
      try { obj = Object.Instantiate(prefab, position, Quaternion.identity); }
      finally { ZNetView.m_forceDisableInit = false; }
      // Unity destroys the effect after EffectLifetime (5 s).
      Object.Destroy(obj, EffectLifetime);
    }
  }
}
