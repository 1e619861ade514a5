/*
 * Turns pointer presses into either a left-click callback or actions on cell X,Y of the open
 * inventory's player grid, passing along which modifier key is held.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PriteVel;

internal sealed class GridProxy : MonoBehaviour, IPointerDownHandler
{
	internal int X;
	/// <summary>
	/// Starts at -1 so a proxy whose cell was never set ignores presses.
	/// </summary>
	internal int Y = -1;
	internal Action Use;

	public void OnPointerDown(PointerEventData e)
	{
		if (Use != null)
		{
			if (e.button==PointerEventData.InputButton.Left)
			{
				Use();
			}
			return;
		}
		var inst = InventoryGui.instance;
		if (inst == null || !InventoryGui.IsVisible() || Y < 0) { return; }
		var grid = inst.m_playerGrid;
		var item = grid.GetInventory().GetItemAt(X, Y);
		var pos = new Vector2i(X, Y);
		if (e.button == PointerEventData.InputButton.Right)
		{
			grid.m_onRightClick?.Invoke(grid, item, pos);
			return;
		}

		if (e.button != PointerEventData.InputButton.Left)
		{
			return;
		}
		// Shift wins over Control when both are held; neither gives Select.
		var mod =
			ZInput.GetKey(KeyCode.LeftShift, true) ||
			ZInput.GetKey(KeyCode.RightShift, true)
			? InventoryGrid.Modifier.Split
			: ZInput.GetKey(KeyCode.LeftControl, true) ||
				ZInput.GetKey(KeyCode.RightControl, true)
				? InventoryGrid.Modifier.Move
				: InventoryGrid.Modifier.Select;
		grid.m_onSelected?.Invoke(grid, item, pos, mod);
	}

}
