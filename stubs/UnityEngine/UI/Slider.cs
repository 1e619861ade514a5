// Stands in for Unity's UnityEngine.UI.Slider and Scrollbar: a value kept in range (whole numbers or steps when asked) whose fill and handle
// rects follow it, set by code or by pressing and dragging along the control.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Slider and Scrollbar each keep a clamped value and redraw through Track.Place, which only
    /// rewrites anchors. They read presses and drags through Track.Fraction as a 0-to-1 fraction of
    /// the handle's parent rect, with Direction choosing the axis and whether that fraction is
    /// reversed.
    /// </summary>
    internal static class Track
    {
        // Pins the fill (from the start to value) and the handle (at value) to the right fraction of their parents along an axis.
        internal static void Place(RectTransform fill, RectTransform handle, int axis, bool reverse, float value, float size = 0f, bool isScrollbar = false)
        {
            if (fill != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (reverse) { if (axis == 0) min.x = 1f - value; else min.y = 1f - value; }
                else { if (axis == 0) max.x = value; else max.y = value; }
                fill.anchorMin = min;
                fill.anchorMax = max;
            }
            if (handle != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (isScrollbar)
                {
                    float movement = Mathf.Clamp01(value) * (1f - size);
                    float a = reverse ? 1f - movement - size : movement;
                    if (axis == 0) { min.x = a; max.x = a + size; } else { min.y = a; max.y = a + size; }
                }
                else
                {
                    float a = reverse ? 1f - value : value;
                    if (axis == 0) { min.x = max.x = a; } else { min.y = max.y = a; }
                }
                handle.anchorMin = min;
                handle.anchorMax = max;
            }
        }

        // Where a screen point falls along a rect's axis, 0 to 1.
        internal static bool Fraction(RectTransform area, PointerEventData e, int axis, bool reverse, out float f)
        {
            f = 0f;
            if (area == null) return false;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, e.pressEventCamera, out Vector2 local)) return false;
            Rect r = area.rect;
            float len = axis == 0 ? r.width : r.height;
            if (len <= 0f) return false;
            f = Mathf.Clamp01(((axis == 0 ? local.x - r.x : local.y - r.y)) / len);
            if (reverse) f = 1f - f;
            return true;
        }
    }

    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        private RectTransform m_FillRect, m_HandleRect;
        private Direction m_Direction = Direction.LeftToRight;
        private float m_MinValue, m_MaxValue = 1f, m_Value;
        private bool m_WholeNumbers;

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public virtual float value
        {
            get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value;
            set => Set(value);
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            return v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float v = ClampValue(input);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        private int axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        private bool reverseValue => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        /// <summary>
        /// The fill is always sized by its anchors here; Unity's Slider instead sets fillAmount
        /// when the fill is a Filled Image.
        /// </summary>
        private void UpdateVisuals() => Track.Place(m_FillRect, m_HandleRect, axis, reverseValue, normalizedValue);

        protected override void OnEnable() { base.OnEnable(); Set(m_Value, false); UpdateVisuals(); }

        private void UpdateDrag(PointerEventData eventData)
        {
            RectTransform area = m_HandleRect != null && m_HandleRect.parent is RectTransform hp ? hp
                : m_FillRect != null && m_FillRect.parent is RectTransform fp ? fp : transform as RectTransform;
            if (Track.Fraction(area, eventData, axis, reverseValue, out float f)) normalizedValue = f;
        }

        private bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        /// <summary>
        /// A press anywhere, the handle included, moves the value straight to the pointer; Unity's
        /// Slider keeps the grab offset when the handle itself is pressed.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            UpdateDrag(eventData);
        }

        public virtual void OnDrag(PointerEventData eventData) { if (MayDrag(eventData)) UpdateDrag(eventData); }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }

    }

    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        private RectTransform m_HandleRect;
        private Direction m_Direction = Direction.LeftToRight;
        private float m_Value, m_Size = 0.2f;
        private int m_NumberOfSteps;

        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public int numberOfSteps { get => m_NumberOfSteps; set { m_NumberOfSteps = value; Set(m_Value); UpdateVisuals(); } }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get
            {
                float v = m_Value;
                if (m_NumberOfSteps > 1) v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
                return v;
            }
            set => Set(value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback = true)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(value);
        }

        private int axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        private bool reverseValue => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        private void UpdateVisuals() => Track.Place(null, m_HandleRect, axis, reverseValue, value, m_Size, true);

        protected override void OnEnable() { base.OnEnable(); UpdateVisuals(); }

        private void UpdateDrag(PointerEventData eventData)
        {
            RectTransform area = m_HandleRect != null && m_HandleRect.parent is RectTransform hp ? hp : transform as RectTransform;
            if (!Track.Fraction(area, eventData, axis, reverseValue, out float f)) return;
            // the handle's middle follows the pointer
            float free = 1f - m_Size;
            value = free <= 0f ? 0f : Mathf.Clamp01((f - m_Size * 0.5f) / free);
        }

        private bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { if (MayDrag(eventData)) UpdateDrag(eventData); }
        /// <summary>
        /// A press outside the handle jumps its middle to the pointer in this stub, while Unity's
        /// Scrollbar pages toward the pointer in repeated steps for as long as it is held.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            UpdateDrag(eventData);
        }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }

    }
}
