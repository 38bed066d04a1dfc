/*
 * lets a player at a Raven portal pick where to go from an on-screen list. TryOpen builds the list
 * with PortalRules.Build from the isle's two stones, the host's home-portal list and the player's
 * spawn point, and keeps it in s_open, which also serves as the open flag. ServerTick, run on the
 * host, keeps that home-portal list current in the world key HomesKey. Each frame Tick reads keys
 * and Draw shows buttons; either one calls Choose, which closes the list, updates the player's
 * stored "home" and teleports. While the list is open, the Harmony patches block movement,
 * actions, mouse capture and the pause menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RavenIsle
{
    /// <summary>
    /// one entry in the list. X/Y/Z are where the player arrives, Yaw is the facing in degrees, and
    /// Kind is "landing", "summit", "home" or "bed". Choose branches on Kind.
    /// </summary>
    public class PortalDest
    {
        public string Kind;
        public string Label;
        public double X, Y, Z;
        public float Yaw;
        /// <summary>
        /// CameFrom and Sort matter only when ordering home entries in Build.
        /// </summary>
        public bool CameFrom;
        public double Sort;
    }

    public static class PortalRules
    {
        /// <summary>
        /// from the mortal side only the stones are offered, and the summit only once the Warden is
        /// slain. From the isle, the stone being used is left out, then the homes follow with the
        /// one you came through first, then the bed. e.g. fromStone "landing", Warden slain, two
        /// homes and a bed gives summit, home, home, bed.
        /// </summary>
        public static List<PortalDest> Build(bool fromIsle, string fromStone, bool wardenSlain, PortalDest landing, PortalDest summit, List<PortalDest> homes, PortalDest bed)
        {
            var l = new List<PortalDest>();
            if (!fromIsle)
            {
                if (landing != null) l.Add(landing);
                if (wardenSlain && summit != null) l.Add(summit);
                return l;
            }
            if (fromStone != "landing" && landing != null) l.Add(landing);
            if (fromStone != "summit" && wardenSlain && summit != null) l.Add(summit);
            if (homes != null)
            {
                // sorts a copy, so the caller's list keeps its order.
                var o = new List<PortalDest>(homes);
                // entries with CameFrom go first; the rest are ordered by Sort, nearest the
                // world's centre first.
                o.Sort((a, b) => a.CameFrom == b.CameFrom ? a.Sort.CompareTo(b.Sort) : (a.CameFrom ? -1 : 1));
                l.AddRange(o);
            }
            if (bed != null) l.Add(bed);
            return l;
        }

        /// <summary>
        /// writes each portal as "x,y,z,yaw" with one decimal and the yaw in whole degrees, e.g.
        /// {12.34, 5, -7.06, 89.6} becomes "12.3,5.0,-7.1,90". The ordinal sort makes the same set
        /// of portals give the same string in any scan order, so ServerTick can compare strings to
        /// skip writes.
        /// </summary>
        public static string Encode(List<double[]> portals)
        {
            var a = new List<string>();
            foreach (double[] p in portals)
                a.Add(p[0].ToString("0.0", CultureInfo.InvariantCulture) + "," + p[1].ToString("0.0", CultureInfo.InvariantCulture) + "," + p[2].ToString("0.0", CultureInfo.InvariantCulture) + "," + ((int)Math.Round(p[3])).ToString(CultureInfo.InvariantCulture));
            a.Sort(StringComparer.Ordinal);
            return string.Join(";", a.ToArray());
        }

        /// <summary>
        /// null or empty gives an empty list. Items that don't have exactly four fields, or where
        /// any field fails to parse, are dropped silently, so "none" also decodes to nothing.
        /// </summary>
        public static List<double[]> Decode(string v)
        {
            var l = new List<double[]>();
            if (string.IsNullOrEmpty(v)) return l;
            foreach (string item in v.Split(';'))
            {
                string[] f = item.Split(',');
                if (f.Length != 4) continue;
                var p = new double[4]; bool ok = true;
                // &= doesn't short-circuit, so all four fields are parsed even after one fails.
                for (int i = 0; i < 4; i++) ok &= double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out p[i]);
                if (ok) l.Add(p);
            }
            return l;
        }

        /// <summary>
        /// turns biome enum names into readable names for labels; any other name passes through
        /// unchanged.
        /// </summary>
        public static string Biome(string biome)
        {
            switch (biome)
            {
                case "BlackForest": return "Black Forest";
                case "AshLands": return "Ashlands";
                case "DeepNorth": return "Deep North";
                case "Mountain": return "Mountains";
                default: return biome;
            }
        }
    }

    public static class PortalChoice
    {
        public const string HomesKey = "homeportals";
        /// <summary>
        /// the frame the list last closed. NoMenu uses it so the Esc that closed the list doesn't
        /// also open the pause menu in that same frame.
        /// </summary>
        private static int s_closedFrame = -1;

        private static List<PortalDest> s_open;
        /// <summary>
        /// where the player stood when the list opened; Tick closes the list if they move more than
        /// 5 m away.
        /// </summary>
        private static Vector3 s_openedAt;
        /// <summary>
        /// caps the open log to five lines per session.
        /// </summary>
        private static int s_openLogs;
        private static string s_from = "";
        /// <summary>
        /// the arrival point in front of the mortal-side portal used to open the list, as an
        /// IsleState.Vec string; null when it was opened from the isle.
        /// </summary>
        private static string s_fromHome;
        private static bool s_foundLogged;
        private static GUIStyle s_btn, s_head;
        private static float s_scale = -1f;

        public static bool IsOpen { get { return s_open != null; } }

        /// <summary>
        /// clears the list and the host scan's progress. s_from and s_fromHome are left alone
        /// because the next TryOpen sets them again.
        /// </summary>
        public static void ResetSession()
        {
            s_open = null;
            s_openLogs = 0;
            s_foundLogged = false;
            s_index = 0;
            s_found.Clear();
            s_next = 0f;
        }

        /// <summary>
        /// s_found collects ZDOs over several calls of the iterative scan, and s_index is that
        /// scan's cursor.
        /// </summary>
        private static readonly List<ZDO> s_found = new List<ZDO>();
        private static readonly HashSet<ZDOID> s_seen = new HashSet<ZDOID>();
        private static int s_index;
        private static float s_next;
        /// <summary>
        /// while the scan call returns false, this returns early and keeps s_found and s_index for
        /// the next frame. s_next is set only after a full pass, so the 10 s wait is between
        /// finished scans.
        /// </summary>
        public static void ServerTick()
        {
            if (ZDOMan.instance == null || Time.time < s_next) return;
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("sylero_ri_portal_home", s_found, ref s_index)) return;
            var all = new List<double[]>();
            s_seen.Clear();
            foreach (ZDO z in s_found)
            {
                // skips nulls, repeats of the same id and portals inside the realm.
                if (z == null || !s_seen.Add(z.m_uid)) continue;
                Vector3 pos = z.GetPosition();
                if (Realm.In(pos)) continue;
                all.Add(new double[] { pos.x, pos.y, pos.z, z.GetRotation().eulerAngles.y });
            }
            s_found.Clear();
            s_index = 0;
            s_next = Time.time + 10f;

            string enc = PortalRules.Encode(all);
            // "none" rather than nothing when the last Raven portal is gone
            string v = enc.Length > 0 ? enc : "none";
            string cur = IsleState.Value(HomesKey);
            // writes only on change. When nothing is found and the key was never set, nothing is
            // written; once it exists, an empty scan writes "none".
            if (cur != v && (enc.Length > 0 || cur != null)) IsleState.SetValue(HomesKey, v);
        }

        /// <summary>
        /// returns false when the option is off, an argument is null or there is at most one place
        /// to go, so the caller can fall back to its usual behaviour.
        /// </summary>
        public static bool TryOpen(Player p, IslePortal from)
        {
            if (!RavenIslePlugin.ChoosePortal.Value || p == null || from == null) return false;
            bool fromExile = !from.m_toIsland;

            Vector3 fromPos = from.transform.position;
            Vector3 landing = IsleBuilder.LandingStonePoint();
            Vector3 summit = IsleBuilder.SummitStonePoint();
            // the nearer stone by ground distance; a tie counts as the summit.
            string fromStone = fromExile ? (Realm.Distance2D(fromPos, landing) < Realm.Distance2D(fromPos, summit) ? "landing" : "summit") : null;

            var lp = new PortalDest { Kind = "landing", Label = "Raven Isle: the Landing's stones" };
            // at the landing the player faces from the arrival point toward the keeper.
            SetDest(lp, IsleBuilder.ArrivalPoint(), IsleBuilder.KeeperPoint() - IsleBuilder.ArrivalPoint());
            var sp = new PortalDest { Kind = "summit", Label = "Raven Isle: the summit's stones (the Warden's barrow)" };
            Vector3 summitLook;
            SetDest(sp, IsleBuilder.SummitArrival(out summitLook), summitLook);

            // home portals and the bed are offered only when leaving the isle.
            List<PortalDest> homes = fromExile ? HomePortals(p) : null;
            PortalDest bed = fromExile ? Bed() : null;

            List<PortalDest> open = PortalRules.Build(fromExile, fromStone, IsleState.WardenSlain, lp, sp, homes, bed);
            // e.g. on the mortal side with the Warden alive only the landing is left, so no list
            // opens.
            if (open.Count <= 1) return false;

            s_open = open;
            s_openedAt = p.transform.position;
            s_from = fromExile ? "the " + fromStone + " stones" : "the Raven portal at " + fromPos.ToString("F0");
            // same 2.5 m forward, 0.5 m up offset as the arrival points in HomePortals, so a
            // stored home matches its portal within the 3 m check.
            s_fromHome = fromExile ? null : IsleState.Vec(fromPos + from.transform.forward * 2.5f + Vector3.up * 0.5f);
            if (s_openLogs < 5)
            {
                s_openLogs++;
                var o = new List<string>();
                foreach (PortalDest d in open) o.Add(d.Label);
                RavenIslePlugin.Log.LogInfo("Raven portal choice from " + s_from + ": " + string.Join(" | ", o.ToArray()));
            }
            return true;
        }

        /// <summary>
        /// drops the vertical part of look; if little horizontal direction is left (squared length
        /// under 0.01), the yaw is 0.
        /// </summary>
        private static void SetDest(PortalDest d, Vector3 pos, Vector3 look)
        {
            d.X = pos.x; d.Y = pos.y; d.Z = pos.z;
            look.y = 0f;
            d.Yaw = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look).eulerAngles.y : 0f;
        }

        // the portals between this world and the mortal one, from the host's
        // list. the one you came through is always there, even when the
        // host's scan is a few seconds old
        private static List<PortalDest> HomePortals(Player p)
        {
            var list = new List<PortalDest>();

            // the player's stored "home" counts only if it parses and lies outside the realm.
            Vector3 home; bool hasRecall = IsleState.TryVec(IsleState.Get(p, "home"), out home) && !Realm.In(home);
            string v = IsleState.Value(HomesKey);
            // "none" becomes null, which decodes to an empty list.
            List<double[]> found = PortalRules.Decode(v == "none" ? null : v);
            foreach (double[] t in found)
            {
                Vector3 portal = new Vector3((float)t[0], (float)t[1], (float)t[2]);
                Vector3 forward = Quaternion.Euler(0f, (float)t[3], 0f) * Vector3.forward;
                Vector3 arrive = portal + forward * 2.5f + Vector3.up * 0.5f;
                bool came = hasRecall && Vector3.Distance(arrive, home) < 3f;
                string biome = WorldGenerator.instance == null ? "?" : PortalRules.Biome(WorldGenerator.instance.GetBiome(portal).ToString());
                // ground distance from the world's origin, used as Sort and shown rounded to 10 m.
                // e.g. a portal at x 300, z 400 shows "500 m".
                double near = new Vector2(portal.x, portal.z).magnitude;
                list.Add(new PortalDest { Kind = "home", X = arrive.x, Y = arrive.y, Z = arrive.z, Yaw = (float)t[3],
                    CameFrom = came, Sort = near,
                    Label = "Raven portal (" + biome + ", " + (Math.Round(near / 10.0) * 10.0) + " m from the world's centre)" + (came ? ", the one you came through" : "") });
            }
            bool foundCame = list.Exists((PortalDest d) => d.CameFrom);
            // when no listed portal matches the stored home (the scan is stale or the key is
            // missing), the stored home is added as its own first entry with yaw 0.
            if (hasRecall && !foundCame)
                list.Add(new PortalDest { Kind = "home", X = home.x, Y = home.y, Z = home.z, Yaw = 0f, CameFrom = true, Sort = 0.0,
                    Label = "Raven portal (" + (WorldGenerator.instance == null ? "?" : PortalRules.Biome(WorldGenerator.instance.GetBiome(home).ToString())) + "), the one you came through" });

            // logged once per session, until ResetSession.
            if (!s_foundLogged)
            {
                s_foundLogged = true;
                RavenIslePlugin.Log.LogInfo("Raven portal choice: home Raven portals " + (v == null ? "not listed by the host (it runs an older RavenIsle), so only the one you came through" : found.Count + " from the host's list (world key sylero_ri_" + HomesKey + ")") + (hasRecall ? (foundCame ? "; the one you came through is among them" : "; plus the one you came through") : "; you haven't come through one"));
            }
            return list;
        }

        // your own spawn point on your world: your bed, else where you last woke up
        private static PortalDest Bed()
        {
            // no profile means no bed entry. A custom spawn point inside the realm falls back to
            // the home point, and if that is in the realm too there is no entry.
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (prof == null) return null;
            bool custom = prof.HaveCustomSpawnPoint() && !Realm.In(prof.GetCustomSpawnPoint());
            Vector3 v = custom ? prof.GetCustomSpawnPoint() : prof.GetHomePoint();
            if (Realm.In(v)) return null;
            return new PortalDest { Kind = "bed", Label = custom ? "Home (your bed)" : "Home (where you last woke up)", X = v.x, Y = v.y, Z = v.z };
        }

        /// <summary>
        /// a home choice stores its arrival point as the player's new "home". A stone chosen from
        /// the mortal side stores the portal the player left from. The bed changes nothing.
        /// </summary>
        private static void Choose(int i)
        {
            Player p = Player.m_localPlayer;
            PortalDest d = s_open[i];
            // the entry is read first because Close nulls s_open.
            Close();
            if (p == null) return;
            Vector3 dest = new Vector3((float)d.X, (float)d.Y, (float)d.Z);
            RavenIslePlugin.Log.LogInfo("Raven portal: " + p.GetPlayerName() + " chose \"" + d.Label + "\" from " + s_from + ", going to " + dest.ToString("F0"));
            if (d.Kind == "home") IsleState.Put(p, "home", IsleState.Vec(dest));
            // going to a stone from a Raven portal remembers that portal as home
            if ((d.Kind == "landing" || d.Kind == "summit") && s_fromHome != null) IsleState.Put(p, "home", s_fromHome);
            p.TeleportTo(dest, Quaternion.Euler(0f, d.Yaw, 0f), true);
        }

        private static void Close()
        {
            s_open = null;
            s_closedFrame = Time.frameCount;
        }

        /// <summary>
        /// runs each frame while the list is open. It closes on a null or dead player or after
        /// moving 5 m, and unlocks the cursor every frame against anything that relocks it.
        /// </summary>
        public static void Tick(Player p)
        {
            if (s_open == null) return;
            if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, s_openedAt) > 5f)
            {
                Close();
                return;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            for (int i = 0; i < s_open.Count && i < 9; i++)
            {
                // 49 is Alpha1 and 257 is Keypad1 in Unity's KeyCode, so only the first nine
                // entries have keys.
                if (Input.GetKeyDown((KeyCode)(49 + i)) || Input.GetKeyDown((KeyCode)(257 + i)))
                {
                    Choose(i);
                    return;
                }
            }
        }

        /// <summary>
        /// styles are rebuilt only when the scale changes. Height is three pads, a header row, one
        /// row per entry and a 0.6 row footer, e.g. scale 1 with four entries gives 30 + 150 + 18 =
        /// 198.
        /// </summary>
        public static void Draw()
        {
            if (s_open == null) return;
            float scale = TrackerText.Scale(RavenIslePlugin.TrackerSize.Value, Screen.height);
            if (s_btn == null || Mathf.Abs(scale - s_scale) > 0.001f)
            {
                s_scale = scale;
                s_btn = new GUIStyle(GUI.skin.button) { fontSize = TrackerText.Font(15f, scale), alignment = TextAnchor.MiddleLeft, wordWrap = true, richText = true };
                s_head = new GUIStyle(GUI.skin.label) { fontSize = TrackerText.Font(17f, scale), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
            }
            float w = Mathf.Min(460f * scale, Screen.width * 0.8f);
            float row = 30f * scale, pad = 10f * scale;
            float h = pad * 3f + row * (s_open.Count + 1) + row * 0.6f;
            Rect box = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(box, "");
            GUI.Box(box, "");
            GUI.Label(new Rect(box.x, box.y + pad, w, row), "<color=#d9c6ff>Where should the ravens take you?</color>", s_head);
            for (int i = 0; i < s_open.Count; i++)
            {
                var d = s_open[i];
                // entries past the ninth get no number prefix, since Tick has no key for them.
                if (GUI.Button(new Rect(box.x + pad, box.y + pad * 2f + row * (i + 1), w - pad * 2f, row - 4f * scale), (i < 9 ? (i + 1) + "   " : "") + d.Label, s_btn))
                {
                    Choose(i);
                    return;
                }
            }
            GUI.Label(new Rect(box.x, box.y + h - pad - row * 0.6f, w, row * 0.6f), "<size=" + TrackerText.Font(12f, scale) + "><color=#bbbbbb>Number keys or click. Esc to stay.</color></size>", s_head);
        }

        /// <summary>
        /// while the list is open, TakeInput reports false, so the player can't move.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput"), HarmonyPostfix]
        private static void NoMove(ref bool __result) { if (s_open != null) __result = false; }

        /// <summary>
        /// the same for the player's own actions.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TakeInput"), HarmonyPostfix]
        private static void NoAct(ref bool __result) { if (s_open != null) __result = false; }

        /// <summary>
        /// skipping the camera's mouse capture keeps the cursor free for clicking.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture"), HarmonyPrefix]
        private static bool FreeCursor() { return s_open == null; }

        /// <summary>
        /// skips the pause menu while open and on the closing frame.
        /// </summary>
        [HarmonyPatch(typeof(Menu), "Update"), HarmonyPrefix]
        private static bool NoMenu() { return s_open == null && s_closedFrame != Time.frameCount; }
    }
}
