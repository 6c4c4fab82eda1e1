namespace PRILERO.Core.Interface;

/// <summary>
/// The one message the placement panel shows, at one spot at a time; it stays until the player acts.
/// </summary>
public sealed class PanelMessages
{
    /// Which spot the message belongs to.
    public MessageSpot Spot { get; private set; }

    /// The kind of <see cref="Text"/>.
    public MessageKind Kind { get; private set; }

    /// <summary>
    /// Shows <paramref name="text"/> at <paramref name="spot"/> until the player acts. Saying the same again changes nothing, so a refusal can be said on every refresh of its drag.
    /// </summary>
    public void Say(MessageSpot spot, string text, MessageKind kind = MessageKind.Refusal)
    {
        // Null is stored as empty, so Text is never null and Action and At can read its Length.
        if (text is null)
            text = "";
        // An identical message leaves Revision unchanged, so repeating a refusal on each drag
        // refresh causes no redraw.
        if (text == Text && spot == Spot && kind == Kind)
            return;
        Spot = spot;
        Kind = kind;
        Text = text;
        Revision++;
    }

    /// <summary>The player acted somewhere: the message has been seen and is cleared.</summary>
    public void Action()
    {
        // With nothing shown, Revision stays the same. Spot and Kind keep their old values but are
        // not used while Text is empty.
        if (Text.Length == 0)
            return;
        Text = "";
        Revision++;
    }

    /// <summary>The message when it belongs to <paramref name="spot"/>, empty otherwise.</summary>
    public string At(MessageSpot spot) =>
        Text.Length != 0 && Spot == spot ? Text : "";

    /// <summary>Raised on every change, so a redraw can compare revisions rather than text.</summary>
    public int Revision { get; private set; }

    /// <summary>
    /// Never null: it starts empty and Say replaces null with empty.
    /// </summary>
    public string Text { get; private set; } = "";
}
