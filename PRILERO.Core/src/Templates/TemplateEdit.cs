/*
 * Holds the result of a template list edit, and works out what a proposed template refers to that
 * this machine lacks. TemplateEdit pairs an outcome with the resulting list and the template that
 * was affected. TemplateMissing.Find checks categories, included and excluded items, and filter
 * values against lookups supplied by the caller. When nothing is missing it returns the shared
 * None instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Templates
{
    /// <summary>Result of a list edit: the list that came out, or the one given.</summary>
    public sealed class TemplateEdit
    {
        public TemplateOutcome Outcome { get; }
        public TemplateList List { get; }

        /// <summary>The template an add, replace or rename concerned; otherwise absent.</summary>
        public RuleTemplate Template { get; }
        /// <summary>
        /// Every outcome other than Done counts as not done, including any refusal.
        /// </summary>
        public bool Done => Outcome == TemplateOutcome.Done;

        internal TemplateEdit(TemplateOutcome outcome, TemplateList list, RuleTemplate template) {
            Outcome = outcome;
            List = list;
            Template = template;
        }
    }

    /// <summary>What a proposed template names that is not on this machine.</summary>
    public sealed class TemplateMissing
    {
        public IReadOnlyList<string> Categories { get; }
        public IReadOnlyList<string> Items { get; }
        public IReadOnlyList<(string Filter, string Value)> Filters { get; }
        public int Count => Categories.Count + Items.Count + Filters.Count;

        private TemplateMissing(IReadOnlyList<string> categories, IReadOnlyList<string> items,
                IReadOnlyList<(string Filter, string Value)> filters) {
                    Categories = categories;
                    Items = items;
                    Filters = filters;
            }
        public static TemplateMissing Find(RuleTemplate template, Func<string, bool> hasCategory,
            Func<string, bool> hasItem, Func<string, string, bool> canCheck = null) {
                if (template == null) throw new ArgumentNullException(nameof(template));
                if (hasCategory == null) throw new ArgumentNullException(nameof(hasCategory));
                var categories = template.Categories.Where(x => !hasCategory(x)).ToArray();
                // A null hasItem skips the item check altogether, while a null hasCategory throws.
                // Includes and excludes are checked together with duplicates removed, so an item
                // listed in both is reported only once.
                var items = hasItem == null
                    ? Array.Empty<string>()
                    : template.Includes.Concat(template.Excludes)
                        .Where(x => !hasItem(x)).Distinct(StringComparer.Ordinal).ToArray();
                var filters = new List<(string, string)>();
                foreach (var pair in template.Filters) {
                    if (!ClassificationFilters.IsKnown(pair.Key)) {
                        // Unknown filter: named whole, without a value.
                        filters.Add((pair.Key, null));
                        continue;
                    }
                    foreach (var value in pair.Value) {
                        // A value is missing when the filter does not know it, or when canCheck
                        // says it cannot be checked here. The value "unknown" is never passed to
                        // canCheck, and a null canCheck leaves only the known-value test.
                        if (!ClassificationFilters.IsKnownRuleValue(pair.Key, value) ||
                            (value != "unknown" && canCheck != null &&
                                !canCheck(pair.Key, value))) {
                            filters.Add((pair.Key, value));
                        }
                    }
                }
                // Returns the shared None rather than a new empty instance, so a result with
                // nothing missing is reference-equal to None.
                return categories.Length + items.Length + filters.Count == 0
                    ? None
                    : new TemplateMissing(categories, items, filters.ToArray());
            }

        /// <summary>Nothing missing.</summary>
        public static readonly TemplateMissing None = new TemplateMissing(
            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<(string, string)>());
    }
}
