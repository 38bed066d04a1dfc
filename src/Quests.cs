/*
 * Runs Munin's quest talk and the isle's progress watcher. The main quests, the hoard side quest
 * and the ravenstone bonus each test isle-wide state, while claims, heard tasks and gifts are
 * stored per character through IsleState sets. Talk builds a MuninState snapshot with LiveState
 * and asks MuninPlan.Next for a step. Do carries that step out, and with all-at-once on the loop
 * repeats on a fresh snapshot. While a talk runs, Show adds pages to s_collect; otherwise it sends
 * text straight to the TextViewer. Tick is separate: it turns carried keys and heirlooms into isle
 * flags and announces the rises it sees against s_seen.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RavenIsle
{
    // ---- Quests: Munin's stepwise story, and the hoard side quest ----
    //
    // One quest step per talk with Munin (or the whole visit, if "Munin
    // explains everything at once" is on), in strict order: intro, heirlooms,
    // the main quests, hoards (side), ravenstone, skull. Claiming a quest is a
    // step of its own. Nothing is skipped and nothing repeats.

    public static class Quests
    {
        /// <summary>
        /// The order of this list is the quest order. Current walks it front to back and returns
        /// the first incomplete quest, and Pending returns at the first unclaimed one. Every
        /// Complete test reads isle-wide state, so one character's progress completes a quest for
        /// everyone, although each character still claims it separately.
        /// </summary>
        public static readonly List<Quest> Main = new List<Quest>
        {
            new Quest
            {
                // The Id is the suffix of the "claim:" and "task:" steps that Do parses, and it is
                // the value stored in a character's "claimed" and "heard" sets. If it is renamed,
                // claims already recorded for a character no longer match.
                Id = "beacons",
                Title = "Light the beacons",
                Objective = () => "Light the beacons (" + IsleState.BeaconsLit() + "/3)",
                Complete = () => IsleState.BeaconsLit() >= 3,
                Talk = "Three beacons: one east and one west of the Landing, and one on the shore of Mistwood, further west. Feed them wood.\n\nWhen all three burn, I will see the roads again, and so will you.",
                Done = "There. I see it all again: the dvergr mine in the mist, the ash beyond the Ember gate, the frozen hall in the north, and the Warden's barrow on the summit. I have marked them on your map.",
                Coins = 100,
            },
            new Quest
            {
                Id = "mine",
                Title = "The mine under the mist",
                Objective = () => Find("emberkey", "the Ember key", "heir1", "Hrafn's Eye", "the Infested Mine (Mistwood)"),
                Complete = () => IsleState.EmberOpen && IsleState.Has("heir1"),
                Talk = "The dvergr dug a mine under Mistwood, and Hrafn's first heirloom went down with them: his Eye. Their deepest chest also holds the Ember key, the only key to the gate in the east.\n\nThe dead don't rest well down there.",
                Done = "The Ember key! The gate in the east will answer to it now, for all of you. Mind the lava: the Ashfields burn those who don't belong.",
                Coins = 150,
                Pin = "mine",
            },
            new Quest
            {
                Id = "fortress",
                Title = "Through the Ember gate",
                Objective = () => Find("frostkey", "the Frost key", "heir2", "Hrafn's Heart", "the Charred Fortress (Ashfields)"),
                Complete = () => IsleState.FrostOpen && IsleState.Has("heir2"),
                Talk = "Beyond the Ember gate stands a charred fortress. Its lords keep Hrafn's Heart and the Frost key under guard. Bring them out.",
                Done = "Frost on iron. The Frost gate, north of the Ashfields, will open for you now. Wrap up warm.",
                Coins = 200,
                Pin = "fortress",
            },
            new Quest
            {
                Id = "frosthall",
                Title = "The frozen hall",
                Objective = () => "Find Hrafn's Tear in the Frozen Hall (Frostpeak)",
                Complete = () => IsleState.Has("heir3"),
                Talk = "In Frostpeak lies the Frozen Hall. The last heirloom, Hrafn's Tear, sleeps there under ice, and under older things.\n\nIts great gate was made for a jotun's key, but it remembers the Frost key's cold: now that the Frost gate has opened for you, so will the hall.",
                Done = "All three heirlooms are out of the dark. Now climb the Warden's stair, north of the summit, and lay them on the barrow altar.\n\nThen end it.",
                Coins = 200,
                Pin = "frosthall",
            },
            new Quest
            {
                Id = "warden",
                Title = "The Barrow Warden",
                Objective = () => IsleState.WardenAwake
                    ? "Slay the Barrow Warden on the summit"
                    : "Lay the three heirlooms on the summit altar (" + IsleAltar.LaidCount() + "/3)",
                Complete = () => IsleState.WardenSlain,
                Talk = "Climb the Warden's stair from Frostpeak to the summit and lay Eye, Heart and Tear on the barrow altar. The Warden will come. Be ready.",
                Done = "It is over. The Warden sleeps, and the stones will carry you home, and back, whenever you wish.\n\nHrafn would have wanted you to have this: his cloak, woven from my brothers' feathers.\n\nAnd lay the Warden's skull on the barrow altar: my brothers will keep watch over whoever asks there.",
                Coins = 500,
                Pin = "altar",
                Extra = p => IsleItems.Give(p, "RI_RavenCloak"),
            },
        };

        // Hoards are their own quest: my brothers hid six treasure chests
        // across the isle, and when all six are open I pay out.
        public static readonly Quest Hoards = new Quest
        {
            Id = "hoards",
            Title = "The ravens' hoards",
            Objective = () => "Side quest: find the ravens' hidden chests (" + IsleState.HoardsFound() + "/" + IsleState.HoardIds.Length + ")",
            Complete = () => IsleState.HoardsFound() >= IsleState.HoardIds.Length,
            Talk = "My brothers hid six treasure chests across the isle, in high and hidden places: one at the Landing, two in Mistwood, one in the Ashfields, one in Frostpeak and one on the summit. Each holds treasure of its own, and when all six are open I'll add coins, rubies and silver of my own.",
            Done = "Every hoard found. You have a raven's eye for shiny things.",
            Coins = 300,
            Extra = p =>
            {
                // Claim calls Extra after paying the scaled coins, so these items are not scaled
                // by RewardScale.
                IsleItems.Give(p, "Ruby", 5);
                IsleItems.Give(p, "SilverNecklace", 3);
            },
        };

        // Pages collected during a guided talk, and the reward lines for the log.
        static List<KeyValuePair<string, string>> s_collect;
        /// <summary>
        /// Both collectors are non-null only while Talk runs. The ?. adds in the reward methods
        /// therefore record nothing when those methods run outside a talk.
        /// </summary>
        static List<string> s_rewards;

        // When the quest finishes, Munin offers a ravenstone: Hrafn's heirlooms
        // woven back into one stone. A bonus quest, claimed the same way.
        public static readonly Quest Ravenstone = new Quest
        {
            Id = "ravenstone",
            Title = "Hrafn's ravenstone",
            // A bonus, not a task: it has no objective line.
            Objective = () => "",
            Complete = () => IsleState.WardenSlain && RavenIslePlugin.RavenstoneOn.Value,
            Done = "Hrafn's heirlooms lay on the altar while the Warden stood. Now that it sleeps, my brothers brought them back to me, and I wove the three into one stone.\n\nKeep it close. When your blood runs hot, his ravens will lift you.",
            Coins = 0,
            Extra = p => IsleItems.Give(p, "RI_Ravenstone"),
        };

        // The first main quest not yet complete, or null once all are.
        public static Quest Current()
        {
            // Claims are ignored here. For example, with the beacons lit and the mine unfinished,
            // this returns the mine quest even if the beacons reward was never claimed.
            foreach (Quest q in Main)
            {
                if (!q.Complete()) return q;
            }
            return null;
        }

        /// <summary>
        /// Claims are per character, unlike the Complete tests.
        /// </summary>
        public static bool Claimed(Player p, Quest q)
        {
            return IsleState.InSet(p, "claimed", q.Id);
        }

        public static string Intro
        {
            get
            {
                // Picks the middle paragraph in priority order. A slain Warden wins over the
                // OneWay setting, and OneWay is only consulted while the Warden stands.
                return "So. Another one walks through the stone.\n\nI am Munin, Odin's memory, and this is Raven Isle: the last hold of Jarl Hrafn, beyond the edge of the world.\n\n" +
                    (IsleState.WardenSlain
                        ? "When Hrafn died, his Warden would not lie down, until warriors like you put it to rest. The stones will carry you home whenever you wish.\n\n"
                        : RavenIslePlugin.OneWay.Value
                            ? "When Hrafn died, his Warden would not lie down. It sealed the isle: none who come may leave while it stands. The stones behind you will stay dark until the Warden falls.\n\n"
                            : "When Hrafn died, his Warden would not lie down. It still haunts the summit, though the stones will carry you home whenever you wish.\n\n") +
                    "Die here, and you'll wake in your own bed thinking it was a nightmare, but what you carried stays on the isle.\n\nTalk to me again when you're ready.";
            }
        }

        // With "Munin explains everything at once" on, the whole visit is
        // collected first and turned into pages the reader walks. Off, each
        // talk is one step.
        public static void Talk(Player p)
        {
            if (p == null) return;
            // Read once, so the setting cannot change partway through a talk.
            bool all = RavenIslePlugin.MuninAllAtOnce.Value;

            // Decide each step against a fresh snapshot of where this
            // character stands: strict order, none repeated.
            var acted = new HashSet<string>();
            var pages = new List<KeyValuePair<string, string>>();
            var rewards = new List<string>();
            // These statics are what Show and the reward methods read. The finally clears them
            // even if a step throws, so later Show calls go to the viewer instead of a stale page
            // list.
            s_collect = all ? pages : null;
            s_rewards = rewards;
            var stepsDone = new List<string>();
            try
            {
                // Hard cap of 30 steps, so a planner that keeps offering new steps cannot loop
                // forever.
                for (int guard = 0; guard < 30; guard++)
                {
                    string step = MuninPlan.Next(LiveState(p), acted);
                    // A step offered twice means the planner has nothing new for this character,
                    // so the talk ends here.
                    if (acted.Contains(step)) break;
                    Do(p, step);
                    acted.Add(step);
                    stepsDone.Add(step);
                    // With all-at-once off, exactly one step runs per talk, whatever the planner
                    // would offer next.
                    if (!all) break;          // one talk = one step: the rule
                    if (MuninPlan.Final(step)) break;
                }
            }
            finally { s_collect = null; s_rewards = null; }

            // Pages are only handed to MuninPages after the loop, so the whole visit reads as one
            // sequence. With all-at-once off, each step was already shown directly by Show.
            if (all) MuninPages.Start(p, pages);
            // Produces, for example, "intro, task:beacons (2 pages); rewards: none".
            RavenIslePlugin.Log.LogInfo("Munin talk with " + p.GetPlayerName() + ": " + string.Join(", ", stepsDone.ToArray()) + (all ? " (" + pages.Count + " page" + (pages.Count == 1 ? "" : "s") + ")" : " (one step per talk)") + "; rewards: " + (rewards.Count > 0 ? string.Join(", ", rewards.ToArray()) : "none"));
        }

        // The character as the planner needs it: the isle's progress plus
        // this character's own claims.
        internal static MuninState LiveState(Player p)
        {
            // Each field is recomputed from live state on every call. That is why steps run by Do
            // must change state immediately.
            var s = new MuninState
            {
                IntroHeard = IsleState.Get(p, "intro") != null,
                HeirloomsMissing = MissingHeirlooms(p).Count > 0,
                HoardsComplete = Hoards.Complete(),
                RavenstoneComplete = Ravenstone.Complete(),
                SkullDue = SkullDue(p),
            };
            // Every main id is listed. Complete and Claimed are recorded independently, so a quest
            // can be complete but unclaimed.
            foreach (Quest q in Main)
            {
                s.MainIds.Add(q.Id);
                if (q.Complete()) s.Complete.Add(q.Id);
                if (Claimed(p, q)) s.Claimed.Add(q.Id);
            }
            // The side and bonus quests only contribute claims here. Their completion is carried
            // by the two flags above.
            if (Claimed(p, Hoards)) s.Claimed.Add(Hoards.Id);
            if (Claimed(p, Ravenstone)) s.Claimed.Add(Ravenstone.Id);
            return s;
        }

        // One step. Side effects land on the character immediately (intro
        // flag, items), because the planner re-reads the character before
        // the next step.
        static void Do(Player p, string step)
        {
            // Exact step names are checked first, then the "claim:" and "task:" prefixes. Any
            // other step falls through to the quiet-isle hoard talk at the end.
            if (step == "intro")
            {
                IsleState.Put(p, "intro", "1");
                Show("Munin", Intro);
                return;
            }
            if (step == "heirlooms")
            {
                ReturnLostHeirlooms(p);
                return;
            }
            if (step == "skull")
            {
                GiveSkull(p);
                return;
            }
            if (step.StartsWith("claim:"))
            {
                // Removes the six-character "claim:" prefix, e.g. "claim:mine" gives "mine".
                string id = step.Substring(6);
                // An id that matches no quest yields null, and the step is then silently ignored.
                Quest q = id == Hoards.Id ? Hoards
                    : id == Ravenstone.Id ? Ravenstone
                    : Main.Find(m => m.Id == id);
                if (q != null) Claim(p, q);
                return;
            }
            if (step.StartsWith("task:"))
            {
                // Removes the five-character "task:" prefix. Only main quests can be a task step.
                string id = step.Substring(5);
                Quest q = Main.Find(m => m.Id == id);
                if (q == null) return;
                // Marking the quest heard is what makes Pending stop reporting "task" for it.
                IsleState.AddToSet(p, "heard", q.Id);
                Show("Munin: " + q.Title, q.Talk + "\n\n<color=#ffd27f>" + q.Objective() + "</color>");
                return;
            }
            // Point at the side quest until it is claimed.
            string hoardTip = Claimed(p, Hoards) ? "" : "\n\n<color=#ffd27f>" + Hoards.Objective() + "</color>";
            // An empty string means every hoard is found, which drops the whole "Still hidden"
            // paragraph.
            string remaining = TrackerText.StillToFind(id => IsleState.Has("hoard_" + id));
            string hoardLocate = remaining.Length == 0 ? "" : "\n\nStill hidden: " + remaining + ". Look high up: on cliffs, crags and the tops of ruins. Each is a treasure chest with loot of its own" +
                (RavenIslePlugin.HoardRavensOn.Value ? ", and one of my brothers sits on each until it is opened. Some don't look like chests at all: a mound of earth, a loose stone slab, a stone chest" : "") +
                ". Open them all, then come back to me.";
            // The hoard objective tip is appended only while the hoard quest is unclaimed.
            Show("Munin", "The isle is quiet now. Come and go as you please: the stones remember you.\n\n" + Hoards.Talk + hoardLocate + hoardTip);
        }

        // What Munin would say or do next for this character, without ever
        // repeating himself: the intro, a lost heirloom, a reward not yet
        // claimed, the next task, or nothing at all.
        public static string Pending(Player p)
        {
            // Mirrors the planner's priorities without changing anything: intro, then lost
            // heirlooms, then rewards, then an unheard task.
            if (p == null) return null;
            if (IsleState.Get(p, "intro") == null) return "intro";
            if (MissingHeirlooms(p).Count > 0) return "heirlooms";
            Quest active = null;
            // Stops at the first unclaimed main quest. For example, if beacons is claimed and mine
            // is complete but unclaimed, the result is "reward". If mine is incomplete, it becomes
            // the active quest.
            foreach (Quest q in Main)
            {
                if (Claimed(p, q)) continue;
                if (q.Complete()) return "reward";
                active = q;
                break;
            }
            if (!Claimed(p, Hoards) && Hoards.Complete()) return "reward";
            if (!Claimed(p, Ravenstone) && Ravenstone.Complete()) return "reward";
            if (SkullDue(p)) return "reward";
            // A task is only pending while the active quest's talk has not been heard. A heard but
            // unfinished quest gives null.
            if (active != null && !IsleState.InSet(p, "heard", active.Id)) return "task";
            return null;
        }

        // Heirlooms the isle has found that this character neither carries
        // nor has laid on the altar, while the Warden still sleeps.
        static List<int> MissingHeirlooms(Player p)
        {
            var missing = new List<int>();
            // Once the Warden wakes or falls, no heirloom is ever handed back.
            if (IsleState.WardenAwake || IsleState.WardenSlain) return missing;
            for (int i = 0; i < 3; i++)
            {
                // Index i pairs the flag "heir" + (i + 1) with Heirlooms[i]. For example, i = 0
                // checks heir1 and the first heirloom item.
                if (IsleState.Has("heir" + (i + 1)) && !IsleAltar.IsLaid(i) && !IsleItems.Has(p, IsleItems.Heirlooms[i]))
                    missing.Add(i);
            }
            return missing;
        }

        static bool ReturnLostHeirlooms(Player p)
        {
            string names = null;
            foreach (int i in MissingHeirlooms(p))
            {
                IsleItems.Give(p, IsleItems.Heirlooms[i]);
                string name = i == 0 ? "Hrafn's Eye" : i == 1 ? "Hrafn's Heart" : "Hrafn's Tear";
                // Joins the names pairwise, e.g. the Eye and the Tear give "Hrafn's Eye and
                // Hrafn's Tear".
                names = names == null ? name : names + " and " + name;
            }
            // Nothing missing means nothing is shown and nothing is recorded.
            if (names == null) return false;
            s_rewards?.Add(names + " given back");
            Show("Munin", "My brothers keep watch over Hrafn's heirlooms, wherever they end up. Take " + names + ": the altar must have all three, and you should not have to go looking twice.");
            return true;
        }

        static bool SkullDue(Player p)
        {
            // Due only when all of these hold: the Warden is slain, the setting is on, no skull
            // has been laid on the isle, this character carries none, and it has never been gifted
            // one.
            return IsleState.WardenSlain && RavenIslePlugin.SkullPower.Value && !IsleState.Has("skull_laid") && !IsleItems.Has(p, "RI_TrophyWarden") && !IsleState.InSet(p, "gifts", "skull");
        }

        // Once the Warden is slain, Munin gives its skull for the barrow
        // altar: one per character, and not while one is carried or laid.
        static bool GiveSkull(Player p)
        {
            if (!SkullDue(p)) return false;
            // The gift is recorded first, so SkullDue is false from here on and a second call
            // returns false.
            IsleState.AddToSet(p, "gifts", "skull");
            IsleItems.Give(p, "RI_TrophyWarden");
            s_rewards?.Add("Warden's skull");
            Show("Munin", "My brothers picked the Warden's bones clean, and brought you this. Lay its skull on the barrow altar, and they will watch over you: Hrafn's watch, for anyone who asks there.");
            RavenIslePlugin.Log.LogInfo("Munin gave " + p.GetPlayerName() + " a Warden's skull for the altar");
            return true;
        }

        static void Claim(Player p, Quest q)
        {
            // The claim is recorded before the rewards are paid.
            IsleState.AddToSet(p, "claimed", q.Id);
            // The base coins are scaled and rounded, e.g. 150 at a scale of 1.5 gives 225. A scale
            // of 0 pays nothing and omits the reward line.
            int coins = UnityEngine.Mathf.RoundToInt(q.Coins * RavenIslePlugin.RewardScale.Value);
            if (coins > 0) IsleItems.Give(p, "Coins", coins);
            if (q.Extra != null) q.Extra(p);
            // Log fragment, e.g. "warden 500 coins + items".
            string bit = q.Id + (coins > 0 ? " " + coins + " coins" : "") + (q.Extra != null ? " + items" : "");
            s_rewards?.Add(bit);
            Show("Munin: " + q.Title, q.Done + (coins > 0 ? "\n\n<color=#ffd27f>Reward: " + coins + " coins</color>" : ""));
        }

        // Routes through the page collector on a guided Munin talk; otherwise
        // straight to the reader.
        public static void Show(string topic, string text)
        {
            // During a collecting talk the text becomes a page and nothing is shown yet.
            if (s_collect != null)
            {
                s_collect.Add(new KeyValuePair<string, string>(topic, text));
                return;
            }
            // With no viewer present, the text is dropped.
            if (TextViewer.instance != null)
                TextViewer.instance.ShowText(TextViewer.Style.Raven, topic, text, true);
        }

        // ---- Announcements ----

        public static void Announce(string msg)
        {
            // Logs the message even when there is no HUD to show it.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false, true);
            RavenIslePlugin.Log.LogInfo(msg);
        }

        // ---- World-state watcher ----

        public static void Tick(Player p)
        {
            // Nothing is watched before the zone system exists.
            if (p == null || ZoneSystem.instance == null) return;

            // Pick up key/heirloom possessions
            if (IsleItems.Has(p, "RI_EmberKey")) IsleState.Set("emberkey");
            // Tick only ever sets these flags. Dropping an item later does not clear its flag
            // here.
            if (IsleItems.Has(p, "RI_FrostKey")) IsleState.Set("frostkey");
            if (IsleItems.Has(p, "RI_HeirloomMist")) IsleState.Set("heir1");
            if (IsleItems.Has(p, "RI_HeirloomEmber")) IsleState.Set("heir2");
            if (IsleItems.Has(p, "RI_HeirloomFrost")) IsleState.Set("heir3");

            // Announce transitions we see happen: on the isle always, elsewhere
            // only when messages are shared.
            bool onIsle = Realm.In(p.transform.position);
            bool share = RavenIslePlugin.ShareMessages.Value;
            foreach (string k in Watched)
            {
                bool cur = IsleState.Has(k);
                bool prev;
                // The first sighting of a flag is stored as the baseline without an announcement.
                // Flags already set at startup or after ResetSeen therefore stay quiet.
                if (!s_seen.TryGetValue(k, out prev)) { s_seen[k] = cur; continue; }
                if (cur == prev) continue;
                s_seen[k] = cur;
                // Only a rise from false to true is announced. A flag that clears just updates the
                // baseline.
                if (!cur) continue;
                if (!(onIsle || share)) continue;
                // Returns null for warden_awake, so that flag is tracked but never announced.
                string text = WatchedText(k);
                if (text != null)
                {
                    // With sharing on, the message goes through IsleShare under a "key_" prefixed
                    // id instead of the centre-screen HUD.
                    if (share) IsleShare.ShowLocal("key_" + k, text, "the world's progress, seen by this game");
                    else Announce(text);
                }
            }
        }

        public static string WatchedText(string k)
        {
            switch (k)
            {
                case "emberkey": return "The Ember key has been found. The Ember gate is unsealed!";
                case "frostkey": return "The Frost key has been found. The Frost gate is unsealed!";
                case "heir1": return "Hrafn's Eye has been found (heirloom 1/3)";
                case "heir2": return "Hrafn's Heart has been found (heirloom 2/3)";
                case "heir3": return "Hrafn's Tear has been found (heirloom 3/3)";
                case "warden_slain": return "The Barrow Warden has fallen. The way home is open!";
            }
            return null;
        }

        // Forget what was seen: the next Tick takes the current state as its baseline.
        public static void ResetSeen() { s_seen.Clear(); }
        /// <summary>
        /// Shared across all Tick calls, since the class is static.
        /// </summary>
        static readonly Dictionary<string, bool> s_seen = new Dictionary<string, bool>();
        /// <summary>
        /// Every flag that Tick compares against its baseline.
        /// </summary>
        static readonly string[] Watched = { "emberkey", "frostkey", "heir1", "heir2", "heir3", "warden_awake", "warden_slain" };

        // "Find X in Y", for whichever of the key and the heirloom are still missing.
        static string Find(string keyId, string keyName, string heirId, string heirName, string where)
        {
            bool keyDone = IsleState.Has(keyId);
            bool heirDone = IsleState.Has(heirId);
            // A missing key and a missing heirloom are named together. If only one has been found,
            // only the other is named, e.g. "Find Hrafn's Eye in the Infested Mine (Mistwood)".
            string what = keyDone && !heirDone ? heirName : heirDone && !keyDone ? keyName : keyName + " and " + heirName;
            return "Find " + what + " in " + where;
        }

        // ---- Map + compass tracker ----

        // The hoards still to find, as the tracker words them.
        internal static string HoardsLeft()
        {
            // A hoard counts as found through the isle flag "hoard_" plus its id.
            return TrackerText.HoardsLeft(id => IsleState.Has("hoard_" + id));
        }

        // Which part of the isle a hoard sits in.
        internal static string HoardRegion(string id)
        {
            // Mistwood holds two hoards, so two ids share it. An unknown id is returned unchanged.
            switch (id)
            {
                case "landing": return "the Landing";
                case "mistspire":
                case "mistbay": return "Mistwood";
                case "ashcrater": return "the Ashfields";
                case "frostcliff": return "Frostpeak";
                case "summit": return "the summit";
                default: return id;
            }
        }
        /// <summary>
        /// Drawing is delegated entirely to Tracker.
        /// </summary>
        public static void DrawTracker() { Tracker.Draw(); }
    }
}
