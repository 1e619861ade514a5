// Stands in for Unity's UI layout groups and fitters (UnityEngine.UI.LayoutGroup, HorizontalLayoutGroup, VerticalLayoutGroup, GridLayoutGroup,
// ContentSizeFitter, AspectRatioFitter): each sizes and places rects from the children's min/preferred/flexible sizes, padding and spacing.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        private RectOffset m_Padding = new RectOffset();
        private TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        // The padding's values kept as numbers too, so that a copy of the group (Instantiate) starts with the same padding.
        private int m_PadLeft, m_PadRight, m_PadTop, m_PadBottom, m_PadOwner;

        public RectOffset padding
        {
            get
            {
                if (m_PadOwner != GetInstanceID())
                {
                    m_Padding = new RectOffset(m_PadLeft, m_PadRight, m_PadTop, m_PadBottom);
                    m_PadOwner = GetInstanceID();
                }
                m_PadLeft = m_Padding.left; m_PadRight = m_Padding.right; m_PadTop = m_Padding.top; m_PadBottom = m_Padding.bottom;
                return m_Padding;
            }
            set
            {
                m_Padding = value ?? new RectOffset();
                m_PadOwner = GetInstanceID();
                m_PadLeft = m_Padding.left; m_PadRight = m_Padding.right; m_PadTop = m_Padding.top; m_PadBottom = m_Padding.bottom;
                SetDirty();
            }
        }
        public TextAnchor childAlignment { get => m_ChildAlignment; set { m_ChildAlignment = value; SetDirty(); } }

        protected RectTransform rectTransform => transform as RectTransform;

        // The children laid out: active rects not marked to be ignored.
        protected List<RectTransform> rectChildren
        {
            get
            {
                // Unity fills a cached list in CalculateLayoutInputHorizontal. This stub builds a
                // new list on every read.
                var list = new List<RectTransform>();
                var rt = rectTransform;
                if (rt == null) return list;
                for (int i = 0; i < rt.childCount; i++)
                {
                    var c = rt.GetChild(i) as RectTransform;
                    if (c == null || !c.gameObject.activeInHierarchy || LayoutUtility.Ignored(c)) continue;
                    list.Add(c);
                }
                return list;
            }
        }

        // Totals per axis (0 = width, 1 = height), worked out by CalculateLayoutInput*.
        private Vector2 m_TotalMin, m_TotalPreferred, m_TotalFlexible;

        public abstract void CalculateLayoutInputVertical();
        public virtual void CalculateLayoutInputHorizontal() { }
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        /// <summary>
        /// Unity's getters only return the stored totals. Each read here first reruns the matching
        /// CalculateLayoutInput*, and AlreadyCalculated limits that to one run per pass.
        /// </summary>
        public virtual float minWidth { get { CalculateLayoutInputHorizontal(); return GetTotalMinSize(0); } }
        public virtual float preferredWidth { get { CalculateLayoutInputHorizontal(); return GetTotalPreferredSize(0); } }
        public virtual float flexibleWidth { get { CalculateLayoutInputHorizontal(); return GetTotalFlexibleSize(0); } }
        public virtual float minHeight { get { CalculateLayoutInputVertical(); return GetTotalMinSize(1); } }
        public virtual float preferredHeight { get { CalculateLayoutInputVertical(); return GetTotalPreferredSize(1); } }
        public virtual float flexibleHeight { get { CalculateLayoutInputVertical(); return GetTotalFlexibleSize(1); } }
        public virtual int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => axis == 0 ? m_TotalMin.x : m_TotalMin.y;
        protected float GetTotalPreferredSize(int axis) => axis == 0 ? m_TotalPreferred.x : m_TotalPreferred.y;
        protected float GetTotalFlexibleSize(int axis) => axis == 0 ? m_TotalFlexible.x : m_TotalFlexible.y;

        [System.NonSerialized] private int m_PassX, m_PassY;

        // True when the sizes on this axis were already worked out in the running layout pass (and marks them so otherwise).
        protected bool AlreadyCalculated(int axis)
        {
            int pass = LayoutRebuilder.s_Pass;
            if (pass == 0) return false;
            if (axis == 0) { if (m_PassX == pass) return true; m_PassX = pass; }
            else { if (m_PassY == pass) return true; m_PassY = pass; }
            return false;
        }

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            if (axis == 0) { m_TotalMin.x = totalMin; m_TotalPreferred.x = totalPreferred; m_TotalFlexible.x = totalFlexible; }
            else { m_TotalMin.y = totalMin; m_TotalPreferred.y = totalPreferred; m_TotalFlexible.y = totalFlexible; }
        }

        protected static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
        protected static Vector2 With(Vector2 v, int axis, float value) { if (axis == 0) v.x = value; else v.y = value; return v; }
        protected float RectSize(int axis) { var rt = rectTransform; return rt == null ? 0f : axis == 0 ? rt.rect.width : rt.rect.height; }

        // Where along an axis the children sit inside spare room: 0 start, 0.5 middle, 1 end.
        protected float GetAlignmentOnAxis(int axis)
        {
            int a = (int)childAlignment;
            return axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
        }

        // The offset from the start edge of the first child when the children need requiredSpaceWithoutPadding.
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float surplus = RectSize(axis) - required;
            return (axis == 0 ? padding.left : padding.top) + surplus * GetAlignmentOnAxis(axis);
        }

        // Places a child along an axis measuring from the parent's top-left corner, keeping its size.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxisWithScale(rect, axis, pos, 1f);
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float scaleFactor)
        {
            if (rect == null) return;
            // Unity also registers the driven anchors, position and size with a
            // DrivenRectTransformTracker, which locks them in the Inspector. This stub does not.
            Pin(rect);
            float size = Get(rect.sizeDelta, axis);
            Vector2 p = rect.anchoredPosition;
            p = With(p, axis, axis == 0 ? pos + size * Get(rect.pivot, axis) * scaleFactor : -pos - size * (1f - Get(rect.pivot, axis)) * scaleFactor);
            rect.anchoredPosition = p;
        }

        // Places and sizes a child along an axis measuring from the parent's top-left corner.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) => SetChildAlongAxisWithScale(rect, axis, pos, size, 1f);
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float size, float scaleFactor)
        {
            if (rect == null) return;
            Pin(rect);
            rect.sizeDelta = With(rect.sizeDelta, axis, size);
            Vector2 p = rect.anchoredPosition;
            p = With(p, axis, axis == 0 ? pos + size * Get(rect.pivot, axis) * scaleFactor : -pos - size * (1f - Get(rect.pivot, axis)) * scaleFactor);
            rect.anchoredPosition = p;
        }

        // A laid-out child is anchored to the parent's top-left corner.
        private static void Pin(RectTransform rect)
        {
            if (rect.anchorMin != new Vector2(0f, 1f)) rect.anchorMin = new Vector2(0f, 1f);
            if (rect.anchorMax != new Vector2(0f, 1f)) rect.anchorMax = new Vector2(0f, 1f);
        }

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, int axis) => SetLayoutInputForAxis(totalMin, totalPreferred, 0f, axis);

        /// <summary>
        /// Unity defers this mark with a coroutine while a layout rebuild is running. It also calls
        /// SetDirty when the rect is resized or its children change. This stub does neither.
        /// </summary>
        protected void SetDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }

        protected override void OnEnable() { base.OnEnable(); LayoutRebuilder.Track(this, true); LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        protected override void OnDisable() { LayoutRebuilder.Track(this, false); LayoutRebuilder.MarkLayoutForRebuild(rectTransform); base.OnDisable(); }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        /// <summary>
        /// These settings, and the GridLayoutGroup and ContentSizeFitter settings, are plain
        /// properties here. Unity's setters call SetDirty, so a change made through them here is
        /// laid out only once something else marks the layout.
        /// </summary>
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }

        private void ChildSizes(RectTransform child, int axis, bool controlSize, bool forceExpand, out float min, out float preferred, out float flexible)
        {
            if (!controlSize)
            {
                min = Get(child.sizeDelta, axis);
                preferred = min;
                flexible = 0f;
            }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (forceExpand) flexible = Mathf.Max(flexible, 1f);
        }

        private float Scale(RectTransform child, int axis, bool useScale) => useScale ? (axis == 0 ? child.localScale.x : child.localScale.y) : 1f;

        // Sums (along the group's direction) or takes the largest (across it) of the children's sizes, padding included.
        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            if (AlreadyCalculated(axis)) return;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool useScale = axis == 0 ? childScaleWidth : childScaleHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            bool across = isVertical ^ (axis == 1);
            var children = rectChildren;
            foreach (var child in children)
            {
                ChildSizes(child, axis, control, expand, out float min, out float preferred, out float flexible);
                // When child scale is on, Unity multiplies flexible by localScale as well. Here
                // only min and preferred are scaled.
                float s = Scale(child, axis, useScale);
                if (across)
                {
                    totalMin = Mathf.Max(min * s + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred * s + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min * s + spacing;
                    totalPreferred += preferred * s + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!across && children.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        // Sizes and places the children on one axis: along the direction one after another (shrinking towards min
        // or growing by flexible share to fill the rect), across it each in the inner room by the alignment.
        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            // Unity's version uses the totals from the input pass without recomputing them. Here
            // they are recomputed unless this pass already did so.
            CalcAlongAxis(axis, isVertical);
            float size = RectSize(axis);
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool useScale = axis == 0 ? childScaleWidth : childScaleHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float alignment = GetAlignmentOnAxis(axis);
            bool across = isVertical ^ (axis == 1);
            var children = rectChildren;
            if (reverseArrangement) children.Reverse();

            if (across)
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in children)
                {
                    ChildSizes(child, axis, control, expand, out float min, out float preferred, out float flexible);
                    float s = Scale(child, axis, useScale);
                    float required = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
                    float start = GetStartOffset(axis, required * s);
                    if (control) SetChildAlongAxisWithScale(child, axis, start, required, s);
                    else SetChildAlongAxisWithScale(child, axis, start + (required - Get(child.sizeDelta, axis)) * alignment, s);
                }
                return;
            }

            float pos = axis == 0 ? padding.left : padding.top;
            float flexMultiplier = 0f;
            float surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0f)
            {
                if (GetTotalFlexibleSize(axis) == 0f) pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                else flexMultiplier = surplus / GetTotalFlexibleSize(axis);
            }
            float lerp = 0f;
            if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
                lerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
            foreach (var child in children)
            {
                ChildSizes(child, axis, control, expand, out float min, out float preferred, out float flexible);
                float s = Scale(child, axis, useScale);
                float childSize = Mathf.Lerp(min, preferred, lerp) + flexible * flexMultiplier;
                if (control) SetChildAlongAxisWithScale(child, axis, pos, childSize, s);
                else SetChildAlongAxisWithScale(child, axis, pos + (childSize - Get(child.sizeDelta, axis)) * alignment, s);
                pos += childSize * s + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, false);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, true);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        private int m_ConstraintCount = 2;

        public Corner startCorner { get; set; } = Corner.UpperLeft;
        public Axis startAxis { get; set; } = Axis.Horizontal;
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; } = Vector2.zero;
        public Constraint constraint { get; set; } = Constraint.Flexible;
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        // How many cells fit across a length.
        private int Fit(float length, int axis, float pad)
        {
            float cell = Get(cellSize, axis), gap = Get(spacing, axis);
            // When a cell plus its gap is zero or less, Unity counts unlimited cells. This stub
            // divides by that value unchecked.
            return Mathf.Max(1, Mathf.FloorToInt((length - pad + gap + 0.001f) / (cell + gap)));
        }

        public override void CalculateLayoutInputHorizontal()
        {
            if (AlreadyCalculated(0)) return;
            int n = rectChildren.Count;
            int minColumns, preferredColumns;
            if (constraint == Constraint.FixedColumnCount) minColumns = preferredColumns = constraintCount;
            else if (constraint == Constraint.FixedRowCount) minColumns = preferredColumns = Mathf.CeilToInt(n / (float)constraintCount - 0.001f);
            else { minColumns = 1; preferredColumns = Mathf.CeilToInt(Mathf.Sqrt(n)); }
            SetLayoutInputForAxis(
                padding.horizontal + (cellSize.x + spacing.x) * minColumns - spacing.x,
                padding.horizontal + (cellSize.x + spacing.x) * preferredColumns - spacing.x,
                -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            if (AlreadyCalculated(1)) return;
            int n = rectChildren.Count;
            int minRows;
            if (constraint == Constraint.FixedColumnCount) minRows = Mathf.CeilToInt(n / (float)constraintCount - 0.001f);
            else if (constraint == Constraint.FixedRowCount) minRows = constraintCount;
            else minRows = Mathf.CeilToInt(n / (float)Fit(RectSize(0), 0, padding.horizontal) - 0.001f);
            float h = padding.vertical + (cellSize.y + spacing.y) * minRows - spacing.y;
            SetLayoutInputForAxis(h, h, -1f, 1);
        }

        /// <summary>
        /// In Unity's horizontal pass each child is only anchored and sized to cellSize, and both
        /// axes are placed in the vertical pass. This stub places x here and y there.
        /// </summary>
        public override void SetLayoutHorizontal() => SetCells(0);
        public override void SetLayoutVertical() => SetCells(1);

        // Puts each child in its cell, row by row (or column by column) from the start corner, the block aligned in the rect.
        private void SetCells(int axis)
        {
            var children = rectChildren;
            int n = children.Count;
            if (n == 0) return;
            int cellsX, cellsY;
            if (constraint == Constraint.FixedColumnCount)
            {
                cellsX = constraintCount;
                cellsY = Mathf.CeilToInt(n / (float)cellsX - 0.001f);
            }
            else if (constraint == Constraint.FixedRowCount)
            {
                cellsY = constraintCount;
                cellsX = Mathf.CeilToInt(n / (float)cellsY - 0.001f);
            }
            else
            {
                cellsX = Fit(RectSize(0), 0, padding.horizontal);
                cellsY = Fit(RectSize(1), 1, padding.vertical);
            }

            int cornerX = (int)startCorner % 2, cornerY = (int)startCorner / 2;
            int perMain, actualX, actualY;
            if (startAxis == Axis.Horizontal)
            {
                perMain = cellsX;
                actualX = Mathf.Clamp(cellsX, 1, n);
                // Unity also clamps this count to the fitted count on the other axis (cellsY here,
                // cellsX below). In Flexible mode its block size and corner flips then count only
                // the rows or columns that fit, whereas here all of them count.
                actualY = Mathf.CeilToInt(n / (float)perMain);
            }
            else
            {
                perMain = cellsY;
                actualY = Mathf.Clamp(cellsY, 1, n);
                actualX = Mathf.CeilToInt(n / (float)perMain);
            }

            var required = new Vector2(actualX * cellSize.x + (actualX - 1) * spacing.x, actualY * cellSize.y + (actualY - 1) * spacing.y);
            var start = new Vector2(GetStartOffset(0, required.x), GetStartOffset(1, required.y));
            for (int i = 0; i < n; i++)
            {
                int x, y;
                if (startAxis == Axis.Horizontal) { x = i % perMain; y = i / perMain; }
                else { x = i / perMain; y = i % perMain; }
                if (cornerX == 1) x = actualX - 1 - x;
                if (cornerY == 1) y = actualY - 1 - y;
                if (axis == 0) SetChildAlongAxis(children[i], 0, start.x + (cellSize.x + spacing.x) * x, cellSize.x);
                else SetChildAlongAxis(children[i], 1, start.y + (cellSize.y + spacing.y) * y, cellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        /// <summary>
        /// Changing a fit mode here marks nothing dirty, unlike Unity's setters.
        /// </summary>
        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        private RectTransform rectTransform => transform as RectTransform;

        private void Fit(int axis)
        {
            FitMode mode = axis == 0 ? horizontalFit : verticalFit;
            var rt = rectTransform;
            if (mode == FitMode.Unconstrained || rt == null) return;
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }

        public virtual void SetLayoutHorizontal() => Fit(0);
        public virtual void SetLayoutVertical() => Fit(1);

        protected void SetDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }

        protected override void OnEnable() { base.OnEnable(); LayoutRebuilder.Track(this, true); LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        protected override void OnDisable() { LayoutRebuilder.Track(this, false); LayoutRebuilder.MarkLayoutForRebuild(rectTransform); base.OnDisable(); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        public AspectMode aspectMode { get; set; } = AspectMode.None;
        public float aspectRatio { get; set; } = 1f;

        private RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Unity leaves both SetLayout methods empty and sizes the rect outside the layout passes,
        /// also handling FitInParent and EnvelopeParent. Here those two modes change nothing, and
        /// setting aspectMode or aspectRatio marks nothing dirty.
        /// </summary>
        public virtual void SetLayoutHorizontal()
        {
            var rt = rectTransform;
            if (rt == null) return;
            if (aspectMode == AspectMode.HeightControlsWidth)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * aspectRatio);
        }

        public virtual void SetLayoutVertical()
        {
            var rt = rectTransform;
            if (rt == null) return;
            if (aspectMode == AspectMode.WidthControlsHeight)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / aspectRatio);
        }

        /// <summary>
        /// Unity returns false here on a root canvas that is not in world space. Its
        /// IsAspectModeValid returns false for the parent modes when there is no parent. Both
        /// checks always return true in this stub.
        /// </summary>
        public bool IsComponentValidOnObject() => true;
        public bool IsAspectModeValid() => true;
    }
}
