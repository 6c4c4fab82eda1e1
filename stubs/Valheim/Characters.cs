// Stand-in for Valheim's Character, Humanoid, Player and MessageHud, written from the plug-in's calls.
// Messages shown to the player print to standard output as "[message] text".
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;

    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected virtual void Awake() => m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Drops amount units of the item from the inventory on the ground in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount < 1 || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward, Quaternion.identity);
        return inventory.RemoveItem(item, amount);
    }
}

/// <summary>A player; the first one to wake is the local player. Its ZNetView holds its ZDO.</summary>
[RequireComponent(typeof(ZNetView))]
public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public long m_playerID;
    public string m_playerName = "Player";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (!m_localPlayer) m_localPlayer = this;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else MessageHud.Print(msg);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => Print(amount > 0 ? text + " x" + amount : text);

    internal static void Print(string text) => System.Console.WriteLine("[message] " + Localization.instance.Localize(text));
}

/// <summary>A dead player's grave (marks its container as not a chest).</summary>
public class TombStone : MonoBehaviour { }

/// <summary>A built piece that can wear and break (the object a chest's highlight paints).</summary>
public class WearNTear : MonoBehaviour { }
