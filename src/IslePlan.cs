using System;
using System.Collections.Generic;

namespace RavenIsle
{
    public static class IslePlan
    {
        // ----- versioning -----
        public const string BuildVersion = "2";

        /// <summary>
        /// Has() treats every name with the "sylero_ri_" prefix as available, even without shape
        /// data.
        /// </summary>
        public const string PortalHome = "sylero_ri_portal_home";
        public const string PortalIsle = "sylero_ri_portal_isle";
        public const string Beacon = "sylero_ri_beacon";
        // Mod-shipped prefabs.
        public const string Gate = "sylero_ri_gate";
        public const string Altar = "sylero_ri_altar";
        public const string LoreStone = "sylero_ri_lore";

        // ----- base prefab name per mod prefab (full shapes from JSON) -----
        public static readonly Dictionary<string, string> Bases = new Dictionary<string, string>
        {
            { PortalHome, "portal_wood" },
            { PortalIsle, "portal_stone" },
            { Beacon, "bonfire" },
            { Gate, "flametal_gate" },
            { Altar, "Ashlands_Altar" },
            { LoreStone, "RuneStone_Meadows" },
        };

        // ----- availability + shapes -----
        public static Func<string, bool> Has = n => n.StartsWith("sylero_ri_") || PieceShapes.Get(n) != null;

        public static PieceShapes.Shape ShapeOf(string prefab)
        {
            if (prefab == null) return null;
            string baseName;
            return PieceShapes.Get(Bases.TryGetValue(prefab, out baseName) ? baseName : prefab);
        }

        /// <summary>
        /// Returns the first available non-null name in order, or null when none are available.
        /// </summary>
        public static string Pick(params string[] names)
        {
            foreach (var n in names) if (n != null && Has(n)) return n;
            return null;
        }

        public static readonly string[] WallPieces = { "Piece_grausten_wall_4x2", "stone_wall_4x2" };
        public static readonly string[] LintelPieces =
        {
            "Piece_grausten_wall_1x2", "Piece_grausten_wall_2x2", "stone_wall_2x1",
        };
        public const double GateWallTop = 7.5;
        public const double GateKeepClear = 24;    // ward line stops short

        // Height cache on the 1 m grid.
        static readonly Dictionary<long, double> s_heights = new Dictionary<long, double>();
        static double H(double x, double z)
        {
            // Packs the integer grid cell into one key: x in the high 32 bits, z in the low 32.
            // The +100000 offset keeps both halves non-negative for coordinates above -100000. For
            // example, (3, -2) becomes (100003 << 32) | 99998.
            long key = ((long)(x + 100000) << 32) | (uint)(int)(z + 100000);
            lock (s_heights)
            {
                double h;
                if (s_heights.TryGetValue(key, out h)) return h;
                h = IsleTerrain.Sample(x, z).Height;
                // Caps memory by dropping the whole cache once it passes 400000 cells. Later calls
                // simply sample the terrain again.
                if (s_heights.Count > 400000) s_heights.Clear();
                s_heights[key] = h;
                return h;
            }
        }

        public static double Ground(double x, double z)
        {
            // Bilinear blend of the four surrounding 1 m corners. For (2.25, 5.5), tx = 0.25 and
            // tz = 0.5, so the result weights the z = 5 and z = 6 edges equally.
            double fx = Math.Floor(x), fz = Math.Floor(z), tx = x - fx, tz = z - fz;
            double h00 = H(fx, fz), h10 = H(fx + 1, fz), h01 = H(fx, fz + 1), h11 = H(fx + 1, fz + 1);
            return (h00 * (1 - tx) + h10 * tx) * (1 - tz) + (h01 * (1 - tx) + h11 * tx) * tz;
        }

        // Local +x/+z in yaw degrees, matching how prefabs are placed.
        public static void ToIsle(double px, double pz, double x, double z, double yaw,
                                 out double wx, out double wz)
        {
            // Rotates a local offset by yaw, then adds the origin. At yaw 90, local +x maps to
            // world -z and local +z maps to world +x.
            double a = yaw * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            wx = x + px * c + pz * s;
            wz = z - px * s + pz * c;
        }

        // Min/max of Ground under a yaw-rotated box, sampled on a 0.5m grid.
        public static void GroundUnder(PieceShapes.Box b, double x, double z, double yaw, double pad,
                                       out double lo, out double hi)
        {
            lo = 1e9; hi = -1e9;
            double w = b.Width + 2 * pad, d = b.Depth + 2 * pad;
            // Steps of at most 0.5 m, but never fewer than 2 intervals, so even a tiny box gets a
            // 3x3 grid. A 4 m side with no pad gives 8 intervals and 9 samples.
            int nx = Math.Max(2, (int)Math.Ceiling(w / 0.5));
            int nz = Math.Max(2, (int)Math.Ceiling(d / 0.5));
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= nz; j++)
                {
                    double wx, wz;
                    ToIsle(b.MinX - pad + w * i / nx, b.MinZ - pad + d * j / nz, x, z, yaw, out wx, out wz);
                    double h = Ground(wx, wz);
                    if (h < lo) lo = h;
                    if (h > hi) hi = h;
                }
        }

        // Shapes whose visible top sits at or below 0.3 m are lifted by their
        // visible floor; everything else keeps 0.
        public static double Lift(PieceShapes.Shape sh)
        {
            // For example, a flat piece with Visible.MinY = -0.2 is raised 0.2 so its visible
            // floor meets the ground.
            return sh != null && sh.Visible.MaxY <= 0.3f ? -sh.Visible.MinY : 0;
        }

        // Places the solid bottom on the lowest ground under the footprint.
        public static double Fit(string prefab, double x, double z, double yaw, double sink = 0.05)
        {
            var sh = ShapeOf(prefab);
            // Without shape data, only the single point under the pivot is sampled.
            if (sh == null) return Ground(x, z) - sink;
            double mn, mx;
            GroundUnder(sh.Solid, x, z, yaw, 0, out mn, out mx);
            // Using the lowest ground means no corner floats. On a slope, the uphill side sinks
            // into the terrain.
            return mn - sink + Lift(sh);
        }

        // ----- the contents -----
        public static double Norm(double yaw)
        {
            // C# % keeps the sign of the dividend, so -90 stays -90 and is shifted to 270. The
            // result lies in [0, 360).
            yaw %= 360;
            return yaw < 0 ? yaw + 360 : yaw;
        }

        static List<PlanItem> s_items;
        static readonly object s_lock = new object();

        // Drop the cached plan so the next Items() call recomputes it.
        public static void Reset()
        {
            lock (s_lock) s_items = null;
        }

        public static List<PlanItem> Items()
        {
            lock (s_lock)
            {
                // Every caller receives the same list instance until Reset() is called.
                if (s_items != null) return s_items;
                IsleLayout.EnsureTargets();   // sites first; Fit() samples them
                var L = new List<PlanItem>();
                Build(L);
                s_items = L;
                return L;
            }
        }

        // Every placement uses Fit() above for its height.
        static PlanItem Put(List<PlanItem> L, string prefab, double x, double z, double yaw, string part,
                            double sink = 0.05)
        {
            // Pick() returns null when no name is available. The slot is then skipped, and Rel,
            // Lit and Named all pass the null through.
            if (prefab == null) return null;
            var it = new PlanItem
            {
                Prefab = prefab, X = x, Z = z, Yaw = (float)Norm(yaw), Part = part,
            };
            it.Y = Fit(prefab, x, z, yaw, sink);
            L.Add(it);
            return it;
        }

        // A prefab at an offset (dx along the site's east, dz north) and yaw
        // relative to the site.
        static PlanItem Rel(List<PlanItem> L, IsleSite s, string prefab, double dx, double dz,
                            double yaw, string part)
        {
            return s == null ? null : Put(L, prefab, s.X + dx, s.Z + dz, yaw, part);
        }

        // Marks a placed fire as always lit.
        static PlanItem Lit(PlanItem it) { if (it != null) it.AlwaysLit = true; return it; }

        static PlanItem Named(PlanItem it, string id)
        {
            if (it != null) it.Id = id;
            return it;
        }

        static void Build(List<PlanItem> L)
        {
            string brazier = Pick("piece_brazierfloor01", "piece_brazierfloor02", "fire_pit");
            string torch = Pick("MountainKit_brazier_blue", "MountainKit_brazier_purple",
                "piece_brazierfloor02", "piece_brazierfloor01");

            // Landing plaza: the isle portal flanked by two torches.
            var plaza = IsleLayout.Get("plaza");
            Rel(L, plaza, PortalIsle, 0, 0, 0, "plaza");
            Lit(Rel(L, plaza, torch, -5.5, 2, 0, "plaza"));
            Lit(Rel(L, plaza, torch, 5.5, 2, 0, "plaza"));

            // One lore stone at the landing.
            Named(Rel(L, plaza, LoreStone, -7, 9, 150, "plaza"), "landing");

            // Camp: the stations and a hearth.
            var camp = IsleLayout.Get("camp");
            Lit(Rel(L, camp, Pick("fire_pit_iron", "fire_pit"), 0, 0, 0, "camp"));
            Rel(L, camp, Pick("piece_workbench"), 6, 3, 240, "camp");
            Rel(L, camp, Pick("forge"), 7, -3, 260, "camp");
            Rel(L, camp, Pick("blackforge"), 2, -7, 330, "camp");
            Rel(L, camp, Pick("piece_cookingstation"), -1, 3.4, 160, "camp");

            // Beacons: three ways forward.
            foreach (string end in new[] { "east", "west", "mist" })
                Named(Rel(L, IsleLayout.Get("beacon_" + end), Beacon, 0, 0, 0, "beacon"), end);

            // Gates and the lore stone beside each.
            foreach (string which in new[] { "ember", "frost" })
            {
                var gs = IsleLayout.Get(which + "_gate");
                // A missing gate site drops both the gate and its lore stone.
                if (gs == null) continue;
                AddGate(L, which, gs);
                // Together these give the local offset (6, -7) under the gate's yaw, as ToIsle
                // would: 6 m along the gate's +x and 7 m behind it. At Rot 0 the stone lands at
                // site + (6, -7).
                double a = (gs.Rot + 180.0) * Math.PI / 180, b = gs.Rot * Math.PI / 180;
                Named(Rel(L, gs, LoreStone, Math.Sin(a) * 7 + Math.Cos(b) * 6, Math.Cos(a) * 7 - Math.Sin(b) * 6,
                    gs.Rot, "gate_" + which), "gate_" + which);
            }

            // One lore stone per realm.
            Named(Rel(L, IsleLayout.Get("mine"), LoreStone, 22, -18, 0, "lore"), "mist");
            Named(Rel(L, IsleLayout.Get("fortress"), LoreStone, -36, -10, 270, "lore"), "ash");
            Named(Rel(L, IsleLayout.Get("frosthall"), LoreStone, 10, -34, 180, "lore"), "frost");

            // Summit: altar, lore stone, a way home, and the brazier circle.
            var su = IsleLayout.Get("altar");
            Rel(L, su, Altar, 0, 14, 180, "summit");
            Named(Rel(L, su, LoreStone, 0, 44, 0, "summit"), "summit");
            Rel(L, su, PortalIsle, 32, -22, 304, "summit");
            for (int i = 0; i < 8; i++)
            {
                // Eight braziers 45 degrees apart on a 40 m radius, starting 0.2 rad (about 11.5
                // degrees) off north. Each one's yaw equals its own bearing from the site.
                double a = i * Math.PI * 2 / 8 + 0.2;
                Lit(Rel(L, su, brazier, Math.Sin(a) * 40, Math.Cos(a) * 40, a * 180 / Math.PI, "summit"));
            }

            // Hoards behind the encounters.
            foreach (var h in IsleLayout.Hoards)
            {
                var it = Put(L, Pick(h.Chests), h.X, h.Z, h.Yaw, "hoard");
                // Migrate matches hoard slots by this id rather than by prefab.
                if (it != null) { it.Hoard = h.Id; it.Loot = "hoard"; }
            }

            AddWards(L);
        }

        // ----- gates: an arch into a made lane between two run-outs -----
        static void AddGate(List<PlanItem> L, string which, IsleSite s)
        {
            string isleId = "gate_" + which;
            var arch = ShapeOf(Gate);
            // Needs both shape data for the arch and the prefab being available.
            if (arch == null || !Has(Gate)) return;
            double y = s.Rot;
            double ar = y * Math.PI / 180;
            // The gate's local +x in world terms, the same direction ToIsle gives for (1, 0).
            double cx = Math.Cos(ar), cz = -Math.Sin(ar);   // east / north in yaw-y convention
            // All gate pieces use this single centre height, not Fit().
            double under = Ground(s.X, s.Z);
            double archMinX = arch.Solid.MinX; double aw = arch.Solid.MaxX - archMinX;

            // posts at the lane mouths
            for (int sg = 1; sg >= -1; sg -= 2)
            {
                // Each half is shifted by -MinX so its solid edge lands on the site centre. The
                // second half is turned 180 degrees, so the two mirror about that centre.
                double ox = sg > 0 ? -archMinX : archMinX;
                L.Add(new PlanItem { Prefab = Gate, X = s.X + cx * ox, Z = s.Z + cz * ox,
                                     Y = under - 0.02, Yaw = (float)Norm(sg > 0 ? y : y + 180),
                                     Id = which, Part = isleId });
            }

            // lane boundary walls + lintels
            string wall = Pick(WallPieces);
            var ws = ShapeOf(wall);
            if (ws == null) return;
            // Courses sit on a grid of wall heights anchored 0.5 m below the site ground. Walls
            // rise to 7.5 m above that ground.
            double ww = ws.Solid.Width, wh = ws.Solid.Height, cy0 = under - 0.5, topH = under + GateWallTop;
            var footprint = new PieceShapes.Box(
                (float)(-ww / 2), 0f, ws.Solid.MinZ, (float)(ww / 2), 0f, ws.Solid.MaxZ);
            for (int side = -1; side <= 1; side += 2)
            for (int seg = 0; seg < 12; seg++)
            {
                // Segment centres run outward from the arch edge on both sides. With aw = 6 and ww
                // = 4, they fall at 8, 12, 16 and so on, up to 52.
                double u = (aw + ww / 2 + seg * ww) * side;
                double qx = s.X + cx * u, qz = s.Z + cz * u;
                double lo, hi;
                GroundUnder(footprint, qx, qz, y, 0.1, out lo, out hi);
                // A side stops at the first segment whose ground rises above the wall top. Later
                // segments on that side are not tried.
                if (lo >= topH + 0.5) break;            // ground above the wall top
                // Step down whole courses so the wall starts below the lowest ground while staying
                // on the cy0 grid.
                double top = cy0;
                while (top > lo - 0.3) top -= wh;
                while (top < topH - 0.01)
                {
                    // Skips courses buried entirely more than 0.3 m below the lowest ground.
                    if (top + wh >= lo - 0.3)
                        L.Add(new PlanItem { Prefab = wall, X = qx, Z = qz,
                                             Y = top - ws.Solid.MinY, Yaw = (float)Norm(y), Part = isleId });
                    top += wh;
                }
            }
            string lintel = Pick(LintelPieces);
            var ls = ShapeOf(lintel);
            if (ls == null) return;
            // The lintel base is the first course-grid level above the arch top, with a 3 cm gap.
            double topy = cy0;
            while (topy < under + arch.Solid.MaxY + 0.03) topy += wh;     // clear the arch top
            // Lintels cover both arch halves, 2 * aw wide, and there is always at least one. With
            // aw = 6 and a 2 m lintel, that gives 6.
            int n = (int)Math.Max(1, Math.Round(2 * aw / ls.Solid.Width));
            for (double v = topy; v < topH - 0.01; v += ls.Solid.Height)
                for (int i = 0; i < n; i++)
                {
                    double u = (i - (n - 1) / 2.0) * ls.Solid.Width;
                    L.Add(new PlanItem { Prefab = lintel, X = s.X + cx * u, Z = s.Z + cz * u,
                                         Y = v - ls.Solid.MinY, Yaw = (float)Norm(y), Part = isleId });
                }
        }

        // ----- wards along the ridges -----
        public const double WardSpacing = 10;
        public const double WardShift = 2;
        public static readonly string[] WardPieces =
            { "MountainKit_brazier_blue", "MountainKit_brazier_purple", "piece_brazierfloor02" };
        public static bool PlaceWards = true;

        // A point where a ridge crosses between its two regions.
        public sealed class CrestPoint { public double X, Z, R; }

        // Crossings between a ridge's two regions, walked outward 1 m at a
        // time; each unbroken stretch becomes one run.
        public static List<List<CrestPoint>> TraceRidge(int ridge)
        {
            double deg; IsleRegion a, b; bool gate;
            IsleTerrain.RidgeInfo(ridge, out deg, out a, out b, out gate);
            var runs = new List<List<CrestPoint>>();
            List<CrestPoint> cur = null;
            // Samples 30 degrees either side of the ridge bearing at each radius, using the
            // convention x = sin, z = cos.
            for (double r = 92; r < 720; r += 1.0)
            {
                double lo = deg - 30, hi = deg + 30;
                var sLo = IsleTerrain.Sample(r * Math.Sin(lo * Math.PI / 180), r * Math.Cos(lo * Math.PI / 180), false);
                var sHi = IsleTerrain.Sample(r * Math.Sin(hi * Math.PI / 180), r * Math.Cos(hi * Math.PI / 180), false);
                bool cross = (sLo.Region == a && sHi.Region == b) || (sLo.Region == b && sHi.Region == a);
                CrestPoint p = null;
                if (cross)
                {
                    // Bisection narrows the 60 degree window to about 0.0002 degrees.
                    for (int k = 0; k < 18; k++)
                    {
                        double m = (lo + hi) / 2;
                        if (IsleTerrain.Sample(r * Math.Sin(m * Math.PI / 180), r * Math.Cos(m * Math.PI / 180), false).Region == sLo.Region) lo = m; else hi = m;
                    }
                    double mid = (lo + hi) / 2 * Math.PI / 180;
                    p = new CrestPoint { X = r * Math.Sin(mid), Z = r * Math.Cos(mid), R = r };
                    if (IsleTerrain.Sample(p.X, p.Z, false).Height < 33f) p = null;     // too low
                }
                // Any radius without a valid crossing ends the current run. The next valid one
                // starts a new run.
                if (p == null) { cur = null; continue; }
                if (cur == null) { cur = new List<CrestPoint>(); runs.Add(cur); }
                cur.Add(p);
            }
            return runs;
        }

        // Points every WardSpacing metres along each run, each moved to the
        // flattest footprint nearby. Ridges with a gate skip the stretch near the
        // gate ring.
        public static List<double[]> ComputeWardSpots()
        {
            var all = new List<double[]>();
            for (int rk = 0; rk < IsleTerrain.RidgeCount; rk++)
            {
                double deg; IsleRegion a, b; bool gate;
                IsleTerrain.RidgeInfo(rk, out deg, out a, out b, out gate);
                foreach (var run in TraceRidge(rk))
                {
                    // Cumulative path length along the run, with seg[0] = 0. A one-point run
                    // yields no spots.
                    var seg = new double[run.Count];
                    for (int k = 1; k < run.Count; k++)
                        seg[k] = seg[k - 1] + Math.Sqrt(Sq(run[k].X - run[k - 1].X) + Sq(run[k].Z - run[k - 1].Z));
                    // The first ward sits 5 m in, then one every WardSpacing.
                    for (double d = 5; d < seg[run.Count - 1]; d += WardSpacing)
                    {
                        int k = 1; while (k < run.Count - 1 && seg[k] < d) k++;
                        // The Max guards against two coincident points dividing by zero.
                        double u = (d - seg[k - 1]) / Math.Max(1e-6, seg[k] - seg[k - 1]);
                        double ax = run[k - 1].X + (run[k].X - run[k - 1].X) * u;
                        double az = run[k - 1].Z + (run[k].Z - run[k - 1].Z) * u;
                        if (gate && Math.Abs(Math.Sqrt(ax * ax + az * az) - IsleTerrain.GateRadius) < GateKeepClear) continue;
                        // flattest footprint within 2 m
                        double best = 1e9, bx = ax, bz = az;
                        // Tries 9x9 shifts at 0.5 m steps. Each is scored by the height range over
                        // a 2x2 m square, plus 0.05 per metre of shift, so ties favour staying
                        // put.
                        for (double sh = -2; sh <= 2; sh += 0.5) for (double sv = -2; sv <= 2; sv += 0.5)
                        {
                            double mn = 1e9, mx = -1e9;
                            for (double cx = -1; cx <= 1; cx += 0.5) for (double cz = -1; cz <= 1; cz += 0.5)
                            { double h = IsleTerrain.Sample(ax + sh + cx, az + sv + cz, false).Height; mn = Math.Min(mn, h); mx = Math.Max(mx, h); }
                            double score = mx - mn + 0.05 * Math.Sqrt(sh * sh + sv * sv);
                            if (score < best) { best = score; bx = ax + sh; bz = az + sv; }
                        }
                        // Stores the ridge index as a double alongside the position rounded to 0.1
                        // m.
                        all.Add(new[] { rk, Math.Round(bx, 1), Math.Round(bz, 1) });
                    }
                }
            }
            return all;
        }

        static void AddWards(List<PlanItem> L)
        {
            if (!PlaceWards) return;
            // If no ward piece is available, p is null and ShapeOf(null) returns null.
            string p = Pick(WardPieces); if (ShapeOf(p) == null) return;
            // Each ward's yaw is its bearing from the isle origin.
            foreach (var sp in IsleLayout.WardSpots)
                Lit(Put(L, p, sp.X, sp.Z, Math.Atan2(sp.X, sp.Z) * 180 / Math.PI, "ward_" + sp.Ridge));
        }
        static double Sq(double v) { return v * v; }

        // ----- migration: keep-or-move rules. Three rules:
        //   1. Keep what is still right: every plan slot with a matching body of
        //      ours (same prefab, within 3 m, within 30 m of the plan's height,
        //      or the same hoard id within 20 m) stays.
        //   2. Build the missing: plan slots with nothing to keep get a fresh
        //      spawn where the ground allows it.
        //   3. Remove only old gate pieces of ours around the gate sites.
        //      Kept pieces and player-built pieces are never on that list.
        public sealed class Existing
        {
            public string Hoard = "";     // stamped hoard id, or ""
            public object Ref;
            public string Prefab;
            public double X;
            public double Y;
            public double Z;
            public float Yaw;
            public bool PlayerBuilt;
            public bool Ours;             // Raven Isle build marker
        }

        public sealed class Update
        {
            public readonly List<KeyValuePair<PlanItem, Existing>> Keep =
                new List<KeyValuePair<PlanItem, Existing>>();
            public readonly List<PlanItem> Add = new List<PlanItem>();      // fresh spawns
            public readonly List<Existing> Remove = new List<Existing>();   // old debris
        }


        // Prefabs older builds used at the gates; ours near a gate site that
        // nothing kept are removed.
        public static readonly string[] OldGatePieces = { Gate, "stone_wall_4x2", "stone_wall_2x1", "woodwall" };


        public static Update Migrate(List<PlanItem> plan, List<Existing> existing,
                                     Func<double, double, bool> free)
        {
            var u = new Update();
            var taken = new HashSet<Existing>();

            // Keep-or-add, nearest usable match inside 3 m, height-checked.
            foreach (var it in plan)
            {
                bool onUntouchedGround = free(it.X, it.Z);
                // Occupied ground is skipped unless the slot is a hoard. A hoard slot there can
                // still be kept, but it is never freshly added.
                if (!onUntouchedGround && !(it.Hoard.Length > 0)) continue;
                Existing bestEx = null;
                // Only matches strictly nearer than 3 m qualify.
                double best = 3.0;
                foreach (var x in existing)
                {
                    // Each existing body matches at most one slot. Player-built bodies and bodies
                    // that are not ours never match.
                    if (x.PlayerBuilt || !x.Ours || taken.Contains(x)) continue;
                    // Hoard slots take the first same-id body within 20 m, not the nearest,
                    // ignoring prefab and height.
                    double d = Math.Sqrt(Sq(x.X - it.X) + Sq(x.Z - it.Z));
                    // Encounter pieces stamp a hoard id: match on that within 20 m.
                    if (it.Hoard.Length > 0) { if (x.Hoard == it.Hoard && d < 20) { bestEx = x; break; } continue; }
                    if (x.Prefab != it.Prefab || d >= best || Math.Abs(x.Y - it.Y) > 30) continue;
                    bestEx = x; best = d;
                }
                // Taken bodies are also excluded from the removal pass below.
                if (bestEx != null) { taken.Add(bestEx); u.Keep.Add(new KeyValuePair<PlanItem, Existing>(it, bestEx)); continue; }
                if (onUntouchedGround) u.Add.Add(it);         // nothing to keep there: fresh spawn
            }

            // Remove old gate pieces of ours around each gate site that nothing kept.
            foreach (var which in new[] { "ember", "frost" })
            {
                var gs = IsleLayout.Get(which + "_gate");
                if (gs == null) continue;
                foreach (var x in existing)
                {
                    // Bodies already taken are skipped, so one that lies within range of both
                    // gates is removed only once.
                    if (x.PlayerBuilt || !x.Ours || taken.Contains(x)) continue;
                    if (Array.IndexOf(OldGatePieces, x.Prefab) < 0) continue;
                    if (Math.Sqrt(Sq(x.X - gs.X) + Sq(x.Z - gs.Z)) > 26) continue;
                    taken.Add(x); u.Remove.Add(x);
                }
            }

            return u;
        }
    }
}
