/*
 * An immutable list of rule templates with a revision number; an edit returns a new list inside a
 * TemplateEdit instead of changing this one. The constructor enforces the rules every list keeps:
 * a defined kind, at most TemplateLimits.PerList templates, no nulls, unique IDs under ordinal
 * comparison and unique names under TemplateNames.Comparer. Replace, Rename and Delete find their
 * target through Current, which also applies the seen-revision check. A refusal hands back this
 * same list together with the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Templates
{
    /// <summary>A list of rule templates with its revision. Every edit answers the whole
    /// list again, or names what refused it.</summary>
    public sealed class TemplateList
    {
        /// <summary>Whose list this is.</summary>
        public TemplateListKind Kind { get; }

        public ulong Revision { get; }

        /// <summary>Never more than 64.</summary>
        public IReadOnlyList<RuleTemplate> Templates { get; }

        public TemplateList(TemplateListKind kind, ulong revision, IEnumerable<RuleTemplate> templates) {
            if (!Enum.IsDefined(typeof(TemplateListKind), kind)) {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }
            Kind = kind;
            Revision = revision;
            // Reading one item beyond the limit detects an over-long sequence without enumerating
            // all of it; with a limit of N, at most N + 1 items are read.
            var list = (templates ?? throw new ArgumentNullException(nameof(templates)))
                .Take(TemplateLimits.PerList + 1).ToArray();
            if (list.Length > TemplateLimits.PerList) {
                throw new ArgumentException("Too many templates.");
            }
            if (list.Any(x => x == null)) throw new ArgumentNullException(nameof(templates));
            if (list.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != list.Length) {
                throw new ArgumentException("Duplicate template ID.");
            }
            if (list.Select(x => x.Name).Distinct(TemplateNames.Comparer).Count() != list.Length) {
                throw new ArgumentException("Duplicate template name.");
            }
            Templates = Array.AsReadOnly(list);
        }

        public static TemplateList Empty(TemplateListKind kind) =>
            new TemplateList(kind, 0, Array.Empty<RuleTemplate>());

        public int Count => Templates.Count;

        public RuleTemplate Find(string id) => Templates.FirstOrDefault(
            x => StringComparer.Ordinal.Equals(x.Id, id));

        public bool HasName(string name, string except = null) => Templates.Any(
            x => TemplateNames.Comparer.Equals(x.Name, name) &&
                !StringComparer.Ordinal.Equals(x.Id, except));

        public bool HasId(string id) => Find(id) != null;

        public TemplateEdit Add(RuleTemplate template) {
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (Count >= TemplateLimits.PerList) return Refuse(TemplateOutcome.Full);
            if (HasName(template.Name)) return Refuse(TemplateOutcome.NameTaken);
            // A duplicate ID is a caller error and throws, whereas a full list or a taken name is
            // an ordinary refusal.
            if (HasId(template.Id)) throw new ArgumentException(
                "Duplicate template ID.", nameof(template));
            // Personal lists put the new template first, and other kinds append it at the end.
            var rows = Kind == TemplateListKind.Personal
                ? new[] { template }.Concat(Templates)
                : Templates.Concat(new[] { template });
            return Checked(rows, template);
        }

        /// <summary>Replaces one template's content; identity, name and sharer are this one's.
        /// <paramref name="seen"/> is the version the desktop had open; a daemon that rewrote
        /// this template meanwhile refuses the change instead of erasing what the client
        /// never saw.</summary>
        public TemplateEdit Replace(string id, RuleTemplate content, ulong? seen = null) {
            if (content == null) throw new ArgumentNullException(nameof(content));
            var old = Current(id, seen);
            if (old == null) return Refuse(TemplateOutcome.Changed);
            // The new revision is the stored template's plus one, not the content's, and the
            // list's own revision also rises in Checked.
            var next = old.WithRuleOf(content, old.Revision + 1);
            return Checked(Templates.Select(x => ReferenceEquals(x, old) ? next : x), next);
        }

        /// <summary>Renames one template.</summary>
        public TemplateEdit Rename(string id, string name, ulong? seen = null) {
            var folded = TemplateNames.Clean(name);
            if (folded == null) return Refuse(TemplateOutcome.NameInvalid);
            var old = Current(id, seen);
            if (old == null) return Refuse(TemplateOutcome.Changed);
            // Passing id as the exception lets a template keep its own name without that name
            // counting as taken.
            if (HasName(folded, id)) return Refuse(TemplateOutcome.NameTaken);
            var next = old.With(null, folded, old.Revision + 1, null);
            return Checked(Templates.Select(x => ReferenceEquals(x, old) ? next : x), next);
        }

        /// <summary>Removes one template.</summary>
        public TemplateEdit Delete(string id, ulong? seen = null) {
            var old = Current(id, seen);
            if (old == null) return Refuse(TemplateOutcome.Changed);
            // Delete builds the new list directly, without the size checks in Checked, but it
            // still raises the list revision.
            return new TemplateEdit(TemplateOutcome.Done,
                new TemplateList(Kind, Revision + 1,
                    Templates.Where(x => !ReferenceEquals(x, old))), null);
        }

        public string NewId(Func<int, int> random) => TemplateIds.New(random, HasId);

        private RuleTemplate Current(string id, ulong? seen) {
            var old = Find(id);
            // A null seen skips the revision check; otherwise the stored revision must match. For
            // example, seen 3 against a stored 4 gives null, which callers report as Changed, the
            // same outcome as an unknown id.
            return old != null && (seen == null || seen == old.Revision) ? old : null;
        }

        private TemplateEdit Checked(IEnumerable<RuleTemplate> rows, RuleTemplate changed) {
            // The changed template's own size is checked first, then the whole new list against
            // the limit for its kind; either failure refuses and leaves this list unchanged.
            if (RuleTemplateCodec.TemplateBytes(changed) > TemplateLimits.TemplateBytes)
                return Refuse(TemplateOutcome.TooLarge);
            var next = new TemplateList(Kind, Revision + 1, rows);
            if (RuleTemplateCodec.Bytes(next) > TemplateLimits.ListBytes(Kind))
                return Refuse(TemplateOutcome.ListTooLarge);
            return new TemplateEdit(TemplateOutcome.Done, next, changed);
        }

        private TemplateEdit Refuse(TemplateOutcome outcome) =>
            new TemplateEdit(outcome, this, null);
    }
}
