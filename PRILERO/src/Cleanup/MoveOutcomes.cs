namespace PRILERO.Cleanup
{
    /// <summary>How a run answered its start: it started, it was refused, or it finished at once with a summary.</summary>
    internal enum RunOutcome { Started, Refused, Summary }

    /// <summary>What one direct move did.</summary>
    internal enum DirectMoveOutcome { Moved, Refused, Unconfirmed }
}
