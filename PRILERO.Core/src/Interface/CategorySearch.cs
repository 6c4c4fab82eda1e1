/*
 * Matches a typed query against shown category names and item names, ignoring case and diacritics
 * under the current culture, and turns the matches into the rows of a filtered category tree. Find
 * builds a CategorySearchResult. Its Hits set holds the matched categories plus the category each
 * matched item was filed under, and Rows walks that set to force ancestors open and hide rows off
 * those paths. Note and Members build the short item summary for one category, and Smallest picks
 * the single category an item hit is shown under. CategoryWait turns loading flags and server
 * stage state into a wait state and then into message keys, without side effects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface
{
    /// <summary>A live filter over categories and items.</summary>
    public sealed class CategorySearchResult
    {
        /// <summary>Empty means no active filter.</summary>
        public string Query { get; }

        /// <summary>
        /// Matched category ids in search order, never more than MaximumCategories.
        /// </summary>
        public IReadOnlyList<string> Categories { get; }

        public IReadOnlyList<ItemSearchHit> Items { get; }

        /// <summary>
        /// Ordinal union of matched categories and the categories that matched items were filed
        /// under, so Rows tests both kinds with one lookup.
        /// </summary>
        public IReadOnlyCollection<string> Hits { get; }

        public bool Active { get { return Query.Length > 0; } }

        public IReadOnlyList<string> Names(string category)
        {
            // Keeps item hits filed under this exact category id and returns their display names
            // in hit order, with duplicates removed by the current culture's string rules.
            return Items.Where(x => StringComparer.Ordinal.Equals(x.Category, category))
                        .Select(x => x.Name)
                        .Distinct(StringComparer.CurrentCulture)
                        .ToArray();
        }

        internal CategorySearchResult(string query, IReadOnlyList<string> categories, IReadOnlyList<ItemSearchHit> items)
        {
            Query = query;
            Categories = categories;
            Items = items;
            Hits = new HashSet<string>(categories.Concat(items.Select(x => x.Category)), StringComparer.Ordinal);
        }

        /// <summary>
        /// A shared empty result: its empty Query makes Active false, so Rows falls back to the
        /// unfiltered tree.
        /// </summary>
        public static readonly CategorySearchResult None = new CategorySearchResult("", Array.Empty<string>(), Array.Empty<ItemSearchHit>());
    }

    /// <summary>Culture-aware substring search with the existing localized names.</summary>
    public static class CategorySearch
    {
        /// <summary>
        /// A trimmed query shorter than MinimumQuery yields None, and a longer one is cut to
        /// MaximumQuery characters before any matching.
        /// </summary>
        public const int MinimumQuery = 2;
        public const int MaximumQuery = 64;
        public const int MaximumItems = 8;
        public const int MaximumCategories = 24;
        /// <summary>
        /// The most item names a Note lists before it reports the rest as left out.
        /// </summary>
        public const int NoteNames = 2;

        public static CategorySearchResult Find(CategoryNames names, string query, IEnumerable<SearchableItem> items, Func<string, int> memberCount)
        {
            if (names == null || items == null || memberCount == null) throw new ArgumentNullException("names");
            var taxonomy = names.Taxonomy;
            var text = (query ?? "").Trim();
            if (text.Length > MaximumQuery) text = text.Substring(0, MaximumQuery);
            if (text.Length < MinimumQuery) return CategorySearchResult.None;

            var compare = CultureInfo.CurrentCulture.CompareInfo;
            // Matches anywhere in the value, ignoring case and diacritics.
            int Plain(string value)
            {
                return compare.IndexOf(value, text,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
            }
            // English needs a word start, while CJK runs words together.
            int Index(string value)
            {
                // Accepts a hit only at a word start, otherwise resuming one character later. For
                // query "ron", "Iron" hits at 1 after the letter 'I', so the search goes on and
                // returns -1, while "Raw ron" hits at 4 after a space and returns 4. A mid-word
                // hit also counts when the matched character or the one before it passes Script.
                var at = 0;
                while (at < value.Length)
                {
                    var hit = compare.IndexOf(value, text, at,
                        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
                    if (hit < 0) return -1;
                    if (hit == 0 || !char.IsLetterOrDigit(value[hit - 1])
                        || Script(value[hit]) || Script(value[hit - 1])) return hit;
                    at = hit + 1;
                }
                return -1;
            }
            // Null items are dropped once and the list is reused by every pass below.
            var all = items.Where(x => x != null).ToList();
            // Keeps categories whose shown name matches and that have members. Names starting with
            // the query come first, then DisplayRank, shown name and ordinal id, so the order is
            // stable; at most MaximumCategories are kept.
            Func<Func<string, int>, string[]> categoryHits = lookup => taxonomy.Categories.Values
                .Where(x => lookup(names.Shown(x.Id)) >= 0 && memberCount(x.Id) > 0)
                .OrderBy(x => lookup(names.Shown(x.Id)) != 0 ? 1 : 0)
                .ThenBy(x => x.DisplayRank)
                .ThenBy(x => names.Shown(x.Id), StringComparer.CurrentCulture)
                .ThenBy(x => x.Id, StringComparer.Ordinal)
                .Take(MaximumCategories)
                .Select(x => x.Id)
                .ToArray();
            // Orders items by their score, then shorter name, name and prefab, and files each
            // under the category Smallest picks. Items with no known category are skipped and do
            // not count toward the MaximumItems cap.
            Func<Func<SearchableItem, int>, List<ItemSearchHit>> singleHits = at =>
            {
                var hits = new List<ItemSearchHit>();
                foreach (var it in all.Select(x => (item: x, at: at(x)))
                             .Where(x => x.at >= 0)
                             .OrderBy(x => x.at)
                             .ThenBy(x => x.item.Name.Length)
                             .ThenBy(x => x.item.Name, StringComparer.CurrentCulture)
                             .ThenBy(x => x.item.Prefab, StringComparer.Ordinal))
                {
                    var item = it.item;
                    var category = Smallest(taxonomy, item.Categories, memberCount);
                    if (category == null) continue;
                    hits.Add(new ItemSearchHit(item.Prefab, item.Name, category));
                    if (hits.Count == MaximumItems) break;
                }
                return hits;
            };
            // Each later pass runs only when the earlier one found nothing at all: word starts
            // first, then plain substrings. Band makes a name that starts with the query outrank
            // later matches, while all mid-name matches tie and fall back to name length.
            var cats = categoryHits(x => Index(x));
            var its = singleHits(x => Band(Index(x.Name)));
            if (cats.Length == 0 && its.Count == 0)
            {
                cats = categoryHits(Plain);
                its = singleHits(x => Band(Plain(x.Name)));
            }
            // Prefab ids are code, so they stay an exact fallback.
            if (cats.Length == 0 && its.Count == 0) its = singleHits(x => Plain(x.Prefab) >= 0 ? 0 : -1);
            // The result keeps the trimmed, shortened text, so Query shows what was actually
            // searched.
            return new CategorySearchResult(text, Array.AsReadOnly(cats), its.AsReadOnly());
        }

        // Earlier is stronger, with a shorter name before the alphabet.
        internal static int Band(int at)
        {
            // Collapses a match position into three scores: -1 stays -1, 0 gives 0, and any later
            // position such as 7 gives 1.
            return at < 0 ? -1 : at == 0 ? 0 : 1;
        }

        // A boundary decides when English words need one; this decides when CJK words don't.
        internal static bool Script(char c)
        {
            // True only for OtherLetter characters inside the listed blocks, so Latin letters,
            // digits and punctuation still need a word boundary.
            return char.GetUnicodeCategory(c) == UnicodeCategory.OtherLetter
                && (c >= 0x3040 && c <= 0x30FF
                    || c >= 0x4E00 && c <= 0x9FFF
                    || c >= 0x3400 && c <= 0x4DBF
                    || c >= 0xF900 && c <= 0xFAFF
                    || c >= 0x0E00 && c <= 0x0EFF
                    || c >= 0x1000 && c <= 0x109F
                    || c >= 0x1780 && c <= 0x17FF);
        }

        /// <summary>A note names at most two of the category's items, or says that some or all are left out.</summary>
        public static Message Note(string category, IReadOnlyList<string> names, int shown)
        {
            if (names == null) throw new ArgumentNullException("names");
            // A category with no listed names gets no note at all.
            if (names.Count == 0) return null;
            // Clamps shown to between 0 and the smaller of NoteNames and the name count. With 5
            // names and shown 3 it becomes 2, giving the "cut" note with two names; 0 gives the
            // "hidden" note; 2 of 2 gives the full list.
            shown = Math.Max(0, Math.Min(Math.Min(shown, NoteNames), names.Count));
            var list = shown == 0
                ? Message.Of("prilero_tree_note_hidden")
                : names.Count > shown
                    ? Message.Of("prilero_tree_note_cut").With("names", MessageList.Of(ListKind.Comma, names.Take(shown)))
                    : Message.Of("prilero_tree_note_names").With("names", MessageList.Of(ListKind.Comma, names.Take(shown)));
            return Message.Of("prilero_tree_note").With("category", category ?? "")
                .With("note", list, Tone.Faint);
        }

        /// <summary>
        /// Lists up to maximum prefab ids from the category: those in first that belong to it come
        /// first, in first's order, then the remaining members in ordinal prefab order.
        /// </summary>
        public static IReadOnlyList<string> Members(IEnumerable<SearchableItem> items, string category,
            IEnumerable<string> first, int maximum)
        {
            if (items == null || category == null || first == null) throw new ArgumentNullException("items");
            var output = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var inside = items.Where(x => x != null && x.Categories.Contains(category, StringComparer.Ordinal)).ToList();
            var members = new HashSet<string>(inside.Select(x => x.Prefab), StringComparer.Ordinal);
            foreach (var prefab in first.Where(members.Contains).Concat(inside.OrderBy(x => x.Prefab, StringComparer.Ordinal).Select(x => x.Prefab)))
            {
                // The cap is checked before adding, so a maximum of zero or less returns an empty
                // list.
                if (output.Count >= maximum) break;
                // Skips duplicates between first and the sorted member list, and repeats within
                // first.
                if (seen.Add(prefab)) output.Add(prefab);
            }
            return output;
        }

        /// <summary>The existing category with the fewest members that holds the item, the deepest on a tie.</summary>
        public static string Smallest(ClassificationTaxonomy taxonomy, IEnumerable<string> categories, Func<string, int> memberCount)
        {
            // Ignores ids missing from the taxonomy and sorts counts of zero or less last, as
            // int.MaxValue. Ties go to the deeper category, then to ordinal id. Returns null when
            // no listed category exists.
            return categories.Where(taxonomy.Categories.ContainsKey)
                 .OrderBy(x => { var n = memberCount(x); return n <= 0 ? int.MaxValue : n; })
                 .ThenByDescending(taxonomy.DepthOf)
                 .ThenBy(x => x, StringComparer.Ordinal)
                 .FirstOrDefault();
        }

        // Without an active search this equals CategorySelection.Rows.
        public static IReadOnlyList<CategoryTreeRow> Rows(CategoryNames names,
            IReadOnlyCollection<string> stored, Func<string, bool> hasMembers,
            ICollection<string> expanded, ICollection<string> collapsed, CategorySearchResult search,
            CategoryGrouping groups = null)
        {
            if (search == null || names == null) throw new ArgumentNullException("search");
            if (groups == null) groups = CategoryGrouping.None;
            // With no active search, the result is exactly the unfiltered tree.
            if (!search.Active) return CategorySelection.Rows(names, stored, hasMembers, expanded, collapsed, groups);

            var taxonomy = names.Taxonomy;
            var path = new HashSet<string>(StringComparer.Ordinal);
            // Collects every ancestor of every hit. lead ends at the topmost ancestor, or at the
            // hit itself when it has no parent, and that root's group is added so its header row
            // is opened too.
            foreach (var hit in search.Hits)
            {
                var lead = hit;
                for (var id = taxonomy.ParentOf(hit); id != null; id = taxonomy.ParentOf(id))
                {
                    path.Add(id);
                    lead = id;
                }
                if (!taxonomy.Categories.ContainsKey(lead)) continue;
                var group = groups.Of(lead);
                if (group != null) path.Add(group.Id);
            }
            // Path rows are forced open, even where the player collapsed them, so every hit can be
            // reached.
            var opened = new HashSet<string>(expanded.Concat(path), StringComparer.Ordinal);
            var closed = new HashSet<string>(collapsed.Where(x => !path.Contains(x)), StringComparer.Ordinal);

            // A row shows when it lies on a hit's path, is a hit itself, or descends from a hit,
            // so the subtree under a matched category stays browsable.
            bool Visible(string id)
            {
                if (path.Contains(id)) return true;
                for (var cat = id; cat != null; cat = taxonomy.ParentOf(cat))
                    if (search.Hits.Contains(cat)) return true;
                return false;
            }
            // hasMembers is widened so hit and path rows survive even when they have no members of
            // their own.
            return CategorySelection.Rows(names, stored, x => hasMembers(x) || path.Contains(x)
                || search.Hits.Contains(x), opened, closed, groups).Where(x => Visible(x.Id)).ToArray();
        }
    }

    /// <summary>Side-effect-free copy for panels that cannot read or start anything.</summary>
    public static class CategoryWait
    {
        public static bool ServerFailed(bool managedClient, bool categoriesReady, Classification.ServerStageState current)
        {
            // A null current makes the null-conditional comparison false, so no stage state never
            // counts as a server failure.
            return managedClient && !categoriesReady && current?.Condition == Classification.ServerStageCondition.Failed;
        }

        public static bool ServerRebuildFailed(bool managedClient, bool categoriesReady, Classification.ServerStageState current)
        {
            // The same failed condition as ServerFailed, but counted only once categories are
            // already loaded.
            return managedClient && categoriesReady && current?.Condition == Classification.ServerStageCondition.Failed;
        }

        public static Classification.CategoryWaitState State(bool managedClient, bool categoriesReady,
            bool gaveUp, Classification.ServerStageState current)
        {
            // Giving up takes precedence over a server failure. A ready state, or one with neither
            // failure, yields Loading.
            return categoriesReady ? Classification.CategoryWaitState.Loading
                : gaveUp ? Classification.CategoryWaitState.Failed
                : ServerFailed(managedClient, false, current) ? Classification.CategoryWaitState.ServerFailed
                : Classification.CategoryWaitState.Loading;
        }

        public static Message Run(Classification.CategoryWaitState state)
        {
            // ServerFailed and Failed pick their own keys, and every other state uses the loading
            // key; StashNothing and AzuPending follow the same pattern below.
            var key = state == Classification.CategoryWaitState.ServerFailed ? "prilero_run_categories_server_failed"
                : state == Classification.CategoryWaitState.Failed ? "prilero_run_categories_failed"
                : "prilero_run_categories_loading";
            return Message.Of(key);
        }

        public static Message StashNothing(Classification.CategoryWaitState state)
        {
            var key = state == Classification.CategoryWaitState.ServerFailed ? "prilero_stash_categories_server_failed"
                : state == Classification.CategoryWaitState.Failed ? "prilero_stash_categories_failed"
                : "prilero_stash_categories_partial";
            return Message.Of(key);
        }

        public static Message AzuPending(Classification.CategoryWaitState state)
        {
            var key = state == Classification.CategoryWaitState.ServerFailed ? "prilero_azu_categories_server_failed"
                : state == Classification.CategoryWaitState.Failed ? "prilero_azu_categories_failed"
                : "prilero_azu_categories_pending";
            return Message.Of(key);
        }
    }
}
