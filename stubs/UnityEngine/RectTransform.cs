// Stands in for Unity's UnityEngine.RectTransform: a box placed by anchors, pivot, size and position within its parent's box (a root one has none: its anchoredPosition is its localPosition).
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public delegate void ReapplyDrivenProperties(RectTransform driven);
        /// <summary>
        /// In this stub, handlers added to this event are discarded and never called, unlike Unity,
        /// which raises it when driven properties need to be reapplied.
        /// </summary>
        public static event ReapplyDrivenProperties reapplyDrivenProperties { add { } remove { } }

        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        internal Vector2 m_sizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_anchoredPosition;
        // the Canvas on this object, if any (a root canvas drives this box to the screen)
        internal Canvas m_canvas;

        internal RectTransform() { }

        // A root canvas (screen space) covers the screen: its box is the screen over the scale factor, scaled by it.
        // An overlay canvas (or a camera one without a camera) sits in screen pixels, centred; a camera canvas
        // faces its camera at planeDistance, sized so that it fills the camera's view.
        internal override void Drive()
        {
            var c = m_canvas;
            if (!IsAlive(c) || c.renderMode == RenderMode.WorldSpace || !c.isRootCanvas) return;
            float s = c.scaleFactor > 0f ? c.scaleFactor : 1f;
            m_anchorMin = m_anchorMax = Vector2.zero;
            m_pivot = new Vector2(0.5f, 0.5f);
            m_sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            var cam = c.renderMode == RenderMode.ScreenSpaceCamera ? c.worldCamera : null;
            if (!IsAlive(cam) || cam.transform == null)
            {
                m_anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
                m_localScale = new Vector3(s, s, s);
                m_localRotation = Quaternion.identity;
                m_localPosition.z = 0f;
                return;
            }
            var ct = cam.transform;
            float d = c.planeDistance;
            float worldHeight = cam.orthographic ? 2f * cam.orthographicSize : 2f * d * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float k = s * worldHeight / Mathf.Max(1, cam.pixelHeight);
            var wpos = ct.position + ct.forward * d;
            var wrot = ct.rotation;
            if (m_parent == null)
            {
                m_localRotation = wrot;
                m_localScale = new Vector3(k, k, k);
                m_anchoredPosition = new Vector2(wpos.x, wpos.y);
                m_localPosition.z = wpos.z;
            }
            else
            {
                m_localRotation = Quaternion.Inverse(m_parent.rotation) * wrot;
                var ps = m_parent.lossyScale;
                m_localScale = new Vector3(k / (ps.x == 0 ? 1 : ps.x), k / (ps.y == 0 ? 1 : ps.y), k / (ps.z == 0 ? 1 : ps.z));
                var lp = m_parent.InverseTransformPoint(wpos);
                m_anchoredPosition = new Vector2(lp.x, lp.y) - AnchorReferenceRaw(ParentRect());
                m_localPosition.z = lp.z;
            }
        }

        // The box this one is placed in, in the parent's local space: the parent's rect; nothing for a root or under a plain Transform,
        // so a root's anchoredPosition is its localPosition, as in Unity.
        Rect ParentRect()
        {
            if (m_parent is RectTransform p) return p.rect;
            return new Rect(0f, 0f, 0f, 0f);
        }

        Vector2 AnchorReference(Rect pr)
        {
            Drive();
            return AnchorReferenceRaw(pr);
        }
        Vector2 AnchorReferenceRaw(Rect pr)
        {
            var a = m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot);
            return pr.min + Vector2.Scale(pr.size, a);
        }

        internal override Vector3 GetLocalPosition()
        {
            var r = AnchorReference(ParentRect()) + m_anchoredPosition;
            return new Vector3(r.x, r.y, m_localPosition.z);
        }
        internal override void SetLocalPosition(Vector3 v)
        {
            m_anchoredPosition = new Vector2(v.x, v.y) - AnchorReference(ParentRect());
            m_localPosition = new Vector3(0f, 0f, v.z);
            Drive();
        }
        internal void SetLocalPositionRaw(Vector3 v) => SetLocalPosition(v);

        public Rect rect
        {
            get
            {
                Drive();
                var pr = ParentRect();
                var size = Vector2.Scale(pr.size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-Vector2.Scale(m_pivot, size), size);
            }
        }

        public Vector2 anchorMin { get { Drive(); return m_anchorMin; } set { m_anchorMin = value; Changed(); } }
        public Vector2 anchorMax { get { Drive(); return m_anchorMax; } set { m_anchorMax = value; Changed(); } }
        public Vector2 pivot { get { Drive(); return m_pivot; } set { m_pivot = value; Changed(); } }
        public Vector2 sizeDelta { get { Drive(); return m_sizeDelta; } set { m_sizeDelta = value; Changed(); } }
        public Vector2 anchoredPosition { get { Drive(); return m_anchoredPosition; } set { m_anchoredPosition = value; Changed(); } }
        public Vector3 anchoredPosition3D
        {
            get { Drive(); return new Vector3(m_anchoredPosition.x, m_anchoredPosition.y, m_localPosition.z); }
            set { m_anchoredPosition = new Vector2(value.x, value.y); m_localPosition.z = value.z; Changed(); }
        }
        void Changed() { hasChanged = true; Drive(); }

        // The lower-left corner relative to the lower-left anchor, and the upper-right relative to the upper-right anchor.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                m_sizeDelta -= d;
                m_anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot);
                Changed();
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                m_sizeDelta += d;
                m_anchoredPosition += Vector2.Scale(d, m_pivot);
                Changed();
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var pr = ParentRect();
            var sd = sizeDelta;
            sd[i] = size - pr.size[i] * (m_anchorMax[i] - m_anchorMin[i]);
            sizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1f : 0f;
            var amin = anchorMin; amin[i] = a; m_anchorMin = amin;
            var amax = anchorMax; amax[i] = a; m_anchorMax = amax;
            var sd = m_sizeDelta; sd[i] = size; m_sizeDelta = sd;
            var ap = m_anchoredPosition;
            ap[i] = end ? -inset - size * (1f - m_pivot[i]) : inset + size * m_pivot[i];
            m_anchoredPosition = ap;
            Changed();
        }

        // Corners in local space: bottom-left, top-left, top-right, bottom-right.
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void ForceUpdateRectTransforms() => Drive();
        public Object drivenByObject { get; set; }

        internal override void CopyFrom(Transform o)
        {
            base.CopyFrom(o);
            if (o is RectTransform r)
            {
                m_anchorMin = r.m_anchorMin; m_anchorMax = r.m_anchorMax; m_pivot = r.m_pivot;
                m_sizeDelta = r.m_sizeDelta; m_anchoredPosition = r.m_anchoredPosition;
            }
        }
    }
}
