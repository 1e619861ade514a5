/*
 * Shows a placement card while the local player is placing a piece. Each frame Tick decides
 * visibility and creates the root on Root.Canvas the first time it is needed. Every 0.25 s it
 * builds a key from the piece, the stock counts and the station state, and it calls Build only
 * when that key changes. Build destroys the old children, lays out the icon, name, description and
 * two-per-row chips, then sizes the root to the rows used. Destroy drops the root and key, so the
 * next visible Tick creates a new root.
 */
namespace PriteVel;

using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Card in the lower right corner while placing a piece: its name, description, the
// materials it needs against what the player has, and its crafting station.
internal static class PlaceCard
{
    /// <summary>
    /// Card width; ChipW 223 plus a 6 gap gives Chip's column step of 229, so 14 + 229 + 223 = 466
    /// leaves a 14 margin on the right of 480.
    /// </summary>
    private const float W = 480f;
    private const float ChipW = 223f;
    private const float ChipH = 34f;
    private static RectTransform _root;
    /// <summary>
    /// Last key used to build; null forces a rebuild at the next check.
    /// </summary>
    private static string _key;
    private static float _next;

    internal static void Tick()
    {
        Player p = Player.m_localPlayer;
        Piece piece = p != null && p.InPlaceMode() ? p.GetSelectedPiece() : null;
        bool show = piece != null && Root.Canvas != null && !Menu.IsVisible() && !InventoryGui.IsVisible()
            && !Minimap.IsOpen() && Settings.instance == null && ConfigPage.Open == null && !Hud.IsPieceSelectionVisible();
        if (!show)
        {
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
            // Clearing the key forces a fresh build the next time the card is shown.
            _key = null;
            return;
        }
        if (_root == null)
        {
            _root = Kit.Node(Root.Canvas.transform, "elrivia-placecard");
            // With pivot and anchors at (1,0), the position below offsets the card's bottom-right
            // corner 96 left and 66 up from the canvas's bottom-right corner.
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(1, 0);
            _root.anchoredPosition = new Vector2(-96, 66);
        }
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
        // Visibility is handled every frame, but content is checked only every 0.25 s.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;

        // Rebuilt only when the piece, the counts or the station state change
        bool free = p.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
        // The key is the piece name, the free flag, each stock count after a '|' and the station
        // flag, for example "wood_wallFalse|12True". A change in any of these rebuilds the card.
        var sb = new StringBuilder(piece.name).Append(free);
        Plugin.Timed("pc.count", () =>
        {
            foreach (Piece.Requirement req in piece.m_resources)
                if (req.m_resItem != null) sb.Append('|').Append(Have(p, req.m_resItem.m_itemData.m_shared.m_name));
        });
        // Station is satisfied when none is required, one is in range, or the NoWorkbench global
        // key is set.
        bool st = piece.m_craftingStation == null
            || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position) != null
            || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        sb.Append(st);
        string key = sb.ToString();
        // An unchanged key leaves the current card as it is.
        if (key == _key) return;
        _key = key;
        Plugin.Timed("pc.build", () => Build(p, piece, free, st));
    }

    private static int Have(Player p, string name)
    {
        // Building is set true only for this count and then restored to its prior value.
        bool was = Stock.Building;
        Stock.Building = true;
        int n = Stock.Count(p, name);
        Stock.Building = was;
        return n;
    }

    private static void Build(Player p, Piece piece, bool free, bool st)
    {
        ThemeData t = Plugin.Instance.ThemeData;
        foreach (Transform c in _root) UnityEngine.Object.Destroy(c.gameObject);

        RectTransform card = Card.Box(_root, "Card", t).Item1.rectTransform;
        Graphic tile = Kit.Box(card, "IconTile", Theme.C(t.raised), Theme.C(t.glassLine), 9).Item1;
        Kit.At(tile.rectTransform, 14, 14, 40, 40);
        Image icon = Kit.Img(tile.rectTransform, "I", piece.m_icon, Color.white, false);
        Kit.At(icon.rectTransform, 5, 5, 30, 30);
        icon.preserveAspect = true;

        var name = Kit.Text(card, "Name", Localization.instance.Localize(piece.m_name), Fonts.Bold, 15, Color.white);
        Kit.At(name.rectTransform, 66, 12, 400, 20);
        name.overflowMode = TextOverflowModes.Ellipsis;

        // A null description becomes empty, and the Desc block is skipped.
        string desc = Localization.instance.Localize(piece.m_description ?? "");
        float descH = 0;
        if (desc.Length > 0)
        {
            var dt = Kit.Text(card, "Desc", desc, Fonts.Medium, 12.5f, Theme.C(t.dim));
            dt.textWrappingMode = TextWrappingModes.Normal;
            // Preferred height at the 400 width used below, rounded up to a whole unit.
            descH = Mathf.Ceil(dt.GetPreferredValues(desc, 400, 0).y);
            Kit.At(dt.rectTransform, 66, ChipH, 400, descH);
        }

        // With no description y0 = max(54, 34) + 12 = 66; with a 40-high description it is max(54,
        // 74) + 12 = 86.
        float y0 = Mathf.Max(54, ChipH + descH) + 12;
        int n = 0;
        Color short_ = Theme.C(t.ember);
        string mute = ColorUtility.ToHtmlStringRGB(Theme.C(t.mute));
        foreach (Piece.Requirement req in piece.m_resources)
        {
            // Requirements without an item or with a non-positive amount get no chip.
            if (req.m_resItem == null || req.m_amount <= 0) continue;
            var shared = req.m_resItem.m_itemData.m_shared;
            int have = Have(p, shared.m_name);
            // Free building marks every chip as met even when the stock is short.
            bool ok = free || have >= req.m_amount;
            // The count is drawn in the text colour or in ember, and "/amount" in the mute colour,
            // inside the rich-text label.
            string col = ColorUtility.ToHtmlStringRGB(ok ? Theme.C(t.text) : short_);
            Chip(card, n++, y0, req.m_resItem.m_itemData.GetIcon(),
                string.Format("{0}  <color=#{1}>{2}</color><color=#{3}>/{4}</color>",
                    Localization.instance.Localize(shared.m_name), col, have, mute, req.m_amount), ok, t);
        }
        if (piece.m_craftingStation != null)
            Chip(card, n++, y0, piece.m_craftingStation.m_icon, Localization.instance.Localize(piece.m_craftingStation.m_name), st, t, true);
        // When there are no chips, a "No cost" line is shown, and n is set to 1 so the height
        // still allows one row.
        if (n == 0)
        {
            Kit.At(Kit.Text(card, "Free", "No cost", Fonts.Medium, 12, Theme.C(t.mute)).rectTransform, 14, y0, 200, 20);
            n = 1;
        }

        // Integer division rounds rows up: n = 3 gives 4 / 2 = 2 rows, so with y0 66 the height is
        // 66 + 80 + 8 = 154.
        float h = y0 + (n + 1) / 2 * 40f + 8;
        _root.sizeDelta = new Vector2(W, h);
        Kit.Fill(card, 0);
    }

    // Two chips per row, each an icon and a rich-text label.
    private static void Chip(RectTransform card, int i, float y0, Sprite icon, string text, bool ok, ThemeData t, bool station = false)
    {
        // i = 0 sits at x 14, i = 1 at x 243, and i = 2 wraps back to x 14 one row (40) lower.
        float x = 14 + i % 2 * 229;
        float y = y0 + i / 2 * 40;
        Graphic g = Kit.Box(card, "Chip", new Color(0, 0, 0, 0.25f), ok ? Theme.C(t.line2) : Theme.C(t.ember), 8).Item1;
        Kit.At(g.rectTransform, x, y, ChipW, ChipH);
        Image im = Kit.Img(g.rectTransform, "I", icon, Color.white, false);
        Kit.At(im.rectTransform, 7, 6, 22, 22);
        im.preserveAspect = true;
        var label = Kit.Text(g.rectTransform, "T", text, Fonts.Medium, 12,
            station ? (ok ? Theme.C(t.accent) : Theme.C(t.ember)) : Color.white);
        label.richText = true;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.overflowMode = TextOverflowModes.Ellipsis;
        Kit.At(label.rectTransform, 36, 0, 181, ChipH);
    }

    internal static void Destroy()
    {
        // Unity destroys the object at the end of the frame; nulling the field lets the next
        // visible Tick create a new root.
        if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        _root = null;
        _key = null;
    }
}
