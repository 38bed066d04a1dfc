// Stand-in for Valheim's HitData (not the game's code): written from RavenIsle's calls.
using System;
using UnityEngine;

[Serializable]
public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Burning, Freezing, Poisoned, EdgeOfWorld, Turret }

    /// <summary>
    /// Only Normal exists in this stub; the game's damage modifier enum also has values such as
    /// Resistant, Weak and Immune.
    /// </summary>
    public enum DamageModifier { Normal }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public bool m_ignorePVP;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public bool HaveAttacker() => !m_attacker.IsNone();

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    // The attacker's live object, if it is loaded here.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

}
