using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Reskins Valheim's own windows and bars: the inventory's dialogs, HUD bars, main menu panels, the trader,
    // chat, console and options. The windows are made lazily, so a low-rate pass finds each window once it
    // exists. One ledger holds every change here, restored when the mod is switched off.
    internal static class Windows
    {
        /// <summary>
        /// Every change in this file is recorded on this one ledger, so Restore can undo them
        /// together.
        /// </summary>
        private static readonly Ledger _l = new Ledger();
        /// <summary>
        /// Instance IDs of windows already skinned. Restore clears it so the next pass skins them
        /// again.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();
        private static readonly Dictionary<TMP_FontAsset, Material> _outlined = new Dictionary<TMP_FontAsset, Material>();
        /// <summary>
        /// The unscaled time of the next pass.
        /// </summary>
        private static float _next;
        /// <summary>
        /// The console's "Console" tab, once built; shown per Extras.ConsoleLabel.
        /// </summary>
        private static GameObject _consoleTab;

        /// <summary>
        /// While this is null, the main menu panels are skipped.
        /// </summary>
        internal static ConfigEntry<bool> MainMenu;

        internal static void Tick(ThemeData t)
        {
            // Unscaled time keeps the pass running while the game is paused with timeScale at 0.
            // There are at most four passes a second.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;

            InventoryGui g = InventoryGui.instance;
            // A window that is hidden or not yet built isn't marked done, so it is retried on a
            // later pass.
            if (g != null)
                foreach (string path in new[] { "root/Skills", "root/Achievements", "root/Trophies",
                                                "root/SplitDialog", "root/VariantDialog" })
                    Once(g.transform.Find(path), t);
            if (g != null && g.m_textsDialog != null) Once(g.m_textsDialog.transform, t);
            // The split dialog's title gets its knot ornament.
            var dlg = !g ? null : g.transform.Find("root/SplitDialog/win_bkg") as RectTransform;
            // The child-name check keeps a second knot from being added on later passes. The knot
            // is only added while the dialog is showing.
            if (dlg != null && dlg.gameObject.activeInHierarchy && dlg.Find("elrivia-dlgknot") == null)
                _l.Own(Knots.DialogTop(dlg, -14f, Theme.C(t.accent)));

            // Stagger bar, piece health and action progress.
            Hud hud = Hud.instance;
            if (hud != null)
            {
                if (hud.m_staggerProgress != null) Once(hud.m_staggerProgress.transform, t);
                if (hud.m_pieceHealthRoot != null) Once(hud.m_pieceHealthRoot, t);
                if (hud.m_actionProgress != null) Once(hud.m_actionProgress.transform, t);
            }
            if (hud != null && hud.m_shipHudRoot != null) Once(hud.m_shipHudRoot.transform, t);

            // Main menu panels, when the option is on.
            FejdStartup fejd = FejdStartup.instance;
            if (fejd != null && MainMenu != null && MainMenu.Value)
                foreach (GameObject c in new[] { fejd.m_characterSelectScreen, fejd.m_startGamePanel, fejd.m_creditsPanel })
                    if (c != null) Once(c.transform, t);

            // The trader's shop and its list rows.
            StoreGui shop = StoreGui.instance;
            if (shop != null)
            {
                if (shop.m_rootPanel != null) Once(shop.m_rootPanel.transform, t);
                // There's no active check here: the list element is skinned once, as soon as it
                // exists.
                if (shop.m_listElement != null && _done.Add(shop.m_listElement.GetInstanceID()))
                    Skin.Apply(shop.m_listElement.transform, _l, t);
            }

            // Chat and console.
            if (Chat.instance != null && Chat.instance.m_chatWindow != null)
                ChatWindow(Chat.instance.m_chatWindow, t);
            if (Console.instance != null && Console.instance.m_chatWindow != null)
                ConsoleWindow(Console.instance.m_chatWindow, t);

            // The options dialog.
            Settings options = Settings.instance;
            if (options != null) Once(options.transform, t);
        }

        /// <summary>
        /// Uses the same once-only guard as Once, then adds the chat's own background, text
        /// outline, input and placement.
        /// </summary>
        private static void ChatWindow(Transform w, ThemeData t)
        {
            if (w == null || !w.gameObject.activeInHierarchy || !_done.Add(w.GetInstanceID())) return;
            Skin.Apply(w, _l, t);
            var bg = w.Find("root/bkg")?.GetComponent<Image>();
            if (bg != null) _l.Img(bg, Kit.Rounded(4), new Color(0f, 0f, 0f, 0.38f), Image.Type.Sliced);
            var txt = w.Find("root/Text")?.GetComponent<TMP_Text>();
            if (txt != null) { _l.Txt(txt, Fonts.Medium, 15f, Color.white); Shadow(txt); }
            WowInput(w.Find("root/ChatInput"), "Say:", t);
            // A bottom-left anchor with a centre pivot puts the chat's centre 525 by 187 px from
            // the screen's bottom-left corner. Layout mode's placement is applied after this and
            // so takes precedence.
            _l.Rect(w.Find("root") as RectTransform, r =>
            {
                r.anchorMin = r.anchorMax = Vector2.zero; r.pivot = new Vector2(0.5f, 0.5f);
                r.anchoredPosition = new Vector2(525f, 187f);
            });
            // Layout mode's placement for the chat.
            if (bg != null) { var r = w.Find("root") as RectTransform; if (r != null) Layout.Apply("chat", bg.rectTransform, 1f, false, false, r); }
        }

        // The input field: a dark slab, the label pinned at its left, the text area moved past the label.
        private static void WowInput(Transform input, string label, ThemeData t)
        {
            if (input == null) return;
            _l.Img(input.GetComponent<Image>(), Kit.Rounded(4), new Color(0f, 0f, 0f, 0.7f), Image.Type.Sliced);
            var lbl = Kit.Text(input, "elrivia-say", label, Fonts.Bold, 14f, Color.white);
            _l.Own(lbl);
            lbl.alignment = TextAlignmentOptions.Left;
            Shadow(lbl);
            var lr = lbl.rectTransform;
            lr.anchorMin = new Vector2(0f, 0f); lr.anchorMax = new Vector2(0f, 1f); lr.pivot = new Vector2(0f, 0.5f);
            lr.anchoredPosition = new Vector2(8f, 0f); lr.sizeDelta = new Vector2(44f, 0f);
            // The 44 px shift equals the label's width, so typed text starts past the label rather
            // than under it.
            _l.Rect(input.Find("Text Area") as RectTransform, ta => { ta.offsetMin = new Vector2(ta.offsetMin.x + 44f, ta.offsetMin.y); });
            // The label is skipped so it keeps its bold font. The placeholder takes the theme's
            // muted colour.
            foreach (TMP_Text p in input.GetComponentsInChildren<TMP_Text>(true))
                if (p != lbl) _l.Txt(p, Fonts.Medium, 15f, p.name == "Placeholder" ? Theme.C(t.mute) : Color.white);
        }

        // An outline so the text reads over the world behind it; one material per font, kept in _outlined.
        private static void Shadow(TMP_Text txt)
        {
            if (txt.font == null || txt.font.material == null) return;
            // A cached material that has since been destroyed reads as null and is rebuilt.
            if (!_outlined.TryGetValue(txt.font, out Material m) || m == null)
            {
                // This is a copy, so the font asset's own material is never changed. Every
                // outlined text in that font shares it.
                m = new Material(txt.font.material) { name = txt.font.name + " outlined" };
                m.EnableKeyword("OUTLINE_ON");
                m.SetFloat("_OutlineWidth", 0.15f);
                // Alpha 170 of 255 makes the outline about two-thirds opaque.
                m.SetColor("_OutlineColor", new Color32(0, 0, 0, 170));
                _outlined[txt.font] = m;
            }
            txt.fontSharedMaterial = m;
        }

        // The console: a translucent background, mono text, a Console tab, the input as in chat.
        private static void ConsoleWindow(Transform w, ThemeData t)
        {
            if (w == null || !w.gameObject.activeInHierarchy || !_done.Add(w.GetInstanceID())) return;
            Skin.Apply(w, _l, t);
            Image bg = w.GetComponent<Image>();
            if (bg != null)
            {
                Color c0 = bg.color, c = new Color(0f, 0f, 0f, 0.7f);
                // The restore step checks bg, since the console may be destroyed before the ledger
                // is undone.
                _l.Do(() => bg.color = c, () => { if (bg != null) bg.color = c0; });
            }
            foreach (TMP_Text label in w.GetComponentsInChildren<TMP_Text>(true))
                _l.Font(label, Fonts.Mono);
            if (bg != null)
            {
                var tab = Kit.Img(w, "elrivia-tab", Kit.Rounded(4), new Color(0f, 0f, 0f, 0.8f));
                _l.Own(tab);
                _consoleTab = tab.gameObject;
                // With the pivot at the bottom-left, y at -24 and a height of 24, the tab's top
                // edge meets the window's bottom edge. It hangs just below the window, 8 px in
                // from the left.
                tab.rectTransform.pivot = tab.rectTransform.anchorMin = tab.rectTransform.anchorMax = new Vector2(0f, 0f);
                tab.rectTransform.anchoredPosition = new Vector2(8f, -24f);
                tab.rectTransform.sizeDelta = new Vector2(90f, 24f);
                TMP_Text label = Kit.Text(tab.rectTransform, "T", "Console", Fonts.Bold, 12.5f, new Color(1f, 0.82f, 0f));
                label.alignment = TextAlignmentOptions.Center;
                Kit.Fill(label.rectTransform, 0f);
                ShowConsoleLabel();
            }
            WowInput(w.Find("ConsoleInput"), ">", t);
        }

        /// <summary>
        /// Shows the console's tab only while HUD/ConsoleLabel is on (off by default, and while the
        /// setting is not bound, because the tab covers the autocomplete hints).
        /// </summary>
        internal static void ShowConsoleLabel()
        {
            bool on = Extras.ConsoleLabel != null && Extras.ConsoleLabel.Value;
            if (_consoleTab != null && _consoleTab.activeSelf != on) _consoleTab.SetActive(on);
        }

        private static void Once(Transform w, ThemeData t)
        {
            if (w == null || !w.gameObject.activeInHierarchy || !_done.Add(w.GetInstanceID())) return;
            Skin.Apply(w, _l, t);
        }

        /// <summary>
        /// The ledger is undone before the outline materials are destroyed. The cache and the done
        /// set are emptied so a later pass starts afresh.
        /// </summary>
        internal static void Restore()
        {
            TextEntry.Restore();
            _l.Undo();
            _done.Clear();
            foreach (Material m in _outlined.Values) if (m != null) Object.Destroy(m);
            _outlined.Clear();
        }
    }
}
