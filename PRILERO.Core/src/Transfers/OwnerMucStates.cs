/*
 * Maps each OwnerMucState to the RunReason for skipping that owner: Usable gives null, and any
 * unlisted state counts as an unknown format.
 */
namespace PRILERO.Core.Transfers;

public static class OwnerMucStates
{
    public static RunReason? Skip(this OwnerMucState state) => state switch
    {
        OwnerMucState.Usable => null,
        OwnerMucState.CantTakeRequests => RunReason.OtherOwnerMucUnusable,
        OwnerMucState.NoAnswer => RunReason.OtherOwnerMucSilent,
        OwnerMucState.Checking => RunReason.OtherOwnerMucChecking,
        _ => RunReason.OtherOwnerFormatUnknown
    };
}
