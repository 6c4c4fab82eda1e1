using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// The table behind
    /// the screen: what a row says and where it sits, derived from what the server reported.
    /// Building a directory
    /// row is the colony's job; this is the pure part both builders share — the headers, the
    /// merging, the ordering, the three things on a row.
    /// </summary>
    public static class ItemGrid
    {
        /// <summary>At most this many sources are read into the table.</summary>
        public const int MaximumItems = 8192;

        /// <summary>The <c>Never all</c> button covers at most this many rows: past this it does
        /// nothing, and says why.</summary>
        public const int MaximumNeverAll = 512;

        /// <summary>
        /// Build the chosen sources into the table the player sees: each row marked, put in its
        /// section and merged with its copies, then ordered by section, group, name and prefab.
        /// Without a query only rows outside the found section show; a query shows every row it
        /// matches.
        /// </summary>
        public static IReadOnlyList<GridEntry> Build(
            IEnumerable<GridSource> catalog,
            IReadOnlyCollection<string> categories,
            IReadOnlyDictionary<string, IReadOnlyList<string>> filters,
            IReadOnlyCollection<string> includes,
            IReadOnlyCollection<string> excludes,
            IReadOnlyCollection<string> here,
            string query = null,
            Func<ClassificationResult, string, bool> canHave = null,
            IReadOnlyList<string> groups = null)
        {
            if (catalog == null)
            {
                throw new ArgumentNullException(nameof(catalog));
            }

            // Every row's group is the ticked category it fits that comes first in the order
            // the player ticked them in.
            Dictionary<string, int> order = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each ticked category is given its position, counting from the first time it appears.
            // Repeats and nulls are skipped, so a repeat never moves a category later.
            foreach (string category in groups ?? Array.Empty<string>())
            {
                if (category != null && !order.ContainsKey(category))
                {
                    // The next free index is the current count, so ["Ore", "Food", "Ore"] gives
                    // Ore 0 and Food 1.
                    order[category] = order.Count;
                }
            }
            // Of the item's memberships, this picks the one whose category has the smallest tick
            // index, or null when none of them is ticked. For memberships Food and Ore with Ore
            // ticked first, the result is Ore.
            string GroupOf(ClassificationResult item)
            {
                string found = null;
                int best = int.MaxValue;
                foreach (MembershipEvidence row in item.Memberships)
                {
                    if (order.TryGetValue(row.Category, out int at) && at < best)
                    {
                        best = at;
                        found = row.Category;
                    }
                }

                return found;
            }

            // A row with no ticked group sorts after the grouped rows.
            int ByGroup(GridEntry row) => row.Group != null && order.TryGetValue(row.Group, out int at) ? at : int.MaxValue;

            // A null list reads as empty, and every prefab comparison in this method is ordinal.
            HashSet<string> grants = new HashSet<string>(includes ?? Array.Empty<string>(), StringComparer.Ordinal);
            HashSet<string> refusals = new HashSet<string>(excludes ?? Array.Empty<string>(), StringComparer.Ordinal);
            HashSet<string> held = new HashSet<string>(here ?? Array.Empty<string>(), StringComparer.Ordinal);
            // A query of only whitespace trims to nothing and is treated as no query at all.
            string text = (query ?? "").Trim();
            List<GridEntry> rows = new List<GridEntry>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, GridSource> sources = new Dictionary<string, GridSource>(StringComparer.Ordinal);
            // The catalog is read only up to MaximumItems, and any sources past that are ignored.
            foreach (GridSource item in ClassificationValidation.Bounded(catalog, MaximumItems))
            {
                // A null source is skipped, and only the first source for a prefab counts. The
                // prefab is recorded as seen before any filtering, so a source hidden here is
                // never added again as a raw row below.
                if (item == null || !seen.Add(item.Prefab))
                {
                    continue;
                }

                // Merge looks up each row's look and preferred flag here by prefab.
                sources[item.Prefab] = item;
                // A source without a classification is never taken by the category rules.
                bool taken = item.Item != null && Takes(item.Item, categories, filters, canHave);
                // A prefab found in both lists reads Always, because Always is tested first.
                GridMark mark = grants.Contains(item.Prefab) ? GridMark.Always
                    : refusals.Contains(item.Prefab) ? GridMark.Never : GridMark.None;
                // The section follows this priority: Here, then Marked (marked but not taken),
                // then Rule (taken), then Found. A row that is marked and also taken lands in
                // Rule.
                GridSection section = held.Contains(item.Prefab) ? GridSection.Here
                    : mark != GridMark.None && !taken ? GridSection.Marked : taken ? GridSection.Rule : GridSection.Found;
                // When there is a query, matching it is the only test here. When there is none,
                // Found rows are dropped instead.
                if (text.Length > 0 ? !Matches(item, text) : section == GridSection.Found)
                {
                    continue;
                }

                // Unlisted stays off a table the game says nothing about: marked, or what you are
                // holding outside the categories still reaches one.
                if (!item.Listed && section != GridSection.Marked && section != GridSection.Here)
                {
                    continue;
                }

                // Taken follows the mark when one is set, and follows the rules otherwise. Copies
                // stay null until Merge, and a group is given only to Rule rows, and only when
                // groups are ticked.
                rows.Add(new GridEntry(
                    item.Prefab,
                    item.Name,
                    section,
                    mark,
                    mark == GridMark.Always || (mark == GridMark.None && taken),
                    null,
                    section == GridSection.Rule && order.Count > 0 ? GroupOf(item.Item) : null));
            }

            // Anything marked or held that the catalog lacks still shows under its raw prefab.
            foreach (string prefab in grants.Concat(refusals).Concat(held))
            {
                // The seen set skips anything already read from the catalog. It also keeps a
                // prefab that is in two lists down to one row. A query matches only the raw
                // prefab, ignoring case.
                if (!seen.Add(prefab) || (text.Length != 0 && prefab.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0))
                {
                    continue;
                }

                GridMark mark = grants.Contains(prefab) ? GridMark.Always : refusals.Contains(prefab) ? GridMark.Never : GridMark.None;
                // With no source, the prefab stands in for the shown name. A prefab that is only
                // held gets Here with no mark.
                rows.Add(new GridEntry(
                    prefab,
                    prefab,
                    held.Contains(prefab) ? GridSection.Here : GridSection.Marked,
                    mark,
                    mark == GridMark.Always,
                    null,
                    null));
            }

            // Rows are sorted by the section's enum order, then group rank, then name as the
            // player reads it. Ordinal prefab comes last so that equal names still sort the same
            // way every time.
            return Merge(rows, sources, ByGroup)
                .OrderBy(x => x.Section)
                .ThenBy(ByGroup)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Prefab, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Collapse the rows of one item into one. The game's copies of one recipe share a
        /// product. One mark shared by every copy stays; mixed marks read always if any copy
        /// has it, never otherwise. The section takes the strongest any copy earns, Here first
        /// of all.
        /// </summary>
        private static IEnumerable<GridEntry> Merge(List<GridEntry> rows, Dictionary<string, GridSource> sources, Func<GridEntry, int> rank)
        {
            // Two rows are copies only if both the shown name and the look match. A row without a
            // source or without a look gets no key.
            string Look(GridEntry row) =>
                sources.TryGetValue(row.Prefab, out GridSource source) && source.Look != null
                    ? row.Name + "\n" + source.Look
                    : null;
            // A row with no look is keyed by its own prefab, so it always stays on its own.
            foreach (IGrouping<string, GridEntry> same in rows.GroupBy(x => Look(x) ?? "\0" + x.Prefab, StringComparer.Ordinal))
            {
                // The row that represents the group is chosen by: section value zero first, then a
                // preferred source, then the shortest prefab, then ordinal prefab.
                List<GridEntry> ordered = same.OrderBy(x => (uint)x.Section != 0).ThenBy(
                    x => sources.TryGetValue(x.Prefab, out GridSource source) && source.Preferred ? 0 : 1).ThenBy(x => x.Prefab.Length).ThenBy(x => x.Prefab, StringComparer.Ordinal).ToList();
                GridEntry first = ordered[0];
                // A lone row goes out exactly as it was built, with its Copies left null.
                if (ordered.Count == 1)
                {
                    yield return first;
                    continue;
                }

                List<GridMark> marks = ordered.Select(x => x.Mark).Distinct().ToList();
                // For example, {Always, Never} gives Always, {None, Never} gives Never, and {None,
                // Always} gives Always.
                GridMark mark = marks.Count == 1 ? marks[0] : marks.Contains(GridMark.Always) ? GridMark.Always : GridMark.Never;
                // The merged row takes the lowest section value any copy has.
                GridSection section = ordered.Min(x => x.Section);
                // The group comes only from copies in that winning section. Among those, the
                // lowest rank wins, and a row with no ticked group ranks last.
                string group = ordered.Where(x => x.Section == section).OrderBy(rank).First().Group;
                // The row counts as taken if any copy is taken. Copies lists every prefab, with
                // the representative first.
                yield return new GridEntry(first.Prefab, first.Name, section, mark, ordered.Any(x => x.Taken),
                    ordered.Select(x => x.Prefab).ToArray(), group);
            }
        }

        /// <summary>
        /// Whether an item is to be taken under the chosen categories and the ticked facets.
        /// With neither categories nor ticked facets nothing is taken; with no categories the
        /// ticked facets apply to every item.
        /// </summary>
        public static bool Takes(
            ClassificationResult item,
            IReadOnlyCollection<string> categories,
            IReadOnlyDictionary<string, IReadOnlyList<string>> filters,
            Func<ClassificationResult, string, bool> canHave = null)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // Only facets with at least one ticked value filter anything.
            List<KeyValuePair<string, IReadOnlyList<string>>> tickedFacets =
                (filters ?? new Dictionary<string, IReadOnlyList<string>>()).Where(x => x.Value.Count != 0).ToList();
            // With neither categories nor a ticked facet, there is no rule, so nothing is taken.
            if ((categories?.Count ?? 0) == 0 && tickedFacets.Count == 0)
            {
                return false;
            }

            // The item must belong to at least one chosen category.
            if ((categories?.Count ?? 0) != 0 && !item.Memberships.Any(x => categories.Contains(x.Category)))
            {
                return false;
            }

            // Facets combine as AND: every ticked facet must pass. Within one facet, any ticked
            // value is enough.
            foreach (KeyValuePair<string, IReadOnlyList<string>> facet in tickedFacets)
            {
                if (facet.Key == "upgradable")
                {
                    // Without a canHave decision, the item reads as "no" for this facet.
                    if (!facet.Value.Contains(canHave != null && canHave(item, facet.Key) ? "yes" : "no", StringComparer.Ordinal))
                    {
                        return false;
                    }

                    continue;
                }

                // What a prefab can hold is decided by the caller when it can; without a
                // decision, by the classification's own test. Unknown admits the rest.
                if (ClassificationFilters.InstanceDimensions.Contains(facet.Key, StringComparer.Ordinal))
                {
                    // A capable item passes whatever values are ticked. An incapable one passes
                    // only when "unknown" is ticked.
                    bool capable = canHave != null ? canHave(item, facet.Key) : ClassificationFilters.IsInstanceDimension(item, facet.Key);
                    if (!capable && !facet.Value.Contains("unknown", StringComparer.Ordinal))
                    {
                        return false;
                    }

                    continue;
                }

                // What the row says: proven or unknown, never less.
                bool proven = false;
                bool exact = false;
                // Every evidence row for this dimension is checked, so one matching value is
                // enough even when others differ.
                foreach (FacetEvidence row in item.Facets)
                {
                    if (row.Dimension == facet.Key)
                    {
                        proven = true;
                        exact |= facet.Value.Contains(row.Value, StringComparer.Ordinal);
                    }
                }

                // When the facet is proven, one of its values must be ticked. When it is unproven,
                // the item passes only if "unknown" is ticked.
                if (!(proven ? exact : facet.Value.Contains("unknown", StringComparer.Ordinal)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The categories rows are grouped by when the directory is split per category: the
        /// <paramref name="ticked"/> ones, or nothing under a single view.
        /// </summary>
        public static IReadOnlyList<string> Groups(bool perCategory, IReadOnlyList<string> ticked) => perCategory ? ticked : null;

        /// <summary>
        /// The next mark in the row's cycle: nothing, always, never...
        /// Forward is a click, back is a right-click.
        /// </summary>
        public static GridMark Next(GridMark mark)
        {
            // The cycle is None, Always, Never, and then back to None. A value outside the three
            // resets to None.
            switch (mark)
            {
                case GridMark.None:
                    return GridMark.Always;
                case GridMark.Always:
                    return GridMark.Never;
                default:
                    return GridMark.None;
            }
        }

        /// <summary>
        /// The previous mark in the cycle — see <see cref="Next(GridMark)"/>.
        /// </summary>
        public static GridMark Previous(GridMark mark)
        {
            // This runs the cycle in reverse, so Previous(Next(m)) returns m for each of the three
            // marks.
            switch (mark)
            {
                case GridMark.None:
                    return GridMark.Never;
                case GridMark.Never:
                    return GridMark.Always;
                default:
                    return GridMark.None;
            }
        }

        /// <summary>
        /// Step a row's mark in the given direction: forwards is a click, back is a right-click.
        /// </summary>
        public static GridMark Step(GridMark mark, bool backwards)
        {
            return backwards ? Previous(mark) : Next(mark);
        }

        /// <summary>
        /// What a row's tooltip says it would take while carrying the given mark, under the
        /// given kind of listing: the same row reads taken under a category, under always only,
        /// under never not at all — and always over never decides.
        /// </summary>
        public static Message MarkText(GridMark mark, bool byCategory)
        {
            // Whether the unmarked and Always texts read as a category listing or an always-only
            // listing depends on byCategory. The Never text is the same either way.
            switch (mark)
            {
                case GridMark.Always:
                    return Message.Of(byCategory ? "prilero_grid_mark_always" : "prilero_grid_mark_always_only")
                        .With("always", Always).With("never", Never);
                case GridMark.Never:
                    return Message.Of("prilero_grid_mark_never").With("always", Always).With("never", Never);
                default:
                    return Message.Of(byCategory ? "prilero_grid_mark_accepted" : "prilero_grid_mark_not_accepted")
                        .With("always", Always).With("never", Never);
            }
        }

        /// <summary>
        /// The condensed hint under a sorting table: the cycle every row goes through, and
        /// what the full mark word reads as in it.
        /// </summary>
        public static Message ClickHint => Message.Of("prilero_grid_mark_click").With("always", Always).With("never", Never);

        /// <summary>
        /// A sorting table's ordinary backward step: the cycle read the other way.
        /// </summary>
        public static Message RightClickHint => Message.Of("prilero_grid_mark_right_click").With("always", Always).With("never", Never);

        /// <summary>
        /// The game's own word for always.
        /// </summary>
        public static Message Always => Message.Of("prilero_grid_always");

        /// <summary>
        /// The game's own word for never.
        /// </summary>
        public static Message Never => Message.Of("prilero_grid_never");

        /// <summary>
        /// The header of a section, sized by how many rows it holds. A rule section named for
        /// the category it fits is simply the game's list in the player's own words.
        /// </summary>
        public static Message Title(GridSection section, string category, int count)
        {
            // Only a Rule section that has a category gets the category title. Every other case
            // falls back to the plain section heading.
            if (section == GridSection.Rule && category != null)
            {
                return Message.Of("prilero_grid_category").With("category", category).Count(count);
            }

            return Title(section, count);
        }

        /// <summary>
        /// The bulk marks a section's heading offers, in the row's own order.
        /// </summary>
        public static IReadOnlyList<GridButton> Buttons(GridSection section) =>
            section == GridSection.Marked
                ? new[] { GridButton.Clear }
                : (IReadOnlyList<GridButton>)new[] { GridButton.NeverAll, GridButton.Clear };

        /// <summary>
        /// Write a bulk mark into both lists: <see cref="GridButton.NeverAll"/> to never,
        /// <see cref="GridButton.Clear"/> back to none, on every copy of each row that does not
        /// already carry it. <c>Never all</c> past <see cref="MaximumNeverAll"/> rows changes
        /// nothing. The section's own predicate is the caller's: the buttons mark what the
        /// section shows, never the whole catalog.
        /// </summary>
        public static int MarkSection(
            IEnumerable<GridEntry> section,
            GridButton button,
            ISet<string> includes,
            ISet<string> excludes)
        {
            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }

            if (includes == null)
            {
                throw new ArgumentNullException(nameof(includes));
            }

            if (excludes == null)
            {
                throw new ArgumentNullException(nameof(excludes));
            }

            GridMark target = Target(button);
            // Rows already carrying the target mark, and null rows, are left out. That makes the
            // returned count the number of rows actually changed.
            List<GridEntry> targets = section.Where(x => x != null && x.Mark != target).ToList();
            // The limit is checked before anything is written, so 512 rows go through while 513
            // write nothing and return 0. This matches Usable.
            if (button == GridButton.NeverAll && targets.Count > MaximumNeverAll)
            {
                return 0;
            }

            foreach (GridEntry row in targets)
            {
                // Each copy is removed from both lists first, so a prefab never ends up in both.
                // Clear leaves it in neither list.
                foreach (string prefab in row.Copies)
                {
                    includes.Remove(prefab);
                    excludes.Remove(prefab);
                    if (target == GridMark.Never)
                    {
                        excludes.Add(prefab);
                    }
                }
            }

            // The count is of rows, not prefabs: one merged row with three copies counts as 1.
            return targets.Count;
        }

        /// <summary>
        /// The mark a bulk button writes.
        /// </summary>
        static GridMark Target(GridButton button) => button == GridButton.NeverAll ? GridMark.Never : GridMark.None;

        /// <summary>
        /// How many rows of a section a bulk button would change.
        /// </summary>
        public static int ToMark(IEnumerable<GridEntry> section, GridButton button)
        {
            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }

            GridMark target = Target(button);
            return section.Count(x => x != null && x.Mark != target);
        }

        /// <summary>How many rows one page of the shown list would mark.</summary>
        public static int ToMark(IReadOnlyList<GridEntry> rows, int first, int count, GridButton button)
        {
            if (rows == null)
            {
                throw new ArgumentNullException(nameof(rows));
            }

            GridMark target = Target(button);
            int changed = 0;
            // A negative first is clamped to 0, but the end stays at first + count. So first = -2
            // with count = 5 covers rows 0 to 2 only.
            for (int at = Math.Max(0, first); at < first + count && at < rows.Count; at++)
            {
                if (rows[at] != null && rows[at].Mark != target)
                {
                    changed++;
                }
            }

            return changed;
        }

        /// <summary>
        /// Whether a bulk button can take what it would change:
        /// <c>Never all</c> covers at most <see cref="MaximumNeverAll"/> rows, past which it
        /// does nothing.
        /// </summary>
        public static bool Usable(GridButton button, int toMark) =>
            button != GridButton.NeverAll || toMark <= MaximumNeverAll;

        /// <summary>
        /// The bulk button's shown caption — its name wherever the caption is the whole button.
        /// </summary>
        public static Message ButtonName(GridButton button) =>
            button == GridButton.NeverAll
                ? Message.Of("prilero_grid_never_all").With("never", Never)
                : Message.Of("prilero_grid_clear");

        /// <summary>
        /// The shown text on a bulk button: the name on the button, the sizing on the tooltip.
        /// </summary>
        public static Message ButtonLabel(GridButton button) =>
            button == GridButton.NeverAll
                ? Message.Of("prilero_grid_never_all_label")
                : Message.Of("prilero_grid_clear");

        /// <summary>
        /// A bulk button's tooltip: what it covers, and whether it can cover it — Never all goes
        /// past its limit and says why, rather than spent looking like a press that meant nothing.
        /// </summary>
        public static Tooltip ButtonTip(GridButton button, int count, bool searching, int toMark = -1)
        {
            // The default toMark of -1 skips the limit check, and the normal tooltip is shown.
            if (toMark >= 0 && !Usable(button, toMark))
            {
                return Tooltip.Of(
                    ButtonName(button),
                    Message.Of("prilero_grid_never_all_limit").With("never", Never).With("limit", MaximumNeverAll).Count(toMark));
            }

            // The section's own count, in rows.
            List<Message> lines = new List<Message>
            {
                (button == GridButton.NeverAll
                    ? Message.Of("prilero_grid_never_all_tip").With("never", Never)
                    : Message.Of("prilero_grid_clear_tip").With("always", Always).With("never", Never)).Count(count),
            };

            // The search line is added only while a query is narrowing the section.
            if (searching)
            {
                lines.Add(Message.Of("prilero_grid_section_search_tip"));
            }

            lines.Add(Message.Of("prilero_grid_section_undo_tip"));
            return Tooltip.Of(ButtonName(button), MessageList.Of(ListKind.Lines, lines));
        }

        /// <summary>
        /// The line the screen reports once a bulk mark is written.
        /// </summary>
        public static Message ButtonDone(GridButton button, int changed)
        {
            // A press that changed nothing gets the same line whichever button it was.
            if (changed == 0)
            {
                return Message.Of("prilero_grid_section_unchanged");
            }

            return (button == GridButton.NeverAll ? Message.Of("prilero_grid_never_all_done").With("never", Never) : Message.Of("prilero_grid_clear_done")).Count(changed);
        }

        /// <summary>
        /// A tooltip for the hovered view's button.
        /// </summary>
        public static Tooltip ViewTip(bool perCategory)
        {
            return Tooltip.Of(
                Message.Of("prilero_grid_view"),
                Message.Of(perCategory ? "prilero_grid_view_per_category" : "prilero_grid_view_single"));
        }

        /// <summary>
        /// The header of a section, sized by how many rows it holds.
        /// </summary>
        public static Message Title(GridSection section, int count)
        {
            Message heading;
            switch (section)
            {
                case GridSection.Here:
                    heading = Message.Of("prilero_grid_here");
                    break;
                case GridSection.Marked:
                    heading = Message.Of("prilero_grid_marked").With("always", Always).With("never", Never);
                    break;
                case GridSection.Rule:
                    heading = Message.Of("prilero_grid_rule");
                    break;
                default:
                    heading = Message.Of("prilero_grid_found");
                    break;
            }

            return heading.Count(count);
        }

        private static bool Matches(GridSource source, string text)
        {
            // The shown name matches as the player reads it, ignoring case and accents; the
            // prefab matches ordinally.
            return
                CultureInfo.CurrentCulture.CompareInfo.IndexOf(source.Name, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 ||
                source.Prefab.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
