using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RavenIsle
{
    // The isle's own map: its picture, its fog and its places. On the isle the minimap (big and
    // small) shows these instead of the world's; off the isle the world's come back.
    public static class IsleMap
    {
        // The fog's pixels a side over the realm's square, as IsleShare counts them, and the
        // picture's, coarser: sampling the isle's terrain is slow (512 x 512 takes seconds).
        public const int Size = 1024;
        public const int PictureSize = 512;

        // A place is found within this many metres of its flat ground.
        const float Reach = 15f;

        // Map mods that swap the minimap's pictures and so would fight the isle's.
        static readonly string[] MapMods = { "org.bepinex.plugins.valheim_plus", "shudnal.NomapPrinter" };

        // The explored pixels; null until this character's map is ready.
        public static BitArray Explored;

        /// <summary>
        /// Player id the loaded map belongs to; a different id on the next tick reloads everything
        /// for that character.
        /// </summary>
        static long s_for;
        static Texture2D s_fog, s_picture, s_sea;
        static Minimap s_shownOn;
        static Texture s_shownPicture;
        static readonly List<Minimap.PinData> s_pins = new List<Minimap.PinData>();
        static float s_exploreTimer, s_saveTimer, s_checkTimer;
        static bool s_dirty;

        // The isle's terrain never changes, so it is sampled once (in the background if asked).
        static Task<IsleSample[]> s_draw;
        static IsleSample[] s_sampled;

        /// <summary>
        /// Puts the world's pictures back before the textures are destroyed, so the minimap never
        /// keeps a destroyed texture.
        /// </summary>
        public static void ResetSession()
        {
            Hide();
            Explored = null;
            if (s_fog != null) UnityEngine.Object.Destroy(s_fog);
            if (s_picture != null) UnityEngine.Object.Destroy(s_picture);
            if (s_sea != null) UnityEngine.Object.Destroy(s_sea);
            s_fog = s_picture = s_sea = null;
            s_shownOn = null;
            s_dirty = false;
            s_pins.Clear();
        }

        public static void Tick(Player p, float dt)
        {
            Minimap mm = Minimap.instance;
            if (!Realm.Enabled || !RavenIslePlugin.IslandMap.Value || mm == null)
            {
                Hide();
                return;
            }
            // Loads on the first tick, and again whenever another character takes over, since the
            // explored pixels and pins are kept per character.
            if (Explored == null || p.GetPlayerID() != s_for)
                Load(p, mm);
            // Starts the background sampling at most once: s_draw is cleared only after Picture
            // takes its result, and s_sampled then stays set.
            if (RavenIslePlugin.MapEarly.Value && s_sampled == null && s_draw == null)
                s_draw = Task.Run(() => SampleAll());

            Vector3 pos = p.transform.position;
            bool inside = p.InInterior();
            bool dungeon = inside && RavenIslePlugin.DungeonMap.Value && IsleDungeon(pos);
            if (IsleMapRules.WantIsleMap(RavenIslePlugin.IslandMap.Value, Realm.In(pos), inside, dungeon))
            {
                s_exploreTimer -= dt;
                if (s_exploreTimer <= 0f)
                {
                    // The game's own explore interval and radius, so the isle uncovers at the
                    // world map's pace.
                    s_exploreTimer = mm.m_exploreInterval;
                    Explore(pos, mm.m_exploreRadius);
                    Find(p, pos, mm);
                }
                Show(mm, dt);
            }
            else
                Hide();

            // Kept on the character when changed, at most once a second.
            s_saveTimer += dt;
            // s_saveTimer keeps counting while nothing changes, so the first change after a quiet
            // spell is saved on the next tick; later ones wait out the second.
            if (s_dirty && s_saveTimer >= 1f)
            {
                s_saveTimer = 0f;
                s_dirty = false;
                IsleState.Put(p, "map", Convert.ToBase64String(IsleShare.PackBits(Explored)));
            }
        }

        // Pixels another player explored: -1 while this map is not ready, else how many are new.
        public static int MergeFromOthers(BitArray bits, int[] idx)
        {
            // Bits that come in before Load are left to IsleShare, and Load takes them with
            // TakePending.
            if (Explored == null)
                return -1;
            var changed = new List<int>();
            // A whole bit array is merged when given; otherwise the list of indices is.
            int n = bits != null ? IsleShare.MergeInto(Explored, bits, changed)
                                 : IsleShare.MergeIndices(Explored, idx, changed);
            Uncover(changed);
            return n;
        }

        // Clears the fog over newly explored pixels; the map is saved with the next save.
        static void Uncover(List<int> changed)
        {
            // Index i is y * Size + x: with Size 1024, i = 1025 is pixel (1, 1).
            foreach (int i in changed)
                s_fog.SetPixel(i % Size, i / Size, Color.clear);
            // Apply uploads the whole texture, so it is skipped when nothing changed.
            if (changed.Count == 0)
                return;
            s_fog.Apply();
            s_dirty = true;
        }

        /// <summary>
        /// Only logs which of the listed mods are loaded; nothing is patched here.
        /// </summary>
        public static void PatchMapMods(Harmony harmony)
        {
            var found = new List<string>();
            foreach (string guid in MapMods)
                if (Chainloader.PluginInfos.ContainsKey(guid))
                    found.Add(guid);
            RavenIslePlugin.Log.LogInfo("Map mods that may swap the isle map's pictures: "
                + (found.Count == 0 ? "none" : string.Join(", ", found)));
        }

        // This character's explored pixels in this world, and what other players sent meanwhile:
        // from now on the map is ready.
        static void Load(Player p, Minimap mm)
        {
            s_for = p.GetPlayerID();
            Explored = null;
            string saved = IsleState.Get(p, "map");
            if (!string.IsNullOrEmpty(saved))
            {
                // The bits must number Size * Size. Any failure to decode is logged, and the map
                // then starts empty instead of stopping the load.
                try { Explored = IsleShare.UnpackBits(Convert.FromBase64String(saved), Size * Size); }
                catch (Exception e) { RavenIslePlugin.Log.LogWarning("Isle map: the saved map is unreadable (" + e.Message + "), starting afresh"); }
            }
            if (Explored == null)
                Explored = new BitArray(Size * Size);
            // Pixels other players sent before this map was ready; the map is marked dirty so they
            // get saved.
            int took = IsleShare.TakePending(Explored);
            s_dirty = took > 0;

            var px = new Color[Size * Size];
            for (int i = 0; i < px.Length; i++)
                px[i] = Explored[i] ? Color.clear : Color.white;
            if (s_fog != null) UnityEngine.Object.Destroy(s_fog);
            s_fog = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "RavenIsle_fog" };
            s_fog.SetPixels(px);
            s_fog.Apply();
            // Drops the old fog from the minimap, so the next Show puts the new one on.
            Hide();

            // The previous character's pins come off, and pins are rebuilt from this character's
            // "found" set.
            foreach (Minimap.PinData pin in s_pins)
                mm.RemovePin(pin);
            s_pins.Clear();
            foreach (IsleSite site in IsleLayout.Sites)
                if (IsleState.InSet(p, "found", site.Id))
                    Pin(mm, site);
            RavenIslePlugin.Log.LogInfo("Isle map ready for " + p.GetPlayerName() + ": " + IsleShare.Count(Explored)
                + " explored pixels" + (took > 0 ? ", " + took + " of them from other players meanwhile" : ""));
            // Tells IsleShare this map can now take merges directly.
            IsleShare.MapReady();
        }

        // Uncovers the pixels within the radius, as the game uncovers its own map.
        static void Explore(Vector3 pos, float radius)
        {
            // Metres per fog pixel: a realm radius of 1024 m gives 2 m per pixel.
            float step = 2f * IsleTerrain.RealmRadius / Size;
            // Fog pixel coordinates count from the realm square's west and south edges, so the
            // centre is at Size / 2.
            float fx = (pos.x - IsleTerrain.CenterX + IsleTerrain.RealmRadius) / step;
            float fz = (pos.z - IsleTerrain.CenterZ + IsleTerrain.RealmRadius) / step;
            // r pixels bound the circle. Clamping to the grid makes the loops empty when the
            // player is far outside the square.
            int r = Mathf.CeilToInt(radius / step), cx = Mathf.FloorToInt(fx), cy = Mathf.FloorToInt(fz);
            var changed = new List<int>();
            for (int y = Math.Max(0, cy - r); y <= Math.Min(Size - 1, cy + r); y++)
                for (int x = Math.Max(0, cx - r); x <= Math.Min(Size - 1, cx + r); x++)
                {
                    // Distance from the pixel's centre, so a pixel counts only when its middle is
                    // inside the radius.
                    float dx = (x + 0.5f - fx) * step, dz = (y + 0.5f - fz) * step;
                    int i = y * Size + x;
                    // Pixels already explored are skipped, so each one is passed to IsleShare and
                    // redrawn only once.
                    if (dx * dx + dz * dz > radius * radius || Explored[i])
                        continue;
                    Explored[i] = true;
                    IsleShare.Explored(i);
                    changed.Add(i);
                }
            Uncover(changed);
        }

        // The isle's places within reach go into this character's "found" and onto the map.
        static void Find(Player p, Vector3 pos, Minimap mm)
        {
            foreach (IsleSite site in IsleLayout.Sites)
            {
                // Horizontal distance only: a site counts within Reach metres beyond its flat
                // ground, at any height. Sites already found are skipped, so each is pinned and
                // logged once.
                if (Realm.Distance2D(pos, Realm.ToWorld(site.X, site.Z, 0f)) > site.Flat + Reach
                    || IsleState.InSet(p, "found", site.Id))
                    continue;
                IsleState.AddToSet(p, "found", site.Id);
                Pin(mm, site);
                RavenIslePlugin.Log.LogInfo("Isle map: found " + site.Name);
            }
        }

        static void Pin(Minimap mm, IsleSite site)
        {
            // Pins are kept in s_pins so Load can remove them when the character changes.
            s_pins.Add(mm.AddPin(Realm.ToWorld(site.X, site.Z, 0f), Minimap.PinType.Icon3, site.Name, false, false, 0L));
        }

        // A dungeon's rooms lie high above its place: the isle's dungeons are above the isle's places.
        static bool IsleDungeon(Vector3 pos)
        {
            foreach (IsleSite site in IsleLayout.Sites)
                if (site.Kind == SiteKind.Location && Realm.Distance2D(pos, Realm.ToWorld(site.X, site.Z, 0f)) < 100f)
                    return true;
            return false;
        }

        // Puts the isle's pictures on the minimap; with "Isle map ready on arrival" they are
        // checked once a second and put back if something swapped them.
        static void Show(Minimap mm, float dt)
        {
            Texture pic = Picture(mm);
            bool swapped = false;
            // The check timer runs only while the isle is already shown on this minimap and the
            // early option is on.
            if (s_shownOn == mm && RavenIslePlugin.MapEarly.Value && (s_checkTimer += dt) >= 1f)
            {
                s_checkTimer = 0f;
                foreach (RawImage img in Images(mm))
                    swapped |= img.material.GetTexture("_MainTex") != s_shownPicture || img.material.GetTexture("_FogTex") != s_fog;
                if (swapped)
                    RavenIslePlugin.Log.LogInfo("Isle map: something swapped the minimap's pictures; the isle's are put back");
            }
            if (s_shownOn == mm && s_shownPicture == pic && !swapped)
                return;
            if (s_shownOn != mm)
                RavenIslePlugin.Log.LogInfo("Isle map: the minimap shows the isle");
            // A black texture goes in place of the world's forest mask, so the world's forest
            // never shows over the isle.
            Put(mm, pic, Texture2D.blackTexture, s_fog);
            s_shownOn = mm;
            s_shownPicture = pic;
        }

        // The world's pictures back on the minimap.
        static void Hide()
        {
            // Reset on every hide, so coming back onto the isle explores on the first tick.
            s_exploreTimer = 0f;
            if (s_shownOn == null)
                return;
            // The minimap's own picture, forest mask and fog come back on both windows.
            Put(s_shownOn, s_shownOn.m_mapTexture, s_shownOn.m_forestMaskTexture, s_shownOn.m_fogTexture);
            s_shownOn = null;
            s_shownPicture = null;
            RavenIslePlugin.Log.LogInfo("Isle map: the minimap shows the world");
        }

        static void Put(Minimap mm, Texture map, Texture mask, Texture fog)
        {
            foreach (RawImage img in Images(mm))
            {
                img.material.SetTexture("_MainTex", map);
                img.material.SetTexture("_MaskTex", mask);
                img.material.SetTexture("_FogTex", fog);
            }
        }

        /// <summary>
        /// The small and the large window each have their own material, and both are kept in step.
        /// </summary>
        static RawImage[] Images(Minimap mm) => new[] { mm.m_mapImageSmall, mm.m_mapImageLarge };

        // While the isle's pictures are shown, a map point (0..1) lies over the realm's square, as
        // the picture and the fog are drawn: the windows, the player's marker and the pins follow.
        [HarmonyPatch(typeof(Minimap), "WorldToMapPoint"), HarmonyPrefix]
        static bool WorldToMapPoint(Minimap __instance, Vector3 p, ref float mx, ref float my)
        {
            // Runs the game's own mapping whenever this minimap isn't showing the isle.
            if (s_shownOn != __instance)
                return true;
            // The realm's west edge maps to 0, its centre to 0.5 and its east edge to 1; the same
            // holds for z.
            mx = (p.x - IsleTerrain.CenterX + IsleTerrain.RealmRadius) / (2f * IsleTerrain.RealmRadius);
            my = (p.z - IsleTerrain.CenterZ + IsleTerrain.RealmRadius) / (2f * IsleTerrain.RealmRadius);
            return false;
        }

        [HarmonyPatch(typeof(Minimap), "MapPointToWorld"), HarmonyPrefix]
        static bool MapPointToWorld(Minimap __instance, float mx, float my, ref Vector3 __result)
        {
            if (s_shownOn != __instance)
                return true;
            // This is the inverse of WorldToMapPoint; the height is always 0.
            __result = new Vector3(IsleTerrain.CenterX + (2f * mx - 1f) * IsleTerrain.RealmRadius, 0f,
                IsleTerrain.CenterZ + (2f * my - 1f) * IsleTerrain.RealmRadius);
            return false;
        }

        // A window shows as many metres of the isle as its zoom shows of the world: the realm's square
        // is smaller than the world's texture, so its share is widened around its centre.
        [HarmonyPatch(typeof(Minimap), "UpdateMap"), HarmonyPostfix]
        static void UpdateMap(Minimap __instance)
        {
            if (s_shownOn != __instance)
                return;
            // k is the world texture's width in metres over the realm's width: a 2048-pixel
            // texture at 12 m per pixel over a 2000 m realm gives k = 12.3.
            float k = __instance.m_textureSize * __instance.m_pixelSize / (2f * IsleTerrain.RealmRadius);
            foreach (RawImage img in Images(__instance))
            {
                Rect r = img.uvRect;
                // Widens by k around the same centre: (0.4, 0.4, 0.2, 0.2) with k = 2 becomes
                // (0.3, 0.3, 0.4, 0.4), still centred on 0.5.
                img.uvRect = new Rect(r.x - r.width * (k - 1f) / 2f, r.y - r.height * (k - 1f) / 2f, r.width * k, r.height * k);
            }
        }

        // The isle's picture. Drawn in the background, it is fogged sea until done (a failed one is
        // drawn here); else it is drawn here and now.
        static Texture Picture(Minimap mm)
        {
            if (s_picture != null)
                return s_picture;
            // Without the early option the picture is drawn here and now, blocking until it is
            // done.
            bool wait = !RavenIslePlugin.MapEarly.Value;
            // When waiting, Result blocks until the task ends. A faulted task is sampled again on
            // this thread.
            if (s_sampled == null && s_draw != null && (wait || s_draw.IsCompleted))
            {
                s_sampled = s_draw.IsFaulted ? SampleAll() : s_draw.Result;
                s_draw = null;
            }
            if (s_sampled == null && wait)
                s_sampled = SampleAll();
            if (s_sampled != null)
                return s_picture = Draw(mm, s_sampled);
            // A single ocean-coloured pixel stretched over the window. It is not stored in
            // s_picture, so the drawn map replaces it once it is ready.
            if (s_sea == null)
            {
                s_sea = new Texture2D(1, 1, TextureFormat.RGB24, false) { name = "RavenIsle_sea" };
                s_sea.SetPixel(0, 0, mm.GetPixelColor(Heightmap.Biome.Ocean));
                s_sea.Apply();
            }
            return s_sea;
        }

        // Samples the isle's terrain at each picture pixel: only IsleTerrain, safe off the main thread.
        static IsleSample[] SampleAll()
        {
            // Same layout as the fog: index y * PictureSize + x.
            var s = new IsleSample[PictureSize * PictureSize];
            for (int y = 0; y < PictureSize; y++)
                for (int x = 0; x < PictureSize; x++)
                {
                    // IsleTerrain samples in the realm's local coordinates.
                    Realm.ToLocal(PixelToWorld(x, y), out double lx, out double lz);
                    s[y * PictureSize + x] = IsleTerrain.Sample(lx, lz);
                }
            return s;
        }

        static Vector3 PixelToWorld(int x, int y)
        {
            // Samples are taken at pixel centres, half a step in from the edges.
            float step = 2f * IsleTerrain.RealmRadius / PictureSize;
            return new Vector3(IsleTerrain.CenterX - IsleTerrain.RealmRadius + (x + 0.5f) * step, 0f,
                IsleTerrain.CenterZ - IsleTerrain.RealmRadius + (y + 0.5f) * step);
        }

        // The regions' colours shaded by the slope, water below the water line, forest on the
        // Landing and mist in Mistwood.
        static Texture2D Draw(Minimap mm, IsleSample[] s)
        {
            const int n = PictureSize;
            bool real = RavenIslePlugin.MapRealForests.Value;
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    float h = s[i].Height;
                    IsleRegion region = s[i].Region;
                    Color c;
                    if (h < IsleTerrain.Water)
                        c = mm.GetPixelColor(Heightmap.Biome.Ocean) * (1f - 0.5f * Mathf.Clamp01((IsleTerrain.Water - h) / 60f));
                    else
                    {
                        // Sea region above the water line is drawn as Plains.
                        c = mm.GetPixelColor(region == IsleRegion.Sea ? Heightmap.Biome.Plains : Realm.BiomeOf(region));
                        bool wood = region == IsleRegion.Landing || region == IsleRegion.Mistwood;
                        // The real-forests option reads the world generator's forest factor at the
                        // pixel. Draw always runs on the main thread, because Picture calls it.
                        if (wood && (real ? WorldGenerator.GetForestFactor(PixelToWorld(x, y)) < 1.15f : s[i].Vegetation > 0.55f))
                            c = Color.Lerp(c, region == IsleRegion.Landing ? new Color(0.25f, 0.38f, 0.18f)
                                : new Color(0.78f, 0.78f, 0.82f), 0.45f);
                        // Rise from the left neighbour plus rise from the one below; first row and
                        // column use themselves, so they count as flat. For h = 10 with 8 to the
                        // left and 9 below, the slope is 3 and the colour is ×1.12. The ±35% clamp
                        // is reached at a slope of 8.75.
                        float slope = h - (x > 0 ? s[i - 1].Height : h) + h - (y > 0 ? s[i - n].Height : h);
                        c *= 1f + Mathf.Clamp(slope * 0.04f, -0.35f, 0.35f);
                    }
                    // The multiplications above also scale alpha, so it is set back to 1.
                    c.a = 1f;
                    px[i] = c;
                }
            var tex = new Texture2D(n, n, TextureFormat.RGB24, false) { name = "RavenIsle_map" };
            tex.SetPixels(px);
            tex.Apply();
            RavenIslePlugin.Log.LogInfo("Isle map: picture drawn");
            return tex;
        }
    }
}
