// Stand-in for Valheim's Player and PlayerController (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, PrivateZone, NoTeleportArea, NotInDungeon }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxInteractDistance = 5f;
    public int m_interactMask;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_stamina = 50f;
    public float m_adrenaline;
    public bool m_godMode;
    public bool m_noPlacementCost;
    public GameObject m_hovering;
    public GameObject m_tombstone;
    public EffectList m_spawnEffects = new EffectList();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public Vector3 m_placementPoint;
    public float m_placeRotation;
    public string m_guardianPower = "";
    public int m_guardianPowerHash;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public bool m_teleporting;
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;

    public override void Awake()
    {
        m_customData = new Dictionary<string, string>();
        m_knownRecipes = new HashSet<string>();
        base.Awake();
        s_players.Add(this);
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "";

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance) { bestDistance = d; best = p; }
        }
        return best;
    }

    public override bool IsPlayer() => true;

    public override bool InGodMode() => m_godMode;

    public override bool IsTeleporting() => m_teleporting;

    // Without food the player has the base health.
    public override void SetupMaxHealth()
    {
        SetMaxHealth(m_baseHP);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public float GetStamina() => m_stamina;

    /// <summary>
    /// Max stamina is only the base value in this stub, while in the game the food a player has
    /// eaten raises it.
    /// </summary>
    public float GetMaxStamina() => m_baseStamina;

    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());

    public override void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        base.Update();
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown -= dt;
        if (IsDead()) return;
        EdgeOfWorldKill(dt);
        bool takeInput = TakeInput();
        UpdatePlacement(takeInput, dt);
        if (!takeInput) return;
        if (Input.GetKeyDown(KeyCode.E)) Interact(m_hovering, false, Input.GetKey(KeyCode.LeftShift));
        if (Input.GetKeyDown(KeyCode.F)) StartGuardianPower();
    }

    // Whether the player's keys act: not while dead, teleporting, or a window has the keys.
    public bool TakeInput()
    {
        bool free = !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && (TextViewer.instance == null || !TextViewer.instance.IsVisible())
            && (Console.instance == null || !Console.instance.m_visible);
        return !IsDead() && !IsTeleporting() && free;
    }

    public GameObject GetHoverObject() => m_hovering;

    // The use key on an object: its Interactable (on it or a parent) is used.
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        interactable?.Interact(this, hold, alt);
    }

    // Beyond the world's edge the sea falls into the abyss: a player out there dies.
    public void EdgeOfWorldKill(float dt)
    {
        if (IsDead() || Utils.LengthXZ(transform.position) < 10500f) return;
        HitData hit = new HitData { m_hitType = HitData.HitType.EdgeOfWorld, m_point = transform.position };
        hit.m_damage.m_damage = 99999f;
        Damage(hit);
    }

    public bool IsTeleportable(bool ignoreDebug = false)
    {
        if (IsDebugFlying() && !ignoreDebug) return true;
        return m_inventory.IsTeleportable();
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // The player is moved after a moment, and the trip ends once the ground there is ready.
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if ((m_teleportTimer > 8f || !m_distantTeleport) && (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(m_teleportTargetPos)))
        {
            m_teleporting = false;
            m_teleportTimer = 0f;
        }
    }

    public override void OnDeath()
    {
        // Skills are left untouched in this stub, while the game's Player loses skill levels when
        // it dies.
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_seman.RemoveAllStatusEffects();
        CreateTombStone();
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        profile?.SetDeathPoint(transform.position);
        Minimap.instance?.AddPin(transform.position, Minimap.PinType.Death, "$hud_mapday", true, false, 0L);
        Message(MessageHud.MessageType.TopLeft, "$msg_youdied");
        if (Game.instance != null)
        {
            Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
            Game.instance.RequestRespawn(10f, true);
        }
    }

    // What the player carried stays where they fell, in a tombstone.
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null) return;
        UnequipAllItems();
        GameObject go = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        Container chest = go.GetComponent<Container>();
        chest?.GetInventory()?.MoveAll(m_inventory);
    }

    public void OnSpawned(bool spawnValkyrie)
    {
        // spawnValkyrie is ignored in this stub; in the game a true value brings the valkyrie that
        // carries a new character to the start.
        m_spawnEffects.Create(transform.position, Quaternion.identity);
    }

    public string GetGuardianPowerName() => m_guardianPower;

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        m_guardianPowerHash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(m_guardianPowerHash) : null;
    }

    /// <summary>
    /// In this stub the power takes effect at once, while in the game the player first plays the
    /// power's animation.
    /// </summary>
    public bool StartGuardianPower() => ActivateGuardianPower();

    // The guardian power goes on every player near, then it recharges.
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null) return false;
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, transform.position) < 10f) p.GetSEMan().AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    public float GetMaxAdrenaline() => m_trinketItem != null ? m_trinketItem.m_shared.m_maxAdrenaline : 0f;

    // A full adrenaline bar sets off the trinket's status effect.
    public void AddAdrenaline(float v)
    {
        float max = GetMaxAdrenaline();
        if (max <= 0f) return;
        m_adrenaline = Mathf.Min(m_adrenaline + v, max);
        if (m_adrenaline < max) return;
        m_adrenaline = 0f;
        m_seman.AddStatusEffect(m_trinketItem.m_shared.m_fullAdrenalineSE, true);
    }

    public override void SetupEquipment()
    {
        base.SetupEquipment();
        m_buildPieces = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        UpdateAvailablePiecesList();
    }

    public bool InPlaceMode() => m_buildPieces != null;

    // Stand-in: physics finds nothing, so the host chooses the piece in hand and where its ghost stands.
    public void SetPlacement(Piece piece, Vector3 point)
    {
        if (piece == null)
        {
            m_buildPieces = null;
            UpdatePlacementGhost(false);
            return;
        }
        if (m_buildPieces == null) m_buildPieces = PieceTable.Hammer();
        m_buildPieces.m_selected = piece;
        m_placementPoint = point;
        UpdatePlacementGhost(false);
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        UpdatePlacementGhost(false);
        Piece piece = m_buildPieces.GetSelectedPiece();
        if (takeInput && piece != null && Input.GetKeyDown(KeyCode.Mouse0)) TryPlacePiece(piece);
    }

    // The ghost of the piece in hand stands at the aimed point, and the game's checks set its status.
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (piece == null)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != piece.gameObject.name) SetupPlacementGhost(piece);
        Vector3 point = m_placementPoint;
        m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, m_placeRotation, 0f));
        m_placementStatus = PlacementStatus.Valid;
        if (point.y > 4000f && !piece.m_allowedInDungeons) m_placementStatus = PlacementStatus.NotInDungeon;
        else if (Location.IsInsideNoBuildLocation(point)) m_placementStatus = PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone, false)) m_placementStatus = PlacementStatus.PrivateZone;
        m_placementGhost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    public void SetupPlacementGhost(Piece piece)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(piece.gameObject, m_placementPoint, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = piece.gameObject.name;
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementGhost == null) return false;
        switch (m_placementStatus)
        {
            case PlacementStatus.Valid: break;
            case PlacementStatus.NoBuildZone: Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return false;
            case PlacementStatus.PrivateZone: Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false;
            case PlacementStatus.NoTeleportArea: Message(MessageHud.MessageType.Center, "$msg_noteleportarea"); return false;
            case PlacementStatus.NotInDungeon: Message(MessageHud.MessageType.Center, "$msg_notindungeon"); return false;
            default: Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false;
        }
        if (!m_noPlacementCost && piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, m_placementGhost.transform.position) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (!m_noPlacementCost && !HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources);
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed == null) return;
        placed.SetCreator(GetPlayerID());
        placed.m_placeEffect.Create(pos, rot, go.transform);
        Game.instance?.IncrementPlayerStat(PlayerStatType.Builds);
    }

    public bool HaveRequirements(Piece piece)
    {
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
    }

    // The pieces the player knows: those in the build menu (enabled).
    public void UpdateKnownRecipesList()
    {
        PieceTable table = m_buildPieces ?? PieceTable.Hammer();
        if (table != null)
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled) m_knownRecipes.Add(piece.m_name);
            }
        UpdateAvailablePiecesList();
    }

    public void UpdateAvailablePiecesList()
    {
        m_buildPieces?.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    // What the player writes into the profile, and reads back when the character comes back.
    public void Save(ZPackage pkg)
    {
        // The game's Player also writes its known recipes, skills and foods, among more. This stub
        // writes only the custom data, the guardian power with its cooldown, and the inventory, so
        // Load reads back no more than that.
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_guardianPower);
        pkg.Write(m_guardianPowerCooldown);
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        SetGuardianPower(pkg.ReadString());
        m_guardianPowerCooldown = pkg.ReadSingle();
        m_inventory.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_equipped) EquipItem(item, false);
    }
}

public partial class PlayerController : MonoBehaviour
{
    public Player m_character;

    public void Awake()
    {
        m_character = GetComponent<Player>();
    }

    // The keys move the local player (W, A, S, D), unless the menu or the console has them.
    public void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.m_moveDir = Vector3.zero;
            return;
        }
        // Only walking is read in this stub, while the game's controller also handles looking,
        // jumping, running and more.
        Vector3 dir = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) dir += m_character.transform.forward;
        if (Input.GetKey(KeyCode.S)) dir -= m_character.transform.forward;
        if (Input.GetKey(KeyCode.D)) dir += m_character.transform.right;
        if (Input.GetKey(KeyCode.A)) dir -= m_character.transform.right;
        dir.y = 0f;
        m_character.m_moveDir = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.zero;
        if (dir.sqrMagnitude > 0f && !m_character.IsDead() && !m_character.IsTeleporting()) m_character.Move(Time.deltaTime);
    }

    public bool TakeInput()
    {
        return !Menu.IsVisible() && (Console.instance == null || !Console.instance.m_visible);
    }
}
