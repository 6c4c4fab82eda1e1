/*
 * Draws the panel's title and a right-aligned strip of integration marks beside it. Build makes
 * the title, which also carries the tooltip and is the part the panel uses as its drag handle, and
 * the empty strip. Each refresh asks the rule for its marks and reduces them to a key. When the
 * key is unchanged nothing is touched. Otherwise the strip is cleared, the change is flagged so
 * the panel rebuilds its layout, and one disc per mark is recreated with a symbol and a colored
 * tooltip.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Interface;

namespace PRILERO.Interface
{
    internal sealed class HeaderSection : PanelSection
    {
        private JotunnWidgets ui;
        private RectTransform row;
        internal Text Title { get; private set; }
        /// <summary>
        /// Starts as a one-character sentinel so the first refresh is expected to rebuild the
        /// marks.
        /// </summary>
        private string key = "\0";

        internal override string Name { get { return "Header"; } }

        internal override void Build(JotunnWidgets ui, RuleControls rule)
        {
            this.ui = ui;
            var head = ui.Row(Root, 6f);
            Title = ui.Label(head, "PRILERO", 21, ui.Orange, true);
            Tip(Title, "PRILERO 1.0.2", "Drag to move the panel.");
            this.row = ui.Row(head, 4f);
            // Right alignment pushes the marks to the far end of the header, away from the title.
            this.row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
        }

        private static readonly Color Ok = new Color(.5f, .83f, .5f);
        private static readonly Color Bad = new Color(.94f, .42f, .36f);
        private static readonly Color Off = new Color(.6f, .58f, .54f);
        private static readonly Color Caution = new Color(.94f, .75f, .31f);

        protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
        {
            var marks = rule.Marks();
            var key = PanelMarks.Key(marks);
            // Returning here sets no change flag, so an unchanged set of marks costs no layout
            // rebuild.
            if (key == this.key) return;
            this.key = key;
            JotunnWidgets.Clear(this.row);
            // Clearing destroys children without going through Set or Show, so the change has to
            // be flagged by hand.
            Rebuilt();
            foreach (var mark in marks) Mark(mark);
        }

        private void Mark(IntegrationMark mark)
        {
            var spot = new GameObject("Mark " + mark.Name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            spot.transform.SetParent(this.row, false);
            var size = spot.GetComponent<LayoutElement>();
            size.minHeight = size.preferredHeight = size.preferredWidth = size.minWidth = 24f;
            var background = spot.GetComponent<Image>();
            background.sprite = PanelArt.Disc;
            background.color = new Color(0, 0, 0, .5f);

            var symbol = new GameObject("Symbol", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)symbol.transform;
            rect.SetParent(spot.transform, false);
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(15f, 15f);
            var image = symbol.GetComponent<Image>();
            // The symbol ignores the pointer, so hovering lands on the disc underneath, which
            // holds the tooltip.
            image.raycastTarget = false;
            // Passed shows a check, Failed a cross, Missing or Assumed an exclamation mark, and
            // any other state a dash.
            image.sprite = mark.State == MarkState.Passed ? PanelArt.Check
                : mark.State == MarkState.Failed ? PanelArt.Cross
                : mark.State == MarkState.Missing || mark.State == MarkState.Assumed ? PanelArt.Bang : PanelArt.Dash;
            image.color = mark.State == MarkState.Passed ? Ok
                : mark.State == MarkState.Failed ? Bad
                : mark.State == MarkState.Missing || mark.State == MarkState.Assumed ? Caution : Off;

            // The tooltip text is built once here and captured, so it only changes when the marks'
            // key changes and the strip is rebuilt.
            var detail = string.Join("\n", mark.Lines.Select(line => {
                var color = line.State == MarkState.Passed ? "#7FD47F"
                    : line.State == MarkState.Failed ? "#EF6B5B"
                    : line.State == MarkState.Missing || line.State == MarkState.Assumed ? "#F0C050" : "#A0957F";
                // The line text goes through Plain so its angle brackets cannot be read as
                // rich-text tags: "a<b>" is shown as "a‹b›".
                return "<color=" + color + ">" + PanelMarks.Word(line.State).Trim() + "</color> " + Plain(line.Text);
            }));
            GameTooltip.Attach(spot, () => (mark.Name, detail));
        }

        private static string Plain(string text) { return text.Replace("<", "‹").Replace(">", "›"); }
    }
}
