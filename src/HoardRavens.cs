/*
 * Puts a glowing raven on top of each unopened hoard chest in the realm. A Harmony postfix on
 * Container.Awake attaches a HoardRaven component to every chest inside the realm while the realm
 * is enabled. Once a second, that component reads the chest's hoard id from its ZDO and renames
 * the chest while the setting is on. It then uses WantRaven, with the opened flag from IsleState,
 * to decide whether to perch or remove the raven. The perch point comes from TopOf over the
 * chest's renderer bounds, and messages go through a log capped at twelve per session.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RavenIsle
{
    // Hoard-flagged chests in the realm. Until a hoard is opened a raven sits on top of its chest;
    // opening it removes the raven for good. While the setting is on the chest is called "Ravens' hoard".
    public static class HoardRavenRules
    {
        /// <summary>
        /// Assigned to the container's m_name while the setting is on, so it shows on hover.
        /// </summary>
        public const string HoverName = "Ravens' hoard";

        // Where the raven goes: the middle of the box top where the boxes reach furthest up.
        public static bool TopOf(float[][] boxes, out float x, out float y, out float z)
        {
            x = y = z = 0f;
            if (boxes == null || boxes.Length == 0) return false;

            // Each box is {minX, minY, minZ, maxX, maxY, maxZ}. The result is the centre of the
            // combined footprint at the highest top; for example, {0,0,0,2,1,2} and {1,0,1,3,3,3}
            // give x=1.5, y=3, z=1.5.
            float minX = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (var b in boxes)
            {
                if (b == null || b.Length < 6) continue;
                minX = System.Math.Min(minX, b[0]); minZ = System.Math.Min(minZ, b[2]);
                maxX = System.Math.Max(maxX, b[3]); maxY = System.Math.Max(maxY, b[4]);
                maxZ = System.Math.Max(maxZ, b[5]);
            }
            // maxY is still MinValue only when every entry was null or shorter than six.
            if (maxY == float.MinValue) return false;
            x = (minX + maxX) / 2f;
            y = maxY;
            z = (minZ + maxZ) / 2f;
            return true;
        }

        /// <summary>
        /// True only when the setting is on, the hoard id is non-empty and the hoard has not been
        /// opened.
        /// </summary>
        public static bool WantRaven(bool setting, string hoardId, bool opened)
        {
            return setting && !string.IsNullOrEmpty(hoardId) && !opened;
        }
    }

    public static class HoardRavens
    {
        /// <summary>
        /// Counts messages logged this session; ResetSession sets it back to zero.
        /// </summary>
        internal static int s_logs;

        public static void ResetSession() { s_logs = 0; }

        internal static void Log(string msg)
        {
            if (s_logs >= 12) return;
            s_logs++;
            // The twelfth message carries the note, and later ones are dropped.
            RavenIslePlugin.Log.LogInfo(msg + (s_logs == 12 ? " (no more of these this session)" : ""));
        }

        // The watchers go on the chests themselves: one hook in Container.Awake, then a noticer on
        // each chest in the realm.
        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
        private static void Watch(Container __instance)
        {
            try
            {
                // The check runs only at Awake, so chests that wake while the realm is disabled or
                // outside it never get a watcher.
                if (__instance == null || !Realm.Enabled || !Realm.In(__instance.transform.position)) return;
                // Guards against adding a second watcher to the same chest.
                if (__instance.GetComponent<HoardRaven>() == null) __instance.gameObject.AddComponent<HoardRaven>();
            }
            catch (System.Exception e) { RavenIslePlugin.Log.LogDebug("Hoard raven watch: " + e.Message); }
        }
    }

    // One of these per hoard-flagged chest in our realm. While its hoard is unopened the chest has
    // a raven on it, a copy of the Raven's model with a glow.
    public class HoardRaven : MonoBehaviour
    {
        /// <summary>
        /// An empty string means the hoard id has not been read yet.
        /// </summary>
        private string m_id = "";
        private Container m_container;
        private ZNetView m_nview;
        /// <summary>
        /// Captured once, before the first rename, so turning the setting off restores the chest's
        /// own name.
        /// </summary>
        private string m_oldName;
        /// <summary>
        /// Counts polls that found no hoard id.
        /// </summary>
        private int m_looks;
        private GameObject m_raven;
        private Animator m_anim;
        private bool m_shown;
        private float m_nextIdle;

        private void Awake()
        {
            m_container = GetComponent<Container>();
            m_nview = GetComponent<ZNetView>();
            // First poll after half a second, then one every second.
            InvokeRepeating("Check", 0.5f, 1f);
        }

        private void Check()
        {
            try
            {
                // An invalid view skips this tick without counting as a look.
                if (m_nview == null || !m_nview.IsValid()) return;
                if (m_id.Length == 0)
                {
                    m_id = m_nview.GetZDO().GetString("sylero_ri_hoard", "");
                    // After five empty reads, about 4.5 seconds, the component removes itself, so
                    // plain chests stop polling.
                    if (m_id.Length == 0) { if (++m_looks >= 5) Destroy(this); return; }
                }
                bool setting = RavenIslePlugin.HoardRavensOn.Value;
                if (m_container != null)
                {
                    if (m_oldName == null) m_oldName = m_container.m_name;
                    m_container.m_name = setting ? HoardRavenRules.HoverName : m_oldName;
                }
                // Opened means IsleState holds "hoard_" plus the id.
                bool want = HoardRavenRules.WantRaven(setting, m_id, IsleState.Has("hoard_" + m_id));
                if (want && m_raven == null) Perch();
                else if (!want && m_raven != null) Leave(setting ? "opened" : "setting off");
            }
            catch (System.Exception e)
            {
                RavenIslePlugin.Log.LogWarning("Hoard raven: " + e.Message);
                // Any exception stops polling for this chest for good, leaving any raven as it is.
                CancelInvoke();
            }
        }

        private void Perch()
        {
            var src = Keeper.FindRavenVisual();
            // Without a raven model nothing is placed, and the next poll tries again because
            // m_raven is still null.
            if (src == null) return;
            Vector3 at = Top();
            m_raven = new GameObject("RavenIsle_HoardRaven");
            // Only the horizontal heading is used; a near-vertical forward falls back to the
            // identity rotation.
            Vector3 fwd = transform.forward; fwd.y = 0f;
            m_raven.transform.SetPositionAndRotation(at, fwd.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(fwd) : Quaternion.identity);

            var raven = Object.Instantiate(src, m_raven.transform);
            raven.transform.localPosition = src.transform.localPosition;
            raven.transform.localRotation = src.transform.localRotation;
            // The factors come to 0.96 of the source model's scale.
            raven.transform.localScale = src.transform.localScale * 1.6f * 0.6f;
            Effects.MakeLocalVisual(raven);
            raven.SetActive(true);
            m_anim = raven.GetComponentInChildren<Animator>();
            // Reset so Update plays the arrival trigger on the new model.
            m_shown = false;

            var lamp = new GameObject("glow");
            lamp.transform.SetParent(m_raven.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.35f, 0.62f, 1f);
            light.range = 6f; light.intensity = 2.5f;
            light.shadows = LightShadows.None;

            HoardRavens.Log("Hoard raven placed: " + m_id + " (" + Utils.GetPrefabName(gameObject) + ") at " + at.ToString("F1"));
        }

        private void Leave(string why)
        {
            // The position is read before Destroy so the effect and the log can use it.
            var at = m_raven.transform.position;
            Effects.LocalFx("fx_raven_despawn", at);
            Destroy(m_raven);
            m_raven = null; m_anim = null;
            HoardRavens.Log("Hoard raven removed: " + m_id + " (" + Utils.GetPrefabName(gameObject) + ") at " + at.ToString("F1") + ", " + why);
        }

        private Vector3 Top()
        {
            // Only active mesh and skinned mesh renderers count toward the top.
            var rs = GetComponentsInChildren<Renderer>(false);
            var boxes = new List<float[]>();
            foreach (var r in rs)
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                var b = r.bounds;
                boxes.Add(new float[] { b.min.x, b.min.y, b.min.z, b.max.x, b.max.y, b.max.z });
            }
            if (HoardRavenRules.TopOf(boxes.ToArray(), out var x, out var y, out var z))
                return new Vector3(x, y, z);
            // Falls back to one unit above the chest's pivot when no usable bounds exist.
            return transform.position + Vector3.up;
        }

        private void Update()
        {
            if (m_raven == null || m_anim == null) return;
            // The trigger waits until the animator is active and initialized.
            if (!m_shown && m_anim.isActiveAndEnabled && m_anim.isInitialized)
            {
                m_shown = true;
                try { m_anim.SetTrigger("teleportin"); } catch { }
                m_nextIdle = Time.time + Random.Range(6f, 12f);
            }
            if (m_shown && Time.time > m_nextIdle)
            {
                m_nextIdle = Time.time + Random.Range(6f, 14f);
                // The integer overload gives 0 to 5, passed as the idle float; the next change
                // comes 6 to 14 seconds later.
                try { m_anim.SetFloat("idle", Random.Range(0, 6)); } catch { }
            }
        }

        private void OnDestroy()
        {
            // The raven is a separate root object, not a child of the chest, so it has to be
            // destroyed here along with the chest.
            if (m_raven != null) Destroy(m_raven);
        }
    }
}
