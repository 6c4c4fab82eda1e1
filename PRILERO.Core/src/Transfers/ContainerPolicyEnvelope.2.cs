/*
 * Packs a chest-rules policy into a small JSON envelope and reads it back, and applies edits to
 * that policy as a compare-and-swap that raises its revision. Serialize builds the JSON through
 * the XML-to-JSON mapping of JsonReaderWriterFactory, with a schema number, a decimal revision
 * string and the rules text from ChestRuleCodec. Read checks the JSON with a hand-written grammar
 * first and then loads it under tight reader quotas. It requires the exact field set and parses
 * the rules against a taxonomy. TryEdit reads the current payload and keeps every rule alternative
 * the edit does not replace, then serializes the result at revision + 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Text;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers
{
    /// <summary>Server-owned versioned container-policy metadata.</summary>
    public static class ContainerPolicyEnvelope
    {
        public const string ZdoKey = "com.prisaro.prilero.container-policy";
        /// <summary>
        /// Every envelope carries this format tag, and Read accepts only an exact match; any other
        /// tag makes the payload Unsupported.
        /// </summary>
        private const string RuleFormat = "prilero-chest-rules-xml-1";
        /// <summary>
        /// Produces text of the shape
        /// {"schemaVersion":1,"revision":"5","policy":{"format":"…","rulesXml":"…"}}, using the
        /// type attribute of each element to choose between a JSON object, number or string.
        /// </summary>
        public static string Serialize(ulong revision, ChestRules rules)
        {
            if (rules == null) throw new ArgumentNullException("rules");
            XElement document = new XElement("root", new XAttribute("type", "object"),
                Value("schemaVersion", "number", "1"),
                Value("revision", "string", revision.ToString(CultureInfo.InvariantCulture)),
                new XElement("policy", new XAttribute("type", "object"),
                    Value("format", "string", RuleFormat),
                    Value("rulesXml", "string", ChestRuleCodec.Serialize(rules))));
            // The output is collected in a stream bounded at 65536, the same bound Read enforces.
            // TryEdit reports an InvalidDataException from this call as TooLarge.
            using (BoundedTransferStream stream = new BoundedTransferStream(65536))
            {
                // The false argument leaves the stream open when the writer is disposed, and that
                // disposal flushes the writer, so ToArray below sees the complete JSON.
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, TransferCanonical.Utf8, false))
                    document.WriteTo(writer);
                return TransferCanonical.Utf8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Returns Absent for an empty payload and Supported with revision and rules on success. It
        /// returns Unsupported with revision 0 and no rules when one of the four caught exception
        /// types is raised. Any other exception type propagates to the caller.
        /// </summary>
        public static ContainerPolicyRead Read(string payload, ClassificationTaxonomy taxonomy)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            if (taxonomy == null) throw new ArgumentNullException("taxonomy");
            if (payload.Length == 0) return new ContainerPolicyRead(ContainerPolicyReadState.Absent, payload, 0, null);
            try
            {
                // Called only for its checks; the returned text is discarded.
                TransferCanonical.Text(payload, 65536, false);
                // The strict grammar check runs before any XML tree is built, so input outside its
                // subset never reaches the JSON reader.
                ValidateJsonSyntax(payload);
                byte[] bytes = TransferCanonical.Utf8.GetBytes(payload);
                XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
                // Depth 8 matches the nesting bound of ValidateJsonSyntax, and the string and byte
                // limits match the 65536 payload bound.
                quotas.MaxDepth = 8; quotas.MaxStringContentLength = 65536; quotas.MaxArrayLength = 65536;
                quotas.MaxBytesPerRead = 65536; quotas.MaxNameTableCharCount = 1024;
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(bytes, 0, bytes.Length, TransferCanonical.Utf8, quotas, null))
                {
                    XElement document = XElement.Load(reader, LoadOptions.None);
                    // The root must hold exactly these three fields, so an extra or duplicated key
                    // makes the payload Unsupported.
                    Object(document, "schemaVersion", "revision", "policy");
                    // This is a text comparison, so a schema written as 1.0 or 1e0 is rejected
                    // even though it is numerically 1.
                    if (Leaf(document, "schemaVersion", "number") != "1") throw new InvalidDataException("Unknown policy envelope schema.");
                    string revisionText = Leaf(document, "revision", "string");
                    ulong revision;
                    // NumberStyles.None rejects signs and whitespace, and the round-trip
                    // comparison rejects other spellings. For example, "007" parses to 7, but "7"
                    // differs from "007", so it fails.
                    if (!ulong.TryParse(revisionText, NumberStyles.None, CultureInfo.InvariantCulture, out revision) || revision.ToString(CultureInfo.InvariantCulture) != revisionText)
                        throw new InvalidDataException("Invalid policy revision.");
                    XElement policy = document.Element("policy"); Object(policy, "format", "rulesXml");
                    if (Leaf(policy, "format", "string") != RuleFormat) throw new InvalidDataException("Unsupported policy rules format.");
                    ChestRules rules = ChestRuleCodec.Parse(Leaf(policy, "rulesXml", "string"), taxonomy);
                    return new ContainerPolicyRead(ContainerPolicyReadState.Supported, payload, revision, rules);
                }
            }
            catch (Exception exception) when (exception is ArgumentException || exception is XmlException || exception is InvalidDataException || exception is FormatException)
            { return new ContainerPolicyRead(ContainerPolicyReadState.Unsupported, payload, 0, null); }
        }

        /// <summary>
        /// Same as the overload below, but discards the problem detail.
        /// </summary>
        public static TransferRefusal TryEdit(
            string currentPayload,
            string expectedPayload,
            ClassificationTaxonomy taxonomy,
            ChestRuleEdit edit,
            out string updatedPayload)
        {
            ChestRuleEditProblem ignored;
            return TryEdit(currentPayload, expectedPayload, taxonomy, edit, out updatedPayload, out ignored);
        }

        /// <summary>
        /// Succeeds only when the caller's expectedPayload still equals currentPayload, which makes
        /// concurrent editors fail with PolicyChanged instead of overwriting each other. An empty
        /// updatedPayload means the policy is removed.
        /// </summary>
        public static TransferRefusal TryEdit(
            string currentPayload, string expectedPayload, ClassificationTaxonomy taxonomy,
            ChestRuleEdit edit, out string updatedPayload, out ChestRuleEditProblem problem)
        {
            updatedPayload = null; problem = ChestRuleEditProblem.None;
            // The comparison is ordinal, and two nulls compare as equal.
            if (!StringComparer.Ordinal.Equals(currentPayload, expectedPayload))
                return TransferRefusal.PolicyChanged;
            // Read runs before the null-edit check, so even a clearing edit has its payload and
            // taxonomy arguments checked.
            ContainerPolicyRead existing = Read(currentPayload, taxonomy);
            // A null edit clears the policy, and Read treats the empty text it produces as Absent.
            if (edit == null) { updatedPayload = ""; return TransferRefusal.None; }
            if (existing.State == ContainerPolicyReadState.Unsupported)
            { problem = ChestRuleEditProblem.UnreadableRule; return TransferRefusal.UnsupportedCapability; }
            // Revision + 1 below would wrap at ulong.MaxValue, so that revision cannot be edited
            // any further.
            if (existing.Revision == ulong.MaxValue)
            { problem = ChestRuleEditProblem.RevisionExhausted; return TransferRefusal.UnsupportedCapability; }
            // An Absent payload has null rules and revision 0, so the first edit starts from
            // nothing and writes revision 1.
            ChestRules rules = existing.Rules;
            try
            {
                string editedKey = ChestRuleEdit.Key(edit.EditedFilters);
                // Drops every existing alternative that matches the key of the edited filters, so
                // the edit replaces it rather than adding a second copy beside it.
                ChestRuleEdit.Alternative[] preserved = rules == null ? Array.Empty<ChestRuleEdit.Alternative>() :
                    ChestRuleEdit.Alternatives(rules).Where(x => !ChestRuleEdit.Edited(x, editedKey)).ToArray();
                IEnumerable<ClassificationFilterRule> full = preserved.Where(x => x.Full != null).Select(x => x.Full);
                IEnumerable<ChestRuleAlternative> partial = preserved.Where(x => x.Preserved != null).Select(x => x.Preserved);
                // Only the named categories are checked against the taxonomy; UnknownCategories
                // pass through to the codec without this check.
                foreach (string category in edit.Categories)
                    if (!taxonomy.Categories.ContainsKey(category))
                    { problem = ChestRuleEditProblem.UnknownCategory; return TransferRefusal.UnsupportedCapability; }
                var namedFilters = edit.Filters.Select(x => new KeyValuePair<string, IEnumerable<string>>(x.Key, x.Value)).ToArray();
                // With no categories and no filters there is no edited alternative. With filters
                // only, there is a category-less filter rule. Otherwise ChestRuleCodec.Alternative
                // builds the pair, and either slot may be filled.
                var edited = edit.Categories.Count + edit.UnknownCategories.Count == 0 ? namedFilters.Length == 0
                    ? new ValueTuple<ClassificationFilterRule, ChestRuleAlternative>(null, null)
                    : new ValueTuple<ClassificationFilterRule, ChestRuleAlternative>(new ClassificationFilterRule(taxonomy, Array.Empty<string>(), namedFilters), null)
                    : ChestRuleCodec.Alternative(
                        taxonomy,
                        edit.Categories.Concat(edit.UnknownCategories), namedFilters);
                // The overflow flag carries over only from rules in the Configured state.
                bool overflow = rules?.State == ChestRuleState.Configured && rules.Overflow;
                // When nothing would remain (no alternatives, includes, excludes or overflow), the
                // policy is removed rather than stored as empty.
                if (edited.Item1 == null && edited.Item2 == null && preserved.Length == 0 &&
                    edit.Includes.Count + edit.Excludes.Count == 0 && !overflow) { updatedPayload = ""; return TransferRefusal.None; }
                // Priority falls back from the edit to the existing rules and then to 0.
                ChestRules updated = new ChestRules(taxonomy, ChestRuleState.Configured, edited.Item1 == null ? full : full.Concat(new[] { edited.Item1 }),
                    edit.Includes, edit.Excludes, edit.Priority ?? rules?.Priority ?? 0, overflow, false, edited.Item2 == null ? partial : partial.Concat(new[] { edited.Item2 }));
                try { updatedPayload = Serialize(existing.Revision + 1, updated); }
                catch (InvalidDataException) { problem = ChestRuleEditProblem.TooLarge; throw; }
                return TransferRefusal.None;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidDataException)
            {
                updatedPayload = null;
                // Keeps TooLarge if Serialize set it; any other caught failure is reported as
                // Invalid.
                if (problem == ChestRuleEditProblem.None) problem = ChestRuleEditProblem.Invalid;
                return TransferRefusal.UnsupportedCapability;
            }
        }

        /// <summary>
        /// Builds one leaf in the JSON-XML mapping, whose type attribute tells the JSON writer how
        /// to emit the value.
        /// </summary>
        private static XElement Value(string name, string type, string value)
        { return new XElement(name, new XAttribute("type", type), value); }

        /// <summary>
        /// A recursive-descent check for a subset of JSON: the top level must be an object, and
        /// values may only be objects, strings or numbers. Arrays, true, false and null all fail in
        /// number().
        /// </summary>
        private static void ValidateJsonSyntax(string text)
        {
            int at = 0;
            // Skips only space, tab, carriage return and line feed. The && operators bind tighter
            // than ||, so each pair tests bounds before reading.
            Action space = () => { while (at < text.Length && text[at] == ' ' || at < text.Length && text[at] == '\t'
                || at < text.Length && text[at] == '\r' || at < text.Length && text[at] == '\n') at++; };
            // take skips whitespace before matching, so the helpers built on it tolerate spacing
            // around punctuation.
            Func<char, bool> take = value => { space(); if (at >= text.Length || text[at] != value) return false; at++; return true; };
            Action<char> need = value => { if (!take(value)) throw new InvalidDataException("Incomplete policy JSON."); };
            // Reads one quoted string, used for both keys and string values.
            Action text2 = () => {
                need('"');
                while (at < text.Length)
                {
                    char c = text[at++];
                    if (c == '"') return;
                    if (c < 0x20) throw new InvalidDataException("Unescaped policy JSON control character.");
                    if (c != '\\') continue;
                    if (at >= text.Length) throw new InvalidDataException("Incomplete policy JSON escape.");
                    char escape = text[at++];
                    if (escape == 'u')
                    {
                        for (int i = 0; i < 4; i++)
                            if (at >= text.Length || !Uri.IsHexDigit(text[at++])) throw new InvalidDataException("Invalid policy JSON Unicode escape.");
                    }
                    else if (escape != '"' && escape != '\\' && escape != '/' && escape != 'b' && escape != 'f'
                        && escape != 'n' && escape != 'r' && escape != 't')
                        throw new InvalidDataException("Invalid policy JSON escape.");
                }
                throw new InvalidDataException("Incomplete policy JSON string.");
            };
            Func<bool> digit = () => at < text.Length && text[at] >= '0' && text[at] <= '9';
            Action number = () => {
                if (at < text.Length && text[at] == '-') at++;
                if (!digit()) throw new InvalidDataException("Invalid policy JSON number.");
                // A leading 0 takes exactly one character. For "01", the '1' is left over and the
                // following need(',') throws.
                if (text[at] == '0') at++; else while (digit()) at++;
                if (at < text.Length && text[at] == '.') { at++; if (!digit()) throw new InvalidDataException("Invalid policy JSON fraction."); while (digit()) at++; }
                if (at < text.Length && (text[at] == 'e' || text[at] == 'E')) {
                    at++;
                    if (at < text.Length && (text[at] == '+' || text[at] == '-')) at++;
                    if (!digit()) throw new InvalidDataException("Invalid policy JSON exponent.");
                    while (digit()) at++;
                }
            };
            // Assigned null first so that the lambda can refer to itself for nested objects.
            Action<int> objectSyntax = null;
            objectSyntax = depth => {
                // The top level is depth 1, so at most eight levels of objects are accepted.
                if (depth > 8) throw new InvalidDataException("Policy JSON depth bound.");
                need('{');
                if (take('}')) return;
                while (true)
                {
                    text2(); need(':'); space(); if (at >= text.Length) throw new InvalidDataException("Incomplete policy JSON value.");
                    if (text[at] == '{') objectSyntax(depth + 1);
                    else if (text[at] == '"') text2();
                    else number();
                    if (take('}')) break;
                    need(',');
                }
            };
            // After the closing brace, only whitespace may remain.
            objectSyntax(1); space(); if (at != text.Length) throw new InvalidDataException("Trailing policy JSON content.");
        }

        /// <summary>
        /// Requires a JSON object with only its type attribute, exactly the listed children, each
        /// present once, and no text nodes.
        /// </summary>
        private static void Object(XElement element, params string[] fields)
        {
            if ((string)element.Attribute("type") != "object" || element.Attributes().Count() != 1 ||
                element.Elements().Count() != fields.Length || fields.Any(f => element.Elements(f).Count() != 1) ||
                element.Nodes().Any(n => !(n is XElement))) throw new InvalidDataException("Unsupported policy object shape.");
        }

        /// <summary>
        /// Returns the text of a named child, which must have exactly the expected type attribute
        /// and no child elements.
        /// </summary>
        private static string Leaf(XElement parent, string name, string type)
        {
            XElement value = parent.Element(name) ?? throw new InvalidDataException("Missing policy field.");
            if ((string)value.Attribute("type") != type || value.Attributes().Count() != 1 || value.HasElements)
                throw new InvalidDataException("Invalid policy field type.");
            return value.Value;
        }
    }

}
