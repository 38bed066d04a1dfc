/*
 * Spawns chests in the world and checks how the mod fills them. A named loot table is set as the
 * "sylero_ri_loot" string on a chest's ZDO, and Play.Run lets time pass for the chest to notice
 * it, whether set before it wakes or later. Other tests cover the dungeon chests' quest items, the
 * six hoards marked by "sylero_ri_hoard", the chance of a Raven stone in early chests, and the
 * ravens on unopened hoards.
 */
using System.Linq;
using RavenIsle;
using UnityEngine;
using Xunit;

// Chests and loot: the isle's chests, the quest items, the hoards and the Raven stone in early chests.
public class LootTests
{
    static Container Chest(string prefab, Vector3 at, string loot = null)
    {
        // Clears the flag that would make ZNetView's Awake destroy itself, so the clone gets a new
        // ZDO of its own.
        ZNetView.m_forceDisableInit = false;
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        // Instantiate has already run the chest's Awake, so this table reaches a chest that stands
        // already.
        if (loot != null) go.GetComponent<ZNetView>().GetZDO().Set("sylero_ri_loot", loot);
        return go.GetComponent<Container>();
    }

    /// <summary>
    /// Counts by the item's shared name, taken from its prefab's ItemDrop.
    /// </summary>
    static int Count(Container c, string item) => c.GetInventory().CountItems(IsleItems.Prefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    /// <summary>
    /// Every chest whose ZDO carries a non-empty hoard name.
    /// </summary>
    static Container[] Hoards() => Object.FindObjectsOfType<Container>()
        .Where(c => c.GetComponent<ZNetView>().GetZDO().GetString("sylero_ri_hoard", "").Length > 0).ToArray();

    [Fact]
    public void ChestsGetTheirTableOnceAfterTheDefaultItems()
    {
        Player p = Play.World();
        Vector3 at = p.transform.position + Vector3.forward * 3f;
        // A table set on the ZDO before the chest wakes: filled at Awake, once.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(at, "TreasureChest_mountains".GetStableHashCode());
        zdo.SetPrefab("TreasureChest_mountains".GetStableHashCode());
        zdo.Set("sylero_ri_loot", "frosthall");
        Play.Run(0.5f);
        Container c = ZNetScene.instance.FindInstance(zdo).GetComponent<Container>();
        // Exactly one third heirloom, and more than one item in all, so the chest's default items
        // are there as well.
        Assert.Equal(1, Count(c, IsleItems.Heirlooms[2]));
        Assert.True(c.GetInventory().NrOfItems() > 1);
        // The inventory is reloaded and 2 s pass; the heirloom count stays 1, so the table is not
        // applied a second time.
        c.Load();
        Play.Run(2f);
        Assert.Equal(1, Count(c, IsleItems.Heirlooms[2]));
        // A table set on a chest that stands already: filled when it checks for changes.
        Container later = Chest("TreasureChest_mountains", at + Vector3.right * 3f);
        Play.Run(0.5f);
        // The table is set half a second after the chest stands, and the next 2.5 s are enough for
        // it to add the frost key and the second heirloom.
        later.GetComponent<ZNetView>().GetZDO().Set("sylero_ri_loot", "fortress");
        Play.Run(2.5f);
        Assert.Equal(1, Count(later, "RI_FrostKey"));
        Assert.Equal(1, Count(later, IsleItems.Heirlooms[1]));
        Container unknown = Chest("TreasureChest_mountains", at + Vector3.left * 3f, "nothing");
        Play.Run(0.5f);
        // A table name that is not known is logged.
        Assert.Contains("unknown loot table 'nothing'", Play.Log);
    }

    [Fact]
    public void TheDungeonsHoldTheQuestItems()
    {
        Player p = Play.World();
        // 3 s is enough for the dungeon chests to be filled; each site's table is on exactly one
        // chest.
        Play.Run(3f);
        foreach (var (site, items) in new[] { ("mine", new[] { "RI_EmberKey", IsleItems.Heirlooms[0] }),
                     ("fortress", new[] { "RI_FrostKey", IsleItems.Heirlooms[1] }), ("frosthall", new[] { IsleItems.Heirlooms[2] }) })
        {
            Container chest = Object.FindObjectsOfType<Container>().Single(c => c.GetComponent<ZNetView>().GetZDO().GetString("sylero_ri_loot", "") == site);
            foreach (string item in items)
            {
                Assert.Equal(1, Count(chest, item));
                // Putting each item into the player's inventory is what the state then records:
                // after 1.5 s every key and heirloom is marked found.
                p.GetInventory().AddItem(IsleItems.Prefab(item), 1);
            }
        }
        Play.Run(1.5f);
        foreach (string key in new[] { "emberkey", "frostkey", "heir1", "heir2", "heir3" }) Assert.True(IsleState.Has(key));
    }

    [Fact]
    public void OpeningTheHoardsCountsEachOnce()
    {
        Player p = Play.World();
        Play.Run(2f);
        Container[] hoards = Hoards();
        // There are six hoards, each with at least 60 Coins.
        Assert.Equal(6, hoards.Length);
        Assert.All(hoards, h => Assert.True(Count(h, "Coins") >= 60));
        // Opening the same hoard twice counts it once: one found, one "A ravens' hoard!" line,
        // showing (1/6).
        hoards[0].Interact(p, false, false);
        Play.Run(0.2f);
        hoards[0].Interact(p, false, false);
        Play.Run(0.2f);
        Assert.Equal(1, IsleState.HoardsFound());
        Assert.Single(Shown.Lines, l => l.StartsWith("[centre] A ravens' hoard!"));
        Assert.Contains("[centre] A ravens' hoard! (1/6)", Shown.Lines);
        // Opening the other five completes the hoards quest.
        foreach (Container h in hoards.Skip(1)) { h.Interact(p, false, false); Play.Run(0.2f); }
        Assert.True(Quests.Hoards.Complete());
    }

    [Fact]
    public void EarlyChestsRollForTheRavenStoneOnce()
    {
        Player p = Play.World();
        Vector3 at = p.transform.position + Vector3.forward * 5f;
        Container hit, missed, unlisted, off;
        // Each chest is filled during the Play.Run inside its block, so it gets that block's
        // chance. A meadows chest at chance 1 gets the stone. A mountains chest, not among the
        // early chests, gets none even at chance 1. A black forest chest at chance 0 gets none.
        using (Play.Set(RavenIslePlugin.StoneChance, 1f))
        {
            hit = Chest("TreasureChest_meadows", at);
            unlisted = Chest("TreasureChest_mountains", at + Vector3.right * 2f);
            Play.Run(1f);
        }
        using (Play.Set(RavenIslePlugin.StoneChance, 0f))
        {
            missed = Chest("TreasureChest_blackforest", at + Vector3.left * 2f);
            Play.Run(1f);
        }
        using (Play.Set(RavenIslePlugin.StoneChance, 1f))
        {
            // The session's loot state is cleared first, so the last case turns on StoneInChests
            // alone: off, a meadows chest at chance 1 gets no stone.
            Loot.ResetSession();
            using (Play.Set(RavenIslePlugin.StoneInChests, false))
            {
                off = Chest("TreasureChest_meadows", at + Vector3.back * 2f);
                Play.Run(1f);
            }
        }
        Assert.Equal(1, Count(hit, "RI_RavenStone"));
        Assert.Equal(0, Count(unlisted, "RI_RavenStone"));
        Assert.Equal(0, Count(missed, "RI_RavenStone"));
        Assert.Equal(0, Count(off, "RI_RavenStone"));
    }

    [Fact]
    public void RavensSitOnUnopenedHoards()
    {
        Player p = Play.World();
        Play.Run(2f);
        Container hoard = Hoards()[0];
        // An unopened hoard shows HoardRavenRules.HoverName, and each of the six hoards has a
        // raven light.
        Assert.Equal(HoardRavenRules.HoverName, hoard.m_name);
        Assert.Equal(6, GameObject.FindObjectsOfType<Light>().Count(l => l.transform.parent != null && l.transform.parent.name == "RavenIsle_HoardRaven"));
        // Opening one hoard removes its raven within 1.5 s, which leaves five.
        hoard.Interact(p, false, false);
        Play.Run(1.5f);
        Assert.Equal(5, GameObject.FindObjectsOfType<Light>().Count(l => l.transform.parent != null && l.transform.parent.name == "RavenIsle_HoardRaven"));
        // With HoardRavensOn off, the hover name changes back and every raven light goes.
        using (Play.Set(RavenIslePlugin.HoardRavensOn, false))
        {
            Play.Run(1.5f);
            Assert.NotEqual(HoardRavenRules.HoverName, hoard.m_name);
            Assert.Empty(GameObject.FindObjectsOfType<Light>().Where(l => l.transform.parent != null && l.transform.parent.name == "RavenIsle_HoardRaven"));
        }
        // A plain chest on the isle gets the HoardRaven component at once. It has no hoard name,
        // so the component is gone within 6 s.
        Container plain = Chest("TreasureChest_mountains", Realm.ToWorld(0, -430, 40f));
        Assert.NotNull(plain.GetComponent<HoardRaven>());
        Play.Run(6f);
        Assert.Null(plain.GetComponent<HoardRaven>());
    }

    [Fact]
    public void TheRavenSitsOnTheHighestBoxTop()
    {
        // Boxes are six values: the lowest x, y, z, then the highest. The expected point (1.5,
        // 1.5, 2) is the middle of the x span 0 to 3 and the z span 0 to 4 the two boxes cover, at
        // the higher top of 1.5.
        Assert.True(HoardRavenRules.TopOf(new[] { new[] { 0f, 0f, 0f, 2f, 1f, 2f }, new[] { 1f, 0f, 1f, 3f, 1.5f, 4f } }, out float x, out float y, out float z));
        Assert.Equal((1.5f, 1.5f, 2f), (x, y, z));
        // No boxes, or a box with fewer than six values, gives false.
        Assert.False(HoardRavenRules.TopOf(new float[0][], out _, out _, out _));
        Assert.False(HoardRavenRules.TopOf(new[] { new[] { 1f, 2f } }, out _, out _, out _));
        // WantRaven is true only when the first flag is true, the name is not empty and the third
        // flag is false.
        Assert.True(HoardRavenRules.WantRaven(true, "landing", false));
        Assert.False(HoardRavenRules.WantRaven(true, "landing", true));
        Assert.False(HoardRavenRules.WantRaven(false, "landing", false));
        Assert.False(HoardRavenRules.WantRaven(true, "", false));
    }
}
