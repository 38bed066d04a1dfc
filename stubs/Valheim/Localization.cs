// Stand-in for Valheim's Localization (not the game's code): written from RavenIsle's calls.
using System.Collections.Generic;
using System.Text.RegularExpressions;

// English only: $tokens become their words; a token it doesn't know loses its "$".
public partial class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    public Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "KEY_Use", "E" },
        { "KEY_AltPlace", "Shift" },
        { "KEY_GP", "F" },
        { "KEY_Map", "M" },
        { "msg_noteleport", "You can't teleport carrying that." },
        { "msg_noteleportarea", "You can't build a portal here." },
        { "msg_nobuildzone", "A mystical force stops you from building here." },
        { "msg_privatezone", "This area is warded." },
        { "msg_notindungeon", "You can't build that in here." },
        { "msg_invalidplacement", "Invalid placement" },
        { "msg_missingstation", "You need a crafting station nearby." },
        { "msg_missingrequirement", "You don't have what it needs." },
        { "msg_cantremovenow", "You can't take that apart now." },
        { "msg_youdied", "You died" },
        { "msg_spawnpointset", "Spawn point set" },
        { "msg_outof", "Out of $1" },
        { "msg_inuse", "In use" },
        { "msg_fireadding", "Adding $1 to the fire" },
        { "msg_cantaddmore", "Can't add more $1" },
        { "msg_door_needkey", "You need $1" },
        { "msg_door_usingkey", "You use $1" },
        { "hud_mapday", "Death" },
        { "piece_bed", "Bed" },
        { "piece_bed_sleep", "Sleep" },
        { "piece_bed_setspawn", "Set spawn point" },
        { "piece_door_open", "Open" },
        { "piece_door_close", "Close" },
    };

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>
    /// A key missing from the table comes back unchanged here, whereas the game shows it in square
    /// brackets.
    /// </summary>
    public string Translate(string word) => m_translations.TryGetValue(word, out string text) ? text : word;

    // Words fill $1, $2... of the text's translation.
    public string Localize(string text, params string[] words)
    {
        if (string.IsNullOrEmpty(text)) return text;
        text = Regex.Replace(text, @"\$([A-Za-z_][A-Za-z0-9_]*)", m => Translate(m.Groups[1].Value));
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}
