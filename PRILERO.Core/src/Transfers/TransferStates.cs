namespace PRILERO.Core.Transfers;

/// <summary>Why a move was refused; RunReport orders refusals by value.</summary>
public enum TransferRefusal { None, Unconfirmed, InvariantFailed, Expired, InventoryChanged, Protected, UnsupportedCapability, NoCapacity, PolicyChanged, OwnerChanged, RuleMismatch, AccessDenied, Disconnected, UnsupportedAuthority, Busy, TurnedOff, AzuSlotExcludes }

/// <summary>The life of one direct transfer operation.</summary>
public enum TransferExecutionState { Planned, Applying, Verified, Refused, Unconfirmed }

/// <summary>Where a move handed to MultiUserChest stands.</summary>
public enum DelegatedMoveState { Pending, Moved, Refused, Unconfirmed }

/// <summary>How a move reaches its chest: written here, or asked of the owner of a remote chest.</summary>
public enum MoveRoute { Direct, MucAdd, MucRemove }

/// <summary>
/// Why an item stayed. RunReport lists the twelve "left" reasons, then the six "skipped" ones, and
/// keys the unreadable line as 18.
/// </summary>
public enum RunReason
{
    NoCapacity, NoDestination, AzuExcluded, Held, Unsupported, MucBusy, Budget, ChestLimit,
    CategoriesPending, CategoriesServerFailed, CategoriesFailed, OptedOut,
    OtherOwnerNoMuc, BothRemote, OtherOwnerMucUnusable, OtherOwnerMucSilent, OtherOwnerMucChecking, OtherOwnerFormatUnknown,
    ChestUnreadable = 18, ChestRefused, ChestFiltered
}

/// <summary>The reason a category wait stands for.</summary>
public static class RunReasons
{
    public static RunReason Waiting(Classification.CategoryWaitState wait) => wait switch
    {
        Classification.CategoryWaitState.ServerFailed => RunReason.CategoriesServerFailed,
        Classification.CategoryWaitState.Failed => RunReason.CategoriesFailed,
        _ => RunReason.CategoriesPending,
    };
}

/// <summary>Why cleanup looks at a stack: its chest rejects it, its chest has no rule, or a better chest may take it.</summary>
public enum CleanupKind { Rejected, Unruled, Resort }

/// <summary>What the cleanup planner decided about one destination.</summary>
public enum CleanupGate { Usable, Blocked, NotBetter, RuleMismatch, Refused }

/// <summary>Why a stash destination was chosen: by its rule, or because it already holds the item.</summary>
public enum StashTier { Ruled, Holder }

/// <summary>Whether another peer's MultiUserChest copy can take requests.</summary>
public enum OwnerMucState { Usable, CantTakeRequests, NoAnswer, Checking, FormatUnknown }

/// <summary>The kind of one line in the result panel.</summary>
public enum ResultKind { Moved, Remaining, Refused, Unconfirmed, Notice, Place, MorePlaces }

/// <summary>Which run a report describes.</summary>
public enum RunKind { Cleanup, Stash, StoreKey }

/// <summary>Why a chest takes an item; None is the default.</summary>
public enum PlacementBasis { None, Category, Holds, Always, AcceptsAnything, Filters }

/// <summary>One chest's row in a placement explanation.</summary>
public enum ChestVerdict
{
    OutOfRange, CategoriesPending, NotConsidered, OverLimit, Refused, NoRule, Current, NotBetter, RuleRejects, Chosen, Backup, Full,
    RuleUnreadable, RuleCleared, Never, OtherOwnerNoMuc, OtherOwnerFormatUnknown, OtherOwnerMucUnusable, OtherOwnerMucSilent,
    OtherOwnerMucChecking, BothRemote, AzuExcluded
}

/// <summary>Why a chest rule edit could not be written; None when it could.</summary>
public enum ChestRuleEditProblem { None, UnreadableRule, RevisionExhausted, UnknownCategory, TooLarge, Invalid }

/// <summary>What reading a chest's stored policy found.</summary>
public enum ContainerPolicyReadState { Absent, Supported, Unsupported }

/// <summary>Which MultiUserChest copy serves this game.</summary>
public enum MultiUserChestCopy { None, Standalone, AzuAutoStore, Prilero }
