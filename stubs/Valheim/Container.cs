// Stand-in for Valheim's Container and DropTable (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public new string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public DropTable m_defaultItems = new DropTable();
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_nview;
    public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;
    public uint m_lastRevision = uint.MaxValue;
    public string m_lastDataString = "";

    // The inventory; the owner adds the default items once (remembered on the ZDO); then it loads.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        // Valheim also registers RPCs for taking all items out at once; this stub has only the
        // open request and its answer.
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
        InvokeRepeating(nameof(CheckForChanges), 0f, 1f);
    }

    public void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        if (inUse) m_openEffects.Create(transform.position, transform.rotation);
        else m_closeEffects.Create(transform.position, transform.rotation);
    }

    public bool CanBeRemoved() => m_inventory == null || m_inventory.NrOfItems() == 0;

    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
    }

    public void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        string data = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, data);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastDataString = data;
    }

    // Loads the items from the ZDO when its data changed since the last look; true when it did.
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString(ZDOVars.s_items, "");
        if (data.Length == 0 || data == m_lastDataString) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        m_lastDataString = data;
        return true;
    }

    // A use asks the owner to open it; the owner answers, and the chest opens in the inventory window.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        long playerID = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        // Valheim also checks the chest's privacy setting and, when it grants, makes the asker the
        // owner of the ZDO; this stub grants on use alone and keeps the owner as it is.
        bool granted = !IsInUse() || uid == ZNet.GetUID();
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    public void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        else SetInUse(true);
    }
}

[Serializable]
public partial class DropTable
{
    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // A roll of the table: how many drops, each picked by weight, each a stack of its own.
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var list = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        var left = new List<DropData>(m_drops);
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in left) total += d.m_weight;
            float roll = UnityEngine.Random.Range(0f, total);
            DropData pick = left[left.Count - 1];
            foreach (DropData d in left)
            {
                if (roll <= d.m_weight) { pick = d; break; }
                roll -= d.m_weight;
            }
            if (m_oneOfEach) left.Remove(pick);
            ItemDrop drop = pick.m_item != null ? pick.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = pick.m_item;
            item.m_stack = Mathf.Min(UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1), Mathf.Max(1, item.m_shared.m_maxStackSize));
            list.Add(item);
        }
        return list;
    }
}
