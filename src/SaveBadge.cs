/*
 * Shows a small strip mirroring the game's save and bad-connection icons. Tick, run each frame,
 * tears the strip down when the Hud or canvas is missing and builds it lazily when they exist. It
 * then reads the vanilla icons' active state and picks a message. Saving beats a bad connection,
 * and "World saved" lingers for Done seconds after a save ends or after Saved is called. Styling
 * and placement are redone only when the message changes, and the strip fades in faster than it
 * fades out.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

// The game's two save icons, in the panel's register: a small strip under the
// focus bar with the icon and a word.
internal static class SaveBadge
{
    private const float Y = -124f, Done = 2.2f;

    private static RectTransform _root;
    private static CanvasGroup _cg;
    private static Image _icon;
    private static TextMeshProUGUI _text;
    private static Image[] _lines;
    private static bool _wasSaving;
    /// <summary>
    /// Starting far in the past keeps "World saved" from showing at load.
    /// </summary>
    private static float _savedAt = -99f, _alpha;

    /// <summary>
    /// Always returns true. It stamps the moment so the saved message shows for the next Done
    /// seconds.
    /// </summary>
    internal static bool Saved()
    {
        _savedAt = Time.unscaledTime;
        return true;
    }

    internal static void Tick()
    {
        var h = Hud.instance;
        // Clearing _root lets the next Tick rebuild against a new Hud.
        if (h == null || Root.Canvas == null) { Destroy(); return; }
        if (_root == null) Build(h);
        var saving = h.m_saveIcon != null && h.m_saveIcon.activeSelf;
        var bad = !saving && h.m_badConnectionIcon != null && h.m_badConnectionIcon.activeSelf;
        // Catches the moment the save icon turns off.
        if (_wasSaving && !saving) _savedAt = Time.unscaledTime;
        _wasSaving = saving;
        var show = !saving && !bad && Time.unscaledTime - _savedAt < Done;
        var theme = Plugin.Instance.ThemeData;
        // With no message, the old text stays, so the fade-out still shows it.
        var msg = saving ? "Saving world…" : bad ? "Connection problem" : show ? "World saved" : null;
        if (msg != null && _text.text != msg)
        {
            _text.text = msg;
            _icon.sprite = bad && h.m_badConnectionIcon.GetComponent<Image>() != null
                ? h.m_badConnectionIcon.GetComponent<Image>().sprite : h.m_saveIconImage.sprite;
            var c = Theme.C(bad ? theme.ember : theme.accent);
            _lines[0].color = new Color(c.r, c.g, c.b, .7f);
            _lines[1].color = new Color(c.r, c.g, c.b, .35f);
            var tw = Kit.W(_text);
            // Centres the group formed by a 24 px icon, a 10 px gap and the text in the 520 px
            // strip. With text 100 px wide, x0 is 193 and the text starts at 227.
            var x0 = 260f - (tw + 34f) / 2f;
            Kit.At(_icon.rectTransform, x0, 11f, 24f, 24f);
            Kit.At(_text.rectTransform, x0 + 34f, 0f, tw + 4f, 46f);
        }
        // Fades in at 5 per second and out at 2 per second.
        _alpha = Mathf.MoveTowards(_alpha, msg != null ? 1f : 0f, Time.unscaledDeltaTime * (msg != null ? 5f : 2f));
        _cg.alpha = _alpha;
        if (msg != null)
        {
            // the icon pulses while the world is written
            var c = _icon.color;
            // PingPong over twice the time gives one full 0.4 to 1 to 0.4 swing per second.
            c.a = saving ? .4f + .6f * Mathf.PingPong(Time.unscaledTime * 2f, 1f) : 1f;
            _icon.color = c;
        }
    }

    private static void Build(Hud h)
    {
        _root = Kit.Node(Root.Canvas.transform, "elrivia-save");
        _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 1f);
        _root.anchoredPosition = new Vector2(0f, Y);
        _root.sizeDelta = new Vector2(520f, 46f);
        Notices.OnTop(_root);
        _cg = _root.gameObject.AddComponent<CanvasGroup>();
        _cg.blocksRaycasts = false;
        _cg.alpha = 0f;
        var band = Kit.Img(_root, "Band", SkillBanner.Fade(), new Color(.040f, .045f, .050f, .85f), false);
        Kit.At(band.rectTransform, 0f, 0f, 520f, 46f);
        _lines = new Image[2];
        for (int i = 0; i < 2; i++)
        {
            _lines[i] = Kit.Img(_root, "Line", SkillBanner.Fade(), Color.white, false);
            // Two rules, one on the top edge and one on the bottom edge.
            Kit.At(_lines[i].rectTransform, 40f, i == 0 ? 0 : 45, 440f, 1f);
        }
        _icon = Kit.Img(_root, "Icon", h.m_saveIconImage != null ? h.m_saveIconImage.sprite : null, Color.white, false);
        _icon.preserveAspect = true;
        _text = Kit.Text(_root, "T", "", Fonts.Medium, 15f, Color.white);
        _text.alignment = TextAlignmentOptions.MidlineLeft;
        _alpha = 0f;
        _wasSaving = false;
        // Moved as it is; the badge fades itself.
        Layout.Apply("save", _root, 1f, false, true);
    }

    internal static void Destroy()
    {
        if (_root != null) Object.Destroy(_root.gameObject);
        _root = null;
    }
}
