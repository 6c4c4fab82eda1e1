// Stand-in for Valheim's Container (a chest) and PrivateArea (wards), written from the plug-in's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A chest: an inventory of m_width × m_height made on Awake, and its ZNetView's ZDO (creator, in use).</summary>
[RequireComponent(typeof(ZNetView))]
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    /// <summary>Marks the chest open (InventoryGui.Show) or closed, in its ZDO too.</summary>
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    /// <summary>The chest's name and what the use key does, as plain text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        bool access = Player.m_localPlayer && CheckAccess(Player.m_localPlayer.GetPlayerID());
        return Localization.instance.Localize(m_name) + (access ? "\n[E] Open" : "\n(no access)");
    }

    /// <summary>Only the player who built the chest may open it; a chest with no creator is open to all.</summary>
    private bool CheckAccess(long playerID)
    {
        long creator = m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
        return creator == 0L || creator == playerID;
    }
}

public static class PrivateArea
{
    /// <summary>Whether the local player may use things at the point. The stand-in world has no wards, so nothing
    /// ever covers a point: always true.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}
