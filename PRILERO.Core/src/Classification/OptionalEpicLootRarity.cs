/*
 * Holds the current set of declared rarity names and values and turns loot-mod data into rarity
 * evidence for filters. A declaration is validated and then published as one immutable object, so
 * every reader copies the reference once and sees names, values and lowercased filter values that
 * agree. Instance data is read from one custom-data key, capped in size and parsed by the nested
 * scanner, which keeps only the Rarity member; the stored integer or name is then mapped to its
 * lowercased filter value. Crafting materials get their rarity from the catalog's ammoType field
 * instead, and MaterialFacts wraps those answers in coverage facts.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification
{
    /// <summary>Declared rarity input plus exact EpicLoot definition and instance rules.</summary>
    public static class OptionalEpicLootRarity
    {
        /// <summary>
        /// Wraps the names array of the declaration current at the time of the call, so a later
        /// Declare swaps in a new object and leaves a list already handed out unchanged.
        /// </summary>
        public static IReadOnlyList<string> RarityNames { get { return System.Array.AsReadOnly(declared.Names); } }
        /// <summary>Lowercased filter values in declared value order.</summary>
        public static IReadOnlyList<string> FilterValues { get { return declared.FilterValues; } }
        public const string Adapter = "epicloot";
        public const string AdapterVersion = "prilero-epicloot-rarity-1";
        public const string PluginGuid = "randyknapp.mods.epicloot";
        public const string VerifiedVersion = "0.14.13";
        /// <summary>
        /// Custom-data key whose payload ReadInstanceForFilters and InstanceRarityIndex parse; it
        /// is built from PluginGuid, so the two always agree.
        /// </summary>
        public const string InstanceDataKey = PluginGuid + "#EpicLoot.MagicItemComponent";
        const string InstanceSource = "epicloot-instance:" + AdapterVersion;
        /// <summary>
        /// Payloads longer than this many characters are reported unreadable without being scanned,
        /// which bounds parsing cost.
        /// </summary>
        public const int MaximumInstancePayload = 65536;
        /// <summary>
        /// Upper bound on the number of declared rarities, and also on the length of each rarity
        /// name in Validate.
        /// </summary>
        public const int MaximumRarities = 64;
        static readonly IReadOnlyList<string> knownRarityNames = new[]
        {
            "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient"
        }.ToList().AsReadOnly();
        public static IReadOnlyList<string> KnownRarityNames { get { return knownRarityNames; } }
        /// <summary>
        /// Starts as the six known names mapped to values 0 to 5 in order, so lookups work before
        /// any Declare; volatile so a replacement published on one thread is seen by readers on
        /// another.
        /// </summary>
        static volatile Declaration declared = new Declaration(
            knownRarityNames.ToArray(), Enumerable.Range(0, 6).ToArray());
        /// <summary>
        /// Immutable once built; the three arrays share one index, so entry i of Values, Names and
        /// FilterValues describes the same rarity.
        /// </summary>
        sealed class Declaration
        {
            internal readonly string[] Names;
            internal readonly int[] Values;
            internal readonly IReadOnlyList<string> FilterValues;
            internal Declaration(string[] names, int[] values)
            {
                Names = names; Values = values;
                FilterValues = System.Array.AsReadOnly(names.Select(x => x.ToLowerInvariant()).ToArray());
            }
        }
        /// <summary>Validates and atomically declares rarity names from the item definition's enum values.</summary>
        public static void Declare(IEnumerable<KeyValuePair<int, string>> rarities)
        {
            // A failed validation throws before the assignment, so the previous declaration stays
            // in place.
            declared = Validate(rarities);
        }
        /// <summary>Validates machine names without publishing them as runtime rarity parsers.</summary>
        public static void Validate(IEnumerable<KeyValuePair<int, string>> rarities, out IReadOnlyList<string> names)
        {
            // Runs the same checks as Declare but never assigns declared, so parsing keeps using
            // the current set.
            var declaration = Validate(rarities);
            names = System.Array.AsReadOnly(declaration.Names);
        }
        static Declaration Validate(IEnumerable<KeyValuePair<int, string>> rarities)
        {
            if (rarities == null) throw new System.ArgumentNullException("rarities");
            // Takes at most one more than the limit, so a huge sequence is never read in full and
            // an oversized one is still detected. Sorting by value fixes the order used by
            // FilterValues. Example: (3, Epic) and (0, Magic) become Names [Magic, Epic] and
            // Values [0, 3].
            var ordered = rarities.Take(MaximumRarities + 1).OrderBy(x => x.Key).ToList();
            if (ordered.Count == 0 || ordered.Count > MaximumRarities)
                throw new System.ArgumentException("Unsupported number of rarities.");
            if (ordered.Select(x => x.Key).Distinct().Count() != ordered.Count)
                throw new System.ArgumentException("Duplicate rarity value.");
            // Names must start with a letter and contain only ASCII letters, digits and
            // underscores, up to MaximumRarities characters; char.IsLetter would admit non-ASCII
            // letters, but the character test that follows rejects them.
            foreach (var (_, name) in ordered)
                if (string.IsNullOrEmpty(name) || name.Length > MaximumRarities ||
                    !char.IsLetter(name[0]) || name.Any(c => !((c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')))
                    throw new System.ArgumentException("Unsupported rarity name.");
            // Uniqueness is case-insensitive, which keeps the lowercased filter values distinct,
            // so Epic and EPIC cannot both be declared.
            if (ordered.Select(x => x.Value).Distinct(System.StringComparer.OrdinalIgnoreCase).Count() != ordered.Count)
                throw new System.ArgumentException("Duplicate rarity name.");
            return new Declaration(ordered.Select(x => x.Value).ToArray(), ordered.Select(x => x.Key).ToArray());
        }
        /// <summary>
        /// Linear search by numeric value; the long parameter lets a scanned 64-bit integer be
        /// compared without narrowing, and a value outside int range finds nothing.
        /// </summary>
        static int IndexOfValue(Declaration current, long value)
        {
            for (int i = 0; i < current.Values.Length; i++)
                if (current.Values[i] == value) return i;
            return -1;
        }

        /// <summary>
        /// Ordinal, case-sensitive search: a stored "epic" does not match a declared "Epic".
        /// </summary>
        static int IndexOf(Declaration current, string name)
        {
            for (int i = 0; i < current.Names.Length; i++)
                if (current.Names[i] == name) return i;
            return -1;
        }

        /// <summary>Reads only the bounded saved rarity value from the standard EpicLoot component.</summary>
        public static IReadOnlyList<FacetEvidence> ReadInstance(OptionalCapability capability, ClassificationResult item,
            IReadOnlyDictionary<string, string> customData)
        {
            if (capability == null || item == null) throw new System.ArgumentNullException("item");
            // Unlike ReadInstanceForFilters, a foreign or unsupported capability yields no rows
            // here, not an exception or an unreadable row.
            if (capability.Adapter != Adapter || !capability.Supported || !item.InstanceRarity)
                return new FacetEvidence[0];
            var values = ReadInstanceForFilters(capability, item, customData);
            // A lone unreadable row from the filter reader is dropped, so this method returns
            // either one real rarity row or nothing.
            if (values.Count == 1 && values[0].Value == "unreadable") return new FacetEvidence[0];
            return values;
        }

        /// <summary>Reads the EpicLoot filter row without erasing a clean destructed absence.</summary>
        public static IReadOnlyList<FacetEvidence> ReadInstanceForFilters(OptionalCapability capability,
            ClassificationResult item, IReadOnlyDictionary<string, string> customData)
        {
            if (capability == null || item == null) throw new System.ArgumentNullException("item");
            if (capability.Adapter != Adapter) throw new System.ArgumentException("EpicLoot capability required.");
            // A missing capability or an item without instance rarity gives no row. A capability
            // that is present but unsupported gives an unreadable row, which keeps it distinct
            // from absence.
            if (!item.InstanceRarity || capability.State == OptionalCapabilityState.Absent) return new FacetEvidence[0];
            if (!capability.Supported) return new[] { ClassificationFilters.UnreadableRow("rarity") };
            string value;
            // Absent, null or empty data counts as a clean absence and yields no row.
            if (customData == null || !customData.TryGetValue(InstanceDataKey, out value) || value == null || value.Length == 0)
                return new FacetEvidence[0];
            if (value.Length > MaximumInstancePayload) return new[] { ClassificationFilters.UnreadableRow("rarity") };
            // After a successful scan, members is null only when the whole payload is JSON null,
            // which is also treated as absence. A parse failure, a missing Rarity member or an
            // undeclared value gives the unreadable row.
            bool ok = new JsonScan(value).TopLevel(out var members);
            if (ok && members == null) return new FacetEvidence[0];
            string rarity = ok ? StoredRarity(members) : null;
            return rarity == null ? new[] { ClassificationFilters.UnreadableRow("rarity") } :
                (new[] { new FacetEvidence("rarity", rarity, InstanceSource,
                    "EpicLoot MagicItem rarity on this item instance") });
        }

        /// <summary>Finds one equal declared rarity value or name without subset defaults.</summary>
        static string StoredRarity(Dictionary<string, JsonMember> members)
        {
            // Reads the declaration once, so the index and the filter value come from the same set
            // even if Declare runs concurrently.
            var current = declared;
            JsonMember rarity;
            if (!members.TryGetValue("Rarity", out rarity)) return null;
            // Integers match declared values and strings match declared names; booleans, nulls,
            // containers and non-integer numbers give -1. Example with the default declaration:
            // Rarity 2 and Rarity "Epic" both give index 2, returned as "epic".
            var index = rarity.Kind == JsonKind.Integer ? IndexOfValue(current, rarity.Integer) :
                rarity.Kind == JsonKind.String ? IndexOf(current, rarity.Text) : -1;
            return index < 0 ? null : current.FilterValues[index];
        }

        /// <summary>Index of the declared rarity stored in an instance payload, or -1.</summary>
        internal static int InstanceRarityIndex(string payload)
        {
            Dictionary<string, JsonMember> members;
            // Returns -1 both for an unparsable payload and for a JSON null root, so callers
            // cannot tell the two apart.
            if (!new JsonScan(payload).TopLevel(out members)) return -1;
            return members == null ? -1 : StoredRarityIndex(members);
        }

        /// <summary>Index of the declared rarity value or name in the scanned members, or -1.</summary>
        internal static int StoredRarityIndex(Dictionary<string, JsonMember> members)
        {
            JsonMember rarity;
            if (!members.TryGetValue("Rarity", out rarity)) return -1;
            var current = declared;
            if (rarity.Kind == JsonKind.Integer) return IndexOfValue(current, rarity.Integer);
            return rarity.Kind == JsonKind.String ? IndexOf(current, rarity.Text) : -1;
        }

        /// <summary>Publishes only names belonging to a satisfied declared matrix.</summary>
        public static string MaterialRarity(CatalogFact item)
        {
            if (item == null) throw new System.ArgumentNullException("item");
            if (item.Kind != CatalogFactKind.Item || item.Value("type") != "Material") return null;
            // ammoType must split into exactly two '|' parts: a declared rarity name in exact case
            // and a suffix ending in MagicCraftingMaterial or Runestone. Example: "Rare|Runestone"
            // gives "rare", while "Rare|ShardStone" or a three-part value gives null.
            var ammo = item.Value("ammoType").Split('|');
            if (ammo.Length != 2 || (!ammo[1].EndsWith("MagicCraftingMaterial", System.StringComparison.Ordinal) &&
                !ammo[1].EndsWith("Runestone", System.StringComparison.Ordinal))) return null;
            var current = declared;
            var index = IndexOf(current, ammo[0]);
            return index < 0 ? null : current.FilterValues[index];
        }

        /// <summary>
        /// Builds definition-level rarity facts for every catalog material: a leading capability
        /// coverage fact, one facet fact per material whose rarity resolves, and a trailing gaps
        /// fact that counts skipped items.
        /// </summary>
        public static IReadOnlyList<LoadedSourceFact> MaterialFacts(CatalogSnapshot catalog, OptionalCapability capability,
            CancellationToken cancellation = default(CancellationToken))
        {
            if (catalog == null || capability == null) throw new System.ArgumentNullException("catalog");
            if (capability.Adapter != Adapter) throw new System.ArgumentException("EpicLoot capability required.");
            var results = new List<LoadedSourceFact> {
                OptionalDefinitionEvidence.Coverage(Adapter, "capability", capability.Witness + $"; rarity={AdapterVersion}; equipment rarity is instance-only") };
            // An unsupported capability still reports its coverage fact, but no rarity facts and
            // no gaps fact.
            if (!capability.Supported) return results.AsReadOnly();
            int oversized = 0;
            foreach (var item in catalog.Items.Values)
            {
                // Checked once per item, so a long catalog scan can be abandoned between items.
                cancellation.ThrowIfCancellationRequested();
                var rarity = MaterialRarity(item);
                if (rarity == null) continue;
                var subject = "EpicLoot crafting material definition: " + item.Value("ammoType");
                var id = "optional:epicloot:rarity:" + item.Identity;
                // Items whose id or subject is rejected by OptionalDefinitionEvidence.Scalar are
                // counted as oversized instead of emitted, and the total appears in the gaps fact.
                if (!OptionalDefinitionEvidence.Scalar(id) || !OptionalDefinitionEvidence.Scalar(subject)) {
                    oversized++;
                    continue;
                }
                results.Add(new LoadedSourceFact(LoadedSourceFactKind.OwnerUse,
                    id, item.Identity, "", subject, "rarity", rarity, 1, true));
            }
            results.Add(OptionalDefinitionEvidence.Coverage(Adapter, "gaps", "oversized=" + oversized.ToString(CultureInfo.InvariantCulture) +
                "; shard stones and unsupported tags remain Unknown"));
            return results.AsReadOnly();
        }

        /// <summary>
        /// Other covers nulls, containers, non-integer or out-of-range numbers and uncaptured
        /// booleans, none of which can match a rarity.
        /// </summary>
        internal enum JsonKind { Other, Integer, String, Boolean }

        /// <summary>
        /// Integer holds the number for Integer and 1 or 0 for Boolean; Text holds a string only
        /// when the member was captured.
        /// </summary>
        internal readonly struct JsonMember
        {
            internal JsonKind Kind { get; }
            internal long Integer { get; }
            internal string Text { get; }
            internal JsonMember(JsonKind kind, long integer, string text) { Kind = kind; Integer = integer; Text = text; }
        }

        /// <summary>Small bounded RFC 8259 acceptor for an authority-owned scalar carrier.</summary>
        internal sealed class JsonScan
        {
            /// <summary>
            /// Nesting limit: a member value of the root object is depth 1 and each nested
            /// container adds one, so deeper payloads fail to parse.
            /// </summary>
            const int MaximumDepth = 32;
            /// <summary>
            /// In identification mode IsUnidentified is captured as well as Rarity. position is the
            /// single cursor shared by every helper, so each instance parses exactly one payload.
            /// </summary>
            readonly string text; readonly bool identification; int position;
            internal JsonScan(string text, bool identification = false) { this.text = text; this.identification = identification; }

            /// <summary>EpicLoot can serialize any Nullable root as true JSON null.</summary>
            internal bool TopLevel(out Dictionary<string, JsonMember> members)
            {
                members = null;
                try
                {
                    Space();
                    // A JSON null root succeeds with members left null; any non-space text after
                    // it makes the scan fail.
                    if (Literal("null")) { Space(); return position == text.Length; }
                    if (!Peek('{')) return false;
                    members = new Dictionary<string, JsonMember>(System.StringComparer.Ordinal);
                    var comparer = System.StringComparer.OrdinalIgnoreCase;
                    var names = new HashSet<string>(comparer);
                    position++; Space();
                    if (!Peek('}')) for (;;)
                    {
                        var name = String(); Space(); Expect(':'); Space();
                        // Duplicate member names, compared case-insensitively, reject the whole
                        // payload, so two spellings of Rarity can never disagree.
                        if (!names.Add(name)) return false;
                        bool claimed = comparer.Equals(name, "Rarity") ||
                            (identification && comparer.Equals(name, "IsUnidentified"));
                        // A claimed name in the wrong case, such as "rarity", rejects the payload
                        // rather than being ignored, so stored members always use the exact-case
                        // keys that lookups expect.
                        if (claimed && name != "Rarity" && name != "IsUnidentified") return false;
                        // Unclaimed members are still fully validated, but their strings and
                        // booleans are discarded.
                        var value = Value(1, claimed);
                        if (claimed) members.Add(name, value);
                        Space();
                        if (!Peek(',')) break;
                        position++; Space();
                    }
                    Expect('}'); Space();
                    // Anything other than whitespace after the closing brace makes the payload
                    // invalid.
                    return position == text.Length;
                }
                catch (System.FormatException) { members = null; return false; }
            }
            JsonMember Value(int depth, bool capture)
            {
                // Depth and end-of-text checks come first, so the indexing below stays in range.
                if (depth > MaximumDepth || position >= text.Length) throw new System.FormatException();
                var c = text[position];
                if (c == '"') { var value = String(); return new JsonMember(JsonKind.String, 0, capture ? value : ""); }
                // Containers are skipped and never stored, so a Rarity held in an object or array
                // reads as Other.
                if (c == '{' || c == '[') { Container(depth); return default(JsonMember); }
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                if (Literal("true")) return capture ? new JsonMember(JsonKind.Boolean, 1, "") : default(JsonMember);
                if (Literal("false")) return capture ? new JsonMember(JsonKind.Boolean, 0, "") : default(JsonMember);
                if (Literal("null")) return default(JsonMember);
                throw new System.FormatException();
            }
            void Container(int depth)
            {
                var close = text[position] == '{' ? '}' : ']'; bool isObject = close == '}';
                position++; Space();
                if (Peek(close)) { position++; return; }
                for (;;)
                {
                    if (isObject) { String(); Space(); Expect(':'); Space(); }
                    Value(depth + 1, false); Space();
                    if (!Peek(',')) break; position++; Space();
                }
                Expect(close);
            }
            JsonMember Number()
            {
                // Follows JSON number grammar: an optional minus, then a single 0 or digits not
                // starting with 0, then an optional fraction and exponent. For a leading zero such
                // as 01, scanning stops after the 0, and the stray 1 then fails the caller's comma
                // or brace check.
                int start = position;
                if (Peek('-')) position++;
                if (Peek('0')) position++;
                else if (Digit()) while (Digit());
                else throw new System.FormatException();
                bool integer = true;
                if (Peek('.')) { integer = false; position++; if (!Digit()) throw new System.FormatException(); while (Digit()); }
                if (Peek('e') || Peek('E')) { integer = false; position++; if (Peek('+') || Peek('-')) position++;
                    if (!Digit()) throw new System.FormatException(); while (Digit()); }
                long value;
                // Only plain integers that fit in long become Integer; 2.0, 1e3 and values beyond
                // long range become Other.
                return integer && long.TryParse(text.Substring(start, position - start), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ?
                    new JsonMember(JsonKind.Integer, value, "") : default(JsonMember);
            }
            string String()
            {
                Expect('"'); var builder = new StringBuilder();
                while (true)
                {
                    if (position >= text.Length) throw new System.FormatException();
                    var c = text[position++];
                    if (c == '"') return builder.ToString();
                    // Raw control characters below 0x20 are rejected inside strings.
                    if (c < 0x20) throw new System.FormatException();
                    if (c != '\\') { builder.Append(c); continue; }
                    if (position >= text.Length) throw new System.FormatException();
                    switch (text[position++])
                    {
                        case '"': builder.Append('"'); break; case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break; case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break; case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break; case 't': builder.Append('\t'); break;
                        case 'u':
                            int code;
                            // Exactly four hex digits are required, and each escape appends one
                            // UTF-16 char.
                            if (position + 4 > text.Length || !int.TryParse(text.Substring(position, 4), NumberStyles.AllowHexSpecifier,
                                CultureInfo.InvariantCulture, out code)) throw new System.FormatException();
                            builder.Append((char)code); position += 4; break;
                        default: throw new System.FormatException();
                    }
                }
            }
            bool Digit() { if (position < text.Length && text[position] >= '0' && text[position] <= '9') { position++; return true; } return false; }
            /// <summary>
            /// Ordinal prefix test at the cursor that advances past the word only on a match; near
            /// the end of the text the shorter remainder never matches.
            /// </summary>
            bool Literal(string word) { if (string.CompareOrdinal(text, position, word, 0, word.Length) != 0) return false; position += word.Length; return true; }
            bool Peek(char c) { return position < text.Length && text[position] == c; }
            void Expect(char c) { if (!Peek(c)) throw new System.FormatException(); position++; }
            /// <summary>
            /// Only the four JSON whitespace characters are skipped.
            /// </summary>
            void Space() { while (position < text.Length && (text[position] == ' ' || text[position] == '\t' ||
                text[position] == '\n' || text[position] == '\r')) position++; }
        }
    }
}
