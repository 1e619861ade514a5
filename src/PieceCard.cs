using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>The floating card for one piece: this piece's edits and nothing else.  Size, opacity,
/// stacking order, an explicit position, a hide switch and the piece's own options.</summary>
internal sealed class PieceCard
{
    /// <summary>The card now open, so the mode and the cards can tell each other apart.</summary>
    internal static PieceCard Current;

    /// <summary>
    /// Card width.  The title at x 14 is 232 wide, which leaves a 14 px margin on each side (14 +
    /// 232 + 14 = 260).
    /// </summary>
    private const float W = 260f;

    private readonly RectTransform _root;
    private readonly LayoutPiece _p;
    private readonly ThemeData _t;

    internal Slider ScaleSlider;
    internal Slider AlphaSlider;
    internal TMP_InputField X;
    internal TMP_InputField Y;
    /// <summary>Stacking buttons, so a layout where nothing else floats does not light them for a
    /// change that would do nothing.</summary>
    internal Button Front;
    internal Button Back;
    /// <summary>Wherever the piece adds its own control rows.  Filled after construction, because only
    /// the caller knows which kind of piece this is.</summary>
    internal RectTransform Extra;

    /// <summary>
    /// False until the card has been placed once.  The first Tick then places it even while the
    /// mouse button is down.
    /// </summary>
    private bool _placed;
    /// <summary>The position last shown, so the fields refresh only when the piece really moved.</summary>
    private Vector2 _shownAt = new Vector2(float.NaN, 0f);

    internal PieceCard(Transform overlay, LayoutPiece p, ThemeData t)
    {
        _p = p;
        _t = t;
        // Set before anything else.  Close clears Current only when it still points here, so an
        // older card closing cannot undo a newer one.
        Current = this;
        (Image panel, Image _) = Kit.Box(overlay, "elrivia-card", Theme.C(t.glass), Theme.C(t.glassLine), 12f);
        panel.raycastTarget = true;
        _root = panel.rectTransform;
        Canvas canvas = panel.gameObject.AddComponent<Canvas>();
        // Its own sorting, plus the raycaster below, lets the card draw and take clicks apart from
        // the overlay's order.
        canvas.overrideSorting = true;
        canvas.sortingOrder = 30615;   // above the edit lines, under this piece's own gui
        panel.gameObject.AddComponent<GraphicRaycaster>();

        TMP_Text title = Kit.Text(_root, "Title", p.Label, Fonts.Bold, 15f, Color.white);
        Kit.At(title.rectTransform, 14f, 10f, 232f, 22f);
        title.overflowMode = TextOverflowModes.Ellipsis;

        float y = 40f;
        PieceState st = State();

        // Values snap to steps of 0.05: 1.37 × 20 = 27.4, which rounds to 27, giving 1.35.  A
        // piece with no stored state shows 1.
        ScaleSlider = Slide("Scale", y, 0.5f, 2f, st?.scale ?? 1f,
            v => Change(s => s.scale = Mathf.Round(v * 20f) / 20f));
        y += 40f;
        AlphaSlider = Slide("Opacity", y, 0.1f, 1f, st?.alpha ?? 1f,
            v => Change(s => s.alpha = Mathf.Round(v * 20f) / 20f));
        y += 40f;

        bool moves = false;
        foreach (LayoutPiece _ in Layout.Siblings(p)) { moves = true; break; }   // anything else floats
        Front = Btn("Front", 14f, y, 112f, () => Order(true));
        Back = Btn("Back", 134f, y, 112f, () => Order(false));
        Front.interactable = Back.interactable = moves;   // where nothing else floats, these do nothing
        y += 40f;

        Lbl("X", 14f, y); X = Field(34f, y);
        Lbl("Y", 134f, y); Y = Field(154f, y);
        y += 40f;
        X.onEndEdit.AddListener(_ => Place());
        Y.onEndEdit.AddListener(_ => Place());

        Btn("Reset", 14f, y, 112f, Reset);
        // A piece with its own "show" option is switched through that option, not through the
        // state's off flag.  The label names what a click will do.
        bool merged = Layout.Has(p.Id, "show");
        Btn(merged ? (Layout.On(p.Id, "show") ? "Hide" : "Show") : (st != null && st.off ? "Show" : "Hide"),
            134f, y, 112f, merged ? ShowSwitch : Hide);
        y += 40f;

        // The 8 px gap is added only when the piece has option rows.
        y = OptionRows.Draw(_root, t, p.Id, y, W, null) + (Layout.OptionsOf(p.Id).Count > 0 ? 8f : 0f);

        Extra = Kit.At(Kit.Node(_root, "Extra"), 0f, y, W, 0f);
        // The card is as tall as its rows plus a 6 px margin below the last one.
        _root.sizeDelta = new Vector2(W, y + 6f);

        // _shownAt starts as NaN, which equals no position, so this first Tick always fills the
        // fields.
        Tick();
    }

    private PieceState State() => LayoutStore.Get(_p.Id);

    private void Change(Action<PieceState> edit)
    {
        LayoutMode.Step();
        // A state is created only on the first edit, with anchor -1, as for a piece with nothing
        // stored.
        PieceState st = State() ?? new PieceState { id = _p.Id, anchor = -1 };
        edit(st);
        LayoutStore.Set(st);
        Layout.Reapply(_p.Id);
    }

    /// <summary>Above or below every other piece, so a stacked set can be shuffled without dragging.</summary>
    private void Order(bool front)
    {
        // One past the highest (or lowest) stored order, counting an absent order as zero.
        int edge = 0;
        foreach (PieceState q in LayoutStore.Data.pieces)
            edge = front ? Math.Max(edge, q.order) : Math.Min(edge, q.order);
        // With stored orders 2, 0 and 5, front gives 6 and back gives -1, since zero always takes
        // part in the comparison.
        Change(s => s.order = front ? edge + 1 : edge - 1);
        // Every piece is reapplied, because a new order changes where the others sit in the stack
        // too.
        Layout.ReapplyAll();
    }

    private void Place()
    {
        // Either field's end-edit lands here, so both are parsed every time.  The invariant
        // culture keeps the parse the same whatever the player's locale.
        if (!float.TryParse(X.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
            !float.TryParse(Y.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
        {
            _shownAt.x = float.NaN;   // garbage is returned by the next Tick
            return;
        }
        // Only the position comes from the fields.  Width and height come from the piece's current
        // design rect, and x and y are rounded to whole pixels.
        Rect d = Layout.Design(_p.Rt);
        // The typed position is stored against an anchor, as a dragged piece is.
        Change(st =>
        {
            PieceState anchored =
                Anchors.From(_p.Id, new Rect(Mathf.Round(x), Mathf.Round(y), d.width, d.height), Layout.Canvas);
            st.anchor = anchored.anchor;
            st.x = anchored.x;
            st.y = anchored.y;
        });
    }

    private void Reset()
    {
        LayoutMode.Step();
        LayoutStore.Revert(_p.Id);
        Layout.Reapply(_p.Id);
        Layout.Changed();
        LayoutMode.Select(_p.Id);
    }

    /// <summary>Hides a panel through its own "show" option, or shows it again; the button's label
    /// names what it will do.</summary>
    private void ShowSwitch()
    {
        Layout.SetOpt(_p.Id, "show", Layout.On(_p.Id, "show") ? 0f : 1f);
        LayoutMode.Select(_p.Id);
    }

    /// <summary>Hides the piece, or shows it again: the state does the work, and the pieces refresh.</summary>
    private void Hide()
    {
        // A freshly created state has off false, so the first click on a piece without state hides
        // it.
        Change(s => s.off = !s.off);
        LayoutMode.Select(_p.Id);
    }

    /// <summary>Keeps the card beside its piece, and its fields in step with a piece that moved under
    /// it.  Runs every frame the card is open; the comparison is what makes that free.</summary>
    internal void Tick()
    {
        // A destroyed transform compares equal to null in Unity.  The card then stays where it is.
        if (_p.Rt == null) return;
        Rect r = Layout.Design(_p.Rt);
        Vector2 cnv = Layout.Canvas;
        Vector2 h = _root.sizeDelta;
        float x = r.xMax + 12f;
        if (x + h.x > cnv.x) x = r.xMin - 12f - h.x;   // would run off screen, so leave the other way
        // With a 1920 wide canvas and a 260 wide card, x ends up between 0 and 1660.
        x = Mathf.Clamp(x, 0f, cnv.x - h.x);
        // The card's top lines up with the piece's top, kept on screen.
        float ty = Mathf.Clamp(r.y, 0f, cnv.y - h.y);
        if (!Input.GetMouseButton(0) || !_placed)
        {
            // The card follows its piece, but holds still while the mouse button is down.
            Kit.At(_root, x, ty, h.x, h.y);
            _placed = true;
        }

        // Typing in the fields below must not be interrupted by this, so it waits until they are
        // left, and until the piece really moved.
        if (!X.isFocused && !Y.isFocused && r.position != _shownAt)
        {
            // Recorded before the text is written, so the next frame sees no change.
            _shownAt = r.position;
            // Written without notifying, so a refresh does not count as an edit.
            X.SetTextWithoutNotify(Mathf.RoundToInt(r.x).ToString());
            Y.SetTextWithoutNotify(Mathf.RoundToInt(r.y).ToString());
        }
    }

    /// <summary>Whether this card belongs to the given piece.</summary>
    internal bool IsFor(string id) => _p.Id == id;

    /// <summary>True while a field owns the keyboard.</summary>
    internal bool Typing => X.isFocused || Y.isFocused;

    /// <summary>Discards the card when its mode ends.</summary>
    internal void Close()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        if (Current == this) Current = null;
    }

    // ------------------------------------------------------------------------

    private void Lbl(string text, float x, float y)
    {
        TMP_Text l = Kit.Text(_root, text, text, Fonts.Medium, 12.5f, Theme.C(_t.dim));
        Kit.At(l.rectTransform, x, y, 20f, 30f);
        l.alignment = TextAlignmentOptions.MidlineLeft;
    }

    /// <summary>A labelled slider built from the kit's parts.</summary>
    private Slider Slide(string label, float y, float min, float max, float value, Action<float> on)
    {
        TMP_Text l = Kit.Text(_root, label, label, Fonts.Medium, 12.5f, Theme.C(_t.dim));
        Kit.At(l.rectTransform, 14f, y, 70f, 30f);
        l.alignment = TextAlignmentOptions.MidlineLeft;

        RectTransform holder = Kit.At(Kit.Node(_root, label + "Slider"), 84f, y + 9f, 160f, 12f);
        Image track = Kit.Panel(holder, "Track", new Color(0f, 0f, 0f, 0.45f), 3f);
        Kit.At(track.rectTransform, 0f, 3f, 160f, 6f);
        track.raycastTarget = true;
        Image fill = Kit.Panel(Kit.At(Kit.Node(holder, "FillArea"), 0f, 3f, 160f, 6f), "Fill",
            Theme.C(_t.accent), 3f);
        // The slider moves the fill's right anchor with the value.  Zero offsets make the fill
        // match its anchors exactly.
        fill.rectTransform.anchorMin = Vector2.zero;
        fill.rectTransform.anchorMax = new Vector2(0f, 1f);
        fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;
        // The handle area is inset 6 px at both ends (6 + 148 + 6 = 160), so the 12 px grip's
        // centre stays over the track.
        Image grip = Kit.Img(Kit.At(Kit.Node(holder, "HandleArea"), 6f, 0f, 148f, 12f), "Handle",
            Kit.Circle(), Color.white, false);
        grip.rectTransform.anchorMin = grip.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        grip.rectTransform.sizeDelta = new Vector2(12f, 12f);

        Slider s = holder.gameObject.AddComponent<Slider>();
        s.fillRect = fill.rectTransform;
        s.handleRect = grip.rectTransform;
        s.targetGraphic = grip;
        s.direction = Slider.Direction.LeftToRight;
        s.minValue = min;
        s.maxValue = max;
        // Set without notifying, so building the card writes no state.  A stored value outside the
        // range shows at the nearer end.
        s.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
        s.onValueChanged.AddListener(v => on(v));
        return s;
    }

    private Button Btn(string label, float x, float y, float w, Action on)
    {
        (Image panel, Image fill) = Kit.Box(_root, label, Theme.C(_t.raised), Theme.C(_t.line2), 8f);
        Kit.At(panel.rectTransform, x, y, w, 30f);
        panel.raycastTarget = true;
        TMP_Text t = Kit.Text(panel.rectTransform, "T", label, Fonts.Medium, 12.5f, Theme.C(_t.text));
        t.alignment = TextAlignmentOptions.Center;
        Kit.Fill(t.rectTransform);
        Button b = panel.gameObject.AddComponent<Button>();
        // The fill, not the panel, takes the button's press tint.
        b.targetGraphic = fill;
        b.onClick.AddListener(() => on());
        return b;
    }

    private TMP_InputField Field(float x, float y)
    {
        (Image box, Image _) = Kit.Box(_root, "Field", Theme.C(_t.raised), Theme.C(_t.line2), 8f);
        Kit.At(box.rectTransform, x, y, 92f, 30f);
        RectTransform area = Kit.Fill(Kit.Node(box.rectTransform, "Area"));
        area.offsetMin = new Vector2(8f, 4f);
        area.offsetMax = new Vector2(-8f, -4f);
        area.gameObject.AddComponent<RectMask2D>();
        TextMeshProUGUI text = Kit.Text(area, "Text", "", Fonts.Mono, 12.5f, Color.white);
        Kit.Fill(text.rectTransform);
        text.alignment = TextAlignmentOptions.MidlineLeft;
        TMP_InputField f = box.gameObject.AddComponent<TMP_InputField>();
        f.textViewport = area;
        f.textComponent = text;
        f.fontAsset = Fonts.Mono;
        f.pointSize = 12.5f;
        // Whole numbers only, so the parse in Place normally sees integers; a minus sign is
        // allowed.
        f.contentType = TMP_InputField.ContentType.IntegerNumber;
        Kit.Caret(f);   // one shared cursor, not the inherited button sprite
        return f;
    }
}
