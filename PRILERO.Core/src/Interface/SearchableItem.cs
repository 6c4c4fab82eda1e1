using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Interface;

public sealed class SearchableItem
{
    public string Prefab { get; }
    public string Name { get; }
    public IReadOnlyList<string> Categories { get; }
    public SearchableItem(string prefab, string name, IEnumerable<string> categories)
    {
        Prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
        // A blank name falls back to the prefab so every item has text to show and search.
        Name = string.IsNullOrWhiteSpace(name) ? prefab : name;
        Categories = Array.AsReadOnly((categories ?? throw new ArgumentNullException(nameof(categories)))
            .Distinct(StringComparer.Ordinal).ToArray());
    }
}
