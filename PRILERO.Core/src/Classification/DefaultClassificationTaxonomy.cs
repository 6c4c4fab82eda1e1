/*
 * Supplies the built-in category tree as one shared taxonomy, built from a fixed table of ids and
 * English fallback names. Each row becomes a built-in category whose name key comes from NameKey
 * and whose rank is the row position plus one, times ten: weapons gets 10, weapons.swords 20 and
 * weapons.axes 30. Table order is therefore display order, and inserting a row shifts the rank of
 * every row after it. NameKey turns dots and dashes alike into underscores, so ids such as a.b-c
 * and a.b.c would share the key prilero_category_a_b_c.
 */
namespace PRILERO.Core.Classification;

/// <summary>
/// The built-in category tree. Parents follow the dotted prefix; every id the classifier and the
/// loaded-source readers emit is here. Name keys are "prilero_category_" plus the id with dots and
/// dashes as underscores.
/// </summary>
public static class DefaultClassificationTaxonomy
{
    /// <summary>Id and English fallback name, in display-rank order.</summary>
    private static readonly string[,] Rows =
    {
        { "weapons", "Weapons" },
        { "weapons.swords", "Swords" },
        { "weapons.axes", "Axes" },
        { "weapons.clubs", "Clubs" },
        { "weapons.knives", "Knives" },
        { "weapons.spears", "Spears" },
        { "weapons.polearms", "Polearms" },
        { "weapons.bows", "Bows" },
        { "weapons.crossbows", "Crossbows" },
        { "weapons.staffs", "Staffs" },
        { "weapons.unarmed", "Fist weapons" },
        { "weapons.throwables", "Throwables" },
        { "weapons.shields", "Shields" },
        { "armor", "Armor" },
        { "armor.helmets", "Helmets" },
        { "armor.chest", "Chest armor" },
        { "armor.legs", "Leg armor" },
        { "armor.capes", "Capes" },
        { "ammunition", "Ammunition" },
        { "ammunition.arrows", "Arrows" },
        { "ammunition.bolts", "Bolts" },
        { "equipment", "Equipment" },
        { "equipment.tools", "Tools" },
        { "equipment.torches", "Torches" },
        { "equipment.utility", "Utility items" },
        { "equipment.trinkets", "Trinkets" },
        { "food", "Food" },
        { "food.health", "Health food" },
        { "food.stamina", "Stamina food" },
        { "food.eitr", "Eitr food" },
        { "food.balanced", "Balanced food" },
        { "meads", "Meads and potions" },
        { "brewing", "Brewing" },
        { "brewing.bases", "Mead bases" },
        { "ingredients", "Ingredients" },
        { "ingredients.food", "Cooking ingredients" },
        { "materials", "Materials" },
        { "materials.metal", "Metals and ores" },
        { "materials.wood", "Wood" },
        { "materials.stone", "Stone" },
        { "materials.building", "Building materials" },
        { "materials.fuel", "Fuel" },
        { "materials.processing", "Processing materials" },
        { "farming", "Farming" },
        { "animal", "Animals" },
        { "animal.feed", "Animal feed" },
        { "animal.saddles", "Saddles" },
        { "fish", "Fish" },
        { "trophies", "Trophies" },
        { "valuables", "Valuables" },
        { "currency", "Currency" },
        { "magic", "Magic" },
        { "magic.materials", "Magic materials" },
        { "magic.epicloot", "EpicLoot" },
        { "magic.epicloot.dust", "Dust" },
        { "magic.epicloot.shards", "Shards" },
        { "magic.epicloot.reagents", "Reagents" },
        { "magic.epicloot.essence", "Essences" },
        { "magic.epicloot.stones", "Runestones" },
        { "magic.epicloot.socket-materials", "Socket materials" },
        { "magic.epicloot.unidentified", "Unidentified items" },
        { "magic.epicloot.socket-tools", "Socket tools" },
        { "special", "Special items" },
        { "special.keys", "Keys" },
        { "special.offerings", "Offerings" },
        { "special.fireworks", "Fireworks" },
        { "special.quest", "Quest items" },
        { "misc", "Miscellaneous" },
    };

    // Immutable, so one instance serves every caller.
    private static readonly ClassificationTaxonomy Default = new(
        Enumerable.Range(0, Rows.GetLength(0)).Select(i => ClassificationCategory.BuiltIn(
            Rows[i, 0], NameKey(Rows[i, 0]), Rows[i, 1], (i + 1) * 10)));

    /// <summary>
    /// Returns the instance held in Default on every call, so any two results are the same
    /// reference and no caller gets a private copy. The table is turned into categories only once,
    /// when the static fields are initialized. If ClassificationCategory.BuiltIn or the taxonomy
    /// constructor throws there, the failure surfaces as a TypeInitializationException on the
    /// class's first use, and later uses keep failing.
    /// </summary>
    public static ClassificationTaxonomy Create() => Default;

    /// <summary>"magic.epicloot.socket-tools" gives "prilero_category_magic_epicloot_socket_tools".</summary>
    public static string NameKey(string id) => "prilero_category_" + id.Replace('.', '_').Replace('-', '_');
}
