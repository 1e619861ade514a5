/*
 * Replaces the look of the game's merchant shop with a themed window while all trading still runs
 * through the game's own store object. Tick is the entry point: it decides whether the shop is
 * open. If so, it hides the game's panel and nameplates, builds our window once, and repaints it
 * when a signature of stock, coins, selection, quantity and sellable valuables changes, checked at
 * most every quarter second. Paint rebuilds the buy grid, the detail block and the sell row from
 * scratch. Every click handler clears the signature and timer, so the next Tick repaints at once.
 * Destroy undoes what Tick changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// The merchant shop, drawn by us to the same rules as every other Elrivia surface.
    /// It reuses all of vanilla's own buying, selling and stock logic. Ours only
    /// decides how it is drawn.
    /// </summary>
    internal static class StoreWindow
    {
        /// <summary>
        /// Harmony field and method handles reach the store's private trader, its selected ware,
        /// its selection method and its list-refilling method. Both Paint and Buy read the store's
        /// own selection through these, so no selection state of our own is kept.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderOf =
            AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
        private static readonly AccessTools.FieldRef<StoreGui, Trader.TradeItem> Selected =
            AccessTools.FieldRefAccess<StoreGui, Trader.TradeItem>("m_selectedItem");
        private static readonly System.Reflection.MethodInfo Select =
            AccessTools.Method(typeof(StoreGui), "SelectItem");
        private static readonly System.Reflection.MethodInfo Fill =
            AccessTools.Method(typeof(StoreGui), "FillList");
        /// <summary>
        /// Quantity chosen in the detail block. It is reset to 1 after a new selection, a purchase
        /// or a rebuild, and Detail clamps it on every paint.
        /// </summary>
        private static int _qty = 1;

        /// <summary>
        /// X0 and Y0 place the panel, and W and H size it. Tile and Gap give the cell pitch of the
        /// buy grid: 132 + 13 = 145 units per column and per row.
        /// </summary>
        private const float X0 = 150f, Y0 = 150f, W = 760f, H = 760f;
        private const float Tile = 132f, Gap = 13f, Foot = 210f;

        /// <summary>
        /// The panel itself, kept so Tick can slide it sideways without rebuilding.
        /// </summary>
        internal static RectTransform Win;
        private static RectTransform _root, _grid, _detail, _sell;
        private static TMPro.TextMeshProUGUI _title, _coins;
        /// <summary>
        /// Last painted signature and the next unscaled time a signature check is allowed. Setting
        /// _sig to null and _next to 0 forces a repaint on the next Tick.
        /// </summary>
        private static string _sig;
        private static float _next;

        /// <summary>
        /// Called repeatedly from outside; every shop-related visual change is driven from here.
        /// </summary>
        internal static void Tick()
        {
            var g = StoreGui.instance;

            // Ours only takes over when the shop is open with a merchant behind it;
            // in every other case it is removed straight away.
            bool open = g != null && StoreGui.IsVisible()
                     && Root.Canvas != null && Player.m_localPlayer != null
                     && TraderOf(g) != null;
            if (!open)
            {
                // Closing happens only once, but the nameplate restore runs on every closed tick;
                // Plates itself ignores calls that would change nothing.
                if (_root != null) Close();
                Plates(true);
                return;
            }

            // Hiding runs every open tick, so a vanilla panel that comes back visible is hidden
            // again. Hide returns early when the alpha is already right.
            Hide(g, true);
            Plates(false);
            if (_root == null) Build();

            // While the themed trader panel is up, the shop moves to the left edge.
            float x = EpicSkin.TraderPanel() != null ? 16f : X0;
            // Approximately avoids rewriting the position each frame over float noise once it has
            // reached 16 or 150.
            if (Win != null && !Mathf.Approximately(Win.anchoredPosition.x, x))
                Win.anchoredPosition = new Vector2(x, Win.anchoredPosition.y);

            // The throttle limits signature building to four times a second. A forced repaint sets
            // _next to 0, so it passes this check immediately.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;

            var items = TraderOf(g).GetAvailableItems();
            int coins = Coins(g);
            var sel = Selected(g);
            var vals = Valuables(g);
            // The signature holds the stock count, the coin total, the selected ware's index (-1
            // if none), the quantity and each valuable's name joined with its stack size. For
            // example, 12 wares, 340 coins, the third ware selected, quantity 2 and no valuables
            // give "12|340|2|2|". Any change in these triggers a full repaint.
            string sig = $"{items.Count}|{coins}|{items.IndexOf(sel)}|{_qty}|" +
                         string.Join(",", vals.Select(v => v.m_shared.m_name + v.m_stack));
            if (sig == _sig) return;
            _sig = sig;
            Paint(g, items, sel, coins, vals);
        }

        // While its own window is open, Valheim's nameplates are pulled back.
        private static void Plates(bool show)
        {
            // The flag makes each direction act once. show=false with _platesOff=false passes,
            // hides the root and sets the flag. A second show=false then sees true != false and
            // returns. show=true acts only while the flag is set.
            if (_platesOff != show || EnemyHud.instance == null ||
                EnemyHud.instance.m_hudRoot == null) return;
            EnemyHud.instance.m_hudRoot.SetActive(show);
            _platesOff = !show;
            Log.Info($"store: nameplates {(show ? "back" : "hidden")} " +
                $"({EnemyHud.instance.m_hudRoot.name}, " +
                $"{EnemyHud.instance.m_hudRoot.transform.childCount} children)");
        }
        private static bool _platesOff;

        // Without a localized name, the object's name is split into words instead.
        private static string NameOf(Trader tr)
        {
            // A name still starting with "$" or "[" is treated as an unresolved localization
            // token, as is a blank result.
            string n = Localization.instance.Localize(tr.m_name ?? "");
            if (!string.IsNullOrWhiteSpace(n) && !n.StartsWith("$") && !n.StartsWith("["))
                return n;
            // The fallback strips "(Clone)" and inserts a space at each lowercase-to-uppercase
            // boundary, so "StoneMerchant(Clone)" becomes "Stone Merchant".
            return System.Text.RegularExpressions.Regex.Replace(
                tr.gameObject.name.Replace("(Clone)", "").Trim(), "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// Coins are counted by the coin prefab's shared name in the local player's inventory. Tick
        /// only calls this after confirming the player exists.
        /// </summary>
        private static int Coins(StoreGui g) =>
            Player.m_localPlayer.GetInventory().CountItems(g.m_coinPrefab.m_itemData.m_shared.m_name);

        /// <summary>
        /// Sellable items are the inventory's valuables. Coins are removed, as is anything
        /// Epic.Keep returns true for. A new list is built on each call, so "sell all" works from
        /// the inventory as it is at click time.
        /// </summary>
        private static List<ItemDrop.ItemData> Valuables(StoreGui g)
        {
            var vals = new List<ItemDrop.ItemData>();
            Player.m_localPlayer.GetInventory().GetValuableItems(vals);
            vals.RemoveAll(v => v.m_shared.m_name == g.m_coinPrefab.m_itemData.m_shared.m_name
                                || Epic.Keep(v));
            return vals;
        }

        // Alpha rather than SetActive, so vanilla still treats its store as open.
        private static void Hide(StoreGui g, bool hide)
        {
            if (g == null || g.m_rootPanel == null) return;
            // A CanvasGroup is added on first use, and later calls reuse it.
            var cg = g.m_rootPanel.GetComponent<CanvasGroup>() ??
                     g.m_rootPanel.AddComponent<CanvasGroup>();
            float a = hide ? 0f : 1f;
            // Returning when the alpha already matches keeps the every-tick call cheap. Raycasts
            // and interaction are turned off with the alpha, so the invisible vanilla panel cannot
            // catch clicks meant for ours.
            if (cg.alpha == a) return;
            cg.alpha = a; cg.blocksRaycasts = !hide; cg.interactable = !hide;
        }

        /// <summary>
        /// Builds the window once per opening. The panel is laid out top to bottom: header to 70,
        /// the scrolling grid from 82 to 542, a line at 550, the detail block from 564 to 674, a
        /// divider at 684, and the sell row from 694 to 746.
        /// </summary>
        private static void Build()
        {
            var t = Plugin.Instance.ThemeData;
            _root = Kit.Fill(Kit.Node(Root.Canvas.transform, "elrivia-store"));
            Notices.OnTop(_root);
            // The root needs its own raycaster so the buttons added below receive clicks.
            _root.gameObject.AddComponent<GraphicRaycaster>();
            var (body, seal) = Card.Box(_root, "Window", t);
            body.raycastTarget = true;
            Knots.Corners(body, seal, 12, Theme.C(t.accent));
            var panel = Kit.At(body.rectTransform, X0, Y0, W, H);
            Win = panel;
            var eyebrow = Kit.Text(panel, "Eyebrow", "TRADER", Fonts.Mono, 10.5f, Theme.C(t.mute));
            eyebrow.characterSpacing = 8f;
            Kit.At(eyebrow.rectTransform, 24f, 14f, 200f, 14f);
            _title = Kit.Text(panel, "Title", "", Fonts.Norse, 26f, Color.white);
            Kit.At(_title.rectTransform, 24f, 28f, 400f, 28f);

            var coins = Kit.Box(panel, "Coins", Theme.C(t.raised), Theme.C(t.glassLine), 8f).Item1.rectTransform;
            Kit.At(coins, 536f, 18f, 150f, 36f);
            // A themed coin icon is preferred; if Kit.Icon returns nothing, the game's coin prefab
            // icon is used instead.
            var coin = Kit.Img(coins, "I", Kit.Icon("coins") ??
                                          StoreGui.instance.m_coinPrefab.m_itemData.GetIcon());
            Kit.At(coin.rectTransform, 8f, 6f, 24f, 24f);
            coin.preserveAspect = true;
            _coins = Kit.Text(coins, "N", "", Fonts.Mono, 15f, Color.white);
            _coins.alignment = TextAlignmentOptions.MidlineRight;
            Kit.At(_coins.rectTransform, 36f, 0f, 104f, 36f);

            var (close, closeSeal) = Kit.Box(panel, "Close", Theme.C(t.raised), Theme.C(t.glassLine), 8f);
            var close2 = close.rectTransform;
            Kit.At(close2, 696f, 16f, 40f, 40f);
            close.raycastTarget = true;
            Kit.At(Kit.IconImg(close2, "x", Theme.C(t.dim), 16f).rectTransform, 12f, 12f, 16f, 16f);
            // Closing goes through the store's own Hide. The next Tick then sees the store closed
            // and removes this window.
            close.gameObject.AddComponent<Button>().onClick.AddListener(() => StoreGui.instance?.Hide());

            Kit.At(Kit.Img(panel, "HeadLine", null, Theme.C(t.glassLine), true).rectTransform,
                0f, 70f, 760f, 1f);
            // The stock scrolls the way vanilla's list does, instead of being cropped.
            var view = Kit.At(Kit.Node(panel, "Grid"), 24f, 82f, 720f, 460f);
            // RectMask2D clips tiles to the view. The clear Image gives the ScrollRect a raycast
            // surface, so the wheel and drag work between tiles.
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Image>().color = Color.clear;
            // Content is anchored across the top with its pivot at the top, so Paint only has to
            // set its height. Scrolling then runs downward from the first row.
            _grid = Kit.Node(view, "Content");
            _grid.anchorMin = new Vector2(0, 1);
            _grid.anchorMax = Vector2.one;
            _grid.pivot = new Vector2(0.5f, 1);
            _grid.anchoredPosition = Vector2.zero;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = _grid;
            scroll.horizontal = false;
            scroll.scrollSensitivity = 1500f;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            Kit.At(Kit.Img(panel, "FootLine", null, Theme.C(t.glassLine), true).rectTransform,
                0f, 550f, 760f, 1f);

            _detail = Kit.At(Kit.Node(panel, "Detail"), 24f, 564f, 712f, 110f);
            var sellLine = Kit.Img(panel, "SellLine", null, Theme.C(t.glassLine), true);
            Kit.At(sellLine.rectTransform, 24f, 684f, 712f, 1f);
            Knots.Divider(sellLine, false, Theme.C(t.accent));
            _sell = Kit.At(Kit.Node(panel, "Sell"), 24f, 694f, 712f, 52f);
            // Clearing the signature and timer makes the first Tick after a build paint
            // immediately, and a fresh window starts at quantity 1.
            _sig = null; _next = 0f; _qty = 1;
        }

        private static void Paint(StoreGui g, List<Trader.TradeItem> items, Trader.TradeItem sel,
                                  int coins, List<ItemDrop.ItemData> vals)
        {
            var t = Plugin.Instance.ThemeData;
            var tr = TraderOf(g);
            _title.text = NameOf(tr);
            _coins.text = coins.ToString("N0");

            // Children are destroyed back to front because Destroy is deferred to the end of the
            // frame while the indices stay valid.
            for (int i = _grid.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_grid.GetChild(i).gameObject);

            // Ware i goes to column i % 5 and row i / 5. Ware 7 sits in column 2, row 1, at (290,
            // 145).
            const int cols = 5;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // A tile is dimmed when a single unit costs more than the coins held. The quantity
                // is not considered here.
                bool buyable = it.m_price <= coins;
                bool isSel = ReferenceEquals(it, sel);
                // idx copies the loop variable so each click handler keeps its own ware's index.
                int idx = i;

                var (tile, _) = Kit.Box(_grid, "Tile",
                    isSel ? Theme.C(t.accentSoft) : Theme.C(t.raised),
                    isSel ? Theme.C(t.accent) : Theme.C(t.glassLine), 10f);
                Kit.At(tile.rectTransform, (i % cols) * (Tile + Gap), (i / cols) * (Tile + Gap), Tile, Tile);
                tile.raycastTarget = true;

                var icon = it.m_icon != null ? it.m_icon
                    : it.m_prefab != null ? it.m_prefab.m_itemData.GetIcon() : null;
                var art = Kit.Img(tile.rectTransform, "I", icon,
                    buyable ? Color.white : new Color(1, 1, 1, 0.35f));
                Kit.At(art.rectTransform, 38f, 12f, 56f, 56f);
                art.preserveAspect = true;

                var n = Kit.Text(tile.rectTransform, "N", Name(it), Fonts.Medium, 12.5f,
                    buyable ? Color.white : Theme.C(t.mute));
                n.alignment = TextAlignmentOptions.Top;
                n.textWrappingMode = TextWrappingModes.Normal;
                n.overflowMode = TextOverflowModes.Ellipsis;
                Kit.At(n.rectTransform, 8f, 74f, Tile - 16f, 32f);
                var cost = Kit.Text(tile.rectTransform, "P", $"{it.m_price:N0}", Fonts.Mono, 12f,
                    buyable ? Theme.C(t.stamina) : Theme.C(t.ember));
                cost.alignment = TextAlignmentOptions.Bottom;
                Kit.At(cost.rectTransform, 8f, 106f, Tile - 16f, 18f);

                // With trader tooltips on, the tile carries the game's tooltip as its shop row
                // does, fed a copy of the ware as TraderTooltips feeds the rows.
                if (Extras.TraderTooltips.Value && it.m_prefab != null)
                {
                    var tip = tile.gameObject.AddComponent<UITooltip>();
                    var src = g.m_listElement != null ? g.m_listElement.GetComponent<UITooltip>() : null;
                    if (src != null) tip.m_tooltipPrefab = src.m_tooltipPrefab;
                    // The tooltip gets a clone of the prefab's item data with the drop prefab and
                    // stack set, and a stack below 1 is raised to 1. ItemTip receives a closure
                    // over that same clone.
                    var ware = it.m_prefab.m_itemData.Clone();
                    ware.m_dropPrefab = it.m_prefab.gameObject;
                    ware.m_stack = Mathf.Max(1, it.m_stack);
                    tip.Set(ware.m_shared.m_name, ware.GetTooltip());
                    ItemTip.For(tip, () => ware);
                }

                tile.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    // Selection goes through the store's own SelectItem, so Selected(g) reflects
                    // the choice on the next paint.
                    Select.Invoke(g, new object[] { idx, false });
                    _qty = 1; _sig = null; _next = 0f;
                });
            }
            // The row count is rounded up: 12 wares give (12 + 4) / 5 = 3 rows, so the content is
            // 3 × 145 = 435 tall. With no wares the height is 0 and only the "None" text shows.
            int rows = (items.Count + cols - 1) / cols;
            _grid.sizeDelta = new Vector2(0, rows * (Tile + Gap));
            if (items.Count == 0)
                Kit.At(Kit.Text(_grid, "None", "Nothing for sale right now.", Fonts.Medium, 14f, Theme.C(t.mute))
                    .rectTransform, 4f, 8f, 400f, 22f);

            Detail(g, sel, coins, t);
            SellRow(g, vals, t);
        }

        private static string Name(Trader.TradeItem it)
        {
            // The prefab's shared name is preferred over the trade entry's own name.
            string n = Localization.instance.Localize(
                it.m_prefab != null ? it.m_prefab.m_itemData.m_shared.m_name : it.m_name);
            // The stack suffix appears only for stacks above 1, as in "Arrow ×20".
            return it.m_stack > 1 ? $"{n} ×{it.m_stack}" : n;
        }

        private static void Detail(StoreGui g, Trader.TradeItem sel, int coins, ThemeData t)
        {
            foreach (Transform ch in _detail) UnityEngine.Object.Destroy(ch.gameObject);
            if (sel == null)
            {
                Kit.At(Kit.Text(_detail, "Pick", "Pick something to buy.", Fonts.Medium, 13f, Theme.C(t.mute))
                    .rectTransform, 0f, 40f, 400f, 22f);
                return;
            }
            var icon = sel.m_icon != null ? sel.m_icon
                : sel.m_prefab != null ? sel.m_prefab.m_itemData.GetIcon() : null;
            var (tile, _) = Kit.Box(_detail, "Tile", Theme.C(t.raised), Theme.C(t.glassLine), 10f);
            Kit.At(tile.rectTransform, 0f, 0f, 72f, 72f);
            var art = Kit.Img(tile.rectTransform, "I", icon);
            Kit.At(art.rectTransform, 10f, 10f, 52f, 52f);
            art.preserveAspect = true;
            Kit.At(Kit.Text(_detail, "N", Name(sel), Fonts.Bold, 17f, Color.white)
                .rectTransform, 88f, 0f, 380f, 24f);
            // The description falls back from the ware's own tooltip to the prefab's description
            // and then to empty. Kit.Plain is applied to whichever text is used.
            string desc = sel.m_tooltip.Length > 0 ? Localization.instance.Localize(sel.m_tooltip)
                : sel.m_prefab != null
                ? Localization.instance.Localize(sel.m_prefab.m_itemData.m_shared.m_description) : "";
            var about = Kit.Text(_detail, "D", Kit.Plain(desc), Fonts.Medium, 12.5f, Theme.C(t.dim));
            about.textWrappingMode = TextWrappingModes.Normal;
            about.overflowMode = TextOverflowModes.Ellipsis;
            Kit.At(about.rectTransform, 88f, 28f, 380f, 70f);

            // max is how many units the coins cover, but at least 1. A price of 0 or less also
            // gives 1. For 250 coins at 30 each, max is 8.
            int max = sel.m_price > 0 ? Mathf.Max(1, coins / sel.m_price) : 1;
            // The quantity is kept between 1 and the smaller of max and 99. With max 8 a quantity
            // of 12 drops to 8. "+" and "Max" may push _qty higher, and the next paint clamps it
            // back.
            _qty = Mathf.Clamp(_qty, 1, Mathf.Max(1, Mathf.Min(max, 99)));
            float stepX = 482f;
            Step(_detail, "−", stepX, 0, () => { _qty = Mathf.Max(1, _qty - 1); _sig = null; _next = 0f; }, t);
            var q = Kit.Text(_detail, "Q", _qty.ToString(), Fonts.Mono, 15f, Color.white);
            q.alignment = TextAlignmentOptions.Center;
            Kit.At(q.rectTransform, stepX + 40f, 0f, 50f, 36f);
            Step(_detail, "+", stepX + 90f, 0, () => { _qty++; _sig = null; _next = 0f; }, t);
            Step(_detail, "Max", stepX + 132f, 0, () => { _qty = max; _sig = null; _next = 0f; }, t, 56f);

            // With coins below one unit's price, max is still 1, so total exceeds coins. The
            // button then reads "Not enough coins" and gets no click handler.
            int total = sel.m_price * _qty;
            bool afford = total <= coins;
            var tot = Kit.Text(_detail, "Total", $"{total:N0} coins", Fonts.Mono, 13f,
                afford ? Theme.C(t.stamina) : Theme.C(t.ember));
            tot.alignment = TextAlignmentOptions.MidlineRight;
            Kit.At(tot.rectTransform, stepX, 44f, 188f, 22f);

            var (buy, _) = Kit.Box(_detail, "Buy",
                afford ? Theme.C(t.accent) : Theme.C(t.raised2),
                afford ? Theme.C(t.accent) : Theme.C(t.line2), 9f);
            var b = buy.rectTransform;
            Kit.At(b, stepX, 72f, 230f, 38f);
            buy.raycastTarget = afford;
            var bt = Kit.Text(b, "T", !afford ? "Not enough coins"
                : _qty > 1 ? $"Buy {_qty}" : "Buy", Fonts.Bold, 14f,
                afford ? new Color(.024f, .082f, .051f) : Theme.C(t.mute));
            bt.alignment = TextAlignmentOptions.Center;
            Kit.Fill(bt.rectTransform);
            if (afford)
                buy.gameObject.AddComponent<Button>().onClick.AddListener(() => Buy(g));
        }

        private static void Step(RectTransform p, string label, float x, float y, Action click, ThemeData t, float w = 36f)
        {
            var (btn, _) = Kit.Box(p, label, Theme.C(t.raised), Theme.C(t.line2), 8f);
            var rt = btn.rectTransform;
            Kit.At(rt, x, y, w, 36f);
            btn.raycastTarget = true;
            var txt = Kit.Text(rt, "T", label, Fonts.Medium, 13f, Color.white);
            txt.alignment = TextAlignmentOptions.Center;
            Kit.Fill(txt.rectTransform);
            btn.gameObject.AddComponent<Button>().onClick.AddListener(() => click());
        }

        /// <summary>
        /// Each loop pass re-reads the selection and coin count. Buying stops when nothing is
        /// selected, when the coins no longer cover one unit, or when OnBuyItem leaves the coin
        /// count unchanged.
        /// </summary>
        private static void Buy(StoreGui g)
        {
            for (int i = 0; i < _qty; i++)
            {
                var sel = Selected(g);
                int coins = Coins(g);
                if (sel == null || sel.m_price > coins) break;
                g.OnBuyItem();
                if (Coins(g) == coins) break;   // purchase did not go through; stop rather than spin
            }
            // The quantity returns to 1 after a purchase whether all, some or none of the units
            // were bought.
            _qty = 1; _sig = null; _next = 0f;
        }

        private static void SellRow(StoreGui g, List<ItemDrop.ItemData> vals, ThemeData t)
        {
            foreach (Transform ch in _sell) UnityEngine.Object.Destroy(ch.gameObject);
            var label = Kit.Text(_sell, "L", "SELL", Fonts.Mono, 10.5f, Theme.C(t.mute));
            label.characterSpacing = 8f;
            Kit.At(label.rectTransform, 0f, 0f, 60f, 52f);
            label.alignment = TextAlignmentOptions.MidlineLeft;

            if (vals.Count == 0)
            {
                var none = Kit.Text(_sell, "None",
                    "Nothing to sell: valuables you carry show here.",
                    Fonts.Medium, 12.5f, Theme.C(t.mute));
                Kit.At(none.rectTransform, 64f, 0f, 500f, 52f);
                none.alignment = TextAlignmentOptions.MidlineLeft;
                return;
            }
            float x = 64f;
            int total = 0;
            // Only the first nine valuables get icons, each 54 units right of the last, starting
            // at 64.
            foreach (var v in vals.Take(9))
            {
                int val = v.m_shared.m_value * v.m_stack;
                total += val;
                var (bx, _) = Kit.Box(_sell, "V", Theme.C(t.raised), Theme.C(t.glassLine), 8f);
                Kit.At(bx.rectTransform, x, 2f, 48f, 48f);
                bx.raycastTarget = true;
                var img = Kit.Img(bx.rectTransform, "I", v.GetIcon());
                Kit.At(img.rectTransform, 7f, 6f, 34f, 34f);
                img.preserveAspect = true;
                if (v.m_stack > 1)
                {
                    var s = Kit.Text(bx.rectTransform, "N", v.m_stack.ToString(), Fonts.Mono, 10f,
                        Color.white);
                    s.alignment = TextAlignmentOptions.BottomRight;
                    Kit.Fill(s.rectTransform, 3f);
                }
                // Each icon copies the store row's tooltip prefab when there is one, and shows the
                // stack's sale value.
                var tip = bx.gameObject.AddComponent<UITooltip>();
                var src = g.m_listElement != null
                    ? g.m_listElement.GetComponent<UITooltip>() : null;
                if (src != null) tip.m_tooltipPrefab = src.m_tooltipPrefab;
                tip.Set(v.m_shared.m_name, $"Sell for {val:N0} coins");
                bx.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    // The sale effect plays only when Sell reports that the item was actually
                    // sold.
                    if (Sell(g, v)) g.m_sellEffects.Create(g.transform.position,
                        Quaternion.identity, null, 1f, -1, default);
                });
                x += 54f;
            }
            // The "sell all" total includes valuables beyond the nine shown, so the button states
            // the full amount.
            foreach (var v in vals.Skip(9)) total += v.m_shared.m_value * v.m_stack;

            var (all, _) = Kit.Box(_sell, "All", Theme.C(t.raised), Theme.C(t.line2), 9f);
            var ar = all.rectTransform;
            Kit.At(ar, 522f, 7f, 190f, 38f);
            all.raycastTarget = true;
            var at = Kit.Text(ar, "T", $"Sell all · {total:N0} coins", Fonts.Medium, 13f,
                Color.white);
            at.alignment = TextAlignmentOptions.Center;
            Kit.Fill(at.rectTransform);
            all.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                bool any = false;
                // The OR-assign keeps trying every item, and the effect plays once if any sale
                // succeeded.
                foreach (var v in Valuables(g)) any |= Sell(g, v);
                if (any) g.m_sellEffects.Create(g.transform.position, Quaternion.identity, null, 1f, -1, default);
            });
        }

        // Mirrors vanilla's sale; the cheated flag carries over to the coins.
        private static bool Sell(StoreGui g, ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            var tr = TraderOf(g);
            // An item already gone from the inventory is refused, which covers a stale button from
            // the last paint.
            if (player == null || tr == null || !player.GetInventory().ContainsItem(item)) return false;
            // Value is per-unit value times stack: a stack of 3 worth 20 each pays 60 coins.
            int value = item.m_shared.m_value * item.m_stack;
            // The cheated flag is read by name before removal, because the item must still be in
            // the inventory when it is looked up.
            bool cheated = player.GetInventory().ItemCheated(item.m_shared.m_name);
            player.GetInventory().RemoveItem(item);
            player.GetInventory().AddItem(g.m_coinPrefab.gameObject.name, value,
                g.m_coinPrefab.m_itemData.m_quality, g.m_coinPrefab.m_itemData.m_variant,
                0L, "", cheated);
            string what = item.m_stack <= 1 ? item.m_shared.m_name
                                            : $"{item.m_stack}x{item.m_shared.m_name}";
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$msg_sold", new string[] { what, value.ToString() }),
                0, item.m_shared.m_icons[0]);
            tr.OnSold();
            // Calling the store's FillList keeps the hidden vanilla list in step with the
            // inventory, and the reset forces our repaint.
            Fill.Invoke(g, null);
            _sig = null; _next = 0f;
            return true;
        }

        /// <summary>
        /// Only our hierarchy goes here. The vanilla panel and the nameplates are restored by
        /// Tick's closed branch or by Destroy.
        /// </summary>
        private static void Close()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
        }

        /// <summary>
        /// Full teardown: removes the window, makes the vanilla store visible and clickable again,
        /// and brings the nameplates back.
        /// </summary>
        internal static void Destroy()
        {
            Close();
            Hide(StoreGui.instance, false);
            Plates(true);
        }
    }
}
