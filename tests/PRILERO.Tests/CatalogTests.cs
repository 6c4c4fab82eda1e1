/*
 * Builds CatalogSnapshots from item, recipe and requirement facts and checks the snapshot itself.
 * The fingerprint ignores capture order, items and recipes are indexed, and row limits, item
 * limits, byte limits and a repeated item id each make Build throw InvalidDataException.
 * CheckBounds is also called directly, with running counters passed by reference.
 */
using PRILERO.Core.Catalog;
using Xunit;

/// <summary>Item rows shaped as the plug-in's catalog host captures them.</summary>
static class TestCatalog
{
    /// <summary>
    /// Every item row gets a type and quest, hasIcon and teleportable defaults. Extra pairs are
    /// assigned by key, so they can overwrite those defaults.
    /// </summary>
    internal static CatalogFact Item(string id, string type, params (string Key, string Value)[] extra)
    {
        var values = new Dictionary<string, string> { ["type"] = type, ["quest"] = "False", ["hasIcon"] = "True", ["teleportable"] = "True" };
        foreach (var (key, value) in extra) values[key] = value;
        return new CatalogFact(CatalogFactKind.Item, id, values);
    }

    internal static CatalogSnapshot Build(params CatalogFact[] facts) => CatalogSnapshot.Build(facts, null, default);
}

public class CatalogTests
{
    [Fact]
    public void SnapshotIsTheSameWhateverTheCaptureOrder()
    {
        var recipe = new CatalogFact(CatalogFactKind.Recipe, "Recipe_Club", new Dictionary<string, string> { ["output"] = "Club", ["enabled"] = "True" });
        var requirement = new CatalogFact(CatalogFactKind.Requirement, "0", new Dictionary<string, string> { ["recipe"] = "Recipe_Club", ["input"] = "Wood", ["amount"] = "6" });
        // Add yields the recipe and its requirement as rows, so with the two items there are four
        // facts, as checked below.
        var rows = new CatalogRecipeIdentity().Add(recipe, [requirement]).Concat([TestCatalog.Item("Wood", "Material"), TestCatalog.Item("Club", "OneHandedWeapon")]).ToArray();
        var snapshot = CatalogSnapshot.Build(rows, null, default);
        Assert.Equal(snapshot.Fingerprint, CatalogSnapshot.Build(rows.Reverse().ToArray(), null, default).Fingerprint);
        // The fingerprint is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", snapshot.Fingerprint);
        // Item keys come out in order, Club before Wood, whatever order the rows arrived in.
        Assert.Equal(["Club", "Wood"], snapshot.Items.Keys);
        Assert.Single(snapshot.Recipes);
        Assert.Equal(4, snapshot.Facts.Count);
        Assert.Equal(rows.Sum(x => x.ScalarBytes), snapshot.ScalarBytes);
        // Dropping the last row, the Club item, changes the fingerprint.
        Assert.NotEqual(snapshot.Fingerprint, CatalogSnapshot.Build(rows.Take(3).ToArray(), null, default).Fingerprint);
    }

    [Fact]
    public void BoundsAndRepeatedItemsRejectTheCatalog()
    {
        var wood = TestCatalog.Item("Wood", "Material");
        Assert.Throws<InvalidDataException>(() => TestCatalog.Build(wood, TestCatalog.Item("Wood", "Material")));
        // Two items against maxItems 1 throws; the next line does the same with two rows against
        // maxRows 1.
        Assert.Throws<InvalidDataException>(() => CatalogSnapshot.Build([wood, TestCatalog.Item("Stone", "Material")], new CatalogLimits(maxItems: 1), default));
        Assert.Throws<InvalidDataException>(() => CatalogSnapshot.Build([wood, new CatalogFact(CatalogFactKind.Definition, "game", [])], new CatalogLimits(maxRows: 1), default));
        int bytes = 0, items = 0, recipes = 0;
        // With the byte limit set to exactly the row's size, the first call passes and adds the
        // row's bytes and one item to the counters.
        CatalogSnapshot.CheckBounds(wood, new CatalogLimits(maxScalarBytes: wood.ScalarBytes), 1, ref bytes, ref items, ref recipes);
        Assert.Equal((wood.ScalarBytes, 1), (bytes, items));
        // A second call on the already filled counters, passing 2, throws.
        Assert.Throws<InvalidDataException>(() => CatalogSnapshot.CheckBounds(wood, new CatalogLimits(maxScalarBytes: wood.ScalarBytes), 2, ref bytes, ref items, ref recipes));
    }
}
