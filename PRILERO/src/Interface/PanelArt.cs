/*
 * Builds the panels' small symbols as white-on-transparent sprites, so an Image's color tints
 * them. Each sprite is built the first time it is read and then reused. Lines stamps segments onto
 * a 32×32 mask, and Draw turns any per-pixel alpha function into a texture and sprite. StarImage
 * uses the enemy HUD's star sprites when it finds them, and otherwise uses the drawn star.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PRILERO.Interface;

/// <summary>The small symbols the panels use, drawn from line segments and shape functions.</summary>
internal static class PanelArt
{
    /// <summary>
    /// The canvas size for Lines and most shapes; segment coordinates are pixels on it, with y
    /// pointing up.
    /// </summary>
    private const int Size = 32;
    /// <summary>
    /// Each field is filled by its property through ??= on first access.
    /// </summary>
    private static Sprite check, bang, cross, dash, disc, tag, sections, rows, down, undo, sparkle, star;
    /// <summary>
    /// Set before the HUD is searched, so a missing or failing HUD is only looked up once.
    /// </summary>
    private static bool looked;
    /// <summary>
    /// Null means StarImage falls back to the drawn star in gold.
    /// </summary>
    private static (Sprite ring, Color ringTint, Sprite fill, Color fillTint)? gameStar;

    internal static Sprite Check => check ??= Lines((5, 16, 13, 7), (13, 7, 27, 25));
    /// <summary>
    /// The zero-length second segment stamps a single 5×5 dot under the bar.
    /// </summary>
    internal static Sprite Bang => bang ??= Lines((16, 13, 16, 27), (16, 6, 16, 6));
    internal static Sprite Cross => cross ??= Lines((6, 6, 26, 26), (6, 26, 26, 6));
    internal static Sprite Dash => dash ??= Lines((8, 16, 24, 16));

    /// <summary>A price tag.</summary>
    internal static Sprite Tag => tag ??= Lines((4, 7, 18, 7), (18, 7, 28, 16), (28, 16, 18, 25), (18, 25, 4, 25), (4, 25, 4, 7), (10, 16, 10, 16));

    /// <summary>
    /// Two rectangle outlines, one spanning y 18–27 and one spanning y 5–14.
    /// </summary>
    internal static Sprite Sections => sections ??=
        Lines((4, 18, 28, 18), (28, 18, 28, 27), (28, 27, 4, 27), (4, 27, 4, 18), (4, 5, 28, 5), (28, 5, 28, 14), (28, 14, 4, 14), (4, 14, 4, 5));
    internal static Sprite Rows => rows ??= Lines((4, 6, 28, 6), (4, 12.5f, 28, 12.5f), (4, 19.5f, 28, 19.5f), (4, 26, 28, 26));

    /// <summary>A solid triangle — the collapsed/expanded section arrows.</summary>
    internal static Sprite Down => down ??= Draw(Size, false, static (x, y) =>
    {
        // Pixel centres, so the shape is symmetric about 16.
        var fx = x + 0.5f;
        var fy = y + 0.5f;
        // The half-width grows from 0 at fy 8 to 10 at fy 24, so the point is at the bottom; at fy
        // 16 it covers fx 11–21.
        return fy is >= 8 and <= 24 && Mathf.Abs(fx - 16) <= (fy - 8) * 10f / 16f ? 1 : 0;
    });

    /// <summary>A counter-clockwise arrow: undo.</summary>
    internal static Sprite Undo => undo ??= Lines([.. Arc(17, 13, 9, 0, 180, 8), (8, 13, 8, 9), (8, 9, 3, 15), (8, 9, 13, 15)]);

    /// <summary>A four-pointed sparkle.</summary>
    internal static Sprite Sparkle => sparkle ??= Draw(Size, false, (x, y) =>
    {
        // Distances from the centre, scaled so 1 is 14 pixels out.
        var dx = Mathf.Abs(x + 0.5f - 16) / 14;
        var dy = Mathf.Abs(y + 0.5f - 16) / 14;
        // sqrt(dx)+sqrt(dy) < 1 gives a concave four-pointed shape, and ×6 sharpens its edge: at
        // dx 0.25, dy 0 the value is 3, which clamps to 1.
        return Mathf.Clamp01((1 - Mathf.Sqrt(dx) - Mathf.Sqrt(dy)) * 6);
    });

    /// <summary>
    /// Approximates the arc with chords from angle from to angle to in degrees; Undo gets 8 chords
    /// over the upper half of a circle centred at (17,13).
    /// </summary>
    private static IEnumerable<(float, float, float, float)> Arc(float cx, float cy, float r, float from, float to, int steps)
    {
        for (var i = 0; i < steps; i++)
        {
            var a = Mathf.Deg2Rad * Mathf.Lerp(from, to, (float)i / steps);
            var b = Mathf.Deg2Rad * Mathf.Lerp(from, to, (float)(i + 1) / steps);
            yield return (cx + r * Mathf.Cos(a), cy + r * Mathf.Sin(a), cx + r * Mathf.Cos(b), cy + r * Mathf.Sin(b));
        }
    }

    internal static Sprite Disc => disc ??= Draw(Size, false, static (x, y) =>
    {
        var d = Mathf.Sqrt((x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f));
        // Full alpha within radius 14.5 of the centre, fading to 0 at 15.5.
        return Mathf.Clamp01(15.5f - d);
    });

    /// <summary>A five-pointed star, filled by crossing-number over its concave outline; used when the game's own star
    /// image can't be found.</summary>
    internal static Sprite DrawnStar => star ??= Draw(64, true, static (x, y) =>
    {
        // The 64-pixel canvas is halved onto the 32-unit star coordinates, so the star is drawn at
        // double resolution.
        var fx = (x + 0.5f) / 2;
        var fy = (y + 0.5f) / 2;
        var inside = false;
        // An even-odd test over the 10 edges: j trails i, so the first edge is corner 9 to corner
        // 0.
        for (int i = 0, j = 9; i < 10; j = i++)
        {
            var (xi, yi) = Corner(i);
            var (xj, yj) = Corner(j);
            // Flips when a rightward ray from the point crosses edge j→i.
            if (yi > fy != yj > fy && fx < (xj - xi) * (fy - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside ? 1 : 0;
    });

    /// <summary>Star corner <c>i</c> on the 32-unit canvas, alternating outer and inner radius.</summary>
    private static (float x, float y) Corner(int i)
    {
        // Even corners are outer points (radius 15) and odd corners are inner notches (radius
        // 6.2).
        var r = i % 2 == 0 ? 15 : 6.2f;
        // Starts at 90° and steps 36°, so corner 0 is the top point.
        var a = Mathf.PI / 2 + i * Mathf.PI / 5;
        return (16 + r * Mathf.Cos(a), 16 + r * Mathf.Sin(a));
    }

    /// <summary>A star image under <paramref name="parent"/>: the enemy HUD's level star with its fill and tints when the
    /// HUD has one, otherwise the drawn star in gold. The HUD is looked at only the first time; the image is built on
    /// every call.</summary>
    internal static RectTransform StarImage(Transform parent, float size)
    {
        if (!looked)
        {
            looked = true;
            try
            {
                // The HUD's level star: its image and the fill image of its first child, each with its own tint.
                var hud = EnemyHud.instance;
                // Null when the HUD, its base HUD or this child path is missing.
                var pip = hud && hud.m_baseHud ? hud.m_baseHud.transform.Find("level_2/star") : null;
                var ring = pip ? pip.GetComponent<Image>() : null;
                var fill = pip && pip.childCount > 0 ? pip.GetChild(0).GetComponent<Image>() : null;
                // Only a ring with a sprite counts; the fill may stay null.
                if (ring && ring.sprite) gameStar = (ring.sprite, ring.color, fill ? fill.sprite : null, fill ? fill.color : Color.white);
            }
            catch (Exception ex) when (ex is NullReferenceException or MissingMemberException) { gameStar = null; }
        }
        var go = new GameObject("Star", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        var element = go.GetComponent<LayoutElement>();
        // Pins the layout size in both axes.
        element.minWidth = element.preferredWidth = element.minHeight = element.preferredHeight = size;
        var image = go.GetComponent<Image>();
        // Not a raycast target, so the star doesn't take pointer events.
        image.raycastTarget = false;
        image.preserveAspect = true;
        if (gameStar is { } r)
        {
            image.sprite = r.ring;
            image.color = r.ringTint;
            if (r.fill)
            {
                var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                var fillRect = (RectTransform)fillGo.transform;
                fillRect.SetParent(rect, false);
                // Stretches the fill over the whole ring rect.
                fillRect.anchorMin = Vector2.zero;
                fillRect.anchorMax = Vector2.one;
                fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
                var fillImage = fillGo.GetComponent<Image>();
                fillImage.sprite = r.fill;
                fillImage.color = r.fillTint;
                fillImage.raycastTarget = false;
                fillImage.preserveAspect = true;
            }
        }
        else
        {
            image.sprite = DrawnStar;
            // Tints the white drawn star gold.
            image.color = new Color(1, 0.82f, 0.3f);
        }
        return rect;
    }

    private static Sprite Lines(params (float ax, float ay, float bx, float by)[] lines)
    {
        var on = new bool[Size * Size];
        foreach (var (ax, ay, bx, by) in lines)
            for (var p = 0f; p <= 1; p += 0.01f)
            {
                // Samples points along the segment in steps of 0.01 of its length.
                var cx = Mathf.RoundToInt(Mathf.Lerp(ax, bx, p));
                var cy = Mathf.RoundToInt(Mathf.Lerp(ay, by, p));
                // A 5×5 brush makes strokes about 5 pixels wide.
                for (var dy = -2; dy <= 2; dy++)
                for (var dx = -2; dx <= 2; dx++)
                {
                    var x = cx + dx;
                    var y = cy + dy;
                    // Clips stamps that fall off the canvas.
                    if (x >= 0 && y >= 0 && x < Size && y < Size) on[y * Size + x] = true;
                }
            }
        return Draw(Size, false, (x, y) => on[y * Size + x] ? 1 : 0);
    }

    private static Sprite Draw(int size, bool smooth, Func<int, int, float> alpha)
    {
        // With smooth set, the texture gets mipmaps and trilinear filtering; without it, there are
        // no mipmaps and filtering is bilinear.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, smooth)
        {
            filterMode = smooth ? FilterMode.Trilinear : FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
            pixels[y * size + x] = new Color(1, 1, 1, alpha(x, y));
        texture.SetPixels(pixels);
        // Uploads the pixels and rebuilds mipmaps only when the texture has them.
        texture.Apply(smooth);
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }
}
