using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Classification
{
    /// <summary>Derived umbrella evidence, recognized by its source marker.</summary>
    public static class CategoryClosure
    {
        /// <summary>
        /// IsDerived matches this marker exactly and ordinally. Apply refuses input rows that carry
        /// it.
        /// </summary>
        public const string Source = "taxonomy:closure";

        public static bool IsDerived(MembershipEvidence row) =>
            row != null && StringComparer.Ordinal.Equals(row.Source, Source);

        /// <summary>Membership facts close under taxonomy and implicit-Other hierarchy facts before policy sees them.
        /// The added rows cite only the lower fact that caused them. They are not original READ evidence.</summary>
        public static IReadOnlyList<MembershipEvidence> Apply(
            IReadOnlyList<MembershipEvidence> memberships, ClassificationTaxonomy taxonomy)
        {
            // Either argument being null throws.
            if (memberships == null || taxonomy == null) throw new ArgumentNullException(nameof(memberships));
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in memberships)
            {
                // Feeding closure output back in would re-derive rows already present, so it is
                // refused. A null row also throws.
                if (row == null || IsDerived(row))
                    throw new ArgumentException("Closure input cannot contain derived memberships.");
                taxonomy.Require(row.Category);
                present.Add(row.Category);
            }
            var added = new List<MembershipEvidence>();
            // First close toward the root, then add the Other child of every category without a named child present.
            foreach (var category in present.ToArray().OrderBy(x => x, StringComparer.Ordinal))
                for (var parent = taxonomy.ParentOf(category); parent != null; parent = taxonomy.ParentOf(parent))
                    if (present.Add(parent)) added.Add(new MembershipEvidence(parent, Source, $"Umbrella of {category}."));
            // Holds every present category, including umbrellas added above. Other children added
            // here are enqueued, so an Other child's own Other child is considered too.
            var queue = new Queue<string>(present.OrderBy(x => x, StringComparer.Ordinal));
            while (queue.Count > 0)
            {
                var category = queue.Dequeue(); var otherChild = taxonomy.OtherOf(category);
                // Any present child suppresses the Other row, including one added earlier in this
                // pass.
                if (otherChild != null && !taxonomy.ChildrenOf(category).Any(present.Contains))
                {
                    present.Add(otherChild); queue.Enqueue(otherChild);
                    added.Add(new MembershipEvidence(otherChild, Source, $"No named subcategory of {category}."));
                }
            }
            // With nothing added, the input list instance itself is returned. Otherwise the
            // original rows come first and the added rows follow.
            if (added.Count == 0) return memberships;
            var combined = new List<MembershipEvidence>(memberships.Count + added.Count);
            combined.AddRange(memberships); combined.AddRange(added); return combined;
        }

        /// <summary>Only rows that the closure did not add.</summary>
        public static IEnumerable<MembershipEvidence> Underived(IEnumerable<MembershipEvidence> memberships) =>
            memberships.Where(x => !IsDerived(x));
    }

    /// <summary>One mod-owned row in the tree. Exact raw mod IDs group; display text never creates identity.</summary>
    public sealed class CategoryGroup
    {
        public const string IdPrefix = "heading:";
        public string Id { get; }
        public string Mod { get; }
        public IReadOnlyList<string> Categories { get; }
        /// <summary>
        /// A null mod gives the Id "heading:" with nothing after it.
        /// </summary>
        internal CategoryGroup(string mod, IReadOnlyList<string> categories)
        { Mod = mod; Categories = categories; Id = IdPrefix + mod; }

        // Heading text naming the mod that reports the grouped categories.
        public Message Heading(int count) => Mod == null
            ? Message.Of("prilero_tree_stores_unnamed").With("count", count)
            : Message.Of("prilero_tree_stores").With("mod", Mod).With("count", count);

        public static Message Tip => Message.Of("prilero_tree_stores_tip");
        public static bool IsHeading(string id) => id != null && id.StartsWith(IdPrefix, StringComparison.Ordinal);
    }

    /// <summary>Pure display grouping. Ordinal comparison keeps the order identical on every client.</summary>
    public sealed class CategoryGrouping
    {
        public IReadOnlyList<CategoryGroup> Groups { get; }
        private readonly Dictionary<string, CategoryGroup> byCategory =
            new Dictionary<string, CategoryGroup>(StringComparer.Ordinal);
        private readonly Dictionary<string, (string Taxonomy, string Short)> shortNames =
            new Dictionary<string, (string Taxonomy, string Short)>(StringComparer.Ordinal);
        public static readonly CategoryGrouping None = new CategoryGrouping(Array.Empty<(string, string, string, string)>());

        public CategoryGrouping(IEnumerable<(string Category, string Mod, string TaxonomyName, string ShortName)> members)
        {
            if (members == null) throw new ArgumentNullException(nameof(members));
            // Null categories are dropped. The first row per category, in input order, wins.
            var rows = members.Where(x => x.Category != null)
                .GroupBy(x => x.Category, StringComparer.Ordinal)
                .Select(x => x.First()).ToList(); // reporting sources repeat a category; one row is enough
            var list = new List<CategoryGroup>();
            // Blank mods group as unnamed. Names are trimmed, so " X" and "X" form one group.
            foreach (var group in rows.GroupBy(x => string.IsNullOrWhiteSpace(x.Mod) ? null : x.Mod.Trim(), StringComparer.Ordinal)
                .OrderBy(x => x.Key == null ? 1 : 0).ThenBy(x => x.Key, StringComparer.Ordinal))
            {
                var heading = new CategoryGroup(group.Key, group.Select(x => x.Category)
                    .OrderBy(x => x, StringComparer.Ordinal).ToArray());
                list.Add(heading);
                foreach (var member in group)
                {
                    // Duplicates were removed above, so each category maps to exactly one heading.
                    byCategory[member.Category] = heading;
                    // No taxonomy = no name claim.
                    if (!string.IsNullOrWhiteSpace(member.ShortName) && member.TaxonomyName != null)
                        shortNames[member.Category] = (member.TaxonomyName, member.ShortName.Trim());
                }
            }
            Groups = list.AsReadOnly();
        }

        /// <summary>Which section draws this category. Null means unreported.</summary>
        public CategoryGroup Of(string category) =>
            category != null && byCategory.TryGetValue(category, out var group) ? group : null;

        /// <summary>The short name this mod claims for the category inside its own heading; the given text elsewhere.
        /// Claimed only when the claimant's taxonomy name matches.</summary>
        public string UnderHeading(string category, string taxonomyName, string shown) =>
            category != null && shortNames.TryGetValue(category, out var claim) &&
            StringComparer.Ordinal.Equals(claim.Taxonomy, taxonomyName) ? claim.Short : shown;
    }

    /// <summary>Display name root. Deliberately payload-free so every runtime can resolve a wire ID.</summary>
    public sealed class CategoryNames
    {
        public ClassificationTaxonomy Taxonomy { get; }
        private readonly Dictionary<string, string> shown = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Func<Message, string> format;

        public CategoryNames(ClassificationTaxonomy taxonomy, Func<Message, string> format)
        {
            Taxonomy = taxonomy ?? throw new ArgumentNullException(nameof(taxonomy));
            this.format = format ?? throw new ArgumentNullException(nameof(format));
        }

        /// <summary>Either a formatted host Message or a fallback string. IDs are ordinal-compared; duplicate labels are legal.</summary>
        public string Shown(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            // Cached values are never refreshed, so a later change in format output is not seen
            // for ids already cached.
            if (shown.TryGetValue(id, out var value)) return value;
            var name = Of(Taxonomy, id);
            value = name is Message message ? format(message) : (string)name;
            // The cache stops growing at 2048 entries. Later ids are formatted on every call.
            if (shown.Count < 2048) shown[id] = value;
            return value;
        }

        public string Format(Message message) => format(message ?? throw new ArgumentNullException(nameof(message)));

        /// <summary>A Message, or a string for unknown wire IDs and for categories without a name key.</summary>
        public static object Of(ClassificationTaxonomy taxonomy, string id)
        {
            if (taxonomy == null) throw new ArgumentNullException(nameof(taxonomy));
            // A null id yields "" and an unknown id yields the id itself.
            if (id == null || !taxonomy.Categories.TryGetValue(id, out var category)) return id ?? "";
            // Generated categories use their stored Parent, and other categories use the
            // taxonomy's parent.
            var parentId = category.Generated ? category.Parent : taxonomy.ParentOf(id);
            // Named as the umbrella's Other when the category is generated, or when it is the
            // parent's Other child still carrying the default Other name. A custom name is kept.
            if (parentId != null && taxonomy.Categories.TryGetValue(parentId, out var parent) && (category.Generated ||
                (taxonomy.OtherOf(parentId) == id && StringComparer.Ordinal.Equals(category.Name, ClassificationCategory.OtherName(parent)))))
                return parent.Name.Length <= 120
                    ? With(Message.Of("prilero_category_other_name"), "umbrella", Of(taxonomy, parent.Id))
                    : Message.Of("prilero_category_other_alone_name");
            // Falls back to the raw Name when no name key is set.
            return category.NameKey == null ? (object)category.Name : Message.Of(category.NameKey);
        }

        /// <summary>
        /// Of returns only a Message or a string, so its result always fits here.
        /// </summary>
        public static Message With(Message message, string name, object categoryName)
            => categoryName is Message nested ? message.With(name, nested)
             : categoryName is string scalar ? message.With(name, scalar)
             : throw new ArgumentException("A category name is a message or a string.", nameof(categoryName));
    }

    public sealed class CategoryTreeRow
    {
        public string Id { get; }
        public string Name { get; }
        public int Depth { get; }
        public CategorySelectionState State { get; }
        public bool HasChildren { get; }
        public bool Expanded { get; }
        public bool Heading { get; }
        internal CategoryTreeRow(string id, string name, int depth, CategorySelectionState state,
            bool hasChildren, bool expanded, bool heading = false)
        { Id = id; Name = name; Depth = depth; State = state; HasChildren = hasChildren; Expanded = expanded; Heading = heading; }
    }
}
