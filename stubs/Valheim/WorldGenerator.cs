// Stand-in for Valheim's WorldGenerator, Heightmap and BiomeSector (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

// A part of the world that holds one biome.
public partial class BiomeSector
{
    public BiomeSector(BiomeSector parent, Heightmap.Biome biome) { }
}

// A plain world: a round continent, Meadows in the middle, then Black Forest with swamps, then
// Plains and Mistlands, mountains where the land rises high; ocean around it, with the lands of the
// Ashlands far south and the Deep North far north; the world's edge at 10,500 m.
public partial class WorldGenerator
{
    public const float WorldEdge = 10500f;
    public const float WaterLevel = 30f;

    public static WorldGenerator instance;
    public Dictionary<Heightmap.Biome, BiomeSector> m_sectors = new Dictionary<Heightmap.Biome, BiomeSector>();

    public WorldGenerator(World world) { }

    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    private static float Noise(float x, float y, int octaves)
    {
        float sum = 0f, amp = 1f, norm = 0f;
        for (int i = 0; i < octaves; i++)
        {
            sum += (Mathf.PerlinNoise(x + 31.7f * i, y - 17.3f * i) - 0.5f) * amp;
            norm += amp;
            x *= 2f;
            y *= 2f;
            amp *= 0.5f;
        }
        return sum / norm * 2f;
    }

    private static float CoastRadius(float wx, float wy)
    {
        float a = Mathf.Atan2(wy, wx);
        return 4200f + 700f * Noise(Mathf.Cos(a) * 2f + 10f, Mathf.Sin(a) * 2f + 10f, 3);
    }

    // The ground in metres, whatever the biome: land above the water, the sea floor below it.
    private static float BaseHeight(float wx, float wy)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        float inland = CoastRadius(wx, wy) - r;
        if (IsAshlands(wx, wy) || IsDeepnorth(wx, wy)) inland = Mathf.Max(inland, Mathf.Min(Mathf.Abs(wy) - 7000f, WorldEdge - 300f - r));
        if (inland < 0f) return Mathf.Max(WaterLevel - 4f + inland / 25f, r > WorldEdge ? -100f : -60f);
        float h = WaterLevel + 3f + Mathf.Min(inland / 40f, 6f) + 8f * (Noise(wx / 400f, wy / 400f, 3) + 1f);
        float peaks = Noise(wx / 900f + 50f, wy / 900f - 50f, 2);
        if (r > 1800f && peaks > 0.35f) h += (peaks - 0.35f) * 400f * Mathf.Clamp01(inland / 300f);
        return h;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r > WorldEdge) return Heightmap.Biome.Ocean;
        float h = BaseHeight(wx, wy);
        if (h < WaterLevel + oceanLevel * 100f) return Heightmap.Biome.Ocean;
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wy)) return Heightmap.Biome.DeepNorth;
        if (h > 90f) return Heightmap.Biome.Mountain;
        if (r < 1500f) return Heightmap.Biome.Meadows;
        float patch = Noise(wx / 700f - 20f, wy / 700f + 20f, 2);
        if (r < 2800f) return patch > 0.3f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        return patch > 0.1f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }

    // Height in metres at a point for a biome; the mask says how the ground is painted (none here).
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false)
    {
        mask = Color.clear;
        return BaseHeight(wx, wy);
    }

    public float GetHeight(float wx, float wy)
    {
        Heightmap.Biome biome = GetBiome(wx, wy);
        return GetBiomeHeight(biome, wx, wy, out Color mask);
    }

    public BiomeSector GetBiomeSector(float wx, float wy, bool useCache)
    {
        Heightmap.Biome biome = GetBiome(wx, wy);
        if (!m_sectors.TryGetValue(biome, out BiomeSector sector)) m_sectors[biome] = sector = new BiomeSector(null, biome);
        return sector;
    }

    public BiomeSector GetBiomeSector(Vector3 worldPos, bool useCache) => GetBiomeSector(worldPos.x, worldPos.z, useCache);

    // The far south burns, the far north freezes.
    public static bool IsAshlands(float x, float y) => y < -6000f && Mathf.Sqrt(x * x + y * y) > 8000f;

    public static bool IsDeepnorth(float x, float y) => y > 6000f && Mathf.Sqrt(x * x + y * y) > 8000f;

    // Above 0 in the Ashlands' hot sea, below 0 elsewhere, rising over its last 1000 m.
    public static float GetAshlandsOceanGradient(float x, float y)
    {
        float d = Mathf.Sqrt(x * x + y * y);
        return y < -6000f ? Mathf.Clamp((d - 8000f) / 1000f, -1f, 1f) : -1f;
    }

    // 0 to 1: how much the Deep North's waves die away.
    public static double DeepNorthWaveFade(float wx, float wy)
    {
        double d = Math.Sqrt((double)wx * wx + (double)wy * wy);
        return wy > 6000f ? Math.Clamp((d - 8000.0) / 1000.0, 0.0, 1.0) : 0.0;
    }

    // Forest where this is below 1.15, as on the game's map.
    public static float GetForestFactor(Vector3 pos)
    {
        return 1.15f + 0.9f * Noise(pos.x / 250f + 7f, pos.z / 250f - 3f, 3);
    }
}
