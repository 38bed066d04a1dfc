using System.Collections;
using HarmonyLib;

namespace RavenIsle
{
    // The isle's own map: its picture, fog and places.
    public static class IsleMap
    {
        // Written for real in the issue "The isle's map": until then the map is never ready.
        public static BitArray Explored;

        public static int MergeFromOthers(BitArray bits, int[] idx) { return -1; }

        public static void PatchMapMods(Harmony harmony) { }

        public static void ResetSession() { }

        public static void Tick(Player p, float dt) { }
    }
}
