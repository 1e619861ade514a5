using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PriteVel
{
    // The equipment slots moved into a strip of their own beneath the inventory
    // window, each slot with its name under it, the strip spanning the window's width.
    internal static class GearRow
    {
        /// <summary>
        /// A slot's rest pose taken before it is moved into the strip. Restore puts each field
        /// back: parent and sibling index first, then anchors, pivot and position.
        /// </summary>
        private sealed class Placement
        {
            internal RectTransform Slot;
            internal Transform Parent;
            internal int Sibling;
            internal Vector2 AnchorMin, AnchorMax, Pivot, Position;
        }

        // The inventory's character page, which GearBelow switches away from.
        private const int CharacterPage = 0;
        private const int StatsPage = 2;

        private const float GapBelowInventory = 8f;
        private const float SlotSpacing = 6f;
        private const float LabelGap = 2f;
        private const float LabelHeight = 16f;
        private const float LabelFontSize = 12f;
        private const string RowName = "Elrivia_GearRow";
        private const string LabelName = "Elrivia_GearLabel";
        private const string WindowBackgroundName = "elrivia-panel";

        private static readonly List<Placement> placements = new List<Placement>();
        private static readonly Vector3[] corners = new Vector3[4];

        private static Equipment arrangedFor;          // whose slots this arrangement owns
        private static RectTransform row;              // the strip under the inventory
        private static int placingPasses;              // re-snap passes left to run
        private const int PassesAfterChange = 3;

        // Re-run Place over the next few grid updates, once the layout has settled.
        internal static void RowsChanged() => placingPasses = PassesAfterChange;

        // Whether the inventory's slots are currently rearranged to our liking.
        internal static bool Arranged(Equipment equipment)
        {
            // True only while GearBelow is on and Arrange last ran for this exact instance.
            return Extras.GearBelow.Value && ReferenceEquals(arrangedFor, equipment);
        }

        // With the slots in our own strip, keep the inventory off the character page.
        internal static void BeforeTick(Equipment equipment)
        {
            // Runs before the tick, so with GearBelow on the tick never runs on the character
            // page.
            if (Extras.GearBelow.Value && equipment.Page == CharacterPage)
                equipment.Page = StatsPage;
        }

        // Keeps the strip in step each tick: arranges it when GearBelow is on or the
        // equipment changes, and restores the slots when GearBelow is turned off.
        internal static void AfterTick(Equipment equipment, Player player)
        {
            try
            {
                Listen();

                if (!Extras.GearBelow.Value)
                {
                    if (arrangedFor != null)
                        Restore();
                    return;
                }

                // row == null also catches an Arrange that returned early with no inventory GUI,
                // or a strip Unity has destroyed, so the next tick tries again.
                if (!ReferenceEquals(arrangedFor, equipment) || row == null)
                {
                    if (arrangedFor != null)
                        Restore();
                    Arrange(equipment);
                }

                HideCharacterTabs(equipment);

                if (player == null || equipment.Page == CharacterPage)
                    return;

                // Repaint the slots every tick while they are away from the character page.
                equipment.TickSlots(player);
            }
            catch (Exception ex)
            {
                Log.Warn("could not move the equipment slots: " + ex.GetBaseException().Message);
                // Turning the setting off sends the next tick down the restore branch instead of
                // failing again every tick.
                Extras.GearBelow.Value = false;
            }
        }

        // Re-place when the offsets move.
        private static void Listen()
        {
            // Subscribed once per process. Destroy does not unsubscribe; Place returns early while
            // no strip exists.
            if (listening)
                return;

            listening = true;
            Extras.GearOffsetX.SettingChanged += (s, e) => Place();
            Extras.GearOffsetY.SettingChanged += (s, e) => Place();
        }

        private static bool listening;

        // Reparent the equipment slots onto a strip of our own, recording each slot's rest
        // pose so Restore can put it back.
        private static void Arrange(Equipment equipment)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null)
                return;

            // An empty rect on the player panel, pivoted at its top-left corner so
            // children need no offsetting.
            GameObject holder = new GameObject(RowName, typeof(RectTransform));
            row = holder.transform as RectTransform;
            row.SetParent(gui.m_player, false);
            Ink.Leave(row);
            // The strip is anchored at the panel's bottom-left with zero size. Its top-left pivot
            // makes a negative anchoredPosition.y mean a distance below the panel.
            row.anchorMin = row.anchorMax = Vector2.zero;
            row.pivot = new Vector2(0f, 1f);
            row.sizeDelta = Vector2.zero;

            placements.Clear();

            foreach ((string name, RectTransform slot) in equipment.Slots)
            {
                // Null slots are never recorded, so Place and Restore never see them.
                if (slot == null)
                    continue;
                placements.Add(new Placement
                {
                    Slot = slot,
                    Parent = slot.parent,
                    Sibling = slot.GetSiblingIndex(),
                    AnchorMin = slot.anchorMin,
                    AnchorMax = slot.anchorMax,
                    Pivot = slot.pivot,
                    Position = slot.anchoredPosition
                });
                slot.SetParent(row, false);
                // A top-left anchor and pivot make each anchoredPosition set in Place the slot's
                // top-left corner, measured from the strip's top-left.
                slot.anchorMin = slot.anchorMax = slot.pivot = new Vector2(0f, 1f);

                AddLabel(slot, name, equipment.NameText);
            }

            arrangedFor = equipment;

            if (Cfg.GearCollapsed.Value)
                Cfg.GearCollapsed.Value = false;

            HideCharacterTabs(equipment);

            Place();
            // Re-place over the next few grid updates, once the inventory has laid itself out.
            RowsChanged();
        }

        // A label carrying one slot's name, beneath it and styled like the inventory's name text.
        private static void AddLabel(RectTransform slot, string text, TMP_Text style)
        {
            GameObject holder = new GameObject(LabelName, typeof(RectTransform));
            // Kept inactive while it is set up, so the label first becomes active with its font,
            // size and text already applied.
            holder.SetActive(false);

            // Parented to the slot, so it moves with it.
            holder.transform.SetParent(slot, false);

            TextMeshProUGUI label = holder.AddComponent<TextMeshProUGUI>();
            // Spans the slot's bottom edge with its pivot at top centre, so the label's top sits
            // LabelGap below the slot and the label is as wide as the slot.
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = new Vector2(1f, 0f);
            label.rectTransform.pivot = new Vector2(0.5f, 1f);
            label.rectTransform.anchoredPosition = new Vector2(0f, -LabelGap);
            label.rectTransform.sizeDelta = new Vector2(0f, LabelHeight);

            if (style != null)
            {
                label.font = style.font;
                label.fontSharedMaterial = style.fontSharedMaterial;
                label.color = style.color;
            }

            label.fontSize = LabelFontSize;
            label.alignment = TextAlignmentOptions.Top;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Long names spill past the slot's edges instead of wrapping or being cut off.
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.text = text;

            holder.SetActive(true);
        }

        // The window background under the inventory frame, or nothing if there is no frame.
        private static RectTransform Frame()
        {
            return InventoryStyle.Frame != null
                ? InventoryStyle.Frame.Find(WindowBackgroundName) as RectTransform
                : null;
        }

        // The lowest point of the inventory window, in the panel's own units.
        private static float InventoryBottom(RectTransform panel, RectTransform frame)
        {
            // The frame is one whole shape, so its own corners are the answer.
            if (frame != null)
                return Corner(panel, frame, c => c.y, Mathf.Min);

            // Without a frame, this starts from the panel's bottom edge and lowers it for the grid
            // root and each active cell.
            float bottom = panel.rect.yMin;
            RectTransform grid = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null
                ? InventoryGui.instance.m_playerGrid.m_gridRoot
                : null;
            if (grid == null)
                return bottom;
            bottom = Mathf.Min(bottom, Corner(panel, grid, c => c.y, Mathf.Min));

            foreach (Transform child in grid)
                if (child.gameObject.activeInHierarchy && child is RectTransform cell)
                    bottom = Mathf.Min(bottom, Corner(panel, cell, c => c.y, Mathf.Min));
            return bottom;
        }

        // Picks one coordinate over a rect's corners as they sit on screen, in the panel's own units.
        private static float Corner(RectTransform panel, RectTransform rect, System.Func<Vector3, float> axis, System.Func<float, float, float> pick)
        {
            rect.GetWorldCorners(corners);
            // Seeded from the first corner, so Min and Max need no sentinel. The shared buffer is
            // overwritten by every call.
            float value = axis(panel.InverseTransformPoint(corners[0]));
            foreach (Vector3 c in corners)
                value = pick(value, axis(panel.InverseTransformPoint(c)));
            return value;
        }

        private static float WidestSlot()
        {
            float widest = 0f;
            foreach (Placement placement in placements)
                if (placement.Slot != null)
                    widest = Mathf.Max(widest, placement.Slot.rect.width);
            return widest;
        }

        // Lines of slots under the inventory window, spanning the frame's width, plus
        // the player's offset.
        private static void Place()
        {
            if (row == null)
                return;

            RectTransform panel = row.parent as RectTransform;
            RectTransform frame = Frame();

            // The widest a line may run: the frame's width, or the panel's without one.
            float left = frame != null ? Corner(panel, frame, c => c.x, Mathf.Min) : panel.rect.xMin;
            float lineWidth = frame != null
                ? Corner(panel, frame, c => c.x, Mathf.Max) - left
                : panel.rect.width;
            // Too narrow for even one slot: keep everything on a single line.
            if (lineWidth < WidestSlot())
                lineWidth = float.MaxValue;

            // How far below the panel's bottom edge the inventory reaches.
            float inventoryBottom = panel.rect.yMin - InventoryBottom(panel, frame);

            // The row's anchors sit at the panel's bottom-left, so left - xMin lines the row up
            // with the frame's left edge. A positive GearOffsetY moves the strip further down.
            // Example: inventoryBottom 120 and no offset give y = -(128 + FrameReach).
            row.anchoredPosition = new Vector2(
                left - panel.rect.xMin + Extras.GearOffsetX.Value,
                -(inventoryBottom + Art.FrameReach + GapBelowInventory + Extras.GearOffsetY.Value));

            // Lines fill the width; the next line drops below the tallest slot and its label.
            float lineX = 0f, y = 0f, lineHeight = 0f;
            foreach (Placement placement in placements)
            {
                if (placement.Slot == null)
                    continue;
                Vector2 size = placement.Slot.rect.size;
                // The lineX > 0 test places the first slot of every line even when it is wider
                // than lineWidth, so no line is ever left empty. Example: width 300 and slots 70
                // wide land at 0, 76, 152 and 228 (228 + 70 = 298 fits); the fifth, at 304, wraps.
                if (lineX > 0f && lineX + size.x > lineWidth)
                {
                    lineX = 0f;
                    // Each line drops by the tallest slot plus its label and spacing. Example:
                    // slots 70 tall give 70 + 2 + 16 + 6 = 94.
                    y -= lineHeight + LabelGap + LabelHeight + SlotSpacing;
                    lineHeight = 0f;
                }
                placement.Slot.anchoredPosition = new Vector2(lineX, y);
                lineX += size.x + SlotSpacing;
                lineHeight = Mathf.Max(lineHeight, size.y);
            }
        }

        // Where each tab normally sits, so they can be put back once ours is done.
        private static readonly Dictionary<RectTransform, Vector2> movedTabs = new Dictionary<RectTransform, Vector2>();

        // Tabs hidden while the slots are in the strip.
        private static readonly List<GameObject> hiddenTabs = new List<GameObject>();

        // Hides the gear tab and the character tab, and slides the stats and skills tabs
        // over so the stats tab takes the character tab's place.
        private static void HideCharacterTabs(Equipment equipment)
        {
            // The gear tab is hidden even when the character tabs are missing.
            Hide(InventoryStyle.GearTab != null ? InventoryStyle.GearTab.gameObject : null);

            RectTransform character = equipment.CharacterTab;
            RectTransform skills = equipment.SkillsTab;
            RectTransform stats = equipment.StatsTab;
            if (character == null || skills == null || stats == null)
                return;

            Hide(character.gameObject);

            // Stats goes where character was; skills keeps its distance from stats.
            float centre = OriginalX(character);
            MoveTab(stats, centre);
            MoveTab(skills, centre + OriginalX(skills) - OriginalX(stats));
        }

        private static void Hide(GameObject tab)
        {
            // Only tabs this code switched off are recorded, so ShowCharacterTabs never turns on a
            // tab the game had hidden itself.
            if (tab == null || !tab.activeSelf)
                return;
            tab.SetActive(false);
            if (!hiddenTabs.Contains(tab))
                hiddenTabs.Add(tab);
        }

        private static float OriginalX(RectTransform tab)
        {
            return movedTabs.TryGetValue(tab, out Vector2 rest) ? rest.x : tab.anchoredPosition.x;
        }

        private static void MoveTab(RectTransform tab, float x)
        {
            // Only the first position is kept. A later call would record the already-moved
            // position, and Restore could no longer get back to the game's own.
            if (!movedTabs.ContainsKey(tab))
                movedTabs[tab] = tab.anchoredPosition;
            // Writes only on a real change, since this runs every tick.
            if (!Mathf.Approximately(tab.anchoredPosition.x, x))
                tab.anchoredPosition = new Vector2(x, tab.anchoredPosition.y);
        }

        // Put the moved tabs back where the game had them and show the hidden ones again.
        private static void ShowCharacterTabs()
        {
            foreach (KeyValuePair<RectTransform, Vector2> tab in movedTabs)
                if (tab.Key != null)
                    tab.Key.anchoredPosition = tab.Value;
            movedTabs.Clear();

            foreach (GameObject tab in hiddenTabs)
                if (tab != null)
                    tab.SetActive(true);
            hiddenTabs.Clear();
        }

        // Undo the arrangement when the plugin goes away.
        internal static void Destroy()
        {
            if (arrangedFor != null || row != null)
                Restore();
            // Pending passes are dropped, so grid updates after teardown do nothing.
            placingPasses = 0;
        }

        private static void Restore()
        {
            foreach (Placement placement in placements)
            {
                // Destroyed slot or parent means there is nothing to put back.
                if (placement.Slot == null || placement.Parent == null)
                    continue;

                // Find by name rather than holding the one AddLabel made: the tree is the
                // record, and a holder from an earlier pass must not slip through.
                foreach (Transform child in placement.Slot)
                    if (child.name == LabelName)
                        UnityEngine.Object.Destroy(child.gameObject);

                // The parent is set before the sibling index, because the index counts within the
                // new parent.
                placement.Slot.SetParent(placement.Parent, false);
                placement.Slot.SetSiblingIndex(placement.Sibling);
                placement.Slot.anchorMin = placement.AnchorMin;
                placement.Slot.anchorMax = placement.AnchorMax;
                placement.Slot.pivot = placement.Pivot;
                placement.Slot.anchoredPosition = placement.Position;
            }
            placements.Clear();

            ShowCharacterTabs();

            // Destroyed only after the slots have been moved out; otherwise they would be
            // destroyed along with it.
            if (row != null)
                UnityEngine.Object.Destroy(row.gameObject);
            row = null;
            arrangedFor = null;
        }

        // Re-place the strip over the next few grid updates whenever the inventory opens.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static class AfterShow
        {
            private static void Postfix() => RowsChanged();
        }

        // The player grid's updates reshape the window and slots the placement was
        // composed against, so the strip is re-placed on them while passes remain.
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        private static class AfterGridUpdate
        {
            private static void Postfix(InventoryGrid __instance)
            {
                // Each pass is used up by one player-grid update. Grids other than the player's do
                // not count.
                if (placingPasses <= 0 || row == null)
                    return;
                if (InventoryGui.instance == null || !ReferenceEquals(__instance, InventoryGui.instance.m_playerGrid))
                    return;
                placingPasses--;
                Place();
            }
        }
    }
}
