// Stand-in for Jotunn's managers (ItemManager, PieceManager, CreatureManager, LocalizationManager,
// SynchronizationManager), written from the plug-in's calls. The entity managers hold what mods add to them; ItemManager's items join
// the game's ObjectDB and ZNetScene when those wake.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private readonly Dictionary<string, CustomItem> items = new();

        public static ItemManager Instance { get; } = new();

        /// <summary>Registers a mod's item under its prefab's name; false if that name is taken (by a prefab still there).</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (items.TryGetValue(customItem.ItemPrefab.name, out CustomItem? had) && had.ItemPrefab) return false;
            items[customItem.ItemPrefab.name] = customItem;
            return true;
        }

        public CustomItem GetItem(string itemName) => items.TryGetValue(itemName, out CustomItem? item) ? item : null!;

        /// <summary>When the game's item list wakes (Jotunn.Main hooks ObjectDB.Awake), the registered items join it.</summary>
        internal static void RegisterItems(ObjectDB __instance)
        {
            int before = __instance.m_items.Count;
            foreach (CustomItem item in Instance.items.Values)
                if (item.ItemPrefab && !__instance.GetItemPrefab(item.ItemPrefab.name)) __instance.m_items.Add(item.ItemPrefab);
            if (__instance.m_items.Count != before) __instance.UpdateRegisters();
        }

        /// <summary>When the network scene wakes (Jotunn.Main hooks ZNetScene.Awake), the registered items join its prefabs.</summary>
        internal static void RegisterPrefabs(ZNetScene __instance)
        {
            foreach (CustomItem item in Instance.items.Values)
                if (item.ItemPrefab && !__instance.m_prefabs.Contains(item.ItemPrefab)) __instance.m_prefabs.Add(item.ItemPrefab);
        }
    }

    public class PieceManager
    {
        private readonly Dictionary<string, CustomPiece> pieces = new();

        public static PieceManager Instance { get; } = new();

        /// <summary>Registers a mod's piece under its prefab's name; false if that name is taken.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (pieces.ContainsKey(customPiece.PiecePrefab.name)) return false;
            pieces[customPiece.PiecePrefab.name] = customPiece;
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => pieces.TryGetValue(pieceName, out CustomPiece? piece) ? piece : null!;
    }

    public class CreatureManager
    {
        private readonly Dictionary<string, CustomCreature> creatures = new();

        public static CreatureManager Instance { get; } = new();

        /// <summary>Registers a mod's creature under its prefab's name; false if that name is taken.</summary>
        public bool AddCreature(CustomCreature customCreature)
        {
            if (creatures.ContainsKey(customCreature.Prefab.name)) return false;
            creatures[customCreature.Prefab.name] = customCreature;
            return true;
        }

        public CustomCreature GetCreature(string creatureName) => creatures.TryGetValue(creatureName, out CustomCreature? creature) ? creature : null!;
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization localization = new();

        public static LocalizationManager Instance { get; } = new();

        /// <summary>Raised when a mod adds texts.</summary>
        public static event Action? OnLocalizationAdded;

        /// <summary>The game's language. The game's own Localization is not reachable from here, so it is English.</summary>
        internal const string Language = "English";

        /// <summary>The mods' texts.</summary>
        public CustomLocalization GetLocalization() => localization;

        internal static void Added() => OnLocalizationAdded?.Invoke();
    }

    /// <summary>Tells mods that Jotunn synchronised admin-only settings from the server. That sync needs the game's
    /// network, which this stand-in does not reach, so nothing raises the event here.</summary>
    public class SynchronizationManager
    {
#pragma warning disable CS0067
        public static event EventHandler<ConfigurationSynchronizationEventArgs>? OnConfigurationSynchronized;
#pragma warning restore CS0067
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}
