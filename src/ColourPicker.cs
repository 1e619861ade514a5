/*
 * Edits one colour field of a ThemeData in a popup and hands the result back as a hex string. The
 * field is read by reflection. Hue, saturation, value and alpha floats hold the state. Every input
 * (drags, typed fields, swatch and button clicks) ends in Set or Changed, which repaint the marks,
 * swatches, sample and text fields from those floats. The static Open slot keeps one picker at a
 * time. In preview mode a per-frame Ticker pushes settled values to Plugin, hiding the inventory
 * and reshowing it a frame later; Apply or Close then commits or reverts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// A colour picker: a saturation/value square you drag, a hue strip, an optional alpha strip,
/// hex / RGB / HSV fields, a sample and a live preview. One instance at a time.
/// </summary>
internal sealed class ColourPicker
{
    /// <summary>
    /// The picker now on screen, or null. Show replaces it, and Close clears it only while it still
    /// points at the closing instance.
    /// </summary>
    internal static ColourPicker Open;

    readonly RectTransform _root, _panel;
    readonly UnityEngine.UI.Image _dim;
    readonly TMP_Text _title;
    readonly ThemeData _t;
    /// <summary>
    /// Name of the public ThemeData field being edited. It is also compared against sample roles to
    /// pick which graphics recolour live, and checked for "accent" to tint the glow.
    /// </summary>
    readonly string _field;
    readonly bool _alpha;
    /// <summary>
    /// Receives the hex on Apply when not previewing; in preview mode Plugin.Instance.SetColour is
    /// called instead.
    /// </summary>
    readonly Action<string> _apply;
    /// <summary>
    /// _orig comes from the passed theme, _default from a freshly constructed ThemeData, so Default
    /// resets to that type's initial value.
    /// </summary>
    readonly Color _orig, _default;

    // HSV is the single source of truth; RGB / hex fields write through it.
    float _h, _s, _v, _a;

    readonly UnityEngine.UI.Image _sv, _svMark, _hueMark, _alphaFill, _alphaMark, _cur;
    Texture2D _svTex;
    /// <summary>
    /// Hue the SV texture was last painted for; -1 lies outside 0..1, so the first Changed always
    /// paints.
    /// </summary>
    float _svHue = -1f;
    UnityEngine.UI.Graphic _accentGlow;
    /// <summary>
    /// While true, Typed ignores field input, so text written out by Changed is not parsed back in.
    /// </summary>
    bool _writing;
    /// <summary>
    /// _kept marks Apply so Close does not revert; _dirty means a change not yet pushed to the
    /// game; _reopen means Live hid the inventory last frame and must show it this frame.
    /// </summary>
    bool _preview, _kept, _dirty, _reopen;
    /// <summary>
    /// Unscaled time before which Live will not push; Changed sets it 0.30 s ahead.
    /// </summary>
    float _liveAt;
    readonly Dictionary<string, TMP_InputField> _fields = new();
    readonly List<UnityEngine.UI.Graphic> _sample = new();

    /// <summary>
    /// One 64×64 pixel buffer reused by every SvTex call, across instances too.
    /// </summary>
    static Color32[] _px;
    static Texture2D _hue, _alphaRamp;
    static Sprite _wheel, _hueSp, _alphaSp;

    /// <summary>
    /// Closing the previous picker first also reverts its unapplied preview. dim is the alpha of
    /// the backdrop.
    /// </summary>
    internal static void Show(Transform parent, ThemeData t, string field, string label, bool alpha,
        Action<string> apply, float dim = 0.55f)
    {
        Open?.Close();
        Open = new ColourPicker(parent, t, field, label, alpha, apply, dim);
    }

    ColourPicker(Transform parent, ThemeData t, string field, string label, bool alpha,
        Action<string> apply, float dimA)
    {
        _t = t;
        _field = field;
        _alpha = alpha;
        _apply = apply;
        // If field names no public instance field, GetField returns null and this line throws.
        _orig = Theme.C((string)typeof(ThemeData).GetField(field).GetValue(t));
        _default = Theme.C((string)typeof(ThemeData).GetField(field).GetValue(new ThemeData()));

        _root = Kit.Fill(Kit.Node(parent, "elrivia-colourpicker"), 0f);
        _dim = Kit.Img(_root, "Dim", null, new Color(0, 0, 0, dimA), true);
        Kit.Fill(_dim.rectTransform);
        // The raycast-catching backdrop swallows clicks meant for whatever sits behind the popup.
        _dim.raycastTarget = true;

        var pop = Kit.Box(_root, "Panel", Theme.C(t.glass) with { a = 1f }, Theme.C(t.line2), 14f).Item1;
        _panel = pop.rectTransform;
        Kit.At(_panel, 630, 300, 660, 424);
        pop.raycastTarget = true;

        // --- plane + hue --------------------------------------------------------------------------
        _title = Kit.Text(_panel, "Title", "COLOUR · " + label.ToUpperInvariant(),
            Fonts.Mono, 12, Theme.C(t.mute));
        _title.characterSpacing = 6;
        Kit.At(_title.rectTransform, 20, 14, 600, 18);

        _sv = Kit.Img(_panel, "SV", null, Color.white);
        Kit.At(_sv.rectTransform, 20, 44, 240, 240);
        _sv.raycastTarget = true;
        // x maps to saturation and y to value, the same layout SvTex paints, so the mark sits
        // under the cursor.
        _sv.gameObject.AddComponent<DragArea>().On = uv => { _s = uv.x; _v = uv.y; Changed(); };
        _svMark = Kit.Img(_sv.rectTransform, "Mark", Kit.Ring(6), Color.white);
        _svMark.type = UnityEngine.UI.Image.Type.Sliced;
        Pin(_svMark.rectTransform, 12, 12);

        var hue = Kit.Img(_panel, "Hue", HueSprite(), Color.white);
        Kit.At(hue.rectTransform, 270, 44, 20, 240);
        hue.raycastTarget = true;
        // Only the vertical position counts: bottom is hue 0, top hue 1, matching HueTex rows.
        hue.gameObject.AddComponent<DragArea>().On = uv => { _h = uv.y; Changed(); };
        _hueMark = Kit.Img(hue.rectTransform, "Mark", null, Color.white);
        Pin(_hueMark.rectTransform, 26, 3);

        // --- readout ------------------------------------------------------------------------------
        float col = 300f;
        // The alpha strip takes x 300, so the readout column moves from 300 to 330.
        if (alpha)
        {
            var well = Kit.Panel(_panel, "AlphaWell", new Color(0.05f, 0.05f, 0.06f, 1), 3);
            Kit.At(well.rectTransform, 300, 44, 20, 240);
            _alphaFill = Kit.Img(well.rectTransform, "Fill", AlphaSprite(), Color.white);
            Kit.Fill(_alphaFill.rectTransform);
            _alphaFill.raycastTarget = true;
            // The fill is tinted with the opaque current colour by Changed. The ramp sprite fades
            // it out toward the bottom.
            _alphaFill.gameObject.AddComponent<DragArea>().On = uv => { _a = uv.y; Changed(); };
            _alphaMark = Kit.Img(well.rectTransform, "Mark", null, Color.white);
            Pin(_alphaMark.rectTransform, 26, 3);
            col = 330f;
        }

        Label(_panel, "Current", col + 6, 44);
        _cur = Swatch(_panel, col + 6, 62, Color.white);
        Label(_panel, "Original", col + 6, 116);
        var po = Swatch(_panel, col + 6, 134, _orig);
        po.raycastTarget = true; // click the original to snap back to it
        po.gameObject.AddComponent<Button>().onClick.AddListener(() => Set(_orig));

        // Offered only with a local player. Preview checks again, since the player can be gone by
        // click time.
        if (Player.m_localPlayer != null) Button(_panel, "Preview", col + 6, 196, 120, false, Preview);

        // The sample fills to x 640. With col 300 it starts at 436 and is 204 wide; with col 330
        // it starts at 466 and is 174 wide.
        Sample(_panel, col + 136, 44, 640 - (col + 136));

        // --- entry fields: RGB (floats), HSV (0..1), hex -----------------------------------------
        string[] rgb = { "R", "G", "B" }, hsv = { "H", "S", "V" };
        for (int i = 0; i < 3; i++)
        {
            // RGB on the row at y 300, HSV at 336, each 96 wide at 102 steps. A takes the fourth
            // slot at x 326.
            Field(_panel, rgb[i], 20 + i * 102, 300, 96);
            Field(_panel, hsv[i], 20 + i * 102, 336, 96);
        }

        if (alpha)
            Field(_panel, "A", 20 + 3 * 102, 300, 96);

        Field(_panel, "#", 20, 372, 300);

        Button(_panel, "Default", 336, 372, 92, false, () => Set(_default));
        Button(_panel, "Cancel", 434, 372, 92, false, Close);
        // _kept is set before Close so the preview is not reverted. In preview the inventory is
        // hidden and the colour saved through Plugin; otherwise the caller's callback gets it.
        Button(_panel, "Apply", 532, 372, 108, true, () =>
        {
            _kept = true;
            if (_preview) { Shut(); Plugin.Instance.SetColour(_field, Hex(Picked())); }
            else _apply(Hex(Picked()));
            Close();
        });

        // The first Set paints everything: builds the SV texture, places the marks and fills the
        // fields.
        Set(_orig);
    }

    internal void Close()
    {
        // Leaving preview without Apply hides the inventory and restores the previewed colours.
        if (_preview && !_kept) { Shut(); Plugin.Instance.RevertColours(); }
        _preview = false;

        if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        // Texture and sprite are separate objects, not children of _root, so they are destroyed
        // explicitly.
        if (_svTex != null)
        {
            if (_sv != null && _sv.sprite != null) UnityEngine.Object.Destroy(_sv.sprite);
            UnityEngine.Object.Destroy(_svTex);
        }
        if (Open == this) Open = null;
    }

    // --- Live preview -----------------------------------------------------------------------------
    // Move the popup beside the inventory and re-skin once the value settles: hide the inventory,
    // apply the colour, and show the inventory again on the next frame.

    void Preview()
    {
        // _dirty is set so the first tick pushes the current colour at once.
        if (_preview || Player.m_localPlayer == null || InventoryGui.instance == null) return;
        _preview = true;
        _dirty = true;

        // A nested Canvas with override sorting draws above the inventory. It needs its own
        // GraphicRaycaster or its controls get no clicks.
        _root.SetParent(Root.Canvas.transform, false); // out of the journal, over the inventory
        var c = _root.gameObject.AddComponent<Canvas>();
        c.overrideSorting = true;
        c.sortingOrder = 32500;
        _root.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();

        // The backdrop is switched off so the inventory stays visible and clickable.
        _dim.enabled = false;
        _dim.raycastTarget = false;
        Kit.At(_panel, 1220, 90, 660, 424);
        _panel.gameObject.AddComponent<Mover>();

        _title.text += "  ·  PREVIEW";
        // While the config page closes, Open reads null, so this picker is not reached through it;
        // afterwards it is restored.
        var keep = Open;
        Open = null;
        ConfigPage.Open?.Close();
        Open = keep;

        // Inventory only. The journal is a fullscreen interactive panel behind these, and having
        // both up made every click ambiguous.
        if (Menu.instance != null && Menu.IsVisible()) Menu.instance.Hide();
        if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);

        // The Ticker lives on _root and is destroyed with it, which ends the Live calls.
        _root.gameObject.AddComponent<Ticker>().Tick = Live;
    }

    void Live()
    {
        // With the inventory gone, the picker closes and reverts.
        if (InventoryGui.instance == null) { Close(); return; }

        // Reopen is deferred a frame: Show mid-Hide left the panel half-built.
        if (_reopen)
        {
            _reopen = false;
            InventoryGui.instance.Show(null);
            return;
        }

        // If they closed the inventory themselves, don't keep yanking it back.
        if (!InventoryGui.IsVisible()) { Close(); return; }
        // Push only after 0.30 s of no change and with the left button up. A change at 10.00 sets
        // _liveAt 10.30, so a tick at 10.20 waits and one at 10.31 pushes.
        if (!_dirty || Time.unscaledTime < _liveAt || Input.GetMouseButton(0)) return;

        _dirty = false;
        // The inventory is hidden while the colour is applied and reshown next frame through
        // _reopen. That branch runs before the visibility check, so our own hide is not taken for
        // the user's.
        InventoryGui.instance.Hide();
        Plugin.Instance.PreviewColour(_field, Hex(Picked()));
        _reopen = true;
    }

    /// <summary>
    /// Hides the inventory only if it is present and showing.
    /// </summary>
    static void Shut()
    {
        if (InventoryGui.instance != null && InventoryGui.IsVisible())
            InventoryGui.instance.Hide();
    }

    // --- Painting & entry ------------------------------------------------------------------------

    void Changed()
    {
        _dirty = true;
        // Every change restarts the 0.30 s settle delay Live waits on.
        _liveAt = Time.unscaledTime + 0.30f;

        var c = Picked();

        // The plane is repainted only when hue moves; saturation or value drags reuse the texture.
        if (_svHue != _h)
        {
            _svHue = _h;
            SvTex();
        }

        Place(_svMark.rectTransform, _s, _v);
        Place(_hueMark.rectTransform, 0.5f, _h);

        if (_alpha)
        {
            // The fill stays opaque so the ramp alone supplies the transparency gradient.
            var opaque = c;
            opaque.a = 1;
            _alphaFill.color = opaque;
            Place(_alphaMark.rectTransform, 0.5f, _a);
        }

        _cur.color = c;
        foreach (var g in _sample)
            if (g != null) g.color = c;

        // The accent glow follows the accent at a fixed low alpha.
        if (_field == "accent" && _accentGlow != null)
            _accentGlow.color = new Color(c.r, c.g, c.b, 36f / 255f);

        // _writing suppresses Typed during these writes, and focused fields are skipped so typing
        // is not overwritten.
        if (_writing) return;
        _writing = true;
        Show("R", c.r); Show("G", c.g); Show("B", c.b);
        Show("H", _h); Show("S", _s); Show("V", _v);
        if (_alpha) Show("A", _a);
        // Don't stomp text mid-edit; that eats keystrokes.
        if (_fields.TryGetValue("#", out var hex) && !hex.isFocused)
            hex.text = Hex(c);
        _writing = false;
    }

    void Show(string k, float v)
    {
        if (_fields.TryGetValue(k, out var f) && !f.isFocused)
            f.text = v.ToString("0.000", CultureInfo.InvariantCulture);
    }

    void Typed(string k, string s)
    {
        if (_writing) return;

        if (k == "#")
        {
            // A missing '#' is added, so "ff8800" parses as "#ff8800". Unparsable text is ignored
            // and the fields keep it until the next change.
            if (ColorUtility.TryParseHtmlString(s.StartsWith("#") ? s : "#" + s, out var c))
            {
                // An 8-digit hex could carry alpha, so it is forced opaque when there is no alpha
                // channel.
                if (!_alpha) c.a = 1;
                Set(c);
            }
            return;
        }

        // Non-numbers are ignored. Invariant parsing rejects "0,5", and results clamp, so "1.7"
        // becomes 1 and "-2" becomes 0.
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
        v = Mathf.Clamp01(v);
        // RGB edits rebuild the colour and round-trip through Set. H, S, V and A write their
        // floats directly, so a grey keeps its hue.
        var now = Picked();
        switch (k)
        {
            case "R": now.r = v; Set(now); break;
            case "G": now.g = v; Set(now); break;
            case "B": now.b = v; Set(now); break;
            case "H": _h = v; Changed(); break;
            case "S": _s = v; Changed(); break;
            case "V": _v = v; Changed(); break;
            case "A": _a = v; Changed(); break;
        }
    }

    /// <summary>
    /// Alpha is pinned to 1 when the picker has no alpha channel.
    /// </summary>
    Color Picked() => Color.HSVToRGB(_h, _s, _v) with { a = _alpha ? _a : 1f };

    /// <summary>
    /// Pure red gives "#FF0000" without alpha and "#FF0000FF" with it.
    /// </summary>
    string Hex(Color c) =>
        "#" + (_alpha ? ColorUtility.ToHtmlStringRGBA(c) : ColorUtility.ToHtmlStringRGB(c));

    void Set(Color c)
    {
        // RGBToHSV overwrites all three floats; a grey yields hue 0, which moves the hue mark.
        Color.RGBToHSV(c, out _h, out _s, out _v);
        _a = c.a;
        Changed();
    }

    // --- Construction ----------------------------------------------------------------------------

    void Field(RectTransform p, string k, float x, float y, float w)
    {
        var box = Kit.Box(p, "F" + k, Theme.C(_t.raised), Theme.C(_t.line2), 7f).Item1;
        Kit.At(box.rectTransform, x, y, w, 30);

        var label = Kit.Text(box.rectTransform, "K", k == "#" ? "" : k + ":",
            Fonts.Mono, 12, Theme.C(_t.mute));
        Kit.At(label.rectTransform, 8, 0, 22, 30);
        label.alignment = TextAlignmentOptions.MidlineLeft;

        // Hex has no key label, so its text starts further left.
        var area = Kit.Fill(Kit.Node(box.rectTransform, "Area"));
        area.offsetMin = new Vector2(k == "#" ? 10 : 28, 4);
        area.offsetMax = new Vector2(-8, -4);
        // Clips long text to the field's inner area.
        area.gameObject.AddComponent<RectMask2D>();

        var txt = Kit.Text(area, "Text", "", Fonts.Mono, 12.5f, Color.white);
        Kit.Fill(txt.rectTransform);
        txt.alignment = TextAlignmentOptions.MidlineLeft;

        var input = box.gameObject.AddComponent<TMP_InputField>();
        input.textViewport = area;
        input.textComponent = txt;
        input.fontAsset = Fonts.Mono;
        input.pointSize = 12.5f;
        Kit.Caret(input);
        // Enter and losing focus both route here; parsing the same text twice gives the same
        // colour.
        input.onEndEdit.AddListener(s => Typed(k, s));
        input.onSubmit.AddListener(s => Typed(k, s));
        // Changed and Show find fields by key.
        _fields[k] = input;
    }

    void Label(RectTransform p, string text, float x, float y) =>
        Kit.At(Kit.Text(p, text, text, Fonts.Medium, 12.5f, Theme.C(_t.dim)).rectTransform, x, y, 120, 16);

    UnityEngine.UI.Image Swatch(RectTransform p, float x, float y, Color c)
    {
        var box = Kit.Box(p, "Swatch", new Color(0.05f, 0.05f, 0.06f, 1), Theme.C(_t.line2), 7f).Item1;
        Kit.At(box.rectTransform, x, y, 120, 44);
        var fill = Kit.Panel(box.rectTransform, "C", c, 6);
        Kit.Fill(fill.rectTransform, 2);
        return fill;
    }

    void Button(RectTransform p, string text, float x, float y, float w, bool primary, Action on)
    {
        // The primary button uses the accent for both fill and border.
        var (b, fill) = Kit.Box(p, text,
            primary ? Theme.C(_t.accent) : Theme.C(_t.raised),
            primary ? Theme.C(_t.accent) : Theme.C(_t.line2), 8f);
        Kit.At(b.rectTransform, x, y, w, 32);
        var label = Kit.Text(b.rectTransform, "T", text, Fonts.Bold, 13.5f,
            primary ? new Color(0.02f, 0.08f, 0.05f) : Theme.C(_t.text));
        label.alignment = TextAlignmentOptions.Center;
        Kit.Fill(label.rectTransform);
        b.raycastTarget = true;
        var btn = b.gameObject.AddComponent<Button>();
        Kit.Lit(btn, fill);
        btn.onClick.AddListener(() => on());
    }

    void Sample(RectTransform p, float x, float y, float w)
    {
        // A mock item card in current theme colours. Track registers each graphic whose role is
        // the edited field, so Changed recolours it live.
        var (box, fill) = Kit.Box(p, "Sample", Col("glass"), Col("glassLine"), 10);
        Kit.At(box.rectTransform, x, y, w, 312);
        Track(fill, "glass");
        Track(box, "glassLine");

        var r = box.rectTransform;
        // Running vertical cursor; each Title advances it by its height plus 4.
        float yy = 12f;
        Title("Stone Axe", Fonts.Bold, 16, "text", 20);
        Title("A crude axe for tree-felling.", Fonts.Lore, 13, "dim", 18).fontStyle = FontStyles.Italic;
        Title("DAMAGE & DEFENCE", Fonts.Mono, 10.5f, "mute", 14).characterSpacing = 6;
        Title("Missing: Wood ×5", Fonts.Medium, 12.5f, "warnText", 17);
        Title("Ready to craft", Fonts.Medium, 12.5f, "accent", 17);
        Title("Low durability", Fonts.Medium, 12.5f, "ember", 17);
        yy += 4f;

        foreach (var role in new[] { "health", "stamina", "eitr" })
        {
            var track = Kit.Panel(r, role + "Track", new Color(0f, 0f, 0f, 0.45f), 4);
            Kit.At(track.rectTransform, 12, yy, w - 24, 8);

            var fr = Track(Kit.Panel(track.rectTransform, role, Col(role), 4), role).rectTransform;
            fr.anchorMin = Vector2.zero;
            // Each bar is drawn 70% full.
            fr.anchorMax = new Vector2(0.7f, 1f);
            fr.offsetMin = fr.offsetMax = Vector2.zero;
            yy += 14f;
        }
        yy += 4f;

        var (slot, slotFill) = Kit.Box(r, "Slot", Col("raised"), Col("line2"), 8);
        Kit.At(slot.rectTransform, 12, yy, 36, 36);
        Track(slotFill, "raised");
        Track(slot, "line2");

        var (slot2, slot2Fill) = Kit.Box(r, "Slot2", Col("raised2"), Col("glassLine"), 8);
        Kit.At(slot2.rectTransform, 12 + 40, yy, 36, 36);
        Track(slot2Fill, "raised2");

        var (picked, pickedFill) = Kit.Box(r, "Picked", Col("accentSoft"), Col("accent"), 8);
        Kit.At(picked.rectTransform, 12 + 80, yy, 36, 36);
        Track(picked, "accent");
        // Changed tints this fill, but only when the accent is edited.
        _accentGlow = pickedFill;

        var (warn, warnFill) = Kit.Box(r, "Warn", Col("emberSoft"), Col("ember"), 8);
        Kit.At(warn.rectTransform, 12 + 120, yy, 36, 36);
        Track(warnFill, "emberSoft");

        // Height follows the final cursor: titles take yy from 12 to 139, gaps and bars reach 189,
        // so the card is 189+36+12 = 237 tall.
        box.rectTransform.sizeDelta = new Vector2(w, yy + 36 + 12);

        // Reads the named colour from the theme passed in, not from the value being picked.
        Color Col(string field) => Theme.C((string)typeof(ThemeData).GetField(field).GetValue(_t));

        T Track<T>(T g, string field) where T : UnityEngine.UI.Graphic
        {
            // Only graphics whose role matches the edited field are kept for live tinting.
            if (field == _field) _sample.Add(g);
            return g;
        }

        // Single-line sample text, tinted by its theme role.
        TextMeshProUGUI Title(string s, TMP_FontAsset font, float size, string field, float h)
        {
            var txt = Track(Kit.Text(r, field, s, font, size, Col(field)), field);
            Kit.At(txt.rectTransform, 12, yy, w - 24, h + 6);
            txt.overflowMode = TextOverflowModes.Ellipsis;
            yy += h + 4f;
            return txt;
        }
    }

    // --- Textures --------------------------------------------------------------------------------

    void SvTex()
    {
        // The texture and sprite are created once per instance on first paint and reused
        // afterwards.
        if (_svTex == null)
        {
            _svTex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            _sv.sprite = Sprite.Create(_svTex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }
        var px = _px ??= new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                px[y * 64 + x] = Color.HSVToRGB(_h, x / 63f, y / 63f);
        _svTex.SetPixels32(px);
        _svTex.Apply(false);
    }

    static Sprite HueSprite()
    {
        return _hueSp != null ? _hueSp
            : _hueSp = Sprite.Create(HueTex(), new Rect(0, 0, 1, 128), new Vector2(0.5f, 0.5f));
    }

    internal static Texture2D HueTex()
    {
        if (_hue != null) return _hue;
        _hue = new Texture2D(1, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        // Row i has hue i/127, so both row 0 and row 127 are red.
        for (int i = 0; i < 128; i++) _hue.SetPixel(0, i, Color.HSVToRGB(i / 127f, 1, 1));
        _hue.Apply(false);
        return _hue;
    }

    /// <summary>
    /// A hue disc: angle picks hue and distance from centre picks saturation, scaled by 1.3 so it
    /// reaches 1 at about 0.77 of the radius.
    /// </summary>
    internal static Sprite Wheel()
    {
        if (_wheel != null) return _wheel;

        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            // Pixel centres map to -1..1: x 0 gives -0.984 and x 63 gives 0.984.
            float dx = (x + 0.5f) / 64f * 2 - 1, dy = (y + 0.5f) / 64f * 2 - 1;
            float sat = Mathf.Sqrt(dx * dx + dy * dy), hue = Mathf.Atan2(dy, dx) / (Mathf.PI * 2);
            // Atan2 over 2π gives -0.5..0.5; negatives wrap into 0..1.
            if (hue < 0) hue += 1;
            var c = Color.HSVToRGB(hue, Mathf.Clamp01(sat * 1.3f), 1);
            // Alpha is 1 inside radius 1-1/32 and fades to 0 at radius 1, about a one-pixel soft
            // edge on a 32-pixel radius.
            c.a = Mathf.Clamp01((1 - sat) * 64 * 0.5f);
            t.SetPixel(x, y, c);
        }
        t.Apply(false);
        return _wheel = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
    }

    static Sprite AlphaSprite()
    {
        return _alphaSp != null ? _alphaSp
            : _alphaSp = Sprite.Create(AlphaTex(), new Rect(0, 0, 1, 64), new Vector2(0.5f, 0.5f));
    }

    static Texture2D AlphaTex()
    {
        if (_alphaRamp != null) return _alphaRamp;
        _alphaRamp = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        // White with alpha i/63, so the image tint alone sets the colour.
        for (int i = 0; i < 64; i++) _alphaRamp.SetPixel(0, i, new Color(1, 1, 1, i / 63f));
        _alphaRamp.Apply(false);
        return _alphaRamp;
    }

    // A mark with a pivot, otherwise its corner is what sits on the position.
    static void Pin(RectTransform r, float w, float h)
    {
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.pivot = new Vector2(0.5f, 0.5f);
        r.sizeDelta = new Vector2(w, h);
    }

    static void Place(RectTransform mark, float u, float v)
    {
        // With Pin's centred pivot, the mark's centre lands at that fraction of its parent: (0.5,
        // 0.25) is a quarter up, centred.
        mark.anchorMin = mark.anchorMax = new Vector2(u, v);
        mark.anchoredPosition = Vector2.zero;
    }

    // --- Dragging --------------------------------------------------------------------------------

    sealed class Mover : MonoBehaviour, IDragHandler
    {
        public void OnDrag(PointerEventData e)
        {
            var s = GetComponentInParent<Canvas>();
            ((RectTransform)transform).anchoredPosition += e.delta / (s != null ? s.scaleFactor : 1f);
        }
    }

    /// <summary>
    /// Click or drag inside the plane maps the pointer to 0..1 across the rect. Good enough for a
    /// picker, and exact: the cursor IS the selector.
    /// </summary>
    internal sealed class DragArea : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        /// <summary>
        /// Receives the pointer position as 0..1 fractions of the rect, bottom-left being (0,0).
        /// </summary>
        internal Action<Vector2> On;

        public void OnPointerDown(PointerEventData e) => Handle(e);
        public void OnDrag(PointerEventData e) => Handle(e);

        void Handle(PointerEventData e)
        {
            var r = (RectTransform)transform;
            // A point that cannot be mapped into the rect's plane is dropped.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    r, e.position, e.pressEventCamera, out var p)) return;
            var rect = r.rect;
            On?.Invoke(new Vector2(
                Mathf.Clamp01(Mathf.InverseLerp(rect.xMin, rect.xMax, p.x)),
                Mathf.Clamp01(Mathf.InverseLerp(rect.yMin, rect.yMax, p.y))));
        }
    }

    /// <summary>
    /// Runs Tick once per frame while its object is active.
    /// </summary>
    sealed class Ticker : MonoBehaviour
    {
        internal Action Tick;
        void Update() => Tick?.Invoke();
    }
}
