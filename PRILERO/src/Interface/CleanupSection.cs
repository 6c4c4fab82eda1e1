/*
 * Shows the chest's clean-up controls in one row: a checkbox that leaves this chest out of nearby
 * clean-up, and a button that starts one. Build wires both to the rule's handlers. Refresh, in
 * Edit mode only, rereads their state on each call. The button's tip is built when shown, from the
 * current plugin settings.
 */
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Cleanup;
using PRILERO.Configuration;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Transfers;

namespace PRILERO.Interface
{
    /// <summary>
    /// The "Cleanup" section: leave this chest out of nearby clean-up, or start one.
    /// </summary>
    internal sealed class CleanupSection : PanelSection
    {
        private JotunnWidgets ui;
        private Button cleanup;
        private GameObject cleanupFlag;
        private GameObject optOutFlag;
        private TriStateToggle optOut;

        internal override string Name => "Cleanup";
        internal override PanelPart Part => PanelPart.Cleanup;

        internal override void Build(JotunnWidgets ui, RuleControls rule)
        {
            this.ui = ui;

            RectTransform row = ui.Row(Root, 4f);
            // The same message serves as the checkbox text and its tip title.
            Message leave = Message.Of("prilero_cleanup_optout");
            optOut = ui.Check(row, Texts.Get(leave), rule.ToggleCleanupOptOut);
            Tip(optOut.Root.GetComponent<Toggle>(),
                Tooltip.Of(leave, Message.Of("prilero_cleanup_optout_tip")));

            Message label = Message.Of("prilero_cleanup_button");
            cleanup = ui.Button(row, Texts.Get(label), rule.CleanUpNearby, 170f);

            // The bound key, when there is one, is named on the button's tip.
            Tip(cleanup, () =>
            {
                // Plugin.Instance or its Settings may be null; then no key is named and the range
                // reads 0. The range rounds away from zero, so 12.5 shows 13, not the 12 of
                // default rounding.
                PRILERO.Configuration.PluginSettings settings = Plugin.Instance?.Settings;
                MessageList key = settings == null ? null : CleanupTriggers.KeyName(settings.CleanupShortcut);
                // Whole metres.
                long meters = (long)System.Math.Round(settings?.EffectiveCleanupRange ?? 0f,
                    System.MidpointRounding.AwayFromZero);
                // Without a key the title is the plain label; with one, the label and key are
                // combined.
                return Tooltip.Of(key == null
                        ? label
                        : Message.Of("prilero_cleanup_button_key").With("button", label).With("key", key),
                    Message.Of("prilero_cleanup_button_tip").With("meters", meters));
            });

            cleanupFlag = Flag(cleanup);
            // The checkbox has no button of its own to flag, so an amber frame round its root
            // serves as the flag.
            optOutFlag = JotunnWidgets.Frame((RectTransform)optOut.Root.transform, Amber);
        }

        protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
        {
            bool showing = mode == RulePanelMode.Edit;
            Show(Root, showing);
            if (!showing) return;

            // The label switches while a clean-up is running.
            Set(cleanup, Texts.Get(rule.Cleanup.Running ? "prilero_cleanup_running" : "prilero_cleanup_button"));
            // The tick comes from the stored opt-out each refresh, so the checkbox always mirrors
            // the store rather than its own last click.
            optOut.Set(ChestRuleStore.CleanupOptOut(rule.Chest)
                    ? CheckboxState.Ticked : CheckboxState.Empty,
                false, false);

            Flagged(cleanupFlag, rule, PanelControl.Cleanup);
            Flagged(optOutFlag, rule, PanelControl.CleanupOptOut);
        }
    }
}
