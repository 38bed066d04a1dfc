/*
 * Maps a stone id to the topic and inscription shown for it. A single switch fills both out
 * values, and any id it does not list falls through to a worn-stone text.
 */
using UnityEngine;

namespace RavenIsle;

// The weathered stones' inscriptions: topic and text by stone id.
public static class Lore
{
    /// <summary>
    /// Every branch assigns both out parameters, so a caller always gets a topic and a text. Ids
    /// match exactly, and case matters.
    /// </summary>
    public static void Text(string id, out string topic, out string text)
    {
        switch (id)
        {
            case "landing":
                topic = "Raven Isle";
                // Each doubled newline leaves a blank line between paragraphs of the inscription.
                text = "Here stood the hall of Jarl Hrafn, at the end of the world, where the sea falls into nothing.\n\nHe sailed further than any, and kept what he found. When he died, his Warden would not lie down. It sealed the isle, and kept everything: his treasure, his ravens, and everyone who came after.\n\nSpeak with the raven by the fire.";
                break;
            case "mist":
                topic = "Mistwood";
                text = "The dvergr came for the deep stone under Mistwood. They took the Jarl's Eye down with them, and the key to the Ember gate.\n\nThey never came up.";
                break;
            case "ash":
                topic = "The Ashfields";
                text = "The fire-folk built their fortress on the ash and wanted the Jarl's Heart for their forges. They have it still, and the Frost key with it, locked away behind their walls.";
                break;
            case "frost":
                topic = "Frostpeak";
                text = "In the north the cold keeps everything. The Jarl's Tear. The hall it lies in. Those who came to take it.";
                break;
            case "summit":
                topic = "The Warden's Barrow";
                text = "Three hollows wait in the barrow stone: Eye, Heart and Tear.\n\nLay them down, and the Warden wakes one last time.";
                break;
            // The gate texts say where each key is held, which agrees with the mist and ash
            // stones: the Ember key is in the Mistwood mine and the Frost key is in the fire-folk
            // fortress.
            case "gate_ember":
                topic = "The Ember Gate";
                text = "Sealed by the Warden's will. Only the Ember key opens it, and the dvergr took that into the mine under Mistwood.";
                break;
            case "gate_frost":
                topic = "The Frost Gate";
                text = "Sealed by the Warden's will. Only the Frost key opens it, and the fire-folk keep that in their fortress.";
                break;
            // An unlisted or null id lands here, so a stone with a wrong id still reads as worn
            // instead of failing.
            default:
                topic = "Weathered stone";
                text = "The runes are worn away.";
                break;
        }
    }
}
