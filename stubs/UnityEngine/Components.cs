// Stand-in for the Unity engine (not Unity's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Renderers draw nothing; bounds come from localBounds (settable, empty by default) through the transform.
    public partial class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private MaterialPropertyBlock m_block;

        public Bounds localBounds { get; set; }
        public Bounds bounds => Engine.WorldBounds(transform, localBounds);

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }

        // As in Unity, reading material gives this renderer its own copy of the shared one.
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m != null && m.m_owner != this)
                {
                    // The copy keeps the source's name here, while Unity appends " (Instance)" to
                    // it.
                    m = new Material(m) { m_owner = this };
                    sharedMaterial = m;
                }
                return m;
            }
            set { sharedMaterial = value; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block != null) properties.CopyFrom(m_block);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_block = null; return; }
            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer { }

    public partial class ParticleSystemRenderer : Renderer { }

    // Colliders collide with nothing; bounds and ClosestPoint come from their shape and the transform.
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => Engine.WorldBounds(transform, new Bounds(Vector3.zero, Vector3.zero));
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Engine.WorldBounds(transform, new Bounds(center, size));
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            return transform.TransformPoint(new Bounds(center, size).ClosestPoint(p));
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (WorldRadius * 2f));
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center), d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        private Vector3 Axis => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return Engine.WorldBounds(transform, new Bounds(center, size));
            }
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            float half = Mathf.Max(0f, height / 2f - radius);
            Vector3 a = center - Axis * half, b = center + Axis * half, ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 q = a + ab * t, d = p - q;
            return transform.TransformPoint(d.magnitude <= radius ? p : q + d.normalized * radius);
        }
    }

    public partial class Rigidbody : Component { }

    public enum LightType
    {
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    // Keeps the parameters it is given.
    public partial class Animator : Behaviour
    {
        [NonSerialized]
        private Dictionary<int, object> m_params = new Dictionary<int, object>();

        public bool isInitialized => m_go != null && m_go.m_running;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// A trigger stays set here because no state machine runs, while in Unity the transition
        /// that uses a trigger resets it.
        /// </summary>
        public void SetTrigger(int id) => m_params[id] = true;
        public void SetFloat(string name, float value) => m_params[StringToHash(name)] = value;
        public void SetBool(string name, bool value) => m_params[StringToHash(name)] = value;
    }

    public static partial class Engine
    {
        // The axis-aligned world box around a local box carried through a transform.
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 e = local.extents;
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
}
