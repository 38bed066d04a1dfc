/*
 * Locates things on the isle. It answers whether a world point lies on the isle, converts between
 * world coordinates and the isle's local metres, and finds the region at a point by sampling
 * IsleTerrain. It then maps each region to a vanilla biome, a display name and a cached
 * BiomeSector. Samples are cached per thread, one entry each.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RavenIsle
{
    // ---- The realm ----

    public static class Realm
    {
        /// <summary>
        /// When false, In reports nothing on the isle, so RegionAt returns Sea everywhere.
        /// </summary>
        public static bool Enabled = true;

        // Whether a world position lies on the isle.
        public static bool In(float wx, float wz)
        {
            return Enabled && IsleTerrain.InRealmWorld(wx, wz);
        }
        public static bool In(Vector3 p) { return In(p.x, p.z); }

        // The island keeps its own local metres, with its origin at world (0, -14000).
        public static Vector3 ToWorld(double lx, double lz, float y) { return new Vector3((float)lx, y, (float)(lz + IsleTerrain.CenterZ)); }
        /// <summary>
        /// x is shared between the two frames and only z is shifted by CenterZ, so ToLocal undoes
        /// ToWorld.
        /// </summary>
        public static void ToLocal(Vector3 p, out double lx, out double lz) { lx = p.x; lz = p.z - IsleTerrain.CenterZ; }

        // ---- Sampling (cached per thread: world generation runs on many) ----

        [ThreadStatic] static float t_x, t_z;
        /// <summary>
        /// A one-entry cache per thread, since world generation samples on several threads at once.
        /// </summary>
        [ThreadStatic] static bool t_has;
        [ThreadStatic] static IsleSample t_s;

        public static float Distance2D(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public static IsleSample Sample(float wx, float wz)
        {
            // Only an exact float match with this thread's last query is a hit. Any other point
            // resamples.
            if (t_has && t_x == wx && t_z == wz) return t_s;
            // IsleTerrain.Sample takes local z, so CenterZ is subtracted here while x passes
            // through unchanged.
            t_s = IsleTerrain.Sample(wx, wz - IsleTerrain.CenterZ);
            t_x = wx; t_z = wz; t_has = true; return t_s;
        }

        public static IsleRegion RegionAt(Vector3 p)
        {
            // Off-isle points return Sea without sampling the terrain.
            return In(p) ? Sample(p.x, p.z).Region : IsleRegion.Sea;
        }

        // ---- The world it is on top of ----

        public static Heightmap.Biome BiomeOf(IsleRegion r)
        {
            switch (r)
            {
                case IsleRegion.Landing: return Heightmap.Biome.Meadows;
                case IsleRegion.Mistwood: return Heightmap.Biome.Mistlands;
                case IsleRegion.Ashfields: return Heightmap.Biome.AshLands;
                case IsleRegion.Frostpeak: return Heightmap.Biome.DeepNorth;
                case IsleRegion.Summit: return Heightmap.Biome.Mountain;
                default: return Heightmap.Biome.Ocean;
            }
        }

        public static string RegionName(IsleRegion r)
        {
            switch (r)
            {
                case IsleRegion.Landing: return "The Landing";
                case IsleRegion.Mistwood: return "Mistwood";
                case IsleRegion.Ashfields: return "the Ashfields";
                case IsleRegion.Frostpeak: return "Frostpeak";
                case IsleRegion.Summit: return "the Summit";
                default: return "the Raven Sea";
            }
        }

        static BiomeSector[] s_sectors;
        public static BiomeSector Sector(IsleRegion r)
        {
            if (s_sectors == null)
            {
                // One sector per region, indexed by the enum's integer value. The array is built
                // lazily on first use and covers the values 0 to 5.
                var sectors = new BiomeSector[6];
                for (int i = 0; i < 6; i++) sectors[i] = new BiomeSector(null, BiomeOf((IsleRegion)i));
                s_sectors = sectors;
            }
            return s_sectors[(int)r];
        }

        public static BiomeSector SectorAt(float wx, float wz)
        {
            // Samples the terrain even off the isle, unlike RegionAt, which checks In first.
            return Sector(Sample(wx, wz).Region);
        }
    }
}
