// Stand-in for Jotunn's main class (not Jotunn's code): written from RavenIsle's calls and the host's start.
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    public static partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";

        internal static readonly ManualLogSource Log = Logger.CreateLogSource(ModName);
        private static Harmony s_harmony;

        // Stand-in only: the game has its prefabs. Registrations land in ObjectDB and ZNetScene whenever they wake.
        public static void LoadGame()
        {
            GamePrefabs.Load();
            if (s_harmony == null)
            {
                s_harmony = new Harmony(ModGuid);
                s_harmony.PatchAll(typeof(GameHooks));
            }
            PrefabManager.Instance.VanillaPrefabsAvailable();
            CreatureManager.Instance.VanillaCreaturesAvailable();
        }

        // Stand-in only (Chainloader.Unload calls it): forgets every registration and handler.
        public static void Unload()
        {
            s_harmony?.UnpatchSelf();
            s_harmony = null;
            PrefabManager.Reset();
            ItemManager.Reset();
            PieceManager.Reset();
            CreatureManager.Reset();
        }
    }

    internal static partial class GameHooks
    {
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        private static void ObjectDBAwake(ObjectDB __instance) => ItemManager.Instance.AddTo(__instance);

        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        private static void ZNetSceneAwake(ZNetScene __instance) => PrefabManager.Instance.AddTo(__instance);
    }
}
