// Stand-in for Valheim's ZNetView (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

// A networked object's link to its ZDO, and its RPC handlers.
public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent;

    public ZDO m_zdo;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // Made by ZNetScene for a ZDO: bound to that ZDO. Made any other way: a new ZDO of its prefab.
    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.Created = true;
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    // To the owner (this session), or to everybody.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }
}
