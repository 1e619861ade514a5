using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PriteVel
{
	// Checks on AdvancedBackpacks' packs and what they still hold.
	internal static class AdvPacks
	{
		/// <summary>
		/// -1 means not checked yet, 0 absent and 1 present, so the lookup happens once.
		/// </summary>
		private static int _on = -1;
		internal static bool On
		{
			get
			{
				if (_on < 0) _on = Chainloader.PluginInfos.ContainsKey("p0kahontazz.advancedbackpacks") ? 1 : 0;
				return _on == 1;
			}
		}

		internal static bool IsPack(ItemDrop.ItemData it)
			=> On && it?.m_dropPrefab != null
			 && it.m_dropPrefab.name.StartsWith("AdvancedBackpack", StringComparison.Ordinal);

		/// <summary>
		/// All three must hold: the proxy's name, its m_name and a Player above it.
		/// </summary>
		internal static bool IsDock(Container c)
			=> On && c != null && c.gameObject.name == "AB_BackpackProxy"
			 && c.m_name == "Portal and ship" && c.GetComponentInParent<Player>() != null;

		private static HashSet<string> _names;

		// Matches by the item's shared name, collected from the pack prefabs.
		internal static bool IsPackName(string name)
		{
			if (!On || ObjectDB.instance == null) return false;
			// The set is rebuilt while empty, so a lookup made before ObjectDB has items is
			// retried later.
			if (_names == null || _names.Count == 0)
			{
				_names = new HashSet<string>();
				foreach (GameObject g in ObjectDB.instance.m_items)
				{
					if (g != null && g.name.StartsWith("AdvancedBackpack", StringComparison.Ordinal)
						&& g.GetComponent<ItemDrop>() is ItemDrop d) _names.Add(d.m_itemData.m_shared.m_name);
				}
			}
			return _names.Contains(name);
		}

		// Count of items a pack holds in its saved inventories: "adv_bpx"
		// always, "adv_bp" only while the pack isn't equipped.
		internal static int Held(ItemDrop.ItemData it)
		{
			if (!IsPack(it)) return 0;
			int n = Count(it, "adv_bpx");
			if (!it.m_equipped) n += Count(it, "adv_bp");
			return n;
		}

		// A key it HOLDS that won't read back = not empty. Collapsing a failed
		// read to zero would answer "gone" for a pack that could still be holding items.
		private static int Count(ItemDrop.ItemData it, string key)
		{
			// A missing or empty value counts as zero.
			if (!it.m_customData.TryGetValue(key, out string v) || string.IsNullOrEmpty(v)) return 0;
			try
			{
				// This is a scratch inventory, used only to parse the saved package.
				var inv = new Inventory("", null, 8, 32);
				inv.Load(new ZPackage(v));
				// Stack sizes are summed, so three stacks of 20 give 60, not 3.
				return inv.GetAllItems().Sum(i => i.m_stack);
			}
			catch (Exception e)
			{
				Log.Warn($"Advanced_Backpacks: {key} unreadable ({e.Message}), treated as not empty");
				// 1 is the smallest count that isn't empty.
				return 1;
			}
		}
	}
}
