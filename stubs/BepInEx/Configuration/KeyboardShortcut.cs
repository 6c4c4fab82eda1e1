// Stand-in for BepInEx's BepInEx.Configuration.KeyboardShortcut, written from the plug-in's calls: a main key with
// modifier keys, written in the .cfg file as "Period + LeftControl".
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        // Modifier keys: a shortcut is not down while one of these that it does not name is held,
        // so Period and Ctrl+Period are two different shortcuts.
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand,
        };

        private readonly KeyCode[] keys;

        public static readonly KeyboardShortcut Empty = new();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        private KeyCode[] Keys => keys ?? new[] { KeyCode.None };

        public KeyCode MainKey => Keys[0];
        public IEnumerable<KeyCode> Modifiers => Keys.Skip(1);

        /// <summary>True in the frame the main key goes down while exactly the shortcut's modifiers are held.</summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !UnityInput.Current.GetKeyDown(MainKey)) return false;
            KeyCode[] all = Keys;
            return Modifiers.All(UnityInput.Current.GetKey)
                   && ModifierKeys.Where(k => !all.Contains(k)).All(k => !UnityInput.Current.GetKey(k));
        }

        public string Serialize() => string.Join(" + ", Keys);

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] parsed = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            return parsed.Length == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }

        public override string ToString()
            => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));

        public override bool Equals(object? obj)
            => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));

        public override int GetHashCode() => Keys.Aggregate((int)MainKey, (hash, key) => hash ^ ((int)key * 397));
    }
}
