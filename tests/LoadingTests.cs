/*
 * Checks what loading the plugin does: the config file and its sections, that every Harmony patch
 * method is applied, the console commands, the items and prefabs once a world starts, and the
 * one-time raise of an old saved health value. PluginRulesTests then checks the pure helpers
 * behind settings and recipes. Patch methods are found by reflection and matched against the
 * patches Harmony reports for the plugin's Guid.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RavenIsle;
using Xunit;

public class LoadingTests
{
    [Fact]
    public void LoadingBindsTheSettingsAppliesEveryPatchAndRegistersTheMod()
    {
        Play.Load();
        string cfg = File.ReadAllText(Play.ConfigPath);
        // Each numbered section must appear in the written config as a "[name]" header.
        foreach (string section in new[] { "1 - Island", "2 - Creatures", "3 - Portal", "4 - Raven stone", "5 - Quests", "6 - Display", "7 - Rewards", "8 - Sharing" })
            Assert.Contains("[" + section + "]", cfg);
        // Carriage returns are stripped so the check holds for Windows line endings too.
        Assert.Contains("# Default value: 30000\n", cfg.Replace("\r", ""));
        Assert.Contains("Camp build radius = 90", cfg);
        Assert.Contains("Set by the host.", cfg);

        // Only static methods declared on each type and carrying a HarmonyPatch attribute count as
        // patches.
        var patches = typeof(RavenIslePlugin).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(m => m.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        // All prefixes, postfixes, transpilers and finalizers applied under the plugin's Guid.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Where(p => p.owner == RavenIslePlugin.Guid).Select(p => p.PatchMethod).ToList();
        // More than 50 patch methods must exist, and each one must be among those applied.
        Assert.True(patches.Count > 50);
        Assert.All(patches, m => Assert.Contains(m, applied));
        Assert.Contains("ravenisle", Terminal.commands.Keys);
        Assert.Contains("RavenIsle 1.1.2 loaded.", Play.Log);

        // Items and prefabs are checked only after a world starts.
        Play.World();
        foreach (string item in new[] { "RI_RavenStone", "RI_EmberKey", "RI_FrostKey", "RI_HeirloomMist", "RI_RavenCloak", "RI_TrophyWarden", "RI_Ravenstone" })
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(item));
        Assert.NotNull(ZNetScene.instance.GetPrefab(Warden.PrefabName));
        Assert.NotNull(ZNetScene.instance.GetPrefab(IslePlan.PortalHome));
        // No log line may contain "[Error".
        Assert.DoesNotContain("[Error", Play.Log);
    }

    [Fact]
    public void StatusShowsTheProgressOfTheWorld()
    {
        Play.World();
        // Two of the three beacons and the ember key are set. The status output shows 2/3, the
        // ember key yes and the frost key no, and the current task counts the beacons.
        IsleState.Set("beacon_east");
        IsleState.Set("beacon_west");
        IsleState.Set("emberkey");
        var shown = Play.Command("ravenisle");
        Assert.Contains("[console] Beacons lit: 2/3", shown);
        Assert.Contains("[console] Ember key found: yes, Frost key found: no", shown);
        Assert.Contains("[console] Current task: Light the beacons (2/3)", shown);
    }

    [Fact]
    public void GiveNeedsDevcommandsAndGivesTheNamedItem()
    {
        Player p = Play.World();
        // Without devcommands the give command does nothing. After enabling it, "emberkey" gives
        // RI_EmberKey and opens the ember door state; the bare command leaves exactly one
        // RI_RavenStone.
        Play.Command("ravenisle_give emberkey");
        Assert.False(IsleItems.Has(p, "RI_EmberKey"));
        Play.Command("devcommands");
        Play.Command("ravenisle_give emberkey");
        Play.Command("ravenisle_give");
        Assert.True(IsleItems.Has(p, "RI_EmberKey"));
        Assert.Equal(1, IsleItems.Count(p, "RI_RavenStone"));
        Assert.True(IsleState.EmberOpen);
    }

    [Fact]
    public void SavedOldDefaultHealthIsRaisedOnceAndOtherValuesKept()
    {
        try
        {
            // A saved 20000 under the old default comment (20000) is raised to 30000. The same
            // value under a default comment of 30000 is kept as chosen.
            Play.Load("[5 - Quests]\n\n## The Barrow Warden's health.\n# Setting type: Single\n# Default value: 20000\n# Acceptable value range: From 1000 to 200000\nWarden health = 20000\n");
            Assert.Equal(30000f, RavenIslePlugin.WardenHealth.Value);
            Play.Load("[5 - Quests]\n\n# Setting type: Single\n# Default value: 30000\nWarden health = 20000\n");
            Assert.Equal(20000f, RavenIslePlugin.WardenHealth.Value);
        }
        finally { Play.Load(""); RavenIslePlugin.WardenHealth.Value = 30000f; }
    }
}

public class PluginRulesTests
{
    [Fact]
    public void MigrateHealthOnlyForTheOldDefault()
    {
        // MigrateHealth is true only for the old default comment together with the value 20000.
        // Another value, the new default's text or null text give false.
        string old = "# Default value: 20000\n# Acceptable value range: From 1000 to 200000\nWarden health = 20000\n";
        Assert.True(WardenRules.MigrateHealth(old, 20000f));
        Assert.False(WardenRules.MigrateHealth(old, 25000f));
        Assert.False(WardenRules.MigrateHealth("# Default value: 30000\nWarden health = 20000\n", 20000f));
        Assert.False(WardenRules.MigrateHealth(null, 20000f));
    }

    [Fact]
    public void WithNoteAddsTheNoteOnce()
    {
        // "Off" gets a period before the note, "On (x)" only a space. Text that already ends with
        // the note stays as it is.
        Assert.Equal("Off. Set by the host.", RavenIslePlugin.WithNote("Off", RavenIslePlugin.HostNote));
        Assert.Equal("On (x) Set by the host.", RavenIslePlugin.WithNote("On (x)", RavenIslePlugin.HostNote));
        Assert.Equal("A. Set by the host.", RavenIslePlugin.WithNote("A. Set by the host.", RavenIslePlugin.HostNote));
    }

    [Fact]
    public void ParseRecipeTakesPairsAndFallsBackToTheStone()
    {
        // Pairs are split on commas and trimmed around the colon. "bad" (no colon), "Stone:x" (not
        // a number) and "FineWood:0" (zero) are dropped, which leaves Wood 5 and Coins 2. An empty
        // string falls back to one RI_RavenStone entry.
        var r = RavenIslePlugin.ParseRecipe("Wood:5, bad, Stone:x,FineWood:0, Coins : 2");
        Assert.Equal(new[] { "Wood", "Coins" }, r.Select(q => q.Item).ToArray());
        Assert.Equal(new[] { 5, 2 }, r.Select(q => q.Amount).ToArray());
        var none = RavenIslePlugin.ParseRecipe("");
        Assert.Equal("RI_RavenStone", Assert.Single(none).Item);
    }
}
