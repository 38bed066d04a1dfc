// Stand-in for Valheim's CharacterDrop and LevelEffects (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public Character m_character;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), m_character.GetCenterPoint() + m_spawnOffset, 0.5f);
    }

    // Each drop rolls its chance; a level multiplies chance and amount where the drop says so.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.m_level) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_levelMultiplier ? drop.m_chance * level : drop.m_chance;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Mathf.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (drop.m_onePerPlayer) amount = Mathf.Max(1, Player.GetAllPlayers().Count);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
        {
            ItemDrop item = kv.Key.GetComponent<ItemDrop>();
            int max = item != null ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = kv.Value; left > 0; left -= max)
            {
                Vector3 pos = centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0f, UnityEngine.Random.Range(-dropArea, dropArea));
                GameObject go = Instantiate(kv.Key, pos, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null) drop.SetStack(Mathf.Min(left, max));
            }
        }
    }
}

public partial class LevelEffects : MonoBehaviour
{
    [Serializable]
    public partial class LevelSetup
    {
        public float m_scale = 1f;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Character m_character;
    public Vector3 m_baseScale = Vector3.one;

    public void Start()
    {
        m_character = GetComponentInParent<Character>();
        m_baseScale = transform.localScale;
        if (m_character == null) return;
        SetupLevelVisualization(m_character.GetLevel());
        m_character.m_onLevelSet += SetupLevelVisualization;
    }

    // A creature of a level shows that level's setup: its size, and its extra object.
    public void SetupLevelVisualization(int level)
    {
        // Valheim's level setups also shift the creature's material hue, saturation and value;
        // this stub only scales the transform and enables the extra object.
        if (level <= 1 || m_levelSetups.Count < level - 1) return;
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = m_baseScale * setup.m_scale;
        if (setup.m_enableObject != null) setup.m_enableObject.SetActive(true);
    }
}
