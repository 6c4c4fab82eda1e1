using System;
using UnityEngine;

namespace PRILERO.Interface;

/// <summary>
/// The game's own item tooltip, filled with what a button has to explain.
/// </summary>
internal static class GameTooltip
{
   /// <summary>
   /// Gives <paramref name="go"/> the game's item tooltip, asked for its text each time
   /// it's filled: null leaves it as it was. Returns null where the game's tooltip isn't found.
   /// </summary>
   internal static UITooltip Attach(GameObject go, Func<(string header, string body)?> fill)
   {
      // The tooltip prefab is borrowed from the player inventory's grid element; any missing link
      // gives null.
      GameObject prefab = InventoryGui.instance && InventoryGui.instance.m_playerGrid && InventoryGui.instance.m_playerGrid.m_elementPrefab
         ? InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab
         : null;
      // The fill component is added before the prefab check, so the object has one even when no
      // tooltip is made.
      TipFill content = go.GetComponent<TipFill>() ?? go.AddComponent<TipFill>();
      if (!prefab) return null;   // without the tooltip, there's nothing to draw it with
      UITooltip tip = go.AddComponent<UITooltip>();
      tip.m_tooltipPrefab = prefab;
      content.Fill = () =>
      {
         // A null from the callback leaves the earlier text in place.
         if (fill() is (string header, string body) text) tip.Set(header, text.body, null, default);
      };
      return tip;
   }
}
