using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// A one-time move of the stack key: a save that still holds the old default, Mouse2
    /// without modifiers, is moved once; any other binding is the player's own.
    /// </summary>
    public static class StackKey
    {
        /// <summary>
        /// Done looks for this exact id in the saved list; a different id would leave earlier marks
        /// unrecognised, and the move would run again.
        /// </summary>
        public const string MoveId = "stack-key-shift";

        /// <summary>The old default main key.</summary>
        public const string OldMainKey = "Mouse2";

        // True only while the move is not marked done and the saved bind is the old default
        // main key with no modifiers.
        public static bool ShouldMove(string savedMainKey, IEnumerable<string> savedModifiers, string moves)
        {
            // Null modifiers count as none; the key match is ordinal, so case must agree.
            return !Done(moves) && string.Equals(savedMainKey, OldMainKey, StringComparison.Ordinal)
                && !(savedModifiers ?? Array.Empty<string>()).Any();
        }

        public static bool Done(string moves)
        {
            return Ids(moves).Contains(MoveId, StringComparer.Ordinal);
        }

        public static string Mark(string moves)
        {
            // Marking twice gives the same text, since ids are deduplicated and sorted ordinally.
            // Example: " b,a" becomes "a,b,stack-key-shift".
            return string.Join(",", Ids(moves)
                .Append(MoveId).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal));
        }

        private static IEnumerable<string> Ids(string moves)
        {
            // Null reads as no ids; spaces around ids and empty entries are dropped.
            return (moves ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length != 0);
        }
    }
}
