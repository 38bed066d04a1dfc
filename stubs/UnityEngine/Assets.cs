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
        /// <summary>
        /// Always returns a new Shader here, even for a name that matches no shader, where Unity
        /// gives null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    // Material properties kept by id; a material "has" a property once it is set (the stand-in's shaders are blank).
    public partial class Material : Object, ICopyable
    {
        private Dictionary<int, object> m_props = new Dictionary<int, object>();
        internal Renderer m_owner;

        public Material(Shader shader) { }
        public Material(Material source)
        {
            name = source.name;
            CopyFrom(source);
        }

        public void CopyFrom(Object original)
        {
            var m = (Material)original;
            m_props = new Dictionary<int, object>(m.m_props);
        }

        public bool HasProperty(int nameID) => m_props.ContainsKey(nameID);
        public void SetColor(string name, Color value) => m_props[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_props.TryGetValue(nameID, out object v) && v is Color c ? c : Color.clear;
        public void SetFloat(string name, float value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => m_props[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_props.TryGetValue(nameID, out object v) ? v as Texture : null;
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_props = new Dictionary<int, object>();

        public void Clear() => m_props.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var p in other.m_props) m_props[p.Key] = p.Value; }

        public void SetFloat(int nameID, float value) => m_props[nameID] = value;
    }

    public enum TextureFormat
    {
        RGB24 = 3, RGBA32 = 4,
        RFloat = 18
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    // A plain array of pixels, row by row from the bottom, as Unity lays them out.
    public partial class Texture2D : Texture, ICopyable
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored here: every texture keeps one Color per pixel and
        /// has no mip levels, unlike a Unity texture built in that format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            m_pixels = new Color[width * height];
        }

        public void CopyFrom(Object original) => m_pixels = (Color[])((Texture2D)original).m_pixels.Clone();

        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(4, 4);
            Array.Fill(t.m_pixels, c);
            return t;
        }
        /// <summary>
        /// Each read builds a new 4x4 texture here, while Unity hands back one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D blackTexture => Solid(Color.black);

        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void Apply() { }
    }

    public partial class Sprite : Object { }
}
