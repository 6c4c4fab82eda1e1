/*
 * Decides which key chord starts cleanup and which key names tooltips print. BindAzuStoreKey reads
 * AzuAutoStore's two shortcut config entries by reflection into static fields. Until it runs, or
 * when a read fails, a field stays null and the methods use the PRILERO shortcut passed to them.
 * When the store entry is present, the cleanup chord becomes Ctrl plus that entry's key and
 * modifiers. Either chord counts only while no console, text input, menu, map, focused chat or
 * typing block is active.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Core.Interface;

namespace PRILERO.Cleanup
{
    /// <summary>
    /// Resolves the cleanup hotkey and tooltip key names, preferring AzuAutoStore's shortcuts when
    /// they can be read and falling back to PRILERO's own otherwise.
    /// </summary>
    internal static class CleanupTriggers
    {
        // AzuAutoStore's store and single-item keys, read once.
        private static ConfigEntry<KeyboardShortcut> azuStore;

        private static ConfigEntry<KeyboardShortcut> azuSingle;

        /// <summary>
        /// Each key is read and warned about separately, so one can fail while the other is used. A
        /// null log drops the warnings.
        /// </summary>
        internal static void BindAzuStoreKey(Assembly azu, ManualLogSource log = null)
        {
            string storeProblem = null, singleProblem = null;
            try
            {
                // With throwOnError false a missing type gives null, which Shortcut reports as
                // "AzuAutoStorePlugin not found" for both keys.
                var plugin = azu.GetType("AzuAutoStore.AzuAutoStorePlugin", false);
                azuStore = Shortcut(plugin, "_storeShortcut", out storeProblem);
                azuSingle = Shortcut(plugin, "SingleItemShortcut", out singleProblem);
            }
            catch (Exception error)
            {
                // Any exception leaves both keys unset, so every caller falls back to PRILERO's own
                // shortcut rather than a half-read pair.
                azuStore = null; azuSingle = null;
                storeProblem = singleProblem = error.GetType().Name + ": " + error.Message;
            }
            if (storeProblem != null)
            {
                // The fallback shortcut is named only when Plugin.Instance is set.
                log?.LogWarning("AzuAutoStore's store key could not be read (" + storeProblem
                    + "); cleanup uses PRILERO's own Cleanup shortcut"
                    + (Plugin.Instance is { } plugin ? " (" + plugin.Settings.CleanupShortcut.Value + ")" : "")
                    + " instead of Ctrl plus AzuAutoStore's store key.");
            }
            if (singleProblem != null)
            {
                log?.LogWarning("AzuAutoStore's single-item store key could not be read (" + singleProblem
                    + "); the \"Stash stack\" tooltip line shows no key.");
            }
        }

        /// <summary>
        /// Returns the value of a static field of exactly ConfigEntry&lt;KeyboardShortcut&gt;, or
        /// null. In that case problem names the first failed check, in this order: type missing,
        /// field missing, not static, other type, value null. DeclaredField sees only fields
        /// declared on that type itself.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> Shortcut(System.Type plugin, string name, out string problem)
        {
            var field = plugin == null ? null : AccessTools.DeclaredField(plugin, name);
            problem = plugin == null ? "AzuAutoStorePlugin not found"
                : field == null ? name + " not found"
                : !field.IsStatic ? name + " is not static"
                : field.FieldType != typeof(ConfigEntry<KeyboardShortcut>) ? name + " is " + field.FieldType.Name
                : null;
            if (problem != null) return null;
            // The null target is valid because the field was checked to be static.
            var entry = field.GetValue(null) as ConfigEntry<KeyboardShortcut>;
            if (entry == null) problem = name + " is not set";
            return entry;
        }

        // The chord a tooltip should print, for Azu's store and PRILERO's own cleanup.
        internal static string Binding(ConfigEntry<KeyboardShortcut> own)
            => azuStore == null ? own.Value.ToString() : "Ctrl+" + azuStore.Value;

        // The single-stack key: Azu's when she stores, otherwise PRILERO's own.
        internal static string StackKey(bool azuStores, ConfigEntry<KeyboardShortcut> own)
        {
            var shortcut = azuStores ? azuSingle?.Value : own.Value;
            // A null entry (Azu's single key unread) or a MainKey of None gives an empty string,
            // so no key is shown.
            return shortcut is { MainKey: not KeyCode.None } value
                ? KeyNames.Format(value.MainKey.ToString(), value.Modifiers.Select(x => x.ToString()))
                : "";
        }

        // The cleanup key chord, with Ctrl in front when Azu's store key is used.
        internal static string KeyName(ConfigEntry<KeyboardShortcut> own)
        {
            // Example: Azu's store key G with modifier LeftShift passes G and the modifiers
            // LeftControl, LeftShift to KeyNames.Format. This matches the Ctrl that Chord
            // requires.
            if (azuStore != null)
            {
                var value = azuStore.Value;
                if (value.MainKey == KeyCode.None) return "";
                return KeyNames.Format(value.MainKey.ToString(),
                    new[] { "LeftControl" }.Concat(value.Modifiers.Select(x => x.ToString())));
            }
            var shortcut = own.Value;
            return shortcut.MainKey == KeyCode.None
                ? ""
                : KeyNames.Format(shortcut.MainKey.ToString(), shortcut.Modifiers.Select(x => x.ToString()));
        }

        // The cleanup chord while no inventory is open.
        internal static bool Pressed(ConfigEntry<KeyboardShortcut> own)
            => !InventoryGui.IsVisible() && Chord(own);

        /// <summary>
        /// Same chord as Pressed but only while the inventory is open, so at most one of the two is
        /// true in a given check.
        /// </summary>
        internal static bool PressedInInventory(ConfigEntry<KeyboardShortcut> own)
            => InventoryGui.IsVisible() && Chord(own);

        private static bool Chord(ConfigEntry<KeyboardShortcut> own)
        {
            // Key presses meant for a console, text field, menu, map, chat or typing block never
            // start cleanup.
            if (!Player.m_localPlayer || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || Minimap.IsOpen() || (Chat.instance && Chat.instance.HasFocus()) || Interface.TypingBlock.Active)
                return false;
            // With no Azu key, BepInEx's IsDown on PRILERO's own shortcut decides.
            if (azuStore == null) return own.Value.IsDown();
            var value = azuStore.Value;
            // True only on the frame the main key goes down, while either Control key and every
            // listed modifier are held. Other held keys are not checked.
            if (value.MainKey == KeyCode.None || !UnityInput.Current.GetKeyDown(value.MainKey)) return false;
            if (!UnityInput.Current.GetKey(KeyCode.LeftControl) && !UnityInput.Current.GetKey(KeyCode.RightControl))
                return false;
            foreach (var modifier in value.Modifiers)
                if (!UnityInput.Current.GetKey(modifier)) return false;
            return true;
        }
    }
}
