/*
 * Checks the isle's own minimap. On the isle, its picture and fog textures replace the world's on
 * the small and large map materials. The explored pixels are kept on the character and shared over
 * the map RPC. Shared messages are shown once, and a grave pin appears at home after a death on
 * the isle. Incoming packets are built in the order the reader below expects and handed over by
 * DeliverFrom; outgoing ones are read back from ZRoutedRpc.m_sent. Pure helpers for packing pixel
 * lists, message repeats and show rules are tested at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RavenIsle;
using UnityEngine;
using Xunit;

// The isle's map, the shared map and messages, and the grave pin at home.
public class MapTests
{
    /// <summary>
    /// One explored bit per map pixel; used as the limit when unpacking.
    /// </summary>
    const int N = IsleMap.Size * IsleMap.Size;

    /// <summary>
    /// Teleports, then runs 8.5 s so the arrival and the map updates are done.
    /// </summary>
    static void Go(Player p, Vector3 to)
    {
        p.TeleportTo(to, Quaternion.identity, true);
        Play.Run(8.5f);
    }

    // A texture's pixel over a world point of the realm's square.
    static Color At(Texture t, Vector3 w, int n)
    {
        // k is pixels per metre over the square of side 2 × RealmRadius around the realm's centre.
        // The centre gives pixel n/2; a point RealmRadius east gives n/2 + n/2 = n, one past the
        // last column.
        float k = n / (2f * IsleTerrain.RealmRadius);
        return ((Texture2D)t).GetPixel((int)((w.x - IsleTerrain.CenterX) * k + n / 2), (int)((w.z - IsleTerrain.CenterZ) * k + n / 2));
    }

    // An isle map packet from Hugin (another sender id unless given).
    static void Deliver(byte kind, byte[] body, long sender = 7L)
    {
        // Format, kind as an int, sender name, then the body with its length in front, as MapSent
        // reads them.
        var pkg = new ZPackage();
        pkg.Write(IsleShare.Format);
        pkg.Write((int)kind);
        pkg.Write("Hugin");
        pkg.Write(body);
        // The default sender 7 is not this session's id, so the packet counts as another player's.
        ZRoutedRpc.instance.DeliverFrom(sender, IsleShare.MapRpc, pkg);
    }

    /// <summary>
    /// Each map package is read from a copy of its bytes, starting at the beginning; the format and
    /// the name are skipped.
    /// </summary>
    static List<(long target, int kind, byte[] body)> MapSent() => ZRoutedRpc.instance.m_sent.Where(s => s.method == IsleShare.MapRpc).Select(s =>
    {
        var r = new ZPackage(((ZPackage)s.parameters[0]).GetArray());
        r.ReadInt();
        int kind = r.ReadInt();
        r.ReadString();
        return (s.target, kind, r.ReadByteArray());
    }).ToList();

    // The isle's picture and fog on the isle (also in its dungeons), the world's at home; kept on the character.
    [Fact]
    public void TheIsleMapShowsTheIsleAndWhereThePlayerWalked()
    {
        Player p = Play.World();
        Vector3 home = p.transform.position;
        Minimap mm = Minimap.instance;
        Material small = mm.m_mapImageSmall.material, large = mm.m_mapImageLarge.material;
        // At home the small map shows the world's texture.
        Assert.Same(mm.m_mapTexture, small.GetTexture("_MainTex"));
        // Once arrived, with MapEarly off, both windows share the isle's picture and fog.
        using (Play.Set(RavenIslePlugin.MapEarly, false)) Go(p, IsleBuilder.ArrivalPoint());
        Texture pic = small.GetTexture("_MainTex"), fog = small.GetTexture("_FogTex");
        Assert.NotSame(mm.m_mapTexture, pic);
        Assert.Same(pic, large.GetTexture("_MainTex"));
        Assert.Same(fog, large.GetTexture("_FogTex"));
        Vector3 camp = IsleBuilder.KeeperPoint();
        Color land = At(pic, camp, IsleMap.PictureSize), sea = ((Texture2D)pic).GetPixel(0, 0);
        // The camp's pixel is greener than blue; the corner pixel, which is sea, is bluer than
        // green.
        Assert.True(land.g > land.b && sea.b > sea.g);

        int before = IsleShare.Count(IsleMap.Explored);
        // ahead lies 90 m past the camp on the line walked. It is fogged before, and clear once
        // the player walks in eight 1 s steps to the camp. The realm's centre stays fogged, and
        // the walk also records the camp as found and pins it.
        Vector3 from = p.transform.position, ahead = camp + (camp - from).normalized * 90f;
        Assert.Equal(1f, At(fog, ahead, IsleMap.Size).r);
        Assert.False(IsleState.InSet(p, "found", "camp"));
        for (int i = 1; i <= 8; i++) { p.transform.position = Vector3.Lerp(from, camp, i / 8f); Play.Run(1f); }
        Play.Run(2f);
        Assert.True(IsleShare.Count(IsleMap.Explored) > before);
        Assert.Equal(0f, At(fog, ahead, IsleMap.Size).r);
        Assert.Equal(1f, At(fog, Realm.ToWorld(0, 0, 0f), IsleMap.Size).r);
        Assert.True(IsleState.InSet(p, "found", "camp"));
        Assert.Contains(mm.m_pins, pin => pin.m_name == "Keeper's Camp");

        // If something puts the world's texture back, within 1.2 s the isle's replaces it again
        // and this is logged.
        small.SetTexture("_MainTex", mm.m_mapTexture);
        Play.Run(1.2f);
        Assert.Same(pic, small.GetTexture("_MainTex"));
        Assert.Contains("the isle's are put back", Play.Log);
        // With IslandMap off, the world's fog returns.
        using (Play.Set(RavenIslePlugin.IslandMap, false))
        {
            Play.Run(0.2f);
            Assert.Same(mm.m_fogTexture, small.GetTexture("_FogTex"));
        }
        IsleSite mine = IsleLayout.Get("mine");
        // 5000 m above the mine site, as in its dungeon, the isle map stays. With DungeonMap off,
        // the world map shows there.
        p.transform.position = Realm.ToWorld(mine.X, mine.Z, 5000f);
        Play.Run(0.2f);
        Assert.Same(pic, large.GetTexture("_MainTex"));
        using (Play.Set(RavenIslePlugin.DungeonMap, false))
        {
            Play.Run(0.2f);
            Assert.Same(mm.m_mapTexture, large.GetTexture("_MainTex"));
        }

        // Back home the world's textures return. Leaving the world clears the explored pixels;
        // starting the same world again brings back the same count and the camp pin.
        Go(p, home);
        Assert.Same(mm.m_mapTexture, small.GetTexture("_MainTex"));
        Assert.Same(mm.m_fogTexture, large.GetTexture("_FogTex"));
        int walked = IsleShare.Count(IsleMap.Explored);
        World world = ZNet.m_world;
        Game.LeaveWorld();
        Play.Run(0.2f);
        Assert.Null(IsleMap.Explored);
        Game.StartWorld(world.m_name, world.m_uid);
        Play.Run(1f);
        Assert.Equal(walked, IsleShare.Count(IsleMap.Explored));
        Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == "Keeper's Camp");
    }

    // On the isle the windows lie over the realm's square, as many metres wide as at home; so do the pins.
    [Fact]
    public void TheMapWindowsLieOverTheIsleOnTheIsle()
    {
        Player p = Play.World();
        Vector3 home = p.transform.position;
        Minimap mm = Minimap.instance;
        Play.Run(0.2f);
        Rect atHome = mm.m_mapImageSmall.uvRect;
        Go(p, IsleBuilder.KeeperPoint());
        Rect r = mm.m_mapImageSmall.uvRect;
        Vector3 at = p.transform.position;
        float side = 2f * IsleTerrain.RealmRadius;
        // The window's centre is the player's position as a fraction of the realm square.
        Assert.Equal((at.x - IsleTerrain.CenterX) / side + 0.5f, r.x + r.width / 2f, 4);
        Assert.Equal((at.z - IsleTerrain.CenterZ) / side + 0.5f, r.y + r.height / 2f, 4);
        // Its width in metres equals the home window's width: the uv width × texture size × pixel
        // size.
        Assert.Equal(atHome.width * mm.m_textureSize * mm.m_pixelSize, r.width * side, 2);
        // The camp pin maps into the window and back to within 10 cm.
        Vector3 camp = mm.m_pins.Single(pin => pin.m_name == "Keeper's Camp").m_pos;
        mm.WorldToMapPoint(camp, out float mx, out float my);
        Assert.InRange(mx, r.x, r.x + r.width);
        Assert.InRange(my, r.y, r.y + r.height);
        Assert.True(Realm.Distance2D(mm.MapPointToWorld(mx, my), camp) < 0.1f);

        Go(p, home);
        Assert.Equal(atHome, mm.m_mapImageSmall.uvRect);
    }

    // Kept until ready, sent in batches and whole, merged from others; own packets and, sharing off, all ignored.
    [Fact]
    public void TheIsleMapIsSharedWithTheOtherPlayers()
    {
        Player p;
        // With the island off the map is not ready, so a batch for pixels 5 and 6 is held. Once
        // the island is on again it is merged, and a whole-map ask goes to everybody (target 0).
        using (Play.Set(RavenIslePlugin.IslandOn, false))
        {
            p = Play.World();
            Assert.Null(IsleMap.Explored);
            Deliver(IsleShare.KindBatch, IsleShare.PackIndices(new[] { 5, 6 }));
        }
        Play.Run(0.2f);
        Assert.True(IsleMap.Explored[5] && IsleMap.Explored[6]);
        Assert.Contains(MapSent(), s => s.target == 0L && s.kind == IsleShare.KindFullAsk);

        Go(p, IsleBuilder.ArrivalPoint());
        // Once on the isle, every pixel in the last batch sent is explored.
        int[] batch = IsleShare.UnpackIndices(MapSent().Last(s => s.kind == IsleShare.KindBatch).body, N);
        Assert.NotEmpty(batch);
        Assert.All(batch, i => Assert.True(IsleMap.Explored[i]));

        // A batch and a whole map merge at once. Pixel 100 is column 100 of row 0 in the fog
        // texture. The whole map adds 1 new pixel (200), and an ask from sender 7 is answered with
        // the whole map to 7.
        Deliver(IsleShare.KindBatch, IsleShare.PackIndices(new[] { 100 }));
        var bits = new BitArray(N);
        bits[200] = true;
        Deliver(IsleShare.KindFull, IsleShare.PackBits(bits));
        Assert.True(IsleMap.Explored[100] && IsleMap.Explored[200]);
        Assert.Equal(0f, ((Texture2D)Minimap.instance.m_mapImageSmall.material.GetTexture("_FogTex")).GetPixel(100, 0).r);
        Assert.Contains("merged Hugin's whole isle map: 1 new pixels", Play.Log);
        Deliver(IsleShare.KindAsk, new byte[0]);
        Assert.Contains(MapSent(), s => s.target == 7L && s.kind == IsleShare.KindFull);

        // A packet with this session's own id, and any packet while SharedMap is off, change
        // nothing.
        Deliver(IsleShare.KindBatch, IsleShare.PackIndices(new[] { 300 }), ZNet.GetUID());
        using (Play.Set(RavenIslePlugin.SharedMap, false))
            Deliver(IsleShare.KindBatch, IsleShare.PackIndices(new[] { 301 }));
        Assert.False(IsleMap.Explored[300] || IsleMap.Explored[301]);

        // Once a player named Hugin is listed, an ask goes out within 7 s.
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Hugin" });
        Play.Run(7f);
        Assert.Contains(MapSent(), s => s.kind == IsleShare.KindAsk);
    }

    [Fact]
    public void BigMessagesAreSharedAndShownOnce()
    {
        Player p = Play.World();
        Play.Run(2f);
        Container[] hoards = Object.FindObjectsOfType<Container>()
            .Where(c => c.GetComponent<ZNetView>().GetZDO().GetString("sylero_ri_hoard", "").Length > 0).ToArray();
        hoards[0].Interact(p, false, false);
        Play.Run(0.2f);
        // The hoard's message is sent once; its second parameter is the text, and it is shown
        // once.
        var sent = ZRoutedRpc.instance.m_sent.Single(s => s.method == IsleShare.MsgRpc);
        string text = (string)sent.parameters[1];
        Assert.Single(Shown.Lines, l => l == "[centre] " + text);
        // The same message coming back from sender 7 is dropped as a double and logged.
        ZRoutedRpc.instance.DeliverFrom(7L, IsleShare.MsgRpc, sent.parameters[0], text, "Hugin");
        Assert.Single(Shown.Lines, l => l == "[centre] " + text);
        Assert.Contains("Shared message dropped as a double: '" + text + "' (from Hugin", Play.Log);

        // With ShareMessages off, the second hoard's message is shown here but not sent.
        using (Play.Set(RavenIslePlugin.ShareMessages, false))
        {
            hoards[1].Interact(p, false, false);
            Play.Run(0.2f);
        }
        Assert.Single(ZRoutedRpc.instance.m_sent, s => s.method == IsleShare.MsgRpc);
        Assert.Contains("[centre] A ravens' hoard! (2/6)", Shown.Lines);
    }

    [Fact]
    public void TheGravePinShowsAtHomeAfterADeathOnTheIsle()
    {
        Player p = Play.World();
        Piece piece = ZNetScene.instance.GetPrefab(IslePlan.PortalHome).GetComponent<Piece>();
        // Places a home portal at no cost, steps through it and waits 8.5 s; the home point is
        // then stored on the player.
        p.m_noPlacementCost = true;
        p.SetPlacement(piece, p.transform.position + Vector3.forward * 4f);
        Assert.True(p.TryPlacePiece(piece));
        p.SetPlacement(null, Vector3.zero);
        Play.Run(0.5f);
        p.Interact(Object.FindObjectsOfType<IslePortal>().Single(i => i.m_toIsland).gameObject, false, false);
        Play.Run(8.5f);
        Assert.True(IsleState.TryVec(IsleState.Get(p, "home"), out Vector3 home));

        var hit = new HitData();
        // A 99999 hit kills the player on the isle. After 12 s the death is logged and the player
        // is outside the realm.
        hit.m_damage.m_damage = 99999f;
        p.Damage(hit);
        Play.Run(12f);
        Assert.Contains("Died on the isle at", Play.Log);
        Assert.False(Realm.In(Player.m_localPlayer.transform.position));
        Minimap mm = Minimap.instance;
        Minimap.PinData Grave() => mm.m_pins.SingleOrDefault(pin => pin.m_name == IsleGrave.Label);
        // The grave pin stands within 10 cm of the stored home point.
        Assert.True(Vector3.Distance(Grave().m_pos, home) < 0.1f);
        // GraveAtHome off removes the pin within 1.2 s, and setting it back restores it.
        using (Play.Set(RavenIslePlugin.GraveAtHome, false))
        {
            Play.Run(1.2f);
            Assert.Null(Grave());
        }
        Play.Run(1.2f);
        Assert.NotNull(Grave());
        // Removing the other death pin also removes the grave pin.
        mm.RemovePin(mm.m_pins.Single(pin => pin.m_type == Minimap.PinType.Death && pin != Grave()));
        Play.Run(1.2f);
        Assert.Null(Grave());
    }

    [Fact]
    public void PixelListsRoundTripAndRejectBadPackets()
    {
        // Indices come back sorted with duplicates dropped: {70000, 3, 0, 3, N−1} gives {0, 3,
        // 70000, N−1}.
        Assert.Equal(new[] { 0, 3, 70000, N - 1 }, IsleShare.UnpackIndices(IsleShare.PackIndices(new List<int> { 70000, 3, 0, 3, N - 1 }), N));
        var bits = new BitArray(N);
        bits[1] = bits[N - 1] = true;
        // Bits make a round trip with both set bits kept.
        BitArray back = IsleShare.UnpackBits(IsleShare.PackBits(bits), N);
        Assert.True(IsleShare.Count(back) == 2 && back[1] && back[N - 1]);
        // An index at or past the limit throws. More indices than the limit, or a longer bit
        // array, throws "too big"; a shorter bit array also throws.
        Assert.Throws<InvalidDataException>(() => IsleShare.UnpackIndices(IsleShare.PackIndices(new[] { 5, 2000 }), 1000));
        Assert.Contains("too big", Assert.Throws<InvalidDataException>(() => IsleShare.UnpackIndices(IsleShare.PackIndices(Enumerable.Range(0, 10).ToList()), 1)).Message);
        Assert.Contains("too big", Assert.Throws<InvalidDataException>(() => IsleShare.UnpackBits(IsleShare.PackBits(new BitArray(N + 64)), N)).Message);
        Assert.Throws<InvalidDataException>(() => IsleShare.UnpackBits(IsleShare.PackBits(new BitArray(N - 64)), N));

        var dst = new BitArray(N);
        var changed = new List<int>();
        // MergeInto returns the count of newly set bits and lists them; merging again gives 0.
        Assert.Equal(2, IsleShare.MergeInto(dst, bits, changed));
        Assert.Equal(new[] { 1, N - 1 }, changed);
        Assert.Equal(0, IsleShare.MergeInto(dst, bits, null));
        // Of 1, 2, 2, −1 and N, only 2 is new: 1 is set already, the repeat is counted once, and
        // −1 and N are skipped.
        Assert.Equal(1, IsleShare.MergeIndices(dst, new[] { 1, 2, 2, -1, N }, null));
    }

    [Fact]
    public void MessagesRepeatOnlyAfterTheWindow()
    {
        // The same text is refused 9.9 s later and accepted again 10 s later; other text is not
        // affected. An earlier time (50) is accepted.
        var d = new MsgDedup();
        Assert.True(d.Accept("hoard", 100d));
        Assert.False(d.Accept("hoard", 109.9d));
        Assert.True(d.Accept("beacon", 105d));
        Assert.True(d.Accept("hoard", 110d));
        Assert.True(d.Accept("hoard", 50d));
    }

    [Fact]
    public void MapRulesSayWhenTheIsleMapAndTheGravePinShow()
    {
        // WantIsleMap is true with the first two true and the last two both false or both true. It
        // is false with the third true and the fourth false, or with the first or second false.
        Assert.True(IsleMapRules.WantIsleMap(true, true, false, false));
        Assert.True(IsleMapRules.WantIsleMap(true, true, true, true));
        Assert.False(IsleMapRules.WantIsleMap(true, true, true, false));
        Assert.False(IsleMapRules.WantIsleMap(false, true, false, true));
        Assert.False(IsleMapRules.WantIsleMap(true, false, false, true));
        // ShowHomeGrave is true for (true, true, true, false, true), and flipping any single one
        // of the five makes it false.
        Assert.True(IsleMapRules.ShowHomeGrave(true, true, true, false, true));
        for (int i = 0; i < 5; i++)
        {
            var b = new[] { true, true, true, false, true };
            b[i] = !b[i];
            Assert.False(IsleMapRules.ShowHomeGrave(b[0], b[1], b[2], b[3], b[4]));
        }
    }
}
