/*
 * Shows short-lived notices on the UI canvas. ActionToast is a small pill near the top centre, and
 * CenterPill is a wider band just above the screen centre. Each class keeps one instance in static
 * fields, so Show destroys the current one before building a new one. Tick must be called
 * repeatedly: it sets alpha from the unscaled time since Show and destroys the node once the
 * fade-out ends. The Harmony postfixes on Player call ActionToast.Show after the local player
 * successfully consumes an item or starts the guardian power.
 */
using HarmonyLib;
using PriteVel.Deeds;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>Short confirmations near the top centre of the screen — a small pill for ~2 s.</summary>
internal static class ActionToast
{
    const float Hold = 2.2f, Fade = 0.3f;
    static RectTransform _root;
    static CanvasGroup _cg;
    static float _born;

    internal static void Show(string text, bool ok = true)
    {
        // Without a canvas, or with messages turned off, the call returns and any toast already on
        // screen stays as it is.
        if (Root.Canvas == null || !Cfg.Messages.Value) return;
        Destroy();
        var th = Plugin.Instance.ThemeData;
        _root = Kit.Node(Root.Canvas.transform, "elrivia-toast");
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1f);
        _root.pivot = new Vector2(0.5f, 1f);
        Notices.OnTop(_root);
        _cg = _root.gameObject.AddComponent<CanvasGroup>();
        // The toast starts invisible and lets clicks pass through; Tick fades it in.
        _cg.blocksRaycasts = false; _cg.alpha = 0f;
        var (bg, _) = Kit.Box(_root, "Bg", Theme.C(th.glass), Theme.C(th.glassLine), 10f);
        Kit.Fill(bg.rectTransform);
        var icon = Kit.IconImg(_root, ok ? "check" : "rune", Theme.C(ok ? th.accent : th.ember), 18f);
        Kit.At(icon.rectTransform, 14f, 8f, 18f, 18f);
        var label = Kit.Text(_root, "T", text, Fonts.Medium, 13.5f, Color.white);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        float tw = Kit.W(label);
        Kit.At(label.rectTransform, 42f, 0f, tw + 4f, 34f);
        // The width fits the text: a 42 px icon column, then the text, then 16 px of padding, so a
        // 100 px label gives a 158 px pill.
        _root.sizeDelta = new Vector2(42f + tw + 16f, 34f);
        // Pivot and anchors are top-centre, so this places the toast 86 px below the top edge.
        _root.anchoredPosition = new Vector2(0f, -86f);
        // Unscaled time keeps the fade running even when the game's time scale is slowed or
        // stopped.
        _born = Time.unscaledTime;
    }

    internal static void Tick()
    {
        if (_root == null) return;
        // With Fade 0.3 and Hold 2.2, alpha is 0.5 at 0.15 s and full from 0.3 s to 2.5 s. It
        // falls back to 0.5 at 2.65 s, and the toast is destroyed after 2.8 s.
        float a = Time.unscaledTime - _born;
        // Fade + Hold is the moment the fade-out begins.
        _cg.alpha = a < Fade ? a / Fade : a < Fade + Hold ? 1f : 1f - (a - Fade - Hold) / Fade;
        if (a > Fade + Hold + Fade) Destroy();
    }

    internal static void Destroy()
    {
        if (_root != null) Object.Destroy(_root.gameObject);
        // Clearing the field makes Tick return early until the next Show.
        _root = null;
    }
}

/// <summary>Toasts for the local player's eating/drinking ("Ate X · N left") and for starting
/// the guardian power ("&lt;Power&gt; activated").</summary>
[HarmonyPatch(typeof(Player))]
static class ActionToastPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(Player.ConsumeItem))]
    static void Ate(Player __instance, Inventory inventory, ItemDrop.ItemData item, bool __result)
    {
        // The postfix also runs when consuming fails, so __result filters that case, and only the
        // local player gets a toast.
        if (!__result || __instance != Player.m_localPlayer || item == null) return;
        // The count is taken after the item was consumed, so it shows what remains; with no
        // inventory it shows 0.
        int left = inventory != null ? inventory.CountItems(item.m_shared.m_name) : 0;
        string what = Localization.instance.Localize(item.m_shared.m_name);
        ActionToast.Show(item.m_shared.m_food > 0 ? $"Ate {what} · {left} left" : $"{what} · {left} left");
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Player.StartGuardianPower))]
    static void Power(Player __instance, bool __result)
    {
        if (__result && __instance == Player.m_localPlayer)
            ActionToast.Show($"{SkillUpMessagePatch.PowerName()} activated");
    }
}

/// <summary>A single prominent status pill just above the screen centre, with an optional icon
/// left of the text. A new message replaces the one on screen.</summary>
internal static class CenterPill
{
    /// <summary>
    /// The pill lives 4.05 s in total: 0.25 s fade-in, 3.2 s hold and 0.6 s fade-out.
    /// </summary>
    const float In = 0.25f, Hold = 3.2f, Out = 0.6f;
    const float CentreY = 335f;  // just above the crosshair
    static RectTransform _root;
    static CanvasGroup _cg;
    static float _born;

    internal static void Show(Sprite icon, string text)
    {
        Destroy();
        var th = Plugin.Instance.ThemeData;
        _root = Kit.Node(Root.Canvas.transform, "elrivia-centremsg");
        _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
        _root.anchoredPosition = new Vector2(0, CentreY);
        _root.sizeDelta = new Vector2(820, 56);
        Notices.OnTop(_root);
        _cg = _root.gameObject.AddComponent<CanvasGroup>();
        _cg.blocksRaycasts = false; _cg.alpha = 0;
        var band = Kit.Img(_root, "Band", SkillBanner.Fade(), new Color(0.04f, 0.045f, 0.05f, 0.85f));  // dark backing
        Kit.At(band.rectTransform, 0f, 0f, 820f, 56f);
        // The two lines sit at the band's top and bottom edges, inset 60 px on each side of the
        // 820 px width.
        foreach (var (y, a) in new[] { (0f, 0.7f), (55f, 0.35f) })  // thin lines frame it
        {
            var l = Kit.Img(_root, "Line", SkillBanner.Fade(), new Color(0.13f, 0.84f, 0.49f, a));
            Kit.At(l.rectTransform, 60f, y, 700f, 1f);
        }
        // Use the font's own material so the outline draws on this text alone.
        var label = Kit.Text(_root, "T", text, Fonts.Medium, 18f, Color.white);
        label.richText = true;
        label.alignment = TextAlignmentOptions.Center;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.fontSharedMaterial = label.font.material;
        label.outlineWidth = 0.10f;
        label.outlineColor = new Color32(0, 0, 0, 120);
        // The text width is capped at 640 px; longer text is cut with an ellipsis.
        float tw = Mathf.Min(Kit.W(label), 640f);
        if (icon != null)  // icon and text centred together as one group
        {
            var img = Kit.Img(_root, "I", icon);
            img.preserveAspect = true;
            // The 30 px icon, an 8 px gap and the text are centred as one group: with tw 200 the
            // icon starts at 291 and the text at 329.
            float left = 410f - (tw + 38f) / 2f;
            Kit.At(img.rectTransform, left, 13f, 30f, 30f);
            Kit.At(label.rectTransform, left + 38f, 0f, tw + 4f, 56f);
        }
        else Kit.At(label.rectTransform, 90f, 0f, 640f, 56f);
        _born = Time.unscaledTime;
    }

    internal static void Tick()
    {
        if (_root == null) return;
        float age = Time.unscaledTime - _born;
        _cg.alpha = age < In ? age / In : age < In + Hold ? 1f : 1f - (age - In - Hold) / Out;
        // During the fade-in the pill rises 8 px into place, reaching CentreY at In.
        _root.anchoredPosition = new Vector2(0f, CentreY - (age < In ? (1 - age / In) * 8f : 0f));
        if (age > In + Hold + Out) Destroy();
    }

    internal static void Destroy()
    {
        if (_root != null) Object.Destroy(_root.gameObject);
        _root = null;
    }
}
