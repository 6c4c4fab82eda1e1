/*
 * Computes and edits a category selection stored as a set of ids, where a stored id stands for
 * itself and everything below it in the taxonomy. StateOf classifies one id against that set.
 * Toggle uses that state to choose how to flip the id and returns a new normalized set. Rows
 * flattens the taxonomy into display rows, calling StateOf for each one, and MemberCounts tallies
 * results per category.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Classification;

public static class CategorySelection
{
    /// <summary>
    /// Precedence is On, then Implied, then Partial, then Off; with A stored, its child B is
    /// Implied, and with only B stored, A is Partial.
    /// </summary>
    public static CategorySelectionState StateOf(ClassificationTaxonomy taxonomy,
        IReadOnlyCollection<string> stored, string id)
    {
        if (taxonomy == null || stored == null || id == null) throw new ArgumentNullException(nameof(taxonomy));
        if (stored.Contains(id)) return CategorySelectionState.On;
        for (var parent = taxonomy.ParentOf(id); parent != null; parent = taxonomy.ParentOf(parent))
            if (stored.Contains(parent)) return CategorySelectionState.Implied;
        return stored.Any(x => x != id && taxonomy.IsAncestorOrSelf(id, x))
            ? CategorySelectionState.Partial
            : CategorySelectionState.Off;
    }

    /// <summary>
    /// Returns a fresh set; normalizing first leaves at most one stored category on any
    /// root-to-leaf path, which the switch relies on.
    /// </summary>
    public static SortedSet<string> Toggle(ClassificationTaxonomy taxonomy,
        IEnumerable<string> stored, string id)
    {
        if (taxonomy == null || stored == null || id == null) throw new ArgumentNullException(nameof(taxonomy));
        taxonomy.Require(id);
        var next = Normalize(taxonomy, stored);
        switch (StateOf(taxonomy, next, id))
        {
            case CategorySelectionState.On:
                next.Remove(id);
                break;
            case CategorySelectionState.Implied:
                // Remove only the one stored ancestor responsible for this implication.
                // A broader ancestor remains deliberately broader.
                var path = new List<string> { id };
                string owner = taxonomy.ParentOf(id);
                // The loop ends because Implied guarantees a stored ancestor. Example: A is
                // stored, A has children B and C, and B has children id and D. The path becomes
                // id, B, A. A is removed, then C and D are added, so only id leaves the selection.
                while (!next.Contains(path[^1]))
                {
                    path.Add(owner);
                    owner = taxonomy.ParentOf(owner);
                }
                next.Remove(path[^1]);
                for (int i = path.Count - 1; i > 0; i--)
                    foreach (string sibling in taxonomy.ChildrenOf(path[i])
                        .Where(x => x != path[i - 1])) next.Add(sibling);
                break;
            default:
                // Off or Partial: stored descendants of id are folded into id itself.
                next.RemoveWhere(x => taxonomy.Categories.ContainsKey(x) && taxonomy.IsAncestorOrSelf(id, x));
                next.Add(id);
                // Bottom-up canonical aggregation.
                for (string parent = taxonomy.ParentOf(id);
                    parent != null && taxonomy.ChildrenOf(parent).All(next.Contains);
                    parent = taxonomy.ParentOf(parent))
                {
                    // When every child of a parent is selected, the children collapse into the
                    // parent, and the check repeats one level up; with D stored, toggling its
                    // sibling id yields their parent B.
                    foreach (string child in taxonomy.ChildrenOf(parent)) next.Remove(child);
                    next.Add(parent);
                }
                break;
        }
        return next;
    }

    /// <summary>
    /// Ids unknown to the taxonomy are kept as they are. A known id is dropped when any ancestor is
    /// also present, so A together with A's grandchild normalizes to A.
    /// </summary>
    public static SortedSet<string> Normalize(ClassificationTaxonomy taxonomy, IEnumerable<string> stored)
    {
        var result = new SortedSet<string>(stored, StringComparer.Ordinal);
        result.RemoveWhere(x => taxonomy.Categories.ContainsKey(x) &&
            Ancestors(taxonomy, x).Any(result.Contains));
        return result;
    }

    /// <summary>
    /// Returns rows depth-first. Each root either stands alone at depth 0 or sits under a group
    /// heading row, with its members at depth 1. A category appears only if it has members or
    /// something at or under it is stored. Collapsed always overrides both expanded and automatic
    /// opening.
    /// </summary>
    public static IReadOnlyList<CategoryTreeRow> Rows(CategoryNames names, IReadOnlyCollection<string> stored,
        Func<string, bool> hasMembers, ICollection<string> expanded, ICollection<string> collapsed,
        CategoryGrouping? groups = null)
    {
        if (names == null || stored == null || hasMembers == null || expanded == null || collapsed == null)
            throw new ArgumentNullException(nameof(names));
        groups ??= CategoryGrouping.None;
        var taxonomy = names.Taxonomy;
        var rows = new List<CategoryTreeRow>();
        bool Visible(string id) => hasMembers(id) || stored.Any(x => taxonomy.Categories.ContainsKey(x) &&
            taxonomy.IsAncestorOrSelf(id, x));
        // Sibling order puts misc last, then sorts by shown name ignoring case, with ordinal id as
        // the tie-break.
        IEnumerable<string> Order(IEnumerable<string> ids) => ids.Where(Visible)
            .OrderBy(x => x == "misc").ThenBy(names.Shown, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x, StringComparer.Ordinal);
        // Built from the registry's visible root categories, not configured rules.
        var units = new List<(string Id, string Name, CategoryGroup Group, string[] Members)>();
        var byGroup = new Dictionary<CategoryGroup, List<string>>();
        foreach (string id in taxonomy.Categories.Keys.Where(x => taxonomy.ParentOf(x) == null && Visible(x)))
        {
            var group = groups.Of(id);
            if (group == null) { units.Add((id, names.Shown(id), null, Array.Empty<string>())); continue; }
            if (!byGroup.TryGetValue(group, out var ids)) byGroup[group] = ids = new List<string>();
            ids.Add(id);
        }
        foreach (var (group, ids) in byGroup) units.Add((group.Id, names.Format(group.Heading(ids.Count)), group, ids.ToArray()));
        // Generic topology terms last; authored groups sort with their category units.
        foreach (var unit in units.OrderBy(x => x.Id == "misc")
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Id, StringComparer.Ordinal))
        {
            if (unit.Group == null) { Add(unit.Id, 0, unit.Name); continue; }
            // A group opens by itself when any member is selected, implied or partial.
            bool open = !collapsed.Contains(unit.Id) && (expanded.Contains(unit.Id) ||
                unit.Members.Any(x => CategorySelection.StateOf(taxonomy, stored, x) != CategorySelectionState.Off));
            rows.Add(new CategoryTreeRow(unit.Id, unit.Name, 0, CategorySelectionState.Off, true, open, true));
            if (open) foreach (var (id, shown) in unit.Members.Select(x => (Id: x, Shown: groups.UnderHeading(
                    x, taxonomy.Categories[x].Name, names.Shown(x))))
                .OrderBy(x => x.Shown, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Id, StringComparer.Ordinal)) Add(id, 1, shown);
        }

        // Recursive. A category with visible children expands when it is explicitly expanded or is
        // Partial, so a deep selection is opened to view.
        void Add(string id, int depth, string name = null)
        {
            var state = CategorySelection.StateOf(taxonomy, stored, id);
            var children = taxonomy.ChildrenOf(id).Where(Visible).ToArray();
            bool expandedNow = children.Length != 0 && !collapsed.Contains(id) &&
                (expanded.Contains(id) || state == CategorySelectionState.Partial);
            rows.Add(new CategoryTreeRow(id, name ?? names.Shown(id), depth, state, children.Length != 0, expandedNow, false));
            if (expandedNow) foreach (string child in Order(children)) Add(child, depth + 1);
        }

        return rows;
    }

    /// <summary>
    /// An item with several memberships in one category adds only one to that category.
    /// </summary>
    public static Dictionary<string, int> MemberCounts(IEnumerable<ClassificationResult> items)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in items)
            foreach (string category in item.Memberships.Select(x => x.Category).Distinct(StringComparer.Ordinal))
                counts[category] = counts.TryGetValue(category, out int current) ? current + 1 : 1;
        return counts;
    }

    /// <summary>
    /// Yields the parent chain lazily, nearest parent first.
    /// </summary>
    private static IEnumerable<string> Ancestors(ClassificationTaxonomy taxonomy, string id)
    {
        for (var parent = taxonomy.ParentOf(id); parent != null; parent = taxonomy.ParentOf(parent))
            yield return parent;
    }
}
