// Stand-in for BepInEx's BepInEx.Configuration.TomlTypeConverter, written from the plug-in's calls: turns setting
// values into the text of the .cfg file and back, for the types the plug-in's settings use.
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only the types listed here, plus enums, convert in this stub, and other types throw
        /// InvalidOperationException. BepInEx's own converter handles further types, such as byte,
        /// decimal and Unity's vectors, and lets plug-ins add more with AddConverter.
        /// </summary>
        private static readonly Dictionary<Type, (Func<object, string> Write, Func<string, object> Read)> converters = new()
        {
            [typeof(string)] = (v => Escape((string)v), Unescape),
            [typeof(bool)] = (v => (bool)v ? "true" : "false", s => bool.Parse(s)),
            [typeof(int)] = (v => ((int)v).ToString(CultureInfo.InvariantCulture), s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(long)] = (v => ((long)v).ToString(CultureInfo.InvariantCulture), s => long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(float)] = (v => ((float)v).ToString(CultureInfo.InvariantCulture), s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(double)] = (v => ((double)v).ToString(CultureInfo.InvariantCulture), s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(Color)] = (v => ColorUtility.ToHtmlStringRGBA((Color)v), ReadColor),
            [typeof(KeyboardShortcut)] = (v => ((KeyboardShortcut)v).Serialize(), s => KeyboardShortcut.Deserialize(s)),
        };

        public static bool CanConvert(Type type) => type.IsEnum || converters.ContainsKey(type);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType.IsEnum) return value.ToString();
            return Converter(valueType).Write(value);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Converter(valueType).Read(value);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        private static (Func<object, string> Write, Func<string, object> Read) Converter(Type type)
            => converters.TryGetValue(type, out var converter) ? converter : throw new InvalidOperationException($"Cannot convert to and from {type}");

        private static object ReadColor(string text)
            => ColorUtility.TryParseHtmlString("#" + text.Trim().TrimStart('#'), out Color color) ? color : throw new FormatException("Not a hex colour: " + text);

        // A string stays on one line in the file.
        private static string Escape(string text)
        {
            var written = new StringBuilder(text.Length);
            foreach (char c in text)
                written.Append(c switch { '\\' => @"\\", '\n' => @"\n", '\r' => @"\r", '\t' => @"\t", _ => c.ToString() });
            return written.ToString();
        }

        private static object Unescape(string text)
        {
            var read = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length)
                {
                    read.Append(text[i]);
                    continue;
                }
                char next = text[++i];
                read.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return read.ToString();
        }
    }
}
