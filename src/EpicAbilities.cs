/*
 * Mirrors the three ability slots of another mod's bar as three circles and keeps them in step
 * with it. The constructor builds all three circles hidden. Tick finds the bar under the Hud by
 * reflection and caches its slot list and the slot fields, then makes the bar invisible and lets
 * clicks pass through it. From then on each Tick copies every active slot's sprite, cooldown fill,
 * seconds and key text into the matching circle. Restore shows the bar again and clears the cached
 * bar, so the next Tick finds it and hides it once more.
 */
using System;
using System.Collections;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// EpicLoot's three ability slots, mirrored as three 44pt circles with the slot's icon, a
/// cooldown wipe, its cooldown seconds and a key badge. The original bar is made transparent
/// rather than disabled, so its own Update keeps cooldowns ticking.
/// </summary>
internal sealed class EpicAbilities
{
    private sealed class Circle
    {
        internal RectTransform Root;
        internal Image Icon, Cd;
        internal TextMeshProUGUI Key, Secs;
    }

    /// <summary>
    /// One circle per slot, indexed the same as the bar's AbilityIcons list.
    /// </summary>
    private readonly Circle[] _c = new Circle[3];
    private Component _bar;
    private CanvasGroup _hidden;
    private IList _icons;
    /// <summary>
    /// Static, so the type search runs at most once for all instances; a failed search stays cached
    /// as a null type.
    /// </summary>
    private static bool _barLooked;
    private static Type _barType;
    /// <summary>
    /// Static, and set again every time a bar is found.
    /// </summary>
    private static System.Reflection.FieldInfo _fIcon, _fCd, _fKey, _fSecs;

    /// <summary>
    /// With minimal, dock is the minimal dock's 138 × 50 Abilities area, which the three circles
    /// fill 47 apart; otherwise they sit in the old dock after its bars.
    /// </summary>
    internal EpicAbilities(RectTransform dock, ThemeData t, bool minimal = false)
    {
        for (int i = 0; i < 3; i++)
        {
            var c = _c[i] = new Circle();
            // Minimal places the circles at x 0, 47 and 94, so the third ends at 94 + 44 = 138,
            // the area's width; the old dock uses 575, 631 and 687.
            c.Root = minimal
                ? Kit.At(Kit.Node(dock, "Ability" + i), i * 47f, 3f, 44f, 44f)
                : Kit.At(Kit.Node(dock, "Ability" + i), 575 + i * 56, 34f, 44f, 44f);
            Kit.Fill(Kit.Img(c.Root, "Line", Kit.Circle(), Theme.C(t.glassLine), false).rectTransform, 0f);
            Kit.Fill(Kit.Img(c.Root, "Fill", Kit.Circle(), Theme.C(t.glass), false).rectTransform, 1f);
            c.Icon = Kit.Img(c.Root, "Icon", null, Color.white, false);
            Kit.Fill(c.Icon.rectTransform, 9f);
            c.Icon.preserveAspect = true;
            // Dark overlay at 65% alpha, wiped radially from the top, counter-clockwise, by the
            // fillAmount copied from the bar.
            c.Cd = Kit.Img(c.Root, "Cooldown", Kit.Circle(), new Color(0f, 0f, 0f, 0.65f), false);
            Kit.Fill(c.Cd.rectTransform, 1f);
            c.Cd.type = Image.Type.Filled;
            c.Cd.fillMethod = Image.FillMethod.Radial360;
            c.Cd.fillOrigin = (int)Image.Origin360.Top;
            c.Cd.fillClockwise = false;
            c.Secs = Kit.Text(c.Root, "Secs", "", Fonts.Mono, 10.5f, Theme.C(t.text));
            c.Secs.alignment = TextAlignmentOptions.Center;
            Kit.Fill(c.Secs.rectTransform, 0f);
            var keyBack = Kit.Box(c.Root, "Key", Theme.C(t.raised), Theme.C(t.line2), 5f).Item1;
            Kit.At(keyBack.rectTransform, 12f, 35f, 20f, 18f);
            c.Key = Kit.Text(keyBack.rectTransform, "K", "", Fonts.Mono, 10.5f, Theme.C(t.text));
            c.Key.alignment = TextAlignmentOptions.Center;
            Kit.Fill(c.Key.rectTransform, 0f);
            // Stays hidden until Tick finds its slot active.
            c.Root.gameObject.SetActive(false);
        }
    }

    internal void Tick()
    {
        // While no bar is found, the search runs again on every Tick.
        if (_bar == null)
        {
            if (!_barLooked)
            {
                _barLooked = true;
                _barType = Types.Find("EpicLoot.Abilities.AbilityBar");
            }
            // Passing true also searches inactive children, so a bar that is switched off is still
            // found.
            _bar = _barType != null && Hud.instance != null ? Hud.instance.GetComponentInChildren(_barType, true) : null;
            if (_bar == null)
            {
                foreach (var c in _c)
                    if (c.Root.gameObject.activeSelf) c.Root.gameObject.SetActive(false);
                return;
            }
            // If the field is missing or is not an IList, _icons stays null and every circle stays
            // hidden.
            _icons = Traverse.Create(_bar).Field("AbilityIcons").GetValue() as IList;
            var it = Types.Find("EpicLoot.Abilities.AbilityIcon");
            _fIcon = AccessTools.Field(it, "Icon");
            _fCd = AccessTools.Field(it, "CooldownProgress");
            _fKey = AccessTools.Field(it, "Binding");
            _fSecs = AccessTools.Field(it, "CooldownText");
            // An existing CanvasGroup is reused; with alpha 0 and no raycasts, the bar is
            // invisible and clicks go to whatever is behind it.
            _hidden = _bar.GetComponent<CanvasGroup>() ?? _bar.gameObject.AddComponent<CanvasGroup>();
            _hidden.alpha = 0f;
            _hidden.blocksRaycasts = false;
        }
        for (int i = 0; i < 3; i++)
        {
            var c = _c[i];
            // A slot with no list entry, or with an entry that is not a Component, counts as
            // empty.
            var ic = _icons != null && i < _icons.Count ? _icons[i] as Component : null;
            bool slot = ic != null && ic.gameObject.activeSelf;
            if (c.Root.gameObject.activeSelf != slot) c.Root.gameObject.SetActive(slot);
            if (!slot) continue;
            // A field that could not be resolved yields null, and the matching value is skipped.
            var icon = _fIcon?.GetValue(ic) as Image;
            var cd = _fCd?.GetValue(ic) as Image;
            var key = _fKey?.GetValue(ic) as Text;
            var secs = _fSecs?.GetValue(ic) as Text;
            if (icon != null && c.Icon.sprite != icon.sprite) c.Icon.sprite = icon.sprite;
            // The wipe follows the bar only while its cooldown image is active in the hierarchy;
            // otherwise 0 clears it.
            c.Cd.fillAmount = cd != null && cd.gameObject.activeInHierarchy ? cd.fillAmount : 0f;
            string s = secs != null && secs.gameObject.activeInHierarchy ? secs.text : "";
            // Each text is written only when it differs from what is already shown.
            if (c.Secs.text != s) c.Secs.text = s;
            string k = key != null ? key.text : "";
            if (c.Key.text != k) c.Key.text = k;
        }
    }

    internal void Restore()
    {
        // The bar takes clicks again as well as showing.
        if (_hidden != null) { _hidden.alpha = 1f; _hidden.blocksRaycasts = true; }
        // Clearing the bar makes the next Tick look it up again and hide it again; _hidden is
        // kept.
        _bar = null;
    }
}
