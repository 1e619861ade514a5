/*
 * Shows a floating card for the chest the local player is hovering, hidden while the inventory,
 * menu, map or build menu is open. Tick finds the Container under the hover object, creates the
 * card on first need, fades it with a CanvasGroup, and calls Fill only when a key built from the
 * hover text, chest identity, access, craft exclusion and item layout differs from the last one.
 * Fill clears the card and lays out the icon, name, fill count, item grid, action rows and craft
 * line. Destroy drops the card so the next Tick builds a new one.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// The chest under your aim gets named: its label, how full it is, what is
    /// in it, and whether the mod counts it when you build and craft. Quiet;
    /// nothing when the inventory panel is open or nothing is in reach.
    /// </summary>
    internal static class ChestPeek
    {
        /// <summary>
        /// Fill spaces cells 46 units apart (Cell + Gap) and writes 46 out as a number, so a change
        /// here must be matched there.
        /// </summary>
        private const float Cell = 42f;
        private const float Gap = 4f;

        /// <summary>
        /// Null until a chest is first hovered; _cg lives on the same object.
        /// </summary>
        private static RectTransform _root;
        private static CanvasGroup _cg;
        /// <summary>
        /// The chest and key last passed to Fill, used to skip rebuilds when nothing changed.
        /// </summary>
        private static Container _for;
        private static string _key;

        /// <summary>
        /// Set on every Tick, even before the card exists.
        /// </summary>
        internal static bool Showing;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            Container box = null;
            // The card stays hidden while the inventory, menu, map or build menu is up, so it
            // never covers them, and with [Chests] ShowChestPeek off.
            if (p != null && Root.Canvas != null && Extras.ShowChestPeek.Value && !InventoryGui.IsVisible() && !Menu.IsVisible()
                && !Minimap.IsOpen() && !Hud.IsPieceSelectionVisible())
            {
                GameObject h = p.GetHoverObject();
                // Looking up the parent chain lets a hover on a chest's child collider still find
                // its Container.
                box = h != null ? h.GetComponentInParent<Container>() : null;
                if (box != null)
                {
                    // Chests without an inventory, and containers under a Player, get no card.
                    if (box.GetInventory() == null || box.GetComponentInParent<Player>() != null)
                    {
                        box = null;
                    }
                }
            }

            Showing = box != null;
            if (_root == null && box != null)
            {
                Build();
            }
            if (_root == null)
            {
                return;
            }

            // Moving alpha by 8 per unscaled second makes a full fade take 0.125 s, even while
            // game time is slowed or paused.
            _cg.alpha = Mathf.MoveTowards(_cg.alpha, box != null ? 1f : 0f, Time.unscaledDeltaTime * 8f);
            if (box == null)
            {
                // Clearing this forces a refill when a chest is hovered again, even if its key
                // matches the old one.
                _for = null;
                return;
            }

            Inventory inv = box.GetInventory();
            // The contents are shown only when both the container's own access check and the ward
            // check pass.
            bool open = Access(box, p.GetPlayerID()) && Stock.Ward(box);
            string text = Hud.instance != null && Hud.instance.m_hoverName != null
                ? Hud.instance.m_hoverName.text : "";
            // Each item adds name, stack and grid position, so a split, a move or a count change
            // alters the key. The hover text is included because the action rows are parsed from
            // it.
            string key = text + "|" + box.GetInstanceID() + "|" + open + "|" + ChestPanel.NoCraft(box) + "|"
                + string.Join(",", inv.GetAllItems().ConvertAll(delegate(ItemDrop.ItemData i)
                {
                    return i.m_shared.m_name + i.m_stack + "@" + i.m_gridPos.x + "." + i.m_gridPos.y;
                }));
            if (box == _for && key == _key)
            {
                return;
            }
            _for = box;
            _key = key;
            Fill(box, inv, open);
        }

        private static void Build()
        {
            _root = Kit.Node(Root.Canvas.transform, "elrivia-peek");
            // With a centred anchor and a bottom-left pivot, the card's corner sits 16 units right
            // of and above the screen centre.
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = Vector2.zero;
            _root.anchoredPosition = new Vector2(16f, 16f);
            Notices.OnTop(_root);

            _cg = _root.gameObject.AddComponent<CanvasGroup>();
            // The card takes no clicks, so it never blocks input to the world or other UI.
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;
        }

        private static void Fill(Container c, Inventory inv, bool open)
        {
            ThemeData t = Plugin.Instance.ThemeData;
            // A world chest you have not opened yet shows no contents, only "Unknown".
            bool unknown = UnopenedChests.Hidden(c);
            // An unopened chest is treated as closed, so its grid and craft line are left out.
            open &= !unknown;
            foreach (Transform tr in _root)
            {
                UnityEngine.Object.Destroy(tr.gameObject);
            }

            int cells = inv.GetWidth() * inv.GetHeight();
            int wide = ChestPanel.Wide(inv.GetWidth(), inv.GetHeight());
            // Ceiling division. For example, 32 cells with wide 8 give 4 rows. Then bw = 8·46 − 4
            // = 364, and w = max(240, 388) = 388.
            int rows = (cells + wide - 1) / wide;
            float bw = wide * 46 - Gap;
            float w = Mathf.Max(240f, bw + 24f);

            HoverCard.Parse(Hud.instance != null && Hud.instance.m_hoverName != null
                ? Hud.instance.m_hoverName.text : "");
            // There is always at least one action row, because a placeholder is added below when
            // none was parsed. One more row is added for the craft line under the same condition
            // as at its drawing.
            int rows2 = Mathf.Max(1, HoverCard.Actions.Count) + (open && !Stock.Other ? 1 : 0);
            // For example, with an open chest of 4 rows, 2 action rows and a craft line: 44 + 184
            // − 4 + 10 + 72 + 8 = 314.
            float h = (open ? 44f + rows * 46f - Gap + 10f : 44f) + rows2 * 24 + 8f;
            _root.sizeDelta = new Vector2(w, h);
            float half = ((RectTransform)Root.Canvas.transform).rect.height / 2f;
            // The top edge is y + h, so capping y at half − 16 − h keeps the top at least 16 units
            // below the canvas's upper edge.
            _root.anchoredPosition = new Vector2(16f, Mathf.Min(16f, half - 16f - h));

            Image card = Card.Box(_root, "Card", t).Item1;
            Kit.At(card.rectTransform, 0, 0, w, h);

            Piece piece = c.GetComponentInParent<Piece>();
            if (piece != null && piece.m_icon != null)
            {
                Image ic = Kit.Img(card.rectTransform, "Icon", piece.m_icon, Color.white);
                Kit.At(ic.rectTransform, 12, 12, 24, 24);
                ic.preserveAspect = true;
            }

            TMP_Text nm = Kit.Text(card.rectTransform, "Name", Localization.instance.Localize(c.m_name), Fonts.Bold, 15f, Color.white);
            Kit.At(nm.rectTransform, 44, 12, w - 44 - 60, 24);
            nm.alignment = TextAlignmentOptions.Left;
            nm.overflowMode = TextOverflowModes.Ellipsis;

            TMP_Text used = Kit.Text(card.rectTransform, "Used",
                open ? inv.GetAllItems().Count + " / " + cells : unknown ? "Unknown" : "Private",
                Fonts.Mono, 10.5f, Theme.C(open ? t.mute : t.ember));
            used.alignment = TextAlignmentOptions.Right;
            Kit.At(used.rectTransform, w - 64, 12, 52, 24);

            float y = 44f;
            if (open)
            {
                // Centres the grid in a card that is wider than the grid.
                float ox = (w - bw) / 2f;
                int width = inv.GetWidth();
                for (int s = 0; s < cells; s++)
                {
                    Image box = Kit.Panel(card.rectTransform, "Cell", new Color(1f, 1f, 1f, 0.05f), 5f);
                    Kit.At(box.rectTransform, ox + (s % wide) * 46f, y + (s / wide) * 46f, Cell, Cell);
                    // Cells are placed in wide columns, but items are read by the inventory's own
                    // width, so the slot order is reflowed. For example, with width 5 and wide 10,
                    // s = 7 reads slot (2,1) and draws it in row 0, column 7.
                    ItemDrop.ItemData it = inv.GetItemAt(s % width, s / width);
                    if (it != null)
                    {
                        Image ii = Kit.Img(box.rectTransform, "I", it.GetIcon(), Color.white);
                        Kit.At(ii.rectTransform, 5, 5, 32, 32);
                        ii.preserveAspect = true;
                        if (it.m_stack > 1)
                        {
                            TMP_Text n = Kit.Text(box.rectTransform, "N", it.m_stack.ToString(), Fonts.Mono, 10f, Color.white);
                            n.alignment = TextAlignmentOptions.BottomRight;
                            Kit.Fill(n.rectTransform, 2.5f);
                        }
                    }
                }
                // Advances y by the same grid height that the height formula reserved.
                y += rows * 46f - Gap + 10f;
            }

            if (HoverCard.Actions.Count == 0)
            {
                // Matches the Max(1, …) used when sizing, so the reserved row is filled.
                HoverCard.Actions.Add(new ValueTuple<string, string>("E", open || unknown ? "Open" : "Open (needs access)"));
            }
            foreach (ValueTuple<string, string> a in HoverCard.Actions)
            {
                HoverCard.Row(card.rectTransform, a.Item1, a.Item2, 12, y, t);
                y += 24;
            }
            if (open && !Stock.Other)
            {
                bool use = !ChestPanel.NoCraft(c);
                Image dot = Kit.Img(card.rectTransform, "Dot", Kit.Circle(), Theme.C(use ? t.accent : t.mute));
                Kit.At(dot.rectTransform, 18f, y + 7f, 7, 7);
                TMP_Text craft = Kit.Text(card.rectTransform, "Craft",
                    use ? "Used for crafting" : "Excluded from crafting",
                    Fonts.Medium, 12f, Theme.C(t.mute));
                craft.alignment = TextAlignmentOptions.Left;
                Kit.At(craft.rectTransform, 32f, y, w - 44f, 21f);
            }
        }

        internal static void Destroy()
        {
            if (_root != null)
            {
                // Object.Destroy only takes effect at the end of the frame. Nulling the fields
                // here lets the next Tick with a chest call Build again.
                UnityEngine.Object.Destroy(_root.gameObject);
            }
            _root = null;
            _for = null;
        }

        /// <summary>
        /// An open delegate to Container's non-public CheckAccess, taking the container as its
        /// first argument.
        /// </summary>
        private static readonly Func<Container, long, bool> Access = AccessTools.MethodDelegate<Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), "CheckAccess"), null, true);
    }
}
