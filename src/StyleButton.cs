using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

//  The item style button, moved right under the shown card's
//  Favorite button, with room made for it on the card.
internal static class StyleButton
{
    private const string FavoriteName = "Fav";
    private const float Width = 64f;
    private const float GapBelowFavorite = 6f;
    private const float GapBelowStyle = 6f;
    private const float SmallestShift = 0.5f;
    private const int BottomRightCorner = 3;
    private const int CornerCount = 4;
    private const float Middle = 0.5f;
    private const float Full = 1f;
    private const int AboveElriviaButtons = 2;
    private static readonly Vector3[] corners = new Vector3[CornerCount];
    private static RectTransform spacedCard;  //  The card already given room.

    /// <summary>
    /// A rebuilt card holds contents that have not been shifted yet.
    /// </summary>
    internal static void CardRebuilt() => spacedCard = null;  //  Room to make again.

    //  Right under Favorite, right edges lined up, as tall as
    //  Favorite. Always on top. Only while the style knob says so.
    internal static void Place(InventoryGui gui)
    {
        if (!Extras.StyleUnderFavorite.Value) return;
        var button = gui.m_variantButton;
        if (button == null || !button.gameObject.activeInHierarchy) return;
        var card = CraftingText.ShownCard;
        var favorite = card != null ? card.Find(FavoriteName) as RectTransform : null;
        if (favorite == null || !favorite.gameObject.activeInHierarchy) return;

        if (spacedCard != card)
        {
            //  Once per card, or every call would push the card's
            //  contents further down.
            MakeRoom(card, favorite);
            spacedCard = card;
        }

        var rect = (RectTransform)button.transform;
        // Sizes are set in the button's own units, so the ratio of world scales makes them match
        // Favorite's. Example: Favorite at world scale 2 and the button at 1 gives a width of 128
        // local units, which shows as 64 of Favorite's.
        var scaleFix = favorite.lossyScale.x / rect.lossyScale.x;
        var heightFix = favorite.lossyScale.y / rect.lossyScale.y;
        favorite.GetWorldCorners(corners);
        // With the pivot at the top right, the position set below puts the button's top-right
        // corner just under Favorite's bottom-right, so the right edges line up.
        rect.anchorMin = rect.anchorMax = new Vector2(Middle, Middle);
        rect.pivot = new Vector2(Full, Full);
        rect.sizeDelta = new Vector2(Width * scaleFix, favorite.rect.height * heightFix);
        // The gap is in Favorite's units, so it is turned into world units by Favorite's scale.
        rect.position = corners[BottomRightCorner] + Vector3.down * GapBelowFavorite * favorite.lossyScale.y;
        rect.SetAsLastSibling();  //  Always on top.
    }

    //  Push everything lower on the card down far enough that the
    //  button fits under Favorite without landing on any of it.
    private static void MakeRoom(RectTransform card, RectTransform favorite)
    {
        // The gap must hold a gap, a button as tall as Favorite, and another gap. Example:
        // Favorite at y -10 and 30 tall gives gapTop -40 and gapBottom -40-6-30-6 = -82.
        var gapTop = favorite.anchoredPosition.y - favorite.rect.height;
        var gapBottom = gapTop - GapBelowStyle - favorite.rect.height - GapBelowStyle;
        // Tracks the highest active child that starts below the gap's top, which is the first one
        // the button could overlap.
        var highest = float.NegativeInfinity;
        foreach (Transform child in card)
        {
            if (child == favorite) continue;

            if (child is RectTransform other && other.gameObject.activeSelf && other.anchoredPosition.y < gapTop)
                highest = Mathf.Max(highest, other.anchoredPosition.y);
        }

        // How far that child reaches into the gap. Example: a child at -50 with gapBottom -82
        // shifts everything down by 32.
        var by = highest - gapBottom;
        // With no child below, or less than half a unit of overlap, nothing moves.
        if (float.IsNegativeInfinity(highest) || by < SmallestShift) return;  //  Already room.

        foreach (Transform child in card)
        {
            if (child == favorite) continue;

            // Inactive children move too, so they keep their place relative to the rest when shown
            // later.
            if (child is RectTransform other && other.anchoredPosition.y < gapTop)
                other.anchoredPosition -= new Vector2(0f, by);
        }

        //  The card grows by the same amount.
        card.sizeDelta += new Vector2(0f, by);
    }

    //  The popup the button opens gets its own canvas, sorted above
    //  the canvas it sits in, so nothing covers it.
    [HarmonyPatch(typeof(InventoryGui), "OnShowVariantSelection")]
    private static class RaiseDialog
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (!Extras.StyleUnderFavorite.Value || __instance.m_variantDialog == null) return;

            var dialog = __instance.m_variantDialog.gameObject;
            var parent = dialog.transform.parent;
            var above = parent != null ? parent.GetComponentInParent<Canvas>() : null;
            if (above == null) return;  //  Not in any canvas.

            var sort = dialog.GetComponent<Canvas>();
            if (sort == null) sort = dialog.AddComponent<Canvas>();
            if (dialog.GetComponent<GraphicRaycaster>() == null)
                dialog.AddComponent<GraphicRaycaster>();  //  It had none to click with.
            sort.overrideSorting = true;
            // The popup sorts by the root canvas's order, not the inner canvas's, so it stays
            // above anything sorted within that root.
            sort.sortingOrder = above.rootCanvas.sortingOrder + AboveElriviaButtons;
        }
    }
}
