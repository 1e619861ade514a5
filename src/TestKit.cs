/*
 * Runs developer test commands against the local player and the world around them, and builds a
 * card that shows the current theme. Run splits a colon-separated command, calls Recover to
 * rebuild its tracking lists from ZDO tags when both are empty, and then switches on the first
 * part; the local A helper supplies each positional argument or a default. Objects that spawn and
 * lineup create are kept in two static lists, which clear, purge, goto and the Named lookup read
 * back later. The hover commands put the pointer on a UI element and record the spot, Hold puts it
 * back there whenever it is called, and Unhover releases it. TestPanel.Toggle builds or destroys
 * its card on the root canvas without using any state from TestKit.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Splatform;
using HarmonyLib;

namespace PriteVel
{
    // Developer test commands, given as "<command>:<arg1>:<arg2>...".
    internal static class TestKit
    {
        // The UI element the kit currently holds the pointer over.
        private static GameObject _hovered;
        /// <summary>
        /// Set by the hover command to the object Named finds, by goto to an object-lineup target
        /// or to null for a creature, and cleared by close.
        /// </summary>
        internal static GameObject Hover;

        /// <summary>
        /// Network views of objects made by spawn and lineup, or found again by Recover. Named
        /// searches this list before the scene, and clear and purge destroy its live entries and
        /// then empty it.
        /// </summary>
        private static readonly List<ZNetView> _spawned = new List<ZNetView>();
        /// <summary>
        /// ZDO int key that marks kit objects. The stored value is place + 2, so the default 0
        /// means untagged, 1 means a plain spawn (place -1), and 2 and up mean a lineup place.
        /// </summary>
        private const string TagKey = "elrivia.test";

        // The screen point the pointer is held at while something is hovered.
        private static System.Nullable<Vector2> _holdAt;

        /// <summary>
        /// One entry per lineup member: its transform, the way it faces (back toward the player),
        /// whether it is one of the wide kinds that get extra room, and whether it came from the
        /// object lineup. goto reads this list by index.
        /// </summary>
        private static readonly List<(Transform, Vector3, bool, bool)> _lineup = new List<(Transform, Vector3, bool, bool)>();
        // The look fields are private, so they are reached through field refs.
        private static readonly AccessTools.FieldRef<Character, Quaternion> LookYaw = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Player, float> LookPitch = AccessTools.FieldRefAccess<Player, float>("m_lookPitch");

        // Pins the "pins" command put on the map.
        private static readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();

        // Drops a stream of items beside the player for a while.
        private static System.Collections.IEnumerator Drops(Player p, float seconds)
        {
            // Names are used in turn by index modulo the array length, so the ninth drop is Wood
            // again.
            string[] items = { "Wood", "Stone", "Resin", "Raspberry", "Flint", "Mushroom", "FineWood", "Feathers" };
            // The deadline is in Time.time, so the loop ends when it passes or when the player
            // object is destroyed, whichever comes first.
            float end = Time.time + seconds;
            int i = 0;
            // The auto-pickup flag is private and read by reflection; if the field is missing, ?.
            // yields null and the log shows an empty value.
            Log.Info($"test drops: auto pickup {AccessTools.Field(typeof(Player), "m_enableAutoPickup")?.GetValue(p)}, range {p.m_autoPickupRange}");
            while (Time.time < end && p != null)
            {
                // GetItemPrefab can return null for an unknown name, in which case that turn drops
                // nothing but still counts and waits.
                var prefab = ObjectDB.instance.GetItemPrefab(items[i++ % items.Length]);
                if (prefab != null)
                {
                    // Drops land 0.9 m to the right of the player, 0.4 m ahead and 1.2 m up, with
                    // a random yaw. They are not added to _spawned, so clear and purge do not
                    // remove them.
                    Object.Instantiate(prefab,
                        p.transform.position + p.transform.right * 0.9f + p.transform.forward * 0.4f + Vector3.up * 1.2f,
                        Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                }
                // With the default 8 seconds and a 0.4 s gap, this comes to about 20 drops.
                yield return new WaitForSeconds(0.4f);
            }
        }

        /// <summary>
        /// Parses and runs one command such as "spawn:Troll:6:2:tame". Every case logs what it did,
        /// and a number argument that fails to parse throws out of Run before the case logs
        /// anything.
        /// </summary>
        internal static void Run(string cmd)
        {
            var p = Player.m_localPlayer;
            // Without a local player nothing runs, not even Recover.
            if (p == null) { Log.Info("test: no player"); return; }
            // Split always gives at least one element, so part[0] is safe even for an empty
            // command, which falls through to the unknown-command branch.
            var part = cmd.Split(':');
            // Runs before every command so that, after a reload, the lists are rebuilt before any
            // case reads _spawned or _lineup.
            Recover();
            // Returns part i when it exists and is not empty, otherwise d; for "spawn:Troll::3",
            // A(2, "4") gives "4" and A(3, "1") gives "3".
            string A(int i, string d = "") => part.Length > i && part[i].Length > 0 ? part[i] : d;

            switch (part[0])
            {
                case "royal":
                {
                    // Takes the first status effect whose token name matches or whose object name
                    // contains "crown" in any case.
                    var effect = ObjectDB.instance.m_StatusEffects.FirstOrDefault(s => s != null && (s.m_name == "$se_crowned_name" || s.name.ToLowerInvariant().Contains("crown")));
                    if (effect == null) { Log.Info("test royal: no Crowned effect in ObjectDB"); break; }
                    p.GetSEMan().AddStatusEffect(effect.NameHash(), true, 0, 0f, -1);
                    Log.Info("test royal: " + effect.name + " on");
                    break;
                }
                case "coins":
                {
                    // The item data is cloned so that setting the stack to 100 leaves the prefab
                    // untouched; nothing is added to the inventory, and only the weights are
                    // logged.
                    var coins = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.Clone();
                    coins.m_stack = 100;
                    Log.Info($"test coins: 100 weigh {coins.GetWeight(-1):0.###} kg (one {coins.GetNonStackedWeight():0.###})");
                    break;
                }
                case "queue":
                {
                    if (A(1) == "clear")
                    {
                        // "queue:clear" empties the queue and stops here without queueing
                        // anything.
                        CraftQueue.Items.Clear();
                        Log.Info("test queue: cleared");
                        break;
                    }
                    // The arrow recipe is passed 2 and the other two are passed 1. A recipe
                    // missing from ObjectDB is skipped, so the logged count can be lower.
                    foreach (string n in new[] { "Recipe_ArrowWood", "Recipe_Club", "Recipe_Torch" })
                    {
                        var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.name == n);
                        if (recipe != null) CraftQueue.Add(recipe, n == "Recipe_ArrowWood" ? 2 : 1);
                    }
                    Log.Info($"test queue: {CraftQueue.Items.Count} queued");
                    break;
                }
                case "clean":
                {
                    // Any argument other than "off", including none, turns clean on: god mode off,
                    // the cheat flag cleared, and Badge given false. "clean:off" turns god mode on
                    // but does not set the cheat flag back.
                    bool clean = A(1) != "off";
                    p.SetGodMode(!clean);
                    if (clean) Terminal.m_cheat = false;
                    Root.Badge(!clean);
                    Log.Info($"test clean: {clean}");
                    break;
                }
                case "clear":
                {
                    // Only views that are still valid are destroyed and counted; dead entries are
                    // dropped by the Clear below without being counted.
                    int removed = 0;
                    foreach (var nv in _spawned)
                    {
                        if (nv != null && nv.IsValid())
                        {
                            ZNetScene.instance.Destroy(nv.gameObject);
                            removed++;
                        }
                    }
                    _spawned.Clear();
                    Log.Info($"test clear: {removed} removed");
                    break;
                }
                case "drops":
                {
                    // The coroutine runs on the plugin instance. The duration is parsed with the
                    // invariant culture, so "drops:2.5" means two and a half seconds, and a
                    // non-number throws before the log line.
                    Plugin.Instance.StartCoroutine(Drops(p, float.Parse(A(1, "8"), CultureInfo.InvariantCulture)));
                    Log.Info("test drops: " + A(1, "8") + " s");
                    break;
                }
                case "store":
                {
                    // The Trader is looked for in the children of whatever Named finds, so a name
                    // that matches some other object nearer the player logs a miss.
                    var go = Named(p, A(1));
                    var trader = go != null ? go.GetComponentInChildren<Trader>() : null;
                    if (trader == null || StoreGui.instance == null) { Log.Info("test store: no trader called " + A(1)); break; }
                    StoreGui.instance.Show(trader);
                    Log.Info($"test store: {go.name}, {trader.GetAvailableItems().Count} items");
                    break;
                }
                case "close":
                {
                    // Unhover runs first so any held pointer and tooltip are released before the
                    // windows close; each window after that is hidden only if it is open.
                    Unhover();
                    Hover = null;
                    if (StoreGui.IsVisible()) StoreGui.instance.Hide();
                    SmelterCard.Close();
                    ConfigPage.Open?.Close();
                    Settings.instance?.OnBack();
                    if (TextInput.instance != null && TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeSelf)
                        TextInput.instance.Hide();
                    if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                    // The large map is only switched back to the small mode, not hidden.
                    if (Minimap.instance != null && Minimap.IsOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                    if (Menu.IsVisible()) Menu.instance.Hide();
                    if (Hud.IsPieceSelectionVisible()) Hud.HidePieceSelection();
                    break;
                }
                case "nohud":
                {
                    // Any argument other than "off" hides both the game HUD root and a child named
                    // "Hud" under Root.Canvas; "off" shows them again.
                    bool hide = A(1) != "off";
                    if (Hud.instance != null && Hud.instance.m_rootObject != null) Hud.instance.m_rootObject.SetActive(!hide);
                    var hud = Root.Canvas != null ? Root.Canvas.transform.Find("Hud") : null;
                    if (hud != null) hud.gameObject.SetActive(!hide);
                    Log.Info($"test nohud: {hide} (elrivia hud {(hud != null ? "found" : "not found")})");
                    break;
                }
                case "spawn":
                {
                    // Matches the whole prefab name, ignoring case, against the scene's prefab
                    // list; the first match wins.
                    var prefab = ZNetScene.instance.m_prefabs.FirstOrDefault(x => x != null && x.name.Equals(A(1), System.StringComparison.OrdinalIgnoreCase));
                    if (prefab == null) { Log.Info("test spawn: no prefab " + A(1)); break; }
                    float dist = float.Parse(A(2, "4"), CultureInfo.InvariantCulture);
                    // Forward is flattened onto the ground plane so looking up or down does not
                    // change the height. The default puts the prefab 4 m ahead and 0.5 m up,
                    // turned to face the player.
                    Vector3 dir = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
                    Vector3 at = p.transform.position + dir * dist + Vector3.up * 0.5f;
                    var go = Object.Instantiate(prefab, at, Quaternion.LookRotation(-dir));
                    var c = go.GetComponent<Character>();
                    // The level argument defaults to 1; a non-number is skipped without error and
                    // leaves the prefab's own level.
                    if (c != null && int.TryParse(A(3, "1"), out int level)) c.SetLevel(level);
                    // A fifth part of "tame" tames the new object through Tame, which does nothing
                    // if it has no Tameable.
                    if (A(4) == "tame") Tame(go);
                    var nv = go.GetComponent<ZNetView>();
                    if (nv != null)
                    {
                        _spawned.Add(nv);
                        // Place -1 is stored as 1, so Recover brings it back into _spawned but not
                        // into the lineup.
                        Tag(nv, -1);
                    }
                    Log.Info($"test spawn: {prefab.name} at {dist} m");
                    break;
                }
                case "purge":
                {
                    // Default range is 60 m. Non-player characters in range are destroyed first,
                    // then every tracked spawn whatever its distance, and the lineup list is
                    // emptied too.
                    float range = float.Parse(A(1, "60"), CultureInfo.InvariantCulture);
                    int removed = 0;
                    // ToList takes a snapshot, so destroying characters inside the loop does not
                    // disturb the enumeration.
                    foreach (var c in Character.GetAllCharacters().ToList())
                    {
                        if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, p.transform.position) < range)
                        {
                            var nv = c.GetComponent<ZNetView>();
                            if (nv != null && nv.IsValid())
                            {
                                ZNetScene.instance.Destroy(c.gameObject);
                                removed++;
                            }
                        }
                    }
                    foreach (var nv in _spawned)
                    {
                        if (nv != null && nv.IsValid())
                        {
                            ZNetScene.instance.Destroy(nv.gameObject);
                            removed++;
                        }
                    }
                    _spawned.Clear();
                    _lineup.Clear();
                    Log.Info($"test purge: {removed} removed");
                    break;
                }
                case "under":
                {
                    var events = EventSystem.current;
                    var mouse = Mouse.current;
                    if (events == null || mouse == null) break;
                    // An optional "x,y" argument moves the mouse first. It is read from the
                    // top-left, so the y is flipped: on a 1080-pixel screen, "100,50" becomes
                    // (100, 1030). These parses use the current culture, not the invariant one.
                    if (A(1).Contains(","))
                    {
                        var xy = A(1).Split(',');
                        InputState.Change(mouse.position, new Vector2(float.Parse(xy[0]), Screen.height - float.Parse(xy[1])));
                    }
                    var hits = new List<RaycastResult>();
                    // Raycasts every UI element under the current mouse position and reports only
                    // the first eight hits.
                    events.RaycastAll(new PointerEventData(events) { position = mouse.position.ReadValue() }, hits);
                    foreach (var hit in hits.Take(8))
                    {
                        // For an inventory cell, the item is read from the player grid's inventory
                        // at the cell position, or "nothing" when the slot is empty.
                        var cell = hit.gameObject.GetComponentInParent<InventoryElement>();
                        if (cell != null)
                        {
                            var inv = InventoryGui.instance.m_playerGrid.GetInventory();
                            Log.Info($"under: cell {cell.Position} holds {inv.GetItemAt(cell.Position.x, cell.Position.y)?.m_shared.m_name ?? "nothing"}, at {cell.transform.position}, active {cell.gameObject.activeInHierarchy}");
                        }
                        var tip = hit.gameObject.GetComponentInParent<UITooltip>();
                        // The hit is shown by its path of up to five names; tooltip text is cut to
                        // its first 40 characters, and a null text is treated as empty.
                        Log.Info("under: " + Path(hit.gameObject.transform) + (tip != null
                            ? "  tooltip on " + tip.name + ": '" + tip.m_topic + "' / '" + (tip.m_text ?? "").Substring(0, System.Math.Min(40, (tip.m_text ?? "").Length)) + "'"
                            : ""));
                    }
                    break;
                }
                case "hover":
                {
                    // Only records the object in Hover; the pointer and the UI are not touched
                    // here.
                    Hover = Named(p, A(1));
                    Log.Info("test hover: " + (Hover != null ? Hover.name : "nothing called " + A(1)));
                    break;
                }
                case "god":
                {
                    p.SetGodMode(true);
                    Log.Info("test god: on");
                    break;
                }
                case "ach":
                {
                    // Defaults to "statistics" and upper-cases the first letter, so "ach:skills"
                    // becomes "Skills". The default covers an empty argument, so page[0] cannot be
                    // out of range.
                    string page = A(1, "statistics");
                    Pages.TestAch(char.ToUpperInvariant(page[0]) + page.Substring(1));
                    Log.Info("test ach: " + A(1));
                    break;
                }
                case "pin":
                {
                    var go = Named(p, A(1));
                    // The Character is taken from the found object or one of its parents. Its AI
                    // is turned off and its body made kinematic with zero velocity, so it stays
                    // where it is; no command here undoes this.
                    var c = go != null ? go.GetComponentInParent<Character>() : null;
                    if (c == null) { Log.Info("test pin: no creature " + A(1)); break; }
                    var ai = c.GetComponent<BaseAI>();
                    if (ai != null) ai.enabled = false;
                    var body = c.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        body.linearVelocity = Vector3.zero;
                        body.isKinematic = true;
                    }
                    Log.Info("test pin: " + c.name);
                    break;
                }
                case "fly":
                {
                    // The debug flag is set first, then the private fly toggle is invoked by
                    // reflection, and its return value is logged.
                    Player.m_debugMode = true;
                    Log.Info($"test fly: {AccessTools.Method(typeof(Player), "ToggleDebugFly").Invoke(p, null)} (Space up, Ctrl down)");
                    break;
                }
                case "hit":
                {
                    var go = Named(p, A(1));
                    // Anything destructible in the found object or its parents can be hit. Tool
                    // tier 10 and the same amount on pickaxe, chop and slash let one call hit
                    // rocks, trees and creatures alike; the default amount is 20.
                    var target = go != null ? go.GetComponentInParent<IDestructible>() : null;
                    if (target == null) { Log.Info("test hit: nothing to hit called " + A(1)); break; }
                    var hit = new HitData
                    {
                        m_point = go.transform.position + Vector3.up,
                        m_dir = (go.transform.position - p.transform.position).normalized,
                        m_toolTier = 10
                    };
                    float damage = float.Parse(A(2, "20"), CultureInfo.InvariantCulture);
                    hit.m_damage.m_pickaxe = damage;
                    hit.m_damage.m_chop = damage;
                    hit.m_damage.m_slash = damage;
                    hit.SetAttacker(p);
                    target.Damage(hit);
                    Log.Info("test hit: " + go.name);
                    break;
                }
                case "cfg":
                {
                    // The key name is matched in any case across all sections, and the first match
                    // wins; the value goes in as a string and the log shows what the entry holds
                    // afterwards.
                    var key = Plugin.Instance.Config.Keys.FirstOrDefault(k => k.Key.Equals(A(1), System.StringComparison.OrdinalIgnoreCase));
                    if (key == null) { Log.Info("test cfg: no " + A(1)); break; }
                    Plugin.Instance.Config[key].SetSerializedValue(A(2));
                    Log.Info($"test cfg: {key.Key} = {Plugin.Instance.Config[key].BoxedValue}");
                    break;
                }
                case "use":
                {
                    var go = Named(p, A(1));
                    // The first Interactable in the found object or its children is used, with
                    // both flags false, and the result is logged.
                    var target = go != null ? go.GetComponentInChildren<Interactable>() : null;
                    if (target == null) { Log.Info("test use: nothing to use called " + A(1)); break; }
                    Log.Info($"test use: {go.name} -> {target.Interact(p, false, false)}");
                    break;
                }
                case "explore":
                {
                    Minimap.instance?.ExploreAll();
                    Log.Info("test explore: the whole map revealed (test world)");
                    break;
                }
                case "mapzoom":
                {
                    // The large-map zoom field is private and set by reflection; the default is
                    // 0.03.
                    var zoom = AccessTools.Field(typeof(Minimap), "m_largeZoom");
                    if (Minimap.instance == null || zoom == null) break;
                    zoom.SetValue(Minimap.instance, float.Parse(A(1, "0.03"), CultureInfo.InvariantCulture));
                    Log.Info("test mapzoom: " + A(1, "0.03"));
                    break;
                }
                case "unarmed":
                {
                    // && binds tighter than ||, so both clauses require the item to be equipped:
                    // equipped weapons and equipped items that have build pieces are unequipped.
                    // ToList copies first because unequipping changes the items.
                    foreach (var item in p.GetInventory().GetAllItems().Where(i => i.m_equipped && i.IsWeapon() || i.m_equipped && i.m_shared.m_buildPieces != null).ToList())
                        p.UnequipItem(item, false);
                    Log.Info("test unarmed");
                    break;
                }
                case "unhover":
                {
                    Unhover();
                    break;
                }
                case "station":
                {
                    var go = Named(p, A(1));
                    var station = go != null ? go.GetComponentInChildren<CraftingStation>() : null;
                    if (station == null) { Log.Info("test station: none called " + A(1)); break; }
                    // Out of range, the player is moved to 70% of the station's use distance on
                    // the side where they stand; a use distance of 3 puts them 2.1 m out. Standing
                    // within about 0.1 m of its centre, world forward is used as the direction.
                    if (!station.InUseDistance(p))
                    {
                        Vector3 away = p.transform.position - station.transform.position;
                        away.y = 0f;
                        if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                        Vector3 spot = station.transform.position + away.normalized * station.m_useDistance * 0.7f;
                        spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.1f;
                        // The transform and the rigidbody are both moved, and the velocity is
                        // zeroed, so physics keeps the new spot.
                        var body = p.GetComponent<Rigidbody>();
                        p.transform.position = spot;
                        if (body != null)
                        {
                            body.position = spot;
                            body.linearVelocity = Vector3.zero;
                        }
                    }
                    p.SetCraftingStation(station);
                    InventoryGui.instance.Show(null, 1);
                    Log.Info($"test station: {station.m_name} (in range {station.InUseDistance(p)})");
                    break;
                }
                case "hover-item":
                {
                    // The drop prefab name is lower-cased but the argument is not, so the argument
                    // has to be typed in lower case to match. Equipped items are skipped.
                    var item = p.GetInventory().GetAllItems().FirstOrDefault(i => !i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name.ToLowerInvariant() == A(1));
                    if (item == null) { Log.Info("test hover-item: no " + A(1) + " in the bag"); break; }
                    // Hands off to hover-slot with the item's grid position through a nested Run,
                    // which runs Recover again with no effect.
                    Run($"hover-slot:{item.m_gridPos.x},{item.m_gridPos.y}");
                    break;
                }
                case "hover-slot":
                {
                    // The default is slot "0,1". x and y go through int.Parse, so a bad value
                    // throws.
                    var xy = A(1, "0,1").Split(',');
                    var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
                    if (grid == null) break;
                    // The private GetElement takes x, y and the inventory width and returns the
                    // cell's UI element, or null for a position outside the grid.
                    var cell = (InventoryElement)AccessTools.Method(typeof(InventoryGrid), "GetElement")
                        .Invoke(grid, new object[] { int.Parse(xy[0]), int.Parse(xy[1]), grid.GetInventory().GetWidth() });
                    if (cell == null) { Log.Info("test hover-slot: no slot"); break; }
                    Unhover();
                    _hovered = cell.gameObject;
                    var mouse = Mouse.current;
                    var canvas = cell.GetComponentInParent<Canvas>()?.rootCanvas;
                    // RectTransformUtility needs a null camera for an overlay canvas and the
                    // canvas's world camera otherwise.
                    Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                    var rect = (RectTransform)cell.transform;
                    // The point is the centre of the cell's rect, turned into screen pixels.
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, rect.TransformPoint(rect.rect.center));
                    // The mouse is moved there, the spot is kept for Hold, and pointer-enter is
                    // sent straight to the cell, so it hovers without a real mouse move.
                    if (mouse != null) InputState.Change(mouse.position, screen);
                    _holdAt = screen;
                    ExecuteEvents.Execute(_hovered, new PointerEventData(EventSystem.current) { position = screen }, ExecuteEvents.pointerEnterHandler);
                    var item = grid.GetInventory().GetItemAt(int.Parse(xy[0]), int.Parse(xy[1]));
                    // When the slot holds an item, the grid's private tooltip builder is invoked
                    // by reflection for that cell.
                    if (item != null && cell.m_tooltip != null)
                        AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip").Invoke(grid, new object[] { item, cell.m_tooltip });
                    Log.Info($"test hover-slot: {xy[0]},{xy[1]} {(item != null ? item.m_shared.m_name : null)} at {screen} (screen {Screen.width}x{Screen.height}, canvas {canvas?.renderMode})");
                    break;
                }
                case "assign":
                {
                    var go = Named(p, A(1));
                    var chest = go != null ? go.GetComponentInChildren<Container>() : null;
                    if (chest == null) { Log.Info("test assign: no container " + A(1)); break; }
                    // "none" clears the assignment by passing an empty name.
                    if (A(2) == "none")
                    {
                        ChestAssign.Set(chest, "");
                        Log.Info("test assign: " + go.name + " cleared");
                        break;
                    }
                    // ObjectDB item names are lower-cased and compared with the argument as given,
                    // so the argument has to be in lower case.
                    var item = ObjectDB.instance.m_items.FirstOrDefault(i => i != null && i.name.ToLowerInvariant() == A(2));
                    if (item == null) { Log.Info("test assign: no item " + A(2)); break; }
                    ChestAssign.Set(chest, item.name);
                    Log.Info("test assign: " + go.name + " -> " + item.name);
                    break;
                }
                case "health":
                {
                    // Sets health directly; the default is 5.
                    p.SetHealth(float.Parse(A(1, "5"), CultureInfo.InvariantCulture));
                    Log.Info($"test health: {p.GetHealth():0}");
                    break;
                }
                case "lineup":
                {
                    // "objects" picks the object set; anything else picks the creatures. Each spec
                    // is "prefab:level", and a level of "0" leaves the prefab's level as it is.
                    bool objs = A(1) == "objects";
                    string[] names = objs
                        ? new[] { "piece_chest_wood:0", "piece_workbench:0", "smelter:0", "piece_beehive:0", "sign:0", "bed:0", "portal_wood:0", "fire_pit:0", "wood_door:0", "Cart:0", "Wood:0", "MineRock_Copper:0", "Beech1:0" }
                        : new[] { "Greydwarf:1", "Greydwarf:2", "Greydwarf:3", "Skeleton:1", "Skeleton:2", "Skeleton:3", "Troll:1", "Troll:2", "Troll:3", "Eikthyr:1" };
                    Vector3 ahead = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
                    // Up crossed with a forward vector gives the right-hand direction, so members
                    // go in a row to the player's right. The row starts 30 m ahead, or 60 m for
                    // objects.
                    Vector3 side = Vector3.Cross(Vector3.up, ahead);
                    var setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
                    Vector3 at = p.transform.position + ahead * (objs ? 60f : 30f);
                    // The earlier row of the same kind goes first: the tracked entries, and then
                    // below any tagged object whose place falls in this kind's range.
                    foreach (var old in _lineup.Where(l => l.Item4 == objs && l.Item1 != null).ToList())
                    {
                        var nv = old.Item1.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(old.Item1.gameObject);
                    }
                    foreach (var nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    {
                        if (nv == null || !nv.IsValid()) continue;
                        // Untagged objects read -2 and plain spawns -1, so only lineup objects
                        // pass place >= 0; place 100 and up belongs to the object row, so "lineup"
                        // leaves the objects and the reverse.
                        int place = nv.GetZDO().GetInt(TagKey, 0) - 2;
                        if (place >= 0 && (place >= 100) == objs) ZNetScene.instance.Destroy(nv.gameObject);
                    }
                    _lineup.RemoveAll(l => l.Item4 == objs);
                    for (int i = 0; i < names.Length; i++)
                    {
                        var spec = names[i].Split(':');
                        var prefab = ZNetScene.instance.GetPrefab(spec[0]);
                        if (prefab == null) continue;
                        // Trolls, Eikthyr, portals and copper rocks count as wide and get 9 m of
                        // room; other objects get 6 m and creatures 4 m.
                        bool odd = spec[0] == "Troll" || spec[0] == "Eikthyr" || spec[0].StartsWith("portal") || spec[0].StartsWith("MineRock");
                        // The step is added before each placement, so the first member also sits
                        // one step to the side: the first Greydwarf 4 m right, the first Troll 9 m
                        // past the last Skeleton.
                        at += side * (odd ? 9f : objs ? 6f : 4f);
                        Vector3 spot = at;
                        // Each spot is snapped to the ground height; creatures are lifted 0.2 m.
                        spot.y = ZoneSystem.instance.GetGroundHeight(spot) + (objs ? 0f : 0.2f);
                        var go = Object.Instantiate(prefab, spot, Quaternion.LookRotation(-ahead));
                        var c = go.GetComponent<Character>();
                        if (c != null && spec[1] != "0") c.SetLevel(int.Parse(spec[1]));
                        var ai = go.GetComponent<BaseAI>();
                        if (ai != null)
                        {
                            // Every odd index is set alerted through the private method, if it
                            // exists, before the AI is turned off, so the row alternates idle and
                            // alert poses; physics is then frozen too.
                            if (i % 2 == 1) setAlerted?.Invoke(ai, new object[] { true });
                            ai.enabled = false;
                        }
                        var body = go.GetComponent<Rigidbody>();
                        if (body != null) body.isKinematic = true;
                        var nv = go.GetComponent<ZNetView>();
                        if (nv != null)
                        {
                            _spawned.Add(nv);
                            // Creatures are tagged 0–9 and objects 100–112 (stored as place + 2),
                            // which is what Recover and the range check above read.
                            Tag(nv, (objs ? 100 : 0) + i);
                        }
                        // Stored facing is -ahead, back toward where the player stood; goto places
                        // the player along it.
                        _lineup.Add((go.transform, -ahead, odd, objs));
                    }
                    // The log lists the whole lineup list, both kinds, with the index that goto
                    // takes.
                    Log.Info("test lineup" + (objs ? " objects" : "") + ": " + string.Join(", ", _lineup.Select((l, n) => n + " " + l.Item1.name.Replace("(Clone)", ""))));
                    break;
                }
                case "remove":
                {
                    int removed = 0;
                    foreach (var nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).ToList())
                    {
                        // Matches are limited to 150 m, and an empty name removes every object in
                        // range but the player.
                        if (nv != null && nv.IsValid() && nv.gameObject != p.gameObject && nv.name.ToLowerInvariant().Contains(A(1)) && Vector3.Distance(nv.transform.position, p.transform.position) < 150f)
                        {
                            // Ownership is claimed and the view destroys itself, instead of going
                            // through ZNetScene.Destroy as the other commands do.
                            nv.ClaimOwnership();
                            nv.Destroy();
                            removed++;
                        }
                    }
                    Log.Info($"test remove: {removed} {A(1)}");
                    break;
                }
                case "saddle":
                {
                    // The nearest Tameable within 12 m is tamed if it is not already, and then the
                    // private SetSaddle is invoked with true.
                    var tame = Near<Tameable>(p, 12f);
                    if (tame == null) { Log.Info("test saddle: no tameable near"); break; }
                    Tame(tame.gameObject);
                    AccessTools.Method(typeof(Tameable), "SetSaddle").Invoke(tame, new object[] { true });
                    Log.Info("test saddle: " + tame.name);
                    break;
                }
                case "attack":
                {
                    // Starts an attack with no target and logs whether it started.
                    Log.Info($"test attack: {p.StartAttack(null, false)}");
                    break;
                }
                case "rename":
                {
                    var go = Named(p, A(1));
                    var tame = go != null ? go.GetComponent<Tameable>() : null;
                    if (tame == null) { Log.Info("test rename: no tameable " + A(1)); break; }
                    // The private SetName is invoked with no arguments.
                    AccessTools.Method(typeof(Tameable), "SetName").Invoke(tame, null);
                    Log.Info("test rename: " + tame.name);
                    break;
                }
                case "export":
                {
                    // Size defaults to 2048 and scale to 2; a third argument of "world" centres
                    // the export on the world origin instead of on the player.
                    float size = float.Parse(A(1, "2048"), CultureInfo.InvariantCulture);
                    float scale = float.Parse(A(2, "2"), CultureInfo.InvariantCulture);
                    TerrainExport.Start(A(3) == "world" ? Vector3.zero : p.transform.position, size, scale);
                    break;
                }
                case "pins":
                {
                    var map = Minimap.instance;
                    if (map == null) break;
                    // Pins from the last call are removed first, so repeating the command does not
                    // pile them up, and "pins:clear" stops after the removal.
                    foreach (var pin in _pins) map.RemovePin(pin);
                    _pins.Clear();
                    if (A(1) == "clear") { Log.Info("test pins: cleared"); break; }
                    Vector3 home = p.transform.position;
                    string[] labels = { "Copper vein", "Burial chamber", "Troll cave", "Longship", "Loot", "Farm", "Raspberries", "Fishing spot", "Troll", "Meet here" };
                    // One pin for each entry of PinKinds.Names, spread evenly around the player.
                    // labels is indexed by the same i, so Names may not be longer than labels.
                    for (int i = 0; i < PinKinds.Names.Length; i++)
                    {
                        float angle = i * Mathf.PI * 2f / PinKinds.Names.Length;
                        // The radius cycles through 90, 115 and 140 m with i % 3, so neighbouring
                        // pins do not sit on one ring.
                        Vector3 spot = home + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (90f + 25f * (i % 3));
                        var pin = map.AddPin(spot, Minimap.PinType.Icon3, labels[i], true, false, 0L, default(PlatformUserID));
                        // Kinds are numbered from 1, in the order of PinKinds.Names.
                        PinKinds.Set(pin, i + 1);
                        _pins.Add(pin);
                    }
                    // Three pins of other types at fixed offsets from the player, with no kind
                    // set.
                    var fixedPins = new (Minimap.PinType, string, Vector3)[]
                    {
                        (Minimap.PinType.Icon0, "Camp", new Vector3(-40f, 0f, 160f)),
                        (Minimap.PinType.Icon1, "Home", new Vector3(30f, 0f, -40f)),
                        (Minimap.PinType.Icon4, "Eikthyr", new Vector3(170f, 0f, 60f))
                    };
                    foreach (var (type, label, offset) in fixedPins)
                        _pins.Add(map.AddPin(home + offset, type, label, true, false, 0L, default(PlatformUserID)));
                    // Four copper pins of kind 1 in a tight cluster: x steps by 4 m and z
                    // alternates 0 and 4 m, so the last one sits at (-138, -116) from the player.
                    for (int i = 0; i < 4; i++)
                    {
                        var pin = map.AddPin(home + new Vector3(-150f + i * 4f, 0f, -120f + i % 2 * 4f), Minimap.PinType.Icon3, "Copper " + (i + 1), true, false, 0L, default(PlatformUserID));
                        PinKinds.Set(pin, 1);
                        _pins.Add(pin);
                    }
                    Log.Info($"test pins: {_pins.Count} added");
                    break;
                }
                case "find":
                {
                    foreach (var nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    {
                        // The raw tag is logged, or -99 when the view is invalid and has no ZDO to
                        // read. The name is matched in lower case against the argument as given.
                        if (nv != null && nv.name.ToLowerInvariant().Contains(A(1)) && Vector3.Distance(nv.transform.position, p.transform.position) < 150f)
                            Log.Info($"test find: {nv.name} valid {nv.IsValid()} tag {(nv.IsValid() ? nv.GetZDO().GetInt(TagKey, 0) : -99)} at {Vector3.Distance(nv.transform.position, p.transform.position):0} m");
                    }
                    break;
                }
                case "step":
                {
                    // Default distance is 40 m. The target is dropped to ground height + 0.2 when
                    // ZoneSystem exists; otherwise its height comes from the forward vector alone.
                    Vector3 to = p.transform.position + p.transform.forward * float.Parse(A(1, "40"), CultureInfo.InvariantCulture);
                    if (ZoneSystem.instance != null) to.y = ZoneSystem.instance.GetGroundHeight(to) + 0.2f;
                    p.TeleportTo(to, p.transform.rotation, true);
                    Log.Info($"test step: {to:F0}");
                    break;
                }
                case "lift":
                {
                    // Straight up by the default 40 m with no ground check; the transform and body
                    // move together and the velocity is zeroed.
                    var body = p.GetComponent<Rigidbody>();
                    Vector3 up = p.transform.position + Vector3.up * float.Parse(A(1, "40"), CultureInfo.InvariantCulture);
                    p.transform.position = up;
                    if (body != null)
                    {
                        body.position = up;
                        body.linearVelocity = Vector3.zero;
                    }
                    Log.Info($"test lift: {up.y:F0}");
                    break;
                }
                case "face":
                {
                    // The body is turned to the current look yaw and the pitch set to 6 degrees.
                    p.transform.rotation = Quaternion.Euler(0f, LookYaw(p).eulerAngles.y, 0f);
                    LookPitch(p) = 6f;
                    Log.Info("test face");
                    break;
                }
                case "goto":
                {
                    // A number is read as a lineup index (default 0); any other argument selects
                    // the first entry whose name contains it, compared in lower case.
                    int index = int.TryParse(A(1, "0"), out int n)
                        ? n
                        : _lineup.FindIndex(l => l.Item1 != null && l.Item1.name.ToLowerInvariant().Contains(A(1)));
                    if (index < 0 || index >= _lineup.Count || _lineup[index].Item1 == null)
                    {
                        Log.Info("test goto: nothing at " + A(1) + " in the lineup");
                        break;
                    }
                    var (target, facing, odd, obj) = _lineup[index];
                    // The player stands along the stored facing: 9 m from wide members, 3.2 m from
                    // objects, 4.5 m from creatures, snapped to ground + 0.1.
                    Vector3 stand = target.position + facing * (odd ? 9f : obj ? 3.2f : 4.5f);
                    stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.1f;
                    var body = p.GetComponent<Rigidbody>();
                    p.transform.position = stand;
                    if (body != null)
                    {
                        body.position = stand;
                        body.linearVelocity = Vector3.zero;
                    }
                    // Aims from 1.6 m above the standing spot to 2.5, 0.4 or 1.2 m above the
                    // target. The pitch is minus the asin of the direction's y, so looking down is
                    // positive: a y of -0.2 gives about 11.5 degrees.
                    Vector3 look = (target.position + Vector3.up * (odd ? 2.5f : obj ? 0.4f : 1.2f) - (stand + Vector3.up * 1.6f)).normalized;
                    LookYaw(p) = Quaternion.Euler(0f, Quaternion.LookRotation(look).eulerAngles.y, 0f);
                    LookPitch(p) = -Mathf.Asin(look.y) * Mathf.Rad2Deg;
                    p.transform.rotation = LookYaw(p);
                    // Only object targets are placed in Hover; for creatures it is cleared.
                    Hover = obj ? target.gameObject : null;
                    Log.Info($"test goto: {index} {target.name}");
                    break;
                }
                case "kill":
                {
                    int killed = 0;
                    foreach (var c in Character.GetAllCharacters().ToList())
                    {
                        // Non-player characters within 120 m whose lower-case name contains the
                        // argument; an empty argument matches every one.
                        if (c != null && !c.IsPlayer() && c.name.ToLowerInvariant().Contains(A(1)) && Vector3.Distance(c.transform.position, p.transform.position) < 120f)
                        {
                            var nv = c.GetComponent<ZNetView>();
                            if (nv != null && nv.IsValid())
                            {
                                ZNetScene.instance.Destroy(c.gameObject);
                                killed++;
                            }
                        }
                    }
                    Log.Info($"test kill: {killed} {A(1)}");
                    break;
                }
                case "fill":
                {
                    // The default name is "chest". The Container is looked for in the children,
                    // inactive ones included, and then in the parents.
                    var go = Named(p, A(1, "chest"));
                    Container chest = null;
                    if (go != null) chest = go.GetComponentInChildren<Container>(true) ?? go.GetComponentInParent<Container>();
                    if (chest == null) { Log.Info("test fill: no container called " + A(1) + " (" + go?.name + ")"); break; }
                    var inv = chest.GetInventory();
                    if (A(2) == "clear")
                    {
                        inv.RemoveAll();
                        Log.Info("test fill: " + go.name + " emptied");
                        break;
                    }
                    // Slots are filled in row order from 0, whatever the chest already holds; with
                    // a width of 8, slot 9 becomes (1,1). Once every slot is used, the remaining
                    // stacks are skipped.
                    int slot = 0;
                    var stacks = new[] { ("Wood", 50), ("Wood", 43), ("FineWood", 34), ("Stone", 50), ("Stone", 21), ("Copper", 18), ("Bronze", 9), ("Coal", 40), ("Wood", 7), ("Stone", 12) };
                    foreach (var (itemName, count) in stacks)
                    {
                        var prefab = ObjectDB.instance.GetItemPrefab(itemName);
                        if (prefab == null || slot >= inv.GetWidth() * inv.GetHeight()) continue;
                        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                        data.m_dropPrefab = prefab;
                        data.m_stack = count;
                        data.m_gridPos = new Vector2i(slot % inv.GetWidth(), slot / inv.GetWidth());
                        // Each stack is appended straight to the item list at its grid position,
                        // with no check for an item already in that slot.
                        inv.GetAllItems().Add(data);
                        slot++;
                    }
                    // Once all stacks are in, the private Changed method is invoked by reflection
                    // with two false arguments.
                    AccessTools.Method(typeof(Inventory), "Changed").Invoke(inv, new object[] { false, false });
                    Log.Info($"test fill: {go.name} holds {inv.GetAllItems().Count} stacks");
                    break;
                }
                case "noon":
                {
                    // Any argument other than "off" fixes the time at 0.5 with the "Clear"
                    // environment; "off" releases both, though the time value stays 0.5.
                    EnvMan.instance.m_debugTimeOfDay = A(1) != "off";
                    EnvMan.instance.m_debugTime = 0.5f;
                    EnvMan.instance.m_debugEnv = A(1) != "off" ? "Clear" : "";
                    Log.Info($"test noon: {EnvMan.instance.m_debugTimeOfDay}");
                    break;
                }
                case "look":
                {
                    var go = Named(p, A(1));
                    if (go == null) { Log.Info("test look: nothing called " + A(1) + " near"); break; }
                    var col = go.GetComponentInChildren<Collider>();
                    // The aim point is the centre of the first collider's bounds, or 1 m above the
                    // object without a collider; trees and logs use 1.6 m above their root.
                    Vector3 aim = col != null ? col.bounds.center : go.transform.position + Vector3.up;
                    if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null)
                        aim = go.transform.position + Vector3.up * 1.6f;
                    // The eye is the game camera if there is one, otherwise the player's eye
                    // point; the yaw and pitch come from the direction as in goto.
                    Vector3 eye = GameCamera.instance != null ? GameCamera.instance.transform.position : p.GetEyePoint();
                    Vector3 dir = (aim - eye).normalized;
                    LookYaw(p) = Quaternion.Euler(0f, Quaternion.LookRotation(dir).eulerAngles.y, 0f);
                    LookPitch(p) = -Mathf.Asin(dir.y) * Mathf.Rad2Deg;
                    Log.Info("test look: " + go.name);
                    break;
                }
                case "ride":
                {
                    // Interacts with the nearest saddle within 12 m and logs the result.
                    var saddle = Near<Sadle>(p, 12f);
                    if (saddle == null) { Log.Info("test ride: no saddle near"); break; }
                    Log.Info($"test ride: {saddle.Interact(p, false, false)}");
                    break;
                }
                case "comp":
                {
                    // "comp:q:text" passes the text as the first argument and null as the second;
                    // any other first argument goes in second place with null first.
                    Pages.TestIndex(A(1) == "q" ? A(2) : null, A(1) == "q" ? null : A(1));
                    Log.Info("test comp: " + A(1) + " " + A(2));
                    break;
                }
                case "type":
                {
                    if (TextInput.instance != null && TextInput.instance.m_inputField != null)
                        TextInput.instance.m_inputField.text = A(1);
                    Log.Info("test type: '" + A(1) + "'");
                    break;
                }
                case "card":
                {
                    var go = Named(p, A(1));
                    Component station = null;
                    // The cast lets ?? pick between two unrelated component types: a Smelter
                    // first, then a Fermenter.
                    if (go != null) station = (Component)go.GetComponent<Smelter>() ?? go.GetComponent<Fermenter>();
                    if (station == null) { Log.Info("test card: no station called " + A(1)); break; }
                    SmelterCard.Show(station, false);
                    Log.Info("test card: " + go.name);
                    break;
                }
                case "raid":
                {
                    // Starts the named event at the player's position; the default is
                    // "army_eikthyr".
                    RandEventSystem.instance.SetRandomEventByName(A(1, "army_eikthyr"), p.transform.position);
                    Log.Info("test raid: " + A(1, "army_eikthyr"));
                    break;
                }
                case "raid-stop":
                {
                    RandEventSystem.instance.ResetRandomEvent();
                    Log.Info("test raid stopped");
                    break;
                }
                case "clearing":
                {
                    var zones = ZoneSystem.instance;
                    Vector3 from = p.transform.position;
                    int water = 0, steep = 0, blocked = 0;
                    // Eight rings from 20 to 90 m in 10 m steps, with 16 directions 22.5 degrees
                    // apart, give at most 128 candidate spots.
                    for (float radius = 20f; radius <= 90f; radius += 10f)
                    {
                        for (int k = 0; k < 16; k++)
                        {
                            float angle = k * Mathf.PI / 8f;
                            Vector3 spot = from + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                            float ground = zones.GetGroundHeight(spot);
                            // Ground under water level + 1 m counts as water.
                            if (ground < zones.m_waterLevel + 1f) { water++; continue; }
                            spot.y = ground;
                            bool flat = true;
                            // A spot is steep if any of eight points 10 m around it is 3 m or more
                            // higher or lower.
                            for (int j = 0; j < 8 && flat; j++)
                            {
                                Vector3 near = spot + new Vector3(Mathf.Cos(j * Mathf.PI / 4f), 0f, Mathf.Sin(j * Mathf.PI / 4f)) * 10f;
                                flat = Mathf.Abs(zones.GetGroundHeight(near) - ground) < 3f;
                            }
                            if (!flat) { steep++; continue; }
                            // Any tree, rock, building piece or location collider within 14 m
                            // marks the spot as blocked.
                            if (Physics.OverlapSphere(spot, 14f).Any(c => c.GetComponentInParent<TreeBase>() || c.GetComponentInParent<MineRock>() || c.GetComponentInParent<MineRock5>() || c.GetComponentInParent<Piece>() || c.GetComponentInParent<Location>()))
                            {
                                blocked++;
                                continue;
                            }
                            p.TeleportTo(spot + Vector3.up * 0.5f, p.transform.rotation, false);
                            Log.Info($"test clearing: {radius:0} m away");
                            // The first good spot teleports the player and returns, skipping the
                            // summary log below.
                            return;
                        }
                    }
                    Log.Info($"test clearing: none found within 90 m (water {water}, steep {steep}, trees/rocks/buildings {blocked})");
                    break;
                }
                case "dismount":
                {
                    // Invoked through reflection and null-tolerant, so nothing happens if the
                    // private method is not found.
                    AccessTools.Method(typeof(Player), "StopDoodadControl")?.Invoke(p, null);
                    Log.Info("test dismount");
                    break;
                }
                case "hover-eq":
                {
                    // The default is "Head". A UITooltip with that exact name is tried first,
                    // ignoring case, then any raycast-target Graphic with that name.
                    string name = A(1, "Head");
                    var root = InventoryGui.instance != null ? InventoryGui.instance.transform : null;
                    Component slot = null;
                    if (root != null)
                        slot = (Component)root.GetComponentsInChildren<UITooltip>().FirstOrDefault(u => u.name.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                            ?? root.GetComponentsInChildren<Graphic>().FirstOrDefault(u => u.raycastTarget && u.name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
                    if (slot == null) { Log.Info("test hover-eq: no slot " + name); break; }
                    Unhover();
                    _hovered = slot.gameObject;
                    var rect = (RectTransform)slot.transform;
                    // A null camera is passed, so the point is correct only for an overlay canvas;
                    // hover-slot picks the camera from the canvas instead.
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
                    var mouse = Mouse.current;
                    if (mouse != null) InputState.Change(mouse.position, screen);
                    _holdAt = screen;
                    ExecuteEvents.Execute(_hovered, new PointerEventData(EventSystem.current) { position = screen }, ExecuteEvents.pointerEnterHandler);
                    // Lists every equipped item with its type, plus its set name and size when the
                    // set name is not empty.
                    var worn = p.GetInventory().GetAllItems().Where(i => i.m_equipped)
                        .Select(i => $"{i.m_shared.m_name} [{i.m_shared.m_itemType}{(i.m_shared.m_setName.Length > 0 ? " set " + i.m_shared.m_setName + "/" + i.m_shared.m_setSize : "")}]");
                    Log.Info("test hover-eq: " + slot.name + " '" + (slot as UITooltip)?.m_topic + "'; worn: " + string.Join(", ", worn));
                    break;
                }
                case "ah":
                {
                    var type = AccessTools.TypeByName("Elrivia.AdminHammer.Plugin");
                    // Another plugin's panel is found by type name and a static property; a
                    // missing type or a null property value both end here.
                    object panel = type != null ? AccessTools.Property(type, "CurrentPanel")?.GetValue(null) : null;
                    if (panel == null) { Log.Info("test ah: AdminHammer's panel isn't there (not installed, or no HUD yet)"); break; }
                    if (A(1) == "close")
                    {
                        AccessTools.Method(panel.GetType(), "Close").Invoke(panel, null);
                        Log.Info("test ah: closed");
                        break;
                    }
                    // The private tab index is set before Show; "close" closes the panel instead.
                    AccessTools.Field(panel.GetType(), "_tab").SetValue(panel, int.Parse(A(1, "0")));
                    AccessTools.Method(panel.GetType(), "Show").Invoke(panel, null);
                    Log.Info("test ah: tab " + A(1, "0"));
                    break;
                }
                case "chest-search":
                {
                    ChestPanel.DevSearch(A(1));
                    Log.Info("test chest-search: '" + A(1) + "'");
                    break;
                }
                default:
                    // The whole command string is logged, arguments included.
                    Log.Info($"test: unknown command {cmd}");
                    break;
            }
        }

        /// <summary>
        /// Returns the name with up to four ancestors before it, so the deepest result is
        /// "a/b/c/d/name".
        /// </summary>
        private static string Path(Transform t)
        {
            string path = t.name;
            for (int i = 0; i < 4 && t.parent != null; i++)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }

        private static void Tag(ZNetView nv, int place)
        {
            // Writes nothing when the view is invalid, so such an object cannot be found again by
            // Recover.
            if (nv.IsValid()) nv.GetZDO().Set(TagKey, place + 2);
        }

        // Objects this kit put down carry a tag in their ZDO, so they are found again after a
        // reload and the lineup can still be cleaned up.
        private static void Recover()
        {
            // The scan runs only when both lists are empty, so after the first command that fills
            // them it is skipped.
            if (_lineup.Count > 0 || _spawned.Count > 0) return;
            var found = new List<(int, ZNetView)>();
            foreach (var nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (nv != null && nv.IsValid() && nv.GetZDO().GetInt(TagKey, 0) is int t && t > 0) found.Add((t - 2, nv));
            // Sorting by place puts plain spawns first and then the creature and object rows in
            // order. Gaps close up: places 0, 1 and 3 become lineup indices 0, 1 and 2.
            foreach (var (place, nv) in found.OrderBy(f => f.Item1))
            {
                _spawned.Add(nv);
                // Plain spawns go into _spawned only.
                if (place < 0) continue;
                string n = nv.name.Replace("(Clone)", "");
                bool objs = place >= 100;
                // The wide-kind test repeats the one in lineup, but on the name with "(Clone)"
                // removed.
                bool odd = n == "Troll" || n == "Eikthyr" || n.StartsWith("portal") || n.StartsWith("MineRock");
                // The object's own forward is used as its facing; lineup placed members with
                // LookRotation(-ahead), so this gives back the same direction.
                _lineup.Add((nv.transform, nv.transform.forward, odd, objs));
            }
            if (found.Count > 0) Log.Info($"test kit: found {found.Count} test objects from an earlier load: {string.Join(", ", found.OrderBy(f => f.Item1).Select(f => f.Item1 + " " + f.Item2.name.Replace("(Clone)", "")))}");
        }

        // Puts the pointer back on the held spot if something moved it.
        internal static void Hold()
        {
            // Does nothing unless a hover command has set both the element and the spot.
            if (_hovered == null || _holdAt == null) return;
            var pointer = Mouse.current;
            // The mouse is written only when its position has drifted from the held spot.
            if (pointer != null && pointer.position.ReadValue() != _holdAt.Value)
                InputState.Change(pointer.position, _holdAt.Value);
        }

        private static void Unhover()
        {
            if (_hovered != null)
            {
                // Pointer-exit goes to the element and any tooltip is hidden before the references
                // are cleared.
                ExecuteEvents.Execute(_hovered, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
                UITooltip.HideTooltip();
            }
            if (_holdAt != null)
            {
                var pointer = Mouse.current;
                // If a spot was held, the mouse is moved to 4 px from the left edge at half the
                // screen height.
                if (pointer != null) InputState.Change(pointer.position, new Vector2(4f, Screen.height / 2f));
            }
            _holdAt = null;
            _hovered = null;
        }

        private static void Tame(GameObject go)
        {
            var t = go.GetComponent<Tameable>();
            // An object with no Tameable, or one already tamed, is left as it is; otherwise the
            // private Tame is invoked.
            if (t == null || t.IsTamed()) return;
            AccessTools.Method(typeof(Tameable), "Tame").Invoke(t, null);
        }

        /// <summary>
        /// Scans every loaded component of type T and returns the nearest one strictly within
        /// range, or null when there is none.
        /// </summary>
        private static T Near<T>(Player p, float range) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => Vector3.Distance(c.transform.position, p.transform.position) < range)
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();

        /// <summary>
        /// Tracked spawns come first, in list order and at any distance, by a lower-case substring
        /// match. If none matches, the nearest networked object within 40 m other than the player
        /// is used. An empty name matches anything, so it returns the first tracked spawn.
        /// </summary>
        private static GameObject Named(Player p, string name)
        {
            name = name.ToLowerInvariant();
            var recent = _spawned.FirstOrDefault(v => v != null && v.name.ToLowerInvariant().Contains(name));
            return recent != null ? recent.gameObject : Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v != null && v.gameObject != p.gameObject && v.name.ToLowerInvariant().Contains(name) && Vector3.Distance(v.transform.position, p.transform.position) < 40f)
                .OrderBy(v => Vector3.Distance(v.transform.position, p.transform.position)).Select(v => v.gameObject).FirstOrDefault();
        }
    }

    // The dev "test-panel" request: a card in the middle of the overlay showing the theme as drawn,
    // its text ladder and every colour of theme.json with its name, to check the look in a shot.
    // Asked again, it goes.
    internal static class TestPanel
    {
        /// <summary>
        /// The card's root object; null when the card is not shown.
        /// </summary>
        private static GameObject _panel;
        internal static bool Open => _panel != null;

        internal static void Toggle()
        {
            // A second call destroys the card and stops there.
            if (_panel != null) { Object.Destroy(_panel); _panel = null; return; }
            if (Root.Canvas == null || Plugin.Instance == null) return;
            ThemeData t = Plugin.Instance.ThemeData;
            // Every public string field of ThemeData except "font" is treated as a colour and gets
            // a swatch.
            var colours = typeof(ThemeData).GetFields().Where(f => f.FieldType == typeof(string) && f.Name != "font").ToList();
            // Four equal columns fill the width inside the padding.
            const float w = 460f, pad = Card.Pad, cell = (w - pad * 2) / 4f;
            // Swatches start below the padding, the 24 m title row, three 20-unit ladder rows and
            // an 8-unit gap.
            float top = pad + 24f + 3 * 20f + 8f;
            // Each row of four swatches adds 34 to the height; ten colours make three rows, or
            // 102.
            float h = top + Mathf.Ceil(colours.Count / 4f) * 34f + pad;

            Image card = Card.Box(Root.Canvas.transform, "elrivia-testpanel", t).Item1;
            _panel = card.gameObject;
            RectTransform r = card.rectTransform;
            // Anchors and pivot are all at the centre, so a zero position centres the card on the
            // canvas.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(w, h);

            // The title shows the font name and the text scale, formatted with the invariant
            // culture.
            Kit.At(Kit.Text(r, "Title", "Test panel · " + t.font + " ×" + t.textScale.ToString("0.##", CultureInfo.InvariantCulture),
                Fonts.Bold, Card.Title, Theme.C(t.text)).rectTransform, pad, pad, w - pad * 2, 22f);
            (string, float, string)[] ladder =
            {
                ("Title " + Card.Title, Card.Title, t.text), ("Body " + Card.Body, Card.Body, t.dim), ("Meta " + Card.Meta, Card.Meta, t.mute),
            };
            // Ladder samples begin under the title and step down 20 at a time, each in its own
            // size and colour.
            float y = pad + 24f;
            foreach ((string text, float size, string hex) in ladder)
            {
                Kit.At(Kit.Text(r, "Sample", text, Fonts.Medium, size, Theme.C(hex)).rectTransform, pad, y, w - pad * 2, 18f);
                y += 20f;
            }
            // Four swatches a row: the colour as drawn (the opacity knobs applied), then its name.
            for (int i = 0; i < colours.Count; i++)
            {
                // Swatch i goes in column i % 4 and row i / 4; the sixth colour (i = 5) lands in
                // column 1 of row 1.
                float x = pad + i % 4 * cell, cy = top + i / 4 * 34f;
                string hex = (string)colours[i].GetValue(t);
                // Each swatch is an 18 by 18 square with its field name to the right of it, cut to
                // the cell width.
                Kit.At(Kit.Panel(r, "Swatch " + colours[i].Name, Theme.C(hex), 4f).rectTransform, x, cy, 18f, 18f);
                Kit.At(Kit.Text(r, "Name", colours[i].Name, Fonts.Mono, Card.Meta, Theme.C(t.dim)).rectTransform, x + 22f, cy + 1f, cell - 24f, 16f);
            }
            // Nothing on the panel takes clicks, so the game under it stays usable.
            foreach (Graphic g in _panel.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
        }
    }
}
