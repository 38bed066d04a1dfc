// Stand-in for Valheim's Piece, PieceTable and CraftingStation (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : StaticTarget
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    public enum ComfortGroup { None, Fire, Bed }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public new string m_name = "";
    public Sprite m_icon;
    public new bool m_enabled = true;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_groundPiece;
    public bool m_canBeRemoved = true;
    public bool m_allowedInDungeons;
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];
    public bool m_invalidPlacementHeightlight;
    public long m_creator;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    // A chest with something in it can't be taken apart.
    public bool CanBeRemoved()
    {
        Container container = GetComponent<Container>();
        return container == null || container.CanBeRemoved();
    }

    // No rendering here: the ghost only keeps whether it would show red.
    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        m_invalidPlacementHeightlight = enabled;
    }

    public void SetCreator(long uid)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || GetCreator() != 0L) return;
        m_creator = uid;
        m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_creator;

    // What the piece cost, back on the ground where it stood.
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public Piece m_selected;

    // Stand-in: the Hammer's piece table, as the game's prefabs have it.
    public static PieceTable Hammer()
    {
        GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : GamePrefabs.Get("Hammer");
        return hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
    }

    // The build menu: the pieces enabled and known (all with no placement cost).
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        // This stub ignores player and hideUnavailable and keeps one flat list, whereas the game's
        // PieceTable sorts its available pieces into one list per category.
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled && (noPlacementCost || knownRecipies.Contains(piece.m_name))) m_availablePieces.Add(piece);
        }
    }

    public Piece GetSelectedPiece() => m_selected;
}

public partial class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public new string m_name = "";
    public float m_rangeBuild = 10f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) s_allStations.Add(this);
    }

    public void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_allStations)
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild) return station;
        return null;
    }
}
