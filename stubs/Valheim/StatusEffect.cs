// Stand-in for Valheim's StatusEffect, SE_Stats, SE_Burning, SE_Poison and SEMan (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public new string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public float m_ttl;
    public float m_cooldown;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public Character m_character;
    public float m_time;
    public int m_nameHash;

    // The status effect's key: its asset name's hash.
    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) m_character.Message(m_startMessageType, m_startMessage);
        if (character != null) m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime() { m_time = 0f; }

    public virtual void Stop()
    {
        if (m_character == null) return;
        if (!string.IsNullOrEmpty(m_stopMessage)) m_character.Message(m_stopMessageType, m_stopMessage);
        m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_staminaUpFront;
    public float m_speedModifier;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront);
        if (m_staminaUpFront > 0f && character is Player p) p.AddStamina(m_staminaUpFront);
    }
}

// Damage over time: what is added is dealt in ticks over the effect's time, each tick a hit of its own kind.
public partial class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_totalDamage;
    public HitData.HitType m_tickType = HitData.HitType.Burning;
    public float m_timer;

    public void AddFireDamage(float damage) => AddDamage(damage);

    public void AddDamage(float damage)
    {
        m_totalDamage += damage;
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_character == null) return;
        m_timer = 0f;
        float ticksLeft = Mathf.Max(1f, Mathf.Ceil((m_ttl - m_time) / m_damageInterval) + 1f);
        float damage = m_totalDamage / ticksLeft;
        m_totalDamage -= damage;
        HitData hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = m_tickType };
        if (m_tickType == HitData.HitType.Poisoned) hit.m_damage.m_poison = damage;
        else hit.m_damage.m_fire = damage;
        m_character.ApplyDamage(hit, true, false);
    }
}

public partial class SE_Poison : SE_Burning
{
    public SE_Poison() { m_tickType = HitData.HitType.Poisoned; }
}

public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0) return null;
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return null;
        }
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return null;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        if (!quiet) se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
            if (!quiet) se.Stop();
        m_statusEffects.Clear();
    }

    // Each frame on the owner: effects tick, and those done stop.
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (!se.IsDone()) continue;
            se.Stop();
            m_statusEffects.Remove(se);
        }
    }
}
