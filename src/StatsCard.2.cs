/*
 * Builds a stats panel under a given frame: two columns of headline numbers, a resistance line,
 * and a grid of status-effect icons with hover tooltips. Tick runs at most every half second of
 * unscaled time. It refreshes the effect icons first, then rebuilds the three texts only when a
 * joined key of their inputs changes. Height grows with the effect count that Tick records, so the
 * next Place call sizes the panel to fit. Destroy removes the whole node tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

// The numbers behind the grid. A character sheet deserves what it describes, and a bare list of
// powers is not one. Every value below is shipped data, already resolved by the game.
internal sealed class StatsCard
{
    private readonly RectTransform _root;
    private readonly TextMeshProUGUI _left;
    private readonly TextMeshProUGUI _right;
    private readonly TextMeshProUGUI _resist;
    private readonly ThemeData _t;
    /// <summary>
    /// _key holds the last text key that was rendered, and _next holds the unscaled time before
    /// which Tick does nothing.
    /// </summary>
    private string _key;
    private float _next;

    private readonly List<StatusEffect> _effects = new List<StatusEffect>();
    /// <summary>
    /// Height of the fixed part of the panel; the effects label and grid start just below it, at y
    /// 214.
    /// </summary>
    internal const float Needed = 210f;
    private readonly RectTransform _fx;
    private readonly TextMeshProUGUI _fxLabel;
    private int _fxCount;
    /// <summary>
    /// Joined names of the icons currently built, so the grid is rebuilt only when the set or order
    /// of effects changes.
    /// </summary>
    private string _fxKey;

    /// <summary>
    /// With no effects the height is just 210. Otherwise it adds 34 for the label plus 36 per row
    /// of seven, with rows counted by ceiling division: 8 effects give (8+6)/7 = 2 rows, so
    /// 210+34+72 = 316.
    /// </summary>
    internal float Height => Needed + (_fxCount > 0 ? 34f + (_fxCount + 6) / 7 * 36f : 0f);

    internal StatsCard(RectTransform frame, ThemeData t)
    {
        _t = t;
        _root = Kit.Node(frame, "elrivia-stats");
        var label = (TextMeshProUGUI)Kit.Text(_root, "Label", "STATS", Fonts.Mono, 11f, Theme.C(t.mute));
        label.characterSpacing = 8f;
        Kit.At(label.rectTransform, 0f, 15f, 240f, 14f);

        _left = Kit.Text(_root, "Left", "", Fonts.Medium, 12.5f, Theme.C(t.dim));
        _left.richText = true;
        _left.lineSpacing = 18f;
        Kit.At(_left.rectTransform, 0f, 36f, 116f, 90f);
        _right = Kit.Text(_root, "Right", "", Fonts.Medium, 12.5f, Theme.C(t.dim));
        _right.richText = true;
        _right.lineSpacing = 18f;
        Kit.At(_right.rectTransform, 124f, 36f, 116f, 90f);

        var resistLabel = (TextMeshProUGUI)Kit.Text(_root, "ResistLabel", "RESISTANCES", Fonts.Mono, 11f, Theme.C(t.mute));
        resistLabel.characterSpacing = 8f;
        Kit.At(resistLabel.rectTransform, 0f, 120f, 240f, 14f);
        _resist = Kit.Text(_root, "Resist", "", Fonts.Medium, 12.5f, Theme.C(t.dim));
        _resist.richText = true;
        _resist.textWrappingMode = TextWrappingModes.Normal;
        _resist.lineSpacing = 14f;
        Kit.At(_resist.rectTransform, 0f, 140f, 240f, 70f);
        _fxLabel = Kit.Text(_root, "EffectsLabel", "EFFECTS", Fonts.Mono, 11f, Theme.C(t.mute));
        _fxLabel.characterSpacing = 8f;
        Kit.At(_fxLabel.rectTransform, 0f, 214f, 240f, 14f);
        _fx = Kit.At(Kit.Node(_root, "Effects"), 0f, 234f, 240f, 120f);
    }

    internal void Place(bool show, float top)
    {
        // SetActive is called only on a real change, and the panel is resized only while shown,
        // using Height as it stands at this call.
        if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
        if (show) Kit.At(_root, 19f, top, 240f, Height);
    }

    // Status effects below the numbers, debuffs first, each with the game's own tooltip text.
    private void TickEffects(Player p)
    {
        // The list is reused, so it is cleared before the game fills it.
        _effects.Clear();
        p.GetSEMan().GetHUDStatusEffects(_effects);
        var shown = new List<StatusEffect>();
        // Two passes put debuffs before all other effects, and any effect without an icon is
        // skipped in both.
        foreach (var se in _effects) if (se.m_icon != null && HudView.IsDebuff(se)) shown.Add(se);
        foreach (var se in _effects) if (se.m_icon != null && !HudView.IsDebuff(se)) shown.Add(se);

        var key = string.Join(",", shown.Select(se => se.name));
        _fxCount = shown.Count;
        // The count and label visibility are updated before the early return, so Height stays
        // correct even when the icons are kept.
        _fxLabel.gameObject.SetActive(shown.Count > 0);
        if (key == _fxKey) return;
        _fxKey = key;
        // Unity defers Destroy to the end of the frame, so the old icons vanish then while the new
        // ones are built now.
        foreach (Transform c in _fx) UnityEngine.Object.Destroy(c.gameObject);

        // Status effects are not ItemData, so they ride the inventory tooltip's two free text
        // blocks rather than its item sections.
        var tipPrefab = InventoryGui.instance != null
            ? InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab : null;

        for (var i = 0; i < shown.Count; i++)
        {
            var se = shown[i];
            var bad = HudView.IsDebuff(se);
            var box = Kit.Box(_fx, se.name, Theme.C(_t.glass), Theme.C(bad ? _t.health : _t.line2), 7f);
            // Seven icons per row on a 34 by 36 grid: i = 9 gives column 2 at x 68 and row 1 at y
            // 36.
            Kit.At(box.Item1.rectTransform, (i % 7) * 34, (i / 7) * 36, 30f, 30f);
            var icon = Kit.Img(box.Item1.rectTransform, "I", se.m_icon, Color.white, false);
            Kit.At(icon.rectTransform, 3f, 3f, 24f, 24f);
            icon.preserveAspect = true;
            // The box must catch raycasts, or the hover never reaches the tooltip.
            box.Item1.raycastTarget = true;
            // If the inventory's tooltip prefab could not be found, the icons are still built,
            // just without hover text.
            if (tipPrefab != null)
            {
                var tip = box.Item1.gameObject.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = tipPrefab;
                var detail = se.GetTooltipString();
                tip.Set(Localization.instance.Localize(se.m_name),
                        Localization.instance.Localize(string.IsNullOrEmpty(detail) ? "" : detail), null, default);
            }
        }
    }

    private static string Hex(string c)
    {
        var k = Theme.C(c);
        return "#" + ColorUtility.ToHtmlStringRGB(k);
    }

    private string Pair(string label, string value) => label + "  <color=#FFFFFF>" + value + "</color>";

    internal void Tick(Player p, float block)
    {
        // Leaves early if there is no player, if the panel is inactive in the hierarchy, or if it
        // is still inside the half-second wait; unscaled time keeps the wait running while game
        // time is paused.
        if (p == null || !_root.gameObject.activeInHierarchy || Time.unscaledTime < _next) return;
        TickEffects(p);
        _next = Time.unscaledTime + 0.5f;
        var armor = Mathf.RoundToInt(p.GetBodyArmor());
        var load = ((Humanoid)p).GetInventory().GetTotalWeight();
        var cap = p.GetMaxCarryWeight();
        var pct = Mathf.RoundToInt(p.GetEquipmentMovementModifier() * 100f);

        var d = p.GetDamageModifiers(null);
        var res = new List<string>();
        foreach (var (k, m) in new[] {
            ("Blunt", d.m_blunt), ("Slash", d.m_slash), ("Pierce", d.m_pierce),
            ("Fire", d.m_fire), ("Frost", d.m_frost), ("Lightning", d.m_lightning),
            ("Poison", d.m_poison), ("Spirit", d.m_spirit)
        })
        {
            var word = Word(m);
            // Word returns null for any modifier it does not list, such as a normal one, so that
            // damage type is left out.
            if (word == null) continue;
            // Resistant and immune results take the accent colour; weak ones take the ember
            // colour.
            var good = m is HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant
                or HitData.DamageModifier.SlightlyResistant or HitData.DamageModifier.Immune
                or HitData.DamageModifier.Ignore;
            res.Add(k + " <color=" + (good ? Hex(_t.accent) : Hex(_t.ember)) + ">" + word + "</color>");
        }

        // The text is only rebuilt when its inputs change, so an idle sheet does not lay out three
        // text meshes every half second for numbers that cannot have moved.
        var key = $"{armor}|{block}|{load:0}|{cap:0}|{pct}|{p.GetComfortLevel()}"
                + $"|{p.GetMaxHealth():0}|{p.GetMaxStamina():0}|{p.GetMaxEitr():0}|" + string.Join(",", res);
        if (key == _key) return;
        _key = key;
        // For example, pct 10 gives "+10%", pct -5 gives "−5%" with a typographic minus, and 0
        // gives "0%".
        var speed = pct != 0 ? (pct > 0 ? "+" : "−") + Mathf.Abs(pct) + "%" : "0%";
        _left.text = Pair("Armour", armor.ToString()) + "\n" + Pair("Comfort", p.GetComfortLevel().ToString()) + "\n" + Pair("Health", p.GetMaxHealth().ToString("0"));
        _right.text = Pair("Block", Mathf.RoundToInt(block).ToString()) + "\n" + Pair("Speed", speed) + "\n" + Pair("Stamina", p.GetMaxStamina().ToString("0")) + "\n" + Pair("Eitr", p.GetMaxEitr().ToString("0"));
        // With no entries a muted placeholder is shown; otherwise entries are joined by three
        // spaces and wrap inside the 240-wide box.
        _resist.text = res.Count == 0 ? "<color=" + Hex(_t.mute) + ">No resistances</color>" : string.Join("   ", res);
    }

    /// <summary>
    /// Immune and Ignore both read as "immune"; every other value maps to null.
    /// </summary>
    private static string Word(HitData.DamageModifier m) => m switch
    {
        HitData.DamageModifier.Resistant => "resistant",
        HitData.DamageModifier.VeryResistant => "very resistant",
        HitData.DamageModifier.SlightlyResistant => "slightly resistant",
        HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore => "immune",
        HitData.DamageModifier.Weak => "weak",
        HitData.DamageModifier.VeryWeak => "very weak",
        HitData.DamageModifier.SlightlyWeak => "slightly weak",
        _ => null,
    };

    internal void Destroy()
    {
        // Destroying the root also removes every child, including the effect icons.
        if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
    }
}
