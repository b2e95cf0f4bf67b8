// Stand-in for the game's inventories (global namespace): a grid of item stacks that adds,
// stacks, counts and removes items by shared name, and containers that hold one.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The background sprite is dropped in this stub. The game keeps it for drawing the
        // inventory grid.
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) items.Add(item);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    /// <summary>The items bound to the hotbar: the first row's first eight columns.</summary>
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        bound.Clear();
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.y == 0 && item.m_gridPos.x < 8) bound.Add(item);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
        {
            int row = topFirst ? y : m_height - 1 - y;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, row) == null) return new Vector2i(x, row);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Adds the stack: first onto partial stacks of the same item and quality, then into a free slot. False when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int free = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality) free += Math.Max(0, item.m_shared.m_maxStackSize - other.m_stack);
        Vector2i slot = FindEmptySlot(true);
        if (free < item.m_stack && slot.x < 0) return false;
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (remaining <= 0) break;
            if (other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int moved = Math.Min(remaining, item.m_shared.m_maxStackSize - other.m_stack);
            if (moved <= 0) continue;
            other.m_stack += moved;
            remaining -= moved;
        }
        if (remaining > 0)
        {
            item.m_stack = remaining;
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        Changed(false, false);
        return true;
    }

    /// <summary>Makes a new item from its prefab and puts it at the position (or the first free slot).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool isInventoryLoading, bool skipStacking)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        if (position.x < 0 || GetItemAt(position.x, position.y) != null) position = FindEmptySlot(true);
        if (position.x < 0) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_gridPos = position;
        m_inventory.Add(item);
        Changed(false, false);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    /// <summary>Takes the amount from the stacks of that name (and quality, when one is given).</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    private void Changed(bool updateTotalWeight, bool notify)
    {
        m_onChanged?.Invoke();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
}
