using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Interface;

/// <summary>
/// Compact name for a keyboard key. One table here, so the overview line and the hint say the same thing.
/// </summary>
public static class KeyNames
{
    static readonly Dictionary<string, string> Short = new(System.StringComparer.Ordinal)
    {
        ["Period"] = ".", ["Comma"] = ",", ["Slash"] = "/", ["Backslash"] = @"\", ["Semicolon"] = ";",
        ["Quote"] = "'", ["BackQuote"] = "`", ["Minus"] = "-", ["Equals"] = "=", ["Plus"] = "+",
        ["LeftBracket"] = "[", ["RightBracket"] = "]",
        ["LeftControl"] = "Ctrl", ["RightControl"] = "Ctrl", ["LeftShift"] = "Shift", ["RightShift"] = "Shift",
        ["LeftAlt"] = "Alt", ["RightAlt"] = "Alt", ["Return"] = "Enter", ["Escape"] = "Esc",
        ["Mouse0"] = "Left mouse", ["Mouse1"] = "Right mouse", ["Mouse2"] = "Middle mouse",
    };

    /// <summary>"Ctrl + Alt + K"; empty for no key at all, so an unset chord reads as unset and not as None.</summary>
    public static string Format(string mainKey, IEnumerable<string> modifiers = null)
    {
        // An unset key yields an empty string, so the caller can tell no key from a named one.
        if (string.IsNullOrEmpty(mainKey) || mainKey == "None") return "";
        // Left and right forms map to one word, so Distinct keeps "Ctrl" once when both are held.
        var names = (modifiers ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrEmpty(x) && x != "None").Select(Name).Distinct().ToList();
        names.Add(Name(mainKey));
        return string.Join(" + ", names);
    }

    static string Name(string key)
    {
        if (Short.TryGetValue(key, out var known)) return known;
        // The remaining spellings are regular: a row of digits, a numpad one and the mouse buttons.
        if (key.Length == 6 && key.StartsWith("Alpha", System.StringComparison.Ordinal)) return key.Substring(5);
        // A Keypad name keeps what follows the prefix, after "Num ".
        if (key.StartsWith("Keypad", System.StringComparison.Ordinal) && key.Length > 6) return "Num " + key.Substring(6);
        // Six-letter Mouse names number from one for display, so Mouse3 reads "Mouse 4".
        if (key.Length == 6 && key.StartsWith("Mouse", System.StringComparison.Ordinal)) return "Mouse " + (key[5] - '0' + 1);
        return key;
    }
}
