// Stand-in for the Unity engine (not Unity's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The host's handle on the engine (stand-in only): live objects, their lifecycle and the step.
    public static partial class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Timer> s_timers = new List<Timer>();
        private static readonly List<(Object obj, float due)> s_destroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static bool s_inStep;

        private sealed class Timer
        {
            public MonoBehaviour target;
            public string method;
            public float due;
            public float repeat;
            public bool dead;
        }

        // One frame: Time advances by dt; pending Starts, Update, Invoke timers, LateUpdate, OnGUI,
        // then the Destroys of this step and the delayed ones that are due.
        public static void Step(float dt)
        {
            if (s_inStep) return;
            s_inStep = true;
            try
            {
                Time.Advance(dt);
                Input.BeginStep();
                GUI.BeginStep();
                foreach (MonoBehaviour mb in Behaviours(null, false))
                {
                    if (mb.m_started || mb.m_destroyed || !mb.m_enabled || !mb.m_go.m_running) continue;
                    mb.m_started = true;
                    CallMagic(mb, "Start");
                }
                Pass("Update");
                RunTimers();
                Pass("LateUpdate");
                // OnGUI runs once per step here, while Unity calls it several times a frame, once
                // for each layout, repaint and input event.
                Pass("OnGUI");
            }
            finally
            {
                s_inStep = false;
            }
            var due = s_destroys.FindAll(d => d.due <= Time.time);
            s_destroys.RemoveAll(d => d.due <= Time.time);
            foreach (var d in due) DestroyNow(d.obj);
            Input.EndStep();
            s_objects.RemoveAll(g => g.m_destroyed);
        }

        // Destroys every live object (prefabs stay), clears timers, input, GUI records; Time back to 0.
        public static void Reset()
        {
            s_inStep = false;
            foreach (GameObject go in s_objects.ToArray())
                if (!go.m_destroyed && go.m_transform.m_parent == null && !IsPrefab(go)) DestroyNow(go);
            s_objects.RemoveAll(g => g.m_destroyed);
            s_timers.Clear();
            s_destroys.Clear();
            Time.Reset();
            Input.Reset();
            GUI.Reset();
            Random.InitState(0);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // A GameObject that never runs; what is parented under it is prefab too.
        public static GameObject NewPrefab(string name)
        {
            var go = new GameObject(name, true);
            go.m_prefab = true;
            return go;
        }

        // A prefab copy of original (the way mods clone a game prefab): it never runs.
        public static GameObject ClonePrefab(GameObject original, string name)
        {
            var go = (GameObject)Instantiate(original, null, true, null, null, true);
            go.name = name;
            return go;
        }

        public static bool IsPrefab(GameObject go)
        {
            for (Transform t = go.m_transform; t != null; t = t.m_parent) if (t.m_go.m_prefab) return true;
            return false;
        }

        internal static bool Running(GameObject go) => !go.m_destroyed && go.activeInHierarchy && !IsPrefab(go);

        // Brings the lifecycle in line after a change of activity or parent: wakes (Awake, OnEnable) or disables.
        internal static void Sync(GameObject go)
        {
            bool now = Running(go);
            if (now == go.m_running) return;
            go.m_running = now;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (now)
                {
                    if (!go.m_running) return;
                    WakeOne(c);
                }
                else if (c is Behaviour b && b.m_onEnabled)
                {
                    b.m_onEnabled = false;
                    CallMagic(b, "OnDisable");
                }
            }
            foreach (Transform t in go.m_transform.m_children.ToArray()) Sync(t.m_go);
        }

        internal static void WakeOne(Component c)
        {
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                CallMagic(c, "Awake");
            }
            if (c is Behaviour b && b.m_enabled && !b.m_onEnabled && !b.m_destroyed && b.m_go.m_running)
            {
                b.m_onEnabled = true;
                CallMagic(b, "OnEnable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.m_awoken || b.m_destroyed || !b.m_go.m_running) return;
            if (b.m_enabled != b.m_onEnabled)
            {
                b.m_onEnabled = b.m_enabled;
                CallMagic(b, b.m_enabled ? "OnEnable" : "OnDisable");
            }
        }

        // The most derived declaration of a parameterless method, any visibility (engine types excluded).
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t.Namespace != "UnityEngine"; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            s_methods[(type, name)] = m;
            return m;
        }

        internal static void CallMagic(Object target, string name)
        {
            if (target is MonoBehaviour || target is ScriptableObject) Call(target, FindMethod(target.GetType(), name));
        }

        // Invoked through reflection so Harmony patches apply; an exception is logged and the frame goes on.
        private static void Call(Object target, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                // The return value is dropped, so an IEnumerator Start or other magic method
                // returning an iterator never runs its body here, while Unity would start it as a
                // coroutine.
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
        }

        private static List<MonoBehaviour> Behaviours(string method, bool started)
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in s_objects)
            {
                if (!go.m_running || go.m_destroyed) continue;
                foreach (Component c in go.m_components)
                    if (c is MonoBehaviour mb && mb.m_enabled && mb.m_awoken && (!started || mb.m_started) && (method == null || FindMethod(mb.GetType(), method) != null))
                        list.Add(mb);
            }
            return list;
        }

        private static void Pass(string method)
        {
            foreach (MonoBehaviour mb in Behaviours(method, true))
                if (!mb.m_destroyed && mb.m_enabled && mb.m_go.m_running) Call(mb, FindMethod(mb.GetType(), method));
        }

        internal static void AddTimer(MonoBehaviour target, string method, float time, float repeat)
        {
            s_timers.Add(new Timer { target = target, method = method, due = Time.time + Math.Max(0f, time), repeat = repeat });
        }

        internal static void CancelTimers(MonoBehaviour target, string method)
        {
            foreach (Timer t in s_timers) if (t.target == (object)target && (method == null || t.method == method)) t.dead = true;
            s_timers.RemoveAll(t => t.dead);
        }

        private static void RunTimers()
        {
            foreach (Timer t in s_timers.ToArray())
            {
                if (t.dead || t.due > Time.time) continue;
                if (t.target.m_destroyed) { t.dead = true; continue; }
                if (t.repeat > 0f) t.due += t.repeat;
                else t.dead = true;
                if (!t.target.m_go.m_running) continue;
                MethodInfo m = FindMethod(t.target.GetType(), t.method);
                if (m == null) Debug.LogError("Trying to Invoke method: " + t.target.GetType().Name + "." + t.method + " couldn't be called.");
                else Call(t.target, m);
            }
            s_timers.RemoveAll(t => t.dead);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            // Outside a step with no delay, the object is destroyed at once here, while Unity
            // always waits until the end of the current frame. Inside a step it is queued with a
            // due time of negative infinity, so it is destroyed right after the step's OnGUI pass.
            if (t > 0f || s_inStep) s_destroys.Add((obj, t > 0f ? Time.time + t : float.NegativeInfinity));
            else DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) DestroyObject(go);
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c)
            {
                End(c);
                c.m_go.m_components.Remove(c);
                c.m_destroyed = true;
            }
            else
            {
                CallMagic(obj, "OnDisable");
                CallMagic(obj, "OnDestroy");
                obj.m_destroyed = true;
            }
        }

        private static void End(Component c)
        {
            if (c is Behaviour b && b.m_onEnabled)
            {
                b.m_onEnabled = false;
                CallMagic(b, "OnDisable");
            }
            if (c.m_awoken && !c.m_ended)
            {
                c.m_ended = true;
                CallMagic(c, "OnDestroy");
            }
        }

        private static void DestroyObject(GameObject go)
        {
            if (go.m_destroyed) return;
            foreach (Component c in go.m_components.ToArray()) End(c);
            foreach (Transform t in go.m_transform.m_children.ToArray()) DestroyObject(t.m_go);
            go.m_transform.m_parent?.m_children.Remove(go.m_transform);
            go.m_running = false;
            go.m_destroyed = true;
            foreach (Component c in go.m_components) c.m_destroyed = true;
        }

        internal static List<T> FindAll<T>(bool includeInactive, bool prefabsToo) where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in s_objects)
            {
                if (go.m_destroyed || !prefabsToo && IsPrefab(go) || !includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) list.Add(t);
            }
            return list;
        }
    }
}
