using System;
using System.Collections.Generic;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface;

/// <summary>
/// One button the PRILERO panel shows: either a concrete item or a whole group.
/// </summary>
public sealed class GridEntry
{
    public string Prefab { get; }
    public string Name { get; }
    public GridSection Section { get; }
    public GridMark Mark { get; }
    public bool Taken { get; }

    /// <summary>Every prefab this button answers for, or just <see cref="Prefab"/>.</summary>
    public IReadOnlyList<string> Copies { get; }

    /// <summary>The group highlighting targets (group buttons only).</summary>
    public string Group { get; }

    /// <summary>
    /// Copies falls back to a one-element list holding the prefab, so it is never null and
    /// always includes something to match.
    /// </summary>
    internal GridEntry(string prefab, string name, GridSection section, GridMark mark, bool taken,
        IReadOnlyList<string> copies = null, string group = null)
    {
        Prefab = prefab;
        Name = name;
        Section = section;
        Mark = mark;
        Taken = taken;
        Copies = copies ?? new[] { prefab };
        // Group stays null when none is given.
        Group = group;
    }
}
