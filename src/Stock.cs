using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace PriteVel
{
    /// <summary>
    /// What lies in the boxes nearby, counted. It is what the crafting panel shows
    /// and what a craft, an upgrade or a build takes: the bag first, then what is
    /// stacked at hand. Only owned, reachable and unsealed boxes count; ships and
    /// wagons carried along, ones in use by others, and sealed ones are no supply.
    /// </summary>
    internal static class Stock
    {
        /// <summary>Set while building asks, so the build switch applies instead of the craft switch.</summary>
        internal static bool Building;

        /// <summary>
        /// Null until decided; see Other.
        /// </summary>
        private static System.Nullable<bool> _other;
        private static System.Reflection.MethodInfo _nearby;
        private static System.Reflection.MethodInfo _count;
        private static System.Reflection.MethodInfo _canPull;
        private static System.Reflection.MethodInfo _prefabName;
        private static System.Reflection.MethodInfo _prevent;
        private static bool _apiLooked;
        /// <summary>
        /// Once set, the other mod's counting is not tried again this session.
        /// </summary>
        private static bool _apiBad;
        private static ConfigEntryBase _range;
        private static bool _rangeLooked;
        private static System.Collections.IList _nearbyList;
        private static float _saidAt;

        private static System.Reflection.MethodInfo _povNow;
        private static System.Reflection.MethodInfo _povChests;
        private static System.Reflection.MethodInfo _povIn;
        private static bool _povLooked;

        /// <summary>
        /// Whether the nearby boxes count: off while another mod pays from chests,
        /// otherwise the build or the craft switch.
        /// </summary>
        internal static bool On
        {
            get
            {
                if (Other)
                {
                    // Another mod pays from chests; counting them here too would count them twice.
                    return false;
                }
                return Building ? Cfg.BuildFromChests.Value : Cfg.CraftFromChests.Value;
            }
        }

        /// <summary>
        /// Mods that count and take from nearby chests themselves; with one of them
        /// installed, this mod's own chest paying steps aside.
        /// </summary>
        private static readonly string[] Others =
        {
            "Azumatt.AzuCraftyBoxes", "aedenthorn.CraftFromContainers", "treextr.pathofvalheiman"
        };

        // Crafty Boxes' nearby list is fetched once per frame, and the counts
        // made from it are kept for that frame.
        private static int _nearbyFrame = -1;
        /// <summary>
        /// Maps a shared name to a prefab name. A miss is cached as null so the prefab scan is not
        /// repeated.
        /// </summary>
        private static readonly Dictionary<string, string> _prefabOf = new Dictionary<string, string>();
        private static readonly Dictionary<string, int> _otherCounts = new Dictionary<string, int>();
        private static readonly Action<Inventory, bool, bool> InvChanged =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));

        private static int OtherCount(Player p, string name)
        {
            if (!_apiLooked)
            {
                _apiLooked = true;
                Type api = Types.Find("AzuCraftyBoxes.API");
                _nearby = api?.GetMethod("GetNearbyContainers")?.MakeGenericMethod(typeof(Player));
                _count = api?.GetMethod("CountItemInContainer");
                _canPull = api?.GetMethod("CanItemBePulled", new[] { typeof(string), typeof(string) });
                _prefabName = Types.Find("AzuCraftyBoxes.IContainers.IContainer")?.GetMethod("GetPrefabName");
                _prevent = AccessTools.Method(Types.Find("AzuCraftyBoxes.Util.Functions.MiscFunctions"), "ShouldPrevent");
                if (_nearby == null || _count == null)
                {
                    _apiBad = true;
                    Log.Warn("AzuCraftyBoxes: its API was not found, the crafting panel counts the bag only"
                        + " (it still takes from chests)");
                }
            }
            if (_apiBad)
            {
                return 0;
            }
            try
            {
                // Its own check for whether pulling from chests is prevented right now.
                if (_prevent != null && (bool)_prevent.Invoke(null, null))
                {
                    return 0;
                }
                // The other mod's nearby list and the counts from it are refreshed on the first
                // call of each frame.
                if (_nearbyFrame != Time.frameCount)
                {
                    _nearbyFrame = Time.frameCount;
                    if (!_rangeLooked)
                    {
                        _rangeLooked = true;
                        // The other mod's own range is used so counts match what it will take.
                        // Without it, this mod's range applies.
                        _range = AccessTools.Field(Types.Find("AzuCraftyBoxes.AzuCraftyBoxesPlugin"), "mRange")
                            ?.GetValue(null) as ConfigEntryBase;
                    }
                    float radius = _range != null ? Convert.ToSingle(_range.BoxedValue) : Cfg.StackRange.Value;
                    Plugin.Timed("azu.nearby", () =>
                        _nearbyList = _nearby.Invoke(null, new object[] { p, radius }) as System.Collections.IList);
                    _otherCounts.Clear();
                }
                int hit;
                if (_otherCounts.TryGetValue(name, out hit))
                {
                    return hit;
                }
                if (_nearbyList == null || _nearbyList.Count == 0)
                {
                    return 0;
                }
                string prefab = PrefabOf(name);
                int n = 0;
                Plugin.Timed("azu.count", () =>
                {
                    foreach (object box in _nearbyList)
                    {
                        // A chest counts unless the other mod says this item may not be pulled
                        // from it. If its filter methods or the prefab name are missing, every
                        // chest counts.
                        if (box != null && (_canPull == null || _prefabName == null || prefab == null
                            || (bool)_canPull.Invoke(null, new object[] { (string)_prefabName.Invoke(box, null), prefab })))
                        {
                            n += (int)_count.Invoke(null, new object[] { box, name });
                        }
                    }
                });
                _otherCounts[name] = n;
                return n;
            }
            catch (Exception e)
            {
                // Any failure disables this count for the rest of the session.
                _apiBad = true;
                Log.Warn("AzuCraftyBoxes: counting its chests failed (" + e.GetType().Name
                    + "), the crafting panel counts the bag only (it still takes from chests)");
                return 0;
            }
        }

        private static string PrefabOf(string sharedName)
        {
            string p;
            if (_prefabOf.TryGetValue(sharedName, out p))
            {
                return p;
            }
            p = null;
            // First matching item prefab wins.
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_name == sharedName)
                {
                    p = prefab.name;
                    break;
                }
            }
            _prefabOf[sharedName] = p;
            return p;
        }

        /// <summary>The installed mod that counts and takes from boxes, if one is.</summary>
        internal static string OtherGuid
        {
            // If several are installed, the first in the Others order is named.
            get { return Other ? Array.Find(Others, Chainloader.PluginInfos.ContainsKey) : null; }
        }

        internal static bool Other
        {
            get
            {
                if (_other.HasValue)
                {
                    return _other.Value;
                }
                string found = Array.Find(Others, Chainloader.PluginInfos.ContainsKey);
                // Before the game has started the other mods may not be loaded yet,
                // so a miss is not remembered until then.
                if (found == null && !Epic.Started)
                {
                    return false;
                }
                if (found != null)
                {
                    Log.Warn(found + " is installed: it pays for crafts and builds from chests, PriteVel's own"
                        + " steps aside (only one mod may pay)");
                }
                _other = found != null;
                return _other.Value;
            }
        }

        /// <summary>
        /// Near and Around share this list, so a refresh by either serves both.
        /// </summary>
        private static readonly List<Container> _all = new List<Container>();
        private static readonly List<Container> _near = new List<Container>();
        private static readonly Dictionary<string, int> _totals = new Dictionary<string, int>();
        private static readonly Func<Container, long, bool> Access = AccessTools.MethodDelegate<Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), "CheckAccess"), null, true);
        private static readonly AccessTools.FieldRef<Container, ZNetView> View =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static float _scanAt = -99f;
        /// <summary>
        /// Near works once per frame. Takes reset this to -1 so the next read rescans.
        /// </summary>
        private static int _nearFrame = -1;

        private static List<Container> Near(Player p)
        {
            if (_nearFrame == Time.frameCount)
            {
                return _near;
            }
            _nearFrame = Time.frameCount;
            // The world's chests are gathered on a few seconds' cadence, not per
            // render: every crafting line and menu redraw asks where stock lies.
            if (Time.unscaledTime - _scanAt > 2f)
            {
                _scanAt = Time.unscaledTime;
                _all.Clear();
                _all.AddRange(UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None));
            }
            _near.Clear();
            _totals.Clear();
            float r = Cfg.StackRange.Value;
            // Distances are compared squared, so no square root is taken.
            float r2 = r * r;
            long me = p.GetPlayerID();
            Vector3 at = p.transform.position;
            foreach (Container c in _all)
            {
                if (c == null || c.GetInventory() == null || c.GetComponentInParent<Player>() != null)
                {
                    continue;
                }
                if ((c.transform.position - at).sqrMagnitude > r2)
                {
                    continue;
                }
                ZNetView nview = View(c);
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                ZDO zdo = nview.GetZDO();
                // A chest whose network data holds the no-craft flag as "1" is never stock.
                if (zdo.GetString("elrivia.nocraft", "") == "1")
                {
                    continue;
                }
                if (!Access(c, me) || !Ward(c))
                {
                    continue;
                }
                bool carried = c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null;
                // Chests this client does not own are skipped while in use or when carried on a
                // ship or wagon. Owned chests always pass this test.
                if (!nview.IsOwner() && (zdo.GetInt(ZDOVars.s_inUse, 0) == 1 || carried))
                {
                    continue;
                }
                _near.Add(c);
            }
            int wl = Game.m_worldLevel;
            foreach (Container c in _near)
            {
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                {
                    if (it.m_worldLevel >= wl && !AdvPacks.IsPack(it)) // a scaled item is no stock at any other level
                    {
                        int cur;
                        _totals.TryGetValue(it.m_shared.m_name, out cur);
                        // Totals sum stacks by shared name: stacks of 50 and 20 give 70.
                        _totals[it.m_shared.m_name] = cur + it.m_stack;
                    }
                }
            }
            return _near;
        }

        /// <summary>
        /// The boxes in reach of a given point that the given player may draw from,
        /// by the same rules as the nearby stock.
        /// </summary>
        internal static void Around(Vector3 at, float range, long me, List<Container> into)
        {
            // Unlike Near this has no per-frame cache and leaves _near and _totals untouched.
            into.Clear();
            if (Time.unscaledTime - _scanAt > 2f)
            {
                _scanAt = Time.unscaledTime;
                _all.Clear();
                _all.AddRange(UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None));
            }
            float r2 = range * range;
            foreach (Container c in _all)
            {
                if (c == null || c.GetInventory() == null || c.GetComponentInParent<Player>() != null)
                {
                    continue;
                }
                if ((c.transform.position - at).sqrMagnitude > r2)
                {
                    continue;
                }
                ZNetView nview = View(c);
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                ZDO zdo = nview.GetZDO();
                if (zdo.GetString("elrivia.nocraft", "") == "1" || !Access(c, me) || !Ward(c))
                {
                    continue;
                }
                bool carried = c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null;
                if (!nview.IsOwner() && (zdo.GetInt(ZDOVars.s_inUse, 0) == 1 || carried))
                {
                    continue;
                }
                into.Add(c);
            }
        }

        /// <summary>Takes one unlocked item of the given name out of a container, claiming it first.</summary>
        internal static bool TakeOne(Container c, string name)
        {
            ZNetView nview = View(c);
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            Inventory inv = c.GetInventory();
            int wl = Game.m_worldLevel;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // Only the first matching slot that is not locked is used; one item is taken from
                // it.
                if (it.m_shared.m_name == name && it.m_worldLevel >= wl && !ChestPanel.IsLockedIn(c, it.m_gridPos.x, it.m_gridPos.y))
                {
                    // Ownership is claimed before the removal so this client holds the chest's
                    // data when it changes.
                    if (!nview.IsOwner())
                    {
                        nview.ClaimOwnership();
                    }
                    return inv.RemoveItem(it, 1);
                }
            }
            return false;
        }

        internal static bool Ward(Container c)
        {
            // A chest passes if it ignores wards or the player has access at its position.
            return !c.m_checkGuardStone
                || PrivateArea.CheckAccess(c.transform.position, 0f, false, false);
        }

        /// <summary>Whether the stacked goods count for this recipe's price: base, or the upgrader's current tier.</summary>
        internal static bool Applies(Player p, Piece.Requirement r)
        {
            if (r == null || r.m_resItem == null)
            {
                return false;
            }
            // At a station, only requirements on the station's upgrade side count. Away from one,
            // only base requirements count.
            CraftingStation cs = p != null ? p.GetCurrentCraftingStation() : null;
            if (cs != null)
            {
                return cs.m_upgrader == r.m_upgraderResource;
            }
            return !r.m_upgraderResource;
        }

        internal static int InChests(Player p, string name)
        {
            if (p == null)
            {
                return 0;
            }
            // Order matters: Path of Valheiman is checked before the other-mod route, and this
            // mod's own totals come last.
            if (Pov.Installed)
            {
                return PovCount(p, name);
            }
            if (Other)
            {
                return OtherCount(p, name);
            }
            if (!On)
            {
                return 0;
            }
            Near(p);
            int n;
            return _totals.TryGetValue(name, out n) ? n : 0;
        }

        /// <summary>
        /// Path of Valheiman's chest count, read through its own methods: whether its
        /// chests are in use now, which chests, and how many of the item they hold.
        /// </summary>
        private static int PovCount(Player p, string name)
        {
            if (!_povLooked)
            {
                _povLooked = true;
                _povNow = AccessTools.Method(Types.Find("PassiveTree.CraftAttributes"), "ChestsNow");
                Type conv = Types.Find("PassiveTree.Conveniences");
                _povChests = AccessTools.Method(conv, "Chests", new[] { typeof(Player) });
                _povIn = AccessTools.Method(conv, "InBoxes");
                if (_povNow == null || _povChests == null || _povIn == null)
                {
                    Log.Warn("Path of Valheiman: its chest count was not found, the crafting panel counts"
                        + " the bag only (it still takes from chests)");
                }
            }
            if (_povNow == null || _povChests == null || _povIn == null)
            {
                return 0;
            }
            try
            {
                if (!(bool)_povNow.Invoke(null, new object[] { p, null }))
                {
                    return 0;
                }
                object chests = _povChests.Invoke(null, new object[] { p });
                return (int)_povIn.Invoke(null, new object[] { name, chests });
            }
            catch (Exception e)
            {
                Log.Warn("Path of Valheiman chest count: " + (e.InnerException ?? e).Message);
                // With this cleared, the null test above returns 0 from now on.
                _povNow = null; // after a failure it is not tried again
                return 0;
            }
        }

        internal static int Count(Player p, string name)
        {
            // This count ignores quality, while Remove takes by quality. Dverger Automation's
            // storage counts too, when installed.
            return p == null ? 0 : p.GetInventory().CountItems(name) + InChests(p, name) + DvergrAutomation.InStorage(p, name);
        }

        /// <summary>
        /// Removes from the bag first, then from the nearby boxes.
        /// </summary>
        internal static void Remove(Player p, string name, int amount, int quality)
        {
            Inventory inv = p.GetInventory();
            // Bag first: asked for 10 with 4 in the bag, 4 are taken there and 6 are sought in
            // chests.
            int got = Mathf.Min(inv.CountItems(name, quality), amount);
            if (got > 0)
            {
                inv.RemoveItem(name, got, quality);
                amount -= got;
            }
            // Pack items are never taken from chests.
            if (amount <= 0 || !On || AdvPacks.IsPackName(name))
            {
                return;
            }
            foreach (Container c in Near(p))
            {
                if (amount <= 0)
                {
                    break;
                }
                Inventory cinv = c.GetInventory();
                int here = Mathf.Min(cinv.CountItems(name, quality), amount);
                if (here > 0)
                {
                    ZNetView nview = View(c);
                    // Ward and access are checked again just before taking.
                    if (Ward(c) && Access(c, p.GetPlayerID()))
                    {
                        if (!nview.IsOwner())
                        {
                            nview.ClaimOwnership();
                        }
                        cinv.RemoveItem(name, here, quality);
                        amount -= here;
                    }
                }
            }
            _nearFrame = -1; // stock changed; next read rescans
            if (amount > 0)
            {
                // the amount was counted before, so something took it meanwhile.
                Log.Warn("stock: " + amount + " x " + name + " could not be taken (gone meanwhile)");
            }
        }

        private static string Shared(string n)
        {
            // Names starting with "$" are already shared names. Others are looked up as prefab
            // names and fall back to the given string.
            return n == null || n.StartsWith("$") || ObjectDB.instance == null
                ? n
                : (ObjectDB.instance.GetItemPrefab(n)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? n);
        }

        /// <summary>Items the nearby boxes hold, for the chest-items table's Add list.</summary>
        internal static List<ItemDrop.ItemData> TableItems()
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            Player p = Player.m_localPlayer;
            if (p == null || !On)
            {
                return list;
            }
            int wl = Game.m_worldLevel;
            foreach (Container c in Near(p))
            {
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                {
                    if (it.m_shared.m_maxStackSize > 1 && it.m_worldLevel >= wl  // unstackable items are no resources
                        && !ChestPanel.IsLockedIn(c, it.m_gridPos.x, it.m_gridPos.y))
                    {
                        list.Add(it);
                    }
                }
            }
            return list;
        }

        /// <summary>Total one stock item of the given name across the nearby boxes.</summary>
        internal static int TableCount(string name)
        {
            Player p = Player.m_localPlayer;
            // On is false whenever another mod pays, so this is 0 then.
            return p == null || !On ? 0 : InChests(p, Shared(name));
        }

        /// <summary>Takes up to amount of a stock item from the nearby boxes; returns what was taken.</summary>
        internal static int TableTake(string name, int amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !On || amount <= 0)
            {
                return 0;
            }
            name = Shared(name);
            int taken = 0;
            foreach (Container c in Near(p))
            {
                if (taken >= amount)
                {
                    break;
                }
                Inventory inv = c.GetInventory();
                // Takes by name only, with no quality filter.
                int here = Mathf.Min(inv.CountItems(name), amount - taken);
                if (here > 0 && Ward(c) && Access(c, p.GetPlayerID()))
                {
                    ZNetView nview = View(c);
                    if (!nview.IsOwner())
                    {
                        nview.ClaimOwnership();
                    }
                    inv.RemoveItem(name, here);
                    taken += here;
                }
            }
            _nearFrame = -1;
            return taken;
        }

        /// <summary>Takes up to amount of THIS item instance from the one nearby crate that holds it.</summary>
        internal static int TableTakeExact(ItemDrop.ItemData it, int amount)
        {
            Container holder = Holder(it);
            if (holder == null || amount <= 0)
            {
                return 0;
            }
            ZNetView nview = View(holder);
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
            // At most the instance's own stack is taken.
            int take = Mathf.Min(amount, it.m_stack);
            holder.GetInventory().RemoveItem(it, take);
            _nearFrame = -1;
            return take;
        }

        /// <summary>Pushes a crate's edited inventory out to the other clients; false when it is not owned.</summary>
        internal static bool TableSave(ItemDrop.ItemData it)
        {
            Container holder = Holder(it);
            ZNetView nview = holder != null ? View(holder) : null;
            // Only the owner writes the chest's data, so nothing is pushed otherwise.
            if (nview == null || !nview.IsOwner())
            {
                return false;
            }
            InvChanged(holder.GetInventory(), false, false);
            return true;
        }

        private static Container Holder(ItemDrop.ItemData it)
        {
            Player p = Player.m_localPlayer;
            if (p == null || it == null)
            {
                return null;
            }
            foreach (Container c in Near(p))
            {
                // The first nearby chest holding the item is returned.
                if (c.GetInventory().ContainsItem(it))
                {
                    return c;
                }
            }
            return null;
        }
    }
}
