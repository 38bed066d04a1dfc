/*
 * Follows the Warden from start to finish in a live world: heirlooms laid on the barrow altar wake
 * him, his fall sets warden_slain, and then the skull and Munin hand out the rewards, each tested
 * on its own. The helpers find the one altar and the live Warden, spawn creatures, deal hits from
 * a chosen attacker, and use objects the way a player would, with alt standing for Shift + use.
 * Play.Run steps straddle the mod's delays, so many asserts check the state just before and just
 * after one. The last facts test the rule tables, the offering parser and the Warden's level
 * directly.
 */
using System.Collections.Generic;
using System.Linq;
using RavenIsle;
using UnityEngine;
using Xunit;
using static RavenIsle.RavenIslePlugin;

// The barrow altar, the Barrow Warden and the rewards: Hrafn's watch, the ravenstone, the Ravens' fire, the shoulder raven.
public class WardenTests
{
    /// <summary>
    /// Single throws unless there is exactly one altar, so the lookup also checks that the world
    /// built just one.
    /// </summary>
    static IsleAltar Altar() => Object.FindObjectsOfType<IsleAltar>().Single();

    /// <summary>
    /// Returns null while no Warden is up, and throws if there is more than one.
    /// </summary>
    static Character Up() => Character.GetAllCharacters().SingleOrDefault(c => Warden.Is(c));

    static Character Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

    /// <summary>
    /// The hit lands at the target's centre as slash damage, or as fire damage when fire is set,
    /// and it names its attacker.
    /// </summary>
    static void Hit(Character c, Character from, float damage, bool fire = false)
    {
        var hit = new HitData { m_point = c.GetCenterPoint() };
        if (fire) hit.m_damage.m_fire = damage;
        else hit.m_damage.m_slash = damage;
        hit.SetAttacker(from);
        c.Damage(hit);
    }

    /// <summary>
    /// Passing alt as true is the Shift + use that the altar treats as a rematch.
    /// </summary>
    static void Use(Player p, Component c, bool alt = false) => p.Interact(c.gameObject, false, alt);

    // Munin, at his camp.
    static void TalkToMunin(Player p)
    {
        // Runs a second after the move so the keeper is in place before he is used.
        p.transform.position = IsleBuilder.ArrivalPoint();
        Play.Run(1f);
        Use(p, Object.FindObjectsOfType<KeeperNpc>().Single());
    }

    /// <summary>
    /// Matches by name prefix, so spawned copies whose names start with the given name are found
    /// too.
    /// </summary>
    static bool Shows(string name) => Object.FindObjectsOfType<Transform>().Any(t => t.name.StartsWith(name));

    [Fact]
    public void TheHeirloomsLaidWakeTheWarden()
    {
        Player p = Play.World();
        IsleAltar altar = Altar();
        Assert.Contains("0/3 heirlooms laid", altar.GetHoverText());
        IsleItems.Give(p, IsleItems.Heirlooms[0]);
        IsleItems.Give(p, IsleItems.Heirlooms[1]);
        Assert.Contains("Lay down the 2 heirlooms you carry", altar.GetHoverText());
        Use(p, altar);
        Assert.Contains("[centre] You lay Hrafn's Eye and Hrafn's Heart in the stone (2/3).", Shown.Lines);
        Assert.Equal(0, p.GetInventory().NrOfItems());
        Assert.Equal(new[] { true, true, false }, IsleAltar.LaidKeys.Select(IsleState.Has));

        // The third laid while the altar isn't running: the call lapses.
        IsleItems.Give(p, IsleItems.Heirlooms[2]);
        // With the altar disabled the call is still recorded: the prespawn effect appears,
        // WardenAwake is set, and warden_call holds a time within a second of now.
        altar.enabled = false;
        Use(p, altar);
        Assert.True(Shows("vfx_prespawn"));
        Assert.True(IsleState.WardenAwake);
        Assert.InRange((long)ZNet.instance.GetTimeSeconds() - long.Parse(IsleState.Value("warden_call")), 0, 1);
        // After 17 s the wake line is shown. Once the altar is enabled again, the pending call is
        // dropped and logged as lapsed, and using the altar only says he is awake.
        Play.Run(17f);
        Assert.Contains("[centre] The barrow trembles. The Warden wakes!", Shown.Lines);
        altar.enabled = true;
        Play.Run(0.2f);
        Assert.Contains("lapsed (the altar wasn't loaded)", Play.Log);
        Use(p, altar);
        Assert.Equal("[centre] The Warden is already awake!", Shown.Lines.Last());
        // After 13 s more the altar offers to call him back. The new call brings him up between
        // 5.8 and 6.2 s later, 0.05 above the spawn point, at level 3 with WardenHealth as his max
        // health.
        Play.Run(13f);
        Assert.Contains("Call the Warden back", altar.GetHoverText());
        Use(p, altar);
        Play.Run(5.8f);
        Assert.Null(Up());
        Play.Run(0.4f);
        Character w = Up();
        Assert.True(Vector3.Distance(w.transform.position, IsleBuilder.WardenSpawnPoint() + Vector3.up * 0.05f) < 0.01f);
        Assert.Equal((3, WardenHealth.Value), (w.GetLevel(), w.GetMaxHealth()));
        Assert.Contains("The Warden is awake!", altar.GetHoverText());
    }

    [Fact]
    public void TheWardenFightsOnlyPlayersAndFalls()
    {
        Player p = Play.World();
        GameObject prefab = ZNetScene.instance.GetPrefab(Warden.PrefabName);
        Character pc = prefab.GetComponent<Character>();
        // The prefab is an Undead boss scaled to 1.7 that uses draugr_sword as its unarmed weapon,
        // and it drops one trophy and 300 to 500 coins.
        Assert.Equal((Character.Faction.Undead, true, 1.7f, "draugr_sword"),
            (pc.m_faction, pc.m_boss, prefab.transform.localScale.x, prefab.GetComponent<Humanoid>().m_unarmedWeapon.name));
        Assert.Equal(new[] { ("RI_TrophyWarden", 1, 1), ("Coins", 300, 500) },
            prefab.GetComponent<CharacterDrop>().m_drops.Select(d => (d.m_prefab.name, d.m_amountMin, d.m_amountMax)));
        Vector3 at = IsleBuilder.WardenSpawnPoint();
        // An elite draugr that was set to hunt players has that hunt cleared once the Warden is
        // up, and warden_up reads "1".
        Character old = Spawn("Draugr_Elite", at + Vector3.back * 20f);
        old.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_huntPlayer, true);
        Warden.Spawn(at);
        Character w = Up();
        Character wolf = Spawn("Wolf", at + Vector3.right * 5f);
        Play.Run(3.5f);
        Assert.False(old.GetComponent<MonsterAI>().m_huntPlayer);
        Assert.Equal("1", IsleState.Value("warden_up"));
        Assert.False(BaseAI.IsEnemy(w, wolf));
        Assert.True(BaseAI.IsEnemy(w, p));

        // A wolf's 500 damage leaves his health at 30000 and is logged as dropped. The player's
        // 10001 leaves 19999, and within 2.1 s three more characters rise along with the chat
        // line.
        Hit(w, wolf, 500f);
        Assert.Equal(30000f, w.GetHealth());
        Assert.Contains("dropped a hit from Wolf", Play.Log);
        int before = Character.GetAllCharacters().Count;
        Hit(w, p, 10001f);
        Assert.Equal(19999f, w.GetHealth());
        Play.Run(2.1f);
        Assert.Equal(before + 3, Character.GetAllCharacters().Count);
        Assert.Contains(Shown.Lines, l => l.StartsWith("[chat]") && l.EndsWith(": Rise, my dead!"));

        // Far from where he rose he turns back.
        w.transform.position = at + Vector3.forward * 95f;
        Play.Run(1.1f);
        Assert.Contains("m from its barrow, going back", Play.Log);

        // The player's fire burns on and fells him.
        Hit(w, p, 30000f, true);
        // After 6 s the fire has finished him. The slain key is set under its full global key
        // name, the trophy drops, the console says the skull isn't laid yet, and the last main
        // quest is complete.
        Play.Run(6f);
        Assert.True(ZoneSystem.instance.GetGlobalKey("sylero_ri_warden_slain"));
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("RI_TrophyWarden"));
        Assert.Contains("[console] Warden: slain, its skull isn't on the altar yet", Play.Command("ravenisle"));
        Assert.True(Quests.Main.Last().Complete());
        Assert.Contains("Barrow Warden fight: it fell", Play.Log);
    }

    [Fact]
    public void AfterTheFallTheSkullGivesHrafnsWatch()
    {
        Player p = Play.World();
        IsleAltar altar = Altar();
        IsleState.Set("warden_slain");
        // Once warden_slain is set, Munin hands over exactly one Warden trophy.
        TalkToMunin(p);
        Assert.Equal(1, IsleItems.Count(p, "RI_TrophyWarden"));
        // With SkullPower off, using the altar only shows the quiet line and leaves the skull with
        // the player.
        using (Play.Set(SkullPower, false)) Use(p, altar);
        Assert.Equal("[centre] The Warden is gone. The barrow is quiet.", Shown.Lines.Last());
        Assert.False(IsleState.Has(IsleAltar.SkullKey));
        Assert.Contains("Lay the Warden's skull on the altar", altar.GetHoverText());
        // The skull is taken and shown on the altar, and talking to Munin again does not give a
        // second one.
        Use(p, altar);
        Assert.True(IsleState.Has(IsleAltar.SkullKey));
        Assert.False(IsleItems.Has(p, "RI_TrophyWarden"));
        Play.Run(1.2f);
        Assert.Contains(Shown.Lines, l => l.StartsWith("[centre] The skull settles into the stone"));
        Assert.NotNull(altar.transform.Find("RavenIsle_AltarSkull"));
        Use(p, Object.FindObjectsOfType<KeeperNpc>().Single());
        Assert.False(IsleItems.Has(p, "RI_TrophyWarden"));
        // The first use after that grants the power, and a second use only says it is already
        // owned.
        Use(p, altar);
        Assert.True(Rewards.HasPower(p));
        Use(p, altar);
        Assert.Equal("[centre] Hrafn's watch is already yours.", Shown.Lines.Last());

        // The rematch: Shift + use with the offering, taken at the rise.
        Use(p, altar, true);
        Assert.StartsWith("[centre] To wake the Warden again, the altar wants 5 ", Shown.Lines.Last());
        IsleItems.Give(p, "TrophyDraugrElite", 5);
        Use(p, altar, true);
        // Dropping one of the five trophies before the rise makes the call fail at about 6.5 s.
        // After 24 s, with one trophy given back, a new call brings him up and takes all five.
        IsleItems.Remove(p, "TrophyDraugrElite", 1);
        Play.Run(6.5f);
        Assert.Contains("[centre] The offering is gone. The Warden sleeps on.", Shown.Lines);
        Assert.Null(Up());
        Play.Run(24f);
        IsleItems.Give(p, "TrophyDraugrElite", 1);
        Use(p, altar, true);
        Play.Run(6.5f);
        Assert.NotNull(Up());
        Assert.False(IsleItems.Has(p, "TrophyDraugrElite"));
    }

    [Fact]
    public void HrafnsWatchMarksEnemiesAndSavesFromOneKillingBlow()
    {
        Player p = Play.World();
        Rewards.GivePower(p);
        Vector3 at = p.transform.position;
        Character wolf = Spawn("Wolf", at + Vector3.forward * 30f);
        Spawn("Wolf", at + Vector3.forward * 80f);
        // Starting the power gives two wolves at 30 and 80 m only one Icon3 pin between them. The
        // watch end stored on the ZDO lies 297 to 300 s ahead, three watch ravens appear, and the
        // ttl and cooldown are 300 and 1200 s.
        Assert.True(p.StartGuardianPower());
        Play.Run(1.2f);
        Assert.Contains("[topleft] The ravens watch over you", Shown.Lines);
        Assert.Single(Minimap.instance.m_pins, pin => pin.m_type == Minimap.PinType.Icon3);
        Assert.InRange(p.GetComponent<ZNetView>().GetZDO().GetLong(SE_HrafnWatch.s_watchUntil, 0L) - (long)ZNet.instance.GetTimeSeconds(), 297, 300);
        Assert.Equal(3, Object.FindObjectsOfType<Transform>().Count(t => t.name == "RavenIsle_WatchRaven"));
        Assert.Equal((300f, 1200f), (p.m_guardianSE.m_ttl, p.m_guardianSE.m_cooldown));

        // The first killing blow leaves 1 health and shows a message, but the second one kills, so
        // the save happens once. The ravens are gone within 0.6 s of the death.
        Hit(p, wolf, 1000f);
        Assert.Equal(1f, p.GetHealth());
        Assert.Contains("[centre] Hrafn's ravens pull you back from death!", Shown.Lines);
        Hit(p, wolf, 1000f);
        Assert.True(p.IsDead());
        Play.Run(0.6f);
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "RavenIsle_WatchRaven");
    }

    [Fact]
    public void TheRavenstoneLiftsThePlayerWhenAdrenalineFills()
    {
        Player p = Play.World();
        IsleState.Set("warden_slain");
        // With RavenstoneOn off Munin gives no stone. With it on he gives one, and a further talk
        // does not add a second.
        using (Play.Set(RavenstoneOn, false)) TalkToMunin(p);
        Assert.False(IsleItems.Has(p, Rewards.Ravenstone));
        TalkToMunin(p);
        TalkToMunin(p);
        Assert.Equal(1, IsleItems.Count(p, Rewards.Ravenstone));
        Assert.Contains("The Ravenstone is made from TrinketBlackStamina", Play.Log);

        p.EquipItem(p.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == Rewards.Ravenstone));
        // Starting from 5 health and no stamina, 80 adrenaline starts Raven Wings for 20 s and
        // sets health to max and stamina to 50. By 20.5 s the effect is gone.
        p.SetHealth(5f);
        p.m_stamina = 0f;
        p.AddAdrenaline(80f);
        var wings = (SE_RavenWings)p.GetSEMan().GetStatusEffect(Rewards.WingsName.GetStableHashCode());
        Assert.Equal((20f, 0.15f, 5f), (wings.m_ttl, wings.m_speedModifier, wings.m_maxMaxFallSpeed));
        Assert.Equal((p.GetMaxHealth(), 50f), (p.GetHealth(), p.GetStamina()));
        Play.Run(20.5f);
        Assert.Null(p.GetSEMan().GetStatusEffect(Rewards.WingsName.GetStableHashCode()));
    }

    [Fact]
    public void TheRavensFireIsBuiltOnceTheWardenHasFallen()
    {
        Player p = Play.World();
        Piece fire = ZNetScene.instance.GetPrefab(Rewards.RavensFire).GetComponent<Piece>();
        Assert.Contains(fire.gameObject, PieceTable.Hammer().m_pieces);
        Assert.Equal((Piece.PieceCategory.Furniture, "piece_stonecutter", Piece.ComfortGroup.Fire, 1),
            (fire.m_category, fire.m_craftingStation.gameObject.name, fire.m_comfortGroup, fire.m_comfort));
        Assert.Equal("Stone:10,Feathers:5,SurtlingCore:1", string.Join(",", fire.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
        // The fire has no Destructible, and its visual sits 1.06 up. It stays disabled until about
        // a second after warden_slain, then its recipe is known, and turning RavensFireOn off
        // disables it again.
        Assert.Null(fire.GetComponent<Destructible>());
        Assert.Equal(1.06f, fire.transform.Find("visual").localPosition.y, 3);
        Assert.False(fire.m_enabled);
        IsleState.Set("warden_slain");
        Play.Run(1.2f);
        Assert.True(fire.m_enabled);
        Assert.Contains("Ravens' fire", p.m_knownRecipes);
        using (Play.Set(RavensFireOn, false)) Assert.False(fire.m_enabled);
    }

    [Fact]
    public void TheRavenCloakCarriesARavenOnTheShoulder()
    {
        Player p = Play.World();
        IsleItems.Give(p, "RI_RavenCloak");
        ItemDrop.ItemData cloak = p.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "RI_RavenCloak");
        p.EquipItem(cloak);
        Play.Run(0.6f);
        Transform raven = p.transform.Find("RavenIsle_ShoulderRaven");
        // The perch is 60% of the way from the left shoulder to the left arm, raised along the
        // player's up by ShoulderRavenHeight and scaled by ShoulderRavenSize. Unequipping the
        // cloak removes the raven and shows the despawn effect.
        Vector3 perch = Vector3.Lerp(Utils.FindChild(p.transform, "LeftShoulder").position, Utils.FindChild(p.transform, "LeftArm").position, 0.6f);
        Assert.True(Vector3.Distance(raven.position, perch + p.transform.up * ShoulderRavenHeight.Value) < 0.001f);
        Assert.Equal(ShoulderRavenSize.Value, raven.localScale.x, 3);
        p.UnequipItem(cloak);
        Play.Run(0.6f);
        Assert.Null(p.transform.Find("RavenIsle_ShoulderRaven"));
        Assert.True(Shows("fx_raven_despawn"));
    }

    [Fact]
    public void WardenRulesKeepPlayersAndTheirFire()
    {
        // The rows spell out Enemies: with the rule off or pair unset it keeps the vanilla answer.
        // With both set, only a player or a tamed creature stays an enemy. A vanilla false stays
        // false in every row.
        foreach (var (vanilla, on, pair, player, tamed, want) in new[] { (false, true, true, true, true, false), (true, false, true, false, false, true),
                     (true, true, false, false, false, true), (true, true, true, true, false, true), (true, true, true, false, true, true), (true, true, true, false, false, false) })
            Assert.Equal(want, WardenRules.Enemies(vanilla, on, pair, player, tamed));
        // With the rule off, everything is kept. With it on, KeepHit needs a together with b or c,
        // and KeepTick needs a, or b and c together.
        foreach (var (on, a, b, c, hit, tick) in new[] { (false, false, false, false, true, true), (true, true, true, false, true, true), (true, true, false, true, true, true),
                     (true, true, false, false, false, true), (true, false, true, true, false, true), (true, false, true, false, false, false), (true, false, false, true, false, false) })
        {
            Assert.Equal(hit, WardenRules.KeepHit(on, a, b, c));
            Assert.Equal(tick, WardenRules.KeepTick(on, a, b, c));
        }
    }

    [Fact]
    public void TheOfferingIsReadFromItsSetting()
    {
        Play.Load();
        // Names and amounts are trimmed. Unknown items, non-numbers, zero amounts and entries with
        // no amount are dropped. When nothing valid is left, the offering falls back to five
        // TrophyDraugrElite.
        var kv = new KeyValuePair<string, int>[] { new("Coins", 20), new("TrophyWolf", 2) };
        using (Play.Set(RematchOffering, " Coins : 20,TrophyWolf:2,NoSuchItem:3,Stone:x,Wood:0,Feathers"))
            Assert.Equal(kv, Rewards.Offering());
        using (Play.Set(RematchOffering, "NoSuchItem:3"))
            Assert.Equal(new[] { new KeyValuePair<string, int>("TrophyDraugrElite", 5) }, Rewards.Offering());
    }

    [Fact]
    public void TheWardensLevelFollowsHisStars()
    {
        Play.Load();
        Character prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Warden.PrefabName).GetComponent<Character>();
        // Stars 0 to 2 give levels 1 to 3. The prefab's health is WardenHealth divided by the
        // level, so a level-3 Warden ends at WardenHealth, as the altar fact checks.
        foreach (var (stars, level) in new[] { (0, 1), (1, 2), (2, 3) })
            using (Play.Set(WardenStars, stars))
            using (Play.Set(WardenHealth, 12000f))
            {
                Assert.Equal(level, Warden.Level);
                Assert.Equal(12000f / level, prefab.m_health);
            }
    }
}
