using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace RavenIsle
{
    public static class IsleMapRules
    {
        // Island map only in the realm; inside an interior only when that interior is in the dungeons.
        public static bool WantIsleMap(bool islandMap, bool inRealm, bool interior, bool inDungeons)
        {
            return islandMap && inRealm && (!interior || inDungeons);
        }

        // Map-pin grave at this character's home: only if the death point IS on the isle, the
        // player isn't there right now, this character's home Raven portal is known, and the
        // setting is on.
        public static bool ShowHomeGrave(
            bool setting, bool haveDeathPoint, bool deathOnIsle, bool playerOnIsle, bool haveHomePortal)
        {
            return setting && haveDeathPoint && deathOnIsle && !playerOnIsle && haveHomePortal;
        }
    }

    // "Your grave: Raven Isle" on the map at home, at the home Raven portal's spot, pointing at
    // the game's own death pin on the isle. Removed again once this character is back on the
    // isle, is no longer dead on the isle, or the pin was removed on the map.
    public static class IsleGrave
    {
        public const string Label = "Your grave: Raven Isle";

        private static Minimap.PinData s_pin;
        private static Minimap s_for; // the map this pin was added to
        private static int s_logs;    // capped log lines, 20 per session
        private static bool s_noHomeLogged;
        // A grave pin removed on the map stays removed for that grave (one log line, no re-add).
        private static Vector3 s_dismissedFor;
        private static bool s_dismissed;
        private static bool s_quietLogged;

        public static void ResetSession()
        {
            // s_dismissedFor is read only while s_dismissed is set, so it needs no reset.
            s_pin = null; s_for = null; s_logs = 0; s_noHomeLogged = false;
            s_dismissed = false; s_quietLogged = false;
        }

        public static void Tick(Player p)
        {
            Minimap mm = Minimap.instance;
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (mm == null || p == null || prof == null) return;
            // A new Minimap instance has its own pin list, so the old reference is dropped.
            // Otherwise the Contains check below would miss it and record a dismissal nobody made.
            if (s_for != mm) { s_pin = null; s_for = mm; }

            bool haveDeath = prof.HaveDeathPoint();
            Vector3 death = haveDeath ? prof.GetDeathPoint() : Vector3.zero;
            Vector3 home;
            bool haveHome = IsleState.TryVec(IsleState.Get(p, "home"), out home) && !Realm.In(home);
            bool want = IsleMapRules.ShowHomeGrave(
                RavenIslePlugin.GraveAtHome.Value, haveDeath, haveDeath && Realm.In(death),
                Realm.In(p.transform.position), haveHome);

            // Ours at home points at the game's own death pin on the isle (near enough the death
            // point): only while that pin is still there.
            bool covered = false;
            if (want) foreach (Minimap.PinData pd in Pins(mm))
            {
                // Our own pin is also a Death pin, so it is skipped. Only saved Death pins within
                // 2 m (x,z) of the death point count as the game's grave.
                if (pd != s_pin && pd.m_type == Minimap.PinType.Death && pd.m_save &&
                    Realm.Distance2D(pd.m_pos, death) < 2f) { covered = true; break; }
            }

            // Removed on the map earlier for this same grave: stays off.
            bool dismissed = s_dismissed && (s_dismissedFor - death).sqrMagnitude < 1f;
            if (want && (!covered || dismissed))
            {
                want = false;
                // Logged once per session. s_quietLogged is cleared only by ResetSession, not when
                // the grave changes.
                if (s_pin == null && s_logs < 20 && !s_quietLogged)
                {
                    s_quietLogged = true;
                    Log("Isle grave pin at home: not shown, " +
                        (dismissed ? "you removed it for this grave"
                                   : "the game's own death pin on the isle is gone (removed on the map)"));
                }
            }
            if (!want && !haveHome && !s_noHomeLogged)
            {
                // Re-evaluated as if the home portal were known, so this line logs only when the
                // missing portal is the one thing keeping the pin off.
                if (IsleMapRules.ShowHomeGrave(RavenIslePlugin.GraveAtHome.Value, haveDeath,
                        haveDeath && Realm.In(death), Realm.In(p.transform.position), true))
                { s_noHomeLogged = true;
                  Log("Isle grave pin at home: not shown, this character's home Raven portal isn't known (it's" +
                      " saved when you step through it to the isle)"); }
            }

            // Removed on the map: stop drawing ours, and this grave stays off until a new grave.
            if (s_pin != null && !Pins(mm).Contains(s_pin))
            {
                s_pin = null;
                // The dismissal is keyed on the death point, matched within 1 m (squared distance
                // under 1). A death elsewhere shows the pin again. With no death point, nothing is
                // recorded.
                if (haveDeath) { s_dismissed = true; s_dismissedFor = death; }
                Log("Isle grave pin at home: removed on the map, not shown again for this grave");
                return;
            }

            if (want)
            {
                // Within 0.1 m (squared 0.01) nothing changes. A moved home portal removes the pin
                // and adds it again at the new spot.
                if (s_pin != null && (s_pin.m_pos - home).sqrMagnitude < 0.01f) return; // already there
                if (s_pin != null) mm.RemovePin(s_pin);
                s_pin = mm.AddPin(home, Minimap.PinType.Death, Label, false, false, 0L);
                Log("Isle grave pin at home: added at the home Raven portal " + home.ToString("F0") +
                    " (grave on the isle at " + death.ToString("F0") + ")");
            }
            else if (s_pin != null)
            {
                mm.RemovePin(s_pin);
                s_pin = null;
                Log("Isle grave pin at home: removed (" +
                    (!RavenIslePlugin.GraveAtHome.Value ? "setting off"
                      : !haveDeath || !Realm.In(death) ? "the last death point is no longer on the isle"
                      : Realm.In(p.transform.position) ? "you're on the isle" : "the home portal isn't known") + ")");
            }
        }

        // Logs where you died on the isle and which "Death"-type pins are sitting within 2 m of it.
        public static void LogDeath(Player p)
        {
            if (p == null || !Realm.In(p.transform.position)) return;
            Vector3 at = p.transform.position;
            List<string> within2 = new List<string>();
            Minimap mm = Minimap.instance;
            if (mm != null) foreach (Minimap.PinData pd in Pins(mm))
            {
                if (pd.m_type == Minimap.PinType.Death && Realm.Distance2D(pd.m_pos, at) < 2f)
                    within2.Add("'" + pd.m_name + "'" + (pd.m_save ? " (saved)" : ""));
            }
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            RavenIslePlugin.Log.LogInfo("Died on the isle at " + at.ToString("F0") +
                ", in a dungeon: " + (p.InInterior() ? "yes" : "no") + "; the game's death point " +
                (prof != null && prof.HaveDeathPoint() ? prof.GetDeathPoint().ToString("F0") : "none") +
                "; death pins there: " + (within2.Count > 0 ? string.Join(", ", within2) : "none") +
                "; the isle map shows them at that x,z" +
                (RavenIslePlugin.GraveAtHome.Value ? ", and at home a pin at the Raven portal points to it" : ""));
        }

        private static List<Minimap.PinData> Pins(Minimap mm)
        {
            // The list comes from a private field read by reflection. If the field isn't found, an
            // empty list is returned, so no death pin ever counts as covering and the grave pin is
            // never shown.
            return F_pins != null && F_pins.GetValue(mm) is List<Minimap.PinData> l ? l : new List<Minimap.PinData>();
        }

        /// <summary>
        /// The 20-line cap covers only this helper; LogDeath writes directly and is not capped.
        /// </summary>
        private static void Log(string msg) { if (s_logs < 20) { s_logs++; RavenIslePlugin.Log.LogInfo(msg); } }

        private static readonly System.Reflection.FieldInfo F_pins =
            HarmonyLib.AccessTools.Field(typeof(Minimap), "m_pins");
    }

    // Star levels past the game's cap of 3: a creature's level scales with its health factor,
    // up to MaxLevel, and damage grows by half per level above 1.
    public static class TrueStars
    {
        public const int MaxLevel = 11;

        // The game's level raised by a bonus, never past the game's own cap of 3.
        public static int OldLevel(int gameLevel, int bonus)
        {
            // A bonus of 0 or less leaves the level unchanged. For example, (1, 5) gives 3 and (3,
            // 2) stays 3.
            if (gameLevel < 3 && bonus > 0) return Math.Min(gameLevel + bonus, 3);
            return gameLevel;
        }

        public static int TrueLevel(int oldLevel, float health)
        {
            // Halves round away from zero: old level 2 at health 2.25 gives 4.5, which becomes 5.
            int scaled = (int)Math.Round((double)oldLevel * health, MidpointRounding.AwayFromZero);
            // The result is kept between oldLevel and 11, so health below 1 never lowers the
            // level.
            return Math.Max(oldLevel, Math.Min(scaled, MaxLevel));
        }

        public static float DamageFactor(int level)
        {
            // Level 1 gives 1, level 3 gives 2, level 11 gives 6. Levels of 0 or less give 1, so
            // the factor is never below 1.
            return 1f + Math.Max(0, level - 1) * 0.5f;
        }

        public static float HealthLeft(int oldLevel, int level, float health)
        {
            // Example: old level 2, health 3, level 6 gives 1. Max(1, level) prevents division by
            // zero.
            return oldLevel * health / Math.Max(1, level);
        }

        public static float DamageLeft(int oldLevel, int level, float damage)
        {
            // Example: old level 2, level 5, damage 1 gives 1.5 / 3 = 0.5.
            return DamageFactor(oldLevel) * damage / DamageFactor(level);
        }
    }
}
