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

/// <summary>Where on the panel a message shows.</summary>
public enum MessageSpot { Tab, Priority, Level, Cleanup, Chip, Actions, Rule, ControlLine }

/// <summary>A display part that can be switched off for the session after it fails.</summary>
public enum DisplayPart { Where, Search, Categories, Labels, Glow, Results, ThroughWalls, Explanations }
