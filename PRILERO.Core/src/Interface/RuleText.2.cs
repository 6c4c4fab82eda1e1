using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface
{
    // The single vocabulary of how a chest's rules are drawn and phrased.
    // Everybody building a chest rule row draws its label and its filters
    // through here, so the dimensions read alike: categories keep their
    // name, and a closed filter's machine id becomes its player's word. An
    // open id either arrives with a name from the client's own resolver,
    // or is shown as what it is.
    public static class RuleText
    {
        // The criterion dimensions, in the order the filter menu lists
        // them. A dimension not listed here sorts after all of these.
        public static IReadOnlyList<string> EditableFilters { get; } = Array.AsReadOnly(new string[]
        {
            "mod", "rarity", "upgradable", "quality", "damaged", "crafter",
            "usage", "food-stat", "eaten-by", "teleportable",
        });

        // A dimension's word — "EpicLoot rarity", "Used for". A dimension
        // this build does not draw is shown as its id.
        public static string FilterName(string dimension)
        {
            switch (dimension)
            {
                case "rarity": return "EpicLoot rarity";
                case "upgraded": return "Upgraded (quality 2+)";
                case "damaged": return "Damaged";
                case "crafter": return "Crafted by";
                case "usage": return "Used for";
                case "food-stat": return "Food's main stat";
                case "eaten-by": return "Eaten by (tame)";
                case "teleportable": return "Can go through portals";
                case "mod": return "Item origin";
                case "upgradable": return "Can be upgraded";
                case "quality": return "Upgrade level";
            }
            return dimension;
        }

        // A filter value's word on its own, for a widget choosing one value:
        // "plain", "Base game", "level 3", or the crafter's name.
        public static string ValueName(string dimension, string value)
        {
            if (value == "unknown")
            {
                switch (dimension)
                {
                    case "rarity": return "plain";
                    case "mod": return "origin not known";
                    case "crafter": return "nobody (not crafted)";
                    case "eaten-by": return "no tame eats it";
                }
                return "unknown";
            }
            if (dimension == "mod" && value == Vanilla) return "Base game";
            if (dimension == "quality") return "level " + value;
            // A crafter value is read off the value itself: the restriction
            // first, then who, with a stand-in when no name is given.
            if (dimension == "crafter" && ClassificationFilters.TryParseCrafter(
                    value, out var crafterBy, out _, out var crafterWho))
                return CrafterName(
                    crafterBy, crafterWho.Length > 0 ? crafterWho : "the player who set it");
            return value;
        }

        // The word for a crafter restriction: the player named, or anyone
        // but that player.
        public static string CrafterName(bool by, string who)
        {
            return by ? who : "anyone but " + who;
        }

        // Every criterion a rule or a sort option has, as the whole
        // sentence — `; ` between the dimensions, each named in the
        // player's words.
        public static string Filters(
            IReadOnlyDictionary<string, IReadOnlyList<string>> filters,
            Func<string, string, string> openName = null)
        {
            if (filters == null) throw new ArgumentNullException("filters");
            // Dimensions with no values are dropped before joining, so an all-empty map gives "".
            // Known dimensions come in menu order, the rest after them in ordinal order, so the
            // sentence never depends on the dictionary's own order.
            return string.Join("; ",
                filters.Where((x) => x.Value.Count != 0).OrderBy((x) => Order(x.Key)).ThenBy((x) => x.Key, StringComparer.Ordinal)
                       .Select((x) => FilterName(x.Key) + ": " + Or(x.Value.Select((v) =>
                           v != "unknown" && openName != null && ClassificationFilters.Values(x.Key) == null
                               ? openName(x.Key, v) : ValueName(x.Key, v)))));
        }

        private static int Order(string dimension)
        {
            // An index in EditableFilters is the sort key; int.MaxValue puts unlisted dimensions,
            // "upgraded" among them, after every listed one.
            var x = EditableFilters.ToList().IndexOf(dimension);
            return x >= 0 ? x : int.MaxValue;
        }

        private static string Or(IEnumerable<string> values)
        {
            var v = values.ToArray();
            // One value stands alone and none gives "". Three values read "a, b or c", with no
            // comma before "or".
            return v.Length > 1
                ? string.Join(", ", v.Take(v.Length - 1)) + " or " + v[v.Length - 1]
                : string.Join("", v);
        }

        // The longest label a rule row is given; longer text is cut with
        // an ellipsis.
        public const int MaximumLabel = 56;

        // The longest subtitle line an item gets in a chest catalog.
        public const int MaximumItemLine = 80;

        public static string Label(
            ChestRules rules, ClassificationTaxonomy taxonomy,
            Func<string, string> itemName,
            Func<string, string, string> openName = null)
        {
            // Both a null taxonomy and a null itemName are reported under the name "taxonomy".
            if (taxonomy == null || itemName == null) throw new ArgumentNullException("taxonomy");
            // A chest that is not Configured has no label at all, as opposed to "accepts nothing".
            if (rules == null || rules.State != ChestRuleState.Configured) return null;
            // Category ids the taxonomy does not know are dropped before normalizing, because the
            // name lookups below would throw on them.
            var categories = Categories(rules).Where(taxonomy.Categories.ContainsKey).ToArray();
            categories = CategorySelection.Normalize(taxonomy, categories)
                .OrderBy((x) => taxonomy.Categories[x].DisplayRank)
                .ThenBy((x) => taxonomy.Categories[x].Name, StringComparer.CurrentCulture).ToArray();
            var named = categories.Length != 0
                ? categories.Select((x) => taxonomy.Categories[x].Name).ToArray()
                : rules.Includes.Select(itemName).ToArray();
            var filters = "";
            var filtered = rules.Acceptance.Rules
                .Where((x) => x.Filters.Values.Any((v) => v.Count != 0)).ToArray();
            if (filtered.Length != 0)
                filters += FilterMark + Short(filtered[0].Filters, openName)
                    + (filtered.Length > 1 ? " +" + (filtered.Length - 1) : "");
            // The priority is listed only where it is a choice.
            if (rules.Priority != 0)
                filters += Separator + ChestPriority.Short(rules.Priority);
            if (named.Length == 0)
                return Bound((rules.Acceptance.Rules.Count == 0 ? "accepts nothing" : "any item") + filters);
            // Fit leaves room for the tail but may still overrun with a long first name or tail,
            // so Bound still caps the result at MaximumLabel.
            return Bound(Fit(named, filters, MaximumLabel));
        }

        // As much of `names` as fits before the tail, then a count of what
        // did not fit: "Fine +3 · Rare+". A name is never cut.
        public static string Fit(IReadOnlyList<string> names, string tail, int maximum)
        {
            if (names == null || names.Count == 0 || tail == null)
                throw new ArgumentException("Names and a tail are required.");
            var text = names[0];
            var n = 1;
            // Each added name needs its ", " (2) plus 4 held back for a " +N" count. With maximum
            // 56 and a tail of 10, names can grow to 42 characters before the rest are counted.
            while (n < names.Count && text.Length + 2 + names[n].Length + tail.Length + 4 <= maximum)
                text += ", " + names[n++];
            // The first name is always kept whole, even when it alone passes the maximum.
            if (n < names.Count) text += " +" + (names.Count - n);
            return text + tail;
        }

        // A dimension holding none of its values is omitted, which reads
        // as no criterion at all.
        public static string Short(
            IReadOnlyDictionary<string, IReadOnlyList<string>> filters,
            Func<string, string, string> openName = null)
        {
            if (filters == null) throw new ArgumentNullException("filters");
            return string.Join(", ", filters.Where((x) => x.Value.Count != 0).OrderBy((x) => Order(x.Key)).ThenBy((x) => x.Key, StringComparer.Ordinal)
                .Select((x) => Short(x.Key, x.Value, openName)));
        }

        // A criterion's machine values, read by a person: "plain",
        // "Black Metal food", "from the base game", "upgrade level 2" — and
        // what an "unknown" reading means in the player's words. `openName`
        // names an open id when the client knows how; closed dimensions
        // keep their own words.
        private static string Short(
            string dimension, IReadOnlyList<string> values, Func<string, string, string> openName)
        {
            var closed = ClassificationFilters.Values(dimension);
            string OpenOrValue(string v)
            {
                // Only dimensions without a closed value list go to openName. Closed ones keep the
                // wording from ValueName.
                if (openName != null && ClassificationFilters.Values(dimension) == null)
                    return openName(dimension, v);
                return ValueName(dimension, v);
            }
            string AsName(string v)
            {
                switch (dimension)
                {
                    case "upgraded":
                        if (v == "yes") return "upgraded";
                        if (v == "no") return "not upgraded";
                        break;
                    case "upgradable":
                        if (v == "yes") return "upgradable";
                        if (v == "no") return "not upgradable";
                        break;
                    case "mod":
                        if (v == Vanilla) return "the base game";
                        break;
                    case "damaged":
                        if (v == "yes") return "damaged";
                        if (v == "no") return "undamaged";
                        break;
                    case "teleportable":
                        if (v == "yes") return "teleportable";
                        if (v == "no") return "not teleportable";
                        break;
                }
                // These values are already readable, and the surrounding phrase ("… food", "used
                // for …", "upgrade level …") adds the context.
                if (dimension == "food-stat" || dimension == "usage" || dimension == "quality")
                    return v;
                return OpenOrValue(v);
            }
            int Rank(string v)
            {
                // A value outside the closed list, or any value of an open dimension, sorts after
                // the listed values in its original relative order, since OrderBy is stable.
                int i = closed != null ? closed.ToList().IndexOf(v) : -1;
                return i >= 0 ? i : int.MaxValue;
            }
            var parts = new List<string>();
            var named = values.Where((x) => x != "unknown").OrderBy(Rank).ToArray();
            if (named.Length != 0)
            {
                // Rarity names the tier and everything above it, and
                // the sentence should say so: "EpicLoot or better".
                var text = dimension == "rarity" && named.Length >= 2 && closed != null
                    && Rank(named[0]) + named.Length == closed.Count
                    && named.Select(Rank).SequenceEqual(
                        Enumerable.Range(Rank(named[0]), named.Length))
                            ? AsName(named[0]) + " or better"
                            : Or(named.Select(AsName));
                parts.Add(
                    dimension == "food-stat" ? text + " food"
                    : dimension == "eaten-by" ? "eaten by " + text
                    : dimension == "usage" ? "used for " + text
                    : dimension == "mod"
                        ? (named.Length == 1 && named[0] == Vanilla
                            ? "from the base game" : "from " + text)
                    : dimension == "crafter" ? "crafted by " + text
                    : dimension == "quality" ? "upgrade level " + text
                    : text);
            }
            // "unknown" is phrased apart from the named values and joined with " or ", for example
            // "from the base game or origin not known".
            if (values.Contains("unknown")) parts.Add(
                dimension == "crafter" ? "not crafted"
                : dimension == "food-stat" ? "no food stat"
                : dimension == "eaten-by" ? "eaten by no tame"
                : dimension == "usage" ? "unused"
                : dimension == "mod" ? "origin not known"
                : dimension == "rarity" ? "plain"
                : "unknown " + FilterName(dimension).ToLowerInvariant());
            return string.Join(" or ", parts);
        }

        // One item's subtitle line in a chest catalog: its categories by
        // display name, each at its deepest match only, then the tames
        // that eat it and whether it cannot go through portals. The line
        // is cut at `MaximumItemLine` characters. `openName` resolves an
        // open id, such as a tame's name.
        public static string ItemLine(
            ClassificationResult item, ClassificationTaxonomy taxonomy,
            Func<string, string, string> openName = null, bool portals = true)
        {
            if (taxonomy == null) throw new ArgumentNullException("taxonomy");
            if (item == null) return "";
            var ids = item.Memberships.Select((x) => x.Category)
                .Where(taxonomy.Categories.ContainsKey).Distinct(StringComparer.Ordinal).ToArray();
            var names = ids
                .Where((id) => !ids.Any((other) => other != id && taxonomy.IsAncestorOrSelf(id, other)))
                .OrderBy((x) => taxonomy.Categories[x].DisplayRank)
                .ThenBy((x) => taxonomy.Categories[x].Name, StringComparer.CurrentCulture)
                .Select((x) => taxonomy.Categories[x].Name)
                .ToArray();
            // An item with no known category gets no line, even when it has eater or portal facts.
            if (names.Length == 0) return "";
            var facts = new List<string>();
            var eaters = item.Facets.Where((x) => x.Dimension == "eaten-by").Select(
                (x) => openName?.Invoke("eaten-by", x.Value) ?? x.Value)
                .Where((x) => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.CurrentCulture)
                .OrderBy((x) => x, StringComparer.CurrentCulture)
                .ToArray();
            if (eaters.Length != 0) facts.Add("eaten by " + string.Join(", ", eaters));
            // Only an explicit "no" reading adds the portal note, and the portals flag can turn it
            // off.
            if (portals && item.Facets.Any((x) => x.Dimension == "teleportable" && x.Value == "no"))
                facts.Add("not teleportable");
            var line = Fit(names, facts.Count == 0
                ? "" : Separator + string.Join(Separator, facts), MaximumItemLine);
            // Fit can still overrun when the first name or the facts are long, so the line is cut
            // to 79 characters plus the ellipsis.
            return line.Length <= MaximumItemLine ? line : line.Substring(0, MaximumItemLine - 1) + "…";
        }

        // Separates the parts of a label.
        public const string Separator = " · ";

        // Opens a rule's criterion list in a label, distinct from the part
        // separator.
        public const string FilterMark = " › ";

        // The machine id of the base game's item origin.
        public const string Vanilla = "vanilla";

        private static string Bound(string text)
        {
            // Text longer than the cap keeps MaximumLabel - 1 characters plus "…", so the result
            // is exactly MaximumLabel long.
            return text.Length > MaximumLabel ? text.Substring(0, MaximumLabel - 1) + "…" : text;
        }

        // Every category a rule names, in either list — what a label is
        // drawn from.
        public static IEnumerable<string> Categories(ChestRules rules)
        {
            return rules.FullRules.SelectMany((x) => x.Categories)
                .Concat(rules.Preserved.SelectMany((x) => x.Effective?.Categories ?? Array.Empty<string>()))
                .Distinct(StringComparer.Ordinal);
        }

        // Whether any of a rule's categories lies in `category`'s subtree,
        // is it, or contains it. False when nothing is configured.
        public static bool TakesCategory(
            ChestRules rules, ClassificationTaxonomy taxonomy, string category)
        {
            // Both nulls are reported under the name "taxonomy".
            if (taxonomy == null || category == null) throw new ArgumentNullException("taxonomy");
            if (rules == null || rules.State != ChestRuleState.Configured) return false;
            foreach (var id in Categories(rules))
                if (taxonomy.IsAncestorOrSelf(id, category) || taxonomy.IsAncestorOrSelf(category, id))
                    return true;
            return false;
        }
    }
}
