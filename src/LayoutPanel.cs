/*
 * Builds and runs the layout-mode overlay: a draggable bar of buttons, a scrollable list with a
 * visibility switch per part, and a full-screen tiled grid image behind both. The constructor
 * builds all three under the given overlay and registers the instance in Current. Tick is called
 * repeatedly to rebuild rows when the number of parts changes and to repaint labels. All on-screen
 * state is derived in Paint from LayoutStore.Data and LayoutMode.Hidden, so handlers change that
 * shared state first and repaint after. Close destroys what was built here, including the grid
 * texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;

namespace PriteVel
{
    // The panel that is up all the time you are laying things out. Two parts.
    // The bottom bar is the controls under everything there (grid, undo, reset,
    // done) and drags by its empty edges. The right list is the thing you are
    // editing, a switch per part plus a switch to turn the lot off at once.
    sealed class LayoutPanel
    {
        readonly RectTransform _bar;
        readonly RectTransform _list;
        readonly RectTransform _content;
        readonly ThemeData _t;
        readonly RawImage _grid;
        Image _allSw;
        Image _allKnob;
        TMPro.TextMeshProUGUI _gridOn;
        TMPro.TextMeshProUGUI _gridSize;
        TMPro.TextMeshProUGUI _snap;
        TMPro.TextMeshProUGUI _reset;
        Texture2D _gridTex;
        int _gridTexSize;

        /// <summary>
        /// Piece id to its switch background and knob, so Paint can recolour each switch and slide
        /// its knob; Rows rebuilds it whole.
        /// </summary>
        readonly Dictionary<string, (Image, Image)> _rows = new Dictionary<string, (Image, Image)>();
        // Label sorted, parallel to what is on the list, so the first letter jump
        // in the overlay knows where each row is.
        internal readonly List<string> Labels = new List<string>();

        // A panel stays where you last put it, across moving in and out of layout
        // mode.
        static Vector2? _barAt;
        static Vector2? _listAt;

        /// <summary>
        /// Time of the first Reset all click; -10 keeps it outside the three-second window, so the
        /// first click after opening only arms the confirmation.
        /// </summary>
        float _resetAsk = -10f;
        /// <summary>
        /// Close clears this only while it still points at this panel, so closing an older panel
        /// leaves a newer one registered.
        /// </summary>
        internal static LayoutPanel Current;

        internal LayoutPanel(Transform overlay, ThemeData t)
        {
            _t = t;
            Current = this;

            _grid = new GameObject("elrivia-grid", typeof(RectTransform)).AddComponent<RawImage>();
            _grid.transform.SetParent(overlay, false);
            Kit.Fill(_grid.rectTransform, 0f);
            _grid.raycastTarget = false;
            // As the first sibling it draws behind every other overlay child, and with no raycast
            // target clicks pass through it.
            _grid.transform.SetAsFirstSibling();

            var barCard = Kit.Box(overlay, "elrivia-layout-bar", Theme.C(t.glass), Theme.C(t.glassLine), 12f);
            barCard.Item1.raycastTarget = true;
            _bar = barCard.Item1.rectTransform;
            // Running left edge shared with Btn by ref; each button moves it by its width plus 6.
            // After the seven buttons it is 10 + 608 + 42 = 660, so the bar is 664 wide.
            float x = 10f;
            _gridOn = Btn("Grid", ref x, 80f, () => { SetGrid(!LayoutStore.Data.grid, LayoutStore.Data.gridSize); });
            _gridSize = Btn("16", ref x, 54f, () =>
            {
                int s = LayoutStore.Data.gridSize;
                // Cycles 8 to 16 to 32 and back to 8; any other stored size becomes 8 on the next
                // click.
                SetGrid(LayoutStore.Data.grid, s == 8 ? 16 : s == 16 ? 32 : 8);
            });
            _snap = Btn("Snap to pieces", ref x, 130f, () => { LayoutStore.Data.snapPieces = !LayoutStore.Data.snapPieces; Paint(); });
            Btn("Undo", ref x, 64f, () =>
            {
                // Nothing is reapplied when the undo stack is empty. On success every part is
                // reapplied, and the selected part is selected again so its card shows the
                // restored values.
                if (!LayoutStore.Undo()) return;
                Layout.ReapplyAll();
                if (LayoutMode.Selected != null) LayoutMode.Select(LayoutMode.Selected);
            });
            _reset = Btn("Reset all", ref x, 132f, () =>
            {
                // A second click within three seconds of the first resets, then disarms; Tick
                // shows the confirm label over the same window.
                if (Time.unscaledTime - _resetAsk < 3f)
                {
                    ResetAll();
                    _resetAsk = -10f;
                }
                else
                {
                    _resetAsk = Time.unscaledTime;
                }
            });
            Btn("Options", ref x, 84f, () => LayoutOptions.Toggle(overlay));
            Btn("Done", ref x, 64f, () => LayoutMode.Exit(true), true);

            Vector2 screen = Layout.Canvas;
            // Centred horizontally: on a 1920-wide canvas the 664-wide bar starts at (1920 - 664)
            // / 2 = 628.
            Kit.At(_bar, (screen.x - x - 4f) / 2f, 80f, x + 4f, 64f);
            // Under the buttons one line on what the mouse does to a part.
            var hint = Kit.Text(_bar, "Hint", "Drag to move · click for size and opacity · Shift + right-click hides for now · Ctrl + right-click resets",
                Fonts.Medium, 10.5f, Theme.C(t.mute));
            hint.alignment = TMPro.TextAlignmentOptions.Center;
            hint.raycastTarget = false;
            Kit.At(hint.rectTransform, 0f, 42f, x + 4f, 16f);
            // A position remembered from an earlier panel overrides the default placement, and
            // each drag records the new one.
            if (_barAt != null) _bar.anchoredPosition = _barAt.Value;
            barCard.Item1.gameObject.AddComponent<PanelDrag>().Moved = at => _barAt = at;
            // A canvas of its own with overrideSorting lets the bar draw on its own order, and the
            // GraphicRaycaster added with it lets its buttons receive clicks.
            var barCanvas = barCard.Item1.gameObject.AddComponent<Canvas>();
            barCanvas.overrideSorting = true;
            barCanvas.sortingOrder = 30610;
            barCard.Item1.gameObject.AddComponent<GraphicRaycaster>();

            var listCard = Kit.Box(overlay, "elrivia-layout-list", Theme.C(t.glass), Theme.C(t.glassLine), 12f);
            listCard.Item1.raycastTarget = true;
            _list = listCard.Item1.rectTransform;
            Kit.At(Kit.Text(_list, "Title", "Show while arranging", Fonts.Bold, 14f, Color.white).rectTransform, 14f, 10f, 200f, 22f);
            var all = Kit.Panel(_list, "All", Theme.C(t.accent), 8f);
            Kit.At(all.rectTransform, 210f, 13f, 32f, 16f);
            all.raycastTarget = true;
            _allSw = all; _allKnob = Kit.Img(all.rectTransform, "Knob", Kit.Circle(), Color.white, false);
            Kit.At(_allKnob.rectTransform, 18f, 2f, 12f, 12f);
            all.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                // Hides every part when at least one is visible, otherwise shows them all; Hidden
                // is cleared first, so the result is always all or none.
                bool hide = LayoutMode.Hidden.Count < Layout.Pieces.Count;
                LayoutMode.Hidden.Clear();
                if (hide)
                    foreach (var p in Layout.Pieces) LayoutMode.Hidden.Add(p.Id);
                // With everything hidden nothing stays selected, and its card closes.
                if (hide) { LayoutMode.Selected = null; PieceCard.Current?.Close(); }
                Layout.ReapplyAll();
                Paint();
            });
            // Zero height until the list height is known below.
            var view = Kit.At(Kit.Node(_list, "View"), 6f, 38f, 248f, 0f);
            view.gameObject.AddComponent<RectMask2D>();
            _content = Kit.Node(view, "Content");
            // Stretched across the full width and pivoted at its top edge, so the height Rows
            // gives it sets how far the view can scroll.
            _content.anchorMin = new Vector2(0f, 1f); _content.anchorMax = Vector2.one;
            _content.pivot = new Vector2(0.5f, 1f); _content.anchoredPosition = Vector2.zero;
            // A clear image so the whole view, gaps between rows included, takes
            // the mouse wheel and drags for scrolling.
            var viewImg = view.gameObject.AddComponent<Image>();
            viewImg.color = Color.clear;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = _content; scroll.horizontal = false; scroll.scrollSensitivity = Kit.ScrollSpeed; scroll.movementType = ScrollRect.MovementType.Clamped;
            // Tall enough for every part there is, capped to what is on the
            // screen, and below that it scrolls.
            float h = Mathf.Min(screen.y - 400f, 38f + 30f * Layout.Pieces.Count + 10f);
            Kit.At(_list, screen.x - 280f, 280f, 260f, h);
            Kit.At(view, 6f, 38f, 248f, h - 46f);
            if (_listAt != null) _list.anchoredPosition = _listAt.Value;
            listCard.Item1.gameObject.AddComponent<PanelDrag>().Moved = at => _listAt = at;
            var listCanvas = listCard.Item1.gameObject.AddComponent<Canvas>();
            listCanvas.overrideSorting = true;
            listCanvas.sortingOrder = 30610;
            listCard.Item1.gameObject.AddComponent<GraphicRaycaster>();
            // SetGrid runs last; it writes the stored grid values back unchanged and builds the
            // texture if the grid is on.
            Rows();
            SetGrid(LayoutStore.Data.grid, LayoutStore.Data.gridSize);
        }

        void Rows()
        {
            foreach (Transform c in _content) Object.Destroy(c.gameObject);
            _rows.Clear();
            Labels.Clear();
            var sorted = new List<LayoutPiece>(Layout.Pieces);
            // Ordinal comparison orders labels by character code, so uppercase letters sort before
            // lowercase, and Labels follows the same order.
            sorted.Sort((a, b) => string.CompareOrdinal(a.Label, b.Label));
            float y = 0f;
            foreach (var piece in sorted)
            {
                // Copied to a local so each row's click handlers capture their own id.
                string id = piece.Id;
                Labels.Add(piece.Label);
                var nm = Kit.Text(_content, "Name", piece.Label, Fonts.Medium, 13f, Theme.C(_t.text));
                Kit.At(nm.rectTransform, 8f, y, 190f, 28f);
                nm.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                nm.raycastTarget = true; // clicking the name opens the same card as the frame
                nm.gameObject.AddComponent<Button>().onClick.AddListener(() => LayoutMode.Select(id));
                var sw = Kit.Panel(_content, "Switch", Theme.C(_t.accent), 8f);
                Kit.At(sw.rectTransform, 204f, y + 6f, 32f, 16f);
                sw.raycastTarget = true;
                var knob = Kit.Img(sw.rectTransform, "Knob", Kit.Circle(), Color.white, false);
                Kit.At(knob.rectTransform, 18f, 2f, 12f, 12f);
                sw.gameObject.AddComponent<Button>().onClick.AddListener(() => Toggle(id));
                _rows[id] = (sw, knob);
                y += 30f;
            }
            // Thirty units a row, so 5 rows give the content a height of 150.
            _content.sizeDelta = new Vector2(0f, y);
            Paint();
        }

        internal void Toggle(string id)
        {
            // Remove returns false when the id was not hidden, so this one line flips the part's
            // state either way.
            if (!LayoutMode.Hidden.Remove(id)) LayoutMode.Hidden.Add(id);
            // The card closes only when the part just hidden is the selected one.
            if (LayoutMode.Selected == id && LayoutMode.Hidden.Contains(id))
            {
                LayoutMode.Selected = null;
                PieceCard.Current?.Close();
            }
            // Only this part is reapplied, unlike the all switch, which reapplies every part.
            Layout.Reapply(id);
            Paint();
        }

        internal void ResetAll()
        {
            // LayoutStore.Reset pushes an undo state before replacing the pieces, so the Undo
            // button can bring the old layout back.
            LayoutStore.Reset();
            Layout.ReapplyAll();
            Paint();
            if (LayoutMode.Selected != null) LayoutMode.Select(LayoutMode.Selected);
        }

        internal void SetGrid(bool on, int size)
        {
            // Both values go into LayoutStore.Data; turning the grid off only disables the image
            // and keeps the texture for when it comes back.
            LayoutStore.Data.grid = on;
            LayoutStore.Data.gridSize = size;
            _grid.enabled = on;
            // The texture is rebuilt only while the grid is on and there is none yet or its size
            // differs.
            if (on && (_gridTex == null || _gridTexSize != size))
            {
                if (_gridTex != null) Object.Destroy(_gridTex);
                _gridTex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Point
                };
                _gridTexSize = size;
                // One line down its left and along its top, tiled, makes the grid.
                // Point filtering keeps the lines sharp.
                var pix = new Color32[size * size];
                var line = new Color32(255, 255, 255, 22);
                for (int i = 0; i < size; i++)
                {
                    pix[(size - 1) * size + i] = line; // top, since row 0 is the bottom
                    pix[i * size] = line;
                }
                _gridTex.SetPixels32(pix);
                _gridTex.Apply();
                _grid.texture = _gridTex;
            }
            // One tile per size canvas units, so the squares are the same size at any resolution.
            Vector2 c = Layout.Canvas;
            // On a 1920 by 1080 canvas with size 16 this is 120 by 67.5 tiles, and Repeat wrapping
            // draws every one.
            _grid.uvRect = new Rect(0f, 0f, c.x / size, c.y / size);
            Paint();
        }

        void Paint()
        {
            // Everything is recomputed from stored data, so calling this after any change brings
            // the whole panel up to date.
            var d = LayoutStore.Data;
            if (_gridOn != null) _gridOn.text = d.grid ? "Grid: on" : "Grid: off";
            if (_gridSize != null) _gridSize.text = d.gridSize.ToString();
            if (_snap != null) _snap.text = d.snapPieces ? "Snap to pieces" : "No snapping";
            if (_allSw != null)
            {
                // True while at least one part is visible, the same test the all switch uses; the
                // knob sits at 18 when on and 2 when off inside the 32-wide track.
                bool any = LayoutMode.Hidden.Count < Layout.Pieces.Count;
                _allSw.color = any ? Theme.C(_t.accent) : new Color(1f, 1f, 1f, 0.15f);
                Kit.At(_allKnob.rectTransform, any ? 18 : 2, 2f, 12f, 12f);
            }
            foreach (var kv in _rows)
            {
                bool on = !LayoutMode.Hidden.Contains(kv.Key);
                kv.Value.Item1.color = on ? Theme.C(_t.accent) : new Color(1f, 1f, 1f, 0.15f);
                Kit.At(kv.Value.Item2.rectTransform, on ? 18 : 2, 2f, 12f, 12f);
            }
        }

        internal void Tick()
        {
            // Only the counts are compared, so the rows are rebuilt when parts are added or
            // removed but not when a part is swapped for another.
            if (_rows.Count != Layout.Pieces.Count) Rows(); // loading can add parts after the list opened
            else Paint();
            // Follows the same three-second window the reset click checks.
            if (_reset != null) _reset.text = Time.unscaledTime - _resetAsk < 3f ? "Sure? Click again" : "Reset all";
        }

        /// <summary>
        /// Linear search over Layout.Pieces returning the first part with that id, or null.
        /// </summary>
        static LayoutPiece Find(string id) { foreach (var p in Layout.Pieces) if (p.Id == id) return p; return null; }

        /// <summary>
        /// Places a box at x on the bar's button row, advances x by w + 6, sends clicks to the
        /// action and returns the label so Paint can rewrite it.
        /// </summary>
        TMPro.TextMeshProUGUI Btn(string label, ref float x, float w, Action on, bool accent = false)
        {
            var card = Kit.Box(_bar, label, accent ? Theme.C(_t.accent) : Theme.C(_t.raised), accent ? Theme.C(_t.accent) : Theme.C(_t.line2), 8f);
            Kit.At(card.Item1.rectTransform, x, 7f, w, 30f);
            card.Item1.raycastTarget = true;
            x += w + 6f;
            var txt = Kit.Text(card.Item1.rectTransform, "T", label, Fonts.Medium, 12.5f, accent ? new Color(0.02f, 0.08f, 0.05f) : Theme.C(_t.text));
            txt.alignment = TMPro.TextAlignmentOptions.Center; Kit.Fill(txt.rectTransform, 0f);
            // The box's second image is what the button tints when hovered or pressed.
            var b = card.Item1.gameObject.AddComponent<Button>(); b.targetGraphic = card.Item2;
            b.onClick.AddListener(() => on());
            return txt;
        }

        internal void Close()
        {
            // Both the texture and the objects built here are destroyed, so a new panel starts
            // from scratch while the static positions survive.
            if (_gridTex != null) Object.Destroy(_gridTex);
            if (_grid != null) Object.Destroy(_grid.gameObject);
            if (_bar != null) Object.Destroy(_bar.gameObject);
            if (_list != null) Object.Destroy(_list.gameObject);
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Drags whichever card it sits on and reports each new anchored position through Moved.
        /// </summary>
        internal sealed class PanelDrag : MonoBehaviour, IDragHandler, IBeginDragHandler
        {
            internal Action<Vector2> Moved;
            public void OnBeginDrag(PointerEventData e) {}
            public void OnDrag(PointerEventData e)
            {
                var t = (RectTransform)transform;
                // Pointer delta is in screen pixels and anchoredPosition is in canvas units, so
                // the delta is divided by the scale factor; at scale 2 a 10-pixel drag moves 5
                // units. The 0.01 floor keeps a zero factor from dividing by zero.
                float s = Root.Canvas != null ? Mathf.Max(0.01f, Root.Canvas.scaleFactor) : 1f;
                t.anchoredPosition += e.delta / s;
                Moved?.Invoke(t.anchoredPosition);
            }
        }
    }
}
