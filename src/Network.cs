using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RavenIsle
{
    /// <summary>
    /// Sharing what Raven Isle puts before the player with the other players of the game.
    ///
    /// Big messages go to everyone who has Raven Isle installed. Repeats of the same message
    /// within a short window are dropped.
    ///
    /// The isle map is shared only if "Isle map" sharing is on. Each client keeps a list of the
    /// pixels it explored and sends them to everyone else every two seconds as a compressed list
    /// of indices. When a player joins, the others are asked for their whole maps, which are sent
    /// as compressed bit sets and merged in on arrival. A whole map that arrives before this
    /// client's own map is ready is kept and put in once it is.
    /// </summary>
    public static class IsleShare
    {
        public const string MsgRpc = "sylero_ri_msg";
        public const string MapRpc = "sylero_ri_islemap";
        public const int    Format = 1;

        public const byte KindBatch   = 0;
        public const byte KindFull    = 1;
        public const byte KindFullAsk = 2;
        public const byte KindAsk     = 3;

        static ZRoutedRpc s_rpcFor;
        static readonly MsgDedup s_dedup = new MsgDedup();
        static int s_dupLogs;

        // This client's pixels not yet sent, or a `full` that arrived before its own map was
        // ready to take it in.
        static readonly List<int> s_out = new List<int>();
        static System.Collections.BitArray s_pending;
        static float s_sendTimer, s_minuteTimer, s_countTimer, s_askAt = -1f, s_lastAsk = -999f;
        static int s_lastPlayers = -1;

        // What this session has done (a reloaded plugin gets a reloaded session).
        static int s_sentPx, s_sentBatches, s_recvPx, s_recvNew, s_recvBatches;
        static bool s_toldReady;

        public static void ResetSession()
        {
            s_rpcFor = null;
            s_dedup.Clear();
            s_dupLogs = 0;
            s_out.Clear();
            s_pending = null;
            s_sendTimer = s_minuteTimer = s_countTimer = 0f;
            s_recvBatches = s_recvNew = s_recvPx = s_sentBatches = s_sentPx = 0;
            s_lastPlayers = -1;
            s_askAt = -1f;
            s_lastAsk = -999f;
            s_toldReady = false;
        }

        /// <summary>
        /// Ready holds only while the RPCs are registered on the current ZRoutedRpc. A new instance
        /// counts as not ready until Tick registers on it.
        /// </summary>
        static bool Ready => ZRoutedRpc.instance != null && s_rpcFor == ZRoutedRpc.instance;
        internal static bool MessagesOn => RavenIslePlugin.ShareMessages.Value && Ready;
        internal static bool MapOn      => RavenIslePlugin.SharedMap.Value && RavenIslePlugin.IslandMap.Value && Ready;

        /// <summary>Registers the RPCs (first time a ZRoutedRpc is seen) and, while the isle map
        /// is shared, sends what this client has explored every two seconds, asks the others for
        /// their maps when a player joins, and logs a summary once a minute while on the isle.</summary>
        public static void Tick(Player p, float dt)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;

            // Each new ZRoutedRpc is a new connection without our handlers, so they are registered
            // again on it.
            if (rpc != s_rpcFor)
            {
                s_rpcFor = rpc;
                rpc.Register<string, string, string>(MsgRpc, OnMsg);
                rpc.Register<ZPackage>(MapRpc, OnMap);
                bool oneMapFound = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("mapmaker.one_map_to_rule_them_all");
                FileLog.Info(RavenIslePlugin.Log, "Sharing: big messages "
                    + (RavenIslePlugin.ShareMessages.Value ? "on" : "off") + ", shared isle map "
                    + (RavenIslePlugin.SharedMap.Value ? "on" : "off")
                    + (RavenIslePlugin.IslandMap.Value ? "" : " (your Island map setting is off, so "
                        + "this game neither sends nor shows it)")
                    + "; One Map To Rule Them All " + (oneMapFound
                        ? "found (it shares the world map only; the isle's map goes through Raven "
                            + "Isle's own messages)"
                        : "not found"));
            }
            if (!MapOn || p == null)
                return;

            s_sendTimer += dt;
            if (s_sendTimer >= 2f) { s_sendTimer = 0f; FlushBatch(); }

            // Someone new here: give them what we have, once they have had a moment to be here
            // properly.
            s_countTimer += dt;
            if (s_countTimer >= 1f && ZNet.instance != null)
            {
                s_countTimer = 0f;
                int n = ZNet.instance.GetPlayerList().Count;
                // The first count only sets the baseline (-1 means none yet), so joining a game
                // does not count as a player joining. A rise waits 5 s before the ask, and further
                // rises push that time back.
                if (s_lastPlayers >= 0 && n > s_lastPlayers)
                    s_askAt = Time.time + 5f;
                s_lastPlayers = n;
            }
            // -1 means no ask is scheduled.
            if (s_askAt > 0f && Time.time >= s_askAt)
            {
                s_askAt = -1f;
                Ask("a player joined", force: false);
            }

            if (Realm.In(p.transform.position))
            {
                // The minute only counts time spent on the isle, so the summary covers more than a
                // minute of wall time if the player leaves in between.
                s_minuteTimer += dt;
                if (s_minuteTimer >= 60f)
                {
                    s_minuteTimer = 0f;
                    RavenIslePlugin.Log.LogInfo("Isle map sharing (last minute): sent "
                        + s_sentPx + " pixels in " + s_sentBatches + " batches, received "
                        + s_recvPx + " pixels (" + s_recvNew + " new to this map) in "
                        + s_recvBatches + " packets");
                    s_recvBatches = s_recvNew = s_recvPx = s_sentBatches = s_sentPx = 0;
                }
            }
        }

        /// <summary>Sends a big message to all players, this client included.</summary>
        public static bool Share(string key, string text)
        {
            if (!MessagesOn)
                return false;
            try
            {
                // Target 0 sends to every peer, this one included, so the sender also sees the
                // message through OnMsg. The key falls back to the text, so that identical texts
                // dedupe together.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, MsgRpc, key ?? text, text, PlayerName());
                return true;
            }
            catch (Exception e)
            {
                RavenIslePlugin.Log.LogWarning("Sharing a message failed (" + e.Message + "); shown here only");
                return false;
            }
        }

        /// <summary>The same big message, on this client only.</summary>
        public static void ShowLocal(string key, string text, string from) => Show(key, text, from);

        static void OnMsg(long sender, string key, string text, string from)
        {
            bool self = ZNet.instance != null && sender == ZNet.GetUID();
            Show(key, text, self ? "this game" : from);
        }

        static void Show(string key, string text, string from)
        {
            if (string.IsNullOrEmpty(text))
                return;
            // Real time since startup is used, so a paused or scaled game clock does not stretch
            // the window.
            if (!s_dedup.Accept(key ?? text, Time.realtimeSinceStartup))
            {
                // At most five drops are logged per session, so repeats do not flood the log.
                if (s_dupLogs < 5)
                {
                    s_dupLogs++;
                    RavenIslePlugin.Log.LogInfo("Shared message dropped as a double: '" + text
                        + "' (from " + from + ", already shown in the last "
                        + MsgDedup.Window.ToString("0") + " s)");
                }
                return;
            }
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
            RavenIslePlugin.Log.LogInfo("Shared message: '" + text + "' (from " + from + ")");
        }

        static string PlayerName()
        {
            var p = Player.m_localPlayer;
            // With no local player, as on a dedicated server, the sender is named "the host".
            return p != null ? p.GetPlayerName() : "the host";
        }

        /// <summary>An isle map pixel explored for the first time here.</summary>
        internal static void Explored(int index)
        {
            // Pixels beyond 200000 that are not yet sent are dropped rather than queued, which
            // bounds memory if sending stalls.
            if (s_out.Count < 200000 && MapOn)
                s_out.Add(index);
        }

        static void FlushBatch()
        {
            if (s_out.Count == 0) return;
            try
            {
                var pkg = new ZPackage();
                pkg.Write(Format);
                pkg.Write((int)KindBatch);
                pkg.Write(PlayerName());
                pkg.Write(PackIndices(s_out));
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, MapRpc, pkg);
                s_sentPx += s_out.Count;
                s_sentBatches++;
            }
            catch (Exception e)
            {
                RavenIslePlugin.Log.LogWarning("Sending isle map pixels failed: " + e.Message);
            }
            // The list is cleared whether or not the send worked, so a failed batch is not sent
            // again.
            s_out.Clear();
        }

        /// <summary>This client's map just came up: tell whoever is here, and let the others who
        /// had to wait for it know.</summary>
        internal static void MapReady()
        {
            if (!MapOn || s_toldReady)
                return;
            // The whole map is announced once per session. KindFullAsk also makes each receiver
            // answer with its own whole map.
            s_toldReady = true;
            SendFull(0L, KindFullAsk, "this game's isle map is ready");
        }

        /// <summary>Asks the other players for their whole isle maps. Unless forced, a player can
        /// only ask again after ten seconds.</summary>
        internal static void Ask(string why, bool force)
        {
            if (!MapOn)
                return;
            // s_lastAsk starts at -999 so that the first ask of a session always goes through.
            if (!force && Time.time - s_lastAsk < 10f)
                return;
            s_lastAsk = Time.time;
            try
            {
                var pkg = new ZPackage();
                pkg.Write(Format);
                pkg.Write((int)KindAsk);
                pkg.Write(PlayerName());
                // An empty body is still written, so that the reader's ReadByteArray finds one.
                pkg.Write(new byte[0]);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, MapRpc, pkg);
                RavenIslePlugin.Log.LogInfo("Isle map: asked the other players for their isle maps ("
                    + why + ")");
            }
            catch (Exception e)
            {
                RavenIslePlugin.Log.LogWarning("Asking for isle maps failed: " + e.Message);
            }
        }

        static void SendFull(long target, byte kind, string why)
        {
            var bits = IsleMap.Explored;
            if (bits == null)
                return;
            try
            {

                byte[] comp = PackBits(bits);
                var pkg = new ZPackage();
                pkg.Write(Format);
                pkg.Write((int)kind);
                pkg.Write(PlayerName());
                pkg.Write(comp);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, MapRpc, pkg);
                RavenIslePlugin.Log.LogInfo("Isle map: sent this game's whole isle map ("
                    + Count(bits) + " explored pixels, " + comp.Length + " bytes) to "
                    + (target == 0L ? "everyone" : "the player who asked") + " (" + why + ")");
            }
            catch (Exception e)
            {
                RavenIslePlugin.Log.LogWarning("Sending the isle map failed: " + e.Message);
            }
        }

        static void OnMap(long sender, ZPackage pkg)
        {
            // Map packets go to target 0, which includes this client, so our own echo is dropped
            // here.
            if (ZNet.instance != null && sender == ZNet.GetUID())
                return;                          // ours, known already
            if (!RavenIslePlugin.SharedMap.Value || !RavenIslePlugin.IslandMap.Value)
                return;                          // this game does not share its map, and does not take in anyone else's either
            try
            {
                // A packet from a different Format is ignored without a log line.
                if (pkg.ReadInt() != Format)
                    return;
                int kind = pkg.ReadInt();
                string who = pkg.ReadString();
                byte[] body = pkg.ReadByteArray();

                int n = IsleMap.Size * IsleMap.Size;
                if (kind == KindAsk || kind == KindFullAsk)
                {
                    // Replies go only to the asker, and only when there is a map to send. KindAsk
                    // carries an empty body, so it stops here, while KindFullAsk goes on to merge
                    // the map it brought.
                    if (IsleMap.Explored != null)
                        SendFull(sender, KindFull, who + " asked");
                    if (kind == KindAsk)
                        return;
                }

                BitArray bits = null;       // kinds that send the whole map
                int[] idx = null;           // batches
                if (kind == KindBatch)
                    idx = UnpackIndices(body, n);
                else
                    bits = UnpackBits(body, n);

                int count = bits != null ? Count(bits) : idx.Length;
                int took = IsleMap.MergeFromOthers(bits, idx);
                if (took < 0)
                {
                    // This game's map is not ready yet: keep what arrived and take it in when
                    // it is.
                    if (s_pending == null)
                        s_pending = new System.Collections.BitArray(n);
                    took = bits != null
                        ? MergeInto(s_pending, bits, null)
                        : MergeIndices(s_pending, idx, null);
                }
                s_recvPx += count;
                // took is never negative here, because the pending merge returns a count. Max only
                // keeps the total from going down.
                s_recvNew += Math.Max(0, took);
                s_recvBatches++;
                if (bits != null)
                    RavenIslePlugin.Log.LogInfo("Isle map: merged " + who + "'s whole isle map: "
                        + took + " new pixels (of " + count + " they had explored)"
                        + (IsleMap.Explored == null ? ", kept until this game's isle map is ready"
                                                     : ""));
            }
            catch (Exception e)
            {
                RavenIslePlugin.Log.LogWarning("Reading an isle map packet failed: " + e.Message);
            }
        }

        /// <summary>What was kept for this game's map while it was not ready yet.</summary>
        internal static int TakePending(System.Collections.BitArray dst)
        {
            if (s_pending == null || dst == null)
                return 0;
            int took = MergeInto(dst, s_pending, null);
            // Pending is used once. Later packets merge straight into the map.
            s_pending = null;
            return took;
        }

        // --- the pixel lists ---------------------------------------------------------

        /// <summary>Sorted pixel indices, each written as a varint gap to the one before (doubles
        /// skipped), with the lot compressed.</summary>
        public static byte[] PackIndices(IList<int> indices)
        {
            // The input is sorted in a copy, so the caller's list (s_out) keeps its order until it
            // is cleared.
            int[] a = new int[indices.Count];
            indices.CopyTo(a, 0);
            Array.Sort(a);
            using (var raw = new MemoryStream())
            {
                int prev = 0;
                bool first = true;
                foreach (int i in a)
                {
                    if (first || i != prev)
                    {
                        // The first index is written whole and each later one as the gap from the
                        // one before. For example, [5, 3, 300, 5] sorts to [3, 5, 5, 300] and
                        // gives gaps 3, 2, 295, which are written as the bytes 03 02 A7 02.
                        WriteVarint(raw, (uint)(i - (first ? 0 : prev)));
                        prev = i;
                        first = false;
                    }
                }
                return Deflate(raw.ToArray());
            }
        }

        public static int[] UnpackIndices(byte[] data, int max)
        {
            // Duplicates are never written and each varint takes at most five bytes, so a list for
            // a map of max pixels cannot inflate past max * 5 bytes. Anything larger is refused
            // before it is parsed.
            byte[] raw = Inflate(data, max * 5);
            var list = new List<int>();
            int pos = 0;
            // Gaps are summed in a long so that a run of large gaps cannot wrap around to a value
            // that passes the range check below.
            long at = 0;
            bool first = true;
            while (pos < raw.Length)
            {
                long d = ReadVarint(raw, ref pos);
                at = first ? d : at + d;
                first = false;
                if (at < 0 || at >= max) throw new InvalidDataException("pixel " + at + " outside the isle map");
                list.Add((int)at);
            }
            return list.ToArray();
        }

        public static byte[] PackBits(System.Collections.BitArray bits)
        {
            var raw = new byte[(bits.Length + 7) / 8];
            bits.CopyTo(raw, 0);
            return Deflate(raw);
        }

        public static System.Collections.BitArray UnpackBits(byte[] data, int n)
        {
            byte[] raw = Inflate(data, (n + 7) / 8);
            // A whole map must inflate to exactly the byte count of this game's map. A different
            // size means a different map size and is refused.
            if (raw.Length != (n + 7) / 8)
                throw new InvalidDataException("isle map has " + raw.Length + " bytes, expected "
                    + (n + 7) / 8);
            var b = new System.Collections.BitArray(raw);
            // BitArray(byte[]) holds a whole number of bytes, so the padding bits past n are cut
            // off here. A 10-pixel map comes as 2 bytes, 16 bits, trimmed to 10.
            b.Length = n;
            return b;
        }

        /// <summary>Adds the pixels of a bit set that the map does not have yet; `changed` gets
        /// the new indices. Returns how many.</summary>
        public static int MergeInto(System.Collections.BitArray dst, System.Collections.BitArray src,
            List<int> changed)
        {
            // Only the overlapping length is merged, so a longer source cannot write past dst.
            int n = Math.Min(dst.Length, src.Length), added = 0, i;
            for (i = 0; i < n; i++)
                if (src[i] && !dst[i])
                {
                    dst[i] = true;
                    added++;
                    if (changed != null) changed.Add(i);
                }
            return added;
        }

        public static int MergeIndices(System.Collections.BitArray dst, int[] idx, List<int> changed)
        {
            int added = 0;
            foreach (int i in idx)
                if (i >= 0 && i < dst.Length && !dst[i])
                {
                    dst[i] = true;
                    added++;
                    if (changed != null) changed.Add(i);
                }
            return added;
        }

        public static int Count(System.Collections.BitArray b)
        {
            int c = 0;
            for (int i = 0; i < b.Length; i++)
                if (b[i])
                    c++;
            return c;
        }

        static byte[] Deflate(byte[] raw)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so that disposing the DeflateStream writes its final block
                // into ms while ms can still be read; calling ToArray before that disposal would
                // miss the end of the data.
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                    ds.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        static byte[] Inflate(byte[] data, int limit)
        {
            using (var ms = new MemoryStream(data))
            using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                var buf = new byte[8192];
                int n;
                while ((n = ds.Read(buf, 0, buf.Length)) > 0)
                {
                    outMs.Write(buf, 0, n);
                    // The limit is checked after every chunk, so a small packet that inflates to a
                    // huge size is stopped within 8 KB of the limit instead of being read to the
                    // end.
                    if (outMs.Length > limit)
                        throw new InvalidDataException("isle map packet too big");
                }
                return outMs.ToArray();
            }
        }

        static void WriteVarint(Stream s, uint v)
        {
            while (v >= 128)
            {
                s.WriteByte((byte)(v | 0x80));
                v >>= 7;
            }
            s.WriteByte((byte)v);
        }

        static uint ReadVarint(byte[] b, ref int pos)
        {
            uint v = 0;
            int shift = 0;
            while (true)
            {
                // A uint needs at most five 7-bit groups (shifts 0, 7, 14, 21, 28). A sixth byte,
                // or data that ends before a byte without the 0x80 bit, makes the list invalid.
                if (pos >= b.Length || shift > 28)
                    throw new InvalidDataException("bad pixel list");
                byte c = b[pos++];
                v |= (uint)(c & 0x7f) << shift;
                if ((c & 0x80) == 0)
                    return v;
                shift += 7;
            }
        }
    }

    /// <summary>Drops a message whose key was already accepted within the last few seconds.</summary>
    public sealed class MsgDedup
    {
        public const double Window = 10d;

        readonly Dictionary<string, double> m_last = new Dictionary<string, double>();

        public bool Accept(string key, double now)
        {
            double last;
            // A stored time later than now (a negative gap) does not block, so the message is
            // shown and the stored time is reset.
            if (m_last.TryGetValue(key, out last) && now - last >= 0d && now - last < Window)
                return false;
            m_last[key] = now;
            // Only expired keys are pruned, so the map can stay above 256 entries while many keys
            // are recent. The scan runs on each accept past that size.
            if (m_last.Count > 256)
            {
                var old = new List<string>();
                foreach (var kv in m_last)
                    if (now - kv.Value >= Window)
                        old.Add(kv.Key);
                foreach (var k in old)
                    m_last.Remove(k);
            }
            return true;
        }

        public void Clear()
        {
            m_last.Clear();
        }
    }
}
