namespace PriteVel;

using System.Collections;using System.Collections.Generic;using System.Reflection;using BepInEx.Configuration;using HarmonyLib;using UnityEngine;

// A Queue button beside Craft. Each queued recipe ×qty is crafted in turn while the craft tab stays open;
// queuing the same recipe as the last entry adds to that entry. Leaving the craft tab or changing station
// drops the whole queue.
internal static class CraftQueue
{
	internal static ConfigEntry<bool> On;
	internal static int Forced;

	internal static readonly List<(Recipe, int)> Items = new();
	private static readonly AccessTools.FieldRef<InventoryGui, float> Timer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
	private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
	private static readonly MethodInfo SetRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe");
	private static readonly MethodInfo Press = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
	private static CraftingStation _station; private static bool _was;

	internal static void Bind(ConfigFile c) => On = c.Bind("Crafting", "CraftQueue", true, "A Queue button beside Craft: recipes are crafted one after another.");

	internal static void Add(Recipe r, int qty)
	{
		if (r == null) return;
		// A merge keeps qty as given, but a new entry is raised to at least 1.
		if (Items.Count > 0 && Items[Items.Count - 1].Item1 == r) Items[Items.Count - 1] = (r, Items[Items.Count - 1].Item2 + qty);
		else Items.Add((r, Mathf.Max(1, qty)));
		ActionToast.Show($"Queued {Name(r)} ×{qty}", true);
	}
	internal static void Clear() { Items.Clear(); Forced = 0; }

	internal static void Tick()
	{
		var g = InventoryGui.instance; var p = Player.m_localPlayer;
		var open = g && p && InventoryGui.IsVisible() && g.InCraftTab();
		var st = p ? p.GetCurrentCraftingStation() : null;

		// Leaving the craft tab or switching to another station drops the queue.
		if (Items.Count > 0 && (!open || st != _station))
		{
			if (_was) ActionToast.Show("Craft queue cleared", false);
			Clear();
		}
		_station = st;

		// This is recorded after clearing, so the cleared message shows once per queue.
		_was = Items.Count > 0;

		// A negative craft timer means no craft is in progress. Only then is the next entry
		// started, and Forced is reset so it doesn't outlive that craft.
		if (!On.Value || !open || Items.Count == 0 || Timer(g) >= 0f) { if (g != null && Timer(g) < 0f) Forced = 0; return; }
		// The entry is removed before the attempt, so a recipe that can't be found or can't be
		// paid for is dropped, not retried.
		var (r, qty) = Items[0]; Items.RemoveAt(0);
		var i = IndexOf(g, r);
		if (i < 0) { ActionToast.Show($"{Name(r)} can't be made here any more", false); return; }
		SetRecipe.Invoke(g, new object[] { i, true });
		// Forced keeps the queued quantity for the craft that is now starting.
		Forced = qty; g.m_multiCraftAmount = qty;
		AccessTools.FieldRefAccess<InventoryGui, bool>("m_touchMultiCrafting")(g) = qty > 1;
		Press.Invoke(g, null);

		// No craft timer running after the press means the craft didn't start.
		if (Timer(g) < 0f) { Forced = 0; ActionToast.Show($"Not enough for {Name(r)} ×{qty}", false); }
	}

	/// <summary>
	/// Only rows whose ItemData is null count as a match, so a recipe row tied to an existing item
	/// is never picked. Returns -1 when the list is missing or the recipe is gone.
	/// </summary>
	private static int IndexOf(InventoryGui g, Recipe r) { if (Available.GetValue(g) is not IList l) return -1; for (var i = 0; i < l.Count; i++) { var t = Traverse.Create(l[i]); if (t.Property<Recipe>("Recipe").Value == r && t.Property<ItemDrop.ItemData>("ItemData").Value == null) return i; } return -1; }
	private static string Name(Recipe r) => Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name);
}
