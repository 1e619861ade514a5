// Stands in for Unity's player loop: sends the lifecycle messages (found by reflection, as Unity does), runs frames and destroys at frame end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        // set while Instantiate builds a copy, so that no message is sent before the copy is whole
        internal static bool s_building;
        internal static bool s_inFrame;

        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<Object> s_destroyQueue = new List<Object>();
        static readonly List<(Object obj, float at)> s_destroyLater = new List<(Object, float)>();
        internal static readonly List<(MonoBehaviour owner, string method, float at, float repeat)> s_invokes = new List<(MonoBehaviour, string, float, float)>();

        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == argCount && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }

        static MethodInfo Message(Type type, string name)
        {
            if (!s_methods.TryGetValue((type, name), out var m))
                s_methods[(type, name)] = m = FindMethod(type, name, 0);
            return m;
        }

        internal static bool Has(Behaviour b, string message) => Message(b.GetType(), message) != null;

        // Sends a parameterless message; a throwing message is logged, as Unity does, and the rest goes on.
        internal static void Call(Behaviour b, string message)
        {
            var m = Message(b.GetType(), message);
            if (m == null) return;
            object r;
            try { r = m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); return; }
            // Any message that returns an IEnumerator is started as a coroutine here, while Unity
            // allows that for Start and some event messages but reports an error for Awake,
            // Update, LateUpdate and FixedUpdate.
            if (r is IEnumerator e2 && b is MonoBehaviour mb && Object.IsAlive(mb)) mb.StartCoroutine(e2);
        }

        internal static void Send(MonoBehaviour b, string message, object value)
        {
            var m = FindMethod(b.GetType(), message, 1) ?? FindMethod(b.GetType(), message, 0);
            // A method that does not exist is skipped silently here, while Unity logs an error
            // that the invoked method couldn't be called.
            if (m == null) return;
            try { m.Invoke(b, m.GetParameters().Length == 1 ? new[] { value } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); }
        }

        // Brings a behaviour's state in line with its object: Awake on first activation, then OnEnable / OnDisable.
        internal static void Refresh(Component c)
        {
            if (!(c is Behaviour b) || b.m_destroyed || b.m_gameObject == null) return;
            var go = b.m_gameObject;
            bool active = go.activeInHierarchy;
            if (active && !b.m_awoken)
            {
                b.m_awoken = true;
                Call(b, "Awake");
                if (b.m_destroyed || b.m_gameObject == null) return;
                active = go.activeInHierarchy;
            }
            bool want = active && b.m_enabled;
            if (want && !b.m_onEnabled)
            {
                b.m_onEnabled = true;
                Call(b, "OnEnable");
            }
            else if (!want && b.m_onEnabled)
            {
                b.m_onEnabled = false;
                Call(b, "OnDisable");
            }
            if (!active && b is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        // Sends a message to the running behaviours of an object and all below it.
        internal static void SendDown(GameObject go, string message)
        {
            if (go == null || go.m_destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToList()) if (c is Behaviour b && b.m_onEnabled && !b.m_destroyed && !(b is CanvasGroup)) Call(b, message);
            foreach (var ch in go.m_transform.m_children.ToList()) if (ch.m_gameObject != null) SendDown(ch.m_gameObject, message);
        }

        internal static void RefreshTree(GameObject go)
        {
            if (go == null || go.m_destroyed) return;
            foreach (var c in go.m_components.ToList()) Refresh(c);
            foreach (var ch in go.m_transform.m_children.ToList()) if (ch.m_gameObject != null) RefreshTree(ch.m_gameObject);
        }

        internal static void Teardown(Behaviour b, bool wasActive)
        {
            if (b.m_destroyed) return;
            if (b.m_onEnabled) { b.m_onEnabled = false; Call(b, "OnDisable"); }
            if (b is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
            if (b.m_awoken) { b.m_awoken = false; Call(b, "OnDestroy"); }
        }

        internal static void QueueDestroy(Object o) => s_destroyQueue.Add(o);
        internal static void DestroyLater(Object o, float at) => s_destroyLater.Add((o, at));

        internal static void AddInvoke(MonoBehaviour b, string method, float time, float repeat) => s_invokes.Add((b, method, Time.time + Math.Max(0f, time), repeat));

        // every behaviour ever made, in the order made; the destroyed are dropped as frames go
        internal static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static List<Behaviour> Behaviours()
        {
            s_behaviours.RemoveAll(b => b.m_destroyed);
            return s_behaviours.ToList();
        }

        static bool Runs(Behaviour b) => Object.IsAlive(b) && b.m_gameObject != null && b.m_enabled && b.m_onEnabled && b.m_gameObject.activeInHierarchy;

        static void StartPending()
        {
            foreach (var b in Behaviours())
                if (!b.m_started && Runs(b))
                {
                    b.m_started = true;
                    Call(b, "Start");
                }
        }

        // One frame: Start for new behaviours, the fixed steps due (FixedUpdate), Update, delayed calls and coroutines, LateUpdate, canvases and cameras, end-of-frame coroutines, then destruction.
        internal static void Frame()
        {
            s_inFrame = true;
            try
            {
                StartPending();
                for (int n = Time.FixedStepsDue(); n > 0; n--)
                {
                    Time.EnterFixed(true);
                    try { foreach (var b in Behaviours()) if (b.m_started && Runs(b) && Has(b, "FixedUpdate")) Call(b, "FixedUpdate"); }
                    finally { Time.EnterFixed(false); }
                }
                foreach (var b in Behaviours()) if (b.m_started && Runs(b)) Call(b, "Update");
                RunInvokes();
                // Coroutines that yield WaitForFixedUpdate are resumed only here, after Update,
                // and not after the fixed steps above as in Unity, because Coroutine.Ready treats
                // that yield like a plain wait for the next frame.
                Coroutines.Run(false);
                UnitySynchronizationContext.ExecuteTasks();
                StartPending();
                foreach (var b in Behaviours()) if (b.m_started && Runs(b)) Call(b, "LateUpdate");
                Canvas.ForceUpdateCanvases();
                foreach (var cam in Object.s_live.Values.OfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToList()) cam.Render();
                Coroutines.Run(true);
                FlushDestroys();
            }
            finally { s_inFrame = false; }
        }

        static void RunInvokes()
        {
            foreach (var inv in s_invokes.ToList())
            {
                if (!s_invokes.Contains(inv) || inv.at > Time.time) continue;
                s_invokes.Remove(inv);
                if (!Object.IsAlive(inv.owner)) continue;
                if (inv.repeat >= 0f) s_invokes.Add((inv.owner, inv.method, inv.at + Math.Max(inv.repeat, 0.0001f), inv.repeat));
                Send(inv.owner, inv.method, null);
            }
        }

        internal static void FlushDestroys()
        {
            foreach (var d in s_destroyLater.ToList())
                if (d.at <= Time.time) { s_destroyLater.Remove(d); Object.Destroy(d.obj); }
            while (s_destroyQueue.Count > 0)
            {
                var list = s_destroyQueue.ToList();
                s_destroyQueue.Clear();
                foreach (var o in list) if (Object.IsAlive(o)) o.DestroyNow();
            }
        }

        internal static void SendToAll(string message)
        {
            foreach (var b in Behaviours()) if (Object.IsAlive(b) && b.m_gameObject != null && b.m_gameObject.activeInHierarchy) Call(b, message);
        }

        internal static void Clear()
        {
            s_destroyQueue.Clear();
            s_destroyLater.Clear();
            s_invokes.Clear();
            Coroutines.s_all.Clear();
            s_behaviours.Clear();
        }
    }
}
