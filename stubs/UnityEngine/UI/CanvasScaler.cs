// Stands in for Unity's UnityEngine.UI.CanvasScaler: sets its root canvas's scale factor from the screen size by the chosen mode.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        private float m_ScaleFactor = 1f;
        [System.NonSerialized] private float m_PrevScaleFactor = 1f;

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.01f, value); }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        private Canvas m_Canvas;
        private Canvas canvas => m_Canvas != null ? m_Canvas : m_Canvas = GetComponent<Canvas>();

        /// <summary>
        /// Unity's CanvasScaler also resets the canvas to scale factor 1 and 100 reference pixels
        /// per unit when disabled; this stub has no OnDisable, so the last values stay.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); Handle(); }

        protected virtual void Update() => Handle();

        // Works the scale factor out for the mode and gives it to the root canvas.
        protected virtual void Handle()
        {
            var c = canvas;
            if (c == null || !c.isRootCanvas) return;
            if (c.renderMode == RenderMode.WorldSpace) { SetScaleFactor(dynamicPixelsPerUnit); SetReferencePixelsPerUnit(referencePixelsPerUnit); return; }
            switch (uiScaleMode)
            {
                case ScaleMode.ConstantPixelSize: SetScaleFactor(m_ScaleFactor); break;
                case ScaleMode.ScaleWithScreenSize: SetScaleFactor(ScreenSizeScale()); break;
                case ScaleMode.ConstantPhysicalSize:
                    float dpi = Screen.dpi > 0f ? Screen.dpi : fallbackScreenDPI;
                    float target = physicalUnit switch { Unit.Centimeters => 2.54f, Unit.Millimeters => 25.4f, Unit.Inches => 1f, Unit.Points => 72f, _ => 6f };
                    SetScaleFactor(dpi / target);
                    break;
            }
            // In ConstantPhysicalSize mode Unity passes referencePixelsPerUnit times the target
            // DPI divided by defaultSpriteDPI here; this stub passes it unscaled, so
            // defaultSpriteDPI is never read.
            SetReferencePixelsPerUnit(referencePixelsPerUnit);
        }

        private float ScreenSizeScale()
        {
            float w = Screen.width, h = Screen.height;
            if (referenceResolution.x <= 0f || referenceResolution.y <= 0f || w <= 0f || h <= 0f) return 1f;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w / referenceResolution.x, h / referenceResolution.y);
                case ScreenMatchMode.Shrink: return Mathf.Max(w / referenceResolution.x, h / referenceResolution.y);
                default:
                    // a blend, in log space, of matching the width and matching the height
                    float logW = Mathf.Log(w / referenceResolution.x, 2f), logH = Mathf.Log(h / referenceResolution.y, 2f);
                    return Mathf.Pow(2f, Mathf.Lerp(logW, logH, matchWidthOrHeight));
            }
        }

        protected void SetScaleFactor(float factor)
        {
            if (factor == m_PrevScaleFactor && canvas.scaleFactor == factor) return;
            canvas.scaleFactor = factor;
            m_PrevScaleFactor = factor;
        }

        protected void SetReferencePixelsPerUnit(float ppu)
        {
            if (canvas.referencePixelsPerUnit != ppu) canvas.referencePixelsPerUnit = ppu;
        }
    }
}
