using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface;

/// <summary>
/// The one message the placement panel shows, for one control at a time; it stays until the player acts.
/// </summary>
public sealed class PanelMessages
{
    /// Which control the message belongs to.
    public PanelControl Control { get; private set; }

    /// The kind of <see cref="Text"/>.
    public MessageKind Kind { get; private set; }

    /// <summary>
    /// Shows <paramref name="text"/> for <paramref name="control"/> until the player acts. Saying the same again changes nothing, so a refusal can be said on every refresh of its drag.
    /// </summary>
    public void Say(PanelControl control, Message text, MessageKind kind = MessageKind.Refusal)
    {
        // An identical message leaves Revision unchanged, so repeating a refusal on each drag
        // refresh causes no redraw. Saying null clears the message like Action.
        if (Equals(text, Text) && control == Control && kind == Kind)
            return;
        Control = control;
        Kind = kind;
        Text = text;
        Revision++;
    }

    /// <summary>The player acted somewhere: the message has been seen and is cleared.</summary>
    public void Action()
    {
        // With nothing shown, Revision stays the same. Control and Kind keep their old values but
        // are not used while Text is null.
        if (Text is null)
            return;
        Text = null;
        Revision++;
    }

    /// <summary>Whether a refusal or error is shown for <paramref name="control"/>, so its control is outlined.</summary>
    public bool Flagged(PanelControl control) =>
        Text is not null && Control == control && Kind is MessageKind.Error or MessageKind.Refusal;

    /// <summary>Raised on every change, so a redraw can compare revisions rather than text.</summary>
    public int Revision { get; private set; }

    /// <summary>The message shown, or null when none is.</summary>
    public Message Text { get; private set; }
}
