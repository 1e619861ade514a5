/*
 * Drives one progress bar on its own canvas through two phases: the game's first load, fed by
 * Startup, and joining or hosting a world, started by Begin and advanced by Tick. Detect reads the
 * game's network, player and minimap state to pick a stage. Tick then eases the bar toward that
 * stage's end, and the shown value never moves backward. Preview fakes a timed run over the same
 * stage table. Paint writes the texts, the percent and the fill width. End hides the canvas and
 * Unload destroys it.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia.Campfire
{
    // a tela de loading: um relogio so, da barra do carregamento inicial ate a entrada no mundo
    // valheim so sabe dizer em que etapa esta; por dentro de cada etapa a barra corre suave e satura perto do proximo marco
    internal static class LoadBar
    {
        /// <summary>
        /// The declaration order matters, because Tick compares stages with &gt; and Stages is
        /// indexed by (int)stage.
        /// </summary>
        private enum Stage { Connecting, Password, Receiving, Map, Entering, Done }

        /// <summary>
        /// From and To are bar fractions and Part is the time constant in seconds. Ready has From
        /// equal to To, which Preview uses to skip it.
        /// </summary>
        private static readonly (float From, float To, float Part, string Name)[] Stages =
        {
            (0.00f, 0.10f, 2f,  "Connecting"),
            (0.10f, 0.12f, 1f,  "Waiting for the password"),
            (0.12f, 0.45f, 6f,  "Receiving the world"),
            (0.45f, 0.55f, 2f,  "Drawing the map"),
            (0.55f, 0.99f, 12f, "Entering the world"),
            (1.00f, 1.00f, 0.4f, "Ready")
        };

        private static bool _active, _hosting, _sawZNet, _builtAtStartup;
        private static string _title, _who;
        private static Stage _stage;
        /// <summary>
        /// Starting _startupAt at -10 means the half-second grace in Tick has already expired
        /// before Startup is ever called.
        /// </summary>
        private static float _shown, _stageTime, _doneAt, _startupAt = -10f;

        private static RectTransform _root, _fill;
        private static TextMeshProUGUI _stageText, _titleText, _pctText;

        internal static void Begin(string title, bool hosting)
        {
            // With the option off, nothing is set, so Tick stays idle.
            if (!Module.LoadingScreen.Value) return;
            _active = true; _hosting = hosting; _sawZNet = false;
            _title = title;
            // A host has no connection phase, so the bar starts at Receiving and at 0.12.
            _stage = hosting ? Stage.Receiving : Stage.Connecting;
            _shown = Stages[(int)_stage].From; _stageTime = 0f; _doneAt = 0f;
            _who = CharScreen.Selected?.GetName();
            // Dropping a canvas built at startup makes the next Tick build a fresh one with
            // Build(false).
            if (_root != null && _builtAtStartup) { Object.Destroy(_root.root.gameObject); _root = null; }
        }

        internal const float PreviewSecs = 6f;
        internal static float PreviewUntil;

        // mostra a barra correndo por alguns segundos, sem ir ao mundo
        internal static void Preview()
        {
            if (!Module.On || !Module.LoadingScreen.Value || _active || Hud.instance == null) return;
            PreviewUntil = Time.unscaledTime + PreviewSecs;
            if (_root != null && _builtAtStartup) { Object.Destroy(_root.root.gameObject); _root = null; } // refaz na paleta nova
        }

        private static void TickPreview()
        {
            if (_root == null) Build(false);
            _root.gameObject.SetActive(true);
            _root.SetAsLastSibling();
            // Elapsed preview time as a fraction; with 3 s left of 6, p = 0.5.
            var p = Mathf.Clamp01(1f - (PreviewUntil - Time.unscaledTime) / PreviewSecs);
            _shown = p;
            // This picks the last stage whose From is at or below p, skipping Ready. For p = 0.5
            // that is "Drawing the map", since Entering starts at 0.55.
            var stage = Stages.LastOrDefault(s => s.From <= p && s.To > s.From).Name ?? Stages[0].Name;
            Paint(ZNet.instance != null ? ZNet.instance.GetWorldName() : "Valheim", Player.m_localPlayer?.GetPlayerName() + " · " + stage + "… (preview)");
        }

        internal static void Tick()
        {
            if (!Module.LoadingScreen.Value) { _active = false; PreviewUntil = 0f; return; }
            // While a preview runs, the real load state is not read at all.
            if (Time.unscaledTime < PreviewUntil) { TickPreview(); return; }                         // a previa ganha da deteccao
            if (!_active)
            {
                // sem carregamento: o Startup religa enquanto o jogo o chamar; so esconde meio segundo depois da ultima chamada
                if (_root != null && Time.unscaledTime - _startupAt > 0.5f) _root.gameObject.SetActive(false);
                return;
            }

            var stage = Detect();
            if (stage == null) { End(); return; }   // a conexao caiu: para o relogio

            if (stage != _stage)
            {
                // Moving to a later stage jumps the bar at least to that stage's start. Moving to
                // an earlier one leaves the value alone.
                if (stage > _stage) _shown = Mathf.Max(_shown, Stages[(int)stage].From);   // avanco nunca andaria para tras
                _stage = stage.Value; _stageTime = 0f;
            }
            // The step is capped at 0.25 s, so one long frame cannot jump the bar.
            _stageTime += Mathf.Min(Time.unscaledDeltaTime, 0.25f);

            var (from, to, part, _) = Stages[(int)_stage];
            // The bar approaches `to` without reaching it. In Receiving after 6 s: 0.45 - 0.33 ×
            // e^-1 ≈ 0.329. A Part below 0.1 is raised to 0.1.
            var inner = to - (to - from) * Mathf.Exp(-_stageTime / Mathf.Max(0.1f, part));
            _shown = Mathf.Max(_shown, _stage == Stage.Done ? 1f : inner);

            if (_root == null) Build(false);
            _root.gameObject.SetActive(true);
            HideMenuLoadingText();
            _root.SetAsLastSibling();               // por cima do preto e do mapa
            // The stage line has no trailing ellipsis for Password or Done.
            var what = _stage == Stage.Password ? "Waiting for the password" : Stages[(int)_stage].Name + (_stage == Stage.Done ? "" : "…");
            Paint(_title ?? "", string.IsNullOrEmpty(_who) ? what : _who + " · " + what);

            if (_stage == Stage.Done)
            {
                // A _doneAt of 0 means not yet stamped. The bar holds at 100% for half a second
                // before End.
                if (_doneAt == 0f) _doneAt = Time.unscaledTime;
                if (Time.unscaledTime - _doneAt > 0.5f) End();
            }
        }

        // a barra do carregamento inicial do jogo, antes de qualquer mundo
        internal static void Startup(float progress, TMP_FontAsset vanillaFont)
        {
            // During a world load, calls from the startup phase are ignored.
            if (_active) return;
            if (vanillaFont != null && CampfireUi.Fallback == null) CampfireUi.Fallback = vanillaFont;
            if (_root == null) Build(true);
            _startupAt = Time.unscaledTime;
            // This records whether the bar was already showing before this call.
            bool was = _root.gameObject.activeSelf;
            _root.gameObject.SetActive(true);
            _root.SetAsLastSibling();
            // If the bar was hidden before this call the old value is dropped; otherwise progress
            // never moves backward.
            _shown = Mathf.Max(was ? _shown : 0f, Mathf.Clamp01(progress));
            Paint("Valheim", "Loading the game…");
        }

        // esconde o texto de loading do menu, que ficaria por baixo da barra
        private static void HideMenuLoadingText()
        {
            var fej = FejdStartup.instance;
            if (fej == null) return;
            // Reads the private m_loading object of the main menu through Harmony reflection.
            var loading = HarmonyLib.Traverse.Create(fej).Field("m_loading").GetValue<GameObject>();
            var text = loading != null ? loading.transform.Find("Text") : null;
            if (text != null && text.gameObject.activeSelf) text.gameObject.SetActive(false);
        }

        private static void Paint(string title, string stage)
        {
            CampfireUi.SetShadowed(_titleText, title);
            CampfireUi.SetShadowed(_stageText, stage);
            // Rounds to whole percent, for example 0.329 gives "33%".
            CampfireUi.Set(_pctText, $"{Mathf.RoundToInt(_shown * 100f)}%");
            // The fill spans from x = 0 to _shown, because its anchors and offsets are zeroed in
            // Build.
            _fill.anchorMax = new Vector2(Mathf.Clamp01(_shown), 1f);
        }

        // null quando a conexao falhou ou o ZNet sumiu depois de ter aparecido
        private static Stage? Detect()
        {
            var net = ZNet.instance;
            // Until ZNet first appears the current stage is kept. Once it has been seen and then
            // vanishes, null ends the bar.
            if (net == null) return _sawZNet ? (Stage?)null : _stage;
            _sawZNet = true;
            // A local player existing means the world is entered, whatever the other states say.
            if (Player.m_localPlayer != null) return Stage.Done;

            if (!_hosting)
            {
                var status = ZNet.GetConnectionStatus();
                // Any status other than Connected, Connecting or None counts as a failed join.
                if (status != ZNet.ConnectionStatus.Connected && status != ZNet.ConnectionStatus.Connecting && status != ZNet.ConnectionStatus.None)
                    return null;
                if (net.InPasswordDialog()) return Stage.Password;
                // With no world data yet, the stage is Receiving only once the connection is
                // established.
                if (ZNet.World == null) return status == ZNet.ConnectionStatus.Connected ? Stage.Receiving : Stage.Connecting;
            }

            var map = Minimap.instance;
            // A minimap is ready only when its private m_hasGenerated flag is set. Until then the
            // stage is Map if world data exists, otherwise Receiving.
            if (map == null || !HarmonyLib.Traverse.Create(map).Field("m_hasGenerated").GetValue<bool>())
                return ZNet.World == null ? Stage.Receiving : Stage.Map;
            return Stage.Entering;
        }

        internal static void Unload()
        {
            _active = false;
            PreviewUntil = 0f;
            // Unlike End, this destroys the whole canvas and cancels any preview.
            if (_root != null) Object.Destroy(_root.root.gameObject);
            _root = null;
        }

        private static void End()
        {
            _active = false;
            // The canvas is kept, so the next Tick or Startup reuses it.
            if (_root != null) _root.gameObject.SetActive(false);
        }

        private static void Build(bool startup)
        {
            _builtAtStartup = startup;
            _root = CampfireUi.MakeCanvas("CampfireLoadBar", 31999, false);
            CampfireUi.Fill(CampfireUi.Img(_root, CampfireUi.Gradient("load-v", true, new (float, Color)[]
            {
                (0f, CampfireUi.NoColor), (0.45f, CampfireUi.NoColor), (1f, new Color(0.02f, 0.02f, 0.024f, 0.85f))
            }), CampfireUi.White, "Vignette").rectTransform, 0f);

            var box = CampfireUi.At(CampfireUi.Node(_root, "load"), 0.5f, 0f, 0f, 175f, 1100f, 130f);
            _titleText = CampfireUi.Shadowed(box, "", "title", 46f, CampfireUi.White, 0f, -8f, 1100f, 70f, TextAlignmentOptions.Center);
            _stageText = CampfireUi.Shadowed(box, "", "lore", 16f, CampfireUi.C("dim"), 0f, 58f, 1100f, 26f, TextAlignmentOptions.Center);

            var bar = CampfireUi.Box(box, "bar", new Color(0f, 0f, 0f, 0.55f), CampfireUi.C("line2"), 5);
            bar.raycastTarget = false;
            CampfireUi.Place(bar.rectTransform, 0f, 92f, 1100f, 10f);
            var mask = CampfireUi.Fill(CampfireUi.Node(bar.transform, "mask"), 1f);
            // Clips the fill to the bar's rectangle.
            mask.gameObject.AddComponent<RectMask2D>();
            _fill = CampfireUi.Img(mask, CampfireUi.Gradient("load-fill", false, new (float, Color)[]
            {
                (0f, CampfireUi.C("ember")), (1f, CampfireUi.C("stamina"))
            }), CampfireUi.White, "fill").rectTransform;
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = new Vector2(0f, 1f);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;

            _pctText = CampfireUi.Text(box, "", "mono", 12f, CampfireUi.C("mute"), 0f, 106f, 1100f, 22f, TextAlignmentOptions.Center);
        }
    }
}
