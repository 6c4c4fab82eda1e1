// Stand-in for Valheim's Inventory (a width × height grid of item stacks), written from the plug-in's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    /// <summary>The live list of stacks.</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Whether a stack of the item name ($token) is here. The stand-in world has no world levels, so
    /// matchWorldLevel changes nothing.</summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    /// <summary>Whether stack units (the whole stack if -1) fit: into stacks of the same type and empty cells.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    private int Room(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        return m_inventory.Where(i => i != item && i.IsSameType(item)).Sum(i => Math.Max(0, max - i.m_stack))
               + (m_width * m_height - m_inventory.Count) * max;
    }

    private bool InGrid(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    private Vector2i? EmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    /// <summary>Adds the whole stack or nothing: first onto stacks of the same type, the rest into empty cells
    /// (the item itself goes into the first).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = item.m_shared.m_maxStackSize;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.IsSameType(item)).ToArray())
        {
            int moved = Math.Min(left, max - stack.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0 && EmptySlot() is { } cell)
        {
            ItemDrop.ItemData piece = left <= max ? item : item.Clone();
            piece.m_stack = Math.Min(left, max);
            piece.m_gridPos = cell;
            m_inventory.Add(piece);
            left -= piece.m_stack;
        }
        return true;
    }

    /// <summary>Puts the item itself into the cell, or adds it to a stack of the same type there if all of it fits.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at == null)
        {
            if (!InGrid(pos.x, pos.y)) return false;
            item.m_gridPos = pos;
            m_inventory.Add(item);
            return true;
        }
        if (at == item || !at.IsSameType(item) || at.m_stack + item.m_stack > item.m_shared.m_maxStackSize) return false;
        at.m_stack += item.m_stack;
        return true;
    }

    /// <summary>Adds amount units of the item's kind in the cell: a copy in an empty cell, or onto a stack of the same type
    /// there when merge is set and they all fit. The caller's item is left as it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge)
    {
        if (amount < 1) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == null)
        {
            if (!InGrid(x, y) || amount > item.m_shared.m_maxStackSize) return false;
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            copy.m_equipped = false;
            m_inventory.Add(copy);
            return true;
        }
        if (!merge || !at.IsSameType(item) || at.m_stack + amount > item.m_shared.m_maxStackSize) return false;
        at.m_stack += amount;
        return true;
    }

    /// <summary>Takes amount units off the stack; an emptied stack leaves the inventory.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>
    /// Moves up to amount units of the item from the other inventory (or this one) as far as they fit:
    /// into the cell (x, y) — empty, or holding a stack of the same type — or, with x or y outside the grid, onto stacks
    /// of the same type and then into the first empty cell. A whole stack that moves to an empty cell moves as itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount < 1 || !fromInventory.ContainsItem(item)) return;
        int max = item.m_shared.m_maxStackSize;
        var targets = new List<ItemDrop.ItemData>();
        Vector2i? empty = null;
        if (InGrid(x, y))
        {
            ItemDrop.ItemData at = GetItemAt(x, y);
            if (at == null) empty = new Vector2i(x, y);
            else if (at != item && at.IsSameType(item)) targets.Add(at);
        }
        else
        {
            targets.AddRange(m_inventory.Where(i => i != item && i.IsSameType(item)));
            empty = EmptySlot();
        }
        int left = amount;
        foreach (ItemDrop.ItemData stack in targets)
        {
            int moved = Math.Min(left, max - stack.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            fromInventory.RemoveItem(item, moved);
            left -= moved;
        }
        if (left < 1 || empty is not { } cell) return;
        if (left == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = cell;
            m_inventory.Add(item);
        }
        else if (AddItem(item, left, cell.x, cell.y, false)) fromInventory.RemoveItem(item, left);
    }

    /// <summary>Format 110: int version, ushort count, then each item's record (ItemDrop.ItemData.Save).</summary>
    public void Save(ZPackage pkg)
    {
        List<ItemDrop.ItemData> items = m_inventory.Where(i => i.m_dropPrefab).ToList();
        pkg.Write(Version.Item.WritableWeight);
        pkg.WriteUShort(items.Count);
        foreach (ItemDrop.ItemData item in items) item.Save(pkg);
    }

    /// <summary>Replaces the contents with the saved ones; items whose prefab ObjectDB does not know are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = ItemDrop.ItemData.Load(pkg, version).item;
            if (item.m_dropPrefab) m_inventory.Add(item);
        }
    }
}
