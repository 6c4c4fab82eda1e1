using System;
using System.Collections.Generic;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface;

/// <summary>
/// One thing the panel can offer: an item with its classification, an optional look-at
/// description, and whether it is listed or preferred.
/// </summary>
public sealed class GridSource
{
    public string Prefab { get; }
    public string Name { get; }
    public ClassificationResult Item { get; }

    /// <summary>Whether this source is listed.</summary>
    public bool Listed { get; }
    /// <summary>
    /// This is an optional look-at description, and it is null when none was given.
    /// </summary>
    public string Look { get; }

    /// <summary>Whether this source is preferred.</summary>
    public bool Preferred { get; }

    public GridSource(string prefab, string name, ClassificationResult item, bool listed = true, string look = null, bool preferred = false)
    {
        // A prefab is required. The display name falls back to the prefab when it is missing
        // or empty, so Name is null only if the prefab is.
        Prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
        Name = string.IsNullOrEmpty(name) ? prefab : name;
        Item = item;
        Listed = listed;
        Look = look;
        Preferred = preferred;
    }
}
