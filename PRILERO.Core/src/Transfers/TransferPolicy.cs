/*
 * Defines two immutable inputs for transfers: a stamp for one observed state of an inventory, and
 * a selected stack with its position, quantity and merge grouping. The constructors validate and
 * canonicalize their arguments, so any instance that exists has already passed these checks.
 */
using System;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers
{
    /// <summary>
    /// Two stamps are equal only when all seven fields match, with ordinal text comparison, so any
    /// change in epoch, owner or fingerprint makes them unequal. The hash uses InventoryId alone,
    /// which stays consistent with Equals.
    /// </summary>
    public sealed class TransferInventoryStamp : IEquatable<TransferInventoryStamp>
    {
        public string InventoryId { get; }
        public Guid InstanceGeneration { get; }
        public ulong ChangeEpoch { get; }
        public ulong LayoutProtectionRevision { get; }
        public long OwnerPeer { get; }
        public ushort NativeOwnerRevision { get; }
        public string AuthoritativePayloadFingerprint { get; }

        public TransferInventoryStamp(string inventoryId, Guid instanceGeneration,
            ulong changeEpoch, ulong layoutProtectionRevision, long ownerPeer,
            ushort nativeOwnerRevision, string authoritativePayloadFingerprint)
        {
            // Both strings pass through TransferCanonical.Text, with bounds of 2048 and 128
            // characters.
            InventoryId = TransferCanonical.Text(inventoryId, 2048);
            if (instanceGeneration == Guid.Empty)
                throw new ArgumentException("Missing adapter instance generation.");
            InstanceGeneration = instanceGeneration;
            ChangeEpoch = changeEpoch;
            LayoutProtectionRevision = layoutProtectionRevision;
            OwnerPeer = ownerPeer;
            NativeOwnerRevision = nativeOwnerRevision;
            AuthoritativePayloadFingerprint = TransferCanonical.Text(
                authoritativePayloadFingerprint, 128);
        }

        public bool Equals(TransferInventoryStamp other)
        {
            return other != null && StringComparer.Ordinal.Equals(
                InventoryId, other.InventoryId) &&
                InstanceGeneration == other.InstanceGeneration &&
                ChangeEpoch == other.ChangeEpoch &&
                LayoutProtectionRevision == other.LayoutProtectionRevision &&
                OwnerPeer == other.OwnerPeer && NativeOwnerRevision == other.NativeOwnerRevision &&
                StringComparer.Ordinal.Equals(
                    AuthoritativePayloadFingerprint, other.AuthoritativePayloadFingerprint);
        }
        public override bool Equals(object obj) { return Equals(obj as TransferInventoryStamp); }
        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(InventoryId);
        }
    }

    public sealed class TransferStack
    {
        public Guid Handle { get; }
        public int X { get; }
        public int Y { get; }
        public int Quantity { get; }
        public int MaximumStack { get; }
        public TransferItemIdentity Identity { get; }
        public bool Protected { get; }
        public bool TransferSupported { get; }
        public string MergeClass { get; }

        public TransferStack(Guid handle, int x, int y, int quantity, int maximumStack,
            TransferItemIdentity identity, bool isProtected = false,
            bool transferSupported = true, string mergeClass = null)
        {
            // Quantity must lie between 1 and MaximumStack inclusive, coordinates must be
            // non-negative, and an empty handle is refused.
            if (handle == Guid.Empty || x < 0 || y < 0 || maximumStack < 1 ||
                quantity < 1 || quantity > maximumStack)
                throw new ArgumentException("Invalid selected stack.");
            Handle = handle;
            X = x;
            Y = y;
            Quantity = quantity;
            MaximumStack = maximumStack;
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
            Protected = isProtected;
            TransferSupported = transferSupported;
            if (mergeClass != null)
                MergeClass = TransferCanonical.Text(mergeClass, 256);
        }

        /// <summary>
        /// Unstackable items (MaximumStack 1) and items with no class are keyed by their item
        /// fingerprint; otherwise the class name is the key. A stack with MaximumStack 20 and class
        /// "ore" gets "class:ore", whatever its identity.
        /// </summary>
        public string MergeKey
        {
            get
            {
                if (MaximumStack <= 1 || MergeClass == null)
                    return "item:" + Identity.Fingerprint;
                return "class:" + MergeClass;
            }
        }
    }
}
