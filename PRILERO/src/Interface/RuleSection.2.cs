/*
 * Shows the rule's header bar, which holds a title, a message spot and a Clear rule button,
 * followed by a fixed-height area of chips describing the rule. Refresh shows the section for
 * editable and read-only rules, and for unreadable ones when rule.Owner() is true; unreadable
 * rules get only the bar. Chips are recreated only when their kinds and texts change. Flow builds
 * just enough chips to fill two rows, lets RuleChips.Fit choose their slots, drops the ones that
 * do not fit, and adds a "+n more" chip where Fit leaves room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Interface;

namespace PRILERO.Interface
{
    // The chips that say what the rule does, and the spot that says what it cannot.
    internal sealed class RuleSection : PanelSection
    {
        private const float Gap = 4f;
        /// <summary>
        /// Two rows of 24 with a gap of 4 give the 52-unit height the chip holder is given in
        /// Build.
        /// </summary>
        private const float Row = 24f;

        private static readonly Color Back = new Color(0, 0, 0, .32f);
        private static readonly Color AlwaysBack = new Color(.12f, .24f, .12f, .6f);
        private static readonly Color NeverBack = new Color(.30f, .10f, .08f, .6f);
        private static readonly Color AlwaysMark = new Color(.5f, .85f, .5f);
        private static readonly Color NeverMark = new Color(.94f, .42f, .36f);
        private static readonly Color CautionBack = new Color(.23f, .18f, .07f, .85f);

        private JotunnWidgets ui;
        private Button clear;
        private CanvasGroup clearShown;
        private Text spot;
        private RectTransform flow;

        internal override string Name { get { return "Rule"; } }

        internal override void Build(JotunnWidgets ui, RuleControls rule)
        {
            this.ui = ui;
            var bar = ui.Row(Root, 4f);
            ui.Label(bar, "Rule", 17, ui.Orange, false);
            this.spot = Spot(ui, bar, Whole(rule, MessageSpot.Chip));
            this.spot.alignment = TextAnchor.MiddleRight;
            this.clear = ui.Button(bar, "Clear rule", rule.ClearRule, 120f);
            Tip(this.clear, "Clear rule", "Removes the whole rule, priority included. The chest goes back to working without a rule.");
            // The button is hidden through alpha on a CanvasGroup rather than being deactivated,
            // so it keeps its space and the bar does not reflow.
            this.clearShown = this.clear.gameObject.AddComponent<CanvasGroup>();

            // The holder has no layout group; each chip is positioned by hand in Place.
            var holder = new GameObject("Chips", typeof(RectTransform), typeof(LayoutElement));
            holder.transform.SetParent(Root, false);
            this.flow = (RectTransform)holder.transform;
            var size = holder.GetComponent<LayoutElement>();
            size.flexibleWidth = 1f;
            size.minHeight = size.preferredHeight = 52f;
        }

        private string key = "\0";

        protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
        {
            var editable = mode == RulePanelMode.Edit;
            var shown = editable || mode == RulePanelMode.ReadOnly;
            // A rule this version cannot read shows nothing but the way to clear it.
            var unreadable = mode == RulePanelMode.Unreadable && rule.Owner();
            Show(Root, shown || unreadable);
            if (!shown && !unreadable) return;

            var canClear = unreadable || (editable && rule.Stored);
            // Alpha, interactable and raycast blocking always change together, so checking
            // interactable is enough.
            if (this.clearShown.interactable != canClear) {
                this.clearShown.alpha = canClear ? 1 : 0;
                this.clearShown.interactable = this.clearShown.blocksRaycasts = canClear;
            }
            Say(this.spot, rule, MessageSpot.Chip, Amber, this.ui.Orange);
            Show(this.flow, shown);
            // An unreadable rule gets no chips, which gives an empty key and clears any chips left
            // from before.
            var chips = shown ? rule.Chips(Plugin.Instance.RuleTaxonomy) : Array.Empty<RuleChip>();
            var key = string.Join("\n", chips.Select(chip => chip.Kind + ":" + chip.Text));
            if (key == this.key) return;
            this.key = key;
            Flow(chips);
        }

        // Lays the chips out in rows; the caller rebuilds them only when their text changed.
        private void Flow(IReadOnlyList<RuleChip> chips)
        {
            JotunnWidgets.Clear(this.flow);
            Rebuilt();
            // Width of one chip row; no chip is counted as wider than this.
            var closed = 402f;
            var built = new List<(RectTransform Rect, float Size)>();
            // Building stops once two rows' worth is used. With chips 150 wide, spent reaches 770
            // after five chips, which is still within 804, so a sixth is built (924) and then the
            // loop stops.
            var room = 2f * closed;
            var spent = 0f;
            foreach (var chip in chips) {
                if (spent > room) break; // enough to know it overflows; the summary says how many were left out
                var rect = Chip(chip, out var size);
                built.Add((rect, size));
                spent += Mathf.Min(size, closed) + Gap;
            }
            // As the results are used here, rows is how many of the built chips fit, slots gives
            // each one's x and row, and hidden is the slot for the summary chip, or null when none
            // is needed. The function given measures a "+n more" chip.
            var rows = RuleChips.Fit(built.Select(x => x.Size).ToList(), closed, Gap, n => {
                var probe = Chip(new RuleChip("+" + n + " more", ChipKind.Summary, ""), out var width);
                UnityEngine.Object.Destroy(probe.gameObject);
                // The probe exists only to be measured; deactivating it keeps it out of the layout
                // until it is destroyed.
                probe.gameObject.SetActive(false); // out of the layout until the destroy takes effect
                return width;
            }, out var slots, out var hidden);
            for (var i = 0; i < built.Count; i++) {
                if (i < rows) { Place(built[i].Rect, Mathf.Min(built[i].Size, closed), slots[i]); continue; }
                // Inactive until destroyed, so chips that do not fit stay out of the layout.
                built[i].Rect.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(built[i].Rect.gameObject);
            }
            if (hidden != null) {
                // The count is taken against every chip in the rule, not just the ones built, so
                // chips skipped by the early stop are counted too.
                var extra = new RuleChip("+" + (chips.Count - rows) + " more", ChipKind.Summary, RuleChips.More(chips, rows));
                Place(Chip(extra, out var size), Mathf.Min(size, closed), hidden.Value);
            }
        }

        private RectTransform Chip(RuleChip chip, out float size)
        {
            Color back;
            Sprite symbol;
            Color mark;
            // Always gets a green background with a check, Never a red one with a cross, Caution
            // an amber background with no symbol, and every other kind the plain background.
            switch (chip.Kind) {
                case ChipKind.Always: (back, symbol, mark) = (AlwaysBack, PanelArt.Check, AlwaysMark); break;
                case ChipKind.Never: (back, symbol, mark) = (NeverBack, PanelArt.Cross, NeverMark); break;
                case ChipKind.Caution: (back, symbol, mark) = (CautionBack, null, Color.white); break;
                default: (back, symbol, mark) = (Back, null, Color.white); break;
            }
            var rect = this.ui.Chip(this.flow, chip.Text, back, symbol, mark, out size);
            var text = rect.GetComponentInChildren<Text>();
            if (chip.Kind == ChipKind.Label || chip.Kind == ChipKind.Summary || chip.Kind == ChipKind.Caution)
                text.color = chip.Kind == ChipKind.Label ? this.ui.Orange : chip.Kind == ChipKind.Caution ? Amber : this.ui.Faint;
            if (chip.Detail.Length > 0) {
                // The detail is split at its first newline into topic and text: "A\nB\nC" gives
                // the topic "A" and the text "B\nC".
                var said = chip.Detail.Split(new[] { '\n' }, 2);
                Tip(rect.GetComponent<Image>(), said[0], said.Length > 1 ? said[1] : "");
            }
            return rect;
        }

        private static void Place(RectTransform rect, float size, (float x, int row) at)
        {
            rect.sizeDelta = new Vector2(size, Row);
            // Rows go downward by 28, the row height plus the gap, so row 1 sits at y -28.
            rect.anchoredPosition = new Vector2(at.x, -at.row * (Row + Gap));
        }
    }
}
