/*
 * Compares inventory snapshots taken before and after a direct move to judge what changed for a
 * single merge key. Totals sums stack quantities per merge key. Observe uses those sums to report
 * how many units left the source and arrived at the destination, and whether every other key kept
 * its total. It also reports whether the target cell now holds the key and whether both content
 * fingerprints are unchanged. Counts sets the source total for one key against the destination's
 * contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PRILERO.Core.Transfers {
 public readonly struct DirectMoveObservation {
  public int Decrease { get; } public int Increase { get; }
  public bool OthersUnchanged { get; } public bool CellHoldsKey { get; } public bool NothingChanged { get; }
  internal DirectMoveObservation(int decrease, int increase, bool others, bool cell, bool nothing) {
   Decrease = decrease; Increase = increase; OthersUnchanged = others; CellHoldsKey = cell; NothingChanged = nothing;
  }
 }
 public static class MoveVerification {
  public static string MergeKey(TransferInventorySnapshot snapshot, Guid handle, TransferItemIdentity identity) {
   if (snapshot == null || identity == null) throw new ArgumentNullException(nameof(snapshot));
   // When the handle is absent from the snapshot, the identity's fingerprint is used as the key.
   return snapshot.Stacks.FirstOrDefault(x => x.Handle == handle)?.MergeKey ?? identity.Fingerprint;
  }
  public static Dictionary<string, int> Totals(TransferInventorySnapshot snapshot) {
   if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
   var result = new Dictionary<string, int>(StringComparer.Ordinal);
   // Stacks sharing a key are summed, so stacks of 5 and 3 give that key 8.
   foreach (TransferStack item in snapshot.Stacks) result[item.MergeKey] = Get(result, item.MergeKey) + item.Quantity;
   return result;
  }
  /// <summary>
  /// Missing keys read as 0.
  /// </summary>
  public static int Get(IReadOnlyDictionary<string, int> totals, string key) { int value; return totals.TryGetValue(key, out value) ? value : 0; }
  /// <summary>
  /// Both directions are checked, so keys that appear only before or only after are compared too. A
  /// key with total 0 on one side and absent on the other counts as unchanged.
  /// </summary>
  public static bool SameExcept(IReadOnlyDictionary<string, int> before, IReadOnlyDictionary<string, int> after, string key) {
   foreach (var item in before) if (item.Key != key && Get(after, item.Key) != item.Value) return false;
   foreach (var item in after) if (item.Key != key && Get(before, item.Key) != item.Value) return false;
   return true;
  }
  public static DirectMoveObservation Observe(TransferInventorySnapshot sourceBefore, TransferInventorySnapshot destinationBefore,
   TransferInventorySnapshot sourceAfter, TransferInventorySnapshot destinationAfter, string key, int x, int y) {
   if (sourceBefore == null || destinationBefore == null || sourceAfter == null || destinationAfter == null || key == null) throw new ArgumentNullException(nameof(sourceBefore));
   var beforeSource = Totals(sourceBefore); var afterSource = Totals(sourceAfter);
   var beforeDestination = Totals(destinationBefore); var afterDestination = Totals(destinationAfter);
   TransferStack cell = destinationAfter.Stacks.FirstOrDefault(s => s.X == x && s.Y == y);
   // With 10 of the key in the source before and 7 after, Decrease is 3; a destination going from
   // 2 to 5 gives Increase 3.
   return new DirectMoveObservation(Get(beforeSource, key) - Get(afterSource, key), Get(afterDestination, key) - Get(beforeDestination, key),
    SameExcept(beforeSource, afterSource, key) && SameExcept(beforeDestination, afterDestination, key),
    cell != null && StringComparer.Ordinal.Equals(cell.MergeKey, key),
    StringComparer.Ordinal.Equals(sourceBefore.ContentFingerprint, sourceAfter.ContentFingerprint) &&
     StringComparer.Ordinal.Equals(destinationBefore.ContentFingerprint, destinationAfter.ContentFingerprint));
  }
  public static (int New, int Existing, int Other) Counts(TransferInventorySnapshot source, TransferInventorySnapshot destination, string key) {
   if (source == null || destination == null || key == null) throw new ArgumentNullException(nameof(source));
   var after = Totals(destination);
   // Returns the source total for the key, the destination total for it, and the summed
   // destination quantity under every other key.
   return (Get(Totals(source), key), Get(after, key), after.Where(x => x.Key != key).Sum(x => x.Value));
  }
 }
}
