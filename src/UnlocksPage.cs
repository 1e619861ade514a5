/*
 * Builds and refreshes a scrolling list of the entries in Unlocks.All, read from the end
 * backwards, with a search box, kind filter chips, day headers, foldable runs and a footer holding
 * mark-seen and two-step clear links. The constructor lays out the fixed controls once. Tick
 * builds a state string and, only when it differs from _key, repaints chips and links and calls
 * Rebuild. Every click handler edits page state and sets _key to null, so the next Tick redraws.
 * Rebuild destroys the list's children and recreates them through Group and Row, which stack by
 * returning the next y; Row uses NameHeight for sizing and Needs for an opened row's cost strip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PriteVel;

internal sealed class UnlocksPage
{
    internal readonly RectTransform Root;
    private readonly ThemeData _t;

    /// <summary>
    /// Chip labels; a chip's index minus one is its kind filter, so All maps to -1 and Recipes,
    /// Buildings, Materials to kinds 0, 1 and 2.
    /// </summary>
    private static readonly string[] Filters = { "All", "Recipes", "Buildings", "Materials" };
    private readonly List<(Image Fill, Image Edge, TextMeshProUGUI Label)> _chips = new();
    /// <summary>
    /// Current search text; empty means no text filter and is also the only case in which Rebuild
    /// folds runs into groups.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// Active kind filter, -1 for all kinds.
    /// </summary>
    private int _filter = -1;
    /// <summary>
    /// Index into Unlocks.All of the expanded row, -1 when none is open; being a single value, at
    /// most one row is open at a time.
    /// </summary>
    private int _open = -1;
    /// <summary>
    /// Indexes into Unlocks.All of the newest entry of each expanded group.
    /// </summary>
    private readonly HashSet<int> _groups = new();
    private readonly RectTransform _list;
    private readonly TextMeshProUGUI _count;
    private readonly TextMeshProUGUI _foot;
    private readonly (Image Fill, Image Edge, TextMeshProUGUI Label) _seen;
    private readonly (Image Fill, Image Edge, TextMeshProUGUI Label) _clear;
    /// <summary>
    /// Last state string built by Tick; setting it to null forces the next Tick to redraw.
    /// </summary>
    private string? _key;
    /// <summary>
    /// Armed state of the clear link: the first click sets it, the second actually clears.
    /// </summary>
    private bool _sure;
    /// <summary>
    /// Cap on matching entries collected per rebuild; reaching it adds a note pointing to search.
    /// </summary>
    private const int MaxRows = 300;

    /// <summary>
    /// Creates the static controls once; chip widths, link text and positions, and the list itself
    /// come from Tick.
    /// </summary>
    internal UnlocksPage(RectTransform parent, ThemeData t)
    {
        _t = t;
        Root = Kit.Fill(Kit.Node(parent, "Unlocks"), 0f);

        var title = Kit.Text(Root, "Title", "New Recipes", Fonts.Norse, 24f, Theme.C(t.text));
        title.alignment = TextAlignmentOptions.Center;
        Kit.At(title.rectTransform, 0f, 0f, 642f, 38f);
        Kit.Heading(title, -120f, Theme.C(t.accent));

        _count = Kit.Text(Root, "Count", "", Fonts.Mono, 12f, Theme.C(t.mute));
        _count.alignment = TextAlignmentOptions.Right;
        Kit.At(_count.rectTransform, 440f, 0f, 196f, 38f);

        Pages.Search(Root, "Search by name or station", 0f, 52f, 642f, s =>
        {
            _q = s; _key = null;
        });

        for (var i = 0; i < Filters.Length; i++)
        {
            // Copied per iteration so each closure captures its own kind rather than the shared
            // loop variable.
            var kind = i - 1;
            // Chips all start at x 0 here; Tick spreads them once their labels carry counts.
            _chips.Add(Pages.Button(Root, Filters[i], 0f, 96f, 110f, 28f, () =>
            {
                _filter = kind; _key = null;
            }, 12.5f));
        }

        var x = 12f;
        // Heads advance by width plus a 10 gap, giving x 12, 208, 351 and 507, the same x values
        // Row uses for its name, cause pill, station pill and clock.
        foreach (var (head, w) in new[] { ("UNLOCK", 186f), ("PICKED UP", 133f), ("STATION", 146f), ("TIME", 92f) })
        {
            var col = Kit.Text(Root, "Head", head, Fonts.Mono, 10.5f, Theme.C(t.mute));
            col.characterSpacing = 8f;
            Kit.At(col.rectTransform, x, 134f, w, 16f);
            if (head == "TIME") col.alignment = TextAlignmentOptions.TopRight;
            x += w + 10f;
        }
        var line = Kit.Img(Root, "Line", color: Theme.C(t.glassLine));
        Kit.At(line.rectTransform, 0f, 158f, 642f, 1f);
        Knots.Divider(line, false, Theme.C(t.accent));

        _list = Pages.Scroll(Root, 0f, 166f, 642f, 572f);

        // footer: grouping note (left), mark seen and clear (right)
        Kit.At(Kit.Img(Root, "Line", color: Theme.C(t.glassLine)).rectTransform,
            0f, 744f, 642f, 1f);
        _foot = Kit.Text(Root, "Foot", "Kept for the whole character · " +
            "similar unlocks within 10 minutes are grouped", Fonts.Medium, 12f, Theme.C(t.mute));
        _foot.fontSize = 11f;
        _foot.alignment = TextAlignmentOptions.Left;
        _foot.overflowMode = TextOverflowModes.Ellipsis;
        Kit.At(_foot.rectTransform, 0f, 750f, 440f, 40f);

        // Marks everything seen and forces a redraw so badges and the link text update.
        _seen = Link(Root, () => { Unlocks.MarkSeen(); _key = null; });
        // First click only arms _sure so Tick relabels the link CLEAR ALL?, the second clears and
        // disarms.
        _clear = Link(Root, () =>
        {
            if (_sure) { Unlocks.Clear(); _sure = false; }
            else _sure = true;
            _key = null;
        });
    }

    internal void Tick()
    {
        Unlocks.Ensure();
        // Joins every input that affects the drawing: data version, seen mark, query, filter, open
        // row, clear arming and the opened groups, so any change yields a new string.
        var key = Unlocks.Version + "|" + Unlocks.Seen + "|" + _q + "|" + _filter + "|" + _open + "|" + _sure +
                  "|" + string.Join(",", _groups);
        // Unchanged state skips all work, so a repeated Tick costs one string build and compare.
        if (key == _key) return;
        _key = key;

        var all = Unlocks.All;
        _count.text = $"{all.Count} entries";

        for (var i = 0; i < _chips.Count; i++)
        {
            var kind = i - 1;
            // Counts use all entries, not the search results, so chip numbers ignore the query.
            var n = kind < 0 ? all.Count : all.Count(e => e.Kind == kind);
            Pages.Paint(_chips[i], kind == _filter);
            // The selected chip shows its count in a fixed dark gray, the others in the theme's
            // mute color.
            _chips[i].Label.text = $"{Filters[i]} <color=#{ColorUtility.ToHtmlStringRGB(kind == _filter ? new Color(0.30f, 0.30f, 0.32f) : Theme.C(_t.mute))}>{n}</color>";
        }
        // lay the chips out after the labels have their final text
        {
            // Each chip is its label width plus 24, with 6 between chips, so a count gaining a
            // digit pushes every later chip right.
            var cx = 0f;
            foreach (var c in _chips)
            {
                var cw = Kit.W(c.Label) + 24f;
                Kit.At(c.Fill.rectTransform, cx, 96f, cw, 28f);
                cx += cw + 6f;
            }
        }

        // An armed clear turns ember-colored and asks for confirmation.
        _clear.Label.text = _sure ? "CLEAR ALL?" : "CLEAR";
        _clear.Label.color = Theme.C(_sure ? _t.ember : _t.accent);
        _seen.Label.text = $"MARK {Unlocks.Unseen} SEEN";

        // right-aligned action links
        var rx = 642f;
        // Placed right to left from x 642: clear takes the rightmost slot and seen sits 14 to its
        // left; a link with nothing to act on is hidden and takes no space.
        foreach (var (l, has) in new[] { (_clear, all.Count > 0), (_seen, Unlocks.Unseen > 0) })
        {
            l.Fill.gameObject.SetActive(has);
            if (!has) continue;
            var w = Kit.W(l.Label) + 4f;
            rx -= w;
            Kit.At(l.Fill.rectTransform, rx, 756f, w, 28f);
            rx -= 14f;
        }
        Rebuild();
    }

    private bool Hit(Unlocks.Entry e)
    {
        // A kind filter rejects other kinds before any text match.
        if (_filter >= 0 && e.Kind != _filter) return false;
        if (_q.Length == 0) return true;
        // The query matches, as a case-insensitive substring, the resolved display name of the
        // unlock, of its cause or of its station; null or empty parts are skipped.
        string[] keys = { e.Key, e.Cause, e.Station };
        foreach (var k in keys)
        {
            if (string.IsNullOrEmpty(k)) continue;
            if (Unlocks.Resolve(k).Item1.IndexOf(_q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    private void Rebuild()
    {
        foreach (Transform s in _list) Object.Destroy(s.gameObject);
        var all = Unlocks.All;

        var shown = new List<int>();
        // Walks from the end of Unlocks.All and stops once MaxRows matches are collected; shown
        // holds indexes into All in that order.
        for (var i = all.Count - 1; i >= 0 && shown.Count < MaxRows; i--)
            if (Hit(all[i])) shown.Add(i);

        var y = 0f;
        var lastDay = -1;
        // Empty results tell a failed search apart from having no entries, and the hint line
        // appears only in the latter case.
        if (shown.Count == 0)
        {
            var e = Kit.Text(_list, "Empty", all.Count > 0 ? "Nothing found" : "Nothing unlocked yet",
                Fonts.Bold, 15f, Theme.C(_t.text));
            e.alignment = TextAlignmentOptions.Center;
            Kit.At(e.rectTransform, 0f, 40f, 642f, 22f);
            if (all.Count == 0)
            {
                var sub = Kit.Text(_list, "EmptySub",
                    "Pick things up: new recipes, buildings and materials appear here " +
                    "with their icon, station and time.", Fonts.Medium, 12.5f, Theme.C(_t.mute));
                sub.alignment = TextAlignmentOptions.Center;
                sub.textWrappingMode = TextWrappingModes.Normal;
                Kit.At(sub.rectTransform, 100f, 66f, 442f, 40f);
            }
        }

        for (var i = 0; i < shown.Count; i++)
        {
            var e = all[shown[i]];
            // A day header goes in whenever the day changes between consecutive shown entries,
            // adding 26 to y.
            if (e.Day != lastDay)
            {
                lastDay = e.Day;
                var d = Kit.Text(_list, "Day", $"DAY {lastDay}", Fonts.Mono, 10.5f, Theme.C(_t.dim));
                d.characterSpacing = 8f;
                Kit.At(d.rectTransform, 0f, y + 6f, 300f, 16f);
                y += 26f;
            }
            // A run of 3+ of the same kind at most ten minutes apart folds into one
            // collapsible summary; open one to see the rows it hides.
            var j = i;
            // The run extends while the next entry has the same kind and day and is at most 600
            // seconds older than the previous one; the gap is checked pairwise, so a chain can
            // span more than ten minutes. Example: times 1000, 900, 400 fold into a group of 3,
            // while 1000, 900, 200 break at 900 and stay plain rows.
            if (_q.Length == 0)
                while (j + 1 < shown.Count)
                {
                    var n = all[shown[j + 1]];
                    if (n.Kind != e.Kind || n.Day != e.Day || all[shown[j]].Unix - n.Unix > 600) break;
                    j++;
                }
            // A folded run draws its summary, then its entries as indented rows if its newest
            // index is in _groups; i jumps to j so the loop resumes after the run.
            if (j - i + 1 >= 3)
            {
                y = Group(shown, i, j, y);
                if (_groups.Contains(shown[i]))
                    for (var m = i; m <= j; m++) y = Row(shown[m], y, true);
                i = j;
                continue;
            }
            y = Row(shown[i], y, false);
        }

        if (shown.Count == MaxRows)
        {
            Kit.At(Kit.Text(_list, "More", $"Showing the newest {MaxRows}. Search to find older ones.",
                Fonts.Medium, 12f, Theme.C(_t.mute)).rectTransform, 12f, y + 6f, 500f, 18f);
            y += 30f;
        }
        // Content height is the stacked y plus 8 so the scroll view reaches the last row.
        _list.sizeDelta = new Vector2(0f, y + 8f);
    }

    // One summary row standing in for a run of same-kind unlocks: icons of
    // the first few, the span of time they covered, and a chevron for opening.
    private float Group(List<int> shown, int a, int b, float y)
    {
        var all = Unlocks.All;
        var first = all[shown[a]];
        // The group's identity is the All index of its newest entry, the value stored in _groups.
        var id = shown[a];
        var open = _groups.Contains(id);
        var n = b - a + 1;

        var row = Kit.Box(_list, "Group", new Color(1, 1, 1, 0.02f), Theme.C(_t.line2), 10f).Item1;
        Kit.At(row.rectTransform, 0f, y, 642f, 46f);
        // first.Kind indexes a three-name array, so it must be 0, 1 or 2.
        var label = Kit.Text(row.rectTransform, "T", $"{new[] { "Recipes", "Buildings", "Materials" }[first.Kind]} in a row: {n}",
            Fonts.Bold, 13.5f, Theme.C(_t.text));
        Kit.At(label.rectTransform, 12f, 0f, 190f, 46f);
        label.alignment = TextAlignmentOptions.Left;

        // At most 12 icons, 26 apart from x 206; the twelfth ends at 206 + 11*26 + 22 = 514, just
        // before the +N count at 518.
        var shownIcons = Math.Min(12, n);
        for (var i = 0; i < shownIcons; i++)
        {
            var icon = Kit.Img(row.rectTransform, "I", Unlocks.Resolve(all[shown[a + i]].Key).Item2, Color.white);
            Kit.At(icon.rectTransform, 206 + i * 26, 12f, 22f, 22f);
            icon.preserveAspect = true;
        }
        if (n > shownIcons)
        {
            var more = Kit.Text(row.rectTransform, "More", $"+{n - shownIcons}", Fonts.Mono, 11f, Theme.C(_t.mute));
            Kit.At(more.rectTransform, 518f, 0f, 40f, 46f);
            more.alignment = TextAlignmentOptions.Left;
        }
        // shown[b] is the run's oldest entry and first its newest, so the span reads earliest to
        // latest clock.
        var span = Kit.Text(row.rectTransform, "Time",
            Pages.Clock(all[shown[b]].Minute) + "–" + Pages.Clock(first.Minute),
            Fonts.Mono, 12f, Theme.C(_t.dim));
        span.alignment = TextAlignmentOptions.Right;
        Kit.At(span.rectTransform, 480f, 0f, 130f, 46f);
        var chev = Kit.Text(row.rectTransform, "Chev", open ? "▾" : "▸", Fonts.Medium, 14f, Theme.C(_t.dim));
        Kit.At(chev.rectTransform, 616f, 0f, 20f, 46f);
        chev.alignment = TextAlignmentOptions.Center;

        row.raycastTarget = true;
        row.gameObject.AddComponent<Button>().onClick.AddListener(() =>
        {
            // Remove returns false when the id was absent, so this one line toggles membership.
            if (!_groups.Remove(id)) _groups.Add(id);
            _key = null;
        });
        // 46 for the row plus a 6 gap.
        return y + 46f + 6f;
    }

    // Height a name needs at the row name size in its 136 wide column,
    // measured by the text engine itself on a hidden text.
    private TextMeshProUGUI? _measure;
    /// <summary>
    /// Creates one invisible text lazily with the name's font, size and 136 width, then reuses it;
    /// it hangs off Root rather than the list, so Rebuild's clearing never removes it.
    /// </summary>
    private float NameHeight(string name)
    {
        if (_measure == null)
        {
            _measure = Kit.Text(Root, "Measure", "", Fonts.Bold, 14f, Color.clear);
            _measure.textWrappingMode = TextWrappingModes.Normal;
            Kit.At(_measure.rectTransform, 0f, 0f, 136f, 10f);
        }
        return _measure.GetPreferredValues(name, 136f, 0f).y;
    }

    private (Image Btn, Image Line, TextMeshProUGUI Label) Link(Transform parent, Action on)
    {
        // A transparent image is the click area; it is returned as both fill and edge, and Tick
        // sets the label text and position.
        var btn = Kit.Img(parent, "Link", color: new Color(0, 0, 0, 0));
        btn.raycastTarget = true;
        var label = Kit.Text(btn.rectTransform, "T", "", Fonts.Mono, 11f, Theme.C(_t.accent));
        label.characterSpacing = 6f;
        label.alignment = TextAlignmentOptions.Right;
        Kit.Fill(label.rectTransform);
        btn.gameObject.AddComponent<Button>().onClick.AddListener(() => on());
        return (btn, btn, label);
    }

    // One unlock. Opened, it lists what crafting or building it needs,
    // worked out from the game, with their icons.
    private float Row(int i, float y, bool small)
    {
        // i is an index into Unlocks.All; the method returns y below the row plus a 6 gap.
        var e = Unlocks.All[i];
        var open = _open == i;
        var (name, icon) = Unlocks.Resolve(e.Key);
        var needs = open ? Needs(e) : null;
        // the key grows when the name will not fit one line
        var keyMax = Mathf.Min(40f, Mathf.Max(18f, NameHeight(name)));
        // Name height is clamped to 18..40 and the closed row is at least 54, e.g. a name
        // measuring 34 gives 16 + 34 + 20 = 70. Opening adds 44 for the needs strip; h keeps the
        // closed height, where that strip starts.
        var baseH = Mathf.Max(54f, 16f + keyMax + 20f) + (open ? 44f : 0f);
        var h = baseH - (open ? 44f : 0f);
        var (btn, fill) = Kit.Box(_list, "Row",
            open ? Theme.C(_t.accentSoft) : Theme.C(_t.raised),
            open ? Theme.C(_t.accent) : Theme.C(_t.glassLine));
        // nested rows sit indented under their group
        Kit.At(btn.rectTransform, small ? 16 : 0, y, small ? 626 : 642, baseH);

        // icon keyed in a small tile
        var tile = Kit.Panel(btn.rectTransform, "IcBg", new Color(0, 0, 0, 0.25f));
        Kit.At(tile.rectTransform, 10f, 8f, 38f, 38f);
        if (icon != null)
        {
            var im = Kit.Img(tile.rectTransform, "I", icon, Color.white);
            Kit.At(im.rectTransform, 3f, 3f, 32f, 32f);
            im.preserveAspect = true;
        }

        var nm = Kit.Text(btn.rectTransform, "Name", name, Fonts.Bold, 14f, Theme.C(_t.text));
        nm.textWrappingMode = TextWrappingModes.Normal;
        // the name wraps within the measured height; a longer one ends in "…"
        Kit.At(nm.rectTransform, 56f, 8f, 136f, keyMax + 2f);
        nm.overflowMode = TextOverflowModes.Ellipsis;
        // trophies among materials are labeled as trophies
        var kindText = e.Kind == 2 && e.Key.StartsWith("Trophy") ? "Trophy" : new[] { "Recipe", "Building", "Material" }[e.Kind];
        var kind = Kit.Text(btn.rectTransform, "Kind", kindText, Fonts.Mono, 11f, Theme.C(_t.mute));
        Kit.At(kind.rectTransform, 56f, 10f + keyMax, 80f, 16f);

        // Entries at or past Unlocks.Seen count as unseen and get a New badge just right of the
        // kind text.
        if (i >= Unlocks.Seen)
        {
            var dot = Kit.Box(btn.rectTransform, "New", Theme.C(_t.accent), Theme.C(_t.accent), 5f).Item1;
            Kit.At(dot.rectTransform, 56f + Kit.W(kind) + 6f, 10f + keyMax, 32f, 16f);
            var dt = Kit.Text(dot.rectTransform, "T", "New", Fonts.Mono, 10f, new Color(0.02f, 0.08f, 0.05f));
            dt.alignment = TextAlignmentOptions.Center;
            Kit.Fill(dt.rectTransform);
        }

        // Nested rows are indented by 16, so their pills and clock shift back 16 to stay under the
        // column heads.
        var sx = small ? -16f : 0f;
        // cause pill: the thing picked up that led to this unlock
        if (!string.IsNullOrEmpty(e.Cause) && e.Cause != e.Key && Unlocks.StationByName(e.Cause) == null)
        {
            // Drawn only when the cause is a separate thing: a cause equal to the key, or one
            // naming a station, is left to the station column.
            var (cn, ci) = Unlocks.Resolve(e.Cause);
            Pages.Pill(btn.rectTransform, ci, cn, 208f + sx, 14f, 133f,
                Theme.C(_t.dim), false);
        }
        // materials have no station
        if (e.Kind != 2)
        {
            // Uses the entry's station, or when that is null the cause if it names a station;
            // levels above 1 are appended, and without a station a muted No station pill is drawn.
            var st = Unlocks.StationByName(e.Station
                     ?? (Unlocks.StationByName(e.Cause) != null ? e.Cause : null));
            if (st != null)
                Pages.Pill(btn.rectTransform, st.m_icon,
                    Localization.instance.Localize(st.m_name) + (e.Level > 1 ? $" · lvl {e.Level}" : ""),
                    351f + sx, 14f, 146f, Color.white, false);
            else
                Pages.Pill(btn.rectTransform, null, "No station", 351f + sx, 14f, 146f, Theme.C(_t.mute), true);
        }
        // in-game clock first, real time below
        var clk = Kit.Text(btn.rectTransform, "Clock", Pages.Clock(e.Minute),
            Fonts.Mono, 13f, Theme.C(_t.text));
        clk.alignment = TextAlignmentOptions.TopRight;
        Kit.At(clk.rectTransform, 507f + sx, 10f, 92 + (small ? 14 : 0), 18f);
        // Unix seconds become local time for the real-time line.
        var when = DateTimeOffset.FromUnixTimeSeconds(e.Unix).ToLocalTime();
        var real = Kit.Text(btn.rectTransform, "Real", when.ToString("dd.MM · HH:mm"),
            Fonts.Mono, 10.5f, Theme.C(_t.mute));
        real.alignment = TextAlignmentOptions.TopRight;
        Kit.At(real.rectTransform, 507f + sx, 29f, 92 + (small ? 14 : 0), 16f);

        if (open)
        {
            var nx = 12f;
            var lbl = Kit.Text(btn.rectTransform, "Needs",
                needs.Count > 0 ? "NEEDS" : "FOUND IT · NOTHING TO CRAFT", Fonts.Mono, 10.5f, Theme.C(_t.mute));
            lbl.characterSpacing = 8f;
            Kit.At(lbl.rectTransform, nx, h + 10f, 240f, 16f);
            // Pills start after the NEEDS label; recipes stop at 470 to leave room for the
            // crafting link, other kinds at 630, both 16 less when indented.
            nx += needs.Count > 0 ? 64f : 0f;
            var limit = e.Kind == 0 ? 470f : 630f;
            limit -= small ? 16f : 0f;
            for (var k = 0; k < needs.Count; k++)
            {
                // Under 80 of room left, the rest collapse into one +N more label. Each pill gets
                // at most 160 and leaves 60 spare: an open recipe row starts at nx 76 with 470 -
                // 76 - 60 = 334 room, so the first pill gets 160, and nx advances by the width
                // Pill returns plus 6.
                if (limit - nx < 80f)
                {
                    var more = Kit.Text(btn.rectTransform, "More", $"+{needs.Count - k} more",
                        Fonts.Mono, 11f, Theme.C(_t.mute));
                    more.alignment = TextAlignmentOptions.Left;
                    Kit.At(more.rectTransform, nx, h + 4f, 70f, 26f);
                    break;
                }
                var (nName, nIcon) = Unlocks.Resolve(needs[k].Item1);
                nx += Pages.Pill(btn.rectTransform, nIcon, $"{nName} <b>{needs[k].Item2}</b>",
                    nx, h + 4f, Mathf.Min(160f, limit - nx - 60f), Theme.C(_t.dim)) + 6f;
            }
            if (e.Kind == 0)
            {
                var show = Kit.Text(btn.rectTransform, "Show", "SHOW IN CRAFTING →", Fonts.Mono, 11f, Theme.C(_t.accent));
                show.characterSpacing = 4f;
                show.alignment = TextAlignmentOptions.Right;
                Kit.At(show.rectTransform, limit, h + 4f, (small ? 610f : 626f) - limit, 26f);
                show.raycastTarget = true;
                show.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    // Switches page with Pages.Show(null), then sets the crafting filter query to
                    // this unlock's display name.
                    Pages.Show(null);
                    CraftFilter.SetQuery(name);
                });
            }
        }

        btn.raycastTarget = true;
        var b = btn.gameObject.AddComponent<Button>();
        b.targetGraphic = fill;
        // Toggles this row as the single open row, closing any other, and forces a redraw.
        b.onClick.AddListener(() => { _open = _open == i ? -1 : i; _key = null; });
        return y + baseH + 6f;
    }

    // What crafting or building the unlock needs. Recipes come from the game;
    // buildings carry their costs on the prefab. Materials answer an empty
    // list, which draws as "Found it".
    private static List<(string Key, int Amount)> Needs(Unlocks.Entry e)
    {
        // Recipes go through the item prefab's ItemDrop to its recipe's resources, buildings read
        // the scene prefab's Piece resources; a missing prefab, component or recipe leaves res
        // null and the list empty.
        var list = new List<(string, int)>();
        Piece.Requirement[]? res = null;
        if (e.Kind == 0)
        {
            var item = ObjectDB.instance.GetItemPrefab(e.Key)?.GetComponent<ItemDrop>();
            res = item != null ? ObjectDB.instance.GetRecipe(item.m_itemData)?.m_resources : null;
        }
        else if (e.Kind == 1)
        {
            res = ZNetScene.instance.GetPrefab(e.Key)?.GetComponent<Piece>()?.m_resources;
        }
        // Requirements with no item or no positive amount are skipped; each key is the resource
        // prefab's object name, which Row resolves to a name and icon.
        if (res != null)
            foreach (var r in res)
                if (r.m_resItem != null && r.m_amount > 0)
                    list.Add((r.m_resItem.gameObject.name, r.m_amount));
        return list;
    }
}
