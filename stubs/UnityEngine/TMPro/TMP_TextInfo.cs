// Stands in for TextMeshPro's laid-out text data (TMPro.TMP_TextInfo, TMP_CharacterInfo, TMP_LineInfo, TMP_LinkInfo) and TMP_TextUtilities:
// what TMP_Text.ForceMeshUpdate works out, in the text rect's own space, and finding the link under a screen point.
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Each character is tested as the axis-aligned box from bottomLeft to topRight, while
    /// TextMeshPro tests the four-corner quad, so slanted (italic) glyphs can give a different hit
    /// near their edges.
    /// </summary>
    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public TMP_TextElementType elementType;
        public int lineNumber;
        public float pointSize;
        public bool isVisible;
        public Color32 color;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
    }

    public struct TMP_LineInfo
    {
        public int characterCount;
        public int visibleCharacterCount;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public float length;
        public float lineHeight;
        public float ascender;
        public float descender;
        public float width;
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode;
        public int linkIdFirstCharacterIndex;
        public int linkIdLength;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string m_id;
        internal string m_text;

        public string GetLinkID() => m_id ?? string.Empty;
        public string GetLinkText() => m_text ?? string.Empty;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public int materialCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];

        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }

        public void Clear()
        {
            characterCount = spriteCount = spaceCount = wordCount = linkCount = lineCount = pageCount = materialCount = 0;
        }

    }

    public static class TMP_TextUtilities
    {
        // The index in textInfo.linkInfo of the link whose characters lie under a screen point, or -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null) return -1;
            var rt = text.rectTransform;
            if (rt == null) return -1;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, new Vector2(position.x, position.y), camera, out Vector2 p)) return -1;
            var info = text.textInfo;
            for (int i = 0; i < info.linkCount; i++)
            {
                var link = info.linkInfo[i];
                for (int c = link.linkTextfirstCharacterIndex; c < link.linkTextfirstCharacterIndex + link.linkTextLength && c < info.characterCount; c++)
                {
                    var ch = info.characterInfo[c];
                    if (p.x >= ch.bottomLeft.x && p.x <= ch.topRight.x && p.y >= ch.bottomLeft.y && p.y <= ch.topRight.y) return i;
                }
            }
            return -1;
        }
    }
}
