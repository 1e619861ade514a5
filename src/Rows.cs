using System;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.UI;

namespace PriteVel
{
	// Keeps ordinary pickups out of the slot rows, sends tools to the tools
	// row and can fill the rows under the hotbar first.
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
	static class FindEmptySlotPatch
	{
		internal enum Order { Vanilla, UnderHotbar }
		internal static ConfigEntry<Order> Pickup;

		// The item AddItem is placing, set while it runs.
		[ThreadStatic] internal static ItemDrop.ItemData Adding;

		static void Postfix(Inventory __instance, bool topFirst, ref Vector2i __result)
		{
			var p = Player.m_localPlayer;
			// Tools go to the first free cell of the tools row.
			if (Adding != null && SpecialRows.IsPlayer(__instance)
				&& SpecialRows.On && SpecialRows.IsTool(Adding))
			{
				// Tools try the tools row first. If it is full or locked, the usual placement
				// rules below apply.
				int yt = SpecialRows.Start + 1;
				for (int x = 0; x < SpecialRows.Width; x++)
					if (__instance.GetItemAt(x, yt) == null && !InvActions.Locked(x, yt))
					{ __result = new Vector2i(x, yt); return; }
			}
			// Optionally fill from row 1 down, row 0 last.
			if (Pickup?.Value == Order.UnderHotbar && p != null && __instance == p.GetInventory())
			{
				// With the rows off, a result already beyond the normal rows is left to the other
				// mod.
				if (!SpecialRows.On && __result.y >= SpecialRows.Start) return;
				int rows = SpecialRows.Start;
				__result = new Vector2i(-1, -1);
				for (int k = 1; k <= rows; k++)
				{
					// Example with 4 rows: k = 1..4 gives y = 1, 2, 3, 0, so the hotbar row fills
					// last. If every cell is full, the result is (-1, -1).
					int y = k % rows;
					for (int x = 0; x < __instance.GetWidth(); x++)
						if (__instance.GetItemAt(x, y) == null && !InvActions.Locked(x, y))
						{ __result = new Vector2i(x, y); return; }
				}
				return;
			}
			// The game picked a slot-row cell for an ordinary item, so it is replaced by the first
			// free normal-row cell, searched in the direction topFirst asks for.
			if (__result.x < 0 || !SpecialRows.Is(__instance, __result.y)) return;

			int n = SpecialRows.Start;
			__result = new Vector2i(-1, -1);
			for (int k = 0; k < n; k++)
			{
				int y = topFirst ? k : n - 1 - k;
				for (int x = 0; x < __instance.GetWidth(); x++)
					if (__instance.GetItemAt(x, y) == null && !InvActions.Locked(x, y))
					{ __result = new Vector2i(x, y); return; }
			}
		}
	}

	// Remembers the item being added for FindEmptySlotPatch.
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
	static class AddingPatch
	{
		static void Prefix(ItemDrop.ItemData item) => FindEmptySlotPatch.Adding = item;
		// The finalizer clears Adding even when AddItem throws, so a stale item never steers a
		// later placement. The exception is passed on unchanged.
		static Exception Finalizer(Exception __exception)
		{ FindEmptySlotPatch.Adding = null; return __exception; }
	}

	// Empty cells the player cannot fill freely do not count as free.
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
	static class EmptySlotsPatch
	{
		static void Postfix(Inventory __instance, ref int __result)
		{
			if (!SpecialRows.IsPlayer(__instance)) return;
			int held = 0;
			for (int y = 0; y < __instance.GetHeight(); y++)
				for (int x = 0; x < __instance.GetWidth(); x++)
					if (__instance.GetItemAt(x, y) == null
						// With the rows on, the slot rows and locked cells.
						// With them off, locked cells in the normal rows.
						&& (SpecialRows.On
							? (y >= SpecialRows.Start || InvActions.Locked(x, y))
							: (y < SpecialRows.Start && InvActions.Locked(x, y))))
						held++;
			// Clamped, because held cells can outnumber the game's own count.
			__result = Mathf.Max(0, __result - held);
		}
	}

	// Room for a stack is free stack space plus what the remaining free
	// cells hold.
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
	static class CanAddItemPatch
	{
		static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
		{
			if (!__result || item == null || !SpecialRows.IsPlayer(__instance)) return;
			// A stack of zero or less means the whole item stack.
			if (stack <= 0) stack = item.m_stack;
			// Free cells are counted after the slot rows and locked cells are taken out, so room
			// in those cells never lets a pickup through.
			__result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
				+ __instance.GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
		}
	}

	// Same subtraction for the plain question.
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
	static class HaveEmptySlotPatch
	{
		static void Postfix(Inventory __instance, ref bool __result)
		{
			if (__result && SpecialRows.IsPlayer(__instance))
				__result = __instance.GetEmptySlots() > 0;
		}
	}

	// A drop on the grid is refused when the item does not fit the target
	// cell, or the item it displaces does not fit where the dragged one
	// came from.
	[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
	static class SwapIntoSpecialPatch
	{
		static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
		{
			var to = __instance.GetInventory();
			if (to == null || item == null) return true;
			var displaced = to.GetItemAt(pos.x, pos.y);
			if (Fits(to, pos.x, pos.y, item)
				&& (displaced == null || displaced == item
					|| Fits(fromInventory, item.m_gridPos.x, item.m_gridPos.y, displaced))) return true;
			__result = false;
			return false;
		}
		// Outside the slot rows anything fits. Inside, only within the row's
		// width and kind.
		static bool Fits(Inventory inv, int x, int y, ItemDrop.ItemData it)
			=> !SpecialRows.Is(inv, y) || (x < SpecialRows.RowWidth(y - SpecialRows.Start)
				&& SpecialRows.Accepts(y - SpecialRows.Start, it));
	}

	// Moves into the slot rows follow the same width and kind rules.
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] {
		typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
	static class MoveIntoSpecialPatch
	{
		static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool __result)
		{
			if (!SpecialRows.Is(__instance, y)) return true;
			if (x < SpecialRows.RowWidth(y - SpecialRows.Start)
				&& SpecialRows.Accepts(y - SpecialRows.Start, item)) return true;
			__result = false;
			return false;
		}
	}
}
