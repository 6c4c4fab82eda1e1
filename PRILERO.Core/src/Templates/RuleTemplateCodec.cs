/*
 * Converts template lists to and from XML text. Encode writes a root element carrying schema, kind
 * and revision, with one template element per template, through the shared Write and WriteTemplate
 * helpers. Bytes and TemplateBytes measure that output in UTF-8. Decode goes the other way: it
 * checks the size, parses with a restricted reader, checks the root, schema and kind, then hands
 * each template element to ReadTemplate, which accepts only known attributes and elements. The
 * parse and data failures it catches become a Malformed TemplateListRead, and a schema above its
 * own becomes Newer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using PRILERO.Core.Interface;

namespace PRILERO.Core.Templates
{
    public static class RuleTemplateCodec
    {
        /// <summary>
        /// The schema Encode writes and the highest Decode reads; anything larger reads as Newer.
        /// </summary>
        public const int Schema = 1;
        public const string FileName = "com.prisaro.prilero.templates.xml";
        public const string SyncIdentifier = "rule-templates-v1";

        private const string Root = "prilero-templates";
        private const string Element = "template";

        public static string Encode(TemplateList list)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));
            return Write(writer =>
            {
                writer.WriteStartElement(Root);
                // Invariant culture keeps the numbers free of locale-specific digits or
                // separators.
                writer.WriteAttributeString("schema", Schema.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("kind", KindName(list.Kind));
                writer.WriteAttributeString("revision", list.Revision.ToString(CultureInfo.InvariantCulture));
                // Templates are written in list order, and Decode reads them back in document
                // order.
                foreach (var template in list.Templates)
                    WriteTemplate(writer, template);
                writer.WriteEndElement();
            });
        }

        // The encoded size in bytes, which is what the transport's limit counts.
        public static int Bytes(TemplateList list)
        {
            // Builds the full encoded text just to count it, so it costs as much as Encode.
            return Utf8.GetByteCount(Encode(list));
        }

        public static int TemplateBytes(RuleTemplate template)
        {
            // Counts one template element on its own, without the root element around it.
            return Utf8.GetByteCount(Write(w => WriteTemplate(w, template)));
        }

        // Every failure becomes a diagnostic: a bad synced file must never throw.
        public static TemplateListRead Decode(string text, TemplateListKind kind)
        {
            // Blank or whitespace-only text reads as an empty list of the requested kind, and
            // because it has a list it is writable.
            if (string.IsNullOrWhiteSpace(text))
                return TemplateListRead.Read(TemplateReadState.Empty, TemplateList.Empty(kind), "");
            var limit = TemplateLimits.ListBytes(kind);
            try
            {
                // text.Length is a cheap first bound: each UTF-16 unit takes at least one UTF-8
                // byte, so text over the limit in units is over it in bytes too. limit / 1024
                // rounds down in the message.
                if (text.Length > limit || Utf8.GetByteCount(text) > limit)
                    return Bad($"the list is over {limit / 1024} KiB");
            }
            catch (EncoderFallbackException e)
            {
                // The strict Utf8 encoder throws on a lone surrogate instead of counting a
                // replacement, so such text is Malformed.
                return Bad(e.Message);
            }

            XElement root;
            int version;
            try
            {
                // Parse enforces the same limit again, counted in characters.
                root = Parse(text, limit);
            }
            catch (Exception e) when (e is XmlException || e is ArgumentException || e is InvalidOperationException)
            {
                // Only these three exception types are turned into a Malformed result here.
                return Bad(e.Message);
            }

            // The root must carry the Root name and sit in no namespace.
            if (root.Name.LocalName != Root || root.Name.Namespace != XNamespace.None)
                return Bad("not a template list");
            // NumberStyles.None accepts digits only, so " 1" and "+1" fail, and a missing
            // attribute reads as null and fails too. Zero is refused as well.
            if (!int.TryParse((string)root.Attribute("schema"), NumberStyles.None, CultureInfo.InvariantCulture,
                out version) || version < 1)
                return Bad("no schema");
            if (version > Schema)
            {
                // Newer carries no list, so Read makes it not writable.
                return TemplateListRead.Read(TemplateReadState.Newer, null,
                    $"schema {version} is newer than this PRILERO version's {Schema}");
            }

            try
            {
                // Any attribute other than these three, or any attribute in a namespace, fails the
                // list.
                Only(root, new[] { "schema", "kind", "revision" });
                // A missing kind reads as null and fails like a wrong one, so a personal list
                // cannot be loaded as the server list.
                if ((string)root.Attribute("kind") != KindName(kind))
                    throw new InvalidDataException("the list is of another kind");
                var revision = Unsigned(root, "revision");
                var templates = new List<RuleTemplate>();
                // Between templates only whitespace text may appear. Comments and processing
                // instructions were already dropped by the reader, and anything else fails the
                // whole list.
                foreach (var node in root.Nodes())
                {
                    if (node is XElement element && element.Name.LocalName == Element
                        && element.Name.Namespace == XNamespace.None)
                    {
                        // One bad template fails the whole list; it is not skipped.
                        templates.Add(ReadTemplate(element));
                        continue;
                    }
                    if (node is XText textNode && string.IsNullOrWhiteSpace(textNode.Value))
                        continue;
                    throw new InvalidDataException("unknown content in the list");
                }
                // A root with no templates is still Valid, with an empty list.
                return TemplateListRead.Read(TemplateReadState.Valid, new TemplateList(kind, revision, templates), "");
            }
            catch (Exception e) when (e is InvalidDataException || e is ArgumentException
                || e is FormatException || e is OverflowException)
            {
                // ArgumentException covers the RuleTemplate constructor's checks; FormatException
                // and OverflowException cover the number parses.
                return Bad(e.Message);
            }
        }

        private static TemplateListRead Bad(string why)
        {
            return TemplateListRead.Read(TemplateReadState.Malformed, null, why);
        }

        // Our own XML reader with its protections on: no DTDs, no resolver, no
        // entity expansion, and a character budget that holds however the text
        // was sized.
        internal static XElement Parse(string text, int limit)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = limit,
                MaxCharactersFromEntities = 0,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = false,
                CloseInput = true
            };
            using var reader = XmlReader.Create(new StringReader(text), settings);
            var document = XDocument.Load(reader, LoadOptions.None);
            return document.Root ?? throw new InvalidDataException("empty document");
        }

        /// <summary>
        /// Runs body against a writer over a StringBuilder and returns the text, with no
        /// declaration, a two-space indent and \n line ends, so the output does not depend on the
        /// platform's newline.
        /// </summary>
        internal static string Write(Action<XmlWriter> body)
        {
            var builder = new StringBuilder();
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\n",
                Encoding = Utf8
            };
            // The writer is disposed before ToString so that its buffered output reaches the
            // builder.
            using (var writer = XmlWriter.Create(builder, settings))
                body(writer);
            return builder.ToString();
        }

        internal static void WriteTemplate(XmlWriter writer, RuleTemplate template)
        {
            // Attributes come in the order id, revision, name; by and priority are written only
            // when they differ from the defaults ReadTemplate assumes (empty and 0).
            writer.WriteStartElement(Element);
            writer.WriteAttributeString("id", template.Id);
            writer.WriteAttributeString("revision", template.Revision.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("name", template.Name);
            if (template.By.Length != 0)
                writer.WriteAttributeString("by", template.By);
            if (template.Priority != 0)
                writer.WriteAttributeString("priority", template.Priority.ToString(CultureInfo.InvariantCulture));
            // Children follow in groups: category, then always for includes, never for excludes,
            // then filter.
            foreach (var category in template.Categories)
                writer.WriteElementString("category", category);
            foreach (var id in template.Includes)
                writer.WriteElementString("always", id);
            foreach (var id in template.Excludes)
                writer.WriteElementString("never", id);
            foreach (var entry in template.Filters)
            {
                // Each filter key becomes one filter element, with its values as value children in
                // stored order.
                writer.WriteStartElement("filter");
                writer.WriteAttributeString("dimension", entry.Key);
                foreach (var value in entry.Value)
                    writer.WriteElementString("value", value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reverse of WriteTemplate and strict about shape: unknown or namespaced attributes and
        /// elements, and non-blank text, throw InvalidDataException. Child elements may come in any
        /// order or interleaved; each is appended to its own list.
        /// </summary>
        internal static RuleTemplate ReadTemplate(XElement element)
        {
            Only(element, new[] { "id", "revision", "name", "by", "priority" });
            var id = (string)element.Attribute("id") ?? throw new InvalidDataException("a template has no ID");
            var name = (string)element.Attribute("name") ?? throw new InvalidDataException("a template has no name");
            // "0" parses here, but the constructor then refuses it with an
            // ArgumentOutOfRangeException, which Decode catches as an ArgumentException.
            var revision = Unsigned(element, "revision");
            var by = (string)element.Attribute("by") ?? "";
            // AllowLeadingSign accepts "-5" or "+5" but no surrounding spaces, so " 5" is a
            // FormatException.
            var priority = element.Attribute("priority") is { } p
                ? int.Parse(p.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture)
                : 0;

            var categories = new List<string>();
            var includes = new List<string>();
            var excludes = new List<string>();
            var filters = new List<KeyValuePair<string, IEnumerable<string>>>();
            foreach (var node in element.Nodes())
            {
                if (node is XText text)
                {
                    if (string.IsNullOrWhiteSpace(text.Value))
                        continue;
                    throw new InvalidDataException("unknown content in a template");
                }
                if (!(node is XElement child) || child.Name.Namespace != XNamespace.None)
                    throw new InvalidDataException("unknown content in a template");
                switch (child.Name.LocalName)
                {
                    case "category":
                        categories.Add(Leaf(child));
                        break;
                    case "always":
                        includes.Add(Leaf(child));
                        break;
                    case "never":
                        excludes.Add(Leaf(child));
                        break;
                    case "filter":
                        Only(child, new[] { "dimension" });
                        var dimension = (string)child.Attribute("dimension")
                            ?? throw new InvalidDataException("a filter has no dimension");
                        var values = new List<string>();
                        foreach (var n in child.Nodes())
                        {
                            if (n is XText t)
                            {
                                if (string.IsNullOrWhiteSpace(t.Value))
                                    continue;
                                throw new InvalidDataException("unknown content in a filter");
                            }
                            // Comparing the full XName also refuses a value element that sits in a
                            // namespace.
                            if (!(n is XElement c) || c.Name != "value")
                                throw new InvalidDataException("unknown content in a filter");
                            values.Add(Leaf(c));
                        }
                        // Filters go to the constructor as pairs in document order.
                        filters.Add(new KeyValuePair<string, IEnumerable<string>>(dimension, values));
                        break;
                    default:
                        throw new InvalidDataException("unknown element " + child.Name.LocalName);
                }
            }
            // A filter element with no values still counts toward this total.
            if (categories.Count + includes.Count + excludes.Count + filters.Count == 0)
                throw new InvalidDataException("a template holds no rule");
            return new RuleTemplate(id, name, revision, by, categories, includes, excludes, filters, priority);
        }

        /// <summary>
        /// Text of an element that may hold only text: any attribute or child element throws. The
        /// text is returned as written, without trimming.
        /// </summary>
        private static string Leaf(XElement element)
        {
            if (element.HasAttributes || element.HasElements)
                throw new InvalidDataException("unknown content in " + element.Name.LocalName);
            return element.Value;
        }

        /// <summary>
        /// Throws on any attribute that is in a namespace or is not in names. A missing attribute
        /// passes, so callers check required ones themselves.
        /// </summary>
        internal static void Only(XElement element, params string[] names)
        {
            foreach (var attribute in element.Attributes())
            {
                if (attribute.Name.Namespace != XNamespace.None || Array.IndexOf(names, attribute.Name.LocalName) < 0)
                    throw new InvalidDataException("unknown attribute " + attribute.Name.LocalName);
            }
        }

        internal static ulong Unsigned(XElement element, string name)
        {
            // A missing attribute throws InvalidDataException. NumberStyles.None allows digits
            // only, so "-1" or " 7" give a FormatException and a value above ulong.MaxValue gives
            // an OverflowException.
            return ulong.Parse((string)element.Attribute(name) ?? throw new InvalidDataException("no " + name),
                NumberStyles.None, CultureInfo.InvariantCulture);
        }

        private static string KindName(TemplateListKind kind)
        {
            // Every kind other than Server is written and expected as "personal".
            return kind == TemplateListKind.Server ? "server" : "personal";
        }

        /// <summary>
        /// No byte-order mark, and invalid surrogates throw instead of being replaced when counting
        /// bytes.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    }
}
