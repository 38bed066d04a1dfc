// Stand-in for Valheim's EffectList, EffectFade, TimedDestruction, StaticTarget, Hoverable, Interactable, PlayerStatType, Tutorial and Raven (not the game's code): written from RavenIsle's calls.
using System;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Each enabled effect (of the variant) made at the point, attached to the parent where it says so.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new System.Collections.Generic.List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            Quaternion rot = effect.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, rot);
            if (effect.m_scale) go.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public partial class EffectFade : MonoBehaviour
{
    public bool m_active = true;

    // No rendering here: it keeps whether it is shown.
    public void SetActive(bool active)
    {
        m_active = active;
    }
}

// An effect that goes after a while (networked ones through ZNetScene).
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => Invoke(nameof(DestroyNow), m_timeout);

    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
        }
        else Destroy(gameObject);
    }
}

public partial class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}

public partial interface Hoverable { }

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>
/// Valheim's PlayerStatType has many more members than these four, so a cast to or from int here
/// does not give the game's values.
/// </summary>
public enum PlayerStatType { Deaths, Builds, EnemyKills, SetGuardianPower }

public partial class Tutorial : MonoBehaviour
{
    public static Tutorial instance;

    public GameObject m_ravenPrefab;

    public void Awake()
    {
        instance = this;
        if (m_ravenPrefab == null) m_ravenPrefab = GamePrefabs.Get("Ravens");
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

// The tutorial's ravens (Hugin and Munin): their look is m_visual.
public partial class Raven : MonoBehaviour
{
    public GameObject m_visual;
    public bool m_isMunin;
}
