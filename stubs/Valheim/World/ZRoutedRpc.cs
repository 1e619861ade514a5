// Stands in for Valheim's ZRoutedRpc: calls by name routed to the server, one peer or everybody; in one process each side's instance receives its calls directly.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    /// <summary>Every side alive in this process: the host-driven server and any client.</summary>
    internal static readonly List<ZRoutedRpc> s_all = new List<ZRoutedRpc>();

    private Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private readonly bool m_server;
    private long m_id;

    public ZRoutedRpc(bool server)
        : this(server, ZDOMan.GetSessionID())
    {
    }

    public ZRoutedRpc(bool server, long id)
    {
        m_server = server;
        m_id = id;
        instance = this;
        s_all.Add(this);
    }

    public long GetUID() => m_id;
    public bool IsServer() => m_server;

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZRoutedRpc srv = s_all.FirstOrDefault(r => r.m_server);
        return srv != null ? srv.m_id : 0L;
    }

    public void Close()
    {
        s_all.Remove(this);
        if (instance == this) instance = s_all.LastOrDefault();
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Sends to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Delivers the call to every side whose id is the target (or to all for Everybody), the sender being this side.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        int hash = methodName.GetStableHashCode();
        foreach (var side in s_all.ToList())
        {
            if (targetPeerID != Everybody && side.m_id != targetPeerID) continue;
            // A call aimed at an object always goes to the one ZNetScene in this process. It
            // therefore runs once for every side that matches the target, which is twice for
            // Everybody when a server and a client are alive. In Valheim, each peer handles the
            // call once, in its own scene.
            if (!targetZDO.IsNone())
            {
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(ZDOMan.instance?.GetZDO(targetZDO)) : null;
                view?.HandleRoutedRPC(m_id, hash, Copy(parameters));
                continue;
            }
            if (side.m_functions.TryGetValue(hash, out var f)) f.Invoke(m_id, Copy(parameters));
        }
    }

    /// <summary>Each receiver reads its own copy of a package, from the start.</summary>
    internal static object[] Copy(object[] parameters)
    {
        var copy = new object[parameters?.Length ?? 0];
        for (int i = 0; i < copy.Length; i++)
            copy[i] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        return copy;
    }

    public abstract class RoutedMethodBase
    {
        public abstract void Invoke(long sender, object[] args);

        protected static T Arg<T>(object[] args, int i)
        {
            if (args == null || i >= args.Length || args[i] == null) return default;
            object a = args[i];
            if (a is T t) return t;
            return (T)Convert.ChangeType(a, typeof(T));
        }
    }

    private sealed class RoutedMethod : RoutedMethodBase
    {
        private readonly Action<long> m_f;
        public RoutedMethod(Action<long> f) { m_f = f; }
        public override void Invoke(long sender, object[] args) => m_f(sender);
    }

    private sealed class RoutedMethod<T> : RoutedMethodBase
    {
        private readonly Action<long, T> m_f;
        public RoutedMethod(Action<long, T> f) { m_f = f; }
        public override void Invoke(long sender, object[] args) => m_f(sender, Arg<T>(args, 0));
    }

    private sealed class RoutedMethod<T, U> : RoutedMethodBase
    {
        private readonly Action<long, T, U> m_f;
        public RoutedMethod(Action<long, T, U> f) { m_f = f; }
        public override void Invoke(long sender, object[] args) => m_f(sender, Arg<T>(args, 0), Arg<U>(args, 1));
    }

    private sealed class RoutedMethod<T, U, V> : RoutedMethodBase
    {
        private readonly Action<long, T, U, V> m_f;
        public RoutedMethod(Action<long, T, U, V> f) { m_f = f; }
        public override void Invoke(long sender, object[] args) => m_f(sender, Arg<T>(args, 0), Arg<U>(args, 1), Arg<V>(args, 2));
    }
}
