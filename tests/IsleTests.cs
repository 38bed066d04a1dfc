/*
 * Runs the isle mod inside a world started by Play.World and checks four things. World generation
 * reports the isle's biomes, heights and edge. Cloned prefabs carry the isle's components and a
 * Hammer entry. The builder places each plan item once and keeps them in a later session. Isle
 * objects resist damage and removal. Settings change through Play.Set in using blocks, so the
 * assertions after each block check the restored value. The builder's objects are told apart by a
 * non-empty IsleBuilder.Mark string on their ZDO.
 */
using System.Linq;
using RavenIsle;
using UnityEngine;
using Xunit;

// The isle in the world: world generation, prefabs, layout, build and protection.
public class IsleTests
{
    /// <summary>
    /// Turns a layout site's X and Z into a world point at height 0.
    /// </summary>
    static Vector3 SitePoint(string id)
    {
        IsleSite s = IsleLayout.Get(id);
        return Realm.ToWorld(s.X, s.Z, 0f);
    }

    /// <summary>
    /// These are the builder's objects; comparing their count with IslePlan.Items() shows whether
    /// the isle stands whole, with nothing missing and nothing doubled.
    /// </summary>
    static ZDO[] IsleZdos() => ZDOMan.instance.m_objects.Where(z => z.IsValid() && z.GetString(IsleBuilder.Mark, "").Length > 0).ToArray();

    [Fact]
    public void WorldGenerationAnswersWithTheIsle()
    {
        Player p = Play.World();
        WorldGenerator wg = WorldGenerator.instance;
        // far lies outside the isle and serves as a control: its biome must be the same with the
        // island on and off.
        Vector3 camp = SitePoint("camp"), fortress = SitePoint("fortress"), far = new Vector3(300f, 0f, 200f);
        Assert.Equal(Heightmap.Biome.Meadows, wg.GetBiome(camp));
        Assert.Equal(Heightmap.Biome.AshLands, wg.GetBiome(fortress));
        Assert.True(WorldGenerator.IsAshlands(fortress.x, fortress.z));
        Assert.False(WorldGenerator.IsDeepnorth(camp.x, camp.z));
        // The ground height must agree with Realm.Sample after rounding to 2 decimal places.
        Assert.Equal(Realm.Sample(camp.x, camp.z).Height, ZoneSystem.instance.GetGroundHeight(camp), 2);
        // Taken with the island on, to compare with the island off further down.
        Heightmap.Biome farBiome = wg.GetBiome(far);
        // IsAshlands follows LavaBurns: with it off, the fortress site no longer counts as
        // Ashlands.
        using (Play.Set(RavenIslePlugin.LavaBurns, false))
            Assert.False(WorldGenerator.IsAshlands(fortress.x, fortress.z));
        using (Play.Set(RavenIslePlugin.IslandOn, false))
        {
            Assert.Equal(Heightmap.Biome.Ocean, wg.GetBiome(camp));
            Assert.Equal(farBiome, wg.GetBiome(far));
        }
        // The wind patch must have found what it looks for during world generation, or this
        // warning would be in the log.
        Assert.DoesNotContain("Wind patch found nothing", Play.Log);

        // The edge of the world: it kills and drops the water, but not in the isle's sea.
        Vector3 sea = Realm.ToWorld(0, -900, 30f);
        // The point ToWorld(0, -900, 30) lies in the isle's sea. The edge-of-world kill must spare
        // the player there, and the water surface must stay at 30.
        p.transform.position = sea;
        p.EdgeOfWorldKill(0.1f);
        Assert.False(p.IsDead());
        var water = new GameObject("water").AddComponent<WaterVolume>();
        Assert.Equal(30f, water.GetWaterSurface(sea), 1);
        // At z 11000 the player is past the world's edge. The water surface there is below 0, and
        // the same kill call now kills.
        Vector3 beyond = new Vector3(0f, 30f, 11000f);
        Assert.True(water.GetWaterSurface(beyond) < 0f);
        p.transform.position = beyond;
        p.EdgeOfWorldKill(0.1f);
        Assert.True(p.IsDead());
    }

    [Fact]
    public void PrefabsAreClonedWithTheIslesComponents()
    {
        Play.World();
        // The home portal sends to the island and the isle portal back. The home portal has no
        // TeleportWorld component.
        Assert.True(ZNetScene.instance.GetPrefab(IslePlan.PortalHome).GetComponent<IslePortal>().m_toIsland);
        Assert.False(ZNetScene.instance.GetPrefab(IslePlan.PortalIsle).GetComponent<IslePortal>().m_toIsland);
        Assert.Null(ZNetScene.instance.GetPrefab(IslePlan.PortalHome).GetComponent<TeleportWorld>());
        Assert.NotNull(ZNetScene.instance.GetPrefab(IslePlan.Beacon).GetComponent<IsleBeacon>());
        Assert.NotNull(ZNetScene.instance.GetPrefab(IslePlan.Beacon).GetComponent<Fireplace>());
        Assert.NotNull(ZNetScene.instance.GetPrefab(IslePlan.Gate).GetComponent<Door>());
        Assert.NotNull(ZNetScene.instance.GetPrefab(IslePlan.Gate).GetComponent<IsleGate>());
        Assert.NotNull(ZNetScene.instance.GetPrefab(IslePlan.Altar).GetComponent<IsleAltar>());
        Assert.NotNull(ZNetScene.instance.GetPrefab(IslePlan.LoreStone).GetComponent<IsleLore>());
        // The home portal is in the Hammer's piece table, named, filed under Misc, and its first
        // resource is RI_RavenStone.
        Piece portal = ZNetScene.instance.GetPrefab(IslePlan.PortalHome).GetComponent<Piece>();
        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Assert.Contains(portal.gameObject, hammer.m_pieces);
        Assert.Equal("Raven portal", portal.m_name);
        Assert.Equal(Piece.PieceCategory.Misc, portal.m_category);
        Assert.Equal("RI_RavenStone", portal.m_resources[0].m_resItem.name);
        Assert.True(portal.m_enabled);
        // m_enabled follows IslandOn while the game runs: false inside the block, true again once
        // the block restores the setting.
        using (Play.Set(RavenIslePlugin.IslandOn, false)) Assert.False(portal.m_enabled);
        Assert.True(portal.m_enabled);
    }

    [Fact]
    public void TheIsleIsBuiltOnceWithItsLayout()
    {
        Play.World();
        // Building stores the layout version "13" in IsleState.
        Assert.Equal("13", IsleState.Value("layout"));
        Vector3 mine = SitePoint("mine");
        // The mine site holds a Dvergr town entrance location within 1 m of the site's point.
        Assert.Contains(ZoneSystem.instance.m_locationInstances.Values, li => li.m_location.m_prefabName == "Mistlands_DvergrTownEntrance1" && Realm.Distance2D(li.m_position, mine) < 1f);
        var plan = IslePlan.Items();
        ZDO[] built = IsleZdos();
        Assert.Equal(plan.Count, built.Length);
        // The summit hoard's ZDO carries its hoard name, the "hoard" loot table and the protection
        // flag. It stands within 1 cm of the plan's X and Z.
        PlanItem hoard = plan.First(i => i.Hoard == "summit");
        ZDO h = built.First(z => z.GetString("sylero_ri_hoard", "") == "summit");
        Assert.Equal("hoard", h.GetString("sylero_ri_loot", ""));
        Assert.True(h.GetBool("sylero_ri_prot", false));
        Assert.True(Realm.Distance2D(h.GetPosition(), Realm.ToWorld(hoard.X, hoard.Z, 0f)) < 0.01f);
        // There are three beacons, and as many ZDOs flagged lit as plan items marked AlwaysLit.
        Assert.Equal(3, built.Count(z => z.GetPrefab() == IslePlan.Beacon.GetStableHashCode()));
        Assert.Equal(plan.Count(i => i.AlwaysLit), built.Count(z => z.GetBool(IsleBuilder.LitKey, false)));

        // A second session keeps what stands.
        IsleBuilder.ResetSession();
        // After ResetSession the builder runs again in half a second. It must find every item
        // standing, log "N planned, N kept, 0 made" and add nothing.
        Play.Run(0.5f);
        Assert.Equal(plan.Count, IsleZdos().Length);
        Assert.Contains(plan.Count + " planned, " + plan.Count + " kept, 0 made", Play.Log);
    }

    [Fact]
    public void NothingIsWrittenWhileTheIslandIsOff()
    {
        // The world starts with the island off, so the builder must place no ZDO and record no
        // layout.
        using (Play.Set(RavenIslePlugin.IslandOn, false))
        {
            Play.World();
            Play.Run(1f);
            Assert.Empty(IsleZdos());
            Assert.Null(IsleState.Value("layout"));
        }
    }

    [Fact]
    public void WardFiresFollowTheSetting()
    {
        // With WardFires off from the start, the plan holds no ward_ parts.
        using (Play.Set(RavenIslePlugin.WardFires, false))
        {
            Play.World();
            Assert.DoesNotContain(IslePlan.Items(), i => i.Part.StartsWith("ward_"));
        }
        // After the block ends, a new session adds the ward_ parts to the plan. The builder places
        // them, so the ZDO count matches the larger plan.
        IsleBuilder.ResetSession();
        Play.Run(0.5f);
        Assert.Contains(IslePlan.Items(), i => i.Part.StartsWith("ward_"));
        Assert.Equal(IslePlan.Items().Count, IsleZdos().Length);
    }

    [Fact]
    public void IsleObjectsAreProtected()
    {
        Play.World();
        ZDO zdo = IsleZdos().First(z => z.GetPrefab() == IslePlan.Beacon.GetStableHashCode());
        Player p = Player.m_localPlayer;
        // The player goes 3 m from a beacon, and 2 s pass before its instance is looked up.
        p.TeleportTo(zdo.GetPosition() + Vector3.forward * 3f, Quaternion.identity, true);
        Play.Run(2f);
        GameObject beacon = ZNetScene.instance.FindInstance(zdo);
        WearNTear wnt = beacon.GetComponent<WearNTear>();
        float health = wnt.GetHealth();
        // While Protect is on, a hit of 50 leaves health unchanged and the piece cannot be
        // removed. With Protect off, the same hit takes exactly 50 and removal is allowed.
        var hit = new HitData();
        hit.m_damage.m_damage = 50f;
        wnt.Damage(hit);
        Assert.Equal(health, wnt.GetHealth());
        Assert.False(beacon.GetComponent<Piece>().CanBeRemoved());
        using (Play.Set(RavenIslePlugin.Protect, false))
        {
            wnt.Damage(hit);
            Assert.Equal(health - 50f, wnt.GetHealth());
            Assert.True(beacon.GetComponent<Piece>().CanBeRemoved());
        }
    }
}
