/*
 * Holds value types for inventory transfers and an observer that settles moves carried out by
 * something other than this code. DelegatedMoveObserver records before-counts at creation and
 * compares them with counts passed to repeated Observe calls until it reaches a final state or its
 * deadline. TransferInventoryStamp identifies an observed inventory revision, and equality
 * compares every one of its fields. TransferInventorySnapshot checks a grid of TransferStack
 * entries and sorts them row-major. It then hashes the content into a fingerprint that does not
 * depend on the order the stacks arrived in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Linq;

namespace PRILERO.Core.Transfers
{
    /// <summary>
    /// Judges a delegated move from count deltas. Call Observe repeatedly with fresh counts; after
    /// it returns anything other than Pending, the result is fixed and MovedUnits and Detail
    /// describe it.
    /// </summary>
    public sealed class DelegatedMoveObserver
    {
        public const double DefaultWindowSeconds = 40.0;
        private readonly int destinationBefore;
        private readonly int otherDestinationBefore;
        /// <summary>
        /// The source baseline is not readonly because SourceTaken lowers it.
        /// </summary>
        private int sourceBefore;
        private bool sourceUnknown;
        private readonly double deadline;
        /// <summary>
        /// Once a withdrawal has been seen on the MucAdd route, this stays true, so a later return
        /// of the units to the source reads as a refund.
        /// </summary>
        private bool taken;
        public CleanupRoute Route { get; private set; }
        public int Units { get; private set; }
        public DelegatedMoveState State { get; private set; }
        public int MovedUnits { get; private set; }
        public string Detail { get; private set; }

        /// <summary>
        /// DirectItem is rejected because those moves are checked synchronously elsewhere. The
        /// source must hold at least the units being moved, and the deadline is now +
        /// windowSeconds.
        /// </summary>
        public DelegatedMoveObserver(CleanupRoute route, int units, int sourceBefore, int destinationBefore,
            int otherDestinationBefore, double now, double windowSeconds = DefaultWindowSeconds)
        {
            if (route == CleanupRoute.DirectItem) throw new ArgumentException("Direct moves are verified synchronously.", "route");
            if (units < 1 || sourceBefore < units || destinationBefore < 0 || otherDestinationBefore < 0)
                throw new ArgumentOutOfRangeException("units");
            if (double.IsNaN(now) || double.IsInfinity(now) || windowSeconds <= 0) throw new ArgumentOutOfRangeException("now");
            Route = route; Units = units; this.sourceBefore = sourceBefore; this.destinationBefore = destinationBefore;
            this.otherDestinationBefore = otherDestinationBefore; deadline = now + windowSeconds; Detail = "";
        }

        /// <summary>
        /// Lowers the source baseline by units removed for other reasons, so they are not counted
        /// as withdrawn by the delegated move.
        /// </summary>
        public void SourceTaken(int units)
        {
            if (units < 0) throw new ArgumentOutOfRangeException("units");
            sourceBefore -= units;
        }

        /// <summary>
        /// Once set, the MucAdd route stops reading refunds and partial arrivals from the source
        /// delta and only waits for a full arrival or the deadline.
        /// </summary>
        public void SourceUnknown() { sourceUnknown = true; }

        /// <summary>
        /// State begins at the enum's default value, and every non-Pending result comes from
        /// Finish. Losing the session ends the observation as Unconfirmed before any counts are
        /// compared.
        /// </summary>
        public DelegatedMoveState Observe(double now, int source, int destination, int otherDestination, bool sessionCurrent)
        {
            if (State != DelegatedMoveState.Pending) return State;
            if (!sessionCurrent)
                return Finish(DelegatedMoveState.Unconfirmed, 0,
                    "the session ended while MultiUserChest was moving it");
            // Arrivals are clamped at zero, so a destination that shrank does not produce a
            // negative count.
            int arrived = Math.Max(0, destination - destinationBefore);
            int withdrawn = sourceBefore - source;
            if (Route == CleanupRoute.MucAdd)
            {
                if (withdrawn > 0) taken = true;
                if (arrived >= Units) return Finish(DelegatedMoveState.Moved, Units, "arrived");
                // With the source delta unreliable, only a full arrival or the deadline can settle
                // the move.
                if (sourceUnknown)
                {
                    if (now >= deadline) return Finish(DelegatedMoveState.Unconfirmed, 0,
                        "after " + DefaultWindowSeconds.ToString("0") + " s: destination +" + arrived +
                        "; another move changed the source");
                    return State;
                }
                if (taken && withdrawn <= 0 && arrived == 0) return Finish(DelegatedMoveState.Refused, 0, "refunded by MultiUserChest");
                // A partial move counts only when the withdrawal equals the arrival. For example,
                // with sourceBefore 20, source 16, destinationBefore 5 and destination 9, both
                // values are 4, and the result is Moved with 4 units.
                if (taken && arrived > 0 && withdrawn == arrived) return Finish(DelegatedMoveState.Moved, arrived, "partly arrived; the rest was refunded");
            }
            else
            {
                // On the other routes, any increase in the other destination makes the outcome
                // ambiguous, so it is not counted as a move.
                if (otherDestination > otherDestinationBefore) return Finish(DelegatedMoveState.Unconfirmed, 0, "a different item arrived");
                if (arrived >= Units) return Finish(DelegatedMoveState.Moved, Units, "arrived");
            }
            // Until the deadline the result stays Pending. After it, the observed source and
            // destination deltas go into Detail.
            return now >= deadline ? Finish(DelegatedMoveState.Unconfirmed, 0,
                "after " + DefaultWindowSeconds.ToString("0") + " s: source −" + withdrawn + ", destination +" + arrived) : DelegatedMoveState.Pending;
        }

        /// <summary>
        /// Stores the final state, moved count and detail together, after which Observe returns
        /// this state unchanged.
        /// </summary>
        private DelegatedMoveState Finish(DelegatedMoveState state, int moved, string detail)
        { State = state; MovedUnits = moved; Detail = detail; return state; }
    }

    /// <summary>Opaque authoritative inventory revision observed by the adapter.</summary>
    public sealed class TransferInventoryStamp : IEquatable<TransferInventoryStamp>
    {
        public string InventoryId { get; private set; }
        public Guid InstanceGeneration { get; private set; }
        public ulong ChangeEpoch { get; private set; }
        public ulong LayoutProtectionRevision { get; private set; }
        public long OwnerPeer { get; private set; }
        public ushort NativeOwnerRevision { get; private set; }
        public string AuthoritativePayloadFingerprint { get; private set; }

        /// <summary>
        /// The ID and fingerprint go through TransferCanonical.Text with caps of 2048 and 128, and
        /// an empty instance generation is rejected.
        /// </summary>
        public TransferInventoryStamp(string inventoryId, Guid instanceGeneration, ulong changeEpoch,
            ulong layoutProtectionRevision, long ownerPeer, ushort nativeOwnerRevision, string authoritativePayloadFingerprint)
        {
            InventoryId = TransferCanonical.Text(inventoryId, 2048, false);
            if (instanceGeneration == Guid.Empty) throw new ArgumentException("Missing adapter instance generation.");
            InstanceGeneration = instanceGeneration; ChangeEpoch = changeEpoch; LayoutProtectionRevision = layoutProtectionRevision;
            OwnerPeer = ownerPeer; NativeOwnerRevision = nativeOwnerRevision;
            AuthoritativePayloadFingerprint = TransferCanonical.Text(authoritativePayloadFingerprint, 128, false);
        }
        /// <summary>
        /// Two stamps are equal only when all seven fields match, and the strings are compared
        /// ordinally.
        /// </summary>
        public bool Equals(TransferInventoryStamp other)
        {
            return other != null && StringCompare(InventoryId, other.InventoryId) &&
                InstanceGeneration == other.InstanceGeneration &&
                ChangeEpoch == other.ChangeEpoch && LayoutProtectionRevision == other.LayoutProtectionRevision &&
                OwnerPeer == other.OwnerPeer && NativeOwnerRevision == other.NativeOwnerRevision &&
                StringCompare(AuthoritativePayloadFingerprint, other.AuthoritativePayloadFingerprint);
        }
        public override bool Equals(object obj) { TransferInventoryStamp other = obj as TransferInventoryStamp; return other != null && Equals(other); }
        /// <summary>
        /// Hashing only InventoryId stays consistent with Equals, because equal stamps always share
        /// that ID.
        /// </summary>
        public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(InventoryId); }
        private static bool StringCompare(string x, string y) { return StringComparer.Ordinal.Equals(x, y); }
    }

    public sealed class TransferStack
    {
        public Guid Handle { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Quantity { get; private set; }
        public int MaximumStack { get; private set; }
        public TransferItemIdentity Identity { get; private set; }
        public bool Protected { get; private set; }
        public bool TransferSupported { get; private set; }
        /// <summary>Adapter-owned same-prefab class for different single-slot unique item instances.</summary>
        public string MergeClass { get; private set; }
        /// <summary>
        /// The handle must be non-empty, the coordinates non-negative, and the quantity between 1
        /// and maximumStack.
        /// </summary>
        public TransferStack(Guid handle, int x, int y, int quantity, int maximumStack, TransferItemIdentity identity,
            bool isProtected = false, bool transferSupported = true, string mergeClass = null)
        {
            if (handle == Guid.Empty || x < 0 || y < 0 || maximumStack < 1 || quantity < 1 || quantity > maximumStack)
                throw new ArgumentException("Invalid selected stack.");
            Handle = handle; X = x; Y = y; Quantity = quantity; MaximumStack = maximumStack;
            Identity = identity ?? throw new ArgumentNullException("identity");
            Protected = isProtected; TransferSupported = transferSupported;
            if (mergeClass != null) MergeClass = TransferCanonical.Text(mergeClass, 256, false);
        }
        /// <summary>Only unstackable items with a merge class merge by that class.</summary>
        public string MergeKey
        {
            // The prefixes keep the two key spaces apart. A stack with MaximumStack 1 and class
            // "x" gives "class:x", while a stackable item whose fingerprint is "x" gives "item:x".
            get { return MaximumStack <= 1 && MergeClass != null ? "class:" + MergeClass : "item:" + Identity.Fingerprint; }
        }
    }

    public sealed class TransferInventorySnapshot
    {
        public TransferInventoryStamp Stamp { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public IReadOnlyList<TransferStack> Stacks { get; private set; }
        /// <summary>Protected cell indices in row-major order.</summary>
        public IReadOnlyList<int> ProtectedCells { get; private set; }
        public string ContentFingerprint { get; private set; }

        public TransferInventorySnapshot(TransferInventoryStamp stamp, int width, int height,
            IEnumerable<TransferStack> stacks, IEnumerable<int> protectedCells)
        {
            Stamp = stamp ?? throw new ArgumentNullException("stamp");
            // The area is multiplied as long so that large sides cannot overflow int before the
            // 65536 cell cap is checked.
            if (width < 1 || height < 1 || (long)width * height > 65536L) throw new ArgumentException("Unsupported grid bounds.");
            Width = width; Height = height;
            if (stacks == null || protectedCells == null) throw new ArgumentNullException();
            List<TransferStack> stackCopy = new List<TransferStack>(); HashSet<int> cells = new HashSet<int>();
            HashSet<Guid> handles = new HashSet<Guid>();
            foreach (TransferStack stack in stacks)
            {
                // Each stack must fit the grid and occupy a distinct row-major cell (Y * width +
                // X) with a distinct handle.
                if (stack == null || stack.X >= width || stack.Y >= height || !cells.Add(stack.Y * width + stack.X) ||
                    !handles.Add(stack.Handle)) throw new ArgumentException("Invalid or duplicate stack/cell.");
                stackCopy.Add(stack);
            }
            // Sorting row-major makes both the list and the fingerprint independent of input
            // order.
            Stacks = Array.AsReadOnly(stackCopy.OrderBy(s => s.Y).ThenBy(s => s.X).ToArray());
            HashSet<int> protectedCopy = new HashSet<int>();
            foreach (int cell in protectedCells)
            {
                // Duplicate protected cells are merged, and any cell outside 0 to width * height -
                // 1 is rejected.
                if (cell < 0 || cell >= width * height) throw new ArgumentException("Protected cell outside grid.");
                protectedCopy.Add(cell);
            }
            ProtectedCells = Array.AsReadOnly(protectedCopy.OrderBy(x => x).ToArray());
            // The stamp is not hashed, so snapshots with equal content but different stamps share
            // a ContentFingerprint.
            ContentFingerprint = TransferCanonical.Hash(WriteCanonical, 1024 * 1024);
        }
        private void WriteCanonical(BinaryWriter w)
        {
            // The leading tag and the counts written before each list keep list boundaries
            // unambiguous in the hashed bytes. A null MergeClass is written as an empty string.
            w.Write("prilero-transfer-inventory-1"); w.Write(Width); w.Write(Height);
            w.Write(ProtectedCells.Count); foreach (int cell in ProtectedCells) w.Write(cell);
            w.Write(Stacks.Count);
            foreach (TransferStack stack in Stacks) { w.Write(stack.Handle.ToByteArray()); w.Write(stack.X); w.Write(stack.Y); w.Write(stack.Quantity); w.Write(stack.MaximumStack); w.Write(stack.Protected); w.Write(stack.TransferSupported); w.Write(stack.MergeClass ?? ""); stack.Identity.WriteCanonical(w); }
        }
    }
}
