/*
 * Starts the plugin, holds its settings and drives its work each frame. Awake binds every setting
 * into static fields that other classes read, raises a saved Warden health once, wires change
 * handlers, applies Harmony patches from a fixed list of classes, queues prefab and creature
 * registration, and adds console commands. Update runs the map-mod hooks once, then resets all
 * session state whenever no network instance exists. Inside a world it runs host-only work, then
 * local-player work, with part of it once a second. Errors in Update are logged at most every 30
 * seconds, and the GUI draws swallow theirs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RavenIsle
{
    /// <summary>
    /// The hard dependency makes BepInEx load Jotunn first. The network attribute has Jotunn
    /// require the mod on every peer, with versions compared down to the minor number.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class RavenIslePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is the plugin's identity and also the Harmony id, so UnpatchSelf in OnDestroy
        /// removes only the patches made under it.
        /// </summary>
        public const string Guid = "sylero.RavenIsle";
        public const string ModName = "RavenIsle";
        public const string Version = "1.1.2";

        /// <summary>
        /// Log and Instance are set at the start of Awake; anything that reads them earlier gets
        /// null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static RavenIslePlugin Instance;

        /// <summary>
        /// Every ConfigEntry field stays null until BindConfig runs in Awake, so the helpers below
        /// and any other reader must not run before that.
        /// </summary>
        internal static ConfigEntry<bool> IslandOn, Curse, Protect, WardFires, LavaBurns, NoBeds, StoneInChests, Nightmare, ToughCreatures, TrueStars;
        internal static ConfigEntry<IsleBuildRule> BuildRule;
        internal static ConfigEntry<float> LandingBuildRadius;
        /// <summary>
        /// EarlyChests holds the raw comma list. The two sets below are its parsed form, and
        /// ParseChests replaces them rather than changing them in place. They start empty, so
        /// lookups made before the first parse match nothing.
        /// </summary>
        internal static ConfigEntry<string> EarlyChests;
        internal static HashSet<string> EarlyChestNames = new HashSet<string>();
        internal static HashSet<int> EarlyChestHashes = new HashSet<int>();
        internal static ConfigEntry<float> StoneChance;
        internal static ConfigEntry<bool> SkullPower, OneWay, RespectTeleportRules, NoPortalsBeforeWarden;
        internal static ConfigEntry<bool> RavenstoneOn, RavensFireOn, RegionNames, RidgeWarning, ArrivalIntro, AskFirst;
        internal static ConfigEntry<bool> Rematch, ShareMessages, ChoosePortal, ShoulderRaven, MuninEasyTalk, IslandMap, ChestHints, MapEarly, HoardRavensOn, SharedMap, MapRealForests;
        internal static ConfigEntry<bool> DungeonMap, GraveAtHome;
        internal static ConfigEntry<bool> ShowTracker;
        internal static ConfigEntry<float> TrackerHeight, TrackerSize;
        internal static ConfigEntry<float> ShoulderRavenSize, ShoulderRavenHeight;
        internal static ConfigEntry<bool> MuninComes, MuninAllAtOnce;
        internal static ConfigEntry<bool> WardenAdds;
        internal static ConfigEntry<bool> WardenOnlyPlayers;
        internal static ConfigEntry<string> RematchOffering;
        internal static ConfigEntry<float> WardenHealth;
        internal static ConfigEntry<int> WardenStars;
        internal static ConfigEntry<float> WardenDamage;
        internal static ConfigEntry<int> MistStars, AshStars, FrostStars;
        internal static ConfigEntry<float> MistHealth, AshHealth, FrostHealth, MistDamage, AshDamage, FrostDamage;
        /// <summary>
        /// Frostpeak and Summit share the Frostpeak settings, and every other region gets no extra
        /// stars. Example: Summit with the default FrostStars of 2 returns 2, and any region
        /// outside the three named cases returns 0.
        /// </summary>
        internal static int StarsFor(IsleRegion r)
        {
            switch (r) { case IsleRegion.Mistwood: return MistStars.Value; case IsleRegion.Ashfields: return AshStars.Value;
                case IsleRegion.Frostpeak: case IsleRegion.Summit: return FrostStars.Value;
                default: return 0; }
        }
        /// <summary>
        /// Works the same way as StarsFor; regions without their own settings get 1, which leaves
        /// health unchanged.
        /// </summary>
        internal static float HealthFor(IsleRegion r)
        {
            switch (r) { case IsleRegion.Mistwood: return MistHealth.Value; case IsleRegion.Ashfields: return AshHealth.Value;
                case IsleRegion.Frostpeak: case IsleRegion.Summit: return FrostHealth.Value;
                default: return 1f; }
        }
        /// <summary>
        /// Works the same way as HealthFor; 1 is returned for any region without its own damage
        /// setting.
        /// </summary>
        internal static float DamageFor(IsleRegion r)
        {
            switch (r) { case IsleRegion.Mistwood: return MistDamage.Value; case IsleRegion.Ashfields: return AshDamage.Value;
                case IsleRegion.Frostpeak: case IsleRegion.Summit: return FrostDamage.Value;
                default: return 1f; }
        }
        /// <summary>
        /// Only the text is stored here; ParseRecipe turns it into requirements.
        /// </summary>
        internal static ConfigEntry<string> PortalRecipe;
        internal static ConfigEntry<float> RewardScale, CurseDamage;

        internal static readonly string[] GateBases = { "flametal_gate", "darkwood_gate", "iron_grate", "wood_gate" };
        internal static readonly string[] WallBases = { "stone_wall_4x2", "stone_wall_2x1", "woodwall" };
        internal static readonly string[] AltarBases = { "Ashlands_Altar", "altar", "blackmarble_altar_crystal", "stone_pillar" };
        internal static readonly string[] LoreBases = { "RuneStone_Meadows", "RuneStone_BlackForest", "RuneStone_Mountains", "stone_pillar" };

        /// <summary>
        /// A single Harmony instance is created in Awake and reused by the one-time map-mod
        /// patching in Update.
        /// </summary>
        private Harmony m_harmony;
        /// <summary>
        /// Counts down to the next run of the once-a-second group in Update. It starts at 0, so
        /// that group runs on the first frame in a world.
        /// </summary>
        private float m_tick;
        /// <summary>
        /// Game time before which further Update errors are not logged. Its start value of 0 lets
        /// the first error through.
        /// </summary>
        private float m_lastError;
        /// <summary>
        /// Set before the map-mod patching is tried, so that attempt happens at most once per
        /// launch even if it throws.
        /// </summary>
        private bool m_softPatched;

        /// <summary>
        /// Order matters here: the file is read before binding, binding comes before the health
        /// migration and the save, and the handlers and patches come after the settings exist.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // The config file as it was before this load (null on a first run):
            // the 1.1.1 default bump below may still change a saved 20000 health.
            string healthBefore = null;
            // The raw text is captured before BindConfig because binding can rewrite the file. A
            // missing file or a read error leaves null.
            try { if (System.IO.File.Exists(Config.ConfigFilePath)) healthBefore = System.IO.File.ReadAllText(Config.ConfigFilePath); }
            catch (Exception) { }

            BindConfig();
            // MigrateHealth is given both the earlier file text and the freshly bound value. Only
            // when it returns true is the value set to 30000 and logged.
            if (WardenRules.MigrateHealth(healthBefore, WardenHealth.Value))
            {
                WardenHealth.Value = 30000f;
                Log.LogInfo("Warden health: 20000 was the old default, now 30000 (set once; any other value is kept as it is)");
            }
            // Writes the migrated value and any entries that are new to this file.
            Config.Save();
            // Realm.Enabled mirrors IslandOn both at load and on every change. A change also calls
            // UpdatePieceEnabled so the build piece follows the switch.
            Realm.Enabled = IslandOn.Value;
            IslandOn.SettingChanged += (s, e) => { Realm.Enabled = IslandOn.Value; IsleBuilder.UpdatePieceEnabled(); };
            WardFires.SettingChanged += (s, e) => IsleBuilder.ResetSession();
            RavensFireOn.SettingChanged += (s, e) => Rewards.UpdateFirePiece();
            // The handler re-parses the chest list whenever it changes, and the direct call just
            // after fills the sets for this load.
            EarlyChests.SettingChanged += (s, e) => ParseChests();
            ParseChests();
            // Health and stars changes both call Warden.ApplyHealth. WardenDamage has no handler
            // here.
            WardenHealth.SettingChanged += (s, e) => Warden.ApplyHealth();
            WardenStars.SettingChanged += (s, e) => Warden.ApplyHealth();

            // Called before any patch is applied.
            IsleLayout.EnsureTargets();

            // PatchAll(Type) applies only the patch methods declared in the given class. A class
            // missing from this list has none of its patches applied.
            m_harmony = new Harmony(Guid);
            m_harmony.PatchAll(typeof(WorldPatches));
            m_harmony.PatchAll(typeof(IsleBuilder));
            m_harmony.PatchAll(typeof(IsleHooks));
            m_harmony.PatchAll(typeof(IsleItems));
            m_harmony.PatchAll(typeof(IsleGate));
            m_harmony.PatchAll(typeof(Protection));
            m_harmony.PatchAll(typeof(IsleMap));
            m_harmony.PatchAll(typeof(Rewards));
            m_harmony.PatchAll(typeof(WardenFight));
            m_harmony.PatchAll(typeof(HoardRavens));
            m_harmony.PatchAll(typeof(PortalChoice));

            // Each handler unsubscribes itself at its end, so registration runs once even if
            // Jotunn raises the event again.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
            CreatureManager.OnVanillaCreaturesAvailable += OnVanillaCreatures;
            AddConsoleCommands();

            Log.LogInfo(ModName + " " + Version + " loaded.");
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that threw before the Harmony instance was created.
            m_harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Each step has its own try, so a failure in one doesn't stop the rest. The shape check
        /// only warns. Because every exception is caught, the unsubscribe at the end always runs.
        /// </summary>
        private void OnVanillaPrefabs()
        {
            try { IsleItems.Register(); } catch (Exception e) { Log.LogError("Items: " + e); }
            try { Rewards.Register(); } catch (Exception e) { Log.LogError("Rewards: " + e); }
            try { IsleBuilder.RegisterPrefabs(); } catch (Exception e) { Log.LogError("Prefabs: " + e); }
            try { IsleBuilder.CheckShapes(); } catch (Exception e) { Log.LogWarning("Shape check: " + e); }
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
        }

        private void OnVanillaCreatures()
        {
            try { Warden.Register(); } catch (Exception e) { Log.LogError("Warden: " + e); }
            CreatureManager.OnVanillaCreaturesAvailable -= OnVanillaCreatures;
        }

        /// <summary>
        /// Splits on commas, trims each part and skips blank ones. Sets collapse duplicates: "A,
        /// ,B,A" gives names {A, B} and their two hashes. Both new sets are built fully before the
        /// fields are swapped, so readers see either the old pair or the new pair.
        /// </summary>
        private void ParseChests()
        {
            var names = new System.Collections.Generic.HashSet<string>();
            var hashes = new System.Collections.Generic.HashSet<int>();
            foreach (string part in EarlyChests.Value.Split(','))
            {
                string n = part.Trim();
                if (n.Length == 0) continue;
                names.Add(n);
                // GetStableHashCode of each name is stored beside it, so a chest can be matched by
                // its hash as well as by its name.
                hashes.Add(n.GetStableHashCode());
            }
            EarlyChestNames = names;
            EarlyChestHashes = hashes;
        }

        private void Update()
        {
            // Soft mod hooks are tried once, after every mod has loaded.
            if (!m_softPatched)
            {
                m_softPatched = true;
                try { IsleMap.PatchMapMods(m_harmony); }
                catch (Exception e) { Log.LogWarning("Map mod hooks: " + e.Message); }
            }

            // With no network instance the player is outside a world. Every session holder is
            // reset on each such frame, so entering another world starts fresh. The Keeper object
            // is destroyed last and the frame ends there.
            if (ZNet.instance == null)
            {
                IsleBuilder.ResetSession();
                IsleMap.ResetSession();
                Tracker.ResetSession();
                HoardRavens.ResetSession();
                MuninPages.ResetSession();
                Keeper.ResetComes();
                PortalChoice.ResetSession();
                IsleShare.ResetSession();
                IsleGrave.ResetSession();
                WardenFight.ResetSession();
                Loot.ResetSession();
                Warden.ResetSession();
                IsleAltar.ResetSession();
                IsleHooks.ResetSession();
                IsleState.ResetSession();
                Rewards.ResetSession();
                Keeper.Destroy();
                return;
            }

            try
            {
                // Host-only work. Layout is ensured before the build, and loot runs even with the
                // isle switched off. The Warden and portal-choice server ticks run only while
                // Realm.Enabled is true.
                if (ZNet.instance.IsServer())
                {
                    IsleBuilder.EnsureLayout();
                    IsleBuilder.EnsureBuild();
                    Loot.Process();
                    if (Realm.Enabled)
                    {
                        Warden.ServerTick();
                        PortalChoice.ServerTick();
                    }
                }

                // IsleShare and PortalChoice tick even when there is no local player, as on a
                // dedicated server. Everything after the return needs a player.
                Player p = Player.m_localPlayer;
                IsleShare.Tick(p, Time.deltaTime);
                PortalChoice.Tick(p);
                if (p == null) return;

                IsleMap.Tick(p, Time.deltaTime);
                Keeper.Tick(p);
                MuninPages.Tick(p);

                // The timer is reset to 1 instead of having 1 added, so leftover time is dropped.
                // At 60 frames a second the group runs about every 60 frames.
                m_tick -= Time.deltaTime;
                if (m_tick <= 0f)
                {
                    m_tick = 1f;
                    Quests.Tick(p);
                    IsleHooks.Tick(p);
                    IsleGrave.Tick(p);
                    Rewards.UpdateFirePiece();
                }
            }
            catch (Exception e)
            {
                // An exception ends that frame's work. Example: an error at time 100 is logged and
                // sets the gate to 130; errors before then are dropped, and the next one after is
                // logged.
                if (Time.time > m_lastError)
                {
                    m_lastError = Time.time + 30f;
                    Log.LogWarning("Raven Isle update: " + e);
                }
            }
        }

        /// <summary>
        /// Each draw gets its own empty catch, so a failing tracker can't stop the portal list from
        /// drawing, and nothing is logged.
        /// </summary>
        private void OnGUI()
        {
            try { Quests.DrawTracker(); } catch { }
            try { PortalChoice.Draw(); } catch { }
        }

        /// <summary>
        /// Appended to setting descriptions by Synced and Own, through WithNote.
        /// </summary>
        internal const string HostNote = "Set by the host.";
        internal const string OwnNote = "Each player's own setting.";

        // Adds the note unless the text already ends with it.
        internal static string WithNote(string description, string note)
        {
            if (description.EndsWith(note)) return description;
            return description + (description.EndsWith(".") || description.EndsWith(")") ? " " : ". ") + note;
        }

        // A setting only the host owns.
        private ConfigEntry<T> Synced<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            var attributes = new ConfigurationManagerAttributes { IsAdminOnly = true };
            return Config.Bind(section, key, value, new ConfigDescription(WithNote(description, HostNote), range, attributes));
        }

        // A per-player setting: sits in every player's own config file.
        private ConfigEntry<T> Own<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            return Config.Bind(section, key, value, new ConfigDescription(WithNote(description, OwnNote), range));
        }

        /// <summary>
        /// BepInEx finds a saved value by its section and key strings, so renaming either one drops
        /// the saved value and brings back the default. The number prefixes on the sections set
        /// their order.
        /// </summary>
        private void BindConfig()
        {
            IslandOn = Synced("1 - Island", "Island on", true, "Raven Isle exists beyond the edge of the world. Off: the isle sinks back into the abyss (its terrain is "
                + "gone, but anything built or left there stays where it was, floating), the Raven portal stops working, no Raven stones turn up in chests "
                + "and nothing about the isle is written to the world. Only turn it off when nobody is on the isle.");
            BuildRule = Synced("1 - Island", "Building", IsleBuildRule.LandingUntilWarden, "Where players may build or dig on the isle. "
                + "LandingUntilWarden: only around the keeper's camp at the Landing until the Barrow Warden falls, then everywhere. LandingOnly: only around "
                + "the camp, always. Everywhere: anywhere (the gates can then be built around). NowhereUntilWarden: nowhere until the Warden falls.");
            // The range clamps the value to 20..250 metres, whatever the file holds.
            LandingBuildRadius = Synced("1 - Island", "Camp build radius", 90f, "How far from the keeper's camp you may build while building is limited to the Landing, in metres.", new AcceptableValueRange<float>(20f, 250f));
            Curse = Synced("1 - Island", "Sealed regions hurt", true, "The Ashfields burn and Frostpeak freezes anyone inside before their gate's key has been found, "
                + "so climbing around a gate doesn't skip the quest. Off: no curse.");
            CurseDamage = Synced("1 - Island", "Curse damage per second", 20f, "Health the curse takes every second in a sealed region (the same for everyone, whatever "
                + "their maximum health). Armour, resistances and meads don't reduce it. At 20, a player with 250 health falls in about 12 seconds without healing. "
                + "God mode keeps you at 1 health, as with any damage.", new AcceptableValueRange<float>(1f, 200f));
            Protect = Synced("1 - Island", "Protect island objects", true, "The isle's own gates, walls, portal, altar, beacons, lore stones, ward fires and quest chests "
                + "can't be damaged or taken apart. Off: they can be broken like anything else (the quest can then be skipped).");
            WardFires = Synced("1 - Island", "Ward fires on the ridges", true, "A line of the ravens' blue fires along the crests of the ridges around the sealed regions, "
                + "so you can see from below, day or night, that the ridges aren't a way in. The host builds them where the isle is built, and in parts of the isle already "
                + "built the next time the world loads. Off: no new ward fires are built; ones already built stay.");
            LavaBurns = Synced("1 - Island", "Lava burns", true, "The lava in the Ashfields burns like the game's own Ashlands lava: standing in or right next to it heats you up, "
                + "then it hurts, fast. Heat resistance (flametal armour, the Raven cloak) slows it; fire resistance doesn't. The roads through the Ashfields stay clear of it. Off: the lava is only for show.");
            NoBeds = Synced("1 - Island", "No beds before the Warden", true, "Players can't build beds on the isle until the Barrow Warden falls, and a bed already there doesn't count as a spawn point "
                + "until then, so dying on the isle always sends you home (the nightmare rule). Off: beds on the isle work as anywhere else, and dying there wakes you on the isle.");

            ToughCreatures = Synced("2 - Creatures", "Tougher creatures", true, "Creatures on the isle get harder the deeper you go, with the extra stars, health and damage set below for each region "
                + "(creatures in a dungeon count as the region above it). The Landing and the sea are left as the game makes them, and so are tamed animals. Off: every creature on the isle is as the game spawns it.");
            TrueStars = Synced("2 - Creatures", "True stars on the isle", true, "Tough creatures show the stars their strength stands for: the level they'd have in 1.1.0 (the game's level plus the region's "
                + "extra stars, at most two stars) times the region's health multiplier, rounded, up to level 11 (10 stars; the game draws two at most, mods like Tuneups draw them all). Their "
                + "health and hits stay exactly as strong as before, and their drops are what the 1.1.0 level gives (the game would otherwise double drops for every level). Above two stars "
                + "they keep the game's two-star look. A creature tamed after this keeps its level and strength. Creatures already on the isle get their true level when next loaded. Off: as before "
                + "(two stars at most, the rest of the toughness hidden in health and damage; creatures given a true level go back to their old one when loaded).");
            MistStars = Synced("2 - Creatures", "Mistwood extra stars", 1, "Extra stars for creatures in Mistwood, on top of the game's own. Stars stop at two (the most the game shows), so a creature that already has two gets none.", new AcceptableValueRange<int>(0, 2));
            MistHealth = Synced("2 - Creatures", "Mistwood health", 1.5f, "Health multiplier for creatures in Mistwood (1 = as the game makes them, 1.5 = half again). Applies on top of stars.", new AcceptableValueRange<float>(0.5f, 10f));
            MistDamage = Synced("2 - Creatures", "Mistwood damage", 1.25f, "Damage multiplier for the hits of creatures in Mistwood (1 = as the game makes them). Applies on top of stars.", new AcceptableValueRange<float>(0.5f, 10f));
            AshStars = Synced("2 - Creatures", "Ashfields extra stars", 1, "Extra stars for creatures in the Ashfields, on top of the game's own (two stars at most).", new AcceptableValueRange<int>(0, 2));
            AshHealth = Synced("2 - Creatures", "Ashfields health", 2f, "Health multiplier for creatures in the Ashfields.", new AcceptableValueRange<float>(0.5f, 10f));
            AshDamage = Synced("2 - Creatures", "Ashfields damage", 1.5f, "Damage multiplier for the hits of creatures in the Ashfields.", new AcceptableValueRange<float>(0.5f, 10f));
            FrostStars = Synced("2 - Creatures", "Frostpeak extra stars", 2, "Extra stars for creatures in Frostpeak and on the summit, on top of the game's own (two stars at most).", new AcceptableValueRange<int>(0, 2));
            FrostHealth = Synced("2 - Creatures", "Frostpeak health", 2.5f, "Health multiplier for creatures in Frostpeak and on the summit (the Warden has its own settings under Quests).", new AcceptableValueRange<float>(0.5f, 10f));
            FrostDamage = Synced("2 - Creatures", "Frostpeak damage", 1.75f, "Damage multiplier for the hits of creatures in Frostpeak and on the summit.", new AcceptableValueRange<float>(0.5f, 10f));

            // The default string uses ParseRecipe's Item:Amount format.
            PortalRecipe = Synced("3 - Portal", "Raven portal recipe", "RI_RavenStone:1,FineWood:20,GreydwarfEye:10,SurtlingCore:2", "Cost of the Raven portal "
                + "(Hammer, Misc, needs a Workbench), as Item:Amount pairs separated by commas. RI_RavenStone is the Raven stone. Item names are the game's "
                + "prefab names. Needs a game restart.");
            OneWay = Synced("3 - Portal", "One way until the Warden falls", false, "On: the isle's Raven stones stay dark until the Barrow Warden falls, so the trip is one way "
                + "(dying still sends you home to your bed); after that they work both ways for good. Off: the stones always take you home, so you can come and go (handy while testing).");
            RespectTeleportRules = Synced("3 - Portal", "Teleport rules apply", true, "The Raven portal follows the game's teleport rules (ores and metals can't go through, unless the server or another mod allows it). Off: anything goes through.");
            NoPortalsBeforeWarden = Synced("3 - Portal", "No portals on the isle", true, "Players can't build portals of their own on the isle until the Barrow Warden falls. Off: they can (which makes the trip no longer one way).");
            ChoosePortal = Own("3 - Portal", "Choose where the Raven portal goes", true, "When a Raven portal or the isle's Raven stones could take you to more than one place, using them opens a small list to pick from (click, or number keys; Esc to stay). From a Raven portal at home: the Landing's stones, or the summit's once the Warden has fallen. From the isle's stones: the other stones, every Raven portal at home (the one you came through first), or your bed. With only one place to go it goes straight there. Off: as before (home portals go to the Landing; the isle's stones take you back to the portal you came through).");

            StoneInChests = Synced("4 - Raven stone", "Found in early chests", true, "The Raven stone, needed to build the Raven portal, can be found in early-game chests (listed below). "
                + "Off: it's never found, so the isle can only be reached with the ravenisle_give console command.");
            // 0 turns stone drops off and 1 gives every listed chest a stone; the 0.08 in the text
            // is about 1 in 12.5.
            StoneChance = Synced("4 - Raven stone", "Chance per chest", 0.08f, "Chance that a listed chest gets a Raven stone on its one roll (0.08 = about 1 in 12).", new AcceptableValueRange<float>(0f, 1f));
            // The value goes through ParseChests, so spaces around names are tolerated.
            EarlyChests = Synced("4 - Raven stone", "Early chests", "TreasureChest_meadows,TreasureChest_meadows_01,TreasureChest_meadows_02,TreasureChest_meadows_buried,TreasureChest_blackforest,TreasureChest_forestcrypt,TreasureChest_fCrypt,TreasureChest_trollcave",
                "Chests (prefab names, separated by commas) that can hold a Raven stone: Meadows and Black Forest chests, burial chambers and troll caves. Each of these chests gets one roll the first time it loads with this mod installed (when someone comes near it), so in an older world even chests you emptied long ago can turn one up.");

            RewardScale = Synced("5 - Quests", "Reward scale", 1f, "Multiplies the coins Munin gives for each task (1 = 100 to 500 coins per task). The Raven cloak is always given for the last one.", new AcceptableValueRange<float>(0f, 10f));
            // The 30000 default matches the value the migration in Awake writes.
            WardenHealth = Synced("5 - Quests", "Warden health", 30000f, "The Barrow Warden's health (for comparison: the Queen has "
                + "12500, Fader 25000). The world's own difficulty settings can still raise it. 1.1.1 raised the default from 20000"
                + " to 30000 (a saved 20000 from before is raised once).", new AcceptableValueRange<float>(1000f, 200000f));
            // Changes reach a spawned Warden through the ApplyHealth handler set in Awake.
            WardenStars = Synced("5 - Quests", "Warden stars", 2, "The Barrow Warden's stars (0 to 2). Each star makes its hits half again as hard; its health stays as set above.", new AcceptableValueRange<int>(0, 2));
            WardenDamage = Synced("5 - Quests", "Warden damage", 2.5f, "Damage multiplier for the Warden's hits, on top of its stars. It is built on an elite draugr, whose sword does about 58 on its own: 2.5 with two stars makes about 290 a swing.", new AcceptableValueRange<float>(0.5f, 10f));
            WardenAdds = Synced("5 - Quests", "Warden calls its dead", true, "At two-thirds and one-third health the Warden raises draugr to help it. Off: it fights alone.");
            WardenOnlyPlayers = Synced("5 - Quests", "Warden fights only players", true, "The Warden and the summit's other creatures (wolves, golems, fenrings) leave each other alone, and only players and tamed creatures can hurt it: their hits, arrows and spells, the burning or poison they cause, and turrets and ballistas you build. "
                + "Everything else is ignored: other creatures, falling, fire and smoke with nobody behind them (the braziers), drowning, cold and so on. It also rises on the real ground. Off: as before 1.1.1 (any creature can fight it, and anything can hurt it).");
            MuninAllAtOnce = Own("5 - Quests", "Munin tells it all at once", true, "One talk with Munin goes through everything he has for you, in order: the intro, lost heirlooms back, the reward for every finished task, the hidden chests' reward, the ravenstone, the Warden's skull, and then the next task. Each shows as its own page; close one (Use or Esc) and the next opens, as long as you stay near him. Walk away and the rest waits for your next talk (rewards are given at once either way). Off: one thing per talk, as before.");
            MuninComes = Own("5 - Quests", "Munin comes to you", true, "When Munin has something for you (his welcome, lost heirlooms, a reward or a new task), he comes to you anywhere on the isle, as the game's ravens do: a puff of feathers, and he's a few metres in front of you. Walk off without talking to him and he follows (never next to enemies). In a dungeon he waits outside. Once he has nothing more for you he goes back to his perch by the fire. Only on your screen. Off: as before, he waits by the fire.");
            IslandMap = Own("6 - Display", "Island map", true, "On the isle, the map (big and small) shows the isle itself, with its own fog of war and markers for the places you've found. Off: the map shows the world as usual (the isle is off its edge).");
            ShowTracker = Own("6 - Display", "Task tracker", true, "Show Munin's current task under the minimap while you're on the isle.");
            TrackerHeight = Own("6 - Display", "Tracker height", 0.36f, "Where the task tracker sits on the screen, from the top (0.36 = a bit over a third of the way down, under the minimap).", new AcceptableValueRange<float>(0.05f, 0.9f));
            TrackerSize = Own("6 - Display", "Tracker size", 1.5f, "How big the task tracker under the minimap is: its text and "
                + "its width grow with your screen's height (1 = the size it had before 1.1.2 on a 1080p screen, 1.5 = half again, 3 = three times). It shows the "
                + "task, what to do and where, and what Munin has for you.", new AcceptableValueRange<float>(0.5f, 3f));
            HoardRavensOn = Own("6 - Display", "Ravens on hidden chests", true, "Every hidden chest (the ravens' hoards) "
                + "that nobody has opened yet has a raven sitting on it, with a soft blue glow, so you can spot it from a distance: some of them don't look like chests "
                + "(a half-buried chest in a mound of earth, a loose stone slab, a stone chest). The raven flies off once the chest is opened, and every hidden chest "
                + "is called \"Ravens' hoard\" when you look at it. Only on your screen. Off: as before (no ravens, the game's own chest names).");
            ChestHints = Own("6 - Display", "Hidden chest hints", true, "While you look for the ravens' hidden chests (the side quest), the tracker says roughly how far and which way the nearest unopened one is: \"Nearest unopened chest: about 350 m north-west of you\" (to 50 m, eight compass points). Off: it only names the regions that still have one.");
            RegionNames = Own("6 - Display", "Region names", true, "Show the region's name in the middle of the screen when you walk into it.");
            RidgeWarning = Own("6 - Display", "Ridge warning", true, "When you start climbing a ridge towards a region that's still sealed, a message says it is warded and which gate is the way in (once each time you come near).");
            ArrivalIntro = Own("6 - Display", "Arrival intro", true, "Show the isle's intro text the first time you arrive.");
            Nightmare = Own("6 - Display", "Nightmare message", true, "When you die on the isle and wake up away from it, show \"It must have been a nightmare...\" once you're up (also after the Warden has fallen).");
            AskFirst = Own("6 - Display", "Ask before stepping through", true, "While the trip is one way, the Raven portal asks you to press use a second time before stepping through.");
            MapEarly = Own("6 - Display", "Isle map ready on arrival", true, "The isle's map picture is drawn in the background as soon as you're in a world with the isle, so it's ready when you arrive. If you arrive before it's done, the map on the isle shows plain fogged sea until it is (what you uncover meanwhile still counts), never the world's map stretched from beyond its edge. While you're on the isle, the minimap is also checked once a second and the isle's pictures are put back if anything swapped them (written to the log). Off: as before 1.1.0 (the picture is drawn when you first arrive, and the minimap keeps the world's pictures until then).");
            MapRealForests = Own("6 - Display", "Isle map forests match the trees", true, "The isle's map marks forest on the Landing and mist in Mistwood where the game actually grows the isle's trees (the same forest noise the game uses for its own map and vegetation). Off: as before 1.1.0 (the marks come from the isle's own noise and don't match the trees, which can look like a random camouflage pattern on the minimap). Takes effect the next time you enter a world.");
            DungeonMap = Own("6 - Display", "Isle map in dungeons", true, "Inside the isle's dungeons (the mine, the fortress, the frozen hall...) the map keeps showing the isle, with your markers and your death pins, and exploring down there uncovers the isle's map around the dungeon, as the game does for its own map. Off: as before 1.1.0 (in a dungeon the map switches back to the world map, which shows nothing there).");
            GraveAtHome = Own("6 - Display", "Isle grave shown at home", true, "When your last death was on the isle and you're not on the isle, your world map shows a pin \"Your grave: Raven Isle\" at the home Raven portal (the isle itself is off the world map's picture). It isn't saved, shows only while the game's own death pin is still on the isle, and goes away while you're on the isle, when you remove it or the death pin, or when you die somewhere else. Off: no such pin.");
            MuninEasyTalk = Own("6 - Display", "Munin easy to talk to", true, "Munin can be talked to from every side: his talk area covers the whole raven, and the collision box the game's raven model brings along (which caught the use key and talked to nobody) is removed. Off: as before 1.0.13.");
            ShoulderRaven = Own("6 - Display", "Raven on the shoulder", true, "Anyone wearing the Raven cloak has a raven sitting on their left shoulder (on your screen: yours and other players'). Off: no shoulder ravens on your screen.");
            ShoulderRavenSize = Own("6 - Display", "Shoulder raven size", 0.3f, "How big the shoulder raven is, compared to Munin's brothers in the game's tutorial (0.3 = about the size of a real raven).", new AcceptableValueRange<float>(0.1f, 0.8f));
            ShoulderRavenHeight = Own("6 - Display", "Shoulder raven height", 0.1f, "How far above the shoulder joint the raven sits, in metres. Raise it if it sinks into bulky armour, lower it if it floats.", new AcceptableValueRange<float>(-0.3f, 0.6f));

            SkullPower = Synced("7 - Rewards", "Forsaken power at the altar", true, "Once the Barrow Warden has fallen, its skull can be laid on the barrow altar, and from then on the altar gives anyone who asks the forsaken power Hrafn's watch: for 5 minutes (20 minutes to recharge) ravens circle over you, every enemy within 60 m is marked on your map, and the first blow that would kill you leaves you at 1 health instead. Munin gives the skull back to a player who lost it. Off: the altar takes no skull and gives no power (a power already taken stays).");
            RavenstoneOn = Synced("7 - Rewards", "Ravenstone from Munin", true, "Once the Warden has fallen, Munin gives each player Hrafn's ravenstone, a trinket made from the three heirlooms (also players who finished before this was added). When your adrenaline fills it gives Raven's wings for 20 seconds: 100 health and 50 stamina at once, faster movement and a feather's fall. Off: Munin doesn't hand it out.");
            RavensFireOn = Synced("7 - Rewards", "Ravens fire to build", true, "Once the Warden has fallen, the ravens' blue fire can be built with the Hammer (Furniture, next to a stonecutter: 10 stone, 5 feathers, 1 surtling core). It burns for ever without fuel. Off: it isn't in the build menu (ones already built stay).");
            Rematch = Synced("7 - Rewards", "Warden rematch", true, "Once the Warden has fallen, an offering on the barrow altar (Shift + use) wakes it again for another fight, with its full health and its loot (the skull and coins) when it falls. Off: it stays asleep.");
            RematchOffering = Synced("7 - Rewards", "Rematch offering", "TrophyDraugrElite:5", "What waking the Warden again costs, as Item:Amount pairs separated by commas (the game's prefab names).");

            ShareMessages = Synced("8 - Sharing", "Share big messages", true, "The isle's big messages in the middle of the screen show for every player in the world, once each, wherever they are (at home too): a beacon lit, a ravens' hoard found, a key or heirloom found, the Warden waking or falling, the rematch called off, the skull laid on the altar. Messages meant only for you (region names, sealed gates, hints, the nightmare) stay yours. Off: as before 1.1.0 (each message shows only to the player it happened to, or to players on the isle).");
            SharedMap = Synced("8 - Sharing", "Shared isle map", true, "The isle's own map is shared: whatever any player uncovers on the isle is uncovered on every player's isle map, live while you're both in the world, and merged when you meet again. It's kept on each character, as your own exploring. The world map is left to the game and to map-sharing mods (One Map To Rule Them All shares only the world map). Off: as before 1.1.0 (each player uncovers the isle's map alone).");
        }

        /// <summary>
        /// Parts without exactly one colon are skipped, and so are amounts that don't parse or
        /// aren't above zero. Item names are trimmed but not checked. Example:
        /// "FineWood:20,Bad,Stone:0" gives only FineWood x20. When nothing valid remains, including
        /// on null or empty input, the cost falls back to one RI_RavenStone.
        /// </summary>
        internal static Jotunn.Configs.RequirementConfig[] ParseRecipe(string recipe)
        {
            var reqs = new List<Jotunn.Configs.RequirementConfig>();
            if (!string.IsNullOrEmpty(recipe))
            {
                foreach (string part in recipe.Split(','))
                {
                    string[] kv = part.Split(':');
                    if (kv.Length != 2) continue;
                    if (int.TryParse(kv[1].Trim(), out int amount) && amount > 0)
                        reqs.Add(new Jotunn.Configs.RequirementConfig { Item = kv[0].Trim(), Amount = amount, Recover = true });
                }
            }
            if (reqs.Count == 0)
                reqs.Add(new Jotunn.Configs.RequirementConfig { Item = "RI_RavenStone", Amount = 1, Recover = true });
            return reqs.ToArray();
        }

        /// <summary>
        /// Constructing each Terminal.ConsoleCommand registers it with the game's console. A
        /// failure is logged as a warning and skips the commands not yet added.
        /// </summary>
        private static void AddConsoleCommands()
        {
            try
            {
                // Writes each Status line to the console, skipping the output when there is no
                // context.
                new Terminal.ConsoleCommand("ravenisle", "Raven Isle: shows the isle's progress.", args =>
                {
                    foreach (string line in Status())
                        args.Context?.AddString(line);
                });
                new Terminal.ConsoleCommand("ravenisle_give", "Raven Isle (cheat): gives you a Raven stone, or the named item (stone, emberkey, frostkey, heirlooms, cloak, skull, ravenstone).", args =>
                {
                    Player p = Player.m_localPlayer;
                    // The argument is lowercased, so "FrostKey" and "frostkey" match the same
                    // case. A missing or unknown name falls to the default and gives a Raven
                    // stone.
                    string what = args.Length > 1 ? args[1].ToLowerInvariant() : "stone";
                    switch (what)
                    {
                        case "emberkey": IsleItems.Give(p, "RI_EmberKey", 1); break;
                        case "frostkey": IsleItems.Give(p, "RI_FrostKey", 1); break;
                        // Gives one of every entry in IsleItems.Heirlooms.
                        case "heirlooms": foreach (string h in IsleItems.Heirlooms) IsleItems.Give(p, h, 1); break;
                        case "cloak": IsleItems.Give(p, "RI_RavenCloak", 1); break;
                        case "skull": IsleItems.Give(p, "RI_TrophyWarden", 1); break;
                        case "ravenstone": IsleItems.Give(p, "RI_Ravenstone", 1); break;
                        default: IsleItems.Give(p, "RI_RavenStone", 1); break;
                    }
                }, isCheat: true);
                // Only runs when a local player exists.
                new Terminal.ConsoleCommand("ravenisle_goto", "Raven Isle (cheat): takes you to the isle's arrival stones, or to a place: camp, mine, fortress, frosthall, altar, ember_gate, frost_gate.", args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) return;
                    if (args.Length > 1)
                    {
                        // IsleLayout.Get resolves the name; an unknown name gets "No such place"
                        // and no teleport.
                        IsleSite s = IsleLayout.Get(args[1]);
                        if (s == null) { args.Context?.AddString("No such place"); return; }
                        // The site's isle coordinates go through Realm.ToWorld at the sampled
                        // terrain height plus 2 m, so the player lands above the ground. The
                        // current facing is kept.
                        Vector3 point = Realm.ToWorld(s.X, s.Z, IsleTerrain.Sample(s.X, s.Z).Height + 2f);
                        p.TeleportTo(point, p.transform.rotation, true);
                    }
                    else IslePortal.GoToIsland(p, null);
                }, isCheat: true);
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not add the console commands: " + e.Message);
            }
        }

        /// <summary>
        /// Lines are produced only as the caller enumerates, so each command call reads current
        /// state. The heirloom line lists only the found ones and ends empty when there are none.
        /// </summary>
        internal static IEnumerable<string> Status()
        {
            yield return ModName + " " + Version + (IslandOn.Value ? "" : " (island turned off)");
            yield return "Beacons lit: " + IsleState.BeaconsLit() + "/3";
            yield return "Ember key found: " + (IsleState.EmberOpen ? "yes" : "no") + ", Frost key found: " + (IsleState.FrostOpen ? "yes" : "no");
            yield return "Heirlooms found: " + (IsleState.Has("heir1") ? "Eye " : "") + (IsleState.Has("heir2") ? "Heart " : "") + (IsleState.Has("heir3") ? "Tear" : "");
            // The skull clause is added only once the Warden is slain; otherwise the line shows
            // awake or sleeping.
            yield return "Warden: " + (IsleState.WardenSlain ? "slain" : IsleState.WardenAwake ? "awake" : "sleeping")
                + (IsleState.WardenSlain ? ", its skull " + (IsleState.Has("skull_laid") ? "is on the altar" : "isn't on the altar yet") : "");
            Player p = Player.m_localPlayer;
            // The personal line appears only with a local player and after the Warden is slain.
            if (p != null && IsleState.WardenSlain)
                yield return "You: Hrafn's watch " + (Rewards.HasPower(p) ? "taken" : "not taken")
                    + ", ravenstone " + (Quests.Claimed(p, Quests.Ravenstone) ? "received" : "not received yet");
            yield return "Hoards found: " + IsleState.HoardsFound() + "/" + IsleState.HoardIds.Length;
            // Shows the stored "layout" value, or "no" when it is null.
            yield return "Layout registered: " + (IsleState.Value("layout") ?? "no");
            Quest q = Quests.Current();
            // A null current quest is shown as "all done".
            yield return "Current task: " + (q != null ? q.Objective() : "all done");
        }
    }
}
