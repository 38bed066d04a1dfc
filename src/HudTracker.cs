/*
 * Builds and draws a text panel in the top-right of the screen while the local player is on the
 * isle. Tracker.Draw checks visibility, then calls Refresh at most every half second. Refresh
 * copies player, quest and config values into one shared TrackerState and asks TrackerText.Lines
 * for a title, an objective and hint lines. Draw then stacks those as shadowed labels, and
 * rebuilds its cached GUI styles only when the scale changes. TrackerText holds the text and size
 * rules as plain static functions, apart from the game objects.
 */
using BepInEx.Logging;
using UnityEngine;

namespace RavenIsle
{
    // The readable, testable half of the tracker.
    public static class TrackerText
    {
        public const string HoardWhat = "Six treasure chests hidden in high places. Each has its own loot. Open all six, then talk to Munin for his reward.";
        public const string HoardLook = "Look for a chest with a raven sitting on it and a blue glow. Some don't look like chests: a mound of earth with a chest in it, a loose stone slab, a stone chest.";
        public const string MuninLine = "Talk to Munin by the fire at the Landing: he has something for you";

        // Which of the eight points a bearing is closest to.
        public static readonly string[] Points =
        {
            "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west"
        };

        /// <summary>
        /// Returns one of the eight names in Points. For example, dx = 1 and dz = 1 give Atan2 =
        /// 45°, 45 / 45 = 1, which is "north-east". dx = -1 and dz = 0 give -90°, which becomes
        /// 270°, index 6, "west".
        /// </summary>
        public static string Compass(double dx, double dz)
        {
            // Atan2(dx, dz): angle measured from north (dz) towards east (dx).
            double degrees = System.Math.Atan2(dx, dz) * 180.0 / System.Math.PI;
            // Atan2 returns -180..180, so negative bearings are moved into 0..360 before they are
            // divided into sectors.
            if (degrees < 0) degrees += 360;
            // The % 8 folds bearings near 360 back to north: 350° / 45 = 7.78, which rounds to 8,
            // and 8 % 8 = 0. Math.Round uses banker's rounding here, so an exact half goes to the
            // even index: 22.5° gives 0.5, then 0 (north), and 67.5° gives 1.5, then 2 (east).
            int point = (int)System.Math.Round(degrees / 45.0) % 8;
            return Points[point];
        }

        // Rounds to the nearest 50 m, halves away from zero.
        public static int Round50(double metres)
            => (int)(System.Math.Round(metres / 50.0, System.MidpointRounding.AwayFromZero) * 50.0);

        // Within 50 m the chest is "right here"; further off, a rounded distance and
        // the compass point it lies in.
        public static string Nearest(double px, double pz, System.Collections.Generic.IEnumerable<double[]> spots)
        {
            // Compares squared distances, so the square root is taken only once, for the winning
            // spot.
            double best = double.MaxValue;
            double nx = 0, nz = 0;
            foreach (var s in spots)
            {
                double d = (s[0] - px) * (s[0] - px) + (s[1] - pz) * (s[1] - pz);
                if (d < best) { best = d; nx = s[0]; nz = s[1]; }
            }
            // An empty spots list leaves best unchanged, so the caller gets null and adds no line.
            if (best == double.MaxValue) return null;
            int m = Round50(System.Math.Sqrt(best));
            // best is still squared, so comparing it against 50 * 50 means within 50 m. A chest 74
            // m away gives m = Round50(74) = 50, and 75 m gives 100.
            return best < 50 * 50
                ? "Nearest unopened chest: right here, within 50 m"
                : "Nearest unopened chest: about " + m + " m " + Compass(nx - px, nz - pz) + " of you";
        }

        // The regions down to the last chests: "- left: Mistwood, Frostpeak".
        public static string HoardsLeft(System.Func<string, bool> opened)
        {
            // Each region is added once, in the order its first unopened id appears in
            // IsleState.HoardIds. When every hoard is opened, the result is an empty string
            // instead of " - left: ".
            var regions = new System.Collections.Generic.List<string>();
            foreach (string id in IsleState.HoardIds)
            {
                if (opened(id)) continue;
                var r = Quests.HoardRegion(id);
                if (!regions.Contains(r)) regions.Add(r);
            }
            return regions.Count == 0 ? "" : " - left: " + string.Join(", ", regions.ToArray());
        }

        // What's left, down to how many in each place, grouped by region.
        public static string StillToFind(System.Func<string, bool> opened)
        {
            // A list of pairs instead of a dictionary keeps the regions in HoardIds order.
            // FindIndex finds the existing entry, and a pair is immutable, so its count goes up by
            // writing a new pair.
            var left = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
            foreach (string id in IsleState.HoardIds)
            {
                if (opened(id)) continue;
                string where = Quests.HoardRegion(id);
                int at = left.FindIndex(kv => kv.Key == where);
                if (at < 0) left.Add(new System.Collections.Generic.KeyValuePair<string, int>(where, 1));
                else left[at] = new System.Collections.Generic.KeyValuePair<string, int>(where, left[at].Value + 1);
            }
            var parts = new System.Collections.Generic.List<string>();
            foreach (var kv in left)
            {
                // Counts of one and two are spelled out and higher counts use digits. The
                // preposition depends on the place: "at" for the Landing, "on" for the summit,
                // "in" for anywhere else.
                string count = kv.Value == 1 ? "one" : kv.Value == 2 ? "two" : kv.Value.ToString();
                parts.Add(count + (kv.Key == "the Landing" ? " at " : kv.Key == "the summit" ? " on " : " in ") + kv.Key);
            }
            // Joins like a sentence. For example, parts ["two in A", "one at the Landing", "3 in
            // B"] become "two in A, one at the Landing and 3 in B".
            if (parts.Count == 0) return "";
            if (parts.Count == 1) return parts[0];
            return string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray())
                + " and " + parts[parts.Count - 1];
        }

        // Null when there's nothing left to point at: the whole isle done - in which
        // case leave the screen alone rather than point at nothing.
        public static System.Collections.Generic.List<string> Lines(TrackerState s, out string title, out string objective)
        {
            // Works through the cases in priority order: intro not yet heard, then the active
            // quest's hints, then hidden chests and the optional skull steps, then the Munin
            // banner. Returning an empty list keeps the panel visible; only null hides it.
            title = "Raven Isle";
            objective = null;
            var hints = new System.Collections.Generic.List<string>();

            // Before the intro, only the title and this objective show. The early return also
            // skips the Munin banner at the end.
            if (!s.IntroHeard)
            {
                objective = "Talk to Munin by the fire at the Landing";
                return hints;
            }

            // The active quest's own Objective text is used as the objective. The switch only adds
            // hint lines, and an unknown quest id adds none.
            if (s.Quest != null)
            {
                title = "Raven Isle - " + s.QuestTitle;
                objective = s.Objective;
                switch (s.Quest)
                {
                    case "beacons":
                        var names = new[] { "east of the Landing", "west of the Landing", "on the Mistwood shore, far west" };
                        var burning = new System.Collections.Generic.List<string>();
                        var dark = new System.Collections.Generic.List<string>();
                        // s.Beacons[i] lines up with names[i], and each beacon is sorted into the
                        // burning or dark list by its flag.
                        for (int i = 0; i < 3; i++)
                            (s.Beacons[i] ? burning : dark).Add(names[i]);
                        hints.Add("Still dark: " + string.Join("; ", dark.ToArray()) + ". Feed each one wood (use it with wood in your inventory).");
                        if (burning.Count > 0)
                            hints.Add("Burning: " + string.Join("; ", burning.ToArray()) + ".");
                        break;
                    case "mine":
                        hints.Add("The Infested Mine is in Mistwood, west of the Landing (marked on your map). Go down to its deepest chest: it holds the Ember key and Hrafn's Eye. Carry them out.");
                        break;
                    case "fortress":
                        hints.Add("Go through the Ember gate, north-east of the Landing, into the Ashfields. The Charred Fortress is there: one of its chests has the Frost key and Hrafn's Heart. Mind the lava.");
                        break;
                    case "frosthall":
                        hints.Add("Go through the Frost gate, at the north end of the Ashfields, into Frostpeak. Hrafn's Tear is inside the Frozen Hall, which opens for you now.");
                        break;
                    case "warden":
                        if (!s.WardenAwake)
                            hints.Add("Climb the Warden's stair from Frostpeak to the summit and lay Eye, Heart and Tear on the barrow altar (use it). He wakes when all three are in.");
                        else
                            hints.Add("He raises his dead at two-thirds and one-third health." + (s.WardenOnlyPlayers ? " Only players and tamed animals can hurt him." : ""));
                        break;
                }
            }
            else
            {
                // The chest section appears only while some hoards are unopened, so once all of
                // them are open it adds nothing.
                if (s.HoardsOpened.Count < IsleState.HoardIds.Length)
                {
                    title = "Raven Isle - Hidden chests";
                    objective = s.HoardObjective;
                    hints.Add(HoardWhat);
                    if (s.HoardRavens)
                        hints.Add(HoardLook);
                    hints.Add("Still to find: " + StillToFind(id => s.HoardsOpened.Contains(id)) + ".");
                    // The nearest-chest line is built from the unopened spots in
                    // IsleLayout.Hoards, measured against the player's local X/Z from Refresh.
                    if (s.ChestHints)
                    {
                        var left = new System.Collections.Generic.List<double[]>();
                        foreach (var spot in IsleLayout.Hoards)
                            if (!s.HoardsOpened.Contains(spot.Id)) left.Add(new[] { spot.X, spot.Z });
                        {
                            string line = Nearest(s.PlayerX, s.PlayerZ, left);
                            if (line != null) hints.Add(line + ".");
                        }
                    }
                }
                // The skull steps come one at a time: first laying the skull, then, once it is
                // laid, taking the watch. Neither shows when SkullPower is off.
                if (s.WardenSlain)
                {
                    if (s.SkullPower && !s.SkullLaid)
                        hints.Add("Optional: lay the Warden's skull on the barrow altar for Hrafn's watch (Munin has one if yours is gone).");
                    else if (s.SkullPower && !s.HasWatch)
                        hints.Add("Optional: take Hrafn's watch, a forsaken power, at the barrow altar.");
                }
                // Getting here with no objective means there is no quest and no chest section. The
                // panel hides only if there are also no skull hints and Munin has nothing waiting.
                if (objective == null)
                {
                    if (hints.Count == 0 && !s.MuninHasSomething)
                        return null;
                    title = "Raven Isle";
                    // An empty objective is skipped by Draw, so a panel that shows only the Munin
                    // banner has no objective line.
                    objective = hints.Count > 0 ? "All tasks done" : "";
                }
            }

            // The bold tags work because Draw's styles turn on richText. Inserting at index 0 puts
            // the banner above every other hint.
            if (s.MuninHasSomething)
                hints.Insert(0, "<b>" + MuninLine + "</b>");
            return hints;
        }

        /// <summary>
        /// Clamps the setting to 0.5..3 and scales it against a 1080-pixel-high screen. Setting 1
        /// at 2160 px gives 2. At 100 px the height is raised to 240, so 240 / 1080 = 0.22.
        /// </summary>
        public static float Scale(float setting, int screenHeight)
            => Mathf.Clamp(setting, 0.5f, 3f) * Mathf.Max(240, screenHeight) / 1080f;

        /// <summary>
        /// At scale 0.22 a 17-point title gives RoundToInt(3.78) = 4, which is raised to the
        /// 8-point floor.
        /// </summary>
        public static int Font(float baseSize, float scale)
            => Mathf.Max(8, Mathf.RoundToInt(baseSize * scale));
    }

    // The hints along the top-right, shown while on the isle.
    public static class Tracker
    {
        /// <summary>
        /// The styles are created in Draw, because GUI.skin can only be used during GUI calls. They
        /// are kept until the scale changes.
        /// </summary>
        private static GUIStyle s_title, s_line, s_hint;
        /// <summary>
        /// -1 can never match a real scale, so the first Draw always builds the styles.
        /// </summary>
        private static float s_scale = -1f;
        /// <summary>
        /// The Time.time at which the next Refresh may run. ResetSession sets it to 0 so the next
        /// Draw refreshes at once.
        /// </summary>
        private static float s_next;
        private static System.Collections.Generic.List<string> s_hints;
        private static string s_titleText;
        private static string s_objective;
        /// <summary>
        /// These limit logging: a line is logged only when its key differs from the last one, and
        /// at most 20 times per session.
        /// </summary>
        private static string s_lastLogged;
        private static int s_logs;
        /// <summary>
        /// A single instance is reused on every refresh, so Refresh must overwrite every field it
        /// uses and clear HoardsOpened first.
        /// </summary>
        private static readonly TrackerState s_state = new TrackerState();

        public static void Draw()
        {
            Player p = Player.m_localPlayer;
            // Nothing is drawn or refreshed off the isle, while the HUD is hidden, or while the
            // map, inventory or menu is open, so the state may be stale by up to half a second
            // when the panel comes back.
            if (p == null || !RavenIslePlugin.ShowTracker.Value || !Realm.In(p.transform.position)) return;
            if (Hud.instance == null || Hud.IsUserHidden() || Minimap.IsOpen()
                || InventoryGui.IsVisible() || Menu.IsVisible()) return;

            // Throttles the state gathering to twice a second, while drawing still runs on every
            // call.
            if (Time.time >= s_next)
            {
                s_next = Time.time + 0.5f;
                Refresh(p);
            }
            // Null means Lines decided that nothing is left, so the whole panel is skipped.
            if (s_hints == null) return;

            float scale = TrackerText.Scale(RavenIslePlugin.TrackerSize.Value, Screen.height);
            // The 0.001 tolerance avoids rebuilding the three styles because of tiny float
            // differences from one frame to the next.
            if (s_title == null || Mathf.Abs(scale - s_scale) > 0.001f)
            {
                s_scale = scale;
                s_title = new GUIStyle(GUI.skin.label)
                {
                    fontSize = TrackerText.Font(17, scale), fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperRight, richText = true, wordWrap = true
                };
                s_line = new GUIStyle(GUI.skin.label)
                {
                    fontSize = TrackerText.Font(15, scale), alignment = TextAnchor.UpperRight,
                    richText = true, wordWrap = true
                };
                s_hint = new GUIStyle(GUI.skin.label)
                {
                    fontSize = TrackerText.Font(13, scale), alignment = TextAnchor.UpperRight,
                    richText = true, wordWrap = true
                };
            }

            // The panel width is 380 px times the scale, but never more than 45% of the screen
            // width. It sits 24 px times the scale from the right edge.
            float width = Mathf.Min(380 * scale, Screen.width * 0.45f);
            float x = Screen.width - width - 24 * scale;
            // TrackerHeight is read as a fraction of the screen height, for the top of the first
            // block.
            float y = Screen.height * RavenIslePlugin.TrackerHeight.Value;

            // Each Block returns the y just below itself, so the title, objective and hints stack
            // downwards without overlapping.
            y = Block(x, y, width, "<color=#d9c6ff>" + s_titleText + "</color>", s_title);
            if (!string.IsNullOrEmpty(s_objective))
                y = Block(x, y, width, s_objective, s_line);
            y += 2 * scale;
            foreach (string hint in s_hints)
                y = Block(x, y, width, "<color=#c8c8c8>" + hint + "</color>", s_hint);
        }

        // Returns the y below the block.
        private static float Block(float x, float y, float w, string text, GUIStyle style)
        {
            // The height is measured on the text with its colour tags removed, and the
            // word-wrapped width w is passed, so long hints take several lines of height.
            float h = style.CalcHeight(new GUIContent(StripColor(text)), w);
            Shadow(new Rect(x, y, w, h), text, style);
            return y + h;
        }

        private static void Refresh(Player p)
        {
            // Each field is refilled from live game and config values. The fields mirror
            // TrackerState so that Lines never touches the game itself.
            var s = s_state;
            s.IntroHeard = IsleState.Get(p, "intro") != null;
            string pending = Quests.Pending(p);
            s.MuninHasSomething = pending == "reward" || pending == "heirlooms";
            Quest q = Quests.Current();
            s.Quest = q != null ? q.Id : null;
            s.QuestTitle = q != null ? q.Title : null;
            s.Objective = q != null ? q.Objective() : null;
            for (int i = 0; i < 3; i++) s.Beacons[i] = IsleState.Has("beacon_" + IsleState.BeaconIds[i]);
            s.WardenAwake = IsleState.WardenAwake;
            s.WardenSlain = IsleState.WardenSlain;
            s.WardenOnlyPlayers = RavenIslePlugin.WardenOnlyPlayers.Value;
            // Cleared before refilling, because the shared state would otherwise keep ids from
            // earlier refreshes.
            s.HoardsOpened.Clear();
            foreach (string id in IsleState.HoardIds)
                if (IsleState.Has("hoard_" + id)) s.HoardsOpened.Add(id);
            s.HoardsClaimed = Quests.Claimed(p, Quests.Hoards);
            s.HoardObjective = Quests.Hoards.Objective();
            s.ChestHints = RavenIslePlugin.ChestHints.Value;
            s.HoardRavens = RavenIslePlugin.HoardRavensOn.Value;
            Vector3 pos = p.transform.position;
            // Converts the world position into the isle's local X/Z, which are the coordinates the
            // chest spots in IsleLayout are compared in.
            Realm.ToLocal(pos, out s.PlayerX, out s.PlayerZ);
            s.SkullPower = RavenIslePlugin.SkullPower.Value;
            s.SkullLaid = IsleState.Has("skull_laid");
            s.HasWatch = Rewards.HasPower(p);

            s_hints = TrackerText.Lines(s, out s_titleText, out s_objective);

            // The key covers only the title, the objective and the first hint, so changes further
            // down the list are not logged again.
            string line = s_titleText + "|" + s_objective + "|" + (s_hints != null && s_hints.Count > 0 ? s_hints[0] : "");
            // Both the last key and the counter are reset by ResetSession, so each session logs up
            // to 20 changes.
            if (line != s_lastLogged && s_logs < 20)
            {
                s_lastLogged = line;
                s_logs++;
                RavenIslePlugin.Log.LogInfo("Tracker: " + (s_hints == null ? "hidden (nothing left to do)" : s_titleText + " | " + s_objective + " | " + string.Join(" | ", s_hints.ToArray()))
                    + " (size " + RavenIslePlugin.TrackerSize.Value.ToString("0.##") + " x screen " + Screen.height + "/1080 = "
                    + TrackerText.Scale(RavenIslePlugin.TrackerSize.Value, Screen.height).ToString("0.##") + ")");
            }
        }

        /// <summary>
        /// Clears the cached text so nothing from the previous session shows until the next Draw
        /// refreshes it at once.
        /// </summary>
        public static void ResetSession()
        {
            s_next = 0;
            s_hints = null;
            s_lastLogged = null;
            s_logs = 0;
        }

        private static void Shadow(Rect r, string text, GUIStyle style)
        {
            Color prev = GUI.color;
            // GUI.color tints the label, so the shadow is drawn 1.5 px down and right in 80% black
            // and the colour is restored before the real text. The colour tags are stripped from
            // the shadow because they would override the tint.
            GUI.color = new Color(0, 0, 0, 0.8f);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), StripColor(text), style);
            GUI.color = prev;
            GUI.Label(r, text, style);
        }

        /// <summary>
        /// Only colour tags are removed; other rich-text tags such as the Munin banner's bold tags
        /// stay.
        /// </summary>
        private static string StripColor(string s)
            => System.Text.RegularExpressions.Regex.Replace(s, "<color=[^>]*>|</color>", "");
    }
}
