// Stands in for Valheim's ZNetView and ZNetScene: the link between a world object and its ZDO, its calls by name, and the table of prefabs and live instances.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private readonly Dictionary<int, ZRoutedRpc.RoutedMethodBase> m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethodBase>();

    /// <summary>Gets a ZDO of its own (unless made while init is off, as a preview copy is), named by the object's prefab.</summary>
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_zdo == null)
        {
            string prefab = Utils.GetPrefabName(gameObject);
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;

    public void ResetZDO() => m_zdo = null;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void SetPersistent(bool persistent) => m_zdo?.SetPersistent(persistent);

    public void Destroy()
    {
        ZNetScene.instance?.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new Routed0(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new Routed1<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new Routed2<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new Routed3<T, U, V>(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls the object's own handler (it is owned in this process), the sender being this session.</summary>
    public void InvokeRPC(string method, params object[] parameters)
        => InvokeRPC(ZNetView.Everybody, method, parameters);

    public const long Everybody = 0L;

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // In this stub, targetID is never read: the handler registered on this same view always
        // runs at once, with this session as the sender. Valheim instead hands the call to
        // ZRoutedRpc, which delivers it to the peer that targetID names.
        HandleRoutedRPC(ZDOMan.GetSessionID(), method.GetStableHashCode(), ZRoutedRpc.Copy(parameters));
    }

    internal void HandleRoutedRPC(long sender, int hash, object[] args)
    {
        if (m_functions.TryGetValue(hash, out var f)) f.Invoke(sender, args);
    }

    private sealed class Routed0 : ZRoutedRpc.RoutedMethodBase
    {
        private readonly Action<long> m_f;
        public Routed0(Action<long> f) { m_f = f; }
        public override void Invoke(long sender, object[] args) => m_f(sender);
    }

    private sealed class Routed1<T> : ZRoutedRpc.RoutedMethodBase
    {
        private readonly Action<long, T> m_f;
        public Routed1(Action<long, T> f) { m_f = f; }
        public override void Invoke(long sender, object[] args) => m_f(sender, Arg<T>(args, 0));
    }

    private sealed class Routed2<T, U> : ZRoutedRpc.RoutedMethodBase
    {
        private readonly Action<long, T, U> m_f;
        public Routed2(Action<long, T, U> f) { m_f = f; }
        public override void Invoke(long sender, object[] args) => m_f(sender, Arg<T>(args, 0), Arg<U>(args, 1));
    }

    private sealed class Routed3<T, U, V> : ZRoutedRpc.RoutedMethodBase
    {
        private readonly Action<long, T, U, V> m_f;
        public Routed3(Action<long, T, U, V> f) { m_f = f; }
        public override void Invoke(long sender, object[] args) => m_f(sender, Arg<T>(args, 0), Arg<U>(args, 1), Arg<V>(args, 2));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        RebuildNames();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Fills the name table from m_prefabs and m_nonNetViewPrefabs (call again after adding prefabs).</summary>
    public void RebuildNames()
    {
        m_namedPrefabs.Clear();
        foreach (var go in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (go != null) m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var go)) return go;
        foreach (var p in m_prefabs)
            if (p != null && p.name.GetStableHashCode() == hash)
            {
                m_namedPrefabs[hash] = p;
                return p;
            }
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        if (zdo != null) m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo)
    {
        if (zdo != null) m_instances.Remove(zdo);
    }

    /// <summary>Removes the object and, for a networked one, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Nothing streams in here: every zone is ready as soon as it is asked for.</summary>
    public bool IsAreaReady(Vector3 point) => true;

    public static bool InActiveArea(Vector2i zone, Vector3 areaPoint) => InActiveArea(zone, ZoneSystem.GetZone(areaPoint), ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2);

    public static bool InActiveArea(Vector2i zone, Vector2i areaZone, int area)
        => Math.Abs(zone.x - areaZone.x) <= area && Math.Abs(zone.y - areaZone.y) <= area;

}
