/*
 * Models a category tree selection stored as a set of ids, where a stored ancestor implies all its
 * descendants. StateOf derives a node's state from that set. Toggle flips one node and keeps the
 * set minimal by splitting a stored ancestor or merging full sibling groups into their parent.
 * Rows flattens the visible part of the tree into display rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PRILERO.Core.Classification {
    public sealed class CategoryTreeRow { public string Id { get; } public string Name { get; } public int Depth { get; } public CategorySelectionState State { get; } public bool HasChildren { get; } public bool Expanded { get; } internal CategoryTreeRow(string id, string name, int depth, CategorySelectionState state, bool hasChildren, bool expanded) { Id = id; Name = name; Depth = depth; State = state; HasChildren = hasChildren; Expanded = expanded; } }
    public static class CategorySelection {
        /// <summary>
        /// On if stored, Implied if any ancestor is stored, Partial if another stored id x
        /// satisfies IsAncestorOrSelf(id, x), otherwise Off.
        /// </summary>
        public static CategorySelectionState StateOf(ClassificationTaxonomy taxonomy, IReadOnlyCollection<string> stored, string id) {
            if (taxonomy == null || stored == null || id == null) throw new ArgumentNullException("taxonomy");
            if (stored.Contains(id)) return CategorySelectionState.On;
            for (var ancestor = taxonomy.ParentOf(id); ancestor != null; ancestor = taxonomy.ParentOf(ancestor)) if (stored.Contains(ancestor)) return CategorySelectionState.Implied;
            return stored.Any(x => x != id && taxonomy.IsAncestorOrSelf(id, x)) ? CategorySelectionState.Partial : CategorySelectionState.Off;
        }
        public static SortedSet<string> Toggle(ClassificationTaxonomy taxonomy, IEnumerable<string> stored, string id) {
            if (taxonomy == null || stored == null || id == null) throw new ArgumentNullException("taxonomy"); taxonomy.Require(id);
            // Works on a normalized copy, so ids covered by a stored ancestor cannot skew the
            // state.
            var result = Normalize(taxonomy, stored);
            switch (StateOf(taxonomy, result, id)) {
                case CategorySelectionState.On: result.Remove(id); break;
                case CategorySelectionState.Implied:
                    // Walks up from id to the stored ancestor, then replaces it with the siblings
                    // along the path. With stored {A} and A above B above id, path is [id, B, A];
                    // A is removed and A's children except B and B's children except id are added,
                    // leaving everything under A selected except id.
                    var path = new List<string> { id }; var ancestor = taxonomy.ParentOf(id);
                    while (!result.Contains(path[path.Count - 1])) { path.Add(ancestor); ancestor = taxonomy.ParentOf(ancestor); }
                    result.Remove(path[path.Count - 1]);
                    for (var i = path.Count - 1; i > 0; i--) foreach (var sibling in taxonomy.ChildrenOf(path[i])) if (sibling != path[i - 1]) result.Add(sibling);
                    break;
                default:
                    // Off or Partial: stored descendants that are categories are folded into id.
                    // The loop then merges upward: with parent P over X and Y and stored {X},
                    // toggling Y gives {X, Y}, which becomes {P}.
                    result.RemoveWhere(x => taxonomy.Categories.ContainsKey(x) && taxonomy.IsAncestorOrSelf(id, x)); result.Add(id);
                    for (var parent = taxonomy.ParentOf(id); parent != null && taxonomy.ChildrenOf(parent).All(result.Contains); parent = taxonomy.ParentOf(parent)) { foreach (var child in taxonomy.ChildrenOf(parent)) result.Remove(child); result.Add(parent); }
                    break;
            }
            return result;
        }
        public static SortedSet<string> Normalize(ClassificationTaxonomy taxonomy, IEnumerable<string> stored) {
            // Ids that are not taxonomy categories are kept as they are; only categories covered
            // by a stored ancestor are dropped.
            var all = new SortedSet<string>(stored, StringComparer.Ordinal);
            all.RemoveWhere(x => taxonomy.Categories.ContainsKey(x) && Ancestors(taxonomy, x).Any(all.Contains));
            return all;
        }
        public static IReadOnlyList<CategoryTreeRow> Rows(ClassificationTaxonomy taxonomy, IReadOnlyCollection<string> stored, Func<string, bool> hasMembers, ICollection<string> expanded, ICollection<string> collapsed) {
            if (taxonomy == null || stored == null || hasMembers == null || expanded == null || collapsed == null) throw new ArgumentNullException("taxonomy");
            var rows = new List<CategoryTreeRow>();
            // A node is shown if it has members or a stored category lies in its subtree.
            Func<string, bool> visible = id => hasMembers(id) || stored.Any(x => taxonomy.Categories.ContainsKey(x) && taxonomy.IsAncestorOrSelf(id, x));
            // "misc" always sorts last, then by display name ignoring case, then by id for a
            // stable order.
            Func<IEnumerable<string>, IEnumerable<string>> ordered = ids => ids.Where(visible).OrderBy(x => x == "misc" ? 1 : 0).ThenBy(x => taxonomy.Categories[x].Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x, StringComparer.Ordinal);
            Action<string, int> add = null;
            add = (id, depth) => {
                var state = StateOf(taxonomy, stored, id); var children = taxonomy.ChildrenOf(id).Where(visible).ToArray();
                // A collapsed id stays closed even if it is also in expanded; a Partial node opens
                // without being expanded.
                var open = children.Length != 0 && !collapsed.Contains(id) && (expanded.Contains(id) || state == CategorySelectionState.Partial);
                rows.Add(new CategoryTreeRow(id, taxonomy.Categories[id].Name, depth, state, children.Length != 0, open));
                if (open) foreach (var child in ordered(children)) add(child, depth + 1);
            };
            foreach (var root in ordered(taxonomy.Categories.Keys.Where(x => taxonomy.ParentOf(x) == null))) add(root, 0);
            return rows;
        }
        /// <summary>
        /// Each item counts once per category, even with several membership rows for it.
        /// </summary>
        public static Dictionary<string, int> MemberCounts(IEnumerable<ClassificationResult> items) {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in items) foreach (var id in item.Memberships.Select(x => x.Category).Distinct(StringComparer.Ordinal)) { int old; counts[id] = counts.TryGetValue(id, out old) ? old + 1 : 1; }
            return counts;
        }
        private static IEnumerable<string> Ancestors(ClassificationTaxonomy taxonomy, string id) { for (var parent = taxonomy.ParentOf(id); parent != null; parent = taxonomy.ParentOf(parent)) yield return parent; }
    }
}
