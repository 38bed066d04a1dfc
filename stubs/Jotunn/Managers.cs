// Stand-in for Jotunn's managers (not Jotunn's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    // Registered prefabs (clones, items, pieces, creatures) land in ZNetScene.
    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; private set; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        internal readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private readonly List<GameObject> m_clones = new List<GameObject>();

        internal static void Reset()
        {
            foreach (GameObject clone in Instance.m_clones) UnityEngine.Object.DestroyImmediate(clone);
            Instance = new PrefabManager();
            OnVanillaPrefabsAvailable = null;
        }

        internal void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Our own prefabs first, then the game's.
        public GameObject GetPrefab(string name)
        {
            if (name == null) return null;
            if (Prefabs.TryGetValue(name, out GameObject own)) return own;
            return GamePrefabs.All.TryGetValue(name, out GameObject game) ? game : null;
        }

        // A copy of a prefab that never runs, named `name`, registered with the game.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Main.Log.LogError("Cannot clone " + baseName + " into " + name + ": no such prefab");
                return null;
            }
            GameObject clone = Engine.ClonePrefab(source, name);
            m_clones.Add(clone);
            AddPrefab(clone);
            return clone;
        }

        internal void AddPrefab(GameObject prefab)
        {
            // A second prefab with the same name replaces the first here, whereas Jotunn warns and
            // keeps the one already added.
            Prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) AddTo(ZNetScene.instance);
        }

        internal void AddTo(ZNetScene scene)
        {
            foreach (GameObject prefab in Prefabs.Values)
            {
                var list = prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
                if (!list.Contains(prefab)) list.Add(prefab);
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    // Items and status effects land in ObjectDB.
    public partial class ItemManager
    {
        public static ItemManager Instance { get; private set; } = new ItemManager();

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        internal static void Reset() => Instance = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null) return false;
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (ObjectDB.instance != null) AddTo(ObjectDB.instance);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null) return false;
            StatusEffects.Add(customStatusEffect);
            if (ObjectDB.instance != null) AddTo(ObjectDB.instance);
            return true;
        }

        internal void AddTo(ObjectDB db)
        {
            foreach (CustomItem item in Items)
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            foreach (CustomStatusEffect se in StatusEffects)
                if (!db.m_StatusEffects.Contains(se.StatusEffect)) db.m_StatusEffects.Add(se.StatusEffect);
            db.UpdateRegisters();
        }
    }

    // Pieces go to their piece table (the Hammer's) and, as prefabs, to ZNetScene.
    public partial class PieceManager
    {
        public static PieceManager Instance { get; private set; } = new PieceManager();

        internal static void Reset() => Instance = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null) return false;
            PieceTable table = GetPieceTable(customPiece.PieceTable ?? PieceTables.Hammer);
            if (table == null)
            {
                Main.Log.LogError("Piece " + customPiece.PiecePrefab.name + ": no piece table " + customPiece.PieceTable);
                return false;
            }
            if (!table.m_pieces.Contains(customPiece.PiecePrefab)) table.m_pieces.Add(customPiece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        // By the table prefab's name, or by the tool's name ("Hammer").
        public PieceTable GetPieceTable(string name)
        {
            PieceTable table = PrefabManager.Instance.GetPrefab(name)?.GetComponent<PieceTable>();
            if (table != null) return table;
            string tool = name.Trim('_').Replace("PieceTable", "");
            return PrefabManager.Instance.GetPrefab(tool)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        }
    }

    public partial class CreatureManager
    {
        public static CreatureManager Instance { get; private set; } = new CreatureManager();
        public static event Action OnVanillaCreaturesAvailable;

        internal readonly List<CustomCreature> Creatures = new List<CustomCreature>();

        internal static void Reset()
        {
            Instance = new CreatureManager();
            OnVanillaCreaturesAvailable = null;
        }

        internal void VanillaCreaturesAvailable() => OnVanillaCreaturesAvailable?.Invoke();

        // Our own creatures first, then the game's.
        public GameObject GetCreaturePrefab(string name)
        {
            foreach (CustomCreature c in Creatures)
                if (c.Prefab.name == name) return c.Prefab;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null && prefab.GetComponent<Character>() != null ? prefab : null;
        }

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature?.Prefab == null) return false;
            Creatures.Add(customCreature);
            PrefabManager.Instance.AddPrefab(customCreature.Prefab);
            return true;
        }
    }
}
