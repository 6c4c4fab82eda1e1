/*
 * Immutable records for a category policy: definitions with an id and display name, assignments
 * holding a match, a selector, a membership list and a primary, and a policy that bundles both
 * lists with a revision, canonical XML text and a fingerprint. The internal constructors mean only
 * code in this assembly can build them, and each stores its arguments as given without any checks.
 */
using System.Collections.Generic;

namespace PRILERO.Core.Policy
{
    public sealed class CategoryDefinition
    {
        public string Id { get; }
        public string DisplayName { get; }
        internal CategoryDefinition(string id, string displayName) { Id = id; DisplayName = displayName; }
    }
    public sealed class CategoryAssignment
    {
        public string Match { get; }
        public string Selector { get; }
        /// <summary>
        /// The list reference is kept as passed, not copied.
        /// </summary>
        public IReadOnlyList<string> Memberships { get; }
        public string Primary { get; }
        internal CategoryAssignment(
            string match,
            string selector,
            IReadOnlyList<string> memberships,
            string primary
        )
        {
            Match = match; Selector = selector; Memberships = memberships; Primary = primary;
        }
    }
    /// <summary>
    /// CanonicalXml and Fingerprint are stored as passed and nothing here derives one from the
    /// other, so any agreement between them rests on the code that constructs the policy.
    /// </summary>
    public sealed class CategoryPolicy
    {
        public long Revision { get; }
        public IReadOnlyList<CategoryDefinition> Categories { get; }
        public IReadOnlyList<CategoryAssignment> Assignments { get; }
        public string CanonicalXml { get; }
        public string Fingerprint { get; }
        internal CategoryPolicy(
            long revision,
            IReadOnlyList<CategoryDefinition> categories,
            IReadOnlyList<CategoryAssignment> assignments,
            string canonicalXml,
            string fingerprint
        )
        {
            Revision = revision; Categories = categories; Assignments = assignments;
            CanonicalXml = canonicalXml; Fingerprint = fingerprint;
        }
    }
}
