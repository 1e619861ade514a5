using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>Watches for Valheim's own windows (inventory, character select, start menu) and
/// applies the Elrivia skin the first time each instance is seen.</summary>
internal static class Windows
{
    /// <summary>Whether the main menu's panels are skinned too.</summary>
    internal static ConfigEntry<bool> MainMenu;

    /// <summary>
    /// Holds every change made to Valheim's windows, so Restore can undo them all.
    /// </summary>
    private static readonly Ledger _l = new();
    /// <summary>
    /// Instance ids of windows already skinned, so a window is skinned once per instance. A window
    /// recreated later gets a new id and is skinned again.
    /// </summary>
    private static readonly HashSet<int> _done = new();

    private static float _next;

    internal static void Tick(ThemeData t)
    {
        if (Time.unscaledTime < _next) return;
        // Scans four times a second by unscaled time, so the scan keeps running while the game is
        // paused.
        _next = Time.unscaledTime + 0.25f;

        InventoryGui inv = InventoryGui.instance;

        // Inventory windows.
        if (inv != null)
        {
            foreach (string path in new[] { "root/Skills", "root/Achievements", "root/Trophies", "root/SplitDialog", "root/VariantDialog" })
                Once(inv.transform.Find(path), t);
        }
        if (inv != null && inv.m_textsDialog != null)
            Once(inv.m_textsDialog.transform, t);

        // The split amount dialog: while it is open, its window gets the knot ornament on top.
        RectTransform splitWin = inv != null ? inv.transform.Find("root/SplitDialog/win_bkg") as RectTransform : null;
        // The "elrivia-dlgknot" check keeps the ornament from being added again on every tick
        // while the dialog is open.
        if (splitWin != null && splitWin.gameObject.activeInHierarchy && splitWin.Find("elrivia-dlgknot") == null)
            _l.Own(Knots.DialogTop(splitWin, -14f, Theme.C(t.accent)));

        // World widgets.
        Hud hud = Hud.instance;
        if (hud != null)
        {
            if (hud.m_staggerProgress != null)
                Once(hud.m_staggerProgress.transform, t);
            if (hud.m_pieceHealthRoot != null)
                Once(hud.m_pieceHealthRoot, t);
            if (hud.m_actionProgress != null)
                Once(hud.m_actionProgress.transform, t);
        }
        // The ship's HUD.
        if (hud != null && hud.m_shipHudRoot != null)
            Once(hud.m_shipHudRoot.transform, t);

        // The main menu's panels, when opted in.
        FejdStartup fs = FejdStartup.instance;
        // The main menu is skinned only when MainMenu is bound and on; while it is unbound, its
        // panels are skipped.
        if (fs != null && MainMenu != null && MainMenu.Value)
        {
            foreach (GameObject o in new[] { fs.m_characterSelectScreen, fs.m_startGamePanel, fs.m_creditsPanel })
                if (o != null) Once(o.transform, t);
        }
        // Valheim's store: its panel and the list element its entries are made from.
        StoreGui store = StoreGui.instance;
        if (store != null)
        {
            if (store.m_rootPanel != null)
                Once(store.m_rootPanel.transform, t);
            // The list element is a template that is usually inactive, so it bypasses Once's
            // active check. It gets its own entry in _done so entries cloned from it come out
            // already skinned.
            if (store.m_listElement != null && _done.Add(store.m_listElement.GetInstanceID()))
                Skin.Apply(store.m_listElement.transform, _l, t);
        }

        // Chat window.
        if (Chat.instance != null && Chat.instance.m_chatWindow != null)
            ChatWindow(Chat.instance.m_chatWindow, t);

        // The developer console.
        if (Console.instance != null && Console.instance.m_chatWindow != null)
            ConsoleWindow(Console.instance.m_chatWindow, t);

        // Valheim's settings window.
        Settings st = Settings.instance;
        if (st != null)
            Once(st.transform, t);
    }

    /// <summary>Once per chat window: a dark panel under its lines, outlined Medium text,
    /// and the input boxed with the 'Say:' label and its text indented.</summary>
    private static void ChatWindow(Transform w, ThemeData t)
    {
        // The window is only marked as done while it is active, so a window that is still hidden
        // is tried again on a later tick.
        if (w == null || !w.gameObject.activeInHierarchy || !_done.Add(w.GetInstanceID())) return;
        Skin.Apply(w, _l, t);

        // A dark, see-through panel under the lines.
        if (w.Find("root/bkg")?.GetComponent<Image>() is { } bg)
            _l.Img(bg, Kit.Rounded(4), new Color(0f, 0f, 0f, 0.38f), Image.Type.Sliced);

        if (w.Find("root/Text")?.GetComponent<TMP_Text>() is { } text)
        {
            _l.Txt(text, Fonts.Medium, 15, Color.white);
            Shadow(text);
        }

        WowInput(w.Find("root/ChatInput"), "Say:", t);

        // The window anchored to the bottom left corner, centred on a fixed point.
        _l.Rect(w.Find("root") as RectTransform, r =>
        {
            // Anchors and pivot are set before the position, so (525, 187) is measured from the
            // bottom left corner to the window's centre.
            r.anchorMin = r.anchorMax = Vector2.zero;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(525f, 187f);
        });
    }

    /// <summary>Once per console window: a dark background, Mono text, a 'Console' tab
    /// above the window and the input boxed with a '>' prompt.</summary>
    private static void ConsoleWindow(Transform w, ThemeData t)
    {
        if (w == null || !w.gameObject.activeInHierarchy || !_done.Add(w.GetInstanceID())) return;
        Skin.Apply(w, _l, t);

        Image bg = w.GetComponent<Image>();
        if (bg != null)
        {
            Color orig = bg.color;
            Color dark = new Color(0f, 0f, 0f, 0.7f);
            // The undo checks for null because the console may be gone when Restore runs.
            _l.Do(() => bg.color = dark, () => { if (bg != null) bg.color = orig; });
        }

        foreach (TMP_Text x in w.GetComponentsInChildren<TMP_Text>(true))
            _l.Font(x, Fonts.Mono);

        if (bg != null)
        {
            // The 'Console' tab above the window's bottom left corner.
            Image tab = Kit.Img(w, "elrivia-tab", Kit.Rounded(4), new Color(0f, 0f, 0f, 0.8f), false);
            // The tab is owned by the ledger, so Restore removes it along with the other changes.
            _l.Own(tab);
            RectTransform tr = tab.rectTransform;
            tr.pivot = tr.anchorMax = tr.anchorMin = new Vector2(0, 0);
            // A y of -24 with a height of 24 puts the tab's top edge on the window's bottom edge.
            tr.anchoredPosition = new Vector2(8, -24);
            tr.sizeDelta = new Vector2(90, 24);
            TMP_Text lb = Kit.Text(tr, "T", "Console", Fonts.Bold, 12.5f, new Color(1f, 0.82f, 0f));
            lb.alignment = TextAlignmentOptions.Center;
            Kit.Fill(lb.rectTransform, 0);
        }

        WowInput(w.Find("ConsoleInput"), ">", t);
    }

    private static void Once(Transform w, ThemeData t)
    {
        if (w == null || !w.gameObject.activeInHierarchy || !_done.Add(w.GetInstanceID())) return;
        Skin.Apply(w, _l, t);
    }

    /// <summary>The input row shared by chat and console: a dark box, a bold outlined label
    /// on its left and the typed text indented past it.</summary>
    private static void WowInput(Transform input, string label, ThemeData t)
    {
        // A window without this input row only gets its other changes.
        if (input == null) return;
        _l.Img(input.GetComponent<Image>(), Kit.Rounded(4), new Color(0f, 0f, 0f, 0.7f), Image.Type.Sliced);

        TextMeshProUGUI lbl = Kit.Text(input, "elrivia-say", label, Fonts.Bold, 14f, Color.white);
        _l.Own(lbl);
        lbl.alignment = TextAlignmentOptions.MidlineLeft;
        Shadow(lbl);
        RectTransform lr = lbl.rectTransform;
        lr.anchorMin = new Vector2(0, 0);
        lr.anchorMax = new Vector2(0, 1);
        lr.pivot = new Vector2(0, 0.5f);
        lr.anchoredPosition = new Vector2(8, 0);
        // The label is 44 wide, the same 44 the text area is moved over by below; changing one
        // means changing the other.
        lr.sizeDelta = new Vector2(44, 0);

        // Typed text begins to the label's right, in Medium 15; the placeholder in the theme's muted colour.
        _l.Rect(input.Find("Text Area") as RectTransform, ta =>
        {
            // Adds to the current left offset rather than setting it, so the 44 goes on top of
            // Valheim's own padding.
            ta.offsetMin = new Vector2(ta.offsetMin.x + 44, ta.offsetMin.y);
        });
        foreach (TMP_Text x in input.GetComponentsInChildren<TMP_Text>(true))
            if (x != lbl) _l.Txt(x, Fonts.Medium, 15, x.name == "Placeholder" ? Theme.C(t.mute) : Color.white);
    }

    /// <summary>Gives a text an outlined copy of its font's material, made once per font.</summary>
    private static readonly Dictionary<TMP_FontAsset, Material> _outlined = new();

    private static void Shadow(TMP_Text x)
    {
        if (x.font == null || x.font.material == null) return;
        // A cached material that has since been destroyed compares equal to null under Unity's
        // rules, so it is made again.
        if (!_outlined.TryGetValue(x.font, out Material m) || m == null)
        {
            m = new Material(x.font.material) { name = x.font.name + " outlined" };
            m.EnableKeyword("OUTLINE_ON");
            m.SetFloat("_OutlineWidth", 0.15f);
            m.SetColor("_OutlineColor", new Color32(0, 0, 0, 170));
            _outlined[x.font] = m;
        }
        // The outlined material replaces the shared one and is not logged in the ledger.
        x.fontSharedMaterial = m;
    }

    internal static void Restore()
    {
        // TextEntry is restored before the ledger is undone.
        TextEntry.Restore();
        _l.Undo();
        // Clearing the ids lets the next Tick skin every window afresh.
        _done.Clear();
        foreach (Material m in _outlined.Values)
            if (m != null) UnityEngine.Object.Destroy(m);
        _outlined.Clear();
    }
}
