// Stand-in for Valheim's PlayerProfile (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using UnityEngine;

// A character: its name, its stats, its data kept across worlds, and its points in each world.
public partial class PlayerProfile
{
    public partial class WorldPlayerData
    {
        public bool m_haveCustomSpawnPoint;
        public Vector3 m_spawnPoint;
        public bool m_haveLogoutPoint;
        public Vector3 m_logoutPoint;
        public bool m_haveDeathPoint;
        public Vector3 m_deathPoint;
        public Vector3 m_homePoint;
        public bool[] m_mapData;
    }

    public string m_playerName = "Viking";
    public long m_playerID = 1L;
    public Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    // The character's own data (custom data, inventory, power), written by the Player and read back into the next one.
    public byte[] m_playerData;

    public PlayerProfile(string name = "Viking")
    {
        m_playerName = name;
        m_playerID = name.GetStableHashCode() & 0x7fffffffL;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public WorldPlayerData GetWorldData(long worldUID)
    {
        if (!m_worldData.TryGetValue(worldUID, out WorldPlayerData data)) m_worldData[worldUID] = data = new WorldPlayerData();
        return data;
    }

    private WorldPlayerData Here => GetWorldData(ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L);

    public bool HaveCustomSpawnPoint() => Here.m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => Here.m_spawnPoint;
    public void SetCustomSpawnPoint(Vector3 point)
    {
        Here.m_haveCustomSpawnPoint = true;
        Here.m_spawnPoint = point;
    }
    public void ClearCustomSpawnPoint() => Here.m_haveCustomSpawnPoint = false;

    public Vector3 GetHomePoint() => Here.m_homePoint;
    public void SetHomePoint(Vector3 point) => Here.m_homePoint = point;

    public bool HaveLogoutPoint() => Here.m_haveLogoutPoint;
    public Vector3 GetLogoutPoint() => Here.m_logoutPoint;
    public void SetLogoutPoint(Vector3 point)
    {
        Here.m_haveLogoutPoint = true;
        Here.m_logoutPoint = point;
    }
    public void ClearLogoutPoint() => Here.m_haveLogoutPoint = false;

    // Where the character comes back to this world: where it stands, or if dead, its bed (or the start without one).
    public void SaveLogoutPoint()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (!p.IsDead()) SetLogoutPoint(p.transform.position);
        else if (HaveCustomSpawnPoint()) SetLogoutPoint(GetCustomSpawnPoint());
        else ClearLogoutPoint();
    }

    public bool HaveDeathPoint() => Here.m_haveDeathPoint;
    public Vector3 GetDeathPoint() => Here.m_deathPoint;
    public void SetDeathPoint(Vector3 point)
    {
        Here.m_haveDeathPoint = true;
        Here.m_deathPoint = point;
    }

    public bool[] GetMapData() => Here.m_mapData;
    public void SetMapData(bool[] data) => Here.m_mapData = data;

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }

    // The character's data goes with it from world to world.
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}
