// Stands in for Unity's UnityEngine.Canvas and CanvasGroup: where UI is drawn (its sort order and scale) and group-wide alpha and input flags.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Plays Unity's Canvas and CanvasGroup. When a canvas is attached, it turns its object's
    /// transform into a RectTransform and registers itself on it. It finds its root by walking up
    /// through the enabled canvases among its parents, and it raises the will-render events only
    /// when asked. A CanvasGroup tells the behaviours below it about each real change to its alpha
    /// or flags.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static event WillRenderCanvases preWillRenderCanvases;

        float m_scaleFactor = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int targetDisplay { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float normalizedSortingGridSize { get; set; } = 0.1f;
        public bool vertexColorAlwaysGammaSpace { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        // Set by a CanvasScaler; a root canvas scales its box by it.
        public float scaleFactor
        {
            get => m_scaleFactor;
            set => m_scaleFactor = value > 0f ? value : 1f;
        }

        // The nearest enabled Canvas above this one, if any.
        Canvas ParentCanvas()
        {
            for (var t = transform?.m_parent; t != null; t = t.m_parent)
            {
                var c = t.gameObject.GetComponent<Canvas>();
                if (c != null && c.enabled) return c;
            }
            return null;
        }
        public bool isRootCanvas => ParentCanvas() == null;
        public Canvas rootCanvas
        {
            get
            {
                var c = this;
                for (var p = c.ParentCanvas(); p != null; p = p.ParentCanvas()) c = p;
                return c;
            }
        }
        public int renderOrder => sortingOrder;
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);

        internal override void OnAttached()
        {
            gameObject.MakeRect();
            ((RectTransform)transform).m_canvas = this;
        }
        internal override void OnDetached()
        {
            if (transform is RectTransform rt && rt.m_canvas == this) rt.m_canvas = null;
        }

        // Raises the "about to draw" events; there is no drawing to bring up to date.
        public static void ForceUpdateCanvases()
        {
            preWillRenderCanvases?.Invoke();
            willRenderCanvases?.Invoke();
        }
        internal static void RaiseWillRender() => ForceUpdateCanvases();

        public static Material GetDefaultCanvasMaterial() => IsAlive(s_default) ? s_default : (s_default = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
        static Material s_default;
        public static Material GetETC1SupportedCanvasMaterial() => GetDefaultCanvasMaterial();
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        float m_alpha = 1f;
        bool m_interactable = true, m_blocksRaycasts = true, m_ignoreParentGroups;

        // A change is told to the behaviours below (OnCanvasGroupChanged), as Unity does.
        public float alpha { get => m_alpha; set { if (m_alpha == value) return; m_alpha = value; Changed(); } }
        public bool interactable { get => m_interactable; set { if (m_interactable == value) return; m_interactable = value; Changed(); } }
        public bool blocksRaycasts { get => m_blocksRaycasts; set { if (m_blocksRaycasts == value) return; m_blocksRaycasts = value; Changed(); } }
        public bool ignoreParentGroups { get => m_ignoreParentGroups; set { if (m_ignoreParentGroups == value) return; m_ignoreParentGroups = value; Changed(); } }

        void Changed() { if (m_gameObject != null && !m_destroyed) Lifecycle.SendDown(m_gameObject, "OnCanvasGroupChanged"); }
        void OnEnable() => Changed();
        void OnDisable() => Changed();

        // Whether a point hits this group: it does unless it blocks no raycasts.
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }
}
