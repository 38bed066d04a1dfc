// Stand-in only (not a game class): the game's prefabs the plugin names, as blank placeholders with the components the plugin and the game's flows look for.
using System.Collections.Generic;
using UnityEngine;

public static partial class GamePrefabs
{
    public static readonly Dictionary<string, GameObject> All = new Dictionary<string, GameObject>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();

    public static GameObject Get(string name) => name != null && All.TryGetValue(name, out GameObject go) ? go : null;

    // Once per process.
    public static void Load()
    {
        if (All.Count > 0) return;
        LoadEffects();
        LoadItems();
        LoadPieces();
        LoadChests();
        LoadCreatures();
        LoadPlayer();
    }

    // A prefab; a networked one has its ZNetView first.
    public static GameObject Make(string name, bool net = true, bool persistent = true)
    {
        GameObject go = Engine.NewPrefab(name);
        if (net) go.AddComponent<ZNetView>().m_persistent = persistent;
        All[name] = go;
        return go;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // The model's renderer, as big as the game's (the rest of the look is not here).
    public static MeshRenderer Look(GameObject go, float x, float y, float z)
    {
        MeshRenderer r = Child(go, "visual").AddComponent<MeshRenderer>();
        r.localBounds = new Bounds(new Vector3(0f, y / 2f, 0f), new Vector3(x, y, z));
        return r;
    }

    // The English words for a token: "SilverNecklace" or "flametal_gate" as "Silver necklace", "Flametal gate".
    public static string Word(string token, string name)
    {
        // The game reads its English words from its translation files. Here they are made from the
        // prefab name instead. For example, "TrophyDraugrElite" gets a space before each capital
        // that follows a small letter, giving "Trophy Draugr Elite". It is then lowercased and its
        // first letter raised, giving "Trophy draugr elite".
        string words = System.Text.RegularExpressions.Regex.Replace(name.Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ").Trim().ToLowerInvariant();
        words = char.ToUpperInvariant(words[0]) + words.Substring(1);
        Localization.instance.AddWord(token.TrimStart('$'), words);
        return token;
    }

    public static T Se<T>(string name, float ttl) where T : StatusEffect
    {
        T se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = "$se_" + name.ToLowerInvariant();
        se.m_ttl = ttl;
        StatusEffects.Add(se);
        return se;
    }

    public static EffectList Fx(string name)
    {
        var list = new EffectList();
        GameObject go = Get(name);
        if (go != null) list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = go } };
        return list;
    }

    static void LoadEffects()
    {
        foreach (string name in new[] { "vfx_spawn_large", "sfx_spawn", "vfx_spawn", "vfx_prespawn", "sfx_prespawn", "vfx_raven_feathers", "sfx_raven_kaw", "fx_raven_despawn" })
            Make(name, true, false).AddComponent<TimedDestruction>().m_timeout = 5f;
        foreach (string name in new[] { "vfx_Place_wood", "vfx_portal_connected", "vfx_HitSparks", "vfx_destroyed" })
            Make(name, false).AddComponent<TimedDestruction>().m_timeout = 3f;
        Se<SE_Burning>("Burning", 5f);
        Se<SE_Poison>("Poison", 5f);
    }

    public static ItemDrop Item(string name, ItemDrop.ItemType type, int stack = 50, int value = 0, bool teleportable = true)
    {
        GameObject go = Make(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = Word("$item_" + name.ToLowerInvariant(), name);
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_value = value;
        shared.m_teleportable = teleportable;
        shared.m_icons = new[] { new Sprite() };
        drop.m_itemData.m_dropPrefab = go;
        return drop;
    }

    static void LoadItems()
    {
        Item("Coins", ItemDrop.ItemType.Material, 999, 1);
        Item("Ruby", ItemDrop.ItemType.Material, 50, 20);
        Item("SilverNecklace", ItemDrop.ItemType.Material, 50, 30);
        Item("Amber", ItemDrop.ItemType.Material, 50, 5);
        Item("AmberPearl", ItemDrop.ItemType.Material, 50, 10);
        foreach (string name in new[] { "Wood", "FineWood", "Stone", "Feathers", "SurtlingCore", "GreydwarfEye", "Coal", "Entrails", "Grausten" })
            Item(name, ItemDrop.ItemType.Material);
        Item("CopperOre", ItemDrop.ItemType.Material, 30, 0, false);
        Item("Iron", ItemDrop.ItemType.Material, 30, 0, false);
        Item("CryptKey", ItemDrop.ItemType.Misc, 1);
        foreach (string name in new[] { "TrophyDraugr", "TrophyDraugrElite", "TrophyWolf" })
            Child(Item(name, ItemDrop.ItemType.Trophy, 20).gameObject, "attach");

        SE_Stats slowFall = Se<SE_Stats>("SlowFall", 0f);
        slowFall.m_maxMaxFallSpeed = 5f;
        slowFall.m_fallDamageModifier = -1f;
        Item("CapeFeather", ItemDrop.ItemType.Shoulder, 1).m_itemData.m_shared.m_equipStatusEffect = slowFall;

        SE_Stats stamina = Se<SE_Stats>("SE_TrinketBlackStamina", 10f);
        stamina.m_staminaUpFront = 50f;
        ItemDrop.SharedData trinket = Item("TrinketBlackStamina", ItemDrop.ItemType.Trinket, 1).m_itemData.m_shared;
        trinket.m_maxAdrenaline = 60f;
        trinket.m_fullAdrenalineSE = stamina;

        Weapon("PlayerUnarmed", ItemDrop.ItemType.OneHandedWeapon).m_blunt = 6f;
        Weapon("draugr_axe", ItemDrop.ItemType.OneHandedWeapon).m_slash = 30f;
        Weapon("draugr_sword", ItemDrop.ItemType.OneHandedWeapon).m_slash = 45f;
        Weapon("draugr_bow", ItemDrop.ItemType.Bow).m_pierce = 25f;
        Weapon("Wolf_Attack1", ItemDrop.ItemType.OneHandedWeapon).m_slash = 20f;

        GameObject table = Make("_HammerPieceTable", false);
        table.AddComponent<PieceTable>();
        Item("Hammer", ItemDrop.ItemType.Tool, 1).m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();
    }

    static ref HitData.DamageTypes Weapon(string name, ItemDrop.ItemType type)
    {
        return ref Item(name, type, 1).m_itemData.m_shared.m_damages;
    }

    public static Piece Build(string name, Piece.PieceCategory category, string station, bool wearNTear, params (string item, int amount)[] cost)
    {
        GameObject go = Get(name) ?? Make(name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Word("$piece_" + name.ToLowerInvariant(), name.Replace("piece_", "").Replace("Piece_", ""));
        piece.m_icon = new Sprite();
        piece.m_category = category;
        piece.m_placeEffect = Fx("vfx_Place_wood");
        if (station != null) piece.m_craftingStation = Get(station).GetComponent<CraftingStation>();
        var reqs = new List<Piece.Requirement>();
        foreach (var (item, amount) in cost) reqs.Add(new Piece.Requirement { m_resItem = Get(item).GetComponent<ItemDrop>(), m_amount = amount });
        piece.m_resources = reqs.ToArray();
        if (wearNTear)
        {
            WearNTear wnt = go.AddComponent<WearNTear>();
            wnt.m_destroyedEffect = Fx("vfx_destroyed");
            wnt.m_hitEffect = Fx("vfx_HitSparks");
        }
        Get("_HammerPieceTable").GetComponent<PieceTable>().m_pieces.Add(go);
        return piece;
    }

    static CraftingStation Station(string name, float range, params (string, int)[] cost)
    {
        GameObject go = Make(name);
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = Word("$piece_" + name.Replace("piece_", ""), name.Replace("piece_", ""));
        station.m_rangeBuild = range;
        Build(name, Piece.PieceCategory.Crafting, name == "piece_workbench" ? null : "piece_workbench", true, cost);
        return station;
    }

    static Fireplace Fire(string name, string fuel, float startFuel, float secPerFuel, bool infinite, Piece.PieceCategory category, params (string, int)[] cost)
    {
        Piece piece = Build(name, category, null, !infinite, cost);
        piece.m_comfort = 1;
        piece.m_comfortGroup = Piece.ComfortGroup.Fire;
        Fireplace fire = piece.gameObject.AddComponent<Fireplace>();
        fire.m_name = piece.m_name;
        fire.m_fuelItem = Get(fuel).GetComponent<ItemDrop>();
        fire.m_startFuel = startFuel;
        fire.m_secPerFuel = secPerFuel;
        fire.m_infiniteFuel = infinite;
        fire.m_enabledObject = Child(piece.gameObject, "_enabled");
        fire.m_fuelAddedEffects = Fx("vfx_HitSparks");
        return fire;
    }

    static void LoadPieces()
    {
        Station("piece_workbench", 20f, ("Wood", 10));
        Station("piece_stonecutter", 20f, ("Wood", 10), ("Stone", 4), ("Iron", 2));
        Station("forge", 20f, ("Stone", 4), ("Coal", 4), ("Wood", 10), ("CopperOre", 6));
        Station("blackforge", 20f, ("Stone", 10), ("Coal", 10), ("FineWood", 10));
        Build("piece_cookingstation", Piece.PieceCategory.Crafting, null, true, ("Wood", 2));

        foreach (var (name, cost, size) in new[] { ("portal_wood", ("FineWood", 20), new Vector3(4.23f, 3.29f, 1.18f)), ("portal_stone", ("Grausten", 20), new Vector3(8.62f, 6.99f, 4.26f)) })
        {
            // Here the wood portal costs only 20 fine wood and 2 surtling cores. The game's recipe
            // for it also takes greydwarf eyes.
            Piece piece = Build(name, Piece.PieceCategory.Misc, "piece_workbench", true, cost, ("SurtlingCore", 2));
            TeleportWorld portal = piece.gameObject.AddComponent<TeleportWorld>();
            portal.m_model = Look(piece.gameObject, size.x, size.y, size.z);
            portal.m_model.sharedMaterial = new Material(Shader.Find("Standard"));
            portal.m_target_found = Child(piece.gameObject, "target_found").AddComponent<EffectFade>();
            portal.m_proximityRoot = Child(piece.gameObject, "proximity").transform;
            portal.m_connected = Fx("vfx_portal_connected");
        }

        Fire("bonfire", "Wood", 0f, 5000f, false, Piece.PieceCategory.Misc, ("Stone", 5), ("FineWood", 5), ("SurtlingCore", 1));
        Fire("fire_pit", "Wood", 1f, 500f, false, Piece.PieceCategory.Misc, ("Stone", 5), ("Wood", 2));
        Fire("fire_pit_iron", "Wood", 1f, 500f, false, Piece.PieceCategory.Misc, ("Iron", 2), ("Wood", 2));
        Fire("piece_brazierfloor01", "Coal", 1f, 500f, false, Piece.PieceCategory.Furniture, ("Iron", 5), ("Coal", 2));
        Fire("piece_brazierfloor02", "Coal", 1f, 500f, false, Piece.PieceCategory.Furniture, ("Iron", 5), ("Coal", 2));
        foreach (string name in new[] { "MountainKit_brazier_blue", "MountainKit_brazier_purple" })
        {
            Fireplace fire = Fire(name, "Wood", 1f, 500f, true, Piece.PieceCategory.Furniture, ("Stone", 10));
            Look(fire.gameObject, 1f, 1.07f, 0.99f);
            fire.gameObject.AddComponent<Destructible>().m_health = 100f;
            fire.gameObject.AddComponent<DropOnDestroyed>().m_drops = new[] { Get("Stone") };
        }

        foreach (string name in new[] { "flametal_gate", "darkwood_gate", "iron_grate", "wood_gate" })
        {
            Piece piece = Build(name, Piece.PieceCategory.BuildingWorkbench, "piece_workbench", true, ("Wood", 8), ("Iron", 2));
            piece.gameObject.AddComponent<Door>().m_name = piece.m_name;
        }
        foreach (string name in new[] { "stone_wall_4x2", "stone_wall_2x1", "stone_pillar", "Piece_grausten_wall_4x2", "Piece_grausten_wall_2x2", "Piece_grausten_wall_1x2" })
            Build(name, Piece.PieceCategory.BuildingStonecutter, "piece_stonecutter", true, ("Stone", 6));
        foreach (string name in new[] { "woodwall", "piece_sharpstakes", "piece_dvergr_sharpstakes" })
            Build(name, Piece.PieceCategory.BuildingWorkbench, "piece_workbench", true, ("Wood", 2));

        Piece bed = Build("piece_bed01", Piece.PieceCategory.Furniture, "piece_workbench", true, ("Wood", 8));
        bed.m_comfort = 1;
        bed.m_comfortGroup = Piece.ComfortGroup.Bed;
        GameObject spawn = Child(bed.gameObject, "spawnpoint");
        spawn.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        bed.gameObject.AddComponent<Bed>().m_spawnPoint = spawn.transform;

        // The game's altars and rune stones are parts of its locations, not pieces.
        foreach (string name in new[] { "Ashlands_Altar", "altar", "RuneStone_Meadows", "RuneStone_BlackForest", "RuneStone_Mountains" })
            Make(name);
    }

    static void LoadChests()
    {
        var sizes = new Dictionary<string, Vector3>
        {
            { "TreasureChest_dvergrtown", new Vector3(1.67f, 0.88f, 0.92f) }, { "TreasureChest_dvergr_loose_stone", new Vector3(2.01f, 1f, 2.01f) },
            { "TreasureChest_ashland_stone", new Vector3(2.02f, 0.65f, 0.87f) }, { "TreasureChest_morkhalla", new Vector3(2.61f, 1.06f, 1.58f) },
            { "TreasureChest_charredfortress", new Vector3(2.71f, 1.75f, 1.76f) },
        };
        string[] names = { "TreasureChest_meadows", "TreasureChest_meadows_buried", "TreasureChest_dvergrtown", "TreasureChest_dvergrtower", "TreasureChest_mountaincave",
            "TreasureChest_dvergr_loose_stone", "TreasureChest_ashland_stone", "TreasureChest_charredfortress", "TreasureChest_morkhalla", "TreasureChest_deepnorth_village",
            "TreasureChest_mountains", "TreasureChest_blackforest", "TreasureChest_forestcrypt", "TreasureChest_fCrypt", "TreasureChest_trollcave" };
        foreach (string name in names)
        {
            Vector3 size = sizes.TryGetValue(name, out Vector3 s) ? s : new Vector3(1.64f, 0.79f, 0.76f);
            Container chest = Make(name).AddComponent<Container>();
            chest.m_name = Word("$piece_chesttreasure", "Treasure chest");
            // Every chest kind here gets this same table: two or three drops, one each of coins,
            // amber and feathers. In the game, a chest's loot differs by its kind and biome.
            chest.m_defaultItems = new DropTable
            {
                m_dropMin = 2, m_dropMax = 3, m_oneOfEach = true,
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = Get("Coins"), m_stackMin = 5, m_stackMax = 20, m_weight = 1f },
                    new DropTable.DropData { m_item = Get("Amber"), m_stackMin = 1, m_stackMax = 2, m_weight = 1f },
                    new DropTable.DropData { m_item = Get("Feathers"), m_stackMin = 2, m_stackMax = 4, m_weight = 1f },
                },
            };
            Look(chest.gameObject, size.x, size.y, size.z);
        }
        Container tomb = Make("Player_tombstone").AddComponent<Container>();
        tomb.m_name = Word("$piece_tombstone", "Tombstone");
        tomb.m_width = 8;
        tomb.m_height = 4;
    }

    static void Creature(string name, string token, Character.Faction faction, float health, string weapon, params (string item, int min, int max, float chance)[] drops)
    {
        GameObject go = Make(name);
        Child(go, "EyePos").transform.localPosition = new Vector3(0f, 1.7f, 0f);
        Humanoid h = go.AddComponent<Humanoid>();
        h.m_name = Word(token, name.Replace("_Ranged", ""));
        h.m_faction = faction;
        h.m_health = health;
        h.m_unarmedWeapon = Get(weapon).GetComponent<ItemDrop>();
        h.m_deathEffects = Fx("vfx_HitSparks");
        go.AddComponent<MonsterAI>();
        CharacterDrop cd = go.AddComponent<CharacterDrop>();
        foreach (var (item, min, max, chance) in drops)
            cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(item), m_amountMin = min, m_amountMax = max, m_chance = chance });
        GameObject visual = Child(go, "Visual");
        Child(visual, "body").AddComponent<MeshRenderer>();
        LevelEffects levels = visual.AddComponent<LevelEffects>();
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f, m_enableObject = Child(visual, "star1") });
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f, m_enableObject = Child(visual, "star2") });
        levels.m_levelSetups[0].m_enableObject.SetActive(false);
        levels.m_levelSetups[1].m_enableObject.SetActive(false);
    }

    static void LoadCreatures()
    {
        Creature("Draugr", "$enemy_draugr", Character.Faction.Undead, 100f, "draugr_axe", ("Entrails", 1, 2, 1f), ("TrophyDraugr", 1, 1, 0.1f));
        Creature("Draugr_Elite", "$enemy_draugrelite", Character.Faction.Undead, 210f, "draugr_sword", ("Entrails", 1, 3, 1f), ("TrophyDraugrElite", 1, 1, 0.1f));
        Creature("Draugr_Ranged", "$enemy_draugr", Character.Faction.Undead, 100f, "draugr_bow", ("Entrails", 1, 2, 1f));
        Creature("Wolf", "$enemy_wolf", Character.Faction.MountainMonsters, 80f, "Wolf_Attack1", ("TrophyWolf", 1, 1, 0.1f));

        GameObject crow = Make("Crow", true, false);
        Child(crow, "crow_anim").AddComponent<Animator>();

        // The tutorial's ravens, Hugin and Munin: a look each, with the model's own collider.
        GameObject ravens = Make("Ravens", false);
        foreach (string name in new[] { "Hugin", "Munin" })
        {
            Raven raven = Child(ravens, name).AddComponent<Raven>();
            raven.m_isMunin = name == "Munin";
            raven.m_visual = Child(raven.gameObject, "visual");
            GameObject model = Child(raven.m_visual, "raven");
            model.AddComponent<Animator>();
            model.AddComponent<SkinnedMeshRenderer>();
            CapsuleCollider body = model.AddComponent<CapsuleCollider>();
            body.radius = 0.4f;
            body.height = 1.2f;
            body.center = new Vector3(0f, 0.6f, 0f);
        }
    }

    static void LoadPlayer()
    {
        GameObject go = Make("Player");
        Child(go, "EyePos").transform.localPosition = new Vector3(0f, 1.7f, 0f);
        GameObject visual = Child(go, "Visual");
        Child(visual, "body").AddComponent<SkinnedMeshRenderer>();
        GameObject shoulder = Child(visual, "LeftShoulder");
        shoulder.transform.localPosition = new Vector3(-0.2f, 1.45f, 0f);
        Child(shoulder, "LeftArm").transform.localPosition = new Vector3(-0.15f, -0.05f, 0f);
        Player p = go.AddComponent<Player>();
        p.m_name = "Human";
        p.m_faction = Character.Faction.Players;
        p.m_health = 25f;
        p.m_tombstone = Get("Player_tombstone");
        p.m_unarmedWeapon = Get("PlayerUnarmed").GetComponent<ItemDrop>();
        p.m_spawnEffects = Fx("vfx_spawn");
        go.AddComponent<VisEquipment>();
        go.AddComponent<PlayerController>();
    }
}
