using BepInEx.Logging;
using UnityEngine;

namespace PRILERO.Interface;

/// <summary>
/// The item under the pointer in an inventory grid, or none.
/// </summary>
internal static class GridHover
{
   /// <summary>Where a failure of this is reported to, where the plugin has a log.</summary>
   internal static ManualLogSource Log;

   internal static ItemDrop.ItemData Item(InventoryGrid grid)
   {
      if (!grid) return null;

      try
      {
         // The pointer position is cast straight into a slot and given to the grid.
         Vector3 point = ZInput.pointerPosition;
         Vector2i slot = new Vector2i((int)point.x, (int)point.y);
         return grid.GetItem(slot);
      }
      catch (System.Exception failure) when (failure is not System.OutOfMemoryException)
      {
         // Each kind of failure is logged once.
         string key = failure.GetType().FullName ?? failure.GetType().Name;
         // The key is the type's full name, so each kind of failure warns just once however often
         // it recurs.
         if (Reported.Add(key)) Log?.LogWarning("Inventory slot lookup failed (" + failure.GetType().Name + ": " + failure.Message + "); the single-stack key and hover explanations don't work while it fails. Another mod's inventory grid may cause this.");
         return null;
      }
   }

   /// <summary>
   /// Ordinal comparison, since the keys are type names.
   /// </summary>
   private static readonly System.Collections.Generic.HashSet<string> Reported =
      new(System.StringComparer.Ordinal);
}
