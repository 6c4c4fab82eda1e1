namespace PRILERO.Core.Interface;

/// <summary>One placement panel's area, bottom-left-zero.</summary>
public readonly struct PanelRect
{
    public PanelRect(float left, float bottom, float width, float height)
    {
        // The negated checks also reject NaN, which fails every comparison. Left and bottom are
        // not checked.
        if (!(width >= 0f) || !(height >= 0f))
            throw new System.ArgumentOutOfRangeException(nameof(width));
        Left = left;
        Bottom = bottom;
        Width = width;
        Height = height;
    }

    /// The rectangle around the finite points; points that are not finite are skipped.
    public static PanelRect Around(System.Collections.Generic.IEnumerable<(float X, float Y)> points)
    {
        if (points is null)
            throw new System.ArgumentNullException(nameof(points));
        var left = float.PositiveInfinity;
        var bottom = float.PositiveInfinity;
        var right = float.NegativeInfinity;
        var top = float.NegativeInfinity;
        foreach (var (x, y) in points)
        {
            // A non-finite point would make the min and max infinite or NaN, so such points are
            // skipped.
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y))
                continue;
            left = System.Math.Min(left, x);
            right = System.Math.Max(right, x);
            bottom = System.Math.Min(bottom, y);
            top = System.Math.Max(top, y);
        }
        // left stays at +infinity only when no point was finite. For example, (1,2) and (5,-1)
        // give left 1, bottom -1, width 4 and height 3.
        if (left > right)
            throw new System.ArgumentException("No finite corner.", nameof(points));
        return new PanelRect(left, bottom, right - left, top - bottom);
    }

    /// <param name="a">Corner</param>
    /// <param name="b">Corner</param>
    /// <param name="c">Corner</param>
    /// <param name="d">Corner</param>
    public static PanelRect Around(
        (float X, float Y) a,
        (float X, float Y) b,
        (float X, float Y) c,
        (float X, float Y) d
    )
    {
        var left = float.PositiveInfinity;
        var bottom = float.PositiveInfinity;
        var right = float.NegativeInfinity;
        var top = float.NegativeInfinity;
        // This skips points the same way as the list overload, but the exception it throws carries
        // no parameter name.
        void Grow((float X, float Y) p)
        {
            if (float.IsNaN(p.X) || float.IsNaN(p.Y) || float.IsInfinity(p.X) || float.IsInfinity(p.Y))
                return;
            left = System.Math.Min(left, p.X);
            right = System.Math.Max(right, p.X);
            bottom = System.Math.Min(bottom, p.Y);
            top = System.Math.Max(top, p.Y);
        }
        Grow(a);
        Grow(b);
        Grow(c);
        Grow(d);
        if (left > right)
            throw new System.ArgumentException("No finite corner.");
        return new PanelRect(left, bottom, right - left, top - bottom);
    }

    public float Left { get; }
    public float Bottom { get; }
    public float Width { get; }
    public float Height { get; }
    public float Right => Left + Width;
    public float Top => Bottom + Height;

    public PanelRect Union(PanelRect other)
    {
        // The result covers both rectangles and the space between them, even when they don't
        // touch.
        var left = System.Math.Min(Left, other.Left);
        var bottom = System.Math.Min(Bottom, other.Bottom);
        return new PanelRect(
            left,
            bottom,
            System.Math.Max(Right, other.Right) - left,
            System.Math.Max(Top, other.Top) - bottom
        );
    }
}

/// <summary>
/// Where a placement panel sits: beside the chest's panel, a gap apart, inside the visible area.
/// </summary>
public static class PanelPlacement
{
    /// The distance (in panel units) between the chest's panel and the placement panel.
    public const float Gap = 8f;

    /// <summary>
    /// Where the panel goes: on the chest panel's right, on its left when the right does not fit, on the right again when neither fits. Its top is level with the chest panel's top. <paramref name="offsetX"/>/<paramref name="offsetY"/> move it right and down when finite; the result is clamped into the area.
    /// </summary>
    public static PanelRect Beside(
        PanelRect anchor,
        float width,
        float height,
        PanelRect area,
        float offsetX,
        float offsetY
    )
    {
        // Negated so that NaN sizes are rejected too.
        if (!(width >= 0f) || !(height >= 0f))
            throw new System.ArgumentOutOfRangeException(nameof(width));
        // Example: anchor right 100, Gap 8, width 50 and area right 200 give 158 ≤ 200, so left is
        // 108. When neither side fits, the right side is used and the clamp below pulls it back
        // inside the area.
        var left =
            anchor.Right + Gap + width <= area.Right ? anchor.Right + Gap
            : anchor.Left - Gap - width >= area.Left ? anchor.Left - Gap - width
            : anchor.Right + Gap;
        // Until the last line, bottom holds the panel's top edge, which is why offsetY is
        // subtracted and height is added.
        var bottom = anchor.Top; // the panel's top edge, level with the chest panel's top
        if (Finite(offsetX))
            left += offsetX;
        // A positive offsetY moves the panel down, so it lowers the top edge.
        if (Finite(offsetY))
            bottom -= offsetY;
        // When the panel is wider than the area, the Max wins and the left edge stays inside. In
        // the same way, when it is taller than the area, the Min keeps the top edge inside.
        left = System.Math.Max(area.Left, System.Math.Min(left, area.Right - width));
        bottom = System.Math.Min(area.Top, System.Math.Max(bottom, area.Bottom + height));
        return new PanelRect(left, bottom - height, width, height);
    }

    /// The offset of a placed panel from where <see cref="Beside"/> puts it without one.
    public static (float X, float Y) OffsetFor(
        PanelRect anchor,
        float width,
        float height,
        PanelRect area,
        PanelRect placed
    )
    {
        // Both offsets are measured the way Beside applies them: X to the right and Y downward,
        // from top edge to top edge. A clamped position can give an offset that Beside clamps
        // again.
        var bare = Beside(anchor, width, height, area, 0f, 0f);
        return (placed.Left - bare.Left, bare.Top - placed.Top);
    }

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
