/*
 * Puts a small trash tab on the inventory panel and a full-screen confirm dialog above everything
 * else, then destroys the stack that the game's InventoryGui is dragging, or the hovered stack
 * when Delete is pressed. Drag state is read from InventoryGui's private fields through Harmony
 * field refs. OnClick or TickDelete stores the pending target in _inv, _item and _amount, Ask
 * shows the dialog or skips it, and Confirm removes the items and Close clears the target. Each
 * destroyed stack is cloned into a single undo slot for fifteen seconds, and clicking the tab with
 * nothing dragged puts it back. Place runs Paint and TickRelease, and the mouse-edge checks in
 * TickRelease only work if it is called every frame.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;

namespace PriteVel {
    /// <summary>Drag-to-delete. A compact, semi-transparent tab. While dragging, dropping on it asks
    ///   to confirm and destroys the dragged stack.</summary>
    internal sealed class Trash {
        internal Trash(RectTransform panel, ThemeData t) {
            _t = t;
            RectTransform tab = Kit.At(Kit.Node(panel, "elrivia-trash"), 754f, 820f, 52f, 60f);
            _tile = tab;
            // The tab box is 64 wide and shifted 12 to the left inside this 52-wide RectMask2D
            // clip, so its left 12 units are cut off and only the right side shows.
            RectTransform clip = Kit.Fill(Kit.Node(tab, "Clip"), 0f);
            clip.gameObject.AddComponent<RectMask2D>();
            (Image tile, Image _) = Kit.Box(clip, "Tab", Theme.C(t.glass), Theme.C(t.line2), 10f);
            Kit.At(tile.rectTransform, -12f, 0f, 64f, 60f);
            _icon = Kit.Img(tile.rectTransform, "Icon", Kit.Icon("trash_icon"), new Color(1f, 1f, 1f, 0.7f), false);
            RectTransform ic = _icon.rectTransform;
            Kit.At(ic, 17f, 17f, 26f, 26f);
            _icon.preserveAspect = true;
            tile.raycastTarget = true;
            // The tab gets its own canvas sorted one above the root canvas (or at 601 if there is
            // none) so it draws over the inventory; the GraphicRaycaster lets that nested canvas
            // still receive pointer events.
            Canvas tc = _tile.gameObject.AddComponent<Canvas>();
            tc.overrideSorting = true;
            tc.sortingOrder = (panel.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 1;
            _tile.gameObject.AddComponent<GraphicRaycaster>();
            Button tb = tile.gameObject.AddComponent<Button>();
            tb.targetGraphic = tile;
            tb.onClick.AddListener(new UnityEngine.Events.UnityAction(OnClick));
            _hover = tile.gameObject.AddComponent<Hover>();
            ColorBlock tcb = tb.colors;
            tcb.normalColor = Color.white;
            tcb.highlightedColor = Theme.C(t.ember) * 3.0f;
            tb.colors = tcb;
            UITooltip tip = _tip = tile.gameObject.AddComponent<UITooltip>();
            // The tooltip prefab is borrowed from the player grid's slot prefab; if none is found,
            // the tooltip text is never set.
            UITooltip src = InventoryGui.instance?.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
            if (src != null) {
                tip.m_tooltipPrefab = src.m_tooltipPrefab;
                tip.Set("Trash", "Drag an item here to destroy it.");
            }

            // The dialog sits under the root canvas at sorting order 32001, and its 45% black
            // full-screen Image catches clicks so the inventory behind it cannot be used while it
            // is open.
            _dialog = Kit.Fill(Kit.Node(Root.Canvas.transform, "elrivia-trash-confirm"), 0f);
            Canvas bc = _dialog.gameObject.AddComponent<Canvas>();
            bc.overrideSorting = true;
            bc.sortingOrder = 32001;
            _dialog.gameObject.AddComponent<GraphicRaycaster>();
            _dialog.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
            (Image box, Image _) = Kit.Box(_dialog, "Box", Theme.C(t.glass), Theme.C(t.line2), 14f);
            _box = box.rectTransform;
            _box.pivot = new Vector2(0.5f, 0.5f);
            _box.anchorMin = _box.anchorMax = new Vector2(0.5f, 0.5f);
            _box.sizeDelta = new Vector2(420f, 180f);
            // Content sits in a separate Body node so Layout can push it down without rebuilding
            // the box.
            _body = Kit.At(Kit.Node(_box, "Body"), 0f, 0f, 420f, 180f);
            Knots.DialogTop(_box, 16f, Theme.C(t.accent));
            _ask = Kit.Text(_body, "Ask", "", Fonts.Bold, 17f, Color.white);
            Kit.At(_ask.rectTransform, 22f, 20f, 376f, 26f);
            _sub = Kit.Text(_body, "Sub", "This cannot be undone.", Fonts.Medium, 13f, Theme.C(t.dim));
            Kit.At(_sub.rectTransform, 22f, 50f, 376f, 18f);
            (Image tickBox, Image _) = Kit.Box(_body, "DontAsk", Theme.C(t.raised), Theme.C(t.line2), 5f);
            Kit.At(tickBox.rectTransform, 22f, 82f, 18f, 18f);
            _tick = Kit.IconImg(tickBox.rectTransform, "check", Theme.C(t.accent), 14f);
            Kit.At(_tick.rectTransform, 2f, 2f, 14f, 14f);
            _tick.enabled = false;
            TextMeshProUGUI label = Kit.Text(_body, "DontAskLabel", "Don't ask again", Fonts.Medium, 13f, Theme.C(t.dim));
            Kit.At(label.rectTransform, 48f, 80f, 300f, 22f);
            label.alignment = TextAlignmentOptions.Left;
            // This invisible 180x26 hit area covers both the box and its label. Clicking it flips
            // _tick.enabled, which is the checkbox value that Confirm reads.
            Image ticking = Kit.Img(_body, "DontAskHit", null, new Color(0, 0, 0, 0), true);
            Kit.At(ticking.rectTransform, 18f, 78f, 180f, 26f);
            ticking.raycastTarget = true;
            Button tickButton = ticking.gameObject.AddComponent<Button>();
            tickButton.onClick.AddListener(new UnityEngine.Events.UnityAction(() => _tick.enabled = !_tick.enabled));
            Btn(_body, "Cancel", 22f, Theme.C(t.raised), Color.white, () => Close());
            Btn(_body, "Destroy", 218f, Theme.C(t.health), Color.white, () => Confirm());
            // Layout runs once now and again on every Knots.Changed. The dialog stays hidden until
            // Ask opens it.
            Knots.Changed += Layout;
            Layout();
            _dialog.gameObject.SetActive(false);
        }
        private readonly RectTransform _tile;
        private readonly RectTransform _dialog;
        private readonly Image _icon;
        private readonly UITooltip _tip;
        private readonly RectTransform _box;
        private readonly RectTransform _body;
        private readonly TextMeshProUGUI _ask;
        private readonly TextMeshProUGUI _sub;
        private readonly Image _tick;
        private readonly ThemeData _t;
        /// <summary>
        /// These hold the pending target between OnClick or TickDelete and Confirm, and Close
        /// clears them.
        /// </summary>
        private Inventory _inv;
        private ItemData _item;
        private int _amount;

        // How long the last trashed stack can be brought back.
        private const float UndoSeconds = 15f;
        /// <summary>
        /// This is the single undo slot, which a new destroy overwrites. _undoShown records which
        /// state Paint last drew.
        /// </summary>
        private ItemData _undo;
        private Inventory _undoInv;
        private float _undoUntil;
        private bool _undoShown;

        private static readonly AccessTools.FieldRef<InventoryGui, ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemData>("m_dragItem");

        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInv =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");

        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount =
            AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");

        /// <summary>
        /// It is invoked with (null, null, 1) to clear the game's current drag.
        /// </summary>
        private static readonly MethodInfo SetupDrag =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        private static readonly MethodInfo Hovered =
            AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");

        /// <summary>
        /// Once the box object has been destroyed, the next Changed event unsubscribes this
        /// handler. With Knots on, top is 26, so the box grows to 420x206, the body moves down 26
        /// and the text is top-centred.
        /// </summary>
        private void Layout() {
            if (_box == null) {
                Knots.Changed -= Layout;
                return;
            }

            float top = Knots.On ? 26f : 0f;
            _box.sizeDelta = new Vector2(420f, 180f + top);
            Kit.At(_body, 0f, top, 420f, 180f);
            TextAlignmentOptions align = top > 0f ? TextAlignmentOptions.Top : TextAlignmentOptions.TopLeft;
            if (_ask != null) {
                _ask.alignment = align;
            }

            if (_sub != null) {
                _sub.alignment = align;
            }
        }

        private void Ask() {
            // With confirmation turned off, the stack is destroyed at once without showing the
            // dialog.
            if (!Cfg.ConfirmDelete.Value) {
                Confirm();
                return;
            }

            // The checkbox is reset each time the dialog opens.
            _tick.enabled = false;
            _dialog.gameObject.SetActive(true);
        }

        /// <summary>
        /// Each button is 180x40 on the y=120 row. With x at 22 and 218, the two buttons fill the
        /// 420-wide body.
        /// </summary>
        private static void Btn(RectTransform p, string label, float x, Color bg, Color fg, System.Action on) {
            Image b = Kit.Panel(p, label, bg, 9f);
            Kit.At(b.rectTransform, x, 120f, 180f, 40f);
            b.raycastTarget = true;
            TextMeshProUGUI text = Kit.Text(b.rectTransform, "T", label, Fonts.Bold, 14f, fg);
            text.alignment = TextAlignmentOptions.Center;
            Kit.Fill(text.rectTransform, 0f);
            b.gameObject.AddComponent<Button>().onClick.AddListener(new UnityEngine.Events.UnityAction(() => on()));
        }

        /// <summary>
        /// These are copies of the drag state that outlive the frame in which the game clears its
        /// drag on mouse release. _downOnTile records whether the press began on the tab.
        /// </summary>
        private ItemData _heldItem;
        private Inventory _heldInv;
        private int _heldAmount;
        private bool _downOnTile;
        private readonly Hover _hover;

        // Drops on mouse release over the tab, remembering what was being dragged.
        private void TickRelease() {
            if (_tile == null || !InventoryGui.IsVisible() || (_dialog && _dialog.gameObject.activeSelf)) {
                return;
            }

            InventoryGui gui = InventoryGui.instance;
            // A press that starts on the tab is a plain button click that already calls OnClick,
            // so the release path below skips it to avoid running OnClick twice.
            if (ZInput.GetMouseButtonDown(0)) {
                _downOnTile = Over();
            }

            // The snapshot is refreshed while a drag is live and cleared only once the button is
            // fully idle. That keeps it on the release frame even if the game has already dropped
            // the drag.
            if (gui != null && DragItem(gui) != null) {
                _heldItem = DragItem(gui);
                _heldInv = DragInv(gui);
                _heldAmount = DragAmount(gui);
            } else if (!ZInput.GetMouseButton(0) && !ZInput.GetMouseButtonUp(0)) {
                _heldItem = null;
            }

            // Only acts on the release frame, when the pointer is over the tab and the press did
            // not begin there.
            if (!ZInput.GetMouseButtonUp(0) || _downOnTile || !Over()) {
                return;
            }

            if (gui != null && (DragItem(gui) != null || _heldItem != null)) {
                OnClick();
            }

            _heldItem = null;
        }

        /// <summary>
        /// Hover.On only counts while the tab is active in the hierarchy.
        /// </summary>
        private bool Over() => _tile.gameObject.activeInHierarchy && _hover != null && _hover.On;

        internal void OnClick() {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) {
                return;
            }

            ItemData item = DragItem(gui);
            Inventory from = DragInv(gui);
            int amount = DragAmount(gui);
            // The live drag is preferred. The snapshot is used only if its inventory still holds
            // that item, so a stack that has since moved is not destroyed.
            if (item == null && _heldItem != null && _heldInv != null && _heldInv.ContainsItem(_heldItem)) {
                item = _heldItem;
                from = _heldInv;
                amount = _heldAmount;
            }

            // In favouriting mode, a drop for which Qss.Flag() returns true is handled there and
            // nothing is destroyed.
            if (item != null && Qss.FavouritingMode && Qss.Flag()) {
                return;
            }

            if (item == null) {
                // With nothing dragged, Undo runs when an undo is pending or when Qss.QuickTrash()
                // returns false. Undo does nothing once the window has passed.
                if (CanUndo || !Qss.QuickTrash()) {
                    Undo();
                }

                return;
            }

            _inv = from;
            _item = item;
            // For example, a drag amount of 0 becomes 1, and 30 on a stack of 20 becomes 20.
            _amount = Mathf.Clamp(amount, 1, item.m_stack);
            SetupDrag.Invoke(gui, new object[] { null, null, 1 });
            // This gives, for example, "Destroy Wood ×10?". The ×N suffix appears only when more
            // than one item is destroyed.
            _ask.text = "Destroy " + Localization.instance.Localize(item.m_shared.m_name) +
                        (_amount > 1 ? " ×" + _amount : "") + "?";
            Ask();
        }

        // Delete on a hovered item asks to destroy its whole stack.
        internal void TickDelete() {
            InventoryGui gui = InventoryGui.instance;
            // Skips while text is being typed or the dialog is already open, so Delete does not
            // reopen or replace the pending target.
            if (gui == null || !InventoryGui.IsVisible() || Typing.Active ||
                (_dialog && _dialog.gameObject.activeSelf) || !ZInput.GetKeyDown(KeyCode.Delete)) {
                return;
            }

            if (Qss.On && DragItem(gui) != null) {
                return;
            }

            // Hovered is null if the method was not found, and any result that is not an
            // InventoryElement is ignored.
            if (!(Hovered?.Invoke(gui.m_playerGrid, null) is InventoryElement element)) {
                return;
            }

            Inventory from = gui.m_playerGrid.GetInventory();
            ItemData item = from.GetItemAt(element.Position.x, element.Position.y);
            if (item == null) {
                return;
            }

            _inv = from;
            _item = item;
            // The Delete key always targets the whole stack.
            _amount = item.m_stack;
            _ask.text = "Destroy " + Localization.instance.Localize(item.m_shared.m_name) +
                        (_amount > 1 ? " ×" + _amount : "") + "?";
            Ask();
        }

        internal RectTransform Tile => _tile;

        /// <summary>
        /// Clears the target, so Confirm or Cancel on this preview only closes the dialog.
        /// </summary>
        internal void DevShow(bool on) {
            _inv = null;
            _item = null;
            _ask.text = "Destroy Wood ×10?";
            _tick.enabled = false;
            _dialog.gameObject.SetActive(on);
        }

        internal void Confirm() {
            // The "don't ask" tick is honoured only while the dialog is showing. When Ask skips
            // the dialog, the tick is already off.
            if (_tick != null && _tick.enabled && _dialog.gameObject.activeSelf) {
                Cfg.ConfirmDelete.Value = false;
            }

            Player player = Player.m_localPlayer;
            // ContainsItem guards against the stack having moved or been consumed while the dialog
            // was open.
            if (player != null && _inv != null && _item != null && _inv.ContainsItem(_item)) {
                // An equipped item is unequipped before it is removed from the player's own
                // inventory.
                if (_inv == player.GetInventory() && player.IsItemEquiped(_item)) {
                    player.UnequipItem(_item, false);
                }

                int n = Mathf.Min(_amount, _item.m_stack);
                Log.Info($"trash: destroyed {_item.m_shared.m_name} x{n}" +
                         (Cfg.ConfirmDelete.Value ? "" : " (no confirm)"));
                // The clone carries only the destroyed count and is marked unequipped, so Undo
                // restores exactly what was taken.
                _undo = _item.Clone();
                _undo.m_stack = n;
                _undo.m_equipped = false;
                _undoInv = _inv;
                // Unscaled time keeps the 15-second window running while the game is paused or
                // time-scaled.
                _undoUntil = Time.unscaledTime + UndoSeconds;
                _inv.RemoveItem(_item, n);
            }

            Close();
        }

        private bool CanUndo => _undo != null && Time.unscaledTime < _undoUntil;

        // Put the last trashed stack back, falling back to the floor at the player's feet.
        internal void Undo() {
            Player player = Player.m_localPlayer;
            if (!CanUndo || player == null) {
                return;
            }

            ItemData item = _undo;
            // Falls back to the player's inventory if no source was recorded.
            Inventory inv = _undoInv ?? player.GetInventory();
            // The slot is emptied before adding, so a second click cannot restore the same stack
            // twice.
            _undo = null;
            // If AddItem fails, the stack is dropped one unit in front of the player and one unit
            // up.
            if (inv.AddItem(item)) {
                Log.Info($"trash: undo, {item.m_shared.m_name} x{item.m_stack} back in the inventory");
            } else {
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up,
                    player.transform.rotation);
                Log.Info($"trash: undo, {item.m_shared.m_name} x{item.m_stack} at your feet (inventory full)");
            }

            Paint();
        }

        // Swap the sprite and tooltip between trash and undo when the state changes.
        private void Paint() {
            // Nothing is redrawn unless the state has flipped. For example, once the 15 seconds
            // pass, the next Place turns the icon back into the trash can.
            bool undo = CanUndo;
            if (undo == _undoShown || _icon == null) {
                return;
            }

            _undoShown = undo;
            _icon.sprite = Kit.Icon(undo ? "undo" : "trash_icon");
            if (_tip != null) {
                _tip.Set(undo ? "Undo" : "Trash",
                    undo
                        ? "Click to bring back " + Localization.instance.Localize(_undo.m_shared.m_name) +
                          (_undo.m_stack > 1 ? " ×" + _undo.m_stack : "") + "."
                        : "Drag an item here to destroy it.");
            }
        }

        private void Close() {
            _inv = null;
            _item = null;
            if (_dialog) {
                _dialog.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The tab keeps its 52x60 size and is moved to the front of its siblings. The icon shifts
        /// to x=25, which is 8 further right than in the constructor.
        /// </summary>
        internal void MoveTo(float x, float y) {
            if (_tile != null) {
                Kit.At(_tile, x, y, 52f, 60f);
                _tile.SetAsLastSibling();
                if (_icon != null) {
                    Kit.At(_icon.rectTransform, 25f, 17f, 26f, 26f);
                }
            }
        }

        internal void Place(InventoryGrid grid) {
            // A dialog left open after the inventory closes is dismissed, and its target is
            // dropped.
            if (!InventoryGui.IsVisible() && _dialog && _dialog.gameObject.activeSelf) {
                Close();
            }

            Paint();
            TickRelease();
        }

        internal void Destroy() {
            // Objects already destroyed are skipped. Layout unsubscribes itself on the next Knots
            // change.
            if (_tile) {
                Object.Destroy(_tile.gameObject);
            }

            if (_dialog) {
                Object.Destroy(_dialog.gameObject);
            }
        }

        /// <summary>
        /// Tracks whether the pointer is over the tab. OnDisable clears the flag so a hidden tab
        /// never reports hover.
        /// </summary>
        private sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
            internal bool On;

            public void OnPointerEnter(PointerEventData e) {
                On = true;
            }

            public void OnPointerExit(PointerEventData e) {
                On = false;
            }

            private void OnDisable() {
                On = false;
            }
        }
    }
}
