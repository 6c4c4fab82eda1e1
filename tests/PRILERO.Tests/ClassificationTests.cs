/*
 * Holds the shared Catalog of seven items and Policy, which wraps assignment and category XML in a
 * schema 2 policy and asserts that it parses. Tests classify Catalog through
 * ClassificationPipeline or ClassificationIndex. They check default primaries, derived
 * memberships, facets, policy overrides, the joining of loaded evidence, and the policy codec's
 * round trip and refusals.
 */
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;
using PRILERO.Core.Policy;
using Xunit;
using static TestCatalog;

public class ClassificationTests
{
    /// <summary>
    /// Shared with other test classes. Each item carries the facts that steer its default category:
    /// food stats, a skill, an ammo type, a value.
    /// </summary>
    internal static readonly CatalogSnapshot Catalog = Build(
        Item("Wood", "Material"),
        Item("CookedMeat", "Consumable", ("foodHealth", "30"), ("foodStamina", "10"), ("foodBurnTime", "1200")),
        Item("SwordIron", "OneHandedWeapon", ("skill", "Swords")),
        Item("ArrowWood", "Ammo", ("ammoType", "$ammo_arrows")),
        Item("Amber", "Misc", ("value", "10")),
        Item("Stone", "Material"),
        Item("Oddity", "None"));

    /// <summary>
    /// A parse failure fails the calling test with the codec's diagnostic as the message.
    /// </summary>
    internal static CategoryPolicy Policy(string assignments, string categories = "")
    {
        var xml = "<policy xmlns=\"urn:com.prisaro.prilero:categories\" schema=\"2\" revision=\"1\"><categories>" + categories +
            "</categories><assignments>" + assignments + "</assignments></policy>";
        Assert.True(CategoryPolicyCodec.TryParse(xml, out var policy, out var diagnostic), diagnostic);
        return policy;
    }

    /// <summary>
    /// Classify runs the whole pipeline with the rule set drawn from the policy and returns only
    /// the per-item results.
    /// </summary>
    static IReadOnlyDictionary<string, ClassificationResult> Classify(CategoryPolicy policy) =>
        ClassificationPipeline.Build(Catalog, ClassificationRuleSet.FromPolicy(policy)).Index.Items;

    [Fact]
    public void ItemFactsPlaceEachItemInItsDefaultCategory()
    {
        var items = Classify(Policy(""));
        // Values come in ordinal key order, Amber first, Wood last: Amber→valuables,
        // ArrowWood→ammunition.arrows, CookedMeat→food.health, Oddity→misc, Stone→materials.stone,
        // SwordIron→weapons.swords, Wood→materials.wood.
        Assert.Equal(["valuables", "ammunition.arrows", "food.health", "misc", "materials.stone", "weapons.swords", "materials.wood"],
            items.Values.Select(x => x.Primary));
        var sword = items["SwordIron"];
        // The sword's weapons membership is derived from weapons.swords by the closure, not
        // assigned directly.
        Assert.Contains(sword.Memberships, x => x.Category == "weapons" && CategoryClosure.IsDerived(x));
        Assert.True(sword.InstanceRarity);
        Assert.Contains(items["CookedMeat"].Facets, x => x.Dimension == "food-stat" && x.Value == "health");
        Assert.Contains(items["Wood"].Facets, x => x.Dimension == "teleportable" && x.Value == "yes");
    }

    [Fact]
    public void PolicyReplacesAddsAndRemovesCategories()
    {
        var items = Classify(Policy(
            "<assignment match=\"exact\" selector=\"Amber\"><member category=\"materials.metal\"/></assignment>" +
            "<assignment match=\"glob\" selector=\"Sword*\" primary=\"valuables\"><add category=\"valuables\"/><remove category=\"weapons\"/></assignment>" +
            "<assignment match=\"glob\" selector=\"*Meat\"><remove category=\"food\"/></assignment>",
            "<category id=\"materials.metal\" displayName=\"Metal\"/><category id=\"valuables\" displayName=\"Valuables\"/>" +
            "<category id=\"weapons\" displayName=\"Weapons\"/><category id=\"food\" displayName=\"Food\"/>"));
        // A member assignment replaces Amber's default: it gets materials.metal plus its umbrella
        // materials, sorted descending so metal comes first.
        Assert.Equal(["materials.metal", "materials"], items["Amber"].Memberships.Select(x => x.Category).OrderByDescending(x => x));
        // SelectedOverride records the match kind and selector of the assignment that chose the
        // primary.
        Assert.Equal(("materials.metal", "exact:Amber"), (items["Amber"].Primary, items["Amber"].SelectedOverride));
        // Removing the umbrella takes the subcategory with it, so the closure cannot bring it back.
        Assert.Equal(["valuables"], items["SwordIron"].Memberships.Select(x => x.Category));
        // Removing food from CookedMeat leaves it only misc.
        Assert.Equal(["misc"], items["CookedMeat"].Memberships.Select(x => x.Category));
        // No assignment matches Wood, so it has no override.
        Assert.Null(items["Wood"].SelectedOverride);
    }

    [Fact]
    public void EvidenceJoinsTheItemFactsAndUnusableRowsAreSkipped()
    {
        var evidence = new[]
        {
            new ItemClassificationEvidence("Amber", [new MembershipEvidence("currency", "loaded-use:x", "payment")]),
            new ItemClassificationEvidence("Stone", [new MembershipEvidence("retired.category", "loaded-use:y", "gone")]),
            new ItemClassificationEvidence("SwordIron", null, [new FacetEvidence("rarity", "rare", "loaded-use:z", "static")]),
        };
        var index = ClassificationIndex.Build(Catalog, new ClassificationRuleSet(DefaultClassificationTaxonomy.Create()), evidence, "salt", 100000, default, null);
        // The currency evidence replaces Amber's default primary.
        Assert.Equal("currency", index.Items["Amber"].Primary);
        Assert.Equal("materials.stone", index.Items["Stone"].Primary);
        // Both the Stone and SwordIron evidence rows go unused and are counted as skipped, so
        // Skipped holds two.
        Assert.DoesNotContain(index.Items["SwordIron"].Facets, x => x.Dimension == "rarity");
        Assert.Equal(2, index.Skipped.Count);
        // Lowering the 100000 argument to 5 makes Build throw.
        Assert.Throws<InvalidOperationException>(() => ClassificationIndex.Build(Catalog, new ClassificationRuleSet(DefaultClassificationTaxonomy.Create()), null, "salt", 5, default, null));
    }

    [Fact]
    public void PolicyFileRoundTripsAndBadFilesAreRefused()
    {
        var policy = Policy("<assignment match=\"glob\" selector=\"Sword*\"><add category=\"valuables\"/></assignment>", "<category id=\"valuables\" displayName=\"Valuables\"/>");
        Assert.True(CategoryPolicyCodec.TryParse(policy.CanonicalXml, out var again, out _));
        // The canonical XML parses back to the same schema and fingerprint.
        Assert.Equal((2, policy.Fingerprint), (again.Schema, again.Fingerprint));
        foreach (var bad in new[]
        {
            "<policy xmlns=\"urn:com.prisaro.prilero:categories\" schema=\"1\" revision=\"1\"><categories/><assignments><assignment match=\"exact\" selector=\"Wood\"><member category=\"nowhere\"/></assignment></assignments></policy>",
            "<policy xmlns=\"urn:com.prisaro.prilero:categories\" schema=\"1\" revision=\"0\"><categories/><assignments/></policy>",
            "<policy xmlns=\"urn:other\" schema=\"1\" revision=\"1\"><categories/><assignments/></policy>",
        })
        {
            Assert.False(CategoryPolicyCodec.TryParse(bad, out _, out var diagnostic));
            Assert.NotEmpty(diagnostic);
        }
    }
}
