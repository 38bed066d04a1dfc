/*
 * Registers the isle's rewards with Jotunn's managers and runs them during play: a guardian power
 * status effect, an item cloned from the first trinket found together with the effect it grants at
 * full adrenaline, and a cloned brazier piece that is kept out of the build menu until a setting
 * is on and the Warden is slain. The power does two things. A Harmony prefix on
 * Character.SetHealth turns one killing blow into 1 health, and the owner writes an end time to
 * the player's ZDO, which PlayerRavens reads on each client to show circling crows. A Player.Awake
 * postfix adds PlayerRavens to players, and it also perches a raven on the shoulder of anyone
 * wearing a given cloak. The offering helpers parse a config string into item counts, then check
 * those counts against a player's inventory and take them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RavenIsle
{
    /// <summary>
    /// The isle's rewards: the power of the watchful ravens, the ravenstone and the ravens' fire.
    /// </summary>
    public static class Rewards
    {
        /// <summary>
        /// This is both the status effect's object name and the guardian power name stored on the
        /// player. HasPower compares against it and PowerHash is derived from it, so renaming it
        /// changes all three together.
        /// </summary>
        public const string PowerName = "GP_RavenIsle_Watch";
        public const string WingsName = "SE_RavenIsle_Wings";
        public const string Ravenstone = "RI_Ravenstone";
        public const string RavensFire = "sylero_ri_ravensfire";
        /// <summary>
        /// The range is in metres. The tooltip formats it with "0", giving "60", and SE_HrafnWatch
        /// uses it as the distance cutoff when it scans for enemies.
        /// </summary>
        public const float MarkRange = 60f;

        /// <summary>
        /// Holds the Piece of the registered clone so UpdateFirePiece and ResetSession can toggle
        /// it later. It stays null when the blue brazier is missing, and then both of those methods
        /// do nothing.
        /// </summary>
        private static Piece s_firePiece;

        /// <summary>
        /// The hash is recomputed from the name on each access. It is the key LastBreath uses to
        /// find the active effect on the player's SEMan.
        /// </summary>
        public static int PowerHash => PowerName.GetStableHashCode();

        /// <summary>
        /// Each registration has its own try block, so an exception in one is logged and the other
        /// two still register.
        /// </summary>
        public static void Register()
        {
            try { RegisterPower(); }
            catch (Exception e) { RavenIslePlugin.Log.LogError("Hrafn's watch: " + e); }
            try { RegisterRavenstone(); }
            catch (Exception e) { RavenIslePlugin.Log.LogError("Ravenstone: " + e); }
            try { RegisterFire(); }
            catch (Exception e) { RavenIslePlugin.Log.LogError("Ravens' fire: " + e); }
        }

        /// <summary>Feathers and a raven's call where the character is.</summary>
        public static void RavenFx(Character c)
        {
            if (c == null) return;
            // The feathers appear 1.2 m above the character's origin, and the call plays at the
            // origin itself.
            Effects.LocalFx("vfx_raven_feathers", c.transform.position + Vector3.up * 1.2f);
            Effects.LocalFx("sfx_raven_kaw", c.transform.position);
        }

        /// <summary>The inventory icon of an item prefab, if it has one.</summary>
        private static Sprite Icon(string item)
        {
            var prefab = PrefabManager.Instance.GetPrefab(item);
            // This yields null when the prefab is missing or has no ItemDrop.
            var icons = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons : null;
            // Only the first icon is used. An empty or missing array gives null, which callers
            // assign as is unless they supply a fallback.
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        private static void RegisterPower()
        {
            // The effect is created with CreateInstance and named PowerName, so its hash equals
            // PowerHash.
            var se = ScriptableObject.CreateInstance<SE_HrafnWatch>();
            se.name = PowerName;
            se.m_name = "Hrafn's watch";
            se.m_tooltip = "Ravens circle over you and mark every enemy within "
                + MarkRange.ToString("0") + " m on your map.\nThe first blow that would kill you leaves you at 1 health instead.";
            se.m_icon = Icon("Feathers");
            // The effect lasts 300 s (5 minutes), and the cooldown is 1200 s (20 minutes).
            se.m_ttl = 300f;
            se.m_cooldown = 1200f;
            se.m_startMessageType = MessageHud.MessageType.TopLeft;
            se.m_startMessage = "The ravens watch over you";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        private static void RegisterRavenstone()
        {
            // the trinket it is made from
            string source = null;
            // Candidates are tried in this order, and the first one that exists becomes both the
            // clone source and the wings' icon. For example, if TrinketBlackStamina is absent but
            // TrinketBlackDamageHealth exists, the latter is used.
            foreach (var candidate in new[] { "TrinketBlackStamina", "TrinketBlackDamageHealth", "TrinketIronStamina" })
                if (PrefabManager.Instance.GetPrefab(candidate) != null) { source = candidate; break; }
            if (source == null)
            {
                RavenIslePlugin.Log.LogWarning("No trinket in the game to make the Ravenstone from");
                // This returns before the wings are created, so without a trinket neither the item
                // nor its effect is registered.
                return;
            }

            // wings
            var wings = ScriptableObject.CreateInstance<SE_RavenWings>();
            wings.m_icon = Icon(source);
            wings.name = WingsName;
            wings.m_name = "Raven's wings";
            wings.m_tooltip = "Hrafn's ravens lift you: you heal, catch your breath, move faster and fall like a feather.";
            // The wings last 20 s, give 100 health and 50 stamina at once, and add a speed
            // modifier of 0.15.
            wings.m_ttl = 20f;
            wings.m_healthUpFront = 100f;
            wings.m_staminaUpFront = 50f;
            wings.m_speedModifier = 0.15f;
            // The effect is read from the feather cape's equip effect only when it is an SE_Stats.
            // Otherwise `feather` is null and the defaults below apply.
            var feather = PrefabManager.Instance.GetPrefab("CapeFeather")?.GetComponent<ItemDrop>()
                ?.m_itemData.m_shared.m_equipStatusEffect as SE_Stats;
            // The cape's maximum fall speed is used only when it is positive, and 5 is used
            // otherwise. The fall damage modifier is copied as is when the cape effect exists, and
            // -1 is used otherwise.
            wings.m_maxMaxFallSpeed = feather != null && feather.m_maxMaxFallSpeed > 0 ? feather.m_maxMaxFallSpeed : 5f;
            wings.m_fallDamageModifier = feather != null ? feather.m_fallDamageModifier : -1f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(wings, false));

            // the ravenstone
            var config = new ItemConfig
            {
                Name = "Hrafn's ravenstone",
                Description = "Munin wove Hrafn's three heirlooms into one black stone after the Warden fell. "
                    + "When your adrenaline fills, Hrafn's ravens lift you."
            };
            var item = new CustomItem(Ravenstone, source, config);
            var shared = item.ItemDrop.m_itemData.m_shared;
            // These are the trinket's adrenaline fields: a cap of 80, and the wings as the effect
            // tied to full adrenaline.
            shared.m_maxAdrenaline = 80f;
            shared.m_fullAdrenalineSE = wings;
            shared.m_teleportable = true;
            // The item has a value of 0 and a maximum quality of 1, so there is no level to
            // upgrade to.
            shared.m_value = 0;
            shared.m_maxQuality = 1;
            ItemManager.Instance.AddItem(item);

            FileLog.Info(RavenIslePlugin.Log, "The Ravenstone is made from " + source);
        }

        /// <summary>The blue brazier, kept by the ravens on the ridges: never fuel, and only buildable by those who freed the isle.</summary>
        private static void RegisterFire()
        {
            // This is checked first. When the prefab is missing, the method returns and
            // s_firePiece stays null.
            if (PrefabManager.Instance.GetPrefab("MountainKit_brazier_blue") == null)
            {
                RavenIslePlugin.Log.LogWarning("No blue brazier in the game: no Ravens' fire");
                return;
            }
            var fire = PrefabManager.Instance.CreateClonedPrefab(RavensFire, "MountainKit_brazier_blue");
            // the visuals are raised
            foreach (Transform visual in fire.transform)
                visual.localPosition += new Vector3(0f, 1.06f, 0f);
            // can't be destroyed
            IsleBuilder.Strip<Destructible>(fire);
            IsleBuilder.Strip<DropOnDestroyed>(fire);
            // A Piece is added if the clone has none, so the fields below always have a component
            // to write to.
            var piece = fire.GetComponent<Piece>() ?? fire.AddComponent<Piece>();
            // The icon comes from the floor brazier, then from the feathers item. If neither is
            // found, it is null.
            piece.m_icon = PrefabManager.Instance.GetPrefab("piece_brazierfloor02")?.GetComponent<Piece>()?.m_icon
                ?? Icon("Feathers");
            // The piece can be removed, is not a ground piece, and has both target flags off.
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            // comfort like a fire
            piece.m_comfort = 1;
            piece.m_comfortGroup = Piece.ComfortGroup.Fire;
            piece.m_randomTarget = false;
            piece.m_primaryTarget = false;
            var vanillaFire = PrefabManager.Instance.GetPrefab("piece_brazierfloor02")?.GetComponent<Piece>();
            // The placement effect is copied only when the floor brazier's Piece exists, and is
            // left as cloned otherwise.
            if (vanillaFire != null) piece.m_placeEffect = vanillaFire.m_placeEffect;

            var config = new PieceConfig
            {
                Name = "Ravens' fire",
                Description = "The blue fire the ravens kept on Raven Isle's ridges. It never needs fuel. Built by those who freed the isle.",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Stonecutter,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Feathers", Amount = 5, Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true }
                }
            };
            PieceManager.Instance.AddPiece(new CustomPiece(fire, false, config));
            // The Piece is looked up again on the clone after AddPiece, and that reference is what
            // later toggles work on.
            s_firePiece = fire.GetComponent<Piece>();
            // The current state is applied straight away, so the piece starts hidden unless the
            // setting is on and the Warden is already slain.
            UpdateFirePiece();
            FileLog.Info(RavenIslePlugin.Log, "Ravens' fire is built from MountainKit_brazier_blue");
        }

        /// <summary>
        /// Call this whenever the setting or the Warden state changes. For example, with the
        /// setting on and WardenSlain false, `want` is false; if m_enabled is already false, the
        /// method returns before refreshing anything.
        /// </summary>
        public static void UpdateFirePiece()
        {
            if (s_firePiece == null) return;
            bool want = RavenIslePlugin.RavensFireOn.Value && IsleState.WardenSlain;
            if (s_firePiece.m_enabled == want) return;
            // the build menu lists are built from a prefab's own flag, so refresh afterwards
            s_firePiece.m_enabled = want;
            FileLog.Info(RavenIslePlugin.Log, "Ravens' fire " + (want ? "can now be built" : "is not in the build menu")
                + (want ? "" : " (the Warden hasn't fallen yet, or the setting is off)"));
            var player = Player.m_localPlayer;
            // Without a local player there are no lists to rebuild, but the new flag still holds.
            if (player == null) return;
            try
            {
                // These private Player methods are reached by reflection. `?.` skips a method that
                // is not found, and any exception is logged as a warning without undoing the flag.
                AccessTools.Method(typeof(Player), "UpdateKnownRecipesList")?.Invoke(player, null);
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(player, null);
            }
            catch (Exception e) { RavenIslePlugin.Log.LogWarning("Ravens' fire: refreshing the build menu failed: " + e); }
        }

        /// <summary>New session: the piece starts off the build menu.</summary>
        public static void ResetSession()
        {
            // This clears the flag directly without rebuilding the player's lists. Only a later
            // UpdateFirePiece can enable the piece again.
            if (s_firePiece != null) s_firePiece.m_enabled = false;
        }

        public static bool HasPower(Player p)
        {
            // A null player gives false. Otherwise the result is true only while the guardian
            // power slot holds PowerName.
            return p != null && p.GetGuardianPowerName() == PowerName;
        }

        /// <summary>Gives the player the power at the barrow altar.</summary>
        public static void GivePower(Player p)
        {
            // `p` is dereferenced without a check, so callers must pass a real player. The stat is
            // incremented only when a Game instance exists.
            p.SetGuardianPower(PowerName);
            Game.instance?.IncrementPlayerStat(PlayerStatType.SetGuardianPower, 1);
            p.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("Hrafn's watch is yours. Call on it with [<color=yellow><b>$KEY_GP</b></color>]."));
            Effects.LocalFx("vfx_raven_feathers", p.transform.position + Vector3.up * 1.5f);
            RavenIslePlugin.Log.LogInfo(p.GetPlayerName() + " took the forsaken power Hrafn's watch at the barrow altar");
        }

        /// <summary>The power's whole purpose: one killing blow leaves the caller at 1 health.</summary>
        [HarmonyPatch(typeof(Character), "SetHealth")]
        [HarmonyPrefix]
        private static void LastBreath(Character __instance, ref float health)
        {
            // The prefix goes on only when the new health is 0 or less, the character is the local
            // player, and it is not already dead. For example, a player at 20 health hit for 35
            // arrives here with -15.
            if (health > 0f || __instance != Player.m_localPlayer || __instance.IsDead()) return;
            try
            {
                var se = __instance.GetSEMan().GetStatusEffect(PowerHash) as SE_HrafnWatch;
                // The rescue needs the watch effect to be active, and it works once per
                // activation. m_breathUsed is reset in Setup and ResetTime.
                if (se == null || se.m_breathUsed) return;
                se.m_breathUsed = true;
                // `health` is passed by ref, so SetHealth stores 1 instead of the lethal value.
                health = 1f;
                Effects.LocalFx("vfx_raven_feathers", __instance.transform.position + Vector3.up);
                Effects.LocalFx("sfx_raven_kaw", __instance.transform.position);
                __instance.Message(MessageHud.MessageType.Center, "Hrafn's ravens pull you back from death!");
                RavenIslePlugin.Log.LogInfo("Hrafn's watch: a killing blow left " + ((Player)__instance).GetPlayerName()
                    + " at 1 health (once per use of the power)");
            }
            catch (Exception e) { RavenIslePlugin.Log.LogWarning("Hrafn's watch: " + e.Message); }
        }

        /// <summary>Every player gets the ravens component when they load.</summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void AddRavens(Player __instance)
        {
            // This check keeps a single PlayerRavens on each player object.
            if (__instance.GetComponent<PlayerRavens>() == null)
                __instance.gameObject.AddComponent<PlayerRavens>();
        }

        /// <summary>What calling the ravens costs, from the settings: "Item:count,Item:count".</summary>
        public static List<KeyValuePair<string, int>> Offering()
        {
            var list = new List<KeyValuePair<string, int>>();
            // A null setting becomes "", which splits into one empty part that is then skipped.
            foreach (var part in (RavenIslePlugin.RematchOffering.Value ?? "").Split(','))
            {
                var bits = part.Split(':');
                // Worked example: in "TrophyDraugrElite:5,Bad,Coins:0,Nope:3", "Bad" fails this
                // test, "Coins:0" fails the amount test, and "Nope" is dropped below if no prefab
                // exists. That leaves one entry, with 5 as its count.
                if (bits.Length != 2) continue;
                if (!int.TryParse(bits[1].Trim(), out int amount) || amount <= 0) continue;
                if (IsleItems.Prefab(bits[0].Trim()) == null) continue; // an unknown item is never taken
                // Repeated items are added as separate entries, not summed.
                list.Add(new KeyValuePair<string, int>(bits[0].Trim(), amount));
            }
            // When no entry survives parsing, the fallback is five TrophyDraugrElite, so the list
            // is never empty.
            if (list.Count == 0) list.Add(new KeyValuePair<string, int>("TrophyDraugrElite", 5));
            return list;
        }

        public static string OfferingText()
        {
            var parts = new List<string>();
            foreach (var item in Offering())
                parts.Add(item.Value + " " + Localization.instance.Localize(
                    IsleItems.Prefab(item.Key).GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            return string.Join(", ", parts);
        }

        public static bool HasOffering(Player p)
        {
            // Each entry is checked against the inventory count on its own, and the first
            // shortfall returns false.
            foreach (var item in Offering())
                if (IsleItems.Count(p, item.Key) < item.Value) return false;
            return true;
        }

        public static void TakeOffering(Player p)
        {
            // The offering is parsed again from the setting on each call, so a setting changed
            // between HasOffering and TakeOffering changes what is taken.
            foreach (var item in Offering()) IsleItems.Remove(p, item.Key, item.Value);
        }
    }

    /// <summary>
    /// Hrafn's watch: ravens circle over the caller, mark every enemy within sixty
    /// metres on the map, and the first blow that would kill them leaves them at 1 health.
    /// </summary>
    public class SE_HrafnWatch : SE_Stats
    {
        /// <summary>
        /// When the current watch ends, in ZNet time (0 = not on). Kept on the player's
        /// ZDO so every machine can see it.
        /// </summary>
        public static readonly int s_watchUntil = "sylero_ri_watch_until".GetStableHashCode();

        /// <summary>
        /// LastBreath sets this when it spends the rescue.
        /// </summary>
        public bool m_breathUsed;
        /// <summary>
        /// Holds the map pins added by the last scan. They are removed before each new scan and on
        /// Stop.
        /// </summary>
        private List<Minimap.PinData> m_pins;
        /// <summary>
        /// These are Time.time deadlines: enemies are scanned every 1 s, and the ZDO end time is
        /// rewritten every 10 s.
        /// </summary>
        private float m_nextScan, m_nextFlag;

        public override void Setup(Character character)
        {
            base.Setup(character);
            Rewards.RavenFx(character);
            m_pins = new List<Minimap.PinData>();
            m_breathUsed = false;
            // This writes the remaining seconds, m_ttl minus m_time, as an end time that other
            // clients read in PlayerRavens.UpdateCirclers.
            Flag(m_ttl - m_time);
            if (character == Player.m_localPlayer)
                RavenIslePlugin.Log.LogInfo("Hrafn's watch on for " + m_ttl.ToString("0") + " s");
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only the local player's instance scans, pins and rewrites the flag. Other clients
            // see the watch only through the ZDO value.
            if (m_character == null || m_character != Player.m_localPlayer) return;
            if (Time.time >= m_nextFlag)
            {
                m_nextFlag = Time.time + 10f;
                // The end time is recomputed from the effect's remaining time, so the stored value
                // keeps tracking the effect while it runs.
                Flag(m_ttl - m_time);
            }
            if (Time.time < m_nextScan) return;
            m_nextScan = Time.time + 1f;

            // Pins are cleared and re-added on each scan, so markers follow moving enemies in
            // 1-second steps.
            ClearPins();
            if (Minimap.instance == null) return;
            Vector3 me = m_character.transform.position;
            int shown = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                // Players, dead, tamed and non-enemy characters are skipped, as are any beyond
                // MarkRange of the player.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(m_character, c)) continue;
                if (Vector3.Distance(c.transform.position, me) > Rewards.MarkRange) continue;
                // Each enemy gets an unsaved Icon3 pin with no label at its position.
                m_pins.Add(Minimap.instance.AddPin(c.transform.position, Minimap.PinType.Icon3, "",
                    false, false, 0L, default));
                if (++shown >= 40) break; // a swarm isn't helpful
            }
        }

        public override void ResetTime()
        {
            base.ResetTime();
            // ResetTime runs when the effect is restarted. It also rewrites the flag with the full
            // ttl, e.g. 300 s from now.
            m_breathUsed = false; // using it again starts with a full breath
            Flag(m_ttl);
        }

        public override void Stop()
        {
            // Pins are cleared and the flag is zeroed before base.Stop, while the character
            // reference can still be used.
            ClearPins();
            Flag(0f);
            base.Stop();
        }

        private void ClearPins()
        {
            // m_pins is null if Stop runs before Setup.
            if (m_pins == null) return;
            if (Minimap.instance != null)
                foreach (var pin in m_pins) Minimap.instance.RemovePin(pin);
            m_pins.Clear();
        }

        /// <summary>Writes (or, with seconds = 0, clears) when the watch ends where the ravens can find it.</summary>
        private void Flag(float secondsLeft)
        {
            try
            {
                var nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
                // Only the owner of the player's ZDO writes to it. A missing view or ZNet means no
                // write, with no error.
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null) return;
                // Example: at network time 1000.4 with 299.5 s left, `until` is (long)1299.9,
                // which is 1299. A value of 0 or less stores 0, and the check "> now" reads that
                // as off.
                long until = secondsLeft > 0f ? (long)(ZNet.instance.GetTimeSeconds() + secondsLeft) : 0L;
                nview.GetZDO().Set(s_watchUntil, until);
            }
            catch (Exception e) { RavenIslePlugin.Log.LogDebug("Hrafn's watch flag: " + e.Message); }
        }
    }

    /// <summary>
    /// A raven on the shoulder of whoever wears the cloak, and three circling ravens while the
    /// power of Hrafn's watch is on.
    /// Purely cosmetic; none of it records anything. Everything is clone-and-destroy,
    /// nothing of the game's own visuals is changed.
    /// </summary>
    public class PlayerRavens : MonoBehaviour
    {
        private Player m_player;
        private ZNetView m_nview;
        private VisEquipment m_vis;
        private Transform m_shoulderBone, m_armBone;
        private GameObject m_shoulder;
        private Animator m_shoulderAnim;
        private bool m_shoulderShown;
        private float m_nextCheck, m_nextIdle;
        private readonly List<Transform> m_circlers = new List<Transform>();
        private float m_circleAngle;
        // the shoulder item the raven sits on
        private static readonly int s_cloakHash = "RI_RavenCloak".GetStableHashCode();
        /// <summary>
        /// This is a lazily created accessor to VisEquipment's private shoulder item hash, shared
        /// by all instances.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, int> s_shoulderHash;
        /// <summary>
        /// These log-once flags are static, so each message appears once per run, not once per
        /// player.
        /// </summary>
        private static bool s_loggedShoulder, s_loggedCircle, s_loggedNoCrow;

        private void Start()
        {
            // A dedicated server has nothing to draw, so the component removes itself before
            // anything is cached.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) { Destroy(this); return; }
            m_player = GetComponent<Player>();
            m_nview = GetComponent<ZNetView>();
            m_vis = GetComponent<VisEquipment>();
        }

        /// <summary>
        /// The circling crows are created without a parent, so they must be destroyed here. The
        /// shoulder holder is parented to the player.
        /// </summary>
        private void OnDestroy()
        {
            if (m_shoulder != null) Destroy(m_shoulder);
            foreach (var c in m_circlers)
                if (c != null) Destroy(c.gameObject);
        }

        private bool WearsCloak()
        {
            if (m_vis == null) return false;
            if (s_shoulderHash == null) s_shoulderHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
            // The current shoulder item's hash is compared with the hash of "RI_RavenCloak".
            return s_shoulderHash(m_vis) == s_cloakHash;
        }

        private void LateUpdate()
        {
            try
            {
                // Whether to show the ravens is decided twice a second, while their positions are
                // updated every frame.
                if (Time.time >= m_nextCheck)
                {
                    m_nextCheck = Time.time + 0.5f;
                    bool wants = RavenIslePlugin.ShoulderRaven.Value && WearsCloak()
                        && m_player != null && !m_player.IsDead();
                    // When MakeShoulder fails and leaves m_shoulder null, `wants` stays true and
                    // it is retried at the next check, 0.5 s later.
                    if (wants && m_shoulder == null) MakeShoulder();
                    else if (!wants && m_shoulder != null) DropShoulder();

                    UpdateCirclers();
                }
                if (m_shoulder != null) PlaceShoulder();
                if (m_circlers.Count > 0) PlaceCirclers();
            }
            catch (Exception e)
            {
                RavenIslePlugin.Log.LogWarning("Ravens on a player (turned off for this player until the next load): " + e);
                // This destroys the clones now. The fields are then emptied and the component
                // disabled, so LateUpdate stops running for this player.
                OnDestroy();
                m_shoulder = null;
                m_circlers.Clear();
                enabled = false;
            }
        }

        private void MakeShoulder()
        {
            // A null source means no raven for now, and a later check tries again.
            var source = Keeper.FindRavenVisual();
            if (source == null) return;
            // The bones are looked up once and cached. If either is missing, no holder is created
            // and the lookup repeats at later checks.
            if (m_shoulderBone == null)
            {
                m_shoulderBone = Utils.FindChild(transform, "LeftShoulder");
                m_armBone = Utils.FindChild(transform, "LeftArm");
            }
            if (m_shoulderBone == null || m_armBone == null) return;
            var holder = new GameObject("RavenIsle_ShoulderRaven");
            holder.transform.SetParent(transform, false);
            // The visual is a child of the holder and keeps the source's local offset, rotation
            // and scale. Scaling and placement then act on the holder alone.
            var v = UnityEngine.Object.Instantiate(source, holder.transform);
            v.transform.localPosition = source.transform.localPosition;
            v.transform.localRotation = source.transform.localRotation;
            v.transform.localScale = source.transform.localScale;
            Effects.MakeLocalVisual(v); // never sent by the server
            v.SetActive(true);
            m_shoulderAnim = v.GetComponentInChildren<Animator>();
            // Resetting this flag makes PlaceShoulder play the arrival trigger once the new
            // animator is ready.
            m_shoulderShown = false;
            m_shoulder = holder;
            PlaceShoulder();
            if (!s_loggedShoulder)
            {
                s_loggedShoulder = true;
                RavenIslePlugin.Log.LogInfo("Raven on the shoulder of " + (m_player != null ? m_player.GetPlayerName() : "?")
                    + " (size " + RavenIslePlugin.ShoulderRavenSize.Value + ", height " + RavenIslePlugin.ShoulderRavenHeight.Value + ")");
            }
        }

        private void DropShoulder()
        {
            // The despawn effect plays at the raven's last position before it is destroyed.
            Effects.LocalFx("fx_raven_despawn", m_shoulder.transform.position);
            Destroy(m_shoulder);
            m_shoulder = null;
            m_shoulderAnim = null;
        }

        private void PlaceShoulder()
        {
            if (m_shoulderBone == null || m_armBone == null) return;
            var vis = m_player != null ? m_player.GetVisual() : null;
            // A null visual counts as visible. Each change of visibility resets m_shoulderShown,
            // so the arrival trigger plays again when the raven reappears.
            bool visible = vis == null || vis.activeInHierarchy; // hidden while the player's model is hidden
            if (m_shoulder.activeSelf != visible) { m_shoulder.SetActive(visible); m_shoulderShown = false; }
            if (!visible) return;
            float s = RavenIslePlugin.ShoulderRavenSize.Value;
            // The perch is 60% of the way from the shoulder bone to the arm bone, raised along the
            // player's up axis. Example: shoulder (0,1.5,0), arm (0.5,1.5,0) and height 0.1 give
            // (0.3,1.6,0).
            Vector3 perch = Vector3.Lerp(m_shoulderBone.position, m_armBone.position, 0.6f) + transform.up * RavenIslePlugin.ShoulderRavenHeight.Value;
            // The raven takes the player's root rotation, not the bone's, so it faces the way the
            // player faces.
            m_shoulder.transform.SetPositionAndRotation(perch, transform.rotation);
            m_shoulder.transform.localScale = Vector3.one * s;
            if (m_shoulderAnim == null) return;
            // The trigger waits for an active, initialized animator, and is retried every frame
            // until then.
            if (!m_shoulderShown && m_shoulderAnim.isActiveAndEnabled && m_shoulderAnim.isInitialized)
            {
                m_shoulderShown = true;
                m_shoulderAnim.SetTrigger("teleportin");
                // The first idle change comes 6–12 s after arrival and later ones every 6–14 s.
                // The int overload of Random.Range picks a whole idle value from 0 to 5.
                m_nextIdle = Time.time + UnityEngine.Random.Range(6f, 12f);
            }
            if (m_shoulderShown && Time.time > m_nextIdle)
            {
                m_nextIdle = Time.time + UnityEngine.Random.Range(6f, 14f);
                m_shoulderAnim.SetFloat("idle", UnityEngine.Random.Range(0, 6));
            }
        }

        /// <summary>Hrafn's watch: three ravens circling while the status effect is up, on every machine.</summary>
        private void UpdateCirclers()
        {
            bool want = false;
            // This runs on each client for each player, reading the ZDO that the owning client
            // wrote. Example: with `until` at 1299 and network time at 1200, `want` is true; at
            // 1300 it is false.
            if (m_nview != null && m_nview.IsValid() && ZNet.instance != null && m_player != null && !m_player.IsDead())
                want = m_nview.GetZDO().GetLong(SE_HrafnWatch.s_watchUntil, 0L) > (long)ZNet.instance.GetTimeSeconds();

            if (want && m_circlers.Count == 0)
            {
                // The source is the "crow_anim" child of ZNetScene's Crow prefab.
                var crowPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Crow") : null;
                var source = crowPrefab != null ? crowPrefab.transform.Find("crow_anim") : null;
                if (source == null) // the game's crow couldn't be found: no circlers, rest of the mod untouched
                {
                    if (!s_loggedNoCrow)
                    {
                        s_loggedNoCrow = true;
                        RavenIslePlugin.Log.LogWarning("Hrafn's watch: the game's crow model wasn't found, so no ravens circle");
                    }
                    return;
                }
                // Three root-level holders are made, each with a crow clone scaled by 1.3 and its
                // "flapping" flag set.
                for (int i = 0; i < 3; i++)
                {
                    var holder = new GameObject("RavenIsle_WatchRaven");
                    var v = UnityEngine.Object.Instantiate(source.gameObject, holder.transform);
                    v.transform.localPosition = source.localPosition;
                    v.transform.localRotation = source.localRotation;
                    v.transform.localScale = source.localScale;
                    Effects.MakeLocalVisual(v);
                    v.SetActive(true);
                    holder.transform.localScale = Vector3.one * 1.3f;
                    var anim = v.GetComponentInChildren<Animator>();
                    if (anim != null) anim.SetBool("flapping", true);
                    m_circlers.Add(holder.transform);
                }
                // The crows are placed at once so they do not show for a frame at the holders'
                // default position.
                PlaceCirclers();
                if (!s_loggedCircle)
                {
                    s_loggedCircle = true;
                    RavenIslePlugin.Log.LogInfo("Hrafn's watch: ravens circling over " + m_player.GetPlayerName());
                }
            }
            else if (!want && m_circlers.Count > 0)
            {
                // Each crow gets a despawn effect where it is before being destroyed.
                foreach (var c in m_circlers)
                    if (c != null) { Effects.LocalFx("fx_raven_despawn", c.position); Destroy(c.gameObject); }
                m_circlers.Clear();
            }
        }

        private void PlaceCirclers()
        {
            // The angle grows by 50° per second, so one lap takes 360/50 = 7.2 s.
            m_circleAngle += Time.deltaTime * 50f;
            // The circle is centred 6 m above the player's origin.
            Vector3 center = transform.position + Vector3.up * 6f;
            for (int i = 0; i < m_circlers.Count; i++)
            {
                if (m_circlers[i] == null) continue;
                // The three crows are spaced 120° apart.
                float a = (m_circleAngle + i * 120f) * Mathf.Deg2Rad;
                // The radius swings between 3.2 and 4.8 m, and each crow's phase is offset by its
                // index.
                float radius = 4f + 0.8f * Mathf.Sin(Time.time * 0.7f + i);
                // The height bobs by ±0.6 m around the centre.
                Vector3 pos = center + new Vector3(Mathf.Sin(a) * radius, 0.6f * Mathf.Sin(Time.time * 1.3f + i * 2f), Mathf.Cos(a) * radius);
                // This is the derivative of (sin a, cos a), so the crow faces the way it moves as
                // the angle grows. The 20° roll tilts it into the turn.
                Vector3 heading = new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a)); // tangent to the circle
                m_circlers[i].SetPositionAndRotation(pos, Quaternion.LookRotation(heading) * Quaternion.Euler(0f, 0f, 20f));
            }
        }
    }

    /// <summary>
    /// The ravenstone's reward: healing, stamina and speed when adrenaline fills,
    /// and slow falling while it lasts.
    /// </summary>
    public class SE_RavenWings : SE_Stats
    {
        public override void Setup(Character character)
        {
            // The base setup runs before the feather effect plays, and only the local player logs.
            base.Setup(character);
            Rewards.RavenFx(character);
            if (character == Player.m_localPlayer)
                RavenIslePlugin.Log.LogInfo("Raven's wings (ravenstone): +" + m_healthUpFront + " health, +" + m_staminaUpFront
                    + " stamina, faster and slow falling for " + m_ttl + " s");
        }
    }

    /// <summary>
    /// What the task tracker shows for one player.
    /// </summary>
    public class TrackerState
    {
        // Munin has a reward or heirlooms for this player
        public bool MuninHasSomething;
        /// <summary>
        /// The two string fields can be null when nothing is filled in.
        /// </summary>
        public string Quest;
        public string QuestTitle; public string Objective;
        public bool WardenAwake, WardenSlain, WardenOnlyPlayers;
        // the ravens' hoards
        public bool HoardsClaimed;
        public string HoardObjective;
        /// <summary>
        /// A set, so opening the same hoard twice is counted once.
        /// </summary>
        public HashSet<string> HoardsOpened = new HashSet<string>();
        /// <summary>
        /// There are three entries, one flag per beacon.
        /// </summary>
        public bool[] Beacons = new bool[3];
        public bool ChestHints;
        public bool HoardRavens;
        /// <summary>
        /// The player's world X and Z positions.
        /// </summary>
        public double PlayerX, PlayerZ;
        // the power at the altar
        public bool SkullPower;
        public bool SkullLaid;
        public bool HasWatch;       // Hrafn's watch is already this player's guardian power
        /// <summary>
        /// IntroHeard starts true, not false.
        /// </summary>
        public bool IntroHeard = true;
    }
}
