/*
 * Parses category policy XML into an immutable policy and accepts only a tightly bounded shape:
 * one namespaced policy root with schema 1 and a positive revision, exactly one categories element
 * and one assignments element, and only whitelisted attributes. The private readers walk the
 * XmlReader forward. Each one consumes its element up to and past its end tag through NextChild or
 * ReadLeaf, so the caller resumes on the next sibling. After membership IDs are cross-checked,
 * categories and assignments are sorted and rewritten by Canonical, and the SHA-256 of that text
 * becomes the fingerprint. Each failed check throws, and TryParse turns the exception into false
 * plus a diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace PRILERO.Core.Policy;

public static class CategoryPolicyCodec
{
    public const string FileName = "com.prisaro.prilero.categories.xml";
    public const string SyncIdentifier = "category-policy-v1";
    public const string Namespace = "urn:com.prisaro.prilero:categories";
    /// <summary>
    /// Serves as both a character limit and a UTF-8 byte limit, applied to the input and again to
    /// the canonical output.
    /// </summary>
    public const int MaxPayloadBytes = 262_144;
    public const int MaxCategories = 256;
    public const int MaxAssignments = 2048;

    /// <summary>
    /// Minimal policy that TryParse accepts: revision 1, no categories and no assignments.
    /// </summary>
    public static string EmptyDocument =>
        "<policy xmlns=\"urn:com.prisaro.prilero:categories\" schema=\"1\" revision=\"1\"><categories/><assignments/></policy>";

    /// <summary>
    /// On success, policy holds the sorted, canonicalized result and diagnostic is empty. On
    /// failure, policy stays null and diagnostic carries the message of the first check that
    /// failed.
    /// </summary>
    public static bool TryParse(string payload, out CategoryPolicy? policy, out string diagnostic)
    {
        policy = null;
        try
        {
            Require(!string.IsNullOrWhiteSpace(payload), "Policy is empty.");
            // Length is checked first because each UTF-16 char encodes to at least one UTF-8 byte,
            // so an over-long string fails without counting bytes. For example, 200,000 characters
            // of two-byte text pass the length check but fail at 400,000 bytes.
            Require(payload.Length <= MaxPayloadBytes && Encoding.UTF8.GetByteCount(payload) <= MaxPayloadBytes,
                "Policy exceeds 262144 UTF-8 bytes.");
            using var text = new StringReader(payload);
            // DTDs are refused and no resolver is set, so DTD-driven entities are never processed.
            // Comments and processing instructions are skipped and never reach the whitespace
            // checks.
            using var reader = XmlReader.Create(text, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxPayloadBytes,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            });
            // MoveToContent skips any declaration and leading whitespace, so the checks that
            // follow see the root element.
            reader.MoveToContent();
            Require(reader.NodeType == XmlNodeType.Element && reader.LocalName == "policy" &&
                    reader.NamespaceURI == Namespace, "Expected the PRILERO policy namespace/root.");
            // Namespace declarations are ignored by CheckAttributes; any other root attribute
            // besides schema and revision is refused.
            CheckAttributes(reader, Attributes.Schema | Attributes.Revision);
            Require(reader.GetAttribute("schema") == "1",
                "Unsupported policy schema; expected 1. Update compatible PRILERO clients before applying it.");
            // NumberStyles.None admits digits only, so "+5", " 5" and "5.0" fail, as does a value
            // beyond long.MaxValue; 0 fails the positivity check.
            Require(long.TryParse(reader.GetAttribute("revision"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long revision) && revision > 0,
                "revision must be a positive 64-bit integer.");
            var categories = new List<CategoryDefinition>();
            var assignments = new List<CategoryAssignment>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var selectors = new HashSet<string>(StringComparer.Ordinal);
            // Depth and emptiness must be captured before Read moves off the root. A self-closing
            // root skips the loop and then fails the categories check.
            int rootDepth = reader.Depth;
            bool rootEmpty = reader.IsEmptyElement;
            reader.Read();
            bool seenCategories = false;
            bool seenAssignments = false;
            // The two sections may appear in either order, which is why membership IDs are only
            // checked after both have been read.
            while (!rootEmpty && NextChild(reader, rootDepth, "policy"))
            {
                Require(reader.NamespaceURI == Namespace, "Unknown element in policy.");
                if (reader.LocalName == "categories")
                {
                    Require(!seenCategories, "Expected exactly one categories element.");
                    seenCategories = true;
                    ReadCategories(reader, categories, ids);
                }
                else if (reader.LocalName == "assignments")
                {
                    Require(!seenAssignments, "Expected exactly one assignments element.");
                    seenAssignments = true;
                    ReadAssignments(reader, assignments, selectors);
                }
                else throw new InvalidDataException("Unknown element in policy.");
            }
            Require(seenCategories, "Expected exactly one categories element.");
            Require(seenAssignments, "Expected exactly one assignments element.");
            // NextChild has already consumed the root's end tag; anything left after it except
            // whitespace is rejected.
            while (reader.ReadState == ReadState.Interactive)
            {
                Require(IsWhitespace(reader), "Unexpected content after policy.");
                reader.Read();
            }
            // Membership names are compared ordinally with defined IDs, so a member "Tools" never
            // matches, since IDs are lowercase only.
            foreach (var assignment in assignments)
                foreach (var membership in assignment.Memberships)
                    if (!ids.Contains(membership))
                        throw new InvalidDataException($"Unknown membership category '{membership}'; define it in categories.");
            var sortedCategories = categories.ToArray();
            var sortedAssignments = assignments.ToArray();
            // Sorting makes the canonical text independent of input order. Assignment keys are
            // unique, so CompareAssignments never ties.
            Array.Sort(sortedCategories, (left, right) => string.CompareOrdinal(left.Id, right.Id));
            Array.Sort(sortedAssignments, CompareAssignments);
            // The input length is passed only as a StringBuilder capacity hint.
            string canonical = Canonical(revision, sortedCategories, sortedAssignments, payload.Length);
            int canonicalBytes = Encoding.UTF8.GetByteCount(canonical);
            // Rewriting can change the size relative to the input, so the canonical form is
            // checked against the same limit separately.
            Require(canonicalBytes <= MaxPayloadBytes, $"Policy's canonical form is {canonicalBytes} UTF-8 bytes (the file is " +
                $"{Encoding.UTF8.GetByteCount(payload)}), over the {MaxPayloadBytes}-byte limit every peer accepts. Shorten the file.");
            using var fingerprintHash = SHA256.Create();
            // The hash covers the canonical text. Payloads that differ only in whitespace,
            // attribute order, element order or membership order therefore share one fingerprint,
            // while any change of revision alters it.
            byte[] hash = fingerprintHash.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            var hex = new char[hash.Length * 2];
            // Each byte becomes two lowercase hex digits, high nibble first; for example 0x3C
            // gives '3' then 'c', and the 32-byte hash gives 64 characters.
            for (int index = 0; index < hash.Length; index++)
            {
                hex[index * 2] = "0123456789abcdef"[hash[index] >> 4];
                hex[index * 2 + 1] = "0123456789abcdef"[hash[index] & 15];
            }
            policy = new CategoryPolicy(revision, Array.AsReadOnly(sortedCategories), Array.AsReadOnly(sortedAssignments),
                canonical, new string(hex));
            diagnostic = "";
            return true;
        }
        catch (Exception exception) when (exception is XmlException or ArgumentException or InvalidDataException)
        {
            diagnostic = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads category children until the categories end tag, enforcing the 256 cap, the ID syntax,
    /// unique IDs and a control-free display name. The categories element itself may carry no
    /// attributes.
    /// </summary>
    static void ReadCategories(XmlReader reader, List<CategoryDefinition> categories, HashSet<string> ids)
    {
        CheckAttributes(reader, default);
        int depth = reader.Depth;
        bool empty = reader.IsEmptyElement;
        reader.Read();
        while (!empty && NextChild(reader, depth, "categories"))
        {
            Require(reader.LocalName == "category" && reader.NamespaceURI == Namespace, "Unknown element in categories.");
            // The count is checked before adding, so 256 categories pass and the 257th fails.
            Require(categories.Count < MaxCategories, "At most 256 categories are supported.");
            CheckAttributes(reader, Attributes.Id | Attributes.DisplayName);
            string id = Required(reader, "id");
            // ValidId accepts an empty string, but Required has already refused a missing or blank
            // id, so the effective length range is 1 to 64.
            Require(ValidId(id), "Category IDs must contain 1–64 lowercase ASCII letters, digits, dots, underscores, or hyphens.");
            if (!ids.Add(id)) throw new InvalidDataException($"Duplicate category ID '{id}'.");
            string displayName = Required(reader, "displayName");
            Require(ValidDisplayName(displayName), "displayName must be 1–128 characters without controls.");
            // A category must be self-closing or contain only whitespace; ReadLeaf also consumes
            // its end tag.
            ReadLeaf(reader, "category");
            categories.Add(new CategoryDefinition(id, displayName));
        }
    }

    /// <summary>
    /// Reads each assignment with its match kind, selector, optional primary and member children.
    /// Memberships are checked here only for duplicates and non-emptiness; TryParse validates their
    /// IDs once all categories are known.
    /// </summary>
    static void ReadAssignments(XmlReader reader, List<CategoryAssignment> assignments, HashSet<string> selectors)
    {
        CheckAttributes(reader, default);
        int depth = reader.Depth;
        bool empty = reader.IsEmptyElement;
        reader.Read();
        while (!empty && NextChild(reader, depth, "assignments"))
        {
            Require(reader.LocalName == "assignment" && reader.NamespaceURI == Namespace, "Unknown element in assignments.");
            Require(assignments.Count < MaxAssignments, "At most 2048 assignments are supported.");
            CheckAttributes(reader, Attributes.Match | Attributes.Selector | Attributes.Primary);
            string match = Required(reader, "match");
            string selector = Required(reader, "selector");
            Require(match is "exact" or "glob", "match must be exact or glob.");
            Require(ValidSelector(selector, out bool wildcard), "selector must be a bounded ASCII prefab name/pattern.");
            // Wildcards and match kind must agree: "exact" with "tool*" fails, and "glob" with
            // "tool" fails because a glob needs * or ?.
            Require(match != "exact" || !wildcard, "Exact selectors cannot contain wildcards.");
            Require(match != "glob" || wildcard, "Glob selectors must contain * or ?.");
            // Because of the wildcard rules above, a selector can never be both exact and glob, so
            // a duplicate key means the same pair twice.
            if (!selectors.Add(match + ":" + selector)) throw new InvalidDataException($"Duplicate {match} selector '{selector}'.");
            // primary is optional. When present it must equal one of the members, so an empty
            // primary always fails, since members are never blank.
            string? primary = reader.GetAttribute("primary");
            var memberships = new HashSet<string>(StringComparer.Ordinal);
            int assignmentDepth = reader.Depth;
            bool assignmentEmpty = reader.IsEmptyElement;
            reader.Read();
            while (!assignmentEmpty && NextChild(reader, assignmentDepth, "assignment"))
            {
                Require(reader.LocalName == "member" && reader.NamespaceURI == Namespace, "Unknown element in assignment.");
                CheckAttributes(reader, Attributes.Category);
                string membership = Required(reader, "category");
                if (!memberships.Add(membership)) throw new InvalidDataException($"Duplicate membership '{membership}'.");
                ReadLeaf(reader, "member");
            }
            Require(memberships.Count > 0, "Each assignment needs at least one membership.");
            Require(primary is null || memberships.Contains(primary), "primary must be one of the assignment's memberships.");
            // Members are sorted ordinally so that the canonical output and the fingerprint do not
            // depend on their order in the file.
            var member = new string[memberships.Count];
            memberships.CopyTo(member);
            Array.Sort(member, StringComparer.Ordinal);
            assignments.Add(new CategoryAssignment(match, selector, Array.AsReadOnly(member), primary));
        }
    }

    /// <summary>
    /// Writes the sorted model back as compact XML with no declaration and no indentation, using a
    /// fixed attribute order and the default namespace. primary is written only when it is present.
    /// </summary>
    static string Canonical(long revision, CategoryDefinition[] categories, CategoryAssignment[] assignments, int capacity)
    {
        var builder = new StringBuilder(capacity);
        var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false };
        using (var writer = XmlWriter.Create(builder, settings))
        {
            writer.WriteStartElement("policy", Namespace);
            writer.WriteAttributeString("schema", "1");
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
                if (assignment.Primary is not null) writer.WriteAttributeString("primary", assignment.Primary);
                foreach (var membership in assignment.Memberships)
                {
                    writer.WriteStartElement("member", Namespace);
                    writer.WriteAttributeString("category", membership);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        return builder.ToString();
    }

    /// <summary>
    /// Orders by match kind first, then by selector, both ordinally; "exact" sorts before "glob",
    /// so every exact assignment precedes every glob.
    /// </summary>
    static int CompareAssignments(CategoryAssignment left, CategoryAssignment right)
    {
        int match = string.CompareOrdinal(left.Match, right.Match);
        return match == 0 ? string.CompareOrdinal(left.Selector, right.Selector) : match;
    }

    /// <summary>
    /// Allows only lowercase ASCII letters, digits, underscore, hyphen and dot, up to 64
    /// characters; uppercase or non-ASCII letters fail.
    /// </summary>
    static bool ValidId(string value)
    {
        if (value.Length > 64) return false;
        foreach (char character in value)
            if (!(character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.')) return false;
        return true;
    }

    /// <summary>
    /// Limits length to 128 UTF-16 units and rejects any control character, such as tab or newline;
    /// other Unicode is allowed.
    /// </summary>
    static bool ValidDisplayName(string value)
    {
        if (value.Length > 128) return false;
        foreach (char character in value) if (char.IsControl(character)) return false;
        return true;
    }

    /// <summary>
    /// Accepts up to 128 printable ASCII characters from '!' to '~', so spaces are refused. It also
    /// excludes quotes, ampersand, slash, angle and square brackets and backslash. wildcard reports
    /// whether * or ? occurs.
    /// </summary>
    static bool ValidSelector(string value, out bool wildcard)
    {
        wildcard = false;
        if (value.Length > 128) return false;
        foreach (char character in value)
        {
            if (character is < '!' or > '~' or '"' or '&' or '\'' or '/' or '<' or '>' or '[' or '\\' or ']') return false;
            if (character is '*' or '?') wildcard = true;
        }
        return true;
    }

    /// <summary>
    /// Treats a missing attribute and an empty or whitespace-only value alike, and names the
    /// current element in the message.
    /// </summary>
    static string Required(XmlReader reader, string name)
    {
        string? value = reader.GetAttribute(name);
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException($"{reader.LocalName} requires {name}.");
        return value;
    }

    /// <summary>
    /// Each attribute name has its own bit, so callers pass the allowed set as a mask. Unknown
    /// names map to 0 and never match.
    /// </summary>
    [Flags] enum Attributes { Schema = 1, Revision = 2, Id = 4, DisplayName = 8, Match = 16, Selector = 32, Primary = 64, Category = 128 }

    /// <summary>
    /// Walks every attribute of the current element and skips namespace declarations. A prefixed
    /// attribute, an unknown name or one outside allowed throws. With allowed set to default, any
    /// attribute other than a declaration is refused.
    /// </summary>
    static void CheckAttributes(XmlReader reader, Attributes allowed)
    {
        string owner = reader.LocalName;
        if (reader.MoveToFirstAttribute())
        {
            do
            {
                if (reader.NamespaceURI == "http://www.w3.org/2000/xmlns/") continue;
                Attributes attribute = reader.LocalName switch
                {
                    "schema" => Attributes.Schema, "revision" => Attributes.Revision, "id" => Attributes.Id,
                    "displayName" => Attributes.DisplayName, "match" => Attributes.Match, "selector" => Attributes.Selector,
                    "primary" => Attributes.Primary, "category" => Attributes.Category, _ => default
                };
                if (reader.NamespaceURI.Length != 0 || attribute == 0 || (allowed & attribute) == 0)
                    throw new InvalidDataException($"Unknown attribute on {owner}.");
            }
            while (reader.MoveToNextAttribute());
            // Returns the reader to the element, because callers next read Depth, IsEmptyElement
            // and attributes, which differ while the reader is positioned on an attribute.
            reader.MoveToElement();
        }
    }

    /// <summary>
    /// Advances to the next child element of the parent at parentDepth and returns true while
    /// positioned on it. On the parent's end tag it reads past it and returns false. Non-blank text
    /// throws, as does running out of input first. Each child must be fully consumed before the
    /// next call, or a nested element would be returned as if it were a child.
    /// </summary>
    static bool NextChild(XmlReader reader, int parentDepth, string parent)
    {
        while (reader.ReadState == ReadState.Interactive)
        {
            if (reader.NodeType == XmlNodeType.Element) return true;
            if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == parentDepth)
            {
                reader.Read();
                return false;
            }
            if (!IsWhitespace(reader)) throw new InvalidDataException($"Unexpected text in {parent}.");
            reader.Read();
        }
        throw new InvalidDataException($"Incomplete {parent} element.");
    }

    /// <summary>
    /// Only text-like nodes whose value is entirely whitespace count; the &amp;&amp; applies to the
    /// whole node-type pattern.
    /// </summary>
    static bool IsWhitespace(XmlReader reader) => reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA
                                                           or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
                                                           && string.IsNullOrWhiteSpace(reader.Value);

    /// <summary>
    /// Consumes an element that may hold no child elements and leaves the reader after its end tag;
    /// a self-closing element needs only the single Read.
    /// </summary>
    static void ReadLeaf(XmlReader reader, string name)
    {
        int depth = reader.Depth;
        bool empty = reader.IsEmptyElement;
        reader.Read();
        if (!empty && NextChild(reader, depth, name)) throw new InvalidDataException($"Unknown element in {name}.");
    }

    /// <summary>
    /// Throws InvalidDataException, which TryParse catches and turns into the diagnostic.
    /// </summary>
    static void Require(bool valid, string message)
    {
        if (!valid) throw new InvalidDataException(message);
    }
}
