// Stand-in for the AzuExtendedPlayerInventory mod, written from the plug-in's calls: each character's favourites, kept
// in the mod's config under a section per player id ([Player <id>]: FavoritedItems by item name, FavoritedSlots as x,y
// pairs separated by semicolons), and its quick slots. An item sits in a quick slot when its custom data key
// "AzuEPI.QuickSlot" holds the slot number (1-3).
using BepInEx;
using BepInEx.Configuration;

namespace AzuEPI
{
    [BepInPlugin(Guid, "AzuExtendedPlayerInventory", "1.0.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        public const string Guid = "Azumatt.AzuExtendedPlayerInventory";
        public const string QuickSlotKey = "AzuEPI.QuickSlot";

        internal static AzuExtendedPlayerInventoryPlugin Instance;
        internal readonly Dictionary<long, Game.Favoriting.UserConfig> Players = new();

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public static class API
    {
        /// <summary>The local player's items in quick slots, in slot order.</summary>
        public static List<ItemDrop.ItemData> GetQuickSlotsItems()
        {
            Player player = Player.m_localPlayer;
            if (!AzuExtendedPlayerInventoryPlugin.Instance || !player) return new List<ItemDrop.ItemData>();
            return player.GetInventory().GetAllItems()
                .Where(x => x.m_customData.TryGetValue(AzuExtendedPlayerInventoryPlugin.QuickSlotKey, out string slot) && int.TryParse(slot, out _))
                .OrderBy(x => int.Parse(x.m_customData[AzuExtendedPlayerInventoryPlugin.QuickSlotKey])).ToList();
        }
    }
}

namespace AzuEPI.Game.Favoriting
{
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
            AzuExtendedPlayerInventoryPlugin plugin = AzuExtendedPlayerInventoryPlugin.Instance;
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
