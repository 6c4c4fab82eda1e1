using UnityEngine;
using PRILERO.Core.Messages;

namespace PRILERO.Interface;

internal static class GameText
{
    // Shows the message top left, or centred when it is shown over the
    // inventory, and returns its text.
    internal static string Say(Message message, bool overInventory = false)
    {
        // The text is returned even when no local player exists to show it.
        string text = Texts.Get(message);
        if (Player.m_localPlayer)
        {
            Player.m_localPlayer.Message(
                overInventory ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                Texts.Get(Message.Of("prilero_hud_message").With("text", text)));
        }
        return text;
    }

    // Leaves the token as it is until the game's localization is up.
    internal static string Localize(string token)
    {
        // A null or empty token is returned unchanged.
        if (Localization.instance == null || string.IsNullOrEmpty(token)) return token;
        return Localization.instance.Localize(token);
    }

    // The item's display name, or the prefab name when the item is unknown.
    internal static string ItemName(string prefab)
    {
        // A missing ObjectDB, an unknown prefab or a missing ItemDrop all fall through to the
        // prefab name.
        ItemDrop drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        string token = drop ? drop.m_itemData?.m_shared?.m_name : null;
        if (!string.IsNullOrEmpty(token))
        {
            return Localize(token);
        }
        return prefab;
    }
}
