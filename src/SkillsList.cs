/*
 * Builds the skills side panel once and rebuilds its rows only when Show finds a new sort mode or
 * new skill values. The constructor lays out a clipped, scrolling root and a sort button whose
 * click cycles the mode and clears the cached key. Show sorts the player's skills, builds a key
 * from the mode, each skill, its whole level and its rounded progress, and recreates every row
 * when that key differs. Down and Fit move and resize the root without touching the rows.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Skills side panel: icon, name, level and progress bar in a sortable, scrolling 240px column.
    internal sealed class SkillsList
    {
        private readonly RectTransform _root, _content;
        private readonly ThemeData _t;
        private readonly TextMeshProUGUI _sortT;
        private int _sort; // 0 game order, 1 highest first, 2 lowest first, 3 A-Z
        /// <summary>
        /// Key of the rows last built; null forces the next Show to rebuild.
        /// </summary>
        private string _key;
        private static readonly string[] SortNames = new[] { "Game order", "Highest", "Lowest", "A to Z" };
        private readonly GameObject _sortBtn;
        internal SkillsList(RectTransform parent, ThemeData t)
        {
            _t = t;
            // Starts 76px down and 344px tall; Fit changes the height and Down moves the top.
            _root = Kit.At(Kit.Node(parent, "Skills"), 0, 76, 240, 344);
            // Sort button: shows the current mode, a click moves to the next
            var (sb, _) = Kit.Box(parent, "SkillSort", Theme.C(t.raised), Theme.C(t.glassLine), 8);
            Kit.At(sb.rectTransform, 150, 44, 90, 26);
            _sortT = Kit.Text(sb.rectTransform, "T", SortNames[0], Fonts.Medium, 11.5f, Theme.C(t.dim));
            _sortT.alignment = TextAlignmentOptions.Center;
            Kit.Fill(_sortT.rectTransform, 0f);
            sb.raycastTarget = true;
            // Clearing the key makes the next Show rebuild the rows
            sb.gameObject.AddComponent<Button>().onClick.AddListener(() => { _sort = (_sort + 1) % SortNames.Length; _sortT.text = SortNames[_sort]; _key = null; });
            _sortBtn = sb.gameObject;
            // Transparent full-rect image plus RectMask2D clip the rows
            _root.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            _root.gameObject.AddComponent<RectMask2D>();
            _content = Kit.Node(_root, "Content");
            // Anchored to the top, stretched across the width, with its pivot at the top, so
            // raising sizeDelta.y in Show grows the content downward for the ScrollRect.
            _content.anchorMin = new Vector2(0, 1);
            _content.anchorMax = new Vector2(1, 1);
            _content.pivot = new Vector2(.5f, 1);
            _content.anchoredPosition = Vector2.zero;
            var sr = _root.gameObject.AddComponent<ScrollRect>();
            sr.content = _content;
            sr.horizontal = false;
            sr.scrollSensitivity = 1500f; // wheel step in pixels
            // Clamped stops the content at its ends with no elastic overshoot.
            sr.movementType = ScrollRect.MovementType.Clamped;
            // Both start hidden; Show turns them on and off together.
            _root.gameObject.SetActive(false);
            _sortBtn.SetActive(false);
        }

        /// <summary>
        /// Moves the list and its sort button by <paramref name="by"/> px down from where they are
        /// built (negative: up), for room above them; only a change is written.
        /// </summary>
        private float _down;
        internal void Down(float by)
        {
            // by is an absolute offset, not a step: Down(10) twice moves the list only once, to
            // 86.
            if (Mathf.Approximately(_down, by)) return;
            _down = by;
            // Keeps the height last set by Fit.
            Kit.At(_root, 0, 76 + by, 240, _root.sizeDelta.y);
            Kit.At((RectTransform)_sortBtn.transform, 150, 44 + by, 90, 26);
        }

        /// <summary>
        /// Sets the list's visible height (never below 0); rows past it are reached by scrolling.
        /// </summary>
        internal void Fit(float height)
        {
            height = Mathf.Max(0f, height);
            if (!Mathf.Approximately(_root.sizeDelta.y, height)) _root.sizeDelta = new Vector2(_root.sizeDelta.x, height);
        }

        internal void Show(bool on, Player p)
        {
            if (_root.gameObject.activeSelf != on) { _root.gameObject.SetActive(on); _sortBtn.SetActive(on); }
            if (!on || p == null) return;
            var raw = p.GetSkills().GetSkillList();
            // OrderBy is stable, so skills at equal levels keep game order; mode 3 sorts by the
            // localized names that the rows display.
            var list = (_sort switch
            {
                1 => raw.OrderByDescending(s => s.m_level),
                2 => raw.OrderBy(s => s.m_level),
                3 => raw.OrderBy(s => Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower()), System.StringComparer.CurrentCultureIgnoreCase),
                _ => (System.Collections.Generic.IEnumerable<Skills.Skill>)raw
            }).ToList();
            // A skill at level 23.6 with progress 0.404 adds an entry ending ":23:40", so progress
            // changes under about one percent cause no rebuild.
            var key = _sort + "|" + string.Join(",", list.Select(s => s.m_info.m_skill + ":" + Mathf.FloorToInt(s.m_level) + ":" + Mathf.RoundToInt(s.GetLevelPercentage() * 100)));
            if (key == _key) return;
            _key = key;
            // Destroy takes effect at the end of the frame, but each new row gets an explicit
            // position, so old rows still present do not shift it.
            foreach (Transform tr in _content) Object.Destroy(tr.gameObject);
            float y = 0;
            foreach (var s in list)
            {
                var ic = Kit.Img(_content, "Icon", s.m_info.m_icon, Color.white, false);
                Kit.At(ic.rectTransform, 4, y + 6, 24, 24);
                ic.preserveAspect = true;
                var n = Kit.Text(_content, "Name", Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower()), Fonts.Medium, 13, Theme.C(_t.text));
                Kit.At(n.rectTransform, 36, y + 3, 140, 18);
                n.overflowMode = TextOverflowModes.Ellipsis;
                var lv = Kit.Text(_content, "Level", Mathf.FloorToInt(s.m_level).ToString(), Fonts.Mono, 13, Color.white);
                lv.alignment = TextAlignmentOptions.Right;
                Kit.At(lv.rectTransform, 180, y + 3, 54, 18);
                var bar = Kit.Panel(_content, "Bar", new Color(1, 1, 1, 0.1f), 2);
                Kit.At(bar.rectTransform, 36, y + 25, 198, 4);
                // The bar shows the level out of 100, not progress to the next level: level 45
                // fills 45%, and level 0 adds no fill.
                float pct = Mathf.Clamp01(s.m_level / 100f);
                if (pct > 0)
                {
                    var f = Kit.Panel(bar.rectTransform, "Fill", Theme.C(_t.accent), 2).rectTransform;
                    f.anchorMin = Vector2.zero;
                    f.anchorMax = new Vector2(pct, 1);
                    f.offsetMin = f.offsetMax = Vector2.zero;
                }
                // Rows are 36px apart; 10 skills make 360px of content, so with the 344px starting
                // height the last row is reached by scrolling.
                y += 36;
            }
            // A width of 0 with stretched anchors makes the content exactly as wide as the root.
            _content.sizeDelta = new Vector2(0, y);
        }
    }
}
