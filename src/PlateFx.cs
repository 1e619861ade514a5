/*
 * Drives one enemy nameplate. Awake finds the plate's added children by name and decides whether
 * it is a boss plate. LateUpdate first calls Find until the plate is matched to its Character in
 * the EnemyHud table, or until it gives up. Each frame it then places the name flourishes again if
 * the name changed and pulses the boss glow. It also rewrites the HP text and resizes its backing
 * in Back when visibility or health changes.
 */
using System.Collections;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// Per-plate effects on an enemy nameplate: the flourishes beside the name, the boss plate's
/// pulsing glow and icon, and the HP readout while the creature is a boss, alerted or hovered.
/// </summary>
internal sealed class PlateFx : MonoBehaviour
{
    private TMP_Text _name, _hp, _letter;
    private RectTransform _kl, _kr;
    private Image _glow, _pic, _hpBack;
    private float _gap;
    /// <summary>
    /// _found turns true once a match is made, and also when Find gives up.
    /// </summary>
    private bool _boss, _found;
    private int _tries;
    /// <summary>
    /// -1 means the readout is hidden. These start equal to the hidden values, so nothing is
    /// written until the readout first shows.
    /// </summary>
    private int _cur = -1, _max = -1;
    private string _shown;
    private Character _c;
    private BaseAI _ai;

    private void Awake()
    {
        _name = transform.Find("Name")?.GetComponent<TMP_Text>();
        if (_name != null)
        {
            _kl = _name.transform.Find("elrivia-knot-l") as RectTransform;
            _kr = _name.transform.Find("elrivia-knot-r") as RectTransform;
        }
        var health = transform.Find("Health");
        // A plate counts as a boss plate when an "elrivia-boss" child sits under Health.
        _boss = health != null && health.Find("elrivia-boss") != null;
        // The HP text is looked for on the plate first and under Health second.
        _hp = (transform.Find("elrivia-hp") ?? health?.Find("elrivia-hp"))?.GetComponent<TMP_Text>();
        _hpBack = (transform.Find("elrivia-hpback") ?? health?.Find("elrivia-hpback"))?.GetComponent<Image>();
        _glow = health?.Find("elrivia-glow")?.GetComponent<Image>();
        _pic = health?.Find("elrivia-icon/Pic")?.GetComponent<Image>();
        _letter = health?.Find("elrivia-icon/Letter")?.GetComponent<TMP_Text>();
        // Boss plates use 14. Otherwise the gap is a third of the knot's height, so a 24-high knot
        // gives 8; without knots it is 8.
        _gap = _boss ? 14f : _kl != null ? _kl.sizeDelta.y / 3f : 8f;
    }

    // Runs each frame until this plate's entry appears in the hud table, or after 30 tries.
    private void Find()
    {
        var hud = EnemyHud.instance;
        if (hud == null) return;
        foreach (DictionaryEntry kv in EnemyBars.HudsOf(hud))
            if (EnemyBars.GuiOf(kv.Value) == gameObject)
            {
                _c = kv.Key as Character;
                break;
            }
        // Each miss adds a try, and on the 31st miss _found turns true with no character, so the
        // HP readout never shows.
        if (_c == null) { _found = ++_tries > 30; return; }
        _found = true;
        _ai = _c.GetBaseAI();
        if (_boss && _pic != null)
        {
            var icon = EnemyBars.Trophy(_c);
            _pic.sprite = icon;
            _pic.enabled = icon != null;
            if (icon == null && _letter != null) // the name's first letter, when it has no trophy
            {
                var loc = Localization.instance.Localize(_c.m_name);
                // Substring takes the first UTF-16 character of the localized name.
                _letter.text = loc.Length > 0 ? loc.Substring(0, 1) : "";
            }
        }
    }

    private void Back()
    {
        if (_hpBack == null) return;
        _hpBack.enabled = _cur >= 0;
        if (_cur < 0) return;
        var src = _hp.rectTransform;
        var back = _hpBack.rectTransform;
        float w = _hp.preferredWidth;
        back.anchorMin = src.anchorMin;
        back.anchorMax = src.anchorMax;
        back.pivot = src.pivot;
        // The backing pads the text by 12 left and right and 8 above and below. With the pivot at
        // the left, the backing moves 12 left and is 24 wider; a pivot y of 1 moves it up 8, and
        // the height grows by 16.
        back.anchoredPosition = src.anchoredPosition + new Vector2(src.pivot.x < 0.5f ? -12f : 12f, (src.pivot.y - 0.5f) * 16f);
        back.sizeDelta = new Vector2(w + 24f, src.sizeDelta.y + 16f);
    }

    private void LateUpdate()
    {
        if (!_found) Find();
        if (_name != null && _kl != null && _name.text != _shown)
        {
            _shown = _name.text;
            Kit.Flank(_kl, _kr, Kit.W(_name) / 2f, _gap, 0f);
        }
        if (_glow != null) // 2.6s period
        {
            var c = _glow.color;
            // The alpha eases between 0.3 at t = 0 and 0.55 at t = 1.3s.
            c.a = 0.3f + 0.25f * (0.5f - 0.5f * Mathf.Cos(Time.time * 2f * Mathf.PI / 2.6f));
            _glow.color = c;
        }
        if (_hp == null || _c == null) return;
        var local = Player.m_localPlayer;
        // The readout shows for bosses, for alerted AI, and for the creature the local player
        // hovers.
        bool show = _boss || (_ai != null && _ai.IsAlerted()) || (local != null && local.GetHoverCreature() == _c);
        // Health is rounded up, so 12.1 shows as 13.
        int cur = show ? Mathf.CeilToInt(_c.GetHealth()) : -1;
        int max = show ? Mathf.CeilToInt(_c.GetMaxHealth()) : -1;
        // The text is rewritten only when visibility or either value changes.
        if (cur == _cur && max == _max) return;
        _cur = cur;
        _max = max;
        _hp.text = cur < 0 ? "" : cur + " / " + max;
        Back();
    }
}
