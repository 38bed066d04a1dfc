using System.Collections.Generic;
using System.Linq;
using RavenIsle;
using UnityEngine;
using Xunit;

// Raven portal travel: to the isle and home, the choice list and ravenisle_goto.
public class PortalTests
{
    // The Raven portal, built with the Hammer at home.
    static IslePortal BuildPortal(Player p)
    {
        Piece piece = ZNetScene.instance.GetPrefab(IslePlan.PortalHome).GetComponent<Piece>();
        // With no placement cost, TryPlacePiece succeeds even though the fresh character carries
        // no building materials.
        p.m_noPlacementCost = true;
        p.SetPlacement(piece, p.transform.position + Vector3.forward * 4f);
        Assert.True(p.TryPlacePiece(piece));
        p.SetPlacement(null, Vector3.zero);
        Play.Run(0.5f);
        // Single throws unless exactly one portal leads to the isle, so this also checks that the
        // placement made one portal and not several.
        return Object.FindObjectsOfType<IslePortal>().Single(i => i.m_toIsland);
    }

    /// <summary>
    /// Any part other than "plaza" selects the summit stones. A stone portal matches only if it
    /// lies within 1 m of the point from IsleBuilder, and Single fails when none or several match.
    /// </summary>
    static IslePortal Stones(string part)
    {
        Vector3 at = part == "plaza" ? IsleBuilder.LandingStonePoint() : IsleBuilder.SummitStonePoint();
        return Object.FindObjectsOfType<IslePortal>().Single(i => !i.m_toIsland && Vector3.Distance(i.transform.position, at) < 1f);
    }

    /// <summary>
    /// Callers assert on the player's position right after this, so any travel the interaction
    /// starts must finish within the 8.5 s of frames stepped here.
    /// </summary>
    static void Use(Player p, Component c)
    {
        p.Interact(c.gameObject, false, false);
        Play.Run(8.5f);
    }

    /// <summary>
    /// With OneWay on, the refusals are passed one at a time: the isle switched off, a carried ore,
    /// and then the one-way warning. The first interaction after the ore is removed only warns and
    /// leaves the player within 1 m of home, and the second one travels.
    /// </summary>
    [Fact]
    public void ThePortalTakesThePlayerToTheIsle()
    {
        Player p = Play.World();
        Vector3 home = p.transform.position;
        IslePortal portal = BuildPortal(p);
        using (Play.Set(RavenIslePlugin.OneWay, true))
        {
            // The nested using restores IslandOn right after this single use, so only this
            // interaction sees the isle turned off.
            using (Play.Set(RavenIslePlugin.IslandOn, false)) Use(p, portal);
            Assert.Contains("[centre] Raven Isle is turned off on this server.", Shown.Lines);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CopperOre"), 1);
            Use(p, portal);
            Assert.Contains(Shown.Lines, l => l.StartsWith("[centre]") && l.Contains("teleport"));
            // Items are removed by their shared display name, which is read from the prefab's
            // ItemDrop, not by the prefab name "CopperOre".
            p.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 1);
            p.Interact(portal.gameObject, false, false);
            Play.Run(3f);
            Assert.True(Vector3.Distance(p.transform.position, home) < 1f);
            Assert.Contains(Shown.Lines, l => l.Contains("one-way trip"));
            p.Interact(portal.gameObject, false, false);
            Play.Run(8.5f);
        }
        // The look vector drops its height before the angle is taken, so only the flat heading
        // toward Munin's camp is compared.
        Assert.True(Vector3.Distance(p.transform.position, IsleBuilder.ArrivalPoint()) < 0.5f);
        Vector3 look = IsleBuilder.KeeperPoint() - p.transform.position;
        Assert.True(Vector3.Angle(p.transform.forward, new Vector3(look.x, 0f, look.z)) < 1f);
        Assert.True(IsleState.TryVec(IsleState.Get(p, "home"), out Vector3 saved));
        // The saved way home is 2.5 m in front of the portal and 0.5 m up. The choice-list test
        // uses the same point as portalArrive.
        Assert.True(Vector3.Distance(saved, portal.transform.position + portal.transform.forward * 2.5f + Vector3.up * 0.5f) < 0.05f);
    }

    [Fact]
    public void TheStonesTakeThePlayerHome()
    {
        Player p = Play.World();
        Vector3 start = p.transform.position;
        using (Play.Set(RavenIslePlugin.ChoosePortal, false))
        {
            // With ChoosePortal off, one use of the plaza stones goes straight to a single place,
            // as the position checks after each Use show.
            p.TeleportTo(IsleBuilder.ArrivalPoint(), Quaternion.identity, true);
            Play.Run(8.5f);
            using (Play.Set(RavenIslePlugin.OneWay, true)) Use(p, Stones("plaza"));
            Assert.Contains(Shown.Lines, l => l.StartsWith("[centre] The stones are dark."));
            Assert.True(Realm.In(p.transform.position));
            // No way home saved: where the player last woke.
            Use(p, Stones("plaza"));
            Assert.True(Vector3.Distance(p.transform.position, start) < 1f);
            Assert.Contains("going to where they last woke up", Play.Log);
            // A saved way home wins.
            Vector3 saved = start + new Vector3(20f, 0f, 5f);
            IsleState.Put(p, "home", IsleState.Vec(saved));
            p.TeleportTo(IsleBuilder.ArrivalPoint(), Quaternion.identity, true);
            Play.Run(8.5f);
            Use(p, Stones("plaza"));
            Assert.True(Vector3.Distance(p.transform.position, saved) < 1f);
        }
    }

    [Fact]
    public void TheChoiceListOpensWhereMoreThanOnePlaceIsOpen()
    {
        Player p = Play.World();
        IslePortal portal = BuildPortal(p);
        // Stepping 10.5 s after the build gives the plugin time to store a value under
        // PortalChoice.HomesKey, which the next line requires to be present.
        Play.Run(10.5f);
        Assert.NotNull(IsleState.Value(PortalChoice.HomesKey));
        Vector3 portalArrive = portal.transform.position + portal.transform.forward * 2.5f + Vector3.up * 0.5f;
        // Setting warden_slain adds the summit. From the plaza stones the list then holds three
        // buttons in this order: summit, the Raven portal, Home.
        IsleState.Set("warden_slain");
        p.TeleportTo(IsleBuilder.ArrivalPoint(), Quaternion.identity, true);
        Play.Run(8.5f);
        p.Interact(Stones("plaza").gameObject, false, false);
        Play.Run(0.2f);
        Assert.True(PortalChoice.IsOpen);
        var buttons = GUI.Drawn.Where(d => d.kind == "Button").Select(d => d.text).ToList();
        Assert.Equal(3, buttons.Count);
        Assert.Contains("summit", buttons[0]);
        Assert.Contains("Raven portal", buttons[1]);
        Assert.Contains("Home", buttons[2]);
        Assert.Contains(GUI.Drawn, d => d.text.Contains("Number keys or click. Esc to stay."));
        Assert.False(p.TakeInput());
        // Alpha2 picks the second button, the Raven portal. The player lands at portalArrive, and
        // that spot becomes the saved way home.
        Input.Press(KeyCode.Alpha2);
        Play.Run(8.5f);
        Assert.False(PortalChoice.IsOpen);
        Assert.True(Vector3.Distance(p.transform.position, portalArrive) < 1f);
        Assert.True(IsleState.TryVec(IsleState.Get(p, "home"), out Vector3 home) && Vector3.Distance(home, portalArrive) < 1f);

        // From the home portal: the Landing and the summit; Esc stays.
        p.Interact(portal.gameObject, false, false);
        Play.Run(0.2f);
        Assert.True(PortalChoice.IsOpen);
        Input.Press(KeyCode.Escape);
        Play.Run(0.2f);
        Assert.False(PortalChoice.IsOpen);

        // The last home portal gone: "none".
        ZDOMan.instance.DestroyZDO(portal.GetComponent<ZNetView>().GetZDO());
        Play.Run(10.5f);
        Assert.Equal("none", IsleState.Value(PortalChoice.HomesKey));
    }

    [Fact]
    public void GotoTakesThePlayerToAPlace()
    {
        Player p = Play.World();
        // Play.World sets Terminal.m_cheat to false, so devcommands must run before ravenisle_goto
        // can be used.
        Play.Command("devcommands");
        Play.Command("ravenisle_goto fortress");
        Play.Run(8.5f);
        IsleSite s = IsleLayout.Get("fortress");
        // A named place is reached 2 m above the terrain height sampled at the site's isle
        // coordinates, converted to world space by Realm.ToWorld.
        Assert.True(Vector3.Distance(p.transform.position, Realm.ToWorld(s.X, s.Z, IsleTerrain.Sample(s.X, s.Z).Height + 2f)) < 0.5f);
        Assert.Contains("[console] No such place", Play.Command("ravenisle_goto nowhere"));
        // With no argument the command goes to the isle's arrival point.
        Play.Command("ravenisle_goto");
        Play.Run(8.5f);
        Assert.True(Vector3.Distance(p.transform.position, IsleBuilder.ArrivalPoint()) < 0.5f);
    }

    [Fact]
    public void ThePortalShowsWhetherItIsActive()
    {
        Player p = Play.World();
        IslePortal stones = Stones("plaza");
        using (Play.Set(RavenIslePlugin.OneWay, true))
        {
            // While OneWay is on, the plaza stones report no target and their material glows with
            // m_darkColor.
            Play.Run(2.5f);
            Assert.False(stones.m_targetFound.m_active);
            Assert.Equal(stones.m_darkColor, stones.m_model.material.GetColor("_EmissionColor"));
        }
        // Once OneWay is restored, the connected-portal effect appears within 0.6 s. Only the
        // player's arrival on the isle then makes m_targetFound active and switches the glow to
        // m_activeColor.
        Play.Run(0.6f);
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("vfx_portal_connected"));
        p.TeleportTo(IsleBuilder.ArrivalPoint(), Quaternion.identity, true);
        Play.Run(8.5f);
        Assert.True(stones.m_targetFound.m_active);
        Assert.Equal(stones.m_activeColor, stones.m_model.material.GetColor("_EmissionColor"));
    }

    /// <summary>
    /// Label joins kind and sort, e.g. "home900", so each test destination has its own label.
    /// </summary>
    static PortalDest D(string kind, bool came = false, double sort = 0) => new PortalDest { Kind = kind, Label = kind + sort, CameFrom = came, Sort = sort };

    /// <summary>
    /// The first argument switches the full list on. When it is false, only the landing is listed,
    /// plus the summit when the third argument is true. When it is true, the place named in the
    /// second argument is left out. The summit comes first and only when the third argument allows
    /// it, then the home marked CameFrom, then the other homes by ascending Sort (100 before 900),
    /// then the bed.
    /// </summary>
    [Fact]
    public void PortalRulesListThePlacesInOrder()
    {
        var landing = D("landing"); var summit = D("summit"); var bed = D("bed");
        Assert.Equal(new[] { landing }, PortalRules.Build(false, null, false, landing, summit, null, null));
        Assert.Equal(new[] { landing, summit }, PortalRules.Build(false, null, true, landing, summit, null, null));
        var far = D("home", sort: 900); var near = D("home", sort: 100); var came = D("home", true, 500);
        Assert.Equal(new[] { summit, came, near, far, bed },
            PortalRules.Build(true, "landing", true, landing, summit, new List<PortalDest> { far, near, came }, bed));
        Assert.Equal(new[] { landing, bed }, PortalRules.Build(true, "summit", true, landing, summit, null, bed));
        Assert.Equal(new[] { bed }, PortalRules.Build(true, "landing", false, landing, summit, null, bed));
    }

    [Fact]
    public void PortalListsRoundTripAndSkipBadEntries()
    {
        // Encode puts the -10 entry first and keeps one decimal on the first three numbers, so
        // -3.25 becomes -3.3. It writes the fourth number whole, so 90.4 becomes 90 and 181.0
        // becomes 181.
        string enc = PortalRules.Encode(new List<double[]> { new[] { 5.0, 1.5, -3.25, 90.4 }, new[] { -10.0, 2.0, 7.0, 181.0 } });
        Assert.Equal("-10.0,2.0,7.0,181;5.0,1.5,-3.3,90", enc);
        // Decode drops the three-field entry and the entry that is not numeric, keeping only the
        // two good ones in the order they were encoded.
        List<double[]> back = PortalRules.Decode(enc + ";1,2,3;a,b,c,d");
        Assert.Equal(2, back.Count);
        Assert.Equal(new[] { 5.0, 1.5, -3.3, 90.0 }, back[1]);
        Assert.Empty(PortalRules.Decode(null));
        // Biome splits a joined name at its inner capital, so BlackForest becomes Black Forest,
        // and it leaves a one-word name unchanged.
        Assert.Equal("Black Forest", PortalRules.Biome("BlackForest"));
        Assert.Equal("Meadows", PortalRules.Biome("Meadows"));
    }
}
