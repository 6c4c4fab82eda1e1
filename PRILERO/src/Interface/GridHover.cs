/*
 * Reads the inventory item under the pointer from a grid, turning lookup failures into null and
 * warning once per exception type.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace PRILERO.Interface;

internal static class GridHover
{
    internal static ManualLogSource Log;

    // The item under the pointer. Null means the slot is empty or
    // the grid is unreadable.
    internal static ItemDrop.ItemData Item(InventoryGrid grid)
    {
        if (!grid) return null;
        try
        {
            Vector3 pointer = ZInput.pointerPosition;
            // The pointer position is truncated to whole numbers and passed to the grid's own
            // lookup.
            return grid.GetItem(new Vector2i((int)pointer.x, (int)pointer.y));
        }
        catch (Exception e) when (!(e is OutOfMemoryException))
        {
            // Warned once per exception type.
            if (!Reported.Add(e.GetType().FullName ?? e.GetType().Name))
            {
                // Add returns false for a type already reported, so later failures of that type
                // return null silently.
                return null;
            }
            Log?.LogWarning("Inventory slot lookup failed (" + e.GetType().Name + ": " + e.Message +
                "); the single-stack key and hover explanations don't work while it fails. " +
                "Another mod's inventory grid may cause this.");
            return null;
        }
    }

    /// <summary>
    /// Keyed by full type name with ordinal comparison, and kept for the whole session.
    /// </summary>
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);
}
