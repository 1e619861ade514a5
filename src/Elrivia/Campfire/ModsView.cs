using System;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia.Campfire
{
    // a janela dos modificadores do mundo, no lugar do painel de servidor original
    internal static class ModsView
    {
        private static ServerOptionsGUI Gui => Fejd.F.m_serverOptions;
        /// <summary>
        /// Read from static fields of the game's panel; empty arrays when unset so loops skip
        /// cleanly.
        /// </summary>
        private static KeyUI[] Keys => Traverse.Create(typeof(ServerOptionsGUI)).Field("m_modifiers").GetValue<KeyUI[]>() ?? new KeyUI[0];
        private static KeyButton[] Presets => Traverse.Create(typeof(ServerOptionsGUI)).Field("m_presets").GetValue<KeyButton[]>() ?? new KeyButton[0];

        private const float W = 660f;
        private static CampfireUi.Window _win;
        private static RectTransform _list;
        private static World _world;

        internal static void Hide() { if (_win != null) _win.Show(false); }

        internal static void Open(World w)
        {
            if (w == null) return;
            if (_win == null || _win.Root == null) Build();
            _world = w;
            // Wake must run before ReadKeys, since without it the fields ReadKeys fills do not
            // exist yet.
            Wake();                        // o painel do jogo precisa ter montado os campos para ler e salvar os modificadores
            Fejd.World = w;                // o mundo que o jogo vai salvar
            Gui.ReadKeys(w);               // alimenta os campos com os valores do mundo escolhido
            _win.SetTitle("Modifiers · " + w.m_name);
            _win.Show(true);
            Paint();
        }

        private static void Build()
        {
            _win = new CampfireUi.Window(CharScreen.Root, "mods", W, 860f, () => _win.Show(false));
            _win.Buttons("Cancel", "Save", Save);
            _list = ElriviaLook.Scroll(_win.Body, "list", 0f, 0f, _win.BodyW, _win.BodyH);
        }

        private static void Wake()
        {
            // Already built: toggling again is unneeded.
            if (Keys.Length > 0) return;
            // os campos so existem depois de o painel do jogo ligar uma vez: liga e devolve o estado de antes
            var panel = Fejd.F.m_startGamePanel.activeSelf;
            var owner = Gui.gameObject.activeSelf;
            Fejd.F.m_startGamePanel.SetActive(true);
            Gui.gameObject.SetActive(true);
            Gui.gameObject.SetActive(owner);
            Fejd.F.m_startGamePanel.SetActive(panel);
        }

        private static void Paint()
        {
            CampfireUi.Clear(_list);
            float w = _win.BodyW, y = 0f;

            // ---- presets: chips lado a lado, o preset aplicado aparece marcado
            var presets = Presets;
            if (presets.Length > 0)
            {
                const float gap = 6f, ch = 30f;
                float cx = 0f;
                var cur = Traverse.Create(Gui).Field("m_preset").GetValue();
                foreach (var p in presets)
                {
                    var label = Words(p.m_preset.ToString());
                    var cw = CampfireUi.BtnW(label, 13f, 12f);
                    // Wraps to a new row when the chip would pass the body width, except for the
                    // first chip of a row.
                    if (cx > 0f && cx + cw > w) { cx = 0f; y += ch + gap; }
                    var chip = CampfireUi.Box(_list, "p" + label, object.Equals(cur, p.m_preset) ? CampfireUi.White : CampfireUi.C("raised"),
                        object.Equals(cur, p.m_preset) ? CampfireUi.White : CampfireUi.LineSoft, 15);
                    CampfireUi.Place(chip.rectTransform, cx, y, cw, ch);
                    CampfireUi.Fill(CampfireUi.Text(chip.transform, label, "medium", 13f,
                        object.Equals(cur, p.m_preset) ? CampfireUi.SegInk : CampfireUi.C("dim"), 0f, 0f, cw, ch).rectTransform, 0f);
                    // The applied preset has no click handler; choosing another applies it and
                    // repaints so the mark moves.
                    if (!object.Equals(cur, p.m_preset)) { CampfireUi.On(chip, () => { Gui.OnPresetButton(p); Paint(); }); CampfireUi.HoverLine(chip, CampfireUi.C("line2")); }
                    cx += cw + gap;
                }
                y += ch + 12f;
            }

            // ---- sliders: rotulo e escala na mesma linha, ou escala embaixo quando nao cabe
            foreach (var s in Keys.OfType<KeySlider>().Where(s => s.m_modifier != 0))
            {
                var slider = Traverse.Create(s).Field("m_slider").GetValue<Slider>();
                var labels = s.m_settings.Select(o => Loc(o.m_name)).ToArray();
                var step = slider != null ? Mathf.RoundToInt(slider.value) : -1;
                const float side = 12f;
                // Each segment is at least 32 wide plus 20 padding and 2 spacing; the total
                // decides whether the scale fits beside the label.
                float width = labels.Sum(l => Mathf.Max(32f, CampfireUi.Measure(l, "medium", 12.5f) + 20f) + 2f) + 2f;
                // 190 is reserved for the label beside the scale.
                var stacked = width > w - 2 * side - 190f;   // larga demais para a linha: rotulo em cima, trilho embaixo
                var t = Row(Words(s.m_modifier.ToString()), Loc(s.m_toolTip), y, stacked ? 96f : 58f, stacked ? w - 2 * side : w - 2 * side - width - 16f);
                CampfireUi.Seg(t, stacked ? side : w - side - width, stacked ? 58f : 14f, 0f, labels, step,
                    i => { if (slider != null) slider.value = i; Paint(); }, 12.5f);
                y += t.sizeDelta.y + 6f;
            }

            // ---- bool: toggle novo no lugar do vanilla
            foreach (var b in Keys.OfType<KeyToggle>())
            {
                var toggle = Traverse.Create(b).Field("m_toggle").GetValue<Toggle>();
                var t = Row(ToggleName(b), Loc(b.m_toolTip), y, 58f, w - 2 * 12f - 60f);   // 12 de margem dos dois lados
                new CampfireUi.OnOff(t, w - 12f - 38f, 18f, toggle != null && toggle.isOn,
                    val => { if (toggle != null) toggle.isOn = val; Paint(); });
                y += 64f;
            }

            // Content height drives the scroll range.
            _list.sizeDelta = new Vector2(0f, y);
        }

        private static void Save()
        {
            _win.Show(false);
            // Sets the world again before saving, since the game saves whatever world Fejd holds.
            Fejd.World = _world;
            Fejd.F.OnServerOptionsDone();
            CharScreen.Repaint();
            CharScreen.Toast("Modifiers saved for " + _world.m_name);
        }

        // uma linha: fundo raised, borda suave, nome e dica dentro
        private static RectTransform Row(string name, string tip, float y, float h, float textW)
        {
            var t = CampfireUi.Box(_list, "r" + name, CampfireUi.C("raised"), CampfireUi.LineSoft, 10);
            t.raycastTarget = false;
            CampfireUi.Place(t.rectTransform, 0f, y, _win.BodyW, h);
            CampfireUi.Text(t.transform, name, "bold", 14f, CampfireUi.White, 12f, 6f, textW, 24f, TextAlignmentOptions.MidlineLeft);
            if (!string.IsNullOrEmpty(tip))
            {
                CampfireUi.Text(t.transform, tip, "lore", 12.5f, CampfireUi.C("mute"), 12f, 29f, textW, 24f, TextAlignmentOptions.MidlineLeft);
                CampfireUi.Tip(t, tip);
            }
            return t.rectTransform;
        }

        // o vanilla so manda a chave sem alcunha: tira o _tooltip (ou o menu_) e traduz, capitalizado de ultimo caso
        private static string ToggleName(KeyToggle t)
        {
            foreach (var k in new[] { t.m_toolTip?.Replace("_tooltip", ""), "$menu_" + t.m_enabledKey })
            {
                if (string.IsNullOrEmpty(k)) continue;
                var loc = Loc(k);
                // A result starting with "[" or "$" is treated as untranslated and the next
                // candidate is tried.
                if (!string.IsNullOrEmpty(loc) && !loc.StartsWith("[") && !loc.StartsWith("$")) return loc;
            }
            // Last resort: capitalizes the key and spaces its words; an empty key would throw
            // here.
            return Words(char.ToUpperInvariant(t.m_enabledKey[0]) + t.m_enabledKey.Substring(1));
        }

        private static string Words(string s) => Regex.Replace(s, "(?<=[a-z])([A-Z])", m => " " + m.Value.ToLowerInvariant());   // BuildCost vira "Build cost"
        /// <summary>
        /// Null becomes an empty string; without localization the key is returned unchanged.
        /// </summary>
        private static string Loc(string s) => Localization.instance == null || string.IsNullOrEmpty(s) ? s ?? "" : Localization.instance.Localize(s);
    }
}
