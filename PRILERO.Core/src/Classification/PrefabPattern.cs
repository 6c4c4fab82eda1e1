/*
 * Holds one validated prefab selector, either an exact literal or a glob using * and ? wildcards,
 * and tests prefab names against it with case-sensitive character comparison. The constructor
 * counts literal and wildcard characters and rejects selectors whose wildcards do not fit the
 * chosen mode.
 */
using System;

namespace PRILERO.Core.Classification
{
    /// <summary>Compiled exact literal or glob prefab selector.</summary>
    sealed class PrefabPattern
    {
        internal string Selector { get; }
        internal int Literals { get; }
        internal int Stars { get; }
        internal int Questions { get; }

        internal PrefabPattern(string match, string selector)
        {
            // Selectors are 1 to 128 printable ASCII characters, excluding space and the listed
            // markup, quote, slash and bracket characters.
            if ((match != "exact" && match != "glob") || string.IsNullOrEmpty(selector) || selector.Length > 128)
                throw new ArgumentException("Bounded exact/glob selector required.");
            foreach (var c in selector)
                if (c < '!' || c > '~' || "<>&\"'/\\[]".IndexOf(c) >= 0)
                    throw new ArgumentException("Invalid prefab selector.");
            foreach (var c in selector) if (c == '*') Stars++; else if (c == '?') Questions++; else Literals++;
            if ((match == "exact") != (Stars + Questions == 0)) throw new ArgumentException("Exact disallows wildcards; glob requires them.");
            Selector = selector;
        }

        /// <summary>Greedy '*' matching with backtrack cost metered by ClassificationWork.</summary>
        internal bool Matches(string prefab, ClassificationWork work)
        {
            // star remembers the last * seen and mark the prefab position it currently covers; on
            // a mismatch the * absorbs one more character and matching resumes after it. Example:
            // a*c against abc fails on b, retries from c, and ends with the whole pattern
            // consumed.
            int value = 0, pattern = 0, star = -1, mark = 0;
            while (value < prefab.Length)
            {
                work.Spend();
                if (pattern < Selector.Length && Selector[pattern] != '*' &&
                    (Selector[pattern] == '?' || Selector[pattern] == prefab[value])) { pattern++; value++; continue; }
                if (pattern < Selector.Length && Selector[pattern] == '*') { star = pattern++; mark = value; continue; }
                if (star < 0) return false;
                pattern = star + 1; value = ++mark;
            }
            while (pattern < Selector.Length && Selector[pattern] == '*') { work.Spend(); pattern++; }
            return pattern == Selector.Length;
        }
    }
}
