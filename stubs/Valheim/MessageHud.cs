// Stand-in for Valheim's MessageHud, TextViewer and Chat's NPC texts (not the game's code): written from RavenIsle's calls.
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The sixth flag the plugin passes is kept for its call's shape; it changes nothing here.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fixAmount = false, bool extra = false)
    {
        text = Localization.instance.Localize(text);
        if (amount > 0) text += " x" + amount;
        if (type == MessageType.Center)
        {
            Shown.Add("[centre] " + text);
        }
        else
        {
            Shown.Add("[topleft] " + text);
        }
    }
}

// Texts on the screen (rune stones, the intro, the raven's pages), until closed with Esc or, auto-hiding, walked 3 m away from.
public partial class TextViewer : MonoBehaviour
{
    public enum Style
    {
        Rune,
        Raven
    }

    public static TextViewer instance;
    public bool m_visible;
    public string m_topic;
    public string m_text;
    public bool m_autoHide;
    public Vector3 m_openPlayerPos;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        m_topic = Localization.instance.Localize(topic);
        m_text = Localization.instance.Localize(text);
        m_autoHide = autoHide;
        if (Player.m_localPlayer != null) m_openPlayerPos = Player.m_localPlayer.transform.position;
        m_visible = true;
        Shown.Add("[text] " + m_topic + ": " + m_text);
    }

    public bool IsVisible() => m_visible;

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        Menu.s_uiClosedFrame = Time.frameCount;
    }

    public void Update()
    {
        if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide();
        if (m_visible && m_autoHide && Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, m_openPlayerPos) > 3f) Hide();
    }
}
