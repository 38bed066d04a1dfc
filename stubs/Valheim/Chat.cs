// Stand-in for Valheim's Chat (not the game's code): written from RavenIsle's calls.
using UnityEngine;

// The chat; here only the bubbles over talkers' heads.
public partial class Chat : Terminal
{
    public static Chat instance;
    public string m_lastNpcText;

    public override void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_lastNpcText = Localization.instance.Localize(text);
        string name = !string.IsNullOrEmpty(topic) ? Localization.instance.Localize(topic) : talker != null ? Utils.GetPrefabName(talker) : "";
        Shown.Add("[chat] " + name + ": " + m_lastNpcText);
    }
}
