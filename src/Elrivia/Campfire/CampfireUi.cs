/*
 * Builds the campfire screens' interface in code: screen-space overlay canvases scaled against a
 * 1920×1080 reference, glass panels, text, buttons, input fields, switches, sliders, tooltips and
 * modal windows. Most primitives forward to ElriviaLook and then add campfire styling: a fallback
 * font, character substitution through Set, and hover or focus colouring. Input is wired by adding
 * small MonoBehaviours (Clicks, Hover, FocusLine) that call caller-supplied actions. Shared static
 * state includes the memoised gradient sprites (freed by Unload), the single tooltip box, the list
 * of shown windows, and EnterUsed, which field submits and window closes stamp so a click in the
 * frames just after can be treated as stale.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrivia.Campfire
{
    /// <summary>
    /// The look. All pixels laid out against a 1920×1080 reference canvas.
    /// </summary>
    internal static class CampfireUi
    {
        /// <summary>
        /// Reference size handed to every CanvasScaler made by MakeCanvas, so all positions and
        /// sizes in this class are in these units rather than screen pixels.
        /// </summary>
        internal const float RefW = 1920f;
        internal const float RefH = 1080f;
        /// <summary>
        /// Transparent black, used wherever something must exist but not show: raycast-only boxes,
        /// unselected segment cells, borderless button fills.
        /// </summary>
        internal static readonly Color NoColor = new Color(0, 0, 0, 0);
        internal static readonly Color White = Color.white;
        /// <summary>
        /// Dark ink used for text on accent-filled Primary buttons and for a switch's knob when it
        /// is on.
        /// </summary>
        internal static readonly Color Ink = new Color(6f / 255f, 21f / 255f, 13f / 255f);
        /// <summary>
        /// Text colour of the selected cell in Seg, which sits on a white fill.
        /// </summary>
        internal static readonly Color SegInk = new Color(17f / 255f, 17f / 255f, 17f / 255f);
        /// <summary>
        /// Nine-percent white, used for rules, field borders and a field's unfocused line.
        /// </summary>
        internal static readonly Color LineSoft = new Color(1, 1, 1, 0.09f);
        /// <summary>
        /// Colour of the offset copy that Shadowed draws beneath its text.
        /// </summary>
        internal static readonly Color Shade = new Color(0, 0, 0, 0.75f);

        /// <summary>
        /// Palette lookup by token name, forwarded to ElriviaLook.
        /// </summary>
        internal static Color C(string token) => ElriviaLook.C(token);
        /// <summary>
        /// Font given to texts that come back from ElriviaLook with no font; Text leaves the font
        /// alone while this is null.
        /// </summary>
        internal static TMP_FontAsset Fallback;

        // ───────────────────────── canvas + root + tree ─────────────────────────
        // Frame of the last Enter submit or window close; a click within the next
        // few frames counts as stale.
        internal static int EnterUsed = -10;
        /// <summary>
        /// True for fewer than three frames after EnterUsed was stamped: stamped at frame 100, it
        /// is true at 101 and 102 and false from 103. The initial -10 keeps it false from the first
        /// frame.
        /// </summary>
        internal static bool EnterFresh => Time.frameCount - EnterUsed < 3;

        /// <summary>
        /// Thin forwards to ElriviaLook, so code in this class and its callers build nodes through
        /// one name.
        /// </summary>
        internal static RectTransform Node(Transform parent, string name) => ElriviaLook.Node(parent, name);
        internal static RectTransform Place(RectTransform r, float x, float y, float w, float h) => ElriviaLook.Place(r, x, y, w, h);
        internal static RectTransform Fill(RectTransform r, float inset = 0) => ElriviaLook.Fill(r, inset);
        internal static void Clear(Transform t) => ElriviaLook.Clear(t);

        /// <summary>Rects anchored and pivoted at one point — labels, clock, opener.</summary>
        internal static RectTransform At(RectTransform r, float ax, float ay, float x = 0f, float y = 0f, float w = 0f, float h = 0f)
        {
            // With anchors and pivot on the same point, anchoredPosition is a plain offset from
            // that point and sizeDelta is the absolute size; for example ax = ay = 0.5 with w =
            // 14, h = 14 gives a 14×14 rect centred on the parent's middle.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(ax, ay);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        /// <summary>UI canvas at the fixed reference size. <paramref name="clicks"/> off for
        /// click-through layers. The root has no background — panels draw their own glass.</summary>
        internal static RectTransform MakeCanvas(string name, int order, bool clicks = true)
        {
            // Without a GraphicRaycaster the canvas gets no pointer events, so its graphics
            // neither receive nor block clicks.
            var go = clicks
                ? new GameObject(name, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster))
                : new GameObject(name, typeof(Canvas), typeof(CanvasScaler));
            // Overlay mode draws on top of the scene with no camera; sortingOrder decides which
            // campfire canvas draws over another.
            var cv = go.GetComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = order;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(RefW, RefH);
            // Matching fully on height means scale comes from height alone: a 2560×1440 screen
            // scales by 1440/1080 ≈ 1.33, and a wider aspect yields more than 1920 units of width.
            scaler.matchWidthOrHeight = 1f;
            // Returns a stretched child named name + "Root", so callers build under that node
            // rather than on the canvas object itself.
            return Fill(Node(go.transform, name + "Root"));
        }

        // ───────────────────────── drawing ─────────────────────────
        internal static Image Img(Transform parent, Sprite s, Color c, string name = "Image")
            => ElriviaLook.Img(parent, s, c, name);
        internal static Image Box(Transform parent, string name, Color fill, Color line, int radius = 8)
            => ElriviaLook.Box(parent, name, fill, line, radius);
        /// <summary>The one surface: panel-glass fill with its border.</summary>
        internal static Image Glass(Transform parent, string name)
            => Box(parent, name, C("glass"), C("glassLine"), 12);
        /// <summary>
        /// One-unit-tall horizontal line of LineSoft at (x, y), w wide, with no sprite.
        /// </summary>
        internal static void Rule(Transform parent, float x, float y, float w)
            => Place(Img(parent, null, LineSoft, "Rule").rectTransform, x, y, w, 1f);

        /// <summary>
        /// Keyed by name alone: a later call with the same name but different stops gets the first
        /// sprite back.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _gradients = new();

        /// <summary>128px linear-gradient sprite, memoised by name until <see cref="Unload"/>.</summary>
        internal static Sprite Gradient(string name, bool vertical, params (float at, Color c)[] stops)
        {
            // A destroyed sprite compares equal to null in Unity, so a cached entry that was
            // destroyed is rebuilt here instead of returned.
            if (_gradients.TryGetValue(name, out var cached) && cached != null) return cached;
            // A 128-texel strip, one texel thick; stretched over a rect with bilinear filtering
            // and clamped edges, it gives a smooth ramp without tiling at the ends.
            var tex = new Texture2D(vertical ? 1 : 128, vertical ? 128 : 1, TextureFormat.RGBA32, false) { name = "campfire-" + name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            for (var i = 0; i < 128; i++)
            {
                // t runs 0..1 across the texels; for vertical strips it is flipped, so stop
                // position 0 lands on the top row, since texture row 0 is at the bottom.
                var t = i / 127f;
                if (vertical) t = 1 - t;
                // Needs at least one stop; a single stop gives a solid colour.
                var col = stops[0].c;
                // Finds the first stop at or beyond t and blends from the stop before it; past the
                // last stop the colour stays the last stop's. With stops (0, dark), (0.28, low), t
                // = 0.14 gives the halfway blend of dark and low.
                for (var k = 1; k < stops.Length; k++)
                {
                    if (t <= stops[k].at)
                    {
                        col = Color.Lerp(stops[k - 1].c, stops[k].c, Mathf.InverseLerp(stops[k - 1].at, stops[k].at, t));
                        break;
                    }
                    col = stops[k].c;
                }
                if (vertical) tex.SetPixel(0, i, col); else tex.SetPixel(i, 0, col);
            }
            // Uploads the pixels written by SetPixel; without it the sprite shows the texture's
            // unset contents.
            tex.Apply();
            // The sprite spans the whole texture with a centred pivot, and the same sprite is
            // stored in the cache and returned.
            return _gradients[name] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Frees the memoised gradients and the glyph set.</summary>
        internal static void Unload()
        {
            // Both the texture and the sprite were created in Gradient, so both are destroyed
            // here; destroying only the sprite would leave the texture allocated.
            foreach (var s in _gradients.Values)
                if (s != null) { UnityEngine.Object.Destroy(s.texture); UnityEngine.Object.Destroy(s); }
            _gradients.Clear();
            Glyphs.Unload();
        }

        /// <summary>Soft falloff at the screen's edges: darker in from the horizontal
        /// sides, and from the bottom — the two gradients multiply where they meet.</summary>
        internal static void Vignette(Transform parent)
        {
            // Both vignette layers use the same near-black, at 70% at the darkest and 25% across
            // the middle.
            var dark = new Color(0.02f, 0.02f, 0.024f, 0.7f);
            var low = new Color(0.02f, 0.02f, 0.024f, 0.25f);
            // Horizontal layer: 70% at each side, easing to 25% over the outer 28% of the width
            // and flat between 0.28 and 0.72. The White tint leaves the gradient's colours as they
            // are.
            Fill(Img(parent, Gradient("vig-h", false, (0f, dark), (0.28f, low), (0.72f, low), (1f, dark)), White, "Vignette").rectTransform);
            // Vertical layer: clear over the top 65% of the screen, then ramping to the dark
            // colour at the bottom edge.
            Fill(Img(parent, Gradient("vig-v", true, (0f, NoColor), (0.65f, NoColor), (1f, dark)), White, "VignetteLow").rectTransform);
        }

        /// <summary>A text at a font preset, placed at a rect.</summary>
        internal static TextMeshProUGUI Text(Transform parent, string s, string kind, float size,
                                      Color c, float x, float y, float w, float h, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            // Created empty so the string is only set through Set below, once the final font is
            // known.
            var t = ElriviaLook.Text(parent, "", kind, size, c, align);
            Place(t.rectTransform, x, y, w, h);
            // Fallback only replaces a missing font and never overrides one the preset supplied.
            if (t.font == null && Fallback != null) t.font = Fallback;
            if (kind == "lore") t.fontStyle = FontStyles.Italic;
            if (kind == "title") t.characterSpacing = 3f;
            // Runs after the fallback assignment so Set tests characters against the font the text
            // will really render with.
            Set(t, s);
            return t;
        }

        /// <summary>A wrapped paragraph box; the caller sizes + positions the rect.</summary>
        internal static TextMeshProUGUI Para(Transform parent, string s, string kind, float size,
                                      Color c, float x, float y, float w, float h)
        {
            var t = Text(parent, s, kind, size, c, x, y, w, h, TextAlignmentOptions.TopLeft);
            // Normal wrapping breaks lines at the rect's width; Overflow lets lines run past the
            // bottom instead of truncating, so h is only the starting height.
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        /// <summary>Before any text lands, swap the characters the font doesn't carry for
        /// their cheapest legible twins. <see cref="TMP_Text.font"/> is checked live, against
        /// whatever font actually ended up on the component.</summary>
        internal static void Set(TMP_Text t, string s)
        {
            // Skipped for null or empty strings and for texts with no font. A character is swapped
            // only when present and missing from the font, its fallbacks and what can be added to
            // it: with a font lacking "×", "3 × 2" becomes "3 x 2".
            if (!string.IsNullOrEmpty(s) && t.font != null)
                foreach (var (bad, good) in Alts)
                    if (s.IndexOf(bad) >= 0 && !t.font.HasCharacter(bad, true, true))
                        s = s.Replace(bad.ToString(), good);
            // Null becomes an empty string, so callers can pass null to clear a text.
            t.text = s ?? "";
        }

        private static readonly (char, string)[] Alts =
        {
            ('·', "-"), ('…', "..."), ('×', "x"),
        };

        /// <summary>
        /// The shadow copy is created first, so it is the earlier sibling and draws under the main
        /// text, offset by 1 and 2 units. Its name "Shadow" is what SetShadowed looks for.
        /// </summary>
        internal static TextMeshProUGUI Shadowed(Transform parent, string s, string kind, float size,
                                          Color c, float x, float y, float w, float h, TextAlignmentOptions align)
        {
            Text(parent, s, kind, size, Shade, x + 1, y + 2, w, h, align).name = "Shadow";
            return Text(parent, s, kind, size, c, x, y, w, h, align);
        }

        internal static void SetShadowed(TMP_Text t, string s)
        {
            Set(t, s);
            // Relies on the shadow staying the sibling immediately before the text; if any node
            // sits between them, only the main text is updated.
            var i = t.transform.GetSiblingIndex();
            if (i > 0 && t.transform.parent.GetChild(i - 1).name == "Shadow")
                Set(t.transform.parent.GetChild(i - 1).GetComponent<TMP_Text>(), s);
        }

        internal static float Width(TMP_Text t) => ElriviaLook.Width(t);

        /// <summary>Rendered width of a string at a preset.</summary>
        internal static float Measure(string s, string font, float size)
        {
            // Builds a throwaway text with no parent, sets the string through Set so substitutions
            // count in the width, reads it and destroys it. Object.Destroy is deferred to the end
            // of the frame, so each call leaves an object alive until then.
            var t = ElriviaLook.Text(null, "", font, size, White, TextAlignmentOptions.MidlineLeft);
            Set(t, s);
            var w = Width(t);
            UnityEngine.Object.Destroy(t.gameObject);
            return w;
        }

        /// <summary>Letterspaced section marker.</summary>
        internal static TextMeshProUGUI Label(Transform parent, string text, float x, float y, float w)
        {
            // Labels are always uppercased, in the mono preset at 11 and muted; the 8-unit spacing
            // overrides any spacing the preset set.
            var t = Text(parent, text.ToUpperInvariant(), "mono", 11f, C("mute"), x, y, w, 18f, TextAlignmentOptions.MidlineLeft);
            t.characterSpacing = 8f;
            return t;
        }

        // ───────────────────────── input ─────────────────────────
        internal static Clicks On(Graphic g, Action left, Action dbl = null, Action right = null)
        {
            // Turned on so the graphic gets pointer events even when it was made with raycasts
            // off. Each call adds another Clicks component, so calling On twice on one graphic
            // makes both handlers fire.
            g.raycastTarget = true;
            var c = g.gameObject.AddComponent<Clicks>();
            c.Left = left;
            c.Double = dbl;
            c.Right = right;
            return c;
        }

        internal static Hover OnHover(Graphic g, Action enter, Action exit)
        {
            g.raycastTarget = true;
            var h = g.gameObject.AddComponent<Hover>();
            h.Enter = enter;
            h.Exit = exit;
            return h;
        }

        internal sealed class Clicks : MonoBehaviour, IPointerClickHandler
        {
            public Action Left, Double, Right;
            public void OnPointerClick(PointerEventData e)
            {
                // Right clicks go only to Right and other non-left buttons are ignored. A left
                // double click fires Left on its first click (clickCount 1) and Double on the
                // second; with no Double set, the second click fires Left again.
                if (e.button == PointerEventData.InputButton.Right) { Right?.Invoke(); return; }
                if (e.button != PointerEventData.InputButton.Left) return;
                if (e.clickCount >= 2 && Double != null) Double();
                else Left?.Invoke();
            }
        }
        internal sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Action Enter, Exit;
            /// <summary>
            /// Tracks whether the pointer is over the object, so OnDisable sends Exit only for an
            /// object that really was hovered.
            /// </summary>
            private bool _inside;
            public void OnPointerEnter(PointerEventData e) { _inside = true; Enter?.Invoke(); }
            public void OnPointerExit(PointerEventData e) { _inside = false; Exit?.Invoke(); }
            // Disabling a hovered object sends no exit event — unwind it here.
            private void OnDisable()
            {
                if (!_inside) return;
                _inside = false; Exit?.Invoke();
            }
        }

        /// <summary>Instant tooltip on hover: a single-instance box, re-parented to the
        /// hovered graphic's root canvas so it draws above whatever opened last.</summary>
        private static RectTransform _tipBox;
        /// <summary>
        /// Shared by every Tip caller; only one tooltip box exists at a time.
        /// </summary>
        private static TextMeshProUGUI _tipText;
        /// <summary>
        /// Empty text attaches no hover at all. Leaving any tipped graphic hides the shared box,
        /// whichever graphic last showed it.
        /// </summary>
        internal static void Tip(Graphic g, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            OnHover(g, () => ShowTip(g, text), () =>
            {
                if (_tipBox != null) _tipBox.gameObject.SetActive(false);
            });
        }
        private static void ShowTip(Graphic g, string text)
        {
            // Uses the root canvas so the box sits above nested canvases; a graphic not under any
            // canvas shows no tip.
            var canvas = g.canvas != null ? g.canvas.rootCanvas : null;
            if (canvas == null) return;
            var rect = (RectTransform)canvas.transform;
            // Rebuilt when the box was destroyed or belongs to another canvas; the old one is
            // destroyed first, so only one box exists.
            if (_tipBox == null || _tipBox.parent != rect)
            {
                if (_tipBox != null) UnityEngine.Object.Destroy(_tipBox.gameObject);
                var bg = Glass(rect, "CampfireTip");
                // The box takes no raycasts, so it never intercepts pointer events meant for what
                // lies under it.
                bg.raycastTarget = false;
                _tipBox = bg.rectTransform;
                // The text sits 12 in from the left and 8 down from the top, wrapping at 336 units
                // wide.
                _tipText = Para(_tipBox, "", "medium", 13f, C("dim"), 12f, 8f, 336f, 20f);
            }
            Set(_tipText, text);
            // Size to the text, then clamp inside the canvas.
            var m = 12f;
            // Sizes the box to the text: preferred (200, 18) gives a 224×34 box and a 200×18 text
            // rect. Long text wraps at 336, so the box is never wider than 360.
            var pref = _tipText.GetPreferredValues(_tipText.text, 336f, 0f);
            var tw = Mathf.Min(336f, pref.x) + 2 * m;
            var th = pref.y + 2 * (m - 4f);
            _tipText.rectTransform.sizeDelta = new Vector2(tw - 2 * m, th - 2 * (m - 4f));
            // A null camera suits overlay canvases; the mouse position comes back in the canvas's
            // local units, and the anchors below place the box relative to the canvas centre.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, Input.mousePosition, null, out var mouse);
            var half = rect.rect.size / 2f;
            var pos = mouse + new Vector2(14f, 14f);
            // Only the right and top edges are clamped, since the box opens up and right of the
            // cursor from its bottom-left pivot; with a half-width of 960 and a 224-wide box, x
            // stops at 728.
            pos.x = Mathf.Min(pos.x, half.x - tw - 8f);
            pos.y = Mathf.Min(pos.y, half.y - th - 8f);
            _tipBox.anchorMax = _tipBox.anchorMin = new Vector2(0.5f, 0.5f);
            _tipBox.pivot = Vector2.zero;
            _tipBox.anchoredPosition = pos;
            _tipBox.sizeDelta = new Vector2(tw, th);
            _tipBox.gameObject.SetActive(true);
            // Last sibling, so it draws over everything else on that canvas.
            _tipBox.SetAsLastSibling();
        }

        /// <summary>Light a box's border on hover. The box's own Line child is lit where it
        /// has one; otherwise the fill brightens.</summary>
        internal static void HoverLine(Image box, Color hot)
        {
            // The idle colour is captured once, here; if the line's colour changes later, the next
            // hover exit puts this captured colour back.
            var line = box.transform.Find("Line")?.GetComponent<Image>();
            if (line != null)
            {
                var idle = line.color;
                OnHover(box, () => line.color = hot, () => line.color = idle);
                return;
            }
            var fillIdle = box.color;
            // Multiplying by 1.25 scales alpha too: a fill of (0.2, 0.2, 0.2, 0.6) hovers as
            // (0.25, 0.25, 0.25, 0.75).
            OnHover(box, () => box.color = fillIdle * 1.25f, () => box.color = fillIdle);
        }

        /// <summary>A single-line input field: optional icon, masked text area, placeholder,
        /// white caret, fill that changes on focus, Enter submits.</summary>
        internal static TMP_InputField Field(Transform parent, string placeholder, float x, float y, float w, float h,
                                             string icon, Action<string> changed = null, Action submit = null,
                                             bool password = false, int limit = 0, float size = 14f)
        {
            // The box is both the field's visible fill and the object carrying the TMP_InputField,
            // so a click anywhere on it focuses the field.
            var box = Box(parent, "Field", C("raised"), LineSoft, 9);
            Place(box.rectTransform, x, y, w, h);
            // An icon pushes the text start from 12 to 36 units and is centred vertically: for h =
            // 40 it sits at y = 11.
            var glyph = icon != null ? ElriviaLook.Icon(icon) : null;
            var pad = 12f;
            if (glyph != null)
            {
                Place(Img(box.transform, glyph, C("mute"), "Icon").rectTransform, 10f, (h - 18f) / 2f, 18f, 18f);
                pad = 36f;
            }
            var area = Node(box.transform, "Area");
            Fill(area);
            // The text area is inset by the left pad, 10 on the right and 2 top and bottom.
            area.offsetMin = new Vector2(pad, 2f);
            area.offsetMax = new Vector2(-10f, -2f);
            // Clips text that scrolls past the area's edges while typing.
            area.gameObject.AddComponent<RectMask2D>();
            var text = ElriviaLook.Text(area, "", "medium", size, White, TextAlignmentOptions.MidlineLeft);
            Fill(text.rectTransform);
            // Unlike Text, this assigns Fallback whenever the font is missing, even if Fallback is
            // null.
            if (text.font == null) text.font = Fallback;
            var hint = ElriviaLook.Text(area, placeholder, "medium", size, C("mute"), TextAlignmentOptions.MidlineLeft);
            Fill(hint.rectTransform);
            if (hint.font == null) hint.font = Fallback;
            var input = box.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = area;
            input.textComponent = text;
            input.placeholder = hint;
            // Font asset and size are set on the input too, to match the text component.
            input.fontAsset = text.font;
            input.pointSize = size;
            input.lineType = TMP_InputField.LineType.SingleLine;
            if (password)
            {
                input.contentType = TMP_InputField.ContentType.Password;
                input.inputType = TMP_InputField.InputType.Password;
            }
            if (limit > 0) input.characterLimit = limit;
            input.customCaretColor = true;
            input.caretColor = White;
            input.caretWidth = 2;
            // Toggling the component reruns its enable-time setup now that viewport, text
            // component and placeholder are assigned; AddComponent enabled it before they existed.
            input.enabled = false;
            input.enabled = true;
            // Listeners never receive null, only the empty string.
            if (changed != null) input.onValueChanged.AddListener(s => changed(s ?? ""));
            // Enter stamps EnterUsed before calling submit, so a click in the next frames reads as
            // stale; the stamp happens even with no submit action.
            input.onSubmit.AddListener(_ => { EnterUsed = Time.frameCount; submit?.Invoke(); });
            // Added after the input exists, since FocusLine reads its focus state every frame.
            box.gameObject.AddComponent<FocusLine>().Init(input, box);
            return input;
        }

        /// <summary>Lights the field's line (or raises its fill) while it has focus.</summary>
        private sealed class FocusLine : MonoBehaviour
        {
            private TMP_InputField _f;
            private Image _line;
            private Image _fill;
            /// <summary>
            /// Last painted state; Update repaints only when focus actually changes.
            /// </summary>
            private bool _was;

            internal void Init(TMP_InputField f, Image fill)
            {
                _f = f;
                _fill = fill;
                _line = fill.transform.Find("Line")?.GetComponent<Image>();
                // Starts painted as unfocused so the field's look matches its state before the
                // first Update.
                Paint(false);
            }

            private void Update()
            {
                // Polled each frame, with no focus events; a destroyed field reads as unfocused.
                var focused = _f != null && _f.isFocused;
                if (focused != _was) Paint(focused);
            }

            private void Paint(bool on)
            {
                _was = on;
                // A Line child shows focus as an accent border; without one, the fill switches
                // from raised to raised2.
                if (_line != null)
                {
                    _line.color = on ? C("accent") : LineSoft;
                    return;
                }
                _fill.color = on ? C("raised2") : C("raised");
            }
        }

        /// <summary>
        /// Label at y with the field 22 below it, full width at x = 0, 40 tall, text size 15; no
        /// value-changed callback is wired through this helper.
        /// </summary>
        internal static TMP_InputField LabelledField(Transform parent, string label, string placeholder,
                                                     float y, float w, string icon = null,
                                                     Action submit = null, bool password = false, int limit = 0)
        {
            Label(parent, label, 0, y, w);
            return Field(parent, placeholder, 0, y + 22, w, 40, icon, submit: submit, password: password, limit: limit, size: 15f);
        }

        /// <summary>Open straight onto the field, caret waiting: the keyboard is captured
        /// the instant the window shows, no mouse needed.</summary>
        internal static void Focus(TMP_InputField f)
        {
            // Select alone only highlights the field; ActivateInputField starts editing so
            // keystrokes land at once. A null field is ignored.
            if (f == null) return;
            f.Select();
            f.ActivateInputField();
        }

        /// <summary>Segmented selector: a raised strip of slots; the chosen one goes white
        /// with dark text. Returns its width.</summary>
        internal static float Seg(Transform parent, float x, float y, float w, string[] labels, int on,
                                  Action<int> pick, float size = 13.5f)
        {
            var strip = Box(parent, "Seg", C("raised"), LineSoft, 8);
            strip.raycastTarget = false;
            var cx = 2f;
            // With w > 0 all cells share w after 2 units of padding at each end and 2-unit gaps: w
            // = 200 with three labels gives 64 each. With w = 0 each cell fits its label plus 20,
            // at least 32 wide.
            var cell = w > 0 ? (w - 4f - 2f * (labels.Length - 1)) / labels.Length : 0f;
            for (var i = 0; i < labels.Length; i++)
            {
                // Copy of the index, so each click closure picks its own slot and not the loop's
                // final value.
                var k = i;
                var sel = i == on;
                // Measuring a label creates and destroys a temporary text, so auto-sized strips
                // cost one Measure per label.
                var cw = cell > 0 ? cell : Mathf.Max(32f, Measure(labels[i], "medium", size) + 20f);
                var b = Box(strip.transform, "B", sel ? White : NoColor, NoColor, 6);
                Place(b.rectTransform, cx, 2f, cw, 26f);
                Fill(Text(b.transform, labels[i], "medium", size, sel ? SegInk : C("dim"),
                          0f, 0f, cw, 26f, TextAlignmentOptions.Center).rectTransform);
                // The selected cell gets no click handler, so picking the current slot again does
                // nothing.
                if (!sel) On(b, () => pick(k));
                cx += cw + 2f;
            }
            // The strip is placed last because its width is only known after the loop; with w =
            // 200 and three cells it comes out at 2 + 3 × 66 = 200.
            Place(strip.rectTransform, x, y, cx, 30f);
            return cx;
        }

        /// <summary>A switch with a clickable caption beside it.</summary>
        internal static OnOff SwitchRow(Transform parent, string label, float x, float y, bool on,
                                        Action<bool> changed, float w = 160f)
        {
            var sw = new OnOff(parent, x, y, on, changed);
            // The caption starts 47 units right, past the 38-wide track plus a gap, and is raised
            // 3 so its 28-high box centres on the 22-high track. Clicking it goes through Toggle,
            // so a disabled switch ignores it.
            On(Text(parent, label, "medium", 13f, C("dim"), x + 47f, y - 3f, w - 47f, 28f, TextAlignmentOptions.MidlineLeft), sw.Toggle);
            return sw;
        }

        /// <summary>On/off switch: a track that floods accent when on, with the dark
        /// ink knob sliding right.</summary>
        internal sealed class OnOff
        {
            private readonly Image _track, _knob, _line;
            private readonly Action<bool> _changed;
            private bool _on;
            internal bool Value => _on;
            internal RectTransform Root => _track.rectTransform;
            private bool _enabled = true;

            internal OnOff(Transform parent, float x, float y, bool on, Action<bool> changed)
            {
                _changed = changed;
                _track = Box(parent, "OnOff", C("raised2"), C("line2"), 11);
                Place(_track.rectTransform, x, y, 38f, 22f);
                _line = _track.transform.Find("Line")?.GetComponent<Image>();
                // The knob takes no raycasts, so clicks on it reach the track's handler.
                _knob = Box(_track.transform, "Knob", C("dim"), NoColor, 8);
                _knob.raycastTarget = false;
                On(_track, Toggle);
                Set(on);
            }

            /// <summary>
            /// Toggle calls changed with the new value; Set repaints without calling it, for
            /// changes made in code.
            /// </summary>
            internal void Toggle() { if (!_enabled) return; Set(!_on); _changed?.Invoke(_on); }

            internal void Set(bool on)
            {
                _on = on;
                // A disabled switch is drawn at 40% of each colour's alpha, in either state.
                var a = _enabled ? 1f : 0.4f;
                _track.color = Alpha(on ? C("accent") : C("raised2"), a);
                if (_line != null) _line.color = Alpha(on ? C("accent") : C("line2"), a);
                _knob.color = Alpha(on ? Ink : C("dim"), a);
                // The 16-wide knob sits 3 units in from either end of the 38-wide track: x = 3
                // when off, x = 38 − 3 − 16 = 19 when on.
                Place(_knob.rectTransform, on ? 19f : 3f, 3f, 16f, 16f);
            }

            /// <summary>
            /// Repaints at once so the dimming shows; the track keeps its click handler, but Toggle
            /// returns early.
            /// </summary>
            internal void SetEnabled(bool e) { _enabled = e; Set(_on); }

            /// <summary>
            /// Scales the colour's own alpha rather than replacing it.
            /// </summary>
            private static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, c.a * a);
        }

        /// <summary>
        /// Rounds the measured label width up, then pads both sides: a 47.3-wide label with pad 10
        /// gives 68.
        /// </summary>
        internal static float BtnW(string label, float size, float pad)
            => Mathf.Ceil(Measure(label, "medium", size)) + 2f * pad;

        /// <summary>Lay out a strip of buttons across a width. With <paramref name="flexFirst"/>
        /// the first takes the leftover space; a later label that has an icon becomes a
        /// square icon button.</summary>
        internal static void Acts(Transform parent, float y, float w, bool flexFirst,
                                  params (string label, Action act, bool enabled)[] items)
        {
            // First pass: natural widths at size 12.5 with pad 10, summing every item except a
            // flexing first one.
            var natural = new float[items.Length];
            var fixedW = 0f;
            for (var i = 0; i < items.Length; i++)
            {
                natural[i] = BtnW(items[i].label, 12.5f, 10f);
                if (i > 0 || !flexFirst) fixedW += natural[i];
            }
            if (flexFirst) natural[0] = Mathf.Max(natural[0], w - fixedW - 6f * (items.Length - 1));
            var x = 0f;
            var icons = new Sprite[items.Length];
            // Items after the first whose label maps to an icon become 34-unit squares; the first
            // item never gets an icon.
            for (var i = 1; i < items.Length; i++)
                if ((icons[i] = ElriviaLook.Icon(IconFor(items[i].label))) != null) natural[i] = 34f;
            // Recomputed after the icon pass, so the first button takes the real leftover. For w =
            // 400 with "Play", "Saves", "Delete": fixed 68, gaps 12, so "Play" gets max(natural,
            // 320).
            if (flexFirst)
            {
                fixedW = 0f;
                for (var i = 1; i < items.Length; i++) fixedW += natural[i];
                natural[0] = Mathf.Max(BtnW(items[0].label, 12.5f, 10f), w - fixedW - 6f * (items.Length - 1));
            }
            // The first item is always a bordered Secondary and the rest are Quiet buttons, each
            // followed by a 6-unit gap.
            for (var i = 0; i < items.Length; i++)
            {
                if (i == 0)
                    Secondary(parent, items[i].label, x, y, natural[i], 34f, items[i].act, items[i].enabled, 12.5f);
                else
                    Quiet(parent, items[i].label, x, y, natural[i], 34f, items[i].act, items[i].enabled, icon: icons[i]);
                x += natural[i] + 6f;
            }
        }

        /// <summary>
        /// Only these labels map to icon names; every other label yields null.
        /// </summary>
        private static string IconFor(string label)
        {
            if (label == "Saves") return "save";
            if (label == "Delete" || label == "Remove") return "trash_icon";
            return null;
        }

        /// <summary>Bordered button, optionally with an icon alone or an icon beside the
        /// label, centred as a unit.</summary>
        internal static Image Secondary(Transform parent, string label, float x, float y, float w, float h,
                                        Action a, bool enabled = true, float size = 13f,
                                        Sprite icon = null, float iconTurn = 0f)
        {
            var box = Box(parent, "Secondary", C("raised"), C("line2"), 8);
            Place(box.rectTransform, x, y, w, h);
            var ink = enabled ? White : C("mute");
            // Three layouts: an icon alone when there is no label, an icon beside the label, or a
            // centred label alone.
            if (icon != null && string.IsNullOrEmpty(label))
            {
                var img = Img(box.transform, icon, ink, "Icon");
                // A lone icon is 14 square, centred and rotated by iconTurn degrees.
                At(img.rectTransform, .5f, .5f, 0, 0, 14, 14);
                img.rectTransform.localEulerAngles = new Vector3(0, 0, iconTurn);
            }
            else if (icon != null)
            {
                // Icon and label centred together; the label's width is measured.
                var mw = Measure(label, "medium", size);
                // Icon and label are centred as a unit: w = 120 and a 50-wide label give 66 of
                // content starting at 27, the 10-square icon centred at 32 and the text at 43. The
                // extra 4 on the text's width keeps it from wrapping.
                var content = 16f + mw;
                var start = (w - content) / 2f;
                var img = Img(box.transform, icon, ink, "Icon");
                At(img.rectTransform, 0f, .5f, start + 5f, 0, 10, 10);
                img.rectTransform.pivot = new Vector2(.5f, .5f);
                img.rectTransform.localEulerAngles = new Vector3(0, 0, iconTurn);
                Text(box.transform, label, "medium", size, ink, start + 16f, 0f, mw + 4f, h);
            }
            else
            {
                Fill(Text(box.transform, label, "medium", size, ink,
                          0f, 0f, w, h, TextAlignmentOptions.Center).rectTransform);
            }
            // Disabled buttons get muted ink and neither click nor hover handlers.
            if (enabled) { On(box, a); HoverLine(box, C("accent")); }
            return box;
        }

        // ───────────────────────── the Window ─────────────────────────
        internal sealed class Window
        {
            /// <summary>
            /// Panel margins: 24 at the sides, 68 for the title band above the body and 72 for the
            /// footer below it.
            /// </summary>
            internal const float Side = 24f, Top = 68f, Bottom = 72f;
            /// <summary>
            /// Windows currently shown, across every instance; AnyOpen prunes it before counting.
            /// </summary>
            private static readonly List<Window> _open = new List<Window>();

            internal readonly RectTransform Root, Panel, Body, Foot;
            private readonly TextMeshProUGUI _title;
            private readonly Action _close;
            internal float W { get; private set; }
            internal float H { get; private set; }
            internal float BodyW => W - 2f * Side;
            internal float BodyH => H - Top - Bottom;
            internal bool Shown => Root != null && Root.gameObject.activeSelf;
            internal static bool AnyOpen
            {
                get
                {
                    // Drops windows whose root was destroyed or deactivated without Show(false),
                    // so the count reflects only visible windows.
                    _open.RemoveAll(w => w.Root == null || !w.Root.gameObject.activeSelf);
                    return _open.Count > 0;
                }
            }

            internal Window(Transform parent, string name, float w, float h, Action close)
            {
                _close = close;
                Root = Fill(Node(parent, name));
                // A full-screen scrim that takes raycasts, so on a clicking canvas nothing beneath
                // the window can be clicked while it is shown.
                var scrim = Img(Root, null, new Color(.02f, .02f, .024f, .62f), "Scrim");
                Fill(scrim.rectTransform);
                scrim.raycastTarget = true;
                Panel = Glass(Root, "Panel").rectTransform;
                _title = Text(Panel, "", "title", 28f, White, Side, 16f, w - 48f, 46f);
                Body = Node(Panel, "Body");
                Foot = Node(Panel, "Foot");
                SetSize(w, h);
                // Windows start hidden; Show(true) is what displays them and registers them in the
                // open list.
                Root.gameObject.SetActive(false);
            }

            internal void SetSize(float w, float h)
            {
                W = w; H = h;
                At(Panel, .5f, .5f, 0, 0, w, h);
                Place(_title.rectTransform, Side, 16f, w - 48f, 46f);
                // The body fills the panel inside the margins: a 500×500 window gives a 452×360
                // body at (24, 68).
                Place(Body, Side, Top, BodyW, BodyH);
                // For h = 500 the foot row sits at y = 440 and is 40 tall.
                Place(Foot, Side, h - 20f - 40f, BodyW, 40f);      // 20px above the panel's foot
            }

            internal void SetTitle(string s) => Set(_title, s);

            internal void Show(bool on)
            {
                if (Root == null) return;
                // Closing a visible window stamps EnterUsed, so the click or Enter that closed it
                // reads as stale to whatever lies beneath for the next frames. Hiding an already
                // hidden window stamps nothing.
                if (!on && Root.gameObject.activeSelf) EnterUsed = Time.frameCount;
                Root.gameObject.SetActive(on);
                if (on)
                {
                    Root.SetAsLastSibling();    // over a cover underneath
                    if (!_open.Contains(this)) _open.Add(this);
                }
                else _open.Remove(this);
            }

            internal void Buttons(string cancel, string action = null, Action act = null, bool danger = false,
                                  string extra = null, Action onExtra = null)
            {
                // Cleared first, so calling Buttons again replaces the row.
                Clear(Foot);
                // Buttons fill from the right edge of the body: with BodyW 452, a 110-wide action
                // lands at 342 and a 96-wide cancel at 342 − 8 − 96 = 238. The extra button goes
                // at the left edge.
                var right = BodyW;
                if (action != null)
                {
                    var w = Mathf.Max(110f, BtnW(action, 14f, 22f));
                    right -= w;
                    Primary(Foot, action, right, 0f, w, 40f, act, danger: danger);
                    right -= 8f;
                }
                var cw = Mathf.Max(96f, BtnW(cancel, 13f, 22f));
                right -= cw;
                // Cancel calls the window's close action rather than Show(false), so hiding is
                // left to that action.
                Secondary(Foot, cancel, right, 0f, cw, 40f, () => _close?.Invoke());
                if (extra != null)
                    Secondary(Foot, extra, 0, 0f, Mathf.Max(96f, BtnW(extra, 13f, 22f)), 40f, onExtra);
            }

        }

        // ───────────────────────── settings handles ─────────────────────────
        /// <summary>Slider over 0..1: a thin dark groove, an accent fill and a white
        /// knob, inset 8px at each end.</summary>
        internal static Slider SliderBar(Transform parent, float x, float y, float w, float value, Action<float> changed)
        {
            var bar = Place(Node(parent, "Slider"), x, y, w, 20f);
            // A transparent Image spanning the whole 20-high bar gives the Slider an area to catch
            // clicks and drags.
            bar.gameObject.AddComponent<Image>().color = NoColor;                    // raycast box only
            var track = Box(bar, "Track", C("raised2"), NoColor, 3);
            track.raycastTarget = false;
            // Track and fill area are 6 high, stretched across the full width and centred
            // vertically.
            At(track.rectTransform, 0f, .5f, 0, 0, 0, 6f);
            track.rectTransform.anchorMax = new Vector2(1f, .5f);
            var fillArea = Node(bar, "FillArea");
            At(fillArea, 0f, .5f, 0, 0, 0, 6f);
            fillArea.anchorMax = new Vector2(1f, .5f);
            var fill = Box(fillArea, "Fill", C("accent"), NoColor, 3);
            fill.raycastTarget = false;
            // The Slider sets the fill's anchors from its value, so a zero sizeDelta makes the
            // fill span exactly up to the value.
            fill.rectTransform.sizeDelta = Vector2.zero;
            var handleArea = Fill(Node(bar, "HandleArea"));
            // 8px of room at each end, so the knob isn't clipped at the extremes.
            handleArea.offsetMin = new Vector2(8f, 0);
            handleArea.offsetMax = new Vector2(-8f, 0);
            var knob = Box(handleArea, "Knob", White, NoColor, 8);
            // The Slider stretches the handle's anchors over the handle area's height, so −4 makes
            // the knob 4 shorter than that area, and 16 sets its width.
            knob.rectTransform.sizeDelta = new Vector2(16f, -4f);
            var s = bar.gameObject.AddComponent<Slider>();
            s.fillRect = fill.rectTransform;
            s.handleRect = knob.rectTransform;
            s.targetGraphic = knob;
            s.direction = Slider.Direction.LeftToRight;
            s.minValue = 0f; s.maxValue = 1f;
            // The value is set before the listener is added, so building the slider never calls
            // changed.
            s.value = value;
            s.onValueChanged.AddListener(v => changed(v));
            return s;
        }

        internal static Image Primary(Transform parent, string label, float x, float y, float w, float h,
                                      Action a, bool enabled = true, bool danger = false, float size = 14f)
        {
            // Disabled wins over danger: disabled uses raised2 with muted text, danger uses the
            // health colour with white text, and otherwise accent with dark Ink text.
            var fill = !enabled ? C("raised2") : danger ? C("health") : C("accent");
            var box = Box(parent, "Primary", fill, NoColor, 10);
            Place(box.rectTransform, x, y, w, h);
            Fill(Text(box.transform, label, "bold", size,
                      !enabled ? C("mute") : danger ? White : Ink, 0f, 0f, w, h, TextAlignmentOptions.Center).rectTransform);
            if (enabled)
            {
                On(box, a);
                // Hover brightens by 12%, alpha included, and exit restores the colour chosen at
                // creation.
                OnHover(box, () => box.color = fill * 1.12f, () => box.color = fill);
            }
            return box;
        }

        /// <summary>A borderless quiet button — dim text or icon, raised fill and white
        /// ink under the cursor. Icon buttons carry their label as a tooltip.</summary>
        internal static Image Quiet(Transform parent, string label, float x, float y, float w, float h,
                                    Action a, bool enabled = true, float size = 12.5f, Sprite icon = null)
        {
            // The box has no fill or border until hovered.
            var box = Box(parent, "Quiet", NoColor, NoColor, 8);
            Graphic t;
            Place(box.rectTransform, x, y, w, h);
            if (icon != null)
            {
                var img = Img(box.transform, icon, enabled ? C("dim") : C("mute"), "Icon");
                img.preserveAspect = true;
                t = img;
                // Icons whose sprite name starts with "trash" are drawn at 24 square, every other
                // icon at 18; preserveAspect keeps non-square art undistorted.
                var sz = icon.name.StartsWith("trash") ? 24f : 18f;
                At(t.rectTransform, .5f, .5f, 0, 0, sz, sz);
                // Icon buttons show no text, so the label becomes their hover tooltip.
                Tip(box, label);
            }
            else
            {
                t = Text(box.transform, label, "medium", size, enabled ? C("dim") : C("mute"),
                         0f, 0f, w, h, TextAlignmentOptions.Center);
                Fill(t.rectTransform);
            }
            if (enabled)
            {
                On(box, a);
                // Hover gives a raised fill and white ink; leaving resets them to transparent and
                // dim.
                OnHover(box, () => { box.color = C("raised"); t.color = White; },
                             () => { box.color = NoColor; t.color = C("dim"); });
            }
            return box;
        }
    }
}
