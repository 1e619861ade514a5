/*
 * Builds the Achievements menu tab once, then redraws its list and category nav from the deed
 * model whenever the data it shows changes. The constructor lays out a fixed header, points label,
 * dividers, the nav column and a scrolling list. `Tick` builds a signature string from the open
 * category, the expanded deed, the earned and criteria counts, the tracked set and, on the
 * Statistics view, a stat total. When the signature differs from the last one, it destroys every
 * nav and list child and rebuilds the summary, the statistics or one row per deed. Clicks and
 * `ShowCategory` only change state and clear the stored signature, so the next `Tick` redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PriteVel.Deeds;

namespace PriteVel;

// The Achievements status-menu tab: a category nav on the left (Summary ·
// Statistics · the groups), the points count at the top, and one compact
// row per deed: icon, name, one-line description, progress bar, a points
// badge, and either the date it was earned or a button that tracks it on
// the HUD.
//
// The list is dropped and redrawn whenever the data it shows changes.
sealed class AchievementsPage {
    /// <summary>
    /// Full-size node under the parent that holds every element of the tab.
    /// </summary>
    internal readonly RectTransform Root;
    readonly ThemeData _t;
    readonly RectTransform _nav, _list;
    readonly TextMeshProUGUI _points;
    /// <summary>
    /// Holds the `m_id` of the one deed whose criteria are expanded, or null when none is.
    /// </summary>
    string _open;          // expanded deed
    /// <summary>
    /// Signature of the state last drawn by `Tick`; setting it to null forces a full redraw on the
    /// next `Tick`.
    /// </summary>
    string _key;
    /// <summary>
    /// Either one of the two fixed views, "Summary" or "Statistics", or the name of a deed category
    /// from the model.
    /// </summary>
    string _cat = "Summary";
    /// <summary>
    /// Clears the expanded deed and the signature so the next `Tick` redraws the chosen view from
    /// scratch.
    /// </summary>
    internal void ShowCategory(string cat) { _cat = cat; _open = null; _key = null; }

    const float ListW = 462f;   // both columns are the same list width

    /// <summary>
    /// Builds only the fixed frame; the nav and list stay empty until the first `Tick` after the
    /// model is ready.
    /// </summary>
    internal AchievementsPage(RectTransform parent, ThemeData t)
    {
        _t = t;
        Root = Kit.Fill(Kit.Node(parent, "Achievements"), 0f);

        // Header: title on a width that never touches the points.
        var tm = Kit.Text(Root, "Title", "Achievements", Fonts.Norse, 24f, Theme.C(t.text));
        tm.alignment = TextAlignmentOptions.Center;
        Kit.At(tm.rectTransform, 0f, 0f, 642f, 38f);
        Kit.Heading(tm, -120f, Theme.C(t.accent));

        _points = Kit.Text(Root, "Points", "", Fonts.Mono, 12f, Theme.C(t.mute));
        _points.alignment = TextAlignmentOptions.MidlineRight; ;
        Kit.At(_points.rectTransform, 440f, 0f, 196f, 38f);

        // The divider and its knots.
        var line = Kit.Img(Root, "Line", null, Theme.C(t.glassLine), raycast: true);
        Kit.At(line.rectTransform, -14f, 44f, 670f, 1f);
        Knots.Divider(line, false, Theme.C(t.accent));

        // Content: the category nav, a divider, and the list.
        _nav = Kit.At(Kit.Node(Root, "Nav"), 0f, 56f, 160f, 730f);
        Kit.At(Kit.Img(Root, "VLine", null, Theme.C(t.glassLine), raycast: true).rectTransform,
            168f, 45f, 1f, 745f);
        // Content node of the scroll view; `Tick` clears its children and sets its height to fit
        // whatever was drawn.
        _list = Pages.Scroll(Root, 180f, 56f, ListW, 730f);
    }

    // MARK: Rows

    static float Pct(Deed d)
    {
        // Earned deeds always count as complete, whatever their criteria report.
        if (d.IsEarned) return 1;
        // A single criterion gives a fine-grained share, e.g. Have 30 of Need 120 gives 0.25. A
        // non-positive Need gives 0, so there is no division by zero.
        if (d.Criteria.Count == 1)
            return d.Criteria[0].Need > 0 ? Mathf.Clamp01(d.Criteria[0].Have / d.Criteria[0].Need) : 0;
        // With several criteria the share is whole criteria met, e.g. 3 of 4 gives 0.75. No
        // criteria gives 0.
        return d.Criteria.Count == 0 ? 0 : (float)d.Done / d.Criteria.Count;
    }

    static string Prog(Deed d)
    {
        // Several (or zero) criteria show a met count such as "3/4", matching the fallback used by
        // `Pct`.
        if (d.Criteria.Count != 1) return $"{d.Done}/{d.Criteria.Count}";
        var c = d.Criteria[0];
        // Have is capped at Need, so overshooting shows "120/120" rather than more than the
        // target.
        return Num(Mathf.Min(c.Have, c.Need)) + "/" + Num(c.Need);
    }

    /// <summary>
    /// From 10000 up the value is shown in thousands with at most one decimal, e.g. 12500 becomes
    /// "12.5k" and 10000 becomes "10k". Below that it is floored, so 9999.7 shows as "9999".
    /// </summary>
    static string Num(float v) => v >= 10000 ? (v / 1000).ToString("0.#") + "k" : Mathf.FloorToInt(v).ToString();

    internal void Tick()
    {
        // Nothing is drawn, and the signature is left unchanged, until the model reports ready.
        if (!Model.Ready) return;
        var all = Model.All;
        var earned = all.Count(d => d.IsEarned);
        // Re-draw only when something the list shows changed.
        var key = $"{_cat}|{_open}|{earned}|{all.Sum(d => d.Done)}|{string.Join(",", Model.Tracked)}|{(_cat == "Statistics" ? StatsKey() : 0)}";
        if (key == _key) return;
        _key = key;
        // The header counts ten points per earned deed.
        _points.text = $"{earned * 10} points";

        // The nav is rebuilt on every redraw because its highlight and per-group counts depend on
        // the same state.
        Nav(all);
        foreach (Transform child in _list) UnityEngine.Object.Destroy(child.gameObject);
        float y = 0;

        // Each builder returns the bottom edge of what it drew, which then sizes the scroll
        // content.
        if (_cat == "Summary") y = Summary(all, earned);
        else if (_cat == "Statistics") y = Stats();
        else
            foreach (var d in all.Where(x => x.Category == _cat)
                         .OrderBy(x => x.IsEarned).ThenByDescending(Pct))
                y = Row(d, y);

        _list.sizeDelta = new Vector2(0, y + 8);
    }

    // MARK: Category nav
    void Nav(List<Deed> all)
    {
        // The nav is cleared and rebuilt in full, with the two fixed views ahead of the model's
        // categories in the model's order.
        foreach (Transform child in _nav) UnityEngine.Object.Destroy(child.gameObject);
        float y = 0;
        foreach (var cat in new[] { "Summary", "Statistics" }.Concat(Model.Categories))
        {
            bool on = _cat == cat;
            // The selected entry gets the soft accent fill and an accent outline; the others are
            // fully transparent and show only their label.
            var (box, _) = Kit.Box(_nav, "Cat",
                on ? Theme.C(_t.accentSoft) : new Color(0, 0, 0, 0),
                on ? Theme.C(_t.accent) : new Color(0, 0, 0, 0), 8);
            Kit.At(box.rectTransform, 0, y, 160, 38);
            var label = Kit.Text(box.rectTransform, "T", cat, Fonts.Medium, 13f,
                on ? Color.white : Theme.C(_t.dim));
            Kit.At(label.rectTransform, 10, 0, 110, 38);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.overflowMode = TextOverflowModes.Ellipsis;
            // Only real categories show an "earned/total" count; the two fixed views have no deeds
            // of their own.
            if (cat != "Summary" && cat != "Statistics")
            {
                var group = all.Where(d => d.Category == cat).ToList();
                var done = Kit.Text(box.rectTransform, "N",
                    $"{group.Count(d => d.IsEarned)}/{group.Count}", Fonts.Mono, 11f, Theme.C(_t.mute));
                done.alignment = TextAlignmentOptions.MidlineRight; ;
                Kit.At(done.rectTransform, 100, 0, 52, 38);
            }
            box.raycastTarget = true;
            // The closure captures this entry's own `cat`; clearing `_key` makes the next `Tick`
            // redraw the newly chosen view.
            box.gameObject.AddComponent<Button>().onClick.AddListener(() => { _cat = cat; _open = null; _key = null; });
            y += cat == "Statistics" ? 48 : 40;   // a wider gap under the two fixed entries
        }
    }

    // MARK: Shared summary pieces

    // A rounded track with an accent fill sized to the share.
    RectTransform Bar(Transform parent, float x, float y, float w, float h, float v)
    {
        // A corner radius of half the height gives pill-shaped ends on both the track and the
        // fill.
        var track = Kit.Panel(parent, "Bar", new Color(1f, 1f, 1f, 0.08f), h / 2);
        Kit.At(track.rectTransform, x, y, w, h);
        // A zero or negative share draws the empty track only.
        if (v > 0)
        {
            var fill = Kit.Panel(track.rectTransform, "Fill", Theme.C(_t.accent), h / 2);
            fill.rectTransform.anchorMin = Vector2.zero; ;
            // The fill is stretched between anchors from the left edge to the clamped share of the
            // width, e.g. 0.4 spans the left 40 percent. Zeroing the offsets makes it match that
            // anchor span exactly.
            fill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(v), 1);
            fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;
        }
        return track.rectTransform;
    }

    const float GridGap = 6f, GridRow = 64f;   // horizontal gap, row height

    /// <summary>
    /// Draws a spaced-out caption across the list width and, when a note is given, a right-aligned
    /// note on the same line. Returns the y position 32 below, where the next content starts.
    /// </summary>
    float Label(string text, string note, float y)
    {
        var l = Kit.Text(_list, "Label", text, Fonts.Mono, 11f, Theme.C(_t.mute));
        l.characterSpacing = 8;
        Kit.At(l.rectTransform, 0, y + 10, ListW, 14);
        if (note != null)
        {
            var n = Kit.Text(_list, "Note", note, Fonts.Mono, 11f, Theme.C(_t.mute));
            n.alignment = TextAlignmentOptions.TopRight;
            Kit.At(n.rectTransform, 0, y + 10, ListW, 14);
        }
        return y + 32;
    }

    float Summary(List<Deed> all, int earned)
    {
        // Progress first — the summary is where you look to see how far
        // along you are, so it leads with the count.
        var (total, _) = Kit.Box(_list, "Total", Theme.C(_t.raised), Theme.C(_t.glassLine), 12);
        Kit.At(total.rectTransform, 0, 0, ListW, 70);
        var tl = Kit.Text(total.rectTransform, "L", "ACHIEVEMENT POINTS", Fonts.Mono, 11f, Theme.C(_t.mute));
        tl.characterSpacing = 8;
        Kit.At(tl.rectTransform, 16, 14, 200, 14);
        // Rich text shows the earned points large, followed by a smaller, muted "/ max" at ten
        // points per deed; the mute colour is inlined as a hex tag.
        var tv = Kit.Text(total.rectTransform, "V", $"{earned * 10} <size=13><color=#{ColorUtility.ToHtmlStringRGB(Theme.C(_t.mute))}>/ {all.Count * 10}</color></size>",
            Fonts.Bold, 24f, Color.white);
        tv.richText = true;
        Kit.At(tv.rectTransform, 16, 30, 200, 30);
        // Empty deed lists give a zero share, so there is no division by zero.
        Bar(total.rectTransform, 210, 24, 236, 10, all.Count > 0 ? (float)earned / all.Count : 0);
        var te = Kit.Text(total.rectTransform, "E", $"{earned} of {all.Count} earned",
            Fonts.Mono, 11.5f, Theme.C(_t.dim));
        te.alignment = TextAlignmentOptions.TopRight;
        Kit.At(te.rectTransform, 210, 40, 236, 16);

        float y = 82;   // clear of the bar

        // Category tiles in two columns, a fill bar along the bottom
        // showing that group's share.
        var cats = Model.Categories;
        for (int i = 0; i < cats.Count; i++)
        {
            var cat = cats[i];
            var group = all.Where(d => d.Category == cat).ToList();
            int got = group.Count(d => d.IsEarned);
            // Tiles alternate columns by index parity and drop a row every two, e.g. index 3 lands
            // at x 234 and one GridRow below the first row.
            float cx = i % 2 * (228 + GridGap), cy = y + i / 2 * GridRow, w = 228;
            var (tile, _) = Kit.Box(_list, "Cat", Theme.C(_t.raised), Theme.C(_t.glassLine), 10);
            Kit.At(tile.rectTransform, cx, cy, w, 58);
            var nm = Kit.Text(tile.rectTransform, "N", cat, Fonts.Medium, 13f, Color.white);
            Kit.At(nm.rectTransform, 12, 10, w - 70, 18);
            nm.overflowMode = TextOverflowModes.Ellipsis;
            var cnt = Kit.Text(tile.rectTransform, "C", $"{got} / {group.Count}", Fonts.Mono, 11f, Theme.C(_t.mute));
            cnt.alignment = TextAlignmentOptions.TopRight;
            Kit.At(cnt.rectTransform, w - 70, 12, 58, 16);
            Bar(tile.rectTransform, 12, 38, w - 24, 6, group.Count > 0 ? (float)got / group.Count : 0);
            tile.raycastTarget = true;
            // Clicking a tile opens that category just as its nav entry would.
            tile.gameObject.AddComponent<Button>().onClick.AddListener(() => { _cat = cat; _open = null; _key = null; });
        }
        // Rounds the tile rows up, e.g. 5 categories need 3 rows, so y advances 3 × 64 + 4.
        y += (cats.Count + 1) / 2 * GridRow + 4;

        // The deeds tracked on the HUD, if any.
        var tracked = all.Where(Model.IsTracked).ToList();
        if (tracked.Count > 0)
        {
            // The note shows the tracked count against a fixed "5".
            y = Label("TRACKED ON THE HUD", $"{tracked.Count} / 5", y);
            foreach (var d in tracked) y = Row(d, y);
        }

        // The four unearned, non-secret deeds closest to done.
        y = Label("CLOSEST TO DONE", null, y);
        // Secret deeds are left out here even though they would appear masked elsewhere, so this
        // section never lists a hidden entry.
        foreach (var d in all.Where(d => !d.IsEarned && !d.A.m_isSecret)
                             .OrderByDescending(Pct).Take(4)) y = Row(d, y);

        var recent = all.Where(d => d.IsEarned)
            .OrderByDescending(d => string.IsNullOrEmpty(d.Earned) || d.Earned == "earlier" ? "" : d.Earned)
            .Take(3).ToList();
        if (recent.Count > 0)
        {
            y = Label("RECENTLY EARNED", null, y);
            foreach (var d in recent) y = Row(d, y);
        }
        return y;
    }

    static Dictionary<PlayerStatType, float> AllStats()
    {
        // Any missing link (no game, no profile, no stats array, or an empty or null first entry)
        // yields null. Callers treat that as having no statistics.
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        // Only the first entry of the profile's stats array is read.
        return profile != null && profile.m_playerStats != null && profile.m_playerStats.Length > 0 && profile.m_playerStats[0] != null
            ? profile.m_playerStats[0].m_stats : null;
    }
    // A sum of every counter, so the statistics view redraws whenever one
    // of them changes.
    static int StatsKey()
    {
        var s = AllStats();
        if (s == null) return 0;
        float t = 0;
        foreach (var v in s.Values) t += v;
        // Rounded to an int so the sum can be part of the signature text.
        return Mathf.RoundToInt(t);
    }

    /// <summary>
    /// Inserts a space at each lower-to-upper case boundary, e.g. "EnemyKills" becomes "Enemy
    /// Kills".
    /// </summary>
    static string StatName(PlayerStatType k) => Regex.Replace(k.ToString(), "(?<=[a-z])(?=[A-Z])", " ");

    static string StatValue(PlayerStatType k, float v)
    {
        var name = k.ToString();
        // Distance stats are shown in metres, switching to kilometres from 1000, e.g. 1500 gives
        // "1.5 km" and 800 gives "800 m".
        if (name.StartsWith("Distance"))
            return v >= 1000 ? $"{v / 1000:0.0} km" : $"{v:0} m";
        // Time stats are treated as seconds: from 3600 they show hours, e.g. 7200 gives "2.0 h",
        // and below that minutes, e.g. 900 gives "15 min".
        if (name.StartsWith("Time"))
            return v >= 3600 ? $"{v / 3600:0.0} h" : $"{v / 60:0} min";
        return Num(v);
    }

    // The game's own profile statistics. Six counters get a tile of their
    // own; the rest are listed below them.
    static readonly PlayerStatType[] Pinned = {
        PlayerStatType.Deaths, PlayerStatType.EnemyKills,
        PlayerStatType.DistanceTraveled, PlayerStatType.Crafts,
        PlayerStatType.Builds, PlayerStatType.PortalsUsed };

    float Stats()
    {
        var stats = AllStats();
        // Returns the caption's bottom edge, so the empty view still gets a valid list height.
        if (stats == null) return Label("NO STATISTICS YET", null, 0);

        // Pinned — the six counters worth a tile of their own, three to a row.
        float y = 0;
        const float cw = 150f;
        for (int i = 0; i < Pinned.Length; i++)
        {
            var key = Pinned[i];
            // A pinned stat missing from the dictionary leaves v at 0 and still gets its card.
            stats.TryGetValue(key, out var v);
            // Three cards per row: index 4 sits in column 1 (x 156) and row 1 (70 down).
            float x = i % 3 * (cw + GridGap), cy = y + i / 3 * 70f;
            var (box, _) = Kit.Box(_list, "Card", Theme.C(_t.raised), Theme.C(_t.glassLine), 10);
            Kit.At(box.rectTransform, x, cy, cw, 64);
            var val = Kit.Text(box.rectTransform, "V", StatValue(key, v),
                Fonts.Bold, 20f, Color.white);
            Kit.At(val.rectTransform, 12, 10, cw - 24, 26);
            var nm = Kit.Text(box.rectTransform, "N", StatName(key),
                Fonts.Medium, 11.5f, Theme.C(_t.mute));
            Kit.At(nm.rectTransform, 12, 38, cw - 24, 16);
            nm.overflowMode = TextOverflowModes.Ellipsis;
        }
        // With six pinned stats, (6 + 2) / 3 = 2 rows, so y is 146.
        y = (Pinned.Length + 2) / 3 * 70f + 6;   // two tile rows, then the caption

        // The full list, two narrow columns on the scroll well's width.
        y = Label("ALL STATISTICS", "all worlds", y);
        int n = 0;
        float w = 228;
        // Walks the enum in declaration order, so the list keeps a stable order between redraws.
        foreach (PlayerStatType key in Enum.GetValues(typeof(PlayerStatType)))
        {
            // Stats that are absent, zero or negative are skipped, and so are pinned ones, which
            // already have cards.
            if (!stats.TryGetValue(key, out var v) || v <= 0) continue;
            if (Array.IndexOf(Pinned, key) >= 0) continue;
            float x = n * (w + GridGap);
            var nm = Kit.Text(_list, "N", StatName(key), Fonts.Medium, 12.5f, Theme.C(_t.dim));
            Kit.At(nm.rectTransform, x, y, w - 90, 22);
            nm.overflowMode = TextOverflowModes.Ellipsis;
            var val = Kit.Text(_list, "V", StatValue(key, v), Fonts.Mono, 12f, Color.white);
            val.alignment = TextAlignmentOptions.MidlineRight;
            Kit.At(val.rectTransform, x + w - 90, y, 86, 22);
            // n is the column of the next entry. From 0 the decrement gives -1, so the next entry
            // goes to column 1 on the same line. From 1 it gives 0, and y moves down a line. E.g.
            // three entries fill one full line, then one left column.
            if (--n < 0) { n = 1; }                          // first column done — on to the second
            else { n = 0; y += 24; }                          // second column done — on to the next row
        }
        // An odd count leaves n at 1, so the last, half-filled line still adds its height.
        return y + (n == 1 ? 24 : 0);                         // a leftover first-column row still needs its line
    }

    float Row(Deed d, float y)
    {
        // Resolved once and reused by every part of the row below.
        bool earned = d.IsEarned;
        // A secret deed stays masked until earned: its name and description are replaced and its
        // criteria are never expanded.
        bool hidden = d.A.m_isSecret && !earned;
        bool open = _open == d.A.m_id;
        bool tracked = Model.IsTracked(d);
        var crit = open && !hidden ? d.Criteria : null;
        // Criteria wrap two per line, at most 14 lines.
        int rows = crit != null ? Mathf.Min((crit.Count + 1) / 2, 14) : 0;
        // The collapsed height is 60; expanding adds a 12 gap plus 20 per line, e.g. 5 criteria
        // make 3 lines and a 132 height.
        float rowH = 60 + (rows > 0 ? 12 + rows * 20 : 0);

        var (box, fill) = Kit.Box(_list, "Row",
            Theme.C(_t.raised), Theme.C(open ? _t.line2 : _t.glassLine), 10);
        Kit.At(box.rectTransform, 0, y, ListW, rowH);
        if (earned)
        {
            // The earned row's glow, on the radial fade sprite.
            var glow = Kit.Img(box.rectTransform, "Glow", SkillBanner.Fade(), new Color(0.13f, 0.84f, 0.49f, 0.08f));
            Kit.At(glow.rectTransform, -231, 1, 554.4f, 58);
            // Sibling index 1 puts the glow right after the box's first child, so the icon, text
            // and badges added later draw above it.
            glow.transform.SetSiblingIndex(1);
        }

        // The icon on its dark roundel, greyed while unearned.
        var icBg = Kit.Panel(box.rectTransform, "IcBg", new Color(0, 0, 0, 0.3f), 10);
        Kit.At(icBg.rectTransform, 10, 8, 44, 44);
        // A deed with no icon still gets its dark roundel, left empty.
        if (d.A.m_icon != null)
        {
            var ic = Kit.Img(icBg.rectTransform, "I", d.A.m_icon,
                earned ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.8f));
            Kit.At(ic.rectTransform, 2, 2, 40, 40);
            ic.preserveAspect = true;
        }

        var name = Kit.Text(box.rectTransform, "Name",
            hidden ? "Hidden achievement" : d.Name, Fonts.Bold, 14f, Color.white);
        Kit.At(name.rectTransform, 64, 11, 180, 20);
        name.overflowMode = TextOverflowModes.Ellipsis;
        var desc = Kit.Text(box.rectTransform, "Desc",
            hidden ? "Keep playing to find out." : d.Desc, Fonts.Medium, 12f, Theme.C(_t.mute));
        Kit.At(desc.rectTransform, 64, 31, 180, 18);
        desc.overflowMode = TextOverflowModes.Ellipsis;

        // The points badge, earned or owed — on every row, greyed before.
        var (ptsOuter, _) = Kit.Box(box.rectTransform, "Pts", new Color(0, 0, 0, 0),
            Theme.C(earned ? _t.accent : _t.line2), 15);
        Kit.At(ptsOuter.rectTransform, 254, 15, 30, 30);
        var ptsTxt = Kit.Text(ptsOuter.rectTransform, "T", d.Points.ToString(),
            Fonts.Mono, 12f, Theme.C(earned ? _t.accent : _t.mute));
        ptsTxt.alignment = TextAlignmentOptions.Center;
        Kit.Fill(ptsTxt.rectTransform, 0);

        if (earned)
        {
            // When it was earned, day first.
            string started = string.IsNullOrEmpty(d.Earned) || d.Earned == "earlier"
                ? "Earned"
                : string.Join(".", d.Earned.Split('-').Reverse());
            var when = Kit.Text(box.rectTransform, "When",
                "✓ " + started, Fonts.Mono, 11.5f, Theme.C(_t.accent));
            when.alignment = TextAlignmentOptions.MidlineRight;
            Kit.At(when.rectTransform, 294, 0, 118, 60);
        }
        else
        {
            Bar(box.rectTransform, 294, 22, 118, 6, Pct(d));
            var prog = Kit.Text(box.rectTransform, "Prog", Prog(d),
                Fonts.Mono, 11.5f, Theme.C(_t.dim));
            prog.alignment = TextAlignmentOptions.TopRight;
            Kit.At(prog.rectTransform, 294, 32, 118, 16);

            // Track → pin to the HUD — a filled square marks it.
            var (track, trackB) = Kit.Box(box.rectTransform, "Track",
                tracked ? Theme.C(_t.accent) : new Color(0, 0, 0, 0),
                Theme.C(tracked ? _t.accent : _t.glassLine), 8);
            Kit.At(track.rectTransform, 422, 15, 30, 30);
            var tic = Kit.IconImg(track.rectTransform, "track",
                tracked ? new Color(0.02f, 0.08f, 0.05f) : Theme.C(_t.mute), 18);
            Kit.At(tic.rectTransform, 6, 6, 18, 18);
            track.raycastTarget = true;
            var tb = track.gameObject.AddComponent<Button>();
            tb.targetGraphic = trackB;
            // Toggling tracking changes `Model.Tracked`, which is part of the signature; clearing
            // `_key` forces the redraw as well.
            tb.onClick.AddListener(() => { Model.ToggleTrack(d); _key = null; });
        }

        if (rows > 0)
        {
            Kit.At(Kit.Img(box.rectTransform, "CritLine", null, Theme.C(_t.glassLine), raycast: true).rectTransform,
                10, 60, 442, 1);
            // Stops at the capped line count, so criteria beyond rows × 2 are summarised below
            // instead of drawn.
            for (int c = 0; c < Mathf.Min(crit.Count, rows * 2); c++)
            {
                var k = crit[c];
                float cx = 64 + c % 2 * 196, cy = 70 + c / 2 * 20;   // column, row — matches rowH
                var (sq, _) = Kit.Box(box.rectTransform, "Chk", k.Met ? Theme.C(_t.accentSoft) : new Color(0, 0, 0, 0),
                    Theme.C(k.Met ? _t.accent : _t.line2), 4);
                Kit.At(sq.rectTransform, cx, cy + 2, 14, 14);
                if (k.Met)
                {
                    var tic = Kit.IconImg(sq.rectTransform, "check", Theme.C(_t.accent), 10);
                    Kit.At(tic.rectTransform, 2, 2, 10, 10);
                }
                var l = Kit.Text(box.rectTransform, "Crit", k.Label,
                    Fonts.Medium, 12f, k.Met ? Color.white : Theme.C(_t.dim));
                Kit.At(l.rectTransform, cx + 22, cy, 120, 18);
                l.overflowMode = TextOverflowModes.Ellipsis;
                // Only criteria with a target above 1 show a capped "have/need" counter; one-off
                // criteria rely on the check box alone.
                if (k.Need > 1)
                {
                    var pr = Kit.Text(box.rectTransform, "N",
                        Num(Mathf.Min(k.Have, k.Need)) + "/" + Num(k.Need), Fonts.Mono, 10.5f, Theme.C(_t.mute));
                    pr.alignment = TextAlignmentOptions.TopRight;
                    Kit.At(pr.rectTransform, cx + 120, cy + 2, 66, 16);
                }
            }
            // E.g. 31 criteria with the 14-line cap show 28 and then "+3 more" near the row's
            // bottom edge.
            if (crit.Count > rows * 2)
                Kit.At(Kit.Text(box.rectTransform, "More", $"+{crit.Count - rows * 2} more",
                    Fonts.Mono, 11f, Theme.C(_t.mute)).rectTransform, 64, rowH - 18, 200, 14);
        }

        box.raycastTarget = true;
        var b = box.gameObject.AddComponent<Button>();
        b.targetGraphic = fill;
        // The id is copied to a local so the click handler compares against this row's deed.
        var id = d.A.m_id;
        var cols = b.colors;
        // Values above 1 tint the fill brighter on hover, since the button colour multiplies the
        // graphic.
        cols.highlightedColor = new Color(1.15f, 1.15f, 1.2f);
        b.colors = cols;
        // Clicking the open row collapses it, and clicking any other row opens that one instead,
        // so at most one deed is expanded at a time.
        b.onClick.AddListener(() => { _open = _open == id ? null : id; _key = null; });
        // A 6 gap separates consecutive rows.
        return y + rowH + 6;
    }
}
