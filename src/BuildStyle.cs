/*
 * Re-skins the vanilla build menu in two passes. Apply dresses the fixed window parts once per
 * theme through the ledger `_l`, and Tick dresses the piece and tag buttons as they appear, saving
 * each button's original sprite, colour, type, font and size in `_tiles` and `_texts`. Restore
 * puts those saved values back, calls `_l.Undo` and clears `_for`, which halts Tick until Apply
 * runs again. RightPick and TileHover only forward pointer events to BuildMenu.
 */
namespace PriteVel;
// Vanilla build menu — only its presentation is re-skinned, so placement, categories and
// search keep working. Buttons are rebuilt per selection, so new ones are dressed on a timer.

using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Right-click a build option to pick its piece.
internal class RightPick : MonoBehaviour, IPointerDownHandler
{
    /// <summary>
    /// Set by whoever adds the component; a right-button press passes it to BuildMenu.PickPiece,
    /// and other buttons are ignored.
    /// </summary>
    internal Piece Piece;
    public void OnPointerDown(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Right) BuildMenu.PickPiece(Piece);
    }
}

// Shows the star corner while the pointer is over the tile and reports the hover.
internal class TileHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal Piece Piece;
    /// <summary>
    /// Optional: the Unity null check lets a tile without a star still report hovers.
    /// </summary>
    internal GameObject Star;
    public void OnPointerEnter(PointerEventData a)
    { if (Star) Star.SetActive(true); BuildMenu.Hover(Piece, true); }
    public void OnPointerExit(PointerEventData a)
    { if (Star) Star.SetActive(false); BuildMenu.Hover(Piece, false); }
}

// Everything BuildStyle dressed is undone by Restore (also at the start of each Apply), so a
// toggle-off leaves no orphans over vanilla geometry.
internal static class BuildStyle
{
    /// <summary>
    /// Hud that Apply dressed; Tick reaches the build UI through it, so leaving it null stops Tick.
    /// </summary>
    private static Hud _for;
    private static readonly Ledger _l = new();
    /// <summary>
    /// Each entry holds a text with its original font and size, so Restore can reset the tag button
    /// labels.
    /// </summary>
    private static readonly List<(TMP_Text, TMP_FontAsset, float)> _texts = new();
    // Tile facings dressed by Tick. Sprite + type saved too, so Restore puts back the
    // original tile art.
    private static readonly List<(Image img, Sprite sprite, Color c, Image.Type type)> _tiles = new();
    private static ThemeData _t;
    /// <summary>
    /// Unscaled time before which Tick returns; unscaled time keeps advancing while timeScale is 0.
    /// </summary>
    private static float _next;

    internal static void Apply(ThemeData t)
    {
        Hud h = Hud.instance;
        // Without a Hud or selection window this returns before Restore, so any earlier dressing
        // stays in place.
        if (h == null || h.m_pieceSelectionWindow == null) return;
        // Restoring first stops a reapply from saving already-dressed values as originals, and it
        // removes the button markers so Tick redresses every button in the new theme.
        Restore();
        _for = h;
        _t = t;

        Transform wr = h.m_buildUi != null ? h.m_buildUi.transform : null;
        // Each Find returns null if the hierarchy differs, and the ?. chains below then skip that
        // part.
        Transform win = wr?.Find("bar/SelectionWindow");
        if (win != null)
        {
            _l.Off(win.Find("Background")?.GetComponent<Graphic>());
            _l.Off(win.Find("TabContainer/TabBorder")?.GetComponent<Graphic>());
            var (pnl, _) = Kit.Box(win, "elrivia-panel", Theme.C(t.glass), Theme.C(t.glassLine), 14);
            _l.Own(pnl);
            // First sibling draws first, so the panel sits behind the vanilla window contents.
            pnl.rectTransform.SetAsFirstSibling();
            Kit.Fill(pnl.rectTransform, -6);
            // The panel takes pointer hits over its whole area instead of letting them pass to
            // what lies behind.
            pnl.raycastTarget = true;
            var tabs = win.Find("TabContainer/Tabs");
            if (tabs != null) foreach (Transform c in tabs)
            {
                _l.Img(c.GetComponent<Image>(), Kit.Rounded(8), Theme.C(t.raised));
                _l.Txt(c.Find("Text")?.GetComponent<TMP_Text>(), Fonts.Medium, 15, Theme.C(t.text));
            }
            // Key-cap badges: vanilla's key_base sprite
            foreach (Image im in win.GetComponentsInChildren<Image>(true))
                if (im.sprite != null && im.sprite.name == "key_base") _l.Img(im, Kit.Rounded(5), Theme.C(t.raised));

            var tree = win.Find("Main View/Root/Piece List Container/Piece List View");
            _l.Img(tree?.GetComponent<Image>(), Kit.Rounded(10), new Color(0, 0, 0, 0.28f));
            _l.Img(tree?.Find("Scrollbar Vertical")?.GetComponent<Image>(), Kit.Rounded(4), new Color(0, 0, 0, 0.25f));
            _l.Img(tree?.Find("Scrollbar Vertical/Sliding Area/Handle")?.GetComponent<Image>(), Kit.Rounded(4), Theme.C(t.line2));
            foreach (var sb in win.GetComponentsInChildren<Scrollbar>(true))
            { _l.Img(sb.GetComponent<Image>(), Kit.Rounded(4), new Color(0, 0, 0, 0.25f)); _l.Img(sb.handleRect != null ? sb.handleRect.GetComponent<Image>() : null, Kit.Rounded(4), Theme.C(t.line2)); }

            var tags = win.Find("Main View/Root/TagList");
            _l.Img(tags?.Find("Scroll View")?.GetComponent<Image>(), Kit.Rounded(10), new Color(0, 0, 0, 0.28f));
            var search = tags?.Find("LayoutGroup/SearchBar");
            _l.Img(search?.GetComponent<Image>(), Kit.Rounded(8), Theme.C(t.raised));
            // With no search bar an empty array makes the loop run zero times.
            foreach (var tx in search != null ? search.GetComponentsInChildren<TMP_Text>(true) : Array.Empty<TMP_Text>())
                _l.Txt(tx, Fonts.Medium, 14, tx.name == "Placeholder" ? Theme.C(t.mute) : Theme.C(t.text));
        }

        var drop = wr?.Find("FavoritesDropdown");
        _l.Img(drop?.GetComponent<Image>(), Kit.Rounded(10), Theme.C(t.glass));
        // Scaling to zero hides SelectedInfo while leaving its GameObject active.
        _l.Rect(h.m_buildHud.transform.Find("SelectedInfo") as RectTransform,
            r => r.localScale = Vector3.zero);
    }

    internal static void Tick()
    {
        BuildUi b = _for != null ? _for.m_buildUi : null;
        // Nothing runs until Apply has set `_for` and `_t`, while the build UI is inactive, or
        // before `_next`.
        if (b == null || _t == null || !b.gameObject.activeInHierarchy || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.2f;

        // A hidden "elrivia" child marks a button as already dressed.
        foreach (BuildUiPieceButton pb in b.GetComponentsInChildren<BuildUiPieceButton>(false))
        {
            // Only active buttons are scanned (the false argument), so hidden ones are dressed
            // once they show.
            if (pb.transform.Find("elrivia") != null) continue;
            // The marker is created inactive so it never draws; Restore destroys it, so this
            // button is dressed again after the next Apply.
            Kit.Node(pb.transform, "elrivia").gameObject.SetActive(false);
            // Vanilla rebuilds its buttons, which destroys their Images; pruning those dead
            // entries keeps the list from growing on each selection.
            _tiles.RemoveAll(x => x.img == null);
            Keep(pb.GetComponent<Image>(), Kit.Rounded(10), Theme.C(_t.raised));
            var icon = pb.transform.Find("Piece Icon") as RectTransform;
            // Only tiles wider than 50 units get their icon refit; narrower tiles keep the vanilla
            // icon layout.
            if (icon != null && ((RectTransform)pb.transform).rect.width > 50) Kit.Fill(icon, 8);
        }

        foreach (BuildUiTagButton tb in b.GetComponentsInChildren<BuildUiTagButton>(false))
        {
            if (tb.transform.Find("elrivia") != null) continue;
            Kit.Node(tb.transform, "elrivia").gameObject.SetActive(false);
            _tiles.RemoveAll(x => x.img == null);
            Keep(tb.GetComponent<Image>(), Kit.Rounded(7), new Color(1, 1, 1, 0.04f));
            // The "Selected" highlight child is saved and tinted separately from the button face.
            var cell = tb.transform.Find("Selected")?.GetComponent<Image>();
            if (cell != null) Keep(cell, Kit.Rounded(7), Theme.C(_t.accentSoft));
            _texts.RemoveAll(x => x.Item1 == null);
            // Inactive labels are included (true), so their font and size are saved too.
            foreach (TMP_Text tx in tb.GetComponentsInChildren<TMP_Text>(true))
            {
                _texts.Add((tx, tx.font, tx.fontSize));
                tx.font = Fonts.Medium;
                tx.fontSize = 14;
            }
        }
    }

    private static void Keep(Image img, Sprite sprite, Color c)
    {
        if (img == null) return;
        // Saves the current sprite, colour and type before overwriting them. Sliced mode stretches
        // the rounded sprite by its borders instead of scaling its corners.
        _tiles.Add((img, img.sprite, img.color, img.type));
        img.sprite = sprite;
        img.type = Image.Type.Sliced;
        img.color = c;
    }

    internal static void Restore()
    {
        foreach (var x in _tiles)
        {
            // Images destroyed since they were saved are skipped.
            if (x.img == null) continue;
            x.img.sprite = x.sprite; x.img.color = x.c; x.img.type = x.type;
            if (x.img.transform.Find("elrivia") is { } ov) UnityEngine.Object.Destroy(ov.gameObject);
        }
        _tiles.Clear();
        // The Unity bool check skips texts that have been destroyed.
        foreach (var x in _texts) if (x.Item1) { x.Item1.font = x.Item2; x.Item1.fontSize = x.Item3; }
        _texts.Clear();
        _l.Undo();
        // Clearing `_for` makes Tick return at its first check.
        _for = null;
    }
}
