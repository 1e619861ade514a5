/*
 * Runs an on-screen editor for HUD piece positions. Enter builds a sorted overlay canvas with
 * centre lines and opens the inventory if it was closed. Tick is polled every frame to create,
 * show and place one draggable box and name label per layout piece, and Exit tears the overlay
 * down. Drags go from MoverDrag through Begin, DragTo and End, which convert pointer positions
 * with ToDesign, snap them with Snap.Move, and write anchors through LayoutStore.Set before
 * calling Layout.Reapply. On, Selected, the mover dictionary and the guide pool are shared by all
 * of these and are reset together in Exit.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    /// Nothing here edits JSON. A mover is dragged, a piece is nudged, a preset is clicked,
    /// and every change is one function call into Layout / LayoutStore. Escape leaves.
    internal static class LayoutMode
    {
        internal static bool On;
        /// <summary>
        /// Id of the piece whose card is open and which the arrow keys move; null means no
        /// selection.
        /// </summary>
        internal static string Selected;
        static RectTransform _overlay;
        static RectTransform _boxes;
        static RectTransform _names;
        /// <summary>
        /// Keyed by piece id. Tick creates an entry only once a piece is first shown, and Forget or
        /// Exit drops it.
        /// </summary>
        static readonly Dictionary<string, (Image box, TextMeshProUGUI label)> _movers = new Dictionary<string, (Image, TextMeshProUGUI)>();
        /// <summary>
        /// _grab is the pointer's offset from the piece's top-left corner, in design units, at drag
        /// start. _moved says whether DragTo ran since Begin. _openedInv records whether Enter
        /// opened the inventory, so Exit closes only what it opened.
        /// </summary>
        static Vector2 _grab; static bool _moved; static bool _openedInv;
        /// <summary>
        /// Ids whose movers Tick keeps inactive even while the piece itself is visible; cleared on
        /// Exit.
        /// </summary>
        internal static readonly HashSet<string> Hidden = new HashSet<string>();
        /// <summary>
        /// Time.frameCount of the last Exit, or -1 before any exit.
        /// </summary>
        internal static int ExitFrame = -1;

        internal static void Enter()
        {
            // Needs a canvas to build on and a local player; a call while already on does nothing.
            if (On || Root.Canvas == null || Player.m_localPlayer == null) return;
            ConfigPage.Open?.Close();
            if (Menu.IsVisible() && Menu.instance != null) Menu.instance.Hide();
            On = true; Selected = null;
            // Read before Show, so it is true only when this call is the one opening the
            // inventory.
            _openedInv = !InventoryGui.IsVisible() && InventoryGui.instance != null && Player.m_localPlayer != null;
            if (_openedInv) InventoryGui.instance.Show(null);
            _overlay = Kit.Node(Root.Canvas.transform, "elrivia-layout");
            Kit.Fill(_overlay);
            // The overlay has its own Canvas with sorting order 30600, so it draws over canvases
            // with lower orders, and its own raycaster so the movers receive pointer events.
            var c = _overlay.gameObject.AddComponent<Canvas>(); c.overrideSorting = true; c.sortingOrder = 30600;
            _overlay.gameObject.AddComponent<GraphicRaycaster>();

            var red = new Color(0.9f, 0.2f, 0.2f, 0.75f);
            var r = Layout.Canvas;
            var v = Kit.Img(_overlay, "centre-v", null, red); v.raycastTarget = false;
            // Each line is 1 unit thick and offset by half a unit to sit centred. On a 1920 by
            // 1080 design canvas the vertical line spans x 959.5 to 960.5.
            Kit.At(v.rectTransform, r.x / 2f - 0.5f, 0, 1, r.y);
            var h = Kit.Img(_overlay, "centre-h", null, red); h.raycastTarget = false;
            Kit.At(h.rectTransform, 0, r.y / 2f - 0.5f, r.x, 1);

            Layout.Samples(true);
            NameplatePreview.Show(true);
            Layout.ReapplyAll();
            new LayoutPanel(_overlay, Plugin.Instance.ThemeData);
            Log.Info("layout mode: on");
        }

        /// save defaults to true; leaving because the player is gone passes false.
        internal static void Exit(bool save = true)
        {
            if (!On) return;
            // State is reset before any window closes, so a nested Exit call meets On false and
            // returns at once.
            On = false; Selected = null; Hidden.Clear(); ExitFrame = Time.frameCount;
            PieceCard.Current?.Close();
            LayoutOptions.Current?.Close();
            LayoutPanel.Current?.Close();
            if (_openedInv && InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            _openedInv = false;
            Layout.Samples(false);
            NameplatePreview.Show(false);
            // Saving happens before ReapplyAll, with samples and preview already switched off.
            if (save) LayoutStore.Save();
            Layout.ReapplyAll();
            if (_overlay != null) UnityEngine.Object.Destroy(_overlay.gameObject);
            // Nulling the layers makes the next Mover call rebuild them under the next overlay,
            // since the old ones die with this one.
            _overlay = null; _names = null; _boxes = null; _movers.Clear(); _guides.Clear();
            Log.Info("layout mode: off");
        }

        internal static void Esc() => Exit();

        /// <summary>
        /// Counts only movers whose box is active in the hierarchy as shown. Rows prints empty when
        /// no panel is open.
        /// </summary>
        internal static string Debug() => "on " + On + ", pieces " + Layout.Pieces.Count
            + ", movers " + _movers.Count + " (" + System.Linq.Enumerable.Count(_movers.Values, m => m.box != null && m.box.gameObject.activeInHierarchy) + " shown)"
            + ", rows " + (LayoutPanel.Current?.Labels.Count);

        /// <summary>
        /// Uses activeSelf, which mirrors Tick's own show decision regardless of the parent's
        /// state.
        /// </summary>
        internal static bool HasMover(string id)
            => _movers.TryGetValue(id, out var m) && m.box != null && m.box.gameObject.activeSelf;

        internal static void Select(string id)
        {
            Selected = id; PieceCard.Current?.Close();
            var p = Find(id);
            // Selected is set even when no piece matches, and then no card is opened.
            if (On && p != null && _overlay != null) new PieceCard(_overlay, p, Plugin.Instance.ThemeData);
        }

        // ───────── keyboard ─────────
        /// Steps less than half a second apart share one undo entry, so holding a key
        /// does not fill the history with near-identical states.
        static float _lastStep = -10f;
        /// <summary>
        /// Starting at -10 makes the first step always push. The gap is measured from the previous
        /// step, so presses at 0.0, 0.3 and 0.7 seconds push only once.
        /// </summary>
        internal static void Step() { if (Time.unscaledTime - _lastStep > 0.5f) LayoutStore.Push(); _lastStep = Time.unscaledTime; }

        internal static void Nudge(Vector2 by)
        {
            var p = Find(Selected); if (p == null) return;
            Step();
            var r = Layout.Design(p.Rt);
            var keep = LayoutStore.Get(p.Id);
            // The piece's current design rect is shifted by the offset and turned into anchors.
            // Keep is handed the previously stored entry before the result replaces it.
            var d = Anchors.From(p.Id, new Rect(r.position + by, r.size), Layout.Canvas);
            d.Keep(keep); LayoutStore.Set(d); Layout.Reapply(p.Id);
        }

        // ───────── frame loop ─────────

        internal static void Tick()
        {
            // Runs even when the mode is off.
            Layout.TickRebuild();
            if (!On) return;
            // The player is gone, so leave without saving.
            if (Player.m_localPlayer == null) { Exit(false); return; }
            if (Input.GetKeyDown(KeyCode.Escape) && !LayoutOptions.Binding) { Esc(); return; }
            var card = PieceCard.Current;
            // Rebuilds the card whenever the selection has none, or has one for another id.
            if (Selected != null && (card == null || !card.IsFor(Selected)))
            {
                card?.Close();
                var p = Find(Selected); if (p != null) new PieceCard(_overlay, p, Plugin.Instance.ThemeData);
            }
            // Read again, because the block above may have replaced the card.
            card = PieceCard.Current;
            card?.Tick();
            LayoutPanel.Current?.Tick();
            Presets.Tick();

            if (Selected != null && (card == null || !card.Typing))
            {
                // Shift moves 10 design units, otherwise 1. Up is negative y because design space
                // grows downward.
                float d = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 10f : 1;
                if (Input.GetKeyDown(KeyCode.LeftArrow)) Nudge(new Vector2(-d, 0));
                if (Input.GetKeyDown(KeyCode.RightArrow)) Nudge(new Vector2(d, 0));
                if (Input.GetKeyDown(KeyCode.UpArrow)) Nudge(new Vector2(0, -d));
                if (Input.GetKeyDown(KeyCode.DownArrow)) Nudge(new Vector2(0, d));
            }

            var t = Plugin.Instance.ThemeData;
            foreach (var p in Layout.Pieces)
            {
                // A piece counts when its transform exists, is active in the hierarchy or marked
                // Always, and is not in Hidden.
                bool shown = p.Rt != null && (p.Rt.gameObject.activeInHierarchy || p.Always) && !Hidden.Contains(p.Id);
                if (!_movers.TryGetValue(p.Id, out var m)) { if (!shown) continue; m = Mover(p, t); _movers[p.Id] = m; }
                if (m.box.gameObject.activeSelf != shown) m.box.gameObject.SetActive(shown);
                if (m.label.gameObject.activeSelf != shown) m.label.gameObject.SetActive(shown);
                if (!shown) continue;
                var r = Layout.Design(p.Rt);
                // Boxes are at least 12 by 12 so tiny pieces can still be grabbed. For a 40 by 20
                // box and a 60-wide label, the label sits at x - 10 and y + 1.
                Kit.At(m.box.rectTransform, r.x, r.y, Mathf.Max(12, r.width), Mathf.Max(12, r.height));
                var tw = m.label.rectTransform.sizeDelta.x;
                Kit.At(m.label.rectTransform, r.x + (Mathf.Max(12, r.width) - tw) / 2f, r.y + (Mathf.Max(12, r.height) - 18) / 2f, tw, 18);
                var c = Theme.C(t.accent);
                // The selected piece gets the full accent colour; the others get it at half alpha.
                m.box.color = p.Id == Selected ? c : new Color(c.r, c.g, c.b, 0.5f);
            }
        }

        internal static void Forget(string id)
        {
            // Removes the mover's objects and clears the selection if it pointed at this piece.
            if (!_movers.TryGetValue(id, out var m)) return;
            if (m.box != null) UnityEngine.Object.Destroy(m.box.gameObject);
            if (m.label != null) UnityEngine.Object.Destroy(m.label.gameObject);
            _movers.Remove(id);
            if (Selected == id) Selected = null;
        }

        /// Boxes and names live in separate layers so every name draws above every box.
        static (Image box, TextMeshProUGUI label) Mover(LayoutPiece p, ThemeData t)
        {
            // Created on first use with boxes before names, so the names layer is the later
            // sibling and draws on top.
            if (_boxes == null)
            {
                _boxes = Kit.Fill(Kit.Node(_overlay, "boxes"));
                _names = Kit.Fill(Kit.Node(_overlay, "names"));
            }
            var box = Kit.Box(_boxes, "mover-" + p.Id, new Color(0.03f, 0.04f, 0.05f, 0.38f), Theme.C(t.glassLine), 4f).Item1;
            box.raycastTarget = true;
            var label = Kit.Text(_names, "name-" + p.Id, p.Label, Fonts.Medium, 11.5f, Color.Lerp(Theme.C(t.accent), Color.white, 0.55f));
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = true;
            // The label is the text width plus 10 units of padding; Tick reads this width back to
            // centre the label.
            Kit.At(label.rectTransform, 0, 0, Kit.W(label) + 10f, 18);
            var onLabel = label.gameObject.AddComponent<MoverDrag>(); onLabel.Id = p.Id; onLabel.Label = label;
            // Both the box and the label carry the handler, so either one can be dragged or
            // clicked.
            var onBox = box.gameObject.AddComponent<MoverDrag>(); onBox.Id = p.Id; onBox.Label = label;
            return (box, label);
        }

        internal sealed class MoverDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            internal string Id;
            internal TextMeshProUGUI Label;
            public void OnBeginDrag(PointerEventData e) => Begin(Id, ToDesign(e.position));
            public void OnDrag(PointerEventData e) => DragTo(Id, ToDesign(e.position));
            public void OnEndDrag(PointerEventData e) => End(Id);
            public void OnPointerClick(PointerEventData e)
            {
                // A click that ends a drag is ignored, so releasing after a move does not
                // reselect.
                if (e.dragging) return;
                if (e.button == PointerEventData.InputButton.Right)
                {
                    // Shift+right toggles the piece in the panel; Ctrl+right resets just this piece.
                    bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                    if (shift) LayoutPanel.Current?.Toggle(Id);
                    else if (ctrl) { LayoutMode.Step(); LayoutStore.Remove(Id); Layout.Reapply(Id); if (Selected == Id) Select(Id); }
                    return;
                }
                Select(Id);
            }
            public void OnPointerEnter(PointerEventData e)
            {
                if (Label != null) Label.color = Color.white;
            }
            public void OnPointerExit(PointerEventData e)
            {
                // Restores the same colour Mover gave the label.
                if (Label != null) Label.color = Color.Lerp(Theme.C(Plugin.Instance.ThemeData.accent), Color.white, 0.55f);
            }
        }

        /// Screen position → design space, flipping Y because the canvas Y axis points up.
        internal static Vector2 ToDesign(Vector2 screen)
        {
            var canvas = (RectTransform)Root.Canvas.transform;
            var r = Layout.Canvas;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, screen, null, out var local);
            // Moves the origin from the canvas centre to the top-left corner. On 1920 by 1080,
            // local (0,0) becomes (960,540) and local (-960,540) becomes (0,0).
            return new Vector2(local.x + r.x / 2f, r.y / 2f - local.y);
        }

        internal static void Begin(string id, Vector2 pointer)
        {
            // Pushes undo before anything moves; End pops it again if no drag step followed.
            LayoutStore.Push(); _moved = false;
            var p = Find(id);
            // When the id is not found, _grab keeps its previous value.
            if (p != null) _grab = pointer - Layout.Design(p.Rt).position;
        }

        internal static void DragTo(string id, Vector2 pointer)
        {
            var p = Find(id); if (p == null) return;
            var size = Layout.Design(p.Rt).size;
            var s = LayoutStore.Data;
            var others = new List<Rect>();
            // The other visible pieces serve as snap and guide targets.
            foreach (var q in Layout.Pieces)
                if (!ReferenceEquals(q, p) && q.Rt != null && q.Rt.gameObject.activeInHierarchy)
                    others.Add(Layout.Design(q.Rt));
            // Target position is the pointer minus the grab offset; grid and snap options come
            // from the stored settings.
            var r = Snap.Move(Layout.Design(p.Rt), pointer - _grab, others, s.grid, s.gridSize, s.snapPieces, Layout.Canvas);
            var keep = LayoutStore.Get(id);
            var d = Anchors.From(id, new Rect(r, size), Layout.Canvas); d.Keep(keep);
            LayoutStore.Set(d); Layout.Reapply(id); _moved = true;
            Guides(new Rect(r, size), others);
        }

        internal static void End(string id)
        {
            // A press with no movement leaves no history entry behind.
            if (!_moved) LayoutStore.Undo();
            // A default rect with null targets hides every guide.
            Guides(default, null);
        }

        static void Guides(Rect moved, List<Rect> others)
        {
            int n = 0;
            if (others != null && _overlay != null)
            {
                var c = Layout.Canvas;
                // The canvas rect is added so its edges and centre also yield guides.
                var rects = new List<Rect>(others) { new Rect(0, 0, c.x, c.y) };
                var xs = new[] { moved.xMin, moved.center.x, moved.xMax };
                var ys = new[] { moved.yMin, moved.center.y, moved.yMax };
                var px = new List<float>(); var py = new List<float>();
                foreach (var r in rects)
                {
                    foreach (var v in new[] { r.xMin, r.center.x, r.xMax })
                        foreach (var m in xs) if (Mathf.Abs(m - v) < 0.6f && !px.Exists(q => Mathf.Abs(q - v) < 0.6f)) px.Add(v);
                    foreach (var v in new[] { r.yMin, r.center.y, r.yMax })
                        foreach (var m in ys) if (Mathf.Abs(m - v) < 0.6f && !py.Exists(q => Mathf.Abs(q - v) < 0.6f)) py.Add(v);
                }
                // At most 12 guides are shown, vertical ones first.
                foreach (var x in px) if (n < 12) Kit.At(Guide(n++).rectTransform, x - .5f, 0, 1, c.y);
                foreach (var y in py) if (n < 12) Kit.At(Guide(n++).rectTransform, 0, y - .5f, c.x, 1);
            }
            // Pooled guides beyond the count are hidden, not destroyed, so later drags reuse them.
            for (int i = 0; i < _guides.Count; i++)
                if (_guides[i] != null && _guides[i].gameObject.activeSelf != i < n)
                    _guides[i].gameObject.SetActive(i < n);
        }

        static Image Guide(int i)
        {
            // The pool grows only up to the highest index asked for.
            while (_guides.Count <= i)
            {
                var g = Kit.Img(_overlay, "guide", null, new Color(1f, 1f, 1f, 0.85f)); g.raycastTarget = false;
                _guides.Add(g);
            }
            return _guides[i];
        }
        static readonly List<Image> _guides = new List<Image>();

        /// <summary>
        /// Linear search that returns the first piece with a matching id, or null.
        /// </summary>
        static LayoutPiece Find(string id) { foreach (var p in Layout.Pieces) if (p.Id == id) return p; return null; }

        internal static void Unload()
        {
            // Saves first if the mode is still on.
            if (On) Exit(true);
            NameplatePreview.Destroy();
        }
    }
}
