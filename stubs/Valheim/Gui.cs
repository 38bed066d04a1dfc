// Stand-in for Valheim's Hud, InventoryGui, Menu and GameCamera (not the game's code): written from RavenIsle's calls.
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

// The inventory screen, open with a container or on its own; Esc closes it.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public Container m_currentContainer;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // A container shown here is in use until the window closes.
    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        container?.SetInUse(true);
        m_visible = true;
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        Menu.s_uiClosedFrame = Time.frameCount;
    }

    public void Update()
    {
        if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide();
    }
}

// The game menu: Esc opens and closes it, unless Esc closed something else in this frame.
public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public static int s_uiClosedFrame = -1;
    public bool m_visible;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    public void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible)
        {
            Hide();
            return;
        }
        bool otherOpen = InventoryGui.IsVisible() || Minimap.IsOpen() || (TextViewer.instance != null && TextViewer.instance.IsVisible());
        if (!otherOpen && s_uiClosedFrame != Time.frameCount) Show();
    }
}

// The camera behind the local player; the cursor is caught while no window is open.
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            transform.rotation = p.transform.rotation;
            transform.position = p.transform.position + Vector3.up * 2f - p.transform.forward * m_distance;
        }
        UpdateMouseCapture();
    }

    public void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || (TextViewer.instance != null && TextViewer.instance.IsVisible())
            || (Console.instance != null && Console.instance.m_visible);
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
