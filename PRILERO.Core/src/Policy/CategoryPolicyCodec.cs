/*
 * Checks a policy XML string against a fixed grammar of elements and attributes, collects its
 * categories and assignments, then writes a canonical XML form and computes its SHA-256 hex
 * fingerprint. TryParse checks the root element. It then hands the shared XmlReader to
 * ReadCategories and ReadAssignments, and each helper leaves the reader just past the element it
 * consumed. Cross-references are checked only after the whole document is read. Sorting before
 * canonical output makes input order, whitespace and comments irrelevant to the fingerprint. Every
 * validation failure is thrown as an exception and caught at the top, which turns it into a false
 * return with a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace PRILERO.Core.Policy
{
    /// <summary>Versioned, bounded, DTD-free XML policy codec.</summary>
    public static class CategoryPolicyCodec
    {
        /// <summary>Managed policy distribution path.</summary>
        public const string FileName = "com.prisaro.prilero.categories.xml";
        /// <summary>Generic sync identifier.</summary>
        public const string SyncIdentifier = "category-policy-v1";
        /// <summary>PRILERO policy XML namespace.</summary>
        public const string Namespace = "urn:com.prisaro.prilero:categories";
        /// <summary>Maximum policy bytes.</summary>
        public const int MaxPayloadBytes = 256 * 1024;
        /// <summary>Maximum categories.</summary>
        public const int MaxCategories = 256;
        /// <summary>Maximum assignments.</summary>
        public const int MaxAssignments = 2048;
        /// <summary>PRILERO version that reads schema 2.</summary>
        public const string Schema2ReaderVersion = "1.2.0";

        /// <summary>Accepted policy with cleared managed state.</summary>
        public static string EmptyDocument => "<policy xmlns=\"" + Namespace + "\" schema=\"1\" revision=\"1\"><categories/><assignments/></policy>";

        /// <summary>Parses UTF-8 text.</summary>
        public static bool TryParse(string payload, out CategoryPolicy policy, out string diagnostic)
        {
            // Assigned up front so every failure path leaves policy null; diagnostic is assigned
            // in both the success and the catch branch.
            policy = null;
            try
            {
                Require(!string.IsNullOrWhiteSpace(payload), "Policy is empty.");
                // A UTF-8 byte count is never smaller than the UTF-16 length, so the cheap Length
                // test already rejects oversized text before any bytes are counted.
                Require(payload.Length <= MaxPayloadBytes && Encoding.UTF8.GetByteCount(payload) <= MaxPayloadBytes, "Policy exceeds 262144 UTF-8 bytes.");
                using var input = new StringReader(payload);
                // DTDs are prohibited and there is no resolver, so no external entities load.
                // Because comments and processing instructions are skipped, they never reach
                // NextChild's text check. MaxCharactersInDocument makes the reader itself stop on
                // oversize input.
                using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxPayloadBytes, IgnoreComments = true, IgnoreProcessingInstructions = true });
                // Skips any XML declaration and leading whitespace so the reader rests on the root
                // element.
                reader.MoveToContent();
                Require(reader.NodeType == XmlNodeType.Element && reader.LocalName == "policy" && reader.NamespaceURI == Namespace, "Expected the PRILERO policy namespace/root.");
                // Namespace declarations are skipped inside CheckAttributes, so only schema and
                // revision are refused if unexpected here.
                CheckAttributes(reader, Attributes.Schema | Attributes.Revision);
                var schemaText = reader.GetAttribute("schema");
                // The declared schema is only range-checked; the policy's own schema is recomputed
                // from its content further down.
                Require(schemaText == "1" || schemaText == "2", "Unsupported policy schema; expected 1 or 2. Update compatible PRILERO clients before applying it.");
                // NumberStyles.None refuses signs, spaces and separators, so "+5" and " 5" fail. A
                // missing attribute yields null, which also fails, and "0" fails the positivity
                // test.
                Require(long.TryParse(reader.GetAttribute("revision"), NumberStyles.None, CultureInfo.InvariantCulture, out var revision) && revision > 0, "revision must be a positive 64-bit integer.");
                var categories = new List<CategoryDefinition>();
                var assignments = new List<CategoryAssignment>();
                var categoryIds = new HashSet<string>(StringComparer.Ordinal);
                var selectors = new HashSet<string>(StringComparer.Ordinal);
                // Depth and emptiness must be captured before Read moves off the root. An empty
                // <policy/> has no end tag, so the loop is skipped and the categories check below
                // reports it.
                var depth = reader.Depth;
                var empty = reader.IsEmptyElement;
                reader.Read();
                var sawCategories = false;
                var sawAssignments = false;
                // NextChild consumes </policy> and returns false, ending the loop.
                while (!empty && NextChild(reader, depth, "policy"))
                {
                    if (reader.NamespaceURI != Namespace) throw new InvalidDataException("Unknown element in policy.");
                    if (reader.LocalName == "categories")
                    {
                        // A second categories element fails here; a missing one fails after the
                        // loop.
                        Require(!sawCategories, "Expected exactly one categories element.");
                        sawCategories = true;
                        ReadCategories(reader, categories, categoryIds);
                    }
                    else if (reader.LocalName == "assignments")
                    {
                        Require(!sawAssignments, "Expected exactly one assignments element.");
                        sawAssignments = true;
                        ReadAssignments(reader, assignments, selectors);
                    }
                    else throw new InvalidDataException("Unknown element in policy.");
                }
                Require(sawCategories, "Expected exactly one categories element.");
                Require(sawAssignments, "Expected exactly one assignments element.");
                // After the root only whitespace may remain before end of input.
                while (reader.ReadState == ReadState.Interactive)
                {
                    Require(IsWhitespace(reader), "Unexpected content after policy.");
                    reader.Read();
                }
                // Every membership must name a defined category.
                foreach (var assignment in assignments)
                {
                    // Done after the whole document is read because the loop accepts categories
                    // and assignments in either order. Both kept and removed categories must be
                    // defined.
                    foreach (var category in assignment.Memberships)
                        if (!categoryIds.Contains(category))
                            throw new InvalidDataException($"Unknown membership category '{category}'; define it in categories.");
                    foreach (var category in assignment.Removals)
                        if (!categoryIds.Contains(category))
                            throw new InvalidDataException($"Unknown membership category '{category}'; define it in categories.");
                }
                // Schema has presence semantics: files with no add/remove lines are schema 1 exactly.
                var schema = assignments.TrueForAll(x => x.Replaces) ? 1 : 2;
                // Copied into arrays so they can be sorted and then handed out as read-only
                // wrappers.
                var sortedCategories = categories.ToArray();
                var sortedAssignments = assignments.ToArray();
                // IDs are unique, so this ordinal order is total and canonical output does not
                // depend on file order.
                Array.Sort(sortedCategories, (left, right) => string.CompareOrdinal(left.Id, right.Id));
                // Match plus selector is unique per assignment, so this comparison never ties.
                Array.Sort(sortedAssignments, CompareAssignments);
                // The input length is passed only as the StringBuilder's starting capacity.
                var canonical = Canonical(schema, revision, sortedCategories, sortedAssignments, payload.Length);
                // The writer's escaping and attribute layout can make the canonical text longer
                // than the input, so the limit is checked again on the result.
                var encoded = Encoding.UTF8.GetByteCount(canonical);
                Require(encoded <= MaxPayloadBytes, $"Policy's canonical form is {encoded} UTF-8 bytes (the file is "
                    + $"{Encoding.UTF8.GetByteCount(payload)}), over the {MaxPayloadBytes}-byte limit every peer accepts. Shorten the file.");
                using var hash = SHA256.Create();
                // The hash covers the canonical text only, so two files that differ only in layout
                // or order share one fingerprint.
                var digest = hash.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                // Two lowercase hex digits per byte: 32 digest bytes give 64 characters. For
                // example, 0xA7 gives 'a' from the high nibble 10 and '7' from the low nibble.
                var fingerprint = new char[digest.Length * 2];
                for (var i = 0; i < digest.Length; i++)
                {
                    fingerprint[i * 2] = "0123456789abcdef"[digest[i] >> 4];
                    fingerprint[i * 2 + 1] = "0123456789abcdef"[digest[i] & 15];
                }
                // PolicyLifecycle compares these fingerprints and revisions when deciding whether
                // to accept a reload.
                policy = new CategoryPolicy(schema, revision, Array.AsReadOnly(sortedCategories), Array.AsReadOnly(sortedAssignments), canonical, new string(fingerprint));
                diagnostic = "";
                return true;
            }
            catch (Exception error) when (error is XmlException or ArgumentException or InvalidDataException)
            {
                // Only these three exception types become a diagnostic; any other exception
                // propagates to the caller.
                diagnostic = error.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads each category child until &lt;/categories&gt;, adding every ID to the shared set
        /// that TryParse later uses for membership checks.
        /// </summary>
        private static void ReadCategories(XmlReader reader, ICollection<CategoryDefinition> categories, ISet<string> ids)
        {
            CheckAttributes(reader);
            var depth = reader.Depth;
            var empty = reader.IsEmptyElement;
            reader.Read();
            while (!empty && NextChild(reader, depth, "categories"))
            {
                Require(reader.LocalName == "category" && reader.NamespaceURI == Namespace, "Unknown element in categories.");
                // Counted before adding, so the 257th category fails.
                Require(categories.Count < MaxCategories, "At most 256 categories are supported.");
                CheckAttributes(reader, Attributes.Id | Attributes.DisplayName);
                var id = Required(reader, "id");
                Require(ValidId(id), "Category IDs must contain 1–64 lowercase ASCII letters, digits, dots, underscores, or hyphens.");
                // HashSet.Add returns false for an ID already seen.
                if (!ids.Add(id)) throw new InvalidDataException("Duplicate category ID '" + id + "'.");
                var name = Required(reader, "displayName");
                Require(ValidDisplayName(name), "displayName must be 1–128 characters without controls.");
                // A category may contain only whitespace; ReadLeaf throws on any child element and
                // consumes the end tag.
                ReadLeaf(reader, "category");
                categories.Add(new CategoryDefinition(id, name));
            }
        }

        /// <summary>
        /// Reads each assignment with its member, add or remove lines, applying the per-assignment
        /// rules before it is stored.
        /// </summary>
        private static void ReadAssignments(XmlReader reader, ICollection<CategoryAssignment> assignments, ISet<string> selectors)
        {
            CheckAttributes(reader);
            var depth = reader.Depth;
            var empty = reader.IsEmptyElement;
            reader.Read();
            while (!empty && NextChild(reader, depth, "assignments"))
            {
                Require(reader.LocalName == "assignment" && reader.NamespaceURI == Namespace, "Unknown element in assignments.");
                Require(assignments.Count < MaxAssignments, "At most 2048 assignments are supported.");
                CheckAttributes(reader, Attributes.Match | Attributes.Selector | Attributes.Primary);
                var match = Required(reader, "match");
                var selector = Required(reader, "selector");
                // Selector shape must agree with match: exact "Tree*" and glob "Tree" are both
                // refused.
                Require(match == "exact" || match == "glob", "match must be exact or glob.");
                Require(ValidSelector(selector, out var wildcard), "selector must be a bounded ASCII prefab name/pattern.");
                Require(match != "exact" || !wildcard, "Exact selectors cannot contain wildcards.");
                Require(match != "glob" || wildcard, "Glob selectors must contain * or ?.");
                // The key joins match and selector, so a repeated selector of the same match kind
                // is refused.
                Require(selectors.Add(match + ":" + selector), "Duplicate " + match + " selector '" + selector + "'.");
                // Optional, so a missing attribute gives null; it is checked against the
                // memberships once all lines are read.
                var primary = reader.GetAttribute("primary");
                var memberships = new HashSet<string>(StringComparer.Ordinal);
                var removals = new HashSet<string>(StringComparer.Ordinal);
                // replaces marks member lines, and adds marks add or remove lines; the two flags
                // stay set once raised.
                var replaces = false;
                var adds = false;
                var childDepth = reader.Depth;
                var childEmpty = reader.IsEmptyElement;
                reader.Read();
                while (!childEmpty && NextChild(reader, childDepth, "assignment"))
                {
                    var name = reader.LocalName;
                    Require((name == "member" || name == "add" || name == "remove") && reader.NamespaceURI == Namespace, "Unknown element in assignment.");
                    if (name == "member") replaces = true; else adds = true;
                    Require(!(replaces && adds), "Assignment for '" + selector + "' mixes member lines with add or remove lines; use one kind.");
                    CheckAttributes(reader, Attributes.Category);
                    var category = Required(reader, "category");
                    // A category may appear once per assignment across both sets, so adding x and
                    // then removing x is refused.
                    if (memberships.Contains(category) || removals.Contains(category))
                        throw new InvalidDataException(adds
                            ? "Category '" + category + "' appears twice in the assignment for '" + selector + "'."
                            : "Duplicate membership '" + category + "'.");
                    (name == "remove" ? removals : memberships).Add(category);
                    ReadLeaf(reader, name);
                }
                // Guards against an assignment with no lines, which would otherwise pass with both
                // sets empty.
                Require(memberships.Count + removals.Count > 0, "Each assignment needs at least one membership.");
                // Because primary must be in memberships, a primary naming a remove line fails.
                // Its definition is covered by the later membership check in TryParse.
                Require(primary == null || memberships.Contains(primary), replaces
                    ? "primary must be one of the assignment's memberships."
                    : "primary on the assignment for '" + selector + "' must be one of its add lines.");
                assignments.Add(new CategoryAssignment(match, selector, replaces, Sorted(memberships), Sorted(removals), primary));
            }
        }

        /// <summary>
        /// Copies a set into an ordinally sorted array so line order is fixed in canonical output.
        /// </summary>
        private static IReadOnlyList<string> Sorted(ICollection<string> values)
        {
            var result = new string[values.Count];
            values.CopyTo(result, 0);
            Array.Sort(result, StringComparer.Ordinal);
            return Array.AsReadOnly(result);
        }

        /// <summary>
        /// Emits one fixed layout: no declaration or indentation, attributes in a set order, and
        /// primary only when present. The arrays must already be sorted for the output to be
        /// canonical.
        /// </summary>
        private static string Canonical(int schema, long revision, CategoryDefinition[] categories, CategoryAssignment[] assignments, int capacity)
        {
            var output = new StringBuilder(capacity);
            using (var writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false }))
            {
                writer.WriteStartElement("policy", Namespace);
                writer.WriteAttributeString("schema", schema.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("revision", revision.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("xmlns", Namespace);
                writer.WriteStartElement("categories", Namespace);
                foreach (var category in categories)
                {
                    writer.WriteStartElement("category", Namespace);
                    writer.WriteAttributeString("id", category.Id);
                    writer.WriteAttributeString("displayName", category.DisplayName);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteStartElement("assignments", Namespace);
                foreach (var assignment in assignments)
                {
                    writer.WriteStartElement("assignment", Namespace);
                    writer.WriteAttributeString("match", assignment.Match);
                    writer.WriteAttributeString("selector", assignment.Selector);
                    if (assignment.Primary != null) writer.WriteAttributeString("primary", assignment.Primary);
                    // Remove lines come first and add lines after; each group follows the already
                    // sorted order.
                    foreach (var category in assignment.Removals) Line(writer, "remove", category);
                    foreach (var category in assignment.Memberships) Line(writer, assignment.Replaces ? "member" : "add", category);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return output.ToString();
        }

        private static void Line(XmlWriter writer, string name, string category)
        {
            writer.WriteStartElement(name, Namespace);
            writer.WriteAttributeString("category", category);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Orders by match first, so every exact assignment precedes every glob one, then by
        /// selector.
        /// </summary>
        private static int CompareAssignments(CategoryAssignment left, CategoryAssignment right)
        {
            var match = string.CompareOrdinal(left.Match, right.Match);
            return match != 0 ? match : string.CompareOrdinal(left.Selector, right.Selector);
        }

        /// <summary>
        /// Bit flags so each element can pass the combined set of attributes it permits to
        /// CheckAttributes.
        /// </summary>
        [Flags] private enum Attributes { Schema = 1, Revision = 2, Id = 4, DisplayName = 8, Match = 16, Selector = 32, Primary = 64, Category = 128 }
        private static bool ValidId(string value)
        {
            // Empty and whitespace values are already refused by Required, so only the upper bound
            // of 64 is checked here.
            if (value.Length > 64) return false;
            foreach (var character in value)
                if (!(character >= 'a' && character <= 'z' || character >= '0' && character <= '9' || character is '.' or '_' or '-')) return false;
            return true;
        }

        private static bool ValidDisplayName(string value)
        {
            // Required has already refused empty or blank names; inner and edge spaces are
            // allowed.
            if (value.Length > 128) return false;
            foreach (var character in value)
                if (char.IsControl(character)) return false;
            return true;
        }

        /// <summary>
        /// Allows printable ASCII 33–126 minus the listed characters, so spaces fail; wildcard
        /// records any * or ?.
        /// </summary>
        private static bool ValidSelector(string value, out bool wildcard)
        {
            wildcard = false;
            if (value.Length > 128) return false;
            foreach (var character in value)
            {
                if (character < 33 || character > 126 || character is '/' or '\\' or '[' or ']' or '<' or '>' or '"' or '&' or '\'') return false;
                if (character == '*' || character == '?') wildcard = true;
            }
            return true;
        }

        private static string Required(XmlReader reader, string name)
        {
            var value = reader.GetAttribute(name);
            // Missing, empty and whitespace-only values all fail, and the message names the
            // element.
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException(reader.LocalName + " requires " + name + ".");
            return value;
        }

        /// <summary>
        /// Throws on any attribute outside allowed; the default of 0 means the element may carry
        /// none.
        /// </summary>
        private static void CheckAttributes(XmlReader reader, Attributes allowed = 0)
        {
            var element = reader.LocalName;
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    // Namespace declarations are skipped, so xmlns and prefix bindings never count
                    // as unknown attributes.
                    if (reader.NamespaceURI == "http://www.w3.org/2000/xmlns/") continue;
                    Attributes attribute = reader.LocalName switch
                    {
                        "schema" => Attributes.Schema,
                        "revision" => Attributes.Revision,
                        "id" => Attributes.Id,
                        "displayName" => Attributes.DisplayName,
                        "match" => Attributes.Match,
                        "selector" => Attributes.Selector,
                        "primary" => Attributes.Primary,
                        "category" => Attributes.Category,
                        _ => 0
                    };
                    // Prefixed attributes, unlisted names and listed names not allowed on this
                    // element are all refused.
                    if (reader.NamespaceURI.Length != 0 || attribute == 0 || (allowed & attribute) == 0)
                        throw new InvalidDataException("Unknown attribute on " + element + ".");
                } while (reader.MoveToNextAttribute());
                // Returns from the attributes to the element so later Depth, IsEmptyElement and
                // GetAttribute calls see the element.
                reader.MoveToElement();
            }
        }

        /// <summary>
        /// Skips whitespace and stops on the next child element (true). It consumes the parent's
        /// end tag (false), throws on any other text, and throws if input ends first.
        /// </summary>
        private static bool NextChild(XmlReader reader, int parentDepth, string parent)
        {
            while (reader.ReadState == ReadState.Interactive)
            {
                if (reader.NodeType == XmlNodeType.Element) return true;
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == parentDepth) { reader.Read(); return false; }
                if (!IsWhitespace(reader)) throw new InvalidDataException("Unexpected text in " + parent + ".");
                reader.Read();
            }
            throw new InvalidDataException("Incomplete " + parent + " element.");
        }
        /// <summary>
        /// Whitespace-only text or CDATA counts as whitespace, so &lt;![CDATA[ ]]&gt; between
        /// elements is accepted.
        /// </summary>
        private static bool IsWhitespace(XmlReader reader)
            => reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
                && string.IsNullOrWhiteSpace(reader.Value);

        /// <summary>
        /// Accepts only an empty element or one whose body is whitespace, and leaves the reader
        /// past its end tag.
        /// </summary>
        private static void ReadLeaf(XmlReader reader, string name)
        {
            var depth = reader.Depth;
            var empty = reader.IsEmptyElement;
            reader.Read();
            if (!empty && NextChild(reader, depth, name)) throw new InvalidDataException("Unknown element in " + name + ".");
        }

        /// <summary>
        /// Every validation failure uses InvalidDataException, which TryParse catches and turns
        /// into a diagnostic.
        /// </summary>
        private static void Require(bool valid, string message) { if (!valid) throw new InvalidDataException(message); }
    }
}
