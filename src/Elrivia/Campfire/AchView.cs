/*
 * Shows the player's Steam achievements in a Campfire window. Open builds the window once, then
 * Load pulls every achievement from Steam into _all, and Paint redraws the header, the filter and
 * a two-column card grid from that list. Steam's answers for icons and global unlock percentages
 * arrive later through callbacks, which refill the cached entries and repaint only while the
 * window is shown. _mode keeps the chosen filter across repaints and reopenings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elrivia.Campfire;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia.Campfire
{
    /// <summary>Game achievement list (Steam) in Campfire.</summary>
    internal static class AchView
    {
        private static CampfireUi.Window _win;
        private static RectTransform _head;
        private static RectTransform _filter;
        private static RectTransform _list;
        /// <summary>
        /// Filter index for the segment labels: 0 keeps every entry, 1 keeps entries where Done is
        /// true, and 2 keeps entries where Done is false, because (2 == 1) is false.
        /// </summary>
        private static int _mode;
        /// <summary>
        /// Held in a static field so the pending percentage request stays referenced until Steam
        /// answers.
        /// </summary>
        private static CallResult<GlobalAchievementPercentagesReady_t> _percents;
        private static Callback<UserAchievementIconFetched_t> _iconFetched;
        /// <summary>
        /// Set on the first Load, so global percentages are requested at most once; later loads
        /// only read the values Steam already holds, even if that first request failed.
        /// </summary>
        private static bool _percentsAsked;

        internal static bool Shown => _win != null && _win.Shown;

        internal static void Hide() { if (_win != null) _win.Show(false); }

        internal static void Open()
        {
            // The window is rebuilt only when it was never made or its root object is gone;
            // closing it just hides it.
            if (_win == null || _win.Root == null) Build();
            _win.Show(true);
            // Load runs before Paint so the grid is drawn from a freshly read list.
            Load();
            Paint();
        }

        private static void Build()
        {
            _win = new CampfireUi.Window(CharScreen.Root, "achievements", 780f, 860f, delegate
            {
                _win.Show(false);
            });
            _win.SetTitle("Achievements");
            _win.Buttons("Close", null, null, false, null, null);
            // Vertical layout: the head fills 0 to 62, the filter sits at 70 to 100, and the
            // scroll grid runs from 112 to the bottom of the body.
            _head = CampfireUi.Place(CampfireUi.Node(_win.Body, "head"), 0f, 0f, _win.BodyW, 62f);
            _filter = CampfireUi.Place(CampfireUi.Node(_win.Body, "filter"), 0f, 70f, _win.BodyW, 30f);
            _list = ElriviaLook.Scroll(_win.Body, "grid", 0f, 112f, _win.BodyW, _win.BodyH - 112f);
        }

        private static bool SteamReady()
        {
            try
            {
                // Any exception from the Steam calls counts as not ready, so callers fall back to
                // the message in Paint.
                return SteamAPI.IsSteamRunning() && SteamUser.BLoggedOn();
            }
            catch
            {
                return false;
            }
        }

        private sealed class Ach
        {
            public string Id;
            public string Name;
            public string Desc;
            public bool Hidden;
            public bool Done;
            public DateTime When;
            /// <summary>
            /// -1 marks an unknown percentage; Paint needs at least 0 for the rare badge and more
            /// than 0 for the footer.
            /// </summary>
            public float Percent = -1f;
            public Sprite Icon;
        }

        private static List<Ach> _all = new List<Ach>();

        private static void Load()
        {
            _all.Clear();
            // Without Steam the list stays empty and Paint shows only the sign-in message.
            if (!SteamReady()) return;
            // Registered once; any fetched-icon event retries every entry still lacking an icon.
            _iconFetched ??= Callback<UserAchievementIconFetched_t>.Create(delegate
            {
                foreach (Ach a in _all) if (a.Icon == null) a.Icon = Icon(a.Id);
                if (Shown) Paint();
            });
            uint n = SteamUserStats.GetNumAchievements();
            for (uint i = 0u; i < n; i++)
            {
                string id = SteamUserStats.GetAchievementName(i);
                // The unlock time is Unix seconds shown in local time; locked entries get
                // DateTime.MinValue, so among them the sort falls through to Percent.
                SteamUserStats.GetAchievementAndUnlockTime(id, out var done, out var unlock);
                _all.Add(new Ach
                {
                    Id = id,
                    Done = done,
                    When = done ? DateTimeOffset.FromUnixTimeSeconds((long)unlock).LocalDateTime : DateTime.MinValue,
                    Name = SteamUserStats.GetAchievementDisplayAttribute(id, "name"),
                    Desc = SteamUserStats.GetAchievementDisplayAttribute(id, "desc"),
                    Hidden = SteamUserStats.GetAchievementDisplayAttribute(id, "hidden") == "1",
                    Icon = Icon(id)
                });
            }
            if (!_percentsAsked)
            {
                _percentsAsked = true;
                _percents = CallResult<GlobalAchievementPercentagesReady_t>.Create(delegate(GlobalAchievementPercentagesReady_t r, bool fail)
                {
                    if (fail) return;
                    foreach (Ach a in _all)
                        if (SteamUserStats.GetAchievementAchievedPercent(a.Id, out var p)) a.Percent = p;
                    if (Shown) Paint();
                });
                _percents.Set(SteamUserStats.RequestGlobalAchievementPercentages());
            }
            else
                foreach (Ach a in _all)
                    if (SteamUserStats.GetAchievementAchievedPercent(a.Id, out var p)) a.Percent = p;
        }

        /// <summary>
        /// A handle of 0 or an unreadable size yields null, and the icon callback fills it in
        /// later. Steam gives rows top first while Unity texture data starts at the bottom, so rows
        /// are copied in reverse: for a 64×64 icon each row is 256 bytes and source row 0 lands at
        /// offset 63 × 256.
        /// </summary>
        private static Sprite Icon(string id)
        {
            int h = SteamUserStats.GetAchievementIcon(id);
            if (h == 0 || !SteamUtils.GetImageSize(h, out uint w, out uint hh) || w == 0) return null;
            byte[] raw = new byte[w * hh * 4];
            if (!SteamUtils.GetImageRGBA(h, raw, raw.Length)) return null;
            byte[] flip = new byte[raw.Length];
            int row = (int)w * 4;
            for (int y = 0; y < (int)hh; y++)
                Buffer.BlockCopy(raw, y * row, flip, ((int)hh - 1 - y) * row, row);
            Texture2D tex = new Texture2D((int)w, (int)hh, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            tex.LoadRawTextureData(flip);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, w, hh), new Vector2(0.5f, 0.5f));
        }

        private static void Paint()
        {
            CampfireUi.Clear(_head);
            CampfireUi.Clear(_filter);
            CampfireUi.Clear(_list);
            float w = _win.BodyW;
            if (!SteamReady())
            {
                CampfireUi.Para(_head, "Achievements need Steam: start Valheim through Steam while signed in.", "lore", 15f,
                    CampfireUi.C("dim"), 0f, 0f, w, 60f);
                return;
            }
            // Picking a segment stores the index and redraws the whole view.
            CampfireUi.Seg(_filter, 0f, 0f, 0f, new[] { "All", "Unlocked", "Locked" }, _mode, delegate(int i)
            {
                _mode = i;
                Paint();
            }, 13.5f);
            // The progress bar uses got over the total, so 12 of 40 gives 0.3; an empty list gives
            // 0 instead of dividing by zero.
            int got = _all.Count(delegate(Ach a) { return a.Done; });
            CampfireUi.Text(_head, $"{got} / {_all.Count} unlocked", "title", 22f, CampfireUi.White,
                0f, 0f, 260f, 30f, TextAlignmentOptions.MidlineLeft);
            ElriviaLook.Bar(_head, 270f, 11f, w - 270f, 8f, _all.Count > 0 ? (float)got / _all.Count : 0f,
                CampfireUi.C("accent"));
            CharacterLine(w);
            // unlocked first (newest), then by global unlock rate
            List<Ach> show = _all.Where(delegate(Ach a) { return _mode == 0 || (_mode == 1) == a.Done; })
                .OrderByDescending(delegate(Ach a) { return a.Done; })
                .ThenByDescending(delegate(Ach a) { return a.When; })
                .ThenByDescending(delegate(Ach a) { return a.Percent; }).ToList();
            // Cards sit in two columns with a 10-unit gap: for w = 760, half is 375 and the right
            // column starts at x = 385.
            float half = (w - 10f) / 2f;
            float rowY = 0f;
            for (int i = 0; i < show.Count; i++)
            {
                Ach a = show[i];
                // Rare means unlocked with a known global rate under 10%.
                bool rare = a.Done && a.Percent >= 0f && a.Percent < 10f;
                Image card = CampfireUi.Box(_list, a.Id, CampfireUi.C("raised"),
                    rare ? CampfireUi.C("stamina") : CampfireUi.LineSoft, 10);
                card.raycastTarget = false;
                CampfireUi.Place(card.rectTransform, (i % 2) * (half + 10f), rowY, half, 96f);
                if (rare)
                {
                    Image chip = CampfireUi.Box(card.transform, "rare", CampfireUi.C("raised2"), CampfireUi.NoColor, 4);
                    chip.raycastTarget = false;
                    // The badge sits in the card's top-right corner, 10 units in from its right
                    // edge.
                    CampfireUi.Place(chip.rectTransform, half - 10f - 44f, 8f, 44f, 18f);
                    CampfireUi.Fill(CampfireUi.Text(chip.transform, "RARE", "mono", 10f, CampfireUi.C("stamina"),
                        0f, 0f, 44f, 18f, TextAlignmentOptions.Center).rectTransform, 0f);
                }
                // Locked icons are greyed and semi-transparent; a missing icon gets NoColor so no
                // empty box is drawn.
                Image ico = CampfireUi.Img(card.transform, a.Icon, a.Icon != null
                    ? (a.Done ? CampfireUi.White : new Color(0.45f, 0.45f, 0.45f, 0.8f)) : CampfireUi.NoColor, "i");
                ico.preserveAspect = true;
                CampfireUi.Place(ico.rectTransform, 12f, 19f, 58f, 58f);
                // Hidden text applies only while locked; once unlocked, the real name and
                // description show.
                bool hidden = a.Hidden && !a.Done;
                // When the rare badge is shown the title is 54 units narrower (146 vs 92) so it
                // doesn't run under the badge.
                CampfireUi.Text(card.transform, hidden ? "Hidden achievement" : a.Name, "title", 17f,
                    a.Done ? CampfireUi.White : CampfireUi.C("dim"), 82f, 4f, half - (rare ? 146f : 92f), 30f,
                    TextAlignmentOptions.MidlineLeft);
                TMP_Text desc = CampfireUi.Para(card.transform, hidden ? "Keep playing to find out." : a.Desc,
                    "lore", 13f, CampfireUi.C("mute"), 82f, 32f, half - 92f, 36f);
                desc.maxVisibleLines = 2;
                desc.overflowMode = TextOverflowModes.Ellipsis;
                string foot = string.Empty;
                if (a.Done) foot = $"Unlocked {a.When:yyyy-MM-dd}";
                else foot = "Locked";
                // Unknown (-1) or zero rates are left out; the format keeps one decimal, e.g. 4.56
                // shows as 4.6.
                if (a.Percent > 0f) foot += $" · {a.Percent:0.#}% of players";
                CampfireUi.Text(card.transform, foot, "mono", 11f,
                    a.Done ? CampfireUi.C("dim") : CampfireUi.C("mute"), 82f, 70f, half - 92f, 20f,
                    TextAlignmentOptions.MidlineLeft);
                // The row advances after each right-hand card or after a lone last card: 5 cards
                // make 3 rows, so rowY ends at 318.
                if (i % 2 == 1 || i == show.Count - 1) rowY += 106f;
            }
            // Sets the scroll content height to the rows' total so every card can be reached.
            _list.sizeDelta = new Vector2(0f, rowY);
        }

        /// <summary>
        /// Adds a line to the head from the character selected on the character screen, warning in
        /// the health colour if its profile is marked as having used cheats; with no selection
        /// nothing is added.
        /// </summary>
        private static void CharacterLine(float w)
        {
            PlayerProfile pr = CharScreen.Selected;
            if (pr == null) return;
            bool cheat = pr.m_usedCheats;
            CampfireUi.Text(_head,
                cheat ? $"Achievements are off for {pr.GetName()}: Valheim flagged this character for cheats." : $"{pr.GetName()} can earn achievements.",
                "medium", 14f, cheat ? CampfireUi.C("health") : CampfireUi.C("accent"),
                0f, 34f, w, 24f, TextAlignmentOptions.MidlineLeft);
        }
    }
}
