// Stand-in for Jotunn's Jotunn.Entities (CustomEntity, CustomItem, CustomPiece, CustomCreature, CustomLocalization),
// written from the plug-in's calls.
using System.Globalization;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>Something a mod adds to the game through Jotunn, with the mod that added it.</summary>
    public abstract class CustomEntity
    {
        protected CustomEntity(BepInPlugin sourceMod) => SourceMod = sourceMod;

        public BepInPlugin SourceMod { get; }
    }

    public class CustomItem : CustomEntity
    {
        public CustomItem(GameObject itemPrefab, BepInPlugin sourceMod) : base(sourceMod) => ItemPrefab = itemPrefab;

        public GameObject ItemPrefab { get; }
    }

    public class CustomPiece : CustomEntity
    {
        public CustomPiece(GameObject piecePrefab, BepInPlugin sourceMod) : base(sourceMod) => PiecePrefab = piecePrefab;

        public GameObject PiecePrefab { get; }
    }

    public class CustomCreature : CustomEntity
    {
        public CustomCreature(GameObject creaturePrefab, BepInPlugin sourceMod) : base(sourceMod) => Prefab = creaturePrefab;

        public GameObject Prefab { get; }
    }

    /// <summary>A mod's texts: per language, key to text.</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Adds the texts of a flat JSON object ({"key": "text", …}) to the language.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            if (!languages.TryGetValue(language, out Dictionary<string, string>? texts))
                languages[language] = texts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in FlatJsonObject.Read(fileContent)) texts[pair.Key] = pair.Value;
            Managers.LocalizationManager.Added();
        }

        /// <summary>The text of "$key" (or "key") in the current language, or the word in brackets ("[$key]") when there is none.</summary>
        public string TryTranslate(string word)
        {
            string key = word.StartsWith("$") ? word.Substring(1) : word;
            // This stub always looks the key up in LocalizationManager's fixed "English", whatever
            // language the game is set to, whereas Jotunn translates into the game's currently
            // selected language.
            return languages.TryGetValue(Managers.LocalizationManager.Language, out Dictionary<string, string>? texts)
                   && texts.TryGetValue(key, out string? text)
                ? text
                : "[" + word + "]";
        }

        /// <summary>Reads one JSON object whose values are all strings.</summary>
        private sealed class FlatJsonObject
        {
            private readonly string json;
            private int at;

            private FlatJsonObject(string json) => this.json = json;

            internal static Dictionary<string, string> Read(string json)
            {
                var reader = new FlatJsonObject(json);
                var read = new Dictionary<string, string>(StringComparer.Ordinal);
                reader.Expect('{');
                if (reader.Peek() == '}') reader.at++;
                else
                    while (true)
                    {
                        string key = reader.String();
                        reader.Expect(':');
                        read[key] = reader.String();
                        if (reader.Peek() == ',')
                        {
                            reader.at++;
                            continue;
                        }
                        reader.Expect('}');
                        break;
                    }
                if (reader.Peek() != '\0') throw reader.Fault("text after the object");
                return read;
            }

            private char Peek()
            {
                while (at < json.Length && char.IsWhiteSpace(json[at])) at++;
                return at < json.Length ? json[at] : '\0';
            }

            private void Expect(char c)
            {
                if (Peek() != c) throw Fault("'" + c + "' expected");
                at++;
            }

            private string String()
            {
                Expect('"');
                var text = new StringBuilder();
                while (at < json.Length && json[at] != '"')
                {
                    char c = json[at++];
                    if (c != '\\')
                    {
                        text.Append(c);
                        continue;
                    }
                    if (at >= json.Length) break;
                    char escape = json[at++];
                    switch (escape)
                    {
                        case 'n': text.Append('\n'); break;
                        case 'r': text.Append('\r'); break;
                        case 't': text.Append('\t'); break;
                        case 'b': text.Append('\b'); break;
                        case 'f': text.Append('\f'); break;
                        case 'u' when at + 4 <= json.Length:
                            text.Append((char)int.Parse(json.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            at += 4;
                            break;
                        default: text.Append(escape); break;
                    }
                }
                if (at >= json.Length) throw Fault("unterminated string");
                at++;
                return text.ToString();
            }

            private FormatException Fault(string what) => new("Bad localization JSON at " + at + ": " + what);
        }
    }
}
