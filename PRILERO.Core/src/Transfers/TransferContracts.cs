/*
 * Plans and tracks item transfers into inventory grids. TransferGrid copies a snapshot into a
 * row-major cell array; TryFind picks a target cell, and Add and Remove apply planned moves to
 * that copy so later searches see them. TryMergeTarget then maps a planned merge onto the real
 * stack in a fresh destination snapshot. TransferItemIdentity validates an item's fields through
 * TransferCanonical.Text and derives a SHA-256 fingerprint by writing them in fixed order into a
 * size-capped BoundedTransferStream. TransferOperation takes one DepositPlan from Planned through
 * Applying to Verified, Refused or Unconfirmed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PRILERO.Core.Transfers
{
    public sealed class TransferGrid
    {
        /// <summary>
        /// Per-position state of the working copy. Handle is null for stacks created by Add, and
        /// Planned marks them so callers can tell a merge into a planned stack from one into a
        /// stack that already existed.
        /// </summary>
        private sealed class Cell
        {
            internal Guid? Handle;
            internal string Key = "";
            internal int Quantity;
            internal int Maximum;
            internal bool Mergeable;
            internal bool Planned;
        }

        /// <summary>
        /// Row-major: position (x, y) lives at y * Width + x, and null means the cell is empty.
        /// </summary>
        private readonly Cell[] cells;
        /// <summary>
        /// Protected positions from the snapshot: TryFind never offers them as empty targets, and
        /// Add refuses to create a stack on them.
        /// </summary>
        private readonly bool[] blocked;
        /// <summary>
        /// Whether stacks created by Add can themselves receive later merges through TryFind and
        /// Add.
        /// </summary>
        private readonly bool mergePlanned;
        public int Width { get; }
        public int Height { get; }

        public TransferGrid(TransferInventorySnapshot snapshot, bool mergePlanned = false)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            this.mergePlanned = mergePlanned;
            Width = snapshot.Width;
            Height = snapshot.Height;
            cells = new Cell[Width * Height];
            blocked = new bool[Width * Height];
            // Filled before the stacks are placed so that each stack's Mergeable flag can read
            // whether its own cell is protected.
            foreach (int cell in snapshot.ProtectedCells) blocked[cell] = true;
            foreach (TransferStack stack in snapshot.Stacks)
            {
                // Example: a stack at x 3, y 2 on a grid of width 10 goes to index 23.
                int index = stack.Y * Width + stack.X;
                // A stack that is protected, unsupported for transfer or on a protected cell still
                // occupies its cell but is never offered as a merge target.
                cells[index] = new Cell
                {
                    Handle = stack.Handle,
                    Key = stack.MergeKey,
                    Quantity = stack.Quantity,
                    Maximum = stack.MaximumStack,
                    Mergeable = !stack.Protected && stack.TransferSupported && !blocked[index]
                };
            }
        }

        /// <summary>
        /// Same search as the overload below, without reporting whether the chosen stack came from
        /// Add.
        /// </summary>
        public bool TryFind(string mergeKey, int maximumStack, out int x, out int y, out Guid? merge, out int room)
        {
            bool planned;
            return TryFind(mergeKey, maximumStack, out x, out y, out merge, out room, out planned);
        }

        /// <summary>
        /// The first pass looks, in row-major order, for a mergeable stack with the same key, the
        /// same maximum and free room; room is how many units still fit. Example: on a grid of
        /// width 4, a maximum-20 stack holding 14 at index 6 yields x 2, y 1, room 6. planned is
        /// true only when the found stack was created by Add.
        /// </summary>
        public bool TryFind(string mergeKey, int maximumStack, out int x, out int y, out Guid? merge, out int room, out bool planned)
        {
            planned = false;
            if (mergeKey == null) throw new ArgumentNullException("mergeKey");
            if (maximumStack < 1) throw new ArgumentOutOfRangeException("maximumStack");
            for (int index = 0; index < cells.Length; index++)
            {
                Cell cell = cells[index];
                if (cell != null && cell.Mergeable && cell.Maximum == maximumStack &&
                    cell.Quantity < cell.Maximum && StringComparer.Ordinal.Equals(mergeKey, cell.Key))
                {
                    x = index % Width;
                    y = index / Width;
                    merge = cell.Handle;
                    room = cell.Maximum - cell.Quantity;
                    planned = cell.Planned;
                    return true;
                }
            }
            // Reached only when no stack can take more. An empty cell offers a full maximumStack
            // of room, and a stack with a different maximum is never topped up even if its key
            // matches.
            for (int index = 0; index < cells.Length; index++)
            {
                if (cells[index] == null && !blocked[index])
                {
                    x = index % Width;
                    y = index / Width;
                    merge = null;
                    room = maximumStack;
                    return true;
                }
            }
            // No stack with room and no free cell: the coordinates are -1 and room is 0.
            x = y = -1;
            merge = null;
            room = 0;
            return false;
        }

        /// <summary>
        /// Records a planned placement in the working copy so that the next TryFind sees it; both
        /// branches reject anything TryFind would not have offered.
        /// </summary>
        public void Add(int x, int y, string mergeKey, int maximumStack, int units)
        {
            int index = Index(x, y);
            Cell cell = cells[index];
            if (cell == null)
            {
                // A new stack needs between 1 and maximumStack units and an unprotected cell.
                if (blocked[index] || units < 1 || units > maximumStack) throw new InvalidOperationException("Planned cell is unavailable.");
                cells[index] = new Cell
                {
                    Key = mergeKey,
                    Quantity = units,
                    Maximum = maximumStack,
                    Mergeable = mergePlanned,
                    Planned = true
                };
                return;
            }
            // Example: a maximum-50 stack holding 45 accepts 5 units, reaching 50, but 6 units
            // throw; a stack made non-mergeable by Remove also throws.
            if (!cell.Mergeable || !StringComparer.Ordinal.Equals(mergeKey, cell.Key) ||
                cell.Maximum != maximumStack || units < 1 || cell.Quantity + units > cell.Maximum)
            {
                throw new InvalidOperationException("Planned merge is unavailable.");
            }
            cell.Quantity += units;
        }

        /// <summary>
        /// Takes units from a stack in the working copy; the count must be between 1 and the
        /// stack's quantity.
        /// </summary>
        public void Remove(int x, int y, int units)
        {
            int index = Index(x, y);
            Cell cell = cells[index] ?? throw new InvalidOperationException("No planned stack in that cell.");
            if (units < 1 || units > cell.Quantity) throw new InvalidOperationException("Planned removal exceeds the stack.");
            cell.Quantity -= units;
            // Emptying a cell frees it for TryFind's empty-cell pass, while a partly taken stack
            // is no longer offered as a merge target.
            if (cell.Quantity == 0) cells[index] = null;
            else cell.Mergeable = false;
        }

        /// <summary>
        /// Resolves where a planned move should merge. When planned is false, mergeHandle is
        /// returned unchanged. A planned stack has no handle, so the real stack now at (x, y) in
        /// destination must carry the same merge key as the source stack with handle. If either
        /// stack is missing or the keys differ, it returns false and merge stays mergeHandle.
        /// </summary>
        public static bool TryMergeTarget(
            bool planned,
            Guid? mergeHandle,
            TransferInventorySnapshot source,
            Guid handle,
            TransferInventorySnapshot destination,
            int x,
            int y,
            out Guid? merge
        )
        {
            merge = mergeHandle;
            if (!planned) return true;
            if (source == null) throw new ArgumentNullException("source");
            if (destination == null) throw new ArgumentNullException("destination");
            TransferStack sourceStack = null;
            TransferStack destinationStack = null;
            // If several stacks share the handle or the position, the last match wins.
            foreach (TransferStack stack in source.Stacks)
            {
                if (stack.Handle == handle) sourceStack = stack;
            }
            foreach (TransferStack stack in destination.Stacks)
            {
                if (stack.X == x && stack.Y == y) destinationStack = stack;
            }
            if (sourceStack == null || destinationStack == null ||
                !StringComparer.Ordinal.Equals(sourceStack.MergeKey, destinationStack.MergeKey))
            {
                return false;
            }
            merge = destinationStack.Handle;
            return true;
        }

        /// <summary>
        /// Rejects coordinates outside the grid before they are flattened, since an x past the edge
        /// would otherwise land on a cell in the next row.
        /// </summary>
        private int Index(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) throw new ArgumentOutOfRangeException("x");
            return y * Width + x;
        }
    }

    /// <summary>
    /// Immutable description of one item; both equality and the hash code follow its canonical
    /// fields.
    /// </summary>
    public sealed class TransferItemIdentity : IEquatable<TransferItemIdentity>
    {
        /// <summary>
        /// Held privately and copied on the way in and on the way out, so later changes to a
        /// caller's array never alter Fingerprint or equality.
        /// </summary>
        private readonly byte[] extensionData;
        public string Prefab { get; }
        public string Registration { get; }
        public int Quality { get; }
        public int Variant { get; }
        public int WorldLevel { get; }
        public float Durability { get; }
        public long CrafterId { get; }
        public string CrafterName { get; }
        public bool PickedUp { get; }
        public bool Cheated { get; }
        public string ExtensionAdapter { get; }
        public IReadOnlyDictionary<string, string> CustomData { get; }
        public byte[] CopyExtensionData()
        {
            return (byte[])extensionData.Clone();
        }
        public string Fingerprint { get; }

        public TransferItemIdentity(
            string prefab, string registration, int quality, int variant, int worldLevel,
            float durability, long crafterId, string crafterName, bool pickedUp, bool cheated,
            IEnumerable<KeyValuePair<string, string>> customData, string extensionAdapter, byte[] extensionData
        )
        {
            // Prefab, Registration and ExtensionAdapter must be non-empty and at most 2048 UTF-8
            // bytes, while CrafterName may be empty and up to 16384 bytes.
            Prefab = TransferCanonical.Text(prefab, 2048, false);
            Registration = TransferCanonical.Text(registration, 2048, false);
            // Quality must be at least 1, Variant and WorldLevel at least 0, and durability finite
            // and non-negative; negative zero passes, since it is not below 0f.
            if (quality < 1 || variant < 0 || worldLevel < 0 ||
                float.IsNaN(durability) || float.IsInfinity(durability) || durability < 0f)
            {
                throw new ArgumentException("Unsupported item identity values.");
            }
            Quality = quality; Variant = variant; WorldLevel = worldLevel; Durability = durability;
            CrafterId = crafterId;
            CrafterName = TransferCanonical.Text(crafterName, 16384, true);
            PickedUp = pickedUp; Cheated = cheated;
            ExtensionAdapter = TransferCanonical.Text(extensionAdapter, 2048, false);
            if (extensionData == null || extensionData.Length > 1048576) throw new ArgumentException("Extension payload exceeds supported bounds.", "extensionData");
            this.extensionData = (byte[])extensionData.Clone();
            if (customData == null) throw new ArgumentNullException("customData");
            // Ordinal sorting makes the canonical bytes independent of the order in which
            // customData enumerates, and SortedDictionary.Add throws ArgumentException on a
            // repeated key.
            SortedDictionary<string, string> ordered = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in customData)
            {
                // Checked before each add, so the 2049th entry throws.
                if (ordered.Count >= 2048) throw new ArgumentException("Too many custom-data entries.");
                ordered.Add(
                    TransferCanonical.Text(pair.Key, 16384, true),
                    TransferCanonical.Text(pair.Value, 65536, true)
                );
            }
            CustomData = new ReadOnlyDictionary<string, string>(ordered);
            // Computed last because WriteCanonical reads every property. If the whole canonical
            // form passes 1048576 bytes, the stream throws InvalidDataException, which an
            // extension payload close to its own cap can trigger.
            Fingerprint = TransferCanonical.Hash(WriteCanonical, 1048576);
        }

        /// <summary>
        /// Defines the fingerprint's byte layout: the leading tag, then the fields in fixed order,
        /// with strings length-prefixed by BinaryWriter. Reordering, renaming the tag or adding a
        /// field changes every fingerprint.
        /// </summary>
        internal void WriteCanonical(BinaryWriter writer)
        {
            writer.Write("prilero-transfer-item-1");
            writer.Write(Prefab); writer.Write(Registration);
            writer.Write(Quality); writer.Write(Variant); writer.Write(WorldLevel);
            // Writes negative zero as positive zero, matching Equals, where float.Equals treats
            // the two as equal.
            writer.Write(Durability == 0.0f ? 0f : Durability);
            writer.Write(CrafterId); writer.Write(CrafterName);
            writer.Write(PickedUp); writer.Write(Cheated);
            writer.Write(CustomData.Count);
            foreach (KeyValuePair<string, string> pair in CustomData)
            {
                writer.Write(pair.Key); writer.Write(pair.Value);
            }
            writer.Write(ExtensionAdapter);
            // Write(byte[]) adds no length of its own, so the count is written first.
            writer.Write(extensionData.Length);
            writer.Write(extensionData);
        }

        /// <summary>
        /// Compares the same fields that the canonical form contains. Custom data matches when the
        /// counts agree and every key finds an ordinally equal value.
        /// </summary>
        public bool Equals(TransferItemIdentity other)
        {
            return other != null &&
                   StringComparer.Ordinal.Equals(Prefab, other.Prefab) &&
                   StringComparer.Ordinal.Equals(Registration, other.Registration) &&
                   Quality == other.Quality && Variant == other.Variant && WorldLevel == other.WorldLevel &&
                   Durability.Equals(other.Durability) && CrafterId == other.CrafterId &&
                   StringComparer.Ordinal.Equals(CrafterName, other.CrafterName) &&
                   PickedUp == other.PickedUp && Cheated == other.Cheated &&
                   StringComparer.Ordinal.Equals(ExtensionAdapter, other.ExtensionAdapter) &&
                   extensionData.SequenceEqual(other.extensionData) &&
                   CustomData.Count == other.CustomData.Count &&
                   CustomData.All(pair =>
                   {
                       string value;
                       return other.CustomData.TryGetValue(pair.Key, out value) &&
                           StringComparer.Ordinal.Equals(pair.Value, value);
                   });
        }

        public override bool Equals(object obj) { TransferItemIdentity other = obj as TransferItemIdentity; return other != null && Equals(other); }
        /// <summary>
        /// Equal identities write identical canonical bytes, so a hash taken from the fingerprint
        /// stays consistent with Equals.
        /// </summary>
        public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(Fingerprint); }
    }

    internal static class TransferCanonical
    {
        /// <summary>
        /// Strict UTF-8 without a byte order mark. Throwing on invalid data makes encoding a lone
        /// surrogate fail instead of substituting a replacement character.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Returns value unchanged once checked: null, a disallowed empty string, or more than
        /// maximumBytes of UTF-8 throws. The character-length test is a cheap first cut, since
        /// every character encodes to at least one byte.
        /// </summary>
        internal static string Text(string value, int maximumBytes, bool empty)
        {
            if (value == null || (!empty && value.Length == 0) ||
                value.Length > maximumBytes || Utf8.GetByteCount(value) > maximumBytes)
            {
                throw new ArgumentException("Invalid or oversized transfer text.");
            }
            return value;
        }

        /// <summary>
        /// Runs write into a stream capped at maximumBytes and returns the SHA-256 of the bytes as
        /// 64 lowercase hex digits.
        /// </summary>
        internal static string Hash(Action<BinaryWriter> write, int maximumBytes)
        {
            using (BoundedTransferStream bounded = new BoundedTransferStream(maximumBytes))
            {
                // leaveOpen keeps the memory stream owned by the outer using, and disposing the
                // writer first flushes it before the bytes are read.
                using (BinaryWriter writer = new BinaryWriter(bounded, Utf8, true)) write(writer);
                using (SHA256 digest = SHA256.Create())
                    return BitConverter.ToString(digest.ComputeHash(bounded.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Memory stream that refuses any write or length change past maximum, so a canonical form
    /// cannot grow without bound.
    /// </summary>
    internal sealed class BoundedTransferStream : MemoryStream
    {
        private readonly int maximum;
        internal BoundedTransferStream(int maximum) { this.maximum = maximum; }
        private void Check(int count)
        {
            // Written as Position > maximum - count so that Position + count cannot overflow.
            // Example: with maximum 10 at position 8, 2 bytes are accepted but 3 throw.
            if (count < 0 || Position > maximum - count) throw new InvalidDataException("Transfer data bound exceeded.");
        }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        public override void WriteByte(byte value) { Check(1); base.WriteByte(value); }
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override void SetLength(long value)
        {
            if (value < 0 || value > maximum) throw new InvalidDataException("Transfer data bound exceeded.");
            base.SetLength(value);
        }
    }

    /// <summary>
    /// Lifecycle of one deposit attempt. BeginApplying needs Planned and either refuses or enters
    /// Applying; from Applying, Verify or Refuse ends it.
    /// </summary>
    public sealed class TransferOperation
    {
        public DepositPlan Plan { get; }
        public TransferExecutionState State { get; private set; }
        public TransferRefusal Reason { get; private set; }
        /// <summary>
        /// Applying is the only state in which units may have moved without being confirmed.
        /// </summary>
        public bool MayHaveExecuted { get { return State == TransferExecutionState.Applying; } }
        /// <summary>
        /// Null means the moved count is unknown; it is set so in Applying and kept through
        /// Unconfirmed. Otherwise it is 0 or the verified count.
        /// </summary>
        public int? VerifiedMovedUnits { get; private set; } = 0;
        /// <summary>
        /// Example: RequestedUnits 20 with 15 verified gives 5; an unknown count stays null.
        /// </summary>
        public int? VerifiedRemainingUnits { get { return VerifiedMovedUnits == null ? (int?)null : Plan.RequestedUnits - VerifiedMovedUnits; } }
        public bool IsTerminal { get { return State == TransferExecutionState.Verified || State == TransferExecutionState.Refused || State == TransferExecutionState.Unconfirmed; } }
        public TransferOperation(DepositPlan plan) { Plan = plan ?? throw new ArgumentNullException("plan"); }

        /// <summary>
        /// A refusal from fresh validation ends the operation as Refused with nothing moved, and
        /// None enters Applying. Unconfirmed and undefined enum values throw.
        /// </summary>
        public TransferRefusal BeginApplying(TransferRefusal freshValidation)
        {
            Require(TransferExecutionState.Planned);
            if (freshValidation == TransferRefusal.Unconfirmed) throw new ArgumentException("Invalid refusal reason.");
            if (freshValidation != TransferRefusal.None)
            {
                if (!Enum.IsDefined(typeof(TransferRefusal), freshValidation)) throw new ArgumentException("Invalid refusal reason.");
                Reason = freshValidation; State = TransferExecutionState.Refused; VerifiedMovedUnits = 0; return freshValidation;
            }
            State = TransferExecutionState.Applying; VerifiedMovedUnits = null; return TransferRefusal.None;
        }

        public TransferRefusal Verify(
            int sourceDecrease, int destinationIncrease, bool exactIdentityConserved,
            bool ownerAndSessionCurrent, bool finalStateMatchesPlan,
            int unexpectedGroundUnits = 0)
        {
            Require(TransferExecutionState.Applying);
            // Success needs between 1 and PlannedUnits to leave the source, the same number to
            // arrive, identity, owner, session and final state all confirmed, and no unexpected
            // ground units. Example: PlannedUnits 10 with the source down 10 and the destination
            // up 9 fails.
            if (sourceDecrease <= 0 || sourceDecrease > Plan.PlannedUnits ||
                sourceDecrease != destinationIncrease || !exactIdentityConserved ||
                !ownerAndSessionCurrent || !finalStateMatchesPlan || unexpectedGroundUnits != 0)
            {
                // Routed through Refuse, which from Applying yields Unconfirmed with Reason
                // InvariantFailed, because units may already have moved.
                return Refuse(TransferRefusal.InvariantFailed);
            }
            VerifiedMovedUnits = sourceDecrease; State = TransferExecutionState.Verified;
            return TransferRefusal.None;
        }

        /// <summary>
        /// From Planned a refusal is final and reports reason with 0 moved. During Applying it
        /// becomes Unconfirmed with an unknown count. Once Unconfirmed, further calls only return
        /// Unconfirmed and keep the first Reason, and Verified or Refused throw.
        /// </summary>
        public TransferRefusal Refuse(TransferRefusal reason)
        {
            // None and Unconfirmed are outcomes rather than reasons, so they throw here along with
            // undefined enum values.
            if (reason == TransferRefusal.None || reason == TransferRefusal.Unconfirmed || !Enum.IsDefined(typeof(TransferRefusal), reason))
                throw new ArgumentException("Invalid refusal reason.");
            if (State == TransferExecutionState.Verified || State == TransferExecutionState.Refused)
                throw new InvalidOperationException("Terminal live operation cannot be rewritten.");
            if (State == TransferExecutionState.Unconfirmed) return TransferRefusal.Unconfirmed;
            Reason = reason;
            if (MayHaveExecuted)
            {
                State = TransferExecutionState.Unconfirmed;
                VerifiedMovedUnits = null;
                return TransferRefusal.Unconfirmed;
            }
            State = TransferExecutionState.Refused; VerifiedMovedUnits = 0;
            return reason;
        }

        private void Require(TransferExecutionState expected)
        {
            if (State != expected) throw new InvalidOperationException("Illegal transfer lifecycle transition.");
        }
    }
}
