using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface;

/// <summary>One bubble in the rule row: a word (a category, an item) or a said message, its kind and its tooltip.</summary>
public sealed class RuleChip
{
    public RuleChip(string name, ChipKind kind, Tooltip tip)
    {
        Name = name ?? "";
        Kind = kind;
        Tip = tip;
    }

    public RuleChip(Message said, ChipKind kind, Tooltip tip)
    {
        Name = "";
        Said = said;
        Kind = kind;
        Tip = tip;
    }

    /// <summary>The word shown, empty when the chip says a message.</summary>
    public string Name { get; }

    /// <summary>The message shown, or null when the chip shows a word.</summary>
    public Message Said { get; }

    public ChipKind Kind { get; }

    /// <summary>May be null.</summary>
    public Tooltip Tip { get; }
}
