/*
 * Builds a replacement recipe column inside the crafting panel and keeps it in step with the
 * game's own recipe data. The constructor hides vanilla's RecipeList through the ledger and builds
 * a masked, scrollable root with a separator line and a scrollbar. Tick runs while the inventory
 * is visible: it reads m_availableRecipes by reflection, folds what it reads into a key, and
 * rebuilds rows or grid cells through Section, Row and Cell only when that key changes. Clicks
 * pass the entry's vanilla index back to SetRecipe, so the game keeps owning the selection.
 * Favourites live as comma-joined recipe names in the local player's custom data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel {

    // One measured column owns the recipe list: a fixed-height, masked,
    // draggable list that lays its own Content transform out, and reads
    // vanilla's own data (m_availableRecipes) to build the rows - names,
    // icons and "ready to craft" states come straight from the game.

    internal sealed class RecipeView {
        /// <summary>
        /// Reflection handles to non-public InventoryGui members, resolved once when the class
        /// first loads; Read, Tick and Click invoke them against the live gui.
        /// </summary>
        private static readonly FieldInfo Avail = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly MethodInfo SetRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe");
        private static readonly MethodInfo Selected = AccessTools.Method(typeof(InventoryGui), "GetSelectedRecipeIndex");

        /// <summary>
        /// Index is the entry's position in vanilla's list. It is compared with the selected index
        /// and passed to SetRecipe, so it must survive the ready/missing split unchanged rather
        /// than being taken from the filtered lists.
        /// </summary>
        private struct Entry { public Recipe Recipe; public ItemDrop.ItemData Item; public bool Can; public int Index; }

        private readonly RectTransform _root;
        private readonly RectTransform _content;
        private readonly ThemeData _t;
        /// <summary>
        /// Last built key. It starts null, so the first visible Tick always builds the rows.
        /// </summary>
        private string _key;
        private RectTransform _sep;
        private RectTransform _bar;
        private RectTransform _ctop;
        private RectTransform _desc;
        /// <summary>
        /// Vertical offset currently applied for the filter sub-row. It starts at 0 to match the
        /// constructor's layout, so nothing moves until the sub-row first appears.
        /// </summary>
        private float _top;

        internal const string FavKey = "elrivia.favs";  // player custom data

        internal RecipeView(RectTransform crafting, ThemeData t, Ledger l) {
            _t = t;

            // Vanilla's own list is hidden; its alpha and raycasts come back
            // when the ledger is undone.
            var vanilla = crafting.Find("RecipeList");
            if (vanilla != null) {
                // If vanilla's list has no CanvasGroup, one is added and registered with the
                // ledger through Added.
                var cg = vanilla.GetComponent<CanvasGroup>()
                      ?? l.Added(vanilla.gameObject.AddComponent<CanvasGroup>());
                // Alpha and raycast state are captured before the change, so undo restores exactly
                // what was there. The undo null-checks the group because it may already be
                // destroyed by then.
                float a = cg.alpha; bool b = cg.blocksRaycasts;
                l.Do(() => { cg.alpha = 0f; cg.blocksRaycasts = false; },
                     () => { if (cg != null) { cg.alpha = a; cg.blocksRaycasts = b; } });
            }

            // The mask lives on a fresh full node we own outright.
            _root = Kit.Node(crafting, "elrivia-recipes");
            l.Own(_root);
            Kit.At(_root, 4f, 196f, 236f, 590f);  // vanilla's position
            // The fully transparent Image gives the empty parts of the root a raycast target, so
            // drags and wheel events there still reach the ScrollRect.
            _root.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            _root.gameObject.AddComponent<RectMask2D>();

            var line = Kit.Img(crafting, "elrivia-listline", null, Theme.C(t.glassLine), true);
            l.Own(line);
            Kit.At(line.rectTransform, 244f, 191f, 1f, 599f);
            _sep = line.rectTransform;
            // Both are looked up by name and may be null; Tick checks for null before moving them.
            _ctop = crafting.Find("elrivia-ctopline") as RectTransform;
            _desc = crafting.Find("Decription") as RectTransform;

            _content = Kit.Node(_root, "Content");
            // Content is anchored to the top edge across the full width with a top pivot. The
            // height Tick writes into sizeDelta.y therefore grows downward, and an x of 0 means
            // exactly the root's width.
            _content.anchorMin = new Vector2(0f, 1f); _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f); _content.anchoredPosition = Vector2.zero;

            var sr = _root.gameObject.AddComponent<ScrollRect>();
            sr.content = _content;
            sr.horizontal = false;
            sr.scrollSensitivity = 1500f;
            // Clamped stops the content at its ends with no elastic overshoot.
            sr.movementType = ScrollRect.MovementType.Clamped;

            var bar = Kit.Node(_root, "Bar");
            Kit.At(bar, 231f, 2f, 4f, 586f);
            _bar = bar;
            var track = bar.gameObject.AddComponent<Image>();
            track.color = Color.clear;
            track.raycastTarget = true;
            var handle = Kit.Panel(bar, "Handle", Theme.C(t.line2), 2f);
            Kit.Fill(handle.rectTransform, 0f);
            handle.raycastTarget = true;
            var sb = bar.gameObject.AddComponent<Scrollbar>();
            // BottomToTop matches the ScrollRect's vertical value, where 1 is the top. AutoHide
            // hides the bar whenever the content fits inside the root.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.handleRect = handle.rectTransform;
            sb.targetGraphic = handle;
            sr.verticalScrollbar = sb;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // Vanilla's own read - it already knows CanCraft() and station rules.
        private static List<Entry> Read(InventoryGui g) {
            var list = new List<Entry>();
            // A missing or non-list field yields an empty list, and Tick then draws no sections.
            // An element without a readable CanCraft counts as not craftable.
            if (!(Avail.GetValue(g) is System.Collections.IList raw)) return list;
            for (int i = 0; i < raw.Count; i++) {
                var w = Traverse.Create(raw[i]);
                list.Add(new Entry {
                    Recipe = w.Property("Recipe")?.GetValue<Recipe>(),
                    Item = w.Property("ItemData")?.GetValue<ItemDrop.ItemData>(),
                    Can = w.Property("CanCraft")?.GetValue<bool>() ?? false,
                    Index = i,
                });
            }
            return list;
        }

        /// <summary>
        /// Empty when there is no local player or nothing has been stored yet.
        /// </summary>
        internal static string Favs =>
            Player.m_localPlayer != null
            && Player.m_localPlayer.m_customData.TryGetValue(FavKey, out var v) ? v : "";

        /// <summary>
        /// Both sides are wrapped in commas so only whole names match. For example, with favourites
        /// "AxeBronze", ",AxeBronze," does not contain ",Axe,".
        /// </summary>
        internal static bool IsFav(Recipe r) =>
            r != null && ("," + Favs + ",").Contains("," + r.name + ",");

        /// <summary>
        /// Removes the name if present, otherwise adds it. Empty pieces are dropped on split, and
        /// an emptied list deletes the key instead of storing an empty string. Because Favs is part
        /// of Tick's key, the list redraws on the next frame.
        /// </summary>
        internal static void ToggleFav(Recipe r) {
            var p = Player.m_localPlayer;
            if (p == null || r == null) return;
            var list = new List<string>(Favs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            if (!list.Remove(r.name)) list.Add(r.name);
            if (list.Count == 0) p.m_customData.Remove(FavKey);
            else p.m_customData[FavKey] = string.Join(",", list);
        }

        internal void Tick(InventoryGui g) {
            if (g == null || !InventoryGui.IsVisible()) return;
            // The filter's sub-row takes 32 px. The root, separator and description move down by
            // that much and shrink by the same amount; for example, the root goes from y 196,
            // height 590, to y 228, height 558. The bar is placed inside the root, so only its
            // height changes.
            float top = CraftFilter.SubRow ? 32f : 0f;
            if (top != _top) {
                _top = top;
                Kit.At(_root, 4f, 196f + top, 236f, 590f - top);
                Kit.At(_sep, 244f, 191f + top, 1f, 599f - top);
                Kit.At(_bar, 231f, 2f, 4f, 586f - top);
                if (_ctop != null) Kit.At(_ctop, -14f, 191f + top, 670f, 1f);
                if (_desc != null) {
                    _desc.anchoredPosition = new Vector2(-4f, -196f - top);
                    _desc.sizeDelta = new Vector2(386f, 590f - top);
                }
            }
            var items = Read(g);
            // The key folds in everything that changes the drawn rows: layout mode, grouping,
            // favourites, selection, and each recipe's name, craftable flag, quality and what it
            // still lacks. When it is unchanged the frame rebuilds nothing.
            int sel = (int)Selected.Invoke(g, new object[] { false });
            string key = CraftFilter.Grid + "|" + CraftFilter.ByAvail + "|" + Favs + "|"
                       + sel + "|" + string.Join(",", items.Select(e => e.Recipe.name + (e.Can ? "1" : "0")
                                                    + (e.Item?.m_quality ?? 0) + (e.Can ? "" : Missing(e))));
            if (key == _key) return;
            _key = key;

            // Destroy is deferred to the end of the frame. The new children are therefore built
            // beside the dying ones, and only the explicit content height set below matters for
            // scrolling.
            foreach (Transform c in _content) UnityEngine.Object.Destroy(c.gameObject);
            // Both filters keep vanilla's order inside each group.
            var ready = items.Where(e => e.Can).ToList();
            var missing = items.Where(e => !e.Can).ToList();
            float y = 6f;
            if (CraftFilter.ByAvail) {
                y = Section($"READY TO CRAFT · {ready.Count}",
                            Theme.C(_t.accent), ready, sel, g, y);
                // An 8 px gap separates the sections. If nothing is ready, Section returns y
                // unchanged and the missing header starts at 14.
                y = Section($"MISSING SOMETHING · {missing.Count}",
                            Theme.SoftEmber(_t), missing, sel, g, y + 8f);
            }
            else {
                y = Section($"ALL RECIPES · {items.Count}",
                            Theme.C(_t.mute), items, sel, g, y);
            }
            // Content height is the last used y plus 10 px of bottom padding; the ScrollRect
            // derives its scroll range from it.
            _content.sizeDelta = new Vector2(0f, y + 10f);
        }

        private float Section(string title, Color c, List<Entry> list, int sel, InventoryGui g, float y) {
            // An empty group draws nothing, not even its header.
            if (list.Count == 0) return y;
            var head = Kit.Text(_content, "Label", title, Fonts.Mono, 12.5f, c) as TMP_Text;
            head.characterSpacing = 8f;
            Kit.At(head.rectTransform, 10f, y, 220f, 18f);
            y += 22f;

            // The grid uses 4 columns at a 47 px pitch, so entry i sits in column i % 4 and row i
            // / 4. The rows are rounded up: 5 entries need (5 + 3) / 4 = 2 rows, so Section
            // returns y + 94.
            if (CraftFilter.Grid) {
                for (int i = 0; i < list.Count; i++)
                    Cell(list[i], 10 + (i % 4) * 47, y + (i / 4) * 47, list[i].Index == sel, g);
                return y + ((list.Count + 3) / 4) * 47f;
            }
            foreach (var e in list) y = Row(e, y, e.Index == sel, g);
            return y;
        }

        private float Row(Entry e, float y, bool on, InventoryGui g) {
            string why = e.Can ? "" : Missing(e);
            // A row with a shortage is 52 px so a second line fits; otherwise it is 44. A
            // non-craftable entry for which Missing returns nothing also gets the plain 44 px row.
            float h = why.Length > 0 ? 52f : 44f;
            var (bg, fill) = Kit.Box(_content, "Row",
                on ? Theme.C(_t.accentSoft) : new Color(0, 0, 0, 0),
                on ? Theme.C(_t.accent) : new Color(0, 0, 0, 0), 8f);
            Kit.At(bg.rectTransform, 4f, y, 226f, h);

            if (e.Item != null && Epic.On) {
                var rareTile = Kit.Node(bg.rectTransform, "RarityTile");
                // Centres the 32 px tile vertically, for example (44 - 32) / 2 = 6.
                Kit.At(rareTile, 6f, (h - 32f) / 2f, 32f, 32f);
                new RarityBg(rareTile, null, null, 7).Set(e.Item);
            }

            var icon = Kit.Img(bg.rectTransform, "Icon", e.Recipe.m_item.m_itemData.GetIcon(), Color.white, false);
            Kit.At(icon.rectTransform, 8f, (h - 28f) / 2f, 28f, 28f);
            icon.preserveAspect = true;

            var txt = Kit.Text(bg.rectTransform, "Name", Name(e), Fonts.Medium, 15.5f, Theme.C(_t.text)) as TMP_Text;
            bool fav = IsFav(e.Recipe);
            // The name narrows from 176 to 160 when a star is shown at x 208. With a shortage
            // line, the name occupies the top 22 px starting at 6, and the shortage text starts at
            // 28.
            Kit.At(txt.rectTransform, 46f, why.Length > 0 ? 6 : 0, fav ? 160 : 176,
                   why.Length > 0 ? 22f : h);
            txt.alignment = TextAlignmentOptions.Left;
            txt.overflowMode = TextOverflowModes.Ellipsis;

            if (fav) {
                var star = Kit.Img(bg.rectTransform, "Fav", Kit.Star(), Theme.C(_t.stamina), false);
                // The star sits beside the name line, or is centred in a plain row: (44 - 10) / 2
                // = 17.
                Kit.At(star.rectTransform, 208f, why.Length > 0 ? 11f : (h - 10f) / 2f, 10f, 10f);
            }
            if (why.Length > 0) {
                var m = Kit.Text(bg.rectTransform, "Missing", "Missing: " + why, Fonts.Medium, 13f,
                                 Theme.SoftEmber(_t)) as TMP_Text;
                Kit.At(m.rectTransform, 46f, 28f, 176f, 18f);
                m.overflowMode = TextOverflowModes.Ellipsis;
            }
            Click(bg, fill, e, g, on);
            // Returns the next row's y after a 4 px gap.
            return y + h + 4f;
        }

        // Grid cell; its tooltip borrows the inventory grid's tooltip prefab.
        private void Cell(Entry e, float x, float y, bool on, InventoryGui g) {
            // The glow is created before the cell so it renders behind it. Its 48 px square at -3
            // leaves a 3 px rim around the 42 px cell.
            if (on) Kit.At(Kit.Panel(_content, "Glow", Theme.C(_t.accentSoft), 11f).rectTransform, x - 3f, y - 3f, 48f, 48f);
            var (bg, fill) = Kit.Box(_content, "Cell", Theme.C(_t.raised),
                                     on ? Theme.C(_t.accent) : Theme.C(_t.glassLine), 9f);
            Kit.At(bg.rectTransform, x, y, 42f, 42f);
            var icon = Kit.Img(bg.rectTransform, "Icon", e.Recipe.m_item.m_itemData.GetIcon(),
                               e.Can ? Color.white : new Color(.45f, .45f, .45f), false);
            Kit.At(icon.rectTransform, 6f, 6f, 30f, 30f);
            icon.preserveAspect = true;

            bool ready = e.Can;

            if (e.Item != null && Epic.On) {
                var rare = new RarityBg(bg.rectTransform, icon, on ? null : bg, 8);
                rare.Set(e.Item);
            }

            if (e.Recipe.m_amount > 1) {
                var k = Kit.Text(bg.rectTransform, "Count", e.Recipe.m_amount.ToString(),
                                 Fonts.Mono, 10f, Color.white) as TMP_Text;
                k.alignment = TextAlignmentOptions.BottomRight;
                Kit.At(k.rectTransform, 2f, 1f, 37f, 14f);
            }
            if (IsFav(e.Recipe)) {
                var star = Kit.Img(bg.rectTransform, "Fav", Kit.Star(), Theme.C(_t.stamina), false);
                Kit.At(star.rectTransform, 4f, 4f, 9f, 9f);
            }
            // A small ember dot in the corner marks a recipe that is missing something.
            if (!ready) {
                var dot = Kit.Img(bg.rectTransform, "Dot", Kit.Circle(), Theme.SoftEmber(_t), false);
                Kit.At(dot.rectTransform, 32f, 32f, 6f, 6f);
            }
            Click(bg, fill, e, g, on);

            // The tooltip component is always added, but it is only filled in when the player
            // grid's element prefab carries a UITooltip to copy from.
            var tip = bg.gameObject.AddComponent<UITooltip>();
            var proto = g.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
            if (proto != null) {
                tip.m_tooltipPrefab = proto.m_tooltipPrefab;
                tip.Set(Name(e), e.Can ? "" : "Missing: " + Missing(e), null, default);
                // The level passed here, quality + 1, matches the level shown by Name.
                ItemTip.For(tip, () => e.Recipe.m_item.m_itemData, (e.Item?.m_quality ?? 0) + 1, true, false,
                            e.Can ? null : "Missing: " + Missing(e));
            }
        }

        /// <summary>
        /// The button tints fill rather than bg. Unity's colour tint multiplies the graphic's
        /// colour, so channels above 1 brighten it on hover. The index is copied to a local so the
        /// listener sends vanilla's index. Old buttons and their listeners go away when Tick
        /// rebuilds.
        /// </summary>
        private static void Click(Image bg, Image fill, Entry e, InventoryGui g, bool on) {
            bg.raycastTarget = true;
            var b = bg.gameObject.AddComponent<Button>();
            b.targetGraphic = fill;
            var c = b.colors; c.highlightedColor = new Color(1.35f, 1.35f, 1.40f); b.colors = c;
            int idx = e.Index;
            b.onClick.AddListener(() => SetRecipe.Invoke(g, new object[] { idx, false }));
        }

        private static string Name(Entry e) {
            string n = Localization.instance.Localize(e.Recipe.m_item.m_itemData.m_shared.m_name);
            // When the entry carries an item, its level is quality + 1; for example, m_quality 2
            // shows "level 3". Otherwise batch recipes show their output amount.
            if (e.Item != null) n += $" · level {e.Item.m_quality + 1}";
            else if (e.Recipe.m_amount > 1) n += " ×" + e.Recipe.m_amount;
            return n;
        }

        // Which resources the player is short of, and by how many.
        private static string Missing(Entry e) {
            // Empty when there is no local player or nothing is short. Amounts are taken at level
            // quality + 1, or 1 without an item. Resources that Stock.Applies rejects are skipped.
            // For example, need 10 and have 4 adds "<localized name> ×6".
            var p = Player.m_localPlayer;
            if (p == null) return "";
            int lvl = e.Item != null ? e.Item.m_quality + 1 : 1;
            var bits = new List<string>();
            foreach (var r in e.Recipe.m_resources) {
                if (!Stock.Applies(p, r)) continue;
                int need = r.GetAmount(lvl), have = Stock.Count(p, r.m_resItem.m_itemData.m_shared.m_name);
                if (need > have) bits.Add($"{Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)} ×{need - have}");
            }
            return string.Join(", ", bits);
        }
    }
}
