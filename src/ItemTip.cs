/*
 * Draws a custom item card in place of the game's stock tooltip and keeps it in step with that
 * tooltip frame by frame. Tick reads the stock tooltip and its current owner through Harmony field
 * refs, then resolves the item either from an attached Source or from the inventory grid slot
 * behind an InventoryElement. It makes the stock tooltip invisible and refills the card only when
 * one of the tracked values changes. Fill parses the localized tooltip text into categorized rows
 * and compares them with the item equipped in the same slot, then stacks the card's sections
 * downward by a running y offset that becomes the card height. Cats must run before Parse, Parse
 * before Compare and Columns, and Columns before Column, because each step reads the shared static
 * lists and labels the previous one filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// A Elrivia item tooltip drawn over the game's stock one. The stock tooltip stays
    /// alive but invisible; this card shows the name, icon, quality, station, weight and
    /// value, a comparison with the equipped item, a left and a right stat column with a
    /// durability bar, enchantments, scrolls, the remaining lines and the control hints.
    /// </summary>
    internal static class ItemTip
    {
        /// <summary>
        /// Delegate reading UITooltip's private static m_tooltip, the stock tooltip object that
        /// Tick hides and follows.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameObject> Tip =
            AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));
        /// <summary>
        /// Delegate reading UITooltip's private static m_current, the tooltip owner currently
        /// shown; Tick compares it with _for to notice a new hover.
        /// </summary>
        private static readonly AccessTools.FieldRef<UITooltip> Cur =
            AccessTools.StaticFieldRefAccess<UITooltip>(AccessTools.Field(typeof(UITooltip), "m_current"));
        /// <summary>
        /// Matches any rich-text tag, so "&lt;color=orange&gt;12&lt;/color&gt;" becomes "12"; used
        /// before label lookup, scroll-phrase matching and when muting inactive set bonuses.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]+>", RegexOptions.Compiled);
        /// <summary>
        /// A lazy label, whitespace, then a signed number with an optional percent at the end; "Run
        /// stamina −10%" gives "Run stamina" and "−10%". It accepts an ASCII plus or minus and the
        /// U+2212 minus sign.
        /// </summary>
        private static readonly Regex Trail = new Regex(@"^(.*?)\s+([+\-−]\d[\d.,]*%?)$", RegexOptions.Compiled);
        /// <summary>
        /// The first signed number with an optional dot or comma decimal part; "12.5 / 20" yields
        /// "12.5" and "3,5" yields "3,5", which First then normalizes.
        /// </summary>
        private static readonly Regex Num = new Regex(@"[-+−]?\d+(?:[.,]\d+)?", RegexOptions.Compiled);
        /// <summary>
        /// The category chooses a row's column in Columns and whether Diff compares it at all,
        /// which it skips for Mod, Drop, More, Food and Lasts.
        /// </summary>
        private enum Cat { More, Drop, Dur, Dmg, Parry, Block, Armour, Mod, Item, Food, Lasts }
        /// <summary>
        /// One parsed "label: value" row, split at the first colon, with C the category that Cats
        /// mapped the label to.
        /// </summary>
        private struct Line { internal Cat C; internal string K; internal string V; }
        /// <summary>
        /// A pooled stat row; K (key, left-aligned) and V (value, right-aligned, rich text) both
        /// fill Rt, so they share one line.
        /// </summary>
        private sealed class Row { internal RectTransform Rt; internal TextMeshProUGUI K; internal TextMeshProUGUI V; }
        /// <summary>
        /// A column title plus its row pool; RowAt only adds rows, and callers switch surplus rows
        /// off.
        /// </summary>
        private sealed class Col { internal TextMeshProUGUI Sect; internal readonly List<Row> Rows = new List<Row>(); }
        /// <summary>
        /// Cursor for laying out key hints: x and y within the keys area, plus the next free
        /// indices into the key-plate and label pools.
        /// </summary>
        private struct KeyFlow { public float x, y; public int cap, lab; }

        /// <summary>Attached to a tooltip owner that is not an inventory slot, so the card
        /// knows which item to show and how.</summary>
        internal sealed class Source : MonoBehaviour
        {
            /// <summary>
            /// Invoked on every Tick so the card always reads the current item; a null result hides
            /// the card.
            /// </summary>
            internal Func<ItemDrop.ItemData> Item;
            /// <summary>
            /// A value above zero overrides the item's own quality in both Tick and Fill; For
            /// defaults it to -1, meaning the item's own quality.
            /// </summary>
            internal int Quality;
            /// <summary>
            /// When set, Fill uses crafting text, the weight of one unit, maximum durability only,
            /// and no key hints.
            /// </summary>
            internal bool Crafting;
            /// <summary>
            /// A worn source skips the comparison box and gets the Pick up and Unequip hints
            /// instead of the inventory ones.
            /// </summary>
            internal bool Worn;
            /// <summary>
            /// Shown as its own paragraph under the lore in the ember colour; null or empty hides
            /// it.
            /// </summary>
            internal string Note;
        }

        /// <summary>
        /// Inner is the content width between the side paddings: 520 − 2 × 16 = 488.
        /// </summary>
        private const float W = 520f, Pad = 16f, Inner = W - Pad * 2f;
        /// <summary>
        /// Two 235-wide columns with an 18 gap span 235 + 18 + 235 = 488, exactly Inner; RowH is
        /// the vertical step from one row to the next.
        /// </summary>
        private const float ColGap = 18f, ColW = 235f, RowH = 19f;
        /// <summary>
        /// Tiles sit at x 10 and 248 inside the 488-wide scroll card, so the second ends at 478 and
        /// leaves 10 on each side.
        /// </summary>
        private const float ScrollW = 230f;
        /// <summary>
        /// Created once in Build and nulled in Destroy; most code assumes Build has run before it
        /// touches them.
        /// </summary>
        private static RectTransform _root, _card, _head, _cmp, _keys, _knot, _shadow;
        private static CanvasGroup _cg;
        private static Image _icon, _durBar, _durFill;
        private static RectTransform _badge;
        private static TextMeshProUGUI _badgeT, _name, _type, _wt, _lore, _note, _cmpTitle, _more, _moreT;
        private static TextMeshProUGUI _magic, _magicT;
        private static Image _magicCard, _scrollCard;
        private static Image _glow, _cardLine, _tileLine;
        /// <summary>
        /// Theme read once in Build; later fills draw every colour from this copy.
        /// </summary>
        private static ThemeData _t;
        /// <summary>
        /// The tooltip owner currently followed; Hide nulls it so the next Tick resolves the owner
        /// again.
        /// </summary>
        private static UITooltip _for;
        private static Source _src;
        /// <summary>
        /// Only looked up when the owner has no Source; _grid is the InventoryGrid above it, and
        /// together they locate the hovered slot.
        /// </summary>
        private static InventoryElement _el;
        private static InventoryGrid _grid;
        private static ItemDrop.ItemData _item;

        /// <summary>The live card for the parts that work on it (TooltipPin copies it,
        /// SocketTooltip adds to it): its root, the card inside, the drop shadow, and the item
        /// shown, which is null while the card is hidden.</summary>
        internal static RectTransform LiveRoot => _root;
        internal static RectTransform LiveCard => _card;
        internal static RectTransform LiveShadow => _shadow;
        internal static ItemDrop.ItemData HoveredItem => _item;
        /// <summary>
        /// Values from the last fill; Tick refills only when one of them, the item, the text or the
        /// knot toggle differs.
        /// </summary>
        private static int _stack, _dur, _q;
        private static bool _eq, _knotOn;
        /// <summary>
        /// Compared by reference, so a new string instance triggers a refill even when its content
        /// is unchanged.
        /// </summary>
        private static string _text;
        /// <summary>
        /// The stock tooltip object whose CanvasGroup has been zeroed; Hide and Destroy null it, so
        /// the next show hides it again.
        /// </summary>
        private static GameObject _hidden;
        /// <summary>
        /// Child CanvasGroups of the stock tooltip, rescanned once per 30-frame bucket held in
        /// _innerAt.
        /// </summary>
        private static CanvasGroup[] _inner;
        private static int _innerAt;
        /// <summary>
        /// Column titles chosen by Columns; a null right title lets SetRows use the set tag as the
        /// title.
        /// </summary>
        private static string _lTitle, _rTitle;
        /// <summary>
        /// Durability fraction for the bar in the range 0 to 1; crafting forces 1 so the bar shows
        /// full.
        /// </summary>
        private static float _durK;

        /// <summary>Marks a tooltip as showing the given item.</summary>
        internal static Source For(UITooltip tip, Func<ItemDrop.ItemData> item, int quality = -1,
            bool crafting = false, bool worn = false, string note = null)
        {
            // A null tooltip adds nothing and returns null.
            if (tip == null) return null;
            // An existing Source is reused, so repeated calls overwrite its fields instead of
            // stacking components.
            Source s = tip.GetComponent<Source>() ?? tip.gameObject.AddComponent<Source>();
            s.Item = item;
            s.Quality = quality;
            s.Crafting = crafting;
            s.Worn = worn;
            s.Note = note;
            return s;
        }

        /// <summary>Follows the stock tooltip: while it is shown for an item, the card is
        /// drawn beside the hovered tile and refilled whenever the item or its text
        /// changes.</summary>
        internal static void Tick()
        {
            // Both are read fresh each frame because the game swaps the tooltip owner freely.
            GameObject stock = Tip.Invoke();
            UITooltip tip = Cur.Invoke();
            // With no visible stock tooltip, no owner or no canvas, the card hides; AfterTick is
            // still called, as it is on every exit path of Tick.
            if (stock == null || !stock.activeSelf || tip == null || Root.Canvas == null)
            {
                Hide();
                Jewel.SocketTooltip.AfterTick();
                return;
            }
            // A new owner resets the resolved source; nulling _item guarantees the change test
            // below fills the card.
            if (tip != _for)
            {
                _for = tip;
                _src = tip.GetComponent<Source>();
                // A Source takes precedence, so the InventoryElement lookup happens only for plain
                // inventory slots.
                _el = _src != null ? null : tip.GetComponent<InventoryElement>();
                _grid = _el != null ? _el.GetComponentInParent<InventoryGrid>() : null;
                _item = null;
            }
            // The item comes from the Source delegate, otherwise from the grid's inventory at the
            // element's position; with neither it is null.
            ItemDrop.ItemData item = _src != null ? _src.Item?.Invoke()
                : (_grid != null && _grid.GetInventory() != null)
                    ? _grid.GetInventory().GetItemAt(_el.Position.x, _el.Position.y) : null;
            if (item == null) { Hide(); Jewel.SocketTooltip.AfterTick(); return; }
            // The card is built lazily on the first hover that has an item.
            if (_root == null) Build();
            // Runs only for a stock tooltip object not yet hidden, which includes the first show
            // after any Hide.
            if (_hidden != stock)
            {
                // The stock tooltip stays alive for the game; only its drawing and raycasts go.
                _hidden = stock;
                CanvasGroup hide = stock.GetComponent<CanvasGroup>() ?? stock.AddComponent<CanvasGroup>();
                hide.alpha = 0f;
                hide.blocksRaycasts = false;
                // Nulling the cache forces an immediate rescan of the new object's children.
                _inner = null;
            }
            // Frames 0–29 share bucket 0 and frame 30 starts bucket 1, so groups the game adds
            // later are caught within 30 frames without scanning every frame.
            if (_inner == null || _innerAt != Time.frameCount / 30)
            {
                _innerAt = Time.frameCount / 30;
                _inner = stock.GetComponentsInChildren<CanvasGroup>(true);
            }
            // Every child group is forced to zero alpha; the stock root is skipped because its own
            // group was zeroed above, and groups already at zero are left untouched.
            for (int i = 0; i < _inner.Length; i++)
            {
                if (_inner[i] != null && _inner[i].gameObject != stock && _inner[i].alpha != 0f)
                    _inner[i].alpha = 0f;
            }
            // Rounding avoids refilling for fractional wear: 87.3 and 87.4 both give 87, and 87.6
            // gives 88 and triggers a refill.
            int dur = Mathf.RoundToInt(item.m_durability);
            int q = _src != null && _src.Quality > 0 ? _src.Quality : item.m_quality;
            // Any tracked difference refills and re-places the card; the knot toggle is included
            // because it shifts the layout.
            if (item != _item || item.m_stack != _stack || dur != _dur || q != _q || item.m_equipped != _eq
                || !ReferenceEquals(tip.m_text, _text) || Knots.On != _knotOn)
            {
                _item = item; _stack = item.m_stack; _dur = dur; _q = q; _eq = item.m_equipped;
                _text = tip.m_text; _knotOn = Knots.On;
                // The root is shown before Fill, and Place runs after Fill because Place reads the
                // card height that Fill sets last.
                if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
                Fill(item, q, _src != null && _src.Crafting);
                Place((RectTransform)tip.transform);
                // Called after layout so its additions see the final card size.
                Jewel.SocketTooltip.AfterFill();
            }
            // If the root is inactive although no tracked value changed, it is shown and placed
            // again without a refill.
            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
                Place((RectTransform)tip.transform);
            }
            Jewel.SocketTooltip.AfterTick();
        }

        /// <summary>
        /// Only hides the card; the stock tooltip stays invisible, and clearing _for, _item and
        /// _hidden makes the next show resolve, refill and re-hide from scratch.
        /// </summary>
        private static void Hide()
        {
            _for = null;
            _item = null;
            _hidden = null;
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
        }

        /// <summary>Beside the hovered slot, flipped to its left when it would leave the
        /// canvas, and kept inside it.</summary>
        private static void Place(RectTransform slot)
        {
            // The card's root is a child of this canvas, with a top-left anchor and pivot set in
            // Build.
            RectTransform parent = (RectTransform)Root.Canvas.transform;
            // A camera is needed only when the slot's canvas is not screen-space overlay; for an
            // overlay canvas it is null.
            Canvas src = slot.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera cam = src != null && src.renderMode != RenderMode.ScreenSpaceOverlay ? src.worldCamera : null;
            // Unity fills the corners as bottom-left, top-left, top-right, bottom-right, so _c[1]
            // is the slot's top-left and _c[3] its bottom-right.
            slot.GetWorldCorners(_c);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, RectTransformUtility.WorldToScreenPoint(cam, _c[1]), null, out Vector2 tl);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, RectTransformUtility.WorldToScreenPoint(cam, _c[3]), null, out Vector2 br);
            float rw = parent.rect.width, rh = parent.rect.height, ch = _card.sizeDelta.y;
            // The code treats local points as measured from the canvas centre, so adding half the
            // width gives the distance from the left edge and rh/2 − tl.y the distance down from
            // the top; the card starts 10 right of the slot.
            float x = br.x + rw / 2f + 10f, y = rh / 2f - tl.y;
            // Flip example: on a 1920-wide canvas, a slot whose right edge is 1500 from the left
            // gives x = 1510, and 1510 + 520 > 1912, so the card moves to 10 left of the slot's
            // left edge.
            if (x + W > rw - 8f) x = tl.x + rw / 2f - 10f - W;
            x = Mathf.Clamp(x, 8f, rw - 8f - W);
            // Max keeps the upper bound at least 8, so a card taller than the canvas stays pinned
            // 8 from the top.
            y = Mathf.Clamp(y, 8f, Mathf.Max(8f, rh - 8f - ch));
            // Negated because the root is anchored top-left and UI y grows upward.
            _root.anchoredPosition = new Vector2(x, -y);
        }

        private static void Build()
        {
            _t = Plugin.Instance.ThemeData;
            ThemeData t = _t;
            // Every part of the card lives under this root, so deactivating or destroying it
            // affects the whole card.
            _root = Kit.Node(Root.Canvas.transform, "elrivia-itemtip");
            // A top-left anchor and pivot make Place's anchoredPosition the card's top-left
            // corner.
            _root.pivot = _root.anchorMax = _root.anchorMin = new Vector2(0f, 1f);
            Notices.OnTop(_root);
            _cg = _root.gameObject.AddComponent<CanvasGroup>();
            // The card takes no raycasts, so pointer events keep reaching the hovered slot beneath
            // it.
            _cg.blocksRaycasts = false;
            _cg.interactable = false;
            // Created before the card, so as an earlier sibling it draws behind it.
            _shadow = Kit.Img(_root, "Shadow", Kit.Glow(), new Color(0f, 0f, 0f, 0.45f), true).rectTransform;
            Image cardBox = Kit.Box(_root, "Card", new Color(0.063f, 0.063f, 0.071f, 0.985f), CardLine, 12f).Item1;
            _card = cardBox.rectTransform;
            // The starting height of 100 is a placeholder; Fill sets the real height.
            Kit.At(_card, 0f, 0f, W, 100f);
            // Kept to retint the outline in the rarity colour.
            _cardLine = cardBox;
            // Rarity tints a clipped band; the mask keeps the gradient inside the radius.
            RectTransform clip = Kit.Node(_card, "RarityClip");
            Kit.Fill(clip, 0f);
            Image mv = clip.gameObject.AddComponent<Image>();
            mv.sprite = Kit.Rounded(12);
            mv.type = Image.Type.Sliced;
            // The mask clips the band without drawing its own shape.
            clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            _glow = Kit.Img(clip, "Rarity", Kit.VGradient(
                new Color(1f, 1f, 1f, 0.20f), new Color(1f, 1f, 1f, 0.05f), new Color(1f, 1f, 1f, 0f)),
                Color.white, false);
            // The band is 96 tall at the top edge and stays off until Fill finds a parseable
            // rarity colour.
            Kit.At(_glow.rectTransform, 0f, 0f, W, 96f);
            _glow.gameObject.SetActive(false);
            _head = Kit.Node(_card, "Head");
            // The head row is 52 high at y 14; Fill's first section starts at 76, which is 14 + 52
            // + 10.
            Kit.At(_head, Pad, 14f, Inner, 52f);
            Image tile = Kit.Box(_head, "Icon", new Color(0.173f, 0.173f, 0.196f, 0.85f), TileLine, 10f).Item1;
            Kit.At(tile.rectTransform, 0f, 0f, 52f, 52f);
            _tileLine = tile;
            _icon = Kit.Img(tile.rectTransform, "I", null, Color.white, false);
            _icon.preserveAspect = true;
            // A 6 inset on each side gives 6 + 40 + 6 = 52, the tile size.
            Kit.At(_icon.rectTransform, 6f, 6f, 40f, 40f);
            // The quality badge; Fill sizes and places it each time, and hides it for
            // single-quality items.
            _badge = Kit.Box(_head, "Q", Theme.C(t.stamina), Theme.C(t.stamina), 9f).Item1.rectTransform;
            _badgeT = Kit.Text(_badge, "T", "", Fonts.Mono, 11f, new Color(0.067f, 0.067f, 0.067f));
            _badgeT.fontStyle = FontStyles.Bold;
            _badgeT.alignment = TextAlignmentOptions.Center;
            Kit.Fill(_badgeT.rectTransform, 0f);
            // Name and type are placed in Fill, because their width depends on the width of the
            // weight block.
            _name = Kit.Text(_head, "Name", "", Fonts.Norse, 22f, Color.white);
            _name.characterSpacing = 4f;
            _name.overflowMode = TextOverflowModes.Ellipsis;
            _name.alignment = TextAlignmentOptions.BottomLeft;
            _type = Kit.Text(_head, "Type", "", Fonts.Medium, 12.5f, Theme.C(t.dim));
            _type.richText = true;
            _type.overflowMode = TextOverflowModes.Ellipsis;
            _type.alignment = TextAlignmentOptions.TopLeft;
            // Right-aligned multi-line block holding weight, per-unit weight and value.
            _wt = Kit.Text(_head, "Weight", "", Fonts.Mono, 12f, Theme.C(t.dim));
            _wt.alignment = TextAlignmentOptions.MidlineRight;
            _wt.lineSpacing = 10f;
            _knot = Knots.Loose(_card, 240f, false, Theme.C(t.accent));
            // Anchored at top centre, so an x of 0 in Fill centres it.
            _knot.pivot = _knot.anchorMax = _knot.anchorMin = new Vector2(0.5f, 1f);
            _lore = Kit.Text(_card, "Lore", "", Fonts.Lore, 13f, new Color(0.812f, 0.812f, 0.831f));
            _lore.fontStyle = FontStyles.Italic;
            _lore.textWrappingMode = TextWrappingModes.Normal;
            _note = Kit.Text(_card, "Note", "", Fonts.Medium, 12.5f, Theme.C(t.ember));
            _note.textWrappingMode = TextWrappingModes.Normal;
            // The comparison box; its rows come from the _cmpCol pool and are created under it on
            // demand.
            _cmp = Kit.Box(_card, "Compare", new Color(0.133f, 0.839f, 0.494f, 0.07f), new Color(0.133f, 0.839f, 0.494f, 0.25f), 9f).Item1.rectTransform;
            _cmpTitle = Kit.Text(_cmp, "Title", "", Fonts.Mono, 10.5f, Theme.C(t.mute));
            _cmpTitle.characterSpacing = 4f;
            _cmpTitle.overflowMode = TextOverflowModes.Ellipsis;
            // Only the titles are made here; rows are created on demand by RowAt.
            Sect(_left, _card); Sect(_right, _card);
            _durBar = Kit.Panel(_card, "Durability", new Color(1f, 1f, 1f, 0.10f), 2f);
            _durFill = Kit.Panel(_durBar.rectTransform, "V", Theme.C(t.accent), 2f);
            RectTransform df = _durFill.rectTransform;
            df.anchorMin = Vector2.zero;
            // Starts half full; Column sets anchorMax.x to the durability fraction, and the zero
            // offsets make the width follow the anchors alone, so 0.3 fills 30%.
            df.anchorMax = new Vector2(0.5f, 1f);
            df.offsetMax = df.offsetMin = Vector2.zero;
            _moreT = Kit.Text(_card, "MoreLabel", "MORE", Fonts.Mono, 11f, Theme.C(t.mute));
            _moreT.characterSpacing = 8f;
            _magicCard = Kit.Panel(_card, "MagicCard", Color.clear, 8f);
            _magicCard.raycastTarget = false;
            _magicT = Kit.Text(_magicCard.rectTransform, "Label", "ENCHANTMENTS", Fonts.Mono, 10.5f, Theme.C(t.mute));
            _magicT.characterSpacing = 8f;
            _magic = Kit.Text(_magicCard.rectTransform, "Lines", "", Fonts.Medium, 12.5f, Theme.C(t.text));
            _magic.richText = true;
            _magic.textWrappingMode = TextWrappingModes.Normal;
            _magic.lineSpacing = 4f;
            _scrollCard = Kit.Panel(_card, "ScrollCard", Color.clear, 8f);
            _scrollCard.raycastTarget = false;
            TextMeshProUGUI sct = Kit.Text(_scrollCard.rectTransform, "Label", "ENCHANT WITH", Fonts.Mono, 10.5f, Theme.C(t.mute));
            sct.characterSpacing = 8f;
            // W − 2 × Pad − 20 = 468, which is Inner minus a 10 inset on each side.
            Kit.At(sct.rectTransform, 10f, 9f, W - Pad * 2f - 20f, 14f);
            // Exactly two tiles; Fill shows at most the first two scrolls.
            for (int i = 0; i < 2; i++)
            {
                Image box = Kit.Box(_scrollCard.rectTransform, "Scroll", Theme.C(t.raised), Theme.C(t.glassLine), 8f).Item1;
                Kit.At(box.rectTransform, 10f + i * 238f, 28f, ScrollW, 42f);
                Image icon = Kit.Img(box.rectTransform, "I", null, Color.white, false);
                Kit.At(icon.rectTransform, 8f, 8f, 26f, 26f);
                icon.preserveAspect = true;
                TextMeshProUGUI name = Kit.Text(box.rectTransform, "N", "", Fonts.Medium, 13f, Theme.C(t.text));
                Kit.At(name.rectTransform, 42f, 4f, 182f, 18f);
                name.overflowMode = TextOverflowModes.Ellipsis;
                TextMeshProUGUI have = Kit.Text(box.rectTransform, "H", "", Fonts.Mono, 11.5f, Theme.C(t.mute));
                Kit.At(have.rectTransform, 42f, 22f, 182f, 16f);
                _scrollTiles[i] = (box.rectTransform, icon, name, have);
            }
            _more = Kit.Text(_card, "More", "", Fonts.Medium, 12.5f, Theme.C(t.dim));
            _more.richText = true;
            _more.textWrappingMode = TextWrappingModes.Normal;
            _more.lineSpacing = 4f;
            _keys = Kit.Node(_card, "Keys");
            // A 1-pixel divider stretched along the top edge of the keys area.
            Graphic joint = Kit.Img(_keys, "Line", null, new Color(1f, 1f, 1f, 0.08f), true);
            joint.rectTransform.anchorMin = new Vector2(0f, 1f);
            joint.rectTransform.anchorMax = Vector2.one;
            joint.rectTransform.pivot = new Vector2(0.5f, 1f);
            joint.rectTransform.sizeDelta = new Vector2(0f, 1f);
            joint.rectTransform.anchoredPosition = Vector2.zero;
            // Starts hidden; Tick activates the root once it has an item.
            _root.gameObject.SetActive(false);
        }

        private static void Sect(Col col, Transform parent)
        {
            col.Sect = Kit.Text(parent, "Sect", "", Fonts.Mono, 11f, Theme.C(_t.mute));
            col.Sect.characterSpacing = 8f;
            col.Sect.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// Grows the pool up to index i and never removes rows; the parent applies only to newly
        /// created rows, so a column's rows stay under the first parent used.
        /// </summary>
        private static Row RowAt(Col col, int i, Transform parent)
        {
            while (col.Rows.Count <= i)
            {
                RectTransform rt = Kit.Node(parent, "Row");
                TextMeshProUGUI k = Kit.Text(rt, "K", "", Fonts.Medium, 13f, Theme.C(_t.dim));
                k.alignment = TextAlignmentOptions.MidlineLeft;
                k.overflowMode = TextOverflowModes.Ellipsis;
                Kit.Fill(k.rectTransform, 0f);
                TextMeshProUGUI v = Kit.Text(rt, "V", "", Fonts.Mono, 12.5f, UnityEngine.Color.white);
                v.alignment = TextAlignmentOptions.MidlineRight;
                v.richText = true;
                Kit.Fill(v.rectTransform, 0f);
                col.Rows.Add(new Row { Rt = rt, K = k, V = v });
            }
            return col.Rows[i];
        }

        private static Dictionary<string, Cat> _cats;
        private static string _catsLang;
        private static string _setLabel;
        /// <summary>
        /// The map goes from localized label text to a category, because Parse matches the tooltip
        /// as the player sees it; it is rebuilt only when the language changes.
        /// </summary>
        private static void Cats()
        {
            string l = Localization.instance.GetSelectedLanguage();
            if (_cats != null && l == _catsLang) return;
            _catsLang = l;
            _cats = new Dictionary<string, Cat>();
            // Later keys overwrite earlier ones if two labels localize to the same text.
            void Map(Cat c, params string[] keys) { foreach (string k in keys) _cats[Localization.instance.Localize(k)] = c; }
            Map(Cat.Drop, "$item_weight", "$item_value", "$item_quality");
            Map(Cat.Dur, "$item_durability");
            Map(Cat.Dmg, "$inventory_damage", "$inventory_blunt", "$inventory_slash", "$inventory_pierce",
                "$inventory_chop", "$inventory_pickaxe", "$inventory_fire", "$inventory_frost",
                "$inventory_lightning", "$inventory_poison", "$inventory_spirit", "NonPlayer",
                "$item_knockback", "$item_backstab", "$item_damagemultipliertotal", "$item_damagemultiplierhp");
            Map(Cat.Parry, "$item_parrybonus");
            Map(Cat.Block, "$item_blockarmor", "$item_blockforce", "$item_parryadrenaline");
            Map(Cat.Armour, "$item_armor");
            Map(Cat.Mod, "$inventory_dmgmod");
            Map(Cat.Item, "$item_repairlevel", "$item_staminause", "$item_eitruse", "$item_healthuse",
                "$item_staminahold", "$item_healthhitreturn", "$item_eitrhitreturn",
                "$item_eitrregen_modifier", "$item_movement_modifier", "$base_item_modifier",
                "$item_heat_modifier", "$se_jumpstamina", "$se_attackstamina", "$se_blockstamina",
                "$se_dodgestamina", "$se_swimstamina", "$se_sneakstamina", "$se_runstamina", "$item_maxadrenaline");
            Map(Cat.Food, "$item_food_health", "$item_food_stamina", "$item_food_eitr");
            Map(Cat.Lasts, "$item_food_duration", "$item_food_regen");
            // Parse uses these labels to start and end the set block and to drop handedness lines,
            // so they have to be current before any Parse.
            _setLabel = Localization.instance.Localize("$item_seteffect");
            _oneH = Localization.instance.Localize("$item_onehanded");
            _fullAdr = Localization.instance.Localize("$item_fulladrenaline");
            _twoH = Localization.instance.Localize("$item_twohanded");
            // These rows are costs, so the lower value is the better one.
            _lowBetter = new HashSet<string>();
            foreach (string k in new[] { "$item_staminause", "$item_eitruse", "$item_healthuse",
                "$item_staminahold", "$se_jumpstamina", "$se_attackstamina", "$se_blockstamina",
                "$se_dodgestamina", "$se_swimstamina", "$se_sneakstamina", "$se_runstamina" })
                _lowBetter.Add(Localization.instance.Localize(k));
        }

        /// <summary>
        /// Costs such as stamina use, where Diff treats a lower value as the better one.
        /// </summary>
        private static HashSet<string> _lowBetter;
        private static string _oneH, _twoH, _fullAdr;

        /// <summary>
        /// Sorts each line into a categorized row, a More line or a set effect; more and setFx may
        /// be null, as Compare passes, and lines for them are then dropped.
        /// </summary>
        private static void Parse(string text, string desc, List<Line> into, List<string> more,
            List<string> setFx)
        {
            into.Clear();
            more?.Clear();
            setFx?.Clear();
            if (string.IsNullOrEmpty(text)) return;
            // The description is shown separately as lore, so a matching leading copy is cut here
            // to keep it out of More.
            if (!string.IsNullOrEmpty(desc) && text.StartsWith(desc))
                text = text.Substring(desc.Length);
            bool inSet = false;
            foreach (string s in text.Split('\n'))
            {
                // Tags are stripped before matching; blank results are skipped.
                string r = Tags.Replace(s, "").Trim();
                if (r.Length == 0) continue;
                // The set label line itself is dropped and only opens the set block.
                if (r.StartsWith(_setLabel)) { inSet = true; continue; }
                // Lines after the set label are the set's effects, until the adrenaline line.
                if (inSet && !r.StartsWith(_fullAdr))
                { setFx?.Add(r); continue; }
                // Reached by the adrenaline line or any line outside a set; the adrenaline line
                // closes the block and is then handled normally.
                inSet = false;
                // Handedness lines are dropped; TypeName already puts handedness in the header.
                if (r == _oneH || r == _twoH) continue;
                int c = r.IndexOf(':');
                // "Weight: 1.0" gives key "Weight", value "1.0" and category Drop; a label absent
                // from the map sends the line to More.
                if (c > 0 && _cats.TryGetValue(r.Substring(0, c).Trim(), out Cat cat))
                    into.Add(new Line { C = cat, K = r.Substring(0, c).Trim(), V = r.Substring(c + 1).Trim() });
                else more?.Add(s.Replace("<color=orange>", "<color=#F5B942>")
                    .Replace("<color=yellow>", "<color=#B4B4BA>"));
            }
        }

        private static void Fill(ItemDrop.ItemData item, int q, bool crafting)
        {
            ThemeData t = _t;
            // Must come first: Parse, Diff and Columns all read the cached labels.
            Cats();
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData.SharedData sh = item.m_shared;
            // Null for items without generated data; the name, rarity, tint and enchantment card
            // all branch on it.
            Epic.Tip gen = Epic.TipData(item, q);
            // A plain inventory hover reads the game's own text; otherwise the text is
            // rebuilt, without the generated block when the item has one.
            string raw = (_src == null && !string.IsNullOrEmpty(_for.m_text))
                        ? Localization.instance.Localize(_for.m_text)
                        : Localization.instance.Localize((gen != null ? Epic.TextWithout(item, q, crafting) : null)
                            ?? ItemDrop.ItemData.GetTooltip(item, q, crafting, item.m_worldLevel, -1, false));
            string desc = Localization.instance.Localize(sh.m_description);
            // Fills _lines, _moreLines and _setFx, which Compare, Columns, SetRows and the More
            // block then read.
            Parse(raw, desc, _lines, _moreLines, _setFx);
            EpicLines(gen);
            List<GameObject> seen = Ves.Scrolls(item);
            string phrase = seen.Count > 0 ? Ves.Phrase : null;
            // Scrolls are kept only when a phrase exists and at least one More line containing it
            // was removed, so the scroll card takes that line's place; otherwise the list is
            // emptied and the card hides.
            if (phrase == null || _moreLines.RemoveAll(x => Tags.Replace(x, "").Contains(phrase)) == 0)
                seen.Clear();

            _icon.sprite = item.GetIcon();
            // The badge appears only for items with more than one quality level.
            bool quality = sh.m_maxQuality > 1;
            _badge.gameObject.SetActive(quality);
            if (quality)
            {
                _badgeT.text = q.ToString();
                // At least 18 wide, otherwise text width plus 10; with x = 58 − qw its right edge
                // sits at 58, 6 past the 52-wide tile, and 6 above it.
                float qw = Mathf.Max(18f, Kit.W(_badgeT) + 10f);
                Kit.At(_badge, 58f - qw, -6f, qw, 18f);
            }
            bool magic = gen != null && gen.IsMagic && !string.IsNullOrEmpty(gen.DisplayName);
            string rarity = Epic.Color(gen);
            Color col = default(Color);
            // A rarity that does not parse still colours the name tag below but leaves the
            // outline, tile and band untinted.
            bool rarityColor = rarity != null && ColorUtility.TryParseHtmlString(rarity, out col);
            // Rarity tints the card outline, the icon tile and the band at the top.
            _cardLine.color = rarityColor ? new Color(col.r, col.g, col.b, 0.75f) : CardLine;
            _tileLine.color = rarityColor ? new Color(col.r, col.g, col.b, 0.9f) : TileLine;
            _glow.gameObject.SetActive(rarityColor);
            if (rarityColor) _glow.color = col;

            string nm = magic ? gen.DisplayName : Localization.instance.Localize(sh.m_name);
            _name.text = rarity != null ? "<color=" + rarity + ">" + nm + "</color>" : nm;
            string station = Station(item, q);
            // For example "Rare · One-handed sword · Forge 2": the rarity name appears only on
            // magic items, and the station in accent only when a recipe exists.
            string tp = magic && !string.IsNullOrEmpty(gen.RarityName)
                ? (rarity != null ? "<color=" + rarity + ">" + gen.RarityName + "</color>" : gen.RarityName) + " · " + TypeName(item)
                : TypeName(item);
            _type.text = station != null ? tp + " · <color=#" + Hex(_t.accent) + ">" + station + "</color>" : tp;

            // Crafting shows the weight of one unit; otherwise GetWeight(-1) gives the whole
            // stack's weight.
            float w = crafting ? item.GetNonStackedWeight() : item.GetWeight(-1);
            string wt = string.Format("{0:0.0} kg", w);
            // A stack of 20 at 0.5 shows "10.0 kg" and then "20 × 0.5" in a smaller muted line.
            if (!crafting && item.m_stack > 1)
                wt += string.Format("\n<size=11><color=#{0}>{1} × {2:0.0}</color></size>",
                    Hex(_t.mute), item.m_stack, item.GetNonStackedWeight());
            // Items without a value get no value line.
            if (sh.m_value > 0)
                wt += string.Format("\nvalue {0}", sh.m_value) +
                      (item.m_stack > 1 && !crafting ? string.Format(" <color=#{0}>· {1}</color>", Hex(_t.mute), item.GetValue()) : "");
            _wt.text = wt;
            _wt.richText = true;
            // The weight block is at least 70 wide; name and type get the rest, so with 70 they
            // get (488 − 64) − 70 − 8 = 346.
            float ww = Mathf.Max(70f, Kit.W(_wt) + 4f);
            Kit.At(_wt.rectTransform, Inner - ww, 0f, ww, 52f);
            Kit.At(_name.rectTransform, 64f, 0f, ((Inner - 64f) - ww) - 8f, 28f);
            Kit.At(_type.rectTransform, 64f, 29f, ((Inner - 64f) - ww) - 8f, 20f);

            // Each section below advances y by its height plus a gap, so the order of these calls
            // is the order on the card.
            float y = 76f;
            _knot.gameObject.SetActive(Knots.On);
            // When shown, the knot takes one row height at the top of the sections.
            if (Knots.On)
            {
                _knot.anchoredPosition = new Vector2(0f, -(y - 2f));
                y += RowH;
            }
            // Para and Compare return y unchanged when their part is hidden.
            y = Para(_lore, desc, y);
            y = Para(_note, _src?.Note, y);
            y = Compare(item, q, player, y);

            // Must run before the durability-bar toggle because it sets _durRowL and _durRowR.
            Columns(item, q, crafting, player);
            _durBar.gameObject.SetActive(_durRowL >= 0 || _durRowR >= 0);
            float lh = Column(_left, _l, Pad, y);
            // The right column starts at Pad + ColW + ColGap = 16 + 235 + 18 = 269.
            float rh = Column(_right, _r, Pad + ColW + ColGap, y);
            // Both columns start at the same y, so y advances by the taller one plus 10.
            if (lh > 0f || rh > 0f) y += Mathf.Max(lh, rh) + 10f;

            bool magical = _magicLines.Count > 0;
            _magicCard.gameObject.SetActive(magical);
            if (magical)
            {
                Color mc = rarityColor ? col : Theme.C(_t.accent);
                // A faint wash in the rarity colour; the text does the differentiating.
                _magicCard.color = new Color(mc.r, mc.g, mc.b, 0.05f);
                _magic.text = string.Join("\n", _magicLines);
                // Text is measured at 468 wide; the card adds 38 around it, 28 above the text and
                // 10 below.
                float mh = _magic.GetPreferredValues(_magic.text, W - Pad * 2f - 20f, 0f).y;
                Kit.At(_magicT.rectTransform, 10f, 9f, W - Pad * 2f - 20f, 14f);
                Kit.At(_magic.rectTransform, 10f, 28f, W - Pad * 2f - 20f, mh);
                Kit.At(_magicCard.rectTransform, Pad, y, Inner, mh + 38f);
                y += mh + 38f + 10f;
            }

            // The scroll card has a fixed height of 80, and y advances 90 including the gap.
            bool scrolls = seen.Count > 0;
            _scrollCard.gameObject.SetActive(scrolls);
            if (scrolls)
            {
                Color sc = Theme.C(_t.accent);
                _scrollCard.color = new Color(sc.r, sc.g, sc.b, 0.05f);
                for (int i = 0; i < 2; i++)
                {
                    (RectTransform box, Image icon, TextMeshProUGUI name, TextMeshProUGUI have) = _scrollTiles[i];
                    bool on = i < seen.Count;
                    box.gameObject.SetActive(on);
                    if (!on) continue;
                    ItemDrop.ItemData scroll = seen[i].GetComponent<ItemDrop>().m_itemData;
                    int count = Ves.Count(seen[i]);
                    icon.sprite = scroll.GetIcon();
                    name.text = Localization.instance.Localize(scroll.m_shared.m_name);
                    have.text = string.Format("have {0}", count);
                    // A count of zero is shown in a soft ember colour, any other count in muted
                    // text.
                    have.color = count > 0 ? Theme.C(_t.mute) : Theme.SoftEmber(_t);
                }
                Kit.At(_scrollCard.rectTransform, Pad, y, Inner, 80f);
                y += 90f;
            }

            bool more = _moreLines.Count > 0;
            _more.gameObject.SetActive(more);
            _moreT.gameObject.SetActive(more);
            if (more)
            {
                Kit.At(_moreT.rectTransform, Pad, y, Inner, 14f);
                y += 18f;
                _more.text = string.Join("\n", _moreLines);
                // Height measured at Inner width so the wrapped More block sizes to its text.
                float hh = _more.GetPreferredValues(_more.text, Inner, 0f).y;
                Kit.At(_more.rectTransform, Pad, y, Inner, hh);
                y += hh + 10f;
            }

            // Hints need the option on, no crafting, and either a grid slot or a worn source, the
            // only cases where the hinted clicks apply.
            bool keys = TooltipKeys.On != null && TooltipKeys.On.Value && !crafting
                && (_grid != null || (_src != null && _src.Worn));
            _keys.gameObject.SetActive(keys);
            if (keys)
            {
                float kh = Keys(item);
                // The keys area is the hint height plus 8.
                Kit.At(_keys, Pad, y, Inner, kh + Pad / 2f);
                y += kh + Pad / 2f;
            }
            else y -= Pad / 2f;
            float total = y + Pad * 0.75f;
            _card.sizeDelta = new Vector2(W, total);
            // The shadow reaches 16 past each side, 2 above and 30 below the card.
            Kit.At(_shadow, -16f, -2f, W + 32f, total + 32f);
        }

        /// <summary>
        /// Builds the enchantment lines in order: effects, a socket header with indented entries,
        /// each set with its bonuses, then extra lines; entries with empty text are skipped, and
        /// the list is cleared even when e is null.
        /// </summary>
        private static void EpicLines(Epic.Tip e)
        {
            _magicLines.Clear();
            if (e == null) return;
            List<string> body = new List<string>();
            foreach (Epic.Fx f in e.Effects) { if (!string.IsNullOrEmpty(f.Text)) body.Add(f.Text); }
            if (e.Sockets != null && e.Sockets.Count > 0)
            {
                body.Add(string.Format("<color=#{0}>Sockets {1} / {2}</color>",
                    Hex(_t.mute), e.Sockets.Used, e.Sockets.Count));
                foreach (Epic.Fx f in e.Sockets.Entries)
                    if (!string.IsNullOrEmpty(f.Text)) body.Add("  " + f.Text);
            }
            foreach (Epic.Set set in e.Sets)
            {
                body.Add(string.Format("<b>{0}</b> <color=#{1}>({2} / {3})</color>", set.Name, Hex(_t.mute), set.Equipped, set.Full));
                foreach (Epic.Bonus b in set.Bonuses)
                {
                    // Inactive bonuses have their tags stripped so their own colours cannot
                    // override the muted tint.
                    body.Add(b.Active
                        ? string.Format("  ({0}) {1}", b.Count, b.Text)
                        : string.Format("  <color=#{0}>({1}) {2}</color>", Hex(_t.mute), b.Count, Tags.Replace(b.Text, "")));
                }
            }
            foreach (Epic.Line l in e.Extra) { if (!string.IsNullOrEmpty(l.Text)) body.Add(l.Text); }
            _magicLines.AddRange(body);
        }

        /// <summary>
        /// Hides the text when s is empty and returns y unchanged; otherwise measures at Inner
        /// width and returns the next y after a 10 gap.
        /// </summary>
        private static float Para(TextMeshProUGUI x, string s, float y)
        {
            bool on = !string.IsNullOrEmpty(s);
            x.gameObject.SetActive(on);
            if (!on) return y;
            x.text = s;
            float h = x.GetPreferredValues(s, Inner, 0f).y;
            Kit.At(x.rectTransform, Pad, y, Inner, h);
            return y + h + 10f;
        }

        /// <summary>What this one would replace: weapons, tools and torches against the
        /// right hand (or a left-hand weapon when the right is empty), shields against a
        /// shield, and armour and accessories against their own slot. Null when there is
        /// nothing to measure against.</summary>
        private static ItemDrop.ItemData InSlot(Player p, ItemDrop.ItemData it)
        {
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                {
                    ItemDrop.ItemData left = Left(p), right = Right(p);
                    // The right hand wins; a left-hand item counts only when it is neither a
                    // shield nor a torch.
                    if (right != null) return right;
                    if (left == null
                        || left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                        || left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                        return null;
                    return left;
                }
                case ItemDrop.ItemData.ItemType.Shield:
                {
                    ItemDrop.ItemData left = Left(p);
                    return left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? left : null;
                }
                case ItemDrop.ItemData.ItemType.Helmet: return Helmet(p);
                case ItemDrop.ItemData.ItemType.Chest: return Chest(p);
                case ItemDrop.ItemData.ItemType.Legs: return Legs(p);
                case ItemDrop.ItemData.ItemType.Shoulder: return Cape(p);
                case ItemDrop.ItemData.ItemType.Utility: return Utility(p);
                case ItemDrop.ItemData.ItemType.Trinket: return Trinket(p);
                default: return null;
            }
        }

        /// <summary>The rows that differ from the item in the same slot, each with its
        /// signed difference.</summary>
        private static float Compare(ItemDrop.ItemData item, int q, Player p, float y)
        {
            _cmpRows.Clear();
            // No comparison without a player or for a worn source, whose item is the one already
            // held.
            ItemDrop.ItemData held = p != null && (_src == null || !_src.Worn) ? InSlot(p, item) : null;
            // Hovering the held item itself gives no comparison.
            if (held != null && held != item)
            {
                // The held item's tooltip is parsed at its own quality into _held; null lists drop
                // its More lines and set effects.
                Parse(Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(held, held.m_quality, false, held.m_worldLevel, -1, false)),
                    Localization.instance.Localize(held.m_shared.m_description), _held, null, null);
                // Rows are matched by localized label text, so equal labels on both items are
                // compared value to value.
                foreach (Line l in _lines)
                    Diff(l.C, l.K, l.V, Find(_held, l.K), item, q, held, false);
                foreach (Line l in _held)
                {
                    // Rows only the held item has are diffed with no own value, which counts as
                    // zero and shows as a loss.
                    if (Find(_lines, l.K) == null)
                        Diff(l.C, l.K, null, l.V, item, q, held, true);
                }
            }
            bool on = _cmpRows.Count > 0;
            _cmp.gameObject.SetActive(on);
            if (!on) return y;
            // held cannot be null here, because rows exist only when a held item was compared.
            _cmpTitle.text = "Compared with your " + Localization.instance.Localize(held.m_shared.m_name);
            Kit.At(_cmpTitle.rectTransform, 10f, 6f, Inner - 20f, 17f);
            // Loops over the larger of the needed and pooled counts so leftover rows are hidden.
            for (int i = 0; i < Mathf.Max(_cmpRows.Count, _cmpCol.Rows.Count); i++)
            {
                Row row = RowAt(_cmpCol, i, _cmp);
                bool shown = i < _cmpRows.Count;
                row.Rt.gameObject.SetActive(shown);
                if (!shown) continue;
                row.K.text = _cmpRows[i].Item1;
                row.V.text = _cmpRows[i].Item2;
                Kit.At(row.Rt, 10f, 25f + i * RowH, Inner - 20f, RowH);
            }
            // 25 above the rows, 19 per row and 6 below; three rows give 88.
            float h = 25f + _cmpRows.Count * RowH + 6f;
            Kit.At(_cmp, Pad, y, Inner, h);
            return y + h + 10f;
        }

        /// <summary>
        /// The first row whose label equals k supplies the value; null when no row matches.
        /// </summary>
        private static string Find(List<Line> l, string k)
        {
            foreach (Line x in l)
                if (x.K == k) return x.V;
            return null;
        }

        private static void Diff(Cat c, string k, string mine, string theirs, ItemDrop.ItemData item, int q,
            ItemDrop.ItemData held, bool onlyHeld)
        {
            // Weight, value, quality, resistances, food, lasting rows, unmatched lines and the
            // repair level are never compared.
            if (c == Cat.Mod || c == Cat.Drop || c == Cat.More || c == Cat.Food || c == Cat.Lasts
                || k == Localization.instance.Localize("$item_repairlevel"))
                return;
            float a, b;
            // Durability compares maximum durability, so current wear does not count.
            if (c == Cat.Dur)
            {
                a = item.GetMaxDurability(q);
                b = held.GetMaxDurability(held.m_quality);
            }
            else
            {
                // Only the first number counts, so "12 (9-15)" compares as 12.
                a = mine != null ? First(mine) : 0f;
                b = theirs != null ? First(theirs) : 0f;
            }
            float d = a - b;
            // Differences under 0.05 count as equal and produce no row.
            if (Mathf.Abs(d) < 0.05f) return;
            // The percent sign is taken from whichever value exists; durability never shows one.
            bool pct = (mine ?? theirs).Contains("%") && c != Cat.Dur;
            // Accent means better and health means worse; for costs lower is better, so stamina
            // use 8 against 10 gives d = −2 in accent.
            string hex = Hex((_lowBetter.Contains(k) ? d < 0f : d > 0f) ? _t.accent : _t.health);
            // Near-whole differences drop decimals: 2.02 shows "2" and 1.5 shows "1.5".
            string n = Mathf.Abs(d - Mathf.Round(d)) < 0.05f
                ? Mathf.Abs(d).ToString("0") : Mathf.Abs(d).ToString("0.#");
            // The arrow and sign follow d, and the minus is the U+2212 sign.
            _cmpRows.Add((k, "<color=#" + hex + "><size=9>" + (d > 0f ? "▲" : "▼") + "</size> "
                + (d > 0f ? "+" : "−") + n + (pct ? "%" : "") + "</color>"));
        }

        private static float First(string v)
        {
            // The U+2212 minus and a comma decimal are normalized and parsed with the invariant
            // culture; no match or a failed parse yields 0.
            Match m = Num.Match(v);
            if (!m.Success || !float.TryParse(m.Value.Replace('−', '-').Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                return 0f;
            return f;
        }

        /// <summary>Splits the parsed rows into the left and the right column and picks
        /// their titles; durability goes to the column titled Item.</summary>
        private static void Columns(ItemDrop.ItemData item, int q, bool crafting, Player p)
        {
            _l.Clear();
            _r.Clear();
            _durRowL = _durRowR = -1;
            bool dmg = false, block = false, armour = false, food = false;
            foreach (Line x in _lines)
            {
                dmg |= x.C == Cat.Dmg;
                block |= x.C == Cat.Block || x.C == Cat.Parry;
                armour |= x.C == Cat.Armour;
                food |= x.C == Cat.Food;
            }
            bool set = !string.IsNullOrEmpty(item.m_shared.m_setName) && item.m_shared.m_setSize > 1;
            // The left title follows a fixed priority: Damage, then Block, then Armour (Item for
            // set pieces), then Food, else Item.
            _lTitle = dmg ? "Damage" : block ? "Block" : armour ? (set ? "Item" : "Armour") : food ? "Food" : "Item";
            // Food gets Lasts; set pieces without damage or block get null so SetRows can title
            // the column; everything else gets Item.
            _rTitle = food ? "Lasts" : set && !dmg && !block ? null : "Item";
            foreach (Line x in _lines)
            {
                // Weight, value and quality are already in the header, and unmatched lines are in
                // More.
                if (x.C == Cat.Drop || x.C == Cat.More) continue;
                string v = Val(x);
                if (x.C == Cat.Dur)
                {
                    // "current / max" normally, maximum only while crafting.
                    string d = crafting ? string.Format("{0:0}", item.GetMaxDurability(q))
                        : string.Format("{0:0} / {1:0}", item.m_durability, item.GetMaxDurability(q));
                    _durK = crafting ? 1f : item.GetDurabilityPercentage();
                    // Durability joins whichever column is titled Item, left first, and its index
                    // is recorded so Column draws the bar under it.
                    if (_lTitle == "Item")
                    {
                        _l.Add((x.K, d));
                        _durRowL = _l.Count - 1;
                    }
                    else
                    {
                        _r.Add((x.K, d));
                        _durRowR = _r.Count - 1;
                    }
                    continue;
                }
                // Damage, parry and food always go left; block, armour and resistance rows go left
                // only without damage; item rows go left only under an Item title; all other rows
                // go right.
                bool left = x.C == Cat.Dmg || x.C == Cat.Parry || x.C == Cat.Food
                    || ((x.C == Cat.Block || x.C == Cat.Armour || x.C == Cat.Mod) && !dmg)
                    || (x.C == Cat.Item && _lTitle == "Item");
                if (x.C == Cat.Mod)
                {
                    // "Resistant VS Fire" becomes key "Fire" with value "Resistant"; a value
                    // without " VS " is dropped.
                    int vs = v.IndexOf(" VS ", StringComparison.Ordinal);
                    if (vs > 0) (left ? _l : _r).Add((v.Substring(vs + 4), v.Substring(0, vs)));
                }
                else (left ? _l : _r).Add((x.K, v));
            }
            // Set rows come after all stat rows in the right column.
            if (set) SetRows(item, p);
        }

        /// <summary>The value with a bracketed remark set smaller and a trailing "x"
        /// multiplier turned into a leading "×".</summary>
        private static string Val(Line x)
        {
            // "50 (+10)" becomes "50" followed by a smaller muted "(+10)"; "2x" becomes "×2".
            string s = x.V;
            int b = s.IndexOf(" (", StringComparison.Ordinal);
            string v = b > 0 ? s.Substring(0, b) : s;
            string rest = b > 0 ? s.Substring(b + 1).Trim() : "";
            // A digit must come before the x, so words ending in x stay as they are.
            if (v.EndsWith("x") && v.Length > 1 && char.IsDigit(v[v.Length - 2]))
                v = "×" + v.Substring(0, v.Length - 1);
            if (rest.Length > 0)
                v += " <size=10.5><color=#" + Hex(_t.mute) + ">" + rest + "</color></size>";
            return v;
        }

        /// <summary>
        /// Readers for Humanoid's equipment slots; InSlot and Worn call them with the local Player.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Right =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Left =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Cape =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Trinket =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");
        /// <summary>
        /// Working lists reused on every fill; each is cleared by the method that produces it.
        /// </summary>
        private static readonly List<Line> _lines = new List<Line>();
        private static readonly List<Line> _held = new List<Line>();
        private static readonly List<string> _moreLines = new List<string>();
        private static readonly List<string> _setFx = new List<string>();
        private static readonly List<string> _magicLines = new List<string>();
        private static readonly List<(string, string)> _l = new List<(string, string)>();
        private static readonly List<(string, string)> _r = new List<(string, string)>();
        private static readonly List<(string, string)> _cmpRows = new List<(string, string)>();
        private static readonly Col _left = new Col(), _right = new Col(), _cmpCol = new Col();
        private static readonly List<(RectTransform, TextMeshProUGUI)> _caps = new List<(RectTransform, TextMeshProUGUI)>();
        private static readonly List<TextMeshProUGUI> _capLabels = new List<TextMeshProUGUI>();
        private static readonly Color CardLine = new Color(1f, 1f, 1f, 0.14f);
        private static readonly Color TileLine = new Color(1f, 1f, 1f, 0.10f);
        private static readonly Vector3[] _c = new Vector3[4];
        private static readonly (RectTransform, Image, TextMeshProUGUI, TextMeshProUGUI)[] _scrollTiles =
            new (RectTransform, Image, TextMeshProUGUI, TextMeshProUGUI)[2];
        /// <summary>
        /// Set pieces cached by set name; only Destroy clears it.
        /// </summary>
        private static readonly Dictionary<string, List<ItemDrop.ItemData>> _sets =
            new Dictionary<string, List<ItemDrop.ItemData>>();
        /// <summary>
        /// Index of the durability row in _l or _r, or -1 when that column has none.
        /// </summary>
        private static int _durRowL = -1, _durRowR = -1;

        /// <summary>The set's pieces, gathered once from the object database, each marked
        /// when worn, then the set's effects; the count heads the right column or titles
        /// it when that column is otherwise empty.</summary>
        private static void SetRows(ItemDrop.ItemData item, Player p)
        {
            string name = item.m_shared.m_setName;
            // The first request for a set scans the object database, keeping one piece per shared
            // name.
            if (!_sets.TryGetValue(name, out List<ItemDrop.ItemData> pieces))
            {
                pieces = new List<ItemDrop.ItemData>();
                if (ObjectDB.instance != null) foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData.m_shared.m_setName == name
                        && !pieces.Exists(x => x.m_shared.m_name == drop.m_itemData.m_shared.m_name))
                        pieces.Add(drop.m_itemData);
                }
                // Head, chest, legs, cape.
                pieces.Sort((a, b) => Order(a).CompareTo(Order(b)));
                _sets[name] = pieces;
            }
            // set remembers where the set rows begin in _r so the header can be inserted ahead of
            // them.
            int worn = 0, set = _r.Count;
            foreach (ItemDrop.ItemData d in pieces)
            {
                // Matched by shared name, so any copy of the piece counts as worn.
                bool on = p != null && Worn(p, d.m_shared.m_name);
                if (on) worn++;
                _r.Add((Localization.instance.Localize(d.m_shared.m_name),
                    on ? "<color=#" + Hex(_t.accent) + ">worn</color>" : "—"));
            }
            // An effect splits on its colon, or else before a trailing signed number.
            foreach (string s in _setFx)
            {
                int c = s.IndexOf(':');
                Match m = c > 0 ? null : Trail.Match(s);
                if (c > 0)
                {
                    string v = s.Substring(c + 1).Trim();
                    // Only values starting with "+" are coloured accent; any other value is left
                    // as is.
                    _r.Add((s.Substring(0, c).Trim(), v.StartsWith("+") ? "<color=#" + Hex(_t.accent) + ">" + v + "</color>" : v));
                }
                else if (m.Success) _r.Add((m.Groups[1].Value, m.Groups[2].Value.StartsWith("+")
                    ? "<color=#" + Hex(_t.accent) + ">" + m.Groups[2].Value + "</color>" : m.Groups[2].Value));
                else _r.Add((s, ""));
            }
            // Set "rags" of size 3 with 2 worn gives "Set: Rags (2 / 3)".
            string tag = string.Format("Set: {0} ({1} / {2})", Title(name), worn, item.m_shared.m_setSize);
            // The tag becomes the column title when Columns left it null, otherwise a bold row at
            // the start of the set rows.
            if (_rTitle == null) _rTitle = tag;
            else _r.Insert(set, ("<b>" + tag + "</b>", ""));
        }

        /// <summary>
        /// Sort keys: helmet 0, chest 1, legs 2, cape 3, anything else 4.
        /// </summary>
        private static int Order(ItemDrop.ItemData d)
        {
            switch (d.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Chest: return 1;
                case ItemDrop.ItemData.ItemType.Legs: return 2;
                case ItemDrop.ItemData.ItemType.Shoulder: return 3;
                default: return 4;
            }
        }

        /// <summary>
        /// Checks eight equipment slots, both hands included.
        /// </summary>
        private static bool Worn(Player p, string name)
        {
            AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] slots =
            {
                Helmet, Chest, Legs, Cape, Utility, Trinket, Right, Left
            };
            foreach (AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> f in slots)
            {
                ItemDrop.ItemData d = f.Invoke(p);
                if (d != null && d.m_shared.m_name == name) return true;
            }
            return false;
        }

        /// <summary>
        /// Capitalizes the first character and turns underscores into spaces; null or empty gives
        /// "".
        /// </summary>
        private static string Title(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1).Replace('_', ' ');
        }

        /// <summary>Lays one column out and returns how tall it came.</summary>
        private static float Column(Col col, List<(string, string)> rows, float x, float y)
        {
            // Which column this is decides its title and durability index.
            bool left = col == _left;
            string title = left ? _lTitle : _rTitle;
            int dur = left ? _durRowL : _durRowR;
            // An empty column hides its title and returns 0, though the loop still hides pooled
            // rows.
            bool on = rows.Count > 0;
            col.Sect.gameObject.SetActive(on);
            float top = y;
            if (on)
            {
                col.Sect.text = (title ?? "").ToUpperInvariant();
                Kit.At(col.Sect.rectTransform, x, y + 3f, ColW, 17f);
                // Rows start 22 below the title's y.
                y += 22f;
            }
            for (int i = 0; i < Mathf.Max(rows.Count, col.Rows.Count); i++)
            {
                Row row = RowAt(col, i, _card);
                bool shown = i < rows.Count;
                row.Rt.gameObject.SetActive(shown);
                if (!shown) continue;
                row.K.text = rows[i].Item1;
                row.V.text = rows[i].Item2;
                row.K.richText = true;
                // Each row is 18 high and advances 19.
                Kit.At(row.Rt, x, y, ColW, 18f);
                y += RowH;
                // The bar sits under the durability row, 5 high, and takes 9 more; 40 of 200 gives
                // 0.2, below 0.25, and so the ember colour.
                if (i == dur)
                {
                    Kit.At(_durBar.rectTransform, x, y + 1f, ColW, 5f);
                    _durFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(_durK), 1f);
                    _durFill.color = Theme.C(_durK < 0.25f ? _t.ember : _t.accent);
                    y += 9f;
                }
            }
            if (!on) return 0f;
            // Height includes the title and the bar.
            return y - top;
        }

        /// <summary>A key: a rounded plate with the glyph inside it. The pool only grows;
        /// unused plates are switched off.</summary>
        private static (RectTransform, TextMeshProUGUI) Cap(int i)
        {
            // Plates are parented to the keys area, so they move with it.
            while (_caps.Count <= i)
            {
                Image box = Kit.Box(_keys, "Key", new Color(0.173f, 0.173f, 0.196f, 0.9f), new Color(1f, 1f, 1f, 0.18f), 5f).Item1;
                TextMeshProUGUI legend = Kit.Text(box.rectTransform, "K", "", Fonts.Mono, 10.5f, UnityEngine.Color.white);
                legend.alignment = TextAlignmentOptions.Center;
                Kit.Fill(legend.rectTransform, 0f);
                _caps.Add((box.rectTransform, legend));
            }
            return _caps[i];
        }

        /// <summary>
        /// Same grow-only pool for the hint labels.
        /// </summary>
        private static TextMeshProUGUI Label(int i)
        {
            while (_capLabels.Count <= i)
            {
                TextMeshProUGUI t = Kit.Text(_keys, "What", "", Fonts.Medium, 12f, Theme.C(_t.dim));
                t.alignment = TextAlignmentOptions.MidlineLeft;
                _capLabels.Add(t);
            }
            return _capLabels[i];
        }

        private static void Hint(string label, string[] keys, ref KeyFlow a)
        {
            // Estimated width is 7 per label character plus 7 per key character and 14 per key;
            // "Split" with Shift and LMB needs 35 + 49 + 35 = 119.
            float need = label.Length * 7f;
            foreach (string k in keys) need += k.Length * 7f + 14f;
            // Wraps 22 down only when not already at the start of a line.
            if (a.x > 0f && a.x + need > Inner) { a.x = 0f; a.y += 22f; }
            foreach (string k in keys)
            {
                var (cap, txt) = Cap(a.cap++);
                txt.text = k;
                // Real widths come from measurement: a plate is text width plus 10 with 4 after
                // it, and a label is followed by 14.
                float w = Kit.W(txt) + 10f;
                Kit.At(cap, a.x, a.y, w, 17f);
                cap.gameObject.SetActive(true);
                a.x += w + 4f;
            }
            TextMeshProUGUI what = Label(a.lab++);
            what.text = label;
            float c = Kit.W(what);
            Kit.At(what.rectTransform, a.x, a.y - 1f, c + 2f, 19f);
            what.gameObject.SetActive(true);
            a.x += c + 14f;
        }

        /// <returns>Its height so the stack behind it lands below.</returns>
        private static float Keys(ItemDrop.ItemData item)
        {
            // The first row starts 9 below the divider.
            KeyFlow a = new KeyFlow { x = 0f, y = 9f };
            // held means the slot belongs to the player's own inventory grid, where equip, use and
            // delete apply.
            bool held = _grid != null && InventoryGui.instance != null && _grid == InventoryGui.instance.m_playerGrid;
            bool worn = _src != null && _src.Worn;
            if (worn)
            {
                Hint("Pick up", new[] { "LMB" }, ref a);
                Hint("Unequip", new[] { "RMB" }, ref a);
            }
            else
            {
                Hint("Move", new[] { "LMB" }, ref a);
                if (held && item.IsEquipable()) Hint(item.m_equipped ? "Unequip" : "Equip", new[] { "RMB" }, ref a);
                else if (held && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                    Hint("Use", new[] { "RMB" }, ref a);
                // Split is offered only for stacks larger than one.
                if (item.m_stack > 1) Hint("Split", new[] { "Shift", "LMB" }, ref a);
                Hint(held && Azu.Favouriting ? "Favourite" : "Lock", new[] { "Alt", "LMB" }, ref a);
                if (held) Hint("Delete", new[] { "Del" }, ref a);
            }
            if (TooltipPin.ShowsCompareHint) Hint(TooltipPin.CompareLabel, TooltipPin.CompareKeys(), ref a);
            // Plates and labels beyond this fill's count are switched off.
            for (int i = a.cap; i < _caps.Count; i++) _caps[i].Item1.gameObject.SetActive(false);
            for (int i = a.lab; i < _capLabels.Count; i++) _capLabels[i].gameObject.SetActive(false);
            // The last row's y plus the 17 key height.
            return a.y + 17f;
        }

        private static string Hex(string c)
        {
            // The theme colour as six hex digits without "#", for use inside "<color=#…>" tags.
            return ColorUtility.ToHtmlStringRGB(Theme.C(c));
        }

        private static string Station(ItemDrop.ItemData item, int q)
        {
            // No recipe gives null, so the type line shows no station.
            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            if (recipe == null) return null;
            CraftingStation station = recipe.GetRequiredStation(q);
            // A recipe with no station is made by hand; otherwise the station name and the level
            // needed for quality q, as in "Forge 2".
            if (station == null) return "By hand";
            return string.Format("{0} {1}", Localization.instance.Localize(station.m_name), recipe.GetRequiredStationLevel(q));
        }

        internal static string TypeName(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.SharedData sh = it.m_shared;
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: return "One-handed " + Weapon(sh.m_skillType);
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "Two-handed " + Weapon(sh.m_skillType);
                case ItemDrop.ItemData.ItemType.Bow: return sh.m_skillType != Skills.SkillType.Crossbows ? "Bow" : "Crossbow";
                case ItemDrop.ItemData.ItemType.Shield: return "Shield";
                case ItemDrop.ItemData.ItemType.Helmet: return "Helmet";
                case ItemDrop.ItemData.ItemType.Chest: return "Chest armour";
                case ItemDrop.ItemData.ItemType.Legs: return "Leg armour";
                case ItemDrop.ItemData.ItemType.Shoulder: return "Cape";
                case ItemDrop.ItemData.ItemType.Utility: return "Utility";
                case ItemDrop.ItemData.ItemType.Trinket: return "Trinket";
                case ItemDrop.ItemData.ItemType.Tool: return "Tool";
                case ItemDrop.ItemData.ItemType.Torch: return "Torch";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "Ammo";
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Any food stat above zero makes it Food; otherwise a consume effect makes it
                    // Mead.
                    if (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f) return "Food";
                    return sh.m_consumeStatusEffect != null ? "Mead" : "Consumable";
                case ItemDrop.ItemData.ItemType.Material: return "Material";
                case ItemDrop.ItemData.ItemType.Trophy: return "Trophy";
                case ItemDrop.ItemData.ItemType.Fish: return "Fish";
                case ItemDrop.ItemData.ItemType.Customization: return "Customization";
                default: return "Item";
            }
        }

        private static string Weapon(Skills.SkillType k)
        {
            // A lower-case noun placed after "One-handed" or "Two-handed"; polearms read as atgeir
            // and unlisted skills as weapon.
            switch (k)
            {
                case Skills.SkillType.Swords: return "sword";
                case Skills.SkillType.Knives: return "knife";
                case Skills.SkillType.Clubs: return "club";
                case Skills.SkillType.Polearms: return "atgeir";
                case Skills.SkillType.Spears: return "spear";
                case Skills.SkillType.Axes: return "axe";
                case Skills.SkillType.Pickaxes: return "pickaxe";
                case Skills.SkillType.Unarmed: return "fist weapon";
                case Skills.SkillType.Bows: return "bow";
                case Skills.SkillType.Crossbows: return "crossbow";
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return "staff";
                default: return "weapon";
            }
        }

        /// <summary>Gives the stock tooltip back and drops the card and every cache.</summary>
        internal static void Destroy()
        {
            if (_hidden != null)
            {
                // Restores the alpha of the stock tooltip's own CanvasGroup.
                CanvasGroup cg = _hidden.GetComponent<CanvasGroup>();
                if (cg != null) cg.alpha = 1f;
            }
            // Destroying the root removes every child, so the pools are cleared below and Build
            // rebuilds them.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _shadow = null;
            _knot = null;
            _keys = null;
            _cmp = null;
            _head = null;
            _card = null;
            _root = null;
            _cg = null;
            _hidden = null;
            _for = null;
            _item = null;
            _src = null;
            _el = null;
            _grid = null;
            _left.Rows.Clear();
            _right.Rows.Clear();
            _cmpCol.Rows.Clear();
            _caps.Clear();
            _capLabels.Clear();
            _sets.Clear();
            // Nulling the map forces Cats to rebuild all labels on the next fill.
            _cats = null;
        }
    }
}
