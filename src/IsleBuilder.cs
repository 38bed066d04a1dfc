/*
 * Turns the isle's plan into game objects and world positions. RegisterPrefabs clones a game
 * prefab for each plan piece and swaps in the isle's own components. CheckShapes compares prefab
 * sizes with PieceShapes. EnsureLayout registers the isle's locations once per world. EnsureBuild
 * matches the planned pieces against the ZDOs already in the realm, then creates and removes ZDOs.
 * The point methods read plan items and layout sites and convert them to world coordinates. Two
 * statics are shared: s_portalPiece, set by RegisterPrefabs and read by UpdatePieceEnabled, and
 * s_built, which blocks EnsureBuild from running again until ResetSession clears it.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RavenIsle
{
    // Puts the isle's plan into the world, and tells where its places stand in world coordinates.
    public static class IsleBuilder
    {
        // The mark on every ZDO the isle built itself.
        public const string Mark = "sylero_ri_build";
        /// <summary>
        /// A bool on the ZDO, written by Make for AlwaysLit items and read by the Fireplace Awake
        /// patch to give that fire infinite fuel.
        /// </summary>
        public const string LitKey = "sylero_ri_lit";

        /// <summary>
        /// Stays null until RegisterPrefabs has made the home portal, so UpdatePieceEnabled does
        /// nothing before then.
        /// </summary>
        static Piece s_portalPiece;
        /// <summary>
        /// Set only once every prerequisite has passed, so an early call that finds no ZDOMan can
        /// try again later.
        /// </summary>
        static bool s_built;

        // The isle's prefabs, each cloned from a game base (the first one the game has), with the isle's
        // component in place of the base's own where they differ.
        public static void RegisterPrefabs()
        {
            foreach (KeyValuePair<string, string> kv in IslePlan.Bases)
            {
                // The gate, altar and lore stone each have a list of candidate bases from the
                // plugin. Every other key has its mapped value as its only base.
                string[] bases = kv.Key == IslePlan.Gate ? RavenIslePlugin.GateBases
                    : kv.Key == IslePlan.Altar ? RavenIslePlugin.AltarBases
                    : kv.Key == IslePlan.LoreStone ? RavenIslePlugin.LoreBases
                    : new[] { kv.Value };
                string from = null;
                // The list's order is its preference: the first base the game knows is the one
                // used.
                foreach (string b in bases)
                    if (PrefabManager.Instance.GetPrefab(b) != null) { from = b; break; }
                if (from == null)
                {
                    RavenIslePlugin.Log.LogWarning("No base in the game for " + kv.Key + " (" + string.Join(", ", bases) + ")");
                    // With no base, no prefab is cloned under this key and none of its components
                    // or piece settings are applied.
                    continue;
                }
                GameObject go = PrefabManager.Instance.CreateClonedPrefab(kv.Key, from);
                if (kv.Key == IslePlan.PortalHome || kv.Key == IslePlan.PortalIsle)
                {
                    // Both portals get IslePortal, and m_toIsland is true only for the home
                    // portal.
                    IslePortal portal = go.AddComponent<IslePortal>();
                    portal.m_toIsland = kv.Key == IslePlan.PortalHome;
                    TeleportWorld tw = go.GetComponent<TeleportWorld>();
                    if (tw != null)
                    {
                        portal.m_model = tw.m_model;
                        portal.m_connected = tw.m_connected;
                        portal.m_targetFound = tw.m_target_found;
                        portal.m_proximityRoot = tw.m_proximityRoot;
                    }
                    // Stripping comes after copying, because DestroyImmediate removes
                    // TeleportWorld at once and its references could no longer be read.
                    Strip<TeleportWorld>(go);
                }
                else if (kv.Key == IslePlan.Beacon)
                {
                    go.AddComponent<IsleBeacon>();
                    Fireplace fire = go.GetComponent<Fireplace>();
                    // The beacon's fire starts with no fuel.
                    if (fire != null) fire.m_startFuel = 0f;
                }
                else if (kv.Key == IslePlan.Gate) go.AddComponent<IsleGate>();
                else if (kv.Key == IslePlan.Altar) go.AddComponent<IsleAltar>();
                else if (kv.Key == IslePlan.LoreStone) go.AddComponent<IsleLore>();
                // Only the home portal becomes a hammer piece. The isle portal is placed only by
                // EnsureBuild.
                if (kv.Key == IslePlan.PortalHome)
                {
                    var config = new PieceConfig
                    {
                        Name = "Raven portal",
                        Description = "A portal the ravens answer: it takes you to Raven Isle, beyond the edge of the world.",
                        PieceTable = PieceTables.Hammer,
                        Category = PieceCategories.Misc,
                        CraftingStation = CraftingStations.Workbench,
                        Requirements = RavenIslePlugin.ParseRecipe(RavenIslePlugin.PortalRecipe.Value),
                    };
                    PieceManager.Instance.AddPiece(new CustomPiece(go, false, config));
                    s_portalPiece = go.GetComponent<Piece>();
                    // Applies the IslandOn setting as soon as the piece exists.
                    UpdatePieceEnabled();
                }
                RavenIslePlugin.Log.LogInfo("Prefab " + kv.Key + " made from " + from);
            }
        }

        // Logs the shapes the game has no prefab for, or whose size differs from the game's.
        public static void CheckShapes()
        {
            int missing = 0, differ = 0;
            foreach (string name in PieceShapes.Names)
            {
                GameObject go = PrefabManager.Instance.GetPrefab(name);
                if (go == null) { missing++; RavenIslePlugin.Log.LogWarning("Shape check: no prefab " + name + " in the game"); continue; }
                bool any = false;
                Bounds b = new Bounds();
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are skipped so that effect bounds do not enlarge the
                    // measured size.
                    if (r is ParticleSystemRenderer) continue;
                    // The first renderer's bounds start the box. Encapsulating into a default
                    // Bounds would stretch the box to include the origin.
                    if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
                }
                // A prefab with no renderer is counted neither as missing nor as different.
                if (!any) continue;
                PieceShapes.Box v = PieceShapes.Get(name).Visible;
                Vector3 size = b.size;
                // Each axis allows 0.1 m: a width of 2.05 against a plan width of 2.00 passes, and
                // 2.15 is logged.
                if (Mathf.Abs(size.x - v.Width) > 0.1f || Mathf.Abs(size.y - v.Height) > 0.1f || Mathf.Abs(size.z - v.Depth) > 0.1f)
                {
                    differ++;
                    RavenIslePlugin.Log.LogWarning("Shape check: " + name + " is " + size.ToString("0.00") + " in the game, the plan has "
                        + v.Width.ToString("0.00") + " x " + v.Height.ToString("0.00") + " x " + v.Depth.ToString("0.00"));
                }
            }
            RavenIslePlugin.Log.LogInfo("Shape check: " + missing + " missing, " + differ + " of another size");
        }

        // The Raven portal is in the build menu only while the island is on.
        public static void UpdatePieceEnabled()
        {
            if (s_portalPiece != null) s_portalPiece.m_enabled = RavenIslePlugin.IslandOn.Value;
        }

        // The isle's dungeons and ruins go to the game's locations, once per world.
        public static void EnsureLayout()
        {
            // The stored "layout" value marks the world as done, even when it is "0" because no
            // location was found.
            if (!Realm.Enabled || ZoneSystem.instance == null || IsleState.Value("layout") != null) return;
            int n = 0;
            foreach (IsleSite site in IsleLayout.Sites)
            {
                if (site.Kind != SiteKind.Location || string.IsNullOrEmpty(site.Prefab)) continue;
                ZoneSystem.ZoneLocation loc = ZoneSystem.instance.GetLocation(site.Prefab);
                if (loc == null) { RavenIslePlugin.Log.LogWarning("Layout: the game has no location " + site.Prefab); continue; }
                // The site's local X and Z, at its target height, become the world position the
                // location is registered at.
                ZoneSystem.instance.RegisterLocation(loc, Realm.ToWorld(site.X, site.Z, (float)site.TargetY), false);
                n++;
            }
            IsleState.SetValue("layout", n.ToString());
            RavenIslePlugin.Log.LogInfo("Layout: " + n + " of the isle's places registered with the game");
        }

        // Builds the plan into the world, keeping what already stands right.
        public static void EnsureBuild()
        {
            if (s_built || !Realm.Enabled || ZDOMan.instance == null || ZNetScene.instance == null) return;
            s_built = true;
            // The plan depends on PlaceWards. When the setting has changed, IslePlan.Reset runs
            // before Items is read.
            if (IslePlan.PlaceWards != RavenIslePlugin.WardFires.Value)
            {
                IslePlan.PlaceWards = RavenIslePlugin.WardFires.Value;
                IslePlan.Reset();
            }
            List<PlanItem> plan = IslePlan.Items();
            // Old gate piece names are searched too, so that Migrate can see them and list them in
            // Remove.
            var names = new HashSet<string>(IslePlan.OldGatePieces);
            foreach (PlanItem it in plan) names.Add(it.Prefab);
            var existing = new List<IslePlan.Existing>();
            var found = new List<ZDO>();
            foreach (string name in names)
            {
                int index = 0;
                found.Clear();
                // The iterative call returns false until it has walked every ZDO, carrying its
                // place in index.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, found, ref index)) { }
                foreach (ZDO zdo in found)
                {
                    Vector3 p = zdo.GetPosition();
                    // Only ZDOs inside the realm count, with positions converted to the isle's
                    // local coordinates.
                    if (!Realm.In(p)) continue;
                    Realm.ToLocal(p, out double lx, out double lz);
                    existing.Add(new IslePlan.Existing
                    {
                        Ref = zdo, Prefab = name, X = lx, Y = p.y, Z = lz, Yaw = zdo.GetRotation().eulerAngles.y,
                        Hoard = zdo.GetString("sylero_ri_hoard", ""), PlayerBuilt = zdo.GetLong(ZDOVars.s_creator, 0L) != 0L,
                        Ours = zdo.GetString(Mark, "").Length > 0,
                    });
                }
            }
            // Blockers include every player-created ZDO in the realm, whatever its prefab, and not
            // only the planned names.
            var blockers = new List<Vector3>();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L && Realm.In(zdo.GetPosition())) blockers.Add(zdo.GetPosition());
            // Migrate splits the work into Keep, Add and Remove, and calls Free to test whether a
            // slot is clear.
            IslePlan.Update u = IslePlan.Migrate(plan, existing, (x, z) => Free(blockers, x, z));
            foreach (PlanItem it in u.Add) Make(it);
            // Removed pieces are deleted as ZDOs.
            foreach (IslePlan.Existing x in u.Remove) ZDOMan.instance.DestroyZDO((ZDO)x.Ref);
            RavenIslePlugin.Log.LogInfo("Isle build " + IslePlan.BuildVersion + ": " + plan.Count + " planned, " + u.Keep.Count + " kept, "
                + u.Add.Count + " made, " + u.Remove.Count + " old gate pieces removed");
        }

        // No player-built piece within 2 m of the slot.
        static bool Free(List<Vector3> blockers, double x, double z)
        {
            // Height is set to zero because the test uses horizontal distance only: a blocker 1.5
            // m away makes the slot taken, and one 2.5 m away does not.
            Vector3 at = Realm.ToWorld(x, z, 0f);
            foreach (Vector3 b in blockers)
                if (Realm.Distance2D(b, at) < 2f) return false;
            return true;
        }

        static void Make(PlanItem it)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(it.Prefab);
            if (prefab == null) { RavenIslePlugin.Log.LogWarning("Isle build: no prefab " + it.Prefab); return; }
            // The object is created only as a ZDO, at the plan's position and with the prefab's
            // stable hash.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Realm.ToWorld(it.X, it.Z, (float)it.Y), it.Prefab.GetStableHashCode());
            // Persistent, so the piece is saved with the world.
            zdo.Persistent = true;
            zdo.SetPrefab(it.Prefab.GetStableHashCode());
            zdo.SetRotation(Quaternion.Euler(it.Pitch, it.Yaw, it.Roll));
            // The build version stored under Mark is what makes a later EnsureBuild count this
            // piece as Ours.
            zdo.Set(Mark, IslePlan.BuildVersion);
            zdo.Set("sylero_ri_id", it.Id);
            zdo.Set("sylero_ri_loot", it.Loot);
            // The hoard value is read back into Existing.Hoard on the next build.
            zdo.Set("sylero_ri_hoard", it.Hoard);
            zdo.Set("sylero_ri_prot", it.Protect);
            if (it.AlwaysLit) zdo.Set(LitKey, true);
        }

        // The isle's always-lit fires burn without fuel.
        [HarmonyPatch(typeof(Fireplace), "Awake"), HarmonyPostfix]
        static void AlwaysLit(Fireplace __instance)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Fireplaces without a network view or ZDO are left as they are.
            if (nview != null && nview.GetZDO() != null && nview.GetZDO().GetBool(LitKey, false)) __instance.m_infiniteFuel = true;
        }

        // The next build looks again.
        public static void ResetSession()
        {
            s_built = false;
        }

        // ---- Points, from the plan's own items ----

        static PlanItem Item(string prefab, string part)
        {
            // Scans the whole plan on each call and returns the first match, or null.
            foreach (PlanItem it in IslePlan.Items())
                if (it.Prefab == prefab && it.Part == part) return it;
            return null;
        }

        static Vector3 At(PlanItem it) { return Realm.ToWorld(it.X, it.Z, (float)it.Y); }

        static Vector3 Ground(double x, double z) { return Realm.ToWorld(x, z, (float)IslePlan.Ground(x, z)); }

        // 2.5 m in front of a portal, half a metre up, as a home point is taken at a portal.
        static Vector3 InFront(PlanItem it)
        {
            // With a yaw of 90, forward turns to +x, so the point is 2.5 m along world x and 0.5 m
            // up from the portal.
            return At(it) + Quaternion.Euler(0f, it.Yaw, 0f) * Vector3.forward * 2.5f + Vector3.up * 0.5f;
        }

        public static Vector3 LandingStonePoint() { return At(Item(IslePlan.PortalIsle, "plaza")); }

        public static Vector3 SummitStonePoint() { return At(Item(IslePlan.PortalIsle, "summit")); }

        public static Vector3 ArrivalPoint() { return InFront(Item(IslePlan.PortalIsle, "plaza")); }

        public static Vector3 SummitArrival(out Vector3 look)
        {
            Vector3 at = InFront(Item(IslePlan.PortalIsle, "summit"));
            // The look vector runs from the arrival point to the altar and is not normalised.
            look = AltarPoint() - at;
            return at;
        }

        public static Vector3 AltarPoint() { return At(Item(IslePlan.Altar, "summit")); }

        // Munin's perch: beside the camp's hearth, on the arrival's side, on the ground.
        public static Vector3 KeeperPoint()
        {
            IsleSite camp = IsleLayout.Get("camp");
            IsleSite plaza = IsleLayout.Get("plaza");
            // Example: camp at (0,0) and plaza at (30,40) give d = 50, so the perch is at (1.5,
            // 2.0), 2.5 m toward the plaza, at ground height.
            double dx = plaza.X - camp.X, dz = plaza.Z - camp.Z, d = System.Math.Sqrt(dx * dx + dz * dz);
            return Ground(camp.X + dx / d * 2.5, camp.Z + dz / d * 2.5);
        }

        // The middle of the summit's arena.
        public static Vector3 WardenSpawnPoint()
        {
            IsleSite s = IsleLayout.Get("altar");
            return Ground(s.X, s.Z);
        }

        public static string BeaconLabel(string id)
        {
            // With no such site, the bare id is the label.
            IsleSite s = IsleLayout.Get("beacon_" + id);
            return s != null ? s.Name : id;
        }

        // Removes every T from the object and its children.
        public static void Strip<T>(GameObject go) where T : Component
        {
            // Includes inactive children. DestroyImmediate removes each component at once, so
            // later code on this prefab no longer finds it.
            foreach (T c in go.GetComponentsInChildren<T>(true)) Object.DestroyImmediate(c);
        }
    }
}
