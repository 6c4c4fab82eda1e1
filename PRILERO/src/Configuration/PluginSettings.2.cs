/*
 * Binds the plugin's configuration entries to a BepInEx ConfigFile, registers the policy lock with
 * ServerSync, and derives the clamped ranges and chest count that other code reads. The
 * constructor binds LockSharedPolicy first and makes it ServerSync's locking entry. It then binds
 * the display, server, cleanup and stash settings in that order, passing the sharedChanged
 * callback to every binding. Entries collected in sharedEntries can be listed or looked up by
 * section and key. When StashRunner reports it is off, meaning AzuAutoStore is present, the stash
 * entries stay bound but get a read-only marker and a prefixed description.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using PRILERO.Cleanup;

namespace PRILERO.Configuration
{
    /// <summary>
    /// Marker object placed in an entry's tags, which the configuration manager UI reads by field
    /// name; a null ReadOnly leaves the entry's normal editing behaviour.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? ReadOnly;
    }

    internal sealed partial class PluginSettings
    {
        /// <summary>
        /// SharedEntries lists the entries recorded here and SharedType searches them; the
        /// constructor adds LockSharedPolicy to it directly.
        /// </summary>
        private readonly List<ConfigEntryBase> sharedEntries = new();

        public ConfigEntry<bool> LockSharedPolicy { get; }
        public ConfigEntry<bool> ShowRuleControls { get; }
        public ConfigEntry<bool> ShowResultPanel { get; }
        public ConfigEntry<bool> ShowChestLabels { get; }
        public ConfigEntry<bool> ShowItemCategories { get; }
        public ConfigEntry<int> HighlightSecondsAfterClose { get; }
        public ConfigEntry<float> RulePanelOffsetX { get; }
        public ConfigEntry<float> RulePanelOffsetY { get; }
        public ConfigEntry<bool> AllowCleanup { get; }
        public ConfigEntry<float> MaximumRange { get; }
        public ConfigEntry<int> MaximumChests { get; }
        public ConfigEntry<float> CleanupRange { get; }
        public ConfigEntry<KeyboardShortcut> CleanupShortcut { get; }
        public ConfigEntry<bool> AllowStashing { get; }
        public ConfigEntry<float> StashRange { get; }
        public ConfigEntry<KeyboardShortcut> StashShortcut { get; }
        public ConfigEntry<KeyboardShortcut> StashItemShortcut { get; }
        public ConfigEntry<bool> StashHotbar { get; }
        public ConfigEntry<bool> StashQuickSlots { get; }

        /// <summary>
        /// Caps the player's stash range by the server's MaximumRange and never goes below 1 metre:
        /// StashRange 30 with MaximumRange 20 gives 20.
        /// </summary>
        public float EffectiveStashRange => Math.Max(1f, Math.Min(StashRange.Value, MaximumRange.Value));
        /// <summary>
        /// Same rule for cleanup: CleanupRange 10 with MaximumRange 50 stays 10, and CleanupRange
        /// 80 with MaximumRange 50 gives 50.
        /// </summary>
        public float EffectiveCleanupRange => Math.Max(1f, Math.Min(CleanupRange.Value, MaximumRange.Value));
        /// <summary>
        /// Clamps the chest limit to 1–256 whatever the entry holds, so a value of 300 yields 256
        /// and 0 yields 1.
        /// </summary>
        public int EffectiveMaximumChests => Math.Max(1, Math.Min(MaximumChests.Value, 256));

        /// <summary>
        /// Builds a new array on each call, so callers cannot add to, remove from or reorder the
        /// internal list.
        /// </summary>
        public ConfigEntryBase[] SharedEntries => sharedEntries.ToArray();
        /// <summary>
        /// Linear scan that needs both section and key to match exactly; it returns the first
        /// match's setting type, and null means no shared entry has that definition.
        /// </summary>
        public Type? SharedType(string section, string key)
        {
            foreach (var entry in sharedEntries)
                if (entry.Definition.Section == section && entry.Definition.Key == key) return entry.SettingType;
            return null;
        }

        /// <summary>
        /// Order matters here: MaximumRange must be bound before MigrateRenamed can copy an old
        /// value into it, and azuLock must exist before the stash entries that take it.
        /// </summary>
        public PluginSettings(ConfigFile file, ConfigSync sync, Action sharedChanged)
        {
            LockSharedPolicy = file.Bind("Server", "LockSharedPolicy", true,
                "Lock shared settings for nonadministrators. ServerSync permissions apply; this grants no chest access.");
            // As ServerSync's locking entry, its value decides whether non-administrators may
            // change synchronized entries, and it is itself synchronized so clients receive the
            // server's value.
            sync.AddLockingConfigEntry(LockSharedPolicy).SynchronizedConfig = true;
            sharedEntries.Add(LockSharedPolicy);
            // A change to the lock raises sharedChanged, the same callback handed to every binding
            // below.
            LockSharedPolicy.SettingChanged += (_, _) => sharedChanged();

            ShowRuleControls = Bind(file, sync, "Controls", "ShowRuleControls", true,
                "Show the chest rule panel while a chest is open.", false, sharedChanged);
            ShowResultPanel = Bind(file, sync, "Controls", "ShowResultPanel", true,
                "After a cleanup, or a stash with PRILERO's own store keys (without AzuAutoStore), show a "
                + "short result panel with what moved and what stayed, with item names and reasons.",
                false, sharedChanged);
            ShowChestLabels = Bind(file, sync, "Controls", "ShowChestLabels", true,
                "Add the chest's rule to its hover text, such as \"Food › eaten by Boar · priority 2 "
                + "(Urgent)\". Only chests with a rule that you can open.", false, sharedChanged);
            ShowItemCategories = Bind(file, sync, "Controls", "ShowItemCategories", true,
                "Add an item's categories to its tooltip, such as \"Raw food, Animal feed · eaten by "
                + "Boar, Hen\".", false, sharedChanged);
            HighlightSecondsAfterClose = Bind(file, sync, "Controls", "HighlightSecondsAfterClose", 20,
                "After you close a chest, how many seconds the chests lit by its search stay lit, so you "
                + "can walk to them. 0 turns them off when the chest closes. While the search is active "
                + "they stay lit.", false, sharedChanged, new AcceptableValueRange<int>(0, 60));
            RulePanelOffsetX = Bind(file, sync, "Controls", "PanelOffsetX", 0f,
                "Rule panel offset to the right of its place beside the chest window, in the game's UI "
                + "units (1080p-scaled); negative moves it left. Drag the panel's title to change it, for "
                + "example if it overlaps another mod's window.", false, sharedChanged);
            RulePanelOffsetY = Bind(file, sync, "Controls", "PanelOffsetY", 0f,
                "Rule panel offset downwards from the top of the chest window, in the game's UI units "
                + "(1080p-scaled); negative moves it up.", false, sharedChanged);

            // With AzuAutoStore installed, the stash settings below are inert; they stay bound and
            // show as read-only with a reason.
            bool azu = !StashRunner.Enabled;
            // A single tag array shared by all stash entries, or null when AzuAutoStore is absent,
            // so that no read-only marker is attached.
            object[]? azuLock =
                azu ? new object[] { new ConfigurationManagerAttributes { ReadOnly = true } } : null;

            AllowCleanup = Bind(file, sync, "Server", "AllowCleanup", true,
                "Allow players to run misplaced-item cleanup. Set by the server.", true, sharedChanged);
            MaximumRange = Bind(file, sync, "Server", "MaximumRange", 50f,
                "Largest range in metres a player may use for cleanup and for PRILERO's own stash. With "
                + "AzuAutoStore installed, its store key uses its own range, so this then limits cleanup "
                + "only. Set by the server.", true, sharedChanged,
                new AcceptableValueRange<float>(1f, 100f));
            // Copies any value left under the old CleanupMaximumRange key into MaximumRange, then
            // drops the old key from the file.
            MigrateRenamed(file, new("Server", "CleanupMaximumRange"), MaximumRange);
            // The configured range of 16–256 is narrower than the 1–256 clamp in
            // EffectiveMaximumChests.
            MaximumChests = Bind(file, sync, "Server", "MaximumChests", 256,
                "Most chests one cleanup or PRILERO stash looks at, the nearest first; the result says when "
                + "more were in range. With AzuAutoStore installed, its store key searches chests itself, "
                + "so this then limits cleanup only. Set by the server.", true, sharedChanged,
                new AcceptableValueRange<int>(16, 256));

            CleanupRange = Bind(file, sync, "Cleanup", "Range", 10f,
                "How far from you, in metres, cleanup looks for chests. Capped by the server's " +
                "MaximumRange.", false, sharedChanged, new AcceptableValueRange<float>(1f, 100f));
            CleanupShortcut = Bind(file, sync, "Cleanup", "Shortcut",
                new KeyboardShortcut(KeyCode.Period, KeyCode.LeftControl),
                "Runs cleanup of nearby chests when AzuAutoStore is not installed. With AzuAutoStore, "
                + "cleanup is Ctrl plus AzuAutoStore's own store key.", false, sharedChanged);

            AllowStashing = Bind(file, sync, "Server", "AllowStashing", true,
                "Allow players to stash with PRILERO's store keys. With AzuAutoStore installed, its own "
                + "store key stashes and this has no effect. Set by the server.", true, sharedChanged);
            // When azu is true, Azu adds the read-only notice to the start of the description;
            // otherwise the text passes through unchanged.
            StashRange = Bind(file, sync, "Stash", "Range", 10f, Azu(
                    "How far from you, in metres, the stash key looks for chests. Capped by the server's " +
                    "MaximumRange. Used only without AzuAutoStore.", ref azu),
                false, sharedChanged, new AcceptableValueRange<float>(1f, 100f), azuLock);
            StashShortcut = Bind(file, sync, "Stash", "Shortcut", new KeyboardShortcut(KeyCode.Period),
                Azu("Stores items from your inventory into nearby chests whose rules accept them, "
                    + "and into unruled chests that already hold them. Used only without "
                    + "AzuAutoStore.", ref azu),
                false, sharedChanged, null, azuLock);
            StashItemShortcut = Bind(file, sync, "Stash", "SingleItemShortcut", new KeyboardShortcut(KeyCode.Mouse2),
                Azu("With your inventory open, stores the stack under the mouse into nearby chests. " +
                    "Used only without AzuAutoStore.", ref azu),
                false, sharedChanged, null, azuLock);
            StashHotbar = Bind(file, sync, "Stash", "IncludeHotbar", false,
                Azu("Also store items from your hotbar (the first inventory row), with the store key and "
                    + "the single-item key. Equipped and quest items are never stored. Used only without "
                    + "AzuAutoStore, which applies its own \"Player Ignore Hotbar\".", ref azu),
                false, sharedChanged, null, azuLock);
            StashQuickSlots = Bind(file, sync, "Stash", "IncludeQuickSlots", false,
                Azu("Also store items from AzuExtendedPlayerInventory's quick slots, with the store key " +
                    "and the single-item key. Used only without AzuAutoStore, which always keeps them.",
                    ref azu),
                false, sharedChanged, null, azuLock);
        }

        /// <summary>
        /// Binds the old key with negative infinity as its default, so an absent key reads back as
        /// that sentinel and changes nothing. Any other stored value, such as 30, is written to the
        /// renamed entry. The old definition is then removed and the file saved, so on later
        /// startups the old key is gone and no copy happens.
        /// </summary>
        private static void MigrateRenamed(ConfigFile file, ConfigDefinition old, ConfigEntry<float> renamed)
        {
            var leftover = file.Bind(old, float.NegativeInfinity, new ConfigDescription(
                $"Renamed to {renamed.Definition.Key}; read once."));
            if (!float.IsNegativeInfinity(leftover.Value)) renamed.Value = leftover.Value;
            file.Remove(old);
            file.Save();
        }

        /// <summary>
        /// The ref parameter is only read here, never assigned.
        /// </summary>
        private static string Azu(string text, ref bool active) =>
            !active ? text : $"AzuAutoStore is installed and does the stashing, so this is read-only and " +
                             $"kept for when it is removed. {text}";
    }
}
