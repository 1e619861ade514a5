/*
 * Decides, once per local character, which look preset applies and asks the player when the
 * character has none stored. Tick does real work only when Player.m_localPlayer changes. It then
 * loads that character's layout and reads the look saved under Key. A saved look is synced into
 * the config, migrated and rebuilt if needed. Without one, a default is applied, _pending is set
 * and a modal card with three choices is shown. Choose clears _pending, writes the answer back
 * through Remember, migrates, closes the card and optionally enters layout mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace PriteVel
{
    // Shown once per in-game character, the first time this version loads.
    internal static class UpdateWizard
    {
        /// <summary>
        /// Keep maps to the Classic look; Minimal and Own both map to Minimal.
        /// </summary>
        internal enum Path { Keep, Minimal, Own }

        // Remembered per character, never a global flag.
        internal const string Key = "elrivia.look";

        static RectTransform _root;
        static string _builtFor;
        /// <summary>
        /// The character the current state belongs to; Tick skips all work while it is unchanged.
        /// </summary>
        static Player _for;
        static bool _pending;

        internal static bool Pending => _pending;
        internal static bool Visible => _root != null;

        internal static void Tick()
        {
            var me = Player.m_localPlayer;

            // Everything below runs only when the local player changes, including to or from null.
            if (me == _for) return;
            _for = me;
            _pending = false;
            Close();
            if (me == null) { _builtFor = null; LayoutStore.Load((Dictionary<string, string>)null); return; }

            LayoutStore.Load(me);
            if (me.m_customData.TryGetValue(Key, out var v)
                && System.Enum.TryParse<Cfg.LookKind>(v, out var saved))
            {
                // Keep the config entry true to this character.
                if (Cfg.Look.Value != saved) Cfg.Look.Value = saved;
                if (Presets.Migrate(me.m_customData, saved == Cfg.LookKind.Classic))
                    Log.Info($"layout: {me.GetPlayerName()} moved to the {saved} preset");
                {
                    // The rebuild key is the player name plus the stored layout string. Reloading
                    // the same character with the same layout does not rebuild, while a changed
                    // name or layout does.
                    var key = me.GetPlayerName() + "\n"
                        + (me.m_customData.TryGetValue("elrivia.layout", out var lj) ? lj : "");
                    if (key != _builtFor) { _builtFor = key; Plugin.Instance.Rebuild(); }
                }
                return;
            }

            _pending = true;
            // Until the player answers, an updated install keeps the Classic look and a
            // fresh one starts on Minimal.
            var ans = Cfg.Updated ? Cfg.LookKind.Classic : Cfg.LookKind.Minimal;
            // The config is only assigned when it differs.
            if (Cfg.Look.Value != ans) Cfg.Look.Value = ans;
            ShowIf(Plugin.Headless);
        }

        internal static void Reload()
        {
            // Clearing both caches makes the following Tick treat the current player as new and
            // forces a rebuild on the saved path.
            _for = null;
            _builtFor = null;
            Tick();
        }

        internal static void Remember()
        {
            var me = Player.m_localPlayer;
            // Writes only for the character Tick last handled and only once the wizard is
            // answered, so the provisional default is never stored as a choice.
            if (me != null && me == _for && !_pending)
                me.m_customData[Key] = Cfg.Look.Value.ToString();
        }


        internal static void ShowIf(bool headless)
        {
            // Does nothing when headless, when the card already exists, or when there is no root
            // canvas.
            if (headless || Visible || Root.Canvas == null) return;
            var theme = Plugin.Instance.ThemeData;
            var panel = Kit.Node(Root.Canvas.transform, "elrivia-update-wizard");
            _root = Kit.Fill(panel, 0);

            // Its own canvas, sorted above everything else.
            var cv = panel.gameObject.AddComponent<Canvas>();
            cv.overrideSorting = true;
            cv.sortingOrder = 32004;
            panel.gameObject.AddComponent<GraphicRaycaster>();

            var dim = Kit.Img(panel, "Dim", null, new Color(0, 0, 0, 0.55f));
            Kit.Fill(dim.rectTransform, 0);
            // With the GraphicRaycaster on this canvas, the full-screen dim image takes pointer
            // hits, so clicks do not reach the UI underneath.
            dim.raycastTarget = true;

            var card = Kit.Box(panel, "Card", new Color(0.059f, 0.063f, 0.067f, 0.94f),
                Theme.C(theme.glassLine), 16).Item1.rectTransform;
            card.pivot = card.anchorMax = card.anchorMin = new Vector2(0.5f, 0.5f);
            card.anchoredPosition = Vector2.zero;
            card.sizeDelta = new Vector2(720, 250);

            var title = Kit.Text(card, "Title", "PriteVel has a new look", Fonts.Norse, 30,
                new Color(0.957f, 0.937f, 0.902f));
            Kit.At(title.rectTransform, 38, 32, 644, 36);

            var body = Kit.Text(card, "Body",
                "Keep my UI gives you the Classic preset. " +
                "Minimal keeps the screen clear: one hotbar, food and meads beside it, tools on Alt. " +
                "Change either piece by piece in Layout mode. " +
                "Items in a slot Minimal hides move to your bag.",
                Fonts.Medium, 15, Theme.C(theme.dim));
            body.textWrappingMode = TextWrappingModes.Normal;
            Kit.At(body.rectTransform, 38, 80, 644, 70);

            Buttons(card, theme);
            Log.Info("update wizard: shown");
        }

        static void Buttons(RectTransform card, ThemeData t)
        {
            // Earlier buttons or a note on the card are destroyed first, so calling this again
            // does not stack copies.
            foreach (Transform c in card)
                if (c.name.StartsWith("Btn") || c.name == "Note") Object.Destroy(c.gameObject);
            // The buttons start at 38, 256 and 474; the last ends at 682, leaving 38 to the card's
            // 720 edge.
            const float w = 208, x = 38;
            Button(card, "Btn-keep", "Keep my UI", false, x, w, t, () => Choose(Path.Keep));
            Button(card, "Btn-min", "Switch to Minimal", true, x + w + 10, w, t, () => Choose(Path.Minimal));
            Button(card, "Btn-own", "Set up my own", false, x + 2 * (w + 10), w, t, () => Choose(Path.Own));
        }

        static void Button(RectTransform parent, string name, string label, bool accent,
                           float x, float w, ThemeData t, System.Action click)
        {
            var (back, fill) = Kit.Box(parent, name,
                accent ? Theme.C(t.accent) : new Color(1f, 1f, 1f, 0.06f),
                accent ? Theme.C(t.accent) : Theme.C(t.line2), 9);
            Kit.At(back.rectTransform, x, 186, w, 44);
            back.raycastTarget = true;
            var b = back.gameObject.AddComponent<Button>();
            // The inner fill is the tint target, so hover and press states recolour it rather than
            // the outer box.
            b.targetGraphic = fill;
            b.onClick.AddListener(() => click());
            var txt = Kit.Text(back.rectTransform, "T", label, Fonts.Bold, 14,
                accent ? new Color(0.024f, 0.082f, 0.051f) : Theme.C(t.text));
            txt.alignment = TextAlignmentOptions.Center;
            Kit.Fill(txt.rectTransform, 0);
        }

        internal static void Choose(Path p)
        {
            // _pending must be cleared before Remember, which refuses to write while it is set.
            _pending = false;
            Cfg.Look.Value = p == Path.Keep ? Cfg.LookKind.Classic : Cfg.LookKind.Minimal;
            Remember();
            var me = Player.m_localPlayer;
            // Rebuild only when the preset move changed something.
            if (me != null && Presets.Migrate(me.m_customData, p == Path.Keep)) Plugin.Instance.Rebuild();
            Log.Info($"update wizard: {p}");
            Close();
            if (p == Path.Own) LayoutMode.Enter();
        }

        internal static void Close()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            _root = null;
        }
    }
}
