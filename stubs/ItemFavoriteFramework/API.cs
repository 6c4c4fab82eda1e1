// Stand-in for the ItemFavoriteFramework mod, written from the plug-in's calls: its static API of favourite items and
// favourite inventory cells. A player marks an item a favourite on the item itself (its custom data key
// "MidnightsFX.ItemFavoriteFramework.Favorite" = "true") and marks cells in the mod's config (Favorites.Slots).
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;

namespace ItemFavoriteFramework
{
    [BepInPlugin(Guid, "ItemFavoriteFramework", "1.0.0")]
    public class ItemFavoriteFrameworkPlugin : BaseUnityPlugin
    {
        public const string Guid = "MidnightsFX.ItemFavoriteFramework";
        /// <summary>The item's custom-data key that makes it a favourite when its value is "true".</summary>
        public const string FavoriteKey = "MidnightsFX.ItemFavoriteFramework.Favorite";

        internal static ItemFavoriteFrameworkPlugin Instance;
        internal ConfigEntry<string> Slots;

        private void Awake()
        {
            Instance = this;
            Slots = Config.Bind("Favorites", "Slots", "", new ConfigDescription(
                "Favourite inventory cells, whatever lies in them: x,y pairs separated by semicolons (row 0 is the hotbar), e.g. 3,1; 4,2"));
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public static class API
    {
        /// <summary>Whether favourites are loaded: the mod is running and a character is in the world.</summary>
        public static bool IsReady() => ItemFavoriteFrameworkPlugin.Instance && Player.m_localPlayer;

        /// <summary>Whether the item is marked a favourite.</summary>
        public static bool IsProtected(ItemDrop.ItemData item)
            => item != null && item.m_customData.TryGetValue(ItemFavoriteFrameworkPlugin.FavoriteKey, out string value)
               && bool.TryParse(value, out bool favourite) && favourite;

        /// <summary>The favourite cells, as the config lists them.</summary>
        public static List<Vector2i> GetFavoritedSlots()
        {
            var slots = new List<Vector2i>();
            if (!IsReady()) return slots;
            foreach (string pair in ItemFavoriteFrameworkPlugin.Instance.Slots.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] xy = pair.Split(',');
                if (xy.Length == 2 && int.TryParse(xy[0].Trim(), out int x) && int.TryParse(xy[1].Trim(), out int y))
                    slots.Add(new Vector2i(x, y));
            }
            return slots;
        }

        /// <summary>Whether this API offers the named call.</summary>
        public static bool HasEndpoint(string name) => typeof(API).GetMethod(name, BindingFlags.Public | BindingFlags.Static) != null;
    }
}
