using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RavenIsle
{
    /// <summary>
    /// Isle progress: per world in the ZoneSystem's global keys, and per player in the
    /// character's CustomData under keys that carry the world's id.
    /// </summary>
    public static class IsleState
    {
        public const string Prefix = "sylero_ri_";
        const string OldTakenBy = "old_keys_worlds";

        // The isle's interior so far: places reached, hoards opened, the way down to the Warden,
        // whether the Warden is awake or down. Per world, in the ZoneSystem's global keys, so
        // every player of a world sees what anyone has done.
        public static readonly string[] BeaconIds = { "east", "west", "mist" };
        public static readonly string[] HoardIds = {
            "landing", "mistspire", "mistbay", "ashcrater", "frostcliff", "summit" };

        public static bool Has(string key)
        {
            var z = ZoneSystem.instance;
            return z != null && z.GetGlobalKey(Prefix + key);
        }

        public static void Set(string key)
        {
            var z = ZoneSystem.instance;
            if (z == null || z.GetGlobalKey(Prefix + key))
                return;
            z.SetGlobalKey(Prefix + key);
        }

        // A global key's value ("key value").
        public static string Value(string key)
        {
            var z = ZoneSystem.instance;
            if (z == null) return null;
            string v;
            return z.GetGlobalKey(Prefix + key, out v) ? v : null;
        }

        public static void SetValue(string key, string value)
        {
            var z = ZoneSystem.instance;
            if (z == null) return;
            z.SetGlobalKey(Prefix + key + " " + value);
        }

        public static int BeaconsLit()
        {
            int n = 0;
            foreach (var id in BeaconIds)
                if (Has("beacon_" + id)) n++;
            return n;
        }

        public static int HoardsFound()
        {
            int n = 0;
            foreach (var id in HoardIds)
                if (Has("hoard_" + id)) n++;
            return n;
        }

        public static bool EmberOpen   => Has("emberkey");
        public static bool FrostOpen   => Has("frostkey");
        public static bool WardenAwake => Has("warden_awake");
        public static bool WardenSlain => Has("warden_slain");

        // --- Per world.
        // Since 1.0.9 every key of a character's isle progress is kept under a prefix that
        // holds the world's unique id, so progress in one world does not carry over to another.
        static World s_world;
        static string s_worldPrefix;
        static Player s_checkedPlayer;
        static World s_checkedWorld;
        static float s_nextOldCheck;

        static string KeyFor(Player p, string key)
        {
            var w = ZNet.World;
            if (w == null) return Prefix + key;
            if (w != s_world)
            {
                s_world = w;
                s_worldPrefix = Prefix + "w" + w.m_uid.ToString(CultureInfo.InvariantCulture) + "_";
            }
            AdoptOldKeys(p);
            return s_worldPrefix + key;
        }

        /// <summary>Forgets the world and the player checked for old keys.</summary>
        public static void ResetSession()
        {
            s_checkedPlayer = null;
            s_checkedWorld = null;
            s_nextOldCheck = 0f;
            s_world = null;
        }

        // The custom data's own keys, before 1.0.9.
        static readonly string[] OldKeys = { "intro", "arrived", "heard", "claimed", "lore",
                                             "found", "map", "home" };

        /// <summary>Whether this world's global keys show the quest as done.</summary>
        static bool DoneHere(string quest)
        {
            switch (quest)
            {
                case "beacons":   return BeaconsLit() >= BeaconIds.Length;
                case "mine":      return EmberOpen;
                case "fortress":  return FrostOpen;
                case "frosthall": return Has("heir3");
                case "warden":    return WardenSlain;
                case "hoards":    return HoardsFound() >= HoardIds.Length;
                default:          return true;
            }
        }

        // Before 1.0.9 the isle's progress was kept per character, not per world. Such keys are
        // copied to the current world once, but only if this world shows progress of its own and
        // every quest the character was rewarded for is done here too.
        static void AdoptOldKeys(Player p)
        {
            if (p == s_checkedPlayer && s_world == s_checkedWorld)
                return;
            // Checked at most every five seconds until this player and world are settled.
            if (Time.time < s_nextOldCheck)
                return;
            s_nextOldCheck = Time.time + 5f;
            var d = p.m_customData;
            string wid = s_world.m_uid.ToString(CultureInfo.InvariantCulture);

            d.TryGetValue(Prefix + OldTakenBy, out var taken);
            var tok = new HashSet<string>((taken ?? "").Split(','));

            bool hasOld = false;
            foreach (var k in OldKeys)
                if (d.ContainsKey(Prefix + k)) { hasOld = true; break; }
            if (!hasOld || tok.Contains(wid))
            {
                s_checkedPlayer = p;
                s_checkedWorld = s_world;
                return;
            }

            // No progress in this world yet: nothing to tell whether the old keys belong here.
            if (BeaconsLit() <= 0 && !EmberOpen && HoardsFound() <= 0 && !WardenSlain)
                return;
            s_checkedPlayer = p;
            s_checkedWorld = s_world;

            // A quest rewarded but not done here means the old progress is from another world.
            d.TryGetValue(Prefix + "claimed", out var rw);
            foreach (var q in (rw ?? "").Split(','))
                if (q.Length > 0 && !DoneHere(q))
                {
                    FileLog.Info(RavenIslePlugin.Log, p.GetPlayerName()
                        + "'s isle progress from before 1.0.9 is from another world (says \""
                        + q + "\" was rewarded, not done here): this world starts fresh");
                    return;
                }

            // Copies the old keys to this world's keys; the list keys are merged.
            int copied = 0;
            foreach (var k in OldKeys)
            {
                string v;
                if (!d.TryGetValue(Prefix + k, out v) || string.IsNullOrEmpty(v))
                    continue;
                string nk = s_worldPrefix + k;
                bool listed = k == "heard" || k == "claimed" || k == "lore" || k == "found";
                string cur;
                if (!d.TryGetValue(nk, out cur) || string.IsNullOrEmpty(cur))
                {
                    d[nk] = v;
                    copied++;
                }
                else if (listed)
                {
                    var set = new HashSet<string>(cur.Split(','));
                    foreach (var s in v.Split(',')) set.Add(s);
                    set.Remove("");
                    string joined = string.Join(",", set);
                    if (joined != cur)
                    {
                        d[nk] = joined;
                        copied++;
                    }
                }
            }
            tok.Remove("");
            tok.Add(wid);
            d[Prefix + OldTakenBy] = string.Join(",", tok);
            FileLog.Info(RavenIslePlugin.Log, p.GetPlayerName()
                + "'s isle progress from before 1.0.9 copied to this world ("
                + ZNet.instance.GetWorldName() + "): " + copied + " entries");
        }

        /// <summary>Player's isle progress in the current world.</summary>
        public static string Get(Player p, string key)
        {
            if (p == null)
                return null;
            string s;
            return p.m_customData.TryGetValue(KeyFor(p, key), out s) ? s : null;
        }

        public static void Put(Player p, string key, string value)
        {
            if (p == null)
                return;
            string k = KeyFor(p, key);
            if (value == null)
                p.m_customData.Remove(k);
            else
                p.m_customData[k] = value;
        }

        public static HashSet<string> GetSet(Player p, string key)
        {
            var set = new HashSet<string>();
            var s = Get(p, key);
            if (!string.IsNullOrEmpty(s))
                foreach (var part in s.Split(','))
                    if (part.Length > 0)
                        set.Add(part);
            return set;
        }

        public static void AddToSet(Player p, string key, string item)
        {
            var set = GetSet(p, key);
            if (set.Add(item))
                Put(p, key, string.Join(",", set));
        }

        public static bool InSet(Player p, string key, string item)
            => GetSet(p, key).Contains(item);

        // A position as "x;y;z" text, and back.
        public static string Vec(Vector3 v)
            => v.x.ToString("0.##", CultureInfo.InvariantCulture) + ";"
             + v.y.ToString("0.##", CultureInfo.InvariantCulture) + ";"
             + v.z.ToString("0.##", CultureInfo.InvariantCulture);

        public static bool TryVec(string s, out Vector3 v)
        {
            v = Vector3.zero;
            if (string.IsNullOrEmpty(s)) return false;
            var f = s.Split(';');
            if (f.Length != 3) return false;
            if (!float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) return false;
            if (!float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return false;
            if (!float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }
    }
}
