/*
 * Builds every option of the plugin on a BepInEx ConfigFile and registers the server-synced ones
 * with ServerSync, so hosts can enforce them on clients. The constructor binds entries in a fixed
 * order, because the two one-time migrations read entries that must already exist. Each
 * description is kept as a Message: English text goes into the file, and a localized copy goes to
 * the ConfigurationManager attributes, which Translate rewrites when the language changes. Synced
 * entries are collected in sharedEntries, and a change to any of them calls the caller's
 * sharedChanged callback. The Effective properties combine client values with the server caps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using PRILERO.Cleanup;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Interface;

namespace PRILERO.Configuration;

internal sealed class PluginSettings
{
    /// <summary>
    /// Holds the lock entry and every entry bound with syncedByServer, in bind order; SharedEntries
    /// and SharedType read only this list.
    /// </summary>
    private readonly List<ConfigEntryBase> sharedEntries = new();
    /// <summary>
    /// Pairs each attributes object with its source message so Translate can rebuild the localized
    /// text later; it is filled only through Describe.
    /// </summary>
    private readonly List<(ConfigurationManagerAttributes Attributes, Message Description)> descriptions = new();
    /// <summary>
    /// Set by MoveStackKey when it resets the single-item stash shortcut to its default; read
    /// through StackKeyMoved.
    /// </summary>
    private bool moved;

    public ConfigEntry<bool> LockSharedPolicy { get; }
    public ConfigEntry<bool> ShowRuleControls { get; }
    public ConfigEntry<bool> ShowResultPanel { get; }
    public ConfigEntry<int> ResultPanelSeconds { get; }
    public ConfigEntry<bool> ResultPanelHoldInInventory { get; }
    public ConfigEntry<bool> ShowChestLabels { get; }
    public ConfigEntry<bool> ShowItemCategories { get; }
    public ConfigEntry<int> HighlightSecondsAfterClose { get; }
    public ConfigEntry<ChestArrivalEffect> ChestArrivalEffect { get; }
    public ConfigEntry<Color> HoldsColor { get; }
    public ConfigEntry<Color> TakesColor { get; }
    public ConfigEntry<Color> StaysColor { get; }
    public ConfigEntry<bool> SearchShowsTakers { get; }
    public ConfigEntry<bool> ShowThroughWalls { get; }
    public ConfigEntry<float> RulePanelOffsetX { get; }
    public ConfigEntry<float> RulePanelOffsetY { get; }
    public ConfigEntry<bool> RulePanelFolded { get; }
    public ConfigEntry<bool> SectionsPerCategory { get; }
    public ConfigEntry<ToggleButtonPlace> ToggleButtonPlace { get; }
    public ConfigEntry<float> ToggleButtonOffsetX { get; }
    public ConfigEntry<float> ToggleButtonOffsetY { get; }
    public ConfigEntry<bool> AllowCleanup { get; }
    public ConfigEntry<float> MaximumRange { get; }
    public ConfigEntry<int> MaximumChests { get; }
    public ConfigEntry<int> MaximumSources { get; }
    public ConfigEntry<bool> StoreAutomaticRules { get; }
    public ConfigEntry<int> StoreDefaultPriority { get; }
    public ConfigEntry<float> CleanupRange { get; }
    public ConfigEntry<KeyboardShortcut> CleanupShortcut { get; }
    public ConfigEntry<bool> AllowStashing { get; }
    public ConfigEntry<float> StashRange { get; }
    public ConfigEntry<KeyboardShortcut> StashShortcut { get; }
    public ConfigEntry<KeyboardShortcut> StashItemShortcut { get; }
    public ConfigEntry<bool> StashHotbar { get; }
    public ConfigEntry<bool> StashQuickSlots { get; }

    public PluginSettings(ConfigFile file, ConfigSync sync, Action sharedChanged)
    {
        // The locking entry decides whether the server's synced values override local ones, so it
        // is added to the shared list and fires sharedChanged like other synced entries, but it is
        // not marked read-only.
        LockSharedPolicy = file.Bind("Server", "LockSharedPolicy", true, Describe(Message.Of("prilero_setting_server_locksharedpolicy")));
        sync.AddLockingConfigEntry(LockSharedPolicy).SynchronizedConfig = true;
        sharedEntries.Add(LockSharedPolicy);
        LockSharedPolicy.SettingChanged += (_, _) => sharedChanged();

        ShowRuleControls = Bind(file, sync, "Controls", "ShowRuleControls", false, Message.Of("prilero_setting_controls_showrulecontrols").With("button", "PRILERO"), sharedChanged);
        ShowResultPanel = Bind(file, sync, "Controls", "ShowResultPanel", true, Message.Of("prilero_setting_controls_showresultpanel"), sharedChanged);
        ResultPanelSeconds = Bind(file, sync, "Controls", "ResultPanelSeconds", 10, Message.Of("prilero_setting_controls_resultpanelseconds").With("button", Message.Of("prilero_result_close")), sharedChanged, new AcceptableValueRange<int>(3, 60));
        ResultPanelHoldInInventory = Bind(file, sync, "Controls", "ResultPanelHoldInInventory", false, Message.Of("prilero_setting_controls_resultpanelholdininventory").With("setting", "ResultPanelSeconds"), sharedChanged);
        ShowChestLabels = Bind(file, sync, "Controls", "ShowChestLabels", true, Message.Of("prilero_setting_controls_showchestlabels"), sharedChanged);
        ShowItemCategories = Bind(file, sync, "Controls", "ShowItemCategories", true, Message.Of("prilero_setting_controls_showitemcategories"), sharedChanged);
        HighlightSecondsAfterClose = Bind(file, sync, "Controls", "HighlightSecondsAfterClose", HighlightLinger.DefaultSeconds, Message.Of("prilero_setting_controls_highlightsecondsafterclose").With("setting", "ChestArrivalEffect"), sharedChanged, new AcceptableValueRange<int>(0, HighlightLinger.MaximumSeconds));
        ChestArrivalEffect = Bind(file, sync, "Controls", "ChestArrivalEffect", PRILERO.Core.Interface.ChestArrivalEffect.Highlight, Message.Of("prilero_setting_controls_chestarrivaleffect"), sharedChanged);
        HoldsColor = Bind(file, sync, "Controls", "HoldsColor", new Color(1f, 0.78f, 0.25f), Message.Of("prilero_setting_controls_holdscolor"), sharedChanged);
        TakesColor = Bind(file, sync, "Controls", "TakesColor", new Color(0.5f, 0.72f, 1f), Message.Of("prilero_setting_controls_takescolor").With("button", Message.Of("prilero_search_takers")), sharedChanged);
        StaysColor = Bind(file, sync, "Controls", "StaysColor", new Color(1f, 0.42f, 0.2f), Message.Of("prilero_setting_controls_stayscolor"), sharedChanged);
        SearchShowsTakers = Bind(file, sync, "Controls", "SearchShowsTakers", false, Message.Of("prilero_setting_controls_searchshowstakers").With("button", Message.Of("prilero_search_takers")), sharedChanged);
        ShowThroughWalls = Bind(file, sync, "Controls", "ShowThroughWalls", true, Message.Of("prilero_setting_controls_showthroughwalls"), sharedChanged);
        RulePanelOffsetX = Bind(file, sync, "Controls", "PanelOffsetX", 0f, Message.Of("prilero_setting_controls_paneloffsetx"), sharedChanged);
        RulePanelOffsetY = Bind(file, sync, "Controls", "PanelOffsetY", 0f, Message.Of("prilero_setting_controls_paneloffsety"), sharedChanged);
        RulePanelFolded = Bind(file, sync, "Controls", "PanelFolded", false, Message.Of("prilero_setting_controls_panelfolded"), sharedChanged);
        SectionsPerCategory = Bind(file, sync, "Controls", "SectionsPerCategory", true, Message.Of("prilero_setting_controls_sectionspercategory"), sharedChanged);
        ToggleButtonPlace = Bind(file, sync, "Controls", "ButtonPlace", PRILERO.Core.Interface.ToggleButtonPlace.Center,
            Message.Of("prilero_setting_controls_buttonplace").With("button", "PRILERO").With("x", "ButtonOffsetX").With("y", "ButtonOffsetY"), sharedChanged);
        ToggleButtonOffsetX = Bind(file, sync, "Controls", "ButtonOffsetX", 0f, Message.Of("prilero_setting_controls_buttonoffsetx").With("button", "PRILERO"), sharedChanged);
        ToggleButtonOffsetY = Bind(file, sync, "Controls", "ButtonOffsetY", 6f, Message.Of("prilero_setting_controls_buttonoffsety").With("button", "PRILERO"), sharedChanged);
        // Any change of button place resets both offsets to their bound defaults (0 and 6), so an
        // offset tuned for the old place does not carry over.
        ToggleButtonPlace.SettingChanged += (_, _) =>
        {
            ToggleButtonOffsetX.Value = 0;
            ToggleButtonOffsetY.Value = 6;
        };
        // When StashRunner is not enabled, every Stash entry below is hidden from the settings UI,
        // and its description is wrapped by StashByDefault.
        var stashByDefault = !StashRunner.Enabled;
        AllowCleanup = Bind(file, sync, "Server", "AllowCleanup", true, Message.Of("prilero_setting_server_allowcleanup"), sharedChanged, syncedByServer: true);
        MaximumRange = Bind(file, sync, "Server", "MaximumRange", 50f, Message.Of("prilero_setting_server_maximumrange"), sharedChanged, new AcceptableValueRange<float>(1f, 100f), syncedByServer: true);
        // Must run after MaximumRange is bound, because it writes the old key's value into that
        // entry.
        MigrateRenamed(file, new ConfigDefinition("Server", "CleanupMaximumRange"), MaximumRange);
        MaximumChests = Bind(file, sync, "Server", "MaximumChests", 256, Message.Of("prilero_setting_server_maximumchests"), sharedChanged, new AcceptableValueRange<int>(16, 512), syncedByServer: true);
        MaximumSources = Bind(file, sync, "Server", "MaximumSources", 64, Message.Of("prilero_setting_server_maximumsources").With("setting", "MaximumChests"), sharedChanged, new AcceptableValueRange<int>(16, 256), syncedByServer: true);
        StoreAutomaticRules = Bind(file, sync, "Storehouse", "AutomaticRules", true, Message.Of("prilero_setting_storehouse_automaticrules"), sharedChanged, syncedByServer: true);
        // AcceptableValueRange needs min <= max, so ChestPriority.Highest is the numerically
        // smaller bound; the default 4 must lie between them.
        StoreDefaultPriority = Bind(file, sync, "Storehouse", "DefaultPriority", 4, Message.Of("prilero_setting_storehouse_defaultpriority").With("setting", "AutomaticRules"), sharedChanged, new AcceptableValueRange<int>(ChestPriority.Highest, ChestPriority.Lowest), syncedByServer: true);
        // Not server-synced; the server cap applies only through EffectiveCleanupRange.
        CleanupRange = Bind(file, sync, "Cleanup", "Range", 10f, Message.Of("prilero_setting_cleanup_range").With("setting", "MaximumRange"), sharedChanged, new AcceptableValueRange<float>(1f, 100f));
        CleanupShortcut = Bind(file, sync, "Cleanup", "Shortcut", new KeyboardShortcut(KeyCode.Period, KeyCode.LeftControl),
            Message.Of("prilero_setting_cleanup_shortcut").With("button", Message.Of("prilero_cleanup_button")), sharedChanged);
        AllowStashing = Bind(file, sync, "Server", "AllowStashing", true, Message.Of("prilero_setting_server_allowstashing"), sharedChanged, syncedByServer: true);
        StashRange = Bind(file, sync, "Stash", "Range", 10f, StashByDefault(Message.Of("prilero_setting_stash_range").With("setting", "MaximumRange")), sharedChanged, new AcceptableValueRange<float>(1f, 100f), disabled: stashByDefault);
        StashShortcut = Bind(file, sync, "Stash", "Shortcut", new KeyboardShortcut(KeyCode.Period), StashByDefault(Message.Of("prilero_setting_stash_shortcut")), sharedChanged, disabled: stashByDefault);
        StashItemShortcut = Bind(file, sync, "Stash", "SingleItemShortcut", new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftShift), StashByDefault(Message.Of("prilero_setting_stash_singleitemshortcut")), sharedChanged, disabled: stashByDefault);
        // Runs right after StashItemShortcut is bound so the migration can compare and reset its
        // loaded value.
        MoveStackKey(file, StashItemShortcut);
        StashHotbar = Bind(file, sync, "Stash", "IncludeHotbar", false, StashByDefault(Message.Of("prilero_setting_stash_includehotbar").With("setting", "Player Ignore Hotbar")), sharedChanged, disabled: stashByDefault);
        StashQuickSlots = Bind(file, sync, "Stash", "IncludeQuickSlots", false, StashByDefault(Message.Of("prilero_setting_stash_includequickslots")), sharedChanged, disabled: stashByDefault);
        // Subscribed last, once every Describe call has registered its pair, so Translate covers
        // all descriptions.
        Texts.Changed += Translate;
    }

    /// <summary>
    /// Carries a value from a renamed key into its new entry. Negative infinity serves as the
    /// "absent" marker: when the old key is missing, Bind creates it with that default and nothing
    /// is copied. Either way the old definition is removed and the file saved, so later loads skip
    /// this copy. The assignment goes through the new entry's range check, so an old 150 becomes
    /// 100 on MaximumRange.
    /// </summary>
    private static void MigrateRenamed(ConfigFile file, ConfigDefinition old, ConfigEntry<float> renamed)
    {
        var leftover = file.Bind(old, float.NegativeInfinity, new ConfigDescription($"Renamed to {renamed.Definition.Key}; read once."));
        if (!float.IsNegativeInfinity(leftover.Value)) renamed.Value = leftover.Value;
        file.Remove(old);
        file.Save();
    }

    /// <summary>
    /// One-time migration guarded by a hidden "Internal/SettingMoves" string entry. StackKey.Done
    /// reports whether this file was already processed. If not, StackKey.ShouldMove inspects the
    /// current key names and the marker. When it agrees, the shortcut is reset to its default and
    /// moved is set. The marker is then updated and saved, so the check runs once per config file
    /// even when nothing moved.
    /// </summary>
    private void MoveStackKey(ConfigFile file, ConfigEntry<KeyboardShortcut> stackKey)
    {
        var done = file.Bind("Internal", "SettingMoves", "", Describe(Message.Of("prilero_setting_internal_settingmoves"), hidden: true));
        if (StackKey.Done(done.Value)) return;
        var value = stackKey.Value;
        if (StackKey.ShouldMove(value.MainKey.ToString(), value.Modifiers.Select(x => x.ToString()), done.Value))
        {
            // DefaultValue is object-typed, so it is cast back; the entry was bound with a
            // KeyboardShortcut default, so the cast holds.
            stackKey.Value = (KeyboardShortcut)stackKey.DefaultValue!;
            moved = true;
        }
        done.Value = StackKey.Mark(done.Value);
        file.Save();
    }

    internal bool StackKeyMoved => moved;

    /// <summary>
    /// Clamps the client's stash range to the server cap and never below 1. For example, StashRange
    /// 30 with MaximumRange 20 gives 20.
    /// </summary>
    public float EffectiveStashRange => Math.Max(1f, Math.Min(StashRange.Value, MaximumRange.Value));

    public float EffectiveCleanupRange => Math.Max(1f, Math.Min(CleanupRange.Value, MaximumRange.Value));

    /// <summary>
    /// Caps the configured chest count by the planner's hard limit as well as the setting, with 1
    /// as a floor.
    /// </summary>
    public int EffectiveMaximumChests => Math.Max(1, Math.Min(MaximumChests.Value, PRILERO.Core.Transfers.CleanupPlanner.MaximumChests));

    public int EffectiveMaximumSources => Math.Max(1, Math.Min(MaximumSources.Value, PRILERO.Core.Transfers.CleanupPlanner.MaximumSources));

    /// <summary>
    /// Returns a fresh array each call, so callers cannot change the internal list.
    /// </summary>
    public ConfigEntryBase[] SharedEntries => sharedEntries.ToArray();

    /// <summary>
    /// Linear search over the synced entries by exact section and key; returns null for anything
    /// not synced, including client-only entries.
    /// </summary>
    public Type? SharedType(string section, string key)
    {
        foreach (var entry in sharedEntries)
            if (entry.Definition.Section == section && entry.Definition.Key == key)
                return entry.SettingType;
        return null;
    }

    /// <summary>
    /// Null leaves the ConfigurationManager defaults untouched, so only true for ReadOnly or false
    /// for Browsable is ever written. The file gets English text, while the UI attribute gets the
    /// current-language text. Every call adds a pair to descriptions, including the hidden internal
    /// marker.
    /// </summary>
    private ConfigDescription Describe(Message description, AcceptableValueBase? acceptable = null, bool readOnly = false, bool hidden = false)
    {
        var attributes = new ConfigurationManagerAttributes { ReadOnly = readOnly ? true : null, Browsable = hidden ? false : null, Description = Texts.Plain(description) };
        descriptions.Add((attributes, description));
        return new ConfigDescription(Texts.English(description), acceptable, attributes);
    }

    /// <summary>
    /// Runs on Texts.Changed and updates only the UI attribute text; the English descriptions
    /// already written to the file stay as they are.
    /// </summary>
    private void Translate()
    {
        foreach (var (attributes, description) in descriptions)
            attributes.Description = Texts.Plain(description);
    }

    /// <summary>
    /// Callers pass syncedByServer and disabled, which Describe receives as readOnly and hidden.
    /// Synced entries show as read-only in the settings UI, and disabled ones are not browsable.
    /// Only synced entries are registered with ServerSync, added to sharedEntries and wired to
    /// sharedChanged; other entries receive the callback but never subscribe it.
    /// </summary>
    private ConfigEntry<T> Bind<T>(ConfigFile file, ConfigSync sync, string section, string key, T value, Message description, Action sharedChanged, AcceptableValueBase? acceptable = null, bool syncedByServer = false, bool disabled = false)
    {
        var entry = file.Bind(section, key, value, Describe(description, acceptable, syncedByServer, disabled));
        if (syncedByServer)
        {
            sync.AddConfigEntry(entry).SynchronizedConfig = true;
            sharedEntries.Add(entry);
            entry.SettingChanged += (_, _) => sharedChanged();
        }
        return entry;
    }

    /// <summary>
    /// When the stash runner is active, the text is returned unchanged; otherwise it is embedded as
    /// the "description" argument of a wrapping message.
    /// </summary>
    private Message StashByDefault(Message text) =>
        StashRunner.Enabled ? text : Message.Of("prilero_setting_stash_azuautostore").With("description", text);
}
