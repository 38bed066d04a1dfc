using System.Collections.Generic;
using UnityEngine;

namespace RavenIsle;

// What Munin's plan is decided from, so MuninPlan stays pure.
public class MuninState
{
    public bool IntroHeard, HeirloomsMissing, HoardsComplete, RavenstoneComplete, SkullDue;
    public System.Collections.Generic.List<string> MainIds = new System.Collections.Generic.List<string>();
    public System.Collections.Generic.HashSet<string> Complete = new System.Collections.Generic.HashSet<string>();
    public System.Collections.Generic.HashSet<string> Claimed = new System.Collections.Generic.HashSet<string>();
}

// What Munin's talk shows, kept pure: the order of the steps IS the
// reward order, and one talk can claim every finished step in one go.
public static class MuninPlan
{
    // The step to tell now, given the state and the steps already given
    // in this talk ('done', may be null).
    public static string Next(MuninState s, HashSet<string> done)
    {
        if (!s.IntroHeard) return "intro";
        if (s.HeirloomsMissing && (done == null || !done.Contains("heirlooms"))) return "heirlooms";
        // The main chain is one at a time, in order: at the first
        // not-yet-claimed quest, a completed one is claimed, otherwise
        // it is the task to tell (after any other rewards due).
        string ask = null;
        foreach (string id in s.MainIds)
        {
            if (s.Claimed.Contains(id)) continue;
            if (s.Complete.Contains(id)) return "claim:" + id;
            ask = id;
            break;
        }
        if (!s.Claimed.Contains("hoards") && s.HoardsComplete) return "claim:hoards";
        if (!s.Claimed.Contains("ravenstone") && s.RavenstoneComplete) return "claim:ravenstone";
        if (s.SkullDue && (done == null || !done.Contains("skull"))) return "skull";
        return ask == null ? "quiet" : "task:" + ask;
    }

    // Whether the step ends the talk.
    public static bool Final(string step) { return step.StartsWith("task:") || step == "quiet"; }

    // What one talk shows, in order (the rewards, then what to do). With
    // 'all' off only the first step; a step that comes up again ends it.
    public static List<string> Sequence(MuninState s, bool all)
    {
        List<string> seq = new();
        HashSet<string> seen = new();
        for (int i = 0; i < 30; i++)
        {
            string step = Next(s, seen);
            if (seen.Contains(step)) break;
            seq.Add(step); seen.Add(step);
            if (!all || Final(step)) break;
            // What the step changes, so the next one can follow in the same talk.
            if (step == "intro") s.IntroHeard = true;
            else if (step == "heirlooms") s.HeirloomsMissing = false;
            else if (step == "skull") s.SkullDue = false;
            else if (step.StartsWith("claim:")) s.Claimed.Add(step.Substring(6));
        }
        return seq;
    }

    public static string PageTitle(string topic, int index, int count)
    {
        return count <= 1 ? topic : topic + " (" + (index + 1) + "/" + count + ")";
    }
}

// Munin's talk is shown a page at a time, each shown when the reading
// player closes the previous one.
public static class MuninPages
{
    private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> s_queue;
    private static int s_next;
    private static float s_shownAt;
    private static bool s_seen;
    private static float s_closedAt = -1f; // then a short pause before the next page

    public static void Start(Player p, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> pages)
    {
        s_queue = null;
        if (pages == null || pages.Count == 0) return;
        s_queue = pages; s_next = 0;
        ShowNext();
    }

    private static void ShowNext()
    {
        System.Collections.Generic.KeyValuePair<string, string> page = s_queue[s_next];
        if (TextViewer.instance != null) TextViewer.instance.ShowText(TextViewer.Style.Raven, MuninPlan.PageTitle(page.Key, s_next, s_queue.Count), page.Value, true);
        s_next++;
        s_closedAt = -1f;
        s_seen = false;
        s_shownAt = Time.time;
        if (s_next >= s_queue.Count) s_queue = null;
    }

    public static void Tick(Player p)
    {
        if (s_queue == null) return;
        // Once the reading player has closed a page, the next one follows
        // a moment later. Walked away from Munin: the rest are dropped.
        if (TextViewer.instance != null && TextViewer.instance.IsVisible()) { s_seen = true; s_closedAt = -1f; return; }
        if (!s_seen && Time.time - s_shownAt < 2f) return;
        if (s_closedAt < 0f) { s_closedAt = Time.time; return; }
        if (Time.time - s_closedAt < 0.3f) return;
        if (p == null || p.IsDead() || !Keeper.Near(p.transform.position, 15f))
        {
            RavenIslePlugin.Log.LogInfo("Munin talk: " + (s_queue.Count - s_next) + " more page(s) dropped (you walked away); the rewards were already given, and the next talk shows what's still due");
            s_queue = null;
            return;
        }
        ShowNext();
    }

    public static void ResetSession()
    {
        s_queue = null;
    }

    // Whether a page is queued or on screen.
    public static bool Active
    {
        get { return s_queue != null || TextViewer.instance != null && TextViewer.instance.IsVisible(); }
    }
}
