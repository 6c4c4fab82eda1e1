namespace PRILERO.Core.Classification;

/// <summary>A category's tick in the rule picker.</summary>
public enum CategorySelectionState { Off, On, Implied, Partial }

/// <summary>How an override changes an item's memberships; the value is part of the rules fingerprint.</summary>
public enum OverrideOperation { Replace, Add, Remove, Clear }

/// <summary>What a chest rule says about one item. Every Reject* value refuses.</summary>
public enum ChestRuleDecision { NoRule, Accept, Reject, RejectCategoriesPending, RejectUnreadable }

/// <summary>Whether a chest carries a rule of its own.</summary>
public enum ChestRuleState { Unconfigured, Configured }

/// <summary>What a new assignment snapshot did to the retained category answers.</summary>
public enum CategoryAnswerUpdate { Unchanged, Replaced, RejectedLate, MissingCurrentMemberships }

/// <summary>How far the server got in building its categories.</summary>
public enum ServerStageCondition { Loading, Ready, Failed }

/// <summary>The server stage a report speaks of.</summary>
public enum ServerStage { None, Catalog, Sources, Classification, Snapshot }

/// <summary>Whether an optional mod's interface is there and usable; only Supported turns an adapter on.</summary>
public enum OptionalCapabilityState { Absent, Supported, Incompatible }

/// <summary>What an optional definition observation describes.</summary>
public enum OptionalDefinitionKind { ItemOrigin, CreatureDrop, PieceResource }

/// <summary>Where a classification build stands.</summary>
public enum ClassificationState { Idle, Pending, Building, Ready, Failed }

/// <summary>What an authoritative assignment snapshot carries; the flags go on the wire.</summary>
[Flags]
public enum AssignmentCapabilities { Identity = 1, Categories = 2 }

/// <summary>How a chest rule matched an item, ordered from the least to the most specific match.</summary>
public enum AcceptanceMatch { None, Excluded, InventoryWideFilter, Filter, Category, CategoryAndFilter, ExactItem }

/// <summary>Why category work is still waiting.</summary>
public enum CategoryWaitState { Loading, Failed, ServerFailed }
