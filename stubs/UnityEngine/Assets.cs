// Stand-in for the Unity engine (not Unity's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        public static Shader Find(string name) => new Shader { name = name };
    }

    // Material properties kept by id; a material "has" a property once it is set (the stand-in's shaders are blank).
    public partial class Material : Object, ICopyable
    {
        private Dictionary<int, object> m_props = new Dictionary<int, object>();
        private HashSet<string> m_keywords = new HashSet<string>();
        internal Renderer m_owner;

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            CopyFrom(source);
        }

        public void CopyFrom(Object original)
        {
            var m = (Material)original;
            m_props = new Dictionary<int, object>(m.m_props);
            m_keywords = new HashSet<string>(m.m_keywords);
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(string name) => m_props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_props.ContainsKey(nameID);
        public void SetColor(string name, Color value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_props[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_props.TryGetValue(nameID, out object v) && v is Color c ? c : Color.clear;
        public void SetFloat(string name, float value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_props[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_props[nameID] = value;
        public Vector4 GetVector(string name) => m_props.TryGetValue(Shader.PropertyToID(name), out object v) && v is Vector4 f ? f : Vector4.zero;
        public void SetTexture(string name, Texture value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_props[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_props.TryGetValue(nameID, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_props = new Dictionary<int, object>();

        public bool isEmpty => m_props.Count == 0;
        public void Clear() => m_props.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var p in other.m_props) m_props[p.Key] = p.Value; }

        public bool HasProperty(string name) => m_props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_props.ContainsKey(nameID);
        public void SetFloat(string name, float value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_props[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_props[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_props.TryGetValue(nameID, out object v) && v is Color c ? c : Color.clear;
        public void SetVector(string name, Vector4 value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_props[nameID] = value;
        public Vector4 GetVector(int nameID) => m_props.TryGetValue(nameID, out object v) && v is Vector4 f ? f : Vector4.zero;
        public void SetTexture(string name, Texture value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_props[nameID] = value;
    }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    // A plain array of pixels, row by row from the bottom, as Unity lays them out.
    public partial class Texture2D : Texture, ICopyable
    {
        private Color[] m_pixels;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            format = textureFormat;
            m_pixels = new Color[width * height];
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public void CopyFrom(Object original) => m_pixels = (Color[])((Texture2D)original).m_pixels.Clone();

        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(4, 4);
            Array.Fill(t.m_pixels, c);
            return t;
        }
        public static Texture2D whiteTexture => Solid(Color.white);
        public static Texture2D blackTexture => Solid(Color.black);

        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = GetPixel(x + i, y + j);
            return block;
        }
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => Array.ConvertAll(m_pixels, c => (Color32)c);
        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int width, int height)
        {
            base.width = width;
            base.height = height;
            m_pixels = new Color[width * height];
            return true;
        }
        public bool Resize(int width, int height) => Reinitialize(width, height);
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public partial class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals() { }
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time;
        public float value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Linear between its keys (no tangents in the stand-in).
    [Serializable]
    public partial class AnimationCurve
    {
        public Keyframe[] keys = new Keyframe[0];

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public int length => keys.Length;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public int AddKey(float time, float value)
        {
            var list = new List<Keyframe>(keys) { new Keyframe(time, value) };
            list.Sort((a, b) => a.time.CompareTo(b.time));
            keys = list.ToArray();
            return list.FindIndex(k => k.time == time);
        }
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }
}
