using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

// The inventory's hover card, reworked to the chosen style. The first panel gets the rounded
// glass look, other background images are cleared, and the colour sections, Mask plus child
// Image pairs the game hides and shows as a whole, are left alone.
[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
[HarmonyAfter("randyknapp.mods.epicloot")]
internal static class TooltipStyle
{
    /// <summary>
    /// Stays null until a theme is set; until then hovers are left unstyled.
    /// </summary>
    internal static ThemeData T;

    /// <summary>
    /// The game keeps the open tip in a private static field, read here through a cached accessor.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<GameObject> Current
        = HarmonyLib.AccessTools.StaticFieldRefAccess<GameObject>(HarmonyLib.AccessTools.Field(typeof(UITooltip), "m_tooltip"));
    private static readonly HarmonyLib.AccessTools.FieldRef<UITooltip, float> Timer
        = HarmonyLib.AccessTools.FieldRefAccess<UITooltip, float>("m_showTimer");

    // The tip object is shared by every hover, so it is the one thing the rest of the mod keeps a
    // reference to.
    internal static GameObject Tip => Current();

    private static void Postfix(UITooltip __instance)
    {
        // Every hover restarts the private show timer at 0.35 before the tip appears.
        if (__instance != null) Timer(__instance) = 0.35f;
        var tip = Current();
        if (tip == null || T == null) return;
        // The hidden "elrivia" marker child shows that this shared tip was already restyled, so
        // later hovers only refresh the knot.
        if (tip.transform.Find("elrivia") != null) { Divider(tip); return; }
        Kit.Node(tip.transform, "elrivia").gameObject.SetActive(false);

        // In a scrolling card only the content panel wears the colour.
        var scroll = Utils.FindChild(tip.transform, "Scroll View", Utils.IterativeSearchType.DepthFirst) != null
            ? Utils.FindChild(tip.transform, "Content", Utils.IterativeSearchType.DepthFirst)?.GetComponent<Image>() : null;
        var first = true;
        foreach (var img in tip.GetComponentsInChildren<Image>(true))
        {
            // Images with no sprite are skipped too.
            if (img.sprite == null || img.GetComponent<Mask>() != null) continue; // colour sections stay
            if (scroll != null && img != scroll)
            {
                // The scroller's own backdrop is cleared, so the content panel's rim is the edge.
                if (img.transform.parent == tip.transform && img.name == "Bkg") img.color = Color.clear;
                continue;
            }
            // Only the first eligible panel is rounded; with a scroll view that is always the
            // content panel.
            if (first)
            {
                img.sprite = Kit.Rounded(12);
                img.type = Image.Type.Sliced;
                img.color = Theme.C(T.glass);
                first = false;
                var rim = Kit.Img(img.transform, "elrivia-line", Kit.Ring(12), Theme.C(T.glassLine), false);
                rim.type = Image.Type.Sliced;
                rim.raycastTarget = false;
                Kit.Fill(rim.rectTransform, 0f);
                // As the first sibling the rim draws under the panel's other children, and
                // ignoring layout keeps it out of any layout group.
                rim.transform.SetAsFirstSibling();
                rim.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            else if (img.sprite.name.Contains("bkg") || img.sprite.name.Contains("background") || img.sprite.name.Contains("panel"))
                img.color = new Color(1f, 1f, 1f, 0f);
        }
        foreach (var tm in tip.GetComponentsInChildren<TMP_Text>(true))
        {
            var topic = tm.name == "Topic";
            tm.font = topic ? Fonts.Bold : Fonts.Medium;
            tm.fontSize = topic ? 16f : 12.5f;
            tm.enableAutoSizing = false;
            tm.color = topic ? Theme.C(T.text) : Theme.C(T.dim);
        }
        Divider(tip);
    }

    /// <summary>
    /// The knot under the tip's topic, shown only while knots are on and the topic has text. The
    /// knot is created once and kept, since the tip is reused across every item.
    /// </summary>
    private static void Divider(GameObject tip)
    {
        var topic = FindTopic(tip.transform);
        if (topic == null) return;
        var box = topic.transform.parent;
        var knot = box.Find("elrivia-kdiv");
        if (knot == null)
        {
            var k = Knots.Loose(box, 240f, false, Theme.C(T.accent));
            var le = k.gameObject.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = 13f;
            le.preferredWidth = 240f;
            // Placed right after the topic so the layout stacks it under the name.
            k.SetSiblingIndex(topic.transform.GetSiblingIndex() + 1);
            knot = k;
        }
        // Runs on every hover, since the knot setting or topic text can change between items.
        var on = Knots.On && !string.IsNullOrEmpty(topic.text);
        if (knot.gameObject.activeSelf != on) knot.gameObject.SetActive(on);
    }

    private static TMP_Text FindTopic(Transform tip)
    {
        var t = Utils.FindChild(tip, "Topic", Utils.IterativeSearchType.DepthFirst);
        return t != null ? t.GetComponent<TMP_Text>() : null;
    }

    /// <summary>
    /// A tip that is open on unload would keep the restyle of its last hover, so it is closed.
    /// </summary>
    internal static void Unload() => UITooltip.HideTooltip();
}
