/*
 * Builds and runs the compendium screen. The left column holds a search box, chapter buttons, a
 * discovery bar and A–Z jump letters above a scrolling list, and the right side is a scroll view
 * showing one entry's page. Tick must be called repeatedly. It creates the Lore book the first
 * time that succeeds, then builds string keys from the chapter, query, settings, open sections and
 * history, and calls Filter or BuildPage whenever a key differs from the last one. Filter fills
 * _rows, and FillRows maps those rows onto a fixed pool of row objects according to the list's
 * scroll offset. Row clicks and TMP links in page text go through Go and OnLink, which only change
 * state; the next Tick redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>A compendium of everything the game holds: a searchable list by chapter,
    /// and a page for each entry with how it is made, what uses it and where it comes from.</summary>
    internal sealed class CompendiumPage
    {
        /// <summary>
        /// The whole page, filling its parent; everything else is parented under it.
        /// </summary>
        internal readonly RectTransform Root;
        /// <summary>
        /// Colour tokens used throughout, turned into colours by Theme.C.
        /// </summary>
        private readonly ThemeData _t;

        /// <summary>
        /// Null until Tick gets a non-null result from Lore.Make; most other methods read it
        /// without a null check, so they run only after that point.
        /// </summary>
        private Lore _book;
        /// <summary>
        /// Index into Lore.Chapters. Index 6 is treated as the favourites chapter by Filter and the
        /// chapter counts.
        /// </summary>
        private int _chapter = 1;
        private string _q = "";

        // Held in the player's custom data.
        private const string FavKey = "elrivia.ixfav";

        /// <summary>
        /// Id of the entry whose page is shown, or null before anything is picked.
        /// </summary>
        private string _sel;
        /// <summary>
        /// Keys of page sections expanded with "show all". Go clears them, and they are part of the
        /// page key, so changing them rebuilds the page.
        /// </summary>
        private readonly HashSet<string> _open = new HashSet<string>();
        /// <summary>
        /// Back stack of previously shown ids. Go caps it at 50 by dropping the oldest.
        /// </summary>
        private readonly List<string> _hist = new List<string>();

        // The entries that survive the chapter and search, rebuilt only when either
        // changes.
        private string _listKey;
        /// <summary>
        /// Heading rows carry a null entry and only their letter. Entry rows carry their letter
        /// too, so Jump also works on search results, which have no heading rows.
        /// </summary>
        private readonly List<(char Heading, Lore.Entry E)> _rows = new List<(char, Lore.Entry)>();

        // The ones that draw. The list is hundreds tall at best and a scrolling
        // container holds its whole content, so instead a fixed handful follow the scroll.
        private const float LeftW = 226, PageX = 250, PageW = 392, RowH = 40f, ListY = 344, ListH = 446;
        /// <summary>
        /// 446 / 40 = 11.15 rows are visible. A window that starts mid-row can touch 13 rows, so 14
        /// pooled rows always cover it.
        /// </summary>
        private const int Pool = 14;
        private sealed class Row
        {
            internal RectTransform Rt;
            internal Image Bar, Icon;
            internal TextMeshProUGUI Name, Hint, Letter;
            /// <summary>
            /// Index into _rows that this pooled row currently shows; -1 until FillRows first
            /// assigns it.
            /// </summary>
            internal int Index = -1;
        }
        private readonly Row[] _pool = new Row[Pool];
        /// <summary>
        /// First _rows index shown by the pool. Setting it to -1 forces FillRows on the next Tick.
        /// </summary>
        private int _first = -1;

        /// <summary>
        /// Last page key built. Null forces BuildPage on the next Tick.
        /// </summary>
        private string _pageKey;

        private readonly RectTransform _list, _page;
        private readonly ScrollRect _scroll;
        private readonly TextMeshProUGUI _prog, _empty;
        private readonly RectTransform _progFill;
        /// <summary>
        /// For each chapter: its button background, its highlight fill, its name label and its
        /// count label.
        /// </summary>
        private readonly (Image, Image, TextMeshProUGUI, TextMeshProUGUI)[] _chapters = new (Image, Image, TextMeshProUGUI, TextMeshProUGUI)[7];
        private readonly TextMeshProUGUI[] _az = new TextMeshProUGUI[26];

        /// <summary>
        /// Reads as false when the config entry was never bound, so these are safe to call before
        /// configuration exists.
        /// </summary>
        private static bool ShowUnknown => Cfg.CompUndiscovered != null && Cfg.CompUndiscovered.Value;
        private static bool Dev => Cfg.CompDevInfo != null && Cfg.CompDevInfo.Value;

        internal CompendiumPage(RectTransform parent, ThemeData t)
        {
            _t = t;
            // The panel holds no book yet; Tick creates it later.
            Root = Kit.Fill(Kit.Node(parent, "Compendium"));

            Kit.At(Kit.Text(Root, "Title", "Compendium", Fonts.Norse, 22, Theme.C(t.text)).rectTransform, 4, 0, LeftW, 30);

            // Left: search, chapters, progress, then the letters of the alphabet
            // jumping to their part of the same list.
            Pages.Search(Root, "Search the compendium", 0, 38, LeftW, s => { _q = s.Trim(); _listKey = null; });

            // The chapter buttons are stacked 30 px apart from y = 82. Each button's click clears
            // _listKey so the next Tick refilters.
            for (int i = 0; i < Lore.Chapters.Length; i++)
            {
                // Copied so each listener captures its own index rather than the shared loop
                // variable.
                int ch = i;
                var (b, fill) = Kit.Box(Root, "Chapter", new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 8);
                Kit.At(b.rectTransform, 0, 82 + i * 30, LeftW, 28);
                var name = Kit.Text(b.rectTransform, "T", Lore.Chapters[i], Fonts.Medium, 13.5f, Theme.C(t.dim));
                Kit.At(name.rectTransform, 10, 0, 166, 28);
                name.alignment = TextAlignmentOptions.Left;

                var n = Kit.Text(b.rectTransform, "N", "", Fonts.Mono, 10.5f, Theme.C(t.mute));
                Kit.At(n.rectTransform, 166, 0, 50, 28);
                n.alignment = TextAlignmentOptions.Right;

                b.raycastTarget = true;
                var bt = b.gameObject.AddComponent<Button>();
                bt.targetGraphic = fill;
                // A normalised position of 1 is the top of the scroll view, so switching chapters
                // starts the list from its top.
                bt.onClick.AddListener(() => { _chapter = ch; _listKey = null; _scroll.verticalNormalizedPosition = 1f; });
                _chapters[i] = (b, fill, name, n);
            }

            _prog = Kit.Text(Root, "Progress", "", Fonts.Medium, 11.5f, Theme.C(t.mute));
            Kit.At(_prog.rectTransform, 10, 296, 206, 16);
            var bar = Kit.Panel(Root, "Bar", new Color(1, 1, 1, .1f), 2);
            Kit.At(bar.rectTransform, 10, 314, 206, 4);
            var fillImg = Kit.Panel(bar.rectTransform, "V", Theme.C(t.accent), 2);
            _progFill = fillImg.rectTransform;
            // The fill is anchored from the left edge with zero offsets. Filter sets only
            // anchorMax.x to the discovered fraction, so 0.5 fills half the bar.
            _progFill.anchorMin = Vector2.zero; _progFill.anchorMax = new Vector2(0, 1);
            _progFill.offsetMin = _progFill.offsetMax = Vector2.zero;

            for (int i = 0; i < 26; i++)
            {
                // The letter is captured per iteration so each button jumps to its own letter.
                char c = (char)('A' + i);
                var az = Kit.Text(Root, "AZ", c.ToString(), Fonts.Mono, 10, Theme.C(t.mute));
                _az[i] = az;
                az.alignment = TextAlignmentOptions.Bottom;
                // Each letter is LeftW / 26 ≈ 8.7 px wide, so the 26 letters exactly span the left
                // column.
                Kit.At(az.rectTransform, i * (LeftW / 26f), 324, LeftW / 26f, 14);
                az.raycastTarget = true;
                az.gameObject.AddComponent<Button>().onClick.AddListener(() => Jump(c));
            }

            // The list, a line down the middle, then the page.
            _list = Pages.Scroll(Root, 0, ListY, LeftW, ListH);
            // Taken from the content's parent so chapter clicks can reset the scroll position.
            _scroll = _list.parent.GetComponent<ScrollRect>();

            // A pool of rows that follow the scroll rather than a scrolling container
            // holding all of them. The real list is hundreds tall at its biggest and
            // a scroll view holds its whole content.
            for (int i = 0; i < Pool; i++) _pool[i] = MakeRow();

            // Shown in place of the list when Filter leaves no rows.
            _empty = Kit.Text(Root, "Empty", "", Fonts.Medium, 12.5f, Theme.C(t.mute));
            Kit.At(_empty.rectTransform, 10, 354, 206, RowH);
            _empty.textWrappingMode = TextWrappingModes.Normal;
            Kit.At(Kit.Img(Root, "Sep", null, Theme.C(t.glassLine), true).rectTransform, LeftW + 11, 0, 1, 790);

            // The page is its own scroll view. BuildPage places children on its content and sets
            // its height.
            _page = Pages.Scroll(Root, PageX, 0, PageW, 790);
        }

        /// <summary>
        /// Creates one pooled row with every part it might need. FillRows shows or hides the parts
        /// per row, so no objects are created while scrolling.
        /// </summary>
        private Row MakeRow()
        {
            var r = new Row();
            // Rows are placed absolutely inside the list content; FillRows moves each one to y =
            // index × RowH.
            r.Rt = Kit.At(Kit.Node(_list, "Row"), 0, 0, LeftW, RowH);
            r.Rt.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            r.Bar = Kit.Img(r.Rt, "Sel", null, Theme.C(_t.accentSoft), true);
            Kit.Fill(r.Bar.rectTransform);
            // The accent edge is the only child of the selection bar, and FillRows toggles it
            // through GetChild(0).
            Kit.At(Kit.Img(r.Bar.rectTransform, "Edge", null, Theme.C(_t.accent), true).rectTransform, 0, 0, 2, RowH);
            r.Icon = Kit.Img(r.Rt, "I", null, Color.white, false);
            Kit.At(r.Icon.rectTransform, 10, 6, 28, 28);
            r.Icon.preserveAspect = true;
            r.Name = Kit.Text(r.Rt, "Name", "", Fonts.Medium, 13.5f, Color.white);
            Kit.At(r.Name.rectTransform, 46, 3, 174, 18);
            r.Name.overflowMode = TextOverflowModes.Ellipsis;
            r.Hint = Kit.Text(r.Rt, "Hint", "", Fonts.Medium, 11.5f, Theme.C(_t.mute));
            Kit.At(r.Hint.rectTransform, 46, 20, 174, 16);
            r.Hint.overflowMode = TextOverflowModes.Ellipsis;
            r.Letter = Kit.Text(r.Rt, "Letter", "", Fonts.Norse, 15, Theme.C(_t.accent));
            // Used only by heading rows, which hide the icon, name and hint.
            Kit.At(r.Letter.rectTransform, 10, 10, 100, 24);

            // The row's Index changes as the pool is refilled, so the listener reads it at click
            // time. Out-of-range indices and heading rows are ignored.
            r.Rt.gameObject.AddComponent<Button>().onClick.AddListener(() => {
                if (r.Index >= 0 && r.Index < _rows.Count && _rows[r.Index].Item2 != null)
                    Go(_rows[r.Index].Item2.Id);
            });
            return r;
        }

        /// <summary>
        /// Called repeatedly, it does the screen's work in order: lazily load the book and
        /// favourites, refresh discovery, refilter if the list key changed, refill the pool if the
        /// scroll moved a row, then rebuild the page if the page key changed.
        /// </summary>
        internal void Tick()
        {
            if (_book == null)
            {
                _book = Lore.Make();
                // When the book can't be made yet, nothing else runs this time and the next Tick
                // tries again.
                if (_book == null) return;
                LoadFavs();
            }
            // New discoveries change what rows and pages may show, so both keys are cleared.
            if (_book.UpdateKnown()) { _listKey = null; _pageKey = null; }

            // For example, chapter 2, query "iron" with unknowns hidden gives "2|iron|False". Any
            // change to one of these parts refilters.
            string key = _chapter + "|" + _q + "|" + ShowUnknown;
            if (key != _listKey) { _listKey = key; Filter(); _first = -1; }

            // The content's y offset grows as the list scrolls down. For example, y = 410 gives
            // floor(10.25) = 10. With 100 rows the upper bound is 86, so first = 10; with 10 rows
            // the bound is 0, so first = 0.
            int first = Mathf.Clamp(Mathf.FloorToInt(_list.anchoredPosition.y / RowH), 0, Mathf.Max(0, _rows.Count - Pool));
            // Only the rows around the scroll position are real; the pooled rows
            // are refilled whenever the scroll moves past one.
            if (first != _first) { _first = first; FillRows(); }

            // Includes the history count so the back button appears or disappears, and the open
            // sections so "show all" and "show fewer" take effect.
            string pk = _sel + "|" + ShowUnknown + "|" + Dev + "|" + string.Join(",", _open) + "|" + _hist.Count;
            if (pk != _pageKey) { _pageKey = pk; BuildPage(); }
        }

        // ---- what the chapter and search leave -----------------------------

        private void Filter()
        {
            // Rebuilds _rows from the book and then refreshes everything in the left column that
            // depends on the filter.
            _rows.Clear();
            var toks = _q.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            char heading = '\0';
            var letters = new HashSet<char>();
            foreach (var e in _book.All)
            {
                // With no query, only the current chapter passes, or only favourites when the
                // chapter is 6. With a query, every chapter is searched.
                if (_q.Length == 0 ? (_chapter == 6 ? !e.Fav : e.Chapter != _chapter) : false) continue;
                if (!Matches(e, toks)) continue;
                // Non-letters such as digits are grouped under '#'.
                char h = char.ToUpperInvariant(e.Plain[0]);
                if (h < 'A' || h > 'Z') h = '#';
                // A heading row is inserted each time the letter differs from the previous
                // entry's, and only when not searching. Entries that arrive grouped by letter
                // therefore get one heading per letter.
                if (_q.Length == 0 && h != heading) { _rows.Add((h, null)); heading = h; }
                letters.Add(h);
                _rows.Add((h, e));
            }
            // Sets the content height so the scroll range matches the full virtual list, even
            // though only the pool exists.
            _list.sizeDelta = new Vector2(0, _rows.Count * RowH);

            // Letters that have rows use the dim colour at full alpha; letters with none use the
            // mute colour at 35% alpha.
            for (int i = 0; i < 26; i++) _az[i].color = Theme.C(letters.Contains((char)('A' + i)) ? _t.dim : _t.mute) * new Color(1, 1, 1, letters.Contains((char)('A' + i)) ? 1 : .35f);
            for (int i = 0; i < _chapters.Length; i++)
            {
                // While searching, no chapter is highlighted, because results span all chapters.
                bool on = i == _chapter && _q.Length == 0;
                var (b, fill, name, n) = _chapters[i];
                fill.color = on ? Theme.C(_t.accentSoft) : new Color(0, 0, 0, 0);
                name.color = on ? Color.white : Theme.C(_t.dim);
                n.color = Theme.C(on ? _t.accent : _t.mute);
                // Counts include undiscovered entries; chapter 6 counts favourites instead.
                n.text = (i == 6 ? _book.All.Count(e => e.Fav) : _book.All.Count(e => e.Chapter == i)).ToString();
            }
            _prog.text = $"Discovered {_book.KnownCount:N0} of {_book.All.Count:N0}";
            // The discovered fraction becomes the bar width. An empty book gives 0 rather than a
            // division by zero.
            _progFill.anchorMax = new Vector2(_book.All.Count > 0 ? (float)_book.KnownCount / _book.All.Count : 0, 1);
            _empty.text = _rows.Count == 0
                ? (_q.Length > 0 ? $"Nothing you know matches \"{_q}\"." : _chapter == 6 ? "Mark an entry with the star on its page to keep it here." : "Nothing here yet.")
                : "";
        }

        private bool Matches(Lore.Entry e, string[] toks)
        {
            // With an empty query every entry passes here, so browsing can list undiscovered ones.
            // Searching hides them unless ShowUnknown is set.
            if (toks.Length != 0 && !e.Known && !ShowUnknown) return false;
            foreach (var tk in toks)
            {
                if (tk.Length > 1 && tk[0] == '@' ? !e.Mod.ToLowerInvariant().Contains(tk.Substring(1))
                  : tk.Length > 1 && tk[0] == '#' ? !e.Kind.ToLowerInvariant().Contains(tk.Substring(1)) && !Lore.Chapters[e.Chapter].ToLowerInvariant().Contains(tk.Substring(1))
                  : !e.Plain.ToLowerInvariant().Contains(tk))
                    return false;
            }
            return true;
        }

        private void FillRows()
        {
            // Pool row i shows _rows[_first + i]. Rows past the end of the list are deactivated.
            for (int i = 0; i < Pool; i++)
            {
                var r = _pool[i];
                int j = _first + i;
                r.Index = j;
                bool on = j < _rows.Count;
                r.Rt.gameObject.SetActive(on);
                if (!on) continue;
                Kit.At(r.Rt, 0, j * RowH, LeftW, RowH);

                var (h, e) = _rows[j];
                bool head = e == null;
                r.Letter.gameObject.SetActive(head);
                r.Icon.gameObject.SetActive(!head);
                r.Name.gameObject.SetActive(!head);
                r.Hint.gameObject.SetActive(!head);
                // A heading shows only its letter and never the selection bar.
                if (head) { r.Letter.text = h.ToString(); r.Bar.enabled = false; r.Bar.transform.GetChild(0).gameObject.SetActive(false); continue; }

                bool sel = e.Id == _sel;
                // Refilled by Go through _first = -1, so the bar moves to a newly selected row.
                r.Bar.enabled = sel; r.Bar.transform.GetChild(0).gameObject.SetActive(sel);
                bool hidden = !e.Known && !ShowUnknown;
                r.Icon.sprite = e.Icon;
                // Known entries are drawn normally, hidden ones as a dark silhouette, and
                // undiscovered ones shown by the setting as greyed.
                r.Icon.color = e.Known ? Color.white : hidden ? new Color(0, 0, 0, .55f) : new Color(.45f, .45f, .45f, .8f);
                // Shown dimly with the shapes silhouetted, named as what they are - the
                // book teaches by showing you, and hiding every page would teach nothing.
                r.Name.text = hidden ? "Not yet discovered" : e.Known ? e.Name : $"{e.Name} <size=10><color=#{Hex(_t.stamina)}>not found yet</color></size>";
                r.Name.fontStyle = hidden ? FontStyles.Italic : FontStyles.Normal;
                r.Name.color = e.Known ? Color.white : Theme.C(_t.dim);
                // Hidden entries give no hint; otherwise Lore.HintOf is told whether unknown items
                // should be kept out of the hint.
                r.Hint.text = hidden ? "Keep exploring" : Lore.HintOf(e, !ShowUnknown);
            }
        }

        /// <summary>
        /// Scrolls so the first row with the letter sits at the top. The offset is capped so the
        /// list can't scroll past its end. For example, with 50 rows (2000 px) the cap is 2000 −
        /// 446 = 1554, so a heading at row 45 (1800) lands at 1554.
        /// </summary>
        private void Jump(char c)
        {
            int i = _rows.FindIndex(r => r.Item1 == c);
            // Letters with no rows do nothing.
            if (i < 0) return;
            // The pool fills from wherever the list lands, so no rebuilding.
            _list.anchoredPosition = new Vector2(_list.anchoredPosition.x, Mathf.Min(i * RowH, Mathf.Max(0, _rows.Count * RowH - ListH)));
        }

        /// <summary>
        /// Only changes state; Tick rebuilds the page from the new page key. Ids missing from the
        /// book are ignored.
        /// </summary>
        private void Go(string id, bool push = true)
        {
            if (id == null || !_book.ById.ContainsKey(id)) return;
            // Reselecting the same entry adds no history. The back button passes push = false so
            // stepping back doesn't push again.
            if (push && _sel != null && _sel != id) { _hist.Add(_sel); if (_hist.Count > 50) _hist.RemoveAt(0); }
            _sel = id;
            // Expanded sections belong to the previous page, so they are cleared.
            _open.Clear();
            // Forces the pool to refill so the selection bar follows the new entry.
            _first = -1;
            // Each new page starts scrolled to its top.
            _page.anchoredPosition = Vector2.zero;
        }

        // ---- the page ------------------------------------------------------

        private void LoadFavs()
        {
            // When FromVnei is set, favourites are kept elsewhere; ToggleFav writes them there
            // instead.
            if (_book.FromVnei) return;
            var p = Player.m_localPlayer;
            if (p == null || !p.m_customData.TryGetValue(FavKey, out var v)) return;
            // Stored as comma-separated ids. Ids no longer in the book are skipped.
            foreach (var id in v.Split(new[] { ',' }))
                if (_book.ById.TryGetValue(id, out var e)) e.Fav = true;
        }

        /// <summary>
        /// Flips the flag and stores the whole favourite set, then clears both keys so the
        /// favourites chapter and the star redraw.
        /// </summary>
        private void ToggleFav(Lore.Entry e)
        {
            e.Fav = !e.Fav;
            // VNEI keeps its own set and saves it itself.
            if (_book.FromVnei) Vnei.SetFavourite(e.Raw, e.Fav);
            else if (Player.m_localPlayer != null)
            {
                var ids = _book.All.Where(x => x.Fav).Select(x => x.Id).ToList();
                // The key is removed rather than left as an empty string once no favourites
                // remain.
                if (ids.Count == 0) Player.m_localPlayer.m_customData.Remove(FavKey);
                else Player.m_localPlayer.m_customData[FavKey] = string.Join(",", ids);
            }
            _listKey = null;
            _pageKey = null;
        }

        /// <summary>
        /// Rebuilds every child of the page from scratch. A running y tracks the next free vertical
        /// position, and each helper returns the y below what it placed.
        /// </summary>
        private void BuildPage()
        {
            // Destroy takes effect at the end of the frame, so removing children while enumerating
            // them works, and the new children are added alongside them in the meantime.
            foreach (Transform c in _page) UnityEngine.Object.Destroy(c.gameObject);
            // Also covers a selected id that is no longer in the book.
            if (_sel == null || !_book.ById.TryGetValue(_sel, out var e))
            {
                var hint = Kit.Text(_page, "Hint", "Pick an entry on the left to read its page.", Fonts.Lore, 15, Theme.C(_t.mute));
                hint.fontStyle = FontStyles.Italic;
                Kit.At(hint.rectTransform, 0, RowH, PageW, 24);
                _page.sizeDelta = new Vector2(0, 100);
                return;
            }

            bool hidden = !e.Known && !ShowUnknown;

            var art = Kit.Box(_page, "Art", Theme.C(_t.raised), Theme.C(_t.glassLine), 14).Item1;
            Kit.At(art.rectTransform, 0, 4, 92, 92);
            var pic = Kit.Img(art.rectTransform, "I", e.Icon, hidden ? new Color(0, 0, 0, .6f) : Color.white, false);
            Kit.At(pic.rectTransform, 12, 12, 68, 68);
            pic.preserveAspect = true;

            // Shows just the chapter name when it starts with the kind (for example kind "Tool" in
            // a chapter named "Tools"); otherwise it shows "Chapter · Kind". The result is
            // uppercased.
            var k = Kit.Text(_page, "Kind", hidden ? "UNKNOWN" : (Lore.Chapters[e.Chapter].StartsWith(e.Kind) ? Lore.Chapters[e.Chapter] : Lore.Chapters[e.Chapter] + " · " + e.Kind).ToUpperInvariant(), Fonts.Mono, 10.5f, Theme.C(_t.accent));
            k.characterSpacing = 6;
            Kit.At(k.rectTransform, 108, 14, 202, 16);
            var nm = Kit.Text(_page, "Name", hidden ? "Not yet discovered" : e.Name, Fonts.Norse, 28, Color.white);
            Kit.At(nm.rectTransform, 108, 32, 284, 34);
            nm.overflowMode = TextOverflowModes.Ellipsis;
            // Long names shrink from 28 down to 18 points before falling back to an ellipsis.
            nm.enableAutoSizing = true; nm.fontSizeMin = 18; nm.fontSizeMax = 28;

            if (_hist.Count > 0)
                Pages.Button(_page, "‹", 318, 4, 32, 32, () => { var p = _hist[_hist.Count - 1]; _hist.RemoveAt(_hist.Count - 1); Go(p, false); }, 18);
            // The star is offered only for entries you can read. Its colour shows whether the
            // entry is currently a favourite.
            if (!hidden) Kit.At(Kit.Img(Pages.Button(_page, "", 356, 4, 32, 32, () => ToggleFav(e), 12.5f).Item1.rectTransform, "S", Kit.Star(), Theme.C(e.Fav ? _t.stamina : _t.mute), false).rectTransform, 8, 8, 16, 16);

            // The rest of the page.
            float y = 108;
            // A hidden entry's page stops after the header and a short note, so it reveals no
            // facts or recipes.
            if (hidden)
            {
                var q = Kit.Text(_page, "Lore", "You haven't come across this yet. Find it in the world, or what it is made from, to read its page.", Fonts.Lore, 14, Theme.C(_t.dim));
                q.fontStyle = FontStyles.Italic; q.textWrappingMode = TextWrappingModes.Normal;
                Kit.At(q.rectTransform, 0, y, PageW, 60);
                _page.sizeDelta = new Vector2(0, y + 80);
                return;
            }
            if (!string.IsNullOrEmpty(e.Desc))
            {
                var d = Kit.Text(_page, "Lore", e.Desc, Fonts.Lore, 14, new Color32(214, 210, 200, 255));
                d.fontStyle = FontStyles.Italic; d.textWrappingMode = TextWrappingModes.Normal;
                // Measures the wrapped height at the page width so the next block starts just
                // below the description.
                float h = d.GetPreferredValues(e.Desc, PageW, 0).y;
                Kit.At(d.rectTransform, 0, y, PageW, h); y += h + 12;
            }

            y = Facts(e, y) + 14; // weight, stacks, food and the like
            Knots.DividerAt(_page, 0, y, PageW, false, Theme.C(_t.accent)); y += 18;

            // Recipes with a station are crafting; the rest are drops and other sources.
            var stationMade = e.Made.Where(r => r.Stations.Count > 0).ToList();
            var makers = e.Made.Where(r => r.Stations.Count == 0).ToList();
            // For chapter 0, stationless recipes that take the entry as input are read as its
            // drops, and their outputs are listed.
            if (e.Chapter == 0)
            {
                // What it drops, then what it is used for.
                var drops = e.Used.Where(r => r.Stations.Count == 0).SelectMany(r => r.Outs).ToList();
                // These chapter-0 sections pass no fallback text, so an empty one is left out
                // entirely.
                y = Section("What it drops", "drops", drops.Select(p => (p.E, $"{Link(p.E)} {Count(p)}{Chance(p)}")).ToList(), y);
                y = Section("What it is used for", "used", Firsts(e.Used).Select(r => UsedLine(e, r)).ToList(), y);
            }
            else
            {
                y = Section(e.Chapter == 4 ? "How it is built" : "How it is made", "made",
                    stationMade.Select(MadeLine).ToList(), y, "Nothing makes it: " + (makers.Count > 0 ? "it is only found." : "it is only found in the world."));
                y = Section("What it is used for", "used", Firsts(e.Used).Select(r => UsedLine(e, r)).ToList(), y, "Nothing you can make uses it.");
                // This section appears only when there are stationless sources, or when FromVnei
                // is set; in that case an empty section still shows its fallback text.
                if (makers.Count > 0 || _book.FromVnei)
                    y = Section("Where else it comes from", "from", Sources(e, makers), y, stationMade.Count > 0 ? "Nothing drops it: the only way is to make it." : "Nowhere else.");
            }

            if (!_book.FromVnei)
            {
                Kit.At(Kit.Text(_page, "Note", "Install VNEI for creatures, drops and station conversions.", Fonts.Medium, 11.5f, Theme.C(_t.mute)).rectTransform, 0, y, PageW, 16);
                y += 26;
            }

            if (Dev) y = DevBox(e, y + 4);
            // Content height for the scroll view, with 20 px spare below the last block.
            _page.sizeDelta = new Vector2(0, y + 20);
        }

        // What the game knows about something, as chips that wrap onto new lines.
        private float Facts(Lore.Entry e, float y)
        {
            // Each fact is included only when the prefab has the matching component and the value
            // is worth showing. The source mod is always last.
            var facts = new List<string>();
            var item = e.Prefab != null ? e.Prefab.GetComponent<ItemDrop>() : null;
            if (item != null)
            {
                var s = item.m_itemData.m_shared;
                facts.Add($"Weight <b>{s.m_weight:0.0#}</b>");
                if (s.m_maxStackSize > 1) facts.Add($"Stacks <b>{s.m_maxStackSize}</b>");
                if (!s.m_teleportable) facts.Add("Teleports <b>no</b>");
                if (s.m_maxQuality > 1) facts.Add($"Levels <b>{s.m_maxQuality}</b>");
                if (s.m_food > 0) facts.Add($"Health <b>{s.m_food:0}</b> · Stamina <b>{s.m_foodStamina:0}</b>");
            }
            var ch = e.Prefab != null ? e.Prefab.GetComponent<Character>() : null;
            if (ch != null) facts.Add($"Health <b>{ch.m_health:0}</b>");
            var pc = e.Prefab != null ? e.Prefab.GetComponent<Piece>() : null;
            if (pc != null && pc.m_comfort > 0) facts.Add($"Comfort <b>{pc.m_comfort}</b>");
            facts.Add("From <b>" + e.Mod + "</b>");

            float x = 0;
            foreach (var f in facts)
            {
                var t = Kit.Text(_page, "F", f, Fonts.Medium, 12, Theme.C(_t.dim));
                t.richText = true;
                float w = Kit.W(t) + 20;
                if (x + w > PageW) { x = 0; y += 32; }
                var chip = Kit.Box(_page, "Fact", Theme.C(_t.raised), Theme.C(_t.glassLine), 13).Item1;
                Kit.At(chip.rectTransform, x, y, w, 26);
                // Inserting the chip at the text's sibling index places it before the text, so it
                // draws behind.
                chip.transform.SetSiblingIndex(t.transform.GetSiblingIndex());
                Kit.At(t.rectTransform, x + 10, y, w - 10, 26);
                t.alignment = TextAlignmentOptions.Left;
                x += w + 6;
            }
            // Returns the bottom of the last chip row.
            return y + 26;
        }

        /// <summary>
        /// Draws a titled list of lines, each with an optional icon and clickable links. When there
        /// are no lines, it draws the fallback text or, with no fallback, nothing at all.
        /// </summary>
        private float Section(string title, string key, List<(Lore.Entry, string)> lines, float y, string none = null)
        {
            if (lines.Count == 0 && none == null) return y;
            var h = Kit.Text(_page, "H", title, Fonts.Norse, 17, Color.white);
            h.characterSpacing = 4;
            Kit.At(h.rectTransform, 0, y, PageW, 22);
            y += 28;
            if (lines.Count == 0)
            {
                Kit.At(Kit.Text(_page, "None", none, Fonts.Medium, 13, Theme.C(_t.dim)).rectTransform, 0, y, PageW, 20);
                return y + 32;
            }
            bool all = _open.Contains(key);
            // A closed section shows 4 lines. Opening it shows up to 60.
            int n = all ? Mathf.Min(lines.Count, 60) : Mathf.Min(lines.Count, 4);
            for (int i = 0; i < n; i++)
            {
                var (who, text) = lines[i];
                // Anything that names something keeps its icon.
                if (who != null) { var im = Kit.Img(_page, "I", who.Icon, Color.white, false); Kit.At(im.rectTransform, 0, y + 1, 20, 20); im.preserveAspect = true; }
                var l = Kit.Text(_page, "L", text, Fonts.Medium, 13, Theme.C(_t.dim));
                l.richText = true;
                l.textWrappingMode = TextWrappingModes.Normal;
                // At least 22 px high, wrapped to PageW − 28 = 364 px so the 20 px icon fits to
                // the left.
                float lh = Mathf.Max(22, l.GetPreferredValues(text, PageW - 28, 0).y + 2);
                Kit.At(l.rectTransform, 28, y, PageW - 28, lh);
                l.raycastTarget = true;
                l.gameObject.AddComponent<Links>().On = OnLink;
                y += lh + 4;
            }
            // The toggle appears only when lines exceed 4. For example, 9 lines collapsed reads
            // "and 5 more · show all".
            if (lines.Count > 4)
            {
                // These links carry "more:key" or "less:key", which OnLink turns into changes to
                // _open.
                var more = Kit.Text(_page, "More", all ? $"<link=\"less:{key}\">show fewer</link>" : $"and {lines.Count - 4} more · <link=\"more:{key}\"><color=#{Hex(_t.accent)}>show all</color></link>", Fonts.Mono, 11.5f, Theme.C(_t.mute));
                more.richText = true;
                Kit.At(more.rectTransform, 28, y, PageW - 28, 18);
                more.raycastTarget = true;
                more.gameObject.AddComponent<Links>().On = OnLink;
                y += 22;
            }
            return y + 12;
        }

        /// <summary>
        /// The last station is where the recipe is made. With two or more stations, the first one
        /// is used near the last. A single Tool-kind station outside chapter 4 reads as "With the
        /// X"; otherwise the line is "At the X", plus the level when above 1. For example, inputs A
        /// ×2 and B ×1 at level 2 give "At the X (level 2): A ×2, B ×1".
        /// </summary>
        private (Lore.Entry, string) MadeLine(Lore.Recipe r)
        {
            var last = r.Stations[r.Stations.Count - 1];
            // With one station this is the default value, whose E is null, which selects the other
            // phrasings below.
            var first = r.Stations.Count > 1 ? r.Stations[0] : default;
            string ins = r.Ins.Count > 0 ? string.Join(", ", r.Ins.Select(p => Link(p.E) + " " + Count(p))) : "nothing";
            // The yield is mentioned only for a single output that makes more than one.
            string yield = r.Outs.Count == 1 && r.Outs[0].Max > 1 ? $", makes {r.Outs[0].Max}" : "";
            string from = first.E != null ? $"With the {Link(first.E)}, near the {Link(last.E)}"
                : r.Stations.Count == 1 && last.E.Chapter != 4 && last.E.Kind == "Tool" ? $"With the {Link(last.E)}"
                : $"At the {Link(last.E)}" + (last.Level > 1 ? $" (level {last.Level})" : "");
            return (last.E, $"{from}: {ins}{yield}");
        }

        /// <summary>
        /// Describes one recipe that consumes the entry. The line shows the output, the station,
        /// how many of this entry are consumed and the other inputs by name only. The output's icon
        /// is used.
        /// </summary>
        private (Lore.Entry, string) UsedLine(Lore.Entry self, Lore.Recipe r)
        {
            var last = r.Stations[r.Stations.Count - 1];
            var out0 = r.Outs[0];
            var others = r.Ins.Where(p => p.E != self).Select(p => Link(p.E)).ToList();
            var at = r.Ins.FirstOrDefault(p => p.E == self);
            return (out0.E, $"{Link(out0.E)} at the {Link(last.E)}" + (last.Level > 1 ? $" (level {last.Level})" : "")
                + ", " + Count(at) + (others.Count > 0 ? " with " + string.Join(", ", others) : ""));
        }

        // One station recipe for each thing it makes, the first one found.
        private static IEnumerable<Lore.Recipe> Firsts(List<Lore.Recipe> used) =>
            used.Where(r => r.Stations.Count > 0 && r.Outs.Count > 0)
                .GroupBy(r => r.Outs[0].E).Select(g => g.First());

        /// <summary>
        /// Builds the "Where else it comes from" lines from stationless recipes. It counts hidden
        /// sources, removes duplicates, then adds one summary line for the hidden ones.
        /// </summary>
        private List<(Lore.Entry, string)> Sources(Lore.Entry e, List<Lore.Recipe> from)
        {
            // Sources whose first input you haven't found are counted, not named,
            // and one line says how many there are.
            var lines = new List<(Lore.Entry, string)>();
            int locked = 0;
            foreach (var r in from)
            {
                if (r.Ins.Count > 0 && !r.Ins[0].E.Known && !ShowUnknown) { locked++; continue; }   // kept quiet until found
                lines.Add(FromLine(e, r));
            }
            // Lines that read the same once their tags are stripped show only once.
            lines = lines.GroupBy(l => Regex.Replace(l.Item2, "<[^>]*>", "")).Select(g => g.First()).ToList();
            // For example, locked = 1 gives "and 1 place…", and 3 gives "and 3 places…". This line
            // is added after duplicates are removed, so it is never merged away.
            if (locked > 0) lines.Add((null, $"<i>and {locked} place{(locked == 1 ? "" : "s")} you haven't found yet</i>"));
            return lines;
        }

        /// <summary>
        /// A recipe with no inputs is something simply found. Otherwise its first input is named as
        /// the source, with the amount and chance of this entry among its outputs.
        /// </summary>
        private (Lore.Entry, string) FromLine(Lore.Entry self, Lore.Recipe r)
        {
            var by = r.Ins.Count > 0 ? r.Ins[0].E : null;
            var mine = r.Outs.FirstOrDefault(p => p.E == self);
            if (by == null) return (null, "Found " + Count(mine) + Chance(mine));

            // Creatures drop it; anything else is where it comes from.
            string how = by.Chapter == 0 ? "Dropped by" : "From";
            return (by, $"{how} {Link(by)}: {Count(mine)}{Chance(mine)}");
        }

        private string Link(Lore.Entry e)
        {
            // The "go:" prefix is what OnLink uses to navigate when this text is clicked.
            if (e.Known || ShowUnknown)
                return $"<link=\"go:{e.Id}\"><color=#FFFFFF><u>{e.Name}</u></color></link>";
            // Something you have not found is not named.
            return "<i>something unknown</i>";
        }

        /// <summary>
        /// For example, min 2 and max 2 give "×2", and min 1 and max 3 give "×1–3".
        /// </summary>
        private static string Count(Lore.Part p) => p.Min == p.Max ? $"×{p.Max}" : $"×{p.Min}–{p.Max}";

        /// <summary>
        /// Shown only for chances strictly between 0 and 0.999. For example, 0.25 gives "25%" and
        /// 0.125 gives "12.5%"; a certain or unset chance adds nothing.
        /// </summary>
        private string Chance(Lore.Part p) => p.Chance > 0 && p.Chance < .999f ? $" <color=#{Hex(_t.stamina)}>{p.Chance * 100:0.#}%</color>" : "";
        /// <summary>
        /// RGB hex without alpha, as the TMP color tags above expect after '#'.
        /// </summary>
        private static string Hex(string token) => ColorUtility.ToHtmlStringRGB(Theme.C(token));

        // ---- developer info ------------------------------------------------

        private float DevBox(Lore.Entry e, float y)
        {
            // Shown only when Dev is on. Each value is a "copy:" link that OnLink places on the
            // clipboard.
            var sp = e.Icon;
            var item = e.Prefab != null ? e.Prefab.GetComponent<ItemDrop>() : null;
            var rows = new List<(string, string)>
            {
                ("Prefab", e.Id),
                ("Name token", string.IsNullOrEmpty(e.Token) ? "—" : e.Token),
                ("Prefab hash", e.Id.GetStableHashCode().ToString()),
                ("Kind", e.Kind + (item != null ? " (" + item.m_itemData.m_shared.m_itemType + ")" : "")),
                ("Icon sprite", sp != null ? $"{sp.name} ({sp.rect.width:0}×{sp.rect.height:0})" : "—"),
                ("Icon texture", sp != null && sp.texture != null ? sp.texture.name : "—"),
                ("Source", e.Mod + " · " + (_book.FromVnei ? "VNEI" : "Valheim recipes")),
                ("Recipes", $"{e.Made.Count} make it · {e.Used.Count} use it"),
            };
            // A 30 px header, 19 px per row and 8 px padding. For the 8 rows here, that is 30 +
            // 152 + 8 = 190.
            float h = 30 + rows.Count * 19 + 8;
            var box = Kit.Box(_page, "Dev", new Color(.95f, .69f, .23f, .04f), new Color(.95f, .69f, .23f, .45f), 10).Item1;
            Kit.At(box.rectTransform, 0, y, PageW, h);
            Kit.At(Kit.Text(box.rectTransform, "H", "Developer info · click a value to copy it", Fonts.Medium, 11.5f, Theme.C(_t.stamina)).rectTransform, 12, 8, PageW - 24, 16);
            for (int i = 0; i < rows.Count; i++)
            {
                var (k, v) = rows[i];
                Kit.At(Kit.Text(box.rectTransform, "K", k, Fonts.Mono, 11, Theme.C(_t.mute)).rectTransform, 12, 30 + i * 19, 100, 18);
                // Every value is a link that copies it.
                var val = Kit.Text(box.rectTransform, "V", $"<link=\"copy:{v}\">{v}</link>", Fonts.Mono, 11, Color.white);
                val.richText = true;
                val.overflowMode = TextOverflowModes.Ellipsis;
                Kit.At(val.rectTransform, 116, 30 + i * 19, PageW - 128, 18);
                val.raycastTarget = true;
                val.gameObject.AddComponent<Links>().On = OnLink;
            }
            return y + h + 8;
        }

        /// <summary>
        /// Dispatches by prefix. "go:" navigates, "more:" and "less:" open or close a section by
        /// key, and "copy:" copies the rest of the id and shows a message. Other ids are ignored.
        /// </summary>
        private void OnLink(string id)
        {
            if (id.StartsWith("go:")) { Go(id.Substring(3)); return; }
            // Only _open changes here; the page key picks it up and the page rebuilds on the next
            // Tick.
            if (id.StartsWith("more:")) { _open.Add(id.Substring(5)); return; }
            if (id.StartsWith("less:")) { _open.Remove(id.Substring(5)); return; }
            if (id.StartsWith("copy:")) { GUIUtility.systemCopyBuffer = id.Substring(5); Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Copied " + id.Substring(5)); }
        }

        /// <summary>
        /// Sets the query directly, without the trimming the search box applies, and forces a
        /// refilter.
        /// </summary>
        internal void Test(string q) { _q = q ?? ""; _listKey = null; }
        /// <summary>
        /// Selects an entry by id or, failing that, by plain name ignoring case. It switches to
        /// that entry's chapter so the list shows it. Does nothing before the book exists.
        /// </summary>
        internal void TestGo(string id)
        {
            if (_book == null) return;
            var e = _book.ById.TryGetValue(id, out var x) ? x : _book.All.FirstOrDefault(y => y.Plain.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (e == null) return;
            _chapter = e.Chapter; _listKey = null;
            Go(e.Id);
        }

        /// <summary>Follows the links the compendium writes into its labels; TMP finds
        /// which one a click on the label landed on.</summary>
        private sealed class Links : MonoBehaviour, IPointerClickHandler
        {
            internal Action<string> On;
            /// <summary>
            /// FindIntersectingLink returns −1 when the click misses every link, so clicks between
            /// links do nothing.
            /// </summary>
            public void OnPointerClick(PointerEventData ev)
            {
                var t = GetComponent<TMP_Text>();
                int i = TMP_TextUtilities.FindIntersectingLink(t, ev.position, ev.pressEventCamera);
                if (i >= 0) On?.Invoke(t.textInfo.linkInfo[i].GetLinkID());
            }
        }
    }
}
