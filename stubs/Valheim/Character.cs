// Stand-in for Valheim's Character (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, Undead, Demon, MountainMonsters, Boss, Dverger }

    public static readonly List<Character> s_characters = new List<Character>();

    public new string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_dontHideBossHud;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_runSpeed = 7f;
    public Transform m_eye;
    public GameObject m_visual;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public float m_lavaHeatLevel;
    public bool m_tamed;
    public bool m_debugFly;
    public int m_level = 1;
    public ZNetView m_nview;
    public SEMan m_seman;
    public BaseAI m_baseAI;
    public Vector3 m_moveDir;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_eye == null) m_eye = Utils.FindChild(transform, "EyePos");
        if (m_visual == null) m_visual = Utils.FindChild(transform, "Visual")?.gameObject;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        ZDO zdo = m_nview.GetZDO();
        m_level = zdo.GetInt(ZDOVars.s_level, 1);
        m_tamed = zdo.GetBool(ZDOVars.s_tamed, m_tamed);
        if (m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_maxHealth, -1f) < 0f) SetupMaxHealth();
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // The owner's frame: status effects tick, movement follows the controls, death is checked.
    public virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_moveDir.sqrMagnitude > 0f && !IsDead() && !IsPlayer()) Move(dt);
        CheckDeath();
    }

    // Walks along the ground (no physics: the ground is the terrain's height).
    public void Move(float dt)
    {
        Vector3 pos = transform.position + m_moveDir * (m_runSpeed * dt);
        if (!IsDebugFlying() && !InInterior() && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground)) pos.y = ground;
        transform.position = pos;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;

    public Faction GetFaction() => m_faction;

    public string GetGroup() => m_group;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual bool IsDead() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead, false);

    public bool IsTamed()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_tamed = m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed);
        return m_tamed;
    }

    public virtual bool IsDebugFlying() => m_debugFly;

    public virtual bool IsTeleporting() => false;

    public virtual bool InGodMode() => false;

    // Inside a dungeon: the game puts them high above the world.
    public bool InInterior() => transform.position.y > 4000f;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public GameObject GetVisual() => m_visual;

    public SEMan GetSEMan() => m_seman;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public virtual float GetEquipmentHeatResistanceModifier() => 0f;

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
        m_onLevelSet?.Invoke(m_level);
    }

    public virtual float GetMaxHealthBase() => m_health;

    // The maximum health: the base health times the level.
    public virtual void SetupMaxHealth()
    {
        SetMaxHealth(GetMaxHealthBase() * GetLevel());
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase()) : GetMaxHealthBase();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();

    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(GetHealth() + hp);
    }

    // A hit goes to the owner of the character, who takes it (RPC_Damage).
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDebugFlying() || !m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting()) return;
        Character attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return;
        if (IsPlayer() && attacker != null && attacker.IsPlayer() && !hit.m_ignorePVP) return;
        // Fire, spirit and poison burn on as ticks of their own after the hit.
        float fire = hit.m_damage.m_fire + hit.m_damage.m_spirit, poison = hit.m_damage.m_poison;
        hit.m_damage.m_fire = hit.m_damage.m_poison = hit.m_damage.m_spirit = 0f;
        // The remaining damage is taken as is, because the stub never applies the creature's
        // resistances or weaknesses, unlike the game, which scales each damage type by the
        // target's modifiers first.
        ApplyDamage(hit, true, true);
        if (fire > 0f) AddFireDamage(fire);
        if (poison > 0f) AddPoisonDamage(poison);
        if (attacker != null && m_baseAI != null) m_baseAI.Alert();
    }

    public void AddFireDamage(float damage)
    {
        if (IsDead()) return;
        SE_Burning se = (m_seman.GetStatusEffect(SEMan.s_statusEffectBurning) ?? m_seman.AddStatusEffect(SEMan.s_statusEffectBurning)) as SE_Burning;
        se?.AddFireDamage(damage);
    }

    public void AddPoisonDamage(float damage)
    {
        if (IsDead()) return;
        SE_Burning se = (m_seman.GetStatusEffect(SEMan.s_statusEffectPoison) ?? m_seman.AddStatusEffect(SEMan.s_statusEffectPoison)) as SE_Burning;
        se?.AddDamage(damage);
    }

    /// <summary>
    /// The mod and showDamageText arguments are ignored here, so no floating damage numbers appear,
    /// whereas the game uses them for the damage text it shows.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDebugFlying() || IsDead() || IsTeleporting()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        if (health <= 0f && InGodMode()) health = 1f;
        SetHealth(health);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        CheckDeath();
    }

    public void CheckDeath()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !IsDead() && GetHealth() <= 0f) OnDeath();
    }

    // Dies: the effects, the defeat key, the drops (m_onDeath), and the object goes.
    public virtual void OnDeath()
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        m_onDeath?.Invoke();
        if (Game.instance != null && !IsTamed()) Game.instance.IncrementPlayerStat(PlayerStatType.EnemyKills);
        ZNetScene.instance.Destroy(gameObject);
    }
}
