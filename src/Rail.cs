using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// The skinned vertical scrollbar of a scroll panel: wider in the wood look, slim in the glass look.
/// </summary>
internal static class Rail
{
    private const float WoodWidth = 8f;        // the rail's width in the wood look
    private const float GlassWidth = 4f;       // the slim track in the glass look
    private const int GlassRadius = 2;

    private const string SlideName = "Slide";
    private const string HandleName = "Handle";
    private const string BesideName = "elrivia-rail";

    internal const float Gap = 2f;

    internal static float Width => Art.Wood ? WoodWidth : GlassWidth;

    /// <summary>
    /// Places a vertical scrollbar just right of (x, y, w, h) and dresses it for <paramref name="scroll"/>.
    /// </summary>
    internal static RectTransform Beside(Transform parent, ScrollRect scroll, float x, float y, float w, float h)
    {
        // The bar starts Gap to the right of the rect: x 10 and w 200 give x 212, with Width 8 or
        // 4.
        RectTransform bar = Kit.At(Kit.Node(parent, BesideName), x + w + Gap, y, Width, h);
        Dress(bar, scroll);
        return bar;
    }

    /// <summary>
    /// Turns a track into a skinned slim scrollbar with a handle, and hooks it up to
    /// <paramref name="scroll"/> when one is given.
    /// </summary>
    internal static Scrollbar Dress(RectTransform bar, ScrollRect scroll)
    {
        ThemeData theme = Plugin.Instance.ThemeData;
        var groove = bar.GetComponent<Image>();
        if (groove == null)
        {
            groove = bar.gameObject.AddComponent<Image>(); // `Scrollbar` wants a graphic of its own
        }
        // Invisible yet still a raycast target, so clicks on the track reach the Scrollbar.
        groove.color = Color.clear;
        groove.raycastTarget = true;

        RectTransform slide = Kit.Fill(Kit.Node(bar, SlideName), 0f);
        Image handle = Kit.Panel(slide, HandleName, Theme.C(theme.line2), GlassRadius);
        Kit.Fill(handle.rectTransform, 0f);
        handle.raycastTarget = true;
        // Art.Rail gives the top and bottom inset of the slide and, through least, the smallest
        // handle height that RailKeeper keeps.
        float inset = Art.Rail(groove, handle, Width, out float least);
        slide.offsetMin = new Vector2(0f, inset);
        slide.offsetMax = new Vector2(0f, -inset);

        var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        // Bottom to top matches ScrollRect, where a vertical position of 1 is the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handle.rectTransform;
        scrollbar.targetGraphic = handle;

        if (scroll != null)
        {
            scroll.verticalScrollbar = scrollbar;
            // With AutoHide the scroll panel itself hides the bar when the content fits.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            var keeper = scroll.gameObject.AddComponent<RailKeeper>();
            keeper.Scroll = scroll;
            keeper.Bar = scrollbar;
            keeper.Slide = slide;
            keeper.Least = least;
        }
        return scrollbar;
    }
}

/// <summary>
/// Hides the scrollbar while the scroll content is inactive, and keeps the handle at least at its
/// smallest size. Runs after the scroll panel has updated its bar.
/// </summary>
[DefaultExecutionOrder(RunAfterScroll)]
internal sealed class RailKeeper : MonoBehaviour
{
    /// <summary>
    /// Above the default order of 0, so this LateUpdate runs after ScrollRect has set the bar's
    /// size, and its size wins.
    /// </summary>
    private const int RunAfterScroll = 1000;

    internal ScrollRect Scroll;
    internal Scrollbar Bar;
    internal RectTransform Slide;
    internal float Least;

    private void LateUpdate()
    {
        if (Bar == null || Scroll == null)
        {
            return;
        }

        RectTransform content = Scroll.content;
        // This never shows the bar again; showing it is left to the scroll panel. Null content
        // falls through to the size check.
        if (content != null && !content.gameObject.activeInHierarchy)
        {
            // Inactive content: the bar is hidden too.
            if (Bar.gameObject.activeSelf)
            {
                Bar.gameObject.SetActive(false);
            }
            return;
        }

        // Keep the handle at least at its smallest size.
        if (Least <= 0f || Slide == null || !Bar.gameObject.activeInHierarchy)
        {
            return;
        }
        float pool = Slide.rect.height;
        if (pool <= 0f)
        {
            return;
        }
        // Least 12 over a 200 high slide gives 0.06; a slide 8 high gives 1, a full-length handle.
        float wanted = Mathf.Min(1f, Least / pool);
        // The handle is only ever enlarged, never shrunk.
        if (Bar.size < wanted)
        {
            Bar.size = wanted;
        }
    }
}
