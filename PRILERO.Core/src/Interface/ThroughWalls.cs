/*
 * Decides how things are shown through walls and works out, per key, which shown entries must be
 * hidden, shown or repainted. For prefers the outline when it is supported and working, otherwise
 * the marker, and nothing once the marker has failed. Between compares the looks currently shown
 * with the wanted ones.
 */
using System.Collections.Generic;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface;

// One verdict for how "through walls" is shown on this client. Pure, so the decision is
// testable off-game.
public static class ThroughWallsChoice
{
    public static ThroughWallsWay For(bool on, OptionalCapabilityState outline, bool outlineFailed, bool outlineMissing, bool markerFailed)
    {
        if (!on)
        {
            return ThroughWallsWay.None;
        }
        if (outline == OptionalCapabilityState.Supported && !outlineFailed && !outlineMissing)
        {
            return ThroughWallsWay.Outline;
        }
        // Any unsupported, failed or missing outline falls back to the marker, and a failed marker
        // leaves nothing shown.
        return markerFailed ? ThroughWallsWay.None : ThroughWallsWay.Marker;
    }

    public static bool CanReclaim(int zenCount, int held)
    {
        // A negative held counts as 0, so then only zenCount 0 passes. With held 3, zenCount
        // values 0 to 3 pass.
        return zenCount >= 0 && zenCount <= System.Math.Max(0, held);
    }
}

// How one thing is being shown through walls: the way and the kind of look.
public readonly struct ThroughWallsLook : System.IEquatable<ThroughWallsLook>
{
    public ThroughWallsLook(ThroughWallsWay way, int kind)
    {
        Way = way;
        Kind = kind;
    }

    public ThroughWallsWay Way { get; }

    public int Kind { get; }

    public bool Equals(ThroughWallsLook other)
    {
        // Two looks are equal only when both the way and the kind match.
        return Way == other.Way && Kind == other.Kind;
    }

    public override bool Equals(object? obj)
    {
        return obj is ThroughWallsLook other && Equals(other);
    }

    public override int GetHashCode()
    {
        return ((int)Way * 397) ^ Kind;
    }

    public override string ToString()
    {
        return Way + "/" + Kind;
    }
}

// The difference between what is shown through walls and what is wanted: entries to hide,
// to show and to repaint.
public sealed class ThroughWallsChanges<TKey>
{
    private ThroughWallsChanges(List<TKey> hide, List<KeyValuePair<TKey, ThroughWallsLook>> show, List<KeyValuePair<TKey, ThroughWallsLook>> recolor)
    {
        Hide = hide;
        Show = show;
        Recolor = recolor;
    }

    public IReadOnlyList<TKey> Hide { get; }
    public IReadOnlyList<KeyValuePair<TKey, ThroughWallsLook>> Show { get; }
    public IReadOnlyList<KeyValuePair<TKey, ThroughWallsLook>> Recolor { get; }
    public bool None => Hide.Count == 0 && Show.Count == 0 && Recolor.Count == 0;

    public static ThroughWallsChanges<TKey> Between(IReadOnlyDictionary<TKey, ThroughWallsLook> shown, IReadOnlyDictionary<TKey, ThroughWallsLook> wanted)
    {
        if (shown == null)
        {
            throw new System.ArgumentNullException(nameof(shown));
        }
        if (wanted == null)
        {
            throw new System.ArgumentNullException(nameof(wanted));
        }
        List<TKey> hide = new List<TKey>();
        List<KeyValuePair<TKey, ThroughWallsLook>> show = new List<KeyValuePair<TKey, ThroughWallsLook>>();
        List<KeyValuePair<TKey, ThroughWallsLook>> recolor = new List<KeyValuePair<TKey, ThroughWallsLook>>();
        foreach (KeyValuePair<TKey, ThroughWallsLook> on in shown)
        {
            // A shown entry whose way is None counts as not shown at all.
            if (on.Value.Way == ThroughWallsWay.None)
            {
                continue;
            }
            // A changed way is a hide here and a show in the loop below, so the key is taken down
            // and put up again. Outline/1 shown with Marker/1 wanted gives a hide and a show.
            // Outline/1 shown with Outline/2 wanted gives one recolor carrying Outline/2.
            if (!wanted.TryGetValue(on.Key, out ThroughWallsLook now) || now.Way != on.Value.Way)
            {
                hide.Add(on.Key);
            }
            else if (now.Kind != on.Value.Kind)
            {
                recolor.Add(new KeyValuePair<TKey, ThroughWallsLook>(on.Key, now));
            }
        }
        foreach (KeyValuePair<TKey, ThroughWallsLook> next in wanted)
        {
            if (next.Value.Way == ThroughWallsWay.None)
            {
                continue;
            }
            // Skipped when already shown with the same way, whether the kind matches or is being
            // recolored above.
            if (shown.TryGetValue(next.Key, out ThroughWallsLook on) && on.Way == next.Value.Way)
            {
                continue;
            }
            show.Add(next);
        }
        // Each list follows the enumeration order of its dictionary.
        return new ThroughWallsChanges<TKey>(hide, show, recolor);
    }
}
