using System;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;


namespace PriteVel
{
	// Worn gear sits in the row under the slot rows, one column per
	// equipment slot, read from the game's own fields.
	internal static class EqRow
	{
		static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] Worn =
		{
			AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem"),
			AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem"),
			AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem"),
			AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem"),
			AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem"),
			AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem"),
			AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_ammoItem"),
		};
		static readonly Action<Inventory> Changed = inv =>
			AccessTools.Method(typeof(Inventory), "Changed")
				.Invoke(inv, new object[] { false, false });

		/// <summary>
		/// Needs the grid to reach all slot rows plus the gear row, or the cells would fall outside
		/// it.
		/// </summary>
		static bool Ready(Player p)
			=> SpecialRows.On && p != null
				&& p.GetInventory().GetHeight() >= SpecialRows.Start + SpecialRows.Rows;

		// Moves worn gear to its column in the gear row, swapping out
		// whatever was there.
		internal static void Park(Player p)
		{
			if (!Ready(p)) return;
			var inv = p.GetInventory();
			int y = SpecialRows.EqRow;
			bool moved = false;
			for (int t = 0; t < Worn.Length; t++)
			{
				var it = Worn[t](p);
				if (it == null || !inv.ContainsItem(it)) continue;
				if (it.m_gridPos.x == t && it.m_gridPos.y == y) continue;
				var was = inv.GetItemAt(t, y);
				// The displaced item takes the worn item's old cell, so the two swap and nothing
				// overlaps.
				if (was != null) was.m_gridPos = it.m_gridPos;
				it.m_gridPos = new Vector2i(t, y);
				moved = true;
			}
			// Anything else in the gear row, bar the staging cell, moves to a
			// free cell in the normal rows.
			foreach (var it in inv.GetAllItems())
			{
				// Worn items and the staging cell's column stay put. Anything else that finds no
				// free cell is left where it is.
				if (it.m_gridPos.y != y || p.IsItemEquiped(it)
					|| it.m_gridPos.x == ModSlots.Stage.x) continue;
				Vector2i cell = FreeCell(inv);
				if (cell.x < 0) continue;
				it.m_gridPos = cell;
				moved = true;
			}
			if (moved) Changed(inv);
		}
		static Vector2i FreeCell(Inventory inv)
		{
			// From row 1 down, row 0 last.
			for (int t = 0; t < SpecialRows.Start; t++)
			{
				// Example with Start 4: rows 1, 2, 3 are checked, then row 0. Start 1 checks only
				// row 0.
				int y = t + 1 < SpecialRows.Start ? t + 1 : 0;
				for (int x = 0; x < inv.GetWidth(); x++)
					if (inv.GetItemAt(x, y) == null && !InvActions.Locked(x, y))
						return new Vector2i(x, y);
			}
			return new Vector2i(-1, -1);
		}
		// Checked twice a second for the local player.
		static float _next;
		internal static void Tick()
		{
			var p = Player.m_localPlayer;
			if (p == null || Time.unscaledTime < _next) return;
			_next = Time.unscaledTime + 0.5f;
			Park(p);
			// Items stranded outside the rows are brought back.
			if (Ready(p) && ExtraRows.Rescue(p.GetInventory()) > 0)
				Changed(p.GetInventory());
		}
	}

	// Equipping parks the gear at once.
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
	static class EqRowEquipPatch
	{
		/// <summary>
		/// Only a successful equip of the local player's gear triggers parking.
		/// </summary>
		static void Postfix(Humanoid __instance, bool __result)
		{
			if (__result && __instance == Player.m_localPlayer)
				EqRow.Park((Player)__instance);
		}
	}

	// So does unequipping.
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
	static class EqRowUnequipPatch
	{
		static void Postfix(Humanoid __instance)
		{
			if (__instance == Player.m_localPlayer) EqRow.Park((Player)__instance);
		}
	}
}
