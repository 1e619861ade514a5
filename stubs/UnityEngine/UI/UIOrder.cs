// Stand-in helper for Unity's UI draw order: compares transforms in hierarchy order (later drawn over earlier) and finds the canvas that sorts a transform.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    internal static class UIOrder
    {
        // The path of sibling indices from the root down, the root's own order first.
        internal static List<int> Path(Transform t)
        {
            var path = new List<int>();
            Transform top = t;
            for (; t != null; t = t.parent)
            {
                if (t.parent == null) { top = t; break; }
                path.Add(t.GetSiblingIndex());
            }
            path.Add(top != null ? top.gameObject.GetInstanceID() : 0);
            path.Reverse();
            return path;
        }

        // Negative when a comes before b in hierarchy order (a parent before its children).
        internal static int Compare(Transform a, Transform b)
        {
            var pa = Path(a); var pb = Path(b);
            for (int i = 0; i < pa.Count && i < pb.Count; i++)
                if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
            return pa.Count.CompareTo(pb.Count);
        }

        // The canvas whose sorting order decides where t is drawn: the nearest that overrides sorting, else the root canvas.
        internal static Canvas SortingCanvas(Transform t)
        {
            Canvas last = null;
            for (; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c == null || !c.enabled) continue;
                if (c.overrideSorting) return c;
                last = c;
            }
            return last;
        }
    }
}
