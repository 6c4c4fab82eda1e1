// Stand-in for AzuAutoStore's plug-in class, written from the plug-in's calls: its config entries (read by PRILERO
// through reflection), its exclusion config (yamlData, read from a small YAML file beside the .cfg file), its keys and
// its about-once-a-second offer of loose item drops to nearby chests.
using System.Collections;
using System.Reflection;
using AzuAutoStore.Patches;
using AzuAutoStore.Util;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AzuAutoStore
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class AzuAutoStorePlugin : BaseUnityPlugin
    {
        public const string ModGUID = "Azumatt.AzuAutoStore";
        public const string ModName = "AzuAutoStore";
        public const string ModVersion = "3.0.0";

        public enum Toggle { On = 1, Off = 0 }

        public static ConfigEntry<Toggle> MustHaveExistingItemToPull = null!;
        public static ConfigEntry<float> PlayerRange = null!;
        public static ConfigEntry<float> FallbackRange = null!;
        public static ConfigEntry<KeyboardShortcut> _storeShortcut = null!;
        public static ConfigEntry<KeyboardShortcut> SingleItemShortcut = null!;
        public static ConfigEntry<KeyboardShortcut> _pauseShortcut = null!;

        /// <summary>The exclusion config: chest type (prefab name) → its section, whose "exclude" lists item prefab names
        /// that chests of that type never take, and whose optional "range" is their pickup range.</summary>
        public static IDictionary yamlData = new Dictionary<string, object>();

        private Harmony harmony = null!;
        private float nextPickup;

        private void Awake()
        {
            MustHaveExistingItemToPull = Config.Bind("1 - General", "Must Have Existing Item To Pull", Toggle.On,
                new ConfigDescription("A chest takes only items it already holds."));
            PlayerRange = Config.Bind("1 - General", "Player Range", 10f, new ConfigDescription("How far from the player the store key reaches."));
            FallbackRange = Config.Bind("1 - General", "Fallback Range", 10f, new ConfigDescription("How far from a chest it pulls loose items, unless its type sets a range."));
            _storeShortcut = Config.Bind("2 - Shortcuts", "Store Shortcut", new KeyboardShortcut(KeyCode.L), new ConfigDescription("Stores the inventory into nearby chests."));
            SingleItemShortcut = Config.Bind("2 - Shortcuts", "Single Item Shortcut", new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftControl),
                new ConfigDescription("Stores the stack under the mouse into nearby chests."));
            _pauseShortcut = Config.Bind("2 - Shortcuts", "Pause Shortcut", new KeyboardShortcut(KeyCode.P, KeyCode.LeftAlt),
                new ConfigDescription("Pauses or resumes storing into the open chest."));
            yamlData = ReadYaml(Path.Combine(Paths.ConfigPath, ModGUID + ".yml"));
            harmony = new Harmony(ModGUID);
            harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        private void OnDestroy() => harmony?.UnpatchAll(ModGUID);

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            if (InventoryGui.IsVisible())
            {
                if (SingleItemShortcut.Value.IsDown() && InventoryGui.instance.m_playerGrid is { } grid)
                {
                    Vector3 pointer = ZInput.pointerPosition;
                    if (grid.GetItem(new Vector2i((int)pointer.x, (int)pointer.y)) is { } item)
                        Functions.TryStoreThisItem(item, player.GetInventory());
                }
                if (_pauseShortcut.Value.IsDown() && AccessTools.Field(typeof(InventoryGui), "m_currentContainer").GetValue(InventoryGui.instance) is Container open && open)
                {
                    ZDO zdo = open.GetComponent<ZNetView>().GetZDO();
                    bool paused = !zdo.GetBool(ContainerAwakePatch.storingPausedHash);
                    zdo.Set(ContainerAwakePatch.storingPausedHash, paused);
                    player.Message(MessageHud.MessageType.Center, (paused ? "Storing paused for " : "Storing resumed for ") + Localization.instance.Localize(open.m_name));
                }
            }
            else if (_storeShortcut.Value.IsDown()) Functions.TryStore();
            if (Time.time < nextPickup) return;
            nextPickup = Time.time + 1f;
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (drop && drop.m_itemData.m_dropPrefab && Functions.AnyContainerWants(drop)) Functions.CheckItemDropInstanceAndStore(drop);
        }

        /// <summary>Reads the small part of YAML the exclusion file uses: a chest type per unindented "Type:" line, its keys
        /// indented below ("exclude:" with "- Item" lines, "range: 5").</summary>
        private static IDictionary ReadYaml(string file)
        {
            var data = new Dictionary<string, object>();
            if (!File.Exists(file))
            {
                File.WriteAllText(file, "# Chest type (prefab name): items it never takes.\n# piece_chest_wood:\n#   exclude:\n#     - Stone\n");
                return data;
            }
            Dictionary<string, object>? section = null;
            List<string>? list = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                // Everything after the first '#' is cut, even inside quotes or in a plain value
                // such as a#b, which YAML keeps; an inline list such as [Stone, Wood] is stored as
                // one string rather than a list.
                string line = raw.Split('#')[0].TrimEnd();
                if (line.Trim().Length == 0) continue;
                string text = line.Trim();
                if (!char.IsWhiteSpace(line[0])) data[text.TrimEnd(':')] = section = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                else if (text.StartsWith("- ") && list != null) list.Add(text.Substring(2).Trim());
                else if (section != null && text.Split(new[] { ':' }, 2) is [var key, var value])
                {
                    list = null;
                    if (value.Trim().Length == 0) section[key.Trim()] = list = new List<string>();
                    else section[key.Trim()] = value.Trim();
                }
            }
            return data;
        }
    }
}
