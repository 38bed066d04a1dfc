// Starts the stand-in game as the example does: the plugin loaded, the game's prefabs, a world with a
// local player hosting it, and frames stepped.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RavenIsle;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Play
{
    public static string Root;
    static long s_uid = 1000;

    // Loads the plugin into a fresh BepInEx folder (an old config file can be written there first).
    public static void Load(string config = null)
    {
        // A call without config reuses the loaded plugin; a config always forces a fresh folder so
        // the file is read at load.
        if (Root != null && config == null) return;
        if (Root != null) Unload();
        // A new folder per load keeps an earlier config or log from leaking into the next test.
        Root = Path.Combine(Path.GetTempPath(), "ravenisle-tests-" + Guid.NewGuid().ToString("N"));
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            // The file must exist before LoadPlugins, because settings are bound and read while
            // the plugin loads.
            File.WriteAllText(ConfigPath, config);
        }
        Chainloader.LoadPlugins(typeof(RavenIslePlugin).Assembly, Root);
        Jotunn.Main.LoadGame();
    }

    public static void Unload()
    {
        Game.LeaveWorld();
        Chainloader.Unload();
        Root = null;
    }

    public static string ConfigPath => Path.Combine(Root, "BepInEx", "config", RavenIslePlugin.Guid + ".cfg");
    public static string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));

    // A new world, with a new character at its start.
    public static Player World()
    {
        Load();
        Game.LeaveWorld();
        Run(0.2f);
        // The shown lines are cleared and cheats turned off so each test starts without
        // devcommands or earlier messages.
        Shown.Lines.Clear();
        Terminal.m_cheat = false;
        if (Game.s_menu != null) Game.s_profile = new PlayerProfile();
        // s_uid gives every world its own name and id, so no saved state carries over.
        Game.StartWorld("World" + s_uid, s_uid++);
        Run(1f);
        return Player.m_localPlayer;
    }

    public static void Run(float seconds)
    {
        // Steps are 0.1 s; the 0.001 slack absorbs float drift, so Run(1.2f) takes 12 steps, not
        // 13.
        for (float t = 0f; t < seconds - 0.001f; t += 0.1f) Engine.Step(0.1f);
    }

    // Runs a console line; returns what the game showed meanwhile.
    public static List<string> Command(string line)
    {
        int from = Shown.Lines.Count;
        global::Console.instance.TryRunCommand(line);
        Run(1.2f);
        // Only lines added by the command and during the 1.2 s after it are returned.
        return Shown.Lines.GetRange(from, Shown.Lines.Count - from);
    }

    // Sets a setting for the rest of the test; it is put back when the returned value is disposed.
    public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        entry.Value = value;
        // Disposing restores the old value even when an assertion inside the using block throws.
        return new Undo(() => entry.Value = old);
    }

    sealed class Undo : IDisposable
    {
        readonly Action m_undo;
        public Undo(Action undo) { m_undo = undo; }
        public void Dispose() { m_undo(); }
    }
}
