/*
 * Filters the crafting panel's recipe list and builds the search box, category chips, toggles,
 * sub-type row and list/grid switch that drive it. Filter state lives in static fields shared by
 * the UI callbacks and the Harmony prefix on InventoryGui.UpdateRecipeList. Each control changes a
 * field and calls Apply, which repaints and invokes UpdateCraftingPanel through reflection. The
 * prefix then runs NewStation, Seen and finally removes every recipe Matches rejects. Build
 * creates the controls and Destroy removes them; LayGrid reflows the engine's rows into tiles when
 * Grid is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace PriteVel
{
    internal static class CraftFilter
    {
        /// <summary>
        /// Search text. The input listener maps null to "", so this is never null. Matches looks
        /// for it case-insensitively in the localized item name, and an empty string skips the name
        /// test.
        /// </summary>
        internal static string Query = "";
        /// <summary>
        /// Index of the selected category chip; 0 is "All", which InCat accepts through its default
        /// branch. Matches tests GemTiers and GemCategory.Index before it indexes Cats with this
        /// value.
        /// </summary>
        internal static int Cat;
        /// <summary>
        /// When set, Matches drops recipes for which HaveRequirements fails for the player.
        /// </summary>
        internal static bool ReadyOnly;
        /// <summary>
        /// Toggled by the "By availability" chip and shown in that chip's colours; Matches does not
        /// read it.
        /// </summary>
        internal static bool ByAvail = true;
        /// <summary>
        /// Chooses tile layout; LayGrid returns at once unless this is set.
        /// </summary>
        internal static bool Grid;
        /// <summary>
        /// Selected sub-type name, or null for no sub-type filter. It is cleared when a category
        /// chip is clicked, and by Seen when the current recipes no longer offer it.
        /// </summary>
        internal static string Sub;

        /// <summary>
        /// Array index, chip index and Cat are the same number. InCat switches on these exact
        /// strings, so a renamed entry falls to its default branch and matches everything.
        /// </summary>
        internal static readonly string[] Cats = { "All", "Weapons", "Armour", "Tools", "Food", "Other" };

        /// <summary>
        /// Each entry ties a sub-type chip to its parent category name. Seen offers entries in this
        /// order, and Matches uses the first entry whose category and name agree. The exclusions
        /// keep shields out of Swords and Fists and ammo out of Bows, Crossbows and Magic, so those
        /// items show only under Shields or Ammo.
        /// </summary>
        private static readonly (string Cat, string Name, Func<ItemDrop.ItemData.SharedData, bool> Match)[]
            Subs =
        {
            ("Weapons", "Swords", s => s.m_skillType == Skills.SkillType.Swords && s.m_itemType != ItemDrop.ItemData.ItemType.Shield),
            ("Weapons", "Axes", s => s.m_skillType == Skills.SkillType.Axes),
            ("Weapons", "Clubs", s => s.m_skillType == Skills.SkillType.Clubs),
            ("Weapons", "Knives", s => s.m_skillType == Skills.SkillType.Knives),
            ("Weapons", "Spears", s => s.m_skillType == Skills.SkillType.Spears),
            ("Weapons", "Polearms", s => s.m_skillType == Skills.SkillType.Polearms),
            ("Weapons", "Fists", s => s.m_skillType == Skills.SkillType.Unarmed && s.m_itemType != ItemDrop.ItemData.ItemType.Shield),
            ("Weapons", "Pickaxes", s => s.m_skillType == Skills.SkillType.Pickaxes),
            ("Weapons", "Bows", s => s.m_skillType == Skills.SkillType.Bows && s.m_itemType != ItemDrop.ItemData.ItemType.Ammo),
            ("Weapons", "Crossbows", s => s.m_skillType == Skills.SkillType.Crossbows && s.m_itemType != ItemDrop.ItemData.ItemType.Ammo),
            ("Weapons", "Magic", s => (s.m_skillType == Skills.SkillType.ElementalMagic || s.m_skillType == Skills.SkillType.BloodMagic) && s.m_itemType != ItemDrop.ItemData.ItemType.Ammo),
            ("Weapons", "Shields", s => s.m_itemType == ItemDrop.ItemData.ItemType.Shield),
            ("Weapons", "Ammo", s => s.m_itemType == ItemDrop.ItemData.ItemType.Ammo),
            ("Armour", "Helmets", s => s.m_itemType == ItemDrop.ItemData.ItemType.Helmet),
            ("Armour", "Chest", s => s.m_itemType == ItemDrop.ItemData.ItemType.Chest),
            ("Armour", "Legs", s => s.m_itemType == ItemDrop.ItemData.ItemType.Legs),
            ("Armour", "Capes", s => s.m_itemType == ItemDrop.ItemData.ItemType.Shoulder),
            ("Armour", "Utility", s => s.m_itemType == ItemDrop.ItemData.ItemType.Utility),
            ("Armour", "Trinkets", s => s.m_itemType == ItemDrop.ItemData.ItemType.Trinket),
        };

        /// <summary>
        /// True while the sub-type row shows chips, which Seen allows only for two or more
        /// sub-types.
        /// </summary>
        internal static bool SubRow => _subShown.Count > 0;

        /// <summary>
        /// Sub names last built into _subHost; Seen compares against it so an unchanged row is only
        /// repainted.
        /// </summary>
        private static readonly List<string> _subShown = new();

        /// <summary>
        /// Reflected handle to UpdateCraftingPanel; Apply invokes it with false to redraw the
        /// panel.
        /// </summary>
        private static readonly MethodInfo Refresh =
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

        /// <summary>
        /// Every GameObject that Build and Chip create, so Destroy can remove them in one pass.
        /// </summary>
        private static readonly List<GameObject> _ui = new();
        private static readonly List<(Image Box, TextMeshProUGUI Txt, int Idx)> _chips = new();

        /// <summary>
        /// The category chips, in row order. Another part may add its own chip here under an index
        /// past Cats (Jewel's Gems chip), and LayChips and Paint then treat it like the others.
        /// </summary>
        internal static List<(Image Box, TextMeshProUGUI Txt, int Idx)> Chips => _chips;

        /// <summary>
        /// Labels that stand in for Cats on the category chips while set (UseLabels), kept so a
        /// rebuilt row shows them too.
        /// </summary>
        private static string[] _labels;
        /// <summary>
        /// Kept for Paint and LayChips. They are null before Build and after Destroy, and Paint
        /// skips null ones.
        /// </summary>
        private static Image _readyBg, _listBg, _gridBg, _availBg;
        private static TextMeshProUGUI _readyTx, _availTx;
        private static RectTransform _subHost;
        /// <summary>
        /// Theme from the last Build; Paint and PaintSubs do nothing while it is null.
        /// </summary>
        private static ThemeData _t;
        private static CraftingStation _station;
        /// <summary>
        /// Makes the first NewStation call count as a change even when the station is null.
        /// </summary>
        private static bool _stationSeen;

        /// <summary>
        /// Places controls at fixed offsets inside c: the search field at y 101, the view switch at
        /// 103, chips at 155 and sub-types at 189.
        /// </summary>
        internal static void Build(RectTransform c, ThemeData t, Ledger l)
        {
            _t = t;
            // Removes controls from an earlier Build so a second call leaves one set of chips, not
            // two.
            Destroy();

            // search box: lens + input over a Key hint
            var field = Kit.Box(c, "elrivia-search", Theme.C(t.raised), Theme.C(t.line2), 8).Item1;
            Kit.At(field.rectTransform, 5, 101, 540, 36);
            _ui.Add(field.gameObject);
            Kit.At(Kit.IconImg(field.rectTransform, "search", Theme.C(t.mute), 17).rectTransform, 10, 9, 18, 18);
            var clip = Kit.Fill(Kit.Node(field.rectTransform, "Area"), 0);
            // The 34 left inset clears the 18-wide lens at x 10, and the 70 right inset leaves
            // room for the key hint. RectMask2D clips long queries.
            clip.offsetMin = new Vector2(34, 4);
            clip.offsetMax = new Vector2(-70, -4);
            clip.gameObject.AddComponent<RectMask2D>();
            var text = Kit.Text(clip, "Text", "", Fonts.Medium, 14, Color.white);
            Kit.Fill(text.rectTransform, 0);
            text.alignment = TextAlignmentOptions.MidlineLeft;
            var ph = Kit.Text(clip, "Placeholder", "Search recipes", Fonts.Medium, 14, Theme.C(t.mute));
            Kit.Fill(ph.rectTransform, 0);
            ph.alignment = TextAlignmentOptions.MidlineLeft;
            field.raycastTarget = true;
            var input = field.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = clip;
            input.textComponent = text;
            input.placeholder = ph;
            input.fontAsset = Fonts.Medium;
            input.pointSize = 14;
            // Seeds the field with the current Query so a rebuilt panel keeps its search.
            input.text = Query;
            Kit.Caret(input);
            // Each keystroke updates Query and applies it, so the list filters while typing.
            input.onValueChanged.AddListener(s =>
            {
                Query = s ?? "";
                Apply();
            });
            // Stored so NewStation, SetQuery and FocusSearch can reach the field.
            _field = input;
            var key = Kit.Box(field.rectTransform, "Key", new Color(1, 1, 1, 0.08f), Theme.C(t.line2), 5).Item1;
            var tag = Kit.Text(key.rectTransform, "K", "Ctrl F", Fonts.Mono, 11, Theme.C(t.dim));
            tag.alignment = TextAlignmentOptions.Center;
            Kit.Fill(tag.rectTransform, 0);
            // The hint is as wide as its text plus 12 and ends at x 532 in the 540-wide field. For
            // example, text 40 wide gives kw 52 and x 480.
            float kw = Kit.W(tag) + 12;
            Kit.At(key.rectTransform, 532 - kw, 8.5f, kw, 19);

            // list / grid segmented control
            var seg = Kit.Box(c, "elrivia-viewseg", Theme.C(t.raised), Theme.C(t.glassLine), 8).Item1;
            Kit.At(seg.rectTransform, 569, 103, 68, 32);
            _ui.Add(seg.gameObject);
            // Two 30-wide buttons at x 3 and 35 fill the 68-wide segment.
            _listBg = IconBtn(seg.rectTransform, "List", 3, t, () => { Grid = false; Apply(); });
            _gridBg = IconBtn(seg.rectTransform, "Grid", 35, t, () => { Grid = true; Apply(); });

            float x = 4;
            for (int i = 0; i < Cats.Length; i++)
            {
                // Copied so each closure keeps its own index rather than the loop's last value.
                int idx = i;
                var (box, txt) = Chip(c, Cats[i], x: ref x, t, () =>
                {
                    Cat = idx;
                    Sub = null; // categories own their subs
                    Apply();
                });
                _chips.Add((box, txt, i));
            }

            // Eight-unit gap between category chips and the toggles; LayChips uses the same gap.
            x += 8;
            var (readyBg, readyTx) = Chip(c, "Can craft", ref x, t, () => { ReadyOnly = !ReadyOnly; Apply(); });
            _readyBg = readyBg;
            _readyTx = readyTx;
            var (availBg, availTx) =
                Chip(c, "By availability", ref x, t, () => { ByAvail = !ByAvail; Apply(); });
            _availBg = availBg;
            _availTx = availTx;
            // New chips carry the Cats names, so labels set before this rebuild are put back.
            if (_labels != null) UseLabels(_labels);

            _subHost = Kit.At(Kit.Node(c, "elrivia-subchips"), 4, 189, 636, 26);
            _ui.Add(_subHost.gameObject);
            // Emptying _subShown makes the next Seen fill the new, empty host even if the
            // sub-types are the same.
            _subShown.Clear();

            // Jewel's Gems chip joins the row before it is painted.
            Jewel.GemCategory.AfterBuild(c, t);
            Paint();
        }

        /// <summary>
        /// Makes a 30x26 pill named "elrivia-" plus the label, with a centred child named "Icon" so
        /// Paint can find it by name.
        /// </summary>
        private static Image IconBtn(RectTransform c, string label, float x, ThemeData t, Action on)
        {
            var pill = Kit.Panel(c, "elrivia-" + label, Theme.C(t.raised), 6);
            Kit.At(pill.rectTransform, x, 3, 30, 26);
            var icon = Kit.IconImg(pill.rectTransform, label == "List" ? "view-list" : "view-grid",
                Theme.C(t.dim), 15);
            icon.name = "Icon";
            icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            icon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            icon.rectTransform.anchoredPosition = Vector2.zero;
            pill.raycastTarget = true;
            ((pill.gameObject.AddComponent<Button>()).onClick).AddListener(() => on());
            return pill;
        }

        // width-measured pill chip
        private static (Image, TextMeshProUGUI) Chip(RectTransform c, string label, ref float x,
            ThemeData t, Action on)
        {
            // Text is made first and then moved to last sibling so it draws over its pill. The
            // width is text plus 22; a 60-wide label gives an 82 pill, and x moves 88.
            var txt = Kit.Text(c, "elrivia-chip", label, Fonts.Medium, 12.5f, Theme.C(t.dim));
            txt.alignment = TextAlignmentOptions.Center;
            float w = Kit.W(txt) + 22;
            var pill = Kit.Panel(c, "elrivia-chipbg", Theme.C(t.raised), 14);
            Kit.At(pill.rectTransform, x, 155, w, 28);
            Kit.At(txt.rectTransform, x, 155, w, 28);
            txt.transform.SetAsLastSibling();
            pill.raycastTarget = true;
            (pill.gameObject.AddComponent<Button>()).onClick.AddListener(() => on());
            _ui.Add(pill.gameObject);
            _ui.Add(txt.gameObject);
            x += w + 6;
            return (pill, txt);
        }

        /// <summary>
        /// Lets other code add a chip in this row's style; the caller must add it to Chips itself.
        /// </summary>
        internal static (Image, TextMeshProUGUI) AddChip(RectTransform c, string label, ref float x,
            ThemeData t, Action on) => Chip(c, label, ref x, t, on);

        /// <summary>
        /// Lays the chip row out again from the left, because chips can appear, vanish or change
        /// their label: the shown category chips in list order, then the gap, then "Can craft" and
        /// "By availability". Each chip is measured again from its text.
        /// </summary>
        internal static void LayChips()
        {
            float x = 4;
            foreach (var (box, txt, _) in _chips)
                if (box != null && txt != null && box.gameObject.activeSelf) Place(box, txt, ref x);
            x += 8;
            if (_readyBg != null) Place(_readyBg, _readyTx, ref x);
            if (_availBg != null) Place(_availBg, _availTx, ref x);
        }

        /// <summary>
        /// Uses Chip's measures (22 padding, 28 high, 6 gap) so a relaid row matches a freshly
        /// built one.
        /// </summary>
        private static void Place(Image box, TextMeshProUGUI txt, ref float x)
        {
            float w = Kit.W(txt) + 22;
            Kit.At(box.rectTransform, x, 155, w, 28);
            Kit.At(txt.rectTransform, x, 155, w, 28);
            x += w + 6;
        }

        /// <summary>
        /// Puts the given labels on the category chips in order (GemTiers' All / Shards / Simple /
        /// Advanced / Perfect); a chip past the last label is hidden. Null puts the Cats names back.
        /// A chip added under an index past Cats keeps its own label.
        /// </summary>
        internal static void UseLabels(string[] labels)
        {
            _labels = labels;
            foreach (var (box, txt, idx) in _chips)
            {
                // Skips added chips past Cats and destroyed ones.
                if (idx >= Cats.Length || box == null || txt == null) continue;
                // With five labels, chips 0 to 4 take them and chip 5 is hidden; with null, all
                // six show their Cats names.
                bool shown = labels == null || idx < labels.Length;
                txt.text = shown && labels != null ? labels[idx] : Cats[idx];
                box.gameObject.SetActive(shown);
                txt.gameObject.SetActive(shown);
            }
            LayChips();
        }

        private static void Paint()
        {
            if (_t == null) return;
            foreach (var (box, txt, idx) in _chips)
            {
                // Only the chip whose index equals Cat is lit, which can be an added chip past
                // Cats.
                bool on = idx == Cat;
                if (box) box.color = on ? Color.white : Theme.C(_t.raised);
                if (txt) txt.color = on ? new Color(0.07f, 0.07f, 0.08f) : Theme.C(_t.dim);
            }

            if (_readyBg)
            {
                _readyBg.color = ReadyOnly ? Theme.C(_t.accent) : Theme.C(_t.raised);
                _readyTx.color = ReadyOnly ? new Color(0.02f, 0.08f, 0.05f) : Theme.C(_t.dim);
            }

            if (_availBg)
            {
                _availBg.color = ByAvail ? Color.white : Theme.C(_t.raised);
                _availTx.color = ByAvail ? new Color(0.07f, 0.07f, 0.08f) : Theme.C(_t.dim);
            }

            foreach (var (b, on) in new[] { (_listBg, !Grid), (_gridBg, Grid) })
            {
                if (!b) continue;
                // The unselected view button gets a fully transparent background.
                b.color = on ? Color.white : new Color(0, 0, 0, 0);
                var icon = b.transform.Find("Icon")?.GetComponent<Image>();
                if (icon) icon.color = on ? new Color(0.07f, 0.07f, 0.08f) : Theme.C(_t.dim);
            }
        }

        /// <summary>
        /// Entry point for other code to repaint and refresh the list.
        /// </summary>
        internal static void Poke()
        {
            Apply();
        }

        /// <summary>
        /// Repaints the chips and refreshes the crafting panel after another part changed Cat.
        /// </summary>
        internal static void Reapply()
        {
            Apply();
        }

        // clear the search whenever the crafting station changes
        internal static void NewStation(CraftingStation st)
        {
            // The prefix calls this on every list update, so an unchanged station returns here.
            if (_stationSeen && st == _station) return;
            _stationSeen = true;
            _station = st;
            if (Query.Length == 0) return;
            Query = "";
            // Query is already empty, so the list being built uses no search. Setting the text
            // without notify keeps the listener from calling Apply while UpdateRecipeList is
            // running.
            _field?.SetTextWithoutNotify("");
        }

        internal static void SetQuery(string q)
        {
            // Setting the text fires onValueChanged, whose listener updates Query and calls Apply.
            // Without a field, the same two steps are done directly.
            if (_field != null) _field.text = q;
            else
            {
                Query = q;
                Apply();
            }
        }

        /// <summary>
        /// Text describing the search field's state, or "null" before Build.
        /// </summary>
        internal static string FieldInfo() =>
            _field == null ? "null"
            : $"{_field.name} active {_field.isActiveAndEnabled} interactable {_field.IsInteractable()}";

        internal static void FocusSearch()
        {
            // Does nothing before Build.
            if (_field != null)
            {
                _field.ActivateInputField();
                _field.Select();
            }
        }

        private static TMP_InputField _field;

        // repaint the chips and refresh the crafting panel
        private static void Apply()
        {
            Paint();
            var g = InventoryGui.instance;
            // While the GUI is hidden or there is no local player, a change only updates state and
            // colours. The list is filtered the next time it updates.
            if (g != null && InventoryGui.IsVisible() && Player.m_localPlayer != null)
                Refresh.Invoke(g, new object[] { false });
        }

        internal static bool Matches(Recipe r, Player p)
        {
            var it = r.m_item != null ? r.m_item.m_itemData : null;
            // Recipes without an item pass every filter.
            if (it == null) return true;
            // Name search and the requirements test come before the category checks, so they apply
            // in the gem rows too.
            if (Query.Length > 0 &&
                Localization.instance.Localize(it.m_shared.m_name).IndexOf(Query,
                    StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            if (ReadyOnly && !p.HaveRequirements(r, false, 1, 1)) return false;
            // The gem-tier row reuses the chip indices with its own meaning, and the Gems chip's
            // index lies past Cats; both are Jewel's to decide.
            if (Jewel.GemTiers.Active) return Jewel.GemTiers.Matches(r, Cat);
            if (Cat == Jewel.GemCategory.Index) return Jewel.GemCategory.IsGem(r);
            if (Jewel.GemCategory.HiddenFromOther(r)) return false;
            // When Sub is set but no entry matches its category and name, the loop ends and the
            // recipe passes.
            if (!InCat(it.m_shared, Cats[Cat])) return false;
            if (Sub == null) return true;
            foreach (var s in Subs)
                if (s.Cat == Cats[Cat] && s.Name == Sub) return s.Match(it.m_shared);
            return true;
        }

        /// <summary>
        /// The first category after All that takes the item, or "Other" for an item that none
        /// names, so that a list grouped by category shows every row.
        /// </summary>
        internal static string CatOf(ItemDrop.ItemData item)
        {
            // Skip(1) leaves out "All", whose default branch would claim every item. Weapons is
            // tested first, so a shield reports as Weapons.
            foreach (string cat in Cats.Skip(1))
                if (InCat(item.m_shared, cat)) return cat;
            return "Other";
        }

        private static bool InCat(ItemDrop.ItemData.SharedData sh, string cat)
        {
            switch (cat)
            {
                case "Weapons":
                    // Ammo and Shield count as weapons, while AmmoNonEquipable falls under Other.
                    return sh.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
                        or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Ammo or ItemType.Shield;
                case "Armour":
                    return sh.m_itemType is ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder
                        or ItemType.Utility or ItemType.Trinket;
                case "Tools":
                    return sh.m_itemType is ItemType.Tool or ItemType.Torch;
                case "Food":
                    return sh.m_itemType == ItemType.Consumable;
                case "Other":
                    return sh.m_itemType is ItemType.Material or ItemType.Misc or ItemType.AmmoNonEquipable
                        or ItemType.Trophy;
                default:
                    // Unlisted names, "All" among them, accept every item.
                    return true;
            }
        }

        internal static void Seen(List<Recipe> recipes)
        {
            var subs = new List<string>();
            // Jewel's rows (gem tiers, Gems) have no sub-types.
            string cat = !Jewel.GemTiers.Active && Cat >= 0 && Cat < Cats.Length ? Cats[Cat] : null;
            // The prefix calls this before RemoveAll, so sub-types reflect all recipes passed in,
            // not just those left after search and ready filters.
            foreach (var s in Subs)
                if (s.Cat == cat && recipes.Exists(r =>
                        r != null && r.m_item != null && InCat(r.m_item.m_itemData.m_shared, cat) &&
                        s.Match(r.m_item.m_itemData.m_shared)))
                    subs.Add(s.Name);
            // A single sub-type would not narrow the list, so the row needs two or more.
            if (subs.Count < 2)
                subs.Clear();
            if (Sub != null && !subs.Contains(Sub))
                Sub = null;

            // An unchanged row is only repainted. Before Build the host is null and PaintSubs
            // returns at once.
            if (subs.SequenceEqual(_subShown) || _subHost == null)
            {
                PaintSubs();
                return;
            }

            _subShown.Clear();
            _subShown.AddRange(subs);
            foreach (Transform ch in _subHost) UnityEngine.Object.Destroy(ch.gameObject);
            // Resets the scale so the new row is measured and fitted from scale 1.
            _subHost.localScale = Vector3.one;

            float x = 0;
            foreach (string s in subs)
            {
                var txt = Kit.Text(_subHost, s, s, Fonts.Medium, 12, Theme.C(_t.dim));
                txt.alignment = TextAlignmentOptions.Center;
                // Sub chips use 18 padding, 26 height and a 5 gap.
                float w = Kit.W(txt) + 18;
                var pill = Kit.Panel(_subHost, "bg-" + s, Theme.C(_t.raised), 13);
                Kit.At(pill.rectTransform, x, 0, w, 26);
                Kit.At(txt.rectTransform, x, 0, w, 26);
                txt.transform.SetAsLastSibling();
                pill.raycastTarget = true;
                pill.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    // Clicking the selected sub-type clears it.
                    Sub = Sub == s ? null : s;
                    Apply();
                });
                x += w + 5;
            }

            // Drops the trailing gap, then shrinks the row to fit. For example, 720 in a 636-wide
            // host gives k of about 0.883.
            x -= 5;
            if (x > _subHost.rect.width)
            {
                float k = _subHost.rect.width / x;
                _subHost.localScale = new Vector3(k, k, 1);
            }

            PaintSubs();
        }

        private static void PaintSubs()
        {
            if (_subHost == null || _t == null) return;
            foreach (Transform ch in _subHost)
            {
                var txt = ch.GetComponent<TextMeshProUGUI>();
                var bg = txt == null ? ch.GetComponent<Image>() : null;
                // Text children are named after their sub-type and pills "bg-" plus it, so the
                // name shows which chip a child belongs to.
                bool on = Sub != null && (txt != null ? ch.name == Sub : ch.name == "bg-" + Sub);
                if (txt != null) txt.color = on ? new Color(0.07f, 0.07f, 0.08f) : Theme.C(_t.dim);
                if (bg != null) bg.color = on ? Color.white : Theme.C(_t.raised);
            }
        }

        // in grid mode, reflow the engine's recipe rows into tiles, five per line
        internal static void LayGrid(InventoryGui g)
        {
            // Does nothing in list mode or before the engine's list root exists.
            if (!Grid || g == null || g.m_recipeListRoot == null) return;
            var root = g.m_recipeListRoot;
            var rows = new List<RectTransform>();
            for (int i = 0; i < root.childCount; i++)
                rows.Add((RectTransform)root.GetChild(i));
            // keep the list's top-to-bottom order
            rows.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));

            int n = 0;
            foreach (var row in rows)
            {
                row.sizeDelta = new Vector2(44, 44);
                // Tiles step 46 (44 plus a 2 gap) from an offset of 2. For example, n = 7 is
                // column 2, row 1, at (94, -48).
                row.anchoredPosition = new Vector2(n % 5 * 46 + 2, -(n / 5) * 46 - 2);
                var nm = row.Find("name");
                if (nm) nm.gameObject.SetActive(false);
                // Adds the tile only once per row and only with a theme, putting it first so it
                // draws under the icon.
                if (row.Find("elrivia-tile") == null && _t != null)
                {
                    var tile = Kit.Panel(row, "elrivia-tile", Theme.C(_t.raised), 8);
                    Kit.Fill(tile.rectTransform, 0);
                    tile.transform.SetAsFirstSibling();
                }

                var icon = row.Find("icon") as RectTransform;
                if (icon)
                {
                    // Stretches the icon over the tile, inset 6 on each side.
                    icon.anchorMin = Vector2.zero;
                    icon.anchorMax = Vector2.one;
                    icon.offsetMin = new Vector2(6, 6);
                    icon.offsetMax = new Vector2(-6, -6);
                }

                n++;
            }
        }

        internal static void Destroy()
        {
            // Clears controls and chip lists only; Query, Cat, Sub and _labels stay, so the next
            // Build restores them.
            foreach (var go in _ui)
                if (go)
                    UnityEngine.Object.Destroy(go);
            _ui.Clear();
            _chips.Clear();
            _subShown.Clear();
            _subHost = null;
            _availBg = _gridBg = _listBg = _readyBg = null;
            _availTx = _readyTx = null;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class RecipeListPatch
    {
        /// <summary>
        /// Changes the engine's recipe list in place before it builds rows. NewStation runs first
        /// so a station change clears the search before Matches, and Seen runs before RemoveAll so
        /// it sees every recipe.
        /// </summary>
        private static void Prefix(List<Recipe> recipes)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            CraftFilter.NewStation(p.GetCurrentCraftingStation());
            CraftFilter.Seen(recipes);
            recipes.RemoveAll(r => !CraftFilter.Matches(r, p));
        }
    }
}
