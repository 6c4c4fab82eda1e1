using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface;

/// <summary>What the status strip shows now: its look, its words (a ready label or a message) and how many lines it takes.</summary>
public sealed class StripLine
{
    public StripLine(StripKind kind, int lines, string label, Message text, Tooltip tip)
    {
        Kind = kind;
        Lines = lines;
        Label = label;
        Text = text;
        Tip = tip;
    }

    public StripKind Kind { get; }

    /// <summary>The lines of height the strip reserves.</summary>
    public int Lines { get; }

    /// <summary>Words already drawn (the chest's label), shown before <see cref="Text"/>; null when none.</summary>
    public string Label { get; }

    public Message Text { get; }

    /// <summary>The whole text, for when the strip cuts it short; null for none.</summary>
    public Tooltip Tip { get; }
}

/// <summary>
/// The rule panel's status strip: a banner outranks the panel's message, which outranks the chest's label.
/// </summary>
public static class PanelStrip
{
    public static StripLine Of(PanelMessages messages, StripBanner banner, Stasher stasher, string label, bool folded)
    {
        if (messages is null)
            throw new System.ArgumentNullException(nameof(messages));
        // Saving lasts a moment and needs one line; the standing banners explain themselves in two.
        Message said = banner switch
        {
            StripBanner.Saving => Message.Of("prilero_strip_saving"),
            StripBanner.ServerSaving => Message.Of("prilero_strip_server_saving"),
            StripBanner.Unreadable => Message.Of("prilero_strip_unreadable").With("stasher", stasher == Stasher.AzuAutoStore ? "AzuAutoStore" : "PRILERO"),
            StripBanner.ReadOnly => Message.Of("prilero_strip_readonly"),
            _ => null,
        };
        if (said is not null)
            return banner is StripBanner.Saving or StripBanner.ServerSaving
                ? new StripLine(StripKind.Subfolder, 1, null, said, null)
                : new StripLine(StripKind.Resting, 2, null, said, Tooltip.Of(said));
        // A folded panel keeps the strip to one line; the tip still has the whole message.
        if (messages.Text is { } text)
            return new StripLine(messages.Kind is MessageKind.Error or MessageKind.Refusal ? StripKind.Picking : StripKind.Note,
                folded ? 1 : 2, null, text, Tooltip.Of(text));
        // Without a rule there is no label, and the strip says so.
        return new StripLine(StripKind.Folded, 1, label, label is null ? Message.Of("prilero_panel_norule") : null, null);
    }
}

/// <summary>The rule heading's tip: the label hovering this chest shows.</summary>
public static class ChestLabelPreview
{
    /// <param name="label">The chest's label, ready to show; null when the chest has no rule.</param>
    /// <param name="shown">Whether chest labels are turned on.</param>
    public static Tooltip Of(string label, bool shown)
    {
        var heading = Message.Of("prilero_label_preview");
        if (label is null)
            return Tooltip.Of(heading, Message.Of("prilero_label_preview_none"));
        return Tooltip.Of(heading, shown
            ? Message.Of("prilero_label_preview_shown").With("label", label, Tone.Value)
            : Message.Of("prilero_label_preview_off").With("label", label, Tone.Value).With("setting", "ShowChestLabels"));
    }
}
