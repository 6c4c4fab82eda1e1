using System;
using System.Collections.Generic;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface
{
    /// <summary>One category section in the PRILERO panel.</summary>
    public enum GridSection { Groups, Tools, Containers, Consumables, Fuels, Reagents, Other }

    /// <summary>The lit piece of a marked button.</summary>
    public enum GridMark { None, Box, Square }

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
}
