// Stand-in for Valheim's Minimap (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial struct PlatformUserID { }

// The map: its picture of the world (plain textures of pixels), the fog over what the player hasn't
// explored, and the pins. The small map shows in the corner; the large map opens with M.
public partial class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        Small,
        Large
    }

    public enum PinType
    {
        Icon3,
        Death
    }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;

    public int m_textureSize = 256;
    public float m_pixelSize = 84f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;
    public float m_exploreTimer;
    public float m_smallZoom = 0.01f;
    public float m_largeZoom = 0.1f;

    public Texture2D m_mapTexture;
    public Texture2D m_forestMaskTexture;
    public Texture2D m_heightTexture;
    public Texture2D m_fogTexture;
    public bool[] m_explored;
    public List<PinData> m_pins = new List<PinData>();

    public void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small");
        m_smallRoot.transform.SetParent(transform, false);
        m_largeRoot = new GameObject("large");
        m_largeRoot.transform.SetParent(transform, false);
        m_mapImageSmall = new GameObject("map").AddComponent<RawImage>();
        m_mapImageSmall.transform.SetParent(m_smallRoot.transform, false);
        m_mapImageLarge = new GameObject("map").AddComponent<RawImage>();
        m_mapImageLarge.transform.SetParent(m_largeRoot.transform, false);
        int n = m_textureSize;
        m_mapTexture = new Texture2D(n, n, TextureFormat.RGB24, false) { name = "_map" };
        m_forestMaskTexture = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "_forestMask" };
        m_heightTexture = new Texture2D(n, n, TextureFormat.RFloat, false) { name = "_height" };
        m_fogTexture = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "_fog" };
        m_explored = new bool[n * n];
        m_fogTexture.SetPixels(Fill(Color.white));
        m_mapImageSmall.material = MapMaterial();
        m_mapImageLarge.material = MapMaterial();
        SetMapMode(MapMode.Small);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private Color[] Fill(Color c)
    {
        var colors = new Color[m_textureSize * m_textureSize];
        System.Array.Fill(colors, c);
        return colors;
    }

    private Material MapMaterial()
    {
        var material = new Material(Shader.Find("Custom/Minimap"));
        material.SetTexture("_MainTex", m_mapTexture);
        material.SetTexture("_MaskTex", m_forestMaskTexture);
        material.SetTexture("_HeightTex", m_heightTexture);
        material.SetTexture("_FogTex", m_fogTexture);
        return material;
    }

    // The world's picture from the world generator, and this character's explored map of this world.
    public void Start()
    {
        GenerateWorldMap();
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        bool[] saved = profile?.GetMapData();
        if (saved != null && saved.Length == m_explored.Length) SetMapData(saved);
    }

    public Color GetPixelColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new Color(0.57f, 0.66f, 0.32f);
            case Heightmap.Biome.BlackForest: return new Color(0.42f, 0.45f, 0.25f);
            case Heightmap.Biome.Swamp: return new Color(0.64f, 0.45f, 0.31f);
            case Heightmap.Biome.Mountain: return Color.white;
            case Heightmap.Biome.Plains: return new Color(0.91f, 0.84f, 0.43f);
            case Heightmap.Biome.Mistlands: return new Color(0.3f, 0.3f, 0.35f);
            case Heightmap.Biome.AshLands: return new Color(0.69f, 0.19f, 0.13f);
            case Heightmap.Biome.DeepNorth: return new Color(0.85f, 0.9f, 1f);
            default: return new Color(0.1f, 0.25f, 0.45f);
        }
    }

    public void GenerateWorldMap()
    {
        WorldGenerator gen = WorldGenerator.instance;
        if (gen == null) return;
        int n = m_textureSize;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                Vector3 p = PixelToWorld(x, y);
                Heightmap.Biome biome = gen.GetBiome(p.x, p.z);
                float h = gen.GetBiomeHeight(biome, p.x, p.z, out Color mask);
                m_mapTexture.SetPixel(x, y, GetPixelColor(biome));
                m_heightTexture.SetPixel(x, y, new Color(h, 0f, 0f));
                bool forest = biome != Heightmap.Biome.Ocean && WorldGenerator.GetForestFactor(p) < 1.15f;
                m_forestMaskTexture.SetPixel(x, y, new Color(forest ? 1f : 0f, 0f, 0f, 0f));
            }
        }
        m_mapTexture.Apply();
        m_heightTexture.Apply();
        m_forestMaskTexture.Apply();
    }

    public Vector3 PixelToWorld(int x, int y)
    {
        float half = m_textureSize / 2f;
        return new Vector3((x - half) * m_pixelSize, 0f, (y - half) * m_pixelSize);
    }

    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        float half = m_textureSize / 2f;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    // A map point is the world point over the texture, 0..1 from its edge.
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float half = m_textureSize / 2f;
        mx = (p.x / m_pixelSize + half) / m_textureSize;
        my = (p.z / m_pixelSize + half) / m_textureSize;
    }

    public Vector3 MapPointToWorld(float mx, float my)
    {
        float half = m_textureSize / 2f;
        return new Vector3((mx * m_textureSize - half) * m_pixelSize, 0f, (my * m_textureSize - half) * m_pixelSize);
    }

    // Each window shows its zoom's share of the map, centred on the player.
    private void UpdateMap(Player player)
    {
        WorldToMapPoint(player.transform.position, out float mx, out float my);
        m_mapImageSmall.uvRect = new Rect(mx - m_smallZoom / 2f, my - m_smallZoom / 2f, m_smallZoom, m_smallZoom);
        m_mapImageLarge.uvRect = new Rect(mx - m_largeZoom / 2f, my - m_largeZoom / 2f, m_largeZoom, m_largeZoom);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            UpdateExplore(Time.deltaTime, p);
            UpdateMap(p);
        }
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && Input.GetKeyDown(KeyCode.Escape))
        {
            SetMapMode(MapMode.Small);
            Menu.s_uiClosedFrame = Time.frameCount;
        }
    }

    // Every few seconds the map is uncovered around the player.
    public void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer < m_exploreInterval) return;
        m_exploreTimer = 0f;
        Explore(player.transform.position, m_exploreRadius);
    }

    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        bool any = false;
        for (int y = cy - r; y <= cy + r; y++)
        {
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if (Vector3.Distance(PixelToWorld(x, y), new Vector3(p.x, 0f, p.z)) > radius) continue;
                any |= Explore(x, y);
            }
        }
        if (any) m_fogTexture.Apply();
    }

    // Red is this player's fog, green the fog of what others shared.
    public bool Explore(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        Color c = m_fogTexture.GetPixel(x, y);
        c.r = 0f;
        m_fogTexture.SetPixel(x, y, c);
        return true;
    }

    public bool[] GetMapData() => (bool[])m_explored.Clone();

    public void SetMapData(bool[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i]) Explore(i % m_textureSize, i / m_textureSize);
        }
        m_fogTexture.Apply();
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        // isChecked, ownerID and author are dropped here, and the pin gets no icon on the map; the
        // game keeps them on the pin and draws it.
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
