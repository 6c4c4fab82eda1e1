/*
 * Validates a request to move units of one stack from a source inventory snapshot into a cell of a
 * different destination snapshot. Only when every check passes does it build an immutable
 * DepositPlan through the private constructor. TryCreateAt reports the outcome as a
 * TransferRefusal, where None means success, and leaves the out plan null on any refusal. The plan
 * records the chosen stack, the target cell, an optional merge handle and the admission deadline.
 */
using System;
using System.Linq;
namespace PRILERO.Core.Transfers {
 public sealed class DepositPlan {
  public Guid OperationId { get; } public Guid SessionNonce { get; }
  public string PolicyStamp { get; } public string RuleStamp { get; }
  public TransferInventorySnapshot Source { get; } public TransferInventorySnapshot Destination { get; }
  public TransferStack Selection { get; } public int RequestedUnits { get; } public int PlannedUnits { get; }
  public int DestinationX { get; } public int DestinationY { get; }
  public Guid? MergeHandle { get; } public double AdmissionDeadline { get; }
  private DepositPlan(Guid operationId, Guid sessionNonce, string policyStamp, string ruleStamp,
   TransferInventorySnapshot source, TransferInventorySnapshot destination, TransferStack selection,
   int requestedUnits, int plannedUnits, int x, int y, Guid? mergeHandle, double deadline) {
   OperationId = operationId; SessionNonce = sessionNonce; PolicyStamp = policyStamp; RuleStamp = ruleStamp;
   Source = source; Destination = destination; Selection = selection; RequestedUnits = requestedUnits;
   PlannedUnits = plannedUnits; DestinationX = x; DestinationY = y; MergeHandle = mergeHandle;
   AdmissionDeadline = deadline;
  }
  public static TransferRefusal TryCreateAt(Guid operationId, Guid sessionNonce, string policyStamp, string ruleStamp,
   TransferInventorySnapshot source, TransferInventorySnapshot destination, Guid selection, int requestedUnits,
   int x, int y, Guid? mergeHandle, double now, double admissionDeadline, out DepositPlan plan) {
   plan = null;
   // All of these input problems are reported as Expired: empty identifiers, a request below one
   // unit, a missing snapshot, source and destination sharing an inventory id, a NaN, infinite or
   // negative clock, and a deadline not after now.
   if (operationId == Guid.Empty || sessionNonce == Guid.Empty || requestedUnits < 1 || source == null || destination == null ||
    source.Stamp.InventoryId == destination.Stamp.InventoryId || double.IsNaN(now) || double.IsInfinity(now) ||
    now < 0 || double.IsNaN(admissionDeadline) || double.IsInfinity(admissionDeadline) || admissionDeadline <= now)
    return TransferRefusal.Expired;
   TransferCanonical.Text(policyStamp, 2048, false); TransferCanonical.Text(ruleStamp, 2048, false);
   // SingleOrDefault yields null when no stack has the handle, which is read as the inventory
   // having changed; more than one match throws instead.
   TransferStack item = source.Stacks.SingleOrDefault(s => s.Handle == selection);
   if (item == null) return TransferRefusal.InventoryChanged;
   // Cells are indexed row-major, so in a grid of width 8 the stack at x 3, y 2 is checked as cell
   // 19.
   if (item.Protected || source.ProtectedCells.Contains(item.Y * source.Width + item.X)) return TransferRefusal.Protected;
   if (!item.TransferSupported) return TransferRefusal.UnsupportedCapability;
   if (x < 0 || y < 0 || x >= destination.Width || y >= destination.Height) return TransferRefusal.NoCapacity;
   int cell = y * destination.Width + x;
   if (destination.ProtectedCells.Contains(cell)) return TransferRefusal.NoCapacity;
   TransferStack exact = destination.Stacks.SingleOrDefault(s => s.X == x && s.Y == y);
   int capacity;
   // Without a merge handle the target cell must be empty, and the whole MaximumStack of the
   // selected item is available as room.
   if (!mergeHandle.HasValue) { if (exact != null) return TransferRefusal.NoCapacity; capacity = item.MaximumStack; }
   else {
    // A merge must name exactly the stack found at the cell. That stack must be transferable and
    // unprotected, share the item's stack limit and match its merge key under ordinal comparison.
    if (exact == null || exact.Handle != mergeHandle || exact.Protected || !exact.TransferSupported ||
     exact.MaximumStack != item.MaximumStack || !StringComparer.Ordinal.Equals(item.MergeKey, exact.MergeKey))
     return TransferRefusal.InventoryChanged;
    capacity = exact.MaximumStack - exact.Quantity; if (capacity < 1) return TransferRefusal.NoCapacity;
   }
   // The plan moves the least of request, stock and room: requesting 10 from a stack of 6 into a
   // merge target with 4 free slots plans 4.
   int planned = Math.Min(Math.Min(requestedUnits, item.Quantity), capacity);
   plan = new DepositPlan(operationId, sessionNonce, policyStamp, ruleStamp, source, destination, item,
    planned, planned, x, y, mergeHandle, admissionDeadline);
   return TransferRefusal.None;
  }
 }
}
