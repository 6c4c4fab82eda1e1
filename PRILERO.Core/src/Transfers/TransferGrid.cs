/*
 * Models a destination inventory as a row-major grid so placements can be planned before anything
 * moves. TryFind picks a target, and Add and Remove record each step, so later searches see
 * earlier plans. Cells created by Add have no handle, so TryMergeTarget uses fresh snapshots to
 * resolve a planned merge to the stack that now sits in that cell.
 */
using System;

namespace PRILERO.Core.Transfers
{
    public sealed class TransferGrid
    {
        /// <summary>
        /// Handle is null for cells that Add created, and those cells are flagged Planned.
        /// </summary>
        private sealed class Cell { internal Guid? Handle; internal string Key = ""; internal int Quantity, Maximum; internal bool Mergeable, Planned; }
        private readonly Cell[] cells;
        /// <summary>
        /// Flat indices that can never receive a new stack.
        /// </summary>
        private readonly bool[] blocked;
        // The host seam: Store plans into a grid built from the fresh live snapshot, where
        // unlocked nothing is mergeable (YapSortStateMachine.PublishGrid). Restock
        // models its own merges, and they are only host-applied when previewed, so it enables the flag
        // explicitly.
        private readonly bool mergePlanned;

        public TransferGrid(TransferInventorySnapshot snapshot, bool mergePlanned = false)
        {
            if (snapshot == null) { throw new ArgumentNullException(nameof(snapshot)); }
            this.mergePlanned = mergePlanned;
            Width = snapshot.Width; Height = snapshot.Height; cells = new Cell[Width * Height]; blocked = new bool[Width * Height];
            // These are marked before stacks are placed so the Mergeable test below can see them.
            foreach (var i in snapshot.ProtectedCells) { blocked[i] = true; }
            foreach (var s in snapshot.Stacks)
            {
                // With Width 4, X=1 and Y=2 give index 9, and TryFind maps it back with 9 % 4 = 1
                // and 9 / 4 = 2.
                var i = s.Y * Width + s.X;
                // An unmergeable stack still occupies its cell, so TryFind never offers that cell
                // as free space.
                cells[i] = new Cell { Handle = s.Handle, Key = s.MergeKey, Quantity = s.Quantity, Maximum = s.MaximumStack, Mergeable = !s.Protected && s.TransferSupported && !blocked[i] };
            }
        }

        public int Width { get; }
        public int Height { get; }

        public bool TryFind(string mergeKey, int maximumStack, out int x, out int y, out Guid? merge, out int room)
        {
            return TryFind(mergeKey, maximumStack, out x, out y, out merge, out room, out var unused);
        }

        /// <summary>The fourth seam to the firmware rule (`yap-sort.js` `placeArbitrary`): `planned` flags a
        /// partial stack plan *this run* created.</summary>
        public bool TryFind(string mergeKey, int maximumStack, out int x, out int y, out Guid? merge, out int room, out bool planned)
        {
            planned = false;
            if (mergeKey == null) { throw new ArgumentNullException(nameof(mergeKey)); }
            if (maximumStack < 1) { throw new ArgumentOutOfRangeException(nameof(maximumStack)); }
            // Topping up comes first: the lowest index whose stack has the same ordinal key and
            // maximum and is not full; Maximum 20 with Quantity 15 gives room 5.
            for (var i = 0; i < cells.Length; i++)
            {
                var cell = cells[i];
                if (cell != null && cell.Mergeable && cell.Maximum == maximumStack && cell.Quantity < cell.Maximum && StringComparer.Ordinal.Equals(mergeKey, cell.Key))
                {
                    x = i % Width; y = i / Width; merge = cell.Handle; room = cell.Maximum - cell.Quantity; planned = cell.Planned; return true;
                }
            }
            // Only when no stack can be topped up does it take the first empty, unblocked cell,
            // with a whole stack of room.
            for (var i = 0; i < cells.Length; i++)
            {
                if (cells[i] == null && !blocked[i])
                {
                    x = i % Width; y = i / Width; merge = null; room = maximumStack; return true;
                }
            }
            x = y = -1; merge = null; room = 0; return false;
        }

        public void Add(int x, int y, string mergeKey, int maximumStack, int units)
        {
            var index = Index(x, y); var old = cells[index];
            // A new cell takes part in later merges only when the grid was built with
            // mergePlanned.
            if (old == null) { if (blocked[index] || units < 1 || units > maximumStack) { throw new InvalidOperationException("Planned cell is unavailable."); } cells[index] = new Cell { Key = mergeKey, Quantity = units, Maximum = maximumStack, Mergeable = mergePlanned, Planned = true }; return; }
            // Besides TryFind's conditions this also rejects overflow, so adding more than the
            // reported room throws instead of exceeding Maximum.
            if (!old.Mergeable || !StringComparer.Ordinal.Equals(mergeKey, old.Key) || old.Maximum != maximumStack || units < 1 || old.Quantity + units > old.Maximum)
            {
                throw new InvalidOperationException("Planned merge is unavailable.");
            }
            old.Quantity += units;
        }

        public void Remove(int x, int y, int units)
        {
            var index = Index(x, y); var cell = cells[index] ?? throw new InvalidOperationException("No planned stack in that cell.");
            if (units < 1 || units > cell.Quantity) { throw new InvalidOperationException("Planned removal exceeds the stack."); }
            cell.Quantity -= units;
            // An emptied cell is free again, and a partly drained one stops accepting merges.
            if (cell.Quantity == 0) { cells[index] = null; }
            else { cell.Mergeable = false; } // conservative source partial-stack rule
        }

        /// <summary>
        /// An unplanned target keeps the handle TryFind gave. A planned one is accepted only when
        /// the stack now at (x, y) in the destination has the same merge key as the moved source
        /// stack, and that resident stack's handle is returned.
        /// </summary>
        public static bool TryMergeTarget(bool planned, Guid? mergeHandle, TransferInventorySnapshot source, Guid handle, TransferInventorySnapshot destination, int x, int y, out Guid? merge)
        {
            merge = mergeHandle;
            if (!planned) { return true; }
            if (source == null) { throw new ArgumentNullException(nameof(source)); }
            if (destination == null) { throw new ArgumentNullException(nameof(destination)); }
            TransferStack moved = null, resident = null;
            foreach (var stack in source.Stacks) { if (stack.Handle == handle) { moved = stack; } }
            foreach (var stack in destination.Stacks) { if (stack.X == x && stack.Y == y) { resident = stack; } }
            if (moved == null || resident == null || !StringComparer.Ordinal.Equals(moved.MergeKey, resident.MergeKey)) { return false; }
            merge = resident.Handle; return true;
        }

        private int Index(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) { throw new ArgumentOutOfRangeException(nameof(x)); }
            return y * Width + x;
        }
    }
}
