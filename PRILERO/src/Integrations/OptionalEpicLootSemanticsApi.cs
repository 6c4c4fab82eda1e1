/*
 * Checks by reflection that loaded EpicLoot types have the expected shard registry and rarity list
 * shapes, then copies the registry's active family and rarity pairs into Pairs. Probe validates
 * the shapes and builds the instance. StartCapture resets state and runs BeginCapture through
 * ReadDefinition, which turns recoverable failures into Faulted plus an exception type name.
 * BeginCapture records each entry's key, definition, rarity list and an element copy, and
 * CheckDefinitions later compares the live registry against those records to detect changes.
 * CaptureCapability passes the initial capability through, or replaces it with an incompatible one
 * after a fault.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations
{
    /// <summary>EpicLoot semantic-feed shape and hostile copy.</summary>
    internal sealed class OptionalEpicLootSemanticsApi
    {
        private readonly PropertyInfo definitions;
        private readonly FieldInfo rarities;
        private readonly Type shardType;
        private readonly Type rarityType;
        /// <summary>
        /// Bound to SnapshotRarities closed over the resolved rarity enum, so an untyped list can
        /// be copied as List&lt;T&gt; without knowing T at compile time.
        /// </summary>
        private readonly Func<IList, RaritySnapshot> snapshotRarities;
        private IDictionary registry;
        internal bool Faulted { get; private set; }
        /// <summary>
        /// One record per registry entry, including None, so CheckDefinitions can compare
        /// identities and contents.
        /// </summary>
        private readonly List<(object Key, object Value, IList Rarities, RaritySnapshot Snapshot)> captured =
            new List<(object Key, object Value, IList Rarities, RaritySnapshot Snapshot)>();
        /// <summary>
        /// Entries read "Family|Rarity"; family names containing '|' are rejected, so the separator
        /// stays unambiguous.
        /// </summary>
        internal HashSet<string> Pairs { get; } = new HashSet<string>(StringComparer.Ordinal);
        private string fault = "";

        private OptionalEpicLootSemanticsApi(PropertyInfo definitions, FieldInfo rarities, Type shardType, Type rarityType)
        {
            this.definitions = definitions; this.rarities = rarities;
            this.shardType = shardType; this.rarityType = rarityType;
            // Probe already checked that the rarity type is an int enum and the field is a List of
            // it, so the cast inside SnapshotRarities holds.
            snapshotRarities = (Func<IList, RaritySnapshot>)typeof(OptionalEpicLootSemanticsApi)
                .GetMethod(nameof(SnapshotRarities), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(rarityType)
                .CreateDelegate(typeof(Func<IList, RaritySnapshot>));
        }

        private static RaritySnapshot SnapshotRarities<T>(IList list) where T : struct, Enum
        {
            return new RaritySnapshot<T>((List<T>)(object)list);
        }

        internal static OptionalCapability Probe(
            string version, OptionalTypeResolver resolve, out OptionalEpicLootSemanticsApi api)
        {
            api = null;
            // Base EpicLoot support is required first; its state, version and diagnostic are
            // carried over under this capability's name.
            var baseline = OptionalEpicLootApi.Probe(version, resolve);
            if (!baseline.Supported)
                return new OptionalCapability("epicloot-semantics", baseline.State,
                    baseline.ObservedVersion, baseline.Diagnostic);
            try
            {
                var magic = OptionalJotunnApi.Require(resolve, "EpicLoot.MagicItem");
                var savedFlag = magic.GetField("IsUnidentified",
                    BindingFlags.Public | BindingFlags.Instance);
                // The flag must be a writable public bool instance field with no attribute whose
                // type name contains Json.
                if (savedFlag == null || savedFlag.FieldType != typeof(bool) ||
                    savedFlag.IsInitOnly || savedFlag.GetCustomAttributesData().Any(
                        a => a.AttributeType.Name.Contains("Json")))
                    throw new MissingMemberException("MagicItem.IsUnidentified");
                var shard = OptionalJotunnApi.Require(resolve, "EpicLoot.ShardStones.ShardType");
                var rarity = OptionalJotunnApi.Require(resolve, "EpicLoot.ItemRarity");
                var definition = OptionalJotunnApi.Require(
                    resolve, "EpicLoot.ShardStones.ShardDefinition");
                var definitions = OptionalJotunnApi.Require(
                    resolve, "EpicLoot.ShardStones.Shards+ShardDefinitions");
                var feed = definitions.GetProperty("ShardEffects",
                    BindingFlags.Public | BindingFlags.Static);
                var rarityList = definition.GetField("Rarities", BindingFlags.Public | BindingFlags.Instance);
                // Both enums must be int-backed, ShardEffects a readable static Dictionary of
                // ShardType to ShardDefinition, and Rarities a List of ItemRarity; any mismatch
                // becomes Incompatible through the catch below.
                if (!shard.IsEnum || shard.GetEnumUnderlyingType() != typeof(int) ||
                    !rarity.IsEnum || rarity.GetEnumUnderlyingType() != typeof(int) ||
                    feed?.GetGetMethod() == null || feed.PropertyType != typeof(Dictionary<,>).MakeGenericType(shard, definition) ||
                    rarityList == null || rarityList.FieldType != typeof(List<>).MakeGenericType(rarity))
                    throw new MissingMemberException("ShardDefinitions.ShardEffects / ShardDefinition.Rarities");
                api = new OptionalEpicLootSemanticsApi(feed, rarityList, shard, rarity);
                return new OptionalCapability("epicloot-semantics", OptionalCapabilityState.Supported, version,
                    "public active shard pairs; raw saved IsUnidentified definition flag; prilero-epicloot-semantics-1");
            }
            catch (Exception e) when (OptionalFailure.Recoverable(e)) { return OptionalCapability.Incompatible("epicloot-semantics", version, "API shape: " + e.GetType().Name); }
        }

        internal void StartCapture(System.Action freshness)
        {
            freshness();
            // Clearing Faulted lets ReadDefinition run again after an earlier fault; freshness is
            // called once before the reset and again inside ReadDefinition.
            Faulted = false; fault = ""; registry = null; captured.Clear(); Pairs.Clear();
            ReadDefinition(freshness, BeginCapture);
        }

        internal void BeginCapture()
        {
            // The static getter is invoked with a null target.
            registry = definitions.GetValue(null) as IDictionary ??
                throw new InvalidOperationException("Missing shard registry.");
            // Bounds: 128 families, family names of 1 to 128 characters, 64 rarities per family,
            // 1024 pairs.
            if (registry.Count > 128) throw new InvalidOperationException("Shard family bound exceeded.");
            // Cleared again so a direct call to BeginCapture also starts empty.
            captured.Clear(); Pairs.Clear();
            foreach (DictionaryEntry entry in registry)
            {
                if (entry.Key.GetType() != shardType || !Enum.IsDefined(shardType, entry.Key))
                    throw new InvalidOperationException("Unsupported shard family.");
                var familyName = Enum.GetName(shardType, entry.Key);
                if (familyName.Length == 0 || familyName.Length > 128 ||
                    familyName.IndexOf('|') >= 0)
                    throw new InvalidOperationException("Malformed shard family.");
                if (entry.Value == null) throw new InvalidOperationException("Missing shard definition.");
                var raw = rarities.GetValue(entry.Value) as IList ??
                    throw new InvalidOperationException("Missing shard rarities.");
                if (raw.Count > 64) throw new InvalidOperationException("Shard rarity bound exceeded.");
                // The element copy is taken before pairs are read, so later edits to the list show
                // up in CheckDefinitions.
                var snapshot = snapshotRarities(raw);
                captured.Add((entry.Key, entry.Value, raw, snapshot));
                // None is recorded for the change checks but adds no pairs, and its rarities are
                // not validated.
                if (familyName == "None") continue;
                foreach (var value in raw)
                {
                    if (value == null || value.GetType() != rarityType || !Enum.IsDefined(rarityType, value))
                        throw new InvalidOperationException("Unsupported shard rarity.");
                    // Example: family Metal with rarity Rare gives "Metal|Rare"; duplicate
                    // rarities collapse in the set.
                    Pairs.Add(familyName + "|" + Enum.GetName(rarityType, value));
                    if (Pairs.Count > 1024)
                        throw new InvalidOperationException("Shard pair bound exceeded.");
                }
            }
        }

        internal void CheckDefinitions()
        {
            // Registry identity and count, then each definition's identity, rarity list identity
            // and contents, must match the capture.
            if (registry == null || !ReferenceEquals(registry, definitions.GetValue(null)) ||
                registry.Count != captured.Count)
                throw new InvalidOperationException("Shard registry changed during capture.");
            foreach (var entry in captured)
            {
                if (!ReferenceEquals(registry[entry.Key], entry.Value) ||
                    !ReferenceEquals(rarities.GetValue(entry.Value), entry.Rarities) ||
                    !entry.Snapshot.Unchanged())
                    throw new InvalidOperationException("Shard definitions changed during capture.");
            }
        }

        internal void ReadDefinition(System.Action freshness, System.Action read)
        {
            freshness();
            // Once faulted, later reads are skipped until StartCapture resets.
            if (Faulted) return;
            try { read(); }
            catch (Exception e) when (OptionalFailure.Recoverable(e))
            {
                Faulted = true;
                // Getter failures arrive wrapped in TargetInvocationException, so the inner
                // exception's type name is recorded.
                fault = (e is System.Reflection.TargetInvocationException ? e.InnerException ?? e : e).GetType().Name;
            }
        }

        internal OptionalCapability CaptureCapability(OptionalCapability initial)
        {
            if (!Faulted) return initial;
            return OptionalCapability.Incompatible("epicloot-semantics",
                initial.ObservedVersion, "faulted during capture: " + fault);
        }

        private abstract class RaritySnapshot
        {
            internal abstract bool Unchanged();
        }

        private sealed class RaritySnapshot<T> : RaritySnapshot where T : struct, Enum
        {
            private readonly List<T> list;
            private readonly T[] values;
            internal RaritySnapshot(List<T> list) { this.list = list; values = list.ToArray(); }
            internal override bool Unchanged()
            {
                // A length change or any element that differs under the default comparer counts as
                // changed.
                if (list.Count != values.Length) return false;
                var comparer = EqualityComparer<T>.Default;
                for (var i = 0; i < values.Length; i++)
                    if (!comparer.Equals(list[i], values[i])) return false;
                return true;
            }
        }
    }
}
