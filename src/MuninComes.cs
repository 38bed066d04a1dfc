using System;
using System.Collections.Generic;

namespace RavenIsle
{
    /// <summary>
    /// The order of the checks is the priority: isle, reading, a pending request, interior, then
    /// distance and hop timing.
    /// </summary>
    public static class MuninComes
    {
        // How far the player may be from Munin before he follows.
        public const float FollowDistance = 12f;
        // A hop waits at least this long after the last one before it happens
        // again.
        public const float HopGap = 4f;
        // How close is "by the camp".
        public const float ByTheFire = 20f;

        // Final answers only: "stay", "wait-dungeon", "home", "follow", "come", "camp".
        public static string Decide(bool onIsle, bool interior, string pending, bool away, bool exists, float toMunin, float toCamp, float sinceHop, bool reading)
        {
            // Off the isle the rule does not apply.
            if (!onIsle) return "camp";
            // Reading outranks the hop and the home.
            if (reading && exists) return "stay";
            // With nothing pending, interior and the distances are ignored, so the answer depends
            // only on away.
            if (pending == null)
            {
                return away ? "home" : "camp";
            }
            // Under a roof he waits nearby.
            if (interior) return "wait-dungeon";
            if (!away)
            {
                // Not away: he comes only when the player is 20 m or more from the camp and at
                // least 4 s have passed since the last hop. For example, sinceHop 3.9 still gives
                // camp.
                if (toCamp < ByTheFire || sinceHop < HopGap) return "camp";
                return "come";
            }
            // He stays while the player is within the follow distance or the
            // last hop is too recent.
            if (toMunin <= FollowDistance || sinceHop < HopGap) return "stay";
            return "follow";
        }

        // The index of the first candidate that is floor (c[1] == 0), at least
        // 0.3 above the water and within 3 m of the player's height, or -1.
        public static int PickSpot(IList<float[]> cands, float playerY, float waterLevel)
        {
            for (int i = 0; i < cands.Count; i++)
            {
                float[] c = cands[i];
                // Null or short entries, and any c[1] other than exactly 0, are skipped. With the
                // water at 10, a height of 10.3 passes and 10.29 does not.
                if (c == null || c.Length < 2 || c[1] != 0f) continue;
                if (c[0] < waterLevel + 0.3f) continue;
                if (Math.Abs(c[0] - playerY) > 3f) continue;
                return i;
            }
            return -1;
        }

    }
}
