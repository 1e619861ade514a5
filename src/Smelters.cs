/*
 * Lets a player switch smelters, fires, fuelled cooking stations, shield generators, turrets and
 * fermenters to automatic feeding, then tops them up from nearby chests. Each station's ZDO holds
 * its mode, the player who set it, and per-item allow and deny lists under the elrivia.* keys, so
 * every peer reads the same settings. Tick rebuilds cached station lists from all pieces every few
 * seconds and syncs Automation and ServerAuto tracking. Every 1.5 seconds it moves at most one
 * fuel item and one input item into each station within 40 units of the local player. Harmony
 * patches open the settings card when the configured key is held during use, and add an Auto
 * status line to hover text. Bind must run before Tick or the Interact patch, because both read
 * On.Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PriteVel;

[HarmonyPatch]
internal static class Smelters
{
    /// <summary>
    /// Master switch and card key, both filled by Bind; they stay null until Bind runs.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<bool> On;
    internal static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> Key;
    /// <summary>
    /// ZDO key names: the mode int, the comma-joined list of prefabs denied here, and the player id
    /// that set the mode.
    /// </summary>
    internal const string AutoKey = "elrivia.auto";
    internal const string OffKey = "elrivia.off";
    internal const string ByKey = "elrivia.autoby";
    private const float Reach = 40f;
    /// <summary>
    /// Time.time before which Tick skips feeding; it spaces feed passes 1.5 seconds apart.
    /// </summary>
    private static float _feedAt;
    /// <summary>
    /// Values stored under the mode key. An unset key reads as 0 through ZDO.GetInt's default, so a
    /// station nobody has touched is Follow.
    /// </summary>
    internal const int Follow = 0;
    internal const int ForcedOn = 1;
    internal const int ForcedOff = 2;
    /// <summary>
    /// ZDO key for the comma-joined list of prefabs forced allowed on this station even if its type
    /// would refuse them.
    /// </summary>
    internal const string OnKey = "elrivia.forceon";
    /// <summary>
    /// Set once the key-clash warning has been logged, so Effective warns only a single time.
    /// </summary>
    private static bool _moved;
    /// <summary>
    /// Cached result of OtherFillKey; null means the lookup has not run yet.
    /// </summary>
    private static KeyCode? _otherFill;

    internal static void Bind(BepInEx.Configuration.ConfigFile c)
    {
        Smelters.On = c.Bind("Automation", "Smelters", defaultValue: true, "Stations switched to Auto (hold the station key and use one) top themselves up from nearby chests.");
        Smelters.Key = c.Bind("Keys", "SmelterWindow", new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftShift), "Held with the use key on a smelter, kiln, refinery or fire to open its Auto card.");
    }

    /// <summary>
    /// Reads the private m_nview through the cached field refs below. Any other component type
    /// gives null, which callers treat as "not a station".
    /// </summary>
    internal static ZNetView ViewOf(Component s)
    {
        return s switch
        {
            Smelter smelter => Smelters.SmView(smelter), 
            Fireplace fireplace => Smelters.FireView(fireplace), 
            CookingStation station => Smelters.OvenView(station), 
            ShieldGenerator generator => Smelters.ShieldView(generator), 
            Turret turret => Smelters.TurretView(turret), 
            Fermenter fermenter => Smelters.FermView(fermenter), 
            _ => null, 
        };
    }

    /// <summary>
    /// GetComponentInParent lets a hit on a child collider resolve to the station on a parent
    /// object. A smelter is tried first. Fires qualify only if they burn finite fuel and name a
    /// fuel item, and cooking stations only if they use fuel. After that come shield generator,
    /// turret and fermenter, in that order, and null when none match.
    /// </summary>
    internal static Component StationOf(GameObject go)
    {
        if (go == null)
        {
            return null;
        }
        if (go.GetComponentInParent<Smelter>() != null)
        {
            return go.GetComponentInParent<Smelter>();
        }
        Fireplace fire = go.GetComponentInParent<Fireplace>();
        if (fire != null && !fire.m_infiniteFuel && fire.m_fuelItem != null)
        {
            return fire;
        }
        CookingStation oven = go.GetComponentInParent<CookingStation>();
        if (oven != null && oven.m_useFuel && oven.m_fuelItem != null)
        {
            return oven;
        }
        Component other = go.GetComponentInParent<ShieldGenerator>();
        if (other == null)
        {
            other = go.GetComponentInParent<Turret>();
        }
        if (other == null)
        {
            other = go.GetComponentInParent<Fermenter>();
        }
        return other;
    }

    /// <summary>
    /// Returns the stored mode, or Follow when there is no valid network view.
    /// </summary>
    internal static int Mode(Component s)
    {
        ZNetView view = Smelters.ViewOf(s);
        if (!(view != null) || !view.IsValid())
        {
            return Follow;
        }
        return view.GetZDO().GetInt("elrivia.auto");
    }

    /// <summary>
    /// ForcedOn is always auto. Follow is auto unless Automation reports the station's type as
    /// paused. ForcedOff, and any other stored value, is never auto.
    /// </summary>
    internal static bool IsAuto(Component s)
    {
        int mode = Smelters.Mode(s);
        if (mode != ForcedOn)
        {
            if (mode == Follow)
            {
                return !Automation.Paused(s);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Decides whether player me should feed this station on this tick. ForcedOn feeds only for the
    /// player who set it. Follow, when the type is not paused, feeds for anyone if no owner is
    /// recorded (0) or for that owner. A ward that denies access stops all feeding.
    /// </summary>
    private static bool Feeds(Component s, long me)
    {
        ZNetView view = Smelters.ViewOf(s);
        if (view == null || !view.IsValid() || !Smelters.Allowed(s))
        {
            return false;
        }
        int mode = view.GetZDO().GetInt("elrivia.auto");
        long by = view.GetZDO().GetLong("elrivia.autoby");
        if (mode != ForcedOn)
        {
            if (mode == Follow && !Automation.Paused(s))
            {
                return by == 0L || by == me;
            }
            return false;
        }
        return by == me;
    }

    internal static bool Allowed(Component s)
    {
        // Ward check without flashing, used for silent background feeding and writes.
        return PrivateArea.CheckAccess(s.transform.position, 0f, false, false);
    }

    /// <summary>
    /// The stored list and the prefab are both wrapped in commas so only whole entries match. For
    /// example, stored "Wood,Coal" becomes ",Wood,Coal," and contains ",Coal,", but a search for
    /// "Coa" finds nothing.
    /// </summary>
    internal static bool IsOff(Component s, string prefab)
    {
        ZNetView view = Smelters.ViewOf(s);
        if (view != null && view.IsValid())
        {
            return ("," + view.GetZDO().GetString("elrivia.off") + ",").Contains("," + prefab + ",");
        }
        return false;
    }

    internal static void SetAuto(Component s, bool on)
    {
        // Switching off returns to Follow, not ForcedOff, so the station falls back to its type's
        // setting.
        Smelters.SetMode(s, on ? ForcedOn : Follow);
    }

    /// <summary>
    /// Needs a local player and ward access. Ownership is claimed before the ZDO writes. The owner
    /// id is cleared for Follow, but ForcedOff and ForcedOn both record the local player.
    /// Automation tracks the station only while it is ForcedOn.
    /// </summary>
    internal static void SetMode(Component s, int mode)
    {
        ZNetView view = Smelters.ViewOf(s);
        Player player = Player.m_localPlayer;
        if (view == null || !view.IsValid() || player == null || !Smelters.Allowed(s))
        {
            return;
        }
        if (!view.IsOwner())
        {
            view.ClaimOwnership();
        }
        view.GetZDO().Set("elrivia.auto", mode);
        view.GetZDO().Set("elrivia.autoby", (mode == Follow) ? 0L : player.GetPlayerID());
        Automation.Track(s, mode == ForcedOn);
    }

    internal static bool ForcedIn(Component s, string prefab)
    {
        ZNetView view = Smelters.ViewOf(s);
        if (view != null && view.IsValid())
        {
            return ("," + view.GetZDO().GetString("elrivia.forceon") + ",").Contains("," + prefab + ",");
        }
        return false;
    }

    /// <summary>
    /// True when the prefab has any per-station override, either denied or forced on.
    /// </summary>
    internal static bool SetHere(Component s, string prefab)
    {
        if (!Smelters.IsOff(s, prefab))
        {
            return Smelters.ForcedIn(s, prefab);
        }
        return true;
    }

    /// <summary>
    /// The deny list wins over everything. Otherwise an item is taken if it is forced on here, or
    /// if Automation's category for this station's prefab accepts it.
    /// </summary>
    internal static bool Takes(Component s, string prefab)
    {
        if (!Smelters.IsOff(s, prefab) && (Smelters.ForcedIn(s, prefab) || Automation.TypeTakes(Automation.Cat(Utils.GetPrefabName(s.gameObject)), prefab)))
        {
            return true;
        }
        return false;
    }

    internal static bool StationTakes(Component s, string prefab)
    {
        return Smelters.Takes(s, prefab);
    }

    /// <summary>
    /// Moves the prefab into exactly one list: turning on removes it from the deny list and adds it
    /// to the forced list, and turning off does the reverse.
    /// </summary>
    internal static void SetTakes(Component s, string prefab, bool on)
    {
        Smelters.SetList(s, "elrivia.off", prefab, !on);
        Smelters.SetList(s, "elrivia.forceon", prefab, on);
    }

    /// <summary>
    /// Removing the prefab from both lists returns it to the type default that Takes falls back on.
    /// </summary>
    internal static void ResetTakes(Component s, string prefab)
    {
        Smelters.SetList(s, "elrivia.off", prefab, add: false);
        Smelters.SetList(s, "elrivia.forceon", prefab, add: false);
    }

    /// <summary>
    /// Removing before adding keeps each prefab in the list at most once and moves a re-added one
    /// to the end. Empty split entries are dropped, so an empty stored string yields an empty list.
    /// </summary>
    private static void SetList(Component s, string key, string prefab, bool add)
    {
        ZNetView view = Smelters.ViewOf(s);
        if (!(view == null) && view.IsValid() && Smelters.Allowed(s))
        {
            List<string> list = new List<string>(view.GetZDO().GetString(key).Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            list.Remove(prefab);
            if (add)
            {
                list.Add(prefab);
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            view.GetZDO().Set(key, string.Join(",", list));
        }
    }

    /// <summary>
    /// Only the server writes these keys directly on a ZDO that may have no loaded instance, which
    /// is why no ownership claim is made. Switching off also clears "elrivia.srv".
    /// </summary>
    internal static void SetAutoFar(ZDO z, ZDOID id, string prefab, bool on)
    {
        Player player = Player.m_localPlayer;
        if (z != null && !(player == null) && !(ZNet.instance == null) && ZNet.instance.IsServer())
        {
            z.Set("elrivia.auto", on ? ForcedOn : Follow);
            z.Set("elrivia.autoby", on ? player.GetPlayerID() : 0L);
            if (!on)
            {
                z.Set("elrivia.srv", "");
            }
            Automation.TrackFar(id, prefab, z.GetPosition(), on);
        }
    }

    /// <summary>
    /// Same remove-then-add edit as SetList, applied to the deny list only; the forced list is left
    /// unchanged.
    /// </summary>
    internal static void SetOff(Component s, string prefab, bool off)
    {
        ZNetView view = Smelters.ViewOf(s);
        if (!(view == null) && view.IsValid() && Smelters.Allowed(s))
        {
            List<string> list = new List<string>(view.GetZDO().GetString("elrivia.off").Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            list.Remove(prefab);
            if (off)
            {
                list.Add(prefab);
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            view.GetZDO().Set("elrivia.off", string.Join(",", list));
        }
    }

    /// <summary>
    /// Normally the configured shortcut. When Stock.Other is true and the other plugin's fill key
    /// uses the same main key, both would react to the same use. In that case the card moves to
    /// Left Alt alone, and a warning is logged on the first clash only.
    /// </summary>
    internal static BepInEx.Configuration.KeyboardShortcut Effective
    {
        get
        {
            BepInEx.Configuration.KeyboardShortcut value = Key.Value;
            if (value.MainKey == KeyCode.None || !Stock.Other || Smelters.OtherFillKey() != value.MainKey)
            {
                return value;
            }
            if (!_moved)
            {
                _moved = true;
                Log.Warn(string.Format("AzuCraftyBoxes fills stations from chests on {0} + use: the Auto card opens on Left Alt + use instead", value));
            }
            return new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftAlt);
        }
    }

    /// <summary>
    /// Reads the other plugin's static config field by reflection on first call and caches the
    /// result. The entry may hold either a KeyboardShortcut or a plain KeyCode. A missing type or
    /// field, or any exception, leaves None, and None is cached too, so the lookup is never
    /// retried.
    /// </summary>
    private static KeyCode OtherFillKey()
    {
        if (_otherFill.HasValue)
        {
            return (KeyCode)_otherFill;
        }
        KeyCode keyCode = KeyCode.None;
        try
        {
            BepInEx.Configuration.ConfigEntryBase entry = AccessTools.Field(Types.Find("AzuCraftyBoxes.AzuCraftyBoxesPlugin"), "fillAllModKey")?.GetValue(null) as BepInEx.Configuration.ConfigEntryBase;
            object boxed = entry?.BoxedValue;
            if (boxed is BepInEx.Configuration.KeyboardShortcut)
            {
                keyCode = ((BepInEx.Configuration.KeyboardShortcut)boxed).MainKey;
            }
            else
            {
                boxed = entry?.BoxedValue;
                if (boxed is KeyCode)
                {
                    keyCode = (KeyCode)boxed;
                }
            }
        }
        catch
        {
        }
        _otherFill = keyCode;
        return keyCode;
    }

    /// <summary>
    /// Every modifier of the effective shortcut must be down as well as its main key; a shortcut
    /// with no main key never counts as held.
    /// </summary>
    private static bool Held()
    {
        BepInEx.Configuration.KeyboardShortcut effective = Smelters.Effective;
        if (effective.MainKey == KeyCode.None || !Input.GetKey(effective.MainKey))
        {
            return false;
        }
        foreach (KeyCode modifier in effective.Modifiers)
        {
            if (!Input.GetKey(modifier))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Harmony prefix: returning true lets the game's own use go ahead, false swallows it. Only a
    /// fresh press (not hold) by the local player with the card key held is intercepted, and only
    /// on a recognised station. If a ward denies access, the use is still swallowed but no card
    /// opens.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "Interact")]
    private static bool Interact(Player __instance, GameObject go, bool hold)
    {
        if (!Smelters.On.Value || hold || go == null || __instance != Player.m_localPlayer || !Smelters.Held())
        {
            return true;
        }
        Component station = Smelters.StationOf(go);
        if (station == null || Smelters.ViewOf(station) == null || !Smelters.ViewOf(station).IsValid())
        {
            return true;
        }
        if (!PrivateArea.CheckAccess(station.transform.position, 0f, true, false))
        {
            return false;
        }
        SmelterCard.Show(station, false);
        return false;
    }

    /// <summary>
    /// s_allPieces is read through a reflected static field ref; a null list is treated as no
    /// pieces.
    /// </summary>
    private static List<Piece> AllPieces()
    {
        return Smelters.AllPiecesRef() ?? new List<Piece>();
    }

    /// <summary>
    /// SmelterCard.Tick runs on every call, before any throttling. Feeding is throttled to 1.5
    /// seconds, and the rescan needs more than 4 seconds since the last one. Because rescans happen
    /// only on feed ticks, they fall about every 4.5 seconds: feed ticks at 0, 1.5, 3 and 4.5
    /// seconds rescan at 0, then at 4.5 (4.5 &gt; 4), then at 9.
    /// </summary>
    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        SmelterCard.Tick();
        if (!Smelters.On.Value || player == null || Time.time < _feedAt)
        {
            return;
        }
        _feedAt = Time.time + 1.5f;
        // _scanAt starts at -99, so the very first feed tick always rescans.
        if (Time.time - Smelters._scanAt > 4f)
        {
            Smelters._scanAt = Time.time;
            Smelters._smelters.Clear();
            Smelters._fires.Clear();
            Smelters._ovens.Clear();
            Smelters._others.Clear();
            // A piece carrying several station components is added to each matching list. Fires
            // are listed whatever their fuel; FeedFire filters them later.
            foreach (Piece piece in Smelters.AllPieces())
            {
                if (!(piece == null))
                {
                    if (piece.TryGetComponent<Smelter>(out var smelter))
                    {
                        Smelters._smelters.Add(smelter);
                    }
                    if (piece.TryGetComponent<Fireplace>(out var fire))
                    {
                        Smelters._fires.Add(fire);
                    }
                    if (piece.TryGetComponent<CookingStation>(out var oven) && oven.m_useFuel && oven.m_fuelItem != null)
                    {
                        Smelters._ovens.Add(oven);
                    }
                    if (piece.TryGetComponent<ShieldGenerator>(out var shield))
                    {
                        Smelters._others.Add(shield);
                    }
                    if (piece.TryGetComponent<Turret>(out var turret))
                    {
                        Smelters._others.Add(turret);
                    }
                    if (piece.TryGetComponent<Fermenter>(out var fermenter))
                    {
                        Smelters._others.Add(fermenter);
                    }
                }
            }
            // Brings Automation's list into line with the ZDOs. Only stations set ForcedOn by this
            // player count as "mine", and Track is called only where the two disagree, which also
            // picks up mode changes made by other peers.
            HashSet<ZDOID> tracked = new HashSet<ZDOID>(from e in Automation.List(player)
                select e.Id);
            long me = player.GetPlayerID();
            foreach (Component station in Smelters._smelters.Cast<Component>().Concat(Smelters._fires).Concat(Smelters._ovens)
                .Concat(Smelters._others))
            {
                ZNetView view = ((station != null) ? Smelters.ViewOf(station) : null);
                if (!(view == null) && view.IsValid())
                {
                    bool mine = view.GetZDO().GetInt("elrivia.auto") == ForcedOn && view.GetZDO().GetLong("elrivia.autoby") == me;
                    if (mine != tracked.Contains(view.GetZDO().m_uid))
                    {
                        Automation.Track(station, mine);
                    }
                    ServerAuto.Release(station, view);
                    // ServerAuto is told, for each cached station, whether this player currently
                    // feeds it.
                    ServerAuto.Leave(station, view, me, Smelters.Feeds(station, me));
                }
            }
        }
        // Feed pass: 1600 is 40 squared, so only stations closer than 40 units to the player are
        // fed.
        Vector3 position = player.transform.position;
        long playerID = player.GetPlayerID();
        foreach (Smelter smelter in Smelters._smelters)
        {
            if (!(smelter == null) && !((smelter.transform.position - position).sqrMagnitude >= 1600f) && Smelters.Feeds(smelter, playerID))
            {
                Smelters.Feed(smelter, playerID);
            }
        }
        foreach (Fireplace fire in Smelters._fires)
        {
            if (!(fire == null) && !((fire.transform.position - position).sqrMagnitude >= 1600f) && Smelters.Feeds(fire, playerID))
            {
                Smelters.FeedFire(fire, playerID);
            }
        }
        foreach (CookingStation oven in Smelters._ovens)
        {
            if (!(oven == null) && !((oven.transform.position - position).sqrMagnitude >= 1600f) && Smelters.Feeds(oven, playerID))
            {
                Smelters.FeedOven(oven, playerID);
            }
        }
        foreach (Component other in Smelters._others)
        {
            if (!(other == null) && !((other.transform.position - position).sqrMagnitude >= 1600f) && Smelters.Feeds(other, playerID))
            {
                Smelters.FeedOther(other, playerID);
            }
        }
    }

    /// <summary>
    /// Fuel is added only when stored fuel is at least one below the maximum. For example, with a
    /// maximum of 20 and 19.5 stored nothing is added, but with 19 stored one unit goes in. Ore is
    /// added only while the queue is below m_maxOre. Then the first conversion whose input is
    /// allowed and found in a chest adds one item. The RPCs run on the view's owner, so no
    /// ownership claim is made here.
    /// </summary>
    private static void Feed(Smelter s, long id)
    {
        ZNetView view = Smelters.SmView(s);
        if (view == null || !view.IsValid())
        {
            return;
        }
        ZDO zdo = view.GetZDO();
        // Refills the shared _chests list; Take reads it, so Around has to run before any Take.
        Stock.Around(s.transform.position, Cfg.StackRange.Value, id, Smelters._chests);
        if (Smelters._chests.Count == 0)
        {
            return;
        }
        if (s.m_fuelItem != null && Smelters.Takes(s, s.m_fuelItem.gameObject.name) && zdo.GetFloat(ZDOVars.s_fuel) <= s.m_maxFuel - 1f && Smelters.Take(s.m_fuelItem.m_itemData.m_shared.m_name))
        {
            view.InvokeRPC("RPC_AddFuel");
        }
        if (zdo.GetInt(ZDOVars.s_queued) >= s.m_maxOre)
        {
            return;
        }
        foreach (Smelter.ItemConversion item in s.m_conversion)
        {
            if (!(item.m_from == null) && Smelters.Takes(s, item.m_from.gameObject.name) && Smelters.Take(item.m_from.m_itemData.m_shared.m_name))
            {
                view.InvokeRPC("RPC_AddOre", item.m_from.gameObject.name, false);
                break;
            }
        }
    }

    /// <summary>
    /// When this client does not own the fire, the tick only claims ownership and feeds nothing, so
    /// refuelling starts on a later tick. Fuel is added when stored fuel is not above max minus 1.
    /// </summary>
    private static void FeedFire(Fireplace f, long id)
    {
        ZNetView view = Smelters.FireView(f);
        if ((!(view == null) && view.IsValid()) && !(f.m_fuelItem == null) && !f.m_infiniteFuel && Smelters.Takes(f, f.m_fuelItem.gameObject.name))
        {
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            else if (!(view.GetZDO().GetFloat(ZDOVars.s_fuel) > f.m_maxFuel - 1f))
            {
                Stock.Around(f.transform.position, Cfg.StackRange.Value, id, Smelters._chests);
                if (Smelters.Take(f.m_fuelItem.m_itemData.m_shared.m_name))
                {
                    view.InvokeRPC("RPC_AddFuel");
                }
            }
        }
    }

    /// <summary>
    /// Same claim-then-feed pattern as FeedFire, with the int m_maxFuel converted to float for the
    /// comparison. The cached oven list holds only fuel-using ovens with a fuel item.
    /// </summary>
    private static void FeedOven(CookingStation o, long id)
    {
        ZNetView view = Smelters.OvenView(o);
        if ((!(view == null) && view.IsValid()) && Smelters.Takes(o, o.m_fuelItem.gameObject.name))
        {
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            else if (!(view.GetZDO().GetFloat(ZDOVars.s_fuel) > (float)(o.m_maxFuel - 1)))
            {
                Stock.Around(o.transform.position, Cfg.StackRange.Value, id, Smelters._chests);
                if (Smelters.Take(o.m_fuelItem.m_itemData.m_shared.m_name))
                {
                    view.InvokeRPC("RPC_AddFuel");
                }
            }
        }
    }

    /// <summary>
    /// As in the fire and oven feeders, the first tick without ownership only claims it. Shield
    /// fuel falls back to m_defaultFuel when unset. Each branch adds at most one item per tick.
    /// </summary>
    private static void FeedOther(Component st, long id)
    {
        ZNetView view = Smelters.ViewOf(st);
        if (view == null || !view.IsValid())
        {
            return;
        }
        if (!view.IsOwner())
        {
            view.ClaimOwnership();
            return;
        }
        ZDO zdo = view.GetZDO();
        if (st is ShieldGenerator shieldGenerator)
        {
            if (zdo.GetFloat(ZDOVars.s_fuel, shieldGenerator.m_defaultFuel) > shieldGenerator.m_maxFuel - 1f)
            {
                return;
            }
            Stock.Around(shieldGenerator.transform.position, Cfg.StackRange.Value, id, Smelters._chests);
            ItemDrop[] fuelItems = shieldGenerator.m_fuelItems;
            foreach (ItemDrop itemDrop in fuelItems)
            {
                if (!(itemDrop == null) && Smelters.Takes(shieldGenerator, itemDrop.gameObject.name) && Smelters.Take(itemDrop.m_itemData.m_shared.m_name))
                {
                    view.InvokeRPC("RPC_AddFuel");
                    break;
                }
            }
        }
        else if (st is Turret turret)
        {
            // A turret that already holds ammo accepts only the loaded type. When it is empty (0
            // ammo), the first allowed ammo found in a chest is loaded.
            int ammo = zdo.GetInt(ZDOVars.s_ammo);
            if (ammo >= turret.m_maxAmmo)
            {
                return;
            }
            string loaded = ((ammo > 0) ? zdo.GetString(ZDOVars.s_ammoType) : "");
            Stock.Around(turret.transform.position, Cfg.StackRange.Value, id, Smelters._chests);
            foreach (Turret.AmmoType allowedAmmo in turret.m_allowedAmmo)
            {
                if (allowedAmmo.m_ammo == null)
                {
                    continue;
                }
                string name = allowedAmmo.m_ammo.gameObject.name;
                if ((loaded.Length <= 0 || !(name != loaded)) && Smelters.Takes(turret, name) && Smelters.Take(allowedAmmo.m_ammo.m_itemData.m_shared.m_name))
                {
                    view.InvokeRPC("RPC_AddAmmo", name);
                    break;
                }
            }
        }
        else
        {
            // Fermenters are fed only when the content value reads 0. The RPC carries the input
            // prefab's stable hash rather than its name.
            if (!(st is Fermenter fermenter) || zdo.GetInt(ZDOVars.s_content) != 0)
            {
                return;
            }
            Stock.Around(fermenter.transform.position, Cfg.StackRange.Value, id, Smelters._chests);
            foreach (Fermenter.ItemConversion item in fermenter.m_conversion)
            {
                if (!(item.m_from == null) && Smelters.Takes(fermenter, item.m_from.gameObject.name) && Smelters.Take(item.m_from.m_itemData.m_shared.m_name))
                {
                    view.InvokeRPC("RPC_AddItem", item.m_from.gameObject.name.GetStableHashCode(), false);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Takes a single item by its shared name from the first chest in _chests that yields one, so
    /// chest order decides which one is drained.
    /// </summary>
    private static bool Take(string name)
    {
        foreach (Container chest in Smelters._chests)
        {
            if (Stock.TakeOne(chest, name))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sums stack sizes of matching items in chests around the station, counting only items whose
    /// world level is at least the game's current one. It overwrites the shared _chests list as a
    /// side effect.
    /// </summary>
    internal static int InChests(Component s, string name)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return 0;
        }
        Stock.Around(s.transform.position, Cfg.StackRange.Value, player.GetPlayerID(), Smelters._chests);
        int total = 0;
        int worldLevel = Game.m_worldLevel;
        foreach (Container chest in Smelters._chests)
        {
            foreach (ItemDrop.ItemData allItem in chest.GetInventory().GetAllItems())
            {
                if (allItem.m_shared.m_name == name && allItem.m_worldLevel >= worldLevel)
                {
                    total += allItem.m_stack;
                }
            }
        }
        return total;
    }

    /// <summary>
    /// Returns "" when automation is off or the view is missing; otherwise the text starts with a
    /// newline so it can be appended to hover text. A ForcedOn station with no recorded owner or
    /// this player as owner reads as "set here". Mode 0 and any unknown value fall to the
    /// type-based wording. $KEY_Use is left for Localize to expand.
    /// </summary>
    internal static string AutoLine(Component st)
    {
        if (Smelters.On == null || !Smelters.On.Value || st == null)
        {
            return "";
        }
        ZNetView view = Smelters.ViewOf(st);
        Player player = Player.m_localPlayer;
        if (view == null || !view.IsValid() || player == null)
        {
            return "";
        }
        int mode = Smelters.Mode(st);
        long by = view.GetZDO().GetLong("elrivia.autoby");
        string value = mode switch
        {
            ForcedOff => "Auto: off (set here)", 
            ForcedOn => (!(by != 0L) || !(by != player.GetPlayerID())) ? "Auto: on (set here)" : "Auto: on (another player's)", 
            _ => Automation.Paused(st) ? "Auto: off (its type is off)" : "Auto: on (by its type)", 
        };
        BepInEx.Configuration.KeyboardShortcut effective = Smelters.Effective;
        return "\n" + value + ((effective.MainKey == KeyCode.None) ? "" : $"\n[<color=yellow><b>{effective} + $KEY_Use</b></color>] Auto settings");
    }

    /// <summary>
    /// Postfixes add the Auto line only when the game produced hover text, so stations showing
    /// nothing stay silent.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
    private static void HoverOre(Smelter __instance, ref string __result)
    {
        if (!string.IsNullOrEmpty(__result))
        {
            __result += Localization.instance.Localize(Smelters.AutoLine(__instance));
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
    private static void HoverFuel(Smelter __instance, ref string __result)
    {
        if (!string.IsNullOrEmpty(__result))
        {
            __result += Localization.instance.Localize(Smelters.AutoLine(__instance));
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CookingStation), "OnHoverFuelSwitch")]
    private static void HoverOven(CookingStation __instance, ref string __result)
    {
        if (!string.IsNullOrEmpty(__result))
        {
            __result += Localization.instance.Localize(Smelters.AutoLine(__instance));
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ShieldGenerator), "GetHoverText")]
    private static void HoverShield(ShieldGenerator __instance, ref string __result)
    {
        if (!string.IsNullOrEmpty(__result))
        {
            __result += Localization.instance.Localize(Smelters.AutoLine(__instance));
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Turret), "GetHoverText")]
    private static void HoverTurret(Turret __instance, ref string __result)
    {
        if (!string.IsNullOrEmpty(__result))
        {
            __result += Localization.instance.Localize(Smelters.AutoLine(__instance));
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
    private static void HoverFerm(Fermenter __instance, ref string __result)
    {
        if (!string.IsNullOrEmpty(__result))
        {
            __result += Localization.instance.Localize(Smelters.AutoLine(__instance));
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
    private static void HoverFire(Fireplace __instance, ref string __result)
    {
        // Fires with infinite fuel are never fed, so they get no Auto line.
        if (!string.IsNullOrEmpty(__result) && !__instance.m_infiniteFuel)
        {
            __result += Localization.instance.Localize(Smelters.AutoLine(__instance));
        }
    }

    /// <summary>
    /// Closes the card and empties the station caches; they stay empty until the next rescan fills
    /// them again.
    /// </summary>
    internal static void Clear()
    {
        SmelterCard.Close();
        Smelters._smelters.Clear();
        Smelters._fires.Clear();
        Smelters._ovens.Clear();
        Smelters._others.Clear();
    }

    /// <summary>
    /// Delegates for each station type's private m_nview field, built once by reflection and used
    /// by ViewOf and the feeders.
    /// </summary>
    private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireView = AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
    private static readonly List<Smelter> _smelters = new List<Smelter>();
    private static readonly List<Fireplace> _fires = new List<Fireplace>();
    private static readonly List<CookingStation> _ovens = new List<CookingStation>();
    private static readonly List<Component> _others = new List<Component>();
    private static readonly List<Container> _chests = new List<Container>();
    /// <summary>
    /// Sentinel far in the past so the first feed tick rescans at once.
    /// </summary>
    private static float _scanAt = -99f;
    private static readonly AccessTools.FieldRef<CookingStation, ZNetView> OvenView = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<ShieldGenerator, ZNetView> ShieldView = AccessTools.FieldRefAccess<ShieldGenerator, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Turret, ZNetView> TurretView = AccessTools.FieldRefAccess<Turret, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermView = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
    /// <summary>
    /// Reference to the game's static list of all pieces, which Tick scans for stations.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<Piece>> AllPiecesRef = AccessTools.StaticFieldRefAccess<List<Piece>>(AccessTools.Field(typeof(Piece), "s_allPieces"));
}
