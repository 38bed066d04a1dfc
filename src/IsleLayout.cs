/*
 * Holds the island's fixed layout of sites and hoard spots, plus ward spots loaded at run time,
 * and reshapes terrain height around them. EnsureTargets runs its body once under a lock. It
 * appends the two gate sites, builds ward spots from IsleWardSpots.Data, and gives each entry a
 * target height averaged from nine IsleTerrain samples. ApplyFlatten calls EnsureTargets first,
 * then pulls a given height toward the targets of nearby entries. LavaAllowed returns a factor
 * from 0 to 1 that shrinks near Ashfields sites, ward spots, hoards and the two gate-to-fortress
 * corridors.
 */
using System;
using System.Collections.Generic;

namespace RavenIsle
{
    public static class IsleLayout
    {
        /// <summary>
        /// Mutable list: EnsureTargets appends ember_gate and frost_gate to it and writes each
        /// TargetY. Any code that walks it can see those later entries once targets are built.
        /// </summary>
        public static readonly List<IsleSite> Sites = new List<IsleSite>
        {
            new IsleSite("plaza", SiteKind.Plaza, IsleRegion.Landing, 0, -440, 15, "", "Raven Stones", 0),
            new IsleSite("camp", SiteKind.Camp, IsleRegion.Landing, 30, -414, 11, "", "Keeper's Camp", 200),
            new IsleSite("beacon_east", SiteKind.Beacon, IsleRegion.Landing, 168, -360, 6, "", "East Beacon", 0),
            new IsleSite("beacon_west", SiteKind.Beacon, IsleRegion.Landing, -175, -350, 6, "", "West Beacon", 0),
            new IsleSite("beacon_mist", SiteKind.Beacon, IsleRegion.Mistwood, -468, 10, 6, "", "Mist Beacon", 0),
            new IsleSite("lore_landing", SiteKind.Lore, IsleRegion.Landing, -22, -410, 0, "", "Weathered stone", 0),
            new IsleSite("mine", SiteKind.Location, IsleRegion.Mistwood, -330, 80, 26, "Mistlands_DvergrTownEntrance1", "Infested Mine", 0),
            new IsleSite("mist_tower", SiteKind.Location, IsleRegion.Mistwood, -262, -160, 22, "Mistlands_GuardTower1_ruined_new", "Fallen Watchtower", 0),
            new IsleSite("mist_statues", SiteKind.Location, IsleRegion.Mistwood, -405, -105, 17, "Mistlands_StatueGroup1", "Silent Statues", 0),
            new IsleSite("mist_dig", SiteKind.Location, IsleRegion.Mistwood, -300, 205, 22, "Mistlands_Excavation1", "Old Dig", 0),
            new IsleSite("fortress", SiteKind.Location, IsleRegion.Ashfields, 335, -20, 34, "CharredFortress", "Charred Fortress", 0),
            new IsleSite("ash_ruins", SiteKind.Location, IsleRegion.Ashfields, 300, -155, 33, "CharredRuins1", "Burnt Hall", 0),
            new IsleSite("ash_tower", SiteKind.Location, IsleRegion.Ashfields, 425, 125, 23, "CharredTowerRuins1", "Ember Tower", 0),
            new IsleSite("ash_morgen", SiteKind.Location, IsleRegion.Ashfields, 232, 150, 25, "MorgenHole1", "Sleeper's Pit", 0),
            new IsleSite("ash_arch", SiteKind.Location, IsleRegion.Ashfields, 205, 45, 18, "SulfurArch", "Sulfur Arch", 0),
            new IsleSite("frosthall", SiteKind.Location, IsleRegion.Frostpeak, 0, 385, 30, "MorkBorg", "Frozen Hall", 0),
            new IsleSite("frost_hut", SiteKind.Location, IsleRegion.Frostpeak, 135, 300, 13, "DN_hut01", "Trapper's Hut", 0),
            new IsleSite("frost_camp", SiteKind.Location, IsleRegion.Frostpeak, -150, 330, 33, "LumberCamp", "Frozen Lumber Camp", 0),
            new IsleSite("frost_memorial", SiteKind.Location, IsleRegion.Frostpeak, -78, 245, 23, "NorthMemorialPlace", "Memorial Stones", 0),
            new IsleSite("altar", SiteKind.Altar, IsleRegion.Summit, 0, 0, 0, "", "Warden's Barrow", 0),
        };

        /// <summary>
        /// Stays empty until EnsureTargets fills it from IsleWardSpots.Data, so the ward loops in
        /// ApplyFlatten and LavaAllowed have no effect before that.
        /// </summary>
        public static readonly List<WardSpot> WardSpots = new List<WardSpot>();

        public static readonly HoardSpot[] Hoards = new HoardSpot[]
        {
            new HoardSpot { Id = "landing", X = 172, Z = -455, Yaw = 30,
                            Chests = new[] { "TreasureChest_meadows_buried", "TreasureChest_meadows" } },
            new HoardSpot { Id = "mistspire", X = -221.5, Z = 125.5, Yaw = 200,
                            Chests = new[] { "TreasureChest_dvergrtown", "TreasureChest_dvergrtower", "TreasureChest_mountaincave" } },
            new HoardSpot { Id = "mistbay", X = -475.5, Z = -77, Yaw = 90,
                            Chests = new[] { "TreasureChest_dvergr_loose_stone", "TreasureChest_dvergrtown" } },
            new HoardSpot { Id = "ashcrater", X = 431, Z = -48, Yaw = 180,
                            Chests = new[] { "TreasureChest_ashland_stone", "TreasureChest_charredfortress" } },
            new HoardSpot { Id = "frostcliff", X = 30, Z = 545, Yaw = 0,
                            Chests = new[] { "TreasureChest_morkhalla", "TreasureChest_deepnorth_village", "TreasureChest_mountains" } },
            new HoardSpot { Id = "summit", X = -45, Z = -9, Yaw = 79,
                            Chests = new[] { "TreasureChest_mountains", "TreasureChest_mountaincave" } },
        };

        /// <summary>
        /// Set only at the end of a complete EnsureTargets pass, after every target height is
        /// written.
        /// </summary>
        private static bool s_ready;
        private static readonly object s_lock = new object();

        /// <summary>
        /// Linear scan by ordinal string equality. It returns the first match, or null when no site
        /// has the id.
        /// </summary>
        public static IsleSite Get(string id)
        {
            foreach (IsleSite site in Sites)
            {
                if (site.Id == id)
                    return site;
            }
            return null;
        }

        public static void EnsureTargets()
        {
            // Fast path without the lock once targets are built. The second check inside the lock
            // stops a thread that waited from building everything twice.
            if (s_ready)
                return;
            lock (s_lock)
            {
                if (s_ready)
                    return;

                // Guards against adding duplicate gate entries. Their positions come from
                // IsleTerrain.GatePos: true selects the ember gate and false the frost gate.
                if (Get("ember_gate") == null)
                {
                    double emberX, emberZ, emberYaw;
                    IsleTerrain.GatePos(true, out emberX, out emberZ, out emberYaw);
                    double frostX, frostZ, frostYaw;
                    IsleTerrain.GatePos(false, out frostX, out frostZ, out frostYaw);
                    Sites.Add(new IsleSite("ember_gate", SiteKind.Gate, IsleRegion.Landing, emberX, emberZ, 8, "", "Ember Gate", emberYaw) { Fall = 6 });
                    Sites.Add(new IsleSite("frost_gate", SiteKind.Gate, IsleRegion.Ashfields, frostX, frostZ, 8, "", "Frost Gate", frostYaw) { Fall = 6 });
                }

                foreach (IsleSite site in Sites)
                {
                    // Sites with no flat radius get no target height and are later skipped by
                    // ApplyFlatten.
                    if (site.Flat <= 0)
                        continue;
                    double sum = 0;
                    int count = 0;
                    // Samples the centre (i = 0, radius 0) plus eight ring points 45 degrees apart
                    // at 0.6 of the flat radius; i = 8 lands back at angle 2π. For Flat 15 the
                    // ring radius is 9, and TargetY is the mean of the nine heights.
                    for (int i = 0; i < 9; i++)
                    {
                        double angle = i * Math.PI * 2 / 8;
                        double radius = i == 0 ? 0 : site.Flat * 0.6;
                        sum += IsleTerrain.Sample(site.X + Math.Sin(angle) * radius, site.Z + Math.Cos(angle) * radius, false).Height;
                        count++;
                    }
                    // Site targets never drop below 32.5, even where the averaged ground is lower.
                    site.TargetY = Math.Max(32.5, sum / count);
                }

                double[] data = IsleWardSpots.Data;
                // Reads the data as triples of ridge, X and Z. The i + 2 < Length test drops a
                // trailing incomplete triple.
                for (int i = 0; i + 2 < data.Length; i += 3)
                {
                    // Ridge is truncated from a double to an int.
                    WardSpot spot = new WardSpot { Ridge = (int)data[i], X = data[i + 1], Z = data[i + 2] };
                    double sum = 0;
                    int count = 0;
                    for (int j = 0; j < 9; j++)
                    {
                        double angle = j * Math.PI * 2 / 8;
                        // Ward spots use a fixed 1.2 ring radius and, unlike sites and hoards, get
                        // no lower floor on their target.
                        double radius = j == 0 ? 0 : 1.2;
                        sum += IsleTerrain.Sample(spot.X + Math.Sin(angle) * radius, spot.Z + Math.Cos(angle) * radius, false).Height;
                        count++;
                    }
                    spot.TargetY = sum / count;
                    WardSpots.Add(spot);
                }

                foreach (HoardSpot hoard in Hoards)
                {
                    double sum = 0;
                    int count = 0;
                    for (int i = 0; i < 9; i++)
                    {
                        double angle = i * Math.PI * 2 / 8;
                        // With the default Flat of 2.4 the ring radius is 1.44. Hoard targets are
                        // floored at 31.5, one unit below the site floor.
                        double radius = i == 0 ? 0 : hoard.Flat * 0.6;
                        sum += IsleTerrain.Sample(hoard.X + Math.Sin(angle) * radius, hoard.Z + Math.Cos(angle) * radius, false).Height;
                        count++;
                    }
                    hoard.TargetY = Math.Max(31.5, sum / count);
                }

                s_ready = true;
            }
        }

        /// <summary>
        /// Sites are applied first, then ward spots, then hoards. Each step blends the height
        /// already adjusted by the earlier ones, so where areas overlap the later entry has the
        /// final say.
        /// </summary>
        public static double ApplyFlatten(double x, double z, double h)
        {
            EnsureTargets();

            foreach (IsleSite site in Sites)
            {
                if (site.Flat <= 0)
                    continue;
                double dx = x - site.X;
                double dz = z - site.Z;
                // The influence reaches Flat + Fall from the centre, and SmoothRange is given
                // reach and Flat as the two ends of the blend.
                double reach = site.Flat + site.Fall;
                // Cheap box test to reject far points before the square root.
                if (Math.Abs(dx) > reach || Math.Abs(dz) > reach)
                    continue;
                double dist = Math.Sqrt(dx * dx + dz * dz);
                if (dist > reach)
                    continue;
                double weight = IsleNoise.SmoothRange(reach, site.Flat, dist);
                h = IsleNoise.Lerp(h, site.TargetY, weight);
            }

            foreach (WardSpot spot in WardSpots)
            {
                double dx = x - spot.X;
                double dz = z - spot.Z;
                // 3.8 equals WardSpot.Flat + WardSpot.Fall (2 + 1.8).
                double reach = 3.8;
                if (Math.Abs(dx) > reach || Math.Abs(dz) > reach)
                    continue;
                double dist = Math.Sqrt(dx * dx + dz * dz);
                if (dist > reach)
                    continue;
                h = IsleNoise.Lerp(h, spot.TargetY, IsleNoise.SmoothRange(reach, WardSpot.Flat, dist));
            }

            foreach (HoardSpot hoard in Hoards)
            {
                double dx = x - hoard.X;
                double dz = z - hoard.Z;
                // With the defaults the reach is 2.4 + 2.2 = 4.6.
                double reach = hoard.Flat + hoard.Fall;
                if (Math.Abs(dx) > reach || Math.Abs(dz) > reach)
                    continue;
                double dist = Math.Sqrt(dx * dx + dz * dz);
                if (dist > reach)
                    continue;
                h = IsleNoise.Lerp(h, hoard.TargetY, IsleNoise.SmoothRange(reach, hoard.Flat, dist));
            }

            return h;
        }

        /// <summary>
        /// Starts at 1 and only ever lowers the value by taking the minimum of each nearby factor.
        /// It does not call EnsureTargets, so ward spots count only after targets have been built
        /// elsewhere.
        /// </summary>
        public static double LavaAllowed(double x, double z)
        {
            double allowed = 1;

            foreach (IsleSite site in Sites)
            {
                // Only Ashfields sites suppress lava. Each one blends between Flat + 10 and Flat +
                // 25 from its centre, with no box pre-check.
                if (site.Region != IsleRegion.Ashfields)
                    continue;
                double dx = x - site.X;
                double dz = z - site.Z;
                double dist = Math.Sqrt(dx * dx + dz * dz);
                allowed = Math.Min(allowed, IsleNoise.SmoothRange(site.Flat + 10, site.Flat + 25, dist));
            }

            foreach (WardSpot spot in WardSpots)
            {
                double dx = x - spot.X;
                double dz = z - spot.Z;
                // The 9-unit box is wider than the 8.8 outer end of the blend, so it drops only
                // points beyond the blend range.
                if (Math.Abs(dx) > 9 || Math.Abs(dz) > 9)
                    continue;
                allowed = Math.Min(allowed, IsleNoise.SmoothRange(4.8, 8.8, Math.Sqrt(dx * dx + dz * dz)));
            }

            foreach (HoardSpot hoard in Hoards)
            {
                double dx = x - hoard.X;
                double dz = z - hoard.Z;
                // With default hoard sizes the outer end is 4.6 + 5 = 9.6, which is inside the
                // 10-unit box.
                if (Math.Abs(dx) > 10 || Math.Abs(dz) > 10)
                    continue;
                allowed = Math.Min(allowed, IsleNoise.SmoothRange(hoard.Flat + hoard.Fall + 1, hoard.Flat + hoard.Fall + 5, Math.Sqrt(dx * dx + dz * dz)));
            }

            // gateYaw is written by both GatePos calls and not read afterwards.
            double emberX, emberZ, frostX, frostZ, gateYaw;
            IsleTerrain.GatePos(true, out emberX, out emberZ, out gateYaw);
            IsleTerrain.GatePos(false, out frostX, out frostZ, out gateYaw);
            IsleSite fortress = Get("fortress");
            // Keeps lava away from two corridors, ember gate to fortress and fortress to frost
            // gate, blending between 8 and 18 units from each segment.
            allowed = Math.Min(allowed, IsleNoise.SmoothRange(8, 18, DistToSegment(x, z, emberX, emberZ, fortress.X, fortress.Z)));
            allowed = Math.Min(allowed, IsleNoise.SmoothRange(8, 18, DistToSegment(x, z, fortress.X, fortress.Z, frostX, frostZ)));
            return allowed;
        }

        /// <summary>
        /// Projects the point onto segment a–b and returns the distance to the nearest point on it.
        /// For p (5, 5), a (0, 0) and b (10, 0): t = 50 / 100 = 0.5, the nearest point is (5, 0),
        /// and the result is 5.
        /// </summary>
        public static double DistToSegment(double px, double pz, double ax, double az, double bx, double bz)
        {
            double segX = bx - ax;
            double segZ = bz - az;
            // The 1e-9 term prevents division by zero when a equals b. The numerator is then also
            // 0, so the result is simply the distance to a.
            double t = IsleNoise.Clamp01(((px - ax) * segX + (pz - az) * segZ) / (segX * segX + segZ * segZ + 1e-9));
            double offX = ax + segX * t - px;
            double offZ = az + segZ * t - pz;
            return Math.Sqrt(offX * offX + offZ * offZ);
        }

        public class WardSpot
        {
            /// <summary>
            /// Filled from the first value of each data triple.
            /// </summary>
            public int Ridge;
            public double X;
            public double Z;
            public double TargetY;
            /// <summary>
            /// Constants shared by all ward spots, so ApplyFlatten's 3.8 reach and LavaAllowed's
            /// 4.8 and 8.8 bounds assume these values.
            /// </summary>
            public const double Flat = 2;
            public const double Fall = 1.8;
        }

        public class HoardSpot
        {
            public string Id;
            public double X;
            public double Z;
            public float Yaw;
            public string[] Chests;
            public double Flat = 2.4;
            public double Fall = 2.2;
            /// <summary>
            /// NaN until EnsureTargets writes the sampled average.
            /// </summary>
            public double TargetY = double.NaN;
        }
    }
}
