// The host's part: loads the plugin into the stand-in game, starts a world with a local player,
// steps frames, and passes each line typed on standard input to the game's console. What the
// game shows (console lines, centre messages, texts, the log) is printed by the stand-ins.
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    static void Main()
    {
        Chainloader.LoadPlugins(typeof(RavenIsle.RavenIslePlugin).Assembly, Path.Combine(System.AppContext.BaseDirectory, "game"));
        Jotunn.Main.LoadGame();
        Game.StartWorld("Midgard", 1234567890L);
        Run(3f);
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            global::Console.instance.TryRunCommand(line.Trim());
            Run(1.5f);
        }
        Game.LeaveWorld();
        Run(0.5f);
    }

    static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.1f) Engine.Step(0.1f);
    }
}
