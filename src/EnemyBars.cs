using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace PriteVel
{
    /// <summary>
    /// Enemy nameplates, restyled. The creature bar: rounded, frameless or
    /// framed, name floating up with a touch of tracking, level stars pulled in
    /// against the bar's end; health as numbers only when asked for. The boss
    /// gets more room: a wider bar on a darkened plate, optionally the trophy in
    /// a ring at its left end, the name wide-tracked with knots beside it.
    /// Other players' names show red with PvP on, blue with it off.
    /// </summary>
    internal static class EnemyBars
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<bool> PvpColors;
        internal static ConfigEntry<bool> Knots;
        internal static ConfigEntry<bool> Numbers;
        internal static ConfigEntry<bool> BossIcon;
        internal static ConfigEntry<float> NameScale;
        static EnemyHud _for;
        internal const string KnotL = "elrivia-knot-l";
        internal const string KnotR = "elrivia-knot-r";
        internal const string HpName = "elrivia-hp";
        internal const string HpBack = "elrivia-hpback";
        internal const string IconName = "elrivia-icon";
        internal const string GlowName = "elrivia-glow";
        internal const string BossMark = "elrivia-boss";
        static readonly Ledger _l = new Ledger();
        static readonly AccessTools.FieldRef<EnemyHud, IDictionary> Huds = AccessTools.FieldRefAccess<EnemyHud, IDictionary>("m_huds");

        static CanvasGroup _cover;
        static bool _lookMin;
        static int _sig = -1;
        static GameObject _bossSample;
        internal static void DeclareOptions()
        {
            Layout.Options("nameplates",
                PieceOption.Switch("framed", "Framed plates", false),
                PieceOption.Switch("numbers", "Health as numbers", false),
                PieceOption.Switch("ornaments", "Knots beside the name", true),
                PieceOption.Slide("names", "Name size", 1f, 0.6f, 2f),
                PieceOption.Slide("width", "Health bar width", 1f, 0.5f, 2f),
                PieceOption.Slide("height", "Health bar height", 1f, 0.5f, 3f));
        }
        internal static void Seed(Action<string, string, float> opt)
        {
            // Only values that differ from the layout defaults are seeded, carrying the older
            // config entries into the layout.
            if (Numbers != null && Numbers.Value) opt("nameplates", "numbers", 1f);
            if (Knots != null && !Knots.Value) opt("nameplates", "ornaments", 0f);
            if (NameScale != null && !Mathf.Approximately(NameScale.Value, 1f)) opt("nameplates", "names", NameScale.Value);
        }

        // the toggles read live from the layouts
        static bool PlainNow { get { return !Layout.On("nameplates", "framed"); } }
        static bool NumbersNow { get { return Layout.On("nameplates", "numbers"); } }
        static bool KnotsNow { get { return Layout.On("nameplates", "ornaments"); } }
        static float ScaleNow { get { return Layout.Opt("nameplates", "names"); } }
        /// <summary>
        /// Packs the look into one int so any change shows up as a new value. Bits 0–2 hold the
        /// three switches, then name size ×100 from bit 3, width ×20 from bit 12 and height ×20
        /// from bit 20. For example: frameless, knots on, numbers off, all sliders at 1 gives 1 | 4
        /// | 800 | 81920 | 20971520 = 21054245. Because of the rounding, a move of less than 0.01
        /// in name size or 0.05 in width or height does not count as a change.
        /// </summary>
        static int Sig { get { return (PlainNow ? 1 : 0) | (NumbersNow ? 2 : 0) | (KnotsNow ? 4 : 0)
            | Mathf.RoundToInt(ScaleNow * 100) << 3
            | Mathf.RoundToInt(Layout.Opt("nameplates", "width") * 20) << 12
            | Mathf.RoundToInt(Layout.Opt("nameplates", "height") * 20) << 20; } }

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("HUD", "Nameplates", true, "Creature, boss and player nameplates in Elrivia's style.");
            PvpColors = c.Bind("HUD", "PlayerPvpColors", true, "Other players' names: red with PvP on, blue with it off.");
            DeclareOptions();
            NameScale = c.Bind("HUD", "NameplateScale", 1f,
                new ConfigDescription("Size of the names above creatures.", new AcceptableValueRange<float>(0.6f, 2f)));
            Knots = c.Bind("HUD", "NameplateOrnaments", true, "The small knots either side of creature and boss names.");
            Numbers = c.Bind("HUD", "NameplateNumbers", false,
                "Health as numbers (now / most) under creature and boss bars; off (the default): the bar alone.");
            BossIcon = c.Bind("HUD", "BossIcon", false,
                "The boss's trophy in a ring at its bar's left end; off (the default): the bar alone.");
            foreach (var e in new ConfigEntryBase[] { Knots, Numbers, BossIcon, NameScale })
                e.GetType().GetEvent("SettingChanged")?.AddEventHandler(e, new EventHandler(delegate { if (_for != null) Restore(); }));
        }

        static FieldInfo _gui, _nameField;

        /// <summary>Called every EnemyHud.Update.</summary>
        internal static void Tick()
        {
            var hud = EnemyHud.instance;
            // With no HUD or the feature switched off, any applied restyle is undone once and
            // nothing more happens.
            if (hud == null || !On.Value) { if (_for != null) Restore(); return; }
            // the prefabs are shared: a fresh instance, or the look toggled
            // since the last pass, sends us round again
            if (hud == _for && _lookMin == PlainNow && _sig == Sig) { Cover(); return; }
            // Undo comes first, so the ledger records the templates' own values as the originals
            // and not values from the previous pass.
            Restore();
            _for = hud;
            _lookMin = PlainNow;
            _sig = Sig;

            if (hud.m_hudRoot != null)
            {
                // the whole root gets a canvas group, so it can be hidden
                // under the menus; undone at restore
                var go = hud.m_hudRoot;
                var preexisting = go.GetComponent<CanvasGroup>();
                _cover = preexisting ?? go.AddComponent<CanvasGroup>();
                bool added = preexisting == null;
                var cg = _cover;
                // Nothing is applied here; the undo does the work. It destroys the group only if
                // it was added above, and at once, so a re-apply in the same frame adds a live one.
                // A group that was already there is kept, with its alpha set back to 1.
                _l.Do(delegate { }, delegate { if (cg != null) { if (added) UnityEngine.Object.DestroyImmediate(cg); else cg.alpha = 1; } });
            }

            var t = Plugin.Instance.ThemeData;
            // Style runs before Creature and Boss. Their later calls then set the name size and
            // the bar images again on top of it. For example, a framed creature name ends at 18 ×
            // scale, not at the game's size × scale.
            Style(hud.m_baseHud, t, false);
            Style(hud.m_baseHudMount, t, false);
            Style(hud.m_baseHudPlayer, t, false);
            Style(hud.m_baseHudBoss, t, true);
            Creature(hud.m_baseHud, t);
            Boss(hud.m_baseHudBoss, t);
            foreach (var tpl in new[] { hud.m_baseHud, hud.m_baseHudMount, hud.m_baseHudPlayer })
                if (tpl != null && tpl.GetComponent<PlateLayout>() == null)
                    _l.Added(tpl.AddComponent<PlateLayout>());

            // The live plates were cloned from the templates before this pass. They are thrown
            // away so the game builds fresh ones from the restyled templates.
            Rebuild(hud);   // existing plates re-found from this one
        }

        /// <summary>Each frame: tuck the whole banner away under the fixed
        /// screens (and under an in-world text box, the minimap's full
        /// view and the trader).</summary>
        static void Cover()
        {
            if (_cover == null) return;
            // Any one of these screens being open hides all plates at once by setting the group's
            // alpha to 0.
            bool away = InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
                || Minimap.IsOpen() || StoreGui.IsVisible();
            _cover.alpha = away ? 0f : 1f;
        }

        /// <summary>The frameless creature plate: just the warm-red bar riding on
        /// a faint track, with the name floating above it. Level stars shrunk
        /// to a fitting row beside it.</summary>
        static void CreatureMinimal(GameObject tpl)
        {
            var tr = tpl.transform;
            var nm = tr.Find("Name")?.GetComponent<TMP_Text>();
            if (nm != null)
            {
                _l.Txt(nm, Fonts.Medium, 13f, Color.white);
                Mat(nm, Fonts.Shadowed(Fonts.Medium));
                // Only the height changes; the name keeps its own horizontal position.
                _l.Rect(nm.rectTransform, r => r.anchoredPosition = new Vector2(r.anchoredPosition.x, 14f));
            }
            Bars(tr, 90f, 3f);
            Fill(tr, new Color32(0xd9, 0x44, 0x3f, 255), new Color(0f, 0f, 0f, 0.45f));
            Stars(tr, "level_2", 1, 45f, -6f, 16f);
            Stars(tr, "level_3", 2, 45f, -6f, 16f);
        }

        /// <summary>The framed-off boss bar: the warm-red fill with the name
        /// floating above and HP numbers below, nothing between; trophy and
        /// knots off as well.</summary>
        static void BossMinimal(GameObject tpl)
        {
            var tr = tpl.transform;
            var nm = tr.Find("Name")?.GetComponent<TMP_Text>();
            if (nm != null)
            {
                _l.Txt(nm, Fonts.Norse, 30f, new Color32(0xf4, 0xef, 0xe6, 0xff));
                Spacing(nm, 5f);
                Mat(nm, Fonts.Shadowed(Fonts.Norse));
                _l.Rect(nm.rectTransform, r => r.anchoredPosition = new Vector2(r.anchoredPosition.x, 24f));
            }
            Bars(tr, 600f, 6f);
            Fill(tr, new Color32(0xd9, 0x44, 0x3f, 255), new Color(0f, 0f, 0f, 0.42f));
            var health = tr.Find("Health") as RectTransform;
            if (health == null) return;
            TMP_Text hp = _l.Own(Kit.Text(health, HpName, "", Fonts.Mono, 11f, new Color(1, 1, 1, 0.78f)));
            hp.alignment = TextAlignmentOptions.Right; Mat(hp, Fonts.Edged(Fonts.Mono));
            var hr = hp.rectTransform;
            // The text is anchored at the bar's bottom-right corner with a top-right pivot, so it
            // hangs under the bar's right end.
            hr.anchorMin = hr.anchorMax = new Vector2(1f, 0f); hr.pivot = new Vector2(1f, 1f);
            hr.anchoredPosition = new Vector2(0f, -6f); hr.sizeDelta = new Vector2(200f, 14f);
            // The mark tells PlateFx this is a boss plate, so its HP shows all the time.
            _l.Own(Kit.Node(health, BossMark));
            _l.Added(tpl.AddComponent<PlateFx>());
            _l.Added(tpl.AddComponent<BossPlace>());
            // Only the frameless boss look registers the editor sample.
            Layout.SampleFor("boss", on => BossSample(on, tpl));
        }

        /// <summary>A name and bar to drag the boss's place with while the
        /// editor is open, where there is nobody to fight (one at a time).
        /// Copies the template's place, goes when the editor closes.</summary>
        static void BossSample(bool on, GameObject tpl)
        {
            if (_bossSample != null) { UnityEngine.Object.Destroy(_bossSample); _bossSample = null; }
            // FindObjectsOfType counts only active objects, so only a boss plate on screen stops
            // the sample. Any earlier sample is destroyed above whether or not a new one is made.
            if (!on || tpl == null || UnityEngine.Object.FindObjectsOfType<BossPlace>().Length != 0) return;
            var src = (RectTransform)tpl.transform;
            var holder = Kit.Node(src.parent, "elrivia-sample-boss");
            _bossSample = holder.gameObject;
            holder.anchorMin = src.anchorMin; holder.anchorMax = src.anchorMax; holder.pivot = new Vector2(0.5f, 0.5f);
            holder.anchoredPosition = src.anchoredPosition;
            holder.sizeDelta = new Vector2(620, 80);
            TMP_Text Txt(string n, string text, TMP_FontAsset f, float size, Color g, float y, TextAlignmentOptions al) {
                var x = Kit.Text(holder, n, text, f, size, g);
                var r = x.rectTransform; r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(600, 40); r.anchoredPosition = new Vector2(0f, y); x.alignment = al;
                return x;
            }
            var name = Txt("Name", "The Elder", Fonts.Norse, 30f, new Color32(0xf4, 0xef, 0xe6, 0xff), 20f, TextAlignmentOptions.Center);
            name.characterSpacing = 5f;
            var track = Kit.Panel(holder, "Track", new Color(0f, 0f, 0f, 0.42f), 3).rectTransform;
            track.anchorMin = track.anchorMax = new Vector2(0.5f, 0.5f); track.sizeDelta = new Vector2(600, 6);
            track.anchoredPosition = new Vector2(0f, -6f);
            var fill = Kit.Panel(track, "Fill", new Color32(0xd9, 0x44, 0x3f, 255), 3).rectTransform;
            // The fill covers 70% of the track, matching the "1750 / 2500" text below it.
            fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(0.7f, 1f);
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            Txt("Hp", "1750 / 2500", Fonts.Mono, 11f, new Color(1, 1, 1, 0.78f), -24f, TextAlignmentOptions.Right);
            Layout.Apply("boss", holder, 1f, false, false, null, false);
        }

        static void Fill(Transform tr, Color fill, Color track)
        {
            var health = tr.Find("Health") as RectTransform;
            if (health == null) return;
            _l.Img(health.Find("bkg")?.GetComponent<Image>(), Kit.Rounded(1), track, Image.Type.Sliced);
            var fastBar = health.Find("health_fast")?.GetComponent<GuiBar>();
            if (fastBar != null && fastBar.m_bar != null) _l.Img(fastBar.m_bar.GetComponent<Image>(), Kit.Rounded(1), fill, Image.Type.Sliced);
        }

        static void Creature(GameObject tpl, ThemeData t)
        {
            if (tpl == null) return;
            if (PlainNow) { CreatureMinimal(tpl); return; }
            var tr = tpl.transform;
            float sc = ScaleNow;
            var nm = tr.Find("Name")?.GetComponent<TMP_Text>();
            if (nm != null)
            {
                _l.Txt(nm, Fonts.Norse, 18f * sc, Color.white);
                Spacing(nm, 4f);
                Mat(nm, Fonts.Shadowed(Fonts.Norse));
                _l.Rect(nm.rectTransform, r => r.anchoredPosition = new Vector2(r.anchoredPosition.x, 21f));
                // knots either side of the name
                var knotCol = new Color32(0xff, 0x8a, 0x6b, 0xff);
                if (KnotsNow) _l.Own(Kit.Ornament(nm.transform, KnotL, knotCol, 9f * sc, 11f * sc, false));
                if (KnotsNow) _l.Own(Kit.Ornament(nm.transform, KnotR, knotCol, 9f * sc, 11f * sc, mirror: true));
            }
            Bars(tr, 110f, 5f);
            Rim(tr, Theme.C(t.glassLine));
            Stars(tr, "level_2", 1, 55f, -7f, 12f);
            Stars(tr, "level_3", 2, 55f, -7f, 12f);
            _l.Rect(tr.Find("Aware") as RectTransform, r => { r.sizeDelta = new Vector2(28f, 20.230366f); r.anchoredPosition = new Vector2(r.anchoredPosition.x, 44f); });  // the game's alert marker
            var alert = tr.Find("Alerted")?.GetComponent<TMP_Text>();
            if (alert != null)
            {
                // The original size is captured before the change so the undo can put it back.
                float f0 = alert.fontSize;
                _l.Do(delegate { alert.fontSize = 32f; }, delegate { if (alert != null) alert.fontSize = f0; });
                _l.Rect(alert.rectTransform, r => r.anchoredPosition = new Vector2(r.anchoredPosition.x, 46));
            }
            if (NumbersNow)
            {
                HpBackdrop(tr);
                var hp = _l.Own(Kit.Text(tr, HpName, "", Fonts.Mono, 10.5f, new Color(1, 1, 1, 0.9f)));
                hp.alignment = TextAlignmentOptions.MidlineLeft; Mat(hp, Fonts.Edged(Fonts.Mono));
                var hr = hp.rectTransform;
                hr.anchorMin = hr.anchorMax = new Vector2(0.5f, 0.5f); hr.pivot = new Vector2(0f, 0.5f);
                hr.anchoredPosition = new Vector2(-55f, -7f); hr.sizeDelta = new Vector2(90f, 12f);
            }
            _l.Added(tpl.AddComponent<PlateFx>());
        }

        static void Boss(GameObject tpl, ThemeData t)
        {
            if (tpl == null) return;
            if (PlainNow) { BossMinimal(tpl); return; }
            var tr = tpl.transform;
            var hot = Theme.C(t.health);

            var nm = tr.Find("Name")?.GetComponent<TMP_Text>();
            if (nm != null)
            {
                _l.Txt(nm, Fonts.Norse, 28f, new Color32(0xff, 0xe2, 0xd6, 0xff));
                Spacing(nm, 5f);
                Mat(nm, Fonts.Shadowed(Fonts.Norse));
                _l.Rect(nm.rectTransform, r => r.anchoredPosition = new Vector2(r.anchoredPosition.x, 22f));
                var knotCol = new Color32(0xff, 0x8a, 0x6b, 0xff);
                if (KnotsNow)
                {
                    _l.Own(Kit.Ornament(nm.transform, KnotL, knotCol, 15f, 18f, false));
                    _l.Own(Kit.Ornament(nm.transform, KnotR, knotCol, 15f, 18f, mirror: true));
                }
            }
            Bars(tr, 480f, 10f);
            var health = tr.Find("Health") as RectTransform;
            if (health == null) return;
            _l.Img(health.Find("bkg")?.GetComponent<Image>(), Kit.Rounded(5), new Color(0f, 0f, 0f, 0.45f), Image.Type.Sliced);
            Rim(tr, Theme.C(t.glassLine), 5);
            var fastBar = health.Find("health_fast")?.GetComponent<GuiBar>();
            if (fastBar != null && fastBar.m_bar != null) _l.Img(fastBar.m_bar.GetComponent<Image>(), Kit.Rounded(5), hot, Image.Type.Sliced);

            // This reads the config entry directly, not the layout. Its change event clears _for,
            // so the bar is rebuilt.
            if (BossIcon.Value)
            {
                var icon = _l.Own(Kit.Node(health, IconName));
                // The icon is centred on the bar's left edge, so half of it overhangs the bar.
                icon.anchorMin = icon.anchorMax = new Vector2(0f, 0.5f);
                icon.pivot = new Vector2(0.5f, 0.5f);
                icon.anchoredPosition = Vector2.zero;
                icon.sizeDelta = new Vector2(44f, 44f);
                // Ring, pad, picture and letter are added in that order. Later siblings draw on
                // top in Unity UI.
                var ring = Kit.Img(icon, "Ring", Kit.Circle(), hot, false);
                Kit.Fill(ring.rectTransform, 0f);
                var pad = Kit.Img(icon, "Fill", Kit.Circle(), new Color32(0x1c, 0x0a, 0x0b, 0xff), false);
                Kit.Fill(pad.rectTransform, 2f);
                var pic = Kit.Img(icon, "Pic", null, Color.white, false);
                pic.preserveAspect = true;
                Kit.Fill(pic.rectTransform, 7f);
                // The picture starts disabled with no sprite.
                pic.enabled = false;
                var letter = Kit.Text(icon, "Letter", "", Fonts.Norse, 22f, Color.white);
                letter.alignment = TextAlignmentOptions.Center;
                Kit.Fill(letter.rectTransform, 0f);
            }
            // The boss marker is added whether or not the icon is on.
            _l.Own(Kit.Node(health, BossMark));

            if (NumbersNow)
            {
                HpBackdrop(health);
                TMP_Text hp = _l.Own(Kit.Text(health, HpName, "", Fonts.Mono, 11f, new Color(1, 1, 1, 0.9f)));
                hp.alignment = TextAlignmentOptions.Right; Mat(hp, Fonts.Edged(Fonts.Mono));
                var hr = hp.rectTransform;
                hr.anchorMin = hr.anchorMax = new Vector2(1f, 0f); hr.pivot = new Vector2(1f, 1f);
                hr.anchoredPosition = new Vector2(0f, -5f); hr.sizeDelta = new Vector2(200f, 14f);
            }
            _l.Added(tpl.AddComponent<PlateFx>());
        }

        /// <summary>A darker back plate behind the number line, off until shown.</summary>
        static void HpBackdrop(Transform parent)
        {
            var back = _l.Own(Kit.Img(parent, HpBack, Kit.Glow(), new Color(0f, 0f, 0f, 0.45f), true));
            var cv = parent.GetComponentInParent<Canvas>(true);
            // The sprite's pixel density follows the canvas. At 100 reference pixels per unit the
            // multiplier is 1; at 200 it is 2.
            if (cv != null) back.pixelsPerUnitMultiplier = cv.referencePixelsPerUnit / 100f;
            // The backdrop is built hidden; something else has to enable it to show.
            back.enabled = false;
        }

        static void Bars(Transform tr, float w, float h)
        {
            // The layout sliders scale the base size. For example, a creature bar of 110×5 at
            // width 1.5 and height 2 becomes 165×10.
            w *= Layout.Opt("nameplates", "width"); h *= Layout.Opt("nameplates", "height");
            var health = tr.Find("Health") as RectTransform;
            if (health == null) return;
            _l.Rect(health, r => r.sizeDelta = new Vector2(w, h));
            foreach (var g in health.GetComponentsInChildren<GuiBar>(true))
            {
                if (g.m_bar != null) _l.Rect(g.m_bar, r => r.sizeDelta = new Vector2(w, h));
                // a bar hugging its track (full anchors) resizes with its parent;
                // any other is sized explicitly
                var rect = (RectTransform)g.transform;
                // A bar anchored to fill its whole track already follows the parent's size, so
                // only other anchorings get an explicit size.
                if (rect.anchorMin != Vector2.zero || rect.anchorMax != Vector2.one)
                    _l.Rect(rect, r => r.sizeDelta = new Vector2(w, h));
            }
        }

        static void Rim(Transform tr, Color c, int r = 3)
        {
            var rim = tr.Find("Health/darken")?.GetComponent<Image>();
            if (rim == null) return;
            _l.Img(rim, Kit.Rounded(r), c, Image.Type.Sliced);
            // The rim is stretched 1 px beyond the health rect on every side, so it outlines the
            // bar.
            _l.Rect(rim.rectTransform, x => { x.anchorMin = Vector2.zero; x.anchorMax = Vector2.one; x.offsetMin = new Vector2(-1, -1); x.offsetMax = new Vector2(1, 1); });
        }

        static void Stars(Transform tr, string lv, int n, float right, float y, float S)
        {
            var holder = tr.Find(lv) as RectTransform;
            if (holder == null) return;
            // Star row width is the stars side by side with a 1 px gap. For n = 2 and S = 16, that
            // is 33. The row is centred at right − w/2 (45 − 16.5 = 28.5), so its right edge sits
            // at `right`.
            float w = n * S + (n - 1);
            _l.Rect(holder, r => { r.sizeDelta = new Vector2(w, S); r.anchoredPosition = new Vector2(right - w / 2f, y); });
            int i = 0;
            foreach (Transform star in holder)
            {
                // With one star it sits at the centre. With two, the first child goes to −(S+1)/2
                // and every later child to +(S+1)/2. For S = 16 that is ±8.5.
                float x = n == 1 ? 0f : (i++ == 0 ? -(S + 1f) / 2 : (S + 1f) / 2);
                _l.Rect(star as RectTransform, r => { r.sizeDelta = new Vector2(S, S); r.anchoredPosition = new Vector2(x, 0f); });
                foreach (Transform inner in star)  // the star's glyph
                    _l.Rect(inner as RectTransform, r => { r.sizeDelta = new Vector2(S * 0.8f, S * 0.8f); r.anchoredPosition = Vector2.zero; });
            }
        }

        // ---- font tweaks ----

        /// <summary>Tracking on the live component (applied in the em*100
        /// the field reads), reverted at restore. Not the shared asset.</summary>
        static void Spacing(TMP_Text x, float em100)
        {
            // The original spacing is captured before it is replaced. The undo checks the text
            // still exists before writing it back.
            float s0 = x.characterSpacing;
            _l.Do(delegate { x.characterSpacing = em100; },
                  delegate { if (x != null) x.characterSpacing = s0; });
        }
        static void Mat(TMP_Text x, Material m)
        {
            if (m == null) return;
            // Only the shared-material reference is swapped and later restored; the material
            // itself is not changed.
            var m0 = x.fontSharedMaterial;
            _l.Do(delegate { x.fontSharedMaterial = m; },
                  delegate { if (x != null) x.fontSharedMaterial = m0; });
        }

        // ---- rebuild ----

        static void Rebuild(EnemyHud e)
        {
            var huds = Huds(e);
            if (huds == null || huds.Count == 0) return;
            foreach (DictionaryEntry kv in huds)
            {
                var go = GuiOf(kv.Value) as GameObject;
                if (go != null) UnityEngine.Object.Destroy(go);
            }
            // Clearing the map after destroying the plates leaves no entry pointing at a destroyed
            // object.
            huds.Clear();   // the next redraw builds fresh plates from the templates
        }

        internal static object GuiOf(object hudData)
        {
            // The field is cached from the first entry's type; every later entry is taken to share
            // that type.
            var f = _gui ?? (_gui = AccessTools.Field(hudData.GetType(), "m_gui"));
            return f?.GetValue(hudData);
        }

        internal static IDictionary HudsOf(EnemyHud e) { return Huds(e); }

        /// <summary>The creature's trophy as its drop's own icon.</summary>
        internal static Sprite Trophy(Character c)
        {
            var drop = c != null ? c.GetComponent<CharacterDrop>() : null;
            if (drop == null) return null;
            // The first drop whose item is a trophy supplies the icon. With no drops component or
            // no trophy, the result is null.
            foreach (var d in drop.m_drops)
            {
                var idr = d != null && d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                if (idr != null && idr.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    return idr.m_itemData.GetIcon();
            }
            return null;
        }

        static void Style(GameObject tpl, ThemeData t, bool boss)
        {
            if (tpl == null) return;
            var nm = tpl.transform.Find("Name")?.GetComponent<TMP_Text>();
            if (nm != null)
                _l.Txt(nm, Fonts.Bold, nm.fontSize * ScaleNow, boss ? Theme.C(t.ember) : Color.white);

            var health = tpl.transform.Find("Health");
            if (health != null)
                foreach (var img in health.GetComponentsInChildren<Image>(true))
                {
                    // the health root and its backgrounds take a dark fill so
                    // they read as a track; filled images are left alone
                    bool darken = img.transform == health || img.name.ToLowerInvariant().Contains("bkg")
                        || img.name.ToLowerInvariant().Contains("background");
                    // Filled images are left alone because turning them into Sliced would drop the
                    // fill amount that shows the health.
                    if (img.type != Image.Type.Filled)
                        _l.Img(img, Kit.Rounded(3), darken
                            ? new Color(0.03f, 0.03f, 0.04f, 0.75f)
                            : img.color, Image.Type.Sliced);
                }
            foreach (var p in new[] { "Health/HealthText", "Stamina/StaminaText" })
            {
                var txt = tpl.transform.Find(p)?.GetComponent<TMP_Text>();
                if (txt != null) _l.Txt(txt, Fonts.Mono, txt.fontSize, Color.white);
            }
            // level stars take the stamina colour, keeping their own alpha
            foreach (var lv in new[] { "level_2", "level_3" })
            {
                var row = tpl.transform.Find(lv);
                if (row == null) continue;
                foreach (var img in row.GetComponentsInChildren<Image>(true))
                {
                    // Each star takes the stamina colour but keeps its own alpha. The old colour
                    // is captured for the undo.
                    var c0 = img.color; var c = Theme.C(t.stamina); c.a = c0.a;
                    _l.Do(delegate { img.color = c; }, delegate { if (img != null) img.color = c0; });
                }
            }
        }

        /// <summary>
        /// Undoes every change made to the templates and rebuilds the live
        /// plates from them.
        /// </summary>
        internal static void Restore()
        {
            // _for is read before it is cleared. The rebuild runs after the undo, so the new
            // plates are cloned from the original templates.
            var e = _for;
            _l.Undo();
            // With _for null, the next Tick goes through the whole pass again.
            _for = null;
            if (e != null) Rebuild(e);
        }

        static float _pvpNext;

        /// <summary>
        /// Other players' names read PvP-flagged red: a fight is on offer;
        /// blue otherwise. Polls each player's own flag, four times a second.
        /// </summary>
        internal static void PvpTick()
        {
            var hud = EnemyHud.instance;
            if (hud == null || !On.Value || !PvpColors.Value) return;
            // Unscaled time keeps the poll at four times a second even when the game's time scale
            // changes.
            if (Time.unscaledTime < _pvpNext) return;
            _pvpNext = Time.unscaledTime + 0.25f;

            var t = Plugin.Instance.ThemeData;
            var huds = Huds(hud);
            foreach (DictionaryEntry kv in huds)
            {
                var player = kv.Key as Player;
                // The local player's own plate is skipped.
                if (player == null || player == Player.m_localPlayer) continue;
                // the plate's name field
                if (_nameField == null) _nameField = kv.Value.GetType().GetField("m_name");
                var nm = _nameField?.GetValue(kv.Value) as TMP_Text;
                if (nm == null) continue;
                var want = player.IsPVPEnabled() ? Theme.C(t.health) : new Color(0.45f, 0.68f, 1f);
                // The colour is written only when it differs, so an unchanged name is not touched
                // on every poll.
                if (nm.color != want) nm.color = want;
            }
        }
    }

    /// <summary>
    /// On the creature, mount and player plate templates, so every live plate carries one: the
    /// plate takes the size and opacity that Layout Mode gives the nameplates piece (its sample
    /// card). The piece's switches and sliders are read by the restyle itself.
    /// </summary>
    internal sealed class PlateLayout : MonoBehaviour
    {
        private CanvasGroup _group;

        private void LateUpdate()
        {
            var s = LayoutStore.Get(NameplatePreview.Id);
            float k = s != null ? s.scale : 1f;
            // Written only on a real change.
            if (Mathf.Abs(transform.localScale.x - k) > 0.0001f) transform.localScale = new Vector3(k, k, 1f);
            float a = Layout.Alpha(NameplatePreview.Id);
            // A plate gets its group only once it is first faded.
            if (_group == null)
            {
                if (Mathf.Approximately(a, 1f)) return;
                _group = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
            }
            if (!Mathf.Approximately(_group.alpha, a)) _group.alpha = a;
        }
    }

    /// <summary>
    /// On the frameless boss template, so a live boss plate carries one: the plate becomes the
    /// "boss" layout piece and stands where Layout Mode put the boss bar. While one is on screen
    /// the editor shows no boss sample (EnemyBars.BossSample looks for it).
    /// </summary>
    internal sealed class BossPlace : MonoBehaviour
    {
        private void Start()
        {
            // The template itself is left where it is; only its clones are placed.
            var hud = EnemyHud.instance;
            if (hud != null && gameObject == hud.m_baseHudBoss) return;
            Layout.Apply("boss", (RectTransform)transform, 1f, false, false, null, false);
        }
    }
}
