/*
 * Detects which of three bag mods are loaded, sorts any item into a Kind, and reaches each mod's
 * pack inventory, open state, opening and closing through reflection. Bind resolves the mods'
 * assemblies once, and every Kind-based call routes through KindOf. Worn collects the local
 * player's equipped packs, which the Harmony postfix on InventoryGui.Show uses to close the
 * container panel when it is showing a worn Backpacks pack. Reflection errors are caught in most
 * paths and logged once per label through Warn, and the caller gets null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
	// One interface over three bag mods, each reached through reflection.
	internal static class Bags
	{
		/// <summary>
		/// Each is null when its plugin is absent or has no instance. Bind sets them once.
		/// </summary>
		private static Assembly _bp, _ab, _rb;
		/// <summary>
		/// Never reset, so a plugin that registers after the first Bind is not seen.
		/// </summary>
		private static bool _bound;
		/// <summary>
		/// Worn sorts by this order, so Backpacks comes before Adventure, and Adventure before
		/// Rusty.
		/// </summary>
		internal enum Kind { None, Backpacks, Adventure, Rusty }

		/// <summary>
		/// Labels already warned about, so each failing operation logs only its first error.
		/// </summary>
		private static
		readonly HashSet<string> _warned = new HashSet<string>();
		/// <summary>
		/// InventoryGui.CloseContainer isn't public. Callers invoke it with ?. in case the lookup
		/// returned null.
		/// </summary>
		private static readonly MethodInfo CloseContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");

		/// <summary>
		/// Runs after Backpacks' own Show patch, so it sees the panel that patch left open.
		/// </summary>
		[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
		[HarmonyAfter("org.bepinex.plugins.backpacks")]
		private static class NoAutoOpen
		{
			// When the inventory opens without a container, close the container
			// panel if it shows a worn Backpacks pack's own inventory.
			private static void
			Postfix(InventoryGui __instance, Container container)
			{
				Bind();
				// Only acts when Show was called without a container and Backpacks is loaded.
				if (container != null || _bp == null || __instance == null) return;
				Inventory inv = Grid(__instance)?.GetInventory();
				if (inv == null) return;
				// Reuses _w, which Worn clears on each call.
				foreach (ItemDrop.ItemData w in Worn(Player.m_localPlayer, _w))
				{
					// Compares by reference with the inventory the container grid holds.
					if (KindOf(w) != Kind.Backpacks || Contents(w) != inv) continue;
					CloseContainer?.Invoke(__instance, null);
					return;
				}
			}

			private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> Grid
				= AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
			private static readonly List<ItemDrop.ItemData> _w = new List<ItemDrop.ItemData>();
		}

		private static Assembly Asm(string guid)
		{
			PluginInfo p;
			// Takes the assembly from the plugin instance's runtime type.
			return Chainloader.PluginInfos.TryGetValue(guid, out p) && p.Instance != null ? p.Instance.GetType().Assembly : null;
		}

		private static void Bind()
		{
			if (_bound) return;
			// Set before the lookups, so a later call never repeats them even if every lookup
			// returned null.
			_bound = true;
			_bp = Asm("org.bepinex.plugins.backpacks");
			_ab = Asm("vapok.mods.adventurebackpacks");
			_rb = Asm("RustyMods.RustyBags");
		}

		internal static bool Any { get { Bind(); return _bp != null || _ab != null || _rb != null; } }

		internal static Kind KindOf(ItemDrop.ItemData it)
		{
			if (it == null) return Kind.None;
			Bind();
			string cls = it.GetType().FullName;
			// RustyBags' Quiver is its own class but is handled the same.
			if (_rb != null && (cls == "RustyBags.Bag" || cls == "RustyBags.Quiver")) return Kind.Rusty;
			// Backpacks keys a pack's data in m_customData under its own guid.
			if (_bp != null && it.m_customData.Keys.Any(k => k.StartsWith("org.bepinex.plugins.backpacks#")))
				return Kind.Backpacks;
			// A pack that has no key yet is still recognised by its prefab.
			string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
			// A Backpacks pack whose prefab is named "bp_..." counts even before it has any
			// custom-data key.
			if (_bp != null && prefab.StartsWith("bp_")) return Kind.Backpacks;
			// AbCall returns null on any failure, so only a boxed true counts.
			if (_ab != null && AbCall("IsBackpack", it) is bool b && b) return Kind.Adventure;
			return Kind.None;
		}

		// Worn packs, ordered Backpacks, Adventure, Rusty.
		internal static List<ItemDrop.ItemData> Worn(Player p, List<ItemDrop.ItemData> into)
		{
			into.Clear();
			if (p == null || !Any) return into;
			// The pack AdventureBackpacks reports as equipped. Other equipped Adventure items are
			// skipped below.
			ItemDrop.ItemData open = null;
			if (_ab != null)
			{
				object s = AbCall("GetEquippedBackpack", p);
				if (s != null)
					open = AccessTools.Field(s.GetType(), "ItemData")?.GetValue(s) as ItemDrop.ItemData;
			}
			foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
			{
				if (!p.IsItemEquiped(it)) continue;
				Kind k = KindOf(it);
				if (k == Kind.None) continue;
				if (k == Kind.Adventure && it != open) continue;
				into.Add(it);
			}
			// List.Sort isn't stable, so packs of the same Kind may change order.
			into.Sort((a, b) => KindOf(a).CompareTo(KindOf(b)));
			return into;
		}

		private static object AbCall(string name, object arg)
		{
			try
			{
				Type t = _ab.GetType("AdventureBackpacks.API.ABAPI");
				// Picks the overload by argument type: Player for a Player, ItemData for anything
				// else.
				MethodInfo m = t == null ? null : AccessTools.Method(t, name, new[] { arg.GetType() == typeof(Player) ? typeof(Player) : typeof(ItemDrop.ItemData) });
				return m?.Invoke(null, new[] { arg });
			}
			catch (Exception e) { Warn(name, e); return null; }
		}

		internal static Inventory Contents(ItemDrop.ItemData it)
		{
			try
			{
				switch (KindOf(it))
				{
					case Kind.Rusty:
						// Calls the bag's Load before reading its inventory field.
						AccessTools.Method(it.GetType(), "Load")?.Invoke(it, null);
						return AccessTools.Field(it.GetType(), "inventory")?.GetValue(it) as Inventory;
					case Kind.Adventure:
					{
						var t = _ab.GetType("AdventureBackpacks.API.ABAPI");
						// Invoke writes the out parameter into a[1].
						object[] a = { it, null };
						return t != null && (bool)AccessTools.Method(t, "TryGetBackpackInventory").Invoke(null, a) ? a[1] as Inventory : null;
					}
					case Kind.Backpacks:
					{
						object d = AccessTools.Method(_bp.GetType("ItemDataManager.ItemExtensions"), "Data", new[] { typeof(ItemDrop.ItemData) })?.Invoke(null, new object[] { it });
						// Calls Data(it).Get<ItemContainer>("") through a generic method built at
						// runtime. A null at any step gives null.
						MethodInfo g = d == null ? null : AccessTools.Method(d.GetType(), "Get")?.MakeGenericMethod(_bp.GetType("Backpacks.ItemContainer"));
						object c = g == null ? null : g.Invoke(d, new object[] { "" });
						return c != null ? AccessTools.Field(c.GetType(), "Inventory")?.GetValue(c) as Inventory : null;
					}
				}
			}
			catch (Exception e) { Warn("contents", e); }
			return null;
		}

		internal static bool IsOpen(ItemDrop.ItemData it)
		{
			if (KindOf(it) == Kind.Adventure)
			{
				try
				{
					var t = _ab.GetType("AdventureBackpacks.API.ABAPI");
					return t != null && AccessTools.Method(t, "IsBackpackOpen")?.Invoke(null, null) is bool b && b;
				}
				catch (Exception e) { Warn("open state", e); return false; }
			}
			// The others count as open when their inventory is the one shown.
			Inventory i = Contents(it);
			// A non-Adventure pack counts as open only when its inventory is the very object
			// ChestPanel.Foreign holds.
			return i != null && ChestPanel.Foreign == i;
		}

		private static void Warn(string what, Exception e)
		{
			if (_warned.Add(what)) Log.Warn($"bags: {what}: {e.GetBaseException().Message}");
		}

		internal static bool Open(ItemDrop.ItemData it)
		{
			try
			{
				bool opened = OpenWith(KindOf(it), it);
				if (!opened)
					Log.Info($"bags: {KindOf(it)} didn't open {it.m_shared.m_name}");
				return opened;
			}
			catch (Exception e) { Warn("open", e); return false; }
		}

		private static bool OpenWith(Kind k, ItemDrop.ItemData it)
		{
			InventoryGui g = InventoryGui.instance;
			Player p = Player.m_localPlayer;
			if (g == null || p == null || k == Kind.None) return false;
			// Closes the container panel and any open Rusty bag before opening another.
			CloseAll(g);
			switch (k)
			{
				case Kind.Backpacks:
					object held = AccessTools.Method(_bp.GetType("Backpacks.CustomContainer+OpenFakeItemsContainer"), "Open")?.Invoke(null, new object[] { g, it });
					// Counts as opened only when Open returns false. A null or non-bool result
					// counts as not opened.
					return held is bool ok && !ok;
				case Kind.Adventure:
					AccessTools.Method(_ab.GetType("AdventureBackpacks.API.ABAPI"), "OpenBackpack", new[] { typeof(Player), typeof(InventoryGui) })?.Invoke(null, new object[] { p, g });
					// Reports true once the call is attempted, even if the method wasn't found.
					return true;
				case Kind.Rusty:
					AccessTools.Method(it.GetType(), "Load")?.Invoke(it, null);
					AccessTools.Method(it.GetType(), "Open")?.Invoke(it, null);
					return true;
			}
			return false;
		}

		internal static void CloseAll(InventoryGui g)
		{

			CloseContainer?.Invoke(g, null);
			if (_rb == null) return;
			try
			{
				// m_currentBag is read as a static field, the bag the Rusty GUI currently shows.
				object cur = AccessTools.Field(_rb.GetType("RustyBags.BagGui"), "m_currentBag")?.GetValue(null);
				if (cur != null) AccessTools.Method(cur.GetType(), "Close")?.Invoke(cur, null);
			}
			catch (Exception e) { Warn("close", e); }
		}
	}
}
