// Stand-in for Jotunn's entities (not Jotunn's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    // A copy of a game item under its own name, with the config's name.
    public partial class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            // Only the name is taken from the config. Jotunn also applies the description and the
            // other ItemConfig fields, so the item descriptions never reach the item here.
            if (itemConfig?.Name != null) shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }
    }

    public partial class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            // fixReference is ignored here; Jotunn uses it to swap mock references for the game's
            // real prefabs.
            StatusEffect = statusEffect;
        }
    }

    // A piece prefab with the config's name, category, station and resources, for a piece table.
    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }

        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = prefab;
            Piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Category != null && Enum.TryParse(pieceConfig.Category, out Piece.PieceCategory category))
                Piece.m_category = category;
            if (!string.IsNullOrEmpty(pieceConfig.CraftingStation))
                Piece.m_craftingStation = PrefabManager.Instance.GetPrefab(pieceConfig.CraftingStation)?.GetComponent<CraftingStation>();
            Piece.m_resources = (pieceConfig.Requirements ?? new RequirementConfig[0]).Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover
            }).ToArray();
        }
    }

    // A copy of a game creature under its own name, with the config's faction and drops.
    public partial class CustomCreature
    {
        public GameObject Prefab { get; }

        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (Prefab == null) return;
            var character = Prefab.GetComponent<Character>();
            if (creatureConfig.Name != null) character.m_name = creatureConfig.Name;
            if (creatureConfig.Faction.HasValue) character.m_faction = creatureConfig.Faction.Value;
            if (creatureConfig.DropConfigs.Length == 0) return;
            var drop = Prefab.GetComponent<CharacterDrop>() ?? Prefab.AddComponent<CharacterDrop>();
            drop.m_drops = creatureConfig.DropConfigs.Select(d => new CharacterDrop.Drop
            {
                m_prefab = PrefabManager.Instance.GetPrefab(d.Item),
                m_amountMin = d.MinAmount,
                m_amountMax = d.MaxAmount,
                m_chance = d.Chance / 100f,
                m_onePerPlayer = d.OnePerPlayer,
                m_levelMultiplier = d.LevelMultiplier
            }).ToList();
        }
    }
}
