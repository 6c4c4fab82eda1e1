/*
 * Bundles a search query with its matching category names and item hits, and precomputes Hits, the
 * ordinal set of categories matched either directly or through an item. None has an empty query,
 * so Active is false for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Interface;



public sealed class CategorySearchResult
{
    public string Query { get; }
    public IReadOnlyList<string> Categories { get; }
    public IReadOnlyList<ItemSearchHit> Items { get; }
    public bool Active => Query.Length != 0;
    /// <summary>
    /// Returns the names of items whose category matches ordinally, with duplicate names removed by
    /// a culture-sensitive comparison.
    /// </summary>
    public IReadOnlyList<string> Names(string category) => Items.Where(x => StringComparer.Ordinal.Equals(x.Category, category))
        .Select(x => x.Name).Distinct(StringComparer.CurrentCulture).ToArray();
    public IReadOnlyCollection<string> Hits { get; }
    internal CategorySearchResult(string query, IReadOnlyList<string> categories, IReadOnlyList<ItemSearchHit> items)
    {
        Query = query;
        Categories = categories;
        Items = items;
        Hits = new HashSet<string>(categories.Concat(items.Select(x => x.Category)), StringComparer.Ordinal);
    }
    public static readonly CategorySearchResult None = new("", Array.Empty<string>(), Array.Empty<ItemSearchHit>());
}
