// Stand-in for Valheim's ZRoutedRpc (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

// Calls by name between the players of a game. One process: a call to everybody or to this
// session is delivered here at once; a call to another id goes nowhere (recorded in m_sent).
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    public long m_id;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // Stand-in: every call made, newest last (the last 500).
    public List<(long target, string method, object[] parameters)> m_sent = new List<(long, string, object[])>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Record(targetPeerID, methodName, parameters);
        if (targetPeerID == Everybody || targetPeerID == m_id) Handle(m_functions, m_id, methodName, parameters);
    }

    // To an object: its ZNetView's handler.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        Record(targetPeerID, methodName, parameters);
        if (targetPeerID != Everybody && targetPeerID != m_id) return;
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindView(targetZDO) : null;
        if (view != null) Handle(view.m_functions, m_id, methodName, parameters);
    }

    // Stand-in: a call arriving as if another player (sender) had made it.
    public void DeliverFrom(long sender, string methodName, params object[] parameters) => Handle(m_functions, sender, methodName, parameters);

    private void Record(long target, string method, object[] parameters)
    {
        m_sent.Add((target, method, parameters));
        if (m_sent.Count > 500) m_sent.RemoveAt(0);
    }

    // The handler gets its values as the network would hand them over: a package arrives as a new one, read from its start.
    public static void Handle(Dictionary<int, Delegate> functions, long sender, string methodName, object[] parameters)
    {
        if (!functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            args[i + 1] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        }
        try
        {
            f.DynamicInvoke(args);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
