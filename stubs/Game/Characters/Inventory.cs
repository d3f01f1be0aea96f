// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System;
using System.Collections.Generic;

// A grid slot position (x across, y down); row 0 is the hotbar.
[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => $"({x}, {y})";
}

// A character's items on a grid; the first row is the hotbar.
public partial class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    // Raised after each change, so the holder can let go of items that left.
    public Action m_onChanged;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    // Puts the item in its own slot when that is free, else in the first free slot; false when full.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item)) return false;
        Vector2i slot = item.m_gridPos;
        if (!InGrid(slot) || GetItemAt(slot.x, slot.y) != null)
        {
            if (!FindEmptySlot(out slot)) return false;
        }
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    private bool InGrid(Vector2i slot) => slot.x >= 0 && slot.y >= 0 && slot.x < m_width && slot.y < m_height;

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) != null) continue;
                slot = new Vector2i(x, y);
                return true;
            }
        }
        slot = default(Vector2i);
        return false;
    }

    private void Changed()
    {
        m_onChanged?.Invoke();
    }

    public override string ToString() => m_name;
}
