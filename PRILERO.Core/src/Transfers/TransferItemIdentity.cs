/*
 * Holds the validated, immutable identity of one transferred item. The constructor bounds every
 * field, sorts custom data ordinally and copies the extension payload, then hashes a canonical
 * binary encoding once into Fingerprint. Equals compares the fields directly while GetHashCode
 * uses Fingerprint, and the encoding keeps the two consistent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PRILERO.Core.Transfers
{
    public sealed class TransferItemIdentity : IEquatable<TransferItemIdentity>
    {
        /// <summary>
        /// Cloned on the way in and on the way out, so no outside array ever aliases it.
        /// </summary>
        private readonly byte[] extensionData;

        public TransferItemIdentity(string prefab, string registration, int quality, int variant, int worldLevel, float durability, long crafterId, string crafterName, bool pickedUp, bool cheated, IEnumerable<KeyValuePair<string, string>> customData, string extensionAdapter, byte[] extensionData)
        {
            Prefab = TransferCanonical.Text(prefab, 2048, false);
            Registration = TransferCanonical.Text(registration, 2048, false);
            // Quality starts at 1, and NaN, infinite and negative durability are refused; -0f
            // passes because it is not below 0f.
            if (quality < 1 || variant < 0 || worldLevel < 0 || float.IsNaN(durability) || float.IsInfinity(durability) || durability < 0f) { throw new ArgumentException("Unsupported item identity values."); }
            Quality = quality; Variant = variant; WorldLevel = worldLevel; Durability = durability; CrafterId = crafterId; CrafterName = TransferCanonical.Text(crafterName, 16384, true); PickedUp = pickedUp; Cheated = cheated;
            ExtensionAdapter = TransferCanonical.Text(extensionAdapter, 2048, false);
            if (extensionData == null || extensionData.Length > 1048576) { throw new ArgumentException("Extension payload exceeds supported bounds.", nameof(extensionData)); }
            this.extensionData = (byte[])extensionData.Clone();
            if (customData == null) { throw new ArgumentNullException(nameof(customData)); }
            // Ordinal sorting gives one enumeration order whatever the input order, so equal data
            // yields an equal fingerprint; Add throws on a duplicate key.
            var sorted = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in customData)
            {
                // This is checked before each add, so the 2049th entry throws.
                if (sorted.Count >= 2048) { throw new ArgumentException("Too many custom-data entries."); }
                sorted.Add(TransferCanonical.Text(entry.Key, 16384, true), TransferCanonical.Text(entry.Value, 65536, true));
            }
            CustomData = new ReadOnlyDictionary<string, string>(sorted);
            // The whole encoding is also capped at 1 MiB, so a maximal extension payload plus the
            // other fields throws InvalidDataException here.
            Fingerprint = TransferCanonical.Hash(WriteCanonical, 1048576);
        }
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
        public byte[] CopyExtensionData() { return (byte[])extensionData.Clone(); }
        public string Fingerprint { get; }

        internal void WriteCanonical(System.IO.BinaryWriter writer)
        {
            // A leading tag, length-prefixed strings, the custom-data count and the payload length
            // keep every field boundary explicit, so adjacent fields cannot run into each other.
            writer.Write("prilero-transfer-item-1"); writer.Write(Prefab); writer.Write(Registration);
            writer.Write(Quality); writer.Write(Variant); writer.Write(WorldLevel);
            // -0f is written as +0f, matching Equals, which treats the two zeros as equal, so
            // equal identities hash alike.
            writer.Write(Durability == 0f ? 0f : Durability); writer.Write(CrafterId); writer.Write(CrafterName); writer.Write(PickedUp); writer.Write(Cheated);
            writer.Write(CustomData.Count); foreach (var entry in CustomData) { writer.Write(entry.Key); writer.Write(entry.Value); }
            writer.Write(ExtensionAdapter); writer.Write(extensionData.Length); writer.Write(extensionData);
        }
        public bool Equals(TransferItemIdentity other)
        {
            // Custom data is compared by count and then by key lookup, so entry order plays no
            // part.
            return other != null && StringComparer.Ordinal.Equals(Prefab, other.Prefab)
                && StringComparer.Ordinal.Equals(Registration, other.Registration) && Quality == other.Quality && Variant == other.Variant && WorldLevel == other.WorldLevel
                && Durability.Equals(other.Durability) && CrafterId == other.CrafterId && StringComparer.Ordinal.Equals(CrafterName, other.CrafterName) && PickedUp == other.PickedUp && Cheated == other.Cheated
                && StringComparer.Ordinal.Equals(ExtensionAdapter, other.ExtensionAdapter) && extensionData.SequenceEqual(other.extensionData) && CustomData.Count == other.CustomData.Count
                && CustomData.All(p => other.CustomData.TryGetValue(p.Key, out var q) && StringComparer.Ordinal.Equals(p.Value, q));
        }
        public override bool Equals(object obj) { return Equals(obj as TransferItemIdentity); }
        /// <summary>
        /// Hashing the fingerprint agrees with Equals because equal fields produce the same
        /// canonical encoding.
        /// </summary>
        public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(Fingerprint); }
    }
}
