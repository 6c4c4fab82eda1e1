using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface;

/// <summary>Filters categories into their hierarchy by name as filter
/// words are typed into the filter box.
///
/// Everything the tree and the item rows need, computed once per query:
/// which categories to show (their own name matched and they have members),
/// which items to show with the smallest category each belongs to, and the
/// stored tree narrowed to the matches and their ancestors. Pure.</summary>
public static class CategorySearch
{
    /// <summary>Below this a query is ignored.</summary>
    public const int MinimumQuery = 2;

    public const int MaximumQuery = 64;
    public const int MaximumItems = 8;
    public const int MaximumCategories = 24;
    public const int NoteNames = 2;

    public static CategorySearchResult Find(
        ClassificationTaxonomy taxonomy,
        string query,
        IEnumerable<SearchableItem> items,
        Func<string, int> memberCount)
    {
        // Any of the three arguments being null throws, and the exception always names the
        // taxonomy.
        if (taxonomy == null || items == null || memberCount == null)
        {
            throw new ArgumentNullException(nameof(taxonomy));
        }

        // Trimming before the length checks means padding never counts toward MinimumQuery, and an
        // over-long query is cut to its first 64 characters instead of being refused.
        var text = (query ?? string.Empty).Trim();
        if (text.Length > MaximumQuery)
        {
            text = text.Substring(0, MaximumQuery);
        }

        if (text.Length < MinimumQuery)
        {
            return CategorySearchResult.None;
        }

        var compare = CultureInfo.CurrentCulture.CompareInfo;
        // Finds where the query sits in a name, ignoring case and accents, so "axe" can match an
        // accented spelling; -1 means no match and 0 means the name starts with it.
        int Rank(string value) => compare.IndexOf(
            value, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);

        // A category needs a name match and at least one member; prefix matches come before inner
        // ones, then DisplayRank, name and finally Id, so ties always order the same way.
        var categories = taxonomy.Categories.Values
            .Where(x => Rank(x.Name) >= 0 && memberCount(x.Id) > 0)
            .OrderBy(x => Rank(x.Name) == 0 ? 0 : 1)
            .ThenBy(x => x.DisplayRank)
            .ThenBy(x => x.Name, StringComparer.CurrentCulture)
            .ThenBy(x => x.Id, StringComparer.Ordinal)
            .Take(MaximumCategories)
            .Select(x => x.Id)
            .ToArray();

        // Items: the typed word names the item itself, else its prefab.
        var named = new List<(SearchableItem item, int rank)>();
        foreach (var item in items)
        {
            if (item == null)
            {
                continue;
            }

            var atName = Rank(item.Name);
            // Rank 0 is a prefix of the item name, 1 is elsewhere in the name, 2 is only a match
            // in the prefab, and -1 drops the item.
            var rank = atName == 0 ? 0 : atName > 0 ? 1 : Rank(item.Prefab) >= 0 ? 2 : -1;
            if (rank >= 0)
            {
                named.Add((item, rank));
            }
        }

        var hits = new List<ItemSearchHit>();
        // Within a rank the shorter name comes first, so "Wood" sorts before "Wood arrow".
        foreach (var (item, _) in named
            .OrderBy(x => x.rank)
            .ThenBy(x => x.item.Name.Length)
            .ThenBy(x => x.item.Name, StringComparer.CurrentCulture)
            .ThenBy(x => x.item.Prefab, StringComparer.Ordinal))
        {
            // An item whose categories are all unknown to the taxonomy has no row to reveal, so it
            // is skipped and does not use up one of the MaximumItems slots.
            var category = Smallest(taxonomy, item.Categories, memberCount);
            if (category == null)
            {
                continue;
            }

            hits.Add(new ItemSearchHit(item.Prefab, item.Name, category));
            if (hits.Count == MaximumItems)
            {
                break;
            }
        }

        return new CategorySearchResult(text, Array.AsReadOnly(categories), hits.AsReadOnly());
    }

    /// <summary>Up to `shown` names, the rest elided: "Weapons, Melee, …".
    /// Empty for no names, so the caller appends nothing.</summary>
    public static string Note(IReadOnlyList<string> names, int shown)
    {
        if (names == null)
        {
            throw new ArgumentNullException(nameof(names));
        }

        if (names.Count == 0)
        {
            return string.Empty;
        }

        // The count of shown names is clamped to 0..NoteNames and to the list length; with four
        // names and shown 5, two are listed and then ", …" is added.
        shown = Math.Max(0, Math.Min(Math.Min(shown, NoteNames), names.Count));

        return string.Join(", ", names.Take(shown)) +
            (names.Count > shown
                ? (shown == 0 ? "…" : ", …")
                : string.Empty);
    }

    /// <summary>The item rows a category reveals, capped at `maximum`:
    /// the `first` prefabs that are members of the category, in their
    /// given order, then the remaining members by prefab. Pure.</summary>
    public static IReadOnlyList<string> Members(
        IEnumerable<SearchableItem> items,
        string category,
        IEnumerable<string> first,
        int maximum)
    {
        // The exception names items even when category or first is the null argument.
        if (items == null || category == null || first == null)
        {
            throw new ArgumentNullException(nameof(items));
        }

        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var members = items
            .Where(x => x != null && x.Categories.Contains(category, StringComparer.Ordinal))
            .ToList();

        var membered = new HashSet<string>(
            members.Select(x => x.Prefab), StringComparer.Ordinal);
        // The prefabs in first come out in the caller's order, but only the ones that are members;
        // after them come all members in ordinal order. seen removes the repeats this creates.
        foreach (var prefab in first.Where(membered.Contains)
            .Concat(members.OrderBy(x => x.Prefab, StringComparer.Ordinal)
                .Select(x => x.Prefab)))
        {
            if (result.Count >= maximum)
            {
                break;
            }

            if (seen.Add(prefab))
            {
                result.Add(prefab);
            }
        }

        return result;
    }

    /// <summary>
    /// Picks the most specific of an item's categories: the fewest members, then the greatest
    /// depth, then the ordinal id. Null when no category is in the taxonomy.
    /// </summary>
    public static string Smallest(
        ClassificationTaxonomy taxonomy,
        IEnumerable<string> categories,
        Func<string, int> memberCount)
    {
        int Size(string value)
        {
            var size = memberCount(value);
            // Empty categories sort last, so an item only lands in one of them when it has no
            // populated category.
            return size <= 0 ? int.MaxValue : size;
        }

        return categories
            .Where(taxonomy.Categories.ContainsKey)
            .OrderBy(Size).ThenByDescending(taxonomy.DepthOf).ThenBy(x => x, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>The tree to show: the stored one narrowed to matching
    /// categories and their ancestor path (ancestors of a match are shown
    /// expanded), in the same order; inactive search → the stored tree
    /// as-is.</summary>
    public static IReadOnlyList<CategoryTreeRow> Rows(
        ClassificationTaxonomy taxonomy,
        IReadOnlyCollection<string> stored,
        Func<string, bool> hasMembers,
        ICollection<string> expanded,
        ICollection<string> collapsed,
        CategorySearchResult search)
    {
        if (search == null)
        {
            throw new ArgumentNullException(nameof(search));
        }

        if (!search.Active)
        {
            return CategorySelection.Rows(taxonomy, stored, hasMembers, expanded, collapsed);
        }

        // Collects every ancestor of each hit so the path to a match stays visible, even when that
        // ancestor has no members of its own.
        var path = new HashSet<string>(StringComparer.Ordinal);
        foreach (var hit in search.Hits)
        {
            var up = taxonomy.ParentOf(hit);
            while (up != null)
            {
                path.Add(up);
                up = taxonomy.ParentOf(up);
            }
        }

        var shown = new HashSet<string>(expanded.Concat(path), StringComparer.Ordinal);
        // A collapse the player saved is ignored along the path; otherwise a match could be hidden
        // under a closed parent.
        var closed = new HashSet<string>(collapsed.Where(x => !path.Contains(x)), StringComparer.Ordinal);
        bool Keep(string id)
        {
            if (path.Contains(id))
            {
                return true;
            }

            // A row is kept when it is on the path or when it, or any ancestor, is a hit, so the
            // whole subtree of a matching category is shown.
            var up = id;
            while (up != null)
            {
                if (search.Hits.Contains(up))
                {
                    return true;
                }

                up = taxonomy.ParentOf(up);
            }

            return false;
        }

        return CategorySelection.Rows(
                taxonomy,
                stored,
                x => hasMembers(x) || path.Contains(x) || search.Hits.Contains(x),
                shown,
                closed)
            .Where(x => Keep(x.Id))
            .ToArray();
    }
}
