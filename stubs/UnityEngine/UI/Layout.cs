// Stands in for Unity's UI layout (UnityEngine.UI.ILayoutElement and the controller interfaces, LayoutElement, LayoutUtility, LayoutRebuilder):
// a plain layout pass that sizes and places the active children of layout groups, so sizes and positions can be read back.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) =>
            GetLayoutProperty(rect, property, defaultValue, out _);

        // The value the layout elements on the object give: the highest priority wins; among equals the largest; negatives are "not set".
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0f;
            float best = defaultValue;
            int bestPriority = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement e)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = e.layoutPriority;
                if (priority < bestPriority) continue;
                float v = property(e);
                if (v < 0f) continue;
                if (priority > bestPriority) { best = v; bestPriority = priority; source = e; }
                else if (v > best) { best = v; source = e; }
            }
            return best;
        }

        internal static bool Ignored(RectTransform rect)
        {
            foreach (var c in rect.GetComponents<Component>())
                if (c is ILayoutIgnorer i && (!(c is Behaviour b) || b.isActiveAndEnabled) && i.ignoreLayout) return true;
            return false;
        }

        internal static bool HasControllers(RectTransform rect)
        {
            if (rect == null) return false;
            foreach (var c in rect.GetComponents<Component>())
                if (c is ILayoutController && (!(c is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
        public virtual int layoutPriority { get; set; } = 1;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    public class LayoutRebuilder
    {
        // Lays out the tree under layoutRoot at once: widths first (top down), then heights, as Unity's canvas update does.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            bool outer = s_Pass != 0;
            try
            {
                s_Pass = ++s_PassCounter; Control(layoutRoot, 0);
                s_Pass = ++s_PassCounter; Control(layoutRoot, 1);
            }
            finally { if (!outer) s_Pass = 0; }
        }

        // While a pass runs, each group works its sizes out once per axis (they cannot change within the pass).
        private static int s_PassCounter;
        internal static int s_Pass;

        private static readonly List<RectTransform> s_Pending = new List<RectTransform>();
        // The enabled layout groups and size fitters, which lay their trees out each frame.
        private static readonly List<UIBehaviour> s_Controllers = new List<UIBehaviour>();

        internal static void Track(UIBehaviour controller, bool on)
        {
            if (on) { if (!s_Controllers.Contains(controller)) s_Controllers.Add(controller); }
            else s_Controllers.Remove(controller);
        }

        // Layout runs when the canvases are about to draw (each frame after LateUpdate, and on Canvas.ForceUpdateCanvases).
        static LayoutRebuilder() { Canvas.willRenderCanvases += RebuildPending; }

        // Queues the layout root above rect; it is rebuilt when the canvases are next about to draw.
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            var root = Root(rect);
            if (!s_Pending.Contains(root)) s_Pending.Add(root);
        }

        // Rebuilds what was marked and every layout root (a group or size fitter that no outer group lays out) that is
        // active, as Unity does for layouts that changed: outer roots first.
        private static void RebuildPending()
        {
            var roots = new List<RectTransform>(s_Pending);
            s_Pending.Clear();
            s_Controllers.RemoveAll(c => c == null);
            foreach (var c in s_Controllers.ToArray())
            {
                if (!c.isActiveAndEnabled) continue;
                var rt = c.transform as RectTransform;
                if (rt == null) continue;
                var root = Root(rt);
                if (!roots.Contains(root)) roots.Add(root);
            }
            roots.RemoveAll(r => r == null || !r.gameObject.activeInHierarchy);
            roots.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
            foreach (var rt in roots) if (rt != null) ForceRebuildLayoutImmediate(rt);
        }

        private static int Depth(Transform t) { int d = 0; for (; t != null; t = t.parent) d++; return d; }

        // The topmost rect, going up from rect, whose parent still lays it out.
        internal static RectTransform Root(RectTransform rect)
        {
            RectTransform root = rect;
            for (var p = rect.parent as RectTransform; p != null; p = p.parent as RectTransform)
            {
                bool group = false;
                foreach (var c in p.GetComponents<Component>())
                    if (c is ILayoutGroup && ((Behaviour)c).isActiveAndEnabled) { group = true; break; }
                if (!group) break;
                root = p;
            }
            return root;
        }

        // Runs the rect's own controllers (size fitters first, then groups), then goes on into its children.
        private static void Control(RectTransform rect, int axis)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var controllers = new List<ILayoutController>();
            foreach (var c in rect.GetComponents<Component>())
                if (c is ILayoutController lc && (!(c is Behaviour b) || b.isActiveAndEnabled)) controllers.Add(lc);
            if (controllers.Count == 0) return;
            foreach (var lc in controllers) if (lc is ILayoutSelfController) Run(lc, axis);
            foreach (var lc in controllers) if (!(lc is ILayoutSelfController)) Run(lc, axis);
            for (int i = 0; i < rect.childCount; i++) Control(rect.GetChild(i) as RectTransform, axis);
        }

        private static void Run(ILayoutController lc, int axis)
        {
            if (axis == 0) lc.SetLayoutHorizontal();
            else lc.SetLayoutVertical();
        }
    }
}
