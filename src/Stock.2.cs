using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
	/// <summary>Crafting and building from chests that are near the player. One scan per frame feeds both, off a list
	/// of containers kept across frames and refreshed every two seconds.</summary>
	internal static class Stock
	{
		private static readonly System.Func<Container, long, bool> Access = HarmonyLib.AccessTools.MethodDelegate<System.Func<Container, long, bool>>(HarmonyLib.AccessTools.Method(typeof(Container), "CheckAccess"));
		private static readonly HarmonyLib.AccessTools.FieldRef<Container, ZNetView> View = HarmonyLib.AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

		private static readonly List<Container> _all = new List<Container>();
		private static readonly List<Container> _near = new List<Container>();
		private static readonly Dictionary<string, int> _totals = new Dictionary<string, int>();
		private static float _scanAt = -99f;
		private static int _nearFrame = -1;
		/// <summary>
		/// Plugin IDs of other mods that pay from chests; any of them being loaded switches ours
		/// off.
		/// </summary>
		private static readonly string[] Others = { "Azumatt.AzuCraftyBoxes", "aedenthorn.CraftFromContainers" };

		/// <summary>True while the place preview is being built up - its valid copies only, never the placement ghost.</summary>
		internal static bool Building;

		/// <summary>The toggle that matches what is being counted: taking for crafting, or to pay for the build - and
		/// never while another mod pays from chests.</summary>
		internal static bool On => !Other && (Building ? Cfg.BuildFromChests.Value : Cfg.CraftFromChests.Value);

		// Their API, found by name once and cached - the mod is never referenced, so it need not be installed.
		/// <summary>What is in their chests near the player, counted through their API with their range. The nearby list
		/// is fetched once a frame and each item's count is cached for that frame.</summary>
		private static int OtherCount(Player p, string name)
		{
			// The API lookup runs once per session; if it fails, _apiBad turns counting off for
			// good rather than retrying each frame.
			if (!_apiLooked)
			{
				_apiLooked = true;
				var api = Types.Find("AzuCraftyBoxes.API");
				_nearby = api?.GetMethod("GetNearbyContainers")?.MakeGenericMethod(typeof(Player));
				_count = api?.GetMethod("CountItemInContainer");
				_canPull = api?.GetMethod("CanItemBePulled", new System.Type[] { typeof(string), typeof(string) });
				_prefabName = Types.Find("AzuCraftyBoxes.IContainers.IContainer")?.GetMethod("GetPrefabName");
				_prevent = HarmonyLib.AccessTools.Method(Types.Find("AzuCraftyBoxes.Util.Functions.MiscFunctions"), "ShouldPrevent");
				// Warned once per session when their API is missing.
				if (_nearby == null || _count == null) { _apiBad = true; Log.Warn("AzuCraftyBoxes: its API was not found, the crafting panel counts the bag only (it still takes from chests)"); }
			}
			// After a failure only the count shown from their chests is given up; the taking is
			// left to them.
			if (_apiBad) return 0;
			try
			{
				// Their own guard against pulling; when it says prevent, their chests count as 0.
				if (_prevent != null && (bool)_prevent.Invoke(null, null)) return 0;
				if (_nearbyFrame != Time.frameCount)
				{
					_nearbyFrame = Time.frameCount;
					if (!_rangeLooked)
					{ _rangeLooked = true; _range = HarmonyLib.AccessTools.Field(Types.Find("AzuCraftyBoxes.AzuCraftyBoxesPlugin"), "mRange")?.GetValue(null) as ConfigEntryBase; }
					ConfigEntryBase r = _range;
					// BoxedValue is converted so their range works whatever numeric type their
					// setting holds.
					float range = r != null ? System.Convert.ToSingle(r.BoxedValue) : Cfg.StackRange.Value;
					// Their range when it can be read, ours otherwise.
					Plugin.Timed("azu.nearby", () => { _nearbyList = _nearby.Invoke(null, new object[] { p, range }) as System.Collections.IList; });
					// The per-item counts hold only for the list fetched this frame, so they are
					// cleared with it.
					_otherCounts.Clear();
				}
				// One item is asked for many times a frame: theirs is asked once a frame per item, then answered from there.
				if (_otherCounts.TryGetValue(name, out int hit)) return hit;
				if (_nearbyList == null || _nearbyList.Count == 0) return 0;
				var prefab = PrefabOf(name);
				int n = 0;
				Plugin.Timed("azu.count", () =>
				{
					foreach (var c in _nearbyList)
					{
						if (c == null) continue;
						// Their own can-be-pulled gate, so a locked chest stays locked in here too.
						if (_canPull == null || _prefabName == null || prefab == null || (bool)_canPull.Invoke(null, new object[] { (string)_prefabName.Invoke(c, null), prefab })) n += (int)_count.Invoke(null, new object[] { c, name });
					}
				});
				_otherCounts[name] = n; return n;
			}
			catch (Exception e) { _apiBad = true; Log.Warn("AzuCraftyBoxes: counting its chests failed (" + e.GetType().Name + "), the crafting panel counts the bag only (it still takes from chests)"); return 0; }
		}

		private static readonly Dictionary<string, string> _prefabOf = new Dictionary<string, string>();
		/// <summary>
		/// Maps a shared name to its prefab name by a linear walk of ObjectDB; misses are cached as
		/// null too, so the walk happens once per name.
		/// </summary>
		private static string PrefabOf(string sharedName)
		{
			if (_prefabOf.TryGetValue(sharedName, out var p)) return p;
			p = null;
			foreach (var go in ObjectDB.instance.m_items)
			{
				var it = go != null ? go.GetComponent<ItemDrop>() : null;
				if (it != null && it.m_itemData.m_shared.m_name == sharedName) { p = go.name; break; }
			}
			_prefabOf[sharedName] = p;
			return p;
		}

		/// <summary>True when another mod that pays from chests is installed - then ours steps aside.</summary>
		internal static bool Other
		{
			get
			{
				if (_other != null) return _other.Value;
				var found = Array.Find(Others, BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey);
				// While nothing is found and startup has not finished, no answer is cached, since
				// plugins may still be loading; a miss is cached only after Epic.Started.
				if (found == null && !Epic.Started) return false;
				if (found != null) Log.Warn(found + " is installed: it pays for crafts and builds from chests, PriteVel's own steps aside (only one mod may pay)");
				_other = found != null;
				return _other.Value;
			}
		}

		/// <summary>The cached installed-or-not answer; it does not change while the game runs.</summary>
		private static bool? _other;

		// Their API and range, looked up once; their nearby list, cached a frame at a time.
		private static System.Reflection.MethodInfo _nearby, _count, _canPull, _prefabName, _prevent;
		private static bool _apiLooked, _apiBad;
		private static ConfigEntryBase _range;
		private static bool _rangeLooked;
		private static int _nearbyFrame = -1;
		private static System.Collections.IList _nearbyList;
		private static readonly Dictionary<string, int> _otherCounts = new Dictionary<string, int>();

		/// <summary>Every usable container near the player, measured where they stand. The world is rescanned at most
		/// once every two seconds and the result is returned from cache within the frame.</summary>
		private static List<Container> Near(Player p)
		{
			// Several callers in a frame share one pass; writers reset _nearFrame to -1 to force a
			// fresh pass.
			if (_nearFrame == Time.frameCount) return _near;
			_nearFrame = Time.frameCount;
			// The container set changes when one is built or destroyed - not every frame.
			if (Time.unscaledTime - _scanAt > 2f)
			{
				_scanAt = Time.unscaledTime; _all.Clear();
				_all.AddRange(UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None));
			}
			_near.Clear();
			_totals.Clear();
			float r = Cfg.StackRange.Value; float rr = r * r;
			long me = p.GetPlayerID(); Vector3 at = p.transform.position;
			foreach (var c in _all)
			{
				if (c == null || c.GetInventory() == null || c.GetComponentInParent<Player>() != null) continue; // player inventory marker / the player's own backpack
				if ((c.transform.position - at).sqrMagnitude > rr) continue;
				var view = View(c); if (view == null || !view.IsValid()) continue;
				var z = view.GetZDO();
				// Chests flagged out of crafting, locked to this player, or in a ward that refuses
				// them are left out.
				if (z.GetString("elrivia.nocraft", "") == "1" || !Access(c, me) || !Ward(c)) continue;
				// Unless we own it: not one somebody else has open, nor one on a ship or cart.
				bool moving = c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null;
				// Another client's open chest, or one riding a ship or cart, could change under
				// us, so it is used only when we own it.
				if (!view.IsOwner() && (z.GetInt(ZDOVars.s_inUse, 0) == 1 | moving)) continue;
				_near.Add(c);
			}
			// The world level, once - items from a lower level are not counted.
			int lvl = Game.m_worldLevel;
			foreach (var c in _near)
				foreach (var it in c.GetInventory().GetAllItems())
				{
					// Items below the world level are left out here, and TakeOne skips them the
					// same way, so what is counted can be taken.
					if (it.m_worldLevel < lvl) continue;
					_totals.TryGetValue(it.m_shared.m_name, out int n); _totals[it.m_shared.m_name] = n + it.m_stack;
				}
			return _near;
		}

		/// <summary>
		/// The inventory's save hook is not public; TableSave calls it to get an edited chest
		/// saved.
		/// </summary>
		private static readonly Action<Inventory, bool, bool> InvChanged = HarmonyLib.AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(HarmonyLib.AccessTools.Method(typeof(Inventory), "Changed"));

		/// <summary>The usable chests around a given spot and range, rather than around the player.</summary>
		internal static void Around(Vector3 at, float range, long me, List<Container> into)
		{
			into.Clear();
			if (Time.unscaledTime - _scanAt > 2f)
			{ _scanAt = Time.unscaledTime; _all.Clear(); _all.AddRange(UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)); }
			float rr = range * range;
			foreach (var c in _all)
			{
				if (c == null || c.GetInventory() == null || c.GetComponentInParent<Player>() != null) continue;
				if ((c.transform.position - at).sqrMagnitude > rr) continue;
				var view = View(c); if (view == null || !view.IsValid()) continue;
				var z = view.GetZDO();
				if (z.GetString("elrivia.nocraft", "") == "1" || !Access(c, me) || !Ward(c)) continue;
				bool moving = c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null;
				if (!view.IsOwner() && (z.GetInt(ZDOVars.s_inUse, 0) == 1 || moving)) continue;
				into.Add(c);
			}
		}

		/// <summary>True when the private area it is in lets this player take.</summary>
		internal static bool Ward(Container c) =>
			!c.m_checkGuardStone || PrivateArea.CheckAccess(c.transform.position, 0f, false, false);

		/// <summary>Takes one unlocked item of this name from the chest; true when one was removed.</summary>
		internal static bool TakeOne(Container c, string name)
		{
			var nv = View(c);
			if (nv == null || !nv.IsValid()) return false;
			var inv = c.GetInventory();
			int lvl = Game.m_worldLevel;
			foreach (var it in inv.GetAllItems())
				if (it.m_shared.m_name == name && it.m_worldLevel >= lvl && !ChestPanel.IsLockedIn(c, it.m_gridPos.x, it.m_gridPos.y))
				{ if (!nv.IsOwner()) nv.ClaimOwnership(); return inv.RemoveItem(it, 1); }
			return false;
		}


		/// <summary>Whether a requirement counts at the current station - the vanilla rule, kept in one place so it can
		/// never differ between the check and the take.</summary>
		internal static bool Applies(Player p, Piece.Requirement r)
		{
			if (r == null || r.m_resItem == null) return false;
			var station = p != null ? p.GetCurrentCraftingStation() : null;
			// At an upgrade station only upgrade requirements count; with no station only the
			// others do.
			return station != null ? station.m_upgrader == r.m_upgraderResource : !r.m_upgraderResource;
		}

		/// <summary>How much of this item is in the chests near the player - for the rows around the hammer, and the cost check.</summary>
		internal static int InChests(Player p, string name)
		{
			if (p == null) return 0;
			// With another mod installed its count is used even when our own toggles are off.
			if (Other) return OtherCount(p, name);
			if (!On) return 0;
			Near(p);
			return _totals.TryGetValue(name, out int n) ? n : 0;
		}

		/// <summary>The bag plus the chests near the player.</summary>
		internal static int Count(Player p, string name) =>
			p == null ? 0 : p.GetInventory().CountItems(name, -1, true) + InChests(p, name);

		/// <summary>Takes from the bag first, then from the chests near the player; warns when not all could be taken.</summary>
		internal static void Remove(Player p, string name, int amount, int quality)
		{
			var inv = p.GetInventory();
			// Quality -1 would match any quality; here the given quality limits both bag and
			// chests.
			int fromBag = Mathf.Min(inv.CountItems(name, quality, true), amount);
			if (fromBag > 0) { inv.RemoveItem(name, fromBag, quality, true); amount -= fromBag; }
			if (amount <= 0 || !On) return;
			foreach (var c in Near(p))
			{
				if (amount <= 0) break;
				var cinv = c.GetInventory();
				int take = Mathf.Min(cinv.CountItems(name, quality, true), amount);
				if (take <= 0) continue;
				var view = View(c);
				// Access and the ward are checked again, since either may have changed since Near
				// ran this frame.
				if (!Ward(c) || !Access(c, p.GetPlayerID())) continue;
				if (!view.IsOwner()) view.ClaimOwnership();
				cinv.RemoveItem(name, take, quality, true); amount -= take;
			}
			// Totals cached this frame are stale once items are taken, so the next call rescans.
			_nearFrame = -1;
			if (amount > 0) Log.Warn($"stock: {amount} x {name} could not be taken (gone meanwhile)");
		}

		// --- The station panel's shelf ----------------------------------------
		// The same walk and the same totals the hammer reads, so the crafting panel and the place preview agree.

		/// <summary>The stackable, unlocked items in the chests near the player.</summary>
		internal static List<ItemDrop.ItemData> TableItems()
		{
			var all = new List<ItemDrop.ItemData>();
			var p = Player.m_localPlayer;
			if (p == null || !On) return all;
			int lvl = Game.m_worldLevel;
			foreach (var c in Near(p))
				foreach (var it in c.GetInventory().GetAllItems())
				{
					// Single items such as tools and gear are left off the shelf, as are locked
					// cells and lower-level items.
					if (it.m_shared.m_maxStackSize <= 1 || it.m_worldLevel < lvl || ChestPanel.IsLockedIn(c, it.m_gridPos.x, it.m_gridPos.y)) continue;
					all.Add(it);
				}
			return all;
		}

		internal static int TableCount(string name) => Player.m_localPlayer != null && On ? InChests(Player.m_localPlayer, Shared(name)) : 0;

		/// <summary>Resolves a prefab name to the item's shared name; names starting with "$" pass through.</summary>
		private static string Shared(string n) => n != null && !n.StartsWith("$") ? (ObjectDB.instance?.GetItemPrefab(n)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? n) : n;
		internal static int TableTake(string name, int amount)
		{
			var p = Player.m_localPlayer;
			if (p == null || !On || amount <= 0) return 0;
			name = Shared(name); // the counters below are keyed on the item's shared name
			int done = 0;
			foreach (var c in Near(p))
			{
				if (done >= amount) break;
				var inv = c.GetInventory();
				// Counts any quality (-1), so the shelf pays with whatever quality is present.
				int take = Mathf.Min(inv.CountItems(name, -1, true), amount - done);
				if (take <= 0 || !Ward(c) || !Access(c, p.GetPlayerID())) continue;
				// One ownership claim per chest, then everything needed from it in one removal.
				var view = View(c);
				if (!view.IsOwner()) view.ClaimOwnership();
				inv.RemoveItem(name, take, -1, true); done += take;
			}
			_nearFrame = -1;
			return done;
		}

		/// <summary>Takes up to the amount from this exact stack, from the nearby chest that holds it.</summary>
		internal static int TableTakeExact(ItemDrop.ItemData it, int amount)
		{
			var c = Holder(it);
			if (c == null || amount <= 0) return 0;
			var view = View(c);
			if (!view.IsOwner()) view.ClaimOwnership();
			// Takes no more than the stack holds; asking 10 from a stack of 6 takes and returns 6.
			int n = Mathf.Min(amount, it.m_stack);
			c.GetInventory().RemoveItem(it, n);
			_nearFrame = -1;
			return n;
		}

		/// <summary>Marks the holding chest's inventory as changed, when this client owns it.</summary>
		internal static bool TableSave(ItemDrop.ItemData it)
		{
			var c = Holder(it);
			var v = c != null ? View(c) : null;
			// Only the owner may save the chest; when false, the caller knows the change was not
			// saved.
			if (v == null || !v.IsOwner()) return false;
			InvChanged(c.GetInventory(), false, false);
			return true;
		}

		private static Container Holder(ItemDrop.ItemData it)
		{
			var p = Player.m_localPlayer;
			if (p == null || it == null) return null;
			// Only chests that pass Near's filters this frame are searched, so an item held
			// elsewhere yields null.
			foreach (var c in Near(p)) if (c.GetInventory().ContainsItem(it)) return c;
			return null;
		}
	}
}
