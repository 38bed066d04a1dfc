// Stand-in for Valheim's EnvMan (not the game's code): written from RavenIsle's calls.
using UnityEngine;

// The weather, here only the wind: it turns slowly, and near the world's edge it blows hard out over it.
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public Vector4 m_wind = new Vector4(0f, 0f, 1f, 0.5f);

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (ZNet.instance != null) UpdateWind((long)ZNet.instance.GetTimeSeconds(), Time.deltaTime);
    }

    public void UpdateWind(long timeSec, float dt)
    {
        Vector3 dir = Quaternion.Euler(0f, timeSec % 3600L / 10f, 0f) * Vector3.forward;
        float intensity = 0.5f + 0.25f * Mathf.Sin(timeSec / 300f);
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            Vector3 pos = p.transform.position;
            float edge = Mathf.Clamp01((Utils.LengthXZ(pos) - (WorldGenerator.WorldEdge - 500f)) / 500f);
            if (edge > 0f)
            {
                dir = Vector3.Lerp(dir, new Vector3(pos.x, 0f, pos.z).normalized, edge).normalized;
                intensity = Mathf.Lerp(intensity, 1f, edge);
            }
        }
        m_wind = new Vector4(dir.x, dir.y, dir.z, intensity);
    }
}
