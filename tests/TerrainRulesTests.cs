/*
 * Tests the isle's terrain and layout maths without running a world. IsleTerrain maps a point to
 * its region and height and places the two gates on their ridges. IsleLayout flattens the ground
 * at sites and keeps lava off the roads. IslePlan decides which existing objects to keep, add or
 * remove, and how to seat a piece on uneven ground.
 */
using System;
using System.Collections.Generic;
using RavenIsle;
using Xunit;

public class TerrainRulesTests
{
    [Fact]
    public void RegionsFollowTheAngleAroundTheCentre()
    {
        // LandRegionW takes an angle in degrees around the centre. The diagonals 45 and -45 fall
        // to Ashfields and Frostpeak.
        Assert.Equal(IsleRegion.Landing, IsleTerrain.LandRegionW(180));
        Assert.Equal(IsleRegion.Ashfields, IsleTerrain.LandRegionW(90));
        Assert.Equal(IsleRegion.Frostpeak, IsleTerrain.LandRegionW(0));
        Assert.Equal(IsleRegion.Mistwood, IsleTerrain.LandRegionW(-90));
        Assert.Equal(IsleRegion.Frostpeak, IsleTerrain.LandRegionW(-45));
        Assert.Equal(IsleRegion.Ashfields, IsleTerrain.LandRegionW(45));
        // The centre point is Summit at SummitTop height. At z = -900 the point is sea below the
        // water line, and at z = 1740 the ground drops below -100.
        Assert.Equal(IsleRegion.Summit, IsleTerrain.Sample(0, 0).Region);
        Assert.Equal(IsleTerrain.SummitTop, IsleTerrain.Sample(0, 0).Height, 1);
        IsleSample sea = IsleTerrain.Sample(0, -900);
        Assert.Equal(IsleRegion.Sea, sea.Region);
        Assert.True(sea.Height < IsleTerrain.Water);
        Assert.True(IsleTerrain.Sample(0, 1740).Height < -100);
    }

    [Fact]
    public void GatesStandOnTheirRidges()
    {
        IsleLayout.EnsureTargets();
        foreach (bool ember in new[] { true, false })
        {
            IsleTerrain.GatePos(ember, out double x, out double z, out double yaw);
            // Each gate lies within 75 of GateRadius from the centre and within 15 degrees of its
            // ridge angle: 135 for the Ember gate and 45 for the other gate.
            Assert.InRange(Math.Sqrt(x * x + z * z), IsleTerrain.GateRadius - 75, IsleTerrain.GateRadius + 75);
            Assert.True(IsleTerrain.AngDist(IsleTerrain.AngleDeg(x, z), ember ? 135 : 45) < 15);
        }
        IsleSite gate = IsleLayout.Get("ember_gate");
        Assert.Equal(6, gate.Fall);
    }

    [Fact]
    public void SitesAreFlatAndTheRoadsFreeOfLava()
    {
        IsleSite camp = IsleLayout.Get("camp");
        // Inside the flat area any input height (100 here) becomes the site's TargetY. Just past
        // Flat + Fall, the input height of 77 comes back unchanged.
        Assert.Equal(camp.TargetY, IsleLayout.ApplyFlatten(camp.X + 3, camp.Z, 100), 6);
        Assert.Equal(77.0, IsleLayout.ApplyFlatten(camp.X + camp.Flat + camp.Fall + 1, camp.Z, 77), 6);
        IsleSite fortress = IsleLayout.Get("fortress");
        // LavaAllowed is 0 on the fortress and halfway from the Ember gate to it, so that road
        // stays clear, and 1 at a point away from both.
        Assert.Equal(0.0, IsleLayout.LavaAllowed(fortress.X, fortress.Z), 6);
        IsleTerrain.GatePos(true, out double ex, out double ez, out _);
        Assert.Equal(0.0, IsleLayout.LavaAllowed((ex + fortress.X) / 2, (ez + fortress.Z) / 2), 6);
        Assert.Equal(1.0, IsleLayout.LavaAllowed(-400, -300), 6);
    }

    static PlanItem Item(string prefab, double x, double z, double y = 40, string hoard = "") =>
        new PlanItem { Prefab = prefab, X = x, Z = z, Y = y, Hoard = hoard };

    /// <summary>
    /// By default an existing object is the mod's own (Ours) and was not built by a player.
    /// </summary>
    static IslePlan.Existing Ex(string prefab, double x, double z, double y = 40, bool ours = true, bool player = false, string hoard = "") =>
        new IslePlan.Existing { Prefab = prefab, X = x, Z = z, Y = y, Ours = ours, PlayerBuilt = player, Hoard = hoard };

    [Fact]
    public void MigrateKeepsMakesAndRemoves()
    {
        IsleLayout.EnsureTargets();
        IsleSite gate = IsleLayout.Get("ember_gate");
        var plan = new List<PlanItem>
        {
            Item("bonfire", 0, 0), Item("bonfire", 100, 0), Item("bonfire", 200, 0),
            Item("chest", 300, 0, hoard: "landing"), Item("bonfire", 400, 0),
        };
        var near = Ex("bonfire", 1, 1);
        var tooHigh = Ex("bonfire", 100, 1, y: 80);
        var players = Ex("bonfire", 200, 1, player: true);
        var hoard = Ex("other_chest", 315, 0, hoard: "landing");
        var oldGate = Ex("woodwall", gate.X + 5, gate.Z);
        var playerGate = Ex("woodwall", gate.X + 6, gate.Z, player: true);
        // The plan has five items. The nearby bonfire at the same height is kept. The one 40
        // higher and the player-built one do not count as matches, so plan items 1 and 2 are
        // added. A different chest with the same hoard 15 away is kept for the hoarded chest. Next
        // to the Ember gate only the mod's wall is removed, not the player's. The item at x = 400
        // is neither kept nor added, because the predicate rejects it.
        var u = IslePlan.Migrate(plan, new List<IslePlan.Existing> { near, tooHigh, players, hoard, oldGate, playerGate },
            (x, z) => x != 400);
        Assert.Equal(new[] { near, hoard }, u.Keep.ConvertAll(k => k.Value));
        Assert.Equal(new[] { plan[1], plan[2] }, u.Add);
        Assert.Equal(new[] { oldGate }, u.Remove);
    }

    [Fact]
    public void FitRestsTheSolidBottomOnTheLowestGround()
    {
        // GroundUnder gives the lowest and highest ground under the solid box. Fit seats the piece
        // 0.05 below that lowest point. An unknown piece falls back to 0.05 below the ground at
        // its centre.
        PieceShapes.Box box = PieceShapes.Get("stone_wall_4x2").Solid;
        IslePlan.GroundUnder(box, 30, -414, 0, 0, out double lo, out double hi);
        Assert.True(lo <= hi);
        Assert.True(lo <= IslePlan.Ground(30, -414) && IslePlan.Ground(30, -414) <= hi);
        Assert.Equal(lo - 0.05, IslePlan.Fit("stone_wall_4x2", 30, -414, 0), 6);
        Assert.Equal(IslePlan.Ground(30, -414) - 0.05, IslePlan.Fit("no_such_piece", 30, -414, 0), 6);
    }
}
