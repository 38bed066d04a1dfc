/*
 * Moves the local player between the home world and the isle through a portal piece. Active()
 * decides whether a portal works: the isle-bound side follows IslandOn, and the home-bound side
 * opens once the Warden is slain or when one-way mode is off. Awake starts a half-second
 * UpdatePortal poll that records that state and plays the connect effect each time it turns on.
 * Update fades the glow toward the recorded state. Interact runs its checks and an optional
 * two-press confirmation, then hands off to PortalChoice or teleports through GoToIsland or
 * GoHome.
 */
using UnityEngine;

namespace RavenIsle
{
    // Portals teleport instantly on use.
    public class IslePortal : MonoBehaviour, Hoverable, Interactable
    {
        public bool m_toIsland = true;
        public EffectList m_connected = new EffectList();
        [ColorUsage(true, true)] public UnityEngine.Color m_activeColor = new UnityEngine.Color(1.6f, 0.9f, 3.2f);
        [ColorUsage(true, true)] public UnityEngine.Color m_darkColor = new UnityEngine.Color(0.05f, 0.05f, 0.08f);
        public MeshRenderer m_model;
        public EffectFade m_targetFound;
        public Transform m_proximityRoot;

        ZNetView m_nview;
        float m_colorAlpha;
        bool m_wasActive;

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            // Without a network view or its ZDO the component disables itself before the poll
            // starts, so neither UpdatePortal nor Update ever runs.
            if (m_nview == null || m_nview.GetZDO() == null) { enabled = false; return; }
            // Seeding the last state here means a portal that loads already active does not play
            // the connect effect on its first poll.
            m_wasActive = Active();
            InvokeRepeating("UpdatePortal", 0.5f, 0.5f);
        }

        public bool Active()
        {
            return m_toIsland ? RavenIslePlugin.IslandOn.Value : (IsleState.WardenSlain || !RavenIslePlugin.OneWay.Value);
        }

        void UpdatePortal()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            bool active = Active();
            if (active && !m_wasActive)
                m_connected?.Create(transform.position, transform.rotation, null, 1f);
            m_wasActive = active;
            // The target-found effect shows only while active and some player is within 5 m of the
            // proximity root, or of the portal itself when no root is set.
            Player p = Player.GetClosestPlayer(m_proximityRoot ? m_proximityRoot.position : transform.position, 5f);
            if (m_targetFound) m_targetFound.SetActive(active && p != null);
        }

        void Update()
        {
            if (!m_model) return;
            // Alpha moves at most 1 per second, so a full fade takes one second, and it follows
            // m_wasActive, so the glow lags a setting change by up to one 0.5 s poll.
            m_colorAlpha = Mathf.MoveTowards(m_colorAlpha, m_wasActive ? 1f : 0f, Time.deltaTime);
            m_model.material.SetColor("_EmissionColor", Color.Lerp(m_darkColor, m_activeColor, m_colorAlpha));
        }

        public string GetHoverName() { return m_toIsland ? "Raven portal" : "Raven stones"; }
        public float GetHoverOffset() { return 0; }

        public string GetHoverText()
        {
            if (m_toIsland)
            {
                if (!RavenIslePlugin.IslandOn.Value) return "Raven portal\n<color=#999999>Raven Isle is turned off on this server.</color>";
                string s = "Raven portal\n[<color=yellow><b>$KEY_Use</b></color>] Step through to Raven Isle";
                if (RavenIslePlugin.OneWay.Value && !IsleState.WardenSlain)
                    s += "\n<color=orange>One way: no way home until the isle's Warden falls. Bring your best gear.</color>";
                return Localization.instance.Localize(s);
            }
            if (Active())
                return Localization.instance.Localize("Raven stones\n[<color=yellow><b>$KEY_Use</b></color>] Go home");
            return "Raven stones\n<color=#bbbbbb>Dark. The way home opens when the Barrow Warden falls.</color>";
        }

        // Armed: first use shows the warning, a second use within 6 s goes.
        static float s_armedUntil;
        /// <summary>
        /// The armed state is static and so shared by every portal: arming one portal and then
        /// using another shows the warning again.
        /// </summary>
        static IslePortal s_armedPortal;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player p = user as Player;
            // Only the local player's own use is handled; any other humanoid or remote player gets
            // false.
            if (p == null || p != Player.m_localPlayer) return false;
            if (!Active())
            {
                p.Message(MessageHud.MessageType.Center, m_toIsland
                    ? "Raven Isle is turned off on this server."
                    : "The stones are dark. The way home opens when the Barrow Warden falls.");
                return true;
            }
            if (RavenIslePlugin.RespectTeleportRules.Value && !p.IsTeleportable(false))
            {
                p.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return true;
            }
            // The warning appears only for isle-bound use with AskFirst and OneWay on before the
            // Warden falls. Example: a first press at time 10 arms until 16, a press at 14
            // proceeds, and a press at 17 warns again.
            if (m_toIsland && RavenIslePlugin.AskFirst.Value && RavenIslePlugin.OneWay.Value && !IsleState.WardenSlain
                && (s_armedPortal != this || Time.time > s_armedUntil))
            {
                s_armedPortal = this; s_armedUntil = Time.time + 6f;
                p.Message(MessageHud.MessageType.Center, "This is a one-way trip until the Warden falls.\nPress use again to step through.");
                return true;
            }
            // Disarming here means every later trip needs a fresh warning first.
            s_armedPortal = null;
            // If PortalChoice opens, it takes over the trip and no teleport happens here.
            if (PortalChoice.TryOpen(p, this)) return true;
            if (m_toIsland) GoToIsland(p, transform);
            else GoHome(p);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // Away side: the isle. Remember the home point, then land at the
        // arrival point and turn the local player to face the keeper.
        public static void GoToIsland(Player player, Transform from)
        {
            // The home point is saved 2.5 m in front of the portal and 0.5 m up, so the return
            // trip lands beside the portal rather than in it.
            if (from != null)
                IsleState.Put(player, "home", IsleState.Vec(from.position + from.forward * 2.5f + Vector3.up * 0.5f));
            Vector3 dest = IsleBuilder.ArrivalPoint();
            Vector3 look = IsleBuilder.KeeperPoint() - dest; look.y = 0;
            // When arrival and keeper points coincide horizontally the look vector is near zero,
            // so identity is used instead of a rotation built from it.
            Quaternion rot = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity;
            player.TeleportTo(dest, rot, true);
        }

        // Back side: the saved home point. Fallbacks: the player's bed if it
        // is not on the isle, else their home point, then the world's start
        // location.
        public static void GoHome(Player player)
        {
            Vector3 dest;
            // A saved point inside the realm counts as missing, so the way home never lands back
            // on the isle.
            if (!IsleState.TryVec(IsleState.Get(player, "home"), out dest) || Realm.In(dest))
            {
                var profile = Game.instance.GetPlayerProfile();
                bool bed = profile.HaveCustomSpawnPoint() && !Realm.In(profile.GetCustomSpawnPoint());
                dest = bed ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();   // their bed, or where they last woke
                string tail = bed ? "their bed" : "where they last woke up";
                Vector3 sloc;
                // The start location replaces the fallback only when that fallback is still in the
                // realm and the icon lookup succeeds; otherwise dest is used as chosen.
                if (Realm.In(dest) && ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out sloc))
                { dest = sloc + Vector3.up * 2f; tail = "the world's start"; }
                RavenIslePlugin.Log.LogInfo("Raven stone: this player's way home isn't saved (or is on the isle), going to " + tail + " at " + dest);
            }
            // The player keeps their current facing on the way home.
            player.TeleportTo(dest, player.transform.rotation, true);
        }
    }
}
