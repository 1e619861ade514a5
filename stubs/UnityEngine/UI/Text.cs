// Stands in for Unity's UnityEngine.UI.Text (the legacy text label): its string, font, size, style and alignment, and a preferred size measured from the text.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic, ILayoutElement
    {
        private string m_Text = string.Empty;
        private Font m_Font;
        private int m_FontSize = 14;

        public virtual string text
        {
            get => m_Text;
            set { string v = value ?? string.Empty; if (m_Text == v) return; m_Text = v; SetVerticesDirty(); SetLayoutDirty(); }
        }

        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        /// <summary>
        /// Setting the size marks nothing dirty in this stub, unlike Unity, which redraws the text
        /// and redoes its layout.
        /// </summary>
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public float lineSpacing { get; set; } = 1f;

        public override Texture mainTexture => m_Font != null && m_Font.material != null && m_Font.material.mainTexture != null ? m_Font.material.mainTexture : base.mainTexture;

        // Laid out at the given wrap width (none when <= 0); line spacing scales the line height.
        private TextLayout Layout(float width) =>
            TextLayout.Make(m_Text, supportRichText, m_FontSize, 0f, (lineSpacing - 1f) * 100f * TextLayout.HeightPerSize, width, horizontalOverflow == HorizontalWrapMode.Wrap);

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        /// <summary>
        /// Measured from character count at fixed widths per font size, ignoring the font, unlike
        /// Unity, which measures the font's glyphs.
        /// </summary>
        public virtual float preferredWidth => Layout(0f).width;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => Layout(rectTransform != null ? rectTransform.rect.width : 0f).height;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }
}
