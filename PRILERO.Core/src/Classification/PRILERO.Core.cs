/*
 * Decides whether an item's classification is accepted by inventory rules. ClassificationResult
 * holds an item's category memberships and facets, deduplicated and sorted.
 * ClassificationFilterRule checks a rule's categories against a taxonomy and checks its filter
 * values. ClassificationAcceptance first checks the exact prefab exclude and include sets, then
 * tests each rule through ClassificationFilters.MatchesValidated. Instance dimensions (upgraded,
 * damaged, crafter, upgradable, quality, and rarity on instance-rarity items) are read from facets
 * the caller supplies for the current instance, never from the item's stored facets.
 * ClassificationWork counts work units against a bound and honours a cancellation token.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Classification
{
    public sealed class ClassificationResult
    {
        public string Prefab { get; }
        public string Primary { get; }
        public bool Quest { get; }
        public bool HasIcon { get; }
        public bool CatalogOnly { get; }
        public bool InstanceRarity { get; }
        public string SelectedOverride { get; }
        public IReadOnlyList<MembershipEvidence> Memberships { get; }
        public IReadOnlyList<FacetEvidence> Facets { get; }
        internal ClassificationResult(string prefab, string primary, bool quest, bool icon, bool catalogOnly, bool instanceRarity, string selectedOverride, IEnumerable<MembershipEvidence> memberships, IEnumerable<FacetEvidence> facets)
        {
            Prefab = prefab; Primary = primary; Quest = quest; HasIcon = icon; CatalogOnly = catalogOnly; InstanceRarity = instanceRarity; SelectedOverride = selectedOverride;
            // Duplicates with the same category, source and reason keep only their first
            // occurrence. The rest are sorted ordinally, so the list does not depend on input
            // order; for example, rows b/x/r, a/y/r and b/x/r become a/y/r and then b/x/r.
            Memberships = Array.AsReadOnly(memberships.GroupBy(x => (x.Category, x.Source, x.Reason)).Select(x => x.First()).OrderBy(x => x.Category, StringComparer.Ordinal).ThenBy(x => x.Source, StringComparer.Ordinal).ThenBy(x => x.Reason, StringComparer.Ordinal).ToArray());
            Facets = Array.AsReadOnly(facets.GroupBy(x => (x.Dimension, x.Value, x.Source, x.Reason)).Select(x => x.First()).OrderBy(x => x.Dimension, StringComparer.Ordinal).ThenBy(x => x.Value, StringComparer.Ordinal).ThenBy(x => x.Source, StringComparer.Ordinal).ThenBy(x => x.Reason, StringComparer.Ordinal).ToArray());
        }
    }
    internal sealed class ClassificationWork
    {
        private readonly int maximum; private readonly CancellationToken cancellation;
        public int Used { get; private set; }
        /// <summary>
        /// The limit must be between 1 and 10,000,000.
        /// </summary>
        internal ClassificationWork(int maximum, CancellationToken cancellation) { if (maximum < 1 || maximum > 10000000) throw new ArgumentOutOfRangeException(nameof(maximum)); this.maximum = maximum; this.cancellation = cancellation; }
        /// <summary>
        /// Cancellation is checked before counting. With a maximum of 3, the fourth call throws,
        /// and Used stays at 4.
        /// </summary>
        internal void Spend() { cancellation.ThrowIfCancellationRequested(); if (++Used > maximum) throw new InvalidOperationException("Classification work limit exceeded; no partial index accepted."); }
    }
    internal static class ClassificationValidation
    {
        /// <summary>
        /// Rejects null, whitespace-only or over-long text, any control character, and any
        /// surrogate that is not a high surrogate followed by a low one. The index skips past the
        /// low surrogate it has just checked, and a lone low surrogate fails because it is not a
        /// high surrogate.
        /// </summary>
        internal static void Text(string value, int maximum) { if (string.IsNullOrWhiteSpace(value) || value.Length > maximum) throw new ArgumentException("Invalid/bounded classification scalar."); for (int i = 0; i < value.Length; i++) { char c = value[i]; if (char.IsControl(c)) throw new ArgumentException("Invalid/bounded classification scalar."); if (char.IsSurrogate(c)) { if (!(char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[++i]))) throw new ArgumentException("Classification scalar contains invalid UTF-16."); } } }
        /// <summary>
        /// Category IDs are at most 64 characters, drawn only from lowercase ASCII letters, digits,
        /// underscore, hyphen and dot.
        /// </summary>
        internal static void Category(string id) { Text(id, 64); if (id.Any(c => !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_' && c != '-' && c != '.')) throw new ArgumentException("Invalid category ID."); }
        internal static void Operation(OverrideOperation operation) { if (!Enum.IsDefined(typeof(OverrideOperation), operation)) throw new ArgumentOutOfRangeException(nameof(operation)); }
        /// <summary>
        /// Takes one more element than allowed, so a sequence that is too long, or endless, is
        /// caught without reading all of it. With a maximum of 256, a 257th element throws.
        /// </summary>
        internal static T[] Bounded<T>(IEnumerable<T> rows, int maximum) { if (rows == null) throw new ArgumentNullException(nameof(rows)); var values = rows.Take(maximum + 1).ToArray(); if (values.Length > maximum) throw new ArgumentException("Classification input count bound exceeded."); return values; }
        /// <summary>
        /// Bytes go through a CryptoStream into Stream.Null, so they only feed SHA-256. The UTF-8
        /// encoder throws on invalid text, and FlushFinalBlock must run before the hash is read.
        /// The result is 64 lowercase hex characters.
        /// </summary>
        internal static string Hash(Action<BinaryWriter> write) { using var sha = SHA256.Create(); using var crypto = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write); using var writer = new BinaryWriter(crypto, new UTF8Encoding(false, true), true); write(writer); writer.Flush(); crypto.FlushFinalBlock(); return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant(); }
    }

    public sealed class ClassificationFilterRule
    {
        public IReadOnlyList<string> Categories { get; }
        public IReadOnlyDictionary<string, IReadOnlyList<string>> Filters { get; }
        /// <summary>
        /// Categories are deduplicated, sorted ordinally and each passed to taxonomy.Require. A
        /// null filter set means no filters. Each filter's values are capped at 64, deduplicated,
        /// sorted and validated, and a repeated dimension key throws. The sorted dictionary
        /// enumerates keys in ordinal order.
        /// </summary>
        public ClassificationFilterRule(ClassificationTaxonomy taxonomy, IEnumerable<string> categories, IEnumerable<KeyValuePair<string, IEnumerable<string>>>? filters = null)
        {
            if (taxonomy == null) throw new ArgumentNullException(nameof(taxonomy));
            var c = ClassificationValidation.Bounded(categories, 256).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            foreach (var id in c) taxonomy.Require(id);
            Categories = Array.AsReadOnly(c);
            var d = new SortedDictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            foreach (var filter in ClassificationValidation.Bounded(filters ?? Array.Empty<KeyValuePair<string,IEnumerable<string>>>(), ClassificationFilters.MaximumRuleFilters))
            {
                var values = ClassificationValidation.Bounded(filter.Value, 64).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
                ClassificationFilters.ValidateRuleFilter(filter.Key, values);
                if (d.ContainsKey(filter.Key)) throw new ArgumentException("Duplicate filter dimension.");
                d.Add(filter.Key, Array.AsReadOnly(values));
            }
            Filters = new ReadOnlyDictionary<string, IReadOnlyList<string>>(d);
        }
    }
    public sealed class ClassificationAcceptance
    {
        private readonly HashSet<string> included; private readonly HashSet<string> excluded;
        public IReadOnlyList<ClassificationFilterRule> Rules { get; }
        /// <summary>
        /// Allows up to 64 non-null rules. The include and exclude prefab sets each hold at most
        /// 2048 entries of bounded text and are compared ordinally.
        /// </summary>
        public ClassificationAcceptance(IEnumerable<ClassificationFilterRule> rules, IEnumerable<string>? includes = null, IEnumerable<string>? excludes = null)
        {
            var r = ClassificationValidation.Bounded(rules, 64); if (r.Any(x => x == null)) throw new ArgumentException("Null acceptance rule.");
            Rules = Array.AsReadOnly(r); included = Prefabs(includes); excluded = Prefabs(excludes);
        }
        private static HashSet<string> Prefabs(IEnumerable<string>? input)
        {
            var values = ClassificationValidation.Bounded(input ?? Array.Empty<string>(), 2048);
            foreach (var v in values) ClassificationValidation.Text(v, 2048);
            return new HashSet<string>(values, StringComparer.Ordinal);
        }
        /// <summary>
        /// Exclusion takes precedence over inclusion, and inclusion returns before any rule is
        /// tried. Among the rules that match, the one with the highest AcceptanceMatch value wins.
        /// </summary>
        public AcceptanceMatch Match(ClassificationResult item, IEnumerable<FacetEvidence>? currentInstanceFacets = null)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (excluded.Contains(item.Prefab)) return AcceptanceMatch.Excluded;
            if (included.Contains(item.Prefab)) return AcceptanceMatch.ExactItem;
            // The supplied instance facets are validated once, before the rule loop, so bad input
            // throws even when no rule would use it.
            var instance = ClassificationFilters.InstanceFacets(item, currentInstanceFacets); var best = AcceptanceMatch.None;
            foreach (var rule in Rules)
            {
                if (!ClassificationFilters.MatchesValidated(item, rule, instance)) continue;
                bool hasCategory = rule.Categories.Count > 0;
                // Filter dimensions with an empty value list do not count, matching
                // MatchesValidated, which skips them. A rule with no categories and no non-empty
                // filter therefore matches every item as InventoryWideFilter.
                bool hasFilter = rule.Filters.Values.Any(x => x.Count > 0);
                var match = hasCategory ? (hasFilter ? AcceptanceMatch.CategoryAndFilter : AcceptanceMatch.Category) : (hasFilter ? AcceptanceMatch.Filter : AcceptanceMatch.InventoryWideFilter);
                if (match > best) best = match;
            }
            return best;
        }
        /// <summary>
        /// Only the None and Excluded results mean rejection.
        /// </summary>
        public bool Accepts(ClassificationResult item, IEnumerable<FacetEvidence>? currentInstanceFacets = null) { var m = Match(item, currentInstanceFacets); return m != AcceptanceMatch.None && m != AcceptanceMatch.Excluded; }
        /// <summary>
        /// Instance dimensions are set aside, so this answers whether some instance of the item
        /// could be accepted, for example one with any quality or crafter. Category and item-level
        /// filters must still match.
        /// </summary>
        public bool CouldAccept(ClassificationResult item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (excluded.Contains(item.Prefab)) return false;
            if (included.Contains(item.Prefab)) return true;
            foreach (var rule in Rules)
            {
                if (ClassificationFilters.MatchesValidated(item, rule, Array.Empty<FacetEvidence>(), true)) return true;
            }
            return false;
        }
    }

    public static class ClassificationFilters
    {
        public const string Unreadable = "unreadable";
        public const int MaximumRuleFilters = 32;
        /// <summary>
        /// Defines the 14 filter dimension names; a rule key outside this list never matches a
        /// non-empty filter.
        /// </summary>
        public static IReadOnlyList<string> Dimensions { get; } = Array.AsReadOnly(new[] { "mod", "related-mod", "construction-mod", "rarity", "usage", "acquisition", "teleportable", "food-stat", "upgraded", "damaged", "crafter", "eaten-by", "upgradable", "quality" });
        /// <summary>
        /// Lists the dimensions whose values come from the current instance rather than the item.
        /// </summary>
        public static IReadOnlyList<string> InstanceDimensions { get; } = Array.AsReadOnly(new[] { "rarity", "upgraded", "damaged", "crafter", "upgradable", "quality" });
        public static IReadOnlyList<string> Qualities { get; } = Array.AsReadOnly(new[] { "1", "2", "3", "4", "5+" });
        /// <summary>
        /// Values of 5 and above collapse to "5+", and zero or negative values become "1"; 3 gives
        /// "3", and 7 gives "5+".
        /// </summary>
        public static string QualityValue(int quality) { return quality >= 5 ? "5+" : Math.Max(1, quality).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Level "1" is offered when the set contains "no", and levels 2 to 5+ when it contains
        /// "yes". For example, {"yes"} gives 2, 3, 4 and 5+. A null input gives an empty list.
        /// </summary>
        public static IReadOnlyList<string> LevelsFor(IEnumerable<string> upgraded) { var v = new HashSet<string>(upgraded ?? Array.Empty<string>(), StringComparer.Ordinal); return Qualities.Where(x => x == "1" ? v.Contains("no") : v.Contains("yes")).ToArray(); }
        /// <summary>
        /// Rejects player 0, strips control characters from the name and keeps at most 64
        /// characters. For example, (false, -7, "crafter") gives "not-by:-7:crafter".
        /// </summary>
        public static string CrafterValue(bool by, long player, string name) { if (player == 0) throw new ArgumentOutOfRangeException(nameof(player)); var n = new string((name ?? "").Where(c => !char.IsControl(c)).Take(64).ToArray()); return (by ? "by:" : "not-by:") + player.ToString(CultureInfo.InvariantCulture) + ":" + n; }
        /// <summary>
        /// The direction comes from the first character. The player is the signed, non-zero number
        /// before the first colon after the prefix, and the name is everything after it, colons
        /// included. For example, "not-by:-7:a:b" gives by=false, player=-7 and name "a:b".
        /// </summary>
        public static bool TryParseCrafter(string value, out bool by, out long player, out string name) { by = false; player = 0; name = ""; if (value == null) return false; string r = value.StartsWith("by:", StringComparison.Ordinal) ? value.Substring(3) : value.StartsWith("not-by:", StringComparison.Ordinal) ? value.Substring(7) : null; if (r == null) return false; by = value[0] == 'b'; int a = r.IndexOf(':'); if (a <= 0 || !long.TryParse(r.Substring(0, a), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out player) || player == 0) return false; name = r.Substring(a + 1); return true; }
        /// <summary>
        /// Returns a closed list of values for enumerable dimensions. It returns null for open ones
        /// such as mod or acquisition, where ValidateValue then only checks the text.
        /// </summary>
        public static IReadOnlyList<string> Values(string dimension)
        {
            switch (dimension)
            {
                case "rarity": return Rarities;
                case "usage": return Uses;
                case "food-stat": return FoodStats;
                case "teleportable":
                case "upgraded":
                case "damaged":
                case "upgradable": return YesNo;
                case "quality": return Qualities;
                default: return null;
            }
        }
        /// <summary>
        /// Rarity counts as an instance dimension only for items flagged InstanceRarity. The other
        /// five instance dimensions always count, and every other dimension is item-level.
        /// </summary>
        public static bool IsInstanceDimension(ClassificationResult item, string dimension) { return dimension == "rarity" ? item.InstanceRarity : (dimension == "upgraded" || dimension == "damaged" || dimension == "crafter" || dimension == "upgradable" || dimension == "quality"); }
        internal static void ValidateDimension(string dimension)
        {
            if (!IsKnown(dimension)) throw new ArgumentException("Unknown filter dimension: " + dimension);
        }
        public static bool IsKnown(string dimension) { return Dimensions.Contains(dimension, StringComparer.Ordinal); }
        /// <summary>
        /// Evidence mode rejects "unknown" as a value, while IsKnownRuleValue accepts it as a rule
        /// value.
        /// </summary>
        internal static bool IsKnownValue(string dimension, string value)
        {
            if (!IsKnown(dimension)) return false;
            try { ValidateValue(dimension, value, false); return true; } catch (ArgumentException) { return false; }
        }
        public static bool IsKnownRuleValue(string dimension, string value)
        {
            if (!IsKnown(dimension)) return false;
            try { ValidateValue(dimension, value, true); return true; } catch (ArgumentException) { return false; }
        }
        internal static void ValidateRuleFilter(string dimension, IEnumerable<string> values)
        {
            // In a known dimension, a value outside the recognised set is still kept as bounded
            // text, so "purple" under rarity is stored but can never match. An unrecognised key
            // must have category-ID form, and "unreadable" is refused in both branches.
            if (IsKnown(dimension)) { foreach (var v in values) { if (!IsKnownRuleValue(dimension, v)) { ClassificationValidation.Text(v, 128); if (v == Unreadable) throw new ArgumentException("Unreadable is current instance evidence only; a rule cannot name it."); } } }
            else { ClassificationValidation.Category(dimension); foreach (var v in values) { ClassificationValidation.Text(v, 128); if (v == Unreadable) throw new ArgumentException("Unreadable is current instance evidence only; a rule cannot name it."); } }
        }
        internal static void ValidateValue(string dimension, string value, bool allowUnknown)
        {
            ValidateDimension(dimension); ClassificationValidation.Text(value, 128);
            // In evidence mode, "unreadable" is accepted only for instance dimensions. In rule
            // mode, it is always refused.
            if (value == Unreadable) { if (allowUnknown || !InstanceDimensions.Contains(dimension, StringComparer.Ordinal)) throw new ArgumentException("Unreadable is current instance evidence only; a rule cannot name it."); return; }
            if (value == "unknown")
            {
                if (!allowUnknown) throw new ArgumentException("Unknown is represented by missing evidence, not a known facet.");
                return;
            }
            // Rules name a crafter in the "by:"/"not-by:" form, while evidence carries a bare
            // signed player ID.
            if (dimension == "crafter")
            { if (!(allowUnknown ? TryParseCrafter(value, out _, out _, out _) : long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))) throw new ArgumentException("Unsupported crafter value."); return; }
            var values = Values(dimension);
            if (values != null && !values.Contains(value, StringComparer.Ordinal)) throw new ArgumentException("Unsupported facet value.");
        }
        /// <summary>
        /// Both a null item and a null rule raise ArgumentNullException, and both name the item
        /// parameter.
        /// </summary>
        public static bool Matches(ClassificationResult item, ClassificationFilterRule rule, IEnumerable<FacetEvidence>? currentInstanceFacets = null) { if (item == null || rule == null) throw new ArgumentNullException(nameof(item)); return MatchesValidated(item, rule, InstanceFacets(item, currentInstanceFacets)); }
        internal static FacetEvidence[] InstanceFacets(ClassificationResult item, IEnumerable<FacetEvidence>? input)
        {
            // Allows at most six rows, none null, each in an instance dimension for this item and
            // no dimension repeated. For example, a rarity row on an item without InstanceRarity
            // throws.
            var instance = ClassificationValidation.Bounded(input ?? Array.Empty<FacetEvidence>(), InstanceDimensions.Count);
            if (instance.Any(x => x == null || !IsInstanceDimension(item, x.Dimension)) || instance.Select(x => x.Dimension).Distinct(StringComparer.Ordinal).Count() != instance.Length)
                throw new ArgumentException("Only one current value per instance dimension can supplement an item; rarity only an instance-rarity item.");
            return instance;
        }
        /// <summary>
        /// Categories are OR-ed: any single membership in a rule category is enough. Filter
        /// dimensions are AND-ed, while values within one dimension are OR-ed.
        /// </summary>
        internal static bool MatchesValidated(ClassificationResult item, ClassificationFilterRule rule, FacetEvidence[] instance, bool setAsideInstance = false)
        {

            if (rule.Categories.Count > 0 && !item.Memberships.Any(x => rule.Categories.Contains(x.Category, StringComparer.Ordinal))) return false;
            foreach (var f in rule.Filters)
            {
                if (f.Value.Count == 0) continue;
                if (!IsKnown(f.Key)) return false;
                if (setAsideInstance && IsInstanceDimension(item, f.Key)) continue;
                // Instance dimensions read only the supplied instance rows, so the item's own
                // stored rows for those dimensions are ignored.
                var rows = IsInstanceDimension(item, f.Key) ? instance : (IReadOnlyList<FacetEvidence>)item.Facets; bool exists = false, matched = false;
                foreach (var x in rows) if (x.Dimension == f.Key) { exists = true; if (f.Key != "crafter" ? f.Value.Contains(x.Value, StringComparer.Ordinal) : CrafterMatches(f.Value, x.Value)) matched = true; }
                // A dimension with no row passes only if the rule lists "unknown". A dimension
                // with rows needs one matching row. For example, rarity {"epic","unknown"} passes
                // with no rarity row but fails on "rare".
                if (!exists ? !f.Value.Contains("unknown", StringComparer.Ordinal) : !matched) return false;
            }
            return true;
        }
        /// <summary>
        /// Quality must be at least 1. "upgraded" is "yes" only when the item is upgradable and its
        /// quality is 2 or more. The quality row appears only for upgradable items, and "damaged"
        /// only when both durabilities are finite and the maximum is positive. For example, quality
        /// 3, upgradable, durability 40 of 100 gives upgraded yes, upgradable yes, quality 3 and
        /// damaged yes.
        /// </summary>
        public static IReadOnlyList<FacetEvidence> Condition(int quality, bool usesDurability, float durability, float maximumDurability, bool upgradable = false)
        {
            if (quality < 1) throw new ArgumentOutOfRangeException(nameof(quality));
            var list = new List<FacetEvidence> { new FacetEvidence("upgraded", upgradable && quality >= 2 ? "yes" : "no", "instance", "Item quality."), new FacetEvidence("upgradable", upgradable ? "yes" : "no", "instance", "A recipe upgrades the item.") };
            if (upgradable) list.Add(new FacetEvidence("quality", QualityValue(quality), "instance", "Upgrade level."));
            if (usesDurability && Finite(durability) && Finite(maximumDurability) && maximumDurability > 0) list.Add(new FacetEvidence("damaged", durability < maximumDurability ? "yes" : "no", "instance", "Durability against its maximum."));
            return list.AsReadOnly();
        }
        /// <summary>
        /// Crafter 0 gives null, so callers must leave it out of the instance list, which throws on
        /// null rows.
        /// </summary>
        public static FacetEvidence Crafter(long crafter) { return crafter == 0 ? null : new FacetEvidence("crafter", crafter.ToString(CultureInfo.InvariantCulture), "instance", "Crafter's player ID."); }
        private static bool CrafterMatches(IReadOnlyList<string> values, string crafter)
        {
            // An unreadable source cannot satisfy, or be flattened into, an object exclusion.
            if (crafter == Unreadable) return false;
            // "by:42" matches crafter "42", and "not-by:42" matches any other ID. The comparison
            // uses the parsed number's text, so "by:+42" also matches "42".
            foreach (var value in values) if (TryParseCrafter(value, out bool by, out long player, out _) && by == (crafter == player.ToString(CultureInfo.InvariantCulture))) return true;
            return false;
        }
        /// <summary>
        /// Gives one "unreadable" row for each instance dimension that applies to the item. Such
        /// rows count as present but never equal a rule value, so every non-empty instance filter
        /// fails, even one that lists "unknown".
        /// </summary>
        public static IReadOnlyList<FacetEvidence> UnreadableInstance(ClassificationResult item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var list = new List<FacetEvidence>(InstanceDimensions.Count);
            foreach (var dimension in InstanceDimensions) if (IsInstanceDimension(item, dimension)) list.Add(UnreadableRow(dimension));
            return list.AsReadOnly();
        }
        public static FacetEvidence UnreadableRow(string dimension)
        {
            return new FacetEvidence(dimension, Unreadable, "instance", "Could not be read now.");
        }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// These fixed vocabularies are what Values returns for the closed dimensions.
        /// </summary>
        public static IReadOnlyList<string> Rarities { get; } = Array.AsReadOnly(new[] { "magic", "rare", "epic", "legendary", "mythic", "ancient" });
        public static IReadOnlyList<string> Uses { get; } = Array.AsReadOnly(new[] { "crafting", "building", "fuel", "processing", "food", "brewing", "farming", "feed", "equipment" });
        public static IReadOnlyList<string> FoodStats { get; } = Array.AsReadOnly(new[] { "health", "stamina", "eitr", "balanced" });
        public static IReadOnlyList<string> YesNo { get; } = Array.AsReadOnly(new[] { "yes", "no" });
    }
}
