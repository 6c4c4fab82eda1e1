using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Interface;

namespace PRILERO.Interface
{
    // The banners that explain why the panel is read-only or the rule unreadable.
    internal sealed class BannerSection : PanelSection
    {
        private static readonly Color Tint = new Color(.23f, .18f, .07f, .85f);
        private Text readOnly, unreadable;

        internal override string Name { get { return "Banners"; } }

        internal override void Build(JotunnWidgets ui, RuleControls rule)
        {
            this.readOnly = ui.Banner(Root, "Another player is using this chest. You can view its rule; edit it after they close it.", Tint, Amber);
            this.unreadable = ui.Banner(Root, "", Tint, Amber);
        }

        protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
        {
            Banner(this.readOnly, mode == RulePanelMode.ReadOnly);
            Banner(this.unreadable, mode == RulePanelMode.Unreadable);
            // The text is only set while it shows; Set skips it when unchanged.
            if (mode == RulePanelMode.Unreadable)
                Set(this.unreadable, "This chest has a rule from a different PRILERO version or category set. It accepts nothing from " +
                    RuleControls.Stasher + " until replaced.");
            // With neither banner showing the whole section collapses, so it takes no space.
            Show(Root, mode == RulePanelMode.ReadOnly || mode == RulePanelMode.Unreadable);
        }

        // The banner owns its background, so collapsing has to take the background rather than the text.
        private void Banner(Text text, bool on) { Show(text.transform.parent.gameObject, on); }
    }
}
