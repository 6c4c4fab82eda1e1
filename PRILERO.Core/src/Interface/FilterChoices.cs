using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// The filter menu the current inventory offers one category member: for
    /// each dimension a match is evaluated on, the values that member might
    /// carry, and whether choosing anything makes a difference.
    /// </summary>
    public sealed class FilterChoice
    {
        /// <summary>The dimension, a <see cref="ClassificationFilters"/> key.</summary>
        public string Dimension { get; }

        /// <summary>The values to offer, present inventory first.</summary>
        public IReadOnlyList<string> Values { get; }

        /// <summary>
        /// True when the inventory offers a real choice for the dimension and
        /// it is not moot.
        /// </summary>
        public bool Applies { get; }

        /// <summary>The saved values this inventory no longer contains, kept to be put back.</summary>
        public IReadOnlyCollection<string> Stale { get; }

        internal FilterChoice(string dimension, IReadOnlyList<string> values, bool applies, IReadOnlyCollection<string> stale)
        {
            Dimension = dimension;
            Values = values;
            Applies = applies;
            Stale = stale;
        }
    }

    /// <summary>
    /// Computes <see cref="FilterChoice"/> menus.
    /// </summary>
    public static class FilterChoices
    {
        /// <summary>The longest menu list: past this it is a scroll, not a menu.</summary>
        public const int MaximumOpenValues = 24;

        /// <summary>
        /// Dimensions the editor never needs to offer <c>unknown</c> for.
        /// </summary>
        public static IReadOnlyCollection<string> NoUnknown { get; } =
            Array.AsReadOnly(new[] { "food-stat", "damaged" });

        /// <summary>
        /// Builds the choices from the candidates' own readings.
        /// <paramref name="categories"/> limits the candidates to those in the
        /// members being edited; an empty collection includes every candidate.
        /// Null <paramref name="items"/> is the pure fallback: closed lists
        /// only. <paramref name="instanceApplies"/> tells whether an instance
        /// dimension can be read for a candidate. The crafter values come from
        /// <paramref name="crafter"/> and the saved rules themselves.
        /// <paramref name="moot"/> names dimensions that never apply.
        /// </summary>
        public static IReadOnlyList<FilterChoice> Compute(IEnumerable<ClassificationResult> items,
            IReadOnlyCollection<string> categories, Func<ClassificationResult, string, bool> instanceApplies,
            IReadOnlyDictionary<string, IReadOnlyList<string>> saved, IReadOnlyList<string> crafter = null,
            IReadOnlyCollection<string> moot = null)
        {
            // One check covers all three arguments, and any null throws naming "categories".
            if (categories == null || instanceApplies == null || saved == null) throw new ArgumentNullException("categories");
            var crafters = crafter ?? Array.Empty<string>();
            var dimensions = RuleText.EditableFilters;
            // Crafter values come only from the caller. A dimension without a closed list
            // contributes nothing here.
            Func<string, IReadOnlyList<string>> from = dimension => dimension == "crafter" ? crafters : ClassificationFilters.Values(dimension) ?? Array.Empty<string>();
            // Collect, once, the values the candidates carry per dimension and
            // the dimensions some candidate has no reading for.
            var values = dimensions.ToDictionary(x => x, _ => new HashSet<string>(StringComparer.Ordinal));
            // This holds dimensions where some candidate had no reading, and only those may add
            // "unknown".
            var applied = new HashSet<string>(StringComparer.Ordinal);
            if (items != null) foreach (var item in items)
            {
                if (item == null) continue;
                // A candidate counts only if one of its memberships is in the edited categories.
                if (categories.Count > 0 && !item.Memberships.Any(x => categories.Contains(x.Category))) continue;
                foreach (var dimension in dimensions)
                {
                    if (ClassificationFilters.IsInstanceDimension(item, dimension))
                    {
                        // Upgradable reads yes or no straight from the instance test. Unreadable
                        // quality adds nothing and marks no unknown. Readable rarity and crafter
                        // still mark unknown. Any other unreadable instance dimension marks
                        // unknown.
                        if (dimension == "upgradable") values[dimension].Add(instanceApplies(item, dimension) ? "yes" : "no");
                        else if (dimension == "quality" && !instanceApplies(item, dimension)) { }
                        else if (instanceApplies(item, dimension))
                        {
                            foreach (var value in from(dimension)) values[dimension].Add(value);
                            if (dimension == "rarity" || dimension == "crafter") applied.Add(dimension);
                        }
                        else applied.Add(dimension);
                        continue;
                    }
                    var seen = false;
                    // A candidate with no facet for the dimension marks it unknown.
                    foreach (var facet in item.Facets) if (facet.Dimension == dimension) { values[dimension].Add(facet.Value); seen = true; }
                    if (!seen) applied.Add(dimension);
                }
            }
            var result = new List<FilterChoice>(dimensions.Count);
            foreach (var dimension in dimensions)
            {
                // A dimension with no saved entry is treated as having nothing saved.
                saved.TryGetValue(dimension, out var kept);
                if (kept == null) kept = Array.Empty<string>();
                var closed = dimension == "crafter" ? crafters : ClassificationFilters.Values(dimension);
                var inventory = values[dimension];
                // No inventory loaded: offer the closed list alone.
                IEnumerable<string> listed = items == null
                    ? (closed ?? Array.Empty<string>()).Concat(NoUnknown.Contains(dimension) ? Array.Empty<string>() : new[] { "unknown" })
                    : closed != null ? closed.Where(inventory.Contains)
                        : inventory.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Take(MaximumOpenValues);
                // "unknown" is added only when the inventory has values and some candidate lacked
                // a reading.
                if (inventory.Count > 0 && applied.Contains(dimension)) listed = listed.Concat(NoUnknown.Contains(dimension) ? Array.Empty<string>() : new[] { "unknown" });
                var offered = listed.ToList();
                // A dimension applies only when the inventory offers at least
                // two values to pick from and it is not moot.
                var applies = (items == null || (inventory.Count > 0 && offered.Count >= 2))
                    && (moot == null || !moot.Contains(dimension));
                // Saved values no longer offered, put back so they can be
                // removed; an applying crafter list takes them in anyway.
                var stale = kept.Where(x => offered.IndexOf(x) < 0 && (!applies || dimension != "crafter")).ToArray();
                if (dimension == "crafter" && applies) foreach (var person in kept) if (offered.IndexOf(person) < 0) offered.Add(person);
                // A dimension offering no choice is still listed while something is saved, so the
                // saved values can be removed.
                if (applies || kept.Count > 0)
                {
                    foreach (var value in stale) offered.Add(value);
                    // The sort is stable: closed order first, then values outside the list in
                    // their existing order, then "unknown" last.
                    if (closed != null) offered = offered.OrderBy(x => x == "unknown" ? int.MaxValue : Index(closed, x)).ToList();
                    result.Add(new FilterChoice(dimension, offered.AsReadOnly(), applies, Array.AsReadOnly(stale)));
                }
            }
            return result.AsReadOnly();
        }

        static int Index(IReadOnlyList<string> values, string value)
        {
            for (var i = 0; i < values.Count; i++) if (values[i] == value) return i;
            // Values not in the closed list sort after every listed value but before "unknown".
            return int.MaxValue - 1;
        }
    }
}
