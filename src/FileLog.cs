/*
 * Writes an info message straight to BepInEx's disk log listener, which it looks up once and
 * caches, falling back to the source's debug output when no disk listener exists or writing fails.
 */
using HarmonyLib;
using UnityEngine;

namespace RavenIsle
{
    internal static class FileLog
    {
        private static BepInEx.Logging.ILogListener s_disk;
        private static bool s_looked;

        internal static void Info(BepInEx.Logging.ManualLogSource src, string msg)
        {
            try
            {
                // The lookup happens only on the first call, so a disk listener registered later
                // is never picked up.
                if (!s_looked)
                {
                    s_looked = true;
                    foreach (var l in BepInEx.Logging.Logger.Listeners)
                        if (l is BepInEx.Logging.DiskLogListener) { s_disk = l; break; }
                }
                if (s_disk != null)
                {
                    s_disk.LogEvent(src, new BepInEx.Logging.LogEventArgs(msg, BepInEx.Logging.LogLevel.Info, src));
                    // Returning here means the message goes only to the disk log, not to other
                    // listeners such as the console.
                    return;
                }
            }
            catch (System.Exception) { }
            try { if (src != null) src.LogDebug(msg); } catch (System.Exception) { }
        }
    }
}
