/*
 * Builds and runs the in-world settings window. It is a fixed-size panel with a column of kinds on
 * the left and a scrolling content area on the right, which Fill tears down and rebuilds whenever
 * the chosen kind or a value changes. The Kinds table drives both halves. Its pieces become
 * foldable groups of visibility, size and opacity controls written through LayoutStore. Its
 * setting names are looked up in the plugin's BepInEx config and drawn as a checkbox, an enum
 * cycler or a slider, chosen by type. Static state outlives any one window: Current, the unfolded
 * groups, the dragged position, a pending two-click confirmation and the key being bound; TickKeys
 * and TickAlone read input against that state on each call.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // One window for everything: every HUD piece's own options, the settings of each kind,
    // colours, keys, the server lock. Opens from the game's menu, from Layout mode, and from a key.
    internal sealed class LayoutOptions
    {
        /// <summary>
        /// The open window, or null. The constructor sets it, and Close clears it only when the
        /// closing instance is still this one. TickKeys, TickAlone, SetStyle, MoveTab and
        /// OpenFromMenu reach the window through it.
        /// </summary>
        internal static LayoutOptions Current;

        /// <summary>
        /// Window width and height, and the width of the kind column. Fill's content width is
        /// derived from them: 840 - 190 - 40 = 610.
        /// </summary>
        private const float W = 840f;
        private const float H = 560f;
        private const float Left = 190f;

        // What each kind contains: its pieces and its settings.
        private static readonly (string kind, string[] pieces, string[] settings)[] Kinds =
        {
            ("General", new string[0], new[]
            {
                "Panels.Knotwork", "HUD.ElriviaCursor", "HUD.CursorSize", "HUD.KeyHints",
                "HUD.TitleScreen", "Start Screen.TitleMenu", "Start Screen.CharacterScreen",
                "Start Screen.TitleParty", "Start Screen.LoadingScreen",
            }),
            ("Action bars", new[] { "hotbar", "tools", "food", "meads", "power", "abilities", "held" },
                new[] { "HUD.ActionBarPanels", "HUD.PowerPanel", "Inventory.BarsCollapsed" }),
            ("Health and food", new[] { "vitals", "stamina", "eitr", "gauges", "food-pips", "stagger" },
                new[] { "HUD.AlertFlash" }),
            ("Buffs and debuffs", new[] { "buffs", "debuffs" }, new[] { "HUD.BuffFrames" }),
            ("Maps", new[] { "minimap", "compass", "pov-level" },
                new[] { "HUD.MinimapPanel", "HUD.CompassMinimal", "HUD.RealClock",
                    "Compass.ShowPins", "Compass.ShowNames", "Compass.PinRange", "Map.PinScale", "Map.NameScale", "Map.ZoomIn", "Map.HideOverlapNames", "Map.OreDetect", "Map.DungeonDetect", "Map.OreRadius" }),
            ("Nameplates", new[] { "nameplates", "boss", "mount" },
                new[] { "HUD.Nameplates", "HUD.NameplateScale", "HUD.NameplateOrnaments", "HUD.NameplateNumbers", "HUD.BossIcon", "HUD.TargetHealth", "HUD.DamageNumbers", "HUD.PlayerPvpColors" }),
            ("Bags and windows", new[] { "inventory", "character", "crafting", "tabs", "pages", "chest", "build" },
                new[]
                {
                    "Inventory.CharacterWindow", "Inventory.CharacterView", "Inventory.CharacterIdle", "Inventory.ExtraRows",
                    "Inventory.GearCollapsed", "Inventory.PickupOrder", "Inventory.InstantEquip",
                    "Inventory.UtilityTogether", "Inventory.ConfirmDelete", "Inventory.TooltipKeys",
                    "Inventory.ChestRange", "Inventory.CraftFromChests", "Inventory.BuildFromChests", "Inventory.LighterCoins", "Inventory.CoinWeight",
                    "Crafting.CraftQueue", "Compendium.ShowUndiscovered",
                }),
            ("Messages", new[] { "notices", "banners", "tracker", "raid", "save", "hover" },
                new[] { "HUD.Messages", "HUD.SkillBanner", "HUD.AchievementBanners", "HUD.AchievementTracker", "HUD.TrackerCollapsed", "HUD.PickupFloat", "HUD.UnlockNotices", "HUD.Timers" }),
            ("Other", new[] { "flags", "piece-health", "action", "ship", "hints-left", "hints-right", "key-bar" },
                new[] { "Automation.Smelters", "Automation.AreaPickup", "Automation.AreaRadius", "Automation.AreaSameOnly", "Grave.ReequipGear", "Grave.ReequipWhat", "Grave.CompassMarker", "Grave.PickupOnTouch", "Compendium.DeveloperInfo" }),
            ("Keys", new string[0], new string[0]),
            ("Colours", new string[0], new string[0]),
            ("Server", new string[0], new[] { "Server.LockConfiguration" }),
        };

        // Replaced by an in-play control on the pieces.
        private static readonly string[] Gone =
        {
            "Inventory.GearCollapsed", "Inventory.BarsCollapsed", "HUD.FoodTimersAsBuffs",
        };

        // Settings that became an option of a piece: counted, not shown.
        private static readonly string[] ClassicOnly =
        {
            "HUD.PowerPanel", "HUD.CompassMinimal", "HUD.BuffFrames", "HUD.ActionBarPanels",
            "HUD.MinimapPanel", "HUD.NameplateScale", "HUD.NameplateOrnaments", "HUD.NameplateNumbers",
        };

        /// <summary>
        /// Collects the piece ids of the row whose name matches exactly, in table order. An unknown
        /// name gives an empty list.
        /// </summary>
        internal static List<string> IdsOf(string kind)
        {
            var ids = new List<string>();
            foreach (var row in Kinds)
                if (row.kind == kind) ids.AddRange(row.pieces);

            // The quiver, the POV arrows and the added action bars belong with the action bars.
            if (kind == "Action bars")
            {
                // Inserting at 4 and then 5 gives hotbar, tools, food, meads, quiver, pov-arrows,
                // power, abilities, held. The fixed indexes need the Action bars row to hold at
                // least five pieces.
                ids.Insert(4, "quiver");
                ids.Insert(5, "pov-arrows");
                // Extra bars come last, in the order Look.ActionBars yields them.
                foreach (var bar in Look.ActionBars) ids.Add(bar.Id);
            }

            return ids;
        }

        // Top of row i of the kind list; the last three sit below a gap.
        private static float NavY(int i) => 58 + i * 33 + (i >= Kinds.Length - 3 ? 22 : 0);
        /// <summary>
        /// Ids of the piece groups currently unfolded. It is static, so folds survive closing and
        /// reopening the window for the rest of the session.
        /// </summary>
        private static readonly HashSet<string> _opened = new HashSet<string>();

        // The settings that have a place in this window, and two flags that are never shown.
        internal static bool HasHome(ConfigEntryBase e)
        {
            // The set is built on the first call and reused afterwards, so the Kinds rows are read
            // only once.
            if (_homes == null)
            {
                _homes = new HashSet<string>();
                foreach (var row in Kinds)
                    foreach (var name in row.settings) _homes.Add(name);
                // These two names are homes without being listed in any Kinds row, so no row ever
                // draws them.
                _homes.Add("Panels.WhatsNewSeen");
                _homes.Add("Notices.TakenOverSeen");
            }
            // Any section starting with Keys counts, which covers both Keys and Keys (Minimal).
            // Otherwise the Section.Key path must be in the set. Names in Gone and ClassicOnly
            // still count as homes, because they remain in the Kinds rows.
            return e.Definition.Section.StartsWith("Keys") || _homes.Contains(e.Definition.Section + "." + e.Definition.Key);
        }
        /// <summary>
        /// Cache filled by HasHome and never cleared.
        /// </summary>
        private static HashSet<string> _homes;

        // The colours shown on each kind.
        private static readonly (string key, string label)[] General =
        {
            ("accent", "Accent"), ("glass", "Panels"), ("text", "Text"),
        };
        /// <summary>
        /// Shown on Health and food.
        /// </summary>
        private static readonly (string key, string label)[] Vitals =
        {
            ("health", "Health"), ("stamina", "Stamina"), ("eitr", "Eitr"),
        };
        /// <summary>
        /// Shown on the Colours kind: the keys of General and Vitals together.
        /// </summary>
        private static readonly (string key, string label)[] All =
        {
            ("accent", "Accent"), ("glass", "Panels"), ("text", "Text"),
            ("health", "Health"), ("stamina", "Stamina"), ("eitr", "Eitr"),
        };

        /// <summary>
        /// One entry per Kinds row, in the same order, so entry i is kind i. Fill recolours these
        /// to mark the selected kind.
        /// </summary>
        private readonly List<(Image btn, TextMeshProUGUI label)> _kindBtns = new List<(Image btn, TextMeshProUGUI label)>();

        /// <summary>
        /// Theme snapshot used for every colour. It is re-read from Plugin.Instance.ThemeData after
        /// each font or colour change, so the following Fill draws with the new values.
        /// </summary>
        private ThemeData _t;
        /// <summary>
        /// _root is the whole window. _content is the scrolled parent of everything Fill builds,
        /// and is emptied at the start of each Fill.
        /// </summary>
        private readonly RectTransform _root, _content;
        /// <summary>
        /// Index into Kinds. A new window starts on 1, Action bars; OpenFromMenu switches it to 0,
        /// General, after construction.
        /// </summary>
        private int _kind = 1;
        /// <summary>
        /// Last position the window was dragged to. It is static, so a reopened window appears
        /// where the previous one was left.
        /// </summary>
        private static Vector2? _at;

        /// <summary>
        /// Sets Current to itself without closing a window that is already open; OpenFromMenu and
        /// Toggle check Current before calling this.
        /// </summary>
        private LayoutOptions(Transform overlay, ThemeData t)
        {
            _t = t;
            Current = this;

            // The theme's glass colour is moved a quarter of the way toward black and made fully
            // opaque, so nothing behind shows through the panel.
            var glass = Color.Lerp(Theme.C(t.glass), Color.black, 0.25f);
            glass.a = 1;
            var (win, _) = Kit.Box(overlay, "elrivia-layout-options", glass, Theme.C(t.glassLine), 14);
            win.raycastTarget = true;
            _root = win.rectTransform;
            // The window's own canvas with override sorting lets it draw by its own sort order
            // rather than its parent's. The added GraphicRaycaster lets its buttons take clicks
            // under that canvas.
            var winCanvas = win.gameObject.AddComponent<Canvas>();
            winCanvas.overrideSorting = true;
            winCanvas.sortingOrder = 30620;
            win.gameObject.AddComponent<GraphicRaycaster>();
            var cv = Layout.Canvas;
            // Centres the window on the layout canvas. On a 1920 by 1080 canvas its top left lands
            // at 540, 260.
            Kit.At(_root, (cv.x - W) / 2, (cv.y - H) / 2, W, H);
            // A remembered drag position replaces the centring.
            if (_at.HasValue) _root.anchoredPosition = _at.Value;
            // Each drag stores the window's new position in _at.
            win.gameObject.AddComponent<LayoutPanel.PanelDrag>().Moved = v => _at = v;

            Kit.At(Kit.Text(_root, "Title", "PriteVel", Fonts.Norse, 22, Color.white).rectTransform, 18, 10, 300, 30);
            // The close button sits at W - 44, at the top right.
            Button(_root, "×", 796, 10, 30, 28, Close);
            Kit.At(Kit.Img(_root, "Line", null, Theme.C(t.glassLine), true).rectTransform, 0, 48, W, 1);
            // Vertical divider at Left + 6. It runs from under the title line (48) down to the
            // footer line (508).
            Kit.At(Kit.Img(_root, "Split", null, Theme.C(t.glassLine), true).rectTransform, Left + 6, 48, 1, H - 48 - 52);

            // The kind list, and a rule between the two halves of it.
            for (var i = 0; i < Kinds.Length; i++)
            {
                // Each listener keeps its own copy of the index; the for variable is shared by
                // every closure and would read Kinds.Length after the loop.
                var kind = i;
                var (kb, kbr) = Kit.Box(_root, "Kind", Theme.C(t.raised), Theme.C(t.glassLine), 8);
                // NavY puts row 0 at 58, with 33 px per row. The last three rows (Keys, Colours,
                // Server) get 22 px more, so row 9 sits at 58 + 297 + 22 = 377.
                Kit.At(kb.rectTransform, 12, NavY(i), Left - 18, 28);
                kb.raycastTarget = true;
                var kl = Kit.Text(kb.rectTransform, "T", Kinds[i].kind, Fonts.Medium, 13, Theme.C(t.dim));
                kl.alignment = TextAlignmentOptions.Center;
                Kit.Fill(kl.rectTransform, 0);
                var kbtn = kb.gameObject.AddComponent<Button>();
                kbtn.targetGraphic = kbr;
                // Switching kind redraws the content but keeps _said, the last message shown on
                // General.
                kbtn.onClick.AddListener(() => { _kind = kind; Fill(); });
                _kindBtns.Add((kbr, kl));
            }
            var rest = Kit.Text(_root, "Cap", "THE REST", Fonts.Mono, 9.5f, Theme.C(t.mute));
            rest.characterSpacing = 8;
            // The caption sits 16 px above the first of the last three rows, inside their 22 px
            // gap.
            Kit.At(rest.rectTransform, 16, NavY(Kinds.Length - 3) - 16, Left - 18, 14);

            // The content: a clipped window over it, with a track on the right.
            var view = Kit.At(Kit.Node(_root, "View"), Left + 14, 56, W - Left - 14 - 12, H - 56 - 58);
            // RectMask2D clips the rows to the viewport. The clear Image gives the ScrollRect a
            // raycast target, so dragging and the wheel also work over empty space.
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Image>().color = Color.clear;
            _content = Kit.Node(view, "Content");
            // The content is stretched across the top with its pivot at the top. The sizeDelta.y
            // set at the end of Fill is therefore its height, and it grows downward.
            _content.anchorMin = new Vector2(0, 1);
            _content.anchorMax = Vector2.one;
            _content.pivot = new Vector2(0.5f, 1);
            _content.anchoredPosition = Vector2.zero;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = _content;
            scroll.horizontal = false;
            scroll.scrollSensitivity = Kit.ScrollSpeed;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            var bar = Kit.Node(view, "Bar");
            bar.anchorMin = new Vector2(1, 0);
            bar.anchorMax = Vector2.one;
            bar.pivot = new Vector2(1, 0.5f);
            // A 4 px track on the right edge, inset 4 px at the top and bottom.
            bar.sizeDelta = new Vector2(4, -8);
            bar.anchoredPosition = Vector2.zero;
            var handle = Kit.Panel(bar, "Handle", Theme.C(t.line2), 2);
            Kit.Fill(handle.rectTransform, 0);
            var sb = bar.gameObject.AddComponent<Scrollbar>();
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.handleRect = handle.rectTransform;
            sb.targetGraphic = handle;
            scroll.verticalScrollbar = sb;
            // The scrollbar hides while all content fits the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The bottom row.
            Kit.At(Kit.Img(_root, "Foot", null, Theme.C(t.glassLine), true).rectTransform, 0, H - 52, W, 1);
            // Running x of the footer. Each Button returns its right edge and + 8 adds the gap, so
            // the buttons start at 12, 170 and 258.
            var bx = 12f;
            bx = Button(_root, "Reset all pieces", bx, H - 42, 150, 30, () =>
            {
                // The first click only arms the confirmation. It switches to General because _said
                // is printed only there.
                if (!Sure("Reset all pieces"))
                {
                    _said = "This puts every piece back to the default. Click Reset all pieces again to go ahead.";
                    _kind = 0;
                    Fill();
                    return;
                }
                // With the layout panel open the reset goes through it; otherwise the store is
                // reset and every piece is reapplied directly.
                if (LayoutPanel.Current != null) LayoutPanel.Current.ResetAll();
                else
                {
                    LayoutStore.Reset();
                    Layout.ReapplyAll();
                }
                Fill();
            }) + 8;
            bx = Button(_root, "Undo", bx, H - 42, 80, 30, () =>
            {
                // Saving, reapplying and redrawing happen only when Undo reports that something
                // was undone.
                if (LayoutStore.Undo())
                {
                    LayoutStore.Save();
                    Layout.ReapplyAll();
                    Fill();
                }
            }) + 8;
            bx = Button(_root, "What's new", bx, H - 42, 100, 30, () =>
            {
                // Leaves Layout mode and closes this window before What's new opens.
                LayoutMode.Exit(true);
                Close();
                WhatsNew.Show(true);
            }) + 8;
            var (lm, lmf) = Kit.Box(_root, "LayoutMode", Theme.C(t.accent), Theme.C(t.accent), 8);
            // x = 840 - 250 = 590, ending 8 px before Close at 728.
            Kit.At(lm.rectTransform, W - 12 - 100 - 8 - 130, H - 42, 130, 30);
            lm.raycastTarget = true;
            var lmt = Kit.Text(lm.rectTransform, "T", "Layout mode", Fonts.Bold, 12.5f, new Color(0.1f, 0.07f, 0.02f));
            lmt.alignment = TextAlignmentOptions.Center;
            Kit.Fill(lmt.rectTransform, 0);
            var lmb = lm.gameObject.AddComponent<Button>();
            lmb.targetGraphic = lmf;
            var lc = lmb.colors;
            // A highlight tint above 1 brightens the accent fill on hover instead of dimming it.
            lc.highlightedColor = new Color(1.15f, 1.15f, 1.15f);
            lmb.colors = lc;
            lmb.onClick.AddListener(() =>
            {
                // On is read before Close. Opened inside Layout mode, the button only closes the
                // window; opened outside it, the button closes the window and then enters Layout
                // mode.
                var was = LayoutMode.On;
                Close();
                if (!was) LayoutMode.Enter();
            });
            Button(_root, "Close", W - 12 - 100, H - 42, 100, 30, Close);

            // First draw, on the starting kind.
            Fill();
        }

        // —— The content of the right ——————————————————————————————————————

        private string _said;

        // Two clicks, for the things that would overwrite your layout rather than add to it.
        internal static bool Sure(string what)
        {
            // Confirms only when the same label is clicked again within 5 unscaled seconds, so it
            // also works while the game is paused. For example, clicks at 10 and 13 confirm;
            // clicks at 10 and 16 only re-arm the confirmation, timed from 16.
            if (_sure == what && Time.unscaledTime - _sureAt < 5)
            {
                _sure = null;
                return true;
            }
            // Only one confirmation is pending at a time. Arming another label drops the previous
            // one.
            _sure = what;
            _sureAt = Time.unscaledTime;
            return false;
        }
        private static string _sure;
        private static float _sureAt;

        /// <summary>
        /// Sure with a warning. The label doubles as the confirmation key, so each button needs its
        /// own second click.
        /// </summary>
        private bool Ask(string button)
        {
            if (Sure(button)) return true;
            _said = $"This replaces your layout. Click {button} again to go ahead.";
            Fill();
            return false;
        }
        /// <summary>
        /// Redraws the right side for _kind from scratch. General gets presets, text, window style
        /// and grid; other kinds get one foldable group per piece that exists. Then come the kind's
        /// config settings, and the Keys, Server and Colours extras. Every helper takes the current
        /// top y and returns the y below what it drew.
        /// </summary>
        private void Fill()
        {
            for (var i = 0; i < _kindBtns.Count; i++)
            {
                // The selected kind gets the soft accent and white text; the others get the raised
                // fill and dim text.
                _kindBtns[i].btn.color = i == _kind ? Theme.C(_t.accentSoft) : Theme.C(_t.raised);
                _kindBtns[i].label.color = i == _kind ? Color.white : Theme.C(_t.dim);
            }
            foreach (Transform c in _content) UnityEngine.Object.Destroy(c.gameObject);
            // Destroy waits for the frame's end, so the old rows still count until then.
            var old = _content.childCount;
            // Starts 6 px below the top. The Settings and Colours headings use y > 10 to tell
            // whether anything was drawn above them.
            var y = 6f;
            var w = W - Left - 40;

            if (_kind == 0)
            {
                // Read once for the initial checkbox and slider values. The callbacks write
                // through LayoutStore.Data directly.
                var cfg = LayoutStore.Data;
                y = Head("Presets and sharing", y);
                Button(_content, "Load Minimal", 14, y, 130, 28, () =>
                {
                    if (!Ask("Load Minimal")) return;
                    Presets.Load("Minimal");
                    _said = "Minimal loaded. Undo brings your layout back."; Fill();
                });
                Button(_content, "Load Classic", 152, y, 130, 28, () =>
                {
                    if (!Ask("Load Classic")) return;
                    Presets.Load("Classic");
                    _said = "Classic loaded. Undo brings your layout back."; Fill();
                });
                Button(_content, "Copy my layout", 290, y, 140, 28, () =>
                {
                    // Copying replaces nothing, so it needs no confirmation.
                    GUIUtility.systemCopyBuffer = Presets.Export();
                    _said = "Copied. Paste it to whoever should have your layout."; Fill();
                });
                Button(_content, "Paste a layout", 438, y, 140, 28, () =>
                {
                    if (!Ask("Paste a layout")) return;
                    // When Import fails, the reason it reports in why becomes the message.
                    _said = Presets.Import(GUIUtility.systemCopyBuffer, out var why) ? "Layout pasted. Undo brings yours back." : why;
                    Fill();
                });
                y += 36;
                // A message from an earlier action stays in place of the default text until
                // another one replaces it.
                y = Note(_said ?? "A preset or a pasted layout replaces this character's layout. It never moves an item, and Undo brings yours back.", y, w);

                var chars = Presets.Characters();
                if (chars.Count > 0)
                {
                    y = Note("Copy the layout of another character:", y, w);
                    var bx = 14f;
                    foreach (var (name, file) in chars)
                    {
                        // Wraps before a button would pass w = 610. The buttons sit at 14, 164 and
                        // 314; the fourth would end at 614, so it starts a new row at 14.
                        if (bx + 150 > w) { bx = 14; y += 34; }
                        Button(_content, name, bx, y, 142, 28, () =>
                        {
                            // Each character's name is its own confirmation key, so clicking two
                            // different characters never confirms either one.
                            if (!Ask(name)) return;
                            _said = Presets.CopyFrom(file, out var why) ? $"{name}'s layout copied. Undo brings yours back." : why;
                            Fill();
                        });
                        bx += 150;
                    }
                    y += 36;
                }

                y = Head("Text", y + 4);
                Kit.At(Kit.Text(_content, "Label", "Typeface", Fonts.Medium, 13, Theme.C(_t.dim)).rectTransform, 14, y, 200, 30);
                // Any font other than Norse or Serif shows as Elrivia. Clicks cycle Elrivia,
                // Norse, Serif and back.
                var face = _t.font == "Norse" || _t.font == "Serif" ? _t.font : "Elrivia";
                // The label is fixed when the row is drawn. After SetText, Fill redraws the button
                // with the next name.
                Button(_content, face, 220, y + 1, 200, 28, () =>
                {
                    Plugin.Instance.SetText(face == "Elrivia" ? "Norse" : face == "Norse" ? "Serif" : "Elrivia", _t.textScale);
                    _t = Plugin.Instance.ThemeData;
                    Layout.Changed();
                    Fill();
                });
                y += 34;
                // The stored scale is clamped to the slider's 0.8 to 1.4 range. The label rounds
                // to 5% steps (1.13 shows as 115%), while SetText receives the slider's raw value.
                y = Slide("Text size", y, 0.8f, 1.4f, Mathf.Clamp(_t.textScale, 0.8f, 1.4f), v =>
                {
                    Plugin.Instance.SetText(_t.font, v);
                    _t = Plugin.Instance.ThemeData;
                    Layout.Changed();
                }, v => Mathf.RoundToInt(Mathf.Round(v * 20) / 20 * 100) + "%");
                y = Note("For the whole UI, on this computer (not per character). Numbers keep their own even-width face and window titles their Norse one.", y, w);

                y = Head("Windows", y + 4);
                Kit.At(Kit.Text(_content, "Label", "Window style", Fonts.Medium, 13, Theme.C(_t.dim)).rectTransform, 14, y, 200, 30);
                // The button passes 1 while it reads Compact and 0 while it reads Roomy.
                Button(_content, Cfg.Compact ? "Compact" : "Roomy", 220, y + 1, 200, 28, () => SetStyle(Cfg.Compact ? 1 : 0));
                y += 34;
                y = Note("Both have separate Bag, Character and Crafting windows that you place yourself. "
                    + "Compact: bag-sized slots and the small crafting window. Roomy: bigger slots and the "
                    + "wide crafting window with its filters.", y, w);

                y = Head("Grid and snapping", y + 4);
                // The grid controls and the snap switch are saved with the character, and reach an
                // open layout panel too.
                y = Check("Show the grid", y, cfg.grid, v =>
                {
                    // Saved with the character, and sent to an open layout panel so it updates at
                    // once.
                    LayoutStore.Data.grid = v;
                    LayoutPanel.Current?.SetGrid(v, LayoutStore.Data.gridSize);
                    LayoutStore.Save();
                });
                // Grid size snaps to multiples of 8, so 29 gives 32.
                y = Slide("Grid size", y, 8, 64, cfg.gridSize, v =>
                {
                    LayoutStore.Data.gridSize = Mathf.RoundToInt(v / 8) * 8;
                    LayoutPanel.Current?.SetGrid(LayoutStore.Data.grid, LayoutStore.Data.gridSize);
                    LayoutStore.Save();
                }, v => (Mathf.RoundToInt(v / 8) * 8).ToString());
                y = Check("Snap to other pieces and the screen's centre", y, cfg.snapPieces, v =>
                {
                    // Tick lets an open layout panel pick up the new snapping setting.
                    LayoutStore.Data.snapPieces = v;
                    LayoutPanel.Current?.Tick();
                    LayoutStore.Save();
                });

                y = Head("Where things are kept", y + 8);
                y = Note("The layout is saved with this character. Every piece can also be moved by dragging its box, and nudged with the arrow keys once it is picked.", y, w);
            }
            else
            {
                // Only pieces that exist in Layout.Pieces with a live RectTransform are drawn; the
                // rest of the kind's ids are skipped.
                var ids = IdsOf(Kinds[_kind].kind);
                bool any = false;
                // any records whether one of this kind's groups is already unfolded. If none is,
                // the first drawable piece is opened, so a kind never shows only closed headings.
                foreach (var id in ids) if (_opened.Contains(id)) any = true;
                foreach (var id in ids)
                {
                    LayoutPiece piece = null;
                    foreach (var q in Layout.Pieces) if (q.Id == id) { piece = q; break; }
                    if (piece == null || piece.Rt == null) continue;
                    // Null when the piece has no saved state. The controls then show the defaults:
                    // shown, size 1, opacity 1.
                    var st = LayoutStore.Get(id);
                    if (!any) { _opened.Add(id); any = true; }
                    var open = _opened.Contains(id);
                    y = Head((open ? "▾  " : "▸  ") + piece.Label, y);
                    // The heading opens it: picking a piece should not be the only way to see what it holds.
                    var fold = Kit.Img(_content, "Fold", null, new Color(0, 0, 0, 0), true);
                    // Head returned 32 px below the heading, so y - 32 lays this invisible button
                    // over the heading just drawn.
                    Kit.At(fold.rectTransform, 8, y - 32, w - 20, 28);
                    fold.raycastTarget = true;
                    fold.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                    {
                        // Remove returns false when the id was closed, and the id is then added. A
                        // click therefore toggles the group.
                        if (!_opened.Remove(id)) _opened.Add(id);
                        Fill();
                    });
                    // A folded group gets a 2 px gap and none of its controls.
                    if (!open) { y += 2; continue; }
                    y = Check("Shown in play", y, st == null || !st.off, v => Change(piece, s => s.off = !v));
                    // Size and opacity snap to 0.05 before storing. A slider at 1.37 gives
                    // Round(27.4) / 20 = 1.35, shown as 135%.
                    y = Slide("Size", y, 0.5f, 2f, st != null ? st.scale : 1, v => Change(piece, s => s.scale = Mathf.Round(v * 20) / 20), v => Mathf.RoundToInt(Mathf.Round(v * 20) / 20 * 100) + "%");
                    y = Slide("Opacity", y, 0.1f, 1f, st != null ? st.alpha : 1, v => Change(piece, s => s.alpha = Mathf.Round(v * 20) / 20), v => Mathf.RoundToInt(Mathf.Round(v * 20) / 20 * 100) + "%");
                    // 6 px of extra space only when the piece has options of its own.
                    y = OptionRows.Draw(_content, _t, id, y, w, null) + (Layout.OptionsOf(id).Count > 0 ? 6 : 0);
                    // The bags' tabs can be put in another order here.
                    if (id == "tabs" && InventoryStyle.TabNames.Count > 0)
                        for (var i = 0; i < InventoryStyle.TabNames.Count; i++)
                        {
                            // Each Up and Down listener keeps its own row index for MoveTab.
                            var at = i;
                            // Rows are numbered from 1. The top row has no Up button and the
                            // bottom row has no Down button.
                            var row = Kit.Text(_content, "Entry", $"{i + 1}.  {InventoryStyle.TabNames[i].Item2}", Fonts.Medium, 13, Theme.C(_t.text));
                            Kit.At(row.rectTransform, 14, y, 300, 28);
                            row.alignment = TextAlignmentOptions.MidlineLeft;
                            if (i > 0) Button(_content, "Up", 320, y + 1, 60, 26, () => MoveTab(at, -1));
                            if (i < InventoryStyle.TabNames.Count - 1) Button(_content, "Down", 386, y + 1, 60, 26, () => MoveTab(at, +1));
                            y += 30;
                        }
                    if (id == "tabs" && InventoryStyle.TabNames.Count > 0) y += 6;
                    // Step runs before the piece is reverted, as it does before the other edits
                    // here. The store is saved before the piece is reapplied and the window
                    // redrawn.
                    Button(_content, "Reset this piece", 14, y, 150, 28, () => { LayoutMode.Step(); LayoutStore.Revert(id); LayoutStore.Save(); Layout.Reapply(id); Layout.Changed(); Fill(); });
                    Button(_content, "Pick on screen", 172, y, 140, 28, () =>
                    {
                        // Picking on screen needs Layout mode. Entering it closes this window
                        // first.
                        if (!LayoutMode.On) { Close(); LayoutMode.Enter(); }
                        LayoutMode.Select(id);
                    });
                    // Space before the next piece's heading.
                    y += 44;
                }
            }

            // The settings of this kind. Ones that became an option of a piece are
            // shown there and not repeated here.
            var classic = false; var hidden = 0;
            // The kind's setting names, in table order. classic makes sure the Settings heading is
            // drawn once, before the first row actually shown. hidden counts the names in
            // ClassicOnly for the note at the end.
            foreach (var name in Kinds[_kind].settings)
            {
                // Names missing from the config, and names in Gone, are skipped without being
                // counted.
                var entry = Entry(name);
                if (entry == null || Array.IndexOf(Gone, name) >= 0) continue;
                if (Array.IndexOf(ClassicOnly, name) >= 0) { hidden++; continue; }
                var t = entry.SettingType;
                var label = Words(entry.Definition.Key);
                // The host's copy is what every player gets while on their server: shown, not
                // edited, as the config page shows it.
                var managed = Sync.ReadOnly(entry);
                // A server-held value is shown as plain text, whatever its type, instead of an
                // editable control.
                if (managed)
                {
                    // 8 px of extra space above the heading only when something was already drawn
                    // above it.
                    if (!classic) { y = Head("Settings", y + (y > 10 ? 8 : 0)); classic = true; }
                    var l = Kit.Text(_content, "Label", label, Fonts.Medium, 13, Theme.C(_t.dim));
                    Kit.At(l.rectTransform, 14, y, 200, 30);
                    l.alignment = TextAlignmentOptions.MidlineLeft;
                    // Booleans read On or Off, other values use ToString, and a null value shows
                    // as empty.
                    var sv = Kit.Text(_content, "Server", entry.BoxedValue is bool on ? (on ? "On" : "Off") : entry.BoxedValue?.ToString() ?? "", Fonts.Mono, 12, Theme.C(_t.dim));
                    Kit.At(sv.rectTransform, 220, y, 200, 30);
                    sv.alignment = TextAlignmentOptions.MidlineLeft;
                    y += 34;
                }
                else if (t == typeof(bool))
                {
                    if (!classic) { y = Head("Settings", y + (y > 10 ? 8 : 0)); classic = true; }
                    // No redraw is needed here; the checkbox updates its own colour.
                    y = Check(label, y, (bool)entry.BoxedValue, v => { entry.BoxedValue = v; Layout.Changed(); });
                }
                else if (t.IsEnum)
                {
                    if (!classic) { y = Head("Settings", y + (y > 10 ? 8 : 0)); classic = true; }
                    var l = Kit.Text(_content, "Label", label, Fonts.Medium, 13, Theme.C(_t.dim));
                    Kit.At(l.rectTransform, 14, y, 200, 30);
                    l.alignment = TextAlignmentOptions.MidlineLeft;
                    var names = Enum.GetNames(t);
                    var cur = entry.BoxedValue.ToString();
                    Button(_content, Words(cur), 220, y + 1, 200, 28, () =>
                    {
                        var i = Array.IndexOf(names, entry.BoxedValue.ToString());
                        // Steps to the next enum name and wraps around at the end. For names A, B,
                        // C, a current C gives index 2 and then names[0], A.
                        entry.BoxedValue = Enum.Parse(entry.SettingType, names[(i + 1) % names.Length]);
                        Layout.Changed();
                        Fill();
                    });
                    y += 34;
                }
                else if (t == typeof(int) || t == typeof(float))
                {
                    var r = entry.Description?.AcceptableValues;
                    // Numbers without an acceptable range, or whose range has no MinValue and
                    // MaxValue, get no row and no description.
                    if (r == null) continue;
                    // The range type is generic, so its limits are read by name.
                    var box = r.GetType();
                    var rawMin = box.GetProperty("MinValue")?.GetValue(r);
                    var rawMax = box.GetProperty("MaxValue")?.GetValue(r);
                    if (rawMin == null || rawMax == null) continue;
                    if (!classic) { y = Head("Settings", y + (y > 10 ? 8 : 0)); classic = true; }
                    var whole = t == typeof(int);
                    y = Slide(label, y, Convert.ToSingle(rawMin), Convert.ToSingle(rawMax), Convert.ToSingle(entry.BoxedValue), v =>
                    {
                        // Ints round to whole numbers. Floats keep two decimals, so 0.456 is
                        // stored as 0.46 and labelled "0.46", and 0.5 is labelled "0.5".
                        entry.BoxedValue = whole ? (object)Mathf.RoundToInt(v) : Mathf.Round(v * 100) / 100;
                        Layout.Changed();
                    }, v => whole ? Mathf.RoundToInt(v).ToString() : (Mathf.Round(v * 100f) / 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                }
                else continue;
                var about = entry.Description?.Description;
                // TextMeshPro rich text paints the server notice in the theme's stamina colour,
                // followed by the setting's own description on the next line.
                if (managed) about = "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.C(_t.stamina)) + ">Set by the server while you're on it. Your own value comes back when you leave.</color>"
                    + (string.IsNullOrEmpty(about) ? "" : "\n" + about);
                if (!string.IsNullOrEmpty(about))
                {
                    var ah = Kit.Text(_content, "About", about, Fonts.Medium, 11.5f, Theme.C(_t.mute));
                    ah.textWrappingMode = TextWrappingModes.Normal;
                    // Measured at width w - 60, which is 550, so the row's height matches the
                    // wrapped text.
                    var h = ah.GetPreferredValues(about, w - 60, 0).y;
                    // Pulled 4 px up, under the control it describes, and indented to 42.
                    Kit.At(ah.rectTransform, 42, y - 4, w - 60, h);
                    y += h + 6;
                }
            }
            // Singular and plural wording for the settings counted from ClassicOnly.
            if (hidden > 0)
                y = Note(hidden == 1 ? "One more setting here became an option of the pieces above." : hidden + " more settings here became options of the pieces above.", y + 4, w);

            if (Kinds[_kind].kind == "Keys") y = Keys(y, w);
            if (Kinds[_kind].kind == "Server") y = Note("What the server holds wins over your own settings while you are on it. Locking is for admins.", y + 4, w);

            // Colours, on the General, Health and food and Colours kinds.
            var colours = _kind == 0 ? General
                : Kinds[_kind].kind == "Health and food" ? Vitals
                : Kinds[_kind].kind == "Colours" ? All : null;
            // Only General, Health and food, and Colours get a colour list.
            if (colours != null)
            {
                y = Head("Colours", y + (y > 10 ? 8 : 0));
                foreach (var c in colours)
                {
                    // Colour values are read from the ThemeData field named by the key. A missing
                    // field, or a value that is not a string, drops that row.
                    var f = typeof(ThemeData).GetField(c.key);
                    var hex = f != null ? f.GetValue(_t) as string : null;
                    if (hex == null) continue;
                    var cl = Kit.Text(_content, "Label", c.label, Fonts.Medium, 13, Theme.C(_t.dim));
                    Kit.At(cl.rectTransform, 14, y, 200, 30);
                    cl.alignment = TextAlignmentOptions.MidlineLeft;
                    var (sw, sbr) = Kit.Box(_content, "Swatch", Theme.C(hex), Theme.C(_t.line2), 7);
                    Kit.At(sw.rectTransform, 220, y + 2, 70, 26);
                    sw.raycastTarget = true;
                    var code = Kit.Text(_content, "Hex", hex, Fonts.Mono, 12, Theme.C(_t.mute));
                    Kit.At(code.rectTransform, 300, y, 120, 30);
                    code.alignment = TextAlignmentOptions.MidlineLeft;
                    var key = c.key;
                    var label = c.label;
                    var btn = sw.gameObject.AddComponent<Button>();
                    btn.targetGraphic = sbr;
                    // The picker is opened over the whole window. Its result is stored through the
                    // plugin, and the theme is re-read before the redraw.
                    btn.onClick.AddListener(() => ColourPicker.Show(_root, _t, key, label, key == "glass", v =>
                    {
                        Plugin.Instance.SetColour(key, v);
                        _t = Plugin.Instance.ThemeData;
                        Fill();
                    }, 0.55f));
                    var rx = 400f;
                    // Preset dots for this key from ConfigPage.ColourRows. They start at x 400
                    // with a 26 px pitch, so the third dot sits at 452.
                    foreach (var (t, _, _, palette) in ConfigPage.ColourRows)
                        if (t == key) foreach (var p in palette)
                        {
                            var (d, db) = Kit.Box(_content, "Ready", Theme.C(p), Theme.C(_t.line2), 6);
                            Kit.At(d.rectTransform, rx, y + 5, 20, 20);
                            d.raycastTarget = true;
                            rx += 26;
                            d.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                            {
                                Plugin.Instance.SetColour(key, p);
                                _t = Plugin.Instance.ThemeData;
                                Fill();
                            });
                        }
                    y += 34;
                }
                y = Note("The whole UI uses these: there is one accent, one panel fill and one text colour, not one per kind of piece.", y, w);
            }

            // The destroyed rows still count until the frame ends, so an unchanged count means
            // this Fill added nothing at all.
            if (_content.childCount == old)
                y = Note("Nothing to set here yet: none of these pieces has been on screen in this session.", y, w);
            // The content height drives the scroll range; it is the last y plus an 8 px margin.
            _content.sizeDelta = new Vector2(0, y + 8);
        }

        // ——— Keys ———————————————————————————————————————————————————————————

        internal static bool Binding => _binding != null;
        /// <summary>
        /// The key entry waiting for a new key, or null. It is static so that TickKeys can read it,
        /// and Close clears it.
        /// </summary>
        private static ConfigEntryBase _binding;
        /// <summary>
        /// Every KeyCode value, read once on first use by TickKeys.
        /// </summary>
        private static KeyCode[] _allKeys;

        /// <summary>
        /// Draws one button per KeyboardShortcut entry in the Keys and Keys (Minimal) sections. It
        /// returns the y below the closing note.
        /// </summary>
        private float Keys(float y, float w)
        {
            var minimal = Cfg.MinimalSlots;
            // The slot keys are shown from the section that is in use.
            var slotSection = "Keys" + (minimal ? " (Minimal)" : "");
            foreach (var section in new[] { "Keys", "Keys (Minimal)" })
            {
                var any = false;
                foreach (var e in Plugin.Instance.Config.Entries())
                {
                    if (e.Definition.Section != section || e.SettingType != typeof(KeyboardShortcut)) continue;
                    var k = e.Definition.Key;
                    // Slot keys (FoodSlot, ToolSlot and MeadSlot prefixes) are kept only from the
                    // section in use. Every other key is kept only from Keys.
                    if (k.StartsWith("FoodSlot") || k.StartsWith("ToolSlot") || k.StartsWith("MeadSlot")
                        ? section != slotSection : section != "Keys") continue;
                    if (!any) { y = Head(section == "Keys" ? "Keys" : "Slot keys", y + (y > 10 ? 8 : 0)); any = true; }
                    var label = Kit.Text(_content, "Label", Words(e.Definition.Key), Fonts.Medium, 13, Theme.C(_t.dim));
                    Kit.At(label.rectTransform, 14, y, 260, 30);
                    label.alignment = TextAlignmentOptions.MidlineLeft;
                    var cur = (KeyboardShortcut)e.BoxedValue;
                    // The entry being bound shows a prompt. An unset key shows "none". Otherwise
                    // the short name's spaces become " + ".
                    var txt = ReferenceEquals(_binding, e) ? "Press a key…"
                        : cur.MainKey == KeyCode.None ? "none" : HudView.Short(cur).Replace(" ", " + ");
                    Button(_content, txt, 280, y + 1, 200, 28, () =>
                    {
                        // Clicking the entry being bound cancels the binding. Clicking any other
                        // entry moves the binding to it.
                        _binding = ReferenceEquals(_binding, e) ? null : e;
                        Fill();
                    });
                    y += 32;
                }
            }
            return Note("Click a key, then press the new one. Esc keeps the old key, Backspace clears it.", y + 4, w);
        }

        // Reads the new key while one is being bound.
        internal static void TickKeys()
        {
            // Does nothing unless a key is being bound. If the window is gone, the binding is
            // dropped.
            if (_binding == null) return;
            if (Current == null) { _binding = null; return; }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _binding = null;
                // So this frame's Esc does not also close the window.
                LayoutMode.ExitFrame = Time.frameCount;
                Current.Fill();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                // Backspace stores an empty shortcut. Esc and Backspace are checked before the
                // scan, so neither can become the bound key.
                _binding.BoxedValue = new KeyboardShortcut(KeyCode.None);
                _binding = null;
                Current.Fill();
                return;
            }
            _allKeys ??= (KeyCode[])Enum.GetValues(typeof(KeyCode));
            foreach (var k in _allKeys)
            {
                // None, the left mouse button and the six modifier keys on their own are never
                // taken as the main key.
                if (k == KeyCode.None || k == KeyCode.Mouse0 || Array.IndexOf(Mods, k) >= 0) continue;
                if (!Input.GetKeyDown(k)) continue;
                var mods = new System.Collections.Generic.List<KeyCode>();
                foreach (var m in new[] { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.LeftAlt })
                    if (Input.GetKey(m) || Input.GetKey(m - 1)) mods.Add(m);
                _binding.BoxedValue = new KeyboardShortcut(k, mods.ToArray());
                _binding = null;
                Current.Fill();
                // The first pressed key in enum order wins, and binding ends on it.
                return;
            }
        }

        // ——— Reading and writing a setting ——————————————————————————————————

        private static ConfigEntryBase Entry(string path)
        {
            // Splits at the first dot, so "Start Screen.TitleMenu" gives section "Start Screen"
            // and key "TitleMenu". The match is a linear scan over every config definition.
            var dot = path.IndexOf('.');
            var cfg = Plugin.Instance.Config;
            var section = path.Substring(0, dot);
            var key = path.Substring(dot + 1);
            foreach (var def in cfg.Keys)
                if (def.Section == section && def.Key == key) return cfg[def];
            return null;
        }

        /// <summary>
        /// Puts a space before each capital that follows a non-capital and lowercases it.
        /// "ShowPins" becomes "Show pins", while a run like "HUDScale" stays unchanged.
        /// </summary>
        private static string Words(string key)
        {
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < key.Length; i++)
            {
                if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1]))
                    sb.Append(' ').Append(char.ToLowerInvariant(key[i]));
                else sb.Append(key[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shared with other callers. It saves the style and redraws the window only if one is
        /// open.
        /// </summary>
        internal static void SetStyle(int style)
        {
            LayoutMode.Step();
            LayoutStore.Data.style = style;
            LayoutStore.Save();
            Layout.Changed();
            Current?.Fill();
        }

        // Swaps a tab with the one above or below it and moves its name with it.
        internal static void MoveTab(int at, int by)
        {
            // Works on a copy of the current tab ids. A move past either end, or any id that fails
            // NameOk, returns with nothing changed.
            var from = new List<string>();
            foreach (var tb in InventoryStyle.TabNames) from.Add(tb.Item1);
            var to = at + by;
            if (at < 0 || at >= from.Count || to < 0 || to >= from.Count) return;
            foreach (var n in from) if (!LayoutData.NameOk(n)) return;
            LayoutMode.Step();
            (from[at], from[to]) = (from[to], from[at]);
            LayoutStore.Data.tabOrder = from;
            LayoutStore.Save();
            (InventoryStyle.TabNames[at], InventoryStyle.TabNames[to]) = (InventoryStyle.TabNames[to], InventoryStyle.TabNames[at]);
            Layout.Changed();
            Current?.Fill();
        }

        /// <summary>
        /// Applies one edit to a piece's saved state. A piece with no saved state starts from a new
        /// one with anchor -1. The state is stored, the piece is reapplied at once, and only then
        /// is the store saved.
        /// </summary>
        private static void Change(LayoutPiece p, Action<PieceState> edit)
        {
            LayoutMode.Step();
            var st = LayoutStore.Get(p.Id) ?? new PieceState { id = p.Id, anchor = -1 };
            edit(st);
            LayoutStore.Set(st);
            Layout.Reapply(p.Id);
            LayoutStore.Save();
        }

        // A heading with a rule under it.
        private float Head(string text, float y)
        {
            // Draws the heading and a 580 px rule (W - Left - 70) under it, and returns 32 px
            // below.
            var h = Kit.Text(_content, "Head", text, Fonts.Bold, 14, Color.white);
            Kit.At(h.rectTransform, 14, y, 400, 22);
            Kit.At(Kit.Img(_content, "Rule", null, Theme.C(_t.glassLine), true).rectTransform, 14, y + 24, W - Left - 70, 1);
            return y + 32;
        }
        private float Note(string text, float y, float w)
        {
            // Wrapped to w - 28 and sized to the measured text height, with 10 px below it.
            var t = Kit.Text(_content, "Note", text, Fonts.Medium, 12.5f, Theme.C(_t.dim));
            t.textWrappingMode = TextWrappingModes.Normal;
            var h = t.GetPreferredValues(text, w - 28, 0).y;
            Kit.At(t.rectTransform, 14, y, w - 28, h);
            return y + h + 10;
        }
        private float Check(string label, float y, bool on, Action<bool> set)
        {
            // The box is filled with the accent colour when on and the raised colour when off.
            var (box, fill) = Kit.Box(_content, "Check", on ? Theme.C(_t.accent) : Theme.C(_t.raised), Theme.C(_t.line2), 5);
            Kit.At(box.rectTransform, 14, y + 5, 18, 18);
            box.raycastTarget = true;
            var l = Kit.Text(_content, "Label", label, Fonts.Medium, 13, Theme.C(_t.text));
            Kit.At(l.rectTransform, 42, y, 420, 28);
            l.alignment = TextAlignmentOptions.MidlineLeft;
            // Each checkbox keeps its own state and recolours itself on click, so toggling needs
            // no Fill.
            var state = on;
            var btn = box.gameObject.AddComponent<Button>();
            btn.targetGraphic = fill;
            btn.onClick.AddListener(() =>
            {
                state = !state;
                fill.color = state ? Theme.C(_t.accent) : Theme.C(_t.raised);
                set(state);
            });
            return y + 32;
        }
        private float Slide(string label, float y, float min, float max, float value, Action<float> on, Func<float, string> show)
        {
            // A label, a slider and a live value label on one 34 px row.
            var l = Kit.Text(_content, label, label, Fonts.Medium, 13, Theme.C(_t.dim));
            Kit.At(l.rectTransform, 14, y, 200, 30);
            l.alignment = TextAlignmentOptions.MidlineLeft;
            l.overflowMode = TextOverflowModes.Ellipsis;
            var area = Kit.At(Kit.Node(_content, label + "Slider"), 220, y + 9, 260, 12);
            var track = Kit.Panel(area, "Track", new Color(0, 0, 0, .45f), 3);
            Kit.At(track.rectTransform, 0, 3, 260, 6);
            track.raycastTarget = true;
            // The fill is anchored to the left edge; the Slider sets its right anchor from the
            // value.
            var fillBar = Kit.Panel(Kit.At(Kit.Node(area, "FillArea"), 0, 3, 260, 6), "Fill", Theme.C(_t.accent), 3);
            fillBar.rectTransform.anchorMin = Vector2.zero;
            fillBar.rectTransform.anchorMax = new Vector2(0, 1);
            fillBar.rectTransform.offsetMin = fillBar.rectTransform.offsetMax = Vector2.zero;
            // The handle area is inset 6 px on each side, half the 12 px handle, so at either end
            // the handle stays inside the 260 px track.
            var handleArea = Kit.At(Kit.Node(area, "HandleArea"), 6, 0, 260 - 12, 12);
            var handle = Kit.Img(handleArea, "Handle", Kit.Circle(), Color.white, false);
            handle.rectTransform.anchorMin = handle.rectTransform.anchorMax = new Vector2(0, 0.5f);
            handle.rectTransform.sizeDelta = new Vector2(12, 12);
            var vlabel = Kit.Text(_content, "Value", show(value), Fonts.Mono, 12, Color.white);
            Kit.At(vlabel.rectTransform, 492, y, 70, 30);
            vlabel.alignment = TextAlignmentOptions.MidlineLeft;

            var s = area.gameObject.AddComponent<Slider>();
            s.fillRect = fillBar.rectTransform;
            s.handleRect = handle.rectTransform;
            s.targetGraphic = handle;
            s.direction = Slider.Direction.LeftToRight;
            s.minValue = min;
            s.maxValue = max;
            // Sets the starting value, clamped, without calling on, so drawing a row never writes
            // a setting.
            s.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
            // Each change updates the value label through show, then passes the raw value to on.
            s.onValueChanged.AddListener(v => { vlabel.text = show(v); on(v); });
            return y + 34;
        }
        // A plain button. Returns the x after it.
        private float Button(Transform parent, string label, float x, float y, float w, float h, Action on)
        {
            // The label doubles as the object's name.
            var (box, fill) = Kit.Box(parent, label, Theme.C(_t.raised), Theme.C(_t.line2), 8);
            Kit.At(box.rectTransform, x, y, w, h);
            box.raycastTarget = true;
            var l = Kit.Text(box.rectTransform, "T", label, Fonts.Medium, 12.5f, Theme.C(_t.text));
            l.alignment = TextAlignmentOptions.Center;
            Kit.Fill(l.rectTransform, 0);
            var btn = box.gameObject.AddComponent<Button>();
            btn.targetGraphic = fill;
            var colors = btn.colors;
            // A highlight above 1 brightens the button on hover.
            colors.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            btn.colors = colors;
            btn.onClick.AddListener(() => on());
            return x + w;
        }

        internal void Close()
        {
            // Destroys this window's objects. The static state is cleared only when this instance
            // is still Current, so a stale window closing leaves a newer one alone.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            if (ReferenceEquals(Current, this))
            {
                Current = null;
                FromMenu = false;
                _binding = null;
            }
        }

        /// <summary>
        /// Modifier keys on both hands; TickKeys never binds one of these as the main key.
        /// </summary>
        private static readonly KeyCode[] Mods = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt };

        // ——— Opening and closing ——————————————————————————————————————————————

        // Set while the window was opened from the game's menu.
        internal static bool FromMenu;

        // Closes the window on Esc, or when the player is gone. Layout mode takes care of itself.
        internal static void TickAlone()
        {
            // Does nothing while Layout mode is on or no window is open.
            if (Current == null || LayoutMode.On) return;
            // Closes the window once there is no local player.
            if (Player.m_localPlayer == null) { Current.Close(); return; }
            // Esc closes the window, except while a key is being bound or when Esc was already
            // used in this frame. Recording the frame stops the same press acting twice.
            if (!Binding && LayoutMode.ExitFrame != Time.frameCount && ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                LayoutMode.ExitFrame = Time.frameCount;
                Current.Close();
            }
        }

        // In the world, with the overlay's canvas up.
        internal static bool Unified => Player.m_localPlayer != null && Root.Canvas != null;

        /// <summary>
        /// Opens the window on General, or switches an open one to General. Outside the world the
        /// config page is shown instead.
        /// </summary>
        internal static void OpenFromMenu()
        {
            // Outside the world the config page is shown instead.
            if (!Unified)
            {
                ConfigPage.Show(Root.Canvas.transform, PriteVel.Plugin.Instance.ThemeData, false);
                return;
            }
            // Hides the game's own menu so it does not stay open under the window.
            if (Menu.IsVisible() && Menu.instance != null) Menu.instance.Hide();
            if (Current == null)
            {
                // In Layout mode the window sits in the layout overlay.
                var parent = LayoutMode.On ? Root.Canvas.transform.Find("elrivia-layout") ?? Root.Canvas.transform
                    : Root.Canvas.transform;
                // The new window sits in the layout overlay in Layout mode when that object
                // exists, and on the root canvas otherwise.
                new LayoutOptions(parent, PriteVel.Plugin.Instance.ThemeData);
            }
            FromMenu = true;
            // Set after construction, so a new window is drawn once on Action bars and then again
            // on General.
            Current._kind = 0;
            Current.Fill();
        }

        /// <summary>
        /// A second call closes the open window, whatever opened it.
        /// </summary>
        internal static void Toggle(Transform overlay)
        {
            if (Current != null) { Current.Close(); return; }
            // A window opened this way starts on Action bars.
            new LayoutOptions(overlay, PriteVel.Plugin.Instance.ThemeData);
        }
    }
}
