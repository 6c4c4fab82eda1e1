using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// The interface's sentences for chest rules: a chest's label, an item's category line,
    /// and the names of filter dimensions and their values.
    /// </summary>
    public static class RuleText
    {
        /// <summary>The longest a chest's label runs, as the measure reports it.</summary>
        public const int MaximumLabel = 56;

        /// <summary>The mod value a vanilla item carries.</summary>
        public const string Vanilla = "vanilla";

        /// <summary>The longest an item's line runs, as the measure reports it.</summary>
        public const int MaximumItemLine = 80;

        /// <summary>The "with" name of a filter dimension, or null for one it has no name for.</summary>
        public static Message FilterName(string dimension)
        {
            string key;
            // A dimension without a case here has no "with" name, and the caller gets null.
            // "upgraded" has a name here though it is not among EditableFilters.
            switch (dimension)
            {
                case "rarity":
                    key = "prilero_filter_name_rarity";
                    break;
                case "upgraded":
                    key = "prilero_filter_name_upgraded";
                    break;
                case "damaged":
                    key = "prilero_filter_name_damaged";
                    break;
                case "crafter":
                    key = "prilero_filter_name_crafter";
                    break;
                case "usage":
                    key = "prilero_filter_name_usage";
                    break;
                case "food-stat":
                    key = "prilero_filter_name_food_stat";
                    break;
                case "eaten-by":
                    key = "prilero_filter_name_eaten_by";
                    break;
                case "teleportable":
                    key = "prilero_filter_name_teleportable";
                    break;
                case "mod":
                    key = "prilero_filter_name_mod";
                    break;
                case "upgradable":
                    key = "prilero_filter_name_upgradable";
                    break;
                case "quality":
                    key = "prilero_filter_name_quality";
                    break;
                default:
                    return null;
            }
            return Message.Of(key);
        }

        /// <summary>
        /// The filter dimensions a rule can edit, in the order their clauses are written.
        /// </summary>
        public static IReadOnlyList<string> EditableFilters { get; } = Array.AsReadOnly<string>(new string[] {
            "mod", "rarity", "upgradable", "quality", "damaged", "crafter", "usage", "food-stat",
            "eaten-by", "teleportable",
        });

        /// <summary>
        /// A value's name: a message for the values that have words of their own, the value
        /// itself otherwise.
        /// </summary>
        public static object ValueName(string dimension, string value)
        {
            bool setter;
            string who;
            string key;
            // "unknown" is tested before anything else, so it gets its dimension's own word even
            // for mod, quality and crafter.
            if (value == "unknown")
            {
                switch (dimension)
                {
                    case "rarity":
                        key = "prilero_filter_value_plain";
                        break;
                    case "mod":
                        key = "prilero_filter_value_origin_unknown";
                        break;
                    case "crafter":
                        key = "prilero_filter_value_not_crafted";
                        break;
                    case "eaten-by":
                        key = "prilero_filter_value_no_tame";
                        break;
                    default:
                        key = "prilero_filter_value_unknown";
                        break;
                }
                return Message.Of(key);
            }
            if (dimension == "mod" && value == Vanilla)
            {
                return Message.Of("prilero_filter_value_base_game");
            }
            // Every quality value reads as a level, so ClosedValue never sees quality.
            if (dimension == "quality")
            {
                return Message.Of("prilero_filter_value_level").With("level", value);
            }
            // A crafter value that does not parse falls through to ClosedValue, which has no
            // crafter list, and so is shown as written.
            if (dimension == "crafter" && ClassificationFilters.TryParseCrafter(value, out setter, out _, out who))
            {
                return CrafterName(setter, who);
            }
            key = ClosedValue(dimension, value);
            // A value on no closed list comes back as the raw string; the cast gives both branches
            // one type.
            return key == null ? (object)value : Message.Of(key);
        }

        /// <summary>
        /// Null for any dimension or value without a fixed word; the four yes/no dimensions share
        /// one pair of words.
        /// </summary>
        private static string ClosedValue(string dimension, string value)
        {
            switch (dimension)
            {
                case "rarity":
                    switch (value)
                    {
                        case "magic": return "prilero_filter_value_rarity_magic";
                        case "rare": return "prilero_filter_value_rarity_rare";
                        case "epic": return "prilero_filter_value_rarity_epic";
                        case "legendary": return "prilero_filter_value_rarity_legendary";
                        case "mythic": return "prilero_filter_value_rarity_mythic";
                        case "ancient": return "prilero_filter_value_rarity_ancient";
                    }
                    break;
                case "usage":
                    switch (value)
                    {
                        case "crafting": return "prilero_filter_value_usage_crafting";
                        case "building": return "prilero_filter_value_usage_building";
                        case "fuel": return "prilero_filter_value_usage_fuel";
                        case "processing": return "prilero_filter_value_usage_processing";
                        case "food": return "prilero_filter_value_usage_food";
                        case "brewing": return "prilero_filter_value_usage_brewing";
                        case "farming": return "prilero_filter_value_usage_farming";
                        case "feed": return "prilero_filter_value_usage_feed";
                        case "equipment": return "prilero_filter_value_usage_equipment";
                    }
                    break;
                case "food-stat":
                    switch (value)
                    {
                        case "health": return "prilero_filter_value_food_health";
                        case "stamina": return "prilero_filter_value_food_stamina";
                        case "eitr": return "prilero_filter_value_food_eitr";
                        case "balanced": return "prilero_filter_value_food_balanced";
                    }
                    break;
                case "upgraded":
                case "damaged":
                case "teleportable":
                case "upgradable":
                    switch (value)
                    {
                        case "yes": return "prilero_filter_value_yes";
                        case "no": return "prilero_filter_value_no";
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Whose name a crafter filter carries: "me", the named player, or the setter's word when
        /// no one is named; wrapped in "not by" when the filter excludes that crafter.
        /// </summary>
        public static object CrafterName(bool by, string who, bool me = false)
        {
            // me wins over who; a null or empty who falls back to the setter's word.
            var name = me
                ? (object)Message.Of("prilero_filter_value_crafter_me")
                : (string.IsNullOrEmpty(who) ? (object)Message.Of("prilero_filter_value_crafter_setter") : who);
            // Only an excluding filter is wrapped; With passes the name on as a Message or as a
            // string.
            return by ? name : (object)With(Message.Of("prilero_filter_value_crafter_not_by"), "who", name);
        }

        /// <summary>
        /// A chest's label: what its rule takes, its first filter and its priority, fitted to
        /// <see cref="MaximumLabel"/>.
        /// </summary>
        public static MessageList Label(
            ChestRules rules, CategoryNames names, Func<string, string> itemName,
            Func<MessageList, string> measure, Func<string, string, string> openName = null)
        {
            // These are checked before rules, so a missing one throws even for a chest with no
            // rule.
            if (names == null || itemName == null || measure == null)
            {
                throw new ArgumentNullException(nameof(names));
            }
            var taxonomy = names.Taxonomy;
            // An absent or unconfigured rule has no label at all, not an empty one.
            if (rules == null || rules.State != ChestRuleState.Configured)
            {
                return null;
            }
            // Only the categories the taxonomy knows; without any, the items themselves are shown.
            var categories = Categories(rules)
                .Where(taxonomy.Categories.ContainsKey).ToArray();
            // Ties in DisplayRank are broken by the shown name in the current culture, so the
            // order follows the player's language.
            categories = CategorySelection.Normalize(taxonomy, categories)
                .OrderBy(x => taxonomy.Categories[x].DisplayRank)
                .ThenBy(names.Shown, StringComparer.CurrentCulture)
                .ToArray();
            // With no known category, the included items are listed by name instead.
            var shown = categories.Length != 0
                ? categories.Select(names.Shown).ToArray()
                : rules.Includes.Select(itemName).ToArray();
            object filters = null;
            // A rule counts as a restriction only when some dimension holds at least one value.
            var restriction = rules.Acceptance.Rules
                .Where(x => x.Filters.Values.Any(v => v.Count != 0)).ToArray();
            if (restriction.Length != 0)
            {
                // Only the first restriction is written out; the rest are counted. Example: three
                // restricting rules show the first sentence and a count of 2.
                var sentence = Short(restriction[0].Filters, openName);
                if (sentence != null)
                {
                    filters = restriction.Length > 1
                        ? Message.Of("prilero_label_filters_more").With("filters", sentence).Count(restriction.Length - 1)
                        : (object)sentence;
                }
            }
            // A null phrase leaves the priority out of the line.
            var priority = ChestPriority.Phrase(rules.Priority);

            // Fit calls this once per trial, so every trial carries the same filters and priority
            // and only the names change.
            MessageList Line(object head)
            {
                var parts = new List<object>
                {
                    filters == null ? head : With(With(Message.Of("prilero_label_filtered"), "names", head), "filters", filters),
                };
                if (priority != null)
                {
                    parts.Add(priority);
                }
                return MessageList.Of(ListKind.Parts, parts);
            }

            // Nothing to name: a rule with no acceptance rules takes nothing, otherwise it takes
            // anything.
            if (shown.Length == 0)
            {
                return Line(Message.Of(rules.Acceptance.Rules.Count == 0
                    ? "prilero_label_nothing"
                    : "prilero_label_anything"));
            }
            return Fit(shown, Line, measure, MaximumLabel);
        }

        /// <summary>
        /// The longest prefix of <paramref name="names"/> whose line fits <paramref name="maximum"/>
        /// at the length <paramref name="measure"/> reports, behind an "and more" that counts the
        /// names dropped. At least one name is always kept.
        /// </summary>
        public static MessageList Fit(IReadOnlyList<string> names, Func<object, MessageList> line,
            Func<MessageList, string> measure, int maximum)
        {
            // Below the full count, the prefix gets an "and more" carrying the number of names
            // dropped.
            object Head(int shown)
            {
                if (shown < names.Count)
                {
                    return Message.Of("prilero_label_more")
                        .With("names", MessageList.Of(ListKind.Comma, names.Take(shown)))
                        .Count(names.Count - shown);
                }
                return MessageList.Of(ListKind.Comma, names);
            }
            if (names == null || names.Count == 0 || line == null || measure == null)
            {
                throw new ArgumentException("Names, a line and a measure are required.");
            }
            // The whole list is tried first and returned untouched when it fits.
            var whole = line(Head(names.Count));
            // measure turns the line into its text; only that text's length is compared.
            if (measure(whole).Length <= maximum)
            {
                return whole;
            }
            // Starts at one, so a single name is kept even when its line is still too long.
            var shown = 1;
            // Prefixes grow until one overflows; the full count is not tried again, since the
            // whole list already failed. Example: 5 names where 3 fit and 4 do not give 3 names
            // and "2 more".
            while (shown + 1 < names.Count && measure(line(Head(shown + 1))).Length <= maximum)
            {
                shown++;
            }
            return line(Head(shown));
        }

        /// <summary>
        /// A whole accept predicate as a sentence: one clause per dimension with values, in the
        /// order of <see cref="EditableFilters"/>, or null when no dimension has any.
        /// </summary>
        public static MessageList Short(IReadOnlyDictionary<string, IReadOnlyList<string>> filters, Func<string, string, string> openName = null)
        {
            if (filters == null)
            {
                throw new ArgumentNullException(nameof(filters));
            }
            // Empty dimensions are dropped; the rest follow EditableFilters, with unlisted ones
            // after them in ordinal order.
            var clauses = filters
                .Where(x => x.Value.Count != 0)
                .OrderBy(x => Order(x.Key))
                .ThenBy(x => x.Key, StringComparer.Ordinal)
                .Select(x => Short(x.Key, x.Value, openName))
                .ToList();
            // Null rather than an empty list, which Label relies on to leave filters out.
            return clauses.Count == 0 ? null : MessageList.Of(ListKind.Comma, clauses);
        }

        /// <summary>
        /// An item's line: its most specific categories, then who eats it and whether it cannot
        /// pass a portal, fitted to <see cref="MaximumItemLine"/>.
        /// </summary>
        public static MessageList ItemLine(ClassificationResult item, CategoryNames names,
            Func<MessageList, string> measure, Func<string, string, string> openName = null,
            bool portals = true)
        {
            if (names == null || measure == null)
            {
                throw new ArgumentNullException(nameof(names));
            }
            var taxonomy = names.Taxonomy;
            // The arguments are checked first, so a null item returns null only when they are
            // present.
            if (item == null)
            {
                return null;
            }
            // Categories outside the taxonomy are dropped, and repeats are counted once.
            var kinds = item.Memberships.Select(x => x.Category)
                .Where(taxonomy.Categories.ContainsKey).Distinct(StringComparer.Ordinal).ToArray();
            // The most specific categories only, in the taxonomy's own display order: a category
            // that is an ancestor of another one the item has is left out.
            var shown = kinds
                .Where(id => !kinds.Any(other => other != id && taxonomy.IsAncestorOrSelf(id, other)))
                .OrderBy(x => taxonomy.Categories[x].DisplayRank)
                .ThenBy(names.Shown, StringComparer.CurrentCulture)
                .Select(names.Shown).ToArray();
            // Without a category there is no line, even when facts about eaters or portals exist.
            if (shown.Length == 0)
            {
                return null;
            }
            var facts = new List<object>();
            // openName may rename a tame; a null from it keeps the raw value, and blank names are
            // dropped.
            var eaters = item.Facets.Where(x => x.Dimension == "eaten-by")
                .Select(x => openName?.Invoke("eaten-by", x.Value) ?? x.Value)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.CurrentCulture).OrderBy(x => x, StringComparer.CurrentCulture).ToArray();
            if (eaters.Length != 0)
            {
                facts.Add(Message.Of("prilero_label_eaten_by").With("values", MessageList.Of(ListKind.Comma, eaters)));
            }
            // portals lets the caller leave the portal fact out.
            if (portals && item.Facets.Any(x => x.Dimension == "teleportable" && x.Value == "no"))
            {
                facts.Add(Message.Of("prilero_label_not_teleportable"));
            }
            // The facts ride on every trial, so only the category names are ever cut.
            return Fit(shown, head => MessageList.Of(ListKind.Parts, new object[] { head }.Concat(facts)), measure, MaximumItemLine);
        }

        /// <summary>
        /// The longest prefix of <paramref name="text"/> that fits <paramref name="maximum"/>.
        /// </summary>
        public static string Cut(string text, int maximum)
        {
            return ResultSummary.Bound(text, maximum);
        }

        /// <summary>Every category the rule mentions, from its full rules and its preserved ones, each once.</summary>
        public static IEnumerable<string> Categories(ChestRules rules)
        {
            // A preserved rule with no Effective adds nothing. rules must not be null; both
            // callers here check it first.
            return rules.FullRules.SelectMany(x => x.Categories)
                .Concat(rules.Preserved.SelectMany(x => x.Effective?.Categories ?? Array.Empty<string>()))
                .Distinct(StringComparer.Ordinal);
        }

        /// <summary>
        /// Whether a configured rule takes the category: one of its categories is the category,
        /// an ancestor of it or a descendant of it.
        /// </summary>
        public static bool TakesCategory(ChestRules rules, ClassificationTaxonomy taxonomy, string category)
        {
            if (taxonomy == null || category == null)
            {
                throw new ArgumentNullException(nameof(taxonomy));
            }
            // An unconfigured rule takes no category; this is tested only after the arguments are
            // checked.
            if (rules == null || rules.State != ChestRuleState.Configured)
            {
                return false;
            }
            foreach (var taken in Categories(rules))
            {
                // Both directions count: a rule on a parent takes its children, and a rule on a
                // child matches a question about its parent.
                if (taxonomy.IsAncestorOrSelf(taken, category) || taxonomy.IsAncestorOrSelf(category, taken))
                {
                    return true;
                }
            }
            return false;
        }

        // A dimension's place among the editable filters; one that is not there comes last.
        private static int Order(string dimension)
        {
            // An unlisted dimension gets int.MaxValue, so it sorts after every listed one.
            var index = EditableFilters.ToList().IndexOf(dimension);
            return index < 0 ? int.MaxValue : index;
        }

        // One dimension's clause: a full upper run of the rarity ladder reads "rare and better";
        // several values are a list joined by "or".
        private static object Short(string dimension, IReadOnlyList<string> values, Func<string, string, string> openName)
        {
            // Null for an open dimension with no ladder. Every value then ranks int.MaxValue and
            // keeps its given order, since OrderBy is stable.
            var closed = ClassificationFilters.Values(dimension);

            int Rank(string v)
            {
                var index = closed == null ? -1 : closed.ToList().IndexOf(v);
                return index < 0 ? int.MaxValue : index;
            }

            object Value(string v)
            {
                string key = null;
                switch (dimension)
                {
                    case "upgraded":
                        key = v == "yes" ? "prilero_label_upgraded" : v == "no" ? "prilero_label_not_upgraded" : null;
                        break;
                    case "upgradable":
                        key = v == "yes" ? "prilero_label_upgradable" : v == "no" ? "prilero_label_not_upgradable" : null;
                        break;
                    case "mod":
                        key = v == Vanilla ? "prilero_label_base_game" : null;
                        break;
                    case "damaged":
                        key = v == "yes" ? "prilero_label_damaged" : v == "no" ? "prilero_label_undamaged" : null;
                        break;
                    case "teleportable":
                        key = v == "yes" ? "prilero_label_teleportable" : v == "no" ? "prilero_label_not_teleportable" : null;
                        break;
                }
                if (key != null)
                {
                    return Message.Of(key);
                }
                // Quality values stay bare here because the branch below wraps them in the
                // upgrade-level words.
                if (dimension == "quality")
                {
                    return v;
                }
                // Open equality means spelling: the words are the value, whatever ladder a handler uses.
                return openName != null && closed == null ? openName(dimension, v) : ValueName(dimension, v);
            }

            // unknown words itself; everything else is ordered by the ladder the dimension declares.
            var known = values.Where(x => x != "unknown")
                .OrderBy(Rank).ToArray();
            var branches = new List<object>();
            if (known.Length != 0)
            {
                // The short form needs two or more values that run consecutively on the ladder up
                // to its last step. Example: on a ladder of 7, ranks 4, 5 and 6 give 4 + 3 = 7 and
                // read as rank 4 "and better".
                var rarity = dimension == "rarity" && known.Length >= 2
                    && closed != null && Rank(known[0]) + known.Length == closed.Count
                    && known.Select(Rank).SequenceEqual(
                        Enumerable.Range(Rank(known[0]), known.Length));
                // After sorting, names[0] is the lowest rank, the one "and better" starts from.
                var names = known.Select(Value).ToList();
                var term = rarity ? (object)With(Message.Of("prilero_label_rarity_better"), "rarity", names[0])
                    : names.Count == 1 ? names[0] : MessageList.Of(ListKind.Or, names);
                // Dimensions without a wrapper stand bare, since Value already words their yes/no
                // or rarity values.
                var branch = dimension == "food-stat" ? "prilero_label_food"
                    : dimension == "eaten-by" ? "prilero_label_eaten_by"
                    : dimension == "usage" ? "prilero_label_used_for"
                    : dimension == "mod" ? "prilero_label_from"
                    : dimension == "crafter" ? "prilero_label_crafted_by"
                    : dimension == "quality" ? "prilero_label_upgrade_level" : null;
                branches.Add(branch == null ? term : With(Message.Of(branch), "values", term));
            }
            // unknown becomes its own branch, so a set with both known and unknown values reads as
            // two branches joined by "or".
            if (values.Contains("unknown"))
            {
                // A dimension without its own wording names itself in the general unknown message.
                branches.Add(dimension switch
                {
                    "crafter" => Message.Of("prilero_label_not_crafted"),
                    "food-stat" => Message.Of("prilero_label_no_food_stat"),
                    "eaten-by" => Message.Of("prilero_label_no_tame"),
                    "usage" => Message.Of("prilero_label_unused"),
                    "mod" => Message.Of("prilero_filter_value_origin_unknown"),
                    "rarity" => Message.Of("prilero_filter_value_plain"),
                    "upgraded" => Message.Of("prilero_label_upgraded_unknown"),
                    "upgradable" => Message.Of("prilero_label_upgradable_unknown"),
                    "quality" => Message.Of("prilero_label_level_unknown"),
                    "damaged" => Message.Of("prilero_label_condition_unknown"),
                    "teleportable" => Message.Of("prilero_label_portals_unknown"),
                    _ => Message.Of("prilero_label_unknown").With("filter", dimension),
                });
            }
            // A single branch is returned unwrapped rather than as a one-item list.
            return branches.Count == 1 ? branches[0] : MessageList.Of(ListKind.Or, branches);
        }

        // Message.With takes a Message, a MessageList or a string; any other value is written
        // as its text, and null as nothing.
        internal static Message With(Message message, string name, object value)
        {
            // Picks the overload by runtime type; a quality level or other object goes in as its
            // ToString text.
            switch (value)
            {
                case Message m:
                    return message.With(name, m);
                case MessageList list:
                    return message.With(name, list);
                default:
                    return message.With(name, value as string ?? value?.ToString() ?? "");
            }
        }
    }
}
