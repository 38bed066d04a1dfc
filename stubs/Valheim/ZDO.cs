// Stand-in for Valheim's ZDO, ZDOID and ZDOVars (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 486187739);
    public override string ToString() => UserID + ":" + ID;
}

// A networked object's data: where it is, what it is, who owns it, and its values by name hash.
public partial class ZDO
{
    public ZDOID m_uid;
    public bool Persistent;
    public uint DataRevision;

    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public int m_prefab;
    public long m_owner;
    public bool m_valid = true;
    public bool Created;

    public Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void IncreaseDataRevision() => DataRevision++;

    // A value is written only when it changes, and each change raises the data revision.
    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        IncreaseDataRevision();
    }

    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);

    private static T Get<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out T v) ? v : defaultValue;

    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);

    // Stand-in: a copy for the world's save (the game writes ZDOs to the world's file and reads them back as new ones).
    public ZDO Clone()
    {
        var z = (ZDO)MemberwiseClone();
        z.Created = false;
        z.m_floats = new Dictionary<int, float>(m_floats);
        z.m_vec3 = new Dictionary<int, Vector3>(m_vec3);
        z.m_ints = new Dictionary<int, int>(m_ints);
        z.m_longs = new Dictionary<int, long>(m_longs);
        z.m_strings = new Dictionary<int, string>(m_strings);
        return z;
    }

    public override string ToString() => m_uid.ToString();
}

// The hashes of the ZDO values the game's objects keep.
public static partial class ZDOVars
{
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_huntPlayer = "huntplayer".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_eventCreature = "eventCreature".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
}
