/*
 * Tests Munin, the quests and the tracker, both in a running world and through the pure helpers
 * behind them (MuninPlan, MuninComes.Decide and TrackerText). The world tests share small helpers.
 * Arrive starts a fresh world and teleports the player, Walk sets the player onto the ground and
 * steps frames, and Talk interacts with Munin. Talk returns the Shown.Lines index from which that
 * talk's pages appear, and Close presses Escape to move past a page. Progress is driven by setting
 * world keys with IsleState.Set or per-player values with IsleState.Put. The results are read back
 * from Shown.Lines, GUI.Drawn, the inventory or Quests.Current().
 */
using System.Collections.Generic;
using System.Linq;
using RavenIsle;
using UnityEngine;
using Xunit;

// Munin and the quests: at the camp and coming to you, his talks, progress, beacons, gates, lore stones, the tracker.
public class QuestTests
{
    static Vector3 Ground(Vector3 v) { v.y = ZoneSystem.instance.GetGroundHeight(v); return v; }
    static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    static Vector3 Camp => IsleBuilder.KeeperPoint();
    /// <summary>
    /// Out is the flat unit direction from the camp toward the arrival point. Side is perpendicular
    /// to it in the horizontal plane, so Camp + Side * d stands beside the camp.
    /// </summary>
    static Vector3 Out => Flat(IsleBuilder.ArrivalPoint() - Camp).normalized;
    static Vector3 Side => Vector3.Cross(Vector3.up, Out);
    /// <summary>
    /// This is null when no KeeperNpc exists. A test uses that to check that Munin has been removed
    /// once the player is far from the camp.
    /// </summary>
    static Transform Munin => Object.FindObjectsOfType<KeeperNpc>().SingleOrDefault()?.m_root;
    static float Off(Vector3 a, Vector3 b) => Vector3.Distance(Flat(a), Flat(b));
    /// <summary>
    /// Only lines starting with [text] are kept, which are the pages Munin shows, from the given
    /// index onward.
    /// </summary>
    static List<string> Texts(int from) => Shown.Lines.Skip(from).Where(l => l.StartsWith("[text]")).ToList();
    /// <summary>
    /// Every second drawn control is kept, starting with the first, and their texts are joined with
    /// "|". The tracker assertions compare against these strings.
    /// </summary>
    static string Drawn => string.Join("|", GUI.Drawn.Where((d, i) => i % 2 == 0).Select(d => d.text));
    /// <summary>
    /// The position is set directly, with no teleport, so Munin and the tracker only react during
    /// the frames stepped afterwards.
    /// </summary>
    static void Walk(Player p, Vector3 to, float wait = 1f) { p.transform.position = Ground(to); Play.Run(wait); }
    static void Close() { Input.Press(KeyCode.Escape); Play.Run(1f); }
    static void Keys(params string[] keys) { foreach (string k in keys) IsleState.Set(k); }
    static readonly string[] Beacons = { "beacon_east", "beacon_west", "beacon_mist" };
    /// <summary>
    /// Items are counted by their shared display name, taken from the prefab that IsleItems maps
    /// the given name to.
    /// </summary>
    static int Count(Player p, string item) => p.GetInventory().CountItems(IsleItems.Prefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    const string Greet = "[chat] Munin: Over here, by the fire. Come, talk to me.";

    static Player Arrive(Vector3 at)
    {
        Player p = Play.World();
        p.TeleportTo(at, Quaternion.identity, true);
        Play.Run(8.5f);
        return p;
    }

    /// <summary>
    /// The count is read before interacting, so Texts(from) returns only pages from this talk
    /// onward.
    /// </summary>
    static int Talk(Player p)
    {
        int from = Shown.Lines.Count;
        p.Interact(Munin.GetComponentInChildren<KeeperNpc>().gameObject, false, false);
        Play.Run(0.5f);
        return from;
    }

    /// <summary>
    /// With MuninComes off, he stands on the ground at the camp facing Out, and his talk sphere of
    /// radius 0.74 is his only collider. The greeting appears only after the player walks to 10 m
    /// beside the camp, and he then turns toward the player. Once the player is 150 m out he is
    /// gone. With MuninEasyTalk off he comes back with two colliders.
    /// </summary>
    [Fact]
    public void MuninWaitsAtTheCamp()
    {
        using var comes = Play.Set(RavenIslePlugin.MuninComes, false);
        Player p = Arrive(IsleBuilder.ArrivalPoint());
        KeeperNpc m = Munin.GetComponentInChildren<KeeperNpc>();
        Assert.True(Vector3.Distance(Munin.position, Ground(Camp)) < 0.01f && Vector3.Angle(Munin.forward, Out) < 1f);
        Assert.NotNull(m.m_anim);
        Assert.Equal(new Collider[] { m.m_talk }, Munin.GetComponentsInChildren<Collider>());
        Assert.Equal(0.74f, m.m_talk.radius, 2);
        Assert.Contains("Has something to tell you", m.GetHoverText());
        Assert.DoesNotContain(Greet, Shown.Lines);
        Walk(p, Camp + Side * 10f, 2f);
        Assert.Contains(Greet, Shown.Lines);
        Assert.True(Vector3.Angle(Munin.forward, Flat(p.transform.position - Munin.position)) < 1f);
        Walk(p, Camp + Out * 150f);
        Assert.Null(Munin);
        using (Play.Set(RavenIslePlugin.MuninEasyTalk, false)) Walk(p, Camp + Side * 10f);
        Assert.Equal(2, Munin.GetComponentsInChildren<Collider>().Length);
    }

    [Fact]
    public void TalkingToMuninShowsHisPagesInOrder()
    {
        using var comes = Play.Set(RavenIslePlugin.MuninComes, false);
        Player p = Arrive(Camp + Side * 3f);
        Close();
        int from = Talk(p);
        // The first talk shows the intro as page 1 of 2. The next Close reveals page 2, the
        // beacons task, with its objective coloured at (0/3).
        Assert.Equal(new[] { "[text] Munin (1/2): " + Quests.Intro }, Texts(from));
        Close();
        Assert.Equal("[text] Munin: Light the beacons (2/2): " + Quests.Main[0].Talk + "\n\n<color=#ffd27f>Light the beacons (0/3)</color>", Texts(from)[1]);
        Keys(Beacons);
        // With MuninAllAtOnce off each talk shows a single page. RewardScale 2 turns the 100 coins
        // that the beacons give at the default scale into 200.
        using (Play.Set(RavenIslePlugin.MuninAllAtOnce, false))
        using (Play.Set(RavenIslePlugin.RewardScale, 2f))
        {
            from = Talk(p);
            Close();
            Assert.EndsWith("Reward: 200 coins</color>", Texts(from).Single());
            Assert.StartsWith("[text] Munin: The mine under the mist: ", Texts(Talk(p)).Single());
            Close();
        }
        // The mine done, the Eye lost: it comes back, then the reward and the fortress, dropped when you walk off.
        Keys("emberkey", "heir1");
        from = Talk(p);
        Assert.StartsWith("[text] Munin (1/3): My brothers keep watch", Texts(from).Single());
        // Coins go from 200 to 350, so the mine reward adds 150 once RewardScale is back to its
        // default. One heirloom is handed over with it.
        Assert.Equal((1, 350), (Count(p, IsleItems.Heirlooms[0]), Count(p, "Coins")));
        Walk(p, Camp + Side * 20f, 3f);
        Assert.Single(Texts(from));
        Assert.Contains("2 more page(s) dropped", Play.Log);
        // Both finished quests are recorded as claimed, even though the pages after the first were
        // dropped unread.
        Assert.Equal("beacons,mine", string.Join(",", IsleState.GetSet(p, "claimed").OrderBy(s => s)));
    }

    [Fact]
    public void QuestProgressFollowsTheWorldsKeys()
    {
        Player p = Arrive(IsleBuilder.ArrivalPoint());
        Keys(Beacons[0]);
        // Objectives are recomputed from the world keys. One beacon key gives (1/3), and all three
        // move the current quest on to the mine.
        Assert.Equal("Light the beacons (1/3)", Quests.Current().Objective());
        Keys(Beacons);
        Assert.Equal("Find the Ember key and Hrafn's Eye in the Infested Mine (Mistwood)", Quests.Current().Objective());
        // Giving the Ember key item sets its world key, and the centre message appears within 1.1
        // s. Both keys are checked before the objective narrows to the Eye.
        IsleItems.Give(p, "RI_EmberKey");
        Play.Run(1.1f);
        Assert.Contains("[centre] The Ember key has been found. The Ember gate is unsealed!", Shown.Lines);
        Assert.Equal("Find Hrafn's Eye in the Infested Mine (Mistwood)", Quests.Current().Objective());
        // With ShareMessages off, the heirlooms and the Frost key picked up at the world origin
        // still set their keys, but no message about them is shown.
        using (Play.Set(RavenIslePlugin.ShareMessages, false))
        {
            Walk(p, Vector3.zero);
            foreach (string item in IsleItems.Heirlooms.Append("RI_FrostKey")) IsleItems.Give(p, item);
            Play.Run(1.1f);
        }
        Assert.True(new[] { "heir1", "heir2", "heir3", "frostkey" }.All(IsleState.Has));
        Assert.DoesNotContain(Shown.Lines, l => l.Contains("Frost key has") || l.Contains("heirloom"));
        // One laid-heirloom key gives (1/3) on the altar. After warden_awake is set, the objective
        // moves on to the fight.
        Keys(IsleAltar.LaidKeys[0]);
        Assert.Equal("Lay the three heirlooms on the summit altar (1/3)", Quests.Current().Objective());
        Keys("warden_awake");
        Assert.Equal("Slay the Barrow Warden on the summit", Quests.Current().Objective());
    }

    [Fact]
    public void MuninComesToThePlayerAndGoesHome()
    {
        Play.Run(20f); // a greeting waits 20 s after the last one, in any world
        Player p = Arrive(IsleBuilder.ArrivalPoint());
        Vector3 at = Munin.position;
        // He is expected 3.5 m from the player, measured flat and rounded to one decimal, and
        // standing exactly at ground height.
        Assert.Equal((3.5f, ZoneSystem.instance.GetGroundHeight(at)), ((float)System.Math.Round(Off(at, p.transform.position), 1), at.y));
        Assert.Contains(Greet, Shown.Lines);
        // Walked off with an enemy near: he waits; it gone, he follows.
        Vector3 to = p.transform.position - Out * 20f;
        // The static flag is cleared so that the Draugr instantiated next initialises its
        // ZNetView.
        ZNetView.m_forceDisableInit = false;
        GameObject draugr = Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), Ground(to + Side * 5f), Quaternion.identity);
        Walk(p, to, 5f);
        // With the Draugr 5 m beside the player's new spot he stays exactly where he was. One
        // second after it is destroyed, he is back within 3.5 m of the player.
        Assert.Equal(at, Munin.position);
        Object.Destroy(draugr);
        Play.Run(1f);
        at = Munin.position;
        Assert.Equal(3.5f, Off(at, p.transform.position), 1);
        // In a dungeon he waits outside.
        p.transform.position = Ground(to - Out * 20f) + Vector3.up * 5000f;
        Play.Run(5f);
        Assert.Equal(at, Munin.position);
        Walk(p, to);
        // Nothing more to tell: home to his perch 5 s later.
        IsleState.Put(p, "intro", "1");
        IsleState.AddToSet(p, "heard", "beacons");
        Play.Run(4f);
        Assert.Equal(at, Munin.position);
        Play.Run(1.5f);
        Assert.Equal(0f, Off(Munin.position, Camp), 2);
    }

    [Fact]
    public void BeaconsFedWoodFinishTheFirstTask()
    {
        using var comes = Play.Set(RavenIslePlugin.MuninComes, false);
        Player p = Arrive(IsleBuilder.ArrivalPoint());
        IsleState.Put(p, "intro", "1");
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 3);
        // Beacons are looked up by the sylero_ri_id string stored in their ZDO, which gives the
        // keys east, west and mist.
        var b = Object.FindObjectsOfType<IsleBeacon>().ToDictionary(x => x.GetComponent<ZNetView>().GetZDO().GetString("sylero_ri_id", ""));
        using (Play.Set(RavenIslePlugin.ShareMessages, false))
        {
            Walk(p, b["east"].transform.position + Vector3.right * 5f);
            foreach (string id in new[] { "east", "west" }) { p.Interact(b[id].gameObject, false, false); Play.Run(2.5f); }
        }
        p.Interact(b["mist"].gameObject, false, false);
        Play.Run(2.5f);
        // Of the three burn messages, only east (1/3) and mist (3/3) appear. No message for the
        // west beacon is shown.
        Assert.Equal(new[] { "[centre] The East Beacon is burning (1/3)", "[centre] The Mist Beacon is burning (3/3)" }, Shown.Lines.Where(l => l.Contains("Beacon is")));
        // Three beacons are lit from three pieces of wood, so one piece is used per beacon.
        Assert.Equal((3, 0), (IsleState.BeaconsLit(), Count(p, "Wood")));
        Walk(p, Camp + Side * 3f);
        int from = Talk(p);
        // Talking after the beacons shows the done page as 1 of 2 and pays 100 coins. Closing it
        // shows the mine task as page 2.
        Assert.Equal("[text] Munin: Light the beacons (1/2): " + Quests.Main[0].Done + "\n\n<color=#ffd27f>Reward: 100 coins</color>", Texts(from).Single());
        Assert.Equal(100, Count(p, "Coins"));
        Close();
        Assert.StartsWith("[text] Munin: The mine under the mist (2/2): The dvergr", Texts(from)[1]);
    }

    [Fact]
    public void TheEmberGateOpensForItsKey()
    {
        Player p = Arrive(IsleBuilder.ArrivalPoint());
        var gates = Object.FindObjectsOfType<IsleGate>().ToLookup(g => g.Which, g => g.GetComponent<Door>());
        Door d = gates["ember"].First(), frost = gates["frost"].First();
        // A sealed gate names the key it needs in its hover text.
        Assert.Equal(("Ember gate", "Ember gate\n<color=orange>Sealed: needs the Ember key</color>"), (d.GetHoverName(), d.GetHoverText()));
        IsleSite f = IsleLayout.Get("fortress");
        // A plain wood_gate locked with CryptKey is placed 30 units along x from the fortress
        // site. HaveKey must be false for it before the Ember gate opens and true afterwards.
        Door locked = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_gate"), Ground(Realm.ToWorld(f.X + 30, f.Z, 0f)), Quaternion.identity).GetComponent<Door>();
        locked.m_keyItem = ObjectDB.instance.GetItemPrefab("CryptKey").GetComponent<ItemDrop>();
        Assert.False(locked.HaveKey(p));
        p.Interact(d.gameObject, false, false);
        p.Interact(frost.gameObject, false, false);
        Play.Run(0.5f);
        foreach (string g in new[] { "Ember", "Frost" }) Assert.Contains($"[centre] The {g} gate is sealed. It answers only to the {g} key.", Shown.Lines);
        // Using a sealed gate shows a centre message and leaves it at state 0.
        Assert.Equal(0, d.GetState());
        IsleItems.Give(p, "RI_EmberKey");
        p.Interact(d.gameObject, false, false);
        Play.Run(0.5f);
        // After the key is given, using one Ember gate opens every Ember gate, while the Frost
        // gate stays at 0 and the hover text loses its Sealed line.
        Assert.Equal(new[] { true, true }, gates["ember"].Select(g => g.GetState() != 0));
        Assert.True(IsleState.EmberOpen && locked.HaveKey(p) && frost.GetState() == 0);
        Assert.DoesNotContain("Sealed", d.GetHoverText());
    }

    [Fact]
    public void ALoreStoneIsRead()
    {
        Player p = Arrive(IsleBuilder.ArrivalPoint());
        // Lore stones are found by the sylero_ri_id in their ZDO. Reading one shows the topic and
        // text from Lore.Text and adds its id to the player's lore set.
        p.Interact(Object.FindObjectsOfType<IsleLore>().First(l => l.GetComponent<ZNetView>().GetZDO().GetString("sylero_ri_id", "") == "ash").gameObject, false, false);
        Lore.Text("ash", out string topic, out string text);
        Assert.Equal("[text] " + topic + ": " + text, Shown.Lines.Last());
        Assert.Equal(new[] { "ash" }, IsleState.GetSet(p, "lore"));
    }

    [Fact]
    public void TheTrackerFollowsTheTask()
    {
        Player p = Arrive(IsleBuilder.ArrivalPoint());
        Rect r = GUI.Drawn[1].rect;
        Assert.Equal((1080 * 0.36f, 1920f - 24f * 1.5f, 570f), (r.y, r.x + r.width, r.width));
        Assert.Equal("Raven Isle|Talk to Munin by the fire at the Landing", Drawn);
        IsleState.Put(p, "intro", "1");
        Play.Run(0.6f);
        Assert.StartsWith("Raven Isle - Light the beacons|Light the beacons (0/3)|Still dark: east", Drawn);
        Keys(Beacons);
        Play.Run(0.6f);
        Assert.StartsWith("Raven Isle - The mine under the mist|Find the Ember key and Hrafn's Eye in the Infested Mine (Mistwood)|<b>" + TrackerText.MuninLine, Drawn);
        Keys("emberkey");
        Play.Run(0.6f);
        Assert.Contains("|Find Hrafn's Eye in the Infested Mine (Mistwood)|", Drawn);
        using (Play.Set(RavenIslePlugin.TrackerSize, 1f))
        using (Play.Set(RavenIslePlugin.TrackerHeight, 0.5f))
        {
            Play.Run(0.2f);
            // With TrackerSize 1 and TrackerHeight 0.5, the top moves to 0.5 × 1080 = 540 and the
            // width becomes 380, which is 570 divided by 1.5.
            Assert.Equal((540f, 380f), (GUI.Drawn[1].rect.y, GUI.Drawn[1].rect.width));
        }
        // Each case hides the tracker on its own: the HUD hidden by the user, the large map, the
        // inventory, the menu, ShowTracker off, or the player off the isle at the world origin.
        // Each case must leave GUI.Drawn empty, and the case is undone before the next one.
        foreach (System.Action<bool> hide in new System.Action<bool>[] { h => Hud.instance.m_userHidden = h, h => Minimap.instance.m_mode = h ? Minimap.MapMode.Large : Minimap.MapMode.Small,
                     h => InventoryGui.instance.m_visible = h, h => Menu.instance.m_visible = h, h => RavenIslePlugin.ShowTracker.Value = !h, h => Walk(p, h ? Vector3.zero : IsleBuilder.ArrivalPoint(), 0f) })
        {
            hide(true);
            Play.Run(0.2f);
            Assert.Empty(GUI.Drawn);
            hide(false);
        }
        // All done and claimed: nothing.
        Keys("heir1", "frostkey", "heir2", "heir3", "warden_slain", "skull_laid");
        Keys(IsleState.HoardIds.Select(h => "hoard_" + h).ToArray());
        IsleState.Put(p, "claimed", "beacons,mine,fortress,frosthall,warden,hoards,ravenstone");
        using (Play.Set(RavenIslePlugin.SkullPower, false)) Play.Run(0.6f);
        Assert.Empty(GUI.Drawn);
    }

    static MuninState S(bool intro, params string[] done) => new MuninState { IntroHeard = intro, MainIds = { "beacons", "mine", "fortress" }, Complete = new HashSet<string>(done) };

    [Fact]
    public void MuninPlanTellsEachStepInOrder()
    {
        MuninState s = S(true, "beacons", "mine");
        s.HeirloomsMissing = s.HoardsComplete = s.RavenstoneComplete = s.SkullDue = true;
        // Next returns intro until it is heard, and then the first open task. When beacons and
        // mine are complete and heirlooms is already in the passed set, it returns the claim for
        // beacons first.
        Assert.Equal(new[] { "intro", "task:beacons", "claim:beacons" }, new[] { MuninPlan.Next(S(false), null), MuninPlan.Next(S(true), null), MuninPlan.Next(s, new HashSet<string> { "heirlooms" }) });
        // Sequence with true lists every page due in one go: the heirlooms, each claim in order,
        // the skull, and lastly the next open task, fortress.
        Assert.Equal(new[] { "heirlooms", "claim:beacons", "claim:mine", "claim:hoards", "claim:ravenstone", "skull", "task:fortress" }, MuninPlan.Sequence(s, true));
        // With false, Sequence stops after the first page. With true, an unheard intro is followed
        // by the beacons claim and then the mine task.
        Assert.Equal(new[] { "intro" }, MuninPlan.Sequence(S(false, "beacons"), false));
        Assert.Equal(new[] { "intro", "claim:beacons", "task:mine" }, MuninPlan.Sequence(S(false, "beacons"), true));
        s = S(true);
        s.Claimed.UnionWith(s.MainIds);
        Assert.Equal("quiet", MuninPlan.Next(s, null));
        // Only a task page and quiet count as final. PageTitle takes a zero-based index, so index
        // 1 of 3 gives "Munin (2/3)", and a single page has no counter.
        Assert.Equal(new[] { true, true, false, false }, new[] { "task:mine", "quiet", "claim:mine", "intro" }.Select(MuninPlan.Final));
        Assert.Equal(("Munin", "Munin (2/3)"), (MuninPlan.PageTitle("Munin", 0, 1), MuninPlan.PageTitle("Munin", 1, 3)));
    }

    [Fact]
    public void MuninComesDecidesAndPicksOpenGround()
    {
        string D(bool isle, bool inside, string pending, bool away, float toMunin, float toCamp, float sinceHop, bool reading = false)
            => MuninComes.Decide(isle, inside, pending, away, away, toMunin, toCamp, sinceHop, reading);
        // Off the isle he returns to camp, and inside he waits outside the dungeon. With nothing
        // pending he stays while the player reads, goes home when the player is away, and
        // otherwise stays at camp. With a task pending and the player not away, he comes unless
        // the player is 15 from the camp or the last hop was 2 ago. When the player is away he
        // stays at 12 or 2 after a hop, and follows at 30 once 5 have passed.
        Assert.Equal(new[] { "camp", "stay", "home", "camp", "wait-dungeon", "camp", "camp", "come", "stay", "stay", "follow" }, new[] {
            D(false, false, "task", true, 50, 50, 99), D(true, false, null, true, 50, 50, 99, true), D(true, false, null, true, 50, 50, 99),
            D(true, false, null, false, 50, 50, 99), D(true, true, "task", true, 50, 50, 99), D(true, false, "task", false, 9999, 15, 99),
            D(true, false, "task", false, 9999, 50, 2), D(true, false, "task", false, 9999, 50, 99), D(true, false, "task", true, 12, 50, 99),
            D(true, false, "task", true, 30, 50, 2), D(true, false, "task", true, 30, 50, 5) });
        var spots = new List<float[]> { new[] { 40f, 1f }, new[] { 30.2f, 0f }, new[] { 44f, 0f }, null, new[] { 42f, 0f } };
        // Only the last of the five spots is accepted, giving index 4. Without it the result is
        // -1, and the null entry is passed over.
        Assert.Equal((4, -1), (MuninComes.PickSpot(spots, 40f, 30f), MuninComes.PickSpot(spots.Take(4).ToList(), 40f, 30f)));
    }

    /// <summary>
    /// Title, objective and hint lines are joined with "|". The result is null when
    /// TrackerText.Lines gives no list.
    /// </summary>
    static string L(TrackerState s) => TrackerText.Lines(s, out string t, out string o) is List<string> l ? t + "|" + o + "|" + string.Join("|", l) : null;

    [Fact]
    public void TrackerTextWordsTheHints()
    {
        // Compass names eight directions from an x,z offset, so (-1, 0.3) still reads west.
        // Round50 rounds to the nearest 50, with 74.9 going down to 50 and 75 up to 100.
        Assert.Equal("north north-east east south-west west", string.Join(" ", new[] { (0, 1), (1, 1), (1, 0), (-1, -1), (-1, 0.3) }.Select(v => TrackerText.Compass(v.Item1, v.Item2))));
        Assert.Equal(new[] { 0, 50, 100 }, new[] { 24, 74.9, 75 }.Select(TrackerText.Round50));
        Assert.Null(TrackerText.Nearest(0, 0, new double[0][]));
        // A chest 22 m away counts as right here, within 50 m. Of two chests, the one at (-200,
        // -10) is nearer than (300, 300) and is about 200 m away, so it is worded as 200 m west.
        Assert.Equal("Nearest unopened chest: right here, within 50 m", TrackerText.Nearest(0, 0, new[] { new[] { 10.0, 20.0 } }));
        Assert.Equal("Nearest unopened chest: about 200 m west of you", TrackerText.Nearest(0, 0, new[] { new[] { 300.0, 300.0 }, new[] { -200.0, -10.0 } }));
        // The predicate tells whether a hoard is opened. HoardsLeft names the regions of the
        // unopened ones, and StillToFind words their count per place.
        Assert.Equal(" - left: Mistwood, Frostpeak", TrackerText.HoardsLeft(id => id != "mistspire" && id != "frostcliff"));
        Assert.Equal("one at the Landing, two in Mistwood, one in the Ashfields, one in Frostpeak and one on the summit", TrackerText.StillToFind(id => false));
        Assert.Equal("one on the summit", TrackerText.StillToFind(id => id != "summit"));

        Assert.Equal("Raven Isle|Talk to Munin by the fire at the Landing|", L(new TrackerState { IntroHeard = false }));
        // The flags are read in the order east, west, mist. True, false, true therefore lists the
        // west beacon as still dark and the other two as burning.
        Assert.Matches("^Raven Isle - Light\\|o\\|Still dark: west of the Landing\\. Feed .*\\|Burning: east of the Landing; on the Mistwood shore, far west\\.$",
            L(new TrackerState { Quest = "beacons", QuestTitle = "Light", Objective = "o", Beacons = new[] { true, false, true } }));
        foreach (var (q, part) in new[] { ("mine", "Infested Mine"), ("fortress", "Charred Fortress"), ("frosthall", "Frozen Hall"), ("warden", "Warden's stair") })
            Assert.Contains(part, L(new TrackerState { Quest = q }));
        Assert.Matches("\\|<b>" + TrackerText.MuninLine + "</b>\\|He raises .* Only players and tamed animals can hurt him\\.$",
            L(new TrackerState { Quest = "warden", WardenAwake = true, WardenOnlyPlayers = true, MuninHasSomething = true }));
        var s = new TrackerState { ChestHints = true, HoardRavens = true, PlayerX = -45, PlayerZ = 9, HoardObjective = "h" };
        s.HoardsOpened.UnionWith(IsleState.HoardIds.Take(5));
        // With five hoards opened only the summit is left, and the player at (-45, 9) is within 50
        // m of it. Turning ChestHints off drops the nearest-chest line.
        Assert.Equal(string.Join("|", "Raven Isle - Hidden chests", "h", TrackerText.HoardWhat, TrackerText.HoardLook, "Still to find: one on the summit.", "Nearest unopened chest: right here, within 50 m."), L(s));
        s.ChestHints = false;
        Assert.DoesNotContain("Nearest", L(s));
        s.HoardsOpened.Add("summit");
        s.WardenSlain = s.SkullPower = true;
        // Once every hoard is open and the warden is slain, the optional steps follow one by one:
        // the skull, then the watch. After the watch nothing is left and Lines gives null.
        Assert.StartsWith("Raven Isle|All tasks done|Optional: lay the Warden's skull", L(s));
        s.SkullLaid = true;
        Assert.StartsWith("Raven Isle|All tasks done|Optional: take Hrafn's watch", L(s));
        s.HasWatch = true;
        Assert.Null(L(s));
        // Scale keeps 1.5 and caps 5 at 3. On a 100 px high screen, a size of 1 becomes 240/1080.
        // Font multiplies, 17 × 2 = 34, while 13 × 0.5 = 6.5 comes out as 8.
        Assert.Equal(new[] { 1.5f, 3f, 240f / 1080f }, new[] { TrackerText.Scale(1.5f, 1080), TrackerText.Scale(5f, 1080), TrackerText.Scale(1f, 100) });
        Assert.Equal(new[] { 34, 8 }, new[] { TrackerText.Font(17, 2f), TrackerText.Font(13, 0.5f) });
    }

    [Fact]
    public void IsleStateKeepsProgressPerWorldAndAdoptsOldKeys()
    {
        Player p = Play.World();
        string[] old = { "sylero_ri_intro", "sylero_ri_lore", "sylero_ri_claimed", "sylero_ri_old_keys_worlds" };
        try
        {
            IsleState.Put(p, "lore", "mist");
            // Per-player values are stored under a key that carries the world's uid, so each world
            // keeps its own progress.
            Assert.Equal("mist", p.m_customData["sylero_ri_w" + ZNet.World.m_uid + "_lore"]);
            p.m_customData[old[0]] = "1";
            p.m_customData[old[1]] = "ash";
            p.m_customData[old[2]] = "beacons";
            // No progress here yet: they wait; the beacons burning here too, they are copied and merged once.
            IsleState.ResetSession();
            Assert.Null(IsleState.Get(p, "intro"));
            Keys(Beacons);
            IsleState.ResetSession();
            Assert.Equal(("1", "ash,mist"), (IsleState.Get(p, "intro"), string.Join(",", IsleState.GetSet(p, "lore").OrderBy(x => x))));
            Assert.Equal(ZNet.World.m_uid.ToString(), p.m_customData[old[3]]);
            // Another world: its own keys, and a reward for a quest not done there keeps the old ones out.
            p = Play.World();
            p.m_customData[old[2]] = "beacons,mine";
            Keys(Beacons);
            IsleState.ResetSession();
            Assert.Equal((null, null), (IsleState.Get(p, "lore"), IsleState.Get(p, "intro")));
            // A claimed entry for mine, which is not done in this world, keeps the old keys from
            // being adopted here, and the reason is logged.
            Assert.Contains("says \"mine\" was rewarded, not done here", Play.Log);
        }
        finally
        {
            // The old keys are removed from whichever player is local at the end, so they do not
            // carry into later tests.
            foreach (string k in old) Player.m_localPlayer.m_customData.Remove(k);
        }
    }
}
