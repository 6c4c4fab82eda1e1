using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// One stack in the range, as the suggestions see it.
    /// </summary>
    public sealed class SuggestionStack
    {
        public SuggestionStack(string prefab, IEnumerable<string> categories, bool accepted, bool never = false)
        {
            // A null category list becomes empty. The array copy keeps later changes to the
            // caller's sequence from showing here.
            Prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
            Categories = (categories ?? Array.Empty<string>()).ToArray();
            Accepted = accepted;
            Never = never;
        }

        /// <summary>The item's prefab name.</summary>
        public string Prefab { get; }

        /// <summary>The categories the item is tagged with.</summary>
        public IReadOnlyList<string> Categories { get; }

        /// <summary>Whether a rule already accepts the item.</summary>
        public bool Accepted { get; }

        /// <summary>Whether the item is marked never to be suggested.</summary>
        public bool Never { get; }
    }
}
