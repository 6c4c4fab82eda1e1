using System;
using UnityEngine;

namespace PRILERO.Interface;

/// <summary>The game's tooltip, borrowed from the inventory grid's element prefab, with its content built at show time.</summary>
internal static class GameTooltip
{
    /// <summary>A tooltip over the object: <paramref name="fill"/> gets called each time it shows, and returns its title
    /// and text, or null to leave it be. Null without a game inventory loaded.</summary>
    internal static UITooltip Attach(GameObject go, Func<(string, string)?> fill)
    {
        // The tooltip prefab is taken from the player inventory grid's element; any missing link
        // gives null.
        var prefab = InventoryGui.instance && InventoryGui.instance.m_playerGrid && InventoryGui.instance.m_playerGrid.m_elementPrefab
            ? InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab
            : null;
        var tipFill = go.GetComponent<TipFill>() ?? go.AddComponent<TipFill>();
        if (!prefab) return null;
        var tip = go.AddComponent<UITooltip>();
        tip.m_tooltipPrefab = prefab;
        // Replaces any callback this object's TipFill already held.
        tipFill.Fill = () =>
        {
            // A null result leaves whatever the tooltip showed last.
            if (fill() is var (title, text)) tip.Set(title, text, null, default);
        };
        return tip;
    }
}
