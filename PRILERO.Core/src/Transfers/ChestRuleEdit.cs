/*
 * Builds an editor view of a ChestRules object. From turns each full and preserved rule into an
 * Alternative row, picks one filter key to edit, and merges the categories of the rows with that
 * key. Rows it leaves out, plus one for an overflow flag, are counted in HiddenParts. The
 * constructor bounds, validates, deduplicates and ordinally sorts each list and filter input into
 * read-only collections, so every property except HiddenParts is fixed after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers
{
    /// <summary>The editor-only logical rule projection.</summary>
    public sealed class ChestRuleEdit
    {
        /// <summary>
        /// One rule seen by the editor. Alternatives sets either Full or Preserved. Key is the
        /// canonical string of its non-empty filters.
        /// </summary>
        internal sealed class Alternative
        {
            internal string Key = "";
            internal bool HasCategories;
            internal IEnumerable<string> Known = Array.Empty<string>();
            internal IEnumerable<string> Unknown = Array.Empty<string>();
            internal IReadOnlyDictionary<string, IReadOnlyList<string>> Filters = null!;
            internal ClassificationFilterRule? Full;
            internal ChestRuleAlternative? Preserved;
        }
        public const int MaximumPriority = 999;
        public ChestRuleEdit(IEnumerable<string> categories, IEnumerable<string> includes, IEnumerable<string> excludes, IEnumerable<string>? unknownCategories = null, int? priority = null, IEnumerable<KeyValuePair<string, IEnumerable<string>>>? filters = null, IEnumerable<KeyValuePair<string, IEnumerable<string>>>? editedFilters = null)
        {
            Categories = Own(categories, 256);
            Includes = Own(includes, 2048);
            Excludes = Own(excludes, 2048);
            UnknownCategories = Own(unknownCategories, 256);
            // A null priority passes this check, because lifted comparisons with null are false.
            if (priority < -MaximumPriority || priority > MaximumPriority)
            {
                throw new ArgumentOutOfRangeException(nameof(priority));
            }
            Priority = priority;
            Filters = OwnFilters(filters);
            EditedFilters = OwnFilters(editedFilters);
        }

        public IReadOnlyList<string> Categories { get; }
        public IReadOnlyList<string> Includes { get; }
        public IReadOnlyList<string> Excludes { get; }
        public IReadOnlyList<string> UnknownCategories { get; }
        public int HiddenParts { get; private set; }
        public int? Priority { get; }
        public IReadOnlyDictionary<string, IReadOnlyList<string>> Filters { get; }
        public IReadOnlyDictionary<string, IReadOnlyList<string>> EditedFilters { get; }

        public static ChestRuleEdit From(ChestRules rules, bool withFilters = false)
        {
            if (rules is null)
            {
                throw new ArgumentNullException(nameof(rules));
            }

            var rows = Alternatives(rules).ToArray();
            var key = "";
            // From clamps an out-of-range stored priority, so 1500 becomes 999, where the
            // constructor would throw.
            var priority = Math.Max(-MaximumPriority, Math.Min(MaximumPriority, rules.Priority));
            // A filtered key is tried only when no unfiltered row has categories. Otherwise key
            // stays empty and only unfiltered rows with categories are edited.
            if (withFilters && !rows.Any(x => x.Key.Length == 0 && x.HasCategories))
            {
                var explicitRows = rows.Where(x => x.Key.Length != 0).ToArray();
                var explicitKeys = explicitRows.Select(x => x.Key).Distinct(StringComparer.Ordinal).ToArray();
                // Only one distinct filter key may appear. If several rows share it, each of them
                // must have categories, or a single categoryless row is accepted on its own.
                if (explicitKeys.Length == 1 && (explicitRows.All(x => x.HasCategories) || explicitRows.Length == 1))
                {
                    key = explicitKeys[0];
                }
            }

            var edit = rows.Where(x => Edited(x, key)).ToArray();
            // When key is non-empty, edit[0] exists because key was taken from a row that Edited
            // accepts. The same filters seed both Filters and EditedFilters.
            var filters = key.Length == 0 ? null : edit[0].Filters.Select(x => new KeyValuePair<string, IEnumerable<string>>(x.Key, x.Value)).ToArray();
            // HiddenParts counts the rows left out of the edit, plus one when the rules
            // overflowed.
            return new ChestRuleEdit(
                edit.SelectMany(x => x.Known), rules.Includes, rules.Excludes, edit.SelectMany(x => x.Unknown), priority,
                filters, filters) { HiddenParts = rows.Length - edit.Length + (rules.Overflow ? 1 : 0) };
        }

        /// <summary>
        /// Full rows come first, then preserved ones. Preserved rows always count as having
        /// categories and add their unknown categories. Their known categories are empty when they
        /// have no effective rule.
        /// </summary>
        internal static IEnumerable<Alternative> Alternatives(ChestRules rules) =>
            rules.FullRules.Select(x => new Alternative { Key = Key(x.Filters), HasCategories = x.Categories.Count != 0, Filters = x.Filters, Known = x.Categories, Full = x })
                .Concat(rules.Preserved.Select(x => new Alternative { Key = Key(x.Filters), HasCategories = true, Filters = x.Filters, Known = x.Effective?.Categories ?? Array.Empty<string>(), Unknown = x.UnknownCategories, Preserved = x }));

        /// <summary>
        /// With an empty key, only unfiltered rows with categories match. With a filter key, any
        /// row with that key matches, even one with no categories.
        /// </summary>
        internal static bool Edited(Alternative row, string key) => row.Key == key && (row.HasCategories || key.Length != 0);

        /// <summary>
        /// Empty value lists are skipped, and keys and values are sorted ordinally. For example
        /// {b:[y,x], a:[z], c:[]} gives "a=z;b=x,y".
        /// </summary>
        internal static string Key(IReadOnlyDictionary<string, IReadOnlyList<string>> filters) => string.Join(";", filters.Where(x => x.Value.Count != 0).OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => x.Key + "=" + string.Join(",", x.Value.OrderBy(v => v, StringComparer.Ordinal))));

        private static IReadOnlyDictionary<string, IReadOnlyList<string>> OwnFilters(IEnumerable<KeyValuePair<string, IEnumerable<string>>>? input)
        {
            var prepared = new SortedDictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            // At most 32 dimensions and 64 values per dimension. A null value list throws
            // ArgumentNullException.
            foreach (var item in ClassificationValidation.Bounded(input ?? Array.Empty<KeyValuePair<string, IEnumerable<string>>>(), 32))
            {
                var owned = ClassificationValidation.Bounded(item.Value ?? throw new ArgumentNullException(nameof(input)), 64)
                    .Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
                ClassificationFilters.ValidateRuleFilter(item.Key, owned);
                // Only dimensions already added, which are those with values, are found here. So a
                // repeat of a dimension whose earlier list was empty is not rejected.
                if (prepared.ContainsKey(item.Key))
                {
                    throw new ArgumentException("Duplicate filter dimension.");
                }
                // Empty dimensions are dropped, matching how Key ignores them.
                if (owned.Length != 0)
                {
                    prepared.Add(item.Key, Array.AsReadOnly(owned));
                }
            }
            return new ReadOnlyDictionary<string, IReadOnlyList<string>>(prepared);
        }
        private static IReadOnlyList<string> Own(IEnumerable<string>? input, int limit)
        {
            // Each value is checked against a 2048-length text limit before duplicates are removed
            // and the values are sorted.
            var values = ClassificationValidation.Bounded(input ?? Array.Empty<string>(), limit);
            foreach (var value in values)
            {
                ClassificationValidation.Text(value, 2048);
            }
            return Array.AsReadOnly(values.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray());
        }
    }
}
