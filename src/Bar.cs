using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // One strip of parallel slots (item bar, chest, fuel, fireplace...). It OWNS a GridProxy per slot.
    // Slots are movable PIECES: count + spacing + columns live in the shared Layout options.
    // A hidden slot takes NO space: the rest close up around the visible ones, and the back panel
    // goes away when no slot is shown.
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal sealed class Bar
    {
        /// <summary>
        /// -1 matches no mask a bar of up to 31 slots can build, so the first Tick always lays the
        /// slots out.
        /// </summary>
        private int _shownMask = -1; // last applied mask: ONE bit per slot
        internal readonly string Id;
        internal RectTransform Root { get; }
        private readonly SlotView[] _slots;
        private readonly Vector2[] _home;
        private readonly bool _held;          // bound to a key: may hide until that key is held
        private readonly float _slot;
        private readonly float _gap;
        private readonly int _cols;
        private readonly Image _panelLine;
        private readonly Image _panelFill;
        private readonly CanvasGroup _fade;
        private readonly bool _panelOn;
        private bool _hidden;
        private readonly bool[] _avail;
        internal int Count => _slots.Length;
        internal Vector2 Size { get; }
        internal bool Visible => !_hidden;

        // one list, every kind: the held-only switch exists only for bars bound to a held key
        internal static PieceOption[] OptionsFor(int slots, bool held, bool tiles, float slot, bool hideEmpty, bool heldOnly)
        {
            var options = new List<PieceOption>
            {
                PieceOption.Whole("cols", "Columns", slots, 1, slots),
                PieceOption.Slide("slot", "Slot size", slot, 32, 80),
                PieceOption.Slide("gap", "Spacing", 6, 0, 24),
                PieceOption.Switch("tile", "Slot backgrounds", tiles),
                // the back plate: off by default, its own opacity and padding
                PieceOption.Switch("panel", "Back panel", false),
                PieceOption.Slide("panelalpha", "Panel opacity", 1, 0.1f, 1),
                PieceOption.Slide("panelpad", "Panel size", 8, 0, 24),
                PieceOption.Slide("text", "Text size", 11, 8, 20),
                PieceOption.Switch("hideempty", "Hide empty slots", hideEmpty),
            };
            if (held) options.Add(PieceOption.Switch("heldonly", "Show only while its key is held", heldOnly));
            return options.ToArray();
        }

        // columns from the option, rows from the count: 8 in 2 columns stacks instead of running wide
        // - the cells FILL the grid row by row and only then wrap into new lines
        internal static Vector2[] Cells(int shown, int cols, float slot, float gap, out Vector2 size)
        {
            // A negative count acts as zero, which gives no cells and a zero size.
            shown = Mathf.Max(0, shown);
            // Columns are capped at the shown count, so 3 visible slots in an 8-column bar take 3
            // columns of width, not 8.
            cols = Mathf.Clamp(cols, 1, Mathf.Max(1, shown));
            var cells = new Vector2[shown];
            float step = slot + gap;
            // Cells fill left to right, then wrap. With 2 columns, slot 52 and gap 6, the step is
            // 58, so cell 5 sits at (58, 116).
            for (int i = 0; i < shown; i++) cells[i] = new Vector2(i % cols * step, i / cols * step);
            // Rows round up: 8 shown in 3 columns gives 3 rows.
            int rows = shown == 0 ? 0 : (shown + cols - 1) / cols;
            // There is no gap after the last column or row, so 8 slots in 2 columns give 2*52+6 =
            // 110 by 4*52+3*6 = 226.
            size = shown == 0 ? Vector2.zero : new Vector2(cols * slot + (cols - 1) * gap, rows * slot + (rows - 1) * gap);
            return cells;
        }

        internal Bar(Transform parent, ThemeData t, string id, string label, int slots, bool held = false, bool tiles = true, float slot = 52, bool hideEmpty = false, bool heldOnly = false)
        {
            Id = id;
            _held = held;
            // At least one slot, so the home cells and Size are never empty.
            slots = Mathf.Max(1, slots);
            // The options are registered before the Opt and On reads below, which depend on them.
            Layout.Options(id, OptionsFor(slots, held, tiles, slot, hideEmpty, heldOnly));
            Layout.Name(id, label);
            _slot = Layout.Opt(id, "slot");
            _gap = Layout.Opt(id, "gap");
            // The column option is stored as a float and rounded to a whole count here.
            _cols = Mathf.RoundToInt(Layout.Opt(id, "cols"));
            foreach (Transform child in parent) // the bar may open on every screen - never stack twins
                if (child.name == "Bar-" + id) UnityEngine.Object.Destroy(child.gameObject);
            Root = Kit.Node(parent, "Bar-" + id);
            _fade = Root.gameObject.AddComponent<CanvasGroup>(); // the hide: the whole bar fades out and stops taking clicks
            // The home cells cover every slot. Size stays the full-bar size and is the frame that
            // Tick centres a smaller layout in.
            _home = Cells(slots, _cols, _slot, _gap, out var size);
            Size = size;
            Root.sizeDelta = size;
            // the back plate: padded AROUND the content
            float pad = Layout.Opt(id, "panelpad");
            (Image line, Image fill) = Kit.Box(Root, "Panel", Theme.C(t.glass), Theme.C(t.glassLine), 10);
            _panelLine = line;
            _panelFill = fill;
            var border = _panelLine.rectTransform;
            Kit.Fill(border);
            // The plate grows outward by pad on every side: pad 8 around 110x226 gives 126x242.
            border.offsetMin = new Vector2(-pad, -pad);
            border.offsetMax = new Vector2(pad, pad);
            _panelLine.raycastTarget = _panelFill.raycastTarget = false;
            var panelGroup = _panelLine.gameObject.AddComponent<CanvasGroup>(); // the plate: its own opacity slider
            panelGroup.alpha = Layout.Opt(id, "panelalpha");
            panelGroup.blocksRaycasts = false; // the panel NEVER steals a click from its cells
            _panelOn = Layout.On(id, "panel");
            // The plate starts out following its option; Tick later hides it while no slot is
            // shown.
            _panelLine.gameObject.SetActive(_panelOn);
            bool tiled = Layout.On(id, "tile");
            float text = Layout.Opt(id, "text");
            _slots = new SlotView[slots];
            _avail = new bool[slots];
            // Every slot starts available until Avail says otherwise.
            for (int i = 0; i < slots; i++) _avail[i] = true;
            for (int i = 0; i < slots; i++)
            {
                _slots[i] = new SlotView(Root, i, _slot, text, tiled, t);
                Kit.At(_slots[i].Rt, _home[i].x, _home[i].y, _slot, _slot);
            }
        }

        internal void Home(float x, float y) { Kit.At(Root, x, y, Size.x, Size.y); Layout.Apply(Id, Root, 1, true, false, null); }

        /// <summary>
        /// An out-of-range index gives null or false instead of throwing; Fill and Avail ignore it
        /// in the same way.
        /// </summary>
        internal RectTransform Slot(int i) => i < 0 || i >= _slots.Length ? null : _slots[i].Rt;
        internal GridProxy Proxy(int i) => i < 0 || i >= _slots.Length ? null : _slots[i].Proxy;
        internal bool Filled(int i) => i >= 0 && i < _slots.Length && _slots[i].Item != null;

        internal void Fill(int i, ItemDrop.ItemData item, string key, bool open) { if (i >= 0 && i < _slots.Length) _slots[i].Set(item, key, open); }
        internal void Clear(int i) => Fill(i, null, "", false);

        // an unavailable slot leaves its cell (outside layout mode)
        internal void Avail(int i, bool on) { if (i >= 0 && i < _avail.Length) _avail[i] = on; }

        // hide-empty and held-only: a menu OPEN or layout mode shows everything, so nobody loses their place
        // - the slot layout is only rebuilt when the shown mask changes
        internal void Tick(bool keyHeld, bool open)
        {
            bool editing = open || LayoutMode.On;
            // the KEYED bar leaves with its key
            bool hide = !editing && _held && Layout.On(Id, "heldonly") && !keyHeld;
            // Alpha and raycasts are written only when the hidden state flips.
            if (hide != _hidden)
            {
                _hidden = hide;
                _fade.alpha = hide ? 0 : 1;
                _fade.blocksRaycasts = !hide;
            }
            int mask = 0;
            bool showEmpty = editing || !Layout.On(Id, "hideempty");
            for (int i = 0; i < _slots.Length; i++)
                if (LayoutMode.On || (_avail[i] && (showEmpty || _slots[i].Item != null)))
                    mask |= 1 << i;
            // An unchanged mask skips all repositioning; the fade above was already handled.
            if (mask == _shownMask) return;
            _shownMask = mask;
            // The plate is only toggled when its option is on, and it goes away when the mask is
            // empty.
            if (_panelOn && _panelLine.gameObject.activeSelf != (mask != 0))
                _panelLine.gameObject.SetActive(mask != 0);
            int shown = 0;
            for (int i = 0; i < _slots.Length; i++) if ((mask & 1 << i) != 0) shown++;
            // With every slot shown, the home cells equal a fresh full layout, so they are reused
            // to undo an earlier compacted layout.
            if (shown == _slots.Length) // nothing hidden: every slot keeps its home
            {
                for (int i = 0; i < _slots.Length; i++)
                {
                    _slots[i].Rt.gameObject.SetActive(true);
                    Kit.At(_slots[i].Rt, _home[i].x, _home[i].y, _slot, _slot);
                }
                return;
            }
            var cells = Cells(shown, _cols, _slot, _gap, out var size);
            // For example, 1 shown slot of 52 in a 110x226 bar gets origin (29, 87).
            var origin = (Size - size) / 2; // stays CENTERED: hidden slots leave, the rest close up
            int j = 0;
            for (int i = 0; i < _slots.Length; i++)
            {
                bool vis = (mask & 1 << i) != 0;
                _slots[i].Rt.gameObject.SetActive(vis);
                if (!vis) continue;
                // j walks the compacted cells while i walks the slots, so the visible slots keep
                // their order.
                Kit.At(_slots[i].Rt, origin.x + cells[j].x, origin.y + cells[j].y, _slot, _slot);
                j++;
            }
        }

        internal void Destroy() { if (Root != null) UnityEngine.Object.Destroy(Root.gameObject); }

        // one slot: tile, equipped ring, icon, key label, stack count and a low-durability strip
        private sealed class SlotView
        {
            private static readonly Color Dark = new(0.047f, 0.051f, 0.055f, 0.42f);
            internal readonly GridProxy Proxy;
            internal readonly RectTransform Rt;
            internal ItemDrop.ItemData Item;
            private readonly Image _tile;
            private readonly Image _ring;
            private readonly Image _icon;
            private readonly Image _dur;
            private readonly RectTransform _durBar;
            private readonly TMPro.TextMeshProUGUI _key;
            private readonly TMPro.TextMeshProUGUI _count;
            private readonly bool _tiled;
            private bool _on;
            private bool _open;       // the container behind this bar is OPEN: a bodyless tile wears the dark
            /// <summary>
            /// -2 differs from -1 (no count, no wear) and from every real value, so a reset always
            /// repaints.
            /// </summary>
            private int _stack = -2, _durPct = -2; // -2 = never painted: the FIRST frame always paints
            /// <summary>
            /// Item starts null, so without this flag a first Set with an empty slot would skip
            /// painting.
            /// </summary>
            private bool _first = true;

            internal SlotView(Transform parent, int i, float s, float text, bool tiled, ThemeData t)
            {
                _tiled = tiled;
                var radius = s > 50 ? 9 : 8; // big slot = the bigger corner
                _tile = Kit.Panel(parent, "Slot" + (i + 1), tiled ? Dark : new Color(0, 0, 0, 0), radius);
                // Raycasts stay on even with a transparent tile, so the square still takes clicks.
                _tile.raycastTarget = true; // a bodyless slot still owns its square
                Rt = _tile.rectTransform;
                Proxy = Rt.gameObject.AddComponent<GridProxy>();
                // the ring: the SLOT's own outline, shown while the item is equipped
                _ring = Kit.Img(Rt, "Ring", Kit.Ring(radius), Theme.C(t.accent), true);
                Kit.Fill(_ring.rectTransform);
                _ring.enabled = false;
                // The icon takes 73 pct of the slot, centred: a 52 slot gets a 38 icon inset 7.
                float itemSize = Mathf.Round(s * 0.73f);
                _icon = Kit.Img(Rt, "Icon", null, Color.white);
                Kit.At(_icon.rectTransform, (s - itemSize) / 2, (s - itemSize) / 2, itemSize, itemSize);
                _icon.preserveAspect = true;
                _icon.enabled = false;
                _key = Kit.Text(Rt, "Key", "", Fonts.Mono, text - 1, new Color(1, 1, 1, 0.62f));
                // The key label is wider than the slot and does not wrap, so a long key name runs
                // past the edge instead of breaking.
                Kit.At(_key.rectTransform, 5, 2, s + 30, text + 4);
                _key.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                // stack count: BOTTOM-RIGHT of the slot - `_stack` repaints with the item
                _count = Kit.Text(Rt, "Count", "", Fonts.Mono, text - 0.5f, Color.white);
                _count.alignment = TMPro.TextAlignmentOptions.BottomRight;
                // The 40-wide box ends 4 px inside the right edge (s - 44 + 40).
                Kit.At(_count.rectTransform, s - 44, s - text - 6, 40, text + 4);
                // durability strip: a 2px bar near the slot's bottom, shown below 30 pct
                _durBar = Kit.Panel(Rt, "Durability", new Color(1, 1, 1, 0.12f), 1).rectTransform;
                // The strip is inset 8 px on each side and sits 6 px above the bottom.
                Kit.At(_durBar, 8, s - 6, s - 16, 2);
                _dur = Kit.Panel(_durBar, "Value", new Color(0.949f, 0.631f, 0.361f), 1);
                var fill = _dur.rectTransform;
                // The fill spans the strip; later only anchorMax.x is narrowed to the durability
                // share.
                fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(1, 1);
                fill.offsetMin = fill.offsetMax = Vector2.zero;
                _durBar.gameObject.SetActive(false);
            }

            // the ammo a ranged or melee weapon uses: the sum of every matching ammo stack in the
            // local player's inventory, or -1 when the item takes no ammo
            private static int Ammo(ItemDrop.ItemData w)
            {
                var ammoType = w?.m_shared.m_ammoType;
                var player = Player.m_localPlayer;
                // A null item has no ammo type, so it also gives -1.
                if (string.IsNullOrEmpty(ammoType) || player == null) return -1;
                var type = w.m_shared.m_itemType;
                // Only weapons count ammo; any other item carrying an ammo type shows its own
                // stack.
                if (type != ItemDrop.ItemData.ItemType.Bow && type != ItemDrop.ItemData.ItemType.OneHandedWeapon
                    && type != ItemDrop.ItemData.ItemType.TwoHandedWeapon && type != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                    return -1;
                int count = 0;
                var items = player.GetInventory().GetAllItems();
                for (int j = 0; j < items.Count; j++)
                {
                    var itemType = items[j].m_shared.m_itemType;
                    if (items[j].m_shared.m_ammoType == ammoType
                        && (itemType == ItemDrop.ItemData.ItemType.Ammo || itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable))
                        count += items[j].m_stack;
                }
                return count;
            }

            // stable keys early-out: only what changed repaints
            [SuppressMessage("ReSharper", "RedundantLogicalConditionalExpressionOperand")]
            internal void Set(ItemDrop.ItemData it, string key, bool open)
            {
                if (_key.text != key) _key.text = key ?? "";
                // the open container tints a bodyless tile
                if (!_tiled && open != _open)
                {
                    _open = open;
                    _tile.color = open ? Dark : new Color(0, 0, 0, 0);
                }
                if (it != Item || _first)
                {
                    _first = false;
                    Item = it;
                    _icon.sprite = it?.GetIcon();
                    _icon.enabled = it != null;
                    _stack = -2; _durPct = -2; // force the count and the wear to repaint with the new item
                    _key.alpha = it != null ? 0.72f : 0.4f; // the key dims on an empty slot
                }
                bool on = it != null && it.m_equipped;
                if (on != _on) { _on = on; _ring.enabled = on; }
                int ammo = Ammo(it); // a weapon that takes ammo counts its ammo, not itself
                // The ammo total comes first, then the stack for stackable items; -1 means no
                // count.
                int stack = ammo >= 0 ? ammo : it != null && it.m_shared.m_maxStackSize > 1 ? it.m_stack : -1;
                if (stack != _stack)
                {
                    _stack = stack;
                    // A weapon out of ammo shows "0"; -1, or an empty stack of a non-ammo item,
                    // shows nothing.
                    _count.text = stack > 0 || ammo == 0 ? stack.ToString() : "";
                }
                // Max(1, ...) keeps a zero max durability from dividing by zero. For example, 45
                // of 200 gives 22.5, which rounds to the even 22.
                int pct = it != null && it.m_shared.m_useDurability ? Mathf.RoundToInt(100 * Mathf.Clamp01(it.m_durability / Mathf.Max(1, it.GetMaxDurability()))) : -1;
                if (pct != _durPct)
                {
                    _durPct = pct;
                    // Below 30 pct the strip shows, at that share of its width.
                    bool low = pct >= 0 && pct < 30;
                    if (_durBar.gameObject.activeSelf != low) _durBar.gameObject.SetActive(low);
                    if (low) _dur.rectTransform.anchorMax = new Vector2(pct / 100f, 1);
                }
            }
        }
    }
}
