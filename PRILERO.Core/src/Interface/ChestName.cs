using System;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// The answer to where a chest is and what is on it, as plain data so both
    /// the status panel and the speech speak the same answer. A chest out of
    /// reach answers with its name, its distance and the stack it was last
    /// seen in.
    /// </summary>
    public sealed class ChestName : IEquatable<ChestName>
    {
        /// <summary>
        /// The constructor is private, so only Open and Away create chests, and both of them keep
        /// Name non-null.
        /// </summary>
        private ChestName(bool open, string name, long meters, StackPlace stack)
        {
            IsOpen = open;
            Name = name;
            Meters = meters;
            Stack = stack;
        }

        /// <summary>A chest the player has open. The game knows it, so it has no name.</summary>
        public static ChestName Open { get; } = new ChestName(true, "", 0, default(StackPlace));

        /// <summary>
        /// A chest away from the player, with its own name and distance, and
        /// the stack it was last seen in when there is one.
        /// </summary>
        public static ChestName Away(string name, long meters, StackPlace stack = default(StackPlace))
        {
            // A null name is stored as empty, so Said treats it as nearby and GetHashCode never
            // hashes null, which the ordinal comparer would throw on.
            return new ChestName(false, name ?? "", meters, stack);
        }

        /// <summary>True for the open chest, whose label is the game's.</summary>
        public bool IsOpen { get; }

        /// <summary>The chest's own label, or nothing when it has none.</summary>
        public string Name { get; }

        /// <summary>The distance, in meters.</summary>
        public long Meters { get; }

        /// <summary>Where the chest sits in its stack, when it is stacked.</summary>
        public StackPlace Stack { get; }

        /// <summary>The same chest under another name, keeping the distance and the stack.</summary>
        public ChestName Named(string name)
        {
            // The open chest carries no name of its own, so renaming it returns it unchanged.
            return IsOpen ? this : Away(name, Meters, Stack);
        }

        /// <summary>
        /// The chest as the speech speaks it: the open chest as "this chest",
        /// one without a name as nearby, another by name so many meters away,
        /// with its place in the stack said beside it when there is one.
        /// </summary>
        public Message Said
        {
            get
            {
                if (IsOpen)
                    return Message.Of("prilero_where_chest_this");
                // A blank or whitespace-only name counts as no name, and the distance is then not
                // spoken either.
                if (string.IsNullOrWhiteSpace(Name))
                    return Message.Of("prilero_where_chest_nearby");
                var place = ChestPlaceText.Stack(Stack);
                // A null place picks the sentence without a stack position.
                return place == null
                    ? Message.Of("prilero_where_chest_away").With("chest", Name).With("meters", Meters)
                    : Message.Of("prilero_where_chest_away_at").With("chest", Name).With("meters", Meters).With("place", place);
            }
        }

        public bool Equals(ChestName other)
        {
            return other != null && other.IsOpen == IsOpen && other.Name == Name
                && other.Meters == Meters && other.Stack.Equals(Stack);
        }

        public override bool Equals(object obj)
        {
            return obj is ChestName other && Equals(other);
        }

        public override int GetHashCode()
        {
            // This hashes the same fields Equals compares, with the name ordinal to match string
            // ==, so equal chests hash equally.
            return StringComparer.Ordinal.GetHashCode(Name) ^ Meters.GetHashCode()
                ^ (IsOpen ? 1 : 0) ^ Stack.GetHashCode();
        }

        public override string ToString()
        {
            // This is a diagnostic form only, e.g. "Shed 12 m 2/3" for the second of three stacked
            // chests.
            return IsOpen ? "(open)" : Name + " " + Meters + " m" + (Stack.Stacked ? " " + Stack.Place + "/" + Stack.Size : "");
        }
    }
}
