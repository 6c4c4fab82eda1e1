/*
 * Turns template change requests into bounded UTF-8 XML and back, and turns replies into a short
 * colon-separated text line and back. Encode builds the XML through RuleTemplateCodec.Write.
 * TryDecode parses it with the same helper class and checks the root name, the attributes, the
 * schema, the operation and whether a template is present. Malformed input never escapes as one of
 * the caught exceptions: the size limits are checked first, and the listed parse errors become a
 * false result with a null request. A reply carries the request ID, the outcome number, the
 * template ID or a dash, and the revision.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PRILERO.Core.Templates
{
    /// <summary>Answer for one change request.</summary>
    public readonly struct TemplateChangeReply
    {
        public ulong RequestId { get; }
        public TemplateOutcome Outcome { get; }

        /// <summary>The template the reply is about: the one changed, or on a
        /// refusal the one that was asked for. Empty when there was none to name.</summary>
        public string Id { get; }
        public ulong Revision { get; }

        public TemplateChangeReply(ulong request, TemplateOutcome outcome, string id,
            ulong revision) {
                RequestId = request;
                Outcome = outcome;
                Id = id ?? "";
                Revision = revision;
        }
    }
    /// <summary>Wire form of TemplateChangeRequest and of its reply.</summary>
    public static class TemplateChangeCodec
    {
        /// <summary>The largest accepted request.</summary>
        public const int MaximumRequestBytes = 36 * 1024;

        /// <summary>The largest accepted answer.</summary>
        public const int MaximumReplyBytes = 128;

        const string Root = "prilero-template-change";
        const string ReplyPrefix = "ytc1:";

        /// <summary>
        /// The second argument makes the encoding throw on invalid bytes instead of substituting
        /// them, and both decoders turn that into a false result. The first argument leaves out a
        /// byte order mark.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(TemplateChangeRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            string xml = RuleTemplateCodec.Write(writer => {
                writer.WriteStartElement(Root);
                writer.WriteAttributeString("schema", "1");
                writer.WriteAttributeString("request",
                    request.RequestId.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("operation",
                    request.Operation.ToString().ToLowerInvariant());
                // An empty id, a zero seen and an empty name are left out, and TryDecode reads
                // their absence back as "", 0 and "", so these defaults survive a round trip.
                if (request.Id.Length != 0) writer.WriteAttributeString("id", request.Id);
                if (request.Seen != 0) writer.WriteAttributeString("seen",
                    request.Seen.ToString(CultureInfo.InvariantCulture));
                if (request.Name.Length != 0) writer.WriteAttributeString("name", request.Name);
                if (request.Template != null) RuleTemplateCodec.WriteTemplate(writer,
                    request.Template);
                writer.WriteEndElement();
            });
            return Utf8.GetBytes(xml);
        }

        public static bool TryDecode(byte[] bytes, out TemplateChangeRequest request) {
            request = null;
            // The size is checked before any decoding, so an empty or oversized buffer costs no
            // parse.
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumRequestBytes) {
                return false;
            }
            try {
                XElement element = RuleTemplateCodec.Parse(Utf8.GetString(bytes),
                    MaximumRequestBytes);
                // A reply is never accepted as a request, nor a template as a request.
                if (element.Name != Root) return false;
                RuleTemplateCodec.Only(element, "schema", "request", "operation", "id",
                    "seen", "name");
                if ((string)element.Attribute("schema") != "1") return false;
                ulong id = RuleTemplateCodec.Unsigned(element, "request");
                TemplateOperation operation = (string)element.Attribute("operation") switch {
                    "share" => TemplateOperation.Share,
                    "update" => TemplateOperation.Update,
                    "rename" => TemplateOperation.Rename,
                    "delete" => TemplateOperation.Delete,
                    _ => throw new InvalidDataException("unknown operation"),
                };
                XAttribute seenA = element.Attribute("seen");
                // NumberStyles.None allows bare digits only, so a sign or spaces throw
                // FormatException, and a value above ulong.MaxValue throws OverflowException; the
                // catch turns either into false.
                ulong seen = seenA != null
                    ? ulong.Parse(seenA.Value, NumberStyles.None, CultureInfo.InvariantCulture)
                    : 0;
                XElement[] children = System.Linq.Enumerable.ToArray(element.Elements());
                // At most one child element is allowed. Any node other than an element or
                // whitespace-only text rejects the whole request.
                if (children.Length > 1 || System.Linq.Enumerable.Any(element.Nodes(),
                    x => !(x is XElement) && (!(x is XText textNode) || !string.IsNullOrWhiteSpace(textNode.Value)))) {
                    return false;
                }
                RuleTemplate template = children.Length == 1
                    ? (children[0].Name == "template"
                        ? RuleTemplateCodec.ReadTemplate(children[0])
                        : throw new InvalidDataException("unknown element"))
                    : null;
                // Operations whose value is at most Update's must carry a template and the others
                // must not; a mismatch gives false rather than an exception.
                if ((operation <= TemplateOperation.Update) != (template != null)) return false;
                request = TemplateChangeRequest.Of(id, operation,
                    (string)element.Attribute("id") ?? "", seen,
                    (string)element.Attribute("name") ?? "", template);
                return true;
            }
            catch (Exception ex) when (
                ex is XmlException || ex is InvalidDataException || ex is ArgumentException
                || ex is FormatException || ex is OverflowException
                || ex is DecoderFallbackException || ex is InvalidOperationException) {
                request = null;
                return false;
            }
        }

        public static byte[] EncodeReply(TemplateChangeReply reply) {
            // ReplyPrefix without its colon becomes the first field, so Join restores the prefix.
            // For example, request 7, outcome 2, no id and revision 0 give "ytc1:7:2:-:0".
            string text = string.Join(":",
                ReplyPrefix.TrimEnd(':'),
                reply.RequestId.ToString(CultureInfo.InvariantCulture),
                ((int)reply.Outcome).ToString(CultureInfo.InvariantCulture),
                reply.Id.Length == 0 ? "-" : reply.Id,
                reply.Revision.ToString(CultureInfo.InvariantCulture));
            return Utf8.GetBytes(text);
        }

        public static bool TryDecodeReply(byte[] bytes, out TemplateChangeReply reply) {
            reply = default;
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumReplyBytes) {
                return false;
            }
            string text;
            try { text = Utf8.GetString(bytes); }
            catch (DecoderFallbackException) { return false; }
            string[] parts = text.Split(':');
            // Exactly five fields are required, so an extra colon anywhere makes the reply fail.
            // The first field plus a colon must equal ReplyPrefix.
            if (parts.Length != 5 || parts[0] + ":" != ReplyPrefix) return false;
            if (!ulong.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture,
                out ulong request)) return false;
            // Enum.IsDefined refuses any outcome number that has no named TemplateOutcome value.
            if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture,
                out int outcome) || !Enum.IsDefined(typeof(TemplateOutcome), outcome)) {
                return false;
            }
            // The dash written by EncodeReply for a missing id becomes an empty id again. Only a
            // non-empty id is then checked by TemplateIds.Valid.
            string id = parts[3] == "-" ? "" : parts[3];
            if (id.Length != 0 && !TemplateIds.Valid(id)) return false;
            if (!ulong.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture,
                out ulong revision)) return false;
            reply = new TemplateChangeReply(request, (TemplateOutcome)outcome, id, revision);
            return true;
        }
    }
}
