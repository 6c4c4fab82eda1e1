/*
 * Defines the named, portable form of one chest's rule settings, plus helpers that keep its ID and
 * name valid and one that records how reading a stored list went. RuleTemplate's constructor
 * checks the ID with TemplateIds and cleans the name with TemplateNames. It also refuses revision
 * zero and a bad author, then takes its lists from a ChestRuleEdit built from the inputs. Of, With
 * and WithRuleOf all go back through that constructor, so every derived template is checked again.
 * TemplateIds.New and TemplateNames.Free pick an unused value by asking a caller-supplied taken
 * test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Transfers;

namespace PRILERO.Core.Templates
{
    // A shared title: one chest's settings made portable and named, to be copied
    // onto any chest. Priority is part of it, because it decides which rule wins
    // when two both name a chest.
    public sealed class RuleTemplate
    {
        public string Id { get; }
        public string Name { get; }
        /// <summary>
        /// Never zero: the constructor refuses it.
        /// </summary>
        public ulong Revision { get; }
        /// <summary>
        /// Never null: empty when no author was given.
        /// </summary>
        public string By { get; }
        public IReadOnlyList<string> Categories { get; }
        public IReadOnlyList<string> Includes { get; }
        public IReadOnlyList<string> Excludes { get; }
        /// <summary>
        /// Keyed by filter dimension, as the ChestRuleEdit built in the constructor returns them.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>> Filters { get; }
        public int Priority { get; }

        public RuleTemplate(
            string id,
            string name,
            ulong revision,
            string by,
            IEnumerable<string> categories,
            IEnumerable<string> includes,
            IEnumerable<string> excludes,
            IEnumerable<KeyValuePair<string, IEnumerable<string>>> filters,
            int priority)
        {
            // An ID that fails here throws before any other argument is looked at.
            if (!TemplateIds.Valid(id))
                throw new ArgumentException("Invalid template ID.", nameof(id));
            Id = id;
            // Clean returns the trimmed name or null, so "  Iron  " is stored as "Iron" and a
            // blank name throws.
            Name = TemplateNames.Clean(name) ?? throw new ArgumentException("Invalid template name.", nameof(name));
            // Of defaults to 1, so a fresh template starts at the lowest allowed revision.
            if (revision == 0)
                throw new ArgumentOutOfRangeException(nameof(revision));
            Revision = revision;
            By = by ?? "";
            // char.IsControl also matches tab and newline, so a multi-line author is refused.
            if (By.Length > TemplateLimits.ByLength || By.Any(char.IsControl))
                throw new ArgumentException("Invalid template author.", nameof(by));

            // The stored lists are the ones this edit exposes, not the raw arguments, so the
            // template holds whatever form ChestRuleEdit gives them. The two nulls are values a
            // template does not carry.
            var edit = new ChestRuleEdit(categories, includes, excludes, null, priority, filters, null);
            // Each category goes through ClassificationValidation.Category before anything is
            // stored; an exception there means no template is built.
            foreach (var c in edit.Categories)
                ClassificationValidation.Category(c);
            Categories = edit.Categories;
            Includes = edit.Includes;
            Excludes = edit.Excludes;
            Filters = edit.Filters;
            // Priority is kept from the argument, not read back from the edit.
            Priority = priority;
        }

        // What a chest's settings become when named. Null when they are not the
        // whole of them (a custom rule), so there is nothing that could be named.
        public static RuleTemplate Of(RuleEditState state, string id, string name,
            ulong revision = 1, string by = "")
        {
            // RuleCopy.CanCopy decides whether the state is complete enough to name.
            if (!RuleCopy.CanCopy(state))
                return null;
            // state.Unknown entries are appended after state.Categories, so both end up in the one
            // Categories list in that order.
            return new RuleTemplate(
                id, name, revision, by,
                state.Categories.Concat(state.Unknown),
                state.Includes, state.Excludes,
                state.Filters.Select(x => new KeyValuePair<string, IEnumerable<string>>(x.Key, x.Value)),
                state.Priority);
        }

        /// <summary>
        /// Replaces only identity fields; a null argument keeps the current value. Because the
        /// constructor runs again, a new name is cleaned and checked, and a revision of 0 throws.
        /// </summary>
        public RuleTemplate With(string id = null, string name = null, ulong? revision = null, string by = null)
        {
            return new RuleTemplate(
                id ?? Id,
                name ?? Name,
                revision ?? Revision,
                by ?? By,
                Categories,
                Includes,
                Excludes,
                FilterPairs(),
                Priority);
        }

        // The same title with a new content, under the same name on purpose.
        public RuleTemplate WithRuleOf(RuleTemplate content, ulong revision)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));
            // ID, name and author stay from this template; categories, includes, excludes, filters
            // and priority come from content. The revision is taken exactly as passed, so the
            // caller chooses it and zero throws.
            return new RuleTemplate(Id, Name, revision, By, content.Categories,
                content.Includes, content.Excludes, content.FilterPairs(), content.Priority);
        }

        // The same rule, so republishing changes nothing.
        public bool SameRule(RuleTemplate other)
        {
            // Ignores Id, Name, Revision and By, so two templates differing only in name compare
            // equal. Lists must match in order and by ordinal comparison: [a, b] and [b, a]
            // differ. Filters are matched by key lookup, so their order does not matter, but each
            // key's values must match in order.
            return other != null
                && Priority == other.Priority
                && Categories.SequenceEqual(other.Categories, StringComparer.Ordinal)
                && Includes.SequenceEqual(other.Includes, StringComparer.Ordinal)
                && Excludes.SequenceEqual(other.Excludes, StringComparer.Ordinal)
                && Filters.Count == other.Filters.Count
                && Filters.All(x =>
                    other.Filters.TryGetValue(x.Key, out var b)
                    && b.SequenceEqual(x.Value, StringComparer.Ordinal));
        }

        public RuleCopy ToCopy()
        {
            return new RuleCopy(this);
        }

        /// <summary>
        /// Puts the filters back into the pair shape the constructor takes, so With and WithRuleOf
        /// can hand them on.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, IEnumerable<string>>> FilterPairs()
        {
            return Filters.Select(x => new KeyValuePair<string, IEnumerable<string>>(x.Key, x.Value));
        }
    }

    // IDs are ours alone: never asked of the player.
    public static class TemplateIds
    {
        /// <summary>
        /// Upper bound for Valid; New produces 12-character IDs.
        /// </summary>
        public const int Length = 32;

        public static bool Valid(string id)
        {
            // Accepts 1 to 32 characters, each a lowercase ASCII letter or a digit: "a1b2" passes,
            // while "A1B2", "" and "a-b" fail.
            return id != null
                && id.Length > 0 && id.Length <= Length
                && id.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'));
        }

        /// <summary>
        /// random is called with 36 for each character, and taken reports whether an ID is in use.
        /// After 64 taken candidates it gives up by throwing.
        /// </summary>
        public static string New(Func<int, int> random, Func<string, bool> taken)
        {
            const string Alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
            if (random == null)
                throw new ArgumentNullException(nameof(random));
            if (taken == null)
                throw new ArgumentNullException(nameof(taken));
            for (var attempt = 0; attempt < 64; attempt++)
            {
                var chars = new char[12];
                for (var i = 0; i < chars.Length; i++)
                    chars[i] = Alphabet[Math.Abs(random(Alphabet.Length)) % Alphabet.Length];
                var id = new string(chars);
                if (!taken(id))
                    return id;
            }
            throw new InvalidOperationException("No free template ID.");
        }
    }

    // Displayed names are unique regardless of case, because two titles named
    // alike are two chests named alike to every player there.
    public static class TemplateNames
    {
        /// <summary>
        /// Ordinal and case-insensitive: "Iron" and "IRON" are equal under it.
        /// </summary>
        public static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Returns the trimmed name, or null if it is empty, longer than TemplateLimits.NameLength,
        /// holds a control character or holds a surrogate that is not part of a complete pair.
        /// </summary>
        public static string Clean(string name)
        {
            var trimmed = (name ?? "").Trim();
            // Length counts UTF-16 units, so a character outside the basic plane uses two units of
            // the limit.
            if (trimmed.Length == 0 || trimmed.Length > TemplateLimits.NameLength)
                return null;
            for (var i = 0; i < trimmed.Length; i++)
            {
                var c = trimmed[i];
                if (char.IsControl(c))
                    return null;
                if (char.IsSurrogate(c))
                {
                    // A high surrogate must be followed directly by a low one; ++i steps over that
                    // low half. A lone low surrogate, or a high one at the end, makes the name
                    // invalid.
                    if (!char.IsHighSurrogate(c) || i + 1 == trimmed.Length || !char.IsLowSurrogate(trimmed[++i]))
                        return null;
                }
            }
            return trimmed;
        }

        // The name itself if nothing has it, otherwise the first with 2, 3, ...,
        // cut so the number always fits.
        public static string Free(string name, Func<string, bool> taken)
        {
            if (taken == null)
                throw new ArgumentNullException(nameof(taken));
            // The base name is cleaned first, so an invalid name throws instead of being numbered.
            var clean = Clean(name) ?? throw new ArgumentException("Invalid template name.", nameof(name));
            if (!taken(clean))
                return clean;
            // Tries " 2" through " 999"; when every one is taken, it throws.
            for (var n = 2; n < 1000; n++)
            {
                var suffix = " " + n.ToString(CultureInfo.InvariantCulture);
                // For a name already exactly NameLength long and n = 2, the suffix " 2" has length
                // 2, so the name is cut to NameLength - 2 before the suffix is added.
                var chosen = (clean.Length + suffix.Length) <= TemplateLimits.NameLength
                    ? clean
                    : Cut(clean, TemplateLimits.NameLength - suffix.Length);
                var candidate = chosen + suffix;
                if (!taken(candidate))
                    return candidate;
            }
            throw new InvalidOperationException("No free template name.");
        }

        /// <summary>
        /// Cuts text to at most length units, stepping back one unit if the cut would split a
        /// surrogate pair. TrimEnd stops the cut from leaving a double space before the number.
        /// </summary>
        private static string Cut(string text, int length)
        {
            if (length > 0 && char.IsHighSurrogate(text[length - 1]))
                length--;
            return text.Substring(0, length).TrimEnd();
        }
    }

    /// <summary>
    /// Result of reading a stored list: its state, the list if there is one, a diagnostic text, and
    /// whether saving over the source is allowed.
    /// </summary>
    public sealed class TemplateListRead
    {
        public TemplateReadState State { get; }
        public TemplateList List { get; }
        public string Diagnostic { get; }
        public bool Writable { get; }

        private TemplateListRead(TemplateReadState state, TemplateList list, string diagnostic, bool writable)
        {
            State = state;
            List = list;
            Diagnostic = diagnostic;
            Writable = writable;
        }

        internal static TemplateListRead Read(TemplateReadState state, TemplateList list, string diagnostic)
        {
            // Writable only when there is a list and the state is Valid or Empty; a Newer or
            // Malformed read carries no list and cannot be saved over.
            return new TemplateListRead(state, list, diagnostic, list != null && (state == TemplateReadState.Valid
                || state == TemplateReadState.Empty));
        }

        public static TemplateListRead Unreadable(string diagnostic)
        {
            // Malformed with no list; a null diagnostic becomes the empty string.
            return new TemplateListRead(TemplateReadState.Malformed, null, diagnostic ?? "", false);
        }

        // Fall back on the last good list without letting anyone overwrite the
        // unreadable file: a typo must not erase the work behind it.
        public static TemplateListRead Kept(TemplateListRead unreadable, TemplateList last)
        {
            if (unreadable == null)
                throw new ArgumentNullException(nameof(unreadable));
            // State and diagnostic stay those of the failed read, so callers still see why it
            // failed. List becomes the last good one, and Writable is false.
            return new TemplateListRead(unreadable.State, last ?? throw new ArgumentNullException(nameof(last)),
                unreadable.Diagnostic, false);
        }
    }
}
