/*
 * Builds validated, order-independent snapshots of grid inventories, plans a single-stack deposit
 * between two of them, and checks a finished move by comparing before and after snapshots. A
 * snapshot's constructor sorts its stacks and protected cells and then hashes them into
 * ContentFingerprint, which Observe compares to detect any change. TryCreateAt answers with a
 * TransferRefusal and sets a DepositPlan only on None. MoveVerification sums quantities per merge
 * key and hands the resulting DirectMoveObservation to TransferOperation.Verify.
 */
namespace PRILERO.Core.Transfers;

public sealed class TransferInventorySnapshot
{
    public TransferInventoryStamp Stamp { get; }
    public int Width { get; }
    public int Height { get; }
    public IReadOnlyList<TransferStack> Stacks { get; }
    public IReadOnlyList<int> ProtectedCells { get; }
    public string ContentFingerprint { get; }

    /// <summary>
    /// Grids of up to 65536 cells are accepted, such as 256 by 256. Every stack needs its own cell
    /// and a distinct handle. Stacks are sorted by row then column, and protected cells are
    /// deduplicated and sorted, so the same contents in any input order give the same fingerprint.
    /// </summary>
    public TransferInventorySnapshot(TransferInventoryStamp stamp, int width,
        int height, IEnumerable<TransferStack> stacks, IEnumerable<int> protectedCells)
    {
        Stamp = stamp ?? throw new ArgumentNullException(nameof(stamp));
        if (width < 1 || height < 1 || (long)width * height > 65536)
            throw new ArgumentException("Unsupported grid bounds.");
        Width = width; Height = height;
        if (stacks is null || protectedCells is null) throw new ArgumentNullException();
        var s = new List<TransferStack>(); var cells = new HashSet<int>(); var ids = new HashSet<Guid>();
        foreach (var stack in stacks)
        {
            if (stack is null || stack.X >= width || stack.Y >= height ||
                !cells.Add(stack.Y * width + stack.X) || !ids.Add(stack.Handle))
                throw new ArgumentException("Invalid or duplicate stack/cell.");
            s.Add(stack);
        }
        Stacks = Array.AsReadOnly(s.OrderBy(x => x.Y).ThenBy(x => x.X).ToArray());
        var p = new HashSet<int>();
        foreach (var cell in protectedCells)
        {
            if (cell < 0 || cell >= width * height) throw new ArgumentException("Protected cell outside grid.");
            p.Add(cell);
        }
        ProtectedCells = Array.AsReadOnly(p.OrderBy(x => x).ToArray());
        // Must come last, because WriteCanonical reads the sorted Stacks and ProtectedCells set
        // above.
        ContentFingerprint = TransferCanonical.Hash(WriteCanonical);
    }

    /// <summary>
    /// The leading tag string and the field order define the fingerprint; changing, adding or
    /// reordering any write changes every snapshot's fingerprint. A null MergeClass is written as
    /// an empty string, so null and empty hash alike.
    /// </summary>
    private void WriteCanonical(BinaryWriter w)
    {
        w.Write("prilero-transfer-inventory-1"); w.Write(Width); w.Write(Height);
        w.Write(ProtectedCells.Count);
        foreach (var cell in ProtectedCells) w.Write(cell);
        w.Write(Stacks.Count);
        foreach (var s in Stacks)
        {
            w.Write(s.Handle.ToByteArray()); w.Write(s.X); w.Write(s.Y); w.Write(s.Quantity);
            w.Write(s.MaximumStack); w.Write(s.Protected); w.Write(s.TransferSupported);
            w.Write(s.MergeClass ?? "");
            s.Identity.WriteCanonical(w);
        }
    }

}

public sealed class DepositPlan
{
    public Guid OperationId { get; }
    public Guid SessionNonce { get; }
    public string PolicyStamp { get; }
    public string RuleStamp { get; }
    public TransferInventorySnapshot Source { get; }
    public TransferInventorySnapshot Destination { get; }
    public TransferStack Selection { get; }
    public int RequestedUnits { get; }
    public int PlannedUnits { get; }
    public int DestinationX { get; }
    public int DestinationY { get; }
    public Guid? MergeHandle { get; }
    public double AdmissionDeadline { get; }

    private DepositPlan(Guid operationId, Guid sessionNonce, string policyStamp,
        string ruleStamp, TransferInventorySnapshot source, TransferInventorySnapshot destination,
        TransferStack selection, int requestedUnits, int plannedUnits, int x, int y,
        Guid? mergeHandle, double deadline)
    {
        OperationId = operationId; SessionNonce = sessionNonce;
        PolicyStamp = policyStamp; RuleStamp = ruleStamp; Source = source;
        Destination = destination; Selection = selection; RequestedUnits = requestedUnits;
        PlannedUnits = plannedUnits; DestinationX = x; DestinationY = y;
        MergeHandle = mergeHandle; AdmissionDeadline = deadline;
    }

    /// <summary>
    /// Returns Expired for any malformed or out-of-time request, including a source and destination
    /// with the same inventory id, a negative or non-finite now, or a deadline not after now. plan
    /// is non-null only when the result is None.
    /// </summary>
    public static TransferRefusal TryCreateAt(Guid operationId, Guid sessionNonce, string policyStamp,
        string ruleStamp, TransferInventorySnapshot source, TransferInventorySnapshot destination,
        Guid selection, int requestedUnits, int x, int y, Guid? mergeHandle,
        double now, double admissionDeadline, out DepositPlan plan)
    {
        plan = null;
        if (operationId == Guid.Empty || sessionNonce == Guid.Empty || requestedUnits < 1 ||
            source is null || destination is null ||
            source.Stamp.InventoryId == destination.Stamp.InventoryId ||
            double.IsNaN(now) || double.IsInfinity(now) || now < 0 ||
            double.IsNaN(admissionDeadline) || double.IsInfinity(admissionDeadline) ||
            admissionDeadline <= now)
            return TransferRefusal.Expired;
        // Both stamps go through TransferCanonical.Text with a 2048 bound before any inventory
        // lookup; the result is not used.
        TransferCanonical.Text(policyStamp, 2048); TransferCanonical.Text(ruleStamp, 2048);
        // SingleOrDefault cannot meet duplicates here, because snapshot construction refuses
        // repeated handles and cells.
        TransferStack item = source.Stacks.SingleOrDefault(s => s.Handle == selection);
        if (item is null) return TransferRefusal.InventoryChanged;
        // A stack counts as protected by its own flag or by its cell being listed in the source
        // snapshot.
        if (item.Protected || source.ProtectedCells.Contains(item.Y * source.Width + item.X))
            return TransferRefusal.Protected;
        if (!item.TransferSupported) return TransferRefusal.UnsupportedCapability;
        // A target outside the grid, on a protected cell, or already occupied without a merge
        // handle is reported as NoCapacity.
        if (x < 0 || y < 0 || x >= destination.Width || y >= destination.Height)
            return TransferRefusal.NoCapacity;
        int c = y * destination.Width + x;
        if (destination.ProtectedCells.Contains(c)) return TransferRefusal.NoCapacity;
        TransferStack existing = destination.Stacks.SingleOrDefault(s => s.X == x && s.Y == y);
        int capacity;
        if (mergeHandle is null)
        {
            if (existing is not null) return TransferRefusal.NoCapacity;
            capacity = item.MaximumStack;
        }
        else
        {
            // Merging requires that the target cell still holds the named stack, unprotected and
            // transferable, with the same maximum stack and an ordinally equal merge key. Any
            // mismatch gives InventoryChanged.
            if (existing is null || existing.Handle != mergeHandle.Value || existing.Protected ||
                !existing.TransferSupported || existing.MaximumStack != item.MaximumStack ||
                !StringComparer.Ordinal.Equals(item.MergeKey, existing.MergeKey))
                return TransferRefusal.InventoryChanged;
            capacity = existing.MaximumStack - existing.Quantity;
            if (capacity < 1) return TransferRefusal.NoCapacity;
        }
        // Requesting 50 from a stack of 30 into a merge target holding 15 of 20 gives min(50, 30,
        // 5) = 5.
        int planned = Math.Min(Math.Min(requestedUnits, item.Quantity), capacity);
        plan = new DepositPlan(operationId, sessionNonce, policyStamp, ruleStamp,
            source, destination, item, planned, planned, x, y, mergeHandle, admissionDeadline);
        return TransferRefusal.None;
    }
}

/// <summary>
/// Result of comparing before and after snapshots for one merge key, as built by Observe.
/// </summary>
public readonly struct DirectMoveObservation
{
    public int Decrease { get; }
    public int Increase { get; }
    public bool OthersUnchanged { get; }
    public bool CellHoldsKey { get; }
    public bool NothingChanged { get; }
    internal DirectMoveObservation(int decrease, int increase, bool others, bool cell, bool nothing)
    { Decrease = decrease; Increase = increase; OthersUnchanged = others; CellHoldsKey = cell; NothingChanged = nothing; }
}

public static class MoveVerification
{
    /// <summary>
    /// Prefers the merge key the snapshot holds for handle and falls back to the identity's
    /// fingerprint when the handle is absent.
    /// </summary>
    public static string MergeKey(TransferInventorySnapshot snapshot, Guid handle, TransferItemIdentity identity)
    {
        if (snapshot is null || identity is null) throw new ArgumentNullException(nameof(snapshot));
        return snapshot.Stacks.FirstOrDefault(x => x.Handle == handle)?.MergeKey ?? identity.Fingerprint;
    }
    /// <summary>
    /// Sums quantity per merge key using ordinal keys; stacks of 5 and 7 with the same key total
    /// 12.
    /// </summary>
    public static Dictionary<string, int> Totals(TransferInventorySnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        var totals = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var stack in snapshot.Stacks) totals[stack.MergeKey] = Get(totals, stack.MergeKey) + stack.Quantity;
        return totals;
    }
    public static int Get(IReadOnlyDictionary<string, int> totals, string key) => totals.TryGetValue(key, out var v) ? v : 0;
    /// <summary>
    /// Checks both directions so a key added or removed on either side counts as a change. A
    /// missing key reads as 0, so a total of 0 compares equal to absence.
    /// </summary>
    public static bool SameExcept(IReadOnlyDictionary<string, int> before, IReadOnlyDictionary<string, int> after, string key)
    {
        foreach (var pair in before) if (pair.Key != key && Get(after, pair.Key) != pair.Value) return false;
        foreach (var pair in after) if (pair.Key != key && Get(before, pair.Key) != pair.Value) return false;
        return true;
    }

    /// <summary>
    /// Decrease is how far the key's total fell in source and Increase how far it rose in
    /// destination. OthersUnchanged holds when every other key's totals match in both inventories,
    /// CellHoldsKey checks the stack now at x,y, and NothingChanged compares both content
    /// fingerprints.
    /// </summary>
    public static DirectMoveObservation Observe(TransferInventorySnapshot sourceBefore,
        TransferInventorySnapshot destinationBefore, TransferInventorySnapshot sourceAfter,
        TransferInventorySnapshot destinationAfter, string key, int x, int y)
    {
        if (sourceBefore is null || destinationBefore is null || sourceAfter is null ||
            destinationAfter is null || key is null) throw new ArgumentNullException(nameof(sourceBefore));
        var sb = Totals(sourceBefore); var sa = Totals(sourceAfter);
        var db = Totals(destinationBefore); var da = Totals(destinationAfter);
        TransferStack destination = destinationAfter.Stacks.FirstOrDefault(s => s.X == x && s.Y == y);
        return new DirectMoveObservation(
            Get(sb, key) - Get(sa, key), Get(da, key) - Get(db, key),
            SameExcept(sb, sa, key) && SameExcept(db, da, key),
            destination is not null && StringComparer.Ordinal.Equals(destination.MergeKey, key),
            StringComparer.Ordinal.Equals(sourceBefore.ContentFingerprint, sourceAfter.ContentFingerprint) &&
            StringComparer.Ordinal.Equals(destinationBefore.ContentFingerprint, destinationAfter.ContentFingerprint));
    }

    /// <summary>
    /// Passes the observed counts, ownersCurrent and a fixed true to the operation's own Verify;
    /// CellHoldsKey and NothingChanged are not passed.
    /// </summary>
    public static TransferRefusal Verify(TransferOperation operation, DirectMoveObservation seen, bool ownersCurrent)
    {
        if (operation is null) throw new ArgumentNullException(nameof(operation));
        return operation.Verify(seen.Decrease, seen.Increase, seen.OthersUnchanged, ownersCurrent, true);
    }

    /// <summary>
    /// Returns the key's total in source, its total in destination, and the summed quantity of all
    /// other keys in destination.
    /// </summary>
    public static (int source, int destination, int other) Counts(TransferInventorySnapshot source,
        TransferInventorySnapshot destination, string key)
    {
        if (source is null || destination is null || key is null) throw new ArgumentNullException(nameof(source));
        var db = Totals(destination);
        return (Get(Totals(source), key), Get(db, key),
            db.Where(x => x.Key != key).Sum(x => x.Value));
    }
}
