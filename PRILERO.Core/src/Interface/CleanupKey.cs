using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// The cleanup key's defaults and the rules for combining it with the
    /// stash key.
    /// </summary>
    public static class CleanupKey
    {
        /// <summary>The modifier used while the cleanup key has none of its own.</summary>
        public const string FallbackModifier = "LeftControl";

        /// <summary>The default cleanup key: Control + Period.</summary>
        public static readonly KeyChord Default = new KeyChord("Period", new[] { "LeftControl" });

        /// <summary>
        /// The cleanup key combined with the stash key: the stash key's main
        /// key, with the cleanup key's own modifiers (or the fallback modifier
        /// when it has none) added to the stash key's modifiers. Null while
        /// either key is unset.
        /// </summary>
        public static KeyChord WithAzu(KeyChord own, KeyChord azuStore)
        {
            // Either key unset gives no combined key at all, so a caller has nothing to register.
            if (own.IsNone || azuStore.IsNone) return null;
            // A cleanup key without modifiers borrows Left Control. For example, cleanup Period
            // alone with stash key P plus LeftShift gives P with LeftControl and LeftShift.
            var modifiers = own.Modifiers.Count > 0 ? own.Modifiers : new[] { FallbackModifier };
            // The main key is always the stash key's, and the cleanup key's own main key is
            // dropped.
            return new KeyChord(azuStore.MainKey, modifiers.Concat(azuStore.Modifiers));
        }

        /// <summary>
        /// Same main key and the same modifiers ignoring which side. One rule
        /// for everything that tests whether the two keys can clash.
        /// </summary>
        public static bool Same(KeyChord a, KeyChord b)
        {
            if (a == null || b == null || a.IsNone || b.IsNone) return false;
            if (a.MainKey != b.MainKey) return false;
            // Sides are folded away and compared as sets, so order and repeats do not matter, and
            // LeftShift matches RightShift.
            var left = new HashSet<string>(a.Modifiers.Select(Sideless));
            return left.SetEquals(b.Modifiers.Select(Sideless));
        }

        /// <summary>
        /// The key that is the other side of a modifier, or null for anything
        /// else. A setting only ever stores the pressed side, so pressing Left
        /// for a chord the menu lists as Right Control is the same press.
        /// </summary>
        public static string OtherSide(string key)
        {
            // "Left" is 4 characters and "Right" is 5. The rest must be a listed modifier, so
            // "LeftArrow" gives null.
            if (key.StartsWith("Left", StringComparison.Ordinal)
                && IsModifier(key.Substring(4))) return "Right" + key.Substring(4);
            if (key.StartsWith("Right", StringComparison.Ordinal)
                && IsModifier(key.Substring(5))) return "Left" + key.Substring(5);
            return null;
        }

        private static bool IsModifier(string side)
        {
            return side == "Control" || side == "Shift" || side == "Alt"
                || side == "Command" || side == "Apple" || side == "Windows";
        }

        private static string Sideless(string key)
        {
            // Only real modifiers lose their side, so a key such as "LeftArrow" is compared whole.
            return OtherSide(key) != null
                ? (key.StartsWith("Left", StringComparison.Ordinal)
                    ? key.Substring("Left".Length)
                    : key.Substring("Right".Length))
                : key;
        }
    }
}
