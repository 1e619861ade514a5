using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PriteVel
{
  /// <summary>
  /// The enemy bars wear the system. EnemyHud instantiates its templates (creature, mount,
  /// player, boss) per visible character, so the templates are styled in place: names in the
  /// Norse face with optional knots, sized bars with a rounded rim, the level stars placed under
  /// the bar's right end, optional health figures and, for bosses, an optional trophy mark.
  /// Every change is recorded in the Ledger and undone in Restore(); open bars are rebuilt so
  /// they pick up the current style.
  /// </summary>
  internal static class EnemyBars
  {
    internal static ConfigEntry<bool> On;
    internal static ConfigEntry<bool> PvpColors;
    internal static ConfigEntry<bool> Knots, Numbers, BossIcon;
    internal static ConfigEntry<float> NameScale;

    /// <summary>Other players' names: red when PvP is on for that player, blue when off,
    /// refreshed four times a second.</summary>
    internal static void PvpTick()
    {
      var hud = EnemyHud.instance;
      // This is throttled on unscaled time, so a paused or slowed game still refreshes four times
      // a second.
      if (hud == null || On.Value == false || PvpColors.Value == false || Time.unscaledTime < _pvpNext) return;
      _pvpNext = Time.unscaledTime + 0.25f;
      var t = Plugin.Instance.ThemeData;
      foreach (DictionaryEntry kv in Huds(hud))
      {
        // The local player's own bar is never recoloured.
        if (!(kv.Key is Player p) || p == Player.m_localPlayer) continue;
        // The name field is looked up once, from the first hud entry's type.
        if (_nameField == null) _nameField = kv.Value.GetType().GetField("m_name");
        var text = _nameField?.GetValue(kv.Value) as TMP_Text;
        if (text == null) continue;
        var col = p.IsPVPEnabled() ? Theme.C(t.health) : new Color(0.45f, 0.68f, 1f);
        // The colour is written only when it differs, so unchanged names are left alone each tick.
        if (text.color != col) text.color = col;
      }
    }
    private static float _pvpNext;

    private static EnemyHud _for;
    private static CanvasGroup _cover;

    private static FieldInfo _gui, _nameField;
    private static readonly Ledger _l = new Ledger();

    private static readonly AccessTools.FieldRef<EnemyHud, IDictionary> Huds =
      AccessTools.FieldRefAccess<EnemyHud, IDictionary>("m_huds");

    internal const string KnotL = "elrivia-knot-l", KnotR = "elrivia-knot-r";
    internal const string HpName = "elrivia-hp", HpBack = "elrivia-hpback", IconName = "elrivia-icon",
      GlowName = "elrivia-glow", BossMark = "elrivia-boss";

    /// <summary>The settings. A change to the ornaments, numbers, boss icon or name scale
    /// undoes the styling, so the next tick applies it afresh.</summary>
    internal static void Bind(ConfigFile c)
    {
      On = c.Bind("HUD", "Nameplates", true, "Creature, boss and player nameplates in Elrivia's style.");
      PvpColors = c.Bind("HUD", "PlayerPvpColors", true,
        "Other players' names: red with PvP on, blue with it off.");
      NameScale = c.Bind("HUD", "NameplateScale", 1f, new ConfigDescription(
        "Size of the names above creatures.", new AcceptableValueRange<float>(0.6f, 2f)));
      Knots = c.Bind("HUD", "NameplateOrnaments", true,
        "The small knots either side of creature and boss names.");
      Numbers = c.Bind("HUD", "NameplateNumbers", false,
        "Health as numbers (now / most) under creature and boss bars; off (the default): the bar alone.");
      BossIcon = c.Bind("HUD", "BossIcon", false,
        "The boss's trophy in a ring at its bar's left end; off (the default): the bar alone.");
      // This only undoes styling that is live. Clearing _for makes the next Tick style the
      // templates again with the new values.
      void changed(object _, EventArgs __) { if (_for != null) Restore(); }
      // The handler is attached through reflection, so any entry that lacks a SettingChanged event
      // is skipped silently.
      foreach (var e in new ConfigEntryBase[] { Knots, Numbers, BossIcon, NameScale })
        ((object)e).GetType().GetEvent("SettingChanged")
          ?.AddEventHandler(e, (EventHandler)changed);
    }

    internal static void Tick()
    {
      var hud = EnemyHud.instance;
      // With no hud or the feature off, whatever was applied is undone, and only once, because
      // Restore clears _for.
      if (hud == null || On.Value == false) { if (_for != null) Restore(); return; }
      // When the templates are already styled for this hud, only the menu cover is updated.
      if (hud == _for) { Cover(); return; }
      // Styling left over from an earlier hud instance is undone before the new one is styled.
      Restore();
      _for = hud;

      if (hud.m_hudRoot != null)
      {
        var root = hud.m_hudRoot;
        var existing = root.GetComponent<CanvasGroup>();
        // An existing CanvasGroup is reused. On undo, a group this code added is destroyed at
        // once, so a re-apply in the same frame adds a live one; one that already existed only
        // gets its alpha set back to 1.
        _cover = existing ?? root.AddComponent<CanvasGroup>();
        bool added = existing == null;
        var cg = _cover;
        _l.Do(() => { },
          () => { if (cg != null) { if (added) Object.DestroyImmediate(cg); else cg.alpha = 1f; } });
      }

      var theme = Plugin.Instance.ThemeData;
      // Style runs before Creature and Boss, so their name font, size and colour replace Style's
      // on those two templates.
      Style(hud.m_baseHud, theme, false);
      Style(hud.m_baseHudMount, theme, false);
      Style(hud.m_baseHudPlayer, theme, false);
      Style(hud.m_baseHudBoss, theme, true);
      Creature(hud.m_baseHud, theme);
      Boss(hud.m_baseHudBoss, theme);
      // Open bars were built from the unstyled templates, so they are dropped and rebuilt.
      Rebuild(hud);
    }

    /// <summary>With the inventory, a menu, text input, the map or a store open, the bars'
    /// group is hidden; it shows again once they close.</summary>
    private static void Cover()
    {
      if (_cover == null) return;
      bool up = InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
        || Minimap.IsOpen() || StoreGui.IsVisible();
      _cover.alpha = up ? 0f : 1f;
    }

    // ---- the creature bar ------------------------------------------------------------------
    private static void Creature(GameObject tpl, ThemeData t)
    {
      if (tpl == null) return;
      var tr = tpl.transform;
      var f = NameScale.Value;

      var n = tr.Find("Name")?.GetComponent<TMP_Text>();
      if (n != null)
      {
        _l.Txt(n, Fonts.Norse, 18f * f, Color.white, FontStyles.Normal);
        Spacing(n, 4f);
        Mat(n, Fonts.Shadowed(Fonts.Norse));
        _l.Rect(n.rectTransform, r => r.anchoredPosition = new Vector2(r.anchoredPosition.x, 21f));
        var ink = new Color32(255, 138, 107, 255);
        if (Knots.Value == true) _l.Own(Kit.Ornament(n.transform, KnotL, ink, 9f * f, 11f * f, false, false, false));
        if (Knots.Value == true) _l.Own(Kit.Ornament(n.transform, KnotR, ink, 9f * f, 11f * f, true, false, false));
      }

      Bars(tr, 110f, 5f);
      Rim(tr, Theme.C(t.glassLine));
      // The right edge at 55 is half the 110 px bar, so the stars end under the bar's right end.
      Stars(tr, "level_2", 1, 55f, -7f, 12f);
      Stars(tr, "level_3", 2, 55f, -7f, 12f);
      _l.Rect(tr.Find("Aware") as RectTransform, r =>
      {
        // This keeps the mark's 191:138 aspect at 28 px wide, which gives about 20.2 px of height.
        r.sizeDelta = new Vector2(28f, 28f * 138f / 191f);
        r.anchoredPosition = new Vector2(r.anchoredPosition.x, 44f);
      });
      var alert = tr.Find("Alerted")?.GetComponent<TMP_Text>();
      if (alert != null) { var fs = alert.fontSize;
        _l.Do(() => alert.fontSize = 32f, () => { if (alert != null) alert.fontSize = fs; });
        _l.Rect(alert.rectTransform, r => r.anchoredPosition = new Vector2(r.anchoredPosition.x, 46f)); }

      if (Numbers.Value == true) { HpBackdrop(tr);
      // Placed at -55, the figure's left edge lines up with the left end of the centred 110 px
      // bar.
      var x = (TMP_Text)_l.Own(Kit.Text(tr, HpName, "", Fonts.Mono, 10.5f, new Color(1f, 1f, 1f, .9f)));
      x.alignment = TextAlignmentOptions.MidlineLeft;
      Mat(x, Fonts.Edged(Fonts.Mono));
      var hr = x.rectTransform; hr.anchorMin = hr.anchorMax = new Vector2(.5f, .5f);
      hr.pivot = new Vector2(0f, .5f); hr.anchoredPosition = new Vector2(-55f, -7f); hr.sizeDelta = new Vector2(90f, 12f); }

      _l.Added(tpl.AddComponent<PlateFx>());
    }

    // ---- the boss bar ------------------------------------------------------------------------
    private static void Boss(GameObject tpl, ThemeData t)
    {
      if (tpl == null) return;
      var tr = tpl.transform;
      var em = Theme.C(t.health);

      var n = tr.Find("Name")?.GetComponent<TMP_Text>();
      if (n != null)
      {
        _l.Txt(n, Fonts.Norse, 28f, new Color32(255, 226, 214, 255), FontStyles.Normal);
        Spacing(n, 5f);
        Mat(n, Fonts.Shadowed(Fonts.Norse));
        _l.Rect(n.rectTransform, r => r.anchoredPosition = new Vector2(r.anchoredPosition.x, 22f));
        var ink = new Color32(255, 138, 107, 255);
        if (Knots.Value == true) _l.Own(Kit.Ornament(n.transform, KnotL, ink, 15f, 18f, false, false, false));
        if (Knots.Value == true) _l.Own(Kit.Ornament(n.transform, KnotR, ink, 15f, 18f, true, false, false));
      }

      Bars(tr, 480f, 10f);

      var health = tr.Find("Health") as RectTransform;
      if (health == null) return;

      var track = health.Find("bkg")?.GetComponent<Image>();
      _l.Img(track, Kit.Rounded(5), new Color(0f, 0f, 0f, .45f), Image.Type.Sliced);
      Rim(tr, Theme.C(t.glassLine), 5);

      var fast = health.Find("health_fast")?.GetComponent<GuiBar>();
      if (fast != null && fast.m_bar != null) _l.Img(fast.m_bar.GetComponent<Image>(), Kit.Rounded(5), em, Image.Type.Sliced);

      if (BossIcon.Value)
      {
        // The icon's centre sits on the bar's left end, so the 44 px ring overhangs the bar on
        // both sides.
        var icon = _l.Own(Kit.Node(health, IconName));
        icon.anchorMin = icon.anchorMax = new Vector2(0f, 0.5f);
        icon.pivot = new Vector2(0.5f, 0.5f);
        icon.anchoredPosition = Vector2.zero;
        icon.sizeDelta = new Vector2(44f, 44f);
        Kit.Fill(Kit.Img(icon, "Ring", Kit.Circle(), em).rectTransform, 0f);
        Kit.Fill(Kit.Img(icon, "Fill", Kit.Circle(), new Color32(28, 10, 11, 255)).rectTransform, 2f);
        var pic = Kit.Img(icon, "Pic", null, Color.white);
        pic.preserveAspect = true;
        Kit.Fill(pic.rectTransform, 7f);
        // The picture stays hidden until a sprite is set, and the letter node sits over the same
        // area.
        pic.enabled = false;
        var letter = (TMP_Text)Kit.Text(icon, "Letter", "", Fonts.Norse, 22f, Color.white);
        letter.alignment = TextAlignmentOptions.Center;
        Kit.Fill(letter.rectTransform, 0f);
      }

      // This empty node is always added under a boss bar's Health, whatever the settings.
      _l.Own(Kit.Node(health, BossMark));

      if (Numbers.Value == true) { HpBackdrop(health);
      var hx = (TMP_Text)_l.Own(Kit.Text(health, HpName, "", Fonts.Mono, 11f, new Color(1f, 1f, 1f, .9f)));
      hx.alignment = TextAlignmentOptions.MidlineRight;
      Mat(hx, Fonts.Edged(Fonts.Mono));
      // The figure is anchored to the bar's bottom-right corner, with its top 5 px below the bar.
      var sr = hx.rectTransform; sr.anchorMin = sr.anchorMax = new Vector2(1f, 0f);
      sr.pivot = new Vector2(1f, 1f); sr.anchoredPosition = new Vector2(0f, -5f);
      sr.sizeDelta = new Vector2(200f, 14f); }

      _l.Added(tpl.AddComponent<PlateFx>());
    }

    private static void HpBackdrop(Transform parent)
    {
      var backdrop = _l.Own(Kit.Img(parent, HpBack, Kit.Glow(), new Color(0f, 0f, 0f, .45f), true));
      var hudCanvas = parent.GetComponentInParent<Canvas>(true);
      // the sprite's density follows the canvas's reference pixels per unit
      if (hudCanvas != null) backdrop.pixelsPerUnitMultiplier = hudCanvas.referencePixelsPerUnit / 100f;
      // The backdrop is created hidden.
      backdrop.enabled = false;
    }

    // ---- shared helpers ---------------------------------------------------------------------
    private static void Bars(Transform tr, float w, float h)
    {
      var health = tr.Find("Health") as RectTransform;
      if (health == null) return;
      _l.Rect(health, r => r.sizeDelta = new Vector2(w, h));
      foreach (var b in health.GetComponentsInChildren<GuiBar>(true))
      {
        if (b.m_bar != null)
          _l.Rect(b.m_bar, r => r.sizeDelta = new Vector2(w, h));
        var rt = (RectTransform)b.transform;
        // Bars that stretch to fill their parent are left alone, because they already follow the
        // resized Health.
        if (rt.anchorMin != Vector2.zero || rt.anchorMax != Vector2.one)
          _l.Rect(rt, r => r.sizeDelta = new Vector2(w, h));
      }
    }

    // The bar's darken image becomes a rounded rim that reaches one pixel beyond
    // the bar on every side.
    private static void Rim(Transform tr, Color c, int r = 3)
    {
      var darken = tr.Find("Health/darken")?.GetComponent<Image>();
      if (darken == null) return;
      _l.Img(darken, Kit.Rounded(r), c, Image.Type.Sliced);
      _l.Rect(darken.rectTransform, b =>
      {
        b.anchorMin = Vector2.zero; b.anchorMax = Vector2.one;
        b.offsetMin = new Vector2(-1, -1); b.offsetMax = new Vector2(1, 1);
      });
    }

    // The level stars sit with their right edge at `right`, at height `y`, below the bar;
    // S = star edge, in px, with one pixel between stars.
    private static void Stars(Transform tr, string lv, int n, float right, float y, float S)
    {
      var p = tr.Find(lv) as RectTransform;
      if (p == null) return;
      // For example, two 12 px stars give 2 × 12 + 1 = 25 px. Centred at 55 - 12.5 = 42.5, their
      // right edge lands at 55.
      float w = n * S + (n - 1);
      _l.Rect(p, r =>
      {
        r.sizeDelta = new Vector2(w, S);
        r.anchoredPosition = new Vector2(right - w / 2f, y);
      });
      // A single star is centred; with two, the first sits at -(S+1)/2 and the rest at +(S+1)/2.
      // Each star's own children shrink to 80% of the star, centred.
      int i = 0;
      foreach (Transform star in p)
      {
        // With S = 12, two stars sit at -6.5 and +6.5. Any child after the second also goes to
        // +6.5.
        float x = (n == 1) ? 0f : (i++ == 0 ? -(S + 1f) / 2f : (S + 1f) / 2f);
        _l.Rect(star as RectTransform, r =>
        {
          r.sizeDelta = new Vector2(S, S);
          r.anchoredPosition = new Vector2(x, 0f);
        });
        foreach (Transform g in star) _l.Rect(g as RectTransform, r =>
        {
          r.sizeDelta = new Vector2(S * .8f, S * .8f);
          r.anchoredPosition = Vector2.zero;
        });
      }
    }

    private static void Spacing(TMP_Text x, float em100)
    {
      var s0 = x.characterSpacing;
      _l.Do(() => x.characterSpacing = em100, () => { if (x != null) x.characterSpacing = s0; });
    }

    private static void Mat(TMP_Text x, Material m)
    {
      if (m == null) return;
      var m0 = x.fontSharedMaterial;
      _l.Do(() => x.fontSharedMaterial = m, () => { if (x != null) x.fontSharedMaterial = m0; });
    }

    private static void Rebuild(EnemyHud e)
    {
      var huds = Huds(e);
      if (huds == null || huds.Count == 0) return;
      // Drop every open bar: vanilla builds them anew from the current templates.
      foreach (DictionaryEntry kv in huds)
        if (GuiOf(kv.Value) is GameObject go && go != null) Object.Destroy(go);
      // Emptying the dictionary lets vanilla build fresh bars from the templates.
      huds.Clear();
    }
    internal static object GuiOf(object hudData)
    {
      // The gui handle is cached from the first hud data's type and shared with GuiOf.
      var fi = _gui ?? (_gui = AccessTools.Field(hudData.GetType(), "m_gui"));
      return fi?.GetValue(hudData);
    }

    internal static IDictionary HudsOf(EnemyHud e) => Huds(e);

    /// <summary>The boss's trophy for the mark, read from the creature's own drops: the first
    /// trophy item it carries.</summary>
    internal static Sprite Trophy(Character c)
    {
      var drop = c != null ? c.GetComponent<CharacterDrop>() : null;
      if (drop == null) return null;
      foreach (var d in drop.m_drops)
      {
        var item = d?.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
        // The first drop whose item is a trophy wins. A creature with no such drop yields null.
        if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
          return item.m_itemData.GetIcon();
      }
      return null;
    }

    private static void Style(GameObject tpl, ThemeData t, bool boss)
    {
      if (tpl == null) return;
      var tr = tpl.transform;

      var n = tr.Find("Name")?.GetComponent<TMP_Text>();
      // The name size scales whatever size the template already has, so the result depends on the
      // size it started with.
      if (n != null) _l.Txt(n, Fonts.Bold, n.fontSize * NameScale.Value, boss ? Theme.C(t.ember) : Color.white, FontStyles.Normal);

      var track = tr.Find("Health");
      if (track != null)
        foreach (var i in track.GetComponentsInChildren<Image>(true))
        {
          // Health itself, and any image whose name contains bkg or background (in any case),
          // counts as the dark back.
          bool back = i.transform == track || i.name.ToLowerInvariant().Contains("bkg")
            || i.name.ToLowerInvariant().Contains("background");
          // Filled images keep their type, because a Sliced image would no longer show its fill
          // amount.
          if (i.type != Image.Type.Filled) _l.Img(i, Kit.Rounded(3), back ? new Color(.03f, .03f, .04f, .75f) : i.color, Image.Type.Sliced);
        }

      foreach (var path in new[] { "Health/HealthText", "Stamina/StaminaText" })
      {
        var x = tr.Find(path)?.GetComponent<TMP_Text>();
        if (x != null) _l.Txt(x, Fonts.Mono, x.fontSize, Color.white, FontStyles.Normal);
      }

      foreach (var path in new[] { "level_2", "level_3" })
      {
        var p = tr.Find(path);
        if (p == null) continue;
        foreach (var img in p.GetComponentsInChildren<Image>(true))
        {
          var c0 = img.color;
          var to = Theme.C(t.stamina);
          // Only the hue follows the theme; each star keeps its own alpha.
          to.a = c0.a;
          _l.Do(() => img.color = to, () => { if (img != null) img.color = c0; });
        }
      }
    }

    internal static void Restore()
    {
      // The hud is captured before _for is cleared so that its open bars can still be rebuilt in
      // the original look.
      var e = _for;
      _l.Undo();
      _for = null;
      if (e != null) Rebuild(e);
    }
  }
}
