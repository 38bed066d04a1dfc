// Stand-in for Valheim's Humanoid, Attack and VisEquipment (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    public VisEquipment m_visEquipment;
    public Attack m_currentAttack;
    public readonly List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    public override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
        base.Awake();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null);

    /// <summary>
    /// triggerEquipEffects is ignored here; in the game it decides whether the item's equip effects
    /// play.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemType.Shield: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        if (item == m_trinketItem) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            UnequipItem(item, false);
    }

    // What is worn shows on the body (VisEquipment) and brings its status effects.
    public virtual void SetupEquipment()
    {
        // Only the shoulder slot reaches VisEquipment in this stub; the game's version passes
        // every worn slot, weapons and armour alike.
        if (m_visEquipment != null) m_visEquipment.SetShoulderItem(m_shoulderItem != null && m_shoulderItem.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "", 0);
        UpdateEquipmentStatusEffects();
    }

    public void UpdateEquipmentStatusEffects()
    {
        var want = new List<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null && item.m_shared.m_equipStatusEffect != null) want.Add(item.m_shared.m_equipStatusEffect);
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!want.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (StatusEffect se in want)
            if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.AddRange(want);
    }

    public override float GetEquipmentHeatResistanceModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null) sum += item.m_shared.m_heatResistanceModifier;
        return sum;
    }

    // Picks an item off the ground into the inventory.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // autoequip and autoPickupDelay change nothing here, and no pickup message shows; the game
        // can equip a picked-up weapon and announces what was added.
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null) item.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go)) : null;
        if (!m_inventory.AddItem(item)) return false;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        return true;
    }

    // An attack on a target (physics finds nothing here, so the target is named): the current weapon's damage times the level's factor.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Damage lands on the target within this call, with no stamina cost, animation or hit
        // check; in the game the attack starts an animation and the hit comes later.
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead()) return false;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        m_currentAttack.m_character = this;
        if (target == null) return true;
        HitData hit = new HitData { m_damage = weapon.GetDamage(), m_point = target.GetCenterPoint(), m_hitType = IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        hit.m_damage.Modify(m_currentAttack.m_damageMultiplier * m_currentAttack.GetLevelDamageFactor());
        hit.SetAttacker(this);
        target.Damage(hit);
        return true;
    }
}

[Serializable]
public partial class Attack
{
    public float m_damageMultiplier = 1f;
    public Humanoid m_character;

    public Attack Clone() => (Attack)MemberwiseClone();

    // Each star above the first adds half again.
    public float GetLevelDamageFactor() => 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;
}

public partial class VisEquipment : MonoBehaviour
{
    public string m_shoulderItem = "";
    public int m_currentShoulderItemHash;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetShoulderItem(string name, int variant)
    {
        m_shoulderItem = name;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_shoulderItem, string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode());
        UpdateEquipmentVisuals();
    }

    public void LateUpdate() => UpdateEquipmentVisuals();

    // What the body wears, from the ZDO (every machine), or the item set here.
    public void UpdateEquipmentVisuals()
    {
        int hash = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_shoulderItem, 0)
            : string.IsNullOrEmpty(m_shoulderItem) ? 0 : m_shoulderItem.GetStableHashCode();
        // Only the hash is recorded here; the game's VisEquipment attaches or removes the item's
        // model on the body when it changes.
        if (hash != m_currentShoulderItemHash) m_currentShoulderItemHash = hash;
    }
}
