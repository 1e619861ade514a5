/*
 * Builds a raid warning card under the given parent and keeps it in step with the game's active
 * random event. Tick is meant to run every frame: it decides whether the card should show from the
 * event, the boss bar, the inventory and minimap, and the FakeUntil preview. When the event text
 * changes, Layout resizes the card around it. Presence in _a then eases in or out, and Pulse
 * animates the glow and swords and drains the bar as the event runs. Destroy removes the whole
 * card.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

// Valheim's own event bar rebuilt: the warning that slides down when a raid is
// coming, in the same ember dress as the skill banner. The game never
// localizes event names, so this one does.
internal sealed class RaidBanner
{
    /// <summary>
    /// Fixed card height, and the gap between the screen's top edge and the card's top.
    /// </summary>
    private const float H = 77f;
    private const float Top = 84f;

    private readonly RectTransform _root, _bar, _fill;
    private readonly CanvasGroup _group;
    private readonly Image _glow, _swL, _swR;
    private readonly TextMeshProUGUI _head, _name;

    private string _text;
    private float _a;       // displayed presence, 0..1
    private float _barW;
    /// <summary>
    /// While unscaled time is below this, Tick shows the card with fixed text. The bar drains
    /// across the last 8 s before this moment.
    /// </summary>
    internal static float FakeUntil; // shown anyway until then

    /// <summary>
    /// Stays true through the fade-out, not only while fully shown.
    /// </summary>
    internal bool Shown => _a > 0f;

    internal RaidBanner(Transform parent, ThemeData t)
    {
        _root = Kit.Node(parent, "Raid");
        // Anchored top-centre with its pivot on its own top edge, so -Top puts the card's top 84
        // px below the screen's top.
        _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 1f);
        _root.anchoredPosition = new Vector2(0f, -Top);
        _root.sizeDelta = new Vector2(300f, H);
        _group = _root.gameObject.AddComponent<CanvasGroup>();
        // Never blocks clicks, even when shown.
        _group.blocksRaycasts = false;
        _group.alpha = 0f;
        var ember = Theme.C(t.ember);

        _glow = Kit.Panel(_root, "Glow", new Color(ember.r, ember.g, ember.b, .06f), 17f);
        var gr = _glow.rectTransform;
        gr.anchorMin = Vector2.zero; gr.anchorMax = Vector2.one;
        // The glow reaches 5 px past the card on every side.
        gr.offsetMin = new Vector2(-5, -5); gr.offsetMax = new Vector2(5, 5);

        var card = Kit.Box(_root, "Card",
            new Color(.078f, .078f, .086f, .88f), new Color(ember.r, ember.g, ember.b, .45f), 12f).Item1;
        var cr = card.rectTransform;
        cr.anchorMin = Vector2.zero; cr.anchorMax = Vector2.one;
        cr.offsetMin = cr.offsetMax = Vector2.zero;

        _head = Kit.Text(_root, "Head", "RAID", Fonts.Mono, 11f, ember);
        _head.alignment = TextAlignmentOptions.Center;
        _head.characterSpacing = 20f;

        // ⚔ RAID ⚔
        _swL = Kit.IconImg(_root, "sword", ember, 13f);
        _swR = Kit.IconImg(_root, "sword", ember, 13f);
        // A negative x scale mirrors the second sword so the pair faces inward.
        _swR.rectTransform.localScale = new Vector3(-1, 1, 1);

        _name = Kit.Text(_root, "Name", "", Fonts.Bold, 24f, Color.white);
        _name.alignment = TextAlignmentOptions.Center;
        _bar = Kit.Box(_root, "Bar", new Color(1, 1, 1, .10f), new Color(0, 0, 0, 0), 2f).Item1.rectTransform;
        _fill = Kit.Panel(_bar, "Fill", ember, 2f).rectTransform;
        _fill.anchorMin = Vector2.zero;
        // anchorMax.x starts at 0, so the fill has no width until Pulse sets it to the fraction
        // left.
        _fill.anchorMax = new Vector2(0, 1);
        _fill.pivot = new Vector2(0, 0.5f);
        _fill.offsetMin = _fill.offsetMax = Vector2.zero;
        // the gold shimmer rides on the fill, cropped to its width
        var sh = Kit.Panel(_fill, "Amber", Theme.C(t.stamina), 2f).rectTransform;
        // This covers the right half of the fill and, as its child, shrinks with it.
        sh.anchorMin = new Vector2(.5f, 0f);
        sh.anchorMax = Vector2.one;
        sh.offsetMin = sh.offsetMax = Vector2.zero;
        _root.gameObject.SetActive(false);
        // Hidden until a raid, but still pickable in Layout Mode.
        PriteVel.Layout.Apply("raid", _root, 1f, true, false, null, true);
    }

    /// <summary>
    /// Last fraction drawn. -2 can never come out of Pulse, which gives -1 or 0..1, so the first
    /// Pulse after a layout always redraws.
    /// </summary>
    private float _left = -2f;

    private void Layout(string text)
    {
        // the game leaves the event name's own material alone, and the theme's
        // font never lands on it, so take it from the vanilla bar
        var f = Hud.instance != null && Hud.instance.m_eventName != null ? Hud.instance.m_eventName.font : null;
        if (f != null && _name.font != f)
        {
            _name.font = f;
            Shadow(_name);
        }
        _text = text;
        _name.text = text;
        _name.ForceMeshUpdate();
        var w = Mathf.Ceil(_name.preferredWidth);
        // The card is never under 300 px wide and otherwise keeps 30 px either side of the name. A
        // 280 px name gives a 340 px card and a 280 px bar.
        var card = Mathf.Max(300f, w + 60f);
        _root.sizeDelta = new Vector2(card, H);
        var hw = Mathf.Ceil(_head.GetPreferredValues("RAID").x);
        Kit.At(_head.rectTransform, (card - hw - 8f) / 2f, 8f, hw + 8f, 16f);
        // The two sword offsets mirror each other around the card's centre, on either side of the
        // head word.
        Kit.At(_swL.rectTransform, (card - hw) / 2f - 8f - 13f, 9.5f, 13f, 13f);
        Kit.At(_swR.rectTransform, (card + hw) / 2f + 8f + 13f, 9.5f, 13f, 13f);
        Kit.At(_name.rectTransform, 0f, 24f, card, 30f);
        _barW = card - 60f;
        Kit.At(_bar, 30f, 62f, _barW, 3f);
        // Forces the next Pulse to redraw the bar at the new width.
        _left = -2f;
    }

    private static void Shadow(TMP_Text t)
    {
        var m = t.fontMaterial;
        // Does nothing if the material's shader has no underlay property.
        if (m == null || !m.HasProperty(ShaderUtilities.ID_UnderlayColor)) return;
        m.EnableKeyword("UNDERLAY_ON");
        m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, .7f));
        m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -.6f);
        m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, .4f);
    }

    internal void Tick()
    {
        var es = RandEventSystem.instance;
        var ev = es != null ? es.GetActiveEvent() : null;
        // an event shows once it has run for 3 s; a boss bar owns its own
        // country, event or not.
        var boss = EnemyHud.instance != null && EnemyHud.instance.ShowingBossHud();
        // The preview skips the event and boss checks, but the inventory and minimap still hide
        // it.
        var fake = Time.unscaledTime < FakeUntil;
        var show = (fake || (ev != null && !boss && ev.GetTime() > 3f)) && !InventoryGui.IsVisible()
            && !Minimap.IsOpen();
        if (show)
        {
            var text = fake ? "A skeleton surprise!" : Localization.instance.Localize(ev.GetHudText());
            // Layout forces a mesh rebuild, so it runs only when the text actually changes.
            if (text != _text) Layout(text);
        }
        float goal = show ? 1f : 0f;
        // Once settled, no fade work is done. Pulsing continues only while shown.
        if (_a == goal) { if (show) Pulse(ev, fake); return; }
        // At 3 per second, a full fade in or out takes about a third of a second.
        _a = Mathf.MoveTowards(_a, goal, Time.unscaledDeltaTime * 3f);
        if (_root.gameObject.activeSelf != _a > 0f) _root.gameObject.SetActive(_a > 0f);
        // Ease-out curve: _a 0.5 gives t 0.75. The card starts 10 px above its resting place and
        // slides down; at t 0.75 it sits 2.5 px high.
        var t = 1f - (1f - _a) * (1f - _a);
        _group.alpha = t;
        _root.anchoredPosition = new Vector2(0f, -Top + (1f - t) * 10f);
        // A fade-out can continue after the event has ended. Pulse reads ev when not previewing,
        // so it is skipped then.
        if (ev != null || fake) Pulse(ev, fake);
    }

    private void Pulse(RandomEvent ev, bool fake)
    {
        var t = Time.unscaledTime;
        // Glow alpha swings between 0.03 and 0.09, and sword alpha between 0.55 and 1.
        _glow.color = new Color(_glow.color.r, _glow.color.g, _glow.color.b, .03f + .06f * (.5f + .5f * Mathf.Sin(t * 2.6f)));
        var v = .55f + .45f * (.5f + .5f * Mathf.Sin(t * 3.9f));
        _swL.color = _swR.color = new Color(_swL.color.r, _swL.color.g, _swL.color.b, v);
        float left = fake ? Mathf.Clamp01((FakeUntil - Time.unscaledTime) / 8f)
            : ev.m_duration > 0f ? Mathf.Clamp01(1f - ev.m_time / ev.m_duration) : -1f;
        // Changes under 0.002 are ignored, so the fill is not touched every frame.
        if (Mathf.Abs(left - _left) < .002f) return;
        _left = left;
        _bar.gameObject.SetActive(left >= 0f);
        if (left >= 0f) _fill.anchorMax = new Vector2(left, 1f);
    }

    internal void Destroy()
    {
        if (_root != null) Object.Destroy(_root.gameObject);
    }
}
