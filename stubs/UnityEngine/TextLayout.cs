// Stand-in for Unity's text measuring types (TextGenerator, TextGenerationSettings, TextAnchor, wrap modes, FontStyle)
// and RectOffset, written from the plug-in's calls. No glyphs are drawn: sizes are estimated from the character
// count and the font size.
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    /// <summary>Measures text without a font: a character is half the font size wide (bold a little wider),
    /// a line 1.15 font sizes high.</summary>
    public sealed class TextGenerator
    {
        /// <summary>
        /// Only these five tags are removed. The quad tag of Unity's rich text is kept and measured
        /// as plain characters here.
        /// </summary>
        private static readonly Regex Tags = new("</?(color|b|i|size|material)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
            => Lines(str, settings).Select(line => Width(line, settings)).DefaultIfEmpty(0f).Max();

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            List<string> lines = Lines(str, settings);
            if (settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f)
                lines = lines.SelectMany(line => Wrap(line, settings.generationExtents.x, settings)).ToList();
            return lines.Count * LineHeight(settings);
        }

        private static List<string> Lines(string str, TextGenerationSettings settings)
        {
            if (string.IsNullOrEmpty(str)) return new List<string>();
            if (settings.richText) str = Tags.Replace(str, "");
            return str.Replace("\r\n", "\n").Split('\n').ToList();
        }

        private static float Size(TextGenerationSettings settings) => settings.fontSize > 0 ? settings.fontSize : 14;

        private static float LineHeight(TextGenerationSettings settings)
            => Size(settings) * 1.15f * (settings.lineSpacing > 0f ? settings.lineSpacing : 1f);

        private static float Width(string text, TextGenerationSettings settings)
            => text.Length * Size(settings) * (settings.fontStyle is FontStyle.Bold or FontStyle.BoldAndItalic ? 0.55f : 0.5f);

        /// <summary>Greedy word wrap at the width; a word longer than a line is broken.</summary>
        private static IEnumerable<string> Wrap(string line, float width, TextGenerationSettings settings)
        {
            string current = "";
            foreach (string word in line.Split(' '))
            {
                string joined = current.Length == 0 ? word : current + " " + word;
                if (Width(joined, settings) <= width || current.Length == 0 && Width(word, settings) <= width)
                {
                    current = joined;
                    continue;
                }
                if (current.Length != 0) yield return current;
                current = word;
                while (current.Length > 1 && Width(current, settings) > width)
                {
                    int fit = Math.Max(1, (int)(width / Width("x", settings)));
                    yield return current.Substring(0, fit);
                    current = current.Substring(fit);
                }
            }
            yield return current;
        }
    }

    [Serializable]
    public sealed class RectOffset
    {
        [SerializeField] private int m_Left, m_Right, m_Top, m_Bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { m_Left = left; m_Right = right; m_Top = top; m_Bottom = bottom; }

        public int left { get => m_Left; set => m_Left = value; }
        public int right { get => m_Right; set => m_Right = value; }
        public int top { get => m_Top; set => m_Top = value; }
        public int bottom { get => m_Bottom; set => m_Bottom = value; }
        public int horizontal => m_Left + m_Right;
        public int vertical => m_Top + m_Bottom;

        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }
}
