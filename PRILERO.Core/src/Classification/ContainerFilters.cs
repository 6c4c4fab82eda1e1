using System.Text;

namespace PRILERO.Core.Classification;

/// <summary>One container's own take/refuse filter: one type and everything the game's own drop check accepts in it.</summary>
public sealed class ContainerFilter
{
    readonly HashSet<string> members;
    public string Prefab { get; }
    public string Category { get; }
    public string Name { get; }
    public string? Mod { get; }
    public string? Piece { get; }
    public IReadOnlyCollection<string> Members => members;
    public int Count => members.Count;
    internal ContainerFilter(string prefab, string category, string name,
        IEnumerable<string> takes, string? mod = null, string? piece = null)
    {
        Prefab = prefab; Category = category; Name = name;
        Mod = mod; Piece = piece;
        members = new HashSet<string>(takes, StringComparer.Ordinal);
    }
    /// <summary>
    /// A null item is never taken.
    /// </summary>
    public bool Takes(string item) => item is not null && members.Contains(item);

    /// <summary>
    /// Narrows a grab decision to what the chest takes.
    /// </summary>
    public static ChestRuleDecision Narrow(ChestRuleDecision decision, ContainerFilter? filter,
        string item)
        => decision == ChestRuleDecision.Accept && filter is not null && !filter.Takes(item)
            ? ChestRuleDecision.Reject : decision;

    /// <summary>
    /// A missing filter refuses nothing.
    /// </summary>
    public static bool Refuses(ContainerFilter? filter, string item)
        => filter is not null && !filter.Takes(item);
}

/// <summary>
/// The discovered types a PRILERO chest filters by, and the item space they choose over.
/// </summary>
/// <remarks>
/// A category is one <see cref="ContainerFilter"/> per type, grouped by mod and weapon piece.
/// Every filter is also a <see cref="ClassificationCategory"/> under the <c>store.</c> prefix.
/// </remarks>
public sealed class ContainerFilterSet
{
    public const string CategoryPrefix = "store.";
    public const string Source = "container-filter";
    /// <summary>Menu order of the filter categories.</summary>
    public const int DisplayRank = 900;
    public const int MaximumFilters = 256;
    static long generations;
    ClassificationTaxonomy? extendedFrom;
    ClassificationTaxonomy? extended;
    public IReadOnlyList<ContainerFilter> Filters { get; }
    public CategoryGrouping Grouping { get; }
    /// <summary>Distinguishes two builds of the same types.</summary>
    public long Generation { get; }
    public int Types { get; }
    /// <summary>Categories dropped when extending the taxonomy would exceed its category bound.</summary>
    public int Dropped { get; private set; }
    /// <summary>
    /// Generation 0 belongs only to this empty set, because From always increments first and so
    /// starts at 1.
    /// </summary>
    public static readonly ContainerFilterSet Empty = new(Array.Empty<ContainerFilter>(), 0, 0);
    readonly Dictionary<string, ContainerFilter> byPrefab = new(StringComparer.Ordinal);
    readonly Dictionary<string, ContainerFilter> byCategory = new(StringComparer.Ordinal);
    readonly Dictionary<string, string[]> byItem = new(StringComparer.Ordinal);
    readonly object gate = new();
    /// <summary>
    /// Memoised payloads keyed by category and rank. They are cleared whenever Extend builds a new
    /// taxonomy.
    /// </summary>
    readonly Dictionary<(string category, int rank), string> automatic = new();
    ContainerFilterSet(IReadOnlyList<ContainerFilter> filters, int types, long generation)
    {
        Filters = filters; Types = types; Generation = generation;
        Grouping = filters.Count == 0 ? CategoryGrouping.None
            : new CategoryGrouping(filters.Select(x => (x.Category, x.Mod, x.Name, x.Piece)));
        foreach (var filter in filters) { byPrefab[filter.Prefab] = filter; byCategory[filter.Category] = filter; }
        // Each item maps to every filter category that takes it, sorted ordinally so lookups are
        // deterministic.
        foreach (var group in filters.SelectMany(f =>
            f.Members.Select(m => (item: m, f.Category))).GroupBy(x => x.item, StringComparer.Ordinal))
            byItem[group.Key] = group.Select(x => x.Category)
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Builds the set from discovery answers; only types that refused at least one asked item get a filter.
    /// </summary>
    public static ContainerFilterSet From(
        IEnumerable<(ContainerTypeInfo Type, IReadOnlyCollection<string> Detected)> answers, int asked)
    {
        if (answers is null) throw new ArgumentNullException(nameof(answers));
        // Sorting by prefab decides, independently of input order, which duplicate answer counts
        // and which colliding type gets the hashed id.
        var ordered = answers.OrderBy(x => x.Type.Prefab, StringComparer.Ordinal).ToList();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var types = new HashSet<string>(StringComparer.Ordinal);
        var filters = new List<ContainerFilter>();
        foreach (var (info, detected) in ordered)
        {
            // Only the first answer per prefab counts. A type that accepted every asked item
            // refuses nothing, so it gets no filter, but it still counts toward Types.
            if (!types.Add(info.Prefab) || detected.Count >= asked) continue;
            // At 256 filters the scan stops, and later types are not counted in Types.
            if (filters.Count == MaximumFilters) break;
            var id = CategoryId(info.Prefab);
            // Two prefabs can lower to the same stem, such as "Chest" and "chest". The later one
            // falls back to the hashed id, and it is skipped if that collides too.
            if (!identifiers.Add(id))
            {
                id = CategoryId(info.Prefab, true);
                if (!identifiers.Add(id)) continue;
            }
            filters.Add(new ContainerFilter(info.Prefab, id, info.Name, detected, info.Mod, info.Piece));
        }
        // Interlocked keeps generations distinct across concurrent builds.
        return new ContainerFilterSet(filters.AsReadOnly(),
            types.Count, Interlocked.Increment(ref generations));
    }
    /// <summary>The filter of this type, if it has one.</summary>
    public ContainerFilter? ForPrefab(string? prefab)
        => prefab is not null && byPrefab.TryGetValue(prefab, out var f) ? f : null;
    public ContainerFilter? ForCategory(string? category)
        => category is not null && byCategory.TryGetValue(category, out var f) ? f : null;
    /// <summary>The filter categories an item belongs to.</summary>
    public IReadOnlyList<string> CategoriesOf(string? item)
        => item is not null && byItem.TryGetValue(item, out var ids) ? ids : Array.Empty<string>();
    public static bool IsFilterCategory(string id)
        => id is not null && id.StartsWith(CategoryPrefix, StringComparison.Ordinal);
    /// <summary>
    /// The stable category identifier for a prefab: its lowercased identifier-safe characters, or, when
    /// hashed, empty or too long, a truncated stem with an FNV-1a suffix over the prefab's UTF-8 bytes.
    /// </summary>
    public static string CategoryId(string prefab, bool hashed = false)
    {
        if (prefab is null) throw new ArgumentNullException(nameof(prefab));
        var stem = new StringBuilder(prefab.Length);
        foreach (var c in prefab.ToLowerInvariant())
            stem.Append((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c is '_' or '-' ? c : '_');
        var lowered = stem.ToString();
        // With the 6-character "store." prefix, a plain id is at most 64 characters.
        if (!hashed && lowered.Length is > 0 and <= 58) return CategoryPrefix + lowered;
        // The tag hashes the original prefab, not the lowered stem, so "Chest" and "chest" get
        // different tags.
        var tag = Fnv(prefab).ToString("x8");
        // 49 stem characters, the dash and 8 hex digits make 58, the same bound as a plain stem.
        return CategoryPrefix + (lowered.Length > 49 ? lowered[..49] : lowered) + "-" + tag;
    }
    /// <summary>The category's display name: the type's own, stripped of control characters and bounded.</summary>
    internal static string CategoryName(string? name, string prefab)
    {
        var text = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (text.Length > 128) text = text[..128].TrimEnd();
        // Dropping a trailing high surrogate keeps the cut at 128 from splitting a surrogate pair.
        if (text.Length is not 0 && char.IsHighSurrogate(text[^1])) text = text[..^1];
        return text.Length is not 0 ? text
            : prefab.Length > 128 ? prefab[..128] : prefab;
    }
    static uint Fnv(string text)
    {
        var hash = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(text))
            unchecked { hash = (hash ^ b) * 16777619u; }
        return hash;
    }
    /// <summary>
    /// The taxonomy extended with one category per filter, found in place or added under the
    /// taxonomy's category bound. A result is cached for the last base taxonomy. Filters over
    /// the bound are counted as <see cref="Dropped"/>.
    /// </summary>
    public ClassificationTaxonomy Extend(ClassificationTaxonomy baseTaxonomy)
    {
        if (baseTaxonomy is null) throw new ArgumentNullException(nameof(baseTaxonomy));
        // Without filters the base taxonomy is returned unchanged and Dropped stays 0.
        if (Filters.Count == 0) return baseTaxonomy;
        lock (gate)
        {
            // The cache matches by reference only, so an equal but distinct taxonomy is rebuilt.
            if (extendedFrom is { } cached && ReferenceEquals(extendedFrom, baseTaxonomy))
                return extended!;
            // Generated categories are not carried over. A filter whose category the base already
            // has is not added again.
            var categories = baseTaxonomy.Categories.Values.Where(x => !x.Generated).ToList();
            // The bound is 512 categories. With 500 carried over, 12 filters fit and the rest
            // count as Dropped.
            var room = ClassificationTaxonomy.MaximumNamedCategories - categories.Count;
            var dropped = 0;
            foreach (var filter in Filters)
            {
                if (baseTaxonomy.Categories.ContainsKey(filter.Category)) continue;
                if (room <= 0) { dropped++; continue; }
                categories.Add(new ClassificationCategory(filter.Category, filter.Name, DisplayRank));
                room--;
            }
            Dropped = dropped;
            extended = new ClassificationTaxonomy(categories);
            extendedFrom = baseTaxonomy;
            // Memoised payloads were built against the previous taxonomy, so they are discarded.
            automatic.Clear();
            return extended;
        }
    }
    /// <summary>
    /// The serialized rules that take exactly one filter's category at the given rank, or null
    /// when the extended taxonomy lacks that category. The payload is built once per category
    /// and rank and memoised.
    /// </summary>
    public string? AutomaticPayload(ContainerFilter filter, int rank,
        ClassificationTaxonomy baseTaxonomy)
    {
        if (filter is null) throw new ArgumentNullException(nameof(filter));
        // Extend takes the gate itself, so it runs before this method locks.
        var taxonomy = Extend(baseTaxonomy);
        // Returns null when the category was dropped, or when the filter is not the one this set
        // holds for that category.
        if (!taxonomy.Categories.ContainsKey(filter.Category) || !ReferenceEquals(ForCategory(filter.Category), filter))
            return null;
        lock (gate)
        {
            if (automatic.TryGetValue((filter.Category, rank), out var memo)) return memo;
            var payload = PRILERO.Core.Transfers.ContainerPolicyEnvelope.Serialize(0, new ChestRules(
                taxonomy, ChestRuleState.Configured,
                new[] { new ClassificationFilterRule(taxonomy, new[] { filter.Category }) },
                null, null, rank, false, false));
            automatic[(filter.Category, rank)] = payload;
            return payload;
        }
    }
}

/// <summary>One discovered container type as the filter set needs it: an identity and its menu name.</summary>
public sealed class ContainerTypeInfo
{
    public string Prefab { get; }
    public string Name { get; }
    public string AskKey { get; }
    public string? Mod { get; }
    public string? Piece { get; }
    /// <param name="prefab">The inventory-owning prefab the filter is bound to.</param>
    /// <param name="name">The menu name; control characters are stripped and the text bounded.</param>
    /// <param name="askKey">Identity of the resource-picker panel that fills the filter.</param>
    /// <param name="mod">The mod section the type sits under in the picker panel, if discovery observed it.</param>
    /// <param name="piece">The weapon piece under the mod, if discovery observed one.</param>
    public ContainerTypeInfo(string prefab, string name, string askKey,
        string? mod = null, string? piece = null)
    {
        ClassificationValidation.Text(prefab, 2048); Prefab = prefab;
        Name = ContainerFilterSet.CategoryName(name, prefab);
        AskKey = askKey ?? throw new ArgumentNullException(nameof(askKey));
        // A blank mod or piece becomes null. Any other value is cleaned like a name, so one that
        // is only control characters falls back to the prefab.
        Mod = string.IsNullOrWhiteSpace(mod) ? null
            : ContainerFilterSet.CategoryName(mod, prefab);
        Piece = string.IsNullOrWhiteSpace(piece) ? null
            : ContainerFilterSet.CategoryName(piece, prefab);
    }
}

/// <summary>
/// The synchronous core of the auto-filter build: one source instance per distinct resource
/// panel asks every profile item once, and the items it accepts define its filter. An invalid
/// read fails the whole build.
/// </summary>
public sealed class ContainerFilterBuild
{
    readonly IReadOnlyList<ContainerTypeInfo> types;
    readonly IReadOnlyList<string> items;
    readonly Func<int, int, bool?> ask;
    readonly int[] representativeOf;
    int type;
    int item;
    public bool Done { get; private set; }
    public bool Failed { get; private set; }
    public long Asks { get; private set; }
    public ContainerFilterSet? Result { get; private set; }
    /// <summary>Resource panels actually asked: types sharing an identity reuse the first one's answers.</summary>
    public int Groups => representatives.Count;
    readonly List<int> representatives = new();
    readonly Dictionary<int, List<string>> accepted = new();
    public ContainerFilterBuild(IReadOnlyList<ContainerTypeInfo> types, IReadOnlyList<string> items,
        Func<int, int, bool?> ask)
    {
        this.types = types ?? throw new ArgumentNullException(nameof(types));
        this.items = items ?? throw new ArgumentNullException(nameof(items));
        this.ask = ask ?? throw new ArgumentNullException(nameof(ask));
        // Each type maps to the first type sharing its AskKey. With keys A, B, A, representatives
        // are 0 and 1, and type 2 reuses type 0.
        representativeOf = new int[types.Count];
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < types.Count; i++)
        {
            if (!seen.TryGetValue(types[i].AskKey, out var rep))
            {
                seen.Add(types[i].AskKey, rep = i);
                representatives.Add(i);
                accepted.Add(i, new List<string>());
            }
            representativeOf[i] = rep;
        }
        // With nothing to ask, the build finishes at once. With no items, asked is 0, so no type
        // gets a filter.
        if (items.Count == 0 || representatives.Count == 0) Finish();
    }
    /// <summary>
    /// Runs while the pump allows more asks. An ask answering null fails the build.
    /// </summary>
    public bool Step(Func<bool> more)
    {
        if (more is null) throw new ArgumentNullException(nameof(more));
        // Resumes from the saved type and item positions. Once Done, it returns immediately
        // without asking.
        while (!Done && more())
        {
            // The ask callback receives the representative's index into types, not its position
            // among representatives.
            var panel = representatives[type];
            var grab = ask(panel, item);
            Asks++;
            // A failed build never calls Finish, so Result stays null.
            if (grab is null) { Failed = true; Done = true; break; }
            if (grab == true) accepted[panel].Add(items[item]);
            if (++item == items.Count)
            {
                item = 0;
                if (++type == representatives.Count) Finish();
            }
        }
        return Done;
    }
    void Finish()
    {
        Done = true;
        // Every type gets its representative's answers, measured against the full item count.
        Result = ContainerFilterSet.From(
            Enumerable.Range(0, types.Count).Select(i => (types[i],
                (IReadOnlyCollection<string>)(accepted.TryGetValue(representativeOf[i], out var set) ? set : new List<string>()))),
            items.Count);
    }
}
