/*
 * Decides whether a highlight shows: Hold keeps it on, Release turns that into a countdown from
 * the caller's clock, End stops it at once, and On checks a time against both.
 */
namespace PRILERO.Core.Interface;

public sealed class HighlightLinger
{
    public const int DefaultSeconds = 20;
    public const int MaximumSeconds = 60;
    bool held;
    float until = float.NegativeInfinity;
    public bool Held => held;

    public void Hold()
    {
        held = true;
        until = float.NegativeInfinity;
    }

    public void Release(float now, float seconds)
    {
        if (!held) return;
        held = false;
        // NaN becomes 20 seconds and other values clamp to 0–60, so releasing at 5 with 90 lingers
        // until 65.
        var clamped = float.IsNaN(seconds) ? (float)DefaultSeconds : System.Math.Max(0f, System.Math.Min((float)MaximumSeconds, seconds));
        until = clamped == 0f ? float.NegativeInfinity : now + clamped;
    }

    public void End()
    {
        held = false;
        until = float.NegativeInfinity;
    }

    public bool On(float now) => held || now < until;
}
