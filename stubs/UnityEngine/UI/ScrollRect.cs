// Stands in for Unity's UnityEngine.UI.ScrollRect: a content rect moved inside a viewport by wheel, drag or code, its normalized position
// read from and written to the content's place, clamped to the content's bounds when so set, and its scrollbars kept in step.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Every way of scrolling ends by moving content.anchoredPosition. The wheel, drags and
    /// LateUpdate's inertia go through MoveContent, which adds CalculateOffset unless movement is
    /// Unrestricted. Scrollbar callbacks go through SetNormalizedPosition. Both then call Changed,
    /// which resyncs the scrollbars and raises onValueChanged. Normalized positions are read back
    /// from the content's corners measured in the viewport's space. UpdateScrollbars writes back
    /// with SetValueWithoutNotify, so a scrollbar is not called back into by its own update.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler, ILayoutElement, ILayoutGroup
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private RectTransform m_Content, m_Viewport;
        private Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        [System.NonSerialized] private Vector2 m_Velocity;
        [System.NonSerialized] private bool m_Dragging;
        [System.NonSerialized] private Vector2 m_PointerStartLocal, m_ContentStartPosition, m_PrevPosition;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }

        // A scrollbar moves the content while the scroll rect is enabled (its listener is added in OnEnable, removed in OnDisable).
        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalScrollbar;
            set
            {
                if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
                m_HorizontalScrollbar = value;
                if (m_HorizontalScrollbar != null && isActiveAndEnabled) m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            }
        }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar != null && isActiveAndEnabled) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
        }

        protected override void OnDisable()
        {
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            m_Dragging = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        // The viewport's box and the content's box, both in the viewport's own space: x,y the lower-left corner.
        private Rect ViewBounds()
        {
            var v = viewRect;
            return v != null ? v.rect : default;
        }

        private Rect ContentBounds()
        {
            var v = viewRect;
            if (m_Content == null || v == null) return default;
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            Vector3 a = v.InverseTransformPoint(corners[0]), b = v.InverseTransformPoint(corners[2]);
            float xMin = Mathf.Min(a.x, b.x), yMin = Mathf.Min(a.y, b.y);
            return new Rect(xMin, yMin, Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
        }

        private static float Min(Rect r, int axis) => axis == 0 ? r.x : r.y;
        private static float Size(Rect r, int axis) => axis == 0 ? r.width : r.height;

        private float GetNormalized(int axis)
        {
            Rect view = ViewBounds(), c = ContentBounds();
            float hidden = Size(c, axis) - Size(view, axis);
            if (hidden <= 0f) return Min(view, axis) > Min(c, axis) ? 1f : 0f;
            return (Min(view, axis) - Min(c, axis)) / hidden;
        }

        // Moves the content so that the part shown is at value (0 = bottom or left, 1 = top or right).
        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            Rect view = ViewBounds(), c = ContentBounds();
            float hidden = Size(c, axis) - Size(view, axis);
            float contentMin = Min(view, axis) - value * hidden;
            float move = contentMin - Min(c, axis);
            if (Mathf.Abs(move) <= 0.01f) return;
            Vector2 p = m_Content.anchoredPosition;
            if (axis == 0) p.x += move; else p.y += move;
            m_Content.anchoredPosition = p;
            m_Velocity = axis == 0 ? new Vector2(0f, m_Velocity.y) : new Vector2(m_Velocity.x, 0f);
            Changed();
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalizedPosition(value, 1); }

        private void SetHorizontalNormalizedPosition(float value) => SetNormalizedPosition(value, 0);
        private void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        // How far the content must move on each axis to cover the viewport again after moving by delta.
        private Vector2 CalculateOffset(Vector2 delta)
        {
            if (movementType == MovementType.Unrestricted) return Vector2.zero;
            Rect view = ViewBounds(), c = ContentBounds();
            c.x += delta.x; c.y += delta.y;
            Vector2 offset = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                if (axis == 0 ? !horizontal : !vertical) continue;
                float cMin = Min(c, axis), cMax = cMin + Size(c, axis);
                float vMin = Min(view, axis), vMax = vMin + Size(view, axis);
                float o = 0f;
                if (Size(c, axis) <= Size(view, axis))
                {
                    // content smaller than the view sits in it where its pivot says (a top pivot keeps it at the top)
                    float pivot = axis == 0 ? m_Content.pivot.x : m_Content.pivot.y;
                    o = vMin + (Size(view, axis) - Size(c, axis)) * pivot - cMin;
                }
                else if (cMin > vMin) o = vMin - cMin;
                else if (cMax < vMax) o = vMax - cMax;
                if (axis == 0) offset.x = o; else offset.y = o;
            }
            return offset;
        }

        private void MoveContent(Vector2 position)
        {
            if (m_Content == null) return;
            Vector2 start = m_Content.anchoredPosition;
            if (!horizontal) position.x = start.x;
            if (!vertical) position.y = start.y;
            // Elastic is handled exactly like Clamped in this stub: every move, a drag included,
            // is pushed back inside the bounds at once. Unity's Elastic instead lets the content
            // be dragged past its edges with a rubber-band pull and eases it back over its
            // elasticity time.
            if (movementType != MovementType.Unrestricted) position += CalculateOffset(position - start);
            if ((position - start).sqrMagnitude <= 0f) return;
            m_Content.anchoredPosition = position;
            Changed();
        }

        private void Changed()
        {
            UpdateScrollbars();
            onValueChanged.Invoke(normalizedPosition);
        }

        private void UpdateScrollbars()
        {
            Rect view = ViewBounds(), c = ContentBounds();
            if (m_HorizontalScrollbar != null)
            {
                m_HorizontalScrollbar.size = c.width > 0f ? Mathf.Clamp01(view.width / c.width) : 1f;
                m_HorizontalScrollbar.SetValueWithoutNotify(horizontalNormalizedPosition);
            }
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.size = c.height > 0f ? Mathf.Clamp01(view.height / c.height) : 1f;
                m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            }
            UpdateScrollbarVisibility();
        }

        private void UpdateScrollbarVisibility()
        {
            Rect view = ViewBounds(), c = ContentBounds();
            if (m_VerticalScrollbar != null && verticalScrollbarVisibility != ScrollbarVisibility.Permanent)
            {
                bool need = c.height > view.height + 0.01f;
                if (m_VerticalScrollbar.gameObject.activeSelf != need) m_VerticalScrollbar.gameObject.SetActive(need);
            }
            if (m_HorizontalScrollbar != null && horizontalScrollbarVisibility != ScrollbarVisibility.Permanent)
            {
                bool need = c.width > view.width + 0.01f;
                if (m_HorizontalScrollbar.gameObject.activeSelf != need) m_HorizontalScrollbar.gameObject.SetActive(need);
            }
        }

        public virtual void StopMovement() { m_Velocity = Vector2.zero; }

        // The wheel moves the content by scrollDelta x scrollSensitivity (up moves the content down to show what is above).
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            Vector2 position = m_Content.anchoredPosition + delta * scrollSensitivity;
            MoveContent(position);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            m_PointerStartLocal = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocal);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_PrevPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            MoveContent(m_ContentStartPosition + (local - m_PointerStartLocal));
        }

        // Between frames the content glides on with its velocity (slowing by decelerationRate) and is held within bounds;
        // while dragged, the velocity follows how far the content moved since the last frame.
        protected virtual void LateUpdate()
        {
            if (m_Content == null) return;
            float dt = Time.unscaledDeltaTime;
            if (m_Dragging && inertia && dt > 0f)
            {
                Vector2 now = (m_Content.anchoredPosition - m_PrevPosition) / dt;
                m_Velocity = Vector2.Lerp(m_Velocity, now, Mathf.Clamp01(dt * 10f));
            }
            m_PrevPosition = m_Content.anchoredPosition;
            if (!m_Dragging && m_Velocity != Vector2.zero && dt > 0f)
            {
                if (inertia)
                {
                    m_Velocity *= Mathf.Pow(decelerationRate, dt);
                    if (Mathf.Abs(m_Velocity.x) < 1f) m_Velocity.x = 0f;
                    if (Mathf.Abs(m_Velocity.y) < 1f) m_Velocity.y = 0f;
                    MoveContent(m_Content.anchoredPosition + m_Velocity * dt);
                }
                else m_Velocity = Vector2.zero;
            }
            if (!m_Dragging && movementType != MovementType.Unrestricted)
            {
                Vector2 offset = CalculateOffset(Vector2.zero);
                if (offset.sqrMagnitude > 0.0001f) MoveContent(m_Content.anchoredPosition + offset);
            }
            UpdateScrollbars();
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => -1f;
        public virtual float preferredWidth => -1f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => -1f;
        public virtual float preferredHeight => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => -1;
        /// <summary>
        /// SetLayoutHorizontal and SetLayoutVertical do nothing in this stub, so
        /// AutoHideAndExpandViewport only hides scrollbars as AutoHide does. Unity's layout pass
        /// also enlarges the viewport into the space a hidden scrollbar leaves.
        /// </summary>
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }
}
