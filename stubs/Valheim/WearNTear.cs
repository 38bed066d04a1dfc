// Stand-in for Valheim's WearNTear, Destructible and DropOnDestroyed (not the game's code): written from RavenIsle's calls.
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public float m_support;
    public float m_updateTimer;
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    // Wear and support are looked at every half second.
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 0.5f) return;
        m_updateTimer = 0f;
        UpdateSupport();
    }

    // Physics finds nothing here, so nothing is found to lean on: every piece stands as if on the ground.
    public void UpdateSupport()
    {
        m_support = GetMaxSupport();
        m_nview.GetZDO().Set(ZDOVars.s_support, m_support);
    }

    public float GetMaxSupport() => 1500f;

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    // The owner takes the hit off the health on the ZDO; at 0 the piece is destroyed.
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (health <= 0f) Destroy();
    }

    // The piece breaks: what it cost drops, the effect plays, and its object (and ZDO) go.
    public void Destroy()
    {
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        if (m_piece != null) m_piece.DropResources();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
    public new bool m_destroyed;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_destroyed) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        m_destroyed = true;
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public GameObject[] m_drops = new GameObject[0];

    public void OnDestroyed()
    {
        foreach (GameObject drop in m_drops)
            if (drop != null) Instantiate(drop, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}
