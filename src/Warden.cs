/*
 * Defines the Barrow Warden boss, built from a draugr prefab through Jotunn's CreatureManager with
 * fixed drops, boss flags and a health split by level. Spawn places a copy on the ground facing
 * the altar. On the server, ServerTick counts the copies across the world and stores the count in
 * IsleState, which Alive falls back on when no copy is loaded nearby. Each copy carries a
 * WardenAdds component: every second it reads the shared wave counter, applies a distance leash
 * and, on the owner, raises draugr waves at health thresholds. It also adds up damage for a log
 * line when it is destroyed. HuntFix clears a saved hunt-player flag on the owner's copy and then
 * removes itself.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RavenIsle
{
    /// <summary>
    /// Shared static state for registering, counting and spawning the Warden. The prefab, the
    /// counter's iteration progress and the spawning flag all live here.
    /// </summary>
    public static class Warden
    {
        public const string PrefabName = "RI_BarrowWarden";

        /// <summary>
        /// Set only around SetLevel and the Instantiate of wave draugr, and cleared in a finally
        /// block even if those throw. It is internal, so other code can read it during that window.
        /// </summary>
        internal static bool s_spawning;
        private static GameObject s_prefab;
        /// <summary>
        /// These keep the world count's progress between ServerTick calls: s_found gathers ZDOs and
        /// s_index remembers where the iteration stopped.
        /// </summary>
        private static readonly System.Collections.Generic.List<ZDO> s_found = new System.Collections.Generic.List<ZDO>();
        private static int s_index;
        private static float s_next;

        // Builds the Warden from an elite draugr (or a plain one if that's missing).
        public static void Register()
        {
            // Falls back to the plain draugr when the elite prefab cannot be found.
            string from = CreatureManager.Instance.GetCreaturePrefab("Draugr_Elite") != null ? "Draugr_Elite" : "Draugr";
            var config = new CreatureConfig { Faction = Character.Faction.Undead };
            config.AddDropConfig(new DropConfig
            {
                Item = "RI_TrophyWarden", MinAmount = 1, MaxAmount = 1, Chance = 100f, LevelMultiplier = false
            });
            config.AddDropConfig(new DropConfig
            {
                Item = "Coins", MinAmount = 300, MaxAmount = 500, Chance = 100f, LevelMultiplier = false
            });
            var creature = new CustomCreature(PrefabName, from, config);
            GameObject prefab = creature.Prefab;
            // Without a prefab, the creature is neither tuned nor added to the CreatureManager.
            if (prefab == null)
            {
                RavenIslePlugin.Log.LogError("Could not build the Barrow Warden from " + from);
                return;
            }

            Character ch = prefab.GetComponent<Character>();
            ch.m_name = "The Barrow Warden";
            ch.m_boss = true;
            ch.m_dontHideBossHud = false;
            // Defeating him sets this global key.
            ch.m_defeatSetGlobalKey = "sylero_ri_warden_slain";
            s_prefab = prefab;
            // Must run after s_prefab is set, because ApplyHealth does nothing while it is null.
            ApplyHealth();
            // Makes him 1.7 times larger in every axis.
            prefab.transform.localScale = Vector3.one * 1.7f;

            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Sees and hears out to 60 m, gives up a chase beyond 80 m and does not hunt
                // players from afar. WardenAdds.Leash switches back to the same 60 m ranges when
                // it releases the leash.
                ai.m_viewRange = 60f;
                ai.m_hearRange = 60f;
                ai.m_enableHuntPlayer = false;
                ai.m_maxChaseDistance = 80f;
            }
            // Besides running the fight, this component is the marker that Is looks for to tell
            // the Warden from other characters.
            prefab.AddComponent<WardenAdds>();
            CreatureManager.Instance.AddCreature(creature);
        }

        /// <summary>
        /// Identifies the Warden by its WardenAdds component, not by name, so a null or unrelated
        /// character gives false.
        /// </summary>
        public static bool Is(Character c)
            => c != null && c.GetComponent<WardenAdds>() != null;

        // His level, from the configured stars: one to three.
        public static int Level => Mathf.Clamp(RavenIslePlugin.WardenStars.Value + 1, 1, 3);

        // The configured health is his total; the prefab's base health is that divided
        // by his level.
        public static void ApplyHealth()
        {
            // Base health is the configured total divided by the level. For example, 6000 at level
            // 3 gives 2000 on the prefab. Stars of 0 give level 1, and 5 stars are clamped to
            // level 3.
            if (s_prefab == null) return;
            Character ch = s_prefab.GetComponent<Character>();
            if (ch != null)
                ch.m_health = RavenIslePlugin.WardenHealth.Value / Level;
        }

        // Whether he's up: loaded here near the given point, or counted by the server.
        public static bool Alive(Vector3 near)
        {
            // First checks the locally loaded characters: a living Warden within 150 m of near,
            // measured on the ground plane, counts.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead() && Is(c) && Realm.Distance2D(c.transform.position, near) < 150f)
                    return true;
            }
            // Then falls back to the server's shared count. A missing or unparsable value counts
            // as not alive.
            if (int.TryParse(IsleState.Value("warden_up"), out int count))
                return count > 0;
            return false;
        }

        // Counts his copies in the world every few seconds and shares the number.
        public static void ServerTick()
        {
            if (ZDOMan.instance == null || Time.time < s_next) return;
            // The iterative call returns false until it has gone through every ZDO, so a large
            // world is counted over several ticks, with s_index carrying the position.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, s_found, ref s_index)) return;

            // Once complete, the list is cleared and the index reset for the next pass. The
            // three-second wait starts only after a full pass.
            int count = s_found.Count;
            s_found.Clear();
            s_index = 0;
            s_next = Time.time + 3f;
            string value = count.ToString();
            // Writes only when the count changes, so an unchanged count does not set the shared
            // value again.
            if (IsleState.Value("warden_up") != value)
                IsleState.SetValue("warden_up", value);
        }

        /// <summary>
        /// Drops a half-finished count so that a new session starts counting from the beginning
        /// straight away.
        /// </summary>
        public static void ResetSession()
        {
            s_found.Clear();
            s_index = 0;
            s_next = 0f;
        }

        public static void Spawn(Vector3 pos)
        {
            // Looks the prefab up in ZNetScene, where the CreatureManager has placed it, so it
            // works only once a scene is loaded.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                RavenIslePlugin.Log.LogError("Barrow Warden prefab missing");
                return;
            }

            Effects.Spawn("vfx_spawn_large", pos);
            Effects.Spawn("sfx_spawn", pos);

            // When the ground height is known, he is placed 0.05 m above it instead of at the
            // planned height. A gap of more than 0.05 m is logged.
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(pos, out float ground))
            {
                if (Mathf.Abs(ground - pos.y) > 0.05f)
                    RavenIslePlugin.Log.LogInfo("Barrow Warden: rises on the ground at height " + ground.ToString("0.0")
                        + " (the isle's plan said " + pos.y.ToString("0.0") + ")");
                pos.y = ground + 0.05f;
            }

            // Keeps only the yaw of the direction to the altar, so he stands upright even when the
            // altar is higher or lower than he is.
            Quaternion look = Quaternion.LookRotation(IsleBuilder.AltarPoint() - pos);
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, look.eulerAngles.y, 0f));
            Character ch = go.GetComponent<Character>();
            if (ch != null)
            {
                // The level is set after Instantiate, and the max health shown in the log comes
                // from the character after this call.
                s_spawning = true;
                try { ch.SetLevel(Level); }
                finally { s_spawning = false; }
            }
            // Alerts the new Warden's AI, when it has one, straight after it is spawned.
            go.GetComponent<BaseAI>()?.Alert();

            RavenIslePlugin.Log.LogInfo("Barrow Warden risen at " + pos.ToString() + " (level " + Level + ", health "
                + (ch != null ? ch.GetMaxHealth().ToString("0") : "?") + ")");
        }
    }

    // Clears the hunt-player flag an older version set on the isle's dead.
    public class HuntFix : MonoBehaviour
    {
        /// <summary>
        /// True for the Warden's prefab name and for two draugr prefab names.
        /// </summary>
        public static bool Wants(string prefab)
            => prefab == Warden.PrefabName || prefab == "Draugr_Elite" || prefab == "Draugr_Ranged";

        private void Start()
        {
            // The first check comes after 1 s, then one every 2 s, until the component destroys
            // itself.
            InvokeRepeating(nameof(Check), 1f, 2f);
        }

        private void Check()
        {
            ZNetView nv = GetComponent<ZNetView>();
            MonsterAI ai = GetComponent<MonsterAI>();
            // Without a valid network view or a MonsterAI there is nothing to correct, so the
            // component removes itself.
            if (nv == null || !nv.IsValid() || ai == null)
            {
                Destroy(this);
                return;
            }
            if (!nv.IsOwner())
                return; // the owner's copy is the one that gets saved, and is corrected

            // Event creatures keep their hunt flag. Any other copy owned here has the flag cleared
            // once, and the component is removed whether or not a change was needed.
            if (nv.GetZDO().GetBool(ZDOVars.s_huntPlayer, false) && !ai.IsEventCreature())
            {
                ai.SetHuntPlayer(false);
                RavenIslePlugin.Log.LogInfo(Utils.GetPrefabName(gameObject) + " at " + transform.position.ToString("0")
                    + ": stopped hunting players across the isle (set by an older version)");
            }
            Destroy(this);
        }
    }

    public class WardenAdds : MonoBehaviour
    {
        /// <summary>
        /// The key for the wave counter stored in the Warden's ZDO, which every client reads and
        /// only the owner writes.
        /// </summary>
        private static readonly int s_waves = StringExtensionMethods.GetStableHashCode("sylero_ri_waves");

        private Character m_ch;
        private ZNetView m_nview;
        private bool m_fell;
        internal void Fell() => m_fell = true;
        /// <summary>
        /// Starts at -1 so the first Check only records the current count. Waves that ran before
        /// this copy loaded do not set off the shout.
        /// </summary>
        private int m_seenWaves = -1;

        // Who hurt him, summed over the whole fight and logged when he goes.
        private float m_fromPlayers, m_fromTamed, m_fromOther;
        /// <summary>
        /// Sorts damage by source: "player", "tamed", and everything else under other.
        /// </summary>
        internal void Took(string from, float amount)
        {
            if (from == "player") m_fromPlayers += amount;
            else if (from == "tamed") m_fromTamed += amount;
            else m_fromOther += amount;
        }

        // Damage that was dropped, and in how many hits.
        private float m_dropped;
        private int m_droppedHits;
        /// <summary>
        /// Adds up both the total damage dropped and the number of hits it came from.
        /// </summary>
        internal void Dropped(float amount) { m_dropped += amount; m_droppedHits++; }

        // What this player cost themself.
        private int m_playerHits, m_playerDeaths;
        internal void PlayerHit() => m_playerHits++;
        internal void PlayerDied() => m_playerDeaths++;

        // What set the fire under the player most recently, kept for thirty seconds.
        private string m_dotFrom;
        private float m_dotUntil;
        /// <summary>
        /// For example, a call at Time.time 100 makes DotSource return the source until 130 and
        /// null afterwards.
        /// </summary>
        internal void DotFrom(string from) { m_dotFrom = from; m_dotUntil = Time.time + 30f; }
        internal string DotSource() => Time.time < m_dotUntil ? m_dotFrom : null;

        /// <summary>
        /// Registers with WardenFight on creation and removes itself in OnDestroy. Check runs every
        /// second, starting after 2 s.
        /// </summary>
        private void Awake()
        {
            m_ch = GetComponent<Character>();
            m_nview = GetComponent<ZNetView>();
            m_ai = GetComponent<MonsterAI>();
            WardenFight.Add(m_ch);
            InvokeRepeating(nameof(Check), 2f, 1f);
        }

        private static AccessTools.FieldRef<BaseAI, Vector3> s_spawnPoint;
        // What he's targeting, cleared when the leash pulls him home.
        private static AccessTools.FieldRef<MonsterAI, Character> s_target;
        private static AccessTools.FieldRef<MonsterAI, StaticTarget> s_targetStatic;

        // Distance from where he rose at which he turns back, and where he stops again.
        private const float LeashRange = 90;
        private const float LeashHome = 30;
        private bool m_leashed;
        private MonsterAI m_ai;

        private void Leash()
        {
            if (m_ai == null) return;
            // Only the owner decides; other copies just undo their own leash.
            if (!m_nview.IsOwner())
            {
                if (m_leashed)
                {
                    m_leashed = false;
                    m_ai.m_viewRange = 60;
                    m_ai.m_hearRange = 60;
                }
                return;
            }
            try
            {
                // The three private AI fields are looked up by name once and shared by every
                // Warden. If a lookup fails, the catch below turns the leash off for this copy.
                if (s_spawnPoint == null)
                {
                    s_spawnPoint = AccessTools.FieldRefAccess<BaseAI, Vector3>("m_spawnPoint");
                    s_target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
                    s_targetStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
                }
                // Uses a gap between the two distances: the leash starts beyond 90 m from the
                // spawn point and releases only under 30 m, so he does not flip back and forth
                // near one edge.
                float d = Realm.Distance2D(transform.position, s_spawnPoint(m_ai));
                if (!m_leashed && d > LeashRange)
                {
                    m_leashed = true;
                    m_ai.m_viewRange = 0; // "hear" reaches through stone and half the isle
                    m_ai.m_hearRange = 0;
                    s_target(m_ai) = null;
                    s_targetStatic(m_ai) = null;
                    RavenIslePlugin.Log.LogInfo("Barrow Warden: " + d.ToString("0") + " m from its barrow, going back");
                }
                else if (m_leashed && d < LeashHome)
                {
                    // Restores the 60 m ranges that Register gave him.
                    m_leashed = false;
                    m_ai.m_viewRange = 60;
                    m_ai.m_hearRange = 60;
                    RavenIslePlugin.Log.LogInfo("Barrow Warden: back at its barrow");
                }
            }
            catch (System.Exception e)
            {
                // Clearing m_ai makes every later Leash call return at once, so the warning is
                // logged only once for this copy.
                m_ai = null;
                RavenIslePlugin.Log.LogWarning("Barrow Warden leash: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            WardenFight.Remove(m_ch);
            // A copy that took no damage, dropped none and saw no player hits or deaths logs
            // nothing.
            if (m_fromPlayers + m_fromTamed + m_fromOther + m_dropped <= 0f
                && m_playerHits == 0 && m_playerDeaths == 0)
                return; // nothing was aimed at him here, and nobody was there for it

            bool fell = m_fell;
            int waves = m_seenWaves;
            string seconds = "";
            // The seconds part is added only when "warden_call" parses as a long and ZNet exists.
            // It is the network time minus that value minus 6.
            if (long.TryParse(IsleState.Value("warden_call"), out long started) && ZNet.instance != null)
                seconds = ", " + (ZNet.instance.GetTimeSeconds() - started - 6).ToString("0") + " s after it rose";
            RavenIslePlugin.Log.LogInfo("Barrow Warden fight: "
                + (fell ? "it fell" : "it's no longer loaded here (left behind or the world closed)") + seconds
                + "; damage taken here: players " + m_fromPlayers.ToString("0")
                + ", tamed creatures " + m_fromTamed.ToString("0")
                + (m_fromOther > 0f ? ", other (filter off) " + m_fromOther.ToString("0") : "")
                + ", dropped " + m_dropped.ToString("0") + " in " + m_droppedHits + " hits"
                + "; waves " + (waves < 0 ? "?" : waves.ToString())
                + "; this player was hit " + m_playerHits + " times and died " + m_playerDeaths + " times");
        }

        private void Check()
        {
            if (m_ch == null || m_nview == null || !m_nview.IsValid() || m_ch.IsDead()) return;
            // Every copy reads the shared counter and shouts once each time it rises, so players
            // near a copy owned elsewhere also see the shout.
            int waves = m_nview.GetZDO().GetInt(s_waves, 0);
            if (m_seenWaves >= 0 && waves > m_seenWaves)
                Chat.instance?.SetNpcText(gameObject, Vector3.up * 4f, 40f, 5f, "", "Rise, my dead!", true);
            m_seenWaves = waves;

            Leash();
            // Only the owner raises waves, and only when the WardenAdds option is on.
            if (!m_nview.IsOwner()) return;
            if (!RavenIslePlugin.WardenAdds.Value) return;

            float frac = m_ch.GetHealthPercentage();
            // Only one wave can start per check. If health drops from full to 20% within a second,
            // wave 1 starts on this check and wave 2 on the next one, since the counter is 1 by
            // then and 0.2 < 0.34.
            if (waves == 0 && frac < 0.67f)
            {
                // The counter is written before spawning, so the next check, or a new owner,
                // cannot start the same wave again.
                m_nview.GetZDO().Set(s_waves, 1);
                Wave(1, new[] { "Draugr_Elite", "Draugr_Ranged", "Draugr_Elite" });
            }
            else if (waves == 1 && frac < 0.34f)
            {
                m_nview.GetZDO().Set(s_waves, 2);
                Wave(2, new[] { "Draugr_Elite", "Draugr_Elite", "Draugr_Ranged", "Draugr_Ranged" });
            }
        }

        private void Wave(int wave, string[] names)
        {
            int risen = 0;
            for (int i = 0; i < names.Length; i++)
            {
                var prefab = ZNetScene.instance.GetPrefab(names[i]);
                if (prefab == null) continue;
                // Spreads the draugr evenly around a 9 m circle: three names sit at 0°, 120° and
                // 240°. A missing prefab still keeps its place on the circle.
                float a = (float)i / names.Length * Mathf.PI * 2f;
                Vector3 at = transform.position + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * 9f;
                // Raises each draugr to 0.5 m above the ground when the ground height is known,
                // and keeps the Warden's own height otherwise.
                if (ZoneSystem.instance.GetGroundHeight(at, out float h)) at.y = h + 0.5f;
                Effects.Spawn("vfx_spawn", at);
                GameObject m;
                Warden.s_spawning = true;
                try { m = Instantiate(prefab, at, Quaternion.identity); }
                finally { Warden.s_spawning = false; }
                // Marks each risen draugr's ZDO with IsleHooks.StarsDone.
                m.GetComponent<ZNetView>()?.GetZDO()?.Set(IsleHooks.StarsDone, true);
                m.GetComponent<BaseAI>()?.Alert();
                risen++;
            }
            RavenIslePlugin.Log.LogInfo("Barrow Warden: wave " + wave + ", " + risen + " dead risen");
        }
    }
}
