// Stands in for Unity's UnityEngine.RectTransformUtility: real geometry between screen points and RectTransform boxes (a null camera is an overlay canvas: world = screen pixels).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Turns screen points into points on a RectTransform's plane by casting a ray, from the camera
    /// or straight along +z when the camera is null, then tests the local point against the rect.
    /// </summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
            => cam != null ? cam.ScreenPointToRay(screenPos) : new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);

        // Where the line of sight through the screen point meets the box's plane.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            var ray = ScreenPointToRay(cam, screenPoint);
            var normal = rect.rotation * Vector3.back;
            var p0 = rect.position;
            float denom = Vector3.Dot(ray.direction, normal);
            if (Math.Abs(denom) < 1e-6f) return false;
            // A plane behind the ray's start gives a negative t, and the method still returns true
            // here, whereas Unity's plane raycast reports no hit for it.
            float t = Vector3.Dot(p0 - ray.origin, normal) / denom;
            worldPoint = ray.GetPoint(t);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var w)) return false;
            localPoint = rect.InverseTransformPoint(w);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null, Vector4.zero);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint, cam, Vector4.zero);
        // offset widens the box: left, bottom, right, top (Unity's raycast padding, inward positive).
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset)
        {
            if (rect == null || !ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p)) return false;
            var r = rect.rect;
            return p.x >= r.xMin + offset.x && p.x <= r.xMax - offset.z && p.y >= r.yMin + offset.y && p.y <= r.yMax - offset.w;
        }

        /// <summary>
        /// The transform and canvas are ignored and the point is always rounded to whole units,
        /// while Unity snaps it to the canvas's pixels.
        /// </summary>
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas)
            => new Vector2(Mathf.Round(point.x), Mathf.Round(point.y));
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform.rect;

        // The box around the children of `child`'s subtree, in `root`'s local space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            bool any = false;
            foreach (RectTransform rt in child.GetComponentsInChildren<RectTransform>())
            {
                rt.GetWorldCorners(corners);
                foreach (var c in corners)
                {
                    var l = root.InverseTransformPoint(c);
                    min = Vector3.Min(min, l); max = Vector3.Max(max, l);
                    any = true;
                }
            }
            if (!any) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(); b.SetMinMax(min, max); return b;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);

        // Mirrors the box's layout on an axis (pivot, anchors and position).
        public static void FlipLayoutOnAxis(RectTransform rect, int axis, bool keepPositioning, bool recursive)
        {
            if (rect == null) return;
            if (recursive) foreach (Transform c in rect) if (c is RectTransform rc) FlipLayoutOnAxis(rc, axis, false, true);
            var pivot = rect.pivot; pivot[axis] = 1f - pivot[axis]; rect.pivot = pivot;
            if (keepPositioning) return;
            var ap = rect.anchoredPosition; ap[axis] = -ap[axis]; rect.anchoredPosition = ap;
            var amin = rect.anchorMin; var amax = rect.anchorMax;
            float t = amin[axis]; amin[axis] = 1f - amax[axis]; amax[axis] = 1f - t;
            rect.anchorMin = amin; rect.anchorMax = amax;
        }
        public static void FlipLayoutAxes(RectTransform rect, bool keepPositioning, bool recursive)
        {
            if (rect == null) return;
            if (recursive) foreach (Transform c in rect) if (c is RectTransform rc) FlipLayoutAxes(rc, false, true);
            Vector2 S(Vector2 v) => new Vector2(v.y, v.x);
            rect.pivot = S(rect.pivot);
            rect.sizeDelta = S(rect.sizeDelta);
            if (keepPositioning) return;
            rect.anchoredPosition = S(rect.anchoredPosition);
            rect.anchorMin = S(rect.anchorMin);
            rect.anchorMax = S(rect.anchorMax);
        }
    }
}
