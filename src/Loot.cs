/*
 * Fills chests with the isle's loot tables and picks which world chests get which table. Process
 * runs each frame on the host and does two timed jobs. Every 2 seconds it picks a quest chest for
 * each dungeon site that IsleState doesn't yet record. Every half second, when the config allows,
 * it rolls once per early chest for a Raven stone. Picking only tags the chest's ZDO with the site
 * id under sylero_ri_loot; Fill is what puts the items in. s_looked and the timers are per-session
 * state that ResetSession clears, while the roll is remembered on the ZDO itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RavenIsle
{
    // The isle's chest loot: the quest items in the dungeons, the ravens' hoards, and the Raven
    // stone in early chests.
    public static class Loot
    {
        /// <summary>
        /// Each id does three jobs: it is an IsleLayout key, it forms the IsleState flag "chest_" +
        /// id, and it is the name of a Fill table. All three have to stay in step.
        /// </summary>
        static readonly string[] QuestSites = { "mine", "fortress", "frosthall" };
        /// <summary>
        /// A ZDO flag marking a chest that has had its Raven stone roll. It lives with the chest's
        /// data, so it holds beyond this session.
        /// </summary>
        const string Rolled = "sylero_ri_stoneroll";

        /// <summary>
        /// Chest uids already examined this session, so each one is checked only once per session.
        /// </summary>
        static readonly HashSet<ZDOID> s_looked = new HashSet<ZDOID>();
        /// <summary>
        /// Compared with Time.time. They are 0 after a reset, so both jobs run on the first frame.
        /// </summary>
        static float s_nextQuest, s_nextEarly;

        // A table's loot, put into a chest once (IsleHooks.TryFill guards the once).
        public static void Fill(Inventory inv, string table, Vector3 pos)
        {
            switch (table)
            {
                case "hoard":
                    // Unity's integer Random.Range leaves out the maximum, so this gives 60 to 120
                    // coins and 1 or 2 rubies.
                    Add(inv, "Coins", Random.Range(60, 121));
                    Add(inv, "Ruby", Random.Range(1, 3));
                    Add(inv, "SilverNecklace", 1);
                    break;
                case "mine":
                    Add(inv, "RI_EmberKey", 1);
                    Add(inv, IsleItems.Heirlooms[0], 1);
                    break;
                case "fortress":
                    Add(inv, "RI_FrostKey", 1);
                    Add(inv, IsleItems.Heirlooms[1], 1);
                    break;
                case "frosthall":
                    Add(inv, IsleItems.Heirlooms[2], 1);
                    break;
                default:
                    // An unknown table leaves the chest untouched and skips the "filled" log
                    // below.
                    RavenIslePlugin.Log.LogWarning("Chest at " + pos.ToString("F0") + " has an unknown loot table '" + table + "': left as it is");
                    return;
            }
            RavenIslePlugin.Log.LogInfo("Chest at " + pos.ToString("F0") + " filled with the " + table + " loot");
        }

        static void Add(Inventory inv, string item, int amount)
        {
            GameObject prefab = IsleItems.Prefab(item);
            // A missing item only logs a warning, and the rest of the table is still added.
            if (prefab != null) inv.AddItem(prefab, amount);
            else RavenIslePlugin.Log.LogWarning("Loot: no item " + item);
        }

        // On the host, every frame.
        public static void Process()
        {
            if (!Realm.Enabled || ZNetScene.instance == null || ZDOMan.instance == null) return;
            if (Time.time >= s_nextQuest)
            {
                s_nextQuest = Time.time + 2f;
                foreach (string id in QuestSites)
                    if (!IsleState.Has("chest_" + id)) QuestChest(IsleLayout.Get(id));
            }
            // This check comes after the quest pass, so turning the stone off in the config
            // doesn't stop quest chests from being picked.
            if (Time.time < s_nextEarly || !RavenIslePlugin.StoneInChests.Value) return;
            s_nextEarly = Time.time + 0.5f;
            foreach (KeyValuePair<ZDO, ZNetView> kv in ZNetScene.instance.m_instances)
            {
                ZDO zdo = kv.Key;
                // Chests this peer doesn't own are skipped but not remembered, so they are checked
                // again if ownership moves here.
                if (kv.Value == null || !zdo.IsOwner() || s_looked.Contains(zdo.m_uid)) continue;
                if (!RavenIslePlugin.EarlyChestHashes.Contains(zdo.GetPrefab())) continue; // a later list still counts
                // Remembered before the container check, so a prefab that turns out not to be a
                // container isn't looked at again.
                s_looked.Add(zdo.m_uid);
                Container c = kv.Value.GetComponent<Container>();
                if (c == null || zdo.GetBool(Rolled, false)) continue;
                // The flag is set before the roll, so a chest gets at most one roll, even when it
                // loses.
                zdo.Set(Rolled, true);
                float chance = RavenIslePlugin.StoneChance.Value;
                // Random.value lies in 0 to 1. With a chance of 0.25, a roll of 0.2 adds the stone
                // and 0.3 doesn't; a chance of 0 or less never adds it.
                if (chance <= 0f || Random.value > chance) continue;
                c.GetInventory().AddItem(IsleItems.Prefab("RI_RavenStone"), 1);
                RavenIslePlugin.Log.LogInfo("A Raven stone in " + Utils.GetPrefabName(c.gameObject) + " at " + c.transform.position.ToString("F0"));
            }
        }

        // Of the chests the game made for the site's location, the one deepest inside gets the quest loot.
        static void QuestChest(IsleSite site)
        {
            Vector3 entrance = Realm.ToWorld(site.X, site.Z, (float)site.TargetY);
            ZDO best = null;
            // Starting at -1 lets even a chest right at the entrance be chosen.
            float far = -1f;
            var found = new List<ZDO>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // Only container prefabs whose names start with TreasureChest are searched.
                if (prefab == null || prefab.GetComponent<Container>() == null || !prefab.name.StartsWith("TreasureChest")) continue;
                int index = 0;
                found.Clear();
                // The iterative call returns true once it has gone through every ZDO of the
                // prefab. The empty loop drains them all into found, and index starts again at 0
                // for each prefab.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab.name, found, ref index)) { }
                foreach (ZDO zdo in found)
                {
                    Vector3 p = zdo.GetPosition();
                    // Hoard chests, whose sylero_ri_hoard string is non-empty, are left out, and
                    // so is any chest more than 60 m from the entrance horizontally.
                    if (Realm.Distance2D(p, entrance) > 60f || zdo.GetString("sylero_ri_hoard", "").Length > 0) continue;
                    // Full 3D distance makes height count toward depth. A chest 10 m across and 30
                    // m down (31.6 m) beats one 20 m across at the same height (20 m).
                    float d = Vector3.Distance(p, entrance);
                    if (d > far) { far = d; best = zdo; }
                }
            }
            if (best == null) return;
            best.Set("sylero_ri_loot", site.Id);
            // The chest is tagged first and then the site flag is set, so a site marked as done
            // always has a tagged chest.
            IsleState.Set("chest_" + site.Id);
            RavenIslePlugin.Log.LogInfo("Quest chest of " + site.Name + ": " + best.GetPosition().ToString("F0") + ", " + far.ToString("0") + " m from its entrance");
        }

        // Forgets what this session has looked at.
        public static void ResetSession()
        {
            // Clearing s_looked makes chests be examined again, but their Rolled flags still keep
            // each one to a single roll.
            s_looked.Clear();
            s_nextQuest = s_nextEarly = 0f;
        }
    }
}
