using System;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface;

/// <summary>
/// One tooltip line and its mark.
/// </summary>
public sealed class MarkLine
{
    public Message Text { get; }
    public MarkState State { get; }
    public MarkLine(Message text, MarkState state)
    {
        Text = text ?? throw new ArgumentNullException(nameof(text));
        State = state;
    }
}

/// <summary>
/// One integration row: what it is about, its name, and the marked lines per subsystem.
/// </summary>
public sealed class IntegrationMark
{
    public MarkKind Kind { get; }
    public Message Name { get; }
    public System.Collections.Generic.IReadOnlyList<MarkLine> Lines { get; }

    /// <summary>The row's overall mark; lines may differ.</summary>
    public MarkState State { get; }

    public IntegrationMark(MarkKind kind, Message name, System.Collections.Generic.IEnumerable<MarkLine> lines)
    {
        Kind = kind;
        Name = name ?? throw new ArgumentNullException(nameof(name));
        // The lines are copied once, so later changes to the caller's sequence do not alter the
        // row.
        Lines = System.Linq.Enumerable.ToList(lines ?? throw new ArgumentNullException(nameof(lines))).AsReadOnly();
        // The worst line sets the row's mark: Broken, then Caution, Limited, Off; with no lines,
        // or all Working, the row is Working.
        State = System.Linq.Enumerable.Any(Lines, x => x.State == MarkState.Broken) ? MarkState.Broken
            : System.Linq.Enumerable.Any(Lines, x => x.State == MarkState.Caution) ? MarkState.Caution
            : System.Linq.Enumerable.Any(Lines, x => x.State == MarkState.Limited) ? MarkState.Limited
            : System.Linq.Enumerable.Any(Lines, x => x.State == MarkState.Off) ? MarkState.Off : MarkState.Working;
    }

    /// <summary>The marks panel's rows: the name, then each subsystem on its own line with its state's word before it.</summary>
    public Tooltip Tooltip => Tooltip.Of(Name, MessageList.Of(ListKind.Lines, System.Linq.Enumerable.Select(Lines, x => PanelMarks.Word(x.State).With("text", x.Text))));
}
