using System;
using System.Collections.Generic;
using PRILERO.Cleanup;
using PRILERO.Core.Transfers;

namespace PRILERO.Interface;

internal static class ResultPlaces
{
    /// <summary>Names a run's chests for the result panel as the player sees them now: the open chest as "this chest", the others by name and place.</summary>
    internal static Func<string, ResultPlace> Namer(IReadOnlyDictionary<string, Container> chests)
    {
        Player player = Player.m_localPlayer;
        if (!player) return _ => null;
        InventoryGui gui = InventoryGui.instance;
        Container open = gui && InventoryGui.IsVisible() && RuleControls.CurrentContainer != null ? RuleControls.CurrentContainer(gui) : null;
        Func<string, Core.Interface.ChestName> name = CleanupRunner.ChestNamer(player, open, chests);
        return id => name(id) is { } chest ? ResultPlace.Of(chest) : null;
    }
}
