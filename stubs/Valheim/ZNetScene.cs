// Stand-in for Valheim's ZNetScene (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using UnityEngine;

// The prefab table, and the objects of the world's ZDOs: each frame an object is made for every
// ZDO that has none yet, and the object of a destroyed ZDO is dropped. An object destroyed without
// its ZDO stays gone until the world is loaded again, as in the game.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public HashSet<int> m_missing = new HashSet<int>();

    // The game's prefabs: networked ones in m_prefabs, the rest in m_nonNetViewPrefabs.
    public void Awake()
    {
        instance = this;
        if (m_prefabs.Count == 0)
        {
            foreach (GameObject prefab in GamePrefabs.All.Values)
            {
                if (prefab.GetComponent<ZNetView>() != null) m_prefabs.Add(prefab);
                else m_nonNetViewPrefabs.Add(prefab);
            }
        }
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    // The ground is the world generator's, there everywhere.
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance != null;

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == nview) m_instances.Remove(zdo);
    }

    public ZNetView FindView(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindView(id);
        return view != null ? view.gameObject : null;
    }

    // Removes the object and, when this session owns it, its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public void Update()
    {
        CreateObjects();
        RemoveObjects();
    }

    public void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.m_objects.ToArray())
        {
            if (zdo.IsValid() && !zdo.Created) CreateObject(zdo);
        }
    }

    // The ZNetView, first on the prefab, wakes first and binds to the ZDO before the other components wake.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            if (m_missing.Add(zdo.GetPrefab())) Debug.LogWarning("ZNetScene: no prefab for a ZDO's hash " + zdo.GetPrefab());
            return null;
        }
        zdo.Created = true;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try
        {
            go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
        return go;
    }

    // Drops the objects of destroyed ZDOs, and keeps each owned ZDO where its object is.
    public void RemoveObjects()
    {
        var gone = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            ZNetView view = kv.Value;
            if (view == null || !kv.Key.IsValid())
            {
                gone.Add(kv.Key);
                continue;
            }
            if (!kv.Key.IsOwner()) continue;
            Transform t = view.transform;
            if (t.position != kv.Key.m_position) kv.Key.SetPosition(t.position);
            if (t.rotation != kv.Key.m_rotation) kv.Key.SetRotation(t.rotation);
        }
        foreach (ZDO zdo in gone)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view != null && !zdo.IsValid())
            {
                view.ResetZDO();
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }
}
