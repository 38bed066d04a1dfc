// Stand-in for Valheim's BaseAI and MonsterAI (not the game's code): written from RavenIsle's calls.
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 20f;
    public Vector3 m_spawnPoint;
    public bool m_huntPlayer;
    public bool m_eventCreature;
    public Character m_character;
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetVec3(ZDOVars.s_spawnPoint, Vector3.zero) == Vector3.zero) zdo.Set(ZDOVars.s_spawnPoint, transform.position);
        m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, transform.position);
        m_huntPlayer = zdo.GetBool(ZDOVars.s_huntPlayer, m_huntPlayer);
        m_eventCreature = zdo.GetBool(ZDOVars.s_eventCreature, m_eventCreature);
        m_nview.Register("Alert", RPC_Alert);
    }

    // Who fights whom: the same faction never; tamed creatures side with players; the isle's own rules on top (patched).
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.GetGroup().Length > 0 && a.GetGroup() == b.GetGroup()) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool ta = a.IsTamed(), tb = b.IsTamed();
        if (ta || tb)
        {
            if (ta && tb) return false;
            if (ta && fb == Character.Faction.Players || tb && fa == Character.Faction.Players) return false;
            return true;
        }
        if (fa == fb) return false;
        if (fa == Character.Faction.Players || fb == Character.Faction.Players) return fa != Character.Faction.Dverger && fb != Character.Faction.Dverger;
        if (fa == Character.Faction.Boss || fb == Character.Faction.Boss) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if ((fa == Character.Faction.Undead && fb == Character.Faction.Demon) || (fa == Character.Faction.Demon && fb == Character.Faction.Undead)) return false;
        return true;
    }

    public static bool HaveEnemyInRange(Character me, Vector3 point, float range)
    {
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && IsEnemy(me, c) && Vector3.Distance(c.transform.position, point) < range) return true;
        return false;
    }

    public void Alert()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) SetAlerted(true);
        else m_nview.InvokeRPC("Alert");
    }

    public void RPC_Alert(long sender)
    {
        if (m_nview.IsOwner()) SetAlerted(true);
    }

    public void SetAlerted(bool alert)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
    }

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_huntPlayer, hunt);
    }

    public bool IsEventCreature() => m_eventCreature;
}

public partial class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public float m_maxChaseDistance;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_updateTargetTimer;

    // The owner looks for the nearest enemy it can see or hear now and then (no movement: no physics here).
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        m_updateTargetTimer -= Time.deltaTime;
        if (m_updateTargetTimer > 0f) return;
        m_updateTargetTimer = 2f;
        if (m_targetCreature != null && !m_targetCreature.IsDead() && IsEnemy(m_character, m_targetCreature)
            && Vector3.Distance(m_targetCreature.transform.position, transform.position) < Mathf.Max(m_viewRange, m_hearRange)) return;
        m_targetCreature = FindEnemy();
        if (m_targetCreature != null) SetAlerted(true);
    }

    /// <summary>
    /// Picks the nearest living enemy within the larger of the view and hear ranges by straight
    /// distance alone. It never checks line of sight, view angle or noise, all of which the game's
    /// own AI uses when it senses targets.
    /// </summary>
    public Character FindEnemy()
    {
        Character best = null;
        float range = Mathf.Max(m_viewRange, m_hearRange);
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < range) { range = d; best = c; }
        }
        return best;
    }
}
