/*
 * Decides when a cleanup key press counts and which key name the interface shows. BindAzuStoreKey
 * reads AzuAutoStore's store, single-item and pause shortcut entries once by reflection into
 * static fields. Pressed, PressedInInventory, KeyName and StackKey then read those fields on every
 * call. Without the store key, PRILERO's own shortcut triggers cleanup on its own. With it,
 * AzuAutoStore's main key must go down while the modifiers of the combined chord are held.
 * WarnIfPause re-checks the combined chord against the pause key whenever any of the three entries
 * changes, and warns at most once.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Integrations;
using PRILERO.Interface;
using UnityInput = BepInEx.UnityInput;

namespace PRILERO.Cleanup
{
    /// <summary>
    /// The cleanup triggers: PRILERO's own shortcut and AzuAutoStore's store key. PRILERO reads
    /// AzuAutoStore's shortcuts and never writes them.
    /// </summary>
    internal static class CleanupTriggers
    {
        /// <summary>
        /// Null when AzuAutoStore is absent or its store key could not be read; Down and KeyName
        /// then fall back to PRILERO's own shortcut alone.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut>? azuStore;
        /// <summary>
        /// Read only for the tooltip key in StackKey; null leaves that line without a key while
        /// AzuAutoStore stores.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut>? azuSingle;
        private static ConfigEntry<KeyboardShortcut>? azuPause;
        /// <summary>
        /// PRILERO's shortcut entry kept for WarnIfPause, which takes no parameters; set only when
        /// the store, pause and own entries are all available.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut>? watchedOwn;
        private static ManualLogSource? log;
        /// <summary>
        /// Static latch: once the clash warning has been logged, later setting changes never repeat
        /// it for the rest of the process.
        /// </summary>
        private static bool pauseWarned;

        /// <summary>Projects a KeyboardShortcut into the pure chord type.</summary>
        private static KeyChord Chord(KeyboardShortcut shortcut)
            => new(shortcut.MainKey.ToString(), shortcut.Modifiers.Select(x => x.ToString()));

        /// <summary>AzuAutoStore's key combined with PRILERO's own modifiers; null if AzuAutoStore's key is unavailable.</summary>
        private static KeyChord? AzuChord(ConfigEntry<KeyboardShortcut> own)
            => azuStore is null ? null : CleanupKey.WithAzu(Chord(own.Value), Chord(azuStore.Value));

        /// <summary>
        /// Reads AzuAutoStore's store, single-item and pause shortcuts from static fields by
        /// reflection. The pause-clash warning is wired only when the store key, the pause key and
        /// PRILERO's own shortcut are all available.
        /// </summary>
        internal static void BindAzuStoreKey(Assembly azu, ManualLogSource? log = null)
        {
            // Kept in a static field because WarnIfPause runs later from SettingChanged handlers
            // that have no logger of their own.
            CleanupTriggers.log = log;
            string? problem = null;
            string? singleProblem = null;
            try
            {
                // With throwOnError false a missing type gives null rather than an exception, and
                // Shortcut then reports "AzuAutoStorePlugin not found".
                Type? plugin = azu.GetType("AzuAutoStore.AzuAutoStorePlugin", throwOnError: false);
                azuStore = Shortcut(plugin, "_storeShortcut", out problem);
                azuSingle = Shortcut(plugin, "SingleItemShortcut", out singleProblem);
                // A pause-key problem is dropped: it only turns off the clash warning and does not
                // change how cleanup is triggered.
                azuPause = Shortcut(plugin, "_pauseShortcut", out _);
            }
            catch (Exception error)
            {
                // Any exception clears all three entries, so no half-read set remains, and the
                // same cause is reported for the store and single-item keys.
                azuStore = azuSingle = azuPause = null;
                problem = singleProblem = error.GetType().Name + ": " + error.Message;
            }

            var own = Plugin.Instance?.Settings.CleanupShortcut;
            if (problem is not null)
            {
                log?.LogWarning(
                    "AzuAutoStore's store key could not be read (" + problem + "); cleanup uses PRILERO's own Cleanup shortcut"
                    + (own is null ? "" : " (" + own.Value.ToString() + ")") + " instead of its modifier plus AzuAutoStore's store key.");
            }
            if (singleProblem is not null)
            {
                log?.LogWarning("AzuAutoStore's single-item store key could not be read (" + singleProblem + "); the \"Stash stack\" tooltip line shows no key.");
            }
            // The clash check needs all three entries; if any is missing, no change handlers are
            // subscribed.
            if (azuStore is null || azuPause is null || own is null)
            {
                return;
            }
            watchedOwn = own;
            // All three entries are watched, so an edit to any of them that creates a clash is
            // caught while the game runs.
            own.SettingChanged += (_, _) => WarnIfPause();
            azuStore.SettingChanged += (_, _) => WarnIfPause();
            azuPause.SettingChanged += (_, _) => WarnIfPause();
            // Checks once right away, in case the configuration already clashes at load.
            WarnIfPause();
        }

        private static ConfigEntry<KeyboardShortcut>? Shortcut(Type? plugin, string name, out string? problem)
        {
            FieldInfo? field = plugin is null ? null : AccessTools.DeclaredField(plugin, name);
            // The checks run in order and the first failure names the problem; for example, an
            // instance field gives "_storeShortcut is not static".
            problem = plugin is null ? "AzuAutoStorePlugin not found"
                : field is null ? name + " not found"
                : !field.IsStatic ? name + " is not static"
                : field.FieldType != typeof(ConfigEntry<KeyboardShortcut>) ? name + " is " + field.FieldType.Name
                : null;
            if (problem is not null)
            {
                return null;
            }
            // The field is static, so it is read with a null instance; after the type check, null
            // here means the field holds no entry.
            ConfigEntry<KeyboardShortcut>? entry = field!.GetValue(null) as ConfigEntry<KeyboardShortcut>;
            if (entry is null)
            {
                problem = name + " is not set";
            }
            return entry;
        }

        /// <summary>
        /// Warns once when the player's own cleanup combination equals AzuAutoStore's Pause
        /// Shortcut, since the same key press would then run cleanup and toggle pause.
        /// </summary>
        private static void WarnIfPause()
        {
            if (pauseWarned || azuStore is null || azuPause is null || watchedOwn is null)
            {
                return;
            }
            // The same combination Down listens for, so the warning matches what a key press would
            // actually do.
            KeyChord? chord = CleanupKey.WithAzu(Chord(watchedOwn.Value), Chord(azuStore.Value));
            if (!CleanupKey.Same(chord, Chord(azuPause.Value)))
            {
                return;
            }
            pauseWarned = true;
            // Formatted in English because the text goes to the log, not to the player.
            MessageList? name = chord?.Name();
            log?.LogWarning("PRILERO's cleanup key (" + (name is null ? "" : Texts.English(name)) + ") is also AzuAutoStore's Pause Shortcut, so each cleanup also pauses or resumes AzuAutoStore's storing. Change AzuAutoStore's Pause Shortcut, or the modifier in PRILERO's Cleanup Shortcut.");
        }

        /// <summary>
        /// The key the tooltip names: AzuAutoStore's single-item shortcut when AzuAutoStore
        /// stores, PRILERO's own key otherwise.
        /// </summary>
        internal static MessageList? StackKey(bool azuStores, ConfigEntry<KeyboardShortcut> own)
        {
            // Null when AzuAutoStore stores but its single-item key was not read; the pattern
            // below also maps a main key of None to null, so the tooltip shows no key instead of
            // an empty one.
            KeyboardShortcut? shortcut = azuStores ? azuSingle?.Value : own.Value;
            return shortcut is not { MainKey: not KeyCode.None } value
                ? null
                : KeyNames.Format(value.MainKey.ToString(), value.Modifiers.Select(x => x.ToString()));
        }

        /// <summary>
        /// Names the key along the same branch Down takes: PRILERO's own shortcut when the store
        /// key is unavailable, the combined chord otherwise.
        /// </summary>
        internal static MessageList? KeyName(ConfigEntry<KeyboardShortcut> own)
            => azuStore is null ? Chord(own.Value).Name() : AzuChord(own)?.Name();

        /// <summary>
        /// Pressed and PressedInInventory split on inventory visibility, so within a frame at most
        /// one of them can report a press.
        /// </summary>
        internal static bool Pressed(ConfigEntry<KeyboardShortcut> own)
            => !InventoryGui.IsVisible() && Down(own);

        internal static bool PressedInInventory(ConfigEntry<KeyboardShortcut> own)
            => InventoryGui.IsVisible() && Down(own);

        private static bool Down(ConfigEntry<KeyboardShortcut> own)
        {
            // No press counts without a local player or while a console, text input, menu, map,
            // focused chat or typing block is active.
            if (!Player.m_localPlayer || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || Minimap.IsOpen() || (Chat.instance && Chat.instance.HasFocus()) || TypingBlock.Active)
            {
                return false;
            }
            if (azuStore is null)
            {
                // AzuAutoStore is not loaded: PRILERO's own combination stands alone
                return own.Value.IsDown();
            }

            // The trigger edge comes from AzuAutoStore's main key; GetKeyDown is true only on the
            // frame the key goes down, so holding it does not repeat cleanup.
            KeyCode mainKey = azuStore.Value.MainKey;
            if (mainKey == KeyCode.None || !UnityInput.Current.GetKeyDown(mainKey))
            {
                return false;
            }
            // The modifiers checked below come from the combined chord, not from this main-key
            // test.
            KeyChord? chord = AzuChord(own);
            if (chord is null)
            {
                return false;
            }
            // Each modifier must be held either as named or as its counterpart on the other side
            // of the keyboard; a modifier that has no counterpart (OtherSide returns null) must be
            // held itself.
            foreach (string modifier in chord.Modifiers)
            {
                if (!Held(modifier))
                {
                    string? other = CleanupKey.OtherSide(modifier);
                    if (other is null || !Held(other))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A name that does not parse as a KeyCode counts as not held.
        /// </summary>
        private static bool Held(string key)
            => Enum.TryParse(key, out KeyCode code) && UnityInput.Current.GetKey(code);
    }
}
