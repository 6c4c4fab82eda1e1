/*
 * Stores a chest rule set as a small JSON envelope with a revision number, reads it back under
 * strict shape checks, and builds the next payload for edits and restores. Serialize and Wrap
 * build the envelope. TryShell is the one parser, used by Read, TryRevision and TryRestore: it
 * runs ValidateJsonSyntax, then lets the JSON reader map the text to XML elements, which Object
 * and Leaf check. TryEdit and TryRestore act only while the caller's expected payload still equals
 * the current one by ordinal comparison. An empty payload means no policy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers
{
    public static class ContainerPolicyEnvelope
    {
        public const string ZdoKey = "com.prisaro.prilero.container-policy";
        /// <summary>
        /// Format tag written into every envelope. TryShell rejects any other tag, so rules in
        /// another encoding read as Unsupported instead of being misparsed.
        /// </summary>
        private const string RuleFormat = "prilero-chest-rules-xml-1";

        /// <summary>
        /// Encodes the rules with ChestRuleCodec and wraps the XML text at the given revision,
        /// without comparing it to any earlier revision.
        /// </summary>
        public static string Serialize(ulong revision, ChestRules rules)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));
            return Wrap(revision, ChestRuleCodec.Serialize(rules));
        }

        private static string Wrap(ulong revision, string rulesXml)
        {
            // Builds the XML form that the JSON writer maps to
            // {"schemaVersion":1,"revision":"…","policy":{"format":…,"rulesXml":…}}. The revision
            // is written as a JSON string, so TryShell can parse it as a ulong and compare its
            // text exactly across the full 64-bit range.
            XElement root = new XElement("root", new XAttribute("type", "object"),
                Value("schemaVersion", "number", "1"),
                Value("revision", "string", revision.ToString(CultureInfo.InvariantCulture)), new XElement("policy",
                    new XAttribute("type", "object"),
                    Value("format", "string", RuleFormat),
                    Value("rulesXml", "string", rulesXml)));
            // The 65536 bound matches the length limit that TryShell passes to
            // TransferCanonical.Text and the reader quotas.
            using (BoundedTransferStream stream = new BoundedTransferStream(65536))
            {
                // The writer must be disposed before ToArray so that its buffered output is
                // flushed into the stream.
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(
                    stream, TransferCanonical.Utf8, false))
                    root.WriteTo(writer);
                return TransferCanonical.Utf8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Classifies a stored payload. An empty one is Absent, with revision 0 and no rules. One
        /// that fails the envelope checks or rule parsing is Unsupported. Only a fully parsed
        /// payload is Supported with its revision and rules, and each result keeps the payload
        /// text.
        /// </summary>
        public static ContainerPolicyRead Read(string payload, ClassificationTaxonomy taxonomy)
        {
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));
            if (taxonomy == null)
                throw new ArgumentNullException(nameof(taxonomy));
            if (payload.Length == 0)
                return new ContainerPolicyRead(ContainerPolicyReadState.Absent, payload, 0, null);
            ulong revision;
            string rulesXml;
            if (!TryShell(payload, out revision, out rulesXml))
                return new ContainerPolicyRead(ContainerPolicyReadState.Unsupported, payload, 0, null);
            // Parse errors of the four listed exception types become Unsupported; any other
            // exception propagates to the caller.
            try
            {
                ChestRules rules = ChestRuleCodec.Parse(rulesXml, taxonomy);
                return new ContainerPolicyRead(ContainerPolicyReadState.Supported, payload, revision, rules);
            }
            catch (Exception exception) when (exception is ArgumentException ||
                exception is XmlException || exception is InvalidDataException ||
                exception is FormatException)
            {
                return new ContainerPolicyRead(ContainerPolicyReadState.Unsupported, payload, 0, null);
            }
        }

        /// <summary>
        /// Reads only the revision, without parsing the rules against a taxonomy. It returns false
        /// with revision 0 whenever the envelope checks fail.
        /// </summary>
        public static bool TryRevision(string payload, out ulong revision)
        {
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));
            string rulesXml;
            return TryShell(payload, out revision, out rulesXml);
        }

        /// <summary>
        /// Checks the envelope and extracts its parts without parsing the rules XML. The outputs
        /// are reset at the start and again on failure, so a false result always comes with
        /// revision 0 and an empty string.
        /// </summary>
        private static bool TryShell(string payload, out ulong revision, out string rulesXml)
        {
            revision = 0;
            rulesXml = "";
            try
            {
                // The result of TransferCanonical.Text is discarded; only the checks it performs
                // on the text matter here.
                TransferCanonical.Text(payload, 65536);
                // The hand-written syntax pass runs before the library reader. It limits input to
                // objects, strings and numbers nested at most 8 levels deep, with no trailing
                // content.
                ValidateJsonSyntax(payload);
                byte[] bytes = TransferCanonical.Utf8.GetBytes(payload);
                // The quotas hold the reader to matching bounds: depth 8, strings of at most 65536
                // characters, and a small name table, since only five field names are expected.
                XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 8, MaxStringContentLength = 65536, MaxArrayLength = 65536,
                    MaxBytesPerRead = 65536, MaxNameTableCharCount = 1024
                };
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(
                    bytes, 0, bytes.Length, TransferCanonical.Utf8, quotas, null))
                {
                    XElement root = XElement.Load(reader, LoadOptions.None);
                    // The root must have exactly these three members, each appearing once, and
                    // nothing else.
                    Object(root, new[] { "schemaVersion", "revision", "policy" });
                    if (Leaf(root, "schemaVersion", "number") != "1")
                        throw new InvalidDataException("Unknown policy envelope schema.");
                    // NumberStyles.None forbids signs, spaces and separators. The round-trip
                    // comparison rejects leading zeros: "007" parses to 7, but 7 prints as "7", so
                    // it fails.
                    string raw = Leaf(root, "revision", "string");
                    if (!ulong.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture,
                        out revision) || revision.ToString(CultureInfo.InvariantCulture) != raw)
                        throw new InvalidDataException("Invalid policy revision.");
                    // This cannot be null, because Object has already required exactly one policy
                    // child.
                    XElement policy = root.Element("policy");
                    Object(policy, new[] { "format", "rulesXml" });
                    if (Leaf(policy, "format", "string") != RuleFormat)
                        throw new InvalidDataException("Unsupported policy rules format.");
                    rulesXml = Leaf(policy, "rulesXml", "string");
                    return true;
                }
            }
            catch (Exception exception) when (exception is ArgumentException ||
                exception is XmlException || exception is InvalidDataException ||
                exception is FormatException)
            {
                revision = 0;
                rulesXml = "";
                return false;
            }
        }

        /// <summary>
        /// Builds the payload that puts back an earlier policy, refusing only with PolicyChanged
        /// when the current payload is no longer the one expected. An empty or unreadable previous
        /// payload is returned as given. Otherwise its rules are re-wrapped at one above the larger
        /// of the current and previous revisions, so a restore still moves the revision forward:
        /// current 5 and previous 3 give 6.
        /// </summary>
        public static TransferRefusal TryRestore(
            string currentPayload, string expectedPayload, string previousPayload,
            out string updatedPayload)
        {
            if (currentPayload == null)
                throw new ArgumentNullException(nameof(currentPayload));
            if (expectedPayload == null)
                throw new ArgumentNullException(nameof(expectedPayload));
            if (previousPayload == null)
                throw new ArgumentNullException(nameof(previousPayload));
            updatedPayload = null;
            if (!StringComparer.Ordinal.Equals(currentPayload, expectedPayload))
                return TransferRefusal.PolicyChanged;
            ulong previous;
            string rulesXml;
            if (previousPayload.Length == 0 || !TryShell(previousPayload, out previous, out rulesXml))
            {
                updatedPayload = previousPayload;
                return TransferRefusal.None;
            }
            ulong current, greatest;
            string ignored;
            // An empty or unreadable current payload counts as revision 0, so the previous
            // revision alone decides.
            greatest = Math.Max(currentPayload.Length == 0 || !TryShell(
                currentPayload, out current, out ignored) ? 0UL : current, previous);
            // No revision exists past ulong.MaxValue, so the previous payload text is returned
            // unchanged.
            if (greatest == ulong.MaxValue)
            {
                updatedPayload = previousPayload;
                return TransferRefusal.None;
            }
            try
            {
                updatedPayload = Wrap(greatest + 1, rulesXml);
            }
            catch (InvalidDataException)
            {
                updatedPayload = previousPayload;
            }
            return TransferRefusal.None;
        }

        /// <summary>
        /// Same as the overload below, but it discards the problem code.
        /// </summary>
        public static TransferRefusal TryEdit(
            string currentPayload, string expectedPayload,
            ClassificationTaxonomy taxonomy, ChestRuleEdit edit, out string updatedPayload)
        {
            return TryEdit(
                currentPayload, expectedPayload, taxonomy, edit, out updatedPayload,
                out ChestRuleEditProblem ignored);
        }

        /// <summary>
        /// Applies one rule edit to the current policy and returns the next payload, or a refusal
        /// with a problem code. The alternative matching the edited filters is removed from the
        /// existing rules and replaced by what the edit describes; every other alternative is kept.
        /// A null edit, or an edit that leaves nothing configured, yields an empty payload, which
        /// Read treats as Absent.
        /// </summary>
        public static TransferRefusal TryEdit(
            string currentPayload, string expectedPayload,
            ClassificationTaxonomy taxonomy, ChestRuleEdit edit, out string updatedPayload,
            out ChestRuleEditProblem problem)
        {
            updatedPayload = null;
            problem = ChestRuleEditProblem.None;
            // A change made since the caller read expectedPayload refuses the edit before the
            // payload is read.
            if (!StringComparer.Ordinal.Equals(currentPayload, expectedPayload))
                return TransferRefusal.PolicyChanged;
            // An Absent read gives revision 0 and null rules, so the first edit writes revision 1.
            ContainerPolicyRead current = Read(currentPayload, taxonomy);
            if (edit == null)
            {
                updatedPayload = "";
                return TransferRefusal.None;
            }
            if (current.State == ContainerPolicyReadState.Unsupported)
            {
                problem = ChestRuleEditProblem.UnreadableRule;
                return TransferRefusal.UnsupportedCapability;
            }
            // One more write would overflow the revision counter, so the edit is refused as
            // RevisionExhausted.
            if (current.Revision == ulong.MaxValue)
            {
                problem = ChestRuleEditProblem.RevisionExhausted;
                return TransferRefusal.UnsupportedCapability;
            }
            ChestRules existing = current.Rules;
            try
            {
                // Alternatives whose filters match the edited key are dropped here. The edit's own
                // content is added back below, so an edit replaces an alternative instead of
                // duplicating it.
                string editedKey = ChestRuleEdit.Key(edit.EditedFilters);
                ChestRuleEdit.Alternative[] alternatives = existing == null
                    ? Array.Empty<ChestRuleEdit.Alternative>()
                    : ChestRuleEdit.Alternatives(existing).Where(
                        x => !ChestRuleEdit.Edited(x, editedKey)).ToArray();
                // Retained collects the alternatives that carry a full rule; preserved collects
                // those that carry only a saved form.
                var retained = alternatives.Where(x => x.Full != null)
                    .Select(x => x.Full);
                var preserved = alternatives.Where(x => x.Preserved != null)
                    .Select(x => x.Preserved);
                // Only known categories are checked against the taxonomy; UnknownCategories go to
                // the codec below without this check.
                foreach (string category in edit.Categories)
                    if (!taxonomy.Categories.ContainsKey(category))
                    {
                        problem = ChestRuleEditProblem.UnknownCategory;
                        return TransferRefusal.UnsupportedCapability;
                    }
                // With no categories at all, the filters alone become a full rule with an empty
                // category list, and with no filters the edit adds nothing. With any known or
                // unknown categories, ChestRuleCodec.Alternative builds the pair, and either part
                // may be null.
                var filters = edit.Filters.Select(x => new KeyValuePair<string, IEnumerable<string>>(
                    x.Key, x.Value)).ToArray();
                (ClassificationFilterRule full, ChestRuleAlternative saved) = edit.Categories.Count +
                    edit.UnknownCategories.Count == 0
                    ? (filters.Length == 0
                        ? ((ClassificationFilterRule)null, (ChestRuleAlternative)null)
                        : (new ClassificationFilterRule(
                            taxonomy, Array.Empty<string>(), filters), (ChestRuleAlternative)null))
                    : ChestRuleCodec.Alternative(taxonomy, edit.Categories.Concat(
                        edit.UnknownCategories), filters);
                // The overflow flag carries over only from an existing rule set in the Configured
                // state; the edit itself never sets it.
                bool overflow = existing?.State == ChestRuleState.Configured && existing.Overflow;
                // Nothing is left to store: no new rule, no remaining alternatives, no includes or
                // excludes, and no overflow. The policy is therefore cleared to an empty payload.
                if (full == null && saved == null && alternatives.Length == 0 &&
                    edit.Includes.Count + edit.Excludes.Count == 0 && !overflow)
                {
                    updatedPayload = "";
                    return TransferRefusal.None;
                }
                // Priority falls back from the edit's value, to the existing rules' value, to 0.
                ChestRules rules = new ChestRules(taxonomy, ChestRuleState.Configured,
                    full == null ? retained : retained.Concat(new[] { full }),
                    edit.Includes, edit.Excludes, edit.Priority ?? existing?.Priority ?? 0, overflow, false,
                    saved == null ? preserved : preserved.Concat(new[] { saved }));
                // An InvalidDataException from serialization is tagged TooLarge and rethrown. The
                // outer handler then returns the refusal and keeps that problem code.
                try
                {
                    updatedPayload = Serialize(current.Revision + 1, rules);
                }
                catch (InvalidDataException)
                {
                    problem = ChestRuleEditProblem.TooLarge;
                    throw;
                }
                return TransferRefusal.None;
            }
            catch (Exception exception) when (exception is ArgumentException ||
                exception is InvalidDataException)
            {
                // An ArgumentException or InvalidDataException from the codec, the rule
                // constructors or serialization ends here. The problem becomes Invalid unless
                // TooLarge was already set.
                updatedPayload = null;
                if (problem == ChestRuleEditProblem.None)
                    problem = ChestRuleEditProblem.Invalid;
                return TransferRefusal.UnsupportedCapability;
            }
        }

        private static XElement Value(string name, string type, string value)
        {
            return new XElement(name, new XAttribute("type", type), value);
        }

        /// <summary>
        /// Recursive-descent check of the payload text, with all helpers sharing the single
        /// position at. It accepts one top-level object whose values are objects, strings or JSON
        /// numbers. Arrays, true, false and null fail inside Number, and only the four JSON
        /// whitespace characters are skipped.
        /// </summary>
        private static void ValidateJsonSyntax(string text)
        {
            int at = 0;
            void Space()
            {
                while (at < text.Length && (text[at] == ' ' || text[at] == '\t' ||
                    text[at] == '\r' || text[at] == '\n'))
                    at++;
            }
            // Take skips whitespace and consumes the character only when it matches; Need turns a
            // miss into an exception.
            bool Take(char value)
            {
                Space();
                if (at >= text.Length || text[at] != value)
                    return false;
                at++;
                return true;
            }
            void Need(char value)
            {
                if (!Take(value))
                    throw new InvalidDataException("Incomplete policy JSON.");
            }
            // Raw control characters below space are rejected. Each escape must be one of the
            // eight single-character forms, or u followed by exactly four hex digits.
            void String()
            {
                Need('"');
                while (at < text.Length)
                {
                    char value = text[at++];
                    if (value == '"')
                        return;
                    if (value < ' ')
                        throw new InvalidDataException("Unescaped policy JSON control character.");
                    if (value != '\\')
                        continue;
                    if (at >= text.Length)
                        throw new InvalidDataException("Incomplete policy JSON escape.");
                    char escape = text[at++];
                    if (escape == 'u')
                    {
                        for (int i = 0; i < 4; i++)
                            if (at >= text.Length || !Uri.IsHexDigit(text[at++]))
                                throw new InvalidDataException("Invalid policy JSON Unicode escape.");
                    }
                    else if (escape != '"' && escape != '\\' && escape != '/' && escape != 'b' &&
                        escape != 'f' && escape != 'n' && escape != 'r' && escape != 't')
                        throw new InvalidDataException("Invalid policy JSON escape.");
                }
                throw new InvalidDataException("Incomplete policy JSON string.");
            }
            bool Digit() { return at < text.Length && text[at] >= '0' && text[at] <= '9'; }
            // Follows the JSON number grammar, so a leading zero cannot be followed by more
            // digits. For "01", parsing stops after the 0, and ObjectSyntax then fails because the
            // next character is neither a comma nor a closing brace.
            void Number()
            {
                if (at < text.Length && text[at] == '-')
                    at++;
                if (!Digit())
                    throw new InvalidDataException("Invalid policy JSON number.");
                if (text[at] == '0')
                    at++;
                else
                    while (Digit())
                        at++;
                if (at < text.Length && text[at] == '.')
                {
                    at++;
                    if (!Digit())
                        throw new InvalidDataException("Invalid policy JSON fraction.");
                    while (Digit())
                        at++;
                }
                if (at < text.Length && (text[at] == 'e' || text[at] == 'E'))
                {
                    at++;
                    if (at < text.Length && (text[at] == '+' || text[at] == '-'))
                        at++;
                    if (!Digit())
                        throw new InvalidDataException("Invalid policy JSON exponent.");
                    while (Digit())
                        at++;
                }
            }
            void ObjectSyntax(int depth)
            {
                // The root starts at depth 1, so objects can nest at most 8 levels.
                if (depth > 8)
                    throw new InvalidDataException("Policy JSON depth bound.");
                Need('{');
                // An empty object passes here; Object later rejects it wherever fields are
                // required.
                if (Take('}'))
                    return;
                for (;;)
                {
                    String();
                    Need(':');
                    Space();
                    if (at >= text.Length)
                        throw new InvalidDataException("Incomplete policy JSON value.");
                    if (text[at] == '{')
                        ObjectSyntax(depth + 1);
                    else if (text[at] == '"')
                        String();
                    else
                        Number();
                    if (Take('}'))
                        break;
                    Need(',');
                }
            }
            ObjectSyntax(1);
            Space();
            // The root object must fill the whole text; anything after it apart from whitespace
            // fails.
            if (at != text.Length)
                throw new InvalidDataException("Trailing policy JSON content.");
        }

        /// <summary>
        /// Requires a JSON object with exactly the named members, each appearing once. Its only
        /// attribute must be type=object, and it may contain no text or other non-element nodes, so
        /// an unexpected or repeated key fails.
        /// </summary>
        private static void Object(XElement element, params string[] fields)
        {
            if ((string)element.Attribute("type") != "object" || element.Attributes().Count() != 1 ||
                element.Elements().Count() != fields.Length ||
                fields.Any(f => element.Elements(f).Count() != 1) || element.Nodes().Any(n => !(n is XElement)))
                throw new InvalidDataException("Unsupported policy object shape.");
        }

        /// <summary>
        /// Returns the text of a scalar member whose type attribute matches. The member must have
        /// no other attributes and no child elements, so a nested object in place of a string or
        /// number fails.
        /// </summary>
        private static string Leaf(XElement parent, string name, string type)
        {
            XElement node = parent.Element(name) ?? throw new InvalidDataException("Missing policy field.");
            if ((string)node.Attribute("type") != type || node.Attributes().Count() != 1 || node.HasElements)
                throw new InvalidDataException("Invalid policy field type.");
            return node.Value;
        }
    }
}
