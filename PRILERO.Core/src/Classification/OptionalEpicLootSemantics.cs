/*
 * Maps a supported loot-mod item definition to at most one item-use category. The decision uses
 * the item's type, its '|'-separated ammoType, its name key and, for unidentified items, saved
 * definition data parsed by the rarity scanner. Rarity parts are checked against the currently
 * declared names in exact case, and shard-stone materials must also appear in the caller's set of
 * shard pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification
{
    /// <summary>Closed metadata interpretation for the already-pinned EpicLoot binary.</summary>
    public static class OptionalEpicLootSemantics
    {
        public const string Adapter = "epicloot-semantics";
        public const string Version = "prilero-epicloot-semantics-1";
        public const int MaximumShardPairs = 1024;
        readonly static IEqualityComparer<string> exact = StringComparer.Ordinal;

        /// <summary>Publishes one item-use categorization for a supported EpicLoot definition.</summary>
        public static LoadedSourceFact Observe(CatalogFact item, OptionalCapability capability, ISet<string> shardPairs,
            string savedDefinitionData = null)
        {
            if (item == null || capability == null || shardPairs == null) throw new ArgumentNullException("item");
            if (capability.Adapter != Adapter) throw new ArgumentException("EpicLoot semantics capability required.");
            if (!capability.Supported || item.Kind != CatalogFactKind.Item) return null;
            // Contains with an explicit comparer enumerates the whole set, so this bound also caps
            // the cost of each lookup below.
            if (shardPairs.Count > MaximumShardPairs) throw new ArgumentException("Shard definition bound exceeded.");
            var type = item.Value("type"); var ammo = item.Value("ammoType").Split('|'); string category = null;
            // Checks run in order and the first match wins: an unidentified Misc item takes that
            // category even if its ammoType names a socket tool.
            if (type == "Misc" && DefinitionIsUnidentified(savedDefinitionData)) category = "epicloot-unidentified";
            else if (type == "Misc" && ammo.Length == 2 && Rarity(ammo[0]) && ammo[1] == "ShardSlotChisel") category = "epicloot-socket-tools";
            else if (type == "Material" && ammo.Length == 3 && ammo[0].Length != 0 && Rarity(ammo[1]) &&
                ammo[2] == "ShardStone" && shardPairs.Contains(ammo[0] + "|" + ammo[1], exact)) category = "epicloot-socket-materials";
            else if (type == "Material" && ammo.Length == 2 && Rarity(ammo[0]))
            {
                if (ammo[1] == "Runestone") category = "epicloot-stones";
                else if (ammo[1] == "MagicCraftingMaterial")
                {
                    // Example: for ammoType "Rare|MagicCraftingMaterial", a nameKey equal to the
                    // prefix built from Rare followed by "dust" gives the dust category; any other
                    // key leaves the item uncategorized.
                    var prefix = "$mod_epicloot_" + ammo[0] + " $mod_epicloot_assets_"; var key = item.Value("nameKey");
                    if (key == prefix + "dust") category = "epicloot-dust";
                    else if (key == prefix + "shard") category = "epicloot-shards";
                    else if (key == prefix + "reagent") category = "epicloot-reagents";
                    else if (key == prefix + "essence") category = "epicloot-essence";
                }
            }
            if (category == null) return null;
            var subject = "optional:epicloot-semantics:" + item.Identity;
            // A subject rejected by OptionalDefinitionEvidence.Scalar yields no fact instead of an
            // error.
            if (!OptionalDefinitionEvidence.Scalar(subject)) return null;
            return new LoadedSourceFact(LoadedSourceFactKind.ItemUse, subject, item.Identity, "",
                Version + ": supported loaded definition metadata", category, "", 1, true);
        }

        /// <summary>True when the payload holds a recognized EpicLoot rarity and its boolean unidentified field is true.</summary>
        public static bool DefinitionIsUnidentified(string payload)
        {
            // Empty or over-limit payloads are never parsed.
            if (payload == null || payload.Length == 0 || payload.Length > OptionalEpicLootRarity.MaximumInstancePayload)
                return false;
            // Identification mode captures IsUnidentified, which must be a JSON boolean true, so 1
            // or "true" does not count; the payload's Rarity must also be declared.
            var scan = new OptionalEpicLootRarity.JsonScan(payload, true);
            Dictionary<string, OptionalEpicLootRarity.JsonMember> members;
            OptionalEpicLootRarity.JsonMember value;
            return scan.TopLevel(out members) && members != null &&
                OptionalEpicLootRarity.StoredRarityIndex(members) >= 0 && members.TryGetValue("IsUnidentified", out value) &&
                value.Kind == OptionalEpicLootRarity.JsonKind.Boolean && value.Integer == 1;
        }

        /// <summary>
        /// Reads the current declaration on every call, so a later Declare changes which ammoType
        /// rarity parts are accepted.
        /// </summary>
        static bool Rarity(string value) { return OptionalEpicLootRarity.RarityNames.Contains(value, exact); }
    }
}
