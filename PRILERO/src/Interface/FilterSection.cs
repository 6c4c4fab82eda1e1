/*
 * Builds the filter picker page. When the rule panel is in Edit mode with the filters tab picked,
 * Refresh lists each dimension from rule.FilterOptions() as a heading followed by its values. Most
 * dimensions show rows of checkboxes, but an applicable quality dimension goes through Levels,
 * which draws clickable star tiles instead. Every checkbox and tile calls rule.ToggleFilter. The
 * list is torn down and rebuilt only when the rule revision or the options list instance changes,
 * which is tracked in key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;

namespace PRILERO.Interface
{
    internal sealed class FilterSection : PanelSection
    {
        /// <summary>
        /// Fixed width of each value checkbox; three of them share a row.
        /// </summary>
        private const float Cell = 112f;
        /// <summary>
        /// Side length of each star image; it also sets each level tile's minimum width.
        /// </summary>
        private const float StarSize = 18f;
        /// <summary>
        /// Background of a ticked level tile; LevelOff is the translucent background of an unticked
        /// one.
        /// </summary>
        private static readonly Color LevelOn = new(0.45f, 0.32f, 0.12f, 0.95f);
        private static readonly Color LevelOff = new(0f, 0f, 0f, 0.35f);
        private JotunnWidgets ui;
        private RectTransform list;
        /// <summary>
        /// Last rebuild key. Every computed key contains a '|', so this sentinel never matches one
        /// and forces a rebuild the next time the page is shown.
        /// </summary>
        private string key = "\0";

        internal override string Name => "Filters";
        internal override PanelPart Part => PanelPart.Filters;

        internal override void Build(JotunnWidgets ui, RuleControls rule)
        {
            this.ui = ui;
            // The scroll list uses the picker's body height constant.
            list = ui.ScrollList(Root, PickerSection.BodyHeight);
        }

        protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
        {
            bool show = mode == RulePanelMode.Edit && rule.PickingFilters;
            Show(Root, show);
            // Hiding resets the key, so reopening the tab always rebuilds the list.
            if (!show) { key = "\0"; return; }

            IReadOnlyList<FilterChoice> options = rule.FilterOptions();

            // The key pairs the rule revision with the identity hash of the options list rather
            // than its contents, so a rule edit or a new list instance triggers a rebuild;
            // revision 7 gives "7|" followed by that hash.
            string value = rule.Revision + "|" + RuntimeHelpers.GetHashCode(options);
            if (value == key) return;
            key = value;

            JotunnWidgets.Clear(list);
            Rebuilt();
            if (options.Count == 0)
                ui.Label(list, Texts.Get("prilero_filtertab_none"), 15, ui.Faint);

            foreach (FilterChoice choice in options)
            {
                string dimension = choice.Dimension;
                string heading = RuleControls.FilterNameText(dimension);
                // The heading is orange when the filter applies; otherwise it is faint and wrapped
                // in the inapplicable message. Dimensions in
                // ClassificationFilters.InstanceDimensions get the stack variant of the tooltip.
                Tip(ui.Label(list, choice.Applies ? heading
                        : Texts.Get(Message.Of("prilero_filtertab_inapplicable").With("filter", heading)), 15,
                        choice.Applies ? ui.Orange : ui.Faint),
                    Tooltip.Named(heading, Message.Of(
                        ClassificationFilters.InstanceDimensions.Contains(dimension)
                            ? "prilero_filtertab_filter_tip_stack" : "prilero_filtertab_filter_tip")));
                // ticked stays null when the rule has no entry for this dimension, and every use
                // below checks for null.
                rule.Filters.TryGetValue(dimension, out SortedSet<string> ticked);

                // Only an applicable quality filter gets star tiles; an inapplicable one falls
                // through to ordinary checkboxes.
                if (dimension == "quality" && choice.Applies)
                {
                    Levels(rule, choice, ticked);
                    continue;
                }

                // Three of these a line.
                RectTransform row = null;
                for (int i = 0; i < choice.Values.Count; i++)
                {
                    // A new row starts at indices 0, 3, 6 and so on, so seven values lay out as 3,
                    // 3 and 1.
                    if (i % 3 == 0) row = ui.Row(list, 2f);
                    string wanted = choice.Values[i];
                    string capturedDimension = dimension;
                    string label = RuleControls.ValueText(dimension, wanted);
                    // Stale values get the unused wording only when the filter applies.
                    if (choice.Applies && choice.Stale.Contains(wanted))
                        label = Texts.Get(Message.Of("prilero_filtertab_value_unused").With("value", label));
                    // The lambda captures per-iteration locals, so each checkbox toggles its own
                    // dimension and value.
                    ui.Check(row, label, () => rule.ToggleFilter(capturedDimension, wanted), Cell)
                        .Set(ticked != null && ticked.Contains(wanted) ? CheckboxState.Ticked : CheckboxState.Empty,
                            false, false);
                }
            }
        }

        /// <summary>
        /// One tile per quality star count: clicking a tile ticks or
        /// unticks that level.
        /// </summary>
        #region Helpers.

        private void Levels(RuleControls rule, FilterChoice choice, SortedSet<string> ticked)
        {
            RectTransform row = ui.Row(list, 4f);
            foreach (string value in choice.Values)
            {
                // The unknown level has no star count and gets no tile.
                if (value == "unknown") continue;
                bool on = ticked != null && ticked.Contains(value);
                string level = value;
                // Clicking anywhere on the tile ticks the level.
                GameObject tile = new("Level " + value, typeof(RectTransform),
                    typeof(Image), typeof(Button), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                // Passing false keeps the tile's local layout values instead of preserving its
                // world position.
                tile.transform.SetParent(row, false);
                Image image = tile.GetComponent<Image>();
                image.color = on ? LevelOn : LevelOff;
                Button button = tile.GetComponent<Button>();
                // Makes the button's color transitions tint the tile background.
                button.targetGraphic = image;
                button.onClick.AddListener(() => rule.ToggleFilter("quality", level));
                // Tight padding and no forced stretch.
                HorizontalLayoutGroup cell = tile.GetComponent<HorizontalLayoutGroup>();
                cell.childAlignment = TextAnchor.MiddleCenter;
                cell.spacing = 1f;
                cell.padding = new RectOffset(2, 2, 5, 5);
                // The layout sizes each star but never stretches it, so stars stay StarSize wide.
                cell.childControlWidth = cell.childControlHeight = true;
                cell.childForceExpandWidth = cell.childForceExpandHeight = false;
                // Any value other than "unknown" or "5+" must parse as an integer, or int.Parse
                // throws.
                int stars = value == "5+" ? 5 : int.Parse(value, CultureInfo.InvariantCulture);
                LayoutElement sizing = tile.GetComponent<LayoutElement>();
                // "3" gives flexible width 3 and minimum width 3*18+6 = 60; "5+" gives 6 and 96,
                // and the extra flexible unit leaves room for the "+" label.
                sizing.flexibleWidth = stars + (value == "5+" ? 1 : 0);
                sizing.minWidth = stars * StarSize + 6f;
                sizing.minHeight = sizing.preferredHeight = 28f;
                for (int i = 0; i < stars; i++)
                {
                    RectTransform star = PanelArt.StarImage(tile.transform, StarSize);
                    if (!on)
                    {
                        // Dim the star art itself and its outline, so
                        // an off star reads as a shaded gold star and
                        // not as a blank gap in the row.
                        foreach (Graphic graphic in star.GetComponentsInChildren<Graphic>())
                            graphic.color = new Color(graphic.color.r, graphic.color.g, graphic.color.b,
                                graphic.color.a * 0.45f);
                    }
                }
                // Only the "5+" tile gets a plus sign, white when ticked and faint otherwise.
                if (value == "5+") ui.Label(tile.transform, "+", 15, on ? Color.white : ui.Faint, false);
            }

            // A level no item of this game carries any more.
            if (choice.Stale.Count != 0)
                ui.Label(list, Texts.Get(Message.Of("prilero_filtertab_levels_unused")
                    .With("levels", MessageList.Of(ListKind.Unit, choice.Stale)).Count(choice.Stale.Count)),
                    15, ui.Faint);
        }

        #endregion
    }
}
