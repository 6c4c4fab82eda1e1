// Stand-in for EpicLoot's crafting materials (EpicLoot.Crafting.CraftingItemExtensions): a material names its rarity and
// kind in its ammo type, e.g. "Rare|MagicCraftingMaterial" for rare dust or "Epic|Runestone".
namespace EpicLoot.Crafting
{
    public static class CraftingItemExtensions
    {
        public static bool IsMagicCraftingMaterial(this ItemDrop.ItemData item) => Kind(item) == "MagicCraftingMaterial";

        public static bool IsRunestone(this ItemDrop.ItemData item) => Kind(item) == "Runestone";

        /// <summary>The rarity a crafting material or runestone names; Magic for any other item.</summary>
        public static ItemRarity GetCraftingMaterialRarity(this ItemDrop.ItemData item)
            => Kind(item) != null && Enum.TryParse(item.m_shared.m_ammoType.Split('|')[0], out ItemRarity rarity) ? rarity : ItemRarity.Magic;

        private static string Kind(ItemDrop.ItemData item)
        {
            string[] parts = (item?.m_shared.m_ammoType ?? "").Split('|');
            return parts.Length == 2 && (parts[1] == "MagicCraftingMaterial" || parts[1] == "Runestone") ? parts[1] : null;
        }
    }
}
