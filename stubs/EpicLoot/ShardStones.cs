// Stand-in for EpicLoot's shard stones (EpicLoot.ShardStones): the shard families and the rarities each comes in. A shard
// stone item names its family and rarity in its ammo type, e.g. "Fire|Rare|ShardStone".
namespace EpicLoot.ShardStones
{
    public enum ShardType
    {
        None,
        Fire,
        Frost,
        Lightning,
    }

    public class ShardDefinition
    {
        public List<ItemRarity> Rarities = new();
    }

    public static class Shards
    {
        public static class ShardDefinitions
        {
            public static Dictionary<ShardType, ShardDefinition> ShardEffects { get; } = new()
            {
                [ShardType.None] = new ShardDefinition(),
                [ShardType.Fire] = new ShardDefinition { Rarities = { ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Epic } },
                [ShardType.Frost] = new ShardDefinition { Rarities = { ItemRarity.Magic, ItemRarity.Rare } },
                [ShardType.Lightning] = new ShardDefinition { Rarities = { ItemRarity.Epic, ItemRarity.Legendary } },
            };
        }
    }
}
