/*
 * Restyles the inventory's split-stack dialog and the unified popup to the theme, recording their
 * edits in two Ledger instances, _split and _pop, which Restore undoes. Tick compares the current
 * split dialog and the cached popup with the objects last styled (_splitFor, _popFor). When one
 * differs, Tick undoes the old ledger and restyles the new object. Tick also makes any active
 * split dialog, or any active SplitDialog clone under the inventory, sort five above the
 * inventory's root canvas. The Harmony prefix on UnifiedPopup.Push reads the popup's static
 * instance and styles it before Push runs.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace PriteVel;

// Restyles the game's split-stack dialog and its unified popup to the
// current theme; every change goes through a ledger so it can be undone.
internal static class DialogStyle
{
    /// <summary>
    /// Last split dialog styled; comparing against it restyles once per new dialog instead of every
    /// frame.
    /// </summary>
    private static Object _splitFor;

    private static Object _popFor;

    /// <summary>
    /// Only the Push prefix fills this field; Tick never looks the popup up itself.
    /// </summary>
    private static UnifiedPopup _popup;

    internal static void Tick()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui != null && gui.m_splitDialog != null && _splitFor != gui.m_splitDialog)
        {
            // Undoes the edits recorded for the previous dialog before styling the new one.
            _split.Undo();
            _splitFor = gui.m_splitDialog;
            Split(gui.m_splitDialog.transform, Plugin.Instance.ThemeData);
        }
        if (gui != null && gui.m_splitDialog != null && gui.m_splitDialog.gameObject.activeInHierarchy)
        {
            Canvas canvas = gui.m_splitDialog.GetComponent<Canvas>();
            // Sorting is set only when the canvas isn't already overriding, so an order set
            // earlier is left alone; with no parent canvas the order is 600 + 5 = 605.
            if (canvas is { } && !canvas.overrideSorting)
            {
                canvas.overrideSorting = true;
                canvas.sortingOrder = (gui.transform.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 5;
            }
        }
        if (gui != null)
        {
            // Split dialog clones under the inventory are not m_splitDialog itself, so they are
            // found by name prefix and given the same sorting.
            for (int i = 0; i < gui.transform.childCount; i++)
            {
                Transform child = gui.transform.GetChild(i);
                if (child.gameObject.activeSelf && child.name.StartsWith("SplitDialog(Clone)"))
                {
                    Canvas canvas = child.GetComponent<Canvas>();
                    if (canvas is { } && !canvas.overrideSorting)
                    {
                        canvas.overrideSorting = true;
                        canvas.sortingOrder = (gui.transform.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 5;
                    }
                }
            }
        }
        if (_popup != null && _popFor != _popup)
        {
            _pop.Undo();
            _popFor = _popup;
            Popup(_popup.transform, Plugin.Instance.ThemeData);
        }
    }

    internal static void Restore()
    {
        _split.Undo();
        _pop.Undo();
        // Clearing both cached targets makes the next Tick or Push restyle from scratch.
        _popFor = null;
        _splitFor = null;
    }

    private static Color Solid(ThemeData t)
    {
        Color color = Theme.C(t.glass);
        // Raises the glass alpha to at least 0.97, so a glass alpha of 0.6 becomes 0.97 and
        // dialogs read as solid.
        color.a = Mathf.Max(color.a, 0.97f);
        return color;
    }

    /// <summary>
    /// Near-black text for the primary popup buttons, which get the accent fill.
    /// </summary>
    private static Color Ink => new Color(0.02f, 0.02f, 0.02f);

    private static void Split(Transform root, ThemeData t)
    {
        RectTransform panel = root.Find("win_bkg") as RectTransform;
        // Without win_bkg nothing is changed, but _splitFor already marks this dialog as handled,
        // so Tick does not retry it.
        if (panel == null)
        {
            return;
        }
        // A canvas and raycaster are added only when the dialog lacks a Canvas, and both are
        // recorded through Added. The order is five above the parent's root canvas, or 605 without
        // one.
        if (root.GetComponent<Canvas>() == null)
        {
            int? parentOrder = root.parent != null ? root.parent.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder : null;
            int order = parentOrder ?? 600;
            Canvas canvas = _split.Added<Canvas>(root.gameObject.AddComponent<Canvas>());
            canvas.overrideSorting = true;
            canvas.sortingOrder = order + 5;
            _split.Added<GraphicRaycaster>(root.gameObject.AddComponent<GraphicRaycaster>());
        }
        foreach (string name in new[] { "PanelNormalPosition", "PanelTouchPosition" })
        {
            if (root.Find(name) is RectTransform position)
            {
                _split.Rect(position, r =>
                {
                    r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                    r.anchoredPosition = Vector2.zero;
                });
            }
        }
        _split.Rect(panel, r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            // All Place coordinates below lay out inside this 400 by 236 box; the two buttons at x
            // 20 and 206, each 174 wide, leave 20 px margins and a 12 px gap.
            r.sizeDelta = new Vector2(400f, 236f);
        });
        foreach (string name in new[] { "bkg", "border", "border (1)" })
        {
            // The game's own background and borders are switched off rather than destroyed, and
            // the rounded card replaces them.
            _split.Off(panel.Find(name)?.GetComponent<Graphic>());
        }
        Image card = Kit.Box(panel, "elrivia-card", Solid(t), Theme.C(t.line2), 14f).Item1;
        _split.Own<Image>(card);
        Kit.Fill(card.rectTransform, 0f);
        // As first sibling, the card draws behind every other child of the panel.
        card.transform.SetAsFirstSibling();
        if (panel.Find("Icon_bkg") is RectTransform iconBkg)
        {
            _split.Img(iconBkg.GetComponent<Image>(), Kit.Rounded(10), Theme.C(t.raised), Image.Type.Sliced);
            _split.Rect(iconBkg, r => Place(r, 20f, 18f, 56f, 56f));
            if (iconBkg.Find("Icon") is RectTransform icon)
            {
                _split.Rect(icon, r =>
                {
                    r.anchorMin = Vector2.zero;
                    r.anchorMax = Vector2.one;
                    r.offsetMin = new Vector2(6f, 6f);
                    r.offsetMax = new Vector2(-6f, -6f);
                });
            }
        }
        if (panel.Find("Text")?.GetComponent<TMP_Text>() is { } text)
        {
            _split.Txt(text, Fonts.Bold, 18f, Color.white, FontStyles.Normal);
            _split.Align(text, TextAlignmentOptions.MidlineLeft);
            _split.Rect(text.rectTransform, r => Place(r, 90f, 20f, 290f, 26f));
        }
        if (panel.Find("amount")?.GetComponent<TMP_Text>() is { } amount)
        {
            _split.Txt(amount, Fonts.Mono, 14f, Theme.C(t.dim), FontStyles.Normal);
            _split.Align(amount, TextAlignmentOptions.MidlineLeft);
            _split.Rect(amount.rectTransform, r => Place(r, 90f, 48f, 290f, 22f));
        }
        if (panel.Find("Slider") is RectTransform slider)
        {
            _split.Rect(slider, r => Place(r, 20f, 98f, 360f, 24f));
            _split.Img(slider.Find("Background")?.GetComponent<Image>(), Kit.Rounded(5), Theme.C(t.raised), Image.Type.Sliced);
            _split.Img(slider.Find("Fill Area/Fill")?.GetComponent<Image>(), Kit.Rounded(5), Theme.C(t.accent), Image.Type.Sliced);
            RectTransform handle = slider.Find("Handle Slide Area/Handle") as RectTransform;
            if (handle != null)
            {
                _split.Img(handle.GetComponent<Image>(), Kit.Circle(), Color.white, Image.Type.Simple);
                _split.Rect(handle, r => r.sizeDelta = new Vector2(22f, -2f));
            }
            if (slider.Find("Handle Slide Area") is RectTransform slideArea)
            {
                // Insets the slide area by half the 22 px handle on each side so the handle's
                // edges stay within the track at both ends.
                _split.Rect(slideArea, r =>
                {
                    r.offsetMin = new Vector2(11f, r.offsetMin.y);
                    r.offsetMax = new Vector2(-11f, r.offsetMax.y);
                });
            }
        }
        Button(_split, panel.Find("Button_cancel") as RectTransform, 20f, 176f, 174f, 40f, Theme.C(t.raised), Color.white);
        Button(_split, panel.Find("Button_ok") as RectTransform, 206f, 176f, 174f, 40f, Theme.C(t.raised), Theme.C(t.accent));
    }

    private static void Popup(Transform root, ThemeData t)
    {
        // The popup sits under its blocking background; without that path nothing is styled.
        RectTransform popup = root.Find("PopupBlockingBackground/Popup") as RectTransform;
        if (popup == null)
        {
            return;
        }
        RectTransform bkg = popup.Find("bkg") as RectTransform;
        if (bkg != null)
        {
            _pop.Img(bkg.GetComponent<Image>(), Kit.Rounded(14), Solid(t), Image.Type.Sliced);
            _pop.Rect(bkg, r =>
            {
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
            });
            // A ring outline is layered just above bkg, ignores clicks, and is recorded through
            // Own so the ledger tracks it.
            Image line = Kit.Img(popup, "elrivia-line", Kit.Ring(14), Theme.C(t.line2), true);
            _pop.Own<Image>(line);
            Kit.Fill(line.rectTransform, 0f);
            line.raycastTarget = false;
            line.transform.SetSiblingIndex(bkg.GetSiblingIndex() + 1);
        }
        if (popup.Find("HeaderText")?.GetComponent<TMP_Text>() is { } header)
        {
            _pop.Txt(header, Fonts.Bold, 20f, Color.white, FontStyles.Normal);
            _pop.Rect(header.rectTransform, r =>
            {
                r.anchoredPosition = new Vector2(0f, -14f);
                r.sizeDelta = new Vector2(-40f, 40f);
            });
        }
        if (popup.Find("BodyText")?.GetComponent<TMP_Text>() is { } body)
        {
            _pop.Txt(body, Fonts.Medium, 15f, Theme.C(t.text), FontStyles.Normal);
        }
        // Yes, Confirm and Ok get the accent fill with dark ink, while No keeps the raised fill
        // with white text; NaN keeps each button where the game placed it.
        foreach ((string name, bool primary) in new[] { ("ButtonYes", true), ("ButtonConfirm", true), ("ButtonOk", true), ("ButtonNo", false) })
        {
            Button(_pop, popup.Find(name) as RectTransform, float.NaN, 0f, 0f, 0f, primary ? Theme.C(t.accent) : Theme.C(t.raised), primary ? Ink : Color.white);
        }
        if (popup.Find("GUIInputField") is RectTransform input)
        {
            _pop.Img(input.GetComponent<Image>(), Kit.Rounded(8), Theme.C(t.raised), Image.Type.Sliced);
            _pop.Txt(input.Find("Text Area/Text")?.GetComponent<TMP_Text>(), Fonts.Medium, 15f, Color.white, FontStyles.Normal);
            _pop.Txt(input.Find("Text Area/Placeholder")?.GetComponent<TMP_Text>(), Fonts.Medium, 15f, Theme.C(t.mute), FontStyles.Normal);
        }
    }

    // A NaN x keeps the button where the game put it and only restyles it.
    private static void Button(Ledger ledger, RectTransform button, float x, float y, float w, float h, Color fill, Color ink)
    {
        // Not every popup has every button, so a missing one is skipped.
        if (button == null)
        {
            return;
        }
        if (!float.IsNaN(x))
        {
            ledger.Rect(button, r => Place(r, x, y, w, h));
        }
        ledger.Img(button.GetComponent<Image>(), Kit.Rounded(9), fill, Image.Type.Sliced);
        ledger.Txt(button.Find("Text")?.GetComponent<TMP_Text>(), Fonts.Bold, 14f, ink, FontStyles.Normal);
    }

    private static void Place(RectTransform r, float x, float y, float w, float h)
    {
        // Pins the top-left corner at x right and y down from the parent's top-left; Place(r, 90,
        // 20, 290, 26) puts the split title 90 px in and 20 px down.
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
        r.anchoredPosition = new Vector2(x, -y);
        r.sizeDelta = new Vector2(w, h);
    }

    private static readonly Ledger _split = new Ledger();

    private static readonly Ledger _pop = new Ledger();

    [HarmonyPatch(typeof(UnifiedPopup), "Push")]
    private static class PopupShown
    {
        private static void Prefix()
        {
            // Errors are caught so a failed restyle does not stop the game's Push, and setting
            // _popFor to the failed popup stops Tick from retrying it.
            try
            {
                if (_popup == null)
                {
                    // The instance field is read through Traverse by name, and it can still be
                    // null, in which case nothing is styled on this call.
                    _popup = Traverse.Create(typeof(UnifiedPopup)).Field("instance").GetValue<UnifiedPopup>();
                }
                if (_popup != null && _popFor != _popup)
                {
                    // Tick runs here so the popup is styled before Push runs, not a frame later.
                    Tick();
                }
            }
            catch (Exception e)
            {
                _popFor = _popup;
                Log.Warn("popup restyle failed: " + e.Message);
            }
        }
    }
}
