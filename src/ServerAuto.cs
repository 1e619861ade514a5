using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
#pragma warning disable CS0618

namespace PriteVel;

// Automation run ON THE SERVER, so it keeps going when you've logged off.
// This steps the same vanilla math with the elapsed time since the station
// was last touched.
internal static class ServerAuto
{
    /// <summary>
    /// Written only by Leave on the station's owner; an empty string means the server sweep leaves
    /// the station alone, and any value without exactly one '|' or with a zero owner id is skipped
    /// by RunOne.
    /// </summary>
    internal const string SrvKey  = "elrivia.srv";  // "<owner player id>|<item names it may take>"
    /// <summary>
    /// Counts are kept per input item name, not per product; Release maps each name back through
    /// the station's conversion list when it drops the output.
    /// </summary>
    internal const string HeldKey = "elrivia.held"; // "<item name>:<count>;…" – produced, not yet dropped

    // the full ZDO table isn't a public API
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> All =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    private static readonly Func<ZDOMan, Vector3, long, bool> InPeerArea =
        AccessTools.MethodDelegate<Func<ZDOMan, Vector3, long, bool>>(
            AccessTools.Method(typeof(ZDOMan), "IsInPeerActiveArea"));

    /// <summary>
    /// Chests opened for the current station only, keyed by their ZDO; cleared by SaveChests after
    /// every station so no inventory is reused across stations or sweeps.
    /// </summary>
    private static readonly Dictionary<ZDO, Inventory> _open = new();
    /// <summary>
    /// Only chests that lost an item are serialised back; untouched chests keep their stored bytes
    /// as they were.
    /// </summary>
    private static readonly HashSet<ZDO> _dirty = new();
    private static readonly MethodInfo SmSpawn = AccessTools.Method(typeof(Smelter), "Spawn");

    private const float Every  = 10f;  // game time between sweeps
    private const float Rescan = 60f;  // how often to look for stations again
    private static float _at;

    // whose chests are open right now
    private static ZDO _openFor;

    // scan by ZDO, not by component: a station nobody has loaded has no
    // component, and those are exactly the ones we look after
    private static readonly List<ZDO> _stations = new();
    /// <summary>
    /// Starts far in the past so the very first Tick always rescans.
    /// </summary>
    private static float _scanAt = -999f;

    // where the chests could be around a station
    private static readonly List<ZDO> _near = new();

    internal static void Tick()
    {
        if (!Smelters.On.Value || ZNet.instance == null || !ZNet.instance.IsServer()
            || ZDOMan.instance == null || ZNetScene.instance == null || Time.time < _at)
            return;
        // Set before the work so a throw inside a sweep still waits the full interval before the
        // next try.
        _at = Time.time + Every;

        // Between rescans a station switched on later is not driven, and one switched off is still
        // visited but returns early in RunOne once its key is empty.
        if (Time.time - _scanAt > Rescan)
        {
            _scanAt = Time.time;
            _stations.Clear();
            foreach (var z in All(ZDOMan.instance).Values)
                if (z != null && z.GetString(SrvKey, "").Length > 0)
                    _stations.Add(z);
        }

        // one clock read per sweep, instead of one per station
        var now = ZNet.instance.GetTime();
        foreach (var z in _stations)
            RunOne(z, now);
    }

    internal static void RunOne(ZDO z, DateTime now)
    {
        // Any station a client has loaded is left to the vanilla component so the two never step
        // the same ZDO twice.
        if (z == null || !z.IsValid() || Loaded(z)) return; // a client has it loaded
        // 2 on this key pauses the server sweep for this station; other values let it run.
        if (z.GetInt("elrivia.auto", 0) == 2) return;

        var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
        if (prefab == null) return;

        // whose base, and what each station may take from it
        var parts = z.GetString(SrvKey, "").Split('|');
        // A missing or unparsable owner means no chests could be matched, so nothing is done.
        if (parts.Length != 2 || !long.TryParse(parts[0], out var by) || by == 0) return;
        var takes = new HashSet<string>(parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

        var sm  = prefab.GetComponent<Smelter>();
        var fe  = prefab.GetComponent<Fermenter>();
        try
        {
            // a windmill makes no fuel and needs no ore
            if (sm != null && sm.m_windmill == null)
                RunSmelter(z, sm, by, takes, now);
            else if (fe != null)
                RunFermenter(z, fe, by, takes, now);
        }
        finally { SaveChests(); }
    }

    /// <summary>
    /// Owned and inside a connected peer's active area; an owned ZDO outside every peer's area is
    /// still treated as unloaded.
    /// </summary>
    internal static bool Loaded(ZDO z) =>
        z.HasOwner() && InPeerArea(ZDOMan.instance, z.GetPosition(), z.GetOwner());

    // ---- smelter / kiln -------------------------------------------------

    private static void RunSmelter(ZDO z, Smelter sm, long by, HashSet<string> takes, DateTime now)
    {
        // With no stored start time the default is now, so a first visit gives zero elapsed
        // seconds instead of years.
        double secs = (now - new DateTime(z.GetLong(ZDOVars.s_startTime, now.Ticks))).TotalSeconds;
        z.Set(ZDOVars.s_startTime, now.Ticks);
        // same ceiling the smelter itself uses: never let it cook more than an
        // hour at a time, whatever a long offline leaves you
        float acc = Mathf.Min(3600f, z.GetFloat(ZDOVars.s_accTime, 0f) + (float)Math.Max(0d, secs));

        // Topped up before simulating so a station that ran dry offline can start on the first
        // simulated second.
        Refill(z, sm, by, takes);

        while (acc >= 1f)
        {
            acc -= 1f;

            float fuel  = z.GetFloat(ZDOVars.s_fuel, 0f);
            // Clamped so a corrupt or oversized count can never index past the queue or go
            // negative.
            int   queue = Mathf.Clamp(z.GetInt(ZDOVars.s_queued, 0), 0, Mathf.Max(0, sm.m_maxOre));

            if ((sm.m_maxFuel != 0 && fuel <= 0f) || (sm.m_maxOre != 0 && queue == 0))
            {                                    // stopped: go and get more
                // Each failed refill reopens no chests because Take keeps them open for the same
                // station, but it still costs a full scan per second of backlog.
                if (!Refill(z, sm, by, takes)) continue; // nothing available → stand still
                fuel  = z.GetFloat(ZDOVars.s_fuel, 0f);
                queue = z.GetInt(ZDOVars.s_queued, 0);
            }
            if (sm.m_maxFuel != 0 && fuel <= 0f)   continue;
            if (sm.m_maxOre  != 0 && queue == 0)   continue;
            if (sm.m_secPerProduct <= 0f)          continue;

            if (sm.m_maxFuel > 0)
            {
                // Burns fuelPerProduct units over secPerProduct seconds, e.g. 2 fuel per 30 s
                // product burns 1/15 per second.
                fuel -= 1f / (sm.m_secPerProduct / sm.m_fuelPerProduct);
                // Snaps float dust to zero so the stopped check sees an empty furnace.
                z.Set(ZDOVars.s_fuel, fuel < 0.0001f ? 0f : fuel);
            }

            float timer = z.GetFloat(ZDOVars.s_bakeTimer, 0f) + 1f;
            if (timer < sm.m_secPerProduct) { z.Set(ZDOVars.s_bakeTimer, timer); continue; }
            z.Set(ZDOVars.s_bakeTimer, 0f);

            // a bar: take it off the queue and hold it until somebody's there.
            // Shifting the list down is the same bookkeeping Smelter.Update does.
            string from = z.GetString(ZDOVars.s_item0, "");  // before the shift!
            // Shifts item1..itemN down one slot; the last slot becomes "" because item(queue) is
            // unset.
            for (int i = 0; i < queue; i++)
                z.Set("item" + i, z.GetString("item" + (i + 1), ""));
            z.Set(ZDOVars.s_queued, queue - 1);
            Hold(z, from, 1);
        }
        // Any fraction under one second is carried to the next sweep instead of lost.
        z.Set(ZDOVars.s_accTime, acc);
    }

    // top up fuel and ore from the owner's chests nearby. Returns whether the
    // station has what it needs to run.
    private static bool Refill(ZDO z, Smelter sm, long by, HashSet<string> takes)
    {
        if (sm.m_maxFuel > 0 && sm.m_fuelItem != null && takes.Contains(sm.m_fuelItem.gameObject.name))
        {
            string name = sm.m_fuelItem.gameObject.name;
            // Only whole units are added and never past maxFuel; e.g. maxFuel 20 with 18.5 stored
            // takes one more, giving 19.5, and with 19.5 stored takes none.
            while (z.GetFloat(ZDOVars.s_fuel, 0f) <= sm.m_maxFuel - 1 && Take(z, by, name))
                z.Set(ZDOVars.s_fuel, z.GetFloat(ZDOVars.s_fuel, 0f) + 1f);
        }
        if (sm.m_maxOre > 0)
        {
            while (z.GetInt(ZDOVars.s_queued, 0) < sm.m_maxOre)
            {
                bool any = false;
                // Takes at most one ore per pass, from the first allowed conversion that any chest
                // has, then restarts so the queue fills in conversion order.
                foreach (var c in sm.m_conversion)
                {
                    if (c.m_from == null || !takes.Contains(c.m_from.gameObject.name)) continue;
                    string name = c.m_from.gameObject.name;
                    if (!Take(z, by, name)) continue;
                    // drop it on the end of the queue
                    int q = z.GetInt(ZDOVars.s_queued, 0);
                    z.Set("item" + q, name);
                    z.Set(ZDOVars.s_queued, q + 1);
                    any = true;
                    break;
                }
                if (!any) break;
            }
        }
        // A station that needs neither fuel nor ore counts as ready.
        return (sm.m_maxFuel == 0 || z.GetFloat(ZDOVars.s_fuel, 0f) > 0f)
            && (sm.m_maxOre == 0 || z.GetInt(ZDOVars.s_queued, 0) > 0);
    }

    // ---- fermenter ------------------------------------------------------

    private static void RunFermenter(ZDO z, Fermenter fe, long by, HashSet<string> takes, DateTime now)
    {
        int content = z.GetInt(ZDOVars.s_content, 0);
        if (content != 0)
        {
            // Still fermenting: nothing is collected and no new batch is started.
            if ((now - new DateTime(z.GetLong(ZDOVars.s_startTime, 0L))).TotalSeconds <= fe.m_fermentationDuration)
                return;
            var prefab = ZNetScene.instance.GetPrefab(content);
            if (prefab == null) return;
            Hold(z, prefab.name, 1);
            z.Set(ZDOVars.s_content, 0);
            z.Set(ZDOVars.s_startTime, 0L);
            // Clears the finished batch so the next take starts a fresh one.
            z.Set(ZDOVars.s_cheatedQueued, false);
        }
        foreach (var c in fe.m_conversion)
        {
            if (c.m_from == null || !takes.Contains(c.m_from.gameObject.name)) continue;
            string name = c.m_from.gameObject.name;
            if (!Take(z, by, name)) continue;
            // Stored as the prefab hash, the same form the fermenter reads back.
            z.Set(ZDOVars.s_content, name.GetStableHashCode());
            z.Set(ZDOVars.s_startTime, now.Ticks);
            return;
        }
    }

    // one item out of the first of the owner's chests nearby that has it,
    // skipping locked slots
    private static bool Take(ZDO station, long by, string prefab)
    {
        // Chests are loaded once per station and reused for every item taken during that station's
        // run.
        if (!ReferenceEquals(_openFor, station))
        {
            SaveChests();
            _openFor = station;
            Around(station, by);
        }

        int worldLevel = Game.m_worldLevel;
        foreach (var kv in _open)
        {
            // Locks are stored as ",x.y," entries; the added commas keep "1.1" from matching
            // inside "11.1".
            var ban = "," + kv.Key.GetString("elrivia.locks", "") + ",";
            foreach (var item in kv.Value.GetAllItems())
            {
                if (item.m_dropPrefab == null || item.m_dropPrefab.name != prefab
                    || item.m_worldLevel < worldLevel
                    || ban.Contains("," + item.m_gridPos.x + "." + item.m_gridPos.y + ","))
                    continue;
                // A failed removal moves on to the next stack instead of counting as taken.
                if (!kv.Value.RemoveItem(item, 1)) continue;
                _dirty.Add(kv.Key);
                return true;
            }
        }
        return false;
    }

    // write back the chests that changed and close them all
    private static void SaveChests()
    {
        foreach (var z in _dirty)
        {
            // A chest destroyed during the run is skipped and its change dropped.
            if (!z.IsValid() || !_open.TryGetValue(z, out var inv)) continue;
            var pkg = new ZPackage();
            inv.Save(pkg);
            z.Set(ZDOVars.s_items, pkg.GetArray());
        }
        _dirty.Clear();
        _open.Clear();
        _openFor = null;
    }

    // opens every chest the player built within range of the station
    private static void Around(ZDO station, long by)
    {
        _open.Clear(); _near.Clear();
        var at = station.GetPosition();
        float range = Cfg.StackRange.Value;
        // one query around the station's zone, not the whole world
        var center = ZoneSystem.GetZone(at);
        // Only the station's zone and its direct neighbours are queried, so StackRange beyond a
        // zone's reach finds nothing further.
        ZDOMan.instance.FindSectorObjects(center,
            new SimulationDistance(1, 0, true), _near, null);

        foreach (var z in _near)
        {
            if (z == null || !z.IsValid() || Loaded(z)) continue; // the client owns those
            if ((z.GetPosition() - at).sqrMagnitude > range * range) continue;
            // Only chests the same player built are ever drawn from.
            if (z.GetLong(ZDOVars.s_creator, 0L) != by) continue;
            if (z.GetString("elrivia.nocraft", "") == "1") continue;
            // Skips a chest currently in use so an open inventory is not overwritten by this save.
            if (z.GetInt(ZDOVars.s_inUse, 0) == 1) continue;     // somebody has it open

            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            var box = prefab != null ? prefab.GetComponent<Container>() : null;
            if (box == null || prefab.GetComponent<Ship>() != null
                || prefab.GetComponent<Vagon>() != null || prefab.GetComponent<TombStone>() != null)
                continue;                        // ships, carts and tombstones aren't storage

            var data = z.GetByteArray(ZDOVars.s_items, null);
            // A chest never written has no item data; it is left unopened rather than saved back
            // empty.
            if (data == null) continue;          // nothing stored in it

            var inv = new Inventory(box.m_name, null, box.m_width, box.m_height);
            inv.Load(new ZPackage(data));
            _open[z] = inv;
        }
    }

    // ---- held output ------------------------------------------------------

    private static void Hold(ZDO z, string from, int n)
    {
        var held = Held(z);
        held.TryGetValue(from, out var had);
        // Counts add up across sweeps; the whole string is rebuilt each time.
        held[from] = had + n;
        z.Set(HeldKey, string.Join(";", held.Select(kv => kv.Key + ":" + kv.Value)));
    }

    internal static Dictionary<string, int> Held(ZDO z)
    {
        var held = new Dictionary<string, int>();
        foreach (var part in z.GetString(HeldKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int at = part.LastIndexOf(':');
            // Splits on the last colon so names containing ':' still parse; zero, negative or
            // unreadable counts are dropped.
            if (at > 0 && int.TryParse(part.Substring(at + 1), out var n) && n > 0)
                held[part.Substring(0, at)] = n;
        }
        return held;
    }

    // the station is loaded and ours again: drop what it made while nobody was near
    internal static void Release(Component st, ZNetView nv)
    {
        // Only the owner drops items, so two clients can't both release the same output.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        var z = nv.GetZDO();
        if (z.GetString(HeldKey, "").Length == 0) return;

        var held = Held(z);
        // Cleared before spawning so a throw part-way never spawns the same output again.
        z.Set(HeldKey, "");
        foreach (var key in held.Keys.ToList())
            held[key] = Mathf.Min(held[key], st is Fermenter ? 40 : 3000);

        foreach (var kv in held)
        {
            if (st is Smelter sm)
            {
                var c = sm.m_conversion.FirstOrDefault(x => x.m_from != null && x.m_from.gameObject.name == kv.Key);
                if (c == null || c.m_to == null) continue;
                int stack = Mathf.Max(1, c.m_to.m_itemData.m_shared.m_maxStackSize);
                // Spawned in full stacks, e.g. 250 held with a 100 stack spawns 100, 100, 50.
                for (int left = kv.Value; left > 0; left -= stack)
                    SmSpawn.Invoke(sm, new object[] { kv.Key, Mathf.Min(stack, left) });
            }
            else if (st is Fermenter fe)
            {
                var c = fe.m_conversion.FirstOrDefault(x => x.m_from != null && x.m_from.gameObject.name == kv.Key);
                if (c == null || c.m_to == null) continue;
                // One fermenter batch gives m_producedItems items, each dropped separately above
                // the output point.
                for (int i = 0; i < kv.Value * c.m_producedItems; i++)
                    ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(c.m_to,
                        fe.m_outputPoint.position + Vector3.up * 0.3f, Quaternion.identity));
            }
        }
        Log.Info("auto: " + Utils.GetPrefabName(st.gameObject) + " dropped what it made while nobody was near ("
                 + string.Join(", ", held.Select(kv => kv.Key + " ×" + kv.Value)) + ")");
    }

    // hands the station to the server's sweep (feeds) or takes it back
    internal static void Leave(Component st, ZNetView nv, long me, bool feeds)
    {
        if (nv == null || !nv.IsValid() || !(st is Smelter) && !(st is Fermenter)) return;
        var z = nv.GetZDO();
        string want = "";
        if (feeds)
        {
            var names = new List<string>();
            if (st is Smelter sm)
            {
                if (sm.m_fuelItem != null) names.Add(sm.m_fuelItem.gameObject.name);
                names.AddRange(sm.m_conversion.Where(c => c.m_from != null).Select(c => c.m_from.gameObject.name));
            }
            else if (st is Fermenter fe)
                names.AddRange(fe.m_conversion.Where(c => c.m_from != null).Select(c => c.m_from.gameObject.name));
            // Only inputs the player allows through Smelters.Takes are written; an empty list
            // still switches the station on.
            want = me + "|" + string.Join(",", names.Distinct().Where(n => Smelters.Takes(st, n)));
        }

        string was = z.GetString(SrvKey, "");
        // Switching off only clears a key this player wrote; someone else's automation is left in
        // place.
        if (was == want || !feeds && !was.StartsWith(me + "|")) return;
        // Ownership is claimed first and the write happens on a later call, once this client owns
        // the ZDO.
        if (!nv.IsOwner()) { nv.ClaimOwnership(); return; }
        z.Set(SrvKey, want);
    }
}
