/*
 * Find trims and caps the query, matches it against shown category names and item names or prefabs
 * while ignoring case and accents, and packs the ranked results into a CategorySearchResult. Its
 * Hits merges the matched categories with the category each item hit is listed under. Rows walks
 * up from every hit to collect ancestors and group ids, forces those open, and filters the rows
 * from CategorySelection.Rows down to that path and to the hits' subtrees. Smallest chooses an
 * item's listed category, while Members and Note build a category's member list and its short
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface {
	public sealed class CategorySearchResult {
		/// <summary>
		/// Its empty query makes Active false; Find returns it whenever the trimmed query is too
		/// short.
		/// </summary>
		public static readonly CategorySearchResult None = new CategorySearchResult("", Array.Empty<string>(), Array.Empty<ItemSearchHit>());

		internal CategorySearchResult(string query, IReadOnlyList<string> categories, IReadOnlyList<ItemSearchHit> items) {
			Query = query;
			Categories = categories;
			Items = items;
			// Ordinal comparison matches tree ids exactly, and a category found both by name and
			// through an item is stored once.
			Hits = new HashSet<string>(categories.Concat(items.Select((x) => x.Category)), StringComparer.Ordinal);
		}

		public string Query { get; }
		public IReadOnlyList<string> Categories { get; }
		public IReadOnlyList<ItemSearchHit> Items { get; }
		public IReadOnlyCollection<string> Hits { get; }
		public bool Active {
			get { return Query.Length > 0; }
		}

		public IReadOnlyList<string> Names(string category) {
			// Keeps the ranked order of Items and drops names that compare equal under the current
			// culture.
			return Items.Where((x) => StringComparer.Ordinal.Equals(x.Category, category)).Select((x) => x.Name).Distinct(StringComparer.CurrentCulture).ToArray();
		}
	}

	public static class CategorySearch {
		public const int MinimumQuery = 2;
		public const int MaximumQuery = 64;
		public const int MaximumItems = 8;
		public const int MaximumCategories = 24;
		public const int NoteNames = 2;

		public static CategorySearchResult Find(CategoryNames names, string query, IEnumerable<SearchableItem> items, Func<string, int> memberCount) {
			// Any null collaborator throws before work starts.
			if (names == null || items == null || memberCount == null)
				throw new ArgumentNullException("names");
			ClassificationTaxonomy taxonomy = names.Taxonomy;
			string text = (query ?? "").Trim();
			// Truncation happens before the minimum check, so "  a " trims to "a", whose length 1
			// is below 2 and gives None.
			if (text.Length > MaximumQuery)
				text = text.Substring(0, MaximumQuery);
			if (text.Length < MinimumQuery)
				return CategorySearchResult.None;
			CompareInfo compare = CultureInfo.CurrentCulture.CompareInfo;
			// Keeps categories whose shown name contains the text and that have members. Names
			// starting with the text sort first, then DisplayRank, shown name and id. At most 24
			// are kept.
			string[] categories = taxonomy.Categories.Values.Where((x) => compare.IndexOf(names.Shown(x.Id), text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 && memberCount(x.Id) > 0).OrderBy((x) => compare.IndexOf(names.Shown(x.Id), text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0 ? 0 : 1).ThenBy((x) => x.DisplayRank).ThenBy((x) => names.Shown(x.Id), StringComparer.CurrentCulture).ThenBy((x) => x.Id, StringComparer.Ordinal).Take(MaximumCategories).Select((x) => x.Id).ToArray();
			List<(SearchableItem Item, int Rank)> ranked = new List<(SearchableItem, int)>();
			foreach (SearchableItem item in items) {
				if (item == null)
					continue;
				int name = compare.IndexOf(item.Name, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
				// Rank 0 means the name starts with the text and 1 means it contains it later. 2
				// means only the prefab matches, and -1 drops the item. With "ore", "Ore chunk"
				// ranks 0 and "Iron ore" ranks 1.
				int rank = name == 0 ? 0 : name > 0 ? 1 : compare.IndexOf(item.Prefab, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) < 0 ? -1 : 2;
				if (rank >= 0)
					ranked.Add((item, rank));
			}
			List<ItemSearchHit> hits = new List<ItemSearchHit>();
			// Better rank and shorter names come first, so the cap of 8 keeps the closest matches.
			// Items none of whose categories are in the taxonomy are skipped and do not count.
			foreach ((SearchableItem item, int rank) in ranked.OrderBy((x) => x.Rank).ThenBy((x) => x.Item.Name.Length).ThenBy((x) => x.Item.Name, StringComparer.CurrentCulture).ThenBy((x) => x.Item.Prefab, StringComparer.Ordinal)) {
				string category = Smallest(taxonomy, item.Categories, memberCount);
				if (category == null)
					continue;
				hits.Add(new ItemSearchHit(item.Prefab, item.Name, category));
				if (hits.Count == MaximumItems)
					break;
			}
			return new CategorySearchResult(text, Array.AsReadOnly(categories), hits.AsReadOnly());
		}

		public static Message Note(string category, IReadOnlyList<string> names, int shown) {
			if (names == null)
				throw new ArgumentNullException("names");
			if (names.Count == 0)
				return null;
			// Clamps shown to 0..min(NoteNames, names.Count); asking for 5 of 3 names shows 2, and
			// the cut key is chosen because 3 > 2.
			shown = Math.Max(0, Math.Min(Math.Min(shown, NoteNames), names.Count));
			Message rendered = Message.Of(shown == 0 ? "prilero_tree_note_hidden" : names.Count > shown ? "prilero_tree_note_cut" : "prilero_tree_note_names");
			if (shown != 0)
				rendered = rendered.With("names", MessageList.Of(ListKind.Comma, names.Take(shown)));
			return Message.Of("prilero_tree_note").With("category", category ?? "").With("note", rendered, Tone.Faint);
		}

		public static IReadOnlyList<string> Members(IEnumerable<SearchableItem> items, string category, IEnumerable<string> first, int maximum) {
			if (items == null || category == null || first == null)
				throw new ArgumentNullException("items");
			List<string> selected = new List<string>();
			HashSet<string> cleared = new HashSet<string>(StringComparer.Ordinal);
			List<SearchableItem> availableItems = items.Where((x) => x != null && x.Categories.Contains(category, StringComparer.Ordinal)).ToList();
			HashSet<string> available = new HashSet<string>(availableItems.Select((x) => x.Prefab), StringComparer.Ordinal);
			// Prefabs from first that belong to the category come first, in the order given, then
			// every category item by ordinal prefab. The cleared set stops repeats, and a maximum
			// of 0 or less yields an empty list.
			foreach (string prefab in first.Where(available.Contains).Concat(availableItems.OrderBy((x) => x.Prefab, StringComparer.Ordinal).Select((x) => x.Prefab))) {
				if (selected.Count >= maximum)
					break;
				if (cleared.Add(prefab))
					selected.Add(prefab);
			}
			return selected;
		}

		public static string Smallest(ClassificationTaxonomy taxonomy, IEnumerable<string> categories, Func<string, int> memberCount) {
			// Drops categories unknown to the taxonomy and sorts counts of zero or less last as
			// int.MaxValue. Ties go to the deeper category, then the ordinal id. Counts 3 and 12
			// pick the 3.
			return categories.Where(taxonomy.Categories.ContainsKey).OrderBy((x) => { int count = memberCount(x); return count <= 0 ? int.MaxValue : count; }).ThenByDescending(taxonomy.DepthOf).ThenBy((x) => x, StringComparer.Ordinal).FirstOrDefault();
		}

		public static IReadOnlyList<CategoryTreeRow> Rows(CategoryNames names, IReadOnlyCollection<string> stored, Func<string, bool> hasMembers, ICollection<string> expanded, ICollection<string> collapsed, CategorySearchResult search, CategoryGrouping groups = null) {
			if (search == null || names == null)
				throw new ArgumentNullException("search");
			if (groups == null)
				groups = CategoryGrouping.None;
			// With no active search the plain tree is returned unchanged.
			if (!search.Active)
				return CategorySelection.Rows(names, stored, hasMembers, expanded, collapsed, groups);
			ClassificationTaxonomy taxonomy = names.Taxonomy;
			HashSet<string> path = new HashSet<string>(StringComparer.Ordinal);
			foreach (string hit in search.Hits) {
				string current = hit;
				// Adds every ancestor but not the hit itself. current ends on the topmost
				// ancestor, or on the hit when it has no parent.
				for (string parent = taxonomy.ParentOf(hit); parent != null; parent = taxonomy.ParentOf(parent)) {
					path.Add(parent);
					current = parent;
				}
				// The group holding that top category is added too, so the group row opens as
				// well.
				if (taxonomy.Categories.ContainsKey(current)) {
					CategoryGroup group = groups.Of(current);
					if (group != null)
						path.Add(group.Id);
				}
			}
			// Path entries are forced into the expanded set and removed from the collapsed set, so
			// an earlier collapse cannot hide a hit.
			HashSet<string> greedy = new HashSet<string>(expanded.Concat(path), StringComparer.Ordinal);
			HashSet<string> open = new HashSet<string>(collapsed.Where((x) => !path.Contains(x)), StringComparer.Ordinal);
			// hasMembers is widened so empty ancestors and hits still get rows. The filter then
			// keeps path rows and any row that is a hit or lies below one.
			return CategorySelection.Rows(names, stored, (x) => hasMembers(x) || path.Contains(x) || search.Hits.Contains(x), greedy, open, groups).Where((x) => { string id = x.Id; if (path.Contains(id))
				return true; while (id != null) {
				if (search.Hits.Contains(id))
					return true; id = taxonomy.ParentOf(id);
			} return false; }).ToArray();
		}
	}
}
