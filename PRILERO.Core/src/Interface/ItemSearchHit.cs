using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Interface;

public sealed class ItemSearchHit
{
    public string Prefab { get; }
    public string Name { get; }
    public string Category { get; }
    internal ItemSearchHit(string prefab, string name, string category)
    {
        Prefab = prefab;
        Name = name;
        Category = category;
    }
}
