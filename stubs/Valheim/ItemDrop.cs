// Stand-in for Valheim's ItemDrop and its ItemData (not the game's code): written from RavenIsle's calls.
using System;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.None: case ItemType.Material: case ItemType.Consumable: case ItemType.Trophy: case ItemType.Misc: case ItemType.Fish: case ItemType.AmmoNonEquipable: return false;
                default: return true;
            }
        }

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
    }

    /// <summary>
    /// The game's enum also has TwoHandedWeapon, Torch, Ammo and more; without them,
    /// Humanoid.EquipItem sends every weapon, bow and tool to the right hand.
    /// </summary>
    public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Trophy, Misc, Shoulder, Utility, Tool, Fish, AmmoNonEquipable, Trinket }

    [Serializable]
    public partial class SharedData
    {
        public string m_name = "";
        public ItemType m_itemType = ItemType.Misc;
        public Sprite[] m_icons = new Sprite[0];
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public int m_value;
        public bool m_teleportable = true;
        public PieceTable m_buildPieces;
        public StatusEffect m_equipStatusEffect;
        public float m_heatResistanceModifier;
        public float m_maxAdrenaline;
        public StatusEffect m_fullAdrenalineSE;
        public HitData.DamageTypes m_damages;
        public Attack m_attack = new Attack();
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The copy points at its prefab again, as the game's tables have it.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_stack, 0) > 0) Load();
        else if (m_nview.IsOwner()) Save();
    }

    public void Save()
    {
        // Only stack, quality and variant go to the ZDO here; the game's item drop also saves
        // durability and crafter.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character.Pickup(gameObject);

    // Drops an item into the world, as its prefab with the item's data.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}
