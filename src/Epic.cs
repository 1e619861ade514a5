/*
 * Links to the Epic Loot plugin, when it is loaded, through reflection on its API class. It finds
 * the plugin by its guid, resolves API methods by name and caches them, and calls them with
 * failures logged once and turned into null. Hook patches the socket shortcut and registers this
 * mod's equipment provider, sacrifice filter and tooltip override, plus the chest inventory
 * providers unless Stock.Other is set. Unhook unregisters the slots, locks and chests providers
 * and turns the override off. Tooltip data comes back as JSON and is read into the serializable
 * Tip classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PriteVel {
  static class Epic {
    internal const string Guid = "randyknapp.mods.epicloot";
    /// <summary>
    /// Three states: null means unsettled, so the next read of On calls Bind again; false means the
    /// plugin or its API is absent; true means bound.
    /// </summary>
    static bool? _on;
    static Type _api, _main;
    /// <summary>
    /// Once this is set, a plugin still missing from the loaded list settles _on as false for good.
    /// </summary>
    internal static bool Started;
    static readonly Dictionary<string, MethodInfo> _m = new Dictionary<string, MethodInfo>();
    static readonly HashSet<string> _missing = new HashSet<string>();
    /// <summary>
    /// An empty type list: M then passes null to AccessTools, which matches the method by name
    /// alone.
    /// </summary>
    static readonly Type[] Any = new Type[0];
    // The color tag at the start of a tooltip title.
    static readonly Regex TitleColor = new Regex("<color=(#[0-9a-fA-F]{6,8})>");
    // Tooltip data as Epic Loot hands it over in JSON.
    [Serializable] public class Fx { public string Text = ""; }
    [Serializable] public class Sockets { public int Count; public int Used; public List<Fx> Entries = new List<Fx>(); }
    [Serializable] public class Set { public int Equipped; public int Full; public string Name = ""; public List<Bonus> Bonuses = new List<Bonus>(); }
    [Serializable] public class Bonus { public int Count; public bool Active; public string Text = ""; }
    [Serializable] public class Line { public string Text = ""; }
    [Serializable] public class Tip {
      public bool IsMagic;
      /// <summary>
      /// Starts at -1, which Color reads as not a material.
      /// </summary>
      public int MaterialRarity = -1;
      public string Title = "", DisplayName = "", RarityName = "", RarityColor = "", ItemTypeName = "";
      public List<Fx> Effects = new List<Fx>();
      public List<Set> Sets = new List<Set>();
      public List<Line> Extra = new List<Line>();
      public Sockets Sockets;
    }
    /// <summary>
    /// Null when Newtonsoft.Json cannot be found; TipData then falls back to JsonUtility, which is
    /// why the tip classes are serializable with public fields.
    /// </summary>
    static readonly MethodInfo Parse = Type.GetType("Newtonsoft.Json.JsonConvert, Newtonsoft.Json")
      ?.GetMethod("DeserializeObject", new[] { typeof(string), typeof(Type) });

    internal static bool On {
      get {
        if (_on == null) Bind();
        return _on == true;
      }
    }

    // Finds Epic Loot among the loaded plugins; stays unsettled while it may still show up.
    static void Bind() {
      _on = false;
      PluginInfo info;
      if (!Chainloader.PluginInfos.TryGetValue(Guid, out info)) {
        // Not there yet: look again until the game has started.
        if (!Started) _on = null;
        return;
      }
      if (info.Instance == null) { _on = null; return; } // Loaded but still initializing: try again later.
      Assembly a = info.Instance.GetType().Assembly;
      _api = a.GetType("EpicLoot.API");
      _main = a.GetType("EpicLoot.EpicLoot");
      // Only the API class decides whether the integration is on; the main class is optional and
      // is needed only by MagicBg and PinType.
      _on = _api != null;
      Log.Info(_on == true ? "EpicLoot " + info.Metadata.Version + " found: using its API" : "EpicLoot found but its API is missing: no integration");
    }

    static MethodInfo M(string name, params Type[] args) {
      if (!On) return null;
      // The cache key is the name plus the argument count, for example "IsMagicItem/1". A missing
      // method is stored as null, so later calls skip the lookup and the warning is logged only
      // once.
      string key = name + "/" + args.Length;
      if (_m.TryGetValue(key, out MethodInfo m)) return m;
      try { m = AccessTools.Method(_api, name, args.Length == 0 ? null : args); }
      catch (AmbiguousMatchException) { m = null; }
      if (m == null && _missing.Add(key)) Log.Warn("EpicLoot has no API." + name + ": that part of the integration is off");
      return _m[key] = m;
    }

    // Invokes an API method by name; null when it is missing or fails.
    internal static object Call(string name, Type[] types, params object[] args) {
      MethodInfo m = M(name, types);
      if (m == null) return null;
      // Only static methods are called, so the target is null. A failure is logged once per name,
      // under the name plus "!" in _missing.
      try { return m.Invoke(null, args); }
      catch (Exception e) { if (_missing.Add(name + "!")) Log.Warn("EpicLoot API." + name + " failed: " + (e.InnerException?.Message ?? e.Message)); return null; }
    }

    internal static void Hook(Harmony harmony) {
      if (!On) return;
      MethodBase t = EpicSocketTarget.Target();
      // Checks whether this harmony id already has a postfix on the target, so a second Hook does
      // not patch it twice.
      bool has = t != null && (Harmony.GetPatchInfo(t)?.Postfixes.Any(x => x.owner == harmony.Id) ?? false);
      if (!has) {
        try { harmony.CreateClassProcessor(typeof(EpicSocketTarget)).Patch(); }
        catch (Exception e) { Log.Warn("EpicLoot socket shortcut on worn gear: " + e.Message); }
      }
      Call("RegisterEquipmentProvider", Any, "elrivia.ui.slots", new Func<Player, List<ItemDrop.ItemData>>(ModSlots.Worn));
      Call("RegisterSacrificeFilter", Any, "elrivia.ui.locks", new Func<ItemDrop.ItemData, bool>(it => !InvActions.LockedItem(it)));
      Call("SetTooltipOverride", Any, "elrivia.ui", true);
      // With Stock.Other set, the chest inventory providers and their save handler are not
      // registered.
      if (Stock.Other) return;
      Call("RegisterInventoryProvider", Any, "elrivia.ui.chests", new Func<List<ItemDrop.ItemData>>(Stock.TableItems), new Func<string, int>(Stock.TableCount), new Func<string, int, int>(Stock.TableTake), new Func<ItemDrop.ItemData, int, int>(Stock.TableTakeExact));
      Call("RegisterInventoryProviderSaveHandler", Any, "elrivia.ui.chests", new Func<ItemDrop.ItemData, bool>(Stock.TableSave));
    }

    internal static void Unhook() {
      // Reads _on directly, so Unhook never triggers Bind.
      if (_on != true) return;
      Call("UnregisterEquipmentProvider", Any, "elrivia.ui.slots");
      Call("UnregisterSacrificeFilter", Any, "elrivia.ui.locks");
      Call("UnregisterInventoryProvider", Any, "elrivia.ui.chests");
      Call("SetTooltipOverride", Any, "elrivia.ui", false);
    }

    internal static void Refresh(Player p) {
      if (_on == true && p != null) Call("InvalidatePlayerEffectCache", new[] { typeof(Player) }, p);
    }

    // A magic item's rarity color, else for a material the color tag of its title.
    internal static string Color(Tip t) {
      if (t == null) return null;
      // Example: RarityColor "ff8000" becomes "#ff8000". A non-magic material titled
      // "<color=#a0c0ff>Iron</color>" takes "#a0c0ff" from its title.
      if (t.IsMagic && !string.IsNullOrEmpty(t.RarityColor)) return t.RarityColor.StartsWith("#") ? t.RarityColor : "#" + t.RarityColor;
      if (t.MaterialRarity < 0) return null;
      Match m = TitleColor.Match(t.Title ?? "");
      return m.Success ? m.Groups[1].Value : null;
    }

    internal static Tip TipData(ItemDrop.ItemData it, int quality) {
      if (!On || it == null) return null;
      object json = Call("GetItemTooltipData", Any, it, quality, false, true);
      // Anything but a non-empty string gives no tip, including the null returned by a missing
      // method or a failed call.
      if (!(json is string s) || s.Length == 0) return null;
      // Parse errors are logged once, under the key "tipjson".
      try { return Parse != null ? (Tip)Parse.Invoke(null, new object[] { s, typeof(Tip) }) : JsonUtility.FromJson<Tip>(s); }
      catch (Exception e) { if (_missing.Add("tipjson")) Log.Warn("EpicLoot tooltip data unreadable: " + e.Message); return null; }
    }

    internal static string TextWithout(ItemDrop.ItemData it, int quality, bool crafting) {
      if (!On) return null;
      return Call("GetItemTooltipWithoutEpicLoot", Any, it, quality, crafting, (float)it.m_worldLevel, -1) as string;
    }

    // Epic Loot's background sprite for magic items.

    internal static Sprite MagicBg() {
      if (!On || _main == null) return null;
      // The method is looked up on each call and not cached; any failure gives null.
      try { return AccessTools.Method(_main, "GetMagicItemBgSprite")?.Invoke(null, null) as Sprite; }
      catch { return null; }
    }

    // A static property or field of Epic Loot's main class read as a number; -1 when there is none.

    internal static int PinType(string which) {
      if (!On || _main == null) return -1;
      Traverse t = Traverse.Create(_main);
      // A property wins over a field of the same name; Convert.ToInt32 turns an enum or other
      // numeric value into an int.
      object v = t.Property(which).PropertyExists() ? t.Property(which).GetValue() : (t.Field(which).FieldExists() ? t.Field(which).GetValue() : null);
      return v != null ? Convert.ToInt32(v) : -1;
    }

    // Items Epic Loot wants kept: its bounty tokens, magic items and its own items.
    static readonly string[] Currency = { "ForestToken", "IronBountyToken", "GoldBountyToken" };
    /// <summary>
    /// Bounty currency is matched on the drop prefab name; an item without a prefab compares as an
    /// empty string and never matches.
    /// </summary>
    internal static bool Keep(ItemDrop.ItemData it) { return On && it != null && (Array.IndexOf(Currency, it.m_dropPrefab != null ? it.m_dropPrefab.name : "") >= 0 || IsMagic(it) || IsOwnItem(it)); }
    /// <summary>
    /// Only a returned true counts; a missing method or failed call gives null, which reads as
    /// false.
    /// </summary>
    internal static bool IsMagic(ItemDrop.ItemData it) { return it != null && Call("IsMagicItem", new[] { typeof(ItemDrop.ItemData) }, it) is bool b && b; }
    internal static bool IsOwnItem(ItemDrop.ItemData it) { return it != null && Call("IsEpicLootItem", new[] { typeof(ItemDrop.ItemData) }, it) is bool b && b; }
  }

  // Epic Loot's socket shortcut also takes the worn item under the pointer.
  [HarmonyPatch]
  static class EpicSocketTarget {
    /// <summary>
    /// Prepare keeps Harmony from patching when Epic Loot or its socket input class is absent.
    /// </summary>
    static bool Prepare() => Epic.On && Types.Find("EpicLoot.ShardStones.SocketOverlayInput") != null;
    internal static MethodBase Target() => AccessTools.Method(Types.Find("EpicLoot.ShardStones.SocketOverlayInput"), "TryGetPressTarget");
    static MethodBase TargetMethod() => Target();
    static void Postfix(bool __result, ref ItemDrop.ItemData item, bool gamepad) {
      // Fills in an item only when the original succeeded but found no item, and not for gamepad
      // input; the result itself is left unchanged.
      if (!__result || gamepad || item != null) return;
      ItemDrop.ItemData worn = Equipment.UnderPointer();
      if (worn != null) item = worn;
    }
  }
}
