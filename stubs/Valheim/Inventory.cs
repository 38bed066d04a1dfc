// Stand-in for Valheim's Inventory (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public void Changed() => m_onChanged?.Invoke();

    // The game's rule: ores and metals (items not teleportable) can't go through a portal.
    public bool IsTeleportable()
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    // How many of an amount fit: in stacks of the same item, then in free slots.
    public int FreeStackSpace(string name, int quality = 1)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality) space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        return FreeStackSpace(item.m_shared.m_name, item.m_quality) + GetEmptySlots() * max >= stack;
    }

    // Adds an amount of an item prefab, all of it or nothing.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0 || !CanAddItem(drop.m_itemData, amount)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        return AddItem(item);
    }

    // Fills the stacks of the same item first, then free slots; false (nothing added) if it doesn't all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left <= 0) break;
            if (have.m_shared.m_name != item.m_shared.m_name || have.m_quality != item.m_quality || have.m_stack >= max) continue;
            int n = Mathf.Min(left, max - have.m_stack);
            have.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData add = item.Clone();
            add.m_stack = Mathf.Min(left, max);
            add.m_gridPos = FreeSlot();
            left -= add.m_stack;
            m_inventory.Add(add);
        }
        Changed();
        return true;
    }

    public Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    // Items are counted by their shared name, as the game does.
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int n = Mathf.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    // Moves everything another inventory holds into this one.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            item.m_equipped = false;
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
    }

    // Each item by its prefab's name, so a load finds it in ObjectDB.
    public void Save(ZPackage pkg)
    {
        // No format version and no durability, crafter or custom data are written here, unlike the
        // game's inventory format, so the two can't read each other's packages.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = equipped;
            m_inventory.Add(item);
        }
        Changed();
    }
}
