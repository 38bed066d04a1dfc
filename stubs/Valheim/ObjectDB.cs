// Stand-in for Valheim's ObjectDB (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    // The game's items and status effects, from its prefabs.
    public void Awake()
    {
        instance = this;
        m_itemByHash = new Dictionary<int, GameObject>();
        GamePrefabs.Load();
        foreach (GameObject go in GamePrefabs.All.Values)
            if (go.GetComponent<ItemDrop>() != null && !m_items.Contains(go)) m_items.Add(go);
        foreach (StatusEffect se in GamePrefabs.StatusEffects)
            if (!m_StatusEffects.Contains(se)) m_StatusEffects.Add(se);
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
            if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject go) && go != null) return go;
        // Unlike Valheim's ObjectDB, which answers only from m_itemByHash, this stub falls back to
        // scanning m_items by name hash and caches the match it finds.
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) return m_itemByHash[hash] = item;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}
