// Stand-in for EpicLoot (GUID randyknapp.mods.epicloot): the plug-in class, the magic item an equipment item carries in
// its custom data (MagicItemComponent, MagicItem, ItemRarity, MagicItemData.Key) and the words of its item names.
using BepInEx;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.14.13")]
    public sealed class EpicLootPlugin : BaseUnityPlugin
    {
        /// <summary>What the item names of its materials are made of, e.g. "$mod_epicloot_Rare $mod_epicloot_assets_dust".</summary>
        private void Awake()
        {
            foreach (ItemRarity rarity in Enum.GetValues(typeof(ItemRarity)))
                Localization.instance.AddWord("mod_epicloot_" + rarity, rarity.ToString());
            foreach (string asset in new[] { "dust", "shard", "reagent", "essence" })
                Localization.instance.AddWord("mod_epicloot_assets_" + asset, char.ToUpperInvariant(asset[0]) + asset.Substring(1));
        }
    }

    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Ancient,
    }

    /// <summary>A magic item: its rarity, and whether the player has yet to identify it.</summary>
    public class MagicItem
    {
        public ItemRarity Rarity;
        public bool IsUnidentified;
    }

    /// <summary>The magic item an item carries, kept in its custom data as JSON under MagicItemData.Key.</summary>
    public class MagicItemComponent
    {
        public MagicItem MagicItem;
    }

    public static class MagicItemData
    {
        public const string Key = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
    }
}
