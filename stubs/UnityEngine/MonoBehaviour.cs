// Stands in for Unity's UnityEngine.MonoBehaviour: script components with lifecycle messages, coroutines and delayed calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public bool runInEditMode { get; set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Coroutines.Start(co);
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Lifecycle.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) throw new ArgumentException("Coroutine '" + methodName + "' couldn't be started!");
            var e = m.Invoke(this, value == null ? null : new[] { value }) as IEnumerator;
            if (e == null) return null;
            var co = StartCoroutine(e);
            if (co != null) co.m_methodName = methodName;
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in Coroutines.s_all.ToList()) if (c.m_owner == this && c.m_root == routine) c.Stop();
        }
        public void StopCoroutine(string methodName)
        {
            foreach (var c in Coroutines.s_all.ToList()) if (c.m_owner == this && c.m_methodName == methodName) c.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (var c in Coroutines.s_all.ToList()) if (c.m_owner == this) c.Stop();
        }

        // ---- delayed calls by name ----
        public void Invoke(string methodName, float time) => Lifecycle.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Lifecycle.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Lifecycle.s_invokes.RemoveAll(i => i.owner == this);
        public void CancelInvoke(string methodName) => Lifecycle.s_invokes.RemoveAll(i => i.owner == this && i.method == methodName);
        public bool IsInvoking() => Lifecycle.s_invokes.Any(i => i.owner == this);
        public bool IsInvoking(string methodName) => Lifecycle.s_invokes.Any(i => i.owner == this && i.method == methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    // A running coroutine: a stack of enumerators (nested IEnumerators run inside their caller) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        internal string m_methodName;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_waitFrame;
        internal float m_resumeAt;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { m_owner = owner; m_root = root; m_stack.Push(root); }

        internal void Stop() { m_done = true; m_stack.Clear(); m_wait = null; }

        // Whether what it waits for has come, in the given phase of the frame.
        internal bool Ready(bool endOfFrame)
        {
            switch (m_wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case null: return !endOfFrame && Time.frameCount > m_waitFrame;
                case WaitForSeconds _: return !endOfFrame && Time.frameCount > m_waitFrame && Time.time >= m_resumeAt;
                case WaitForSecondsRealtime _: return !endOfFrame && Time.frameCount > m_waitFrame && Time.realtimeSinceStartup >= m_resumeAt;
                case CustomYieldInstruction c: return !endOfFrame && !c.keepWaiting;
                case Coroutine other: return !endOfFrame && other.m_done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                // WaitForFixedUpdate lands in this default case and resumes on the next frame
                // after Update, unlike Unity, which resumes it after a FixedUpdate step.
                default: return !endOfFrame && Time.frameCount > m_waitFrame;
            }
        }

        // Runs the coroutine up to its next wait (or its end).
        internal void Step()
        {
            while (!m_done && m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, m_owner); Stop(); return; }
                if (m_done) return;
                if (!more) { m_stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = y;
                m_waitFrame = Time.frameCount;
                if (y is WaitForSeconds ws) m_resumeAt = Time.time + ws.m_Seconds;
                else if (y is WaitForSecondsRealtime wr) m_resumeAt = Time.realtimeSinceStartup + wr.waitTime;
                return;
            }
            m_done = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_until) return true;
                m_until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// Progress jumps from 0 to 1 here, while Unity reports values in between and holds at 0.9
        /// while scene activation is not allowed.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        /// <summary>
        /// This flag is stored but never read, so it holds nothing back, unlike Unity, where false
        /// keeps isDone false until it is set back to true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else m_completed += value; }
            remove { m_completed -= value; }
        }
        Action<AsyncOperation> m_completed;
        internal void Finish() { isDone = true; m_completed?.Invoke(this); m_completed = null; }
    }

    internal static class Coroutines
    {
        internal static readonly List<Coroutine> s_all = new List<Coroutine>();

        internal static void Start(Coroutine co)
        {
            s_all.Add(co);
            co.Step();
            if (co.m_done) s_all.Remove(co);
        }

        // Resumes each coroutine whose wait is over, in the normal (after Update) or end-of-frame phase.
        internal static void Run(bool endOfFrame)
        {
            foreach (var co in s_all.ToList())
            {
                if (co.m_done) continue;
                var o = co.m_owner;
                if (!Object.IsAlive(o) || o.m_gameObject == null || !o.m_gameObject.activeInHierarchy) { co.Stop(); continue; }
                if (co.Ready(endOfFrame)) co.Step();
            }
            s_all.RemoveAll(c => c.m_done);
        }
    }
}
