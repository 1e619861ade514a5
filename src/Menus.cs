using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;

namespace PriteVel
{
    // While our settings or the players page are open, the main menu's
    // group handler would switch the menu off; it stays interactive instead.
    [HarmonyPatch]
    internal static class MenuStaysLive
    {
        /// <summary>
        /// The game type is looked up by name once, when this class is first used.
        /// </summary>
        static readonly AccessTools.FieldRef<object, CanvasGroup> Group =
            AccessTools.FieldRefAccess<CanvasGroup>(Types.Find("UIGroupHandler"), "m_canvasGroup");

        static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Types.Find("UIGroupHandler"), "Update");

        /// <summary>
        /// This runs after every UIGroupHandler.Update, so whatever the handler set this frame is
        /// overwritten. That is why it is re-applied every frame rather than once.
        /// </summary>
        private static void Postfix(MonoBehaviour __instance)
        {
            // UIGroupHandler is how the game fades a panel, and the main
            // menu beneath us is fading while we are open: that must not
            // switch us off along with it.
            if (Settings.instance == null && !PlayersPage.Open) return;
            // Only the handler on the menu's own root is touched. Every other faded panel is left
            // to the game.
            if (Menu.instance == null || __instance.transform != Menu.instance.m_root) return;
            CanvasGroup g = Group.Invoke(__instance);
            if (g == null) return;
            g.interactable = true;
            g.blocksRaycasts = true;
        }
    }

    // The key rows' buttons are enabled, labelled and cleared here instead of
    // by the game, which works on the rows by itself; when the page goes, the
    // buttons lose their listeners and the list is emptied.
    [HarmonyPatch(typeof(KeyboardMouseSettings))]
    internal static class KeyButtons
    {
        static Button Of(KeySetting k)
            => k != null && k.m_keyTransform != null ? k.m_keyTransform.GetComponentInChildren<Button>(true) : null;

        /// <summary>
        /// Returning false skips the game's EnableKeys entirely. Rows whose transform has no Button
        /// are passed over.
        /// </summary>
        [HarmonyPatch("EnableKeys")]
        [HarmonyPrefix]
        static bool Enable(bool enable, List<KeySetting> ___m_keys)
        {
            foreach (KeySetting k in ___m_keys)
            {
                Button b = Of(k);
                if (b != null) b.interactable = enable;
            }
            return false;
        }

        [HarmonyPatch("UpdateBindings")]
        [HarmonyPrefix]
        static bool Names(List<KeySetting> ___m_keys)
        {
            foreach (KeySetting k in ___m_keys)
            {
                TMP_Text t = Of(k)?.GetComponentInChildren<TMP_Text>(true);
                if (t != null) t.text = Localization.instance.GetBoundKeyString(k.m_keyName, true);
            }
            return false;
        }

        /// <summary>
        /// The game's OnDestroy is skipped as well. The list is cleared only after the loop,
        /// because clearing it inside the foreach would throw.
        /// </summary>
        [HarmonyPatch("OnDestroy")]
        [HarmonyPrefix]
        static bool Gone(List<KeySetting> ___m_keys)
        {
            foreach (KeySetting k in ___m_keys)
            {
                Button b = Of(k);
                if (b != null) b.onClick.RemoveAllListeners();
            }
            ___m_keys.Clear();
            return false;
        }
    }

    // ─────────────────────────────────────────────────────────────────────

    // While our settings are open, the menu's own Settings button does nothing.
    [HarmonyPatch(typeof(Menu), "OnSettings")]
    internal static class OneSettings
    {
        /// <summary>
        /// Returning false skips the game's OnSettings, so a second settings page is never opened
        /// over ours.
        /// </summary>
        private static bool Prefix() { return Settings.instance == null; }
    }

    // An open dropdown's list is drawn above every other canvas.
    [HarmonyPatch(typeof(TMPro.TMP_Dropdown), "Show")]
    internal static class DropdownOnTop
    {
        internal static bool Arm;
        private static void Postfix(TMPro.TMP_Dropdown __instance)
        {
            Transform list = __instance.transform.Find("Dropdown List");
            var c = list != null ? list.GetComponent<Canvas>() : null;
            // 32600 is near the top of a canvas sortingOrder, which is at most 32767. It is also
            // above the 32001 of the takeover notice, so an open list shows over that notice too.
            if (c != null) { c.overrideSorting = true; c.sortingOrder = 32600; }
        }
    }

    // The game's start logo, cut out of its atlas into a texture of its own at a
    // fixed width.  The copy keeps its own name, so it is found again instead of
    // being made twice.
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class StartLogo
    {
        const string Name = "Valheim_DeepNorth_Logo";
        const string Copy = "elrivia-startlogo";
        internal static Sprite Sprite { get; private set; }
        const int Width = 1000;

        static void Postfix() { Grab(); }
        internal static void Grab()
        {
            // The copy is first looked for by name among loaded sprites, so a texture made earlier
            // is reused rather than built again.
            if (Sprite != null) return;
            if ((Sprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == Copy)) != null) return;
            Sprite logo = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == Name);
            // If the game's logo is not loaded yet, nothing is set and a later call tries again.
            if (logo == null) return;
            Rect r = logo.textureRect;              // the logo is a frame of the image
            Texture2D src = logo.texture;
            // The height keeps the frame's aspect. For example, a 2000 × 500 frame becomes 1000 ×
            // 250.
            int w = Width, h = Mathf.RoundToInt(w * r.height / r.width);
            RenderTexture a = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            // Scale and offset are in UV units. For example, a frame at x 1024 and 2048 wide in a
            // 4096-wide atlas gives a scale of 0.5 and an offset of 0.25.
            Graphics.Blit(src, a, new Vector2(r.width / src.width, r.height / src.height),  // the logo is the whole frame,
                                 new Vector2(r.x / src.width, r.y / src.height));           // not the rest of the atlas
            // ReadPixels reads from whichever RenderTexture is active, so the temporary one is
            // made active and the previous one is put back afterwards.
            RenderTexture m = RenderTexture.active; RenderTexture.active = a;
            var pic = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = Copy };
            pic.wrapMode = TextureWrapMode.Clamp;
            pic.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            // After this the texture is no longer readable, so its pixels cannot be fetched back
            // on the CPU.
            pic.Apply(false, true);                 // uploaded, and its CPU copy let go
            RenderTexture.active = m; RenderTexture.ReleaseTemporary(a);
            Sprite = Sprite.Create(pic, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            Sprite.name = pic.name;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Valheim's own main menu (FejdStartup), in our own palette: the type, the
    // colours and the spacing of its entries, and the modded-game note moved
    // onto a card of our own.  Everything changed is undone by Restore.
    internal static class StartMenu
    {
        static readonly Ledger _l = new Ledger();
        static FejdStartup _for;
        internal static BepInEx.Configuration.ConfigEntry<bool> On;
        static RectTransform _card;
        static TMP_Text _body, _ver;
        static bool _fitted;

        internal static void Tick(ThemeData t)
        {
            FejdStartup fs = FejdStartup.instance;
            // _for guards Restore, so leaving the menu or switching the option off undoes the
            // changes once, not every frame.
            if (fs == null || fs.m_mainMenu == null || !On.Value) { if (_for != null) Restore(); return; }
            // A new FejdStartup instance is restyled from scratch. Fitting waits until a later
            // tick.
            if (_for != fs) { Apply(fs, t); return; }
            // The card is fitted once it is shown and its text has a height.
            if (_card != null && !_fitted && _card.gameObject.activeInHierarchy)
                Fit();
        }
        internal static void Restore()
        {
            _l.Undo();                      // puts back everything that was changed
            _for = null; _card = null;
        }

        static void Apply(FejdStartup fs, ThemeData t)
        {
            // Any earlier changes are undone first, so restyling never stacks on a previous pass.
            Restore();
            _for = fs;
            Transform root = fs.m_mainMenu.transform;

            // 1) No dark plate behind the menu buttons.
            Transform list = root.Find("MenuList");
            _l.Off(list?.Find("darken")?.GetComponent<Graphic>());

            // 2) Its rows sit close together instead of spreading down the screen.
            Transform col = list?.Find("MenuEntries");
            if (col != null)
            {
                var vlg = col.GetComponent<VerticalLayoutGroup>();
                if (vlg != null)
                { float s0 = vlg.spacing; _l.Do(() => vlg.spacing = -8f, () => { if (vlg != null) vlg.spacing = s0; }); }
                // 3) Our own entries are added, then every entry gets our look.
                MenuEntries.AddTo(col, _l, t);
                foreach (Transform e in col) Entry(e, t);
            }
            // The links beneath the menu: each link's content sits on its left edge.
            Transform bl = root.Find("BottomLeftButtons");
            MenuEntries.AddLinks(bl, _l);
            if (bl != null)
                foreach (Transform link in bl)
                {
                    var h = link.GetComponent<HorizontalLayoutGroup>();
                    if (h == null) continue;
                    TextAnchor ca = h.childAlignment;
                    // ca is a fresh local in each pass of the loop, so each undo restores its own
                    // link's alignment.
                    _l.Do(() => h.childAlignment = TextAnchor.MiddleLeft,
                          () => { if (h != null) h.childAlignment = ca; });
                }

            // 3b) The modded and version notes are switched off and shown on our card instead.
            var modded = root.Find("modded_text")?.GetComponent<TMP_Text>();
            var version = root.Find("version_text")?.GetComponent<TMP_Text>();
            if (modded != null || version != null) Card(root, modded, version, t);
        }

        // One entry: its knots hidden, the word in our font (the quieter "Exit" smaller
        // and dimmer), centred, without its outline and animator, tinted by its button,
        // and lifted while pointed at.
        static void Entry(Transform e, ThemeData t)
        {
            var txt = e.Find("Text")?.GetComponent<TMP_Text>();
            if (txt == null) return;

            _l.Hide(e.Find("LeftKnot")?.gameObject);
            _l.Hide(e.Find("RightKnot")?.gameObject);

            bool quiet = e.name == "Exit";
            _l.Txt(txt, Fonts.Norse, quiet ? 22f : 28f, quiet ? Theme.C(t.dim) : Color.white);
            _l.Align(txt, TextAlignmentOptions.Center);

            var ol = txt.GetComponent<Outline>();
            // Only outlines that were on are switched off, so the undo turns back on only those.
            if (ol != null && ol.enabled) _l.Do(() => ol.enabled = false, () => { if (ol != null) ol.enabled = true; });

            // The entry's animator is stopped; the tint and the lift take its place.
            var anim = e.GetComponent<Animator>();
            if (anim != null && anim.enabled) _l.Do(() => anim.enabled = false, () => { if (anim != null) anim.enabled = true; });
            Tint(e.GetComponent<Button>(), txt, quiet ? Theme.C(t.dim) : Color.white, Theme.C(t.accent));
            _l.Added<TitleLift>(e.gameObject.AddComponent<TitleLift>());
        }

        // The button tints the word itself: as it is at rest, the accent on hover
        // and press (brightened white where the accent is white).
        static void Tint(Button btn, Graphic target, Color normal, Color over)
        {
            if (btn == null) return;
            var tg0 = btn.targetGraphic; var tr0 = btn.transition; var cb0 = btn.colors;
            var cb = ColorBlock.defaultColorBlock;
            cb.normalColor = Color.white;
            cb.highlightedColor = over == Color.white ? new Color(1.6f, 1.6f, 1.6f) : over;
            cb.selectedColor = Color.white;
            cb.pressedColor = over;
            cb.colorMultiplier = over == Color.white ? 2f : 1f;
            cb.fadeDuration = 0.12f;
            _l.Do(() => { btn.targetGraphic = target; btn.transition = Selectable.Transition.ColorTint; btn.colors = cb; },
                  () => { if (btn != null) { btn.targetGraphic = tg0; btn.transition = tr0; btn.colors = cb0; } });
            // With normalColor white, the tint multiplies this colour by white at rest. The
            // resting look is therefore this colour itself.
            target.color = normal;
        }

        // The mod-notice card, at the menu's upper right; the ledger owns it,
        // so it goes with Restore.
        static void Card(Transform menu, TMP_Text modded, TMP_Text version, ThemeData t)
        {
            // Item1 is the box's fill image, the part that holds the content.
            var box = Kit.Box(menu, "elrivia-modcard", Theme.C(t.glass), Theme.C(t.glassLine), 12f).Item1;
            _l.Own<Image>(box);
            _card = box.rectTransform;
            // The old texts are dropped so that Fit never lays out texts from an earlier card.
            _body = null; _ver = null; _card.pivot = new Vector2(1, 1);
            _card.anchorMax = _card.anchorMin = new Vector2(1, 1);
            // With pivot and anchors at the top right, this puts the card 40 left of and 34 below
            // the menu's corner.
            _card.anchoredPosition = new Vector2(-40, -34); _fitted = false;

            RectTransform c = box.rectTransform;
            var label = Kit.Text(c, "Label", "MODDED GAME", Fonts.Mono, 10.5f, Theme.C(t.stamina));
            label.characterSpacing = 8f;
            Kit.At(label.rectTransform, 16, 14, 330, 16);
            if (modded != null)
            {
                _l.Off(modded);
                _body = Kit.Text(c, "Body", modded.text, Fonts.Medium, 12.5f, Theme.C(t.dim));
                _body.textWrappingMode = TextWrappingModes.Normal;
            }
            if (version != null)
            {
                _l.Off(version);
                _ver = Kit.Text(c, "Version", version.text, Fonts.Mono, 11.5f, Theme.C(t.mute));
            }
            // A card that is not shown yet is fitted later by Tick.
            if (_card.gameObject.activeInHierarchy) Fit();
        }

        // The texts are laid out from the top down and the card's height
        // is what comes out.
        static void Fit()
        {
            float y = 34;                               // below the label
            if (_body != null)
            {
                // The body first gets a tall 400 box so its preferred height is measured at width
                // 328. It is then cut to that height. For example, a preferred height of 51.2
                // gives bh 52 and y 94. A version line then brings y to 114, and the card height
                // is 128.
                Kit.At(_body.rectTransform, 16, y, 328, 400);
                _body.ForceMeshUpdate();
                float bh = Mathf.Ceil(_body.preferredHeight);
                Kit.At(_body.rectTransform, 16, y, 328, bh + 2);
                y += bh + 8;
            }
            if (_ver != null) { Kit.At(_ver.rectTransform, 16, y, 328, 18); y += 20; }
            _card.sizeDelta = new Vector2(360, y + 14);
            // While the body has no measured height yet, this stays false and Tick calls Fit
            // again.
            _fitted = _body == null || _body.preferredHeight > 1;
        }

    }

    // A menu entry grows slightly while it is pointed at, or selected with a
    // controller; eased over 0.14 s on unscaled time, so it also runs while the
    // game is paused.
    internal class TitleLift : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        private bool _over; private float _k;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData d) { _over = true; }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData d) { _over = false; }
        /// <summary>
        /// A re-enabled entry starts at rest rather than halfway lifted.
        /// </summary>
        private void OnDisable() { _over = false; _k = 0; transform.localScale = Vector3.one; }
        private void OnDestroy() { transform.localScale = Vector3.one; }   // torn down with settings, unscaled for the rest of the menu
        private void Update()
        {
            var ev = UnityEngine.EventSystems.EventSystem.current;
            // Selection only lifts the entry while the mouse is not in use, so a clicked button
            // does not stay grown.
            bool up = _over || (ev != null && ev.currentSelectedGameObject == gameObject && !ZInput.IsMouseActive());
            // Each frame steps k by unscaledDeltaTime / 0.14, so going from 0 to 1 takes 0.14 s.
            float k = Mathf.MoveTowards(_k, up ? 1 : 0, Time.unscaledDeltaTime / .14f);
            // Once k has settled, the scale is no longer written.
            if (k == _k) return;
            // This eases with k²(3 − 2k), so the scale goes from 1 to 1.05. At k = 0.5 it is
            // 1.025.
            _k = k; transform.localScale = Vector3.one * (1 + 0.05f * (k * k * (3 - 2 * k)));
        }
    }
}
