using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;


// Three rows under the normal ones, for food, tools and mead, each slot with
// its own rebindable key.
namespace PriteVel
{
	// Which items each row takes, where the rows sit, and the slot keys that
	// use what is in them.
	internal static class SpecialRows
	{
		internal static readonly string[] Names = { "FOOD", "TOOLS", "MEADS" };
		// Three rows, six slots at most. Food and mead use three.
		internal const int Count = 3, Width = 6, Rows = 4, ShortWidth = 3;
		internal static ConfigEntry<KeyboardShortcut>[,] Keys;

		// Where the rows start. On, under the grown grid. Off, under the
		// normal rows of whichever mod holds the slots.
		internal static bool On => !SlotHost.Other;
		internal static int Start => On ? ExtraRows.Base + ExtraRows.Extra.Value
			: (Es.Drives ? (Es.NormalRows) : Azu.NormalRows);
		internal static int EqRow => Start + Count;
		internal static bool Is(Inventory inv, int y)
			=> On && IsPlayer(inv) && y >= Start && y < Start + Rows;
		// Tools get the full width, food and mead three slots.
		internal static int RowWidth(int band) => band == 1 ? Width : ShortWidth;


		internal static bool IsPlayer(Inventory inv)
			=> inv != null && Player.m_localPlayer != null
				&& inv == Player.m_localPlayer.GetInventory();
		// Tools, torches, build tools, pickaxes, axes and fishing rods belong
		// on the tools row.
		internal static bool IsTool(ItemDrop.ItemData it)
			=> it != null && (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
				|| it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch
				|| it.m_shared.m_buildPieces != null
				|| it.m_shared.m_skillType == Skills.SkillType.Pickaxes
				|| it.m_shared.m_skillType == Skills.SkillType.Axes
				|| it.m_shared.m_skillType == global::Skills.SkillType.Fishing);
		// Which row an item belongs under. Food goes on the food row, other
		// consumables on the mead row, the tools row takes anything.
		internal static bool Accepts(int row, ItemDrop.ItemData it)
		{
			if (it == null) return false;
			var s = it.m_shared;
			bool eats = s.m_itemType == ItemDrop.ItemData.ItemType.Consumable
				&& (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);
			switch (row)
			{
				case 0: return eats;
				case 1: return true;
				case 2: return s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && !eats;
				default: return false;
			}
		}

		// Six keys per row, rebindable.
		internal static void BindKeys(ConfigFile c)
		{
			Keys = new ConfigEntry<KeyboardShortcut>[Count, Width];
			// Row 0 is bare keys, row 1 takes alt, row 2 takes shift.
			var row = new KeyCode[] { KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B, KeyCode.N };
			// Food and mead defaults cover slots 1 to 3 only, tools all six. Every other slot
			// defaults to KeyCode.None, which Pressed and Claim skip.
			KeyboardShortcut Def(int r, int t) => r == 0 && t < 3
				? new KeyboardShortcut(row[t])
				: (r == 2 && t < 3
					? new KeyboardShortcut(row[t], KeyCode.LeftShift)
					: (r == 1 && t < row.Length
						? new KeyboardShortcut(row[t], KeyCode.LeftAlt)
						: new KeyboardShortcut(KeyCode.None)));
			string[] who = { "Food", "Tool", "Mead" };
			for (int r = 0; r < Count; r++)
				for (int t = 0; t < Width; t++)
					Keys[r, t] = c.Bind("Keys", who[r] + "Slot" + (t + 1), Def(r, t),
						"Uses the item in " + who[r].ToLowerInvariant() + " slot " + (t + 1) + ".");
			// Configs still on the old defaults, mead on bare Z, X, C and
			// nothing else bound, take the new ones.
			bool old = true;
			for (int r = 0; r < Count && old; r++)
				for (int t = 0; t < Width && old; t++)
				{
					var k = Keys[r, t].Value;
					old = k.MainKey == (r == 2 && t < 3 ? row[t] : KeyCode.None) && !k.Modifiers.Any();
				}
			// Only a config where every key matches the old layout (mead slots 1 to 3 on bare Z,
			// X, C, all else None with no modifiers) is reset. One changed key keeps the user's
			// whole set.
			if (old)
				for (int r = 0; r < Count; r++)
					for (int t = 0; t < Width; t++)
						Keys[r, t].Value = Def(r, t);
			// Mead on bare V, B, N goes back to its defaults too.
			bool vbn = true;
			for (int t = 0; t < 3; t++)
			{
				var k = Keys[2, t].Value;
				// All three mead keys must sit on bare V, B, N in order before any is reset. A
				// partial match leaves them as they are.
				vbn &= k.MainKey == row[t + 3] && !k.Modifiers.Any();
			}
			if (vbn)
				for (int t = 0; t < 3; t++)
					Keys[2, t].Value = Def(2, t);
		}

		// Slot keys use what sits in their slot, unless a menu, the chat or
		// a text field has the keyboard.
		internal static void TickKeys()
		{
			var p = Player.m_localPlayer;
			if (!On && !Es.Drives || Keys == null || p == null || InventoryGui.IsVisible()
				|| Menu.IsVisible() || Chat.instance != null && Chat.instance.HasFocus()
				|| global::Console.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen()) return;
			for (int r = 0; r < Count; r++)
				for (int t = 0; t < RowWidth(r); t++)
				{
					// With the rows off, only the mead row is served, through the other mod's
					// slots.
					if (!On && r != 2) continue;
					if (!Pressed(Keys[r, t].Value)) continue;
					var it = Item(p, r, t, out var from);
					if (it != null) p.UseItem(from, it, true);
				}
		}

		// Keys held as slot keys, and the game buttons they silence while held.
		static readonly HashSet<KeyCode> _latched = new HashSet<KeyCode>();
		static readonly HashSet<string> _blocked = new HashSet<string>();
		static readonly Dictionary<KeyCode, string[]> _names = new Dictionary<KeyCode, string[]>();
		static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>> Buttons
			= AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons");
		static readonly System.Reflection.MethodInfo ToPath
			= AccessTools.Method(typeof(ZInput), "KeyCodeToPath");

		// Whether a game button is silenced by a held slot key. Worked out
		// once per input update.
		internal static bool Blocks(string name)
		{
			if (!On && !Es.Drives || Keys == null || name == null) return false;
			var frame = InputState.updateCount;
			// The claim is rebuilt once per Input System update, however many button lookups that
			// update makes. _frame starts at uint.MaxValue so the first call always rebuilds.
			if (frame != _frame) { _frame = frame; Claim(); }
			return _blocked.Count > 0 && _blocked.Contains(name);
		}

		static void Claim()
		{
			_blocked.Clear();
			// Keys no longer held are let go.
			_latched.RemoveWhere(k => !ZInput.GetKey(k, false));
			var p = Player.m_localPlayer;
			// With no local player nothing can be claimed, so every latch is dropped.
			if (p == null) { _latched.Clear(); return; }
			for (int r = 0; r < Count; r++)
				for (int t = 0; t < RowWidth(r); t++)
				{
					if (!On && r != 2) continue;
					var k = Keys[r, t].Value;
					if (k.MainKey == KeyCode.None || _latched.Contains(k.MainKey)) continue;
					if (!ZInput.GetKey(k.MainKey, false) || !Mods(k)) continue;
					// Bare keys are only claimed while their slot holds an item.
					if (!k.Modifiers.Any() && Item(p, r, t, out _) == null) continue;
					if (_latched.Add(k.MainKey) && Dev.Build)
						Log.Info("slot keys: " + k + " claims " + k.MainKey);
				}
			foreach (var k in _latched)
				foreach (var a in ButtonsOn(k))
					_blocked.Add(a);
		}

		// Which ZInput buttons are bound to a key, found by comparing input
		// paths. Cached per key.
		static string[] ButtonsOn(KeyCode key)
		{
			if (_names.TryGetValue(key, out var cached)) return cached;
			var names = new List<string>();
			var buttons = ZInput.instance != null ? Buttons(ZInput.instance) : null;
			// Each ZInput button's path is compared to the key's own path. A missing method or
			// empty path blocks nothing for that key, and that empty result is cached too.
			var path = ToPath?.Invoke(null, new object[] { key, false }) as string;
			if (buttons != null && !string.IsNullOrEmpty(path))
				foreach (var b in buttons)
				{
					// Gamepad buttons are never matched against a keyboard key.
					if (b.Key.StartsWith("Joy")) continue;
					string bound;
					try { bound = b.Value.GetActionPath(true); }
					catch { continue; }
					if (string.Equals(bound, path, StringComparison.OrdinalIgnoreCase))
						names.Add(b.Key);
				}
			if (Dev.Build) Log.Info("slot keys: " + key + " (" + path
				+ ") blocks " + string.Join(", ", names));
			// The cache never expires, so buttons rebound after the first lookup keep their old
			// result.
			return _names[key] = names.ToArray();
		}

		static uint _frame = uint.MaxValue;

		// How much a shortcut's modifiers weigh, shift one and the others two,
		// or -1 when one of them is not held.
		static int Score(KeyboardShortcut k)
		{
			int s = 0;
			foreach (var m in k.Modifiers)
			{
				// A left modifier also counts when the right one is held, so either Shift, Alt or
				// Ctrl works.
				if (!(ZInput.GetKey(m, false) || m == KeyCode.LeftAlt && ZInput.GetKey(KeyCode.RightAlt, false)
					|| m == KeyCode.LeftShift && ZInput.GetKey(KeyCode.RightShift, false)
					|| m == KeyCode.LeftControl && ZInput.GetKey(KeyCode.RightControl, false))) return -1;
				// Example: alt+X scores 2, shift+X 1, bare X 0. With alt held, alt+X beats both of
				// the others.
				s += m == KeyCode.LeftShift || m == KeyCode.RightShift ? 1 : 2;
			}
			return s;
		}
		// Among shortcuts on the same key whose modifiers are all held, the
		// one with the highest score wins.
		static bool Mods(KeyboardShortcut k)
		{
			int mine = Score(k);
			if (mine < 0) return false;
			for (int r = 0; r < Count; r++)
				for (int t = 0; t < Width; t++)
				{
					var o = Keys[r, t].Value;
					// Ties do not exclude each other, so two shortcuts with the same key and the
					// same score both fire.
					if (o.MainKey == k.MainKey && Score(o) is var n && n > mine) return false;
				}
			return true;
		}

		static bool Pressed(KeyboardShortcut k)
			=> k.MainKey != KeyCode.None && ZInput.GetKeyDown(k.MainKey, false) && Mods(k);

		static ItemDrop.ItemData Item(Player p, int r, int i, out Inventory from)
		{
			// With the rows off, only the mead keys work, on the first three
			// cells of row 4 in the other mod's slots.
			from = On ? p.GetInventory() : ModSlots.For(p);
			if (from == null) return null;
			// Row 4 and the first three columns are fixed cells in the other mod's inventory.
			if (!On) return r == 2 && i < 3 ? from.GetItemAt(i, 4) : null;
			return from.GetItemAt(i, Start + r);
		}
	}

	// While a slot key is held, the game buttons bound to its key read as not
	// pressed, so a slot key does not also trigger the game's own action.
	[HarmonyPatch(typeof(ZInput))]
	static class SlotKeysBlock
	{
		static float _said;
		[HarmonyPrefix, HarmonyPatch(nameof(ZInput.GetButtonDown))]
		static bool Down(string name, ref bool __result) => Let(name, ref __result);
		[HarmonyPrefix, HarmonyPatch(nameof(ZInput.GetButton))]
		static bool Held(string name, ref bool __result) => Let(name, ref __result);
		[HarmonyPrefix, HarmonyPatch(nameof(ZInput.GetButtonUp))]
		static bool Up(string name, ref bool __result) => Let(name, ref __result);
		// Button state lookups go through the same check.
		[HarmonyPrefix, HarmonyPatch("TryGetButtonState")]
		static bool Lookup(string name, ref bool __result) => Let(name, ref __result);

		// `name` is the game's button name (e.g. "Inventory" for Tab, "Jump" for
		// Space). Block exactly the buttons the claimed key is bound to, nothing
		// else.
		static bool Let(string name, ref bool __result)
		{
			if (!SpecialRows.Blocks(name)) return true;
			// Returning false skips the game's method, so a blocked button reads as not pressed in
			// every query.
			__result = false;
			// Logging is rate-limited to once per half second because these prefixes run every
			// frame.
			if (Dev.Build && Time.unscaledTime - _said > 0.5f)
			{ _said = Time.unscaledTime; Log.Info("slot keys: blocked " + name); }
			return false;
		}
	}

}
