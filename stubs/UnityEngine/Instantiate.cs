// Stand-in for the Unity engine (not Unity's code): written from RavenIsle's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Instantiate: copies a hierarchy and the serialized fields of its components, as Unity's serializer would
    // (public or [SerializeField] fields of serializable types; [Serializable] data, lists and arrays deep;
    // references to objects inside the copy re-pointed to the copy, others kept).
    public static partial class Engine
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot, bool asPrefab = false)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (!(original is GameObject) && !(original is Component))
            {
                Object copy;
                if (original is ScriptableObject)
                {
                    copy = (Object)New(original.GetType());
                    map[original] = copy;
                    CopyFields(original, copy, map);
                }
                else
                {
                    copy = original.CloneBare();
                    copy.m_id = Object.NewId();
                    // MemberwiseClone is shallow, so an asset that is not ICopyable shares its
                    // reference-typed fields with the original, unlike Unity, which gives the copy
                    // its own data.
                    if (copy is ICopyable c) c.CopyFrom(original);
                }
                copy.m_name = original.m_name + "(Clone)";
                CallMagic(copy, "Awake");
                CallMagic(copy, "OnEnable");
                return copy;
            }
            GameObject src = original is Component oc ? oc.m_go : (GameObject)original;
            GameObject root = CloneTree(src, map);
            foreach (var pair in map)
                if (pair.Key is Component a && !(a is Transform)) CopyFields(a, pair.Value, map);
            root.m_name = src.m_name + "(Clone)";
            root.m_prefab = asPrefab;
            Transform rt = root.m_transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
            }
            if (pos.HasValue)
            {
                rt.position = pos.Value;
                rt.rotation = rot.Value;
            }
            else if (worldStays)
            {
                rt.position = src.m_transform.position;
                rt.rotation = src.m_transform.rotation;
            }
            Sync(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.m_name, true) { layer = src.layer };
            dst.m_active = src.m_active;
            map[src] = dst;
            map[src.m_transform] = dst.m_transform;
            dst.m_transform.m_localPosition = src.m_transform.m_localPosition;
            dst.m_transform.m_localRotation = src.m_transform.m_localRotation;
            dst.m_transform.m_localScale = src.m_transform.m_localScale;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_go = dst;
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
                dst.m_components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                GameObject cc = CloneTree(child.m_go, map);
                cc.m_transform.m_parent = dst.m_transform;
                dst.m_transform.m_children.Add(cc.m_transform);
            }
            return dst;
        }

        private static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        // The fields Unity would serialize; for the engine's own types (declared in UnityEngine) every field.
        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (engine || !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType)) list.Add(f);
                }
            }
            return s_fields[type] = list.ToArray();
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.IsGenericType) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in Fields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.Namespace == "UnityEngine" && t.IsValueType) return v;
            if (depth > 10) return null;
            if (v is Array a)
            {
                if (!Serializable(t)) return v;
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (!Serializable(t)) return v;
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) copy.Add(CopyValue(e, map, depth + 1));
                return copy;
            }
            if (!Serializable(t)) return v;
            if (t.IsValueType)
            {
                CopyFields(v, v, map, depth + 1);
                return v;
            }
            object d = New(t);
            CopyFields(v, d, map, depth + 1);
            return d;
        }
    }

    // Engine assets that copy more than their fields when instantiated (Material, Texture2D).
    internal interface ICopyable
    {
        void CopyFrom(Object original);
    }
}
