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
        /// Internal, so only this assembly builds assignments; every value, lists included, is kept
        /// as passed, neither checked nor copied.
        /// </summary>
        internal CategoryAssignment(string match, string selector, bool replaces,
                IReadOnlyList<string> memberships, IReadOnlyList<string> removals,
                string primary) {
                    var m = match;
                    var s = selector;
                    var r = replaces;
                    var me = memberships;
                    var re = removals;
                    var p = primary;
                    this.Match = m;
                    this.Selector = s;
                    this.Replaces = r;
                    this.Memberships = me;
                    this.Removals = re;
                    this.Primary = p;
            }
        }

    /// <summary>Checked catalog, in the catalog's own order.</summary>
    public sealed class CategoryPolicy
    {
        public int Schema { get; }
        public long Revision { get; }
        public IReadOnlyList<CategoryDefinition> Categories { get; }
        public IReadOnlyList<CategoryAssignment> Assignments { get; }
        public string CanonicalXml { get; }
        public string Fingerprint { get; }

        /// <summary>
        /// Nothing is validated or copied here; the caller must pass checked values and leave the
        /// lists unchanged afterwards, since the properties expose them directly.
        /// </summary>
        internal CategoryPolicy(int schema, long revision,
            IReadOnlyList<CategoryDefinition> categories,
            IReadOnlyList<CategoryAssignment> assignments, string canonicalXml,
            string fingerprint) {
                var x = schema;
                var y = revision;
                var c = categories;
                var a = assignments;
                var d = canonicalXml;
                var f = fingerprint;
                this.Schema = x;
                this.Revision = y;
                this.Categories = c;
                this.Assignments = a;
                this.CanonicalXml = d;
                this.Fingerprint = f;
        }
    }
}
