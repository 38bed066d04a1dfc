// Stand-in for Valheim's Fireplace, Bed and TeleportWorld (not the game's code): written from RavenIsle's calls.
using UnityEngine;

public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public EffectList m_fuelAddedEffects = new EffectList();
    public ZNetView m_nview;

    // A new fire gets its starting fuel once; it burns down every two seconds.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
            if (m_startFuel > 0f) m_fuelAddedEffects.Create(transform.position, transform.rotation);
        }
        InvokeRepeating(nameof(UpdateFireplace), 0f, 2f);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && ZNet.instance != null)
        {
            ZDO zdo = m_nview.GetZDO();
            double now = ZNet.instance.GetTimeSeconds();
            double last = zdo.GetLong(ZDOVars.s_lastTime, 0L) / 1000.0;
            zdo.Set(ZDOVars.s_lastTime, (long)(now * 1000.0));
            float fuel = GetFuel();
            if (!m_infiniteFuel && last > 0.0 && fuel > 0f && now > last)
                zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - (float)(now - last) / m_secPerFuel));
        }
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }

    // A use feeds one fuel item from the user's inventory.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || m_infiniteFuel || m_fuelItem == null) return false;
        Inventory inventory = user.GetInventory();
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (inventory == null || !inventory.HaveItem(fuelName))
        {
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_outof", fuelName));
            return false;
        }
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", fuelName));
            return false;
        }
        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", fuelName));
        inventory.RemoveItem(fuelName, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        UpdateFireplace();
    }
}

public partial class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position;

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;

    public bool IsCurrent()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null && profile.HaveCustomSpawnPoint() && Vector3.Distance(GetSpawnPoint(), profile.GetCustomSpawnPoint()) < 1f;
    }

    // A use claims the bed and makes it the player's spawn point.
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || Game.instance == null) return false;
        Player player = human as Player;
        if (player == null) return false;
        long owner = GetOwner();
        if (owner != 0L && owner != player.GetPlayerID()) return false;
        if (owner == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_owner, player.GetPlayerID());
            m_nview.GetZDO().Set(ZDOVars.s_ownerName, player.GetPlayerName());
        }
        // When the bed is already the player's spawn point, a use does nothing here, whereas in
        // the game using your own current bed tries to sleep in it.
        if (IsCurrent()) return false;
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(GetSpawnPoint());
        human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }
}

// The game's own portal: the isle's portals take its look and replace it.
public partial class TeleportWorld : MonoBehaviour
{
    public Transform m_proximityRoot;
    public MeshRenderer m_model;
    public EffectList m_connected = new EffectList();
    public EffectFade m_target_found;
    public ZNetView m_nview;

    public void Awake()
    {
        // Only the view is fetched here. The game's portal also pairs with a portal of the same
        // tag and teleports a player who walks into it; this stub does neither.
        m_nview = GetComponent<ZNetView>();
    }
}
