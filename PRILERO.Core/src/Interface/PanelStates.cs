namespace PRILERO.Core.Interface;

/// <summary>The item grid's sections, in display order; Here is 0.</summary>
public enum GridSection { Here, Marked, Rule, Found }

/// <summary>An item's mark in the grid.</summary>
public enum GridMark { None, Always, Never }

/// <summary>The grid's bulk buttons.</summary>
public enum GridButton { NeverAll, Clear }

/// <summary>An integration disc's state.</summary>
public enum MarkState { Working, Limited, Caution, Broken, Off }

/// <summary>What a rule chip shows.</summary>
public enum ChipKind { Note, Category, Filter, Always, Never, Caution }

/// <summary>Who stores the player's items.</summary>
public enum Stasher { Prilero, AzuAutoStore }

/// <summary>What the stash mod does with a chest that has no rule.</summary>
public enum NoRuleStash { ExistingOnly, Anything, Unknown }

/// <summary>A checkbox's look.</summary>
public enum CheckboxState { Empty, Partial, Ticked }

/// <summary>How chests are shown through walls.</summary>
public enum ThroughWallsWay { None, Outline, Marker }

/// <summary>How a panel message reads.</summary>
public enum MessageKind { Error, Refusal, Info, Summary }


/// <summary>
/// The panel control a message belongs to. Its number travels with a rule write and comes back with the reply, so
/// new members go at the end.
/// </summary>
public enum PanelControl { None, Rule, Clear, Paste, Priority, CleanupOptOut, Cleanup, Undo, Suggestions, Templates }

/// <summary>The rule panel's parts, top to bottom.</summary>
public enum PanelPart { Header, Strip, Rule, Picker, Filters, Templates, Chest, Cleanup }

/// <summary>What the rule panel lets the player do with the open chest.</summary>
public enum RulePanelMode { Edit, ReadOnly, Unreadable, Ineligible }

/// <summary>The status strip's look: a banner (Resting standing, Subfolder while saving), a message (Picking a refusal, Note the rest), or the chest's label (Folded).</summary>
public enum StripKind { Note, Picking, Resting, Subfolder, Folded }

/// <summary>The standing notice the status strip shows over any message.</summary>
public enum StripBanner { None, Saving, ServerSaving, Unreadable, ReadOnly }

/// <summary>Where the PRILERO button sits under the chest's panel.</summary>
public enum ToggleButtonPlace { Center, Left, Right }

/// <summary>What a chest does when items arrive in it: only light up, or also play an effect.</summary>
public enum ChestArrivalEffect { Highlight, Sound }

/// <summary>A display feature that can be switched off after an error.</summary>
public enum DisplayPart { Where, Search, Categories, Labels, Glow, Results, ThroughWalls, Explanations }

/// <summary>Which feature or integration an integration mark is about.</summary>
public enum MarkKind { Azu, Stashing, Cleanup, Server, Categories, MultiUserChest, EpicLoot, Drawers, Display }

/// <summary>Which template name field is open: none, the name of a new template, or a new name for one.</summary>
public enum TemplateNaming { None, Save, Rename }
