/*
 * Converts between a signed rank, where higher is more important, and a level from 1 (highest) to
 * 10, and builds names, headings, tooltips, bands and steps for levels.
 */
using System;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface {
	public static class ChestPriority {
		public const int Highest = 1;
		public const int Lowest = 10;
		public const int Default = 5;

		public static int Level(int rank) {
			// Level is 5 minus rank, clamped. Rank 2 gives 3, rank -3 gives 8, rank 4 or more
			// gives 1 and rank -5 or less gives 10.
			return rank >= 4 ? Highest : rank <= -5 ? Lowest : Default - rank;
		}

		public static int Rank(int level) {
			// Inverse of Level after clamping the level, so level 1 gives 4 and level 10 gives -5.
			return Default - Math.Max(Highest, Math.Min(Lowest, level));
		}

		public static Message Name(int level) {
			// Levels 1, 2–3, 4–5, 6–7, 8–9 and 10 each get their own key; Band uses the same
			// thresholds numbered 0 to 5.
			return Message.Of(level <= Highest ? "prilero_priority_critical" : level <= Default - 2 ? "prilero_priority_urgent" : level <= Default ? "prilero_priority_normal" : level <= Default + 2 ? "prilero_priority_moderate" : level <= Lowest - 1 ? "prilero_priority_minor" : "prilero_priority_fuhgeddaboudit");
		}

		public static Message Heading(int rank, bool ruled) {
			return ruled ? Message.Of("prilero_chest_heading_priority").With("priority", Name(Level(rank))) : Message.Of("prilero_chest_heading");
		}

		public static Tooltip Tip(int level, int chosen, bool ruled) {
			return Tooltip.Of(Message.Of(ruled && level == chosen ? "prilero_priority_heading_chosen" : "prilero_priority_heading").With("level", level).With("name", Name(level)), Message.Of(ruled ? "prilero_priority_tip" : "prilero_priority_tip_norule"));
		}

		public static int Band(int level) {
			return level <= Highest ? 0 : level <= Default - 2 ? 1 : level <= Default ? 2 : level <= Default + 2 ? 3 : level <= Lowest - 1 ? 4 : 5;
		}

		public static Message Phrase(int rank) {
			// Rank 0 is the default level, so it gets no phrase.
			if (rank == 0)
				return null;
			int level = Level(rank);
			return Message.Of("prilero_priority_short").With("level", level).With("name", Name(level));
		}

		public static int? Step(int rank, int step) {
			int level = Level(rank) + step;
			// Steps that leave 1..10 return null; rank 4 is level 1, and a step of -1 gives null.
			return level >= Highest && level <= Lowest ? (int?)Rank(level) : null;
		}
	}
}
