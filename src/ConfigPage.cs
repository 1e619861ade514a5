/*
 * Builds a full-screen, scrollable settings page on its own high-sorting canvas, either for
 * PriteVel's own config file or for every loaded BepInEx plugin that has config entries. Show
 * closes whatever page is up and records the new one in Open. The constructor lays out the fixed
 * frame and calls BuildNav, which draws the left list and then calls BuildRows, which fills the
 * right pane from Groups. Most edits write straight to the ConfigEntryBase and then rebuild the
 * rows from scratch, while the slider and text field update in place. Tick has to be driven from
 * outside: it closes the page, handles Esc and finishes key captures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// The full-page config menu. It shows either our mod's own configuration or
    /// every other plugin's settings, each under its mod.
    /// </summary>
    internal sealed class ConfigPage
    {
        /// <summary>
        /// _root is the page's own root and is destroyed as a whole by Close. _nav is the scrolled
        /// content of the left list and _content that of the right pane, and both are emptied and
        /// refilled on every rebuild.
        /// </summary>
        private readonly RectTransform _root, _nav, _content;
        /// <summary>
        /// Refresh swaps this for the plugin's current ThemeData, so everything drawn after a
        /// colour change uses the new colours.
        /// </summary>
        private ThemeData _t;
        private readonly bool _modsMode;
        private readonly bool _fromMenu;
        private GameObject _title;
        /// <summary>
        /// The search callback keeps this trimmed and lower-cased. Empty means no search, and any
        /// other value makes Groups search every source at once.
        /// </summary>
        private string _q = "";
        /// <summary>
        /// Names the chosen nav item: a config section or ColoursSection in own mode, or a plugin
        /// name in mods mode. BuildNav replaces it with the first name whenever it is null or not
        /// in the list.
        /// </summary>
        private string _sel;
        private TMP_InputField _search;

        private ConfigPage(Transform canvas, ThemeData t, bool mods)
        {
            _t = t; _modsMode = mods;
            // Read once at construction; Tick uses it to close the page as soon as that menu is
            // hidden.
            _fromMenu = Menu.IsVisible();
            _root = Kit.Fill(Kit.Node(canvas, mods ? "ModsPage" : "ElriviaPage"), 0f);

            // Float this page and everything on it above the other canvases.
            var sc = _root.gameObject.AddComponent<Canvas>();
            sc.overrideSorting = true;
            sc.sortingOrder = 32000;
            // A nested Canvas that overrides sorting needs its own GraphicRaycaster, or none of
            // the buttons under it receive clicks.
            _root.gameObject.AddComponent<GraphicRaycaster>();

            var fejd = FejdStartup.instance;
            // At the title screen, with the main menu showing and no game menu open, the main menu
            // object is hidden and kept in _title so Close can show it again. The backdrop here is
            // lighter, at alpha 0.6.
            if (!_fromMenu && fejd != null && fejd.m_mainMenu != null && fejd.m_mainMenu.activeSelf)
            {
                // The title's own menu is put away while the page is up, and comes back on close.
                _title = fejd.m_mainMenu;
                _title.SetActive(false);
                var dim = Kit.Img(_root, "Dim", null, new Color(0.02f, 0.02f, 0.024f, 0.6f));
                Kit.Fill(dim.rectTransform);
                // As a raycast target the dim swallows clicks meant for anything beneath the page.
                dim.raycastTarget = true;
            }
            else if (Player.m_localPlayer != null && !Menu.IsVisible())
            {
                // In a world with no game menu open the backdrop is darker, at alpha 0.86. Moving
                // it to first sibling keeps it behind every other child of the page.
                var dim = Kit.Img(_root, "Dim", null, new Color(0.02f, 0.02f, 0.024f, 0.86f));
                Kit.Fill(dim.rectTransform);
                dim.raycastTarget = true;
                dim.transform.SetAsFirstSibling();
            }

            var head = Kit.Text(_root, "Head", (mods ? "Mods" : "PriteVel")
                .ToUpperInvariant(), Fonts.Mono, 12, Theme.C(t.mute));
            head.characterSpacing = 8;
            Kit.At(head.rectTransform, 420, 300, 260, 18);

            var navView = Kit.At(Kit.Node(_root, "NavView"), 400, 330, 280, 690);
            // The RectMask2D clips nav items scrolled out of view. The clear image below takes
            // raycasts, so the wheel and drags also register over the gaps between items.
            navView.gameObject.AddComponent<RectMask2D>();
            var navBack = (Graphic)navView.gameObject.AddComponent<Image>();
            navBack.color = new Color(0, 0, 0, 0);
            navBack.raycastTarget = true;
            _nav = Kit.At(Kit.Node(navView, "Nav"), 20, 0, 260, 640);
            var navScroll = navView.gameObject.AddComponent<ScrollRect>();
            navScroll.content = _nav; navScroll.horizontal = false;
            navScroll.scrollSensitivity = Kit.ScrollSpeed; navScroll.movementType = ScrollRect.MovementType.Clamped;

            // An already set Pages.T is kept; this page's theme is used only when it is null.
            Pages.T = Pages.T ?? t;
            // The callback lower-cases and trims the query and rebuilds only the rows. The nav
            // keeps its selection, which Groups ignores while a query is set.
            _search = Pages.Search(_root, mods ? "Search mod settings" : "Search settings",
                720, 262, 360, q => { _q = q.Trim().ToLowerInvariant(); BuildRows(); });

            var view = Kit.At(Kit.Node(_root, "View"), 720, 312, 800, 660);
            Links.Row(_root, 720, 984, t);
            view.gameObject.AddComponent<RectMask2D>();
            var viewBack = (Graphic)view.gameObject.AddComponent<Image>();
            viewBack.color = new Color(0, 0, 0, 0);
            viewBack.raycastTarget = true;
            _content = Kit.Node(view, "Content");
            // Anchored across the top edge with a top pivot, the content keeps the full view width
            // and grows downward when BuildRows sets its height through sizeDelta.y.
            _content.anchorMin = new Vector2(0, 1); _content.anchorMax = new Vector2(1, 1);
            _content.pivot = new Vector2(0.5f, 1);
            _content.anchoredPosition = Vector2.zero;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = _content; scroll.horizontal = false;
            scroll.scrollSensitivity = Kit.ScrollSpeed; scroll.movementType = ScrollRect.MovementType.Clamped;

            // Fills the nav and, through it, the first set of rows.
            BuildNav();
        }

        /// <summary>
        /// Only one page exists at a time. Any open ConfigPage, the players page and the game's
        /// Settings screen are closed first, and then the new page becomes Open.
        /// </summary>
        internal static void Show(Transform canvas, ThemeData t, bool mods)
        {
            Open?.Close();
            PlayersPage.Close();
            if (Settings.instance != null) Settings.instance.OnBack();
            Open = new ConfigPage(canvas, t, mods);
        }
        internal static ConfigPage Open;

        /// <summary>
        /// Jumps to a nav item by name. A name that is not in the list falls back to the first item
        /// inside BuildNav.
        /// </summary>
        internal void DevSection(string name)
        {
            _sel = name;
            BuildNav();
        }

        /// <summary>
        /// A nav entry with no config section behind it. BuildRows draws it with Colours instead of
        /// Groups.
        /// </summary>
        private const string ColoursSection = "Colours";

        /// <summary>
        /// In own mode, yields only PriteVel's config file and stops. In mods mode, yields every
        /// loaded plugin in name order and skips those with no instance, no config or zero entries,
        /// so each owner name also serves as a nav item.
        /// </summary>
        private IEnumerable<(string Owner, ConfigFile File)> Sources()
        {
            if (!_modsMode) { yield return ("PriteVel", Plugin.Instance.Config); yield break; }
            foreach (var info in Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.Name))
            {
                var b = info.Instance;
                if (b == null || b.Config == null || b.Config.Count == 0) continue;
                yield return (info.Metadata.Name, b.Config);
            }
        }

        /// <summary>
        /// Returns headed lists of entries in one of three ways. With a query, every source is
        /// searched and matches are grouped by section, prefixed with the owner in mods mode (for
        /// example "SomeMod · Keys"); neither the nav selection nor Listed applies. Without a
        /// query, mods mode shows the selected plugin's sections, and own mode shows the Listed
        /// entries of the selected section, or of every section if _sel is null.
        /// </summary>
        private List<(string Heading, List<ConfigEntryBase> Entries)> Groups()
        {
            var all = Sources().ToList();
            if (_q.Length > 0)
                return all.SelectMany(s => s.File.Entries().Where(Matches).Select(e =>
                    (Heading: _modsMode ? s.Owner + " · " + e.Definition.Section : e.Definition.Section, Entry: e)))
                    .GroupBy(x => x.Heading).Select(g => (Heading: g.Key, Entries: g.Select(x => x.Entry).ToList())).ToList();

            if (_modsMode)
            {
                var src = all.FirstOrDefault(x => x.Owner == _sel);
                // A default tuple has a null File, so an owner name that matches no source gives
                // an empty page.
                if (src.File == null) return new List<(string, List<ConfigEntryBase>)>();
                return src.File.Entries().GroupBy(e => e.Definition.Section).Select(g => (g.Key, g.ToList())).ToList();
            }
            // In own mode Sources yields exactly one item, so all[0] is PriteVel's config.
            return all[0].File.Entries().Where(e => (_sel == null || e.Definition.Section == _sel) && Listed(e))
                .GroupBy(e => e.Definition.Section).Select(g => (g.Key, g.ToList())).ToList();
        }

        /// <summary>
        /// While LayoutOptions.Unified is on, entries for which LayoutOptions.HasHome is true are
        /// left out of the nav and the own-mode rows. Otherwise every entry is listed.
        /// </summary>
        private static bool Listed(ConfigEntryBase e) => !LayoutOptions.Unified || !LayoutOptions.HasHome(e);

        private bool Matches(ConfigEntryBase e)
        {
            // _q is already lower-case, so each field is lowered before the substring test.
            // Matching Nice(key) as well as the raw key lets "show desc" find ShowDescriptions. A
            // missing description counts as empty.
            return Nice(e.Definition.Key).ToLowerInvariant().Contains(_q)
                || e.Definition.Key.ToLowerInvariant().Contains(_q)
                || e.Definition.Section.ToLowerInvariant().Contains(_q)
                || (e.Description?.Description ?? "").ToLowerInvariant().Contains(_q);
        }

        // --- Navigation ----------------------------------------------------------

        /// <summary>A nav entry lifts with the cursor like the rest of the UI,
        /// tinted in the accent.</summary>
        private void Lift(TMP_Text tx)
        {
            var rb = tx.rectTransform;
            var lift = tx.gameObject.AddComponent<TextLift>();
            lift.Label = rb; lift.Tint = tx; lift.Over = Theme.C(_t.accent);
        }

        /// <summary>
        /// Rebuilds the left list from scratch and then the rows, so every change of selection,
        /// theme or layout passes through here.
        /// </summary>
        private void BuildNav()
        {
            // Object.Destroy takes effect at the end of the frame, so old items linger briefly
            // alongside the new ones, which are placed at fixed positions.
            foreach (Transform c in _nav) UnityEngine.Object.Destroy(c.gameObject);
            var names = _modsMode ? Sources().Select(s => s.Owner).ToList()
                : Plugin.Instance.Config.Entries().Where(Listed)
                    .Select(e => e.Definition.Section).Distinct().ToList();
            // In own mode Colours is always the last name, after the config sections.
            if (!_modsMode) names.Add(ColoursSection);

            // Without this the first tab has no selection mark: _sel opens null and
            // never gets set until something is clicked.
            if (_sel == null || !names.Contains(_sel)) _sel = names.FirstOrDefault();

            float y = 0;
            float labelPx = _modsMode ? 20f : 26f;
            // Each item takes one step of height, so in own mode the fifth name starts at y 176 (4
            // × 44).
            float step = _modsMode ? 34f : 44f;
            foreach (var name in names)
            {
                bool on = name == _sel;
                // The selected name is drawn in the accent colour and the others in white at 78%
                // opacity.
                var item = Kit.Text(_nav, name, name, Fonts.Bold, labelPx, on ? Theme.C(_t.accent) : new Color(1, 1, 1, 0.78f));
                Kit.At(item.rectTransform, 0, y, 260, step);
                item.alignment = TextAlignmentOptions.Left;
                item.overflowMode = TextOverflowModes.Ellipsis;
                item.raycastTarget = true;
                // The foreach variable is fresh in each iteration, so each click stores its own
                // name and then rebuilds the nav and rows.
                item.gameObject.AddComponent<Button>().onClick.AddListener(() => { _sel = name; BuildNav(); });
                Lift(item);
                if (on)
                {
                    // The selection mark is a 7 by 7 square turned 45 degrees into a diamond, to
                    // the left of the label. y + step/2 - 3 centres it on the row, for example 0 +
                    // 22 - 3 = 19 for the first own-mode item.
                    var bg = Kit.Img(_nav, "Mark", null, Theme.C(_t.accent));
                    Kit.At(bg.rectTransform, -16, y + step / 2f - 3f, 7, 7);
                    bg.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
                }
                y += step;
            }

            // Own mode adds one more link below the names. It opens the LayoutOptions menu when
            // Unified is on, and enters LayoutMode otherwise.
            if (!_modsMode)
            {
                var layout = Kit.Text(_nav, "LayoutMode",
                    LayoutOptions.Unified ? "All other settings" : "Layout mode",
                    Fonts.Bold, 20, Theme.C(_t.accent));
                Kit.At(layout.rectTransform, 0, y + 18, 260, 30);
                layout.alignment = TextAlignmentOptions.Left;
                layout.textWrappingMode = TextWrappingModes.Normal;
                layout.raycastTarget = true;
                layout.gameObject.AddComponent<Button>().onClick.AddListener(delegate ()
                {
                    if (LayoutOptions.Unified) LayoutOptions.OpenFromMenu();
                    else LayoutMode.Enter();
                });
                y += 44;
            }

            var back = Kit.Text(_nav, "Back", "Back", Fonts.Bold, 20, Theme.C(_t.dim));
            Kit.At(back.rectTransform, 0, y + 18, 80, 30);
            back.alignment = TextAlignmentOptions.Left;
            back.raycastTarget = true;
            back.gameObject.AddComponent<Button>().onClick.AddListener(Close);
            Lift(back);

            var esc = Kit.Text(_nav, "Esc", "Esc", Fonts.Mono, 12, Theme.C(_t.mute));
            // Esc sits 12 units to the right of Back's measured text width, so it follows the
            // label whatever its length.
            Kit.At(esc.rectTransform, Kit.W(back) + 12, y + 18, 60, 30);
            esc.alignment = TextAlignmentOptions.Left;

            // A height of y + 60 covers the Back row (y + 18 to y + 48) plus a margin, and sets
            // the nav scroll range.
            _nav.sizeDelta = new Vector2(260, y + 60);

            BuildRows();
        }

        // --- Content --------------------------------------------------------------

        private void BuildRows()
        {
            foreach (Transform c in _content) UnityEngine.Object.Destroy(c.gameObject);
            float y = 0;

            // The Colours item replaces the setting rows only while no search is running. Colours
            // returns its own height, and the extra 40 is margin.
            if (!_modsMode && _q.Length == 0 && _sel == ColoursSection) { _content.sizeDelta = new Vector2(0, Colours() + 40); return; }

            foreach (var g in Groups())
            {
                // Each group takes 58 units: a heading at +12, an accent rule at 45% alpha at +46,
                // and then its rows. Each Row call returns the y where the next row begins.
                var head = Kit.Text(_content, "Group", g.Heading, Fonts.Norse, 28, Color.white);
                Kit.At(head.rectTransform, 0, y + 12, 800, 30);
                var line = Kit.Img(_content, "Line", null, Theme.C(_t.accent) * new Color(1, 1, 1, 0.45f));
                Kit.At(line.rectTransform, 0, y + 46, 240, 1);
                y += 58;

                foreach (var e in g.Entries) y = Row(e, y);
            }

            // y stays 0 only when no group was drawn. The message depends on whether a search is
            // running.
            if (y == 0)
            {
                var none = Kit.Text(_content, "None",
                    _q.Length > 0 ? "No setting matches that." : "This mod has no settings to change.",
                    Fonts.Medium, 15, Theme.C(_t.mute));
                Kit.At(none.rectTransform, 0, 16, 600, 24);
                y = 60;
            }
            // The content height, y plus a 40 margin, is what the view scrolls over.
            _content.sizeDelta = new Vector2(0, y + 40);
        }

        /// <summary>
        /// Draws one setting starting at y: a label, an optional description and a control, and
        /// returns the y for the next row. A server-managed entry shows its value as read-only
        /// text; any other entry gets the control that Editor picks.
        /// </summary>
        private float Row(ConfigEntryBase e, float y)
        {
            var desc = e.Description?.Description ?? "";
            // The host's copy is what every player gets while on their server.
            bool managed = Sync.ReadOnly(e);
            // The server note takes priority over Inert's. Either note is prepended in the theme's
            // stamina colour through a TextMeshPro colour tag, whose six-digit hex carries no
            // alpha.
            string note = managed ? "Set by the server while you're on it. Your own value comes back when you leave."
                : Inert(e);
            if (note != null) desc = "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.C(_t.stamina)) + ">" + note + "</color>"
                + (desc.Length > 0 ? "\n" + desc : "");
            // A row with no description is 44 high.
            float rowH = 44;

            var lbl = Kit.Text(_content, "Label", Nice(e.Definition.Key), Fonts.Medium, 16, Color.white);
            Kit.At(lbl.rectTransform, 0, y + 6, 470, 22);

            if (desc.Length > 0)
            {
                var d = Kit.Text(_content, "Desc", desc, Fonts.Medium, 12.5f, Theme.C(_t.dim));
                d.textWrappingMode = TextWrappingModes.Normal;
                var edged = Fonts.Edged(d.font);
                if (edged != null) d.fontSharedMaterial = edged;
                // The description is measured at the 440 width it wraps to, and the height is
                // rounded up. With h = 34 the row is 28 + 34 + 12 = 74 high.
                float h = Mathf.Ceil(d.GetPreferredValues(desc, 440, 0).y);
                Kit.At(d.rectTransform, 0, y + 28, 440, h);
                rowH = 28 + h + 12;
            }
            // Centred on the whole row, so a one-line label still sits level with its control.
            float ry = y + (rowH - 32) / 2f;

            // With rowH 74 the 32-high control sits at y + 21. With no description it sits at y +
            // 6.
            if (managed)
            {
                // A value the server owns is shown, not edited:
                // where the entry is boolean, Off and On, not a True and a False.
                string sv = e.BoxedValue is bool onOff ? (onOff ? "On" : "Off")
                    : (e.BoxedValue?.ToString() ?? "");
                var sv2 = Kit.Text(_content, "Server", sv, Fonts.Mono, 14, Theme.C(_t.dim));
                sv2.alignment = TextAlignmentOptions.Right;
                // The read-only value sits right-aligned in the last 220 units of the 800-wide
                // pane, where the editors also end.
                Kit.At(sv2.rectTransform, 580, ry, 220, 32);
            }
            else Editor(e, ry);
            // Rows are separated by 4 units.
            return y + rowH + 4;
        }

        /// <summary>A note for a setting that another installed mod makes do nothing, or null.</summary>
        private static string Inert(ConfigEntryBase e)
        {
            // Notes apply only while Azu.Drives is set. ExtraRows.Extra is compared by reference.
            // In the Keys section, any key that begins with FoodSlot, ToolSlot or MeadSlot gets
            // the second note.
            if (!Azu.Drives) return null;
            if (e == ExtraRows.Extra)
                return "AzuEPI is installed and manages your inventory rows (its Extra Inventory Rows setting): this one does nothing.";
            string key = e.Definition.Key;
            if (e.Definition.Section == "Keys"
                && (key.StartsWith("FoodSlot") || key.StartsWith("ToolSlot") || key.StartsWith("MeadSlot")))
                return "AzuEPI is installed: there are no Food / Tools / Meads rows. Its quick slots use its own keys (its Quick Slot Hotkeys).";
            return null;
        }

        // --- Our own colours --------------------------------------------------------

        internal static readonly (string Token, string Title, string Desc, string[] Presets)[] ColourRows = {
            ("accent", "Accent", "Buttons, switches, highlights and the selection mark.",
                new[] { "#EC8219", "#22D67E", "#4DA3FF", "#E5484D", "#B57EDC", "#E8C547" }),
            ("glass", "Panels", "The see-through fill behind every window.",
                new[] { "#262323C5", "#141416EB", "#1E2A33D0", "#2B2118D8", "#000000E0", "#33333BC0" }),
            ("text", "Text", "Most of the writing.",
                new[] { "#ECEEED", "#FFFFFF", "#E8DCC8", "#D6E2EA" }),
            ("health", "Health", "The health bar and damage.",
                new[] { "#E5484D", "#FF6B6B", "#C0392B", "#E86A92" }),
            ("stamina", "Stamina", "The stamina bar.",
                new[] { "#F5B942", "#FFD95A", "#E8913A", "#9BD35A" }),
            ("eitr", "Eitr", "The eitr bar.",
                new[] { "#740DFF", "#5AA9FF", "#B57EDC", "#3FD1C8" }),
        };

        /// <summary>Colours are ours: a row of presets, a colour wheel and a hex entry
        /// per token, and a reset to the defaults.</summary>
        private float Colours()
        {
            // Uses the same heading and rule that BuildRows draws for a group, so Colours looks
            // like one more section.
            var head = Kit.Text(_content, "Group", ColoursSection, Fonts.Norse, 28, Color.white);
            Kit.At(head.rectTransform, 0, 12, 800, 30);
            var line = Kit.Img(_content, "Line", null, Theme.C(_t.accent) * new Color(1, 1, 1, 0.45f));
            Kit.At(line.rectTransform, 0, 46, 240, 1);

            var note = Kit.Text(_content, "Note", "Saved in BepInEx/config/elrivia.ui/theme.json, where every other colour is too.",
                Fonts.Medium, 12.5f, Theme.C(_t.dim));
            Kit.At(note.rectTransform, 0, 54, 700, 20);

            // Rows start at 84, below the note, and each takes 56.
            const float rowH = 56;
            float y = 84;
            // A fresh ThemeData supplies each token's default value when Reset is pressed.
            var defaults = new ThemeData();

            foreach (var row in ColourRows)
            {
                var token = row.Token;
                // Each Token must name a public string field of ThemeData, because the value is
                // read through reflection by that name.
                string cur = (string)typeof(ThemeData).GetField(token).GetValue(_t);

                var lbl = Kit.Text(_content, "Label", row.Title, Fonts.Medium, 16, Color.white);
                Kit.At(lbl.rectTransform, 0, y + 6, 300, 22);
                var desc = Kit.Text(_content, "Desc", row.Desc, Fonts.Medium, 12.5f, Theme.C(_t.dim));
                Kit.At(desc.rectTransform, 0, y + 28, 300, 18);

                // Controls are placed right to left from x 696. The hex box spans 704 to 800, and
                // the wheel sits at 662. After a 6-unit gap the presets follow at 34-unit steps,
                // so with six presets the first lands at 656 - 204 = 452.
                float x = 696;
                HexField(token, cur, x, y + 8);
                // The wheel is marked when the current colour is none of the presets.
                bool custom = !row.Presets.Any(sw => string.Equals(sw, cur, StringComparison.OrdinalIgnoreCase));

                x -= 34;
                var wheel = Kit.Box(_content, "Custom", new Color(0.05f, 0.05f, 0.06f),
                    custom ? Color.white : Theme.C(_t.line2));
                Kit.At(wheel.Item1.rectTransform, x, y + 8, 28, 28);
                var wimg = Kit.Img(wheel.Item1.rectTransform, "Wheel", ColourPicker.Wheel(), Color.white, false);
                Kit.Fill(wimg.rectTransform);
                wimg.rectTransform.offsetMin = new Vector2(3, 3);
                wimg.rectTransform.offsetMax = new Vector2(-3, -3);
                wimg.raycastTarget = false;
                wheel.Item1.raycastTarget = true;
                // The picker receives true only for the glass token. Its result goes through Pick,
                // just like a swatch click.
                wheel.Item1.gameObject.AddComponent<Button>()
                    .onClick.AddListener(() => ColourPicker.Show(_root, _t, token, row.Title, token == "glass",
                        v => Pick(token, v), 0.55f));

                x -= 6;
                for (int p = row.Presets.Length - 1; p >= 0; p--)
                {
                    x -= 34;
                    var sw = row.Presets[p];
                    // Case is ignored, so a preset matches the stored value whichever case its hex
                    // digits use.
                    bool active = string.Equals(sw, cur, StringComparison.OrdinalIgnoreCase);
                    // Alpha is forced to 1, so a translucent preset such as the eight-digit glass
                    // ones still shows its colour on the swatch.
                    var c = Theme.C(sw); c.a = 1;
                    var s = Kit.Box(_content, "Swatch", c, active ? Color.white : Theme.C(_t.line2));
                    Kit.At(s.Item1.rectTransform, x, y + 8, 28, 28);
                    s.Item1.raycastTarget = true;
                    s.Item1.gameObject.AddComponent<Button>().onClick.AddListener(() => Pick(token, sw));
                }

                y += rowH;
            }

            var reset = Kit.Box(_content, "Reset", Theme.C(_t.raised), Theme.C(_t.line2));
            Kit.At(reset.Item1.rectTransform, 0, y + 12, 170, 32);
            var rt = Kit.Text(reset.Item1.rectTransform, "V", "Reset these colours", Fonts.Medium, 13, Color.white);
            rt.alignment = TextAlignmentOptions.Center;
            Kit.Fill(rt.rectTransform);
            reset.Item1.raycastTarget = true;
            reset.Item1.gameObject.AddComponent<Button>().onClick.AddListener(delegate ()
            {
                // Every token is set to its default first, and then a single Refresh redraws
                // everything.
                foreach (var r in ColourRows) Plugin.Instance.SetColour(r.Token, (string)typeof(ThemeData).GetField(r.Token).GetValue(defaults));
                Refresh();
            });

            // The extra 56 covers the Reset button (y + 12 to y + 44) plus a margin.
            return y + 56;
        }

        /// <summary>A hex entry for one colour token; anything that is not six or eight
        /// hex digits puts the current value back.</summary>
        private void HexField(string token, string cur, float x, float y)
        {
            var box = Kit.Box(_content, "Hex", Theme.C(_t.raised), Theme.C(_t.line2)).Item1;
            Kit.At(box.rectTransform, x + 8, y, 96, 28);
            var area = Kit.Fill(Kit.Node(box.rectTransform, "Area"), 0);
            area.offsetMin = new Vector2(8, 3);
            area.offsetMax = new Vector2(-8, -3);
            area.gameObject.AddComponent<RectMask2D>();

            var text = Kit.Text(area, "Text", "", Fonts.Mono, 12, Color.white);
            Kit.Fill(text.rectTransform);
            text.alignment = TextAlignmentOptions.Left;

            var input = box.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = area; input.textComponent = text; input.fontAsset = Fonts.Mono;
            // Nine characters fit a hash sign plus eight digits.
            input.pointSize = 12; input.characterLimit = 9;
            input.text = cur.ToUpperInvariant();
            Kit.Caret(input);

            input.onEndEdit.AddListener(s =>
            {
                // Input is trimmed, upper-cased and given a leading hash, so "ec8219" becomes
                // "#EC8219" and passes. A valid value equal to the current one, or an invalid one
                // such as "#12345", just puts the current text back.
                s = (s ?? "").Trim().ToUpperInvariant();
                if (!s.StartsWith("#")) s = "#" + s;
                if (Regex.IsMatch(s, "^#([0-9A-F]{6}|[0-9A-F]{8})$") && s != cur.ToUpperInvariant())
                {
                    Pick(token, s);
                    return;
                }
                input.text = cur.ToUpperInvariant();
            });
        }

        /// <summary>
        /// Pick writes the colour through the plugin. Refresh then takes the plugin's updated
        /// ThemeData and rebuilds the nav and rows in the new colours.
        /// </summary>
        private void Pick(string token, string hex) { Plugin.Instance.SetColour(token, hex); Refresh(); }
        private void Refresh() { _t = Plugin.Instance.ThemeData; BuildNav(); }

        /// <summary>"ShowDescriptions" reads as "Show Descriptions".</summary>
        private static string Nice(string key) => Regex.Replace(key, "(?<=[a-z])([A-Z])", " $1");

        /// <summary>One control per setting: true/false becomes a switch, anything with a
        /// finite value list becomes a row of options (or ‹ value › cycling through it),
        /// bounded numbers become a slider, keys a capture box, and the rest a text field.</summary>
        private void Editor(ConfigEntryBase e, float y)
        {
            // The checks run in order, and the first match decides the control.
            var type = e.SettingType;
            var range = e.Description?.AcceptableValues;
            // Order matters here. Bool and enum are tested before any value list, so an enum
            // always shows its own names. KeyCode is an enum too, and goes to the key capture.
            if (type == typeof(bool)) { Switch(e, y); return; }
            if (type.IsEnum && type != typeof(KeyCode)) { Options(e, Enum.GetNames(type), y); return; }
            // A string list is used directly, although the reflection path below would also find
            // it.
            if (range is AcceptableValueList<string> list) { Options(e, list.AcceptableValues, y); return; }
            // Reflection reads AcceptableValues from any other list type, such as an
            // AcceptableValueList<int>. A range has no such property, so values is null and the
            // entry falls through to the slider test.
            var values = range?.GetType().GetProperty("AcceptableValues")?.GetValue(range, null) as Array;
            if (values != null) { Options(e, values.Cast<object>().Select(o => o.ToString()).ToList(), y); return; }
            // Only int and float get a slider. Any other type with a range, such as a double, ends
            // up in the text field.
            if ((type == typeof(int) || type == typeof(float)) && range != null) { Slider(e, range, y); return; }
            if (type == typeof(KeyboardShortcut) || type == typeof(KeyCode)) { KeyCapture(e, y); return; }
            Text(e, y);
        }

        /// <summary>A pill switch, its knob on the side of the current value.</summary>
        private void Switch(ConfigEntryBase e, float y)
        {
            // The value is read once, for drawing. A click flips whatever is stored at that moment
            // and rebuilds, which redraws the knob at x 24 when on and x 3 when off.
            bool on = (bool)e.BoxedValue;
            var sw = Kit.Box(_content, "Switch", Theme.C(on ? _t.accent : _t.raised), Theme.C(on ? _t.accent : _t.line2), 11f).Item1;
            Kit.At(sw.rectTransform, 754, y + 5, 46, 24);
            var knob = Kit.Img(sw.rectTransform, "Knob", Kit.Circle(), Color.white, false);
            Kit.At(knob.rectTransform, on ? 24 : 3, 3, 18, 18);
            sw.raycastTarget = true;
            sw.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                e.BoxedValue = !(bool)e.BoxedValue;
                BuildRows();
            });
        }

        /// <summary>Options for an enum or any other list, laid out side by side from
        /// the right edge.</summary>
        private void Options(ConfigEntryBase e, IList<string> opts, float y)
        {
            // Past five they no longer fit side by side, so they cycle instead.
            if (opts.Count > 5)
            {
                Cycle(e, opts, y);
                return;
            }

            // x starts at the right edge, 800. Options are placed from the last one backwards, so
            // they still read in list order from left to right. An option whose text is 40 wide
            // becomes 60 wide with padding and, if it is last, sits at 738.
            float x = 800;
            string cur = e.BoxedValue.ToString();

            for (int i = opts.Count - 1; i >= 0; i--)
            {
                string s = opts[i];
                // Matching uses ToString, so an enum's current name lines up with Enum.GetNames.
                bool on = s == cur;
                var b = Kit.Text(_content, "Opt", Nice(s), Fonts.Medium, 12.5f,
                    on ? new Color(0.06f, 0.06f, 0.07f) : Theme.C(_t.dim));
                b.alignment = TextAlignmentOptions.Center;
                float w = Kit.W(b) + 20;
                x -= w + 2;
                var bg = Kit.Panel(_content, "OptBg", on ? Color.white : Theme.C(_t.raised), 8f);
                Kit.At(bg.rectTransform, x, y + 2, w, 30);
                // The background is created after its text, so it is moved into the text's sibling
                // slot. This pushes the text after it, and the text draws on top.
                bg.transform.SetSiblingIndex(b.transform.GetSiblingIndex());
                Kit.At(b.rectTransform, x, y + 2, w, 30);

                bg.raycastTarget = true;
                // Set converts the option text back to the setting's own type.
                bg.gameObject.AddComponent<Button>().onClick.AddListener(() => { Set(e, s); BuildRows(); });
            }
        }

        /// <summary>A long list as ‹ value ›: each click steps to the next option.</summary>
        private void Cycle(ConfigEntryBase e, IList<string> opts, float y)
        {
            string cur = e.BoxedValue.ToString();
            // IndexOf returns -1 for a value not in the list, and Mathf.Max turns that into 0, so
            // the first click then moves to the second option.
            int at = Mathf.Max(0, opts.IndexOf(cur));
            const float W = 220;
            Image plate = Kit.Box(_content, "Cycle", Theme.C(_t.raised), Theme.C(_t.line2)).Item1;
            Kit.At(plate.rectTransform, 580, y, W, 32);
            var b = Kit.Text(plate.rectTransform, "V", "‹  " + Nice(cur) + "  ›",
                Fonts.Medium, 13, Color.white);
            b.alignment = TextAlignmentOptions.Center;
            Kit.Fill(b.rectTransform);
            plate.raycastTarget = true;
            plate.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                // From the last option the modulo wraps around, so with 7 options, index 6 goes to
                // 0.
                Set(e, opts[(at + 1) % opts.Count]);
                BuildRows();
            });
        }

        /// <summary>A plain drag slider, with its value read off to the right.</summary>
        private void Slider(ConfigEntryBase e, AcceptableValueBase range, float y)
        {
            bool isInt = e.SettingType == typeof(int);
            // MinValue and MaxValue are read through reflection because the range's type argument
            // is not known here. Both are converted to float for the Slider.
            float lo = Convert.ToSingle(range.GetType().GetProperty("MinValue").GetValue(range, null));
            float hi = Convert.ToSingle(range.GetType().GetProperty("MaxValue").GetValue(range, null));
            float cur = Convert.ToSingle(e.BoxedValue);

            var track = Kit.Panel(_content, "Track", new Color(1, 1, 1, 0.12f), 3);
            Kit.At(track.rectTransform, 470, y + 13, 260, 6);

            var trackRb = track.rectTransform;
            var fill = Kit.Panel(trackRb, "Fill", Theme.C(_t.accent), 3);
            var fillRb = fill.rectTransform;
            fillRb.anchorMin = Vector2.zero;
            // InverseLerp clamps to 0..1, so with a range of 0 to 200 and a value of 50 the fill
            // covers a quarter of the track.
            fillRb.anchorMax = new Vector2(Mathf.InverseLerp(lo, hi, cur), 1);
            fillRb.offsetMin = fillRb.offsetMax = Vector2.zero;

            // The format "0.##" shows up to two decimals, so 1.5 reads "1.5" and 2.0 reads "2".
            var val = Kit.Text(_content, "Value", isInt ? ((int)cur).ToString() : cur.ToString("0.##"),
                Fonts.Mono, 13, Color.white);
            val.alignment = TextAlignmentOptions.Right;
            Kit.At(val.rectTransform, 740, y, 60, 32);
 
            var slider = track.gameObject.AddComponent<Slider>();
            slider.minValue = lo;
            slider.maxValue = hi;
            slider.wholeNumbers = isInt;
            // slider.value is set before the listener is added, so building the row does not write
            // to the config.
            slider.value = cur;
            slider.fillRect = fillRb;
            slider.transition = Selectable.Transition.None;
            track.raycastTarget = true;

            // Each move updates the readout and writes the entry at once. Nothing is rebuilt, so
            // the drag is not interrupted. The float is boxed as object so that both branches of
            // the conditional share one type.
            slider.onValueChanged.AddListener(v =>
            {
                val.text = isInt ? ((int)v).ToString() : v.ToString("0.##");
                e.BoxedValue = isInt ? (int)v : (object)v;
            });
        }

        private void KeyCapture(ConfigEntryBase e, float y)
        {
            var shown = Kit.Box(_content, "Key", Theme.C(_t.raised), Theme.C(_t.line2)).Item1;
            Kit.At(shown.rectTransform, 620, y, 180, 32);
            var b = Kit.Text(shown.rectTransform, "V", KeyName(e), Fonts.Mono, 12.5f, Color.white);
            b.alignment = TextAlignmentOptions.Center;
            Kit.Fill(b.rectTransform);
            shown.raycastTarget = true;
            // A click only arms the capture: _listening holds the entry, and the label asks for a
            // key until Tick stores one and rebuilds.
            shown.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                _listening = e; _listenLabel = b;
                b.text = "Press a key…";
                b.color = Theme.C(_t.accent);
            });
        }

        /// <summary>
        /// A plain KeyCode setting shows its enum name. A shortcut with no main key shows "Not
        /// set".
        /// </summary>
        private static string KeyName(ConfigEntryBase e)
        {
            if (!(e.BoxedValue is KeyboardShortcut ks)) return e.BoxedValue.ToString();
            if (ks.MainKey == KeyCode.None) return "Not set";
            return ks.ToString();
        }

        private void Text(ConfigEntryBase e, float y)
        {
            var field = Kit.Box(_content, "Field", Theme.C(_t.raised), Theme.C(_t.line2)).Item1;
            Kit.At(field.rectTransform, 520, y, 280, 32);
            var area = Kit.Fill(Kit.Node(field.rectTransform, "Area"), 0);
            area.offsetMin = new Vector2(10, 4);
            area.offsetMax = new Vector2(-10, -4);
            area.gameObject.AddComponent<RectMask2D>();

            var text = Kit.Text(area, "Text", "", Fonts.Mono, 12.5f, Color.white);
            Kit.Fill(text.rectTransform);
            text.alignment = TextAlignmentOptions.Left;

            var input = field.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = area; input.textComponent = text; input.fontAsset = Fonts.Mono;
            input.pointSize = 12.5f; input.text = e.GetSerializedValue();
            Kit.Caret(input);

            // Takes effect when the edit is confirmed rather than on every keystroke,
            // so typing a number is not reverted half-way through it.
            input.onEndEdit.AddListener(s =>
            {
                try { e.SetSerializedValue(s); }
                catch (Exception ex) { Log.Warn(e.Definition.Key + ": " + ex.Message); }
                // The field is refilled from the entry, so a rejected value returns to what is
                // stored and an accepted one shows in its serialized form.
                input.text = e.GetSerializedValue();
            });
        }

        /// <summary>
        /// Converts the text with TomlTypeConverter to the entry's type. If the conversion or the
        /// assignment throws, the error is logged and the old value stays.
        /// </summary>
        private static void Set(ConfigEntryBase e, string value)
        {
            try { e.BoxedValue = TomlTypeConverter.ConvertToValue(value, e.SettingType); }
            catch (Exception ex) { Log.Warn(e.Definition.Key + ": " + ex.Message); }
        }

        // --- Keybinding capture ---------------------------------------------------

        private ConfigEntryBase _listening;
        private TextMeshProUGUI _listenLabel;

        /// <summary>
        /// Key presses are read with GetKeyDown, which is true only in the frame a key goes down,
        /// so this must run every frame for the capture and Esc to work. Esc is handled here only
        /// while Menu.instance is null.
        /// </summary>
        internal void Tick()
        {
            // A page opened over the game menu closes once that menu is no longer visible.
            if (_fromMenu && !Menu.IsVisible()) { Close(); return; }
            if (_listening != null)
            {
                if (Menu.instance == null && ZInput.GetKeyDown(KeyCode.Escape, true)) { Escape(); return; }
                // Every KeyCode is polled, and the first one that went down this frame and passes
                // the filters gets bound.
                foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                {
                    // Mouse buttons are never bound, and Esc is never taken: it cancels the
                    // capture through Escape (from the game menu's Esc check in a world).
                    if (k == KeyCode.None || k == KeyCode.Escape || k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) continue;
                    // RightShift through LeftAlt are the six shift, control and alt keys in
                    // Unity's KeyCode order, so pressing a modifier on its own keeps the capture
                    // waiting.
                    if (!Input.GetKeyDown(k) || k >= KeyCode.RightShift && k <= KeyCode.LeftAlt) continue;

                    var mods = new List<KeyCode>();
                    // Only the left-hand modifiers are read. Holding LeftControl and pressing F
                    // stores F with LeftControl.
                    foreach (var m in new[] { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.LeftAlt })
                        if (Input.GetKey(m)) mods.Add(m);

                    // A KeyCode setting takes the bare key and drops any modifiers.
                    if (_listening.SettingType == typeof(KeyCode)) _listening.BoxedValue = k;
                    else _listening.BoxedValue = new KeyboardShortcut(k, mods.ToArray());

                    _listening = null;
                    BuildRows();
                    return;
                }
                // While a capture is armed, the page-level Esc check below is never reached.
                return;
            }
            if (Menu.instance == null && ZInput.GetKeyDown(KeyCode.Escape, true)) Escape();
        }

        /// <summary>Esc backs one level out: an open colour picker first, then a key
        /// being captured, then the search, then the whole page.</summary>
        internal void Escape()
        {
            if (ColourPicker.Open != null) { ColourPicker.Open.Close(); return; }
            if (_listening != null) { _listening = null; BuildRows(); return; }
            // A running search is cleared instead of the page being closed; only the next Esc
            // closes it.
            if (_q.Length > 0) { _search.text = ""; _search.DeactivateInputField(); return; }
            Close();
        }

        internal void Close()
        {
            // Back to whichever menu opened it, not always straight to the game.
            if (_title != null) _title.SetActive(true);
            ColourPicker.Open?.Close();
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            // Open is cleared only while it still points at this page, so closing an old page
            // cannot unset a newer one opened by Show.
            if (Open == this) Open = null;
        }
    }
}
