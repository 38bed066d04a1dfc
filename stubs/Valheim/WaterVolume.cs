// Stand-in for Valheim's WaterVolume and Ship (not the game's code): written from RavenIsle's calls.
using UnityEngine;

// A zone's sea. Beyond the world's edge the water drops 100 m, unless its depth is forced.
public partial class WaterVolume : MonoBehaviour
{
    public float m_forceDepth = -1f;
    public bool m_started;

    public void Start()
    {
        m_started = true;
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : transform.position.y;
        if (m_forceDepth < 0f && Utils.LengthXZ(point) > WorldGenerator.WorldEdge) level -= 100f;
        return level;
    }
}

// A ship: at the world's edge the sea pushes it back, up to 10 m/s from 100 m before the edge.
public partial class Ship : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        ApplyEdgeForce(Time.deltaTime);
    }

    public void ApplyEdgeForce(float dt)
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        Vector3 pos = transform.position;
        float over = Utils.LengthXZ(pos) - (WorldGenerator.WorldEdge - 100f);
        if (over <= 0f) return;
        Vector3 back = new Vector3(-pos.x, 0f, -pos.z).normalized;
        transform.position = pos + back * (Mathf.Clamp01(over / 100f) * 10f * dt);
    }
}
