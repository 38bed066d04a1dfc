// Stand-in for Valheim's ZDOMan (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using UnityEngine;

// Every networked object of the world, by id. One process: this session owns what it makes.
public partial class ZDOMan
{
    public static ZDOMan instance;

    public long m_sessionID;
    public uint m_nextUid = 1u;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_position = position, m_prefab = prefabHash, m_owner = m_sessionID };
        AddZDO(zdo);
        return zdo;
    }

    public void AddZDO(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        m_objects.Add(zdo);
        if (zdo.m_uid.UserID == m_sessionID && zdo.m_uid.ID >= m_nextUid) m_nextUid = zdo.m_uid.ID + 1;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Gone from the world; ZNetScene drops its object in its next update.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_objects.Remove(zdo);
        zdo.m_valid = false;
    }

    // A scan in steps: each call looks at the next batch of objects; true once every object was seen.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Mathf.Min(index + 1000, m_objects.Count);
        for (int i = index; i < end; i++)
        {
            if (m_objects[i].GetPrefab() == hash) zdos.Add(m_objects[i]);
        }
        index = end;
        return index >= m_objects.Count;
    }
}
