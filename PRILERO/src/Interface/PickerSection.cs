/*
 * Builds and refreshes the picker half of the rule panel in Edit mode. It holds a row of four tab
 * buttons, a list of ignored rule parts, and a fixed-height body showing either the category tree
 * with its search box or the item grid with its own search. Build creates every widget once and
 * keeps references in fields. Refresh runs repeatedly: it restyles the tabs, shows the page the
 * rule picks, and syncs search text and the status line. It rebuilds the ignored list, the tree
 * and the grid only when the keys stored in unknownKey, treeKey and gridShown change. Clicks go
 * straight to RuleControls methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;

namespace PRILERO.Interface
{
    internal sealed class PickerSection : PanelSection
    {
        private JotunnWidgets ui;
        /// <summary>
        /// Tab buttons, restyled on every Refresh by Tab.
        /// </summary>
        private Button categories, items, filters, templates;
        private RectTransform unknown, tree, categoryPart, itemPart;
        private Text status, gridEmpty;
        private SearchBox search, itemSearch;
        /// <summary>
        /// Rebuild keys for the ignored list and the tree; the "\0" sentinel never equals a
        /// computed key, since those always contain '|'.
        /// </summary>
        private string unknownKey = "\0", treeKey = "\0";
        /// <summary>
        /// Last painted takers on-flag and Takes color; null forces the first Refresh to paint.
        /// </summary>
        private (bool, Color)? takersShown;
        /// <summary>
        /// One entry per takers button; Build adds two, one on each page's search row.
        /// </summary>
        private readonly List<(Image, TipFill)> takers = new();
        private ItemGridView grid;
        /// <summary>
        /// Grid revision last passed to grid.Set; -1 makes the next visit to the items page call
        /// Set again.
        /// </summary>
        private int gridShown = -1;
        private GameObject bodyFlag;
        private Image viewIcon;
        private TipFill viewTip;
        /// <summary>
        /// Null until the first Refresh after SectionView picks the icon.
        /// </summary>
        private bool? viewShown;

        internal RectTransform Body { get; private set; }
        internal override string Name => "Picker";
        internal override PanelPart Part => PanelPart.Picker;

        /// <summary>
        /// Search is also the width of the small icon buttons. BodyHeight equals Search + Spacing +
        /// Grid: 30 + 2 + 300 = 332.
        /// </summary>
        private const float Search = 30f, Spacing = 2f, Grid = 300f;
        /// <summary>
        /// FilterSection sizes its own list with this height too.
        /// </summary>
        internal const float BodyHeight = 332f;

        internal override void Build(JotunnWidgets ui, RuleControls rule)
        {
            this.ui = ui;
            ui.Label(Root, Texts.Get("prilero_tab_heading"), 17, ui.Orange);
            RectTransform row = ui.Row(Root, 4f);
            Message categoriesLabel = Message.Of("prilero_tab_categories");
            categories = ui.Button(row, Texts.Get(categoriesLabel), rule.ShowCategories);
            Tip(categories, Tooltip.Of(categoriesLabel, Message.Of("prilero_tab_categories_tip")));
            Message itemsLabel = Message.Of("prilero_tab_items");
            items = ui.Button(row, Texts.Get(itemsLabel), rule.ShowItems);
            // The items tooltip is filled with the ItemGrid.Always and ItemGrid.Never values.
            Tip(items, Tooltip.Of(itemsLabel, Message.Of("prilero_tab_items_tip")
                .With("always", ItemGrid.Always)
                .With("never", ItemGrid.Never)));
            Message filtersLabel = Message.Of("prilero_tab_filters");
            filters = ui.Button(row, Texts.Get(filtersLabel), rule.ShowFilters);
            Tip(filters, Tooltip.Of(filtersLabel, Message.Of("prilero_tab_filters_tip")));
            Message templatesLabel = Message.Of("prilero_tab_templates");
            templates = ui.Button(row, Texts.Get(templatesLabel), rule.ShowTemplates);
            Tip(templates, Tooltip.Of(templatesLabel, Message.Of("prilero_tab_templates_tip")));
            // Column of ignored categories, filters and values, filled by Unknown and placed above
            // the body.
            unknown = ui.Column(Root, "Ignored categories", Spacing);

            // One body area that holds whichever page is open,
            // one fixed height so the panel never resizes as pages switch.
            Body = ui.Column(Root, "Body", Spacing);
            LayoutElement box = Body.gameObject.AddComponent<LayoutElement>();
            box.minHeight = box.preferredHeight = BodyHeight;

            #region Categories page.

            categoryPart = ui.Column(Body, "Categories", Spacing);
            RectTransform searchRow = ui.Row(categoryPart, 4f);
            // Typing goes to rule.SearchFor, and Refresh copies rule.Typed back into the field
            // when it is not focused.
            search = ui.Search(searchRow, Texts.Get("prilero_search_categories_hint"), rule.SearchFor);
            Tip(search.Field, Tooltip.Of(Message.Of("prilero_search_heading"), Message.Of("prilero_search_categories_tip")));
            // Each search row gets its own takers button, and both feed the shared takers list.
            Takers(ui, rule, searchRow);
            tree = ui.ScrollList(categoryPart, Grid);

            #endregion

            #region Items page.

            itemPart = ui.Column(Body, "Items", Spacing);
            RectTransform itemRow = ui.Row(itemPart, 4f);
            itemSearch = ui.Search(itemRow, Texts.Get("prilero_search_items_hint"), rule.SearchItems);
            Tip(itemSearch.Field, Tooltip.Of(Message.Of("prilero_search_heading"), Message.Of("prilero_search_items_tip")));
            Takers(ui, rule, itemRow);
            SectionView(ui, rule, itemRow);
            grid = new ItemGridView(ui, itemPart, Grid,
                rule.CycleMark, rule.GridIcon, rule.GridTooltip, rule.KeptOut,
                rule.MarkSection, rule.SectionTip, rule.CannotHold);

            gridEmpty = ui.Label(grid.Frame, Texts.Get("prilero_grid_empty"), 15, ui.Faint);
            // ignoreLayout lets the empty notice overlay the grid frame instead of taking a layout
            // slot; the anchors then stretch it over the frame with a 16-unit margin on each side.
            gridEmpty.GetComponent<LayoutElement>().ignoreLayout = true;
            gridEmpty.alignment = TextAnchor.MiddleCenter;
            RectTransform rect = gridEmpty.rectTransform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(16f, 0f);
            rect.offsetMax = new Vector2(-16f, 0f);

            #endregion

            // Status line under the body; Refresh sets its text from the current search highlight
            // and empties it when there is none.
            status = Spot(ui, Root, rule.HighlightTooltip);
            status.color = ui.Faint;
            bodyFlag = Flag(Body);
        }

        protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
        {
            // The section exists only in Edit mode; otherwise nothing below runs, so the keys keep
            // their last values.
            Show(Root, mode == RulePanelMode.Edit);
            if (mode != RulePanelMode.Edit) return;

            Tab(categories, rule.PickingCategories);
            Tab(items, rule.PickingItems);
            Tab(filters, rule.PickingFilters);
            Tab(templates, rule.PickingTemplates);

            // The key joins the three ignored lists and the hidden count. For example, ignored
            // categories a and b, no filters, value (q, x) and no hidden parts give a, a newline,
            // b, then "||q=x|0".
            string key = string.Join("\n", rule.Unknown) + "|" +
                         string.Join("\n", rule.UnknownFilters) + "|" +
                         string.Join("\n", rule.UnknownFilterValues.Select(x => x.Item1 + "=" + x.Item2)) + "|" +
                         rule.HiddenParts;
            if (key != unknownKey)
            {
                unknownKey = key;
                Unknown(rule);
            }

            Show(categoryPart, rule.PickingCategories);
            Show(itemPart, rule.PickingItems);

            (bool, Color) look = (rule.ShowsTakers, ChestHighlight.ColorOf(ChestHighlight.Kind.Takes));
            // Repaints when either the toggle or the Takes highlight color has changed since the
            // last paint.
            if (takersShown is null || takersShown.Value.Item1 != look.Item1 || takersShown.Value.Item2 != look.Item2)
            {
                takersShown = look;
                foreach ((Image icon, TipFill tip) in takers)
                {
                    icon.color = rule.ShowsTakers ? ChestHighlight.ColorOf(ChestHighlight.Kind.Takes) : ui.Faint;
                    // The tooltip component may be missing, so it is refreshed only when present.
                    tip?.Refresh();
                }
            }

            // Unity's bool conversion skips a missing icon. Comparing the nullable with a bool is
            // true while viewShown is null, so the first pass always paints.
            if (viewIcon && viewShown != rule.SectionsPerCategory)
            {
                viewShown = rule.SectionsPerCategory;
                viewIcon.sprite = rule.SectionsPerCategory ? PanelArt.Sections : PanelArt.Rows;
                viewIcon.color = rule.SectionsPerCategory ? ui.Orange : ui.Faint;
                viewTip?.Refresh();
            }

            Plugin plugin = Plugin.Instance;
            Message spot = null;

            // Leaving the categories page sets treeKey back to the sentinel, so coming back
            // rebuilds the tree.
            if (rule.PickingCategories)
            {
                // Keep the browser's text when it already shows it, so the
                // sync does not reset the caret and the selection mid-word.
                if (!search.Field.isFocused && search.Field.text != rule.Typed)
                    search.Field.SetTextWithoutNotify(rule.Typed);
                // Rebuilt is called when the search box's Refresh returns true.
                if (search.Refresh()) Rebuilt();

                ClassificationTaxonomy taxonomy = plugin.RuleTaxonomy;
                // The tree key combines the rule revision, the search revision, whether
                // classification evidence is ready, and the identity hash of the taxonomy object,
                // so a different taxonomy instance rebuilds even with equal contents.
                string tree = rule.Revision + "|" + rule.SearchRevision + "|" +
                               plugin.ClassificationEvidenceReady + "|" +
                               RuntimeHelpers.GetHashCode(taxonomy);
                if (tree != treeKey)
                {
                    treeKey = tree;
                    Tree(rule, taxonomy);
                }
                // No status without an active search, the none message when it has no hits, and
                // the rule's highlight status otherwise.
                spot = !rule.Search.Active ? null
                    : rule.Search.Hits.Count == 0 ? Message.Of("prilero_search_none")
                    : rule.HighlightStatus();
            }
            else treeKey = "\0";

            if (rule.PickingItems)
            {
                if (!itemSearch.Field.isFocused && itemSearch.Field.text != rule.GridQuery)
                    itemSearch.Field.SetTextWithoutNotify(rule.GridQuery);
                if (itemSearch.Refresh()) Rebuilt();

                // Entries are fetched on every refresh, even when the grid is not reset, and they
                // also decide whether the empty notice shows.
                IReadOnlyList<GridEntry> entries = rule.GridEntries();
                // Reports the grid's hovered entry back to the rule on each refresh.
                rule.GridPointer(grid.Hovered);

                // Name the found item while the box holds a search, so the
                // words inside the tiles do not have to carry it alone.
                spot = rule.GridQuery.Trim().Length == 0 ? null : rule.HighlightStatus();

                // Rebuild only when the rule or the search really changed.
                if (gridShown != rule.GridRevision)
                {
                    gridShown = rule.GridRevision;
                    grid.Set(entries, RuleControls.GridTitle);
                }
                else grid.Refresh();

                Show(gridEmpty, entries.Count == 0);
            }
            else
            {
                // The reset makes a return to the items page call grid.Set, and the rule's hover
                // pointer is cleared.
                gridShown = -1;
                rule.GridPointer(null);
            }

            // A null spot clears the status line.
            Set(status, spot == null ? "" : Texts.Get(spot));
            Flagged(bodyFlag, rule, PanelControl.None);
        }

        #region Helpers.

        /// <summary>
        /// The active tab's text is white and the others orange; the color is written only when it
        /// differs, and a tab without a Text child is left alone.
        /// </summary>
        private void Tab(Button tab, bool active)
        {
            Text text = tab.GetComponentInChildren<Text>(true);
            Color want = active ? Color.white : ui.Orange;
            if (text && text.color != want) text.color = want;
        }

        private void Unknown(RuleControls rule)
        {
            // Clears and refills the whole ignored column; Refresh calls this only when unknownKey
            // changes.
            JotunnWidgets.Clear(unknown);
            Rebuilt();
            string removeLabel = Texts.Get("prilero_tree_remove");
            foreach (string id in rule.Unknown)
            {
                RectTransform row = ui.Row(unknown, 4f);
                // Each id goes through Texts.Escape before it is placed in the message.
                ui.Label(row, Texts.Get(Message.Of("prilero_tree_ignored_category").With("id", Texts.Escape(id))), 15);
                string captured = id;
                // Each 80-wide remove button removes only its captured id from the rule.
                ui.Button(row, removeLabel, () => rule.RemoveUnknown(captured), 80f);
            }
            foreach (string filter in rule.UnknownFilters)
            {
                RectTransform row = ui.Row(unknown, 4f);
                ui.Label(row, Texts.Get(Message.Of("prilero_tree_ignored_filter").With("filter", Texts.Escape(filter))), 15);
                string captured = filter;
                ui.Button(row, removeLabel, () => rule.RemoveFilter(captured), 80f);
            }
            foreach ((string dimension, string value) in rule.UnknownFilterValues)
            {
                RectTransform row = ui.Row(unknown, 4f);
                ui.Label(row, Texts.Get(Message.Of("prilero_tree_ignored_value").With("filter", Texts.Escape(dimension))
                    .With("value", Texts.Escape(value))), 15);
                string capturedDimension = dimension, capturedValue = value;
                ui.Button(row, removeLabel, () => rule.RemoveFilterValue(capturedDimension, capturedValue), 80f);
            }
            // Hidden parts get a count line with no button; the message names the rule's clear
            // button instead.
            if (rule.HiddenParts != 0)
            {
                RectTransform row = ui.Row(unknown, 4f);
                ui.Label(row, Texts.Get(Message.Of("prilero_tree_hidden")
                    .With("button", Message.Of("prilero_rule_clear")).Count(rule.HiddenParts)), 15);
            }
            // The column is shown only while at least one of the four counts is non-zero.
            Show(unknown, rule.Unknown.Count + rule.UnknownFilters.Count + rule.UnknownFilterValues.Count + rule.HiddenParts != 0);
        }

        private void Tree(RuleControls rule, ClassificationTaxonomy taxonomy)
        {
            // Full rebuild of the tree; Refresh calls this only when treeKey changes.
            JotunnWidgets.Clear(tree);
            Rebuilt();
            CategorySearchResult search = rule.Search;
            foreach (CategoryTreeRow row in rule.CategoryRows(taxonomy))
            {
                RectTransform holder = ui.Row(tree, 2f);
                // Each depth level indents 18 units.
                if (row.Depth > 0) ui.Space(holder, row.Depth * 18);
                string id = row.Id;
                bool open = row.Expanded;
                // The fold button passes the row's current expanded state; leaf rows get a 24-unit
                // spacer so their names line up with rows that have a button.
                if (row.HasChildren) ui.Button(holder, open ? "−" : "+", () => rule.Fold(id, open), 24f);
                else ui.Space(holder, 24f);

                // Heading rows are plain orange labels, not checkboxes.
                if (row.Heading)
                    Tip(ui.Label(holder, row.Name, 17, ui.Orange), Tooltip.Named(row.Name, CategoryGroup.Tip));
                else
                {
                    (CheckboxState state, bool has) = CategoryCheckbox.Of(row.State);
                    // CategoryCheckbox.Of splits the row state into the box state and a second
                    // flag for Set, and shown marks a search hit.
                    bool shown = search.Hits.Contains(id);
                    TriStateToggle check = ui.Check(holder, row.Name, () => rule.ToggleCategory(taxonomy, id), 0f);
                    check.Set(state, has, shown);
                    // Categories the container cannot hold get a faint label.
                    bool denied = rule.CannotHold(id);
                    if (denied && check.Label is not null) check.Label.color = ui.Faint;
                    // Without an active search, only denied rows get a tooltip.
                    if (!search.Active)
                    {
                        if (denied)
                            Tip(check.Root.GetComponent<Toggle>(), Tooltip.Named(row.Name,
                                Message.Of("prilero_tree_cannot_hold").With("container", rule.ContainerName())));
                    }
                    else
                    {
                        IReadOnlyList<string> names = search.Names(id);
                        if (names.Count > 0 && check.Label is { } text)
                        {
                            // Room left on the line: 380 minus the indent, fold button, spacing
                            // and 26 more. Depth 1 gives 380-18-24-2-26 = 310.
                            float width = 380f - row.Depth * 18 - 24f - Spacing - 26f;
                            List<string> parts = names.Select(Texts.Escape).ToList();
                            Message note = null;
                            // Tries the note with 2, then 1, then 0 matched names, stopping at the
                            // first that fits or is null; if none fits, the version built with 0
                            // stays.
                            for (int kept = 2; kept >= 0; kept--)
                            {
                                note = CategorySearch.Note(Texts.Escape(row.Name), parts, kept);
                                if (note == null || JotunnWidgets.LineWidth(text, Texts.Plain(note)) <= width) break;
                            }
                            // Width is measured on Texts.Plain of the note, while the label shows
                            // Texts.Get of it with rich text on.
                            text.supportRichText = true;
                            if (note != null) text.text = Texts.Get(note);
                        }
                        Message denial = denied
                            ? Message.Of("prilero_tree_cannot_hold").With("container", rule.ContainerName())
                            : Message.Of("prilero_tree_tip");
                        // With matched names, the tooltip lists them and nests the base tip, which
                        // is the denial or the plain tree tip. A hit with no names shows the base
                        // tip alone, and a non-hit wraps it in the shown variant.
                        Tip(check.Root.GetComponent<Toggle>(), Tooltip.Named(row.Name, names.Count > 0
                            ? Message.Of("prilero_tree_tip_has")
                                .With("names", MessageList.Of(ListKind.And, names)).With("tip", denial)
                            : shown ? denial : Message.Of("prilero_tree_tip_shown").With("tip", denial)));
                        // Only while searching, hovering a row reports its id to rule.RowPointer.
                        check.Root.AddComponent<PointerReport>().Changed =
                            (on) => rule.RowPointer(id, on);
                    }
                }
            }
        }

        #endregion

        private void Takers(JotunnWidgets ui, RuleControls rule, Transform row)
        {
            // Text-less button, Search units wide, that calls rule.ToggleTakers; Refresh sets the
            // tag icon's color later.
            Button button = ui.Button(row, "", rule.ToggleTakers, Search);
            GameObject mark = new("Rule tag", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)mark.transform;
            rect.SetParent(button.transform, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(16f, 16f);
            Image icon = mark.GetComponent<Image>();
            icon.sprite = PanelArt.Tag;
            icon.color = ui.Faint;
            // The icon ignores raycasts, so clicks reach the button beneath it.
            icon.raycastTarget = false;
            // The tooltip is given as a lambda that reads rule.ShowsTakers, and Refresh calls the
            // button's TipFill.Refresh after the toggle changes.
            Tip(button, () => HighlightText.TakesToggle(rule.ShowsTakers));
            // Registered so Refresh can repaint this icon and its tooltip.
            takers.Add((icon, button.GetComponent<TipFill>()));
        }

        private void SectionView(JotunnWidgets ui, RuleControls rule, Transform row)
        {
            // Same square-button pattern as Takers; the icon's sprite and color are chosen only in
            // Refresh.
            Button button = ui.Button(row, "", rule.ToggleSectionView, Search);
            GameObject mark = new("Section view", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)mark.transform;
            rect.SetParent(button.transform, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(16f, 16f);
            viewIcon = mark.GetComponent<Image>();
            viewIcon.raycastTarget = false;
            Tip(button, () => ItemGrid.ViewTip(rule.SectionsPerCategory));
            viewTip = button.GetComponent<TipFill>();
            // Forces the next Refresh to paint the icon, which has no sprite until then.
            viewShown = null;
        }
    }
}
