/*
 * Runs a scripted session against the plug-in: Main picks a world file, Game.Start loads the
 * plug-ins and builds that world, Run feeds it standard input line by line, and Stop ends it.
 * Start must finish before Run, since Build creates the player, chests and GUI objects that Do and
 * its helpers read. Each line that is not blank or a comment becomes one action followed by one
 * frame of 1/30 s, and a wait line adds paced frames of its own. Build and Fill share the prefabs
 * dictionary, which matches item names whatever their case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PRILERO.Example;

/// <summary>
/// Plays BepInEx and the game for one player: builds the world from a world file, loads the plug-in,
/// starts a single-player world and runs frames, reading the player's hand from standard input.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // With no arguments the world is world.json in the executable's folder; otherwise only the
        // first argument is used and the rest are ignored.
        string world = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "world.json");
        // The config folder follows the working directory, not the executable's folder, so the
        // same script run from two folders reads two configs.
        Game game = Game.Start(world, Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
        game.Run(System.Console.In);
        game.Stop();
    }
}

public sealed class Game
{
    /// <summary>
    /// One frame is 1/30 s, about 33.3 ms; Wait counts and paces its frames in this unit.
    /// </summary>
    public const float Frame = 1f / 30f;
    /// <summary>
    /// Keyed case-insensitively, so a row naming "stone" finds the prefab "Stone". Only the world
    /// file's own items are here; Fill looks up any other name in ZNetScene.
    /// </summary>
    private readonly Dictionary<string, GameObject> prefabs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept in file order; Chest returns the first name match, so a chest sharing an earlier
    /// chest's name cannot be reached by name.
    /// </summary>
    private readonly List<Container> chests = new();
    private Player player;

    public BaseUnityPlugin Plugin { get; private set; }
    public IReadOnlyList<Container> Chests => chests;
    public Player Player => player;

    /// <summary>Loads the plug-in through BepInEx, builds the world from the file and starts it.</summary>
    public static Game Start(string worldFile, string configFolder)
    {
        // Set before Chainloader.Load, so configs the plug-ins bind while loading land in this
        // folder; CreateDirectory does nothing when the folder exists.
        Paths.ConfigPath = configFolder;
        Directory.CreateDirectory(configFolder);
        var game = new Game();
        using JsonDocument world = JsonDocument.Parse(File.ReadAllText(worldFile));
        // A fresh game: BepInEx has loaded nothing yet (a test may start several games in one process). The mods the
        // world names (stand-in assemblies under stubs/) load beside Jotunn and PRILERO, in BepInEx's order.
        Chainloader.PluginInfos.Clear();
        // Each "mods" entry is an assembly name for Assembly.Load, and only types carrying
        // BepInPlugin themselves (not by inheritance) count; a name that cannot be loaded throws
        // out of Start.
        Chainloader.Load(Each(world.RootElement, "mods").SelectMany(x => Assembly.Load(x.GetString()).GetTypes())
            .Where(x => x.IsDefined(typeof(BepInPlugin), false)).Prepend(typeof(Jotunn.Main)).Append(typeof(PRILERO.Plugin)));
        game.Plugin = Chainloader.PluginInfos.Values.Select(x => x.Instance).OfType<PRILERO.Plugin>().FirstOrDefault();
        // One frame runs before any world object exists, then 177 runs two seconds, 60 frames,
        // with the world in place.
        Host.Step(Frame);
        game.Build(world.RootElement);
        game.Wait(2f);
        return game;
    }

    private void Build(JsonElement world)
    {
        var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        // Prefabs hang under an inactive parent, so in Unity they stay inactive in the hierarchy
        // and their components get no Awake or Update as live objects.
        var held = new GameObject("Prefabs");
        held.SetActive(false);
        foreach (JsonElement item in Each(world, "items"))
        {
            var prefab = new GameObject(item.GetProperty("name").GetString());
            prefab.transform.SetParent(held.transform, false);
            ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData.SharedData shared = data.m_shared;
            // Worked example: name "Stone" with no label gives m_name "$item_stone", and 209 maps
            // item_stone to "Stone"; with label "Grey rock", m_name is "Grey rock" itself and
            // item_stone also reads "Grey rock".
            shared.m_name = Text(item, "label", "$item_" + prefab.name.ToLowerInvariant());
            shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32) { name = prefab.name }, new Rect(0f, 0f, 32f, 32f), Vector2.zero) };
            // Enum.Parse here is case-sensitive and throws on a name the enum lacks; "Misc" is
            // used only when "type" is missing.
            shared.m_itemType = Enum.Parse<ItemDrop.ItemData.SharedData.ItemType>(Text(item, "type", "Misc"));
            shared.m_maxStackSize = Number(item, "stack", 1);
            shared.m_weight = (float)Real(item, "weight", 1);
            shared.m_value = Number(item, "value", 0);
            shared.m_food = (float)Real(item, "food", 0);
            shared.m_foodStamina = (float)Real(item, "foodStamina", 0);
            shared.m_foodBurnTime = (float)Real(item, "foodBurnTime", 0);
            shared.m_ammoType = Text(item, "ammo", "");
            shared.m_skillType = Enum.Parse<Skills.SkillType>(Text(item, "skill", "None"));
            // The mere presence of "durability" turns durability on, and current and maximum start
            // equal; without it the durability fields keep their prefab values.
            shared.m_useDurability = item.TryGetProperty("durability", out JsonElement durability);
            if (shared.m_useDurability) data.m_durability = shared.m_maxDurability = (float)durability.GetDouble();
            data.m_dropPrefab = prefab;
            Data(data, item);
            scene.m_prefabs.Add(prefab);
            // With two items of the same name, both reach ZNetScene's list, but the dictionary,
            // and so ObjectDB at 214, keeps only the later one.
            prefabs[prefab.name] = prefab;
            Localization.instance.AddWord("item_" + prefab.name.ToLowerInvariant(), Text(item, "label", prefab.name));
        }
        var registry = new GameObject("ObjectDB");
        // ObjectDB stays inactive until 225, so its Awake runs only after m_items and m_recipes
        // are filled.
        registry.SetActive(false);
        ObjectDB database = registry.AddComponent<ObjectDB>();
        database.m_items.AddRange(prefabs.Values);
        foreach (JsonElement row in Each(world, "recipes"))
        {
            // Recipe and resource items must be defined in this world file: the indexer throws
            // KeyNotFoundException for any other name, with no ZNetScene fallback as in Fill.
            var recipe = new Recipe { name = "Recipe_" + row.GetProperty("item").GetString(), m_item = prefabs[row.GetProperty("item").GetString()].GetComponent<ItemDrop>(), m_amount = Number(row, "amount", 1) };
            recipe.m_resources = Each(row, "resources").Select(x => new Piece.Requirement
            {
                m_resItem = prefabs[x.GetProperty("item").GetString()].GetComponent<ItemDrop>(),
                m_amount = Number(x, "amount", 1),
            }).ToArray();
            database.m_recipes.Add(recipe);
        }
        registry.SetActive(true);

        ZInput.Initialize();
        ZNet.IsSinglePlayer = true;
        new GameObject("ZNet").AddComponent<ZNet>();

        JsonElement hand = world.GetProperty("player");
        var body = new GameObject("Player");
        // The player is built inactive, so Player's Awake runs at 238 with position, id and name
        // already set.
        body.SetActive(false);
        body.transform.position = Position(hand);
        player = body.AddComponent<Player>();
        player.m_playerID = Number(hand, "id", 1);
        player.m_playerName = Text(hand, "name", "Player");
        body.SetActive(true);
        Fill(player.GetInventory(), hand, "inventory");
        // Two units up and eight behind the player along -z; the MainCamera tag lets Camera.main
        // find it.
        var eye = new GameObject("Main Camera") { tag = "MainCamera" };
        eye.transform.position = body.transform.position + new Vector3(0f, 2f, -8f);
        eye.AddComponent<Camera>();

        foreach (JsonElement row in Each(world, "chests"))
        {
            var piece = new GameObject(Text(row, "name", "Chest"));
            piece.SetActive(false);
            piece.transform.position = Position(row);
            piece.AddComponent<Piece>().m_name = piece.name;
            // A chest of another container type (a mod's drawer, say) names its type.
            var chest = (Container)piece.AddComponent(row.TryGetProperty("type", out JsonElement type) ? AccessTools.TypeByName(type.GetString()) : typeof(Container));
            chest.m_name = piece.name;
            // Without width or height a chest is 5 by 2, ten slots.
            chest.m_width = Number(row, "width", 5);
            chest.m_height = Number(row, "height", 2);
            piece.SetActive(true);
            // The owner is read with GetInt32 and widened to long, so an owner id beyond the int
            // range cannot be written in the world file; missing means 0.
            chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, (long)Number(row, "owner", 0));
            Fill(chest.GetInventory(), row, "items");
            chests.Add(chest);
        }
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("MaterialMan").AddComponent<MaterialMan>();
        new GameObject("Console").AddComponent<Console>();
    }

    private void Fill(Inventory inventory, JsonElement owner, string list)
    {
        foreach (JsonElement row in Each(owner, list))
        {
            // An item a mod added is among ZNetScene's prefabs, not the world file's.
            string name = row.GetProperty("item").GetString();
            // Worked example: "Wood" defined in the file uses its own prefab; a mod's item name
            // not in the file is looked up in ZNetScene; a name in neither must not appear.
            GameObject prefab = prefabs.TryGetValue(name, out GameObject own) ? own : ZNetScene.instance.GetPrefab(name);
            // Each row gets its own clone with the row's stack, default 1; nothing here caps the
            // stack at m_maxStackSize.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Number(row, "stack", 1);
            Data(item, row);
            // Worked example: {"item":"Wood","stack":20,"x":3} goes to slot 3,0; without "x" the
            // inventory picks the slot and any "y" is ignored.
            if (row.TryGetProperty("x", out JsonElement x)) inventory.AddItem(item, new Vector2i(x.GetInt32(), Number(row, "y", 0)));
            else inventory.AddItem(item);
        }
    }

    /// <summary>The item's custom data from the row's "data" (an item definition's holds for every item made from it).</summary>
    private static void Data(ItemDrop.ItemData item, JsonElement row)
    {
        // Values must be JSON strings: GetString throws for numbers or booleans and gives null for
        // JSON null. Row data is applied over what the clone already carries, key by key.
        foreach (JsonProperty pair in row.TryGetProperty("data", out JsonElement data) ? data.EnumerateObject() : Enumerable.Empty<JsonProperty>())
            item.m_customData[pair.Name] = pair.Value.GetString();
    }

    /// <summary>Reads lines until the input ends: a verb is the player's hand, anything else goes to the game's console.</summary>
    public void Run(TextReader input)
    {
        // ReadLine gives null only at the end of input, which ends the run.
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            // Skipped lines are not echoed and step no frame.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            System.Console.WriteLine("> " + line);
            Do(line);
            // Exactly one frame follows every command, wait included, so "wait 1" advances 31
            // frames in all.
            Host.Step(Frame);
        }
    }

    public void Do(string line)
    {
        int space = line.IndexOf(' ');
        // Worked example: "key LeftControl+Mouse2" gives verb "key" and rest "LeftControl+Mouse2";
        // "inv" alone gives rest "".
        string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        switch (verb)
        {
            case "key":
                // Key names are split on '+', trimmed and parsed ignoring case; an unknown name
                // throws and ends the run.
                Host.Hold(rest.Split('+').Select(x => Enum.Parse<KeyCode>(x.Trim(), true)));
                break;
            case "wait":
                // Invariant culture, so "0.5" parses the same under any system locale.
                Wait(float.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "open":
                InventoryGui.instance.Show(Chest(rest));
                break;
            case "close":
                InventoryGui.instance.Hide();
                break;
            case "click":
                GameObject control = Control(rest);
                if (control == null || !Host.Click(control)) Say("nothing to click named \"" + rest + "\"");
                break;
            case "type":
                // A literal backslash-n in the script becomes a newline, so one line can type
                // several.
                if (!Host.Type(rest.Replace("\\n", "\n"))) Say("no field has the focus");
                break;
            case "hover":
                Hover(rest);
                break;
            case "screen":
                Screen();
                break;
            case "drop":
                // The first matching stack in inventory order is dropped whole.
                ItemDrop.ItemData held = player.GetInventory().GetAllItems().FirstOrDefault(x => string.Equals(x.m_dropPrefab.name, rest, StringComparison.OrdinalIgnoreCase));
                if (held == null || !player.DropItem(player.GetInventory(), held, held.m_stack)) Say("no \"" + rest + "\" to drop");
                break;
            case "inv":
                // With no name the player's inventory is printed; for an unknown chest Chest
                // prints a notice and Print gets null and prints nothing.
                Print(rest.Length == 0 ? "inventory of " + player.GetPlayerName() : rest, rest.Length == 0 ? player.GetInventory() : Chest(rest)?.GetInventory());
                break;
            default:
                // The whole line, verb included, goes to the console, so any console command works
                // as a script line.
                Console.instance.TryRunCommand(line);
                break;
        }
    }

    /// <summary>Runs frames for that many seconds, paced like the game's frames so work on worker threads keeps up.</summary>
    public void Wait(float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Worked example: Wait(1) runs while frame/30 ≤ 1 + 1/60, so frames 1 to 30; the
        // half-frame margin keeps rounding from dropping the last one. Wait(0) runs no frame.
        for (int frame = 1; frame * Frame <= seconds + Frame / 2; frame++)
        {
            Host.Step(Frame);
            // Sleeps until the wall clock reaches frame × 33.3 ms since the wait began; when
            // frames run late there is no sleep and no frame is skipped.
            int ahead = (int)(frame * Frame * 1000 - clock.ElapsedMilliseconds);
            if (ahead > 0) System.Threading.Thread.Sleep(ahead);
        }
    }

    public void Stop() => UnityEngine.Object.Destroy(Plugin);

    private Container Chest(string name)
    {
        Container chest = chests.FirstOrDefault(x => string.Equals(x.m_name, name, StringComparison.OrdinalIgnoreCase));
        if (chest == null) Say("no chest named \"" + name + "\"");
        return chest;
    }

    /// <summary>The visible control with that text; failing that, the one whose tooltip says it, found by pointing at each.</summary>
    private static GameObject Control(string label)
    {
        // A control found by its text wins; tooltips are searched only when none is.
        Selectable control = Host.Control(label);
        if (control) return control.gameObject;
        // The visible tooltips are listed before any hovering starts. On a match the pointer stays
        // on that control; with none, 377 clears it.
        foreach (UITooltip tip in Host.Roots.SelectMany(x => x.GetComponentsInChildren<UITooltip>()).Where(Host.Visible).ToList())
        {
            Host.Hover(tip.gameObject);
            if (string.Equals(Plain(tip.m_topic), label, StringComparison.OrdinalIgnoreCase) || string.Equals(Plain(tip.m_text), label, StringComparison.OrdinalIgnoreCase))
                return tip.gameObject;
        }
        Host.Hover(null);
        return null;
    }

    /// <summary>
    /// Localizes first, then strips tags: "&lt;color=yellow&gt;Sort&lt;/color&gt;" gives "Sort",
    /// and null gives "".
    /// </summary>
    private static string Plain(string text) => Regex.Replace(Localization.instance.Localize(text ?? ""), "<[^>]*>", "").Trim();

    /// <summary>Points at the item in the player's grid or, failing that, in the open chest's.</summary>
    private void Hover(string name)
    {
        InventoryGui gui = InventoryGui.instance;
        InventoryGrid grid = null;
        ItemDrop.ItemData item = null;
        // The player's grid is searched before the chest's, and only the first match counts.
        foreach (InventoryGrid shown in new[] { gui.m_playerGrid, gui.ContainerGrid })
            if (item == null && (item = shown.GetInventory()?.GetAllItems().FirstOrDefault(x => string.Equals(x.m_dropPrefab.name, name, StringComparison.OrdinalIgnoreCase))) != null)
                grid = shown;
        // An item found while the inventory GUI is hidden still gives no cell, so the notice
        // prints and the hover is cleared.
        GameObject cell = item == null || !InventoryGui.IsVisible() ? null : grid.GetElement(item.m_gridPos.x, item.m_gridPos.y);
        if (cell == null) Say("no \"" + name + "\" in the shown inventory");
        Host.Hover(cell);
    }

    /// <summary>The shader property an outline around an object is drawn with.</summary>
    private static readonly int Outline = "_OutlineColor".GetStableHashCode();

    private void Screen()
    {
        foreach (Graphic text in Host.VisibleTexts())
        {
            string shown = Host.Shown(text).Trim();
            // Each line of a multi-line text keeps the "  | " prefix.
            if (shown.Length != 0) System.Console.WriteLine("  | " + shown.Replace("\n", "\n  | "));
        }
        foreach (Container chest in chests)
        {
            System.Console.WriteLine("  [hover " + chest.m_name + "] " + Plain(chest.GetHoverText()).Replace("\n", " / "));
            // Glow and outline lines print only when MaterialMan holds a value for that chest.
            if (MaterialMan.instance.TryGetValue(chest.gameObject, ShaderProps._EmissionColor, out Color glow))
                System.Console.WriteLine("  [glow " + chest.m_name + "] " + glow);
            if (MaterialMan.instance.TryGetValue(chest.gameObject, Outline, out Color line))
                System.Console.WriteLine("  [outline " + chest.m_name + "] " + line);
        }
    }

    private static void Print(string title, Inventory inventory)
    {
        if (inventory == null) return;
        System.Console.WriteLine("  " + title + ":");
        // Row by row from the top, left to right within a row.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().OrderBy(x => x.m_gridPos.y).ThenBy(x => x.m_gridPos.x))
            System.Console.WriteLine("    " + item.m_dropPrefab.name + " x" + item.m_stack + " at " + item.m_gridPos.x + "," + item.m_gridPos.y);
    }

    private static void Say(string text) => System.Console.WriteLine("  (" + text + ")");

    private static IEnumerable<JsonElement> Each(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out JsonElement list) ? list.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private static string Text(JsonElement owner, string name, string fallback) =>
        owner.TryGetProperty(name, out JsonElement value) ? value.GetString() : fallback;

    /// <summary>
    /// A missing property gives the fallback; a present one that is not an integer, 2.5 say, makes
    /// GetInt32 throw. In Text, a JSON null gives null, not the fallback.
    /// </summary>
    private static int Number(JsonElement owner, string name, int fallback) =>
        owner.TryGetProperty(name, out JsonElement value) ? value.GetInt32() : fallback;

    private static double Real(JsonElement owner, string name, double fallback) =>
        owner.TryGetProperty(name, out JsonElement value) ? value.GetDouble() : fallback;

    private static Vector3 Position(JsonElement owner)
    {
        // "position" is [x, y, z]; without it the object sits at the origin, and fewer than three
        // entries throw.
        if (!owner.TryGetProperty("position", out JsonElement at)) return Vector3.zero;
        return new Vector3((float)at[0].GetDouble(), (float)at[1].GetDouble(), (float)at[2].GetDouble());
    }
}
