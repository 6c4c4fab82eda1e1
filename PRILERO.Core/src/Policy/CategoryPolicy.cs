/*
 * Holds an already checked category catalog as immutable values: a schema number, a revision, the
 * category definitions and the assignment rules in catalog order, plus a canonical XML text and a
 * fingerprint string. Both constructors are internal, so instances can only be built inside this
 * assembly. Each constructor stores the references it is given without checking or copying them.
 */
using System.Collections.Generic;

namespace PRILERO.Core.Policy
{
    /// <summary>One rule of the catalog that places matching packages in categories.</summary>
    public sealed class CategoryAssignment
    {
        public string Match { get; }

        public string Selector { get; }

        public bool Replaces { get; }

        public IReadOnlyList<string> Memberships { get; }

        public IReadOnlyList<string> Removals { get; }

        public string Primary { get; }

        /// <summary>
        /// The lists are kept by reference, so whoever builds an assignment must not change them
        /// afterwards if the assignment is to stay as it was read.
        /// </summary>
        internal CategoryAssignment(string match, string selector, bool replaces,
                IReadOnlyList<string> memberships, IReadOnlyList<string> removals,
                string primary) {
                    this.Match = match;
                    this.Selector = selector;
                    this.Replaces = replaces;
                    this.Memberships = memberships;
                    this.Removals = removals;
                    this.Primary = primary;
            }
        }

    /// <summary>Checked catalog, in the catalog's own order.</summary>
    public sealed class CategoryPolicy
    {
        public int Schema { get; }
        public long Revision { get; }
        public IReadOnlyList<CategoryDefinition> Categories { get; }
        public IReadOnlyList<CategoryAssignment> Assignments { get; }
        /// <summary>
        /// CanonicalXml and Fingerprint are taken as given; this class neither computes the
        /// fingerprint nor compares it with the XML.
        /// </summary>
        public string CanonicalXml { get; }
        public string Fingerprint { get; }

        internal CategoryPolicy(int schema, long revision,
            IReadOnlyList<CategoryDefinition> categories,
            IReadOnlyList<CategoryAssignment> assignments, string canonicalXml,
            string fingerprint) {
                this.Schema = schema;
                this.Revision = revision;
                this.Categories = categories;
                this.Assignments = assignments;
                this.CanonicalXml = canonicalXml;
                this.Fingerprint = fingerprint;
        }
    }
}
