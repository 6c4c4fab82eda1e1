// Stand-in for Valheim's screens, input and world state the plug-in asks about (Menu, Minimap, TextInput, StoreGui, EnemyHud,
// Localization, ZInput, ZoneSystem), written from the plug-in's calls.
using UnityEngine;

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

/// <summary>The trader's store screen; its coin is the currency.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public ItemDrop m_coinPrefab;

    private void Awake() => instance = this;
}

/// <summary>The creature health bars; m_baseHud is the bar's template.</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_baseHud;

    private void Awake() => instance = this;
}

/// <summary>Turns "$token" words into text. Words nobody added stay as they are, so text stays readable.</summary>
public class Localization
{
    public static Localization instance { get; } = new();
    public static event Action OnLanguageChange;
    private readonly Dictionary<string, string> m_words = new(StringComparer.Ordinal);
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    /// <summary>Switches the language and tells the listeners (that language's words are for the start to add).</summary>
    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text)
        => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$([\w.]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

/// <summary>The game's named input buttons.</summary>
public class ZInput
{
    public class ButtonDef
    {
        public KeyCode m_key;
        public int m_resetFrame = -1;
    }

    public static ZInput instance;
    private readonly Dictionary<string, ButtonDef> m_buttons = new();

    public static void Initialize() => instance = new ZInput();

    public static Vector3 pointerPosition => Input.mousePosition;

    public void AddButton(string name, KeyCode key) => m_buttons[name] = new ButtonDef { m_key = key };

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    public static bool GetButtonDown(string name)
        => instance?.GetButtonDef(name) is { } def && def.m_resetFrame != Time.frameCount && Input.GetKeyDown(def.m_key);

    /// <summary>This frame's press of the button is used up.</summary>
    public static void ResetButtonStatus(string name)
    {
        if (instance?.GetButtonDef(name) is { } def) def.m_resetFrame = Time.frameCount;
    }
}

public enum GlobalKeys { TeleportAll }

/// <summary>The world's global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<GlobalKeys> m_globalKeys = new();

    private void Awake() => instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}
