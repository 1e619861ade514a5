// Stands in for Unity's UnityEngine.UI.GraphicRaycaster: finds the active, raycast-target graphics of its canvas (those whose nearest canvas
// it is) whose rect holds a screen point, topmost first (higher canvas sorting order, then later in the hierarchy).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        private Canvas m_Canvas;
        private Canvas canvas => m_Canvas != null ? m_Canvas : m_Canvas = GetComponent<Canvas>();

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null)) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        // The raycaster that hits a graphic: the one on its nearest enabled canvas (a nested canvas needs its own).
        private static GraphicRaycaster Owner(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c == null || !c.isActiveAndEnabled) continue;
                var r = t.GetComponent<GraphicRaycaster>();
                return r != null && r.isActiveAndEnabled ? r : null;
            }
            return null;
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            Camera cam = eventCamera;
            Vector2 pos = eventData.position;

            var hits = new List<Graphic>();
            foreach (var g in GetComponentsInChildren<Graphic>(false))
            {
                if (g == null || !g.raycastTarget || !g.IsActive()) continue;
                if (Owner(g.transform) != this) continue;
                var rt = g.rectTransform;
                if (rt == null || !RectTransformUtility.RectangleContainsScreenPoint(rt, pos, cam)) continue;
                if (!g.Raycast(pos, cam)) continue;
                hits.Add(g);
            }
            // later in the hierarchy is drawn over earlier: it comes first
            hits.Sort((a, b) => UIOrder.Compare(b.transform, a.transform));
            for (int i = 0; i < hits.Count; i++)
            {
                var g = hits[i];
                var sorting = UIOrder.SortingCanvas(g.transform);
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    distance = 0f,
                    index = resultAppendList.Count,
                    depth = hits.Count - i,
                    sortingLayer = sorting != null ? sorting.sortingLayerID : 0,
                    sortingOrder = sorting != null ? sorting.sortingOrder : 0,
                    screenPosition = pos,
                    worldPosition = new Vector3(pos.x, pos.y, 0f),
                });
            }
        }
    }
}
