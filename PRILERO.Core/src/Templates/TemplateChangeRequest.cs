/*
 * Holds one requested edit to a template list as an immutable value built only through four
 * factories, one per operation. Share carries a whole template, Update carries new content for an
 * existing ID, Rename carries a cleaned name, and Delete carries only the ID. Every operation but
 * Share needs a valid ID and a nonzero Seen. Fields an operation does not use hold an empty
 * string, zero or null. Of rebuilds a request from decoded parts.
 */
using System;
using System.IO;
using System.Linq;

namespace PRILERO.Core.Templates
{
    // One way of saying the list should change, from anyone and on either side.
    public sealed class TemplateChangeRequest
    {
        public ulong RequestId { get; }
        public TemplateOperation Operation { get; }
        public string Id { get; }
        public ulong Seen { get; }
        public string Name { get; }
        public RuleTemplate Template { get; }

        private TemplateChangeRequest(ulong request, TemplateOperation operation, string id,
            ulong seen, string name, RuleTemplate template)
        {
            RequestId = request;
            Operation = operation;
            Id = id;
            Seen = seen;
            Name = name;
            Template = template;
        }

        public static TemplateChangeRequest Share(ulong request, RuleTemplate template)
        {
            // Beyond the null check, the template is not checked again here.
            return new TemplateChangeRequest(request, TemplateOperation.Share, "", 0, "",
                template ?? throw new ArgumentNullException(nameof(template)));
        }

        public static TemplateChangeRequest Update(ulong request, string id, ulong seen, RuleTemplate content)
        {
            return new TemplateChangeRequest(request, TemplateOperation.Update, CheckedId(id), CheckedSeen(seen), "",
                content ?? throw new ArgumentNullException(nameof(content)));
        }

        public static TemplateChangeRequest Rename(ulong request, string id, ulong seen, string name)
        {
            // The name is cleaned here, so it is stored trimmed, and an invalid one throws
            // ArgumentException.
            return new TemplateChangeRequest(request, TemplateOperation.Rename, CheckedId(id), CheckedSeen(seen),
                TemplateNames.Clean(name) ?? throw new ArgumentException("Invalid template name.", nameof(name)), null);
        }

        public static TemplateChangeRequest Delete(ulong request, string id, ulong seen)
        {
            return new TemplateChangeRequest(request, TemplateOperation.Delete, CheckedId(id), CheckedSeen(seen),
                "", null);
        }

        private static string CheckedId(string id)
        {
            if (!TemplateIds.Valid(id))
                throw new ArgumentException("Invalid template ID.", nameof(id));
            return id;
        }

        private static ulong CheckedSeen(ulong seen)
        {
            if (seen == 0)
                throw new ArgumentOutOfRangeException(nameof(seen));
            return seen;
        }

        internal static TemplateChangeRequest Of(ulong request, TemplateOperation operation, string id,
            ulong seen, string name, RuleTemplate template)
        {
            // A share or update without a template is InvalidDataException, matching how decoding
            // failures are reported elsewhere.
            switch (operation)
            {
                case TemplateOperation.Share:
                    return Share(request, template ?? throw new InvalidDataException("a share holds no template"));
                case TemplateOperation.Update:
                    return Update(request, id, seen,
                        template ?? throw new InvalidDataException("an update holds no template"));
                case TemplateOperation.Rename:
                    return Rename(request, id, seen, name);
                // Any operation value not matched above, including an undefined one, is built as a
                // Delete.
                default:
                    return Delete(request, id, seen);
            }
        }
    }
}
