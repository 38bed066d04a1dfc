// Stand-in for Valheim's ZoneSystem (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

// The world's zones: the ground, the water, the global keys and the locations.
public partial class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public string m_prefabName;
        public GameObject m_prefab;
        public int m_hash;
        public float m_exteriorRadius = 20f;
        public bool m_noBuild = true;

        // Stand-in: what the game's location holds (chests by prefab name), and whether its rooms are a dungeon's, 5000 m up.
        public string[] m_chests = new string[0];
        public bool m_dungeon;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float ZoneSize = 64f;
    public const float DungeonHeight = 5000f;

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public Dictionary<Vector2i, GameObject> m_locationProxies = new Dictionary<Vector2i, GameObject>();
    public Dictionary<Vector2i, GameObject> m_zones = new Dictionary<Vector2i, GameObject>();

    // The game's locations the plugin names, with the chests each holds.
    public static readonly (string name, string chest, int chests, bool dungeon, float radius, bool noBuild)[] s_locationTable =
    {
        ("StartTemple", null, 0, false, 20f, false),
        ("Mistlands_DvergrTownEntrance1", "TreasureChest_dvergrtown", 3, true, 24f, true),
        ("Mistlands_GuardTower1_ruined_new", "TreasureChest_dvergrtower", 1, false, 18f, true),
        ("Mistlands_StatueGroup1", null, 0, false, 14f, true),
        ("Mistlands_Excavation1", "TreasureChest_dvergr_loose_stone", 1, false, 18f, true),
        ("CharredFortress", "TreasureChest_charredfortress", 3, false, 32f, true),
        ("CharredRuins1", "TreasureChest_ashland_stone", 1, false, 28f, true),
        ("CharredTowerRuins1", "TreasureChest_charredfortress", 1, false, 20f, true),
        ("MorgenHole1", null, 0, false, 20f, true),
        ("SulfurArch", null, 0, false, 14f, true),
        ("MorkBorg", "TreasureChest_morkhalla", 3, true, 28f, true),
        ("DN_hut01", "TreasureChest_deepnorth_village", 1, false, 12f, true),
        ("LumberCamp", "TreasureChest_deepnorth_village", 2, false, 30f, true),
        ("NorthMemorialPlace", null, 0, false, 20f, true),
    };

    // Placeholders for locations the game's prefabs lack, made once.
    public static Dictionary<string, GameObject> s_placeholders = new Dictionary<string, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (var row in s_locationTable)
        {
            GamePrefabs.All.TryGetValue(row.name, out GameObject prefab);
            if (prefab == null && (!s_placeholders.TryGetValue(row.name, out prefab) || prefab == null))
            {
                s_placeholders[row.name] = prefab = Engine.NewPrefab(row.name);
                prefab.AddComponent<Location>();
            }
            var chests = new string[row.chests];
            for (int i = 0; i < chests.Length; i++) chests[i] = row.chest;
            m_locations.Add(new ZoneLocation
            {
                m_prefabName = row.name, m_prefab = prefab, m_hash = row.name.GetStableHashCode(),
                m_exteriorRadius = row.radius, m_noBuild = row.noBuild, m_chests = chests, m_dungeon = row.dungeon,
            });
        }
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * ZoneSize, 0f, id.y * ZoneSize);

    // The ground is the world generator's height, everywhere.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        // In this stub the result is always true, with the world generator's height, even under
        // water or outside the world. The game instead raycasts against the terrain and returns
        // false where no ground is hit. The overload below reads the same generated height.
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    // "name value" keeps a value under the name; names are lower case.
    private static string KeyOf(string text, out string value)
    {
        text = text.Trim();
        int space = text.IndexOf(' ');
        value = space < 0 ? "" : text.Substring(space + 1).Trim();
        return (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
    }

    public void SetGlobalKey(string name)
    {
        string key = KeyOf(name, out string value);
        m_globalKeys.Add(key);
        m_globalKeysValues[key] = value;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(KeyOf(name, out string value));

    public bool GetGlobalKey(string name, out string value)
    {
        string key = KeyOf(name, out value);
        return m_globalKeysValues.TryGetValue(key, out value) && m_globalKeys.Contains(key);
    }

    public void RemoveGlobalKey(string name)
    {
        string key = KeyOf(name, out string value);
        m_globalKeys.Remove(key);
        m_globalKeysValues.Remove(key);
    }

    public List<string> GetGlobalKeys()
    {
        var keys = new List<string>();
        foreach (string key in m_globalKeys)
        {
            m_globalKeysValues.TryGetValue(key, out string value);
            keys.Add(string.IsNullOrEmpty(value) ? key : key + " " + value);
        }
        return keys;
    }

    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    // The location is made at pos when the world has it (its zone generated): at once here, the whole world being loaded.
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        Vector2i zone = GetZone(pos);
        if (m_locationInstances.ContainsKey(zone))
        {
            Debug.LogWarning("Location already exist in zone " + zone);
            return;
        }
        m_locationInstances.Add(zone, new LocationInstance { m_location = location, m_position = pos, m_placed = generated });
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location.m_prefabName == name)
            {
                pos = li.m_position;
                return true;
            }
        }
        pos = Vector3.zero;
        return false;
    }

    public void Update()
    {
        PlaceLocations();
        UpdateWaterZones();
    }

    // A location's object (not networked, made again each session) and, the first time, its chests as ZDOs.
    public void PlaceLocations()
    {
        foreach (Vector2i zone in new List<Vector2i>(m_locationInstances.Keys))
        {
            LocationInstance li = m_locationInstances[zone];
            if (!m_locationProxies.ContainsKey(zone))
            {
                ZNetView.m_forceDisableInit = true;
                GameObject go;
                try { go = Instantiate(li.m_location.m_prefab, li.m_position, Quaternion.identity, transform); }
                finally { ZNetView.m_forceDisableInit = false; }
                Location location = go.GetComponent<Location>() ?? go.AddComponent<Location>();
                location.m_exteriorRadius = li.m_location.m_exteriorRadius;
                location.m_noBuild = li.m_location.m_noBuild;
                m_locationProxies[zone] = go;
            }
            if (li.m_placed) continue;
            li.m_placed = true;
            m_locationInstances[zone] = li;
            string[] chests = li.m_location.m_chests;
            for (int i = 0; i < chests.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(chests[i]);
                if (prefab == null) continue;
                // In the game, a location's chests come inside its prefab. This stub makes each
                // chest as its own persistent ZDO, spread around the position in 137.5-degree
                // steps. A dungeon's three chests sit at 12, 26 and 40 m, 5000 m above the
                // position. An outdoor location's chests sit at 0.3 and 0.5 of the exterior radius
                // (7.2 and 12 m for radius 24), on the generated ground.
                float angle = (li.m_location.m_hash % 360 + i * 137.5f) * Mathf.Deg2Rad;
                float dist = li.m_location.m_dungeon ? 12f + i * 14f : li.m_location.m_exteriorRadius * (0.3f + 0.2f * i);
                Vector3 at = li.m_position + new Vector3(Mathf.Sin(angle) * dist, 0f, Mathf.Cos(angle) * dist);
                at.y = li.m_location.m_dungeon ? li.m_position.y + DungeonHeight : GetGroundHeight(at);
                ZDO zdo = ZDOMan.instance.CreateNewZDO(at, chests[i].GetStableHashCode());
                zdo.Persistent = true;
                zdo.SetRotation(Quaternion.Euler(0f, angle * Mathf.Rad2Deg + 180f, 0f));
            }
        }
    }

    // The sea around the local player, a zone at a time, each with its water volume.
    public void UpdateWaterZones()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector2i at = GetZone(p.transform.position);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                var zone = new Vector2i(at.x + dx, at.y + dy);
                if (!m_zones.ContainsKey(zone)) m_zones[zone] = MakeWaterZone(zone);
            }
        }
        foreach (Vector2i zone in new List<Vector2i>(m_zones.Keys))
        {
            if (Math.Abs(zone.x - at.x) <= 2 && Math.Abs(zone.y - at.y) <= 2) continue;
            Destroy(m_zones[zone]);
            m_zones.Remove(zone);
        }
    }

    // A zone's water: the surface's renderer (a water material with the edge distances) beside its volume.
    public GameObject MakeWaterZone(Vector2i zone)
    {
        var go = new GameObject("_Zone " + zone.x + "," + zone.y);
        go.transform.SetParent(transform, false);
        go.transform.position = GetZonePos(zone) + Vector3.up * m_waterLevel;
        var water = new GameObject("Water");
        water.transform.SetParent(go.transform, false);
        var surface = new GameObject("WaterSurface");
        surface.transform.SetParent(water.transform, false);
        var material = new Material(Shader.Find("Custom/Water"));
        material.SetFloat("_WaterEdge", WorldGenerator.WorldEdge);
        material.SetFloat("_AshlandsDistance", 8000f);
        surface.AddComponent<MeshRenderer>().sharedMaterial = material;
        var volume = new GameObject("WaterVolume");
        volume.transform.SetParent(water.transform, false);
        volume.AddComponent<WaterVolume>();
        return go;
    }
}
