/*
 * Supplies the runtime behaviour for the objects of a generated island. A fixed-seed noise helper
 * sits beside components that read their identity from the ZDO string "sylero_ri_id" and keep
 * progress as IsleState keys. Two Door.Interact patches work as a pair: the prefix blocks sealed
 * gates and records the used leaf's state, and the postfix uses that record to swing the nearby
 * partner leaf. The altar's Interact stores a pending spawn in static fields that a later Update
 * consumes, and LateUpdate shows the Warden's skull while its key is set. Further patches on
 * damage, support and removal turn away from any piece whose ZDO carries the protection flag.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;

namespace RavenIsle
{
    /// <summary>
    /// Deterministic noise: the permutation table is generated from a fixed
    /// seed, not from the world seed, so the plan is always the same.
    /// </summary>
    public static class IsleNoise
    {
        /// <summary>
        /// Built once, from the fixed seed 91731, when the class is first touched; every Noise call
        /// indexes into it.
        /// </summary>
        private static readonly int[] Perm = BuildPerm(91731);

        /// <summary>
        /// Shuffles 0..255 with a Fisher-Yates pass driven by a 32-bit linear congruential
        /// generator, then writes the shuffle twice so indexes up to 511 need no wrap.
        /// </summary>
        private static int[] BuildPerm(int seed)
        {
            var p = new int[512];
            var src = new int[256];
            for (int i = 0; i < 256; i++) src[i] = i;
            uint s = (uint)seed;
            for (int i = 255; i > 0; i--)
            {
                // uint arithmetic wraps modulo 2^32 in C#'s default unchecked context, so the
                // generator never throws.
                s = s * 1664525u + 1013904223u;
                // Shifting right by 8 discards the low bits, which repeat with short periods in
                // this kind of generator; the modulo then picks j in 0..i.
                int j = (int)((s >> 8) % (uint)(i + 1));
                int t = src[i]; src[i] = src[j]; src[j] = t;
            }
            // The doubled table keeps the nested lookups in Noise in range: Perm values and yi are
            // at most 255, so Perm[Perm[xi + 1] + yi + 1] reaches at most index 255 + 255 + 1 =
            // 511.
            for (int i = 0; i < 512; i++) p[i] = src[i & 255];
            return p;
        }

        /// <summary>
        /// Quintic fade 6t^5 - 15t^4 + 10t^3: 0 maps to 0, 1 maps to 1, and both first and second
        /// derivatives are zero at the ends, so neighbouring cells blend without creases; t = 0.5
        /// gives 0.5.
        /// </summary>
        private static double Fade(double t) { return t * t * t * (t * (t * 6 - 15) + 10); }

        /// <summary>
        /// The low three bits of the hash pick one of eight gradients: cases 0 to 3 are diagonals
        /// and 4 to 7 single axes, so h = 6 returns just y.
        /// </summary>
        private static double Grad(int h, double x, double y)
        {
            switch (h & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }

        /// <summary>
        /// 2D gradient noise: hashes the four corners of the unit cell, dots each corner's gradient
        /// with the offset to the point, and blends with the faded fractions. At any integer point
        /// the offsets are zero, so the result is 0.
        /// </summary>
        public static double Noise(double x, double y)
        {
            // Floor instead of a cast keeps negative coordinates in the right cell: x = -0.3 gives
            // xi = -1 and xf = 0.7.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            double xf = x - xi, yf = y - yi;
            // Masking after the fractions are taken makes the lattice repeat every 256 units; -1 &
            // 255 is 255.
            xi &= 255; yi &= 255;
            double u = Fade(xf), v = Fade(yf);
            int aa = Perm[Perm[xi] + yi];
            int ab = Perm[Perm[xi] + yi + 1];
            int ba = Perm[Perm[xi + 1] + yi];
            int bb = Perm[Perm[xi + 1] + yi + 1];
            double x1 = Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u);
            double x2 = Lerp(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u);
            return Lerp(x1, x2, v) * 0.85;
        }

        /// <summary>
        /// Each octave adds noise at half the previous amplitude and about twice the frequency, and
        /// the sum is divided by the total amplitude. With three octaves norm is 1 + 0.5 + 0.25 =
        /// 1.75. octaves must be at least one for norm to be non-zero.
        /// </summary>
        public static double Fbm(double x, double y, int octaves)
        {
            double t = 0, amp = 1, norm = 0;
            for (int i = 0; i < octaves; i++)
            {
                t += amp * Noise(x, y);
                norm += amp;
                amp *= 0.5;
                // The 2.03 factor and the offsets move each octave off the previous one's lattice,
                // so their zero points do not coincide.
                x = x * 2.03 + 17.1;
                y = y * 2.03 - 9.7;
            }
            return t / norm;
        }

        /// <summary>
        /// Like Fbm, but each octave contributes (1 - |noise|) squared, which peaks where the noise
        /// crosses zero and gives sharp ridges; normalised by the same amplitude sum.
        /// </summary>
        public static double Ridged(double x, double y, int octaves)
        {
            double t = 0, amp = 1, norm = 0;
            for (int i = 0; i < octaves; i++)
            {
                // For noise 0.2, v = 0.8 and the octave adds 0.64 times its amplitude.
                double v = 1.0 - Math.Abs(Noise(x, y));
                t += amp * v * v;
                norm += amp;
                amp *= 0.5;
                x = x * 2.1 + 5.3;
                y = y * 2.1 + 3.1;
            }
            return t / norm;
        }

        public static double Lerp(double a, double b, double t) { return a + (b - a) * t; }
        public static double Clamp01(double t) { return t < 0 ? 0 : t > 1 ? 1 : t; }
        /// <summary>
        /// Smoothstep: clamps to 0..1, then returns 3t^2 - 2t^3; t = 0.25 gives 0.15625.
        /// </summary>
        public static double Smooth(double t)
        {
            t = Clamp01(t);
            return t * t * (3 - 2 * t);
        }
        /// <summary>
        /// Maps v from the from..to span onto 0..1 and smooths it. from may exceed to for a falling
        /// edge: from 20, to 10, v 12 gives 0.8, then 0.896.
        /// </summary>
        public static double SmoothRange(double from, double to, double v) { return Smooth((v - from) / (to - from)); }
    }

    /// <summary>A beacon on the island: counted as lit once it holds fuel.</summary>
    public class IsleBeacon : MonoBehaviour
    {
        /// <summary>
        /// Stays null when the object has no netview, in which case Awake disables the component.
        /// </summary>
        private ZNetView m_nview;
        private string m_id;

        /// <summary>
        /// Without a netview or ZDO, the component disables itself and never starts polling.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                enabled = false;
                return;
            }
            // The id names the state key "beacon_" + id and the beacon's label.
            m_id = m_nview.GetZDO().GetString("sylero_ri_id", "");
            // Polls the fuel every two seconds, first after 1.5 s.
            InvokeRepeating("Check", 1.5f, 2f);
        }

        /// <summary>
        /// Counts the beacon the first time its ZDO fuel is above zero while its state key is
        /// unset.
        /// </summary>
        private void Check()
        {
            if (string.IsNullOrEmpty(m_id) || m_nview == null || !m_nview.IsValid()) return;
            // Once the key is set, every later poll stops here, so a beacon counts once even if
            // its fire later goes out.
            if (IsleState.Has("beacon_" + m_id)) return;
            if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= 0f) return;
            // The count is read before this beacon's key is set, and one is added for it.
            int lit = IsleState.BeaconsLit() + 1;
            IsleState.Set("beacon_" + m_id);
            Player me = Player.m_localPlayer;
            string msg = "The " + IsleBuilder.BeaconLabel(m_id) + " is burning (" + lit + "/3)";
            // When Share returns false, the message is shown only to a local player within 40 m of
            // the beacon.
            if (!IsleShare.Share("beacon_" + m_id, msg) && me != null
                && Vector3.Distance(me.transform.position, transform.position) < 40f)
                Quests.Announce(msg);
            // The log records whether this peer is the server and whether the key reads as set
            // right after Set.
            RavenIslePlugin.Log.LogInfo("Beacon " + m_id + " lit: counted " + lit + "/3 (host: "
                + (ZNet.instance != null && ZNet.instance.IsServer()) + ", key already in: "
                + IsleState.Has("beacon_" + m_id) + ")");
        }
    }

    /// <summary>A barrow gate: sealed until its key is used, and both leaves swing together.</summary>
    public class IsleGate : MonoBehaviour
    {
        /// <summary>
        /// Every live leaf, added in Awake and removed in OnDestroy; Partner searches it.
        /// </summary>
        private static readonly List<IsleGate> s_all = new List<IsleGate>();
        /// <summary>
        /// Looked up once by name and invoked through reflection from the prefix.
        /// </summary>
        private static readonly MethodInfo s_canInteract = AccessTools.Method(typeof(Door), "CanInteract");

        /// <summary>
        /// Empty when there is no netview or ZDO.
        /// </summary>
        public string Which
        {
            get { return GetComponent<ZNetView>()?.GetZDO()?.GetString("sylero_ri_id", "") ?? ""; }
        }

        /// <summary>
        /// Only "ember" and "frost" can be sealed; any other id, including an empty one, is never
        /// locked.
        /// </summary>
        public bool Locked()
        {
            string which = Which;
            if (which == "ember") return !IsleState.EmberOpen;
            return which == "frost" && !IsleState.FrostOpen;
        }

        /// <summary>
        /// Any id other than "frost" gets the Ember names.
        /// </summary>
        public string KeyName { get { return Which == "frost" ? "Frost key" : "Ember key"; } }
        public string GateName { get { return Which == "frost" ? "Frost gate" : "Ember gate"; } }

        private void Awake() { s_all.Add(this); }
        private void OnDestroy() { s_all.Remove(this); }

        /// <summary>
        /// Zero when there is no netview or ZDO.
        /// </summary>
        private int State
        {
            get { return GetComponent<ZNetView>()?.GetZDO()?.GetInt(ZDOVars.s_state, 0) ?? 0; }
        }

        /// <summary>The other leaf of the same gate, standing within four metres.</summary>
        private IsleGate Partner()
        {
            // Compares squared distance with 16 (4 squared) to avoid a square root; the first
            // match in list order wins.
            string which = Which;
            foreach (IsleGate g in s_all)
            {
                if (g != null && g != this && g.Which == which
                    && (g.transform.position - transform.position).sqrMagnitude < 16f)
                    return g;
            }
            return null;
        }

        [HarmonyPatch(typeof(Door), "Interact"), HarmonyPrefix]
        static bool DoorInteract(Door __instance, Humanoid character, bool hold, ref bool __result, out int __state)
        {
            __state = int.MinValue;
            IsleGate gate = __instance.GetComponent<IsleGate>();
            // Plain doors and held uses run the original untouched.
            if (gate == null || hold) return true;
            if (gate.Locked())
            {
                Player p = character as Player;
                string key = gate.Which == "frost" ? "RI_FrostKey" : "RI_EmberKey";
                // Any character that is not a Player can never open a sealed gate.
                if (p == null || !IsleItems.Has(p, key))
                {
                    character.Message(MessageHud.MessageType.Center,
                        "The " + gate.GateName + " is sealed. It answers only to the " + gate.KeyName + ".");
                    __result = true;
                    return false;
                }
                // The key stays in the inventory; only the state key is set.
                IsleState.Set(gate.Which == "frost" ? "frostkey" : "emberkey");
            }
            // Repeats Door's own checks so that, when the original would refuse, the sentinel
            // stays and the postfix does nothing.
            if (!(bool)s_canInteract.Invoke(__instance, null)) return true;
            if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return true;
            // Taken before the original runs, so the postfix can compare the partner with this
            // leaf's old state.
            __state = gate.State;
            return true;
        }

        [HarmonyPatch(typeof(Door), "Interact"), HarmonyPostfix]
        static void BothLeaves(Door __instance, Humanoid character, int __state)
        {
            if (__state == int.MinValue || character == null) return;
            IsleGate gate = __instance.GetComponent<IsleGate>();
            IsleGate partner = gate != null ? gate.Partner() : null;
            if (partner == null) return;
            // only swing the partner if it stood as this leaf did before the use
            if (partner.State != 0 != (__state != 0)) return;
            ZNetView nv = partner.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // The RPC flag is true when the character stands behind the partner's forward axis
            // (dot below zero); a character directly in front gives false.
            Vector3 dir = (character.transform.position - partner.transform.position).normalized;
            nv.InvokeRPC("UseDoor", Vector3.Dot(partner.transform.forward, dir) < 0f);
        }

        [HarmonyPatch(typeof(Door), "GetHoverText"), HarmonyPostfix]
        static void DoorHover(Door __instance, ref string __result)
        {
            IsleGate gate = __instance.GetComponent<IsleGate>();
            if (gate == null) return;
            __result = gate.GateName + (gate.Locked()
                ? "\n<color=orange>Sealed: needs the " + gate.KeyName + "</color>"
                : "\n" + __result);
        }

        [HarmonyPatch(typeof(Door), "GetHoverName"), HarmonyPostfix]
        static void DoorName(Door __instance, ref string __result)
        {
            IsleGate gate = __instance.GetComponent<IsleGate>();
            if (gate != null) __result = gate.GateName;
        }
    }

    /// <summary>A weathered stone that shows a piece of lore when read.</summary>
    public class IsleLore : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView m_nview;

        /// <summary>
        /// Id reads through this netview and gives an empty string when there is none.
        /// </summary>
        private void Awake() { m_nview = GetComponent<ZNetView>(); }

        private string Id
        {
            get
            {
                if (m_nview == null || m_nview.GetZDO() == null) return "";
                return m_nview.GetZDO().GetString("sylero_ri_id", "");
            }
        }

        public string GetHoverName() { return "Weathered stone"; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText()
        {
            return Localization.instance.Localize("Weathered stone\n[<color=yellow><b>$KEY_Use</b></color>] Read");
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player can read; other humanoids and held uses are refused.
            if (hold || user != Player.m_localPlayer) return false;
            string topic, text;
            Lore.Text(Id, out topic, out text);
            TextViewer.instance.ShowText(TextViewer.Style.Rune, topic, text, true);
            // user equals the local player here, so the cast holds; the stone's id goes into that
            // player's "lore" set.
            IsleState.AddToSet((Player)user, "lore", Id);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    /// <summary>
    /// A barrow altar on the Raven Isle: three heirloom hollows, then the Barrow Warden.
    /// Interacting with the altar while holding heirlooms lays them down; once all
    /// three are laid, the Warden wakes.
    /// </summary>
    public class IsleAltar : MonoBehaviour, Hoverable, Interactable
    {
        public const string SkullKey = "skull_laid";
        /// <summary>
        /// Index i matches Names[i] and IsleItems.Heirlooms[i].
        /// </summary>
        public static readonly string[] LaidKeys = { "laid_eye", "laid_heart", "laid_tear" };
        private static readonly string[] Names = { "Hrafn's Eye", "Hrafn's Heart", "Hrafn's Tear" };

        /// <summary>
        /// Below zero means no spawn is pending. The field is static, so every altar shares it:
        /// Interact sets it and the first altar Update to run after it falls due consumes it.
        /// </summary>
        private static float s_spawnAt = -1f;
        private static Vector3 s_spawnPos;
        /// <summary>
        /// Marks the pending spawn as a rematch, so Update takes the offering and ignores the slain
        /// flag.
        /// </summary>
        private static bool s_rematch;

        public static bool IsLaid(int i) { return IsleState.Has(LaidKeys[i]); }
        public static int LaidCount()
        {
            int n = 0;
            for (int i = 0; i < LaidKeys.Length; i++) if (IsLaid(i)) n++;
            return n;
        }

        public string GetHoverName() { return "Barrow altar"; }
        public float GetHoverOffset() { return 0f; }
        /// <summary>
        /// Checks in order: a living Warden, then the slain state, then the awake state, and only
        /// then the heirloom count.
        /// </summary>
        public string GetHoverText()
        {
            if (Warden.Alive(transform.position)) return "Barrow altar\n<color=orange>The Warden is awake!</color>";
            if (IsleState.WardenSlain) return AfterHover(Player.m_localPlayer);
            if (IsleState.WardenAwake)
                return Localization.instance.Localize("Barrow altar\n[<color=yellow><b>$KEY_Use</b></color>] Call the Warden back");
            Player me = Player.m_localPlayer;
            int carried = 0;
            // Counts only hollows still empty whose heirloom the player carries; two such give
            // "Lay down the 2 heirlooms you carry".
            for (int i = 0; i < 3; i++) if (!IsLaid(i) && IsleItems.Has(me, IsleItems.Heirlooms[i])) carried++;
            string txt = "Barrow altar\nThree hollows in the stone: " + LaidCount() + "/3 heirlooms laid";
            if (carried > 0) txt += "\n[<color=yellow><b>$KEY_Use</b></color>] Lay down the " + (carried == 1 ? "heirloom" : carried + " heirlooms") + " you carry";
            return Localization.instance.Localize(txt);
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player p = user as Player;
            if (p == null || p != Player.m_localPlayer) return false;
            // After the fall, a plain use goes to the skull and power steps; only an alt-use with
            // rematches enabled continues past this point.
            if (IsleState.WardenSlain)
            {
                // after the fall the altar holds Hrafn's watch instead
                if (!alt || !RavenIslePlugin.Rematch.Value) return AfterInteract(p);
            }

            // && binds before ||: the call is refused while a Warden lives near the altar, within
            // 20 s of the local spawn time, or within 30 s of the shared call time. With s_spawnAt
            // 100 and Time.time 115 it is refused.
            if (Warden.Alive(transform.position) || s_spawnAt > 0f && Time.time < s_spawnAt + 20f || CalledRecently())
            {
                p.Message(MessageHud.MessageType.Center, "The Warden is already awake!");
                return true;
            }
            if (IsleState.WardenSlain)
            {
                // rematch: no heirlooms needed, but an offering is
                if (!Rewards.HasOffering(p))
                {
                    p.Message(MessageHud.MessageType.Center, "To wake the Warden again, the altar wants " + Rewards.OfferingText() + ".");
                    return true;
                }
                s_rematch = true;
                RavenIslePlugin.Log.LogInfo("Barrow Warden: " + p.GetPlayerName()
                    + " calls it back for a rematch (offering: " + Rewards.OfferingText() + ")");
            }
            else if (!IsleState.WardenAwake)
            {
                int laid = 0;
                string newly = null;
                // Lays every missing heirloom the player carries in one use; laying the Eye and
                // the Tear together reads "Hrafn's Eye and Hrafn's Tear".
                for (int i = 0; i < 3; i++)
                {
                    if (IsLaid(i)) { laid++; continue; }
                    if (IsleItems.Has(p, IsleItems.Heirlooms[i]))
                    {
                        IsleItems.Remove(p, IsleItems.Heirlooms[i], 1);
                        IsleState.Set(LaidKeys[i]);
                        newly = newly == null ? Names[i] : newly + " and " + Names[i];
                        laid++;
                    }
                }
                // Fewer than three filled hollows end here with a message and no call.
                if (laid < 3)
                {
                    p.Message(MessageHud.MessageType.Center,
                        newly != null
                            ? "You lay " + newly + " in the stone (" + laid + "/3)."
                            : "The altar has three hollows (" + laid + "/3 filled). Bring Hrafn's Eye, Heart and Tear.");
                    return true;
                }
                IsleState.Set("warden_awake");
            }
            // the call time is kept in the server's clock, as CalledRecently reads it
            IsleState.SetValue("warden_call", ((long)ZNet.instance.GetTimeSeconds()).ToString());

            if (!IsleShare.Share("warden_wakes", "The barrow trembles. The Warden wakes!"))
                p.Message(MessageHud.MessageType.Center, "The barrow trembles. The Warden wakes!");
            Effects.Spawn("vfx_prespawn", transform.position + Vector3.up);
            Effects.Spawn("sfx_prespawn", transform.position);
            // The spawn point is fixed at call time; the Warden rises six seconds later in Update.
            s_spawnPos = IsleBuilder.WardenSpawnPoint();
            s_spawnAt = Time.time + 6f;
            return true;
        }
        /// <summary>
        /// Reads the server-clock call time; a missing or unparsable value counts as no recent
        /// call. Called at 1000, it returns true at 1025 and false at 1031.
        /// </summary>
        private static bool CalledRecently()
        {
            string at = IsleState.Value("warden_call");
            long t;
            return at != null && long.TryParse(at, out t)
                && ZNet.instance != null && ZNet.instance.GetTimeSeconds() - t < 30;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // spawn timer: the Warden rises here a few seconds after the call. If the
        // altar wasn't loaded in the meantime, the call lapses and must be made again.
        private void Update()
        {
            // since counts from the due time. A spawn due at 100 that first meets Update at 112
            // gives since = 12, lapses, and the log reports 18 s since the call.
            if (s_spawnAt < 0f || Time.time < s_spawnAt) return;
            float since = Time.time - s_spawnAt;
            s_spawnAt = -1f;
            if (since > 10f)
            {
                RavenIslePlugin.Log.LogInfo("Barrow Warden: the call from " + (since + 6f).ToString("0")
                    + " s ago lapsed (the altar wasn't loaded); call it again at the altar");
                return;
            }
            // Read and cleared before any check, so the flag can't carry over to a later call.
            bool rematch = s_rematch;
            s_rematch = false;
            // Not raised when the Warden has fallen and this is no rematch, or when one is already
            // alive at the spawn point.
            if (IsleState.WardenSlain && !rematch || Warden.Alive(s_spawnPos))
            {
                RavenIslePlugin.Log.LogInfo("Barrow Warden: not raised, "
                    + (Warden.Alive(s_spawnPos) ? "one is already up" : "it has already fallen"));
                return;
            }
            if (rematch)
            {
                // the offering is checked again at the moment of the spawn, then taken
                Player p = Player.m_localPlayer;
                // The player may have dropped the offering during the six-second delay.
                if (p == null || p.IsDead() || !Rewards.HasOffering(p))
                {
                    if (!IsleShare.Share("warden_offering_gone", "The offering is gone. The Warden sleeps on.") && p != null)
                        p.Message(MessageHud.MessageType.Center, "The offering is gone. The Warden sleeps on.");
                    RavenIslePlugin.Log.LogInfo("Barrow Warden: rematch called off, the offering wasn't there any more");
                    return;
                }
                Rewards.TakeOffering(p);
            }
            Warden.Spawn(s_spawnPos);
        }

        // ---- Hrafn's skull (the power) ----
        // while the skull is laid, a trophy sits on the altar and the power can be claimed
        private UnityEngine.GameObject m_skull;
        /// <summary>
        /// Time of the next skull check; LateUpdate throttles itself to once a second through it.
        /// </summary>
        private float m_nextSkullCheck;

        /// <summary>Show the Warden's skull on the altar once it has been laid.</summary>
        private void LateUpdate()
        {
            if (Time.time < m_nextSkullCheck) return;
            // A dedicated server shows no skull, so the check is switched off for good.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) { m_nextSkullCheck = float.MaxValue; return; }
            m_nextSkullCheck = Time.time + 1f;
            bool want = IsleState.Has(SkullKey);
            // The skull also goes away if the key is cleared later.
            if (want && m_skull == null) ShowSkull();
            else if (!want && m_skull != null) { UnityEngine.Object.Destroy(m_skull); m_skull = null; }
        }

        /// <summary>Forget a pending call and rematch.</summary>
        public static void ResetSession()
        {
            // Both statics are cleared, so no spawn or rematch carries into the next session.
            s_spawnAt = -1f;
            s_rematch = false;
        }

        private string AfterHover(Player p)
        {
            // With SkullPower on, the hint follows three stages: skull not laid (lay it if
            // carried), laid with the power already held, and laid with the power still to take.
            // The rematch hint is added on its own.
            string s = "Barrow altar";
            if (RavenIslePlugin.SkullPower.Value)
            {
                if (!IsleState.Has(SkullKey))
                    s += IsleItems.Has(p, "RI_TrophyWarden")
                        ? "\n[<color=yellow><b>$KEY_Use</b></color>] Lay the Warden's skull on the altar"
                        : "\n<color=#bbbbbb>The Warden sleeps. Its skull belongs on this stone.</color>";
                else if (Rewards.HasPower(p)) s += "\n<color=#bbbbbb>Hrafn's watch is yours.</color>";
                else s += "\n<color=orange>Hrafn's watch</color>\n[<color=yellow><b>$KEY_Use</b></color>] Take the forsaken power";
            }
            else s += "\n<color=#bbbbbb>The Warden sleeps. The barrow is quiet.</color>";
            if (RavenIslePlugin.Rematch.Value)
                s += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Wake the Warden again (" + Rewards.OfferingText() + ")";
            return Localization.instance.Localize(s);
        }

        /// <summary>Use after the fall: lay the Warden's skull down, then take the power.</summary>
        private bool AfterInteract(Player p)
        {
            // With the skull power switched off, the altar only answers that the barrow is quiet.
            if (!RavenIslePlugin.SkullPower.Value)
            {
                p.Message(MessageHud.MessageType.Center, "The Warden is gone. The barrow is quiet.");
                return true;
            }
            if (!IsleState.Has(SkullKey))
            {
                if (!IsleItems.Has(p, "RI_TrophyWarden"))
                {
                    p.Message(MessageHud.MessageType.Center, "The Warden's skull belongs on this stone. Munin's brothers know where it is.");
                    return true;
                }
                // The trophy is taken before the key is set; the key then enables the skull
                // display and the power for every player.
                IsleItems.Remove(p, "RI_TrophyWarden", 1);
                IsleState.Set(SkullKey);
                Effects.LocalFx("vfx_raven_feathers", transform.position + Vector3.up * 2.5f);
                Effects.LocalFx("sfx_raven_kaw", transform.position);
                if (!IsleShare.Share(SkullKey,
                        "The skull settles into the stone, and the ravens gather. The altar will give Hrafn's watch to anyone who asks."))
                    p.Message(MessageHud.MessageType.Center,
                        "The skull settles into the stone, and the ravens gather. The altar will give Hrafn's watch to anyone who asks.");
                RavenIslePlugin.Log.LogInfo(p.GetPlayerName() + " laid the Warden's skull on the barrow altar");
                return true;
            }
            // Each player takes the power once; GivePower runs only for a player who lacks it.
            if (Rewards.HasPower(p))
            {
                p.Message(MessageHud.MessageType.Center, "Hrafn's watch is already yours.");
                return true;
            }
            Rewards.GivePower(p);
            return true;
        }

        /// <summary>
        /// The Warden's trophy displayed on the altar top, facing the Warden's
        /// spawn point. The visual is a copy of the trophy prefab's display
        /// transform, scaled up, with its colliders, lights and netviews stripped.
        /// </summary>
        private void ShowSkull()
        {
            GameObject trophy = IsleItems.Prefab("RI_TrophyWarden");
            // The skull model is the trophy prefab's "attach" child.
            Transform attach = trophy != null ? trophy.transform.Find("attach") : null;
            if (attach == null)
            {
                // retried in a minute rather than every second
                m_nextSkullCheck = Time.time + 60f;
                RavenIslePlugin.Log.LogWarning("The Warden's skull has no model to show on the altar");
                return;
            }
            bool any = false;
            // The altar's top comes from its non-particle renderers, so particle effects don't
            // lift the skull. With no renderers it stays a zero-size box at the altar's pivot.
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            // Flattened so the skull only turns about the vertical axis; when the spawn point lies
            // within 0.1 m horizontally, the altar's own rotation is used because LookRotation has
            // no direction to face.
            Vector3 toWarden = IsleBuilder.WardenSpawnPoint() - transform.position;
            toWarden.y = 0f;
            var holder = new GameObject("RavenIsle_AltarSkull");
            holder.transform.SetParent(transform, true);
            holder.transform.SetPositionAndRotation(
                new Vector3(b.center.x, b.max.y, b.center.z),
                toWarden.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toWarden) : transform.rotation);
            holder.transform.localScale = Vector3.one;
            GameObject visual = UnityEngine.Object.Instantiate(attach.gameObject, holder.transform);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = attach.localRotation;
            // The attach transform's own scale, enlarged 1.7 times.
            visual.transform.localScale = attach.localScale * 1.7f;
            Effects.MakeLocalVisual(visual);
            // move it so its lowest point rests on the stone, centred on the altar
            Bounds h = new Bounds(holder.transform.position, Vector3.zero);
            // Built from the copy's renderers after MakeLocalVisual, which removed only colliders,
            // lights and netviews.
            bool anyVisual = false;
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>())
            {
                if (!anyVisual) { h = r.bounds; anyVisual = true; }
                else h.Encapsulate(r.bounds);
            }
            if (anyVisual)
                holder.transform.position += new Vector3(b.center.x - h.center.x, b.max.y - h.min.y, b.center.z - h.center.z);
            m_skull = holder;
            RavenIslePlugin.Log.LogInfo("The Warden's skull shown on the altar at " + holder.transform.position.ToString("0.00")
                + " (altar top " + b.max.y.ToString("0.00") + ")");
        }
    }

    /// <summary>Visual and sound effects.</summary>
    public static class Effects
    {
        /// <summary>A networked prefab instantiated at the given position.</summary>
        public static void Spawn(string prefab, Vector3 pos)
        {
            // Does nothing before the scene is ready or for an unknown prefab name.
            if (ZNetScene.instance == null) return;
            GameObject g = ZNetScene.instance.GetPrefab(prefab);
            if (g != null) UnityEngine.Object.Instantiate(g, pos, Quaternion.identity);
        }

        /// <summary>
        /// A prefab's look instantiated as pure decoration. The prefab's ZNetView
        /// is disabled for the instantiation and then removed, so the effect
        /// stays local and is destroyed after ten seconds.
        /// </summary>
        public static void LocalFx(string prefab, Vector3 pos)
        {
            try
            {
                GameObject src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                // fall back to Jotunn's prefab registry
                if (src == null) src = PrefabManager.Instance.GetPrefab(prefab);
                if (src == null) return;
                // The flag is cleared in finally, so a throw from Instantiate can't leave it set
                // for later instantiations.
                ZNetView.m_forceDisableInit = true;
                GameObject go;
                try { go = UnityEngine.Object.Instantiate(src, pos, Quaternion.identity); }
                finally { ZNetView.m_forceDisableInit = false; }
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null) UnityEngine.Object.Destroy(nv);
                // The copy lives for ten seconds, whatever the effect's own length.
                UnityEngine.Object.Destroy(go, 10f);
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and not rethrown, so a missing effect can't
                // break the caller.
                RavenIslePlugin.Log.LogWarning("Effect " + prefab + ": " + e);
            }
        }

        /// <summary>Strip a copy down to its look: no colliders, lights or netviews.</summary>
        public static void MakeLocalVisual(GameObject go)
        {
            // The true argument includes inactive children; colliders and netviews are destroyed,
            // lights only disabled.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (ZNetView nv in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.Destroy(nv);
        }
    }

    /// <summary>
    /// The island's own stone can't be wrecked: sylero_ri_prot piece ZDOs are
    /// skipped by damage and support updates, and can't be hammered away.
    /// </summary>
    public static class Protection
    {
        /// <summary>
        /// False for null, for a missing netview or ZDO, and when the flag is absent.
        /// </summary>
        public static bool IsProtected(Component c)
        {
            if (c == null) return false;
            ZNetView nv = c.GetComponent<ZNetView>();
            return nv != null && nv.GetZDO() != null && nv.GetZDO().GetBool("sylero_ri_prot", false);
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage"), HarmonyPrefix]
        static bool WntRpcDamage(WearNTear __instance)
        {
            // A prefix returning false skips the original, so protected pieces ignore damage; with
            // protection switched off every prefix here returns true.
            return !RavenIslePlugin.Protect.Value || !IsProtected(__instance);
        }

        [HarmonyPatch(typeof(WearNTear), "Damage"), HarmonyPrefix]
        static bool WntDamage(WearNTear __instance)
        {
            return !RavenIslePlugin.Protect.Value || !IsProtected(__instance);
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateSupport"), HarmonyPrefix]
        static bool WntSupport(WearNTear __instance)
        {
            // Skipping the support update keeps protected pieces from losing stability.
            return !RavenIslePlugin.Protect.Value || !IsProtected(__instance);
        }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage"), HarmonyPrefix]
        static bool DestDamage(Destructible __instance)
        {
            return !RavenIslePlugin.Protect.Value || !IsProtected(__instance);
        }

        [HarmonyPatch(typeof(Piece), "CanBeRemoved"), HarmonyPostfix]
        static void CanRemove(Piece __instance, ref bool __result)
        {
            // Only turns a true result into false; it never allows a removal that was refused.
            if (__result && RavenIslePlugin.Protect.Value && IsProtected(__instance)) __result = false;
        }
    }

}
