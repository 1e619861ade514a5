using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PriteVel;

/// <summary>
/// The hover line reflows into a card right of the screen centre: its own text box (the
/// game's text is never moved or reparented), there while it has content, gone under the
/// chest panel, inventory and text input. Title, notes and key rows come from what the game
/// puts in that text already.
/// </summary>
internal static class HoverCard
{
    // A bracketed key holding a colour tag, then its action; tags are stripped from both.
    private static readonly Regex KeyLine =
        new Regex(@"^\s*\[(?=[^\]]*<color)(.*?)\]\s*(.*)$", RegexOptions.Compiled),
        Tags = new Regex(@"<[^>]+>", RegexOptions.Compiled),
        FirstColor = new Regex(@"^\s*<color=(#[0-9a-fA-F]{6,8})>", RegexOptions.Compiled);

    private static RectTransform _root;
    private static CanvasGroup _cg;
    private static string _raw;
    internal static Color TitleColor = Color.white;

    internal static string Title = "";
    internal static readonly List<(string key, string what)> Actions = new List<(string, string)>();
    internal static readonly List<string> Notes = new List<string>();

    internal static void Parse(string raw)
    {
        Title = "";
        TitleColor = Color.white;
        Actions.Clear();
        Notes.Clear();
        if (string.IsNullOrEmpty(raw)) return;
        foreach (string line in raw.Split('\n'))
        {
            var m = KeyLine.Match(line);
            if (m.Success)
            {
                // Key and action both lose their tags and surrounding spaces.
                Actions.Add((Tags.Replace(m.Groups[1].Value, "").Trim(), Tags.Replace(m.Groups[2].Value, "").Trim()));
                continue;
            }
            string plain = Tags.Replace(line, "").Trim();
            if (plain.Length == 0) continue;
            // The first non-empty plain line before any key row becomes the title; every later one
            // is a note.
            if (Title.Length == 0 && Actions.Count == 0)
            {
                Title = plain;
                var c = FirstColor.Match(line);
                // Only a colour tag at the very start of the line tints the title; otherwise it
                // stays white.
                TitleColor = c.Success && ColorUtility.TryParseHtmlString(c.Groups[1].Value, out var col)
                    ? col : Color.white;
            }
            else Notes.Add(plain);
        }
    }

    internal static void Tick()
    {
        var hud = Hud.instance;
        // Without the game's hover text or our canvas the card is torn down and rebuilt later.
        if (hud == null || hud.m_hoverName == null || Root.Canvas == null) { Destroy(); return; }
        string raw = hud.m_hoverName.isActiveAndEnabled ? hud.m_hoverName.text : "";
        bool open = !string.IsNullOrEmpty(raw) && !ChestPeek.Showing && !InventoryGui.IsVisible()
                    && !TextInput.IsVisible();
        if (_root == null) Build();
        // Fades at 10 alpha per second, about 0.1s end to end, on unscaled time so pauses do not
        // freeze it.
        _cg.alpha = Mathf.MoveTowards(_cg.alpha, open ? 1f : 0f, Time.unscaledDeltaTime * 10f);
        // The card is rebuilt only when the text changes; empty text keeps the old card while it
        // fades out.
        if (raw == _raw) return;
        _raw = raw;
        Parse(raw);
        if (!string.IsNullOrEmpty(raw)) Fill();
    }

    private static void Build()
    {
        _root = Kit.Node(Root.Canvas.transform, "elrivia-hover");
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
        _root.pivot = new Vector2(0f, 1f); // top-left corner, just right of and below the centre
        _root.anchoredPosition = new Vector2(28, -12);
        _cg = _root.gameObject.AddComponent<CanvasGroup>();
        // The card never catches clicks meant for the game.
        _cg.blocksRaycasts = false;
        _cg.alpha = 0f;
        // Moved as it is; the card fades itself.
        Layout.Apply("hover", _root, 1f, false, true);
    }

    private static void Fill()
    {
        var t = Plugin.Instance.ThemeData;
        // Rebuilds from scratch; the old card is destroyed at end of frame.
        foreach (Transform c in _root) Object.Destroy(c.gameObject);
        var card = Card.Box(_root, "Card", t).Item1;
        float y = 12f, w = 160f; // y is the top of the next row
        if (Title.Length > 0)
        {
            var tm = Kit.Text(card.rectTransform, "Name", Title, Fonts.Bold, 15f, TitleColor);
            Kit.At(tm.rectTransform, 14, y, 320, 20);
            // Card width is the widest row plus 14pt padding each side, at least 160.
            w = Mathf.Max(w, Kit.W(tm) + 28f);
            y += 24;
        }
        foreach (string n in Notes)
        {
            var tm = Kit.Text(card.rectTransform, "Note", n, Fonts.Medium, 12.5f, Theme.C(t.dim));
            Kit.At(tm.rectTransform, 14, y, 320, 18);
            w = Mathf.Max(w, Kit.W(tm) + 28f);
            y += 20;
        }
        foreach (var (key, what) in Actions)
        {
            float rw = Row(card.rectTransform, key, what, 14, y, t);
            w = Mathf.Max(w, rw + 28f);
            y += 24;
        }
        // Width capped at 360; height adds 14 bottom padding less 6 of the last row's spacing,
        // e.g. title only gives 12+24+8 = 44.
        Kit.At(card.rectTransform, 0, 0, Mathf.Min(w, 360f), y + 14 - 6);
    }

    /// <summary>One hint row: dark key badge, dim label. Returns its width.</summary>
    internal static float Row(RectTransform parent, string key, string what, float x, float y, ThemeData t)
    {
        var kb = Kit.Box(parent, "Key", new Color(1, 1, 1, .08f), Theme.C(t.line2), 5f).Item1;
        var label = Kit.Text(kb.rectTransform, "K", key, Fonts.Mono, 11f, Theme.C(t.text));
        label.alignment = TMPro.TextAlignmentOptions.Center;
        Kit.Fill(label.rectTransform, 0f);
        // Badge is at least 20pt wide, otherwise key text plus 6pt each side.
        float badge = Mathf.Max(20f, Kit.W(label) + 12f);
        Kit.At(kb.rectTransform, x, y + 1, badge, 19);
        var lb = Kit.Text(parent, "What", what, Fonts.Medium, 12.5f, Theme.C(t.dim));
        lb.alignment = TMPro.TextAlignmentOptions.Left;
        float lw = Kit.W(lb);
        Kit.At(lb.rectTransform, x + badge + 8f, y, lw + 4f, 21);
        // The width covers badge, gap and label, not the 4pt slack given to the label box.
        return badge + 8f + lw;
    }

    internal static void Destroy()
    {
        if (_root != null) Object.Destroy(_root.gameObject);
        _root = null;
        // Clearing _raw forces the next Tick to refill a fresh card.
        _raw = null;
    }
}
