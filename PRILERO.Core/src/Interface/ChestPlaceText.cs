/*
 * Turns chest positions and StackPlace values into a horizontal distance and short texts about a
 * chest's place in a vertical stack.
 */
using System;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface {
	public static class ChestPlaceText {
		public static long Across(ChestSpot player, ChestSpot chest) {
			if (!player.Finite || !chest.Finite)
				return 0;
			double deltaX = chest.X - player.X, deltaZ = chest.Z - player.Z;
			// Height is ignored and the result is rounded half away from zero, so dx 3 and dz 4
			// give 5. Non-finite positions give 0.
			return (long)Math.Round(Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ), MidpointRounding.AwayFromZero);
		}

		public static Message Stack(StackPlace place) {
			// Unstacked chests get null. Place 1 or less reads as bottom and place at or above
			// size as top; only middle places show the number.
			return place.Stacked ? place.Place <= 1 ? Message.Of("prilero_where_place_stack_bottom").With("size", place.Size) : place.Place >= place.Size ? Message.Of("prilero_where_place_stack_top").With("size", place.Size) : Message.Of("prilero_where_place_stack").With("place", place.Place).With("size", place.Size) : null;
		}

		public static Message Marker(StackPlace place) {
			// Place is clamped into 1..size before it is shown.
			return place.Stacked ? Message.Of("prilero_marker_place").With("place", Math.Max(1, Math.Min(place.Place, place.Size))).With("size", place.Size) : null;
		}
	}
}
