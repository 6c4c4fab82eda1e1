/*
 * Draws the chest's priority control: a heading plus one coloured swatch per level, wired so
 * clicking a swatch sets that level on the rule. Build creates the widgets once, and Refresh runs
 * only in Edit mode. Refresh updates the heading and changed-flag on every call. It redraws the
 * swatches only when the level or the ruled state differs from the last drawn pair.
 */
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;

namespace PRILERO.Interface
{
    /// <summary>
    /// "This chest" — priority. Ten levels drawn over coloured bands. The active level
    /// gets a bright rim and bold text; the orange header carries a flag when this
    /// control has been changed.
    /// </summary>
    internal sealed class ChestSection : PanelSection
    {
        /// <summary>
        /// Six band colours, shared by all levels; ChestPriority.Band picks the index, which must
        /// fall in 0..5.
        /// </summary>
        private static readonly Color[] Bands =
        {
            new Color32(122, 43, 34, 255), new Color32(122, 74, 34, 255), new Color32(95, 90, 42, 255),
            new Color32(63, 90, 51, 255), new Color32(51, 74, 90, 255), new Color32(60, 60, 72, 255)
        };

        private JotunnWidgets ui;
        private Text heading;
        private GameObject barFlag;
        private CanvasGroup bar;
        private readonly System.Collections.Generic.List<(Image image, Text text, Outline rim)> levels = new();
        private int shownLevel = -1;
        private bool shownRuled;

        internal override string Name => "This chest";
        internal override PanelPart Part => PanelPart.Chest;

        internal override void Build(JotunnWidgets ui, RuleControls rule)
        {
            this.ui = ui;

            // Starts with Heading(0, false); Refresh replaces it with the rule's real priority.
            RectTransform header = ui.Row(Root, 4f);
            heading = ui.Label(header,
                Texts.Get(ChestPriority.Heading(0, false)),
                size: 17, color: ui.Orange);

            RectTransform bandRow = ui.Row(Root, 2f);
            // A CanvasGroup on the whole row lets Refresh fade it and block clicks on every swatch
            // at once.
            bar = bandRow.gameObject.AddComponent<CanvasGroup>();
            barFlag = Flag(bandRow);

            for (int level = ChestPriority.Highest; level <= ChestPriority.Lowest; level++)
            {
                // Copies the loop variable, since the lambdas would otherwise all see its final
                // value.
                int chosen = level;
                var (button, image, text) = ui.Swatch(bandRow, level.ToString(),
                    Bands[ChestPriority.Band(level)],
                    () => rule.SetLevel(chosen));
                // The rim is added disabled; Refresh turns it on for the active level only.
                Outline rim = image.gameObject.AddComponent<Outline>();
                rim.effectColor = ui.Orange;
                rim.effectDistance = new Vector2(2f, -2f);
                rim.enabled = false;
                levels.Add((image, text, rim));

                // The tip is built when shown, so it reflects the rule's priority at that moment.
                Tip(button, () => ChestPriority.Tip(chosen, ChestPriority.Level(rule.Priority), rule.Stored));
            }
        }

        protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
        {
            bool showing = mode == RulePanelMode.Edit;
            Show(Root, showing);
            if (!showing) return;

            // A chest counts as ruled only when the rule is stored and has at least one category,
            // include, unknown entry, filter or hidden part.
            bool ruled = rule.Stored && (rule.Categories.Count + rule.Includes.Count
                + rule.Unknown.Count + rule.Filters.Count + rule.HiddenParts) != 0;
            Set(heading, Texts.Get(ChestPriority.Heading(rule.Priority, ruled)));
            Flagged(barFlag, rule, PanelControl.Priority);

            int level = ChestPriority.Level(rule.Priority);
            // The -1 start value makes the first Refresh redraw the swatches, unless Level itself
            // returns -1.
            if (level == shownLevel && ruled == shownRuled) return;
            shownLevel = level;
            shownRuled = ruled;

            // Unruled chests show the row at 40% opacity and ignore clicks.
            bar.alpha = ruled ? 1f : 0.4f;
            bar.interactable = ruled;
            for (int i = 0; i < levels.Count; i++)
            {
                // levels[i] stands for level i + 1: at level 3, levels[2] gets the rim and bold
                // white text, and the rest go plain beige.
                bool active = ruled && i + 1 == level;
                levels[i].rim.enabled = active;
                levels[i].text.color = active ? Color.white : new Color(0.8f, 0.76f, 0.68f);
                levels[i].text.fontStyle = active ? FontStyle.Bold : FontStyle.Normal;
            }
        }
    }
}
