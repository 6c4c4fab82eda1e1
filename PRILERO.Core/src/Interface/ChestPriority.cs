/*
 * Translates between the game's stored chest ranks, where bigger means sooner, and a 1-to-10
 * player scale where 1 is the highest priority. It names each level by band, builds headings,
 * tooltips and short phrases, and steps levels without leaving the scale. ChestSpot and StackPlace
 * are small value types with exact field-by-field equality.
 */
using System;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// Chest priority as players name it. The native game stores rank numbers, so the
    /// 1..10 scale lives here: level 1 is the highest priority and level 10 the lowest.
    /// </summary>
    public static class ChestPriority
    {
        public const int Highest = 1;
        public const int Lowest = 10;
        public const int Default = 5;

        /// <summary>Native rank, where bigger means sooner, to the nicer player number.</summary>
        public static int Level(int rank)
        {
            // Ranks 4 and above all map to level 1, and ranks -5 and below to level 10. Between
            // them the level is 5 minus rank, so rank 0 gives 5 and rank -3 gives 8.
            return rank >= 4 ? Highest : rank <= -5 ? Lowest : Default - rank;
        }

        /// <summary>The nicer player number back to native rank.</summary>
        public static int Rank(int level)
        {
            // Clamps the level to 1..10 first, so level 1 gives rank 4, level 10 gives rank -5,
            // and level 12 is treated as 10.
            return Default - Math.Max(Highest, Math.Min(Lowest, level));
        }

        /// <summary>Names: 1 Critical, 2..3 Urgent, 4..5 Normal, 6..7 Moderate, 8..9 Minor, 10 Fuhgeddaboudit.</summary>
        public static Message Name(int level)
        {
            // Levels below 1 are also named critical, and anything above 9 falls through to the
            // default name.
            if (level <= 1) return Message.Of("prilero_priority_critical");
            switch (level)
            {
                case 2:
                case 3: return Message.Of("prilero_priority_urgent");
                case 4:
                case 5: return Message.Of("prilero_priority_normal");
                case 6:
                case 7: return Message.Of("prilero_priority_moderate");
                case 8:
                case 9: return Message.Of("prilero_priority_minor");
                default: return Message.Of("prilero_priority_fuhgeddaboudit");
            }
        }

        public static Message Heading(int rank, bool ruled)
        {
            // Unruled chests get a plain heading with no priority name.
            return ruled
                ? Message.Of("prilero_chest_heading_priority").With("priority", Name(Level(rank)))
                : Message.Of("prilero_chest_heading");
        }

        public static Tooltip Tip(int level, int chosen, bool ruled)
        {
            // The "chosen" title is used only when a rule exists and this level is the chosen one.
            var title = Message.Of(ruled && level == chosen ? "prilero_priority_heading_chosen" : "prilero_priority_heading")
                .With("level", level).With("name", Name(level));
            return Tooltip.Of(title, Message.Of(ruled ? "prilero_priority_tip" : "prilero_priority_tip_norule"));
        }

        // Words changing at each band boundary, for a renderer to draw as ticks -- not 9 equal intervals.
        public static int Band(int level)
        {
            // Maps a level to its naming band, 0 to 5. Level 6 gives 3, matching the Moderate
            // name.
            return level <= 1 ? 0 : level <= 3 ? 1 : level <= 5 ? 2 : level <= 7 ? 3 : level <= 9 ? 4 : 5;
        }

        // Null when unruled, since naming a level would imply an order chosen here does not exist.
        public static Message Phrase(int rank)
        {
            // Rank 0 is treated as unruled here, although it would map to level 5.
            if (rank == 0) return null;
            var level = Level(rank);
            return Message.Of("prilero_priority_short").With("level", level).With("name", Name(level));
        }

        /// <summary>No step runs past either end; null means the step would.</summary>
        public static int? Step(int rank, int step)
        {
            // Works in level space, so step -1 lowers the number toward Highest. Rank 2 is level
            // 3, and step +2 gives level 5, which is rank 0; from rank 4, which is level 1, step
            // -1 gives null.
            var level = Level(rank) + step;
            return level < Highest || level > Lowest ? (int?)null : Rank(level);
        }
    }

    /// <summary>A settled reference spot, compared exactly because it has to bind two calls.</summary>
    public readonly struct ChestSpot : IEquatable<ChestSpot>
    {
        public ChestSpot(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float X { get; }

        public float Y { get; }

        public float Z { get; }

        internal bool Finite
        {
            // True only when no coordinate is NaN or infinite.
            get { return !float.IsNaN(X) && !float.IsInfinity(X) && !float.IsNaN(Y) && !float.IsInfinity(Y) && !float.IsNaN(Z) && !float.IsInfinity(Z); }
        }

        // Bit-exact, because these come out of compensated vectors and simulation floats.
        public bool Equals(ChestSpot other)
        {
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object obj)
        {
            return obj is ChestSpot && Equals((ChestSpot)obj);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR here, so only Y and Z are scaled before being
            // combined.
            return X.GetHashCode() ^ Y.GetHashCode() * 397 ^ Z.GetHashCode() * 7919;
        }

        public override string ToString()
        {
            // Rounds to two decimals using the current culture's number format, so the text can
            // look equal for spots that do not compare equal.
            return string.Format("({0:0.00}, {1:0.00}, {2:0.00})", X, Y, Z);
        }
    }

    /// <summary>Where one unit sits in a pile.</summary>
    public readonly struct StackPlace : IEquatable<StackPlace>
    {
        public StackPlace(int stack, int place, int size)
        {
            Stack = stack;
            Place = place;
            Size = size;
        }

        public int Stack { get; }

        public int Place { get; }

        public int Size { get; }

        /// <summary>
        /// A place counts as stacked only when its pile holds more than one unit.
        /// </summary>
        public bool Stacked { get { return Size > 1; } }

        public bool Equals(StackPlace other)
        {
            return Stack == other.Stack && Place == other.Place && Size == other.Size;
        }

        public override bool Equals(object obj)
        {
            return obj is StackPlace && Equals((StackPlace)obj);
        }

        public override int GetHashCode()
        {
            // Shifts Place and Size into higher bits before mixing them with Stack.
            return Stack ^ (Place << 12) ^ (Size << 22);
        }

        public override string ToString()
        {
            return string.Format("stack {0}: {1} of {2}", Stack, Place, Size);
        }
    }
}
