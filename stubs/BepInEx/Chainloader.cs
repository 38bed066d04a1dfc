// Stand-in for BepInEx's chainloader (not BepInEx's code): written from RavenIsle's calls and the host's start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }

        private static ConsoleLogListener s_console;
        private static DiskLogListener s_disk;
        private static ManualLogSource s_log;

        // Stand-in only: the BepInEx folder is root/BepInEx; every [BepInPlugin] BaseUnityPlugin type of the
        // assembly is added to the manager object, so its Awake runs.
        public static void LoadPlugins(Assembly assembly, string root)
        {
            Paths.SetRoot(root);
            if (s_console == null)
            {
                s_console = new ConsoleLogListener();
                Logging.Logger.Listeners.Add(s_console);
            }
            string logPath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            if (s_disk == null)
            {
                s_disk = new DiskLogListener(logPath);
                Logging.Logger.Listeners.Add(s_disk);
            }
            else if (s_disk.LogWriter == null || s_disk.FileFullPath != Path.GetFullPath(logPath)) s_disk.Open(logPath, false);
            if (s_log == null) s_log = Logging.Logger.CreateLogSource("BepInEx");
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var types = assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            foreach (Type t in types)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            }
            foreach (Type t in types)
            {
                var info = PluginInfos[t.GetCustomAttribute<BepInPlugin>().GUID];
                s_log.LogInfo("Loading [" + info + "]");
                try { Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(t)); }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    s_log.LogError("Error loading [" + info + "]: " + e);
                }
            }
            s_log.LogMessage("Chainloader startup complete");
        }

        // Stand-in only (for tests): destroys the plugins (OnDestroy runs), forgets them, resets Jotunn's
        // registrations and closes the disk log (the listener stays, reopened by the next load).
        public static void Unload()
        {
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            foreach (BaseUnityPlugin plugin in Plugins)
                Logging.Logger.Sources.Remove(plugin.Logger);
            Plugins.Clear();
            PluginInfos.Clear();
            Jotunn.Main.Unload();
            s_disk?.Dispose();
        }
    }
}
