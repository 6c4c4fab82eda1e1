using System;
using UnityEngine;
using PRILERO.Configuration;
using PRILERO.Core.Messages;
using PRILERO.Integrations;
using PRILERO.Interface;

namespace PRILERO.Cleanup
{
    // Detection of the StashShortcut / StashItemShortcut keys.
    internal static class StashTriggers
    {
        internal static void Poll(PluginSettings settings, StashRunner runner)
        {
            // Enabled is checked first so a disabled runner ignores keys even with a player
            // present.
            if (!StashRunner.Enabled || !Player.m_localPlayer)
                return;

            // Keys typed into a chat message, the console or a text field must not trigger a sort.
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
                || (Chat.instance && Chat.instance.HasFocus()) || TypingBlock.Active)
                return;

            // While the inventory is open the action key stashes the stack under the mouse instead of
            // everything, and the stash key prints a hint instead.
            if (InventoryGui.IsVisible())
            {
                // The single-stack key is checked before the stash key, so when both bindings
                // match one press, a stack under the mouse wins.
                if (settings.StashItemShortcut.Value.IsDown())
                {
                    ItemDrop.ItemData item = Pointed();
                    if (item != null)
                    {
                        // The stack is stashed directly; a press over an empty slot falls through
                        // to the stash-key hint check.
                        runner.Start(null, item);
                        ZenSignSearchGuard.Acted(settings.StashItemShortcut.Value.MainKey);
                        return;
                    }
                }

                if (settings.StashShortcut.Value.IsDown())
                    GameText.Say(CleanupTriggers.StackKey(false, settings.StashItemShortcut) is { } key
                        ? Message.Of("prilero_stash_inventory_open_key").With("key", key)
                        : Message.Of("prilero_stash_inventory_open"), true);

                // Returning here keeps the stash key from stashing everything while the inventory
                // is open.
                return;
            }

            if (settings.StashShortcut.Value.IsDown())
                runner.Start();
        }

        // The item the player is pointing at in the player grid, or null when that grid is not the one shown.
        private static ItemDrop.ItemData Pointed()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            InventoryGrid grid = gui ? gui.m_playerGrid : null;
            // Also rejects the grid when it shows another inventory, so only the local player's
            // own items can be picked.
            if (!grid || !player || grid.GetInventory() != player.GetInventory())
                return null;
            return GridHover.Item(grid);
        }
    }
}
