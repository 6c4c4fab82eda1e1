// Stand-in for the Quick Stack Store mod, written from the plug-in's calls: each character's favourites, kept in the
// mod's config under a section per player id ([Player <id>]): FavoritedItems lists item (prefab) names, FavoritedSlots
// lists inventory cells as x,y pairs separated by semicolons (row 0 is the hotbar).
using BepInEx;
using BepInEx.Configuration;

namespace QuickStackStore
{
    [BepInPlugin(Guid, "Quick Stack Store", "1.0.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
        public const string Guid = "goldenrevolver.quick_stack_store";

        internal static QuickStackStorePlugin Instance;
        internal readonly Dictionary<long, UserConfig> Players = new();

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>One character's favourites.</summary>
    public class UserConfig
    {
        private readonly ConfigEntry<string> items;
        private readonly ConfigEntry<string> slots;

        private UserConfig(ConfigFile file, long playerId)
        {
            string section = "Player " + playerId;
            items = file.Bind(section, "FavoritedItems", "", new ConfigDescription("Favourite items by name, separated by commas, e.g. Coins, Raspberry"));
            slots = file.Bind(section, "FavoritedSlots", "", new ConfigDescription("Favourite inventory cells: x,y pairs separated by semicolons, e.g. 3,1; 4,2"));
        }

        /// <summary>The character's favourites, read from the config; null while the mod is not running.</summary>
        public static UserConfig GetPlayerConfig(long playerId)
        {
            QuickStackStorePlugin plugin = QuickStackStorePlugin.Instance;
            if (!plugin) return null;
            if (!plugin.Players.TryGetValue(playerId, out UserConfig config))
                plugin.Players[playerId] = config = new UserConfig(plugin.Config, playerId);
            return config;
        }

        /// <summary>Whether the item's name is a favourite or it lies in a favourite cell.</summary>
        public bool IsItemNameOrSlotFavorited(ItemDrop.ItemData item)
            => item.m_dropPrefab && items.Value.Split(',').Any(x => x.Trim() == item.m_dropPrefab.name) || IsSlotFavorited(item.m_gridPos);

        public bool IsSlotFavorited(Vector2i slot)
            => slots.Value.Split(';').Select(x => x.Split(',')).Any(xy => xy.Length == 2
                && int.TryParse(xy[0].Trim(), out int x) && int.TryParse(xy[1].Trim(), out int y) && slot == new Vector2i(x, y));
    }
}
