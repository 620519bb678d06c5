// Stand-in for the game's ZNetView (a scene object's link to its ZDO, with its RPCs) and ZNetScene (networked prefabs and live instances), for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    // set while building prefab templates so they get no ZDO
    public static bool m_forceDisableInit;
    public bool m_persistent = true;

    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    // a new object gets a ZDO owned by this machine, at its position, keyed by its prefab name
    private void Awake()
    {
        m_functions = new Dictionary<int, Action<long, ZPackage>>();
        m_zdo = null;
        // This stub only skips creating a ZDO and leaves the component in place. The game's
        // ZNetView destroys itself in this case.
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        // A fresh ZDO is always created here. In the game, ZNetScene can hand an existing ZDO to a
        // view it instantiates, so that object reuses that ZDO.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        m_zdo.Persistent = m_persistent;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() { m_zdo = null; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, (T)p.ReadObject(typeof(T)));
    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (s, p) => { T a = (T)p.ReadObject(typeof(T)); f(s, a, (U)p.ReadObject(typeof(U))); };
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // to the object's owner
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, args);

    // to a peer id, or Everybody (every machine, this one included)
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (m_zdo == null) return;
        if (ZRoutedRpc.instance != null) { ZRoutedRpc.instance.InvokeRoutedRPC(target, m_zdo.m_uid, method, args); return; }
        if (target != Everybody && target != ZDOMan.GetSessionID()) return;
        var p = new ZPackage();
        p.WriteArgs(args);
        p.SetPos(0);
        HandleRoutedRPC(ZDOMan.GetSessionID(), method.GetStableHashCode(), p);
    }

    internal void HandleRoutedRPC(long sender, int hash, ZPackage args)
    {
        if (!m_functions.TryGetValue(hash, out var f)) return;
        try { f(sender, args); }
        catch (Exception e) { Debug.LogError("ZNetView: RPC handler failed on " + name + ": " + e); }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    [NonSerialized] private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    /// <summary>
    /// Views are recorded here only as they wake or are removed. The game's ZNetScene also creates
    /// and destroys objects each frame as their ZDOs come into or go out of range, which this stub
    /// never does.
    /// </summary>
    [NonSerialized] private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_namedPrefabs = new Dictionary<int, GameObject>();
        foreach (GameObject p in m_prefabs)
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    public Dictionary<ZDO, ZNetView> GetInstances() => m_instances;

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v.gameObject : null;
    public GameObject FindInstance(ZDOID id) => ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;
    internal ZNetView FindView(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    }

    // removes the object from the world: its ZDO goes too when this machine owns it
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
