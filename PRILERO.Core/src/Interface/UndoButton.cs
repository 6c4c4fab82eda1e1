using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// The undo button: what it is called and what it says.
    /// </summary>
    public static class UndoButton
    {
        /// <summary>The undo button's tooltip: what the undo or redo does and which rule it restores.</summary>
        public static Tooltip Tip(RuleUndo record, bool editable, string label, MessageList key)
        {
            // A missing record reads as undo.
            var word = Message.Of(record?.Redo == true ? "prilero_redo_heading" : "prilero_undo_heading");
            var heading = key == null ? word : Message.Of("prilero_undo_heading_key").With("button", word).With("key", key);
            // Without a record the plain word is used, so no key is shown.
            if (record == null) return Tooltip.Of(word, Message.Of("prilero_undo_tip_none"));
            // While the rule cannot be edited, the tip says the undo is unavailable for now.
            if (!editable) return Tooltip.Of(heading, Message.Of(record.Redo ? "prilero_redo_tip_in_use" : "prilero_undo_tip_in_use"));
            var stand = Message.Of(record.Redo ? "prilero_redo_tip" : "prilero_undo_tip");
            // A null or empty label is described with the faint no-rule message.
            return Tooltip.Of(heading, label is { Length: > 0 }
                ? stand.With("rule", label, Tone.Label)
                : stand.With("rule", Message.Of("prilero_panel_norule"), Tone.Faint));
        }
    }
}
