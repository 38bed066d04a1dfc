/*
 * Applies the isle's rules to the game through Harmony patches and helpers. Before the Warden
 * falls, building, portals and beds on the isle are limited: a bed's custom spawn point is taken
 * off the profile while the game picks a spawn or logout point, and a finalizer puts it back.
 * Tick, called from outside about once a second, drives the nightmare message, region titles, the
 * arrival text, curse damage, ridge warnings and the lava and true-star logs. True stars give
 * tough creatures a new level and store their former level on the ZDO, so that drops, health and
 * damage can still be worked out from it. Isle chests get their loot once, after the game's
 * default items, and opening a ravens' hoard counts it once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RavenIsle
{
    // The game hooks that shape the isle's acts and regions.
    public static class IsleHooks
    {
        // What the builder is told when a bed is refused.
        private const string BedMsg = "The isle won't let you rest here until the Warden falls";

        // Beds on the isle before the Warden falls are not respawn points: the custom spawn point is
        // hidden while the game looks for a spawn point, and while it saves the logout point of a
        // dead player.
        private static Vector3 s_hiddenSpawn;
        /// <summary>
        /// Set only when SpawnPointBefore really cleared the spawn point, so SpawnPointAfter
        /// restores a point only when one was taken away.
        /// </summary>
        private static bool s_spawnHidden;
        /// <summary>
        /// Keeps the "bed isn't a spawn point" log to one line until a spawn search succeeds.
        /// </summary>
        private static bool s_spawnLogged;
        /// <summary>
        /// The same pairing for SaveLogoutPoint: LogoutBefore sets it and s_logoutBed, and
        /// LogoutAfter puts the bed back only when it is set.
        /// </summary>
        private static bool s_logoutHidden;
        private static Vector3 s_logoutBed;

        // A death on the isle is a nightmare: the message shows once you wake up away from it.
        private static bool s_nightmare;
        /// <summary>
        /// The Time.time after which Tick shows the nightmare message. Any value not above zero
        /// means no message is waiting.
        /// </summary>
        private static float s_nightmareAt = -1f;
        /// <summary>
        /// One counter shared by three logs: a death logs while it is below 5, a wake-up below 10
        /// and the shown message below 15. Each step therefore stops logging at its own cap.
        /// </summary>
        private static int s_nightLogs;

        // Entering a sealed region hurts, with a message now and then.
        private static float s_curseMsg;
        /// <summary>
        /// True while the player stands in a sealed region. The first tick there gives a centre
        /// message and later ticks give a top-left one at most every 15 seconds.
        /// </summary>
        private static bool s_cursed;
        /// <summary>
        /// Built on first use in LavaLog. If building it fails, LavaLog stops trying.
        /// </summary>
        private static AccessTools.FieldRef<Character, float> s_heat;
        private static int s_lavaLogged; // the Ashfields lava: 0 nothing logged, 1 heat, 2 burning

        // True stars: creatures in the tough regions get the level their health stands for; the
        // level the game would have given them is kept on the ZDO.
        internal const string OldLevelKey = "sylero_ri_oldlevel";
        /// <summary>
        /// A stable hash, so every peer reads and writes the same ZDO key for the stored former
        /// level.
        /// </summary>
        internal static readonly int OldLevelHash = StringExtensionMethods.GetStableHashCode(OldLevelKey);
        /// <summary>
        /// Set in the ZDO the first time StarsOnSpawn handles a tough creature. A later Awake then
        /// takes the "seen before" path instead.
        /// </summary>
        internal const string StarsDone = "sylero_ri_stars";
        /// <summary>
        /// Set on a chest's ZDO just before its loot is filled, so the chest is filled at most
        /// once.
        /// </summary>
        internal const string LootDone = "sylero_ri_lootdone";
        /// <summary>
        /// StarsOnSpawn records the creature it has just converted, together with the frame. A
        /// SetLevel on that creature in the same frame is then converted again rather than skipped.
        /// </summary>
        private static Character s_fresh; // the one created in this frame: its level is its own
        private static int s_freshFrame = -1;
        /// <summary>
        /// True while this class calls SetLevel itself, so that the ExtraStars prefix leaves those
        /// levels alone.
        /// </summary>
        private static bool s_ownStars;   // our own SetLevel calls
        private static int s_convLogs;   // the first few conversions, logged
        /// <summary>
        /// Counts new conversions, existing conversions and creatures put back. TrueStarsTick logs
        /// the counts and clears them every 60 ticks.
        /// </summary>
        private static int s_convNew, s_convOld, s_convBack; // last minute's tally
        private static float s_convMinute;
        private static bool s_trueLogged;

        /// <summary>
        /// Access to private game fields. R_level is written directly while drops are made, which
        /// goes around SetLevel and so around the ExtraStars prefix.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> R_nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, int> R_level = AccessTools.FieldRefAccess<Character, int>("m_level");
        private static readonly AccessTools.FieldRef<CharacterDrop, Character> R_dropChar = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");

        /// <summary>
        /// With the default rule, the isle before the Warden falls allows building only inside the
        /// landing camp. After the Warden falls, it allows building everywhere.
        /// </summary>
        public static bool BuildAllowed(Vector3 p)
        {
            if (!Realm.In(p)) return true; // the rule is the isle's: other places keep building
            bool open = IsleState.WardenSlain;
            // Each configured rule returns its own answer. Any value not listed falls to the
            // default: open, or inside the camp.
            switch (RavenIslePlugin.BuildRule.Value)
            {
                case IsleBuildRule.Everywhere: return true;
                case IsleBuildRule.NowhereUntilWarden: return open;
                case IsleBuildRule.LandingOnly: return InLandingCamp(p);
                // Example: the Warden is alive and the point is 20 from the Keeper's point with a
                // radius of 30, so InLandingCamp is true and building is allowed.
                default: return open || InLandingCamp(p);
            }
        }

        // The landing camp: around the Keeper's point.
        public static bool InLandingCamp(Vector3 p)
        {
            // The distance is measured in two dimensions, so height doesn't count. A point exactly
            // on the radius is outside the camp.
            return Realm.Distance2D(p, IsleBuilder.KeeperPoint()) < RavenIslePlugin.LandingBuildRadius.Value;
        }

        // Where you can't build on the isle, the game's no-build check says so too.
        [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
        [HarmonyPostfix]
        private static void NoBuild(Vector3 point, ref bool __result)
        {
            // This only ever turns an allowed spot into a no-build spot. A no-build answer from
            // the game is never lifted.
            if (!__result && !BuildAllowed(point)) __result = true;
        }

        // No portals on the isle until the Warden falls.
        public static bool PortalBlocked(GameObject piece, Vector3 at)
            => RavenIslePlugin.NoPortalsBeforeWarden.Value && !IsleState.WardenSlain && Realm.In(at)
               && (piece.GetComponent<TeleportWorld>() != null || piece.GetComponent<IslePortal>() != null);

        // No beds on the isle until the Warden falls. GetComponentInChildren, because a bed may sit
        // below the piece's root.
        public static bool BedBlocked(GameObject piece, Vector3 at)
            => RavenIslePlugin.NoBeds.Value && !IsleState.WardenSlain && Realm.In(at)
               && piece.GetComponentInChildren<Bed>() != null;

        /// <summary>
        /// Acts only on a ghost the game has already found Valid, so the game's own reasons for
        /// refusing stand. A portal shows the no-teleport status and a bed shows Invalid.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        private static void NoPortals(Player __instance, GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
        {
            // Nothing to do without a ghost or when the game has already refused the spot.
            if (___m_placementGhost == null || ___m_placementStatus != Player.PlacementStatus.Valid) return;
            Vector3 at = ___m_placementGhost.transform.position;
            if (PortalBlocked(___m_placementGhost, at)) ___m_placementStatus = Player.PlacementStatus.NoTeleportArea;
            else if (BedBlocked(___m_placementGhost, at)) ___m_placementStatus = Player.PlacementStatus.Invalid;
            else return;
            // Reached only when one of the two rules changed the status. Any other case returned
            // just above, so the ghost turns red only for these refusals.
            ___m_placementGhost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(true);
        }

        /// <summary>
        /// Only beds are checked here. Returning false skips the game's TryPlacePiece and gives it
        /// a false result, after a centre message.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyPrefix]
        private static bool TryPlace(Player __instance, Piece piece, GameObject ___m_placementGhost, ref bool __result)
        {
            // TryPlacePiece gets no position, so the ghost's position stands in for where the
            // piece would go.
            if (piece == null || ___m_placementGhost == null
                || !BedBlocked(piece.gameObject, ___m_placementGhost.transform.position)) return true;
            __instance.Message(MessageHud.MessageType.Center, BedMsg);
            __result = false;
            return false;
        }

        // Catches what is placed without the game's own checks (e.g. by a building mod).
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyPrefix]
        private static bool Place(Player __instance, Piece piece, Vector3 pos)
        {
            // Catches pieces placed through PlacePiece directly, using the position given.
            if (piece == null) return true;
            bool portal = PortalBlocked(piece.gameObject, pos);
            // Portals are checked first. A piece with both a portal and a bed is refused as a
            // portal, with the portal message.
            bool bed = !portal && BedBlocked(piece.gameObject, pos);
            if (!portal && !bed) return true;
            __instance.Message(MessageHud.MessageType.Center, portal ? "$msg_noteleportarea" : BedMsg);
            RavenIslePlugin.Log.LogInfo("Stopped a " + (portal ? "portal" : "bed") + " (" + piece.name
                + ") being placed on the isle at " + pos
                + " before the Warden fell (placed without the game's own checks, e.g. by a building mod)");
            // Returning false skips PlacePiece, so the piece is never placed.
            return false;
        }

        // A bed on the isle is no spawn point until the Warden falls: it is hidden while the game
        // looks for the spawn point, and put back afterwards.
        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        [HarmonyPrefix]
        private static void SpawnPointBefore(bool ___m_respawnAfterDeath, PlayerProfile ___m_playerProfile)
        {
            // Cleared on every call, so a flag left from an earlier call can't restore a point
            // this call never took.
            s_spawnHidden = false;
            if (___m_playerProfile == null || !RavenIslePlugin.NoBeds.Value || IsleState.WardenSlain) return;
            // When this is not a respawn after death and the profile has a logout point, that
            // point is used and the bed is left as it is.
            if (!___m_respawnAfterDeath && ___m_playerProfile.HaveLogoutPoint()) return; // the game's own answer stands
            if (!___m_playerProfile.HaveCustomSpawnPoint()) return;
            Vector3 bed = ___m_playerProfile.GetCustomSpawnPoint();
            if (!Realm.In(bed)) return;
            s_hiddenSpawn = bed;
            s_spawnHidden = true;
            // With no custom spawn point, FindSpawnPoint looks elsewhere.
            ___m_playerProfile.ClearCustomSpawnPoint(); // the bed comes back after
            if (!s_spawnLogged)
            {
                s_spawnLogged = true;
                RavenIslePlugin.Log.LogInfo("Your bed on the isle (" + bed + ") isn't a spawn point until the Warden falls: waking you at the start instead");
            }
        }

        /// <summary>
        /// As a finalizer, this runs even when FindSpawnPoint throws, so the bed always comes back.
        /// Returning __exception passes any exception on unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        [HarmonyFinalizer]
        private static Exception SpawnPointAfter(Exception __exception, PlayerProfile ___m_playerProfile, bool __result)
        {
            if (s_spawnHidden)
            {
                s_spawnHidden = false;
                ___m_playerProfile?.SetCustomSpawnPoint(s_hiddenSpawn);
                // The log flag clears only when the search succeeded. Repeated unsuccessful calls
                // keep it set and don't log again.
                if (__result) s_spawnLogged = false; // a later death logs itself again (once)
            }
            return __exception;
        }

        /// <summary>
        /// Acts only while the local player is dead, the no-beds setting is on, the Warden lives
        /// and the profile's spawn point lies on the isle.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SaveLogoutPoint))]
        [HarmonyPrefix]
        private static void LogoutBefore(PlayerProfile __instance)
        {
            s_logoutHidden = false;
            Player p = Player.m_localPlayer;
            // This checks Player.m_localPlayer rather than the profile passed in, and does nothing
            // without a network instance.
            if (p == null || !p.IsDead() || !RavenIslePlugin.NoBeds.Value || IsleState.WardenSlain || ZNet.instance == null) return;
            if (!__instance.HaveCustomSpawnPoint() || !Realm.In(__instance.GetCustomSpawnPoint())) return;
            s_logoutBed = __instance.GetCustomSpawnPoint();
            s_logoutHidden = true;
            __instance.ClearCustomSpawnPoint(); // a dead player's logout point is taken from there
            RavenIslePlugin.Log.LogInfo("Quit while dead: logging back in at home, not at the bed on the isle");
        }

        /// <summary>
        /// A finalizer, so the bed is put back even if SaveLogoutPoint throws.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SaveLogoutPoint))]
        [HarmonyFinalizer]
        private static Exception LogoutAfter(Exception __exception, PlayerProfile __instance)
        {
            if (s_logoutHidden)
            {
                s_logoutHidden = false;
                __instance.SetCustomSpawnPoint(s_logoutBed);
            }
            return __exception;
        }

        /// <summary>
        /// Marks only the local player's deaths on the isle. The flag is set whatever the Nightmare
        /// setting is, because Spawned reads the setting at wake-up.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPostfix]
        private static void Died(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            if (Realm.In(__instance.transform.position))
            {
                s_nightmare = true;
                if (s_nightLogs < 5) { s_nightLogs++; RavenIslePlugin.Log.LogInfo("Nightmare: died on the isle (Warden slain: " + IsleState.WardenSlain + ", setting " + (RavenIslePlugin.Nightmare.Value ? "on" : "off") + "): the message shows once you wake up away from the isle."); }
            }
            // Errors from the grave log are caught and logged as warnings, so they don't escape
            // the postfix.
            try { IsleGrave.LogDeath(__instance); }
            catch (Exception e) { RavenIslePlugin.Log.LogWarning("Isle death log: " + e.Message); }
        }

        // The nightmare message waits a moment after waking, and longer while the ground isn't ready (Tick).
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Spawned(Player __instance)
        {
            // Example: you die on the isle and wake at home, with the setting on. The message is
            // then due 2.5 seconds later, and Tick shows it.
            if (__instance != Player.m_localPlayer) return;
            if (s_nightmare)
            {
                // Waking on the isle, for example at a bed there after the Warden fell, queues
                // nothing.
                bool away = !Realm.In(__instance.transform.position);
                if (away && RavenIslePlugin.Nightmare.Value) s_nightmareAt = Time.time + 2.5f;
                if (s_nightLogs < 10) { s_nightLogs++; RavenIslePlugin.Log.LogInfo("Nightmare: woke up at " + __instance.transform.position.ToString("F0") + (away ? (RavenIslePlugin.Nightmare.Value ? ", away from the isle: the message follows" : ", away from the isle, but 'Nightmare message' is off") : ", on the isle (a bed there): no message")); }
            }
            // Cleared on every local spawn, so a death only affects the very next wake-up.
            s_nightmare = false;
            // Called on every spawn of the local player, whether or not a nightmare was pending.
            Quests.ResetSeen();
        }

        // Runs about once a second.
        public static void Tick(Player p)
        {
            // Passes one second per call, so the minute tally in TrueStarsTick really counts 60
            // Tick calls.
            TrueStarsTick(1f);
            if (s_nightmareAt > 0)
            {
                // While the player is dead, teleporting or the ground is unloaded, the deadline
                // moves 2.5 seconds ahead. The message therefore comes about 2.5 to 3.5 seconds
                // after things settle, since Tick runs about once a second.
                if (p == null || p.IsDead() || p.IsTeleporting()
                    || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(p.transform.position))
                    s_nightmareAt = Time.time + 2.5f;
                else if (Time.time > s_nightmareAt)
                {
                    s_nightmareAt = -1f;
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "It must have been a nightmare...");
                    if (s_nightLogs < 15) { s_nightLogs++; RavenIslePlugin.Log.LogInfo("Nightmare: shown (\"It must have been a nightmare...\")" + (MessageHud.instance == null ? ", but there was no message display" : "") + "."); }
                }
            }
            // Everything below needs a living player.
            if (p == null || p.IsDead()) return;
            // Interiors count as off the isle, with the region set to Sea. Coming back out
            // therefore shows the region title again.
            bool on = Realm.In(p.transform.position) && !p.InInterior();
            IsleRegion r = on ? Realm.Sample(p.transform.position.x, p.transform.position.z).Region : IsleRegion.Sea;
            // The title shows only when the region changes, and never for Sea.
            if (on && r != s_lastRegion && r != IsleRegion.Sea && RavenIslePlugin.RegionNames.Value)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<size=40>" + RegionTitle(r) + "</size>");
            }
            // The first arrival gets the isle's opening text, once.
            if (on && IsleState.Get(p, "arrived") == null)
            {
                // The key is stored even when the intro setting is off or no text viewer exists,
                // so the text is then never shown later.
                IsleState.Put(p, "arrived", "1");
                if (RavenIslePlugin.ArrivalIntro.Value && TextViewer.instance != null)
                    TextViewer.instance.ShowText(TextViewer.Style.Rune, "Raven Isle", "Beyond the edge of the world, where the sea falls into nothing, the ravens keep an island.\n\nFind Munin by the fire.", true);
            }
            // The log records whether the game itself treats this spot as Ashlands.
            if (on && r != s_lastRegion && r == IsleRegion.Ashfields)
                RavenIslePlugin.Log.LogInfo("Entered the Ashfields: lava burns " + (RavenIslePlugin.LavaBurns.Value ? "on" : "off") + ", the game counts this as Ashlands: " + WorldGenerator.IsAshlands(p.transform.position.x, p.transform.position.z));
            if (on) LavaLog(p, r);
            // Updated before Curse and RidgeWarning, neither of which reads it.
            s_lastRegion = r;
            if (on) Curse(p, r);
            if (on) RidgeWarning(p, r);
        }

        private static IsleRegion s_lastRegion = IsleRegion.Sea;

        // Diagnostics: what the Ashfields' lava does to you, once.
        private static void LavaLog(Player p, IsleRegion reg)
        {
            // Works in steps: 0 becomes 1 at the first heat above zero, and 1 becomes 2 once heat
            // reaches 0.7. Each line therefore logs at most once until ResetSession.
            if (reg != IsleRegion.Ashfields || s_lavaLogged >= 2) return;
            try
            {
                // If the field can't be reached, the catch sets the step to 2 and the log stops
                // for good.
                if (s_heat == null) s_heat = AccessTools.FieldRefAccess<Character, float>("m_lavaHeatLevel");
                float heat = s_heat(p);
                if (s_lavaLogged == 0 && heat > 0f)
                {
                    s_lavaLogged = 1;
                    RavenIslePlugin.Log.LogInfo("Ashfields lava is heating you up (heat " + heat.ToString("0.00") + ", heat resistance " + p.GetEquipmentHeatResistanceModifier().ToString("0.00") + ")");
                }
                else if (s_lavaLogged == 1 && heat >= 0.7f)
                {
                    s_lavaLogged = 2;
                    RavenIslePlugin.Log.LogInfo("Ashfields lava is burning you (heat " + heat.ToString("0.00") + ", health " + p.GetHealth().ToString("0") + ")");
                }
            }
            catch (Exception e) { s_lavaLogged = 2; RavenIslePlugin.Log.LogDebug("Lava log: " + e.Message); }
        }

        /// <summary>
        /// Clears the per-session lava log, spawn-hiding flags, nightmare state and true-star
        /// state.
        /// </summary>
        public static void ResetSession()
        {
            s_lavaLogged = 0; s_spawnHidden = false; s_spawnLogged = false;
            s_nightmare = false; s_nightmareAt = -1f; s_nightLogs = 0;
            ResetTrueStars();
        }

        /// <summary>
        /// Disarmed after a warning or near a gate. It is armed again only when no sealed ground
        /// turns up within 60 of the player.
        /// </summary>
        private static bool s_ridgeArmed = true;
        /// <summary>
        /// Starts far in the past, so the one-minute limit doesn't hold back the first warning.
        /// </summary>
        private static float s_ridgeLast = -999f;

        /// <summary>
        /// Summit shares Frostpeak's gate, so FrostOpen opens both.
        /// </summary>
        private static bool Sealed(IsleRegion r)
        {
            return (r == IsleRegion.Ashfields && !IsleState.EmberOpen)
                || ((r == IsleRegion.Frostpeak || r == IsleRegion.Summit) && !IsleState.FrostOpen);
        }

        // Standing high on a ridge with a sealed region close by: you're warned once, until you
        // move away from the sealed ground again (and at most once a minute). Not near the gates.
        private static void RidgeWarning(Player p, IsleRegion reg)
        {
            // No warning while standing in sealed ground, since Curse handles that, or when either
            // the ridge or the curse setting is off.
            if (!RavenIslePlugin.RidgeWarning.Value || !RavenIslePlugin.Curse.Value || Sealed(reg)) return;
            Vector3 pos = p.transform.position;
            // Gate sites are compared in the isle's local coordinates.
            Realm.ToLocal(pos, out double x, out double z);
            foreach (string id in new[] { "ember_gate", "frost_gate" })
            {
                IsleSite gate = IsleLayout.Get(id);
                // 900 is 30 squared, so within 30 of either gate the warning is disarmed and stays
                // so until no sealed ground lies within 60.
                if (gate != null && (gate.X - x) * (gate.X - x) + (gate.Z - z) * (gate.Z - z) < 900d)
                {
                    s_ridgeArmed = false;
                    return;
                }
            }
            IsleRegion near = IsleRegion.Sea;
            IsleRegion far = IsleRegion.Sea;
            // Samples 12 directions, 30 degrees apart, at 5 distances from 12 to 60, for 60 points
            // in all. near keeps the first sealed region found within 36, and far keeps the last
            // sealed region found at any distance.
            for (int i = 0; i < 12; i++)
            {
                // Sine goes to x and cosine to z, so the first direction points along +z.
                double angle = i * Math.PI / 6d;
                foreach (double dist in new[] { 12d, 24d, 36d, 48d, 60d })
                {
                    IsleRegion s = IsleTerrain.Sample(x + Math.Sin(angle) * dist, z + Math.Cos(angle) * dist, false).Region;
                    if (Sealed(s))
                    {
                        if (dist <= 36d && near == IsleRegion.Sea) near = s;
                        far = s;
                    }
                }
            }
            // No sealed ground anywhere in the ring arms the warning again.
            if (far == IsleRegion.Sea)
            {
                s_ridgeArmed = true;
                return;
            }
            // Sealed ground only between 36 and 60 gives no warning and doesn't rearm.
            if (near == IsleRegion.Sea) return;
            double low = double.MaxValue;
            // Takes the lowest ground at 8 points 14 away. Example: you stand at y 50 and the
            // lowest point is 43. The drop is 7, which is at least 6, so you count as high on a
            // ridge.
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4d;
                low = Math.Min(low, IsleTerrain.Sample(x + Math.Sin(angle) * 14d, z + Math.Cos(angle) * 14d).Height);
            }
            // Warns only when high up, armed, and at least 60 seconds after the last warning.
            if (pos.y - low < 6d || !s_ridgeArmed || Time.time - s_ridgeLast < 60f) return;
            s_ridgeArmed = false;
            s_ridgeLast = Time.time;
            // Frostpeak and Summit both get the frost text.
            p.Message(MessageHud.MessageType.Center, near == IsleRegion.Ashfields
                ? "The ravens' ward holds this ridge.\nThe Ashfields burn whoever crosses it: the Ember gate is the way in."
                : "The ravens' ward holds this ridge.\nThe north freezes whoever crosses it: the Frost gate is the way in.");
        }

        /// <summary>
        /// Sea, and any region not listed, is titled "Raven Isle".
        /// </summary>
        private static string RegionTitle(IsleRegion r)
        {
            switch (r)
            {
                case IsleRegion.Landing: return "The Landing";
                case IsleRegion.Mistwood: return "Mistwood";
                case IsleRegion.Ashfields: return "The Ashfields";
                case IsleRegion.Frostpeak: return "Frostpeak";
                case IsleRegion.Summit: return "The Warden's Barrow";
                default: return "Raven Isle";
            }
        }

        // Inside a region whose gate is still sealed: it hurts, and says so now and then.
        private static void Curse(Player p, IsleRegion reg)
        {
            if (!RavenIslePlugin.Curse.Value) return;
            bool ash = reg == IsleRegion.Ashfields && !IsleState.EmberOpen;
            bool frost = reg == IsleRegion.Frostpeak && !IsleState.FrostOpen;
            bool summit = reg == IsleRegion.Summit && !IsleState.FrostOpen;
            // Leaving sealed ground resets the flag, so the next entry gets the centre message
            // again.
            if (!ash && !frost && !summit) { s_cursed = false; return; }
            // A player in debug flight takes no curse damage.
            if (p.IsDebugFlying()) return;
            HitData hit = new HitData();
            // Tick calls this about once a second, so the curse deals about CurseDamage each
            // second.
            hit.m_damage.m_damage = RavenIslePlugin.CurseDamage.Value;
            hit.m_point = p.GetCenterPoint();
            hit.m_hitType = ash ? HitData.HitType.Burning : HitData.HitType.Freezing;
            // Only the ash curse adds the burning effect. Frost only sets the hit type.
            if (ash) p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning, true);
            p.Damage(hit);
            string msg = ash ? "The ash burns you! The Ember gate is still sealed: turn back." : "The frost bites! The Frost gate is still sealed: turn back.";
            // Example: you enter at time 100 and get a centre message. The next message comes at
            // the first tick after 115, top-left.
            if (!s_cursed)
            {
                s_cursed = true; s_curseMsg = Time.time + 15f;
                p.Message(MessageHud.MessageType.Center, msg);
            }
            else if (Time.time > s_curseMsg)
            {
                s_curseMsg = Time.time + 15f;
                p.Message(MessageHud.MessageType.TopLeft, msg);
            }
        }

        #region True levels on the isle

        // A wild creature in one of the tough regions (Mistwood, Ashfields, Frostpeak, Summit).
        internal static bool Tough(Character c, out IsleRegion reg)
        {
            // reg stays Sea when the early checks fail. Otherwise it holds the region found, even
            // when that region isn't tough.
            reg = IsleRegion.Sea;
            if (c == null || !RavenIslePlugin.ToughCreatures.Value || c.IsPlayer()) return false;
            Vector3 pos = c.transform.position;
            if (!Realm.In(pos) || c.IsTamed()) return false;
            reg = Realm.RegionAt(pos);
            return reg == IsleRegion.Mistwood || reg == IsleRegion.Ashfields || reg == IsleRegion.Frostpeak || reg == IsleRegion.Summit;
        }

        // Levels set by the game (spawners): extra stars up to three, or with true stars the true level.
        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
        [HarmonyPrefix]
        private static void ExtraStars(Character __instance, ref int level)
        {
            // Skipped while the Warden spawns, during this class's own SetLevel calls, for levels
            // below 1 and for the Warden itself.
            if (Warden.s_spawning || s_ownStars || level < 1 || Warden.Is(__instance)) return;
            if (!RavenIslePlugin.TrueStars.Value)
            {
                // With true stars off, the region's extra stars are added up to 3. Example: level
                // 1 with 1 extra gives 2. Level 2 with 2 extra gives min(4, 3), which is 3. Level
                // 3 or more is left alone.
                if (level >= 3 || !Tough(__instance, out IsleRegion plain)) return;
                int extra = RavenIslePlugin.StarsFor(plain);
                if (extra > 0) level = Mathf.Min(level + extra, 3);
                return;
            }
            // A tamed creature keeps the level the game gives it.
            if (__instance.IsTamed())
            {
                // Born tame in the frame it was converted: left as the game makes it.
                if (s_fresh == __instance && s_freshFrame == Time.frameCount)
                {
                    ZNetView tameView = R_nview(__instance);
                    if (tameView != null && tameView.IsValid() && tameView.IsOwner() && tameView.GetZDO().GetInt(OldLevelHash, 0) > 0)
                    {
                        // Clearing the stored former level means StoredOld returns 0. Health,
                        // damage and drops then no longer scale for this creature.
                        tameView.GetZDO().Set(OldLevelHash, 0, false);
                        NoteConversion(__instance, Realm.RegionAt(__instance.transform.position), level, level, level, "born tame: left as the game makes it");
                    }
                }
                return;
            }
            if (!Tough(__instance, out IsleRegion reg)) return;
            ZNetView nview = R_nview(__instance);
            // Only the owner of the creature's network object converts it.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            bool fresh = s_fresh == __instance && s_freshFrame == Time.frameCount;
            // An already converted creature that is not fresh and is set to its current level is
            // left as it is. A fresh creature, such as one a spawner levels in the frame of its
            // Awake, is converted again from the spawner's level.
            if (zdo.GetInt(OldLevelHash, 0) > 0 && !fresh && level == __instance.GetLevel()) return;
            int old = TrueStars.OldLevel(level, RavenIslePlugin.StarsFor(reg));
            int trueLevel = TrueStars.TrueLevel(old, RavenIslePlugin.HealthFor(reg));
            // The former level is stored before level is replaced, so the game's SetLevel then
            // applies the true level.
            zdo.Set(OldLevelHash, old, false);
            NoteConversion(__instance, reg, level, old, trueLevel, "new (spawner)");
            level = trueLevel;
        }

        // The stored old level a creature carries (0 if none).
        internal static int StoredOld(Character c)
        {
            // Returns 0 for null, a missing view or an invalid view. Ownership isn't required
            // here, so any peer can read the value.
            var nview = c != null ? R_nview(c) : null;
            return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(OldLevelHash, 0) : 0;
        }

        /// <summary>
        /// Like Tough, but without the tamed check. Health and damage use it to pick factors, and a
        /// creature outside a tough region gets a factor of 1.
        /// </summary>
        private static IsleRegion ToughRegionAt(Character c)
        {
            if (!RavenIslePlugin.ToughCreatures.Value) return IsleRegion.Sea;
            Vector3 pos = c.transform.position;
            if (!Realm.In(pos)) return IsleRegion.Sea;
            IsleRegion reg = Realm.RegionAt(pos);
            if (reg != IsleRegion.Mistwood && reg != IsleRegion.Ashfields && reg != IsleRegion.Frostpeak && reg != IsleRegion.Summit)
                return IsleRegion.Sea;
            return reg;
        }

        /// <summary>
        /// Stores the former level and calls SetLevel only when the level changes. s_ownStars makes
        /// ExtraStars skip that call, and the finally clears it even if SetLevel throws.
        /// </summary>
        private static void Convert(Character c, ZDO zdo, int old, IsleRegion reg, string what)
        {
            int trueLevel = TrueStars.TrueLevel(old, RavenIslePlugin.HealthFor(reg));
            int gameLevel = c.GetLevel();
            zdo.Set(OldLevelHash, old, false);
            if (gameLevel != trueLevel)
            {
                s_ownStars = true;
                try { c.SetLevel(trueLevel); }
                finally { s_ownStars = false; }
            }
            NoteConversion(c, reg, gameLevel, old, trueLevel, what);
        }

        private static void NoteConversion(Character c, IsleRegion reg, int gameLevel, int old, int trueLevel, string what)
        {
            // Any tag that starts with "existing" counts as existing. "new", "new (spawner)" and
            // the born-tame note count as new.
            if (what.StartsWith("existing")) s_convOld++;
            else s_convNew++;
            // Only the first 10 conversions of a session are logged in detail.
            if (s_convLogs >= 10) return;
            s_convLogs++;
            RavenIslePlugin.Log.LogInfo("True stars: " + Utils.GetPrefabName(c.gameObject) + " in " + reg + ", level " + gameLevel
                + " -> 1.1.0 level " + old + " -> true level " + trueLevel
                + ", leftover health x" + TrueStars.HealthLeft(old, trueLevel, RavenIslePlugin.HealthFor(reg)).ToString("0.###")
                + ", damage x" + TrueStars.DamageLeft(old, trueLevel, RavenIslePlugin.DamageFor(reg)).ToString("0.###") + " (" + what + ")");
        }

        internal static void TrueStarsTick(float dt)
        {
            // The first call of a session logs the true-star setting once.
            if (!s_trueLogged)
            {
                s_trueLogged = true;
                RavenIslePlugin.Log.LogInfo("True stars on the isle: " + (RavenIslePlugin.TrueStars.Value
                    ? "on (tough creatures get the level their health stands for, up to " + TrueStars.MaxLevel + "; health, damage and drops as before)"
                    : "off (two stars at most, as before)"));
            }
            s_convMinute += dt;
            // Once 60 seconds have built up, any nonzero tally is logged and then zeroed.
            if (s_convMinute < 60f) return;
            s_convMinute = 0f;
            if (s_convNew + s_convOld + s_convBack > 0)
                RavenIslePlugin.Log.LogInfo("True stars (last minute): " + s_convNew + " new and " + s_convOld + " existing creatures given their true level, " + s_convBack + " put back (setting off)");
            s_convNew = s_convOld = s_convBack = 0;
        }

        internal static void ResetTrueStars()
        {
            s_convLogs = 0; s_convNew = s_convOld = s_convBack = 0; s_convMinute = 0f; s_trueLogged = false;
            // Forgets the fresh creature, so a creature from before the reset isn't taken as
            // fresh.
            s_fresh = null;
        }

        // Drops are made at the old level.
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void DropsAtOldLevel(CharacterDrop __instance, out int __state)
        {
            // A __state of 0 means nothing was changed. Otherwise it holds the true level to put
            // back. Priority.First makes this prefix run before others, and the finalizer runs
            // last.
            __state = 0;
            Character c = R_dropChar(__instance);
            if (c == null) return;
            int old = StoredOld(c);
            // Nothing to do without a stored former level, or when the level already matches it.
            if (old <= 0 || old == R_level(c)) return;
            __state = R_level(c);
            // Example: a creature with a stored former level of 2 and a true level of 5 has its
            // field set to 2 while the drop list is made. DropsBack sets it back to 5.
            R_level(c) = old;
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static Exception DropsBack(CharacterDrop __instance, int __state, Exception __exception)
        {
            // As a finalizer, this restores the level even when GenerateDropList throws.
            if (__state > 0)
            {
                Character c = R_dropChar(__instance);
                if (c != null) R_level(c) = __state;
            }
            return __exception;
        }

        // Levels beyond the creature's setups look like its highest one.
        [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
        [HarmonyPrefix]
        private static void HighestLook(LevelEffects __instance, ref int level)
        {
            // Acts only on levels above 3, with true stars on and level setups present.
            if (level <= 3 || !RavenIslePlugin.TrueStars.Value || __instance.m_levelSetups == null) return;
            // Example: 2 setups make the highest look level 3, so a level 6 creature on the isle
            // looks like level 3. With no setups, highest is 1 and nothing changes.
            int highest = __instance.m_levelSetups.Count + 1;
            if (highest < 2 || level <= highest || !Realm.In(__instance.transform.position)) return;
            level = highest;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void StarsOnSpawn(Character __instance, ZNetView ___m_nview)
        {
            try
            {
                // Runs only on the owner, and not while the Warden is being spawned. Any error is
                // logged at debug level.
                if (Warden.s_spawning || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
                if (__instance.IsPlayer() || Warden.Is(__instance)) return;
                ZDO zdo = ___m_nview.GetZDO();
                bool trueStars = RavenIslePlugin.TrueStars.Value;
                // A creature seen before and never converted is converted now, taking its current
                // level as its former level. With the setting off, a converted creature gets its
                // former level back and the key is cleared.
                if (zdo.GetBool(StarsDone, false))
                {
                    // Seen before: convert it now, or put it back when the setting is off.
                    int old = zdo.GetInt(OldLevelHash, 0);
                    if (trueStars && old == 0 && Tough(__instance, out IsleRegion was))
                        Convert(__instance, zdo, __instance.GetLevel(), was, "existing");
                    else if (!trueStars && old > 0)
                    {
                        zdo.Set(OldLevelHash, 0, false);
                        s_convBack++;
                        s_ownStars = true;
                        try { __instance.SetLevel(old); }
                        finally { s_ownStars = false; }
                    }
                    return;
                }
                // Only tough creatures are marked, so others take this path on every Awake.
                if (!Tough(__instance, out IsleRegion reg)) return;
                zdo.Set(StarsDone, true);
                int level = __instance.GetLevel();
                int extra = RavenIslePlugin.StarsFor(reg);
                if (trueStars)
                {
                    // Marked fresh after conversion, so a spawner's SetLevel in this same frame
                    // converts again from its own level.
                    Convert(__instance, zdo, TrueStars.OldLevel(level, extra), reg, "new");
                    s_fresh = __instance;
                    s_freshFrame = Time.frameCount;
                    return;
                }
                // With true stars off, extra stars are added up to 3, as in ExtraStars.
                if (extra <= 0 || level >= 3) return;
                s_ownStars = true;
                try { __instance.SetLevel(Mathf.Min(level + extra, 3)); }
                finally { s_ownStars = false; }
            }
            catch (Exception e) { RavenIslePlugin.Log.LogDebug("Raven Isle stars: " + e.Message); }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void AddHuntFix(Character __instance)
        {
            // HuntFix goes only on non-player characters on the isle whose prefab it wants.
            if (__instance.IsPlayer() || !Realm.In(__instance.transform.position)) return;
            if (HuntFix.Wants(Utils.GetPrefabName(__instance.gameObject)))
                __instance.gameObject.AddComponent<HuntFix>();
        }

        /// <summary>
        /// A converted creature has its base health scaled by HealthLeft for its former and current
        /// level. An unconverted tough creature gets the region's plain health factor. The Warden
        /// and players are left alone.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
        [HarmonyPostfix]
        private static void MoreHealth(Character __instance, ref float __result)
        {
            if (__instance.IsPlayer() || Warden.Is(__instance)) return;
            int old = StoredOld(__instance);
            if (old > 0)
            {
                IsleRegion at = ToughRegionAt(__instance);
                __result *= TrueStars.HealthLeft(old, __instance.GetLevel(), at == IsleRegion.Sea ? 1f : RavenIslePlugin.HealthFor(at));
                return;
            }
            if (!Tough(__instance, out IsleRegion reg)) return;
            __result *= RavenIslePlugin.HealthFor(reg);
        }

        /// <summary>
        /// Converted creatures use DamageLeft, with a factor of 1 outside tough regions. On the
        /// isle the Warden gets WardenDamage and unconverted tough creatures get the region's
        /// damage factor.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
        [HarmonyPostfix]
        private static void HarderHits(Humanoid ___m_character, ref float __result)
        {
            if (___m_character == null || ___m_character.IsPlayer()) return;
            int old = StoredOld(___m_character);
            if (old > 0 && !Warden.Is(___m_character))
            {
                IsleRegion at = ToughRegionAt(___m_character);
                __result *= TrueStars.DamageLeft(old, ___m_character.GetLevel(), at == IsleRegion.Sea ? 1f : RavenIslePlugin.DamageFor(at));
                return;
            }
            // Only the Warden and unconverted tough creatures remain past this check, and both
            // must be on the isle.
            if (!Realm.In(___m_character.transform.position)) return;
            if (Warden.Is(___m_character))
            {
                __result *= RavenIslePlugin.WardenDamage.Value;
                return;
            }
            if (!Tough(___m_character, out IsleRegion reg)) return;
            __result *= RavenIslePlugin.DamageFor(reg);
        }

        #endregion

        // Locked doors on the isle open once their region's gate is open.
        [HarmonyPatch(typeof(Door), "HaveKey")]
        [HarmonyPostfix]
        private static void IsleDoorKey(Door __instance, ref bool __result)
        {
            // Acts only when the game says no, the door needs a key and the door isn't an
            // IsleGate. Locked doors in other isle regions open at once.
            if (__result || __instance.m_keyItem == null || __instance.GetComponent<IsleGate>() != null) return;
            Vector3 pos = __instance.transform.position;
            if (!Realm.In(pos)) return;
            switch (Realm.RegionAt(pos))
            {
                case IsleRegion.Ashfields: __result = IsleState.EmberOpen; break;
                case IsleRegion.Frostpeak:
                case IsleRegion.Summit: __result = IsleState.FrostOpen; break;
                default: __result = true; break;
            }
        }

        // Isle chests get their loot once the game has added its default items.
        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPrefix]
        private static void ChestAwakePre(Container __instance, out bool __state)
        {
            // Records, before Awake runs, whether default items were still missing. The postfix
            // then fills the chest only when Awake may have just added them.
            ZNetView nview = __instance.GetComponent<ZNetView>();
            __state = nview != null && nview.GetZDO() != null && !nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false);
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void ChestAwake(Container __instance, bool __state, ZNetView ___m_nview, Inventory ___m_inventory)
        {
            if (__state) TryFill(__instance, ___m_nview, ___m_inventory);
        }

        [HarmonyPatch(typeof(Container), "Load")]
        [HarmonyPostfix]
        private static void ChestLoad(Container __instance, bool __result, ZNetView ___m_nview, Inventory ___m_inventory)
        {
            // Tries again whenever Load succeeds. TryFill itself guarantees the fill happens once.
            if (__result) TryFill(__instance, ___m_nview, ___m_inventory);
        }

        [HarmonyPatch(typeof(Container), "CheckForChanges")]
        [HarmonyPostfix]
        private static void ChestCheck(Container __instance, ZNetView ___m_nview, Inventory ___m_inventory, bool ___m_inUse, uint ___m_lastRevision)
        {
            // Checks only on the owner, while the chest isn't in use.
            if (___m_inUse || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            ZDO zdo = ___m_nview.GetZDO();
            // Goes on only when the inventory matches the ZDO's current revision and the chest has
            // a loot table.
            if (___m_lastRevision != zdo.DataRevision || zdo.GetString("sylero_ri_loot", "").Length == 0) return;
            TryFill(__instance, ___m_nview, ___m_inventory);
        }

        private static void TryFill(Container c, ZNetView nview, Inventory inv)
        {
            try
            {
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || inv == null) return;
                ZDO zdo = nview.GetZDO();
                string table = zdo.GetString("sylero_ri_loot", "");
                // Needs a loot table, no earlier fill, and the game's default items already in.
                if (table.Length == 0 || zdo.GetBool(LootDone, false) || !zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) return;
                // Marked before filling, so a chest whose fill throws stays marked and isn't
                // filled again.
                zdo.Set(LootDone, true);
                Loot.Fill(inv, table, c.transform.position);
            }
            catch (Exception e) { RavenIslePlugin.Log.LogWarning("Raven Isle chest loot failed: " + e.Message); }
        }

        // Opening a ravens' hoard counts it, once.
        [HarmonyPatch(typeof(Container), "Interact")]
        [HarmonyPostfix]
        private static void HoardOpened(Container __instance, Humanoid character, bool __result)
        {
            // Counts only a successful opening by the local player.
            if (!__result || character != Player.m_localPlayer) return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            string hoard = nview != null && nview.GetZDO() != null ? nview.GetZDO().GetString("sylero_ri_hoard", "") : "";
            if (hoard.Length == 0 || IsleState.Has("hoard_" + hoard)) return;
            // The count is taken before this hoard is recorded, so the first hoard found reads 1
            // out of the total.
            int count = IsleState.HoardsFound() + 1;
            IsleState.Set("hoard_" + hoard);
            string msg = "A ravens' hoard! (" + count + "/" + IsleState.HoardIds.Length + ")";
            // When Share returns false, the message is announced through Quests.
            if (!IsleShare.Share("hoard_" + hoard, msg)) Quests.Announce(msg);
            RavenIslePlugin.Log.LogInfo("Hoard " + hoard + " opened: counted " + count + "/" + IsleState.HoardIds.Length
                + " (host: " + (ZNet.instance != null && ZNet.instance.IsServer())
                + ", key already in: " + IsleState.Has("hoard_" + hoard) + ")");
        }
    }
}
