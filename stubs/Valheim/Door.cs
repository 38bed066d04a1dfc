// Stand-in for Valheim's Door (not the game's code): written from RavenIsle's calls.
using UnityEngine;

public partial class Door : MonoBehaviour, Hoverable, Interactable
{
    public new string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public EffectList m_lockedEffects = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        // Unlike Valheim's door, which also takes its Animator here and keeps it in step with the
        // ZDO state, this stub only registers the RPC, so a change of state moves nothing on
        // screen.
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;

    // A locked door, or one that can't be closed, stays open once opened.
    public bool CanInteract() => !((m_keyItem != null || m_canNotBeClosed) && GetState() != 0);

    public bool HaveKey(Humanoid player, bool matchWorldLevel = true)
    {
        if (m_keyItem == null) return true;
        return player.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name, matchWorldLevel);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false, false)) return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        if (!CanInteract()) return Localization.instance.Localize(m_name);
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (GetState() != 0 ? "$piece_door_close" : "$piece_door_open"));
    }

    // A use: the guard stone, the key, then the door swings away from the user (RPC "UseDoor").
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (m_keyItem != null)
        {
            if (!HaveKey(character))
            {
                m_lockedEffects.Create(transform.position, transform.rotation);
                character.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_door_needkey", m_keyItem.m_itemData.m_shared.m_name));
                return true;
            }
            character.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_door_usingkey", m_keyItem.m_itemData.m_shared.m_name));
        }
        Vector3 dir = (character.transform.position - transform.position).normalized;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, dir) < 0f);
        return true;
    }

    // Closed (0) opens away from the user (1 or -1); open closes.
    public void RPC_UseDoor(long uid, bool forward)
    {
        if (!CanInteract()) return;
        if (m_nview.IsOwner())
        {
            int state = GetState() == 0 ? (forward ? 1 : -1) : 0;
            m_nview.GetZDO().Set(ZDOVars.s_state, state);
        }
        if (GetState() != 0) m_openEffects.Create(transform.position, transform.rotation);
        else m_closeEffects.Create(transform.position, transform.rotation);
    }
}
