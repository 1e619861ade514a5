/*
 * Builds and runs a single on-screen card where the player sets how a fuel- or ingredient-using
 * station (smelter, fireplace, cooking station, shield generator, turret or fermenter) is topped
 * up from nearby chests. Show closes any earlier card, records the target component and opening
 * time, creates a centred canvas node and calls Fill. Fill destroys every child and rebuilds the
 * whole layout from the current Smelters state. The mode, switch and reset handlers change that
 * state and then call Fill again, so the card redraws in place. Tick must run every frame so the
 * card closes on distance, keys or menu changes.
 */
using Object = UnityEngine.Object;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PriteVel;

internal static class SmelterCard
{
    /// <summary>
    /// Root of the open card; non-null means a card is showing, and Fill puts all content under it.
    /// </summary>
    private static RectTransform _root;
    /// <summary>
    /// Station the card edits, read by every button handler when it fires.
    /// </summary>
    private static Component _for;
    /// <summary>
    /// Tick ignores Esc and E for 0.3 s after this time, so the key press that opened the card does
    /// not close it straight away.
    /// </summary>
    private static float _openedAt;
    /// <summary>
    /// True when opened from the inventory tab; Tick then skips the distance and E checks and
    /// closes when the inventory hides instead of when it shows.
    /// </summary>
    private static bool _fromTab;

    internal static bool Open => _root != null;

    internal static void Show(Component st, bool fromTab = false)
    {
        // Only one card exists at a time, because Show always tears down the previous one first.
        Close();
        _for = st;
        _openedAt = Time.unscaledTime;
        _fromTab = fromTab;
        var t = Plugin.Instance.ThemeData;
        _root = Kit.Node(Root.Canvas.transform, "elrivia-smelter");
        // The pivot and anchors are centred so that the sizeDelta set in Fill grows the card
        // evenly around the screen centre.
        _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
        Notices.OnTop(_root);
        _root.gameObject.AddComponent<GraphicRaycaster>();
        Fill(t);
    }

    private static void Fill(ThemeData t)
    {
        // Fill runs again after every click, so old children are cleared first to keep rows from
        // stacking.
        foreach (Transform c in _root) Object.Destroy(c.gameObject);

        var piece = _for.GetComponent<Piece>();

        var items = new List<(string, Sprite, string, Sprite)>(); // prefab, icon, name, result icon
        ItemDrop fuel = null;
        if (_for is Smelter s)
        {
            // A smelter lists its fuel first, then each conversion that has a source item.
            fuel = s.m_fuelItem;
            foreach (var p in s.m_conversion)
                if (p.m_from != null)
                    items.Add((p.m_from.gameObject.name, p.m_from.m_itemData.GetIcon(), Localization.instance.Localize(p.m_from.m_itemData.m_shared.m_name), p.m_to != null ? p.m_to.m_itemData.GetIcon() : null));
        }
        else if (_for is Fireplace fire && !fire.m_infiniteFuel)
        {
            // A fireplace with infinite fuel matches no branch, so the card shows only the header
            // and mode row.
            fuel = fire.m_fuelItem;
        }
        else if (_for is CookingStation cs)
        {
            fuel = cs.m_fuelItem;
        }
        else if (_for is ShieldGenerator g)
        {
            foreach (var fi in g.m_fuelItems)
                if (fi != null)
                    items.Add((fi.gameObject.name, fi.m_itemData.GetIcon(), Localization.instance.Localize(fi.m_itemData.m_shared.m_name), null));
        }
        else if (_for is Turret tu)
        {
            foreach (var ammo in tu.m_allowedAmmo)
                if (ammo.m_ammo != null)
                    items.Add((ammo.m_ammo.gameObject.name, ammo.m_ammo.m_itemData.GetIcon(), Localization.instance.Localize(ammo.m_ammo.m_itemData.m_shared.m_name), null));
        }
        else if (_for is Fermenter fm)
        {
            // Fermenter inputs are listed only if enabled, overridden on this station, or present
            // in chests.
            foreach (var p in fm.m_conversion)
                if (p.m_from != null && (Smelters.Takes(fm, p.m_from.gameObject.name) || Smelters.SetHere(fm, p.m_from.gameObject.name) || Smelters.InChests(fm, p.m_from.m_itemData.m_shared.m_name) > 0))
                    items.Add((p.m_from.gameObject.name, p.m_from.m_itemData.GetIcon(), Localization.instance.Localize(p.m_from.m_itemData.m_shared.m_name), p.m_to != null ? p.m_to.m_itemData.GetIcon() : null));
        }
        // Inserting at index 0 keeps fuel as the first row, marked with a grey "fuel" suffix.
        if (fuel != null)
            items.Insert(0, (fuel.gameObject.name, fuel.m_itemData.GetIcon(), Localization.instance.Localize(fuel.m_itemData.m_shared.m_name) + "  <size=80%><color=#9a9a9a>fuel</color></size>", null));

        int rows = items.Count;
        // Rows begin just below the header, take 40 px each, and leave 44 px for the footer; a
        // smelter with fuel and two ores gives 116 + 120 + 44 = 280.
        float h = 116 + rows * 40 + 44;
        _root.sizeDelta = new Vector2(380f, h);

        var bg = Kit.Box(_root, "Bg", Theme.C(t.glass), Theme.C(t.glassLine), 12f).Item1;
        Kit.Fill(bg.rectTransform); bg.raycastTarget = true;

        if (piece != null && piece.m_icon != null)
        {
            var icon = Kit.Img(_root, "Icon", piece.m_icon, Color.white);
            Kit.At(icon.rectTransform, 16, 14, 36, 36);
            icon.preserveAspect = true;
        }
        // Falls back to the component's object name when the station has no Piece.
        Kit.At(Kit.Text(_root, "Title", Localization.instance.Localize(piece != null ? piece.m_name : _for.name), Fonts.Norse, 22f, Color.white).rectTransform,
            62, 14, 270, 22);
        Kit.At(Kit.Text(_root, "Sub", $"Tops up from chests within {Cfg.StackRange.Value} m", Fonts.Medium, 12f, Theme.C(t.mute)).rectTransform,
            62, 36, 270, 18);
        Button(_root, "×", 338, 14, 28, () => { Close(); }, t);

        // Mode 0, 1 and 2 match the Type, On and Off buttons below; the matching button is
        // highlighted.
        int mode = Smelters.Mode(_for);
        var autoLabel = Kit.Text(_root, "AutoL", "Auto top-up", Fonts.Bold, 14f, Color.white);
        Kit.At(autoLabel.rectTransform, 16, 72, 120, 28);
        autoLabel.alignment = TextAlignmentOptions.Left;

        // The Type button shows "on" when automation is not paused for this station.
        bool typeOut = !Automation.Paused(_for);
        // The three 62 px buttons are placed 64 px apart at x 172, 236 and 300, so the last ends
        // at 362 inside the 380 px card.
        float bx = 172f;
        foreach (var (label, value) in new[] { ("Type · " + (typeOut ? "on" : "off"), 0), ("On", 1), ("Off", 2) })
        {
            bool on = mode == value;
            var (btn, fill) = Kit.Box(_root, "Mode", on ? Theme.C(t.accentSoft) : Theme.C(t.raised), on ? Theme.C(t.accent) : Theme.C(t.line2), 7f);
            Kit.At(btn.rectTransform, bx, 72, 62, 28);
            btn.raycastTarget = true;
            var mt = Kit.Text(btn.rectTransform, "T", label, Fonts.Medium, 11.5f, on ? Color.white : Theme.C(t.dim));
            mt.alignment = TextAlignmentOptions.Center;
            Kit.Fill(mt.rectTransform);
            mt.enableAutoSizing = true;
            mt.fontSizeMin = 9f;
            mt.fontSizeMax = 11.5f;
            // Each iteration captures its own value, so each button sets its own mode before the
            // redraw.
            btn.gameObject.AddComponent<Button>().onClick.AddListener(() => { Smelters.SetMode(_for, value); Fill(t); });
            bx += 64;
        }

        var line = Kit.Img(_root, "Line", null, Theme.C(t.line2), true);
        Kit.At(line.rectTransform, 16f, 112f, 348f, 1f);
        Knots.Divider(line, false, Theme.C(t.accent));

        // The first row starts just under the divider at y 112.
        float y = 122f;
        foreach (var (prefab, sprite, name, result) in items)
        {
            var i = Kit.Img(_root, "I", sprite, Color.white);
            Kit.At(i.rectTransform, 16, y + 4, 28, 28);
            i.preserveAspect = true;
            if (result != null)
            {
                var arrow = Kit.Text(_root, "Arrow", "→", Fonts.Medium, 13f, Theme.C(t.mute));
                Kit.At(arrow.rectTransform, 48, y, 16, 36);
                arrow.alignment = TextAlignmentOptions.Center;
                var r = Kit.Img(_root, "To", result, Color.white);
                Kit.At(r.rectTransform, 66, y + 8, 20, 20);
                r.preserveAspect = true;
            }
            // The name column moves right to 94 when the arrow and result icon fill 48–86.
            float x = result != null ? 94 : 54;
            var nm = Kit.Text(_root, "N", name, Fonts.Medium, 13f, Color.white);
            Kit.At(nm.rectTransform, x, y + 2, 180, 18);
            nm.overflowMode = TextOverflowModes.Ellipsis;
            // If the prefab cannot be resolved, the chest-count line is left empty.
            var sName = ShareName(prefab);
            Kit.At(Kit.Text(_root, "H", sName != null ? $"{Smelters.InChests(_for, sName)} in chests" : "", Fonts.Mono, 10.5f, Theme.C(t.mute)).rectTransform,
                x, y + 19, 180, 15);

            // The handler reads Takes again when clicked instead of using the on value drawn, then
            // redraws.
            Switch(_root, 318, y + 7, Smelters.Takes(_for, prefab), () => { Smelters.SetTakes(_for, prefab, !Smelters.Takes(_for, prefab)); Fill(t); }, t);
            // An override set on this station shows a clickable reset; otherwise a plain "by type"
            // label with no handler appears.
            if (Smelters.SetHere(_for, prefab))
            {
                var here = Kit.Text(_root, "Reset", "set here · <u>reset</u>", Fonts.Medium, 10.5f, Theme.C(t.accent));
                here.richText = true;
                here.alignment = TextAlignmentOptions.Right;
                Kit.At(here.rectTransform, 188, y + 8, 124, 20);
                here.raycastTarget = true;
                here.gameObject.AddComponent<Button>().onClick.AddListener(() => { Smelters.ResetTakes(_for, prefab); Fill(t); });
            }
            else
            {
                var set = Kit.Text(_root, "ByType", "by type", Fonts.Medium, 10.5f, Theme.C(t.mute));
                set.alignment = TextAlignmentOptions.Right;
                Kit.At(set.rectTransform, 188, y + 8, 124, 20);
            }
            y += 40;
        }

        Kit.At(Kit.Text(_root, "Hint", "E or Esc to close", Fonts.Mono, 10.5f, Theme.C(t.mute)).rectTransform,
            16, h - 32, 348, 18);
    }

    // The shared name an item counts under, from its prefab.
    private static string ShareName(string prefab)
    {
        // Returns null when no network scene exists or the prefab name is unknown.
        var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var drop = p != null ? p.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : null;
    }

    private static void Button(RectTransform p, string label, float x, float y, float w, Action click, ThemeData t)
    {
        var (box, _) = Kit.Box(p, "Btn", Theme.C(t.raised), Theme.C(t.line2), 7f);
        Kit.At(box.rectTransform, x, y, w, 28);
        box.raycastTarget = true;
        var l = Kit.Text(box.rectTransform, "T", label, Fonts.Bold, 15f, Color.white);
        l.alignment = TextAlignmentOptions.Center;
        Kit.Fill(l.rectTransform);
        box.gameObject.AddComponent<Button>().onClick.AddListener(() => click());
    }

    private static void Switch(RectTransform p, float x, float y, bool on, Action flip, ThemeData t)
    {
        // Accent track when on, faint white when off.
        var track = Kit.Panel(p, "Sw", on ? Theme.C(t.accent) : new Color(1, 1, 1, 0.14f), 11f);
        Kit.At(track.rectTransform, x, y, 44, 22);
        track.raycastTarget = true;
        var knob = Kit.Img(track.rectTransform, "K", Kit.Circle(), Color.white);
        // The knob sits at 24 when on and 3 when off, leaving a 3 px margin on either side of the
        // 44 px track.
        Kit.At(knob.rectTransform, on ? 24 : 3, 3, 16, 16);
        track.gameObject.AddComponent<Button>().onClick.AddListener(() => flip());
    }

    internal static void Tick()
    {
        if (_root == null) return;
        var p = Player.m_localPlayer;
        // The distance check is squared against 8 × 8 = 64 and applies only to cards opened in the
        // world.
        bool gone = p == null || _for == null || (!_fromTab && (_for.transform.position - p.transform.position).sqrMagnitude > 8f * 8f);
        // Esc always closes after the grace period; E closes only a card opened in the world.
        bool key = Time.unscaledTime - _openedAt > 0.3f && (Input.GetKeyDown(KeyCode.Escape) || (!_fromTab && Input.GetKeyDown(KeyCode.E)));
        // A card opened in the world closes when the inventory opens, a tab card closes when it
        // hides, and any menu closes both.
        if (gone || key || (!_fromTab && InventoryGui.IsVisible()) || (_fromTab && !InventoryGui.IsVisible()) || Menu.IsVisible()) Close();
    }

    internal static void Close()
    {
        // Does nothing when no card is open, so Show can call it without checks.
        if (_root != null) Object.Destroy(_root.gameObject);
        _root = null; _for = null;
    }
}
