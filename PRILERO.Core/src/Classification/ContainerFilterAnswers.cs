namespace PRILERO.Core.Classification;

/// <summary>
/// Lays the store-filter categories over the category answers: an item a container type's own
/// check takes also belongs to that filter's <c>store.</c> category. While the filters are still
/// being read, the answers are not ready, so no rule decides on a half-read set. The last wrapper
/// is kept, so asking again with the same inputs returns the same object.
/// </summary>
public sealed class ContainerFilterAnswers
{
    /// <summary>Shared by every wrapper made here, so a new wrapper never repeats an old Generation.</summary>
    long generations;
    Layer last;

    /// <summary>The answers with the filters laid over them; a null filter set counts as no filters.</summary>
    public ICategoryAnswers Over(ICategoryAnswers facts, ContainerFilterSet filters, bool pending)
    {
        if (facts == null) throw new ArgumentNullException(nameof(facts));
        filters ??= ContainerFilterSet.Empty;
        if (last != null && ReferenceEquals(last.Facts, facts) && ReferenceEquals(last.Filters, filters) && last.Pending == pending)
            return last;
        return last = new Layer(this, facts, filters, pending);
    }

    sealed class Layer(ContainerFilterAnswers owner, ICategoryAnswers facts, ContainerFilterSet filters, bool pending) : ICategoryAnswers
    {
        internal ICategoryAnswers Facts => facts;
        internal ContainerFilterSet Filters => filters;
        internal bool Pending => pending;
        readonly Dictionary<string, ClassificationResult> resolved = new(StringComparer.Ordinal);
        long seen = long.MinValue;
        long generation;

        /// <summary>Moves on, to a value no wrapper had, whenever the underlying answers do.</summary>
        public long Generation { get { Sync(); return generation; } }

        public bool CategoriesReady => !pending && facts.CategoriesReady;

        /// <summary>The underlying result with one membership per filter that takes the item; null stays null.</summary>
        public ClassificationResult Resolve(string prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            Sync();
            if (resolved.TryGetValue(prefab, out var cached)) return cached;
            var result = facts.Resolve(prefab);
            var categories = filters.CategoriesOf(prefab);
            if (result == null || categories.Count == 0) return result;
            var added = categories.Select(category => new MembershipEvidence(category, ContainerFilterSet.Source,
                "Its store's own check takes it: " + (filters.ForCategory(category)?.Name ?? category) + "."));
            result = new ClassificationResult(result.Prefab, result.Primary, result.Quest, result.HasIcon, result.CatalogOnly,
                result.InstanceRarity, result.SelectedOverride, result.Memberships.Concat(added), result.Facets);
            // Only items some filter takes are kept, so the cache is bounded by the filter set.
            resolved[prefab] = result;
            return result;
        }

        void Sync()
        {
            if (seen == facts.Generation) return;
            seen = facts.Generation;
            generation = ++owner.generations;
            resolved.Clear();
        }
    }
}
