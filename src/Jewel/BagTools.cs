/*
 * Places a strip of two buttons at the top right of a bag frame. One button moves every stack from
 * the bag into the local player's inventory. The other only adds to stacks the player already
 * holds that are not full. Place is called with the frame and a position each time the window is
 * measured. It builds the strip when there is none or when the strip sits under another frame,
 * aligns the strip's right edge to the given point, and keeps it last among the frame's children.
 * The one static RectTransform is shared by every method here. Each click runs Take and shows its
 * summary through Say.
 */
using System;
using System.Collections.Generic;
using PriteVel;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel.Jewel
{
    /// <summary>
    ///     Two buttons beside a bag's title: take everything out, or only top up
    ///     what you already carry. Made once and placed every time the bag window
    ///     is measured — a frame can be reused for a bag of a different size, and
    ///     without that the buttons stayed wherever they were made.
    /// </summary>
    internal static class BagTools
    {
        /// <summary>
        /// Name given to the host GameObject that holds both buttons.
        /// </summary>
        private const string Name = "JJP_BagTools";
        private const float Size = 32f;
        private const float Spacing = 4f;
        private const float ButtonRadius = 8f;
        private const float IconSize = 17f;
        /// <summary>
        /// Centres the icon in the button: (32 - 17) / 2 = 7.5 on each side.
        /// </summary>
        private const float IconInset = (Size - IconSize) / 2f;

        /// <summary>
        /// The live strip, or null when none exists. Build replaces it, and Remove clears it.
        /// </summary>
        private static RectTransform tools;

        /// <summary>
        /// Destroys the current strip, if any, and always clears the field so the next Place builds
        /// a new one.
        /// </summary>
        internal static void Remove()
        {
            if (tools != null)
            {
                UnityEngine.Object.Destroy(tools.gameObject);
            }

            tools = null;
        }

        /// <summary>
        /// The right argument is the strip's right edge in the frame's coordinates. A false show
        /// removes the strip instead of hiding it.
        /// </summary>
        internal static void Place(RectTransform frame, bool show, float right, float y)
        {
            if (!show)
            {
                Remove();
                return;
            }

            // Unity's null check is also true for a destroyed object. A strip left under a
            // previous frame is rebuilt under this one.
            if (tools == null || tools.parent != frame)
            {
                Build(frame);
            }

            if (tools == null)
            {
                return;
            }

            // 32 + 4 + 32 = 68, so with right at 300 the strip's left edge lands at 232.
            var width = Size + Spacing + Size;

            Kit.At(tools, right - width, y, width, Size);

            // Kept above the rest of the frame.
            if (tools.GetSiblingIndex() != frame.childCount - 1)
            {
                tools.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Calls Remove first so that at most one strip exists. SetParent with false keeps the new
        /// host's local layout instead of its world position.
        /// </summary>
        private static void Build(RectTransform frame)
        {
            Remove();

            var host = new GameObject(Name, typeof(RectTransform));
            host.transform.SetParent(frame, false);
            tools = (RectTransform)host.transform;

            // The buttons sit at x = 0 and x = 36 (Size + Spacing) inside the strip. Both pass
            // their result message to Say.
            Button("take-all", "Take all", "Takes everything out of the bag into your inventory.", 0f,
                () => Say(Take(false)));
            Button("from-chest", "Top up", "Fills up the stacks you already carry from this bag.",
                Size + Spacing, () => Say(Take(true)));
        }

        /// <summary>
        /// The x argument is the button's left offset inside the strip. If Box returns no image,
        /// nothing is added for this button.
        /// </summary>
        private static void Button(string icon, string title, string what, float x, Action action)
        {
            var image = JewelSupport.Box(tools, title, Palette.Tile, Palette.TileLine, ButtonRadius, out var inner);

            if (image == null)
            {
                return;
            }

            Kit.At(image.rectTransform, x, 0f, Size, Size);

            // On the button itself, not the inner hover target — the two sit on
            // the same rectangle and the inner one carries the hover tint, which
            // would stretch across the icon on every hover. Inset so the border
            // doesn't cut through it.
            var glyph = Kit.IconImg(image.rectTransform, icon, Palette.IconTint, IconSize);

            if (glyph != null)
            {
                // Places the 17-pixel icon 7.5 pixels in from the button's corner.
                Kit.At(glyph.rectTransform, IconInset, IconInset, IconSize, IconSize);
                // Clicks pass through the icon to the button image below it.
                glyph.raycastTarget = false;
            }

            // The image must catch raycasts for the Button to receive clicks.
            image.raycastTarget = true;

            var button = image.gameObject.AddComponent<Button>();
            // The hover tint goes on the inner graphic when Box made one, otherwise on the image
            // itself.
            button.targetGraphic = inner != null ? inner : image;

            // Button.colors is a struct, so it is copied, changed and assigned back. Without the
            // assignment the new highlight would be lost.
            var colours = button.colors;
            colours.highlightedColor = Palette.HoverBoost;
            button.colors = colours;

            button.onClick.AddListener(() => action());

            var tip = image.gameObject.AddComponent<UITooltip>();
            // Borrows the tooltip prefab from the player grid's element prefab. If any link in
            // that chain is null, the prefab is left unset.
            var grid = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null
                ? InventoryGui.instance.m_playerGrid.m_elementPrefab
                : null;
            var source = grid != null ? grid.GetComponent<UITooltip>() : null;

            if (source != null)
            {
                tip.m_tooltipPrefab = source.m_tooltipPrefab;
            }

            tip.Set(title, what, null, default);
        }

        /// <summary>
        /// Take returns null when there is no player or no bag, so those cases show nothing.
        /// </summary>
        private static void Say(string message)
        {
            var player = Player.m_localPlayer;

            if (player != null && !string.IsNullOrEmpty(message))
            {
                player.Message(MessageHud.MessageType.TopLeft, message);
            }
        }

        /// <summary>
        ///     Through the inventory's own moves.
        /// </summary>
        private static string Take(bool similar)
        {
            // With similar set to false, it moves whole stacks. With similar set to true, it only
            // fills matching stacks that are not full. It returns the message for Say.
            var player = Player.m_localPlayer;
            var bag = BagWindow.BagInventory();

            if (player == null || bag == null)
            {
                return null;
            }

            var mine = player.GetInventory();
            // Works from a copy, because moving items changes the bag's own list while the loop
            // runs.
            var items = new List<ItemDrop.ItemData>(bag.GetAllItems());

            if (items.Count == 0)
            {
                return "Nothing to take";
            }

            if (!similar)
            {
                var moved = 0;

                foreach (var item in items)
                {
                    // A move counts as done when the item is no longer in the bag. With 5 stacks
                    // of which 3 fit, the result is "Took 3 stacks · 2 did not fit".
                    mine.MoveItemToThis(bag, item);

                    if (!bag.ContainsItem(item))
                    {
                        moved++;
                    }
                }

                if (moved == 0)
                {
                    return "Inventory is full";
                }

                return "Took " + moved + (moved == 1 ? " stack" : " stacks")
                    + (moved < items.Count ? " · " + (items.Count - moved) + " did not fit" : "");
            }

            var topped = 0;

            foreach (var item in items)
            {
                // Repeats for one bag stack until it is empty, has left the bag, or no held stack
                // can take more. For example, 30 in the bag and a held stack of 45 out of 50 moves
                // 5, then the loop searches again.
                while (item.m_stack > 0 && bag.ContainsItem(item))
                {
                    ItemDrop.ItemData onto = null;

                    foreach (var held in mine.GetAllItems())
                    {
                        // A held stack matches only with the same shared name, quality and world
                        // level, and while it is below its maximum size.
                        if (held.m_shared.m_name == item.m_shared.m_name
                            && held.m_quality == item.m_quality
                            && held.m_worldLevel == item.m_worldLevel
                            && held.m_stack < held.m_shared.m_maxStackSize)
                        {
                            onto = held;
                            break;
                        }
                    }

                    if (onto == null)
                    {
                        break;
                    }

                    // The amount is the smaller of what the bag stack holds and the room left in
                    // the held stack.
                    var amount = Mathf.Min(item.m_stack, onto.m_shared.m_maxStackSize - onto.m_stack);

                    // Moves straight onto the held stack's grid cell. A failed move ends the work
                    // on this item and goes on to the next.
                    if (amount <= 0 || !mine.MoveItemToThis(bag, item, amount, onto.m_gridPos.x, onto.m_gridPos.y))
                    {
                        break;
                    }

                    topped += amount;
                }
            }

            // Counts single items, not stacks.
            return topped <= 0 ? "Nothing to top up" : "Topped up " + topped + (topped == 1 ? " item" : " items");
        }
    }
}
