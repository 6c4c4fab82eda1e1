using System;
using UnityEngine;
using UnityEngine.UI;

namespace PRILERO.Interface;

/// <summary>
/// The icons of the checkbox marks: white lines on transparency, so a mark takes the
/// colour of the image it's in. Drawn in code rather than read from a game bundle.
/// </summary>
internal static class PanelArt
{
   private const int Size = 32;

   private static Sprite check;
   private static Sprite bang;
   private static Sprite cross;
   private static Sprite dash;

   internal static Sprite Check => check ??=
      Lines((5, 16, 13, 7), (13, 7, 27, 25));
   internal static Sprite Bang => bang ??=
      Lines((16, 13, 16, 27), (16, 6, 16, 6));
   internal static Sprite Cross => cross ??=
      Lines((6, 6, 26, 26), (6, 26, 26, 6));
   internal static Sprite Dash => dash ??=
      Lines((8, 16, 24, 16));

   private static Sprite disc;
   private static Sprite star;

   /// <summary>A filled circle.</summary>
   internal static Sprite Disc => disc ??=
      Draw(Size, false, (x, y) =>
      {
         // Centred at 15.5 so the circle sits in the middle of the 32 pixels, 0 to 31.
         float distance = Mathf.Sqrt(((x - 15.5f) * (x - 15.5f)) + ((y - 15.5f) * (y - 15.5f)));
         // Opacity fades over one pixel at the edge: fully opaque one pixel inside radius 15.5,
         // clear past it.
         return Mathf.Clamp01(15.5f - distance);
      });

   /// <summary>
   /// A five-pointed star, drawn at twice the resolution of the mark icons and smoothed.
   /// </summary>
   internal static Sprite DrawnStar => star ??= Draw(Size * 2, true, Star);

   /// <summary>One of a five-pointed star's ten corners: the outer and inner ones alternating.</summary>
   private static (float x, float y) Corner(int i)
   {
      // Even corners reach 15 and odd ones 6.2 from the centre at 16; the first points straight
      // up, and each step turns 36 degrees.
      float reach = (i % 2 == 0) ? 15f : 6.2f, angle = (Mathf.PI / 2f) + (i * Mathf.PI / 5f);
      return (16f + (reach * Mathf.Cos(angle)), 16f + (reach * Mathf.Sin(angle)));
   }

   private static float Star(int x, int y)
   {
      // The texture is 64 pixels square, so each pixel centre is halved into the 32-unit space the
      // corners use.
      float px = (x + 0.5f) / 2f, py = (y + 0.5f) / 2f;
      bool inside = false;
      // An even-odd ray crossing test over the ten edges; j trails i, so the first edge joins
      // corner 0 to corner 9.
      for (int i = 0, j = 9; i < 10; j = i++)
      {
         (float x, float y) a = Corner(i), b = Corner(j);
         // The first check ensures the edge crosses the row, so the division never has a zero
         // denominator.
         if (((a.y > py) != (b.y > py)) &&
             (px < ((b.x - a.x) * (py - a.y) / (b.y - a.y)) + a.x)) inside = !inside;
      }
      return inside ? 1f : 0f;
   }

   /// <summary>The game's own star where it's found; a drawn gold one where it isn't.</summary>
   internal static RectTransform StarImage(Transform parent, float size)
   {
      // The game's star is looked for only on the first call; later calls reuse whatever was
      // found, or the drawn star.
      if (!gameStarTried) { gameStarTried = true; TakeGameStar(); }

      GameObject go = new GameObject("Star",
         typeof(RectTransform), typeof(Image), typeof(LayoutElement));
      RectTransform rect = (RectTransform)go.transform;
      rect.SetParent(parent, worldPositionStays: false);
      LayoutElement layout = go.GetComponent<LayoutElement>();
      // Fixing both min and preferred sizes keeps layout groups from stretching or squashing the
      // star.
      layout.minHeight = layout.preferredHeight = layout.minWidth = layout.preferredWidth = size;

      Image image = go.GetComponent<Image>();
      image.raycastTarget = false;
      image.preserveAspect = true;
      if (gameStar.HasValue)
      {
         (Sprite body, Color bodyColour, Sprite centre, Color centreColour) = gameStar.Value;
         image.sprite = body;
         image.color = bodyColour;

         // The game's star has an inner sprite too; a child image shows it.
         if (centre)
         {
            GameObject holder = new GameObject("Fill",
               typeof(RectTransform), typeof(Image));
            RectTransform holderRect = (RectTransform)holder.transform;
            holderRect.SetParent(rect, worldPositionStays: false);
            holderRect.anchorMin = Vector2.zero;
            holderRect.anchorMax = Vector2.one;
            holderRect.offsetMin = holderRect.offsetMax = Vector2.zero;
            Image fill = holder.GetComponent<Image>();
            fill.sprite = centre;
            fill.color = centreColour;
            fill.raycastTarget = false;
            fill.preserveAspect = true;
         }
      }
      else
      {
         image.sprite = DrawnStar;
         // A gold tint over the white drawn star.
         image.color = new Color(1f, 0.82f, 0.30f);
      }
      return rect;
   }

   // The game's star from the enemy hud, looked for once; the drawn one is used where
   // it isn't found.
   private static bool gameStarTried;
   private static (Sprite body, Color bodyColour, Sprite centre, Color centreColour)? gameStar;

   private static void TakeGameStar()
   {
      try
      {
         EnemyHud hud = EnemyHud.instance;
         // Any missing link in the chain leaves the result null, and the drawn star is used.
         Transform level2 = hud && hud.m_baseHud
            ? hud.m_baseHud.transform.Find("level_2/star") : null;
         Image image = level2 ? level2.GetComponent<Image>() : null;
         // The first child, where there is one, carries the star's inner sprite.
         Image inside = level2 && level2.childCount > 0 ? level2.GetChild(0).GetComponent<Image>() : null;
         if (image && image.sprite)
         {
            gameStar = (image.sprite, image.color,
               inside ? inside.sprite : null, inside ? inside.color : Color.white);
         }
      }
      catch (Exception failure) when (failure is NullReferenceException or MissingMemberException)
      {
         // A failure here is not retried, because the attempt has already been marked as made.
         gameStar = null;
      }
   }

   /// <summary>Strokes from (x0, y0) to (x1, y1), each five pixels wide.</summary>
   private static Sprite Lines(params (float x0, float y0, float x1, float y1)[] lines)
   {
      // With integer division the offsets run from -2 to 2, which makes each stroke five pixels
      // wide.
      const int width = 5;
      bool[] on = new bool[Size * Size];
      foreach ((float x0, float y0, float x1, float y1) in lines)
         for (float t = 0f; t <= 1f; t += 0.01f)
         {
            int cx = Mathf.RoundToInt(Mathf.Lerp(x0, x1, t));
            int cy = Mathf.RoundToInt(Mathf.Lerp(y0, y1, t));
            for (int ox = -width / 2; ox <= width / 2; ox++)
               for (int oy = -width / 2; oy <= width / 2; oy++)
               {
                  int x = cx + ox, y = cy + oy;
                  // Parts of a stroke beyond the edge are dropped, not wrapped.
                  if (x < 0 || y < 0 || x >= Size || y >= Size) continue;
                  on[(y * Size) + x] = true;
               }
         }
      return Draw(Size, false, (x, y) => on[(y * Size) + x] ? 1f : 0f);
   }

   /// <summary>
   /// A white square sprite whose pixels take their opacity from <paramref name="alpha"/>;
   /// a smooth one gets mipmaps and trilinear filtering.
   /// </summary>
   private static Sprite Draw(int size, bool smooth, System.Func<int, int, float> alpha)
   {
      // Mipmaps are made only when smooth, since trilinear filtering has nothing to blend without
      // them.
      Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, smooth)
      {
         filterMode = smooth ? FilterMode.Trilinear : FilterMode.Bilinear,
         wrapMode = TextureWrapMode.Clamp
      };
      Color[] pixels = new Color[size * size];
      for (int y = 0; y < size; y++)
         for (int x = 0; x < size; x++)
         {
            float a = alpha(x, y);
            pixels[(y * size) + x] = new Color(1f, 1f, 1f, a);
         }
      texture.SetPixels(pixels);
      // The pixels reach the texture only after Apply.
      texture.Apply(updateMipmaps: smooth);
      return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
   }
}
