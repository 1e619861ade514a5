// Stands in for Unity's UnityEngine.UI.Image and RawImage: a sprite or texture with its fill and slicing settings, and the preferred size they give a layout.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        private Sprite m_Sprite;
        private Sprite m_OverrideSprite;
        private Type m_Type = Type.Simple;
        private float m_FillAmount = 1f;
        private float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); }
        }

        // The sprite shown instead of sprite while set; reading it gives the sprite shown.
        public Sprite overrideSprite
        {
            get => activeSprite;
            set { if (m_OverrideSprite == value) return; m_OverrideSprite = value; SetAllDirty(); }
        }

        private Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : sprite;

        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }
        /// <summary>
        /// These settings, like fillAmount and pixelsPerUnitMultiplier below, only store a value
        /// here. Unity's Image marks its vertices dirty when one of them changes, so this stub
        /// triggers no redraw.
        /// </summary>
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        /// <summary>
        /// Unity also resets fillOrigin to 0 when fillMethod changes. This stub keeps the old
        /// origin.
        /// </summary>
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }

        public override Texture mainTexture
        {
            get
            {
                var s = activeSprite;
                if (s == null) return m_Material != null && m_Material.mainTexture != null ? m_Material.mainTexture : s_WhiteTexture2D;
                return s.texture;
            }
        }

        // Sprite pixels per UI unit: the sprite's own density over the canvas's reference, times the multiplier.
        public float pixelsPerUnit
        {
            get
            {
                float spritePixelsPerUnit = 100f;
                var s = activeSprite;
                if (s != null) spritePixelsPerUnit = s.pixelsPerUnit;
                float referencePixelsPerUnit = 100f;
                var c = canvas;
                if (c != null) referencePixelsPerUnit = c.referencePixelsPerUnit;
                return spritePixelsPerUnit / referencePixelsPerUnit;
            }
        }

        protected float multipliedPixelsPerUnit => pixelsPerUnit * m_PixelsPerUnitMultiplier;

        // Sizes the rect to the sprite's pixel size.
        public override void SetNativeSize()
        {
            var s = activeSprite;
            if (s == null || rectTransform == null) return;
            float w = s.rect.width / pixelsPerUnit, h = s.rect.height / pixelsPerUnit;
            rectTransform.anchorMax = rectTransform.anchorMin;
            // Unity's SetNativeSize ends by marking the image all dirty. This stub only sets the
            // anchors and size.
            rectTransform.sizeDelta = new Vector2(w, h);
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth
        {
            get
            {
                var s = activeSprite;
                if (s == null) return 0f;
                if (type == Type.Sliced || type == Type.Tiled) return (s.border.x + s.border.z) / multipliedPixelsPerUnit;
                return s.rect.width / pixelsPerUnit;
            }
        }
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight
        {
            get
            {
                var s = activeSprite;
                if (s == null) return 0f;
                if (type == Type.Sliced || type == Type.Tiled) return (s.border.y + s.border.w) / multipliedPixelsPerUnit;
                return s.rect.height / pixelsPerUnit;
            }
        }
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class RawImage : MaskableGraphic
    {
        private Texture m_Texture;
        private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); }
        }

        public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }

        public override Texture mainTexture
        {
            get
            {
                if (m_Texture != null) return m_Texture;
                if (m_Material != null && m_Material.mainTexture != null) return m_Material.mainTexture;
                return s_WhiteTexture2D;
            }
        }

        // Sizes the rect to the part of the texture shown.
        public override void SetNativeSize()
        {
            var t = mainTexture;
            if (t == null || rectTransform == null) return;
            int w = Mathf.RoundToInt(t.width * uvRect.width), h = Mathf.RoundToInt(t.height * uvRect.height);
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
        }
    }
}
