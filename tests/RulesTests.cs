/*
 * Each fact starts a live world with Play.World(), moves or hurts the local player through the
 * helpers below, advances game time with Play.Run, and then checks three things: the lines the
 * player was shown (Shown.Lines), what was logged (Play.Log) and the game's own state. Most facts
 * set the warden_slain key partway through, so the same check can be read before and after the
 * Warden falls. The last two facts call the pure rule functions directly. Settings are overridden
 * inside using blocks from Play.Set, and the final assert shows that an override ends with its
 * block.
 */
using System.Linq;
using RavenIsle;
using UnityEngine;
using Xunit;

// The isle's rules: building, portals and beds, the nightmare, the curse, tougher creatures, leaving a world.
public class RulesTests
{
    /// <summary>
    /// Gives a world position on the isle at the sampled terrain height, so each test point stands
    /// on the ground instead of at a fixed y.
    /// </summary>
    static Vector3 Isle(double x, double z) => Realm.ToWorld(x, z, IsleTerrain.Sample(x, z).Height);

    static Piece Piece(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();

    /// <summary>
    /// Moves the placement ghost for the named piece to the given point and reads back the status
    /// the game worked out for it. One call therefore tells whether that piece could be placed
    /// there.
    /// </summary>
    static Player.PlacementStatus Ghost(Player p, string piece, Vector3 at)
    {
        p.SetPlacement(Piece(piece), at);
        return p.m_placementStatus;
    }

    /// <summary>
    /// Leaves out the placement ghost, because it is built from the bed prefab and would otherwise
    /// be counted as a bed.
    /// </summary>
    static int Beds() => Object.FindObjectsOfType<Bed>().Count(b => b.gameObject != Player.m_localPlayer.m_placementGhost);

    /// <summary>
    /// Runs game time after the teleport so that the arrival and any region checks at the new point
    /// have happened before the caller asserts anything.
    /// </summary>
    static void GoTo(Player p, Vector3 at)
    {
        p.TeleportTo(at, Quaternion.identity, true);
        Play.Run(8.5f);
    }

    /// <summary>
    /// Deals plain damage with no attacker set, through the normal Damage path.
    /// </summary>
    static void Hit(Character c, float damage)
    {
        var hit = new HitData();
        hit.m_damage.m_damage = damage;
        c.Damage(hit);
    }

    /// <summary>
    /// A point 8 m off the keeper on both x and z, used as the place inside the landing camp.
    /// </summary>
    static Vector3 Camp => IsleBuilder.KeeperPoint() + new Vector3(8f, 0f, 8f);
    /// <summary>
    /// An isle point well away from the camp, used as the place outside it.
    /// </summary>
    static Vector3 Outside => Isle(100, -300);

    [Fact]
    public void BuildingOnTheIsleOnlyAroundTheCampUntilTheWardenFalls()
    {
        // The same workbench ghost is checked three times: NoBuildZone outside, Valid at the camp,
        // and Valid outside once warden_slain is set.
        Player p = Play.World();
        Assert.Equal(Player.PlacementStatus.NoBuildZone, Ghost(p, "piece_workbench", Outside));
        Assert.Equal(Player.PlacementStatus.Valid, Ghost(p, "piece_workbench", Camp));
        IsleState.Set("warden_slain");
        Assert.Equal(Player.PlacementStatus.Valid, Ghost(p, "piece_workbench", Outside));
    }

    [Fact]
    public void NoPortalsAndNoBedsOnTheIsleBeforeTheWarden()
    {
        Player p = Play.World();
        // With placement cost off, a refused bed can only be refused by the isle's rules, not for
        // lack of materials.
        p.m_noPlacementCost = true;
        Assert.Equal(Player.PlacementStatus.NoTeleportArea, Ghost(p, "portal_wood", Camp));
        Assert.Equal(Player.PlacementStatus.Invalid, Ghost(p, "piece_bed01", Camp));
        Assert.False(p.TryPlacePiece(Piece("piece_bed01")));
        Assert.Contains("[centre] The isle won't let you rest here until the Warden falls", Shown.Lines);
        // PlacePiece is called directly, skipping the ghost check, to show that the bed is also
        // stopped at the moment of placement and that the refusal is logged.
        p.PlacePiece(Piece("piece_bed01"), Camp, Quaternion.identity, false);
        Assert.Equal(0, Beds());
        Assert.Contains("Stopped a bed (piece_bed01) being placed on the isle", Play.Log);
        // With the portal setting off, a portal ghost is Valid at the camp even before the Warden
        // falls.
        using (Play.Set(RavenIslePlugin.NoPortalsBeforeWarden, false))
            Assert.Equal(Player.PlacementStatus.Valid, Ghost(p, "portal_wood", Camp));
        IsleState.Set("warden_slain");
        Assert.Equal(Player.PlacementStatus.Valid, Ghost(p, "piece_bed01", Camp));
        Assert.True(p.TryPlacePiece(Piece("piece_bed01")));
        Assert.Equal(1, Beds());
    }

    [Fact]
    public void ABedOnTheIsleIsNoSpawnPointAndDyingThereIsANightmare()
    {
        Player p = Play.World();
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        // The camp bed becomes the profile's custom spawn point. Dying on the isle must send the
        // player back to the start point and still leave that spawn point in the profile.
        Vector3 start = p.transform.position, bed = Camp;
        profile.SetCustomSpawnPoint(bed);
        GoTo(p, IsleBuilder.ArrivalPoint());
        Hit(p, 1000f);
        Assert.True(p.IsDead());
        // At 11 s after death the player is back at the start but the nightmare line has not yet
        // appeared. It does appear within the next 3 s.
        Play.Run(11f);
        Assert.True(Vector3.Distance(Player.m_localPlayer.transform.position, start) < 3f);
        Assert.DoesNotContain("[centre] It must have been a nightmare...", Shown.Lines);
        Play.Run(3f);
        Assert.Contains("[centre] It must have been a nightmare...", Shown.Lines);
        Assert.True(profile.HaveCustomSpawnPoint() && profile.GetCustomSpawnPoint() == bed);

        // Quitting while dead on the isle: back in at the start, not at the bed.
        p = Player.m_localPlayer;
        GoTo(p, IsleBuilder.ArrivalPoint());
        Hit(p, 1000f);
        // The world's name and uid are kept before leaving so that the same world can be started
        // again.
        World world = ZNet.m_world;
        Game.LeaveWorld();
        Play.Run(0.2f);
        Game.StartWorld(world.m_name, world.m_uid);
        Play.Run(1f);
        Assert.True(Vector3.Distance(Player.m_localPlayer.transform.position, start) < 3f);
        Assert.True(profile.HaveCustomSpawnPoint() && profile.GetCustomSpawnPoint() == bed);
    }

    [Fact]
    public void TheSealedAshfieldsBurnWithAMessage()
    {
        Player p = Play.World();
        GoTo(p, IsleBuilder.ArrivalPoint());
        Assert.Single(Shown.Lines, l => l.StartsWith("[text] Raven Isle: Beyond the edge of the world"));
        Assert.Contains("[centre] <size=40>The Landing</size>", Shown.Lines);
        // Health is raised to 500 so the burn shows as a clear loss: 500 falls to 440 after 3 s in
        // the Ashfields, and the Burning effect is present.
        p.SetMaxHealth(500f);
        p.SetHealth(500f);
        p.transform.position = Isle(270, 60);
        Assert.Equal(IsleRegion.Ashfields, Realm.RegionAt(p.transform.position));
        Play.Run(3f);
        Assert.Contains("[centre] <size=40>The Ashfields</size>", Shown.Lines);
        Assert.Contains("[centre] The ash burns you! The Ember gate is still sealed: turn back.", Shown.Lines);
        Assert.Equal(440f, p.GetHealth(), 1);
        Assert.NotNull(p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning));
        // Health then stays at 440 for the next 2 s with debug flight on, and for another 2 s
        // after the emberkey key is set.
        p.m_debugFly = true;
        Play.Run(2f);
        Assert.Equal(440f, p.GetHealth(), 1);
        p.m_debugFly = false;
        IsleState.Set("emberkey");
        Play.Run(2f);
        Assert.Equal(440f, p.GetHealth(), 1);
    }

    [Fact]
    public void ADraugrInFrostpeakGetsItsTrueLevelAndDropsAtTheOldOne()
    {
        Player p = Play.World();
        Vector3 at = Isle(60, 300);
        Assert.Equal(IsleRegion.Frostpeak, Realm.RegionAt(at));
        GoTo(p, at + Vector3.right * 4f);
        // A Draugr spawned in Frostpeak already has level 8. That level 8 then holds over a
        // spawner's level 2 set in the same frame, and 3 is stored as its old level.
        var draugr = Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), at, Quaternion.identity).GetComponent<Humanoid>();
        Assert.Equal(8, draugr.GetLevel());
        draugr.SetLevel(2); // a spawner's level, in the same frame
        Play.Run(0.2f);
        Assert.Equal(8, draugr.GetLevel());
        Assert.Equal(3, IsleHooks.StoredOld(draugr));
        // Worked numbers: max health is 100 × 3 × 2.5 = 750, and one attack on the player deals 30
        // × 2 × 1.75 = 105, leaving 395 of 500.
        Assert.Equal(100f * 3 * 2.5f, draugr.GetMaxHealth(), 1);
        Assert.True(draugr.GetComponentInChildren<LevelEffects>().m_levelSetups[1].m_enableObject.activeSelf);
        p.SetMaxHealth(500f);
        p.SetHealth(500f);
        draugr.StartAttack(p, false);
        Assert.Equal(500f - 30f * 2f * 1.75f, p.GetHealth(), 1);
        Hit(draugr, 100000f);
        Play.Run(0.2f);
        // Stacks are summed across all Entrails drops, since a single drop can carry several
        // items.
        int entrails = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("Entrails")).Sum(d => d.m_itemData.m_stack);
        Assert.InRange(entrails, 3, 6);
    }

    [Fact]
    public void LeavingTheWorldStartsTheNextOneClean()
    {
        // The emberkey key and the keeper from this world must not carry over. The keeper is gone
        // once the world is left, and the next world's console status shows no keys found.
        Player p = Play.World();
        GoTo(p, IsleBuilder.ArrivalPoint());
        IsleState.Set("emberkey");
        Play.Run(1f);
        Assert.Single(Object.FindObjectsOfType<KeeperNpc>());
        Game.LeaveWorld();
        Play.Run(0.2f);
        Assert.Empty(Object.FindObjectsOfType<KeeperNpc>());
        Play.World();
        var shown = Play.Command("ravenisle");
        Assert.Contains("[console] Ember key found: no, Frost key found: no", shown);
        Assert.Contains("[console] Layout registered: 13", shown);
        // Counts every valid ZDO whose IsleBuilder.Mark string is not empty. In the fresh world
        // this must equal the number of plan items, so no layout object is left behind or built
        // twice.
        Assert.Equal(IslePlan.Items().Count, ZDOMan.instance.m_objects.Count(z => z.IsValid() && z.GetString(IsleBuilder.Mark, "").Length > 0));
    }

    [Fact]
    public void TrueStarsKeepHealthAndDamageAsBefore()
    {
        // These are worked values of the star maths, for example TrueLevel(3, 2.5) is 8,
        // TrueLevel(3, 5) is 11, and DamageFactor rises from 1 at level 1 to 4.5 at level 8.
        Assert.Equal(3, TrueStars.OldLevel(1, 2));
        Assert.Equal(3, TrueStars.OldLevel(2, 2));
        Assert.Equal(3, TrueStars.OldLevel(3, 1));
        Assert.Equal(1, TrueStars.OldLevel(1, 0));
        Assert.Equal(8, TrueStars.TrueLevel(3, 2.5f));
        Assert.Equal(11, TrueStars.TrueLevel(3, 5f));
        Assert.Equal(2, TrueStars.TrueLevel(2, 0.5f));
        Assert.Equal(1f, TrueStars.DamageFactor(1));
        Assert.Equal(4.5f, TrueStars.DamageFactor(8));
        Assert.Equal(0.9375f, TrueStars.HealthLeft(3, 8, 2.5f), 4);
        // DamageLeft(3, 8, 1.75) equals 2 × 1.75 / 4.5, about 0.778.
        Assert.Equal(2f * 1.75f / 4.5f, TrueStars.DamageLeft(3, 8, 1.75f), 4);
    }

    [Fact]
    public void BuildAllowedFollowsTheRule()
    {
        // The home point is allowed under every rule. Each row gives the expected result at the
        // camp and outside, first before and then after warden_slain.
        Play.World();
        Vector3 home = new Vector3(50f, 30f, 50f);
        var expect = new[] {
            (IsleBuildRule.LandingUntilWarden, new[] { true, false, true, true }),
            (IsleBuildRule.LandingOnly, new[] { true, false, true, false }),
            (IsleBuildRule.Everywhere, new[] { true, true, true, true }),
            (IsleBuildRule.NowhereUntilWarden, new[] { false, false, true, true }) };
        foreach (var (rule, allowed) in expect)
            using (Play.Set(RavenIslePlugin.BuildRule, rule))
            {
                Assert.True(IsleHooks.BuildAllowed(home));
                Assert.Equal(allowed[0], IsleHooks.BuildAllowed(Camp));
                Assert.Equal(allowed[1], IsleHooks.BuildAllowed(Outside));
                IsleState.Set("warden_slain");
                Assert.Equal(allowed[2], IsleHooks.BuildAllowed(Camp));
                Assert.Equal(allowed[3], IsleHooks.BuildAllowed(Outside));
                // The key is removed again so that the next rule starts with the Warden still
                // alive.
                ZoneSystem.instance.RemoveGlobalKey(IsleState.Prefix + "warden_slain");
            }
        // A point 15 m past Camp along +z lies outside the camp with the radius set to 20, but
        // inside it with the default radius.
        using (Play.Set(RavenIslePlugin.LandingBuildRadius, 20f))
            Assert.False(IsleHooks.InLandingCamp(Camp + Vector3.forward * 15f));
        Assert.True(IsleHooks.InLandingCamp(Camp + Vector3.forward * 15f));
    }
}
