// Stand-in for Valheim's Game (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using UnityEngine;

// The game session: the character's profile, the spawn and the respawn after death, and (stand-in)
// starting and leaving a world, with the local player hosting it.
public partial class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile;
    public string m_StartLocation = "StartTemple";
    public bool m_requestRespawn;
    public float m_respawnWait;
    public bool m_respawnAfterDeath;
    public bool m_firstSpawn = true;

    // Stand-in: the process's character and the worlds it saved (the game keeps both in files), and the
    // main menu's object, which holds the console between worlds. Engine.Reset destroys the menu: the next
    // world then starts a fresh process's state.
    public static PlayerProfile s_profile;
    public static Dictionary<long, World> s_worlds = new Dictionary<long, World>();
    public static GameObject s_menu;
    public const long SessionID = 1000001L;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile.IncrementStat(stat, amount);

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnWait = delay;
        m_respawnAfterDeath = afterDeath;
    }

    public void Update()
    {
        UpdateRespawn(Time.deltaTime);
    }

    // After the wait, once a spawn point is ready: the old (dead) character goes and a new one wakes there.
    public void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn) return;
        m_respawnWait -= dt;
        if (m_respawnWait > 0f || !FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt)) return;
        m_requestRespawn = false;
        Player old = Player.m_localPlayer;
        if (old != null)
        {
            m_playerProfile.SavePlayerData(old);
            ZNetScene.instance.Destroy(old.gameObject);
            Player.m_localPlayer = null;
        }
        if (!usedLogoutPoint) m_playerProfile.SetHomePoint(point);
        SpawnPlayer(point);
        m_respawnAfterDeath = false;
    }

    // Where the character wakes: where it logged out (unless it died), its bed, or the world's start.
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint())
        {
            point = m_playerProfile.GetLogoutPoint();
            if (!ZNetScene.instance.IsAreaReady(point)) return false;
            m_playerProfile.ClearLogoutPoint();
            usedLogoutPoint = true;
            return true;
        }
        if (m_playerProfile.HaveCustomSpawnPoint())
        {
            point = m_playerProfile.GetCustomSpawnPoint();
            return ZNetScene.instance.IsAreaReady(point);
        }
        if (ZoneSystem.instance.GetLocationIcon(m_StartLocation, out point))
        {
            point += Vector3.up * 2f;
            return ZNetScene.instance.IsAreaReady(point);
        }
        point = Vector3.zero;
        return false;
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        player.OnSpawned(m_firstSpawn);
        m_firstSpawn = false;
        return player;
    }

    // Stand-in: the game starts a world the local player hosts, and the player wakes in it.
    public static void StartWorld(string worldName, long worldUid)
    {
        if (ZNet.instance != null) LeaveWorld();
        if (s_menu == null)
        {
            s_profile = new PlayerProfile();
            s_worlds.Clear();
            Shown.Lines.Clear();
            Terminal.m_cheat = false;
            s_menu = new GameObject("_Menu");
            s_menu.AddComponent<Console>();
            DontDestroyOnLoad(s_menu);
        }
        GamePrefabs.Load();
        if (!s_worlds.TryGetValue(worldUid, out World world)) s_worlds[worldUid] = world = new World(worldName, worldUid);
        ZNet.m_world = world;
        new ZDOMan(SessionID);
        new ZRoutedRpc(SessionID);
        WorldGenerator.Initialize(world);

        var root = new GameObject("_GameMain");
        root.AddComponent<ZNet>();
        root.AddComponent<ZNetScene>();
        ZoneSystem zones = root.AddComponent<ZoneSystem>();
        root.AddComponent<ObjectDB>();
        root.AddComponent<Tutorial>();
        root.AddComponent<EnvMan>();
        Game game = root.AddComponent<Game>();
        game.m_playerProfile = s_profile;
        root.AddComponent<MessageHud>();
        root.AddComponent<TextViewer>();
        root.AddComponent<Chat>();
        root.AddComponent<Hud>();
        root.AddComponent<InventoryGui>();
        root.AddComponent<Menu>();
        root.AddComponent<Minimap>();
        var camera = new GameObject("_GameCamera");
        camera.transform.SetParent(root.transform, false);
        camera.AddComponent<GameCamera>();

        if (world.m_savedZDOs != null)
        {
            ZNet.instance.m_netTime = world.m_savedTime;
            foreach (string key in world.m_savedKeys) zones.SetGlobalKey(key);
            foreach (ZoneSystem.LocationInstance saved in world.m_savedLocations)
            {
                ZoneSystem.LocationInstance li = saved;
                li.m_location = zones.GetLocation(li.m_location.m_prefabName) ?? li.m_location;
                zones.m_locationInstances[ZoneSystem.GetZone(li.m_position)] = li;
            }
            foreach (ZDO zdo in world.m_savedZDOs)
            {
                ZDO copy = zdo.Clone();
                copy.m_owner = SessionID;
                ZDOMan.instance.AddZDO(copy);
            }
        }
        else
        {
            Vector3 start = Vector3.zero;
            start.y = zones.GetGroundHeight(start);
            zones.RegisterLocation(zones.GetLocation(game.m_StartLocation), start, false);
        }
        zones.PlaceLocations();

        if (game.FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, 0f))
        {
            if (!usedLogoutPoint) s_profile.SetHomePoint(point);
            game.SpawnPlayer(point);
        }
        else game.RequestRespawn(0f);
        ZNet.instance.UpdatePlayerList();
    }

    // Stand-in: the player logs out (the profile keeps its logout point, its data and its map), the world
    // is saved and its objects are gone.
    public static void LeaveWorld()
    {
        if (ZNet.instance == null) return;
        World world = ZNet.m_world;
        Player player = Player.m_localPlayer;
        PlayerProfile profile = instance != null ? instance.m_playerProfile : s_profile;
        if (player != null)
        {
            profile.SaveLogoutPoint();
            profile.SavePlayerData(player);
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.GetZDO() != null) ZDOMan.instance.DestroyZDO(nview.GetZDO());
        }
        if (Minimap.instance != null) profile.SetMapData(Minimap.instance.GetMapData());

        world.m_savedZDOs = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.m_objects)
        {
            if (zdo.Persistent) world.m_savedZDOs.Add(zdo.Clone());
        }
        world.m_savedKeys = ZoneSystem.instance.GetGlobalKeys();
        world.m_savedLocations = new List<ZoneSystem.LocationInstance>(ZoneSystem.instance.m_locationInstances.Values);
        world.m_savedTime = ZNet.instance.m_netTime;

        foreach (ZNetView view in new List<ZNetView>(ZNetScene.instance.m_instances.Values))
        {
            if (view != null) DestroyImmediate(view.gameObject);
        }
        if (player != null) DestroyImmediate(player.gameObject);
        foreach (ZDO zdo in ZDOMan.instance.m_objects) zdo.m_valid = false;
        DestroyImmediate(ZNet.instance.gameObject);
        Player.m_localPlayer = null;
    }
}
