// Stand-in for the Unity engine (not Unity's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The step clock: Engine.Step(dt) advances it.
    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Advances only with the step clock, unlike Unity, where it is wall-clock time that keeps
        /// running during pauses.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    // Keys the host presses for the next step (Press); GetKeyDown is true in that step.
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static void Press(KeyCode key) => s_pressed.Add(key);

        internal static void BeginStep()
        {
            s_down.Clear();
            s_down.UnionWith(s_pressed);
            s_pressed.Clear();
        }
        internal static void EndStep() => s_down.Clear();
        internal static void Reset()
        {
            s_pressed.Clear();
            s_down.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        /// <summary>
        /// A key counts as held only in the step it was pressed, unlike Unity, where GetKey stays
        /// true for every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => s_down.Contains(key);
    }

    public enum KeyCode
    {
        Escape = 27,
        Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, D = 100, E = 101, F = 102, M = 109,
        S = 115, W = 119,
        Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        LeftShift = 304,
        Mouse0 = 323
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static partial class Screen
    {
        /// <summary>
        /// The size is fixed in this stub, unlike Unity, which reports the actual window or display
        /// size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }

    // Unity's log: written to stderr.
    public static partial class Debug
    {
        private static void Write(string text, string stack)
        {
            System.Console.Error.WriteLine(stack == null ? text : text + "\n" + stack);
        }

        public static void LogWarning(object message) => Write(message?.ToString() ?? "Null", null);
        public static void LogError(object message) => Write(message?.ToString() ?? "Null", null);
        public static void LogException(Exception exception)
        {
            // The script's frames, without the reflection call that ran it.
            var stack = new System.Text.StringBuilder();
            foreach (string line in (exception.StackTrace ?? "").Split('\n'))
                if (!line.Contains("System.Reflection.") && !line.Contains("InvokeStub_")) stack.AppendLine(line.TrimEnd());
            Write(exception.GetType().Name + ": " + exception.Message, stack.ToString().TrimEnd());
        }
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1
    }

    public partial struct RaycastHit
    {
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    // There is no physics in the stand-in: every query finds nothing.
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
    }

    // Layers by name: a fixed table of Valheim's layers.
    [Serializable]
    public partial struct LayerMask
    {
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_net", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
            "blocker", "pathblocker", "viewblock", "character_noenv", "vehicle", "smoke", "", "Hidden"
        };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class ColorUsageAttribute : Attribute
    {
        public ColorUsageAttribute(bool showAlpha, bool hdr) { }
    }
}
