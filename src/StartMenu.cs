using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    // The title screen restyled: the darkening removed, each entry restyled with
    // a lift on hover, and the mod and version info gathered on a card.
    internal static class StartMenu
    {
        static FejdStartup _for;
        internal static ConfigEntry<bool> On;

        static RectTransform _card;
        static TMP_Text _body, _ver;
        static bool _fitted;

        internal static void Tick(ThemeData t)
        {
            FejdStartup fs = FejdStartup.instance;
            // Turning the option off or leaving the title screen undoes every change once.
            if (fs == null || fs.m_mainMenu == null || !On.Value)
            {
                if (_for != null)
                    Restore();
                return;
            }
            // A new FejdStartup instance is restyled from scratch; the card fit waits for a later
            // tick.
            if (_for != fs)
            {
                Apply(fs, t);
                return;
            }
            // The card is sized from its text, which only has a height once it
            // has been laid out; keep trying until it has.
            if (_card != null && !_fitted && _card.gameObject.activeInHierarchy)
                Fit();
        }

        internal static void Restore()
        {
            _l.Undo();
            _for = null;
            _card = null;
        }

        static void Apply(FejdStartup fs, ThemeData t)
        {
            // Undo any earlier styling first so changes never stack on top of each other.
            Restore();
            _for = fs;
            Transform menu = fs.m_mainMenu.transform;

            Transform list = menu.Find("MenuList");
            // Missing children are skipped through the null-conditional chain; the ledger is
            // handed a null then.
            _l.Off(list?.Find("darken")?.GetComponent<Graphic>());

            Transform entries = list?.Find("MenuEntries");
            if (entries != null)
            {
                VerticalLayoutGroup vlg = entries.GetComponent<VerticalLayoutGroup>();
                if (vlg != null)
                {
                    // The original spacing is captured now so undo restores it; the lambda also
                    // guards a destroyed group.
                    float s0 = vlg.spacing;
                    // Negative spacing pulls the entries closer together.
                    _l.Do(() => vlg.spacing = -8f, () => { if (vlg != null) vlg.spacing = s0; });
                }
                MenuEntries.AddTo(entries, _l, t);
                foreach (Transform e in entries)
                    Entry(e, t);
            }

            Transform links = menu.Find("BottomLeftButtons");
            MenuEntries.AddLinks(links, _l);
            // Each link cell aligns its content middle-left.
            if (links != null)
                foreach (Transform cell in links)
                {
                    HorizontalLayoutGroup hlg = cell.GetComponent<HorizontalLayoutGroup>();
                    if (hlg == null)
                        continue;
                    TextAnchor a0 = hlg.childAlignment;
                    _l.Do(() => hlg.childAlignment = TextAnchor.MiddleLeft,
                          () => { if (hlg != null) hlg.childAlignment = a0; });
                }

            TMP_Text modded = menu.Find("modded_text")?.GetComponent<TMP_Text>();
            TMP_Text version = menu.Find("version_text")?.GetComponent<TMP_Text>();
            if (modded != null || version != null)
                Card(menu, modded, version, t);
        }

        // One menu entry: knots hidden, a Norse face, outline and animator off,
        // a tinted label and a lift on hover. The exit entry is smaller and dim.
        static void Entry(Transform e, ThemeData t)
        {
            TMP_Text label = e.Find("Text")?.GetComponent<TMP_Text>();
            if (label == null)
                return;
            _l.Hide(e.Find("LeftKnot")?.gameObject);
            _l.Hide(e.Find("RightKnot")?.gameObject);
            bool exit = e.name == "Exit";
            // The exit entry uses the dim colour and 22 instead of 28.
            _l.Txt(label, Fonts.Norse, exit ? 22f : 28f, exit ? Theme.C(t.dim) : Color.white, FontStyles.Normal);
            _l.Align(label, TextAlignmentOptions.Center);
            Outline ol = label.GetComponent<Outline>();
            if (ol != null && ol.enabled)
                _l.Do(() => ol.enabled = false, () => { if (ol != null) ol.enabled = true; });
            Animator anim = e.GetComponent<Animator>();
            if (anim != null && anim.enabled)
                _l.Do(() => anim.enabled = false, () => { if (anim != null) anim.enabled = true; });
            Tint(e.GetComponent<Button>(), label, exit ? Theme.C(t.dim) : Color.white, Theme.C(t.accent));
            // Recorded as added so undo removes the component, whose OnDestroy resets the scale.
            _l.Added(e.gameObject.AddComponent<TitleLift>());
        }

        // The button tints the label instead of its own graphic; the original
        // target, transition and colours are restored on undo.
        static void Tint(Button btn, Graphic target, Color normal, Color over)
        {
            if (btn == null)
                return;
            Graphic tg0 = btn.targetGraphic;
            Selectable.Transition tr0 = btn.transition;
            ColorBlock cb0 = btn.colors;
            ColorBlock cb = ColorBlock.defaultColorBlock;
            cb.normalColor = Color.white;
            // A white hover colour could not brighten a white label, so an over-bright colour is
            // used with a multiplier of 2 instead.
            cb.highlightedColor = (over == Color.white) ? new Color(1.6f, 1.6f, 1.6f) : over;
            cb.selectedColor = Color.white;
            cb.pressedColor = over;
            cb.colorMultiplier = (over == Color.white) ? 2f : 1f;
            cb.fadeDuration = 0.12f;
            _l.Do(() =>
            {
                btn.targetGraphic = target;
                btn.transition = Selectable.Transition.ColorTint;
                btn.colors = cb;
            }, () =>
            {
                if (btn != null)
                {
                    btn.targetGraphic = tg0;
                    btn.transition = tr0;
                    btn.colors = cb0;
                }
            });
            // Set outside the ledger, so undo does not restore the label's colour.
            target.color = normal;
        }

        // The mod-info card at the top right: a label, then copies of the modded
        // text and the version text, whose originals are hidden.
        static void Card(Transform menu, TMP_Text modded, TMP_Text version, ThemeData t)
        {
            Image card = Kit.Box(menu, "elrivia-modcard", Theme.C(t.glass), Theme.C(t.glassLine), 12f).Item1;
            // The ledger owns the card, so undo destroys it along with its text.
            _l.Own(card);
            _card = card.rectTransform;
            _body = null;
            _ver = null;
            // A new card must be fitted again, even if the previous one was.
            _fitted = false;
            RectTransform cr = card.rectTransform;
            // Pinned by its top-right corner, 40 in from the right and 34 down from the top.
            cr.pivot = cr.anchorMin = cr.anchorMax = new Vector2(1f, 1f);
            cr.anchoredPosition = new Vector2(-40f, -34f);

            TMP_Text label = Kit.Text(cr, "Label", "MODDED GAME", Fonts.Mono, 10.5f, Theme.C(t.stamina));
            label.characterSpacing = 8f;
            Kit.At(label.rectTransform, 16f, 14f, 330f, 16f);
            if (modded != null)
            {
                _l.Off(modded);
                TMP_Text body = Kit.Text(cr, "Body", modded.text, Fonts.Medium, 12.5f, Theme.C(t.dim));
                body.textWrappingMode = TextWrappingModes.Normal;
                _body = body;
            }
            if (version != null)
            {
                _l.Off(version);
                _ver = Kit.Text(cr, "Version", version.text, Fonts.Mono, 11.5f, Theme.C(t.mute));
            }
            // Size the card from its text once it is active; Tick retries otherwise.
            if (_card.gameObject.activeInHierarchy)
                Fit();
        }

        static void Fit()
        {
            float y = 34f;
            if (_body != null)
            {
                // Laid out first with a tall box so the wrapped preferred height can be measured.
                Kit.At(_body.rectTransform, 16f, y, 328f, 400f);
                _body.ForceMeshUpdate();
                float h = Mathf.Ceil(_body.preferredHeight);
                Kit.At(_body.rectTransform, 16f, y, 328f, h + 2f);
                // Each block sits below the last: label at 14, body from 34, then 8 gap; a 40-high
                // body puts the version at 82 and the card at 116.
                y += h + 8f;
            }
            if (_ver != null)
            {
                Kit.At(_ver.rectTransform, 16f, y, 328f, 18f);
                y += 20f;
            }
            _card.sizeDelta = new Vector2(360f, y + 14f);
            // An empty measured height means layout has not run yet, so Tick calls Fit again.
            _fitted = _body == null || _body.preferredHeight > 1f;
        }

        static readonly Ledger _l = new Ledger();
    }

    // Scales a menu entry up while it is hovered or selected; the scale is reset
    // when the component is disabled or destroyed.
    internal class TitleLift : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        bool _over;
        float _k;

        public void OnPointerEnter(PointerEventData _) => _over = true;
        public void OnPointerExit(PointerEventData _) => _over = false;
        /// <summary>
        /// Drops the hover state and resets the scale so an entry re-enabled later does not start
        /// lifted.
        /// </summary>
        void OnDisable() { _over = false; _k = 0f; transform.localScale = Vector3.one; }
        void OnDestroy() => transform.localScale = Vector3.one;

        void Update()
        {
            // Hover, or reached by selection (keys/gamepad) while the mouse is not
            // the active input.
            EventSystem es = EventSystem.current;
            bool pointed = _over || (es != null && es.currentSelectedGameObject == gameObject && !ZInput.IsMouseActive());
            float target = pointed ? 1f : 0f;
            // Runs on unscaled time, so it works while the game is paused; a full lift takes 0.14
            // seconds.
            float next = Mathf.MoveTowards(_k, target, Time.unscaledDeltaTime / 0.14f);
            if (next == _k)
                return;
            _k = next;
            // Smoothstep easing on the 0 to 1 progress, giving up to 5% growth.
            float e = _k * _k * (3f - 2f * _k);
            transform.localScale = Vector3.one * (1f + 0.05f * e);
        }
    }
}
