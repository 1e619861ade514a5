/*
 * Builds Valheim-styled Unity UI pieces: colors, fonts and sprites, and ready-made boxes, text,
 * buttons, scroll lists, search fields and progress bars. Colors and fonts first ask PriteVel.Look
 * and fall back to a local hex table, game fonts found by name, or the TMP default. Every
 * constructed node starts from Node and is laid out with Place or Fill, where Place measures y
 * downward from the parent's top-left corner. Field is assembled from Box, Img and Text, and Bar
 * from Box, so changes to those helpers carry into both.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia
{
    internal static class ElriviaLook
    {
        /// <summary>
        /// True only when PriteVel.Plugin.Instance is non-null.
        /// </summary>
        internal static bool On => PriteVel.Plugin.Instance != null;

        /// <summary>
        /// Fallback hex colors keyed by the tokens passed to C; six-digit values parse as opaque,
        /// eight-digit ones carry alpha, so "accentSoft" is the accent color at alpha 0x24, about
        /// 0.14.
        /// </summary>
        private static readonly Dictionary<string, string> Plain = new Dictionary<string, string>
        {
            ["glass"] = "#262323C5", ["glassLine"] = "#FFFFFF26", ["line2"] = "#FFFFFF33",
            ["raised"] = "#2A2B30F2", ["raised2"] = "#2C2C32E6", ["text"] = "#ECEEED",
            ["dim"] = "#B4B4BA", ["mute"] = "#80808A", ["accent"] = "#EC8219", ["accentSoft"] = "#EC821924",
            ["ember"] = "#F2703A", ["emberSoft"] = "#F2703A29", ["health"] = "#E5484D",
            ["stamina"] = "#F5B942", ["eitr"] = "#740DFF",
        };

        internal static Color C(string token)
        {
            Color c = PriteVel.Look.Color(token);
            // A themed color with zero alpha counts as missing, so a fully transparent theme color
            // is never returned here; lookup moves on to the table, then to white for unknown
            // tokens or unparseable hex.
            if (c.a > 0) return c;
            if (Plain.TryGetValue(token, out string hex) && ColorUtility.TryParseHtmlString(hex, out Color k)) return k;
            return UnityEngine.Color.white;
        }

        /// <summary>
        /// Uses the same zero-alpha test as C but skips the hex table and returns the caller's
        /// fallback instead.
        /// </summary>
        internal static Color Color(string token, Color fallback)
        {
            Color c = PriteVel.Look.Color(token);
            return c.a > 0 ? c : fallback;
        }

        /// <summary>
        /// Resolution order is the PriteVel font for the kind, then for "title" or "lore" a game
        /// font by exact name, then the cached AveriaSansLibre or TMP default; any other kind goes
        /// from Ours straight to Valheim().
        /// </summary>
        internal static TMP_FontAsset Font(string kind)
        {
            return Ours(kind) ?? (kind == "title" ? Game("Valheim-Norsebold")
                 : kind == "lore" ? Game("Valheim-AveriaSerifLibre")
                 : null) ?? Valheim();
        }

        private static TMP_FontAsset Ours(string kind)
        {
            TMP_FontAsset f = PriteVel.Look.Font(kind);
            // The comparison uses Unity's overloaded inequality, turning a destroyed asset into a
            // real null that the ?? chains in the callers can catch.
            return f != null ? f : null;
        }

        private static TMP_FontAsset Game(string name)
        {
            // Scans every loaded TMP font asset on each call; unlike Valheim(), nothing is cached.
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f.name == name) return f;
            return null;
        }

        internal static TMP_FontAsset Font(string kind, TMP_FontAsset fallback) { return Ours(kind) ?? fallback; }

        private static TMP_FontAsset _valheim;
        private static TMP_FontAsset Valheim()
        {
            // Unity's null check also treats a destroyed cached font as missing, which triggers a
            // fresh search.
            if (_valheim != null) return _valheim;
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f.name.StartsWith("Valheim-AveriaSansLibre")) return _valheim = f;
            // When no AveriaSansLibre asset is loaded, the TMP default is cached instead and the
            // search is not repeated while it stays valid.
            return _valheim = TMP_Settings.defaultFontAsset;
        }

        internal static Sprite Rounded(int radius) { return PriteVel.Kit.Rounded(radius); }
        internal static Sprite Ring(int radius) { return PriteVel.Kit.Ring(radius); }
        /// <summary>
        /// Null or empty names return null without calling Kit; Field treats a null icon as absent.
        /// </summary>
        internal static Sprite Icon(string name) { return string.IsNullOrEmpty(name) ? null : PriteVel.Kit.Icon(name); }

        internal static RectTransform Node(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the new node's local layout values instead of
            // preserving a world position.
            if (parent != null) go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Anchors and pivot sit at the top-left, so Place(r, 10, 20, 100, 30) puts the corner 10
        /// right and 20 down from the parent's top-left, sized 100 by 30.
        /// </summary>
        internal static RectTransform Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        /// <summary>
        /// Stretches to the parent minus inset on every side; an inset of 4 makes the node 8
        /// narrower and 8 shorter.
        /// </summary>
        internal static RectTransform Fill(RectTransform r, float inset = 0f)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = new Vector2(inset, inset); r.offsetMax = new Vector2(-inset, -inset);
            return r;
        }

        internal static Image Img(Transform parent, Sprite s, Color c, string name = "Image")
        {
            Image img = Node(parent, name).gameObject.AddComponent<Image>();
            // Raycasts are off so decorative images do not swallow clicks meant for what lies
            // underneath.
            img.sprite = s; img.color = c; img.raycastTarget = false;
            return img;
        }

        internal static Image Box(Transform parent, string name, Color fill, Color line, int radius)
        {
            RectTransform r = Node(parent, name);
            Sprite border = Ring(radius);
            Image img = r.gameObject.AddComponent<Image>();
            // Unlike Img, the box fill catches raycasts; when Ring yields a sprite, a stretched
            // child "Line" outline is drawn on top of it.
            img.sprite = Rounded(radius); img.type = Image.Type.Sliced; img.color = fill; img.raycastTarget = true;
            if (border != null)
            {
                Image l = Img(r, border, line, "Line");
                l.type = Image.Type.Sliced;
                Fill(l.rectTransform);
            }
            return img;
        }

        internal static TextMeshProUGUI Text(Transform parent, string s, string font, float size, Color c,
                                             TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            GameObject go = Node(parent, "Text").gameObject;
            // The component is added and given its font while the object is inactive, and is
            // activated only after the font is set.
            go.SetActive(false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            t.font = Font(font);
            go.SetActive(true);
            t.fontSize = size; t.color = c; t.text = s; t.alignment = align;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
            t.richText = true;
            return t;
        }

        /// <summary>
        /// Preferred width of the current text at the component's current font and size.
        /// </summary>
        internal static float Width(TMP_Text t) { return t.GetPreferredValues(t.text).x; }

        internal static Button Click(Graphic target, Action on)
        {
            Button b = target.gameObject.AddComponent<Button>();
            b.targetGraphic = target;
            ColorBlock cb = b.colors;
            // ColorBlock tints multiply the target graphic's color, so 1.2 brightens on hover and
            // 0.85 darkens on press.
            cb.highlightedColor = new Color(1.2f, 1.2f, 1.2f); cb.pressedColor = new Color(0.85f, 0.85f, 0.85f);
            cb.selectedColor = UnityEngine.Color.white;
            b.colors = cb;
            b.onClick.AddListener(() => on());
            return b;
        }

        /// <summary>
        /// Returns the content node, not the viewport; content stretches to full width but starts
        /// at zero height, so callers must set its height for scrolling to work.
        /// </summary>
        internal static RectTransform Scroll(Transform parent, string name, float x, float y, float w, float h)
        {
            RectTransform vp = Place(Node(parent, name), x, y, w, h);
            vp.gameObject.AddComponent<RectMask2D>();
            // The transparent Image gives the viewport a raycast surface for wheel and drag input.
            vp.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            RectTransform content = Node(vp, "Content");
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f); content.anchoredPosition = Vector2.zero; content.sizeDelta = Vector2.zero;
            ScrollRect sr = vp.gameObject.AddComponent<ScrollRect>();
            sr.content = content; sr.horizontal = false;
            sr.movementType = ScrollRect.MovementType.Clamped; sr.scrollSensitivity = 1500f; sr.inertia = false;
            return content;
        }

        // a real TMP input box: rounded, caret, selection, placeholder, keys
        internal static TMP_InputField Field(Transform parent, string placeholder, float x, float y, float w,
                                             Action<string> changed)
        {
            Image box = Box(parent, "Field", C("raised"), C("line2"), 8);
            Place(box.rectTransform, x, y, w, 34f);

            // magnifier inside the left edge
            Sprite search = Icon("search");
            float textLeft = 12f;
            if (search != null)
            {
                Image s = Img(box.transform, search, C("mute"), "Search");
                Place(s.rectTransform, 10f, 8.5f, 17f, 17f);
                // The icon spans 10 to 27, so text begins at 34 with a 7-pixel gap; without an
                // icon it begins at 12.
                textLeft = 34f;
            }

            RectTransform area = Node(box.transform, "Area");
            Fill(area);
            area.offsetMin = new Vector2(textLeft, 4f);
            area.offsetMax = new Vector2(-10f, -4f);
            // Clips typed text and caret to the area, inset 4 top and bottom and 10 on the right.
            area.gameObject.AddComponent<RectMask2D>();

            TextMeshProUGUI t = Text(area, "", "medium", 14f, UnityEngine.Color.white);
            Fill(t.rectTransform);
            TextMeshProUGUI ph = Text(area, placeholder, "medium", 14f, C("mute"));
            Fill(ph.rectTransform);

            TMP_InputField f = box.gameObject.AddComponent<TMP_InputField>();
            f.textViewport = area; f.textComponent = t; f.placeholder = ph; f.fontAsset = t.font;
            f.pointSize = 14f; f.customCaretColor = true; f.caretColor = UnityEngine.Color.white; f.caretWidth = 2;
            // Disabling and re-enabling makes the input field run its enable step again now that
            // viewport, text and placeholder are assigned.
            f.enabled = false; f.enabled = true;
            // A null value reaches the callback as an empty string.
            f.onValueChanged.AddListener(s => changed(s ?? ""));
            return f;
        }

        internal static void Bar(Transform parent, float x, float y, float w, float h, float k, Color fill)
        {
            // Corner radius is half the height but at least 2: h = 10 gives 5, h = 3 gives 2.
            Image track = Box(parent, "Bar", new Color(1, 1, 1, 0.08f), new Color(0, 0, 0, 0), (int)Mathf.Max(2, h / 2));
            track.raycastTarget = false;
            Place(track.rectTransform, x, y, w, h);
            // A value of zero or below draws only the track.
            if (k <= 0) return;
            Graphic f = Box(track.transform, "Fill", fill, new Color(0, 0, 0, 0), (int)Mathf.Max(2, h / 2));
            f.raycastTarget = false;
            RectTransform r = f.rectTransform;
            // Width comes from anchorMax.x: k = 0.4 on a 200-wide bar gives 80, and any k above 1
            // fills the whole track.
            r.anchorMin = Vector2.zero; r.anchorMax = new Vector2(Mathf.Clamp01(k), 1f);
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        internal static void Clear(Transform t)
        {
            // Destroy is deferred to the end of the frame, so the children remain counted under t
            // until then.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }

    }
}
