using UnityEngine;
using UnityEngine.EventSystems;

namespace PriteVel;

/// <summary>The pin of the row under the cursor.</summary>
internal class RowHover : UnityEngine.MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Shared across all rows; only the row that set it may clear it, so a late exit from one row
    /// cannot wipe a newer enter on another.
    /// </summary>
    internal static Minimap.PinData Over;
    internal Minimap.PinData Pin;

    public void OnPointerEnter(PointerEventData _) => Over = Pin;
    public void OnPointerExit(PointerEventData _) { if (Over == Pin) { Over = null; } }

    /// <summary>A row disabled without a mouse-out lets go of the hover.</summary>
    private void OnDisable()
    {
        if (Over == Pin)
        {
            Over = null;
        }
    }
}

/// <summary>A group row's mouse-over, for the cluster highlight.</summary>
internal class GroupRow : UnityEngine.MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal Minimap.PinData Pin;

    /// <summary>
    /// Cleared on exit only if still this row's pin, the same rule as RowHover.
    /// </summary>
    public void OnPointerEnter(PointerEventData _) => MapClusters.Highlight = Pin;
    public void OnPointerExit(PointerEventData _) { if (MapClusters.Highlight == Pin) { MapClusters.Highlight = null; } }
}
