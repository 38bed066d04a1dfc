// Stand-in for Valheim's ZNet and World (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using UnityEngine;

// A world: its name and id, and (stand-in) its save, kept in memory for the process.
public partial class World
{
    public string m_name = "";
    public long m_uid;

    public List<ZDO> m_savedZDOs;
    public List<string> m_savedKeys;
    public List<ZoneSystem.LocationInstance> m_savedLocations;
    public double m_savedTime;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }
}

// The network: here one process, a server hosted by the local player.
public partial class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
    }

    public static ZNet instance;
    public static World m_world;
    public static World World => m_world;

    public double m_netTime = 2100.0;
    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    public void Awake()
    {
        instance = this;
    }

    // The network goes down with its world: the objects' table, the calls and the world generator too.
    public void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        m_world = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        UpdatePlayerList();
    }

    // The local player first in the player list (others added there by a test stay).
    public void UpdatePlayerList()
    {
        var me = new PlayerInfo { m_name = Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "", m_host = "local" };
        if (m_players.Count > 0 && m_players[0].m_host == "local") m_players[0] = me;
        else m_players.Insert(0, me);
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public double GetTimeSeconds() => m_netTime;
    public string GetWorldName() => m_world != null ? m_world.m_name : null;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public List<PlayerInfo> GetPlayerList() => m_players;
}
