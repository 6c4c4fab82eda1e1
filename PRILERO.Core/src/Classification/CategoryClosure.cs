/*
 * Extends a list of category memberships with derived rows: first every ancestor of a listed
 * category, then a parent's "other" category when none of its children is in the set. Derived rows
 * carry Source "taxonomy:closure", so IsDerived can spot them and Underived can strip them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PRILERO.Core.Classification {
    public static class CategoryClosure {
        public const string Source = "taxonomy:closure";
        public static bool IsDerived(MembershipEvidence row) { return row != null && StringComparer.Ordinal.Equals(row.Source, Source); }
        public static IReadOnlyList<MembershipEvidence> Apply(IReadOnlyList<MembershipEvidence> memberships, ClassificationTaxonomy taxonomy) {
            // Either argument being null throws, with "memberships" as the name in both cases.
            if (memberships == null || taxonomy == null) throw new ArgumentNullException("memberships");
            // Derived rows are rejected so the closure is never applied to its own output, and
            // each category must pass taxonomy.Require.
            var closed = new HashSet<string>(StringComparer.Ordinal); foreach (var row in memberships) { if (row == null || IsDerived(row)) throw new ArgumentException("Closure input cannot contain derived memberships."); taxonomy.Require(row.Category); closed.Add(row.Category); }
            var derived = new List<MembershipEvidence>();
            foreach (var id in closed.OrderBy(x => x, StringComparer.Ordinal).ToArray()) {
                // closed.Add returns false for a category already present, so each ancestor is
                // derived at most once even when several ids share it.
                for (var parent = taxonomy.ParentOf(id); parent != null; parent = taxonomy.ParentOf(parent)) if (closed.Add(parent)) derived.Add(new MembershipEvidence(parent, Source, "Umbrella of " + id + "."));
            }
            var pending = new Queue<string>(closed.OrderBy(x => x, StringComparer.Ordinal));
            // An added "other" category is queued as well, so its own "other" child can be added
            // in turn when it has no child in the set either.
            while (pending.Count > 0) { var parent = pending.Dequeue(); var other = taxonomy.OtherOf(parent); if (other != null && !taxonomy.ChildrenOf(parent).Any(closed.Contains)) { closed.Add(other); pending.Enqueue(other); derived.Add(new MembershipEvidence(other, Source, "No named subcategory of " + parent + ".")); } }
            // Returns the input instance unchanged when nothing was derived.
            if (derived.Count == 0) return memberships;
            var result = new List<MembershipEvidence>(memberships.Count + derived.Count); result.AddRange(memberships); result.AddRange(derived); return result;
        }
        public static IEnumerable<MembershipEvidence> Underived(IEnumerable<MembershipEvidence> memberships) { return memberships.Where(x => !IsDerived(x)); }
    }
}
