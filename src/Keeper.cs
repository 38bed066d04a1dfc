using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RavenIsle;

/// <summary>
/// Owns the single Munin object, s_keeper, which is either perched at the camp or away with the
/// player under 'Munin Comes'. All state is static, so there is one keeper per session.
/// </summary>
public static class Keeper
{
    /// <summary>
    /// Runs every frame. While ComesTick reports him away, the perch check below is skipped,
    /// because it would destroy a keeper more than 140 m from camp.
    /// </summary>
    public static void Tick(Player p)
    {
        Vector3 camp = IsleBuilder.KeeperPoint();
        if (RavenIslePlugin.MuninComes.Value)
        {
            if (ComesTick(p, camp)) return; // he is away with someone: no perch-visibility logic for this frame
        }
        else if (s_away)
        {
            // Turning the setting off mid-trip sends him home at once; the check below then
            // re-creates him at camp if the player is near.
            GoHome("setting turned off");
        }

        // A null player, the island off, more than 140 m from camp on the ground plane, or being
        // indoors all remove the perched keeper.
        bool want = p != null && RavenIslePlugin.IslandOn.Value
            && Realm.Distance2D(p.transform.position, camp) < 140f && !p.InInterior();
        if (want && s_keeper == null) Create(camp);
        else if (!want && s_keeper != null) { UnityEngine.Object.Destroy(s_keeper); s_keeper = null; }
    }

    // Something to tell you, no matter how far you have run from the camp.
    // Fed from Quests.Pending(); the rest is decided by MuninComes.Decide.
    private static bool s_away;
    private static float s_nextPending, s_waitLogAt, s_retryAt;
    private static string s_pending;
    private static int s_hops, s_comeLogs;
    /// <summary>
    /// At most 30 lines per session, and the 30th one says so. ResetComes re-opens the budget.
    /// </summary>
    private static void ComeLog(string msg)
    {
        if (s_comeLogs >= 30) return;
        s_comeLogs++;
        RavenIslePlugin.Log.LogInfo("Munin " + msg + (s_comeLogs == 30 ? " (no more of these this session)" : ""));
    }

    /// <summary>
    /// Leaves s_keeper as it is. s_lastHop at -99 makes the time since the last hop large from the
    /// start.
    /// </summary>
    public static void ResetComes()
    {
        s_retryAt = 0f;
        s_away = false;
        s_lastHop = -99f;
        s_nextPending = 0f;
        s_homeAt = -1f;
        s_pending = null;
        s_hops = 0;
        s_comeLogs = 0;
        s_waitLogAt = 0f;
    }

    private static bool ComesTick(Player p, Vector3 camp)
    {
        // Quests.Pending is polled at most twice a second, and s_pending holds the last answer in
        // between.
        if (Time.time >= s_nextPending)
        {
            s_nextPending = Time.time + 0.5f;
            s_pending = p != null ? Quests.Pending(p) : null;
        }
        bool inWorld = p != null && !p.IsDead() && RavenIslePlugin.IslandOn.Value && Realm.In(p.transform.position);
        bool inside = p != null && p.InInterior();
        // 9999 stands for no distance. Hop's log reads anything above 9000 as coming from the
        // camp.
        float near = s_keeper != null && p != null
            ? Realm.Distance2D(p.transform.position, s_keeper.transform.position) : 9999f;
        float atCamp = p != null ? Realm.Distance2D(p.transform.position, camp) : 9999f;
        bool viewer = MuninPages.Active; // a page is on screen: don't fly off (or home) mid-read
        string act = MuninComes.Decide(inWorld, inside, s_pending, s_away, s_keeper != null, near, atCamp,
            Time.time - s_lastHop, viewer);
        // Each branch's return value tells Tick whether to skip the perch logic this frame (true
        // while he is away).
        if (act == "camp")
        {
            if (s_away) GoHome("nothing left to tell");
            return false;
        }
        // Any "stay" cancels a pending trip home.
        if (act == "stay") { s_homeAt = -1f; return s_away; }
        if (act == "home")
        {
            // Going home waits 5 s. The deadline is set on the first "home" and kept across
            // frames, and it is cancelled by "stay", "come" or "follow".
            if (s_homeAt < 0f) s_homeAt = Time.time + 5f;
            if (Time.time >= s_homeAt) { GoHome("nothing left to tell"); return false; }
            return true;
        }
        if (act == "wait-dungeon")
        {
            if (Time.time > s_waitLogAt)
            {
                s_waitLogAt = Time.time + 60f;
                ComeLog("waits outside: you're in a dungeon (" + s_pending + " pending)");
            }
            return s_away;
        }
        // Unknown actions leave him where he is.
        if (act != "come" && act != "follow") { return s_away; }
        s_homeAt = -1f;
        // After a blocked attempt, the next try waits a second.
        if (Time.time < s_retryAt) return s_away;
        if (BaseAI.HaveEnemyInRange(p, p.transform.position, 10f))
        {
            s_retryAt = Time.time + 1f;
            // The wait messages share s_waitLogAt, so they throttle each other.
            if (Time.time > s_waitLogAt)
            {
                s_waitLogAt = Time.time + 30f;
                ComeLog("waits: enemies within 10 m of you");
            }
            return s_away;
        }
        if (!FindSpot(p, out Vector3 spot))
        {
            s_retryAt = Time.time + 1f; // surrounded, nothing open nearby: no hop, wait a second
            if (Time.time > s_waitLogAt)
            {
                s_waitLogAt = Time.time + 30f;
                ComeLog("waits: no open ground near you");
            }
            return s_away;
        }
        // Only here does he move, and ComesTick reports true so Tick leaves the new keeper alone.
        Hop(p, spot, act, near);
        return true;
    }

    private static float s_lastHop = -99f;
    private static float s_homeAt = -1f;

    /// <summary>
    /// Replaces the keeper with a new one at the spot, facing the player. Passing a facing stops
    /// Create from re-snapping the height, since FindSpot already set it.
    /// </summary>
    private static void Hop(Player p, Vector3 at, string what, float from)
    {
        if (s_keeper != null)
        {
            Effects.LocalFx("fx_raven_despawn", s_keeper.transform.position + Vector3.up * 0.5f);
            UnityEngine.Object.Destroy(s_keeper);
            s_keeper = null;
        }
        Vector3 face = p.transform.position - at;
        face.y = 0f;
        Create(at, face);
        s_away = true;
        s_lastHop = Time.time;
        // A "come" starts a new count. Follows log hops 1 to 3 and then every tenth.
        if (what == "come")
        {
            s_hops = 0;
            ComeLog("came to " + p.GetPlayerName() + " (" + s_pending + " pending, " +
                    (from > 9000f ? "from the camp" : from.ToString("0") + " m away") + ") at " + at.ToString("F0"));
        }
        else
        {
            s_hops++;
            if (s_hops <= 3 || s_hops % 10 == 0)
                ComeLog("followed " + p.GetPlayerName() + " (hop " + s_hops + ", you were " + from.ToString("0") + " m away)");
        }
    }

    // Nothing left to tell: back to his perch.
    private static void GoHome(string why)
    {
        // Only removes him. Tick re-creates the perched keeper at camp once the player is within
        // 140 m.
        if (s_keeper != null)
        {
            Effects.LocalFx("fx_raven_despawn", s_keeper.transform.position + Vector3.up * 0.5f);
            UnityEngine.Object.Destroy(s_keeper);
            s_keeper = null;
        }
        s_away = false;
        s_homeAt = -1f;
        ComeLog("went home to his perch (" + why + ")");
    }

    // Eight points around the player at 3.5 m, ahead first. A point is
    // blocked when there is no ground there or something solid where he
    // would stand; which one he takes is pure logic (MuninComes.PickSpot).
    private static readonly float[] Angles = { -40f, 40f, 0f, -80f, 80f, -130f, 130f, 180f };
    /// <summary>
    /// -1 means the layer mask is not built yet. It is built once, on first use.
    /// </summary>
    private static int s_solidMask = -1;

    private static bool FindSpot(Player p, out Vector3 at)
    {
        at = Vector3.zero;
        if (ZoneSystem.instance == null) return false;
        if (s_solidMask == -1)
            s_solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
        Vector3 fwd = p.transform.forward;
        fwd.y = 0f;
        // When the player faces almost straight up or down, world forward is used instead.
        fwd = fwd.sqrMagnitude >= 0.01f ? fwd.normalized : Vector3.forward;
        List<float[]> open = new();
        List<Vector3> spots = new();
        foreach (float ang in Angles)
        {
            Vector3 dir = Quaternion.Euler(0f, ang, 0f) * fwd;
            Vector3 pos = p.transform.position + dir * 3.5f;
            bool ground = ZoneSystem.instance.GetGroundHeight(pos, out float gy);
            pos.y = gy;
            // A 0.35 m sphere 0.9 m above the ground, where his body would be. Triggers do not
            // count.
            bool blocked = !ground || Physics.CheckSphere(pos + Vector3.up * 0.9f, 0.35f, s_solidMask,
                QueryTriggerInteraction.Ignore);
            // Each entry is {ground height, 1 if blocked else 0}, at the same index as spots.
            // PickSpot returns that index, or a negative number for none.
            open.Add(new[] { gy, blocked ? 1f : 0f });
            spots.Add(pos);
        }
        int best = MuninComes.PickSpot(open, p.transform.position.y, ZoneSystem.instance.m_waterLevel);
        if (best < 0) return false;
        at = spots[best];
        return true;
    }

    /// <summary>
    /// Only removes the object. s_away and the other come-state are untouched.
    /// </summary>
    public static void Destroy()
    {
        if (s_keeper != null)
        {
            UnityEngine.Object.Destroy(s_keeper);
        }
        s_keeper = null;
    }

    // Whether Munin is within 'r' metres right now (false off the
    // island: there is no keeper then).
    internal static bool Near(Vector3 pos, float r)
    {
        return s_keeper != null && Vector3.Distance(s_keeper.transform.position, pos) < r;
    }

    // Munin's body: the Raven's visual from the game's own prefab
    // (game asset, loaded from the game like everything else, not
    // shipped with the mod). Found once, then cloned.
    private static GameObject s_visualSource;

    /// <summary>
    /// The result is cached once found. While the tutorial or its prefab is missing it returns
    /// null, and the next call tries again.
    /// </summary>
    internal static GameObject FindRavenVisual()
    {
        if (s_visualSource != null) return s_visualSource;
        try
        {
            GameObject srcPrefab = Tutorial.instance != null ? Tutorial.instance.m_ravenPrefab : null;
            if (srcPrefab == null) return null;
            Raven fallback = null;
            foreach (Raven r in srcPrefab.GetComponentsInChildren<Raven>(true))
            {
                if (r.m_visual == null) continue;
                // Takes the first raven with a visual unless one marked m_isMunin turns up, which
                // then wins.
                if (fallback == null || r.m_isMunin) fallback = r; // Munin's own raven, when the prefab has several
            }
            s_visualSource = fallback != null ? fallback.m_visual : null;
        }
        catch (Exception e)
        {
            RavenIslePlugin.Log.LogWarning("Raven model not found: " + e.Message);
        }
        return s_visualSource;
    }

    private static GameObject s_keeper;

    private static void Create(Vector3 spot, Vector3? facing = null)
    {
        // Without a facing this is a perch placement, snapped to game ground or, failing that, to
        // the isle's own terrain sample.
        if (facing == null)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out float gy))
                spot.y = gy;
            else spot.y = Realm.Sample(spot.x, spot.z).Height;
        }

        GameObject kp = new("RavenIsle_Munin");
        kp.transform.position = spot;
        // Facing: whoever he came to, else the arrival point.
        Vector3 faceTo = facing.GetValueOrDefault(IsleBuilder.ArrivalPoint() - spot);
        faceTo.y = 0f;
        // A zero-length direction has no LookRotation, so identity is used instead.
        kp.transform.rotation = faceTo.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(faceTo) : Quaternion.identity;

        // The game's raven, sized up a touch so he fills the picture.
        GameObject srcVis = FindRavenVisual();
        Animator anim = null;
        if (srcVis != null)
        {
            GameObject vis = UnityEngine.Object.Instantiate(srcVis, kp.transform);
            vis.transform.localPosition = srcVis.transform.localPosition;
            vis.transform.localRotation = srcVis.transform.localRotation;
            vis.transform.localScale = srcVis.transform.localScale * 1.6f;
            vis.SetActive(true);
            anim = vis.GetComponentInChildren<Animator>();
        }

        // His own, simple trigger collider: it is what the talk area IS,
        // rebuilt from everything the model's body has solid (below).
        // Also the closest point the look-check measures from.
        bool strip = RavenIslePlugin.MuninEasyTalk.Value;
        GameObject cols = new("talk");
        cols.transform.SetParent(kp.transform, false);
        cols.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        cols.layer = LayerMask.NameToLayer("piece");
        CapsuleCollider hit = cols.AddComponent<CapsuleCollider>();
        hit.radius = 0.6f;
        hit.height = 1.4f;
        // What that body had on it: logged below, the bounds the talk area
        // is rebuilt from, and (with 'Munin easy to talk to') removed.
        string solid = "";
        int cleared = 0;
        Bounds body = new();
        bool bodyFound = false;
        try
        {
            // Includes inactive children. The talk capsule is on this rig too, hence the skip
            // below.
            foreach (Collider c in kp.GetComponentsInChildren<Collider>(true))
            {
                if (c == hit) continue; // never strip the talk area
                // The model's bounds, from the solid spec plus its own transform
                // chain up to this rig: the model is copied out of the game's
                // (hidden) tutorial raven, so Renderer bounds make no sense here.
                Vector3 size = Vector3.zero, off = Vector3.zero;
                // Other collider types add a zero-size box at their centre. A capsule of radius
                // 0.2 and height 0.8 gives 0.4 x 0.8 x 0.4.
                if (c is BoxCollider bx) { size = bx.size; off = bx.center; }
                else if (c is CapsuleCollider cp) { size = new Vector3(cp.radius * 2f, cp.height, cp.radius * 2f); off = cp.center; }
                else if (c is SphereCollider sph) { size = Vector3.one * (sph.radius * 2f); off = sph.center; }
                Vector3 ls = c.transform.lossyScale;
                Vector3 ext = new(Mathf.Abs(size.x * ls.x), Mathf.Abs(size.y * ls.y), Mathf.Abs(size.z * ls.z));
                Vector3 rel = kp.transform.InverseTransformPoint(c.transform.TransformPoint(off));
                // Bounds takes a full size, which is what ext holds.
                Bounds cb = new(rel, ext);
                if (bodyFound) body.Encapsulate(cb); else { body = cb; bodyFound = true; }
                solid += (solid.Length > 0 ? ", " : "") + c.GetType().Name + " '" + c.name + "' " +
                         ext.x.ToString("0.00") + " x " + ext.y.ToString("0.00") + " x " + ext.z.ToString("0.00") +
                         " m on layer " + LayerMask.LayerToName(c.gameObject.layer) + (c.isTrigger ? " (trigger)" : "");
                // Disabled first because Destroy only takes effect at the end of the frame.
                if (strip) { c.enabled = false; UnityEngine.Object.Destroy(c); cleared++; }
            }
            if (strip && bodyFound)
            {
                // The talk area IS the model's outline, centred where the body's
                // solids are, but never smaller than the default and at least as
                // tall as it is wide.
                float radius = Mathf.Max(0.6f, Mathf.Max(body.extents.x, body.extents.z) + 0.1f);
                float height = Mathf.Max(1.4f, body.size.y + 0.2f);
                height = Mathf.Max(height, radius * 2.0f);
                // The centre is raised to at least half the height minus 0.2, so the capsule
                // reaches at most 0.2 m below his feet.
                cols.transform.localPosition = new Vector3(0f, Mathf.Max(body.center.y, height * 0.5f - 0.2f), 0f);
                hit.radius = radius;
                hit.height = height;
            }
        }
        catch (Exception e)
        {
            // Must never throw: the rest of Create still has to wire up his talk.
            RavenIslePlugin.Log.LogWarning("Munin's talk area: " + e.Message);
        }
        // Only the first three keepers per session are logged, including one per hop.
        if (s_madeLogged < 3)
        {
            s_madeLogged++;
            RavenIslePlugin.Log.LogInfo("Munin: talk area " + hit.radius.ToString("0.00") + " m wide (radius), " +
                hit.height.ToString("0.00") + " m tall, centre " +
                cols.transform.localPosition.y.ToString("0.00") + " m above the ground; " +
                "the raven model's own collider" + (solid.Length == 0 ? ": none" :
                strip ? " removed (" + cleared + "): " + solid
                      : " kept ('Munin easy to talk to' is off, it can catch the use key before the talk area): " + solid) + ".");
        }

        // The component sits on the talk child, so hover and use hit it directly; m_root is the
        // parent it turns.
        KeeperNpc npc = cols.AddComponent<KeeperNpc>();
        npc.m_root = kp.transform;
        npc.m_anim = anim;
        npc.m_talk = hit;
        s_keeper = kp;
    }

    private static int s_madeLogged;
}

// The keeper himself: faces the player, plays the game's raven arrival
// the first time his animator is live, hovers as 'Munin' and hands over
// the current chapter on use.
public class KeeperNpc : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_root;
    public Animator m_anim;
    public CapsuleCollider m_talk;

    public string GetHoverName() { return "Munin"; }
    public float GetHoverOffset() { return 0f; }

    public string GetHoverText()
    {
        string p = Quests.Pending(Player.m_localPlayer);
        // Reward and heirlooms read as a gift; any other pending value reads as news.
        string mark = p == "reward" || p == "heirlooms"
            ? "\n<color=#ffd27f>Has something for you</color>"
            : (p != null ? "\n<color=#ffd27f>Has something to tell you</color>" : "");
        return Localization.instance.Localize("Munin, keeper of Raven Isle\n[<color=yellow><b>$KEY_Use</b></color>] Talk" + mark);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Hold-use and anyone but the local player are refused.
        if (hold || user != Player.m_localPlayer)
        {
            return false;
        }
        Talk();
        Quests.Talk((Player)user);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void Talk()
    {
        // Animation errors are swallowed so talking never fails on them.
        try { if (m_anim != null) m_anim.SetTrigger("talk"); } catch { }
    }

    private bool m_shown;
    private float m_nextGreet;
    private static float s_greetAfter;
    private bool m_greeted;

    private void Update()
    {
        // The arrival, once. He waits for the animator (it is not live on
        // the very first frame).
        if (!m_shown && m_anim != null && m_anim.isActiveAndEnabled && m_anim.isInitialized)
        {
            m_shown = true;
            try { m_anim.SetTrigger("teleportin"); } catch { }
        }
        Player me = Player.m_localPlayer;
        if (me == null || m_root == null) return;
        Vector3 d = me.transform.position - m_root.position;
        d.y = 0f;
        float dist = d.magnitude;
        // The 0.1 m floor keeps LookRotation away from a zero vector. At 90 degrees a second, a
        // full half-turn takes two seconds.
        if (dist < 25f && dist > 0.1f)
        {
            // Half a second to turn, a raven does not snap.
            m_root.rotation = Quaternion.RotateTowards(m_root.rotation,
                Quaternion.LookRotation(d), 90f * Time.deltaTime);
        }

        // Under 'Munin Comes' he may be the one coming up to you: greet once, then not again
        // for a while; reset when you walk off (next arrival = new greeting).
        bool comes = RavenIslePlugin.MuninComes.Value;
        // m_nextGreet belongs to this object, but s_greetAfter is static, so the 20 s pause
        // carries across the new keeper each hop creates.
        if (!m_greeted && dist < 14f && Time.time > m_nextGreet && (!comes || Time.time > s_greetAfter))
        {
            m_greeted = true;
            m_nextGreet = Time.time + 90f;
            // Without 'Munin Comes' only the 90 s per-object pause applies.
            if (comes) s_greetAfter = Time.time + 20f;
            // What he has for you (Quests.Pending); 'intro' itself is handled in Quests.Talk.
            string p = Quests.Pending(me);
            string txt = p == "intro" ? "Over here, by the fire. Come, talk to me."
                : p == "heirlooms" ? "My brothers brought something back for you. Come here."
                : p == "reward" ? "Well done. Come, I have something for you."
                : p == "task" ? "There is more to do. Come, talk to me."
                : IsleState.WardenSlain ? "The isle remembers you."
                : null;
            RavenIslePlugin.Log.LogInfo("Munin: " + (p ?? "nothing new") + " for " + me.GetPlayerName() + (txt == null ? ", stays quiet" : ": \"" + txt + "\""));
            // A chat bubble above him, with his talk animation.
            if (txt != null)
            {
                Talk();
                if (Chat.instance != null) Chat.instance.SetNpcText(gameObject, Vector3.up * 1.2f, 20f, 6.0f, "Munin", txt, false);
            }
        }
        // Re-arms only past 30 m, well beyond the 14 m greeting range, so walking along the edge
        // does not repeat it.
        if (dist > 30f) m_greeted = false;
        // Close by: log why the use key might miss him.
        if (dist < 6f) CheckAim(me);
    }

    // Why 'talking to Munin' sometimes fails: when the camera looks at his
    // talk area from within use range but the use key finds something else,
    // this logs what the look-ray actually hits (at most five times a
    // session, five seconds apart, so it cannot flood the log).
    private static int s_missLogged;
    private static float s_nextMissLog;
    private static FieldInfo s_maskField;
    /// <summary>
    /// One shared buffer; hits beyond 32 are dropped.
    /// </summary>
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];

    private sealed class Comparer : IComparer<RaycastHit>
    {
        public static readonly Comparer Instance = new Comparer();

        public int Compare(RaycastHit a, RaycastHit b)
        {
            return a.distance.CompareTo(b.distance);
        }
    }

    private void CheckAim(Player p)
    {
        try
        {
            // At most five reports per session and five seconds apart, and only while he has a
            // talk area and the camera exists.
            if (s_missLogged >= 5 || Time.time < s_nextMissLog || m_talk == null || GameCamera.instance == null) return;
            GameObject hover = p.GetHoverObject(); // what the use key would find
            if (hover != null && hover.GetComponentInParent<KeeperNpc>() == this) return; // the use key will find him
            // Is the camera looking at his talk area? The margin is generous on
            // purpose: the camera is not where the character stands.
            Transform cam = GameCamera.instance.transform;
            Vector3 c = m_talk.transform.position;
            Vector3 toC = c - cam.position;
            float along = Vector3.Dot(toC, cam.forward);
            // He is behind the camera.
            if (along <= 0f) return;
            // The perpendicular distance from his talk centre to the view ray exceeds the capsule
            // radius plus 0.2 m.
            if ((toC - cam.forward * along).magnitude > m_talk.radius + 0.2f) return;

            // Only when the use key could reach him: not in build mode, no
            // menu open, within the player's interact range.
            if (p.InPlaceMode() || InventoryGui.IsVisible() || Menu.IsVisible()) return;
            Vector3 eye = p.m_eye != null ? p.m_eye.position : p.transform.position;
            // Measured from the eye to the nearest point of the capsule, as interact range works.
            if (Vector3.Distance(eye, m_talk.ClosestPoint(eye)) >= p.m_maxInteractDistance) return;

            s_nextMissLog = Time.time + 5f;
            s_missLogged++;
            if (s_maskField == null)
            {
                s_maskField = typeof(Player).GetField("m_interactMask",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); // the one Player.Interact() uses
            }
            int mask = s_maskField != null ? (int)s_maskField.GetValue(p) : unchecked((int)0xFFFFFFFB);
            int n = Physics.RaycastNonAlloc(cam.position, cam.forward, s_hits, 50f, mask);
            // RaycastNonAlloc returns hits unordered, so only the first n are sorted by distance.
            Array.Sort(s_hits, 0, n, Comparer.Instance);
            string txt = "";
            int shown = 0;
            for (int i = 0; i < n && shown < 4; i++) // the first four
            {
                Collider col = s_hits[i].collider;
                if (col == null) continue;
                // Skip the player's own colliders.
                if (col.attachedRigidbody != null && col.attachedRigidbody.gameObject == p.gameObject) continue;
                shown++;
                txt += (txt.Length > 0 ? "; then " : "") + "'" + col.name + "' (" + col.transform.root.name + ", layer " +
                    LayerMask.LayerToName(col.gameObject.layer) + ", " + s_hits[i].distance.ToString("0.0") + " m from the camera" +
                    (col == m_talk ? ", Munin's talk area" : "") + ")";
            }

            Vector3 eyes = p.m_eye != null ? p.m_eye.position : p.transform.position;
            RavenIslePlugin.Log.LogInfo("Munin: you look at him from " +
                Vector3.Distance(eyes, c).ToString("0.0") + " m, but the use key finds " + (hover != null ? "'" + hover.name + "'" : "nothing") + ". The look-ray hits " + (txt.Length > 0 ? txt : "nothing") + " (" + s_missLogged + " of 5 this session).");
        }
        catch (Exception e)
        {
            // After a failure the count is set to 5, so it warns once and the check stops for the
            // session.
            if (s_missLogged < 5) { s_missLogged = 5; RavenIslePlugin.Log.LogWarning("Munin aim check: " + e.Message); }
        }
    }
}
