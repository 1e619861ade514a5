using System;
using System.Runtime.CompilerServices;
using Jewelcrafting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel.Jewel;

/// <summary>
/// A button in the inventory header that shows Jewelcrafting's synergy count and opens and closes its synergy circle. The native synergy display is
/// kept disabled and invisible while the button stands in for it, and is put back when the button goes away.
/// </summary>
internal static class SynergyIcon
{
    private const string ButtonName = "JJP_Synergies";
    private const float Gap = 6f;
    private const float LabelPadding = 14f;
    private const float IconSpace = 21f;

    private const float ButtonHeight = 30f;

    // The width the button is made at, before the count is known and it is resized to fit its label.
    private const float StartWidth = 110f;

    // Where the button goes when no other action button stands before it in the header.
    private const float FirstButtonX = 105f;

    private const float IconLeft = 8f;
    private const float IconSize = 16f;
    private const float TextLeft = 28f;

    private static RectTransform button;
    private static UnityEngine.UI.Image line;
    private static TMPro.TMP_Text label;

    // The native synergy display and its canvas group, disabled and made invisible while the button stands in for it.
    private static Behaviour hover;
    private static CanvasGroup hiddenGroup;
    private static string shown;
    private static bool failed;

    /// <summary>
    /// Runs its body once. Later failures are ignored, and an error inside Release is swallowed so
    /// that handling one failure cannot throw another.
    /// </summary>
    internal static void Fail(Exception e)
    {
        if (failed)
        {
            return;
        }

        failed = true;
        Log.Warn("The synergies button in the inventory failed and is turned off: " + e);
        try
        {
            Release();
        }
        catch (Exception)
        {
        }
    }

    internal static void Tick()
    {
        if (failed)
        {
            return;
        }

        var gui = InventoryGui.instance;
        if (gui == null || gui.m_player == null)
        {
            return;
        }

        // The header is looked up only while the option is on. With it off, or with no header or
        // synergy display, the button is removed and the native display is put back.
        var bar = Extras.JewelSynergies.Value ? gui.m_player.Find("elrivia-frame/elrivia-header") as RectTransform : null;
        var display = Display();
        if (bar == null || display == null)
        {
            if (button != null || hover != null)
            {
                Release();
            }

            return;
        }

        // Taken down every frame.
        Hide(display);
        // A header that has been replaced leaves the button under the old parent, so a new button
        // is built under the current one.
        if (button == null || button.parent != bar)
        {
            Build(bar, display);
        }

        // Build leaves the button null when the box cannot be made; nothing more is done this
        // frame.
        if (button == null)
        {
            return;
        }

        var count = Count(display);
        // After a build, shown is null, so the label is always set on the first frame.
        if (count != shown)
        {
            shown = count;
            label.text = "Synergies " + count;

            // Resized to the label, so the count is not truncated.
            var wanted = label.GetPreferredValues(label.text).x + LabelPadding + IconSpace;
            button.sizeDelta = new Vector2(wanted, ButtonHeight);
        }

        // Placed every frame, because the buttons before it can appear, hide or change width.
        button.anchoredPosition = new Vector2(AfterSort(bar), 0f);

        var circle = View(display);
        var open = circle != null && circle.activeSelf;
        if (open && !InventoryGui.IsVisible())
        {
            // The inventory is closed while the circle is still up: close the circle with it.
            circle.SetActive(false);
            open = false;
        }

        line.color = open ? Theme.C(JewelSupport.Colours.accent) : Theme.C(JewelSupport.Colours.glassLine);
        label.color = open ? Theme.C(JewelSupport.Colours.text) : Theme.C(JewelSupport.Colours.dim);
    }

    // Taken every frame: buttons can be hidden.
    private static float AfterSort(RectTransform header)
    {
        // For one visible action button at x 105 and 90 wide: max(105, 105 + 90 + 6) = 201. AzuEPI's
        // icons and the other mods' buttons ("elrivia-azu-*", "elrivia-mod-*") count too. The
        // button skips itself so it cannot push itself along.
        var x = FirstButtonX;
        foreach (Transform c in header)
        {
            if (c == button || !c.name.StartsWith("elrivia-"))
            {
                continue;
            }

            // Children without a RectTransform, and inactive ones, take up no room.
            if (!(c is RectTransform r) || !c.gameObject.activeSelf)
            {
                continue;
            }

            x = Mathf.Max(x, r.anchoredPosition.x + r.sizeDelta.x + Gap);
        }

        return x;
    }

    /// <summary>
    /// Any earlier button is destroyed first, so there is never more than one. Clearing shown makes
    /// the next Tick write the label and width.
    /// </summary>
    private static void Build(RectTransform header, MonoBehaviour display)
    {
        if (button != null)
        {
            UnityEngine.Object.Destroy(button.gameObject);
        }

        shown = null;

        line = JewelSupport.Box(
            header, ButtonName, Theme.C(JewelSupport.Colours.raised), Theme.C(JewelSupport.Colours.glassLine), 8f, out var hit);
        if (line == null)
        {
            return;
        }

        button = line.rectTransform;

        // Anchored by its left edge, in the middle of the header.
        button.anchorMin = UiLayout.MiddleLeft;
        button.anchorMax = UiLayout.MiddleLeft;
        button.pivot = UiLayout.MiddleLeft;
        button.sizeDelta = new Vector2(StartWidth, ButtonHeight);
        // The box must take raycasts, or the Button never gets a click.
        line.raycastTarget = true;

        // The icon is borrowed from the native display. Without it no icon is made, but the text
        // still starts at TextLeft.
        var icon = display.transform.Find("armor_icon")?.GetComponent<UnityEngine.UI.Image>();
        if (icon != null && icon.sprite != null)
        {
            var image = new GameObject("I", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            image.transform.SetParent(button, false);

            var rect = (RectTransform) image.transform;
            rect.anchorMin = UiLayout.MiddleLeft;
            rect.anchorMax = UiLayout.MiddleLeft;
            rect.pivot = UiLayout.MiddleLeft;
            rect.anchoredPosition = new Vector2(IconLeft, 0f);
            rect.sizeDelta = new Vector2(IconSize, IconSize);

            var graphic = image.GetComponent<UnityEngine.UI.Image>();
            graphic.sprite = icon.sprite;

            graphic.preserveAspect = true;
            graphic.raycastTarget = false;
        }

        label = Kit.Text(button, "T", "Synergies", Fonts.Medium, 12.5f, Theme.C(JewelSupport.Colours.dim));
        label.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
        label.raycastTarget = false;
        var textRect = label.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.pivot = UiLayout.Centre;
        // TextLeft 28 leaves room for the icon: 8 + 16 = 24, plus 4 of space.
        textRect.offsetMin = new Vector2(TextLeft, 0f);
        textRect.offsetMax = Vector2.zero;

        var press = button.gameObject.AddComponent<Button>();
        press.targetGraphic = hit;
        var colours = press.colors;
        colours.highlightedColor = Palette.HoverBoost;
        press.colors = colours;
        press.onClick.AddListener(Toggle);
    }

    /// <summary>
    /// Runs from a UI click, outside Tick. Any exception turns the whole button off through Fail.
    /// </summary>
    private static void Toggle()
    {
        try
        {
            var display = Display();
            var view = View(display);
            if (view == null)
            {
                return;
            }

            if (view.activeSelf)
            {
                view.SetActive(false);
                return;
            }

            // The circle is redrawn before it opens.
            Redraw(display);
            view.SetActive(true);

            // Unity UI draws later siblings on top, so the circle is drawn above the rest of its
            // parent.
            view.transform.SetAsLastSibling();
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    /// <summary>
    /// When the display instance changes, the previous one is restored before the new one is taken
    /// over. A CanvasGroup is added when the display has none.
    /// </summary>
    private static void Hide(MonoBehaviour display)
    {
        if (hover != display)
        {
            Show();
            hover = display;
            hiddenGroup = display.GetComponent<CanvasGroup>();
            if (hiddenGroup == null)
            {
                hiddenGroup = display.gameObject.AddComponent<CanvasGroup>();
            }
        }

        if (hover.enabled)
        {
            hover.enabled = false;
        }

        // The display stays active. Only its look and its input are turned off.
        hiddenGroup.alpha = 0f;
        hiddenGroup.blocksRaycasts = false;
        hiddenGroup.interactable = false;
    }

    /// <summary>
    /// A CanvasGroup added by Hide stays on the object, set back to fully visible and interactive.
    /// </summary>
    private static void Show()
    {
        if (hover != null)
        {
            hover.enabled = true;
        }

        if (hiddenGroup != null)
        {
            hiddenGroup.alpha = 1f;
            hiddenGroup.blocksRaycasts = true;
            hiddenGroup.interactable = true;
        }

        hover = null;
        hiddenGroup = null;
    }

    /// <summary>
    /// Puts the native synergy display back and removes the button's own widgets.
    /// </summary>
    internal static void Release()
    {
        // The native display is restored before the button is destroyed.
        Show();

        if (button != null)
        {
            UnityEngine.Object.Destroy(button.gameObject);
        }

        // Cleared so the next Tick builds afresh.
        button = null;
        line = null;
        label = null;
        shown = null;
    }

    /// <summary>
    /// Kept out of line, so the references to Jewelcrafting's types are resolved when this small
    /// method is compiled, not its caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static MonoBehaviour Display() => Synergy.activeSynergyDisplay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static GameObject View(MonoBehaviour display) =>
        display is Synergy.DisplaySynergyView view ? view.synergyView : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Count(MonoBehaviour display)
    {
        var text = display is Synergy.DisplaySynergyView view && view.text != null ? view.text.text : null;
        // A null or empty count reads as "0". Trimming makes " 3" and "3" compare equal, so the
        // button is not resized for nothing.
        return string.IsNullOrEmpty(text) ? "0" : text.Trim();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Redraw(MonoBehaviour display)
    {
        if (display is Synergy.DisplaySynergyView view)
        {
            view.RedrawSynergyCircle();
        }
    }
}
