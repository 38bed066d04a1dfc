/*
 * Defines the island's regions and sample data. It patches world generation so that, inside the
 * area Realm.In covers, biome, height, terrain mask and sector come from the island's own
 * sampling. Ashlands and deep-north checks, the ashlands ocean gradient and the wave fade are
 * overridden there as well. Within SeaRadius of the island centre, the edge-of-world kill, the
 * ship edge force and the edge wind are switched off, and island water gets its edge and ashlands
 * distance properties overridden.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;

namespace RavenIsle {
  public enum IsleBuildRule : int { LandingUntilWarden, LandingOnly, Everywhere, NowhereUntilWarden }

  public enum IsleRegion : int { Sea, Landing, Mistwood, Ashfields, Frostpeak, Summit }

  // What the world says at one point: height, region, and three field reads.
  public struct IsleSample {
    public float Height; public IsleRegion Region; public float Lava, Snow, Vegetation;
  }

  public enum SiteKind : int { Plaza, Camp, Beacon, Location, Gate, Altar, Hoard, Lore }

  public static class WorldPatches {
    static readonly int s_waterEdge = Shader.PropertyToID("_WaterEdge");
    static readonly int s_ashDistance = Shader.PropertyToID("_AshlandsDistance");

    [HarmonyPatch(typeof(WorldGenerator), "GetBiome", typeof(float), typeof(float), typeof(float), typeof(bool))]
    [HarmonyPostfix]
    static void GetBiome(float wx, float wy, ref Heightmap.Biome __result) {
      if (!Realm.In(wx, wy)) return;
      // This is a postfix, so the vanilla biome is still computed and is then replaced for any
      // point inside the realm.
      __result = Realm.BiomeOf(Realm.Sample(wx, wy).Region);
    }

    [HarmonyPatch(typeof(WorldGenerator), "GetBiomeHeight")]
    [HarmonyPrefix]
    static bool GetBiomeHeight(float wx, float wy, ref Color mask, ref float __result) {
      if (!Realm.In(wx, wy)) return true;
      var sample = Realm.Sample(wx, wy);
      __result = sample.Height;
      mask = MaskFor(sample);
      return false;
    }

    /// <summary>
    /// Only green and alpha carry data, taken from IsleTerrain.Mask. Red and blue stay zero.
    /// </summary>
    public static Color MaskFor(IsleSample s) {
      IsleTerrain.Mask(s, out var green, out var alpha);
      return new Color(0f, green, 0f, alpha);
    }

    [HarmonyPatch(typeof(WorldGenerator), "GetBiomeSector", typeof(float), typeof(float), typeof(bool))]
    [HarmonyPrefix]
    static bool GetBiomeSectorXY(float wx, float wy, ref BiomeSector __result) {
      if (!Realm.In(wx, wy)) return true;
      __result = Realm.SectorAt(wx, wy);
      return false;
    }

    [HarmonyPatch(typeof(WorldGenerator), "GetBiomeSector", typeof(Vector3), typeof(bool))]
    [HarmonyPrefix]
    static bool GetBiomeSectorV(Vector3 worldPos, ref BiomeSector __result) {
      if (!Realm.In(worldPos.x, worldPos.z)) return true;
      __result = Realm.SectorAt(worldPos.x, worldPos.z);
      return false;
    }

    [HarmonyPatch(typeof(WorldGenerator), "IsAshlands")]
    [HarmonyPrefix]
    static bool IsAshlands(float x, float y, ref bool __result) {
      if (!Realm.In(x, y)) return true;
      // Ashlands effects apply only in the Ashfields region, and only while the LavaBurns setting
      // is on.
      __result = RavenIslePlugin.LavaBurns.Value && Realm.Sample(x, y).Region == IsleRegion.Ashfields;
      return false;
    }

    /// <summary>
    /// Inside the realm the deep north never applies. The next two patches likewise return a fixed
    /// gradient of -1 and a wave fade of zero.
    /// </summary>
    [HarmonyPatch(typeof(WorldGenerator), "IsDeepnorth")]
    [HarmonyPrefix]
    static bool IsDeepnorth(float x, float y, ref bool __result) {
      if (!Realm.In(x, y)) return true;
      __result = false;
      return false;
    }

    [HarmonyPatch(typeof(WorldGenerator), "GetAshlandsOceanGradient", typeof(float), typeof(float))]
    [HarmonyPrefix]
    static bool AshlandsOcean(float x, float y, ref float __result) {
      if (!Realm.In(x, y)) return true;
      __result = -1f;
      return false;
    }

    [HarmonyPatch(typeof(WorldGenerator), "DeepNorthWaveFade")]
    [HarmonyPrefix]
    static bool WaveFade(float wx, float wy, ref double __result) {
      if (!Realm.In(wx, wy)) return true;
      __result = 0d;
      return false;
    }

    [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
    [HarmonyPostfix]
    static void WaterSurface(WaterVolume __instance, Vector3 point, ref float __result) {
      // Volumes with a forced depth keep their value. Otherwise the surface is raised by 100 only
      // for points inside the island sea that lie more than 10500 from the world origin.
      if (__instance.m_forceDepth >= 0f) return;
      if (!Realm.In(point.x, point.z)) return;
      if (Realm.Distance2D(point, Realm.ToWorld(0d, 0d, 0f)) > IsleTerrain.SeaRadius) return;
      if (Utils.LengthXZ(point) > 10500f) __result += 100f;
    }

    [HarmonyPatch(typeof(Player), "EdgeOfWorldKill")]
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    static bool EdgeKill(Player __instance) {
      return !InOurSea(__instance.transform.position);
    }

    [HarmonyPatch(typeof(Ship), "ApplyEdgeForce")]
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    static bool EdgeForce(Ship __instance) {
      return !InOurSea(__instance.transform.position);
    }

    [HarmonyPatch(typeof(WaterVolume), "Start")]
    [HarmonyPostfix]
    static void WaterVisible(WaterVolume __instance) {
      try {
        if (!Realm.In(__instance.transform.position)) return;
        // Walks every renderer under the volume's parent, or under the volume itself if it has no
        // parent, including inactive ones.
        var root = __instance.transform.parent != null ? __instance.transform.parent : __instance.transform;
        foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true)) {
          var material = renderer.sharedMaterial;
          if (material == null) continue;
          bool edge = material.HasProperty(s_waterEdge);
          bool ash = material.HasProperty(s_ashDistance);
          if (!edge && !ash) continue;
          // A property block sets both values to 1e7 for each renderer without changing the shared
          // material.
          var block = new MaterialPropertyBlock();
          renderer.GetPropertyBlock(block);
          if (edge) block.SetFloat(s_waterEdge, 1e+07f);
          if (ash) block.SetFloat(s_ashDistance, 1e+07f);
          renderer.SetPropertyBlock(block);
        }
      } catch (Exception e) {
        // Failures are logged only at debug level, so water setup goes on.
        RavenIslePlugin.Log.LogDebug("Raven Isle water: " + e.Message);
      }
    }

    /// <summary>
    /// The point must be inside the realm and strictly closer than SeaRadius to the island centre
    /// on the horizontal plane.
    /// </summary>
    public static bool InOurSea(Vector3 p) => Realm.In(p) && Realm.Distance2D(p, Realm.ToWorld(0d, 0d, 0f)) < IsleTerrain.SeaRadius;

    [HarmonyPatch(typeof(EnvMan), "UpdateWind")]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Wind(IEnumerable<CodeInstruction> code) {
      MethodInfo lengthXZ = AccessTools.Method(typeof(Utils), "LengthXZ", new[] { typeof(Vector3) });
      MethodInfo ours = AccessTools.Method(typeof(WorldPatches), nameof(WindDistance));
      int replaced = 0;
      // Every call to Utils.LengthXZ(Vector3) in UpdateWind is swapped for WindDistance, which has
      // the same signature, so the stack stays balanced.
      foreach (var ins in code) {
        if (ins.opcode == OpCodes.Call && ins.operand is MethodInfo called && called == lengthXZ) {
          replaced++;
          yield return new CodeInstruction(OpCodes.Call, ours);
          continue;
        }
        yield return ins;
      }
      if (replaced == 0)
        RavenIslePlugin.Log.LogWarning("Wind patch found nothing to change (game update?). The edge wind may blow on the island.");
    }

    /// <summary>
    /// Inside the island sea UpdateWind sees a distance of zero. Elsewhere it gets the real
    /// horizontal length.
    /// </summary>
    public static float WindDistance(Vector3 p) => !InOurSea(p) ? Utils.LengthXZ(p) : 0f;
  }
}
