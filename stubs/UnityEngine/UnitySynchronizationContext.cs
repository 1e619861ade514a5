// Stands in for Unity's UnitySynchronizationContext: the main thread's context, so that work posted to it (the continuation
// of an awaited task, a BackgroundWorker's completion) runs on the frame loop, after Update, as in Unity.
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        static UnitySynchronizationContext s_current;
        readonly List<(SendOrPostCallback call, object state)> m_queue = new List<(SendOrPostCallback, object)>();

        // A fresh engine gets a fresh context on the thread that runs its frames; what was posted to the last one is dropped.
        internal static void Install() => SetSynchronizationContext(s_current = new UnitySynchronizationContext());

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_queue) m_queue.Add((d, state));
        }

        // Runs what was posted before this call; a throwing piece of work is logged and the rest goes on.
        internal static void ExecuteTasks()
        {
            if (s_current == null) return;
            List<(SendOrPostCallback call, object state)> work;
            lock (s_current.m_queue) { work = new List<(SendOrPostCallback, object)>(s_current.m_queue); s_current.m_queue.Clear(); }
            foreach (var w in work)
            {
                try { w.call(w.state); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }
    }
}
