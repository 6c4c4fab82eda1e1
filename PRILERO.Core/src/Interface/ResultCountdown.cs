namespace PRILERO.Core.Interface;

/// <summary>
/// How long a run's result stays on screen: it runs from <see cref="Restart"/> for the given seconds, and may
/// wait while the inventory is open.
/// </summary>
public sealed class ResultCountdown
{
    /// <summary>Seconds shown so far; null while nothing shows.</summary>
    private float? spent;

    public void Stop() => spent = null;

    public void Restart() => spent = 0f;

    /// <summary>
    /// Counts <paramref name="elapsed"/> seconds, unless <paramref name="hold"/> is on and the inventory is open,
    /// and tells whether the result still shows. Once <paramref name="seconds"/> are spent it stops.
    /// </summary>
    public bool Tick(float elapsed, float seconds, bool inventoryOpen, bool hold)
    {
        if (spent is not float shown)
            return false;
        // A negative or non-finite step counts as none, so a clock hiccup never ends the result early.
        if (!(hold && inventoryOpen) && elapsed > 0f && !float.IsInfinity(elapsed))
            shown += elapsed;
        spent = shown < seconds ? shown : null;
        return spent is not null;
    }
}
