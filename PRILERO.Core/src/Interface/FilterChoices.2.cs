using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface;

/// <summary>What the filter form offers for each dimension, given the
/// items the player's categories currently resolve and whether each
/// dimension has anything to sort on.</summary>
public sealed class FilterChoice
{
    public string Dimension { get; }
    public IReadOnlyList<string> Values { get; }
    public bool Applies { get; }
    public IReadOnlyCollection<string> Stale { get; }

    internal FilterChoice(
        string dimension,
        IReadOnlyList<string> values,
        bool applies,
        IReadOnlyCollection<string> stale)
    {
        Dimension = dimension;
        Values = values;
        Applies = applies;
        Stale = stale;
    }
}

/// <summary>Which filter dimensions apply to the items a category tree
/// resolves, and which values those items can actually show.
///
/// A value nothing in the tree can show is not offered - "heavy" on
/// weapons is noise. The saved ones are always kept, even when uncheckable:
/// the save must not throw away what the tree cannot show. Pure.</summary>
public static class FilterChoices
{
    public const int MaximumOpenValues = 24;

    /// <summary>Dimensions whose menu never offers "unknown".</summary>
    public static IReadOnlyCollection<string> NoUnknown { get; } =
        Array.AsReadOnly(new[] { "food-stat", "damaged" });

    public static IReadOnlyList<FilterChoice> Compute(
        IEnumerable<ClassificationResult> items,
        IReadOnlyCollection<string> categories,
        Func<ClassificationResult, string, bool> instanceApplies,
        IReadOnlyDictionary<string, IReadOnlyList<string>> saved,
        // The values the crafter dimension offers; null offers none.
        IReadOnlyList<string> crafter = null,
        // Dimensions that never apply, whatever the items show.
        IReadOnlyCollection<string> moot = null)
    {
        // The exception always names categories, whichever argument was null; a null items is
        // allowed and means nothing has been resolved yet.
        if (categories == null || instanceApplies == null || saved == null)
        {
            throw new ArgumentNullException(nameof(categories));
        }

        crafter ??= Array.Empty<string>();

        IReadOnlyList<string> Closed(string dimension) => dimension == "crafter"
            ? crafter
            : ClassificationFilters.Values(dimension) ?? Array.Empty<string>();

        var editable = RuleText.EditableFilters;
        // One set of seen values per editable dimension, so seen[dimension] can never miss a key
        // in the loops below.
        var seen = editable.ToDictionary(
            x => x, _ => new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
        var instance = new HashSet<string>(StringComparer.Ordinal);
        if (items != null)
        {
            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                // An empty categories collection means there is no category filter, so every item
                // counts.
                if (categories.Count != 0 &&
                    !item.Memberships.Any(x => categories.Contains(x.Category)))
                {
                    continue; // outside the chosen categories
                }

                foreach (var dimension in editable)
                {
                    // Instance dimensions depend on each individual item and are not stored as
                    // facets; instanceApplies says whether the item shows one.
                    if (ClassificationFilters.IsInstanceDimension(item, dimension))
                    {
                        if (dimension == "upgradable")
                        {
                            // Two values, each offered only where an item shows it.
                            seen[dimension].Add(instanceApplies(item, dimension) ? "yes" : "no");
                        }
                        else if (dimension != "quality" || instanceApplies(item, dimension))
                        {
                            if (!instanceApplies(item, dimension))
                            {
                                // Where the dimension has no value on the
                                // item, it belongs in the open set.
                                instance.Add(dimension);
                            }
                            else
                            {
                                foreach (var value in Closed(dimension))
                                {
                                    seen[dimension].Add(value);
                                }

                                if (dimension == "rarity" || dimension == "crafter")
                                {
                                    // Items may carry no value here, so the
                                    // menu must stay able to name that too.
                                    instance.Add(dimension);
                                }
                            }
                        }

                        continue;
                    }

                    var found = false;
                    foreach (var facet in item.Facets)
                    {
                        if (facet.Dimension == dimension)
                        {
                            seen[dimension].Add(facet.Value);
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        instance.Add(dimension);
                    }
                }
            }
        }

        var result = new List<FilterChoice>(editable.Count);
        foreach (var dimension in editable)
        {
            saved.TryGetValue(dimension, out var stored);
            stored ??= Array.Empty<string>();
            var closed = dimension == "crafter"
                ? crafter
                : ClassificationFilters.Values(dimension);
            var has = seen[dimension];
            var unknown = NoUnknown.Contains(dimension)
                ? Array.Empty<string>()
                : new[] { "unknown" };
            // With no items, everything is offered along with "unknown". A closed list is narrowed
            // to the values seen; an open list shows at most 24 seen values, sorted by culture.
            var base_ = items == null
                ? (IEnumerable<string>)(closed ?? Array.Empty<string>()).Concat(unknown)
                : closed != null ? closed.Where(has.Contains)
                    : has.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Take(MaximumOpenValues);
            if (has.Count != 0 && instance.Contains(dimension))
            {
                // Some items show no value: offer "unknown" for them.
                base_ = base_.Concat(unknown);
            }

            var offered = base_.ToList();
            // A dimension applies only when the items give a real choice, at least two values,
            // unless there are no items; moot overrides this in every case.
            var applies = (items == null ||
                           (has.Count != 0 && offered.Count >= 2)) &&
                          !(moot?.Contains(dimension) ?? false);
            // Saved values that are not offered are kept as orphans, so saving does not drop them.
            // An applicable crafter does not report them as stale, because they are added back
            // below.
            var orphan = stored
                .Where(x => !offered.Contains(x, StringComparer.Ordinal) &&
                            !(applies && dimension == "crafter"))
                .ToArray();
            if (dimension == "crafter" && applies)
            {
                // A saved crafter missing from the offered list stays pickable.
                foreach (var kept in stored)
                {
                    if (!offered.Contains(kept, StringComparer.Ordinal))
                    {
                        offered.Add(kept);
                    }
                }
            }

            // A dimension that does not apply is still listed when it has saved values, so the
            // form can show them.
            if (applies || stored.Count != 0)
            {
                foreach (var value in orphan)
                {
                    offered.Add(value);
                }

                if (closed != null)
                {
                    // OrderBy is stable, so values not in the closed list keep their relative
                    // order after the known ones, and "unknown" always comes last.
                    offered = offered.OrderBy(x => x == "unknown"
                        ? int.MaxValue : Index(closed, x)).ToList();
                }

                result.Add(new FilterChoice(dimension, offered.AsReadOnly(), applies, Array.AsReadOnly(orphan)));
            }
        }

        return result.AsReadOnly();
    }

    private static int Index(IReadOnlyList<string> values, string value)
    {
        for (var i = 0; i < values.Count; i++)
        {
            if (values[i] == value)
            {
                return i;
            }
        }

        // One less than MaxValue, so values not in the list still sort ahead of "unknown".
        return int.MaxValue - 1;
    }
}
