using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// A remembered key chord as text for the player to read, from the key's constant names.
    /// </summary>
    public static class KeyNames
    {
        /// <summary>Keys whose constant names a player would rather read as their symbol.</summary>
        static readonly Dictionary<string, string> Symbols = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Period"] = ".",
            ["Comma"] = ",",
            ["Slash"] = "/",
            ["Backslash"] = @"\",
            ["Semicolon"] = ";",
            ["Quote"] = "'",
            ["BackQuote"] = "`",
            ["Minus"] = "-",
            ["Equals"] = "=",
            ["Plus"] = "+",
            ["LeftBracket"] = "[",
            ["RightBracket"] = "]",
        };

        /// <remarks>Keys shown as a localised word rather than as their constant name.</remarks>
        static readonly Dictionary<string, Message> Words = new Dictionary<string, Message>(StringComparer.Ordinal)
        {
            ["LeftControl"] = Message.Of("prilero_key_ctrl"),
            ["RightControl"] = Message.Of("prilero_key_ctrl"),
            ["LeftShift"] = Message.Of("prilero_key_shift"),
            ["RightShift"] = Message.Of("prilero_key_shift"),
            ["LeftAlt"] = Message.Of("prilero_key_alt"),
            ["RightAlt"] = Message.Of("prilero_key_alt"),
            ["Return"] = Message.Of("prilero_key_enter"),
            ["Escape"] = Message.Of("prilero_key_esc"),
            ["Mouse0"] = Message.Of("prilero_key_mouse_left"),
            ["Mouse1"] = Message.Of("prilero_key_mouse_right"),
            ["Mouse2"] = Message.Of("prilero_key_mouse_middle"),
        };

        /// <param name="modifiers">Most significant first, the game's own order.</param>
        /// <returns><c>null</c> when there is no main key — a chord remembered as unbound.</returns>
        public static MessageList Format(string mainKey, IEnumerable<string> modifiers = null)
        {
            // An empty key or "None" means the chord is unbound, so there is nothing to show.
            if (string.IsNullOrEmpty(mainKey) || mainKey == "None")
            {
                return null;
            }

            // Left and right are the same physical modifier as far as the chord
            // is concerned, and a player reads two like them as one key.
            List<object> parts = (modifiers ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrEmpty(x) && x != "None")
                .Select(Name)
                .Distinct()
                .ToList();
            // The main key always goes last. It is not checked against the modifiers, so it can
            // repeat one of them.
            parts.Add(Name(mainKey));
            return MessageList.Of(ListKind.Keys, parts);
        }

        static object Name(string key)
        {
            // Symbols are tested before Words and the name patterns, so a key listed there always
            // shows as its symbol.
            if (Symbols.TryGetValue(key, out string symbol))
            {
                return symbol;
            }

            if (Words.TryGetValue(key, out Message word))
            {
                return word;
            }

            // Only the six-letter form is handled: "Alpha7" becomes "7".
            if (key.Length == 6 && key.StartsWith("Alpha", StringComparison.Ordinal))
            {
                return key.Substring(5);
            }

            // A number pad key says so: printed bare it would read as the same key as the
            // one on the main row.
            if (key.StartsWith("Keypad", StringComparison.Ordinal) && key.Length > 6)
            {
                // "Keypad5" passes "5" to the message, and "KeypadEnter" passes "Enter". A bare
                // "Keypad" is left to the fallbacks below.
                return Message.Of("prilero_key_numpad").With("key", key.Substring(6));
            }

            // The buttons Mouse0 to Mouse2 are caught by Words first, so this handles the rest as
            // one-based: "Mouse3" reads as 4.
            if (key.Length == 6 && key.StartsWith("Mouse", StringComparison.Ordinal))
            {
                return Message.Of("prilero_key_mouse").With("number", (key[5] - '0') + 1);
            }

            // Any other key is shown by its constant name unchanged.
            return key;
        }
    }
}
