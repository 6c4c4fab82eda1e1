using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Interface;

/// <summary>
/// How long and how brightly chests glow after items arrived in them. A fresh arrival starts bright and fades
/// over its seconds; a chest the items stayed in keeps an even, dimmer mark. Times are in seconds of any one clock.
/// </summary>
public sealed class ArrivalGlow<T>
{
    private readonly Dictionary<T, (float Start, float Until, bool Fresh)> lit = new();

    /// <summary>
    /// Lights <paramref name="item"/> for <paramref name="seconds"/> from now, replacing any glow it had; zero or
    /// fewer seconds lights nothing. True when an arrival effect should play: a fresh arrival at a chest not
    /// already glowing from one, so a run filling one chest many times plays it once.
    /// </summary>
    public bool Arrive(T item, float now, int seconds, bool fresh)
    {
        bool glowing = lit.TryGetValue(item, out var was) && was.Fresh && now < was.Until;
        if (seconds > 0)
            lit[item] = (now, now + seconds, fresh);
        return fresh && !glowing;
    }

    /// <summary>
    /// The emission gain and the tint toward the glow's colour (0 white, 1 the colour) for <paramref name="item"/>
    /// now; null when it does not glow. A fresh glow fades from 1.2 and 0.65 to 0.4 and 0.15.
    /// </summary>
    public (float Gain, float Tint)? Light(T item, float now)
    {
        if (!lit.TryGetValue(item, out var glow) || now >= glow.Until)
            return null;
        if (!glow.Fresh)
            return (0.4f, 0.5f);
        // A clock that went back is read as the glow's start.
        float left = System.Math.Min(1f, (glow.Until - now) / (glow.Until - glow.Start));
        return (0.4f + 0.8f * left, 0.15f + 0.5f * left);
    }

    /// <summary>The items with a glow, expired or not until <see cref="Expire"/> drops them.</summary>
    public IEnumerable<T> Lit => lit.Keys;

    public int Count => lit.Count;

    /// <summary>Drops the glows that are over and returns their items, so their look can be put back.</summary>
    public IEnumerable<T> Expire(float now)
    {
        var over = lit.Where(x => now >= x.Value.Until).Select(x => x.Key).ToList();
        foreach (var item in over)
            lit.Remove(item);
        return over;
    }

    public void Clear() => lit.Clear();
}

/// <summary>The game's effect each arrival effect plays.</summary>
public static class ChestArrivalEffects
{
    /// <summary>The effect prefab's name; empty when the chest only lights up.</summary>
    public static string Prefab(ChestArrivalEffect effect) => effect switch
    {
        ChestArrivalEffect.Sound => "sfx_chest_close",
        _ => "",
    };
}
