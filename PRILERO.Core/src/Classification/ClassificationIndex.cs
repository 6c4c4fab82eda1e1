/*
 * Builds one classification result for each catalog item the profile scope does not exclude. Build
 * groups the loaded evidence by prefab and computes once which items enabled recipes consume; then
 * a single Builder classifies each item in turn. For each item it adds categories from the item's
 * own facts, catalog facets, the evidence memberships and facets, and then the one policy override
 * the rule set selects, before choosing a primary and closing memberships over the taxonomy. Every
 * step spends from one shared ClassificationWork budget. The finished results, the skipped notes
 * and the input fingerprints are hashed with the salt into Fingerprint.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

/// <summary>
/// The classifier: one result for every profiled catalog item, from the item's own facts, the
/// loaded evidence and the policy override that selects it, closed over the taxonomy. An item
/// nothing places goes to misc.
/// </summary>
public sealed class ClassificationIndex
{
    /// <summary>
    /// Written first into the fingerprint, so results hashed under a different version string never
    /// share a fingerprint.
    /// </summary>
    public const string Version = "prilero-classifier-12";
    /// <summary>At most this many skipped rows are listed; one more line counts the rest.</summary>
    public const int MaximumSkipped = 64;
    /// <summary>
    /// Source labels stamped on memberships and facets that come from the item's own facts or from
    /// the misc catch-all.
    /// </summary>
    const string CatalogSource = "catalog", FallbackSource = "fallback";
    /// <summary>Primary choice: policy rows win, then the item's own kind, then loaded evidence.</summary>
    const int PolicyWeight = 4, KindWeight = 3, EvidenceWeight = 2, FeastWeight = 1, BroadWeight = 0;

    public ClassificationTaxonomy Taxonomy { get; }
    public IReadOnlyDictionary<string, ClassificationResult> Items { get; }
    public string Fingerprint { get; }
    /// <summary>Evidence rows and edits left out, each "prefab: what and why".</summary>
    public IReadOnlyList<string> Skipped { get; }

    ClassificationIndex(ClassificationTaxonomy taxonomy, SortedDictionary<string, ClassificationResult> items,
        string fingerprint, List<string> skipped)
    {
        Taxonomy = taxonomy; Fingerprint = fingerprint; Skipped = skipped.AsReadOnly();
        Items = new ReadOnlyDictionary<string, ClassificationResult>(items);
    }

    /// <summary>
    /// Items excluded by <paramref name="scope"/> get no result; without a scope it is derived from
    /// the catalog alone. Throws when the work bound is spent, so no partial index exists.
    /// </summary>
    internal static ClassificationIndex Build(CatalogSnapshot catalog, ClassificationRuleSet rules,
        IReadOnlyList<ItemClassificationEvidence> evidence, string salt, int maxWork,
        CancellationToken cancellation, ItemProfileScope scope)
    {
        if (catalog == null || rules == null) throw new ArgumentNullException(nameof(catalog));
        ClassificationValidation.Text(salt, 128);
        // One budget shared by evidence grouping, CraftingInputs and every Builder step; when it
        // runs out, the throw aborts the whole build.
        var work = new ClassificationWork(maxWork, cancellation);
        // A scope passed in must have been built from this same catalog, or the build is refused.
        scope ??= ItemProfileScope.Build(catalog, null, cancellation);
        if (scope.CatalogFingerprint != catalog.Fingerprint)
            throw new InvalidDataException("Profile scope is bound to different loaded facts.");
        // Evidence is grouped per prefab in input order; rows for prefabs that are excluded or not
        // in the catalog are never read.
        var given = new Dictionary<string, List<ItemClassificationEvidence>>(StringComparer.Ordinal);
        foreach (var row in evidence ?? Array.Empty<ItemClassificationEvidence>())
        {
            work.Spend();
            if (row == null) throw new ArgumentException("Null classification evidence.");
            if (!given.TryGetValue(row.Prefab, out var list)) given.Add(row.Prefab, list = new());
            list.Add(row);
        }
        var build = new Builder(rules, work, CraftingInputs(catalog, work));
        var items = new SortedDictionary<string, ClassificationResult>(StringComparer.Ordinal);
        // catalog.Items is ordered by ordinal key, so results and skipped notes appear in prefab
        // order.
        foreach (var item in catalog.Items.Values)
        {
            work.Spend();
            if (scope.Excluded.ContainsKey(item.Identity)) continue;
            items.Add(item.Identity, build.Classify(item,
                given.TryGetValue(item.Identity, out var rows) ? rows : new List<ItemClassificationEvidence>()));
        }
        var skipped = build.Skipped;
        // With 70 skipped notes, the first 64 are kept and "6 more rows" is appended, giving 65
        // lines.
        if (skipped.Count > MaximumSkipped)
        {
            var more = skipped.Count - MaximumSkipped;
            skipped.RemoveRange(MaximumSkipped, more);
            skipped.Add(more.ToString(CultureInfo.InvariantCulture) + " more rows");
        }
        // The hash covers every result field plus the capped skipped list, so identical inputs and
        // salt always reproduce the same fingerprint; a missing override is written as an empty
        // string.
        var fingerprint = ClassificationValidation.Hash(writer =>
        {
            writer.Write(Version); writer.Write(salt); writer.Write(catalog.Fingerprint);
            writer.Write(rules.Fingerprint); writer.Write(scope.Fingerprint); writer.Write(items.Count);
            foreach (var result in items.Values)
            {
                // Hashing spends no work, so only cancellation is checked here.
                cancellation.ThrowIfCancellationRequested();
                writer.Write(result.Prefab); writer.Write(result.Primary); writer.Write(result.Quest);
                writer.Write(result.HasIcon); writer.Write(result.CatalogOnly); writer.Write(result.InstanceRarity);
                writer.Write(result.SelectedOverride ?? "");
                writer.Write(result.Memberships.Count);
                foreach (var row in result.Memberships) { writer.Write(row.Category); writer.Write(row.Source); writer.Write(row.Reason); }
                writer.Write(result.Facets.Count);
                foreach (var row in result.Facets) { writer.Write(row.Dimension); writer.Write(row.Value); writer.Write(row.Source); writer.Write(row.Reason); }
            }
            writer.Write(skipped.Count); foreach (var line in skipped) writer.Write(line);
        });
        return new ClassificationIndex(rules.Taxonomy, items, fingerprint, skipped);
    }

    /// <summary>Equipment types, whose rarity EpicLoot keeps on each item rather than on the definition.</summary>
    public static bool IsInstanceRarityType(string itemType) => itemType is "OneHandedWeapon" or "TwoHandedWeapon"
        or "TwoHandedWeaponLeft" or "Bow" or "Attach_Atgeir" or "Shield" or "Helmet" or "Chest" or "Legs"
        or "Hands" or "Shoulder" or "Utility" or "Trinket" or "Tool" or "Torch";

    /// <summary>Items that enabled recipes ask for, as ingredient or upgrade material.</summary>
    static HashSet<string> CraftingInputs(CatalogSnapshot catalog, ClassificationWork work)
    {
        // Only recipes whose "enabled" value is exactly "True" count.
        var enabled = new HashSet<string>(catalog.Recipes.Where(x => x.Value("enabled") == "True")
            .Select(x => x.Identity), StringComparer.Ordinal);
        var inputs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fact in catalog.Facts)
        {
            work.Spend();
            // A requirement counts when its recipe is enabled and it asks for a positive amount or
            // upgrade amount; missing numbers read as 0.
            if (fact.Kind == CatalogFactKind.Requirement && enabled.Contains(fact.Value("recipe")) &&
                (Number(fact, "amount") > 0 || Number(fact, "upgradeAmount") > 0))
                inputs.Add(fact.Value("input"));
        }
        return inputs;
    }

    /// <summary>
    /// Per-item state (members, facets, prefab) is reset by each Classify call, while Skipped
    /// accumulates across all items.
    /// </summary>
    sealed class Builder(ClassificationRuleSet rules, ClassificationWork work, HashSet<string> crafting)
    {
        readonly ClassificationTaxonomy taxonomy = rules.Taxonomy;
        internal readonly List<string> Skipped = new();
        List<(MembershipEvidence Row, int Weight)> members;
        List<FacetEvidence> facets;
        string prefab;

        internal ClassificationResult Classify(CatalogFact item, List<ItemClassificationEvidence> evidence)
        {
            prefab = item.Identity; members = new(); facets = new();
            var type = item.Value("type");
            var instanceRarity = IsInstanceRarityType(type);
            // Kind categories weigh 3, except broad ones such as materials or food, which weigh 0
            // so that any loaded evidence outranks them.
            foreach (var (category, reason) in Kinds(item))
                Member(category, CatalogSource, reason, Broad(category) ? BroadWeight : KindWeight);
            CatalogFacets(item, instanceRarity);
            foreach (var row in evidence)
            {
                foreach (var membership in row.Memberships)
                    if (CategoryClosure.IsDerived(membership)) Skip("derived membership " + membership.Category + " from " + membership.Source);
                    else Member(membership.Category, membership.Source, membership.Reason,
                        LoadedItemSemantics.FeastIngredient(membership) ? FeastWeight : EvidenceWeight);
                foreach (var facet in row.Facets) Facet(facet, instanceRarity);
            }
            // At most one override applies; it runs after all evidence, so its Replace or Clear
            // can discard what came before.
            var selected = rules.Select(prefab, work);
            if (selected != null) Apply(selected, instanceRarity);
            // The catch-all is added only when nothing else survived, including after an override
            // cleared the list.
            if (members.Count == 0) Member("misc", FallbackSource, "No other category fits; Misc catch-all.", BroadWeight);
            // The override's Primary wins only if that category is still a member; otherwise the
            // highest weight wins, then the greater taxonomy depth, then ordinal name. For a
            // material in KnownMaterials (weight 3) with evidence placing it in a non-broad
            // category (weight 2), the known material category is primary.
            var primary = selected?.Primary is { } chosen && members.Any(x => x.Row.Category == chosen) ? chosen
                : members.OrderByDescending(x => x.Weight).ThenByDescending(x => taxonomy.DepthOf(x.Row.Category))
                    .ThenBy(x => x.Row.Category, StringComparer.Ordinal).First().Row.Category;
            bool.TryParse(item.Value("quest"), out var quest);
            bool.TryParse(item.Value("hasIcon"), out var icon);
            // Customization items are marked catalog-only, and the selected override is recorded
            // as "Match:Selector".
            return new ClassificationResult(prefab, primary, quest, icon, type == "Customization", instanceRarity,
                selected == null ? null : selected.Match + ":" + selected.Selector,
                CategoryClosure.Apply(members.Select(x => x.Row).ToArray(), taxonomy), facets);
        }

        void Member(string category, string source, string reason, int weight)
        {
            work.Spend();
            // A category not in the taxonomy is dropped with a skipped note instead of failing the
            // item.
            if (!taxonomy.Categories.ContainsKey(category)) { Skip("category " + category + " from " + source + " (not in the taxonomy)"); return; }
            members.Add((new MembershipEvidence(category, source, reason), weight));
        }

        void Facet(FacetEvidence facet, bool instanceRarity)
        {
            work.Spend();
            // Equipment rarity and item condition are read from each item when it is used.
            if ((facet.Dimension == "rarity" && instanceRarity) || facet.Dimension is "upgraded" or "damaged" or "upgradable" or "quality" or "crafter")
                Skip(facet.Dimension + " facet from " + facet.Source + " (read from each item instead)");
            else facets.Add(facet);
        }

        /// <summary>
        /// Replace and Clear set the memberships; Add and Remove edit them. Removing a category
        /// removes its subcategories too, so the closure cannot bring it back.
        /// </summary>
        void Apply(ClassificationOverride row, bool instanceRarity)
        {
            var source = "policy:" + row.Match + ":" + row.Selector;
            // Replace and Clear empty the list; Remove deletes both Memberships and Removals; Add
            // and the rest delete only Removals.
            if (row.Operation is OverrideOperation.Replace or OverrideOperation.Clear) members.Clear();
            else Remove(row.Operation == OverrideOperation.Remove ? row.Memberships.Concat(row.Removals) : row.Removals);
            // Every operation except Remove then adds the row's Memberships at PolicyWeight, the
            // top weight.
            if (row.Operation != OverrideOperation.Remove)
                foreach (var id in row.Memberships)
                    Member(id, source, row.Operation == OverrideOperation.Add ? "The category policy adds this category." : "The category policy sets this category.", PolicyWeight);
            foreach (var edit in row.Facets)
            {
                work.Spend();
                // For each facet edit, Remove drops only the listed values, Add appends to the
                // dimension, and any other operation first clears the dimension and then adds the
                // values.
                if (edit.Dimension == "rarity" && instanceRarity) { Skip("policy rarity edit (read from each item instead)"); continue; }
                if (edit.Operation == OverrideOperation.Remove) { facets.RemoveAll(x => x.Dimension == edit.Dimension && edit.Values.Contains(x.Value)); continue; }
                if (edit.Operation != OverrideOperation.Add) facets.RemoveAll(x => x.Dimension == edit.Dimension);
                foreach (var value in edit.Values) facets.Add(new FacetEvidence(edit.Dimension, value, source, "The category policy sets this value."));
            }
        }

        void Remove(IEnumerable<string> categories)
        {
            // Deletes the category and everything beneath it: removing "weapons" also removes
            // "weapons.swords".
            foreach (var id in categories) { work.Spend(); members.RemoveAll(x => taxonomy.IsAncestorOrSelf(id, x.Row.Category)); }
        }

        void CatalogFacets(CatalogFact item, bool equipment)
        {
            // Only exact "True" or "False" produce a facet; any other value adds none.
            var teleportable = item.Value("teleportable");
            if (teleportable is "True" or "False") Add("teleportable", teleportable == "True" ? "yes" : "no", "Teleportable: " + teleportable + ".");
            if (Edible(item)) { Add("food-stat", FoodStat(item), "Food values of the item."); Add("usage", "food", "The item can be eaten."); }
            if (equipment) Add("usage", "equipment", "The item can be equipped.");
            // Uses the set CraftingInputs built from enabled recipe requirements.
            if (crafting.Contains(item.Identity)) Add("usage", "crafting", "An enabled recipe asks for the item.");
            void Add(string dimension, string value, string reason) => facets.Add(new FacetEvidence(dimension, value, CatalogSource, reason));
        }

        /// <summary>
        /// Every note is prefixed with the prefab being classified.
        /// </summary>
        void Skip(string what) => Skipped.Add(prefab + ": " + what);
    }

    /// <summary>The categories the item's own facts give: its kind by type, skill and ammo, and quest.</summary>
    static IEnumerable<(string Category, string Reason)> Kinds(CatalogFact item)
    {
        // Case order matters: weapons map by skill, ammo by lowercase ammoType text, and the
        // Edible guard catches edible consumables, materials, misc and fish before their plain
        // cases. Quest items also get special.quest in addition to their kind.
        var type = item.Value("type");
        var why = "Item type " + type + ".";
        switch (type)
        {
            case "OneHandedWeapon" or "TwoHandedWeapon" or "TwoHandedWeaponLeft" or "Bow" or "Attach_Atgeir":
                yield return (Weapon(item), "Weapon using the " + item.Value("skill") + " skill."); break;
            case "Shield": yield return ("weapons.shields", why); break;
            case "Helmet": yield return ("armor.helmets", why); break;
            case "Chest": yield return ("armor.chest", why); break;
            case "Legs": yield return ("armor.legs", why); break;
            case "Shoulder": yield return ("armor.capes", why); break;
            case "Hands": yield return ("armor", why); break;
            case "Utility": yield return ("equipment.utility", why); break;
            case "Trinket": yield return ("equipment.trinkets", why); break;
            case "Torch": yield return ("equipment.torches", why); break;
            case "Tool": yield return ("equipment.tools", why); break;
            case "Trophy": yield return ("trophies", why); break;
            case "Ammo" or "AmmoNonEquipable":
                var ammo = item.Value("ammoType").ToLowerInvariant();
                yield return (ammo.Contains("arrow") ? "ammunition.arrows" : ammo.Contains("bolt") ? "ammunition.bolts" : "ammunition",
                    "Ammunition of type " + item.Value("ammoType") + "."); break;
            case "Consumable" or "Material" or "Misc" or "Fish" when Edible(item):
                yield return ("food." + FoodStat(item), "Food with these values."); break;
            case "Consumable":
                // A consumable with a non-empty consume effect is a mead; otherwise it falls to
                // the broad food category.
                yield return item.Value("consumeEffect").Length != 0 ? ("meads", "Consumed for its effect.") : ("food", why); break;
            case "Fish": yield return ("fish", why); break;
            case "Material" or "Misc":
                // Only Material consults KnownMaterials; Misc or unknown materials with a positive
                // trade value become valuables.
                if (type == "Material" && KnownMaterials.TryGetValue(item.Identity, out var known)) yield return (known, "Base-game material.");
                else if (Number(item, "value") > 0) yield return ("valuables", "Traders buy it.");
                else yield return (type == "Material" ? "materials" : "misc", why);
                break;
            default: yield return ("misc", why); break;
        }
        if (item.Value("quest") == "True") yield return ("special.quest", "Quest item.");
    }

    /// <summary>By skill; a thrown weapon that is used up is a throwable whatever its skill.</summary>
    static string Weapon(CatalogFact item)
    {
        // A weapon used up by either attack and not recovered by that attack is a throwable,
        // whatever its skill.
        if ((item.Value("primaryConsumesItem") == "True" && item.Value("primaryRecoversItem") != "True") ||
            (item.Value("secondaryConsumesItem") == "True" && item.Value("secondaryRecoversItem") != "True"))
            return "weapons.throwables";
        // Gathering skills map to tools, and any unlisted skill falls back to plain weapons.
        return item.Value("skill") switch
        {
            "Swords" => "weapons.swords", "Axes" => "weapons.axes", "Clubs" => "weapons.clubs",
            "Knives" => "weapons.knives", "Spears" => "weapons.spears", "Polearms" => "weapons.polearms",
            "Bows" => "weapons.bows", "Crossbows" => "weapons.crossbows", "Unarmed" => "weapons.unarmed",
            "ElementalMagic" or "BloodMagic" => "weapons.staffs",
            "Pickaxes" or "WoodCutting" or "Fishing" => "equipment.tools",
            _ => "weapons",
        };
    }

    /// <summary>Base-game materials no item fact tells apart, by prefab name.</summary>
    static readonly Dictionary<string, string> KnownMaterials = new[]
    {
        ("materials.metal", "Copper CopperOre CopperScrap Tin TinOre Bronze BronzeScrap Iron IronOre IronScrap Silver SilverOre BlackMetal BlackMetalScrap Flametal FlametalOre FlametalNew FlametalOreNew"),
        ("materials.wood", "Wood FineWood RoundLog ElderBark YggdrasilWood Blackwood"),
        ("materials.stone", "Stone Flint Obsidian Grausten BlackMarble"),
    }.SelectMany(x => x.Item2.Split(' ').Select(name => (Name: name, Category: x.Item1)))
        .ToDictionary(x => x.Name, x => x.Category, StringComparer.Ordinal);

    /// <summary>Categories too broad to name an item's kind; they never outrank loaded evidence.</summary>
    static bool Broad(string category) => category is "materials" or "misc" or "valuables" or "food" or "special.quest";

    /// <summary>Eitr when it leads; balanced when health and stamina are within a quarter of each other.</summary>
    static string FoodStat(CatalogFact item)
    {
        // Missing food values read as 0 through Number.
        double health = Number(item, "foodHealth"), stamina = Number(item, "foodStamina"), eitr = Number(item, "foodEitr");
        // Eitr wins when positive and at least as large as both others: eitr 50 and health 20
        // gives "eitr".
        if (eitr > 0 && eitr >= health && eitr >= stamina) return "eitr";
        // Health 40 and stamina 35 differ by 5, within 40 / 4 = 10, so "balanced"; health 60 and
        // stamina 20 differ by 40, more than 15, so "health".
        if (Math.Abs(health - stamina) <= Math.Max(health, stamina) / 4) return "balanced";
        return health > stamina ? "health" : "stamina";
    }

    /// <summary>A positive burn time and at least one positive food value, as LoadedItemSemantics counts it.</summary>
    static bool Edible(CatalogFact item) => Number(item, "foodBurnTime") > 0 &&
        (Number(item, "foodHealth") > 0 || Number(item, "foodStamina") > 0 || Number(item, "foodEitr") > 0);

    /// <summary>Missing, unparsable or non-finite values count as 0.</summary>
    static double Number(CatalogFact fact, string key) =>
        double.TryParse(fact.Value(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
        !double.IsNaN(value) && !double.IsInfinity(value) ? value : 0;
}
