/*
 * Builds a LoadedSourceReceipt from rows shaped like the plug-in's source readers and from
 * optional definition evidence. It then classifies the shared catalog with that receipt and checks
 * the memberships and facets the rows add. A route row with an empty field makes the receipt
 * throw, and one check pins ProcreationCapacity's partner rule.
 */
using PRILERO.Core.Classification;
using Xunit;

public class LoadedSourceTests
{
    /// <summary>Rows in the shapes the plug-in's source readers and optional integrations emit.</summary>
    static IEnumerable<LoadedSourceFact> PluginFacts()
    {
        yield return new(LoadedSourceFactKind.ItemUse, "prefab:1:piece_wall:build:0", "Stone", "", "prefab:1:piece_wall", "building", "", 2, true);
        yield return new(LoadedSourceFactKind.ItemUse, "prefab:2:fire_pit:fire-fuel", "Wood", "", "prefab:2:fire_pit", "fuel", "", 1, true);
        yield return new(LoadedSourceFactKind.ItemUse, "payment:store", "Amber", "", "payment:store", "payment-currency", "", 1, true);
        yield return new(LoadedSourceFactKind.OwnerUse, "prefab:3:Boar:tame-food:0", "CookedMeat", "", "prefab:3:Boar", "eaten-by", "$enemy_boar", 1, true);
        yield return new(LoadedSourceFactKind.Acquisition, "prefab:4:Haldor:trade:0", "Amber", "", "prefab:4:Haldor", "purchase", "price=10", 1, true);
        yield return new(LoadedSourceFactKind.Conversion, "prefab:5:smelter:smelt:0", "Amber", "Stone", "prefab:5:smelter:smelt:0", "smelt", "machine", 1, true);
        yield return new(LoadedSourceFactKind.RecipeEdge, "prefab:6:incinerator:incinerate:0:0", "Amber", "Wood", "prefab:6:incinerator:incinerate:0", "exchange", "priority=0", 3, true);
        yield return new(LoadedSourceFactKind.Coverage, "optional:epicloot-semantics:capability", "", "", "", "", "epicloot-semantics=Absent", 1, true);
    }

    [Fact]
    public void PluginShapedFactsBecomeRoutesAndItemEvidence()
    {
        var catalog = ClassificationTests.Catalog;
        var jotunn = new OptionalCapability("jotunn", OptionalCapabilityState.Supported, "2.20", "checked");
        // Of the four definitions, the creature drop names an item not in the catalog and the Wood
        // origin names owner "unknown". That gives the unresolved=1 and owner-unusable=1 counts
        // reported in the last evidence row's Detail.
        var optional = OptionalDefinitionEvidence.Build(catalog, jotunn, [
            new(OptionalDefinitionKind.ItemOrigin, "SwordIron", "com.example.swords", "SwordIron"),
            new(OptionalDefinitionKind.PieceResource, "piece_wall", "com.example.walls", "Stone", 0, 2, true),
            new(OptionalDefinitionKind.CreatureDrop, "Troll", "com.example.trolls", "NotAnItem"),
            new(OptionalDefinitionKind.ItemOrigin, "Wood", "unknown", "Wood"),
        ], default);
        Assert.Equal("unresolved=1; owner-unusable=1; oversized=0; repeated=0; unread=0", optional[^1].Detail);
        var receipt = LoadedSourceReceipt.Build(catalog, PluginFacts().Concat(optional));
        // Two rows become routes: the smelter conversion and the incinerator recipe edge.
        Assert.Equal(2, receipt.Snapshot.Routes.Count);
        Assert.Contains("optional:jotunn:capability:" + jotunn.Witness, receipt.Coverage);
        var items = ClassificationPipeline.Build(catalog, new ClassificationRuleSet(DefaultClassificationTaxonomy.Create()), receipt.Snapshot).Index.Items;
        bool Member(string item, string category) => items[item].Memberships.Any(x => x.Category == category);
        bool Facet(string item, string dimension, string value) => items[item].Facets.Any(x => x.Dimension == dimension && x.Value == value);
        // Stone gains building from the wall use and processing as well, and its construction-mod
        // facet comes from the optional piece resource.
        Assert.True(Member("Stone", "materials.building") && Member("Stone", "materials.processing") && Facet("Stone", "construction-mod", "com.example.walls"));
        // Wood's origin row with owner "unknown" adds no mod facet, but its fire-pit use still
        // yields fuel.
        Assert.True(Member("Wood", "materials.fuel") && Facet("Wood", "usage", "fuel") && !items["Wood"].Facets.Any(x => x.Dimension == "mod"));
        Assert.True(Member("Amber", "currency") && Facet("Amber", "acquisition", "purchase"));
        // The Haldor acquisition and the currency payment row give Amber its facets; the boar row
        // gives CookedMeat its eaten-by facet.
        Assert.True(Facet("CookedMeat", "eaten-by", "$enemy_boar") && Facet("SwordIron", "mod", "com.example.swords"));
    }

    [Fact]
    public void RouteRowsWithoutAnInputRejectTheReceipt()
    {
        // The same shape as the smelter row, but the field after Amber is empty; one such row
        // makes Build reject the whole receipt.
        var broken = new LoadedSourceFact(LoadedSourceFactKind.Conversion, "prefab:7:kiln:smelt:0", "Amber", "", "prefab:7:kiln:smelt:0", "smelt");
        Assert.Throws<InvalidDataException>(() => LoadedSourceReceipt.Build(ClassificationTests.Catalog, PluginFacts().Append(broken)));
    }

    [Fact]
    public void OnlyASamePrefabPartnerCountsTowardTheBreedingLimit()
    {
        // The two calls differ only in the third argument, and only with it true is capacity
        // reported.
        Assert.False(LoadedProducerSemantics.ProcreationCapacity(4, true, false, true, false));
        Assert.True(LoadedProducerSemantics.ProcreationCapacity(4, true, true, true, false));
    }
}
