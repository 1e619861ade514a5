/*
 * Shows, under the crosshair, the health of whatever the camera is aimed at, if the config toggle
 * is on. Tick builds the label lazily and refreshes it ten times a second. Read raycasts from the
 * camera, keeps only hits near the player, and looks up the parent Destructible, TreeBase or
 * TreeLog in that order. Hp formats the health stored on its networked object against a maximum
 * scaled by world level.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PriteVel;

// The health of whatever you aim at - tree, log or rock - under the crosshair.
// Off by default: the game shows you nothing until the hit lands, which is the
// challenge, and a health bar changes it.
internal static class TargetHealth
{
    /// <summary>
    /// Harmony field refs reach the private network views, since current health lives in their ZDO.
    /// </summary>
    private static readonly AccessTools.FieldRef<Destructible, ZNetView> DView = AccessTools.FieldRefAccess<Destructible, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<TreeBase, ZNetView> TView = AccessTools.FieldRefAccess<TreeBase, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<TreeLog, ZNetView> LView = AccessTools.FieldRefAccess<TreeLog, ZNetView>("m_nview");
    internal static ConfigEntry<bool> On;
    private static TextMeshProUGUI _text;
    private static float _next;

    internal static void Bind(ConfigFile c)
        => On = c.Bind("HUD", "TargetHealth", false,
            "The health of the tree, log or rock you aim at, under the crosshair.");

    internal static void Tick()
    {
        if (!On.Value || Root.Canvas == null || Player.m_localPlayer == null)
        {
            // When off, the label is blanked rather than destroyed.
            if (_text != null) _text.text = "";
            return;
        }
        // Throttled to one refresh per 0.1 s of game time.
        if (Time.time < _next) return;
        _next = Time.time + .1f;
        if (_text == null)
        {
            _text = Kit.Text(Root.Canvas.transform, "elrivia-targethp", "", Fonts.Mono, 12f, Color.white);
            _text.alignment = TextAlignmentOptions.Center;
            var r = _text.rectTransform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(0f, -34f);
            r.sizeDelta = new Vector2(200f, 18f);
        }
        _text.text = InventoryGui.IsVisible() || Menu.IsVisible() ? "" : Read();
    }

    private static string Read()
    {
        var cam = GameCamera.instance;
        var p = Player.m_localPlayer;
        if (cam == null) return "";
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        // The ray reaches 50 m, but the hit must also be within 8 m of the player; the check
        // compares squared distances.
        if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 50f, mask)
            || (hit.point - p.transform.position).sqrMagnitude > 8f * 8f)
            return "";
        // what each one will take to fell or mine scales with the world level
        var wlm = 1f + Game.m_worldLevel * Game.instance.m_worldLevelMineHPMultiplier;
        var d = hit.collider.GetComponentInParent<Destructible>();
        if (d != null) return Hp(DView(d), d.m_health * wlm);
        var tree = hit.collider.GetComponentInParent<TreeBase>();
        if (tree != null) return Hp(TView(tree), tree.m_health * wlm);
        var log = hit.collider.GetComponentInParent<TreeLog>();
        if (log != null) return Hp(LView(log), log.m_health * wlm);
        return "";
    }

    private static string Hp(ZNetView nv, float max)
    {
        if (nv == null || !nv.IsValid() || max <= 0f) return "";
        // A ZDO with no stored health counts as full.
        var hp = nv.GetZDO().GetFloat(ZDOVars.s_health, max);
        if (hp < 0f) hp = max; // fresh until something decided otherwise
        return $"{Mathf.CeilToInt(hp)} / {Mathf.CeilToInt(max)}";
    }

    internal static void Destroy()
    {
        // The next Tick with the toggle on rebuilds the label.
        if (_text != null) UnityEngine.Object.Destroy(_text.gameObject);
        _text = null;
    }
}
