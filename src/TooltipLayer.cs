using UnityEngine;

namespace PriteVel;

//  Every part of the item tooltip gets a canvas sorted above the
//  highest canvas it sits under, so it draws on top.
internal static class TooltipLayer
{
    private const int AboveEverythingUnder = 1;  //  Above the highest canvas over it.

    internal static void Tick()
    {
        if (!Extras.TooltipsOnTop.Value) return;

        var tip = TooltipStyle.Tip;
        if (tip == null || !tip.activeInHierarchy) return;

        // Example: a root canvas at 10 and an override canvas at 20 above the tip give its parts
        // 21.
        var sort = HighestAbove(tip.transform) + AboveEverythingUnder;
        foreach (Transform part in tip.transform)
        {
            if (part.name == "elrivia-cover") continue;  //  Elrivia's own layer, lower on purpose.
            var canvas = part.GetComponent<Canvas>();
            if (canvas == null) canvas = part.gameObject.AddComponent<Canvas>();
            // Written only on change, so steady frames leave the canvases alone.
            if (!canvas.overrideSorting || canvas.sortingOrder != sort)
            {
                canvas.overrideSorting = true;
                canvas.sortingOrder = sort;
            }
        }
    }

    //  The highest canvas the tooltip sits under, up its parents.
    private static int HighestAbove(Transform tooltip)
    {
        const int noCanvas = int.MinValue;
        var over = noCanvas;
        for (var at = tooltip; at != null; at = at.parent)
        {
            var canvas = at.GetComponent<Canvas>();
            if (canvas == null) continue;

            // Nested canvases without override take their order from the root, so their own
            // sortingOrder does not count.
            if (canvas.overrideSorting || canvas.isRootCanvas) over = Mathf.Max(over, canvas.sortingOrder);
        }

        // With no canvas above, the parts sort at 1.
        return over == noCanvas ? 0 : over;
    }

}
