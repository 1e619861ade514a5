using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

//  Hovering and pressing the pin key copies the item tooltip to
//  the left of the real one, so two can be compared at once.
internal static class TooltipPin
{
    internal const string CompareLabel = "Compare";
    private const string PinnedName = "Elrivia_PinnedTip";  //  The pinned copy.
    private const string UseButton = "Use";
    private const string JoyUseButton = "JoyUse";
    /// <summary>
    /// Unity reports world corners as bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    private const int BottomLeft = 0, TopLeft = 1, TopRight = 2;  //  Unity corner order.
    private const float SmallestMoveSquared = 0.0001f;
    private static readonly Vector3[] live = new Vector3[4], mine = new Vector3[4], screen = new Vector3[4];
    private static GameObject pinned;
    private static RectTransform pinnedCard;  //  The copy's own card inside it.
    private static ItemDrop.ItemData pinnedItem;
    private static bool blockUse;

    //  The compare hint shows only while pinning is on and the
    //  inventory is open.
    internal static bool ShowsCompareHint => Extras.PinTooltips.Value && InventoryGui.IsVisible();

    //  The pin combination as its separate keys, for the hint:
    //  modifiers first, then the main key, each by a short name.
    internal static string[] CompareKeys()
    {
        KeyboardShortcut pin = Extras.PinKey.Value;
        return pin.Modifiers.Append(pin.MainKey).Select(KeyName).ToArray();
    }

    /// <summary>
    /// Example: Alpha3 shows as "3" instead of the enum name.
    /// </summary>
    private static string KeyName(KeyCode key) => key switch
    {
        KeyCode.LeftShift or KeyCode.RightShift => "Shift",
        KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
        KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
        KeyCode.Mouse0 => "LMB",
        KeyCode.Mouse1 => "RMB",
        KeyCode.Mouse2 => "MMB",
        >= KeyCode.Alpha0 and <= KeyCode.Alpha9 => ((int)key - (int)KeyCode.Alpha0).ToString(),
        _ => key.ToString(),
    };

    //  Mouse over a slot whose tooltip is showing right now.
    private static bool Hovering() =>
        ItemTip.LiveRoot != null && ItemTip.LiveRoot.gameObject.activeInHierarchy && ItemTip.HoveredItem != null;

    //  The pin key pins the hovered tooltip, and unpins when pressed
    //  off a tooltip or on the pinned item. Closing the inventory
    //  or turning pinning off unpins too.
    internal static void Tick()
    {
        if (!InventoryGui.IsVisible() || !Extras.PinTooltips.Value)
        {
            Unpin();
            return;
        }

        if (!Extras.PinKey.Value.IsDown()) return;

        var item = ItemTip.HoveredItem;
        // The item is compared by reference, so a different stack of the same kind pins afresh.
        if (!Hovering() || (pinned != null && item == pinnedItem))
        {
            Unpin();  //  Off a tooltip, or pressed on the pinned one.
            return;
        }

        Pin(ItemTip.LiveRoot, item);
    }

    //  A copy of the live tooltip beside it, fully shown and taking
    //  no clicks.
    private static void Pin(RectTransform root, ItemDrop.ItemData item)
    {
        // Only one pin exists at a time.
        Unpin();
        // Same parent as the live tooltip, so same canvas and scale.
        pinned = Object.Instantiate(root.gameObject, root.parent);
        pinned.name = PinnedName;  //  Not the tip's own, kept out of tip finds.
        pinned.SetActive(true);
        var fade = pinned.GetComponent<CanvasGroup>() ?? pinned.AddComponent<CanvasGroup>();
        fade.alpha = 1f;  //  Not the copy of the tooltip's own delay fade.
        fade.blocksRaycasts = false;
        fade.interactable = false;
        foreach (var group in pinned.GetComponentsInChildren<CanvasGroup>(true))
        {
            group.blocksRaycasts = false;
            // Only active parts are raised to full. Inactive ones keep their alpha for when they
            // show.
            if (group != fade
                && group.alpha < 1f && group.gameObject.activeSelf) group.alpha = 1f;
        }

        // Taking the live tip's index puts the copy just before it, so the live tooltip draws over
        // the copy.
        pinned.transform.SetSiblingIndex(root.GetSiblingIndex());
        // If the card's place cannot be found in the copy, the copy's root stands in for the card.
        pinnedCard = FindCopy(root, ItemTip.LiveCard, pinned.transform) ?? pinned.transform as RectTransform;
        pinnedItem = item;
    }

    //  Up the source's parents recording each sibling position,
    //  then following the same positions down the copy. Cheaper
    //  than searching two trees for the matching name, and always
    //  the same part of the clone when a tooltip holds same-named
    //  parts twice.
    private static RectTransform FindCopy(Transform root, RectTransform original, Transform copy)
    {
        if (original == null) return null;

        var route = new List<int>();
        // The route is built from the root down. Example: [2, 0] means child 2, then its child 0.
        for (Transform at = original; at != null && at != root; at = at.parent)
            route.Insert(0, at.GetSiblingIndex());

        var at2 = copy;
        foreach (var step in route)
        {
            if (step >= at2.childCount) return null;  //  The copy is not quite the source's shape.
            at2 = at2.GetChild(step);
        }

        return at2 as RectTransform;
    }

    private static void Unpin()
    {
        // Destroy takes effect at the frame's end. Clearing the fields now stops FollowLive using
        // the copy in the meantime.
        if (pinned != null) Object.Destroy(pinned);
        pinned = null;
        pinnedCard = null;
        pinnedItem = null;
    }

    //  Sits just to the left of the real tooltip, tops level.
    //  Swung to the right instead when the left has no room.
    internal static void FollowLive()
    {
        if (pinned == null || pinnedCard == null) return;

        var tip = ItemTip.LiveRoot;
        var card = ItemTip.LiveCard;
        if (tip == null || card == null || !tip.gameObject.activeInHierarchy) return;

        card.GetWorldCorners(live);
        pinnedCard.GetWorldCorners(mine);  //  Same corner order as the card.
        // The gap setting is in the parent's units, turned into a world-space width.
        var gapStep = tip.parent != null ? tip.parent.TransformVector(new Vector3(Extras.PinGap.Value, 0f, 0f)).x : Extras.PinGap.Value;
        var width = mine[TopRight].x - mine[BottomLeft].x;
        // Example: live left edge 500, gap 10, copy width 200 puts the copy's left at 290.
        var left = live[BottomLeft].x - gapStep - width;

        //  Checked against the game's own root canvas: no room on
        //  its left, the copy goes to the right instead.
        var game = tip.GetComponentInParent<Canvas>();
        var area = game != null ? game.rootCanvas.transform as RectTransform : null;
        if (area != null)
        {
            area.GetWorldCorners(screen);
            // screen[0] is the root canvas's bottom-left corner.
            if (left < screen[BottomLeft].x) left = live[TopRight].x + gapStep;  //  No room left, to the right.
        }

        // Moves by the difference in left edge and in top, so the tops stay level.
        var delta = new Vector3(left - mine[BottomLeft].x, live[TopLeft].y - mine[TopLeft].y, 0f);
        // Shifts under 0.01 units are skipped, so still frames do not move it.
        if (delta.sqrMagnitude > SmallestMoveSquared) pinned.transform.position += delta;
    }

    //  While the pin key is down over a tooltip or a pin, the
    //  inventory's Use presses are swallowed, so pinning does not
    //  also use the item.
    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class BlockUseWhilePinning
    {
        private static void Prefix()
        {
            // Set before the inventory's Update reads input that frame.
            blockUse = Extras.PinTooltips.Value && Extras.PinKey.Value.IsDown() && (TooltipPin.Hovering() || pinned != null);
        }

        /// <summary>
        /// Runs after every Update, not only on error, so swallowing is limited to the inventory's
        /// own Update.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            blockUse = false;  //  An error mid-way would leave it swallowing use for good.
            return __exception;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), typeof(string))]
    private static class SwallowUse
    {
        private static void Postfix(string name, ref bool __result)
        {
            // Covers both the keyboard and the gamepad Use button.
            if (blockUse && __result && (name == UseButton || name == JoyUseButton)) __result = false;
        }
    }
}
