// Stands in for TextMeshPro's TMPro.TMP_Text and TextMeshProUGUI: a text label's string, font, colour, size, style, alignment, wrapping and
// overflow as data, with preferred sizes, auto-sizing, textInfo and textBounds measured from the text's length and size (see UnityEngine.UI.TextLayout:
// a character is fontSize x 0.5 wide, a line fontSize x 1.2 high, wrapping to the rect's width when wrapping is on). Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Each read of fontSize, the preferred sizes, isTextOverflowing, textInfo or textBounds lays
    /// the text out again from the current string, rect and settings. textInfo does this through
    /// ForceMeshUpdate. TextMeshPro's textInfo, by contrast, returns the last built layout without
    /// rebuilding.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        protected string m_text = string.Empty;
        protected TMP_FontAsset m_fontAsset;
        protected Material m_sharedMaterial;
        protected Material m_fontMaterial;
        protected float m_fontSize = 36f;
        protected TMP_TextInfo m_textInfo;

        private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        private bool m_fontLoaded;

        public virtual string text
        {
            get => m_text;
            set
            {
                string v = value ?? string.Empty;
                if (m_text == v) return;
                m_text = v;
                havePropertiesChanged = true;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public void SetText(string sourceText) => text = sourceText;

        // The text with rich text tags taken out.
        public string GetParsedText() => Measure(0f).Plain();

        public TMP_FontAsset font
        {
            get { LoadDefaultFont(); return m_fontAsset; }
            set
            {
                m_fontLoaded = true;
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                // a new font brings its own material
                m_sharedMaterial = value != null ? value.material : null;
                m_fontMaterial = null;
                havePropertiesChanged = true;
                SetAllDirty();
            }
        }

        // A text made without a font takes the default font asset, as TextMeshPro does when it wakes.
        private void LoadDefaultFont()
        {
            if (m_fontLoaded) return;
            m_fontLoaded = true;
            if (m_fontAsset == null)
            {
                m_fontAsset = TMP_Settings.defaultFontAsset;
                if (m_sharedMaterial == null && m_fontAsset != null) m_sharedMaterial = m_fontAsset.material;
            }
        }

        protected override void Awake() { base.Awake(); LoadDefaultFont(); }

        public virtual Material fontSharedMaterial
        {
            get { LoadDefaultFont(); return m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null; }
            set { if (m_sharedMaterial == value) return; m_sharedMaterial = value; m_fontMaterial = null; SetMaterialDirty(); }
        }

        // The text's own copy of its material, made on first use and used from then on.
        public Material fontMaterial
        {
            get
            {
                var shared = fontSharedMaterial;
                if (m_fontMaterial == null && shared != null)
                {
                    m_fontMaterial = Object.Instantiate(shared);
                    m_fontMaterial.name = shared.name + " (Instance)";
                    m_sharedMaterial = m_fontMaterial;
                }
                return m_fontMaterial;
            }
            set { m_fontMaterial = value; m_sharedMaterial = value; SetMaterialDirty(); }
        }

        public override Material material
        {
            get => fontSharedMaterial ?? base.material;
            set => fontSharedMaterial = value;
        }

        public override Texture mainTexture
        {
            get
            {
                var m = fontSharedMaterial;
                return m != null && m.mainTexture != null ? m.mainTexture : base.mainTexture;
            }
        }

        // With auto-sizing on, the size read is the one that fits the rect (between fontSizeMin and fontSizeMax).
        public float fontSize
        {
            get => enableAutoSizing ? AutoSize() : m_fontSize;
            set { if (m_fontSize == value) return; m_fontSize = value; havePropertiesChanged = true; SetVerticesDirty(); SetLayoutDirty(); }
        }

        // The colour's alpha on its own.
        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        /// <summary>
        /// Only stored: Measure never reads it, so bold or upper-case text measures the same as
        /// plain text here, while TextMeshPro lays such styles out differently.
        /// </summary>
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            // Marks nothing dirty, unlike TextMeshPro, which flags the text for a rebuild when
            // alignment changes.
            set => m_textAlignment = value;
        }
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
        }
        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value);
        }

        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool isTextOverflowing
        {
            get
            {
                var rt = rectTransform;
                if (rt == null) return false;
                var l = Measure(rt.rect.width);
                return l.height > rt.rect.height + 0.01f || (!wraps && l.width > rt.rect.width + 0.01f);
            }
        }

        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public bool richText { get; set; } = true;
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public Vector4 margin { get; set; }
        public bool havePropertiesChanged { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }

        protected bool wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;

        // ---- measuring ----

        private TextLayout Measure(float width) => Measure(m_text, width, fontSize);

        // The text laid out at a size; width <= 0 means no wrapping width.
        private TextLayout Measure(string s, float width, float size)
        {
            float inner = width > 0f ? Mathf.Max(0.0001f, width - margin.x - margin.z) : 0f;
            return TextLayout.Make(s, richText, size, characterSpacing, lineSpacing, inner, wraps);
        }

        private float Pad(float v, int axis) => v <= 0f ? 0f : v + (axis == 0 ? margin.x + margin.z : margin.y + margin.w);

        // The largest size in fontSizeMin..fontSizeMax at which the text fits the rect (the smallest when none fits).
        private float AutoSize()
        {
            var rt = rectTransform;
            float lo = Mathf.Min(fontSizeMin, fontSizeMax), hi = Mathf.Max(fontSizeMin, fontSizeMax);
            if (rt == null) return hi;
            float w = rt.rect.width, h = rt.rect.height;
            bool Fits(float size)
            {
                var l = Measure(m_text, w, size);
                return Pad(l.height, 1) <= h + 0.01f && Pad(l.width, 0) <= w + 0.01f;
            }
            if (Fits(hi)) return hi;
            if (!Fits(lo)) return lo;
            for (int i = 0; i < 20; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Fits(mid)) lo = mid; else hi = mid;
            }
            return Mathf.Floor(lo * 100f) / 100f;
        }

        private float PreferredSize => enableAutoSizing ? fontSizeMax : m_fontSize;

        public float preferredWidth => Pad(Measure(m_text, 0f, PreferredSize).width, 0);
        public float preferredHeight
        {
            get
            {
                var rt = rectTransform;
                return Pad(Measure(m_text, rt != null ? rt.rect.width : 0f, PreferredSize).height, 1);
            }
        }
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public float minWidth => 0f;
        public float minHeight => 0f;
        public virtual int layoutPriority => 0;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, 0f, 0f);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        // The size the text needs, wrapping to width when wrapping is on and width > 0.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var l = Measure(text ?? string.Empty, width, PreferredSize);
            return new Vector2(Pad(l.width, 0), Pad(l.height, 1));
        }

        // ---- laid-out text ----

        // The text as laid out in its rect now (worked out again on each read, as the rect or settings may have changed).
        public TMP_TextInfo textInfo
        {
            get
            {
                ForceMeshUpdate();
                return m_textInfo;
            }
        }

        public Bounds textBounds
        {
            get
            {
                var info = textInfo;
                bool any = false;
                float xMin = 0, yMin = 0, xMax = 0, yMax = 0;
                for (int i = 0; i < info.characterCount; i++)
                {
                    var c = info.characterInfo[i];
                    if (!c.isVisible) continue;
                    if (!any) { xMin = c.bottomLeft.x; yMin = c.bottomLeft.y; xMax = c.topRight.x; yMax = c.topRight.y; any = true; continue; }
                    xMin = Mathf.Min(xMin, c.bottomLeft.x); yMin = Mathf.Min(yMin, c.bottomLeft.y);
                    xMax = Mathf.Max(xMax, c.topRight.x); yMax = Mathf.Max(yMax, c.topRight.y);
                }
                if (!any) return new Bounds(Vector3.zero, Vector3.zero);
                return new Bounds(new Vector3((xMin + xMax) * 0.5f, (yMin + yMax) * 0.5f, 0f), new Vector3(xMax - xMin, yMax - yMin, 0f));
            }
        }

        // Lays the text out in its rect now: each character's box (in the rect's space), the lines and the links.
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored and an inactive object is laid out too, while TextMeshPro
            // skips an inactive object unless ignoreActiveState is true.
            var rt = rectTransform;
            Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
            float size = fontSize;
            var l = Measure(m_text, r.width, size);
            var info = m_textInfo ??= new TMP_TextInfo(this);
            info.Clear();

            int shownLines = Mathf.Min(l.lines.Count, Mathf.Max(1, maxVisibleLines));
            // Only these three modes cut the lines to the rect's height, and none of them changes
            // the characters. Ellipsis adds no ellipsis here, unlike TextMeshPro, and Page always
            // yields one page.
            if (overflowMode == TextOverflowModes.Truncate || overflowMode == TextOverflowModes.Ellipsis || overflowMode == TextOverflowModes.Page)
            {
                float room = r.height - margin.y - margin.w;
                if (l.lineHeight > 0f && room > 0f) shownLines = Mathf.Min(shownLines, Mathf.Max(1, Mathf.FloorToInt(room / l.lineHeight + 0.001f)));
            }
            if (l.glyphs.Count == 0) shownLines = 0;

            float top;
            float block = shownLines * l.lineHeight;
            float innerTop = r.y + r.height - margin.y, innerBottom = r.y + margin.w;
            switch (verticalAlignment)
            {
                case VerticalAlignmentOptions.Bottom: top = innerBottom + block; break;
                case VerticalAlignmentOptions.Middle:
                case VerticalAlignmentOptions.Geometry:
                case VerticalAlignmentOptions.Baseline: top = (innerTop + innerBottom) * 0.5f + block * 0.5f; break;
                default: top = innerTop; break;
            }
            float left = r.x + margin.x, right = r.x + r.width - margin.z;

            info.characterCount = l.glyphs.Count;
            info.characterInfo = new TMP_CharacterInfo[l.glyphs.Count];
            info.lineInfo = new TMP_LineInfo[l.lines.Count];
            info.lineCount = shownLines;
            for (int li = 0; li < l.lines.Count; li++)
            {
                var line = l.lines[li];
                float x;
                // Justified and Flush fall to the default and are placed left-aligned, where
                // TextMeshPro spreads such lines across the width.
                switch (horizontalAlignment)
                {
                    case HorizontalAlignmentOptions.Center:
                    case HorizontalAlignmentOptions.Geometry: x = (left + right) * 0.5f - line.width * 0.5f; break;
                    case HorizontalAlignmentOptions.Right: x = right - line.width; break;
                    default: x = left; break;
                }
                float lineTop = top - li * l.lineHeight, lineBottom = lineTop - l.lineHeight;
                info.lineInfo[li] = new TMP_LineInfo
                {
                    characterCount = line.count,
                    visibleCharacterCount = 0,
                    firstCharacterIndex = line.first,
                    lastCharacterIndex = line.first + line.count - 1,
                    width = r.width,
                    length = line.width,
                    lineHeight = l.lineHeight,
                    ascender = lineTop,
                    descender = lineBottom
                };
                for (int k = 0; k < line.count; k++)
                {
                    int gi = line.first + k;
                    var g = l.glyphs[gi];
                    bool visible = li < shownLines && TextLayout.Visible(g.c) && gi < maxVisibleCharacters;
                    if (visible) info.lineInfo[li].visibleCharacterCount++;
                    float cx = x + k * l.charWidth;
                    // Every character takes the component's colour, so rich text colour tags do
                    // not show in characterInfo, unlike TextMeshPro, which stores each character's
                    // tag colour.
                    info.characterInfo[gi] = new TMP_CharacterInfo
                    {
                        character = g.c,
                        index = g.source,
                        elementType = g.c == '\uFFFC' ? TMP_TextElementType.Sprite : TMP_TextElementType.Character,
                        lineNumber = li,
                        pointSize = size,
                        isVisible = visible,
                        color = color,
                        bottomLeft = new Vector3(cx, lineBottom, 0f),
                        topLeft = new Vector3(cx, lineTop, 0f),
                        topRight = new Vector3(cx + l.charWidth, lineTop, 0f),
                        bottomRight = new Vector3(cx + l.charWidth, lineBottom, 0f)
                    };
                }
            }
            // characters that are line breaks (outside any line's range) still get their slot
            for (int gi = 0; gi < l.glyphs.Count; gi++)
                if (info.characterInfo[gi].character == '\0')
                    info.characterInfo[gi] = new TMP_CharacterInfo { character = l.glyphs[gi].c, index = l.glyphs[gi].source, isVisible = false };

            int words = 0, spaces = 0, sprites = 0;
            bool inWord = false;
            foreach (var g in l.glyphs)
            {
                if (g.c == '\uFFFC') sprites++;
                if (g.c == ' ') spaces++;
                bool letter = char.IsLetterOrDigit(g.c);
                if (letter && !inWord) words++;
                inWord = letter;
            }
            info.wordCount = words;
            info.spaceCount = spaces;
            info.spriteCount = sprites;
            info.pageCount = 1;
            info.materialCount = 1;

            info.linkCount = l.links.Count;
            info.linkInfo = new TMP_LinkInfo[l.links.Count];
            string parsed = l.Plain();
            for (int i = 0; i < l.links.Count; i++)
            {
                var k = l.links[i];
                // Uses string.GetHashCode of the id, which .NET may vary between runs. TextMeshPro
                // stores its own simple hash of the id, so these values need not match
                // TextMeshPro's.
                info.linkInfo[i] = new TMP_LinkInfo
                {
                    textComponent = this,
                    hashCode = k.id.GetHashCode(),
                    linkIdFirstCharacterIndex = k.textFirst,
                    linkIdLength = k.id.Length,
                    linkTextfirstCharacterIndex = k.first,
                    linkTextLength = k.length,
                    m_id = k.id,
                    m_text = k.first + k.length <= parsed.Length ? parsed.Substring(k.first, k.length) : string.Empty
                };
            }
            havePropertiesChanged = false;
        }

    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
