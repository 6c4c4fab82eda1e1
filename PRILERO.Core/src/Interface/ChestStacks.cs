/*
 * ChestSpot and StackPlace are value types for positions and results. Group sorts chests bottom-up
 * and links each to the nearest column within tolerance horizontally, using a grid of
 * tolerance-sized cells. It then splits each column wherever the vertical gap exceeds maximumGap.
 * Each chest gets a stack id, a 1-based place from the bottom and the stack size.
 */
using System;
using System.Collections.Generic;

namespace PRILERO.Core.Interface {
	public readonly struct ChestSpot : IEquatable<ChestSpot> {
		public ChestSpot(float x, float y, float z) {
			X = x;
			Y = y;
			Z = z;
		}

		public float X { get; }
		public float Y { get; }
		public float Z { get; }

		internal bool Finite {
			// Non-finite spots are given a distance of 0 and a column of their own.
			get { return !float.IsNaN(X) && !float.IsInfinity(X) && !float.IsNaN(Y) && !float.IsInfinity(Y) && !float.IsNaN(Z) && !float.IsInfinity(Z); }
		}

		public bool Equals(ChestSpot other) {
			return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
		}

		public override bool Equals(object obj) {
			return obj is ChestSpot other && Equals(other);
		}

		public override int GetHashCode() {
			return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
		}

		public override string ToString() {
			return String.Format("({0:0.00}, {1:0.00}, {2:0.00})", X, Y, Z);
		}
	}

	public readonly struct StackPlace : IEquatable<StackPlace> {
		public StackPlace(int stack, int place, int size) {
			Stack = stack;
			Place = place;
			Size = size;
		}

		public int Stack { get; }
		public int Place { get; }
		public int Size { get; }
		public bool Stacked {
			// A single chest is not stacked and gets no place text.
			get { return Size > 1; }
		}

		public bool Equals(StackPlace other) {
			return Stack == other.Stack && Place == other.Place && Size == other.Size;
		}

		public override bool Equals(object obj) {
			return obj is StackPlace other && Equals(other);
		}

		public override int GetHashCode() {
			return Stack ^ (Place << 12) ^ (Size << 22);
		}

		public override string ToString() {
			return String.Format("stack {0}: {1} of {2}", Stack, Place, Size);
		}
	}

	public static class ChestStacks {
		public const float DefaultTolerance = .35f;
		public const float DefaultGap = 2.5f;

		public static StackPlace[] Group(IReadOnlyList<ChestSpot> chests, float tolerance = DefaultTolerance, float maximumGap = DefaultGap) {
			if (chests == null)
				throw new ArgumentNullException("chests");
			// Tolerance must be positive and finite, and NaN fails the check. maximumGap may be
			// zero.
			if (!(tolerance > 0) || float.IsInfinity(tolerance))
				throw new ArgumentOutOfRangeException("tolerance");
			if (!(maximumGap >= 0) || float.IsInfinity(maximumGap))
				throw new ArgumentOutOfRangeException("maximumGap");

			int count = chests.Count;
			StackPlace[] places = new StackPlace[count];
			int[] order = new int[count];
			for (int i = 0; i < count; i++)
				order[i] = i;
			// Sorting by Y, X, Z and finally index makes the result deterministic, and each
			// column's members end up in ascending height.
			Array.Sort(order, (a, b) => {
				int result = chests[a].Y.CompareTo(chests[b].Y);
				if (result != 0)
					return result;
				result = chests[a].X.CompareTo(chests[b].X);
				if (result != 0)
					return result;
				result = chests[a].Z.CompareTo(chests[b].Z);
				return result == 0 ? a.CompareTo(b) : result;
			});

			List<Column> columns = new List<Column>();
			Dictionary<(long X, long Z), List<int>> buckets = new Dictionary<(long X, long Z), List<int>>();
			double usableSquared = tolerance * (double)tolerance;
			foreach (int chest in order) {
				ChestSpot spot = chests[chest];
				if (!spot.Finite) {
					// Non-finite chests are never bucketed, so nothing can join them.
					Column separate = new Column();
					separate.Members.Add(chest);
					columns.Add(separate);
					continue;
				}
				// A chest within tolerance of a column lies in the same or an adjacent cell, so
				// the 3×3 scan below finds it. With tolerance .35, x 1.0 falls in cell 2.
				long cellX = Cell(spot.X, tolerance), cellZ = Cell(spot.Z, tolerance);
				int column = -1;
				double best = double.MaxValue;
				for (long x = -1; x <= 1; x++) {
					for (long z = -1; z <= 1; z++) {
						if (!buckets.TryGetValue((cellX + x, cellZ + z), out List<int> bucket))
							continue;
						foreach (int candidateIndex in bucket) {
							Column candidate = columns[candidateIndex];
							double deltaX = spot.X - candidate.X, deltaZ = spot.Z - candidate.Z;
							double measured = deltaX * deltaX + deltaZ * deltaZ;
							// Picks the nearest column within tolerance; equal distances go to the
							// lower column index.
							if (measured <= usableSquared && (measured < best || (measured == best && candidateIndex < column))) {
								column = candidateIndex;
								best = measured;
							}
						}
					}
				}
				if (column < 0) {
					column = columns.Count;
					columns.Add(new Column());
				} else {
					// The column moves to its newest chest, so it leaves its old bucket and is
					// rebucketed below at the new cell.
					buckets[columns[column].Cell].Remove(column);
				}

				Column target = columns[column];
				target.X = spot.X;
				target.Z = spot.Z;
				target.Cell = (cellX, cellZ);
				if (!buckets.TryGetValue((cellX, cellZ), out List<int> current))
					buckets[(cellX, cellZ)] = current = new List<int>();
				current.Add(column);
				target.Members.Add(chest);
			}

			int next = 0;
			foreach (Column column in columns) {
				List<int> index = column.Members;
				int first = 0;
				// Running to Count closes the final run. With gap 2.5, heights 0, 2 and 6 make a
				// stack of 2 and a stack of 1.
				for (int i = 1; i <= index.Count; i++) {
					if (i < index.Count && chests[index[i]].Y - chests[index[i - 1]].Y <= maximumGap)
						continue;
					int size = i - first;
					for (int level = first; level < i; level++)
						places[index[level]] = new StackPlace(next, level - first + 1, size);
					// Stack ids run consecutively across all columns.
					next++;
					first = i;
				}
			}
			return places;
		}

		private static long Cell(float value, float size) {
			// Floor puts negatives in the lower cell, so -0.1 over .35 gives -1.
			return (long)Math.Floor(value / size);
		}

		private sealed class Column {
			internal float X;
			internal float Z;
			internal (long X, long Z) Cell;
			internal readonly List<int> Members = new List<int>();
		}
	}
}
