using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PriteVel;

/// <summary>
/// Console test hooks for development: each command runs one check through the game's
/// own methods and logs the outcome, most of them with PASS or FAIL. Only commands
/// starting with xr-, sr-, inv-, ms-, tp-, give: or the name "layers" are answered.
/// </summary>
internal static class DevTest
{
  // -1 = no die test pending; otherwise the unequipped item count the new grave has to hold
  private static int _expectGrave = -1;
  /// <summary>
  /// Instance ids of the graves that stood before xr-die; Tick treats any grave not in this set as
  /// the new one.
  /// </summary>
  private static HashSet<int> _oldGraves = new HashSet<int>();
  // where tp-back sends the player to
  private static Vector3? _back;
  // when xr-die killed the character
  private static float _dieAt;
  // the stone stack before the trash test, -1 when there was none
  private static int _stoneBefore = -1;

  // a place to stand
  internal static Vector3 Ground(float x, float z) =>
    new(x, Mathf.Max(WorldGenerator.instance.GetHeight(x, z), ZoneSystem.instance.m_waterLevel) + 1.5f, z);

  /// <summary>Returns true when the command was one of ours.</summary>
  internal static bool Run(string what)
  {
    // Handled before the local player lookup, so a respawn can be requested while the character is
    // dead and Player.m_localPlayer is null.
    if (what == "xr-respawn" && Game.instance != null)
    {
      Game.instance.RequestRespawn(1f, true);
      Log.Info("XR respawn requested");
      return true;
    }

    var p = Player.m_localPlayer;
    // Any other command needs a living local player, and only our prefixes are claimed; returning
    // false leaves the command to the game.
    if (p == null || !(what.StartsWith("xr-") || what.StartsWith("sr-") || what.StartsWith("inv-") ||
                       what.StartsWith("ms-") || what.StartsWith("tp-") || what.StartsWith("give:") || what == "layers"))
      return false;
    var inv = p.GetInventory();

    // crypt keys in the bag and in the pouch together
    int KeyCount() => inv.GetAllItems().Count(i => i.m_shared.m_name == "$item_cryptkey") +
                      ModSlots.For(p).GetAllItems().Count(i => i.m_shared.m_name == "$item_cryptkey");
    ItemDrop.ItemData ByPrefab(string name) =>
      inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);
    int Total() => inv.GetAllItems().Sum(i => i.m_stack);

    // Checked before the switch because the command carries its own arguments; tp-at:x,z with
    // invariant culture, so "12.5,-30" parses the same on every locale.
    if (what.StartsWith("tp-at:"))
    {
      var xz = what.Substring(6).Split(new[] { ',' });
      if (xz.Length != 2 ||
          !float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float tx) ||
          !float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float tz))
      {
        Log.Info("tp-at: want tp-at:x,z"); return true;
      }
      // The start point is kept so tp-back can return here.
      _back = p.transform.position;
      p.TeleportTo(Ground(tx, tz), p.transform.rotation, true);
      Log.Info($"tp-at: {tx:F0}, {tz:F0}");
      return true;
    }
    if (what.StartsWith("give:"))
    {
      // comma-separated prefab names, in lower case
      foreach (var n in what.Substring(5).Split(new[] { ',' }))
      {
        // Names are matched against lower-cased prefab names, so "give:wood" finds "Wood"; an
        // upper-case argument never matches.
        var prefab = ObjectDB.instance.m_items.FirstOrDefault(g => g != null && g.name.ToLowerInvariant() == n.Trim());
        bool added = prefab != null && p.GetInventory().AddItem(prefab.name, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false) != null;
        // A null from AddItem means the bag had no room, which is reported apart from an unknown
        // name.
        Log.Info($"give {n}: {(added ? "added" : prefab == null ? "no such item" : "no room")}");
      }
      return true;
    }
    if (what.StartsWith("ms-piece:"))
    {
      // select a build piece by prefab name; only takes effect with place mode open
      var piece = ZNetScene.instance?.GetPrefab(what.Substring(9))?.GetComponent<Piece>()
                  ?? ZNetScene.instance?.m_prefabs.FirstOrDefault(g => g.name.ToLowerInvariant() == what.Substring(9))?.GetComponent<Piece>();
      if (piece != null && p.InPlaceMode())
        p.SetSelectedPiece(piece);
      Log.Info($"ms-piece (place mode {p.InPlaceMode()}): {(piece != null ? piece.name : "none")}");
      return true;
    }

    switch (what)
    {
      // Reached only when Game.instance is null, because the same command returns above otherwise;
      // the call here would then throw.
      case "xr-respawn":
        Game.instance.RequestRespawn(1f, true);
        Log.Info("XR respawn requested");
        return true;

      case "ms-unlocks":
        // six new-recipe messages in a row, for the unlock popups
        foreach (var item in ObjectDB.instance.m_items.Where(g => g != null && g.GetComponent<ItemDrop>() != null).Take(6))
        {
          var data = item.GetComponent<ItemDrop>().m_itemData;
          MessageHud.instance.QueueUnlockMsg(data.GetIcon(), "$msg_newrecipe", data.m_shared.m_name);
        }
        return true;

      case "ms-recipes":
        // every enabled recipe and every build piece of every tool becomes known
        var known = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes").Invoke(p);
        int before = known.Count;
        foreach (var r in ObjectDB.instance.m_recipes)
          if (r != null && r.m_item != null && r.m_enabled)
            known.Add(r.m_item.m_itemData.m_shared.m_name);
        foreach (var tool in ObjectDB.instance.m_items)
        {
          var table = (tool != null) ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
          if (table == null) continue;
          foreach (var o in table.m_pieces)
          {
            var buildPiece = (o != null) ? o.GetComponent<Piece>() : null;
            if (buildPiece != null && buildPiece.m_enabled) known.Add(buildPiece.m_name);
          }
        }
        AccessTools.Method(typeof(Player), "UpdateKnownRecipesList").Invoke(p, null);
        // Example: 40 known before and 95 after logs "55 new, 95 known".
        Log.Info($"ms-recipes: {known.Count - before} new, {known.Count} known");
        return true;

      case "ms-dragout":
        // the drag path itself: pick one up from the pouch exactly the way a row
        // click does, and check it went to the bag and left the pouch
        var ivrag = InventoryGui.instance;
        var storerag = ModSlots.For(p);
        // Only pouch items in row 1 or lower are taken; row 0 is passed over here.
        var unwornrag = storerag.GetAllItems().FirstOrDefault(i => i.m_gridPos.y >= 1);
        var keyCellrag = ivrag.m_player.Find("elrivia-frame/elrivia-equipment/Doll/KeyPouch/Key")?.GetComponent<Press>();
        if (unwornrag == null || keyCellrag == null)
        {
          Log.Info($"MS dragout: no key ({unwornrag == null}) or cell ({keyCellrag == null}). FAIL");
          return true;
        }
        // Moved to 0,1 so it sits under the key cell that Fire picks up from.
        unwornrag.m_gridPos = new Vector2i(0, 1);
        keyCellrag.Fire();
        // PASS needs the pouch inventory itself to be the drag source, which is the same path a
        // row click takes.
        bool dragrag = AccessTools.Field(typeof(InventoryGui), "m_dragInventory").GetValue(ivrag) == (object)storerag;
        // the first free cell of the first four bag rows
        var targetrag = Enumerable.Range(0, inv.GetWidth() * 4).Select(k => new Vector2i(k % inv.GetWidth(), k / inv.GetWidth())).First(v => inv.GetItemAt(v.x, v.y) == null);
        // OnSelectedItem is private, so it is called by reflection just as a click on that bag
        // cell would call it.
        AccessTools.Method(typeof(InventoryGui), "OnSelectedItem").Invoke(ivrag, new object[] { ivrag.m_playerGrid, null, targetrag, InventoryGrid.Modifier.Select });
        bool inbag = inv.GetItemAt(targetrag.x, targetrag.y)?.m_shared.m_name == unwornrag.m_shared.m_name;
        // ContainsItem compares the item object, so this only holds when that very item is no
        // longer in the pouch.
        bool leftpouch = !storerag.ContainsItem(unwornrag);
        Log.Info($"MS dragout: picked up from pouch {dragrag}, in bag at {targetrag.x},{targetrag.y} {inbag}, left the pouch {leftpouch}. " +
                  (dragrag && inbag && leftpouch ? "PASS" : "FAIL"));
        return true;

      case "inv-armour":
        var helmet = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem").Invoke(p);
        var armour = inv.GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
                                                  i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                                      .Select(i => $"{i.m_shared.m_name}@{i.m_gridPos} eq {i.m_equipped}");
        Log.Info($"ARMOUR: {string.Join("; ", armour)}; helmet slot {helmet?.m_shared.m_name ?? "empty"} in bag {helmet != null && inv.ContainsItem(helmet)}");
        return true;

      case "inv-canadd":
        // raw empty cells next to the game's own count, and two fit checks
        var wood = ObjectDB.instance.GetItemPrefab("Wood");
        var club = ObjectDB.instance.GetItemPrefab("Club");
        // The raw count includes the reserved rows, while GetEmptySlots gives the game's own
        // figure; a gap between the two shows how the reserved rows are counted.
        int emptyCells = inv.GetWidth() * inv.GetHeight() - inv.GetAllItems().Count;
        Log.Info($"CANADD: empty cells counting reserved {emptyCells}, normal empty {inv.GetEmptySlots()}; " +
                 $"club fits {inv.CanAddItem(club, 1)}; 1000 wood fits {inv.CanAddItem(wood, 1000)}");
        return true;

      case "ms-keyslot":
        // a key into the pouch, picked up from its cell by a drag, and dropped back into the bag
        var ivKey = InventoryGui.instance;
        var pouch = ModSlots.For(p);
        var pocketed = inv.GetAllItems().FirstOrDefault(ModSlots.IsKey) ??
                       pouch.GetAllItems().FirstOrDefault(i => i.m_gridPos.y >= 1);
        if (pocketed == null) { Log.Info("MS keyslot: no key. FAIL"); return true; }
        // A key from the bag goes into pouch cell 0,1 first, so the drag below starts from the
        // pouch.
        if (inv.ContainsItem(pocketed)) ModSlots.Put(p, pocketed, 0, 1);
        var keyCell = ivKey.m_player.Find("elrivia-frame/elrivia-equipment/Doll/Keys")?.GetComponent<Press>();
        // keyCell is not checked for null, so a missing cell throws here.
        keyCell.DragStart();
        bool handRight = AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(ivKey) == (object)pocketed;
        // back out to the bag's first free, unlocked cell
        var slot = Enumerable.Range(0, inv.GetWidth() * SpecialRows.Start).Select(k => new Vector2i(k % inv.GetWidth(), k / inv.GetWidth())).FirstOrDefault(v => inv.GetItemAt(v.x, v.y) == null && !InvActions.Locked(v.x, v.y));
        AccessTools.Method(typeof(InventoryGui), "OnSelectedItem").Invoke(ivKey, new object[] { ivKey.m_playerGrid, null, slot, InventoryGrid.Modifier.Select });
        // Also passes when an item of the same name lands in the target cell, which covers the
        // case where the bag holds a copy and not the same object.
        bool backIn = inv.ContainsItem(pocketed) || inv.GetItemAt(slot.x, slot.y)?.m_shared.m_name == pocketed.m_shared.m_name;
        Log.Info($"MS keyslot: in hand after drag {handRight}, dropped in bag at {slot.x},{slot.y} {backIn}. " + (handRight && backIn ? "PASS" : "FAIL"));
        return true;

      case "inv-layout":
        // the row numbers, plus the items outside the grid and in the reserved rows
        Log.Info($"LAYOUT: height {inv.GetHeight()} base {ExtraRows.Base} extra {ExtraRows.Extra.Value} start {SpecialRows.Start} eqrow {SpecialRows.EqRow}; " +
                 $"outside: {string.Join(", ", inv.GetAllItems().Where(i => i.m_gridPos.y >= inv.GetHeight()).Select(i => $"{i.m_shared.m_name}@{i.m_gridPos.x},{i.m_gridPos.y}"))} | " +
                 $"reserved: {string.Join(", ", inv.GetAllItems().Where(i => i.m_gridPos.y >= SpecialRows.Start && i.m_gridPos.y < inv.GetHeight()).Select(i => $"{i.m_shared.m_name}@{i.m_gridPos.x},{i.m_gridPos.y}"))}");
        return true;

      case "inv-trash1":
        // two stones on the cursor, then a click on the trash slot; the dialog answers in inv-trash2
        var stone = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Stone");
        // -1 marks "no stone"; then step 2 expects -3 and cannot pass.
        _stoneBefore = stone != null ? stone.m_stack : -1;
        // Two stones go on the cursor through the private SetupDragItem, the same as a split drag
        // of two.
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(InventoryGui.instance, new object[] { stone, inv, 2 });
        // The trash click only opens the confirm dialog; nothing is removed until inv-trash2, so
        // the two commands must run in that order.
        InventoryStyle.TrashSlot?.OnClick();
        Log.Info($"TRASH step 1: stone {_stoneBefore}, dialog asked");
        return true;

      case "inv-trash2":
        InventoryStyle.TrashSlot?.Confirm();
        // A stack removed in full counts as 0, so 2 stones before and none after passes.
        int stoneAfter = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Stone")?.m_stack ?? 0;
        Log.Info($"TRASH: stone {_stoneBefore} -> {stoneAfter}. " + (stoneAfter == _stoneBefore - 2 ? "PASS" : "FAIL"));
        return true;

      case "inv-equipdrag":
        // an unworn weapon or tool dragged onto the main hand cell: worn, and the drag cleared
        var ivEq = InventoryGui.instance;
        var weapon = inv.GetAllItems().Find(i => !p.IsItemEquiped(i) &&
                                                 (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                                                  i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ||
                                                  i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon));
        var handCell = ivEq.m_player.Find("elrivia-frame/elrivia-equipment/Doll/Main hand");
        var handPress = (handCell != null) ? handCell.GetComponent<Press>() : null;
        if (weapon == null || handPress == null)
        {
          Log.Info($"EQDRAG: no item ({weapon == null}) or slot ({handPress == null}). FAIL");
          return true;
        }
        // A drag of one weapon is set up first; Fire on the hand cell then has to equip it and end
        // the drag.
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(ivEq, new object[] { weapon, inv, 1 });
        handPress.Fire();
        var dragLeft = AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(ivEq);
        Log.Info($"EQDRAG: {weapon.m_shared.m_name} equipped {p.IsItemEquiped(weapon)}, drag cleared {dragLeft == null}. " +
                  (p.IsItemEquiped(weapon) && dragLeft == null ? "PASS" : "FAIL"));
        return true;

      case "inv-eqdragoff":
        // the worn helmet comes off by dragging it into the last free bag cell, then goes back on
        var ivOff = InventoryGui.instance;
        // The doll cells are part of the inventory screen, so it is opened when hidden.
        if (!InventoryGui.IsVisible()) ivOff.Show(null, 1);
        var head = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet && p.IsItemEquiped(i));
        var headCell = ivOff.m_player.Find("elrivia-frame/elrivia-equipment/Doll/Head")?.GetComponent<Press>();
        if (head == null || headCell == null)
        {
          Log.Info($"EQ dragoff: helmet worn {head != null}, slot {headCell != null}. FAIL");
          return true;
        }
        // Fire on the worn helmet's cell picks it up; no drag is set up by hand here.
        headCell.Fire();
        // The last free, unlocked cell above the special rows; Last throws when there is none.
        var cell = Enumerable.Range(0, inv.GetWidth() * SpecialRows.Start).Select(k => new Vector2i(k % inv.GetWidth(), k / inv.GetWidth())).Last(v => inv.GetItemAt(v.x, v.y) == null && !InvActions.Locked(v.x, v.y));
        AccessTools.Method(typeof(InventoryGui), "OnSelectedItem").Invoke(ivOff, new object[] { ivOff.m_playerGrid, null, cell, InventoryGrid.Modifier.Select });
        var offit = inv.GetItemAt(cell.x, cell.y);
        // Matched on the shared data, so an identical helmet counts as the one moved.
        bool offMoved = offit != null && offit.m_shared == head.m_shared;
        bool offUnworn = offMoved && !p.IsItemEquiped(offit);
        // Put back on only after the checks, so the character is left wearing it as before.
        if (offMoved) p.EquipItem(offit, false);
        Log.Info($"EQ dragoff: came off {offUnworn}, in the cell dropped on {offMoved}. " + (offUnworn && offMoved ? "PASS" : "FAIL"));
        return true;

      case "inv-woodchest":
        // a wood chest near the player with wood in it, for testing inv-stock's reach
        var chestObj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.forward * 2f, Quaternion.LookRotation(-p.transform.forward));
        // The creator is set so the chest counts as the player's own.
        chestObj.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
        var cin = chestObj.GetComponent<Container>().GetInventory();
        // Fifty wood per call until a call fails or 100 stacks are in, so a chest of any size
        // stops.
        int stacks = 0; while (cin.AddItem("Wood", 50, 1, 0, 0L, "", false, false) != null && ++stacks < 100) { }
        Log.Info($"WOODCHEST: {stacks} stacks of wood");
        return true;

      case "ms-quit":
        // open the menu, then the exit question
        var menu = Menu.instance;
        if (menu != null) menu.Show();
        Menu.instance?.m_root.Find("ExitConfirm")?.gameObject.SetActive(true);
        return true;

      case "tp-back":
        // back to where the last teleport started; the spot left is kept for the next tp-back
        if (_back.HasValue)
        {
          var here = _back.Value;
          // The spot being left becomes the next tp-back target, so two tp-back calls swap between
          // the two places.
          _back = p.transform.position;
          p.TeleportTo(here, p.transform.rotation, true);
        }
        else Log.Info("tp-back: no earlier teleport this load");
        return true;

      case "ms-lift":
        // the menu open, with the pointer over its settings entry
        Menu.instance?.Show();
        var settings = Menu.instance?.m_root.Find("Menu/MenuEntries/Settings");
        if (settings != null) ExecuteEvents.Execute(settings.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
        return true;

      case "ms-fold":
        // show the tracker and flip its collapsed state
        Cfg.Tracker.Value = true;
        // Flips on every call, so two calls give back the first state.
        Cfg.TrackerCollapsed.Value = !Cfg.TrackerCollapsed.Value;
        return true;

      case "xr-fill":
        // five stacks of ten into the first extra row, skipping occupied cells
        string[] fillNames = { "Wood", "Stone", "Resin", "Flint", "LeatherScraps" };
        for (int col = 0; col < fillNames.Length; col++)
          if (inv.GetItemAt(col, ExtraRows.Base) == null) inv.AddItem(fillNames[col], 10, 1, 0, 0L, "", new Vector2i(col, ExtraRows.Base), false, false, true);
        Log.Info($"XR fill: in extra rows now {ExtraRows.InOurRows(inv)}");
        return true;

      case "inv-all":
        Log.Info($"ALL: weight {inv.GetTotalWeight():0} height {inv.GetHeight()} start {SpecialRows.Start}: " +
                 string.Join(", ", inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => $"{i.m_shared.m_name}x{i.m_stack}@{i.m_gridPos.x},{i.m_gridPos.y}")) +
                 " | store: " + string.Join(", ", ModSlots.For(p).GetAllItems().Select(i => i.m_shared.m_name)));
        return true;

      case "ms-dump":
        Log.Info($"MS store: {string.Join(", ", ModSlots.For(p).GetAllItems().Select(i => $"{i.m_shared.m_name}@{i.m_gridPos.x},{i.m_gridPos.y}"))} | " +
                 $"bag keys: {string.Join(", ", inv.GetAllItems().Where(ModSlots.IsKey).Select(i => $"{i.m_shared.m_name}@{i.m_gridPos.x},{i.m_gridPos.y}"))}");
        return true;

      case "ms-test":
        // wishbone, demister and crypt key into the pouch: their effects stay on through a
        // vanilla rebuild, the key opens a door from the pouch, and all of it survives a reload
        foreach (string need in new[] { "Wishbone", "Demister", "CryptKey" })
          if (!inv.HaveItem(ObjectDB.instance.GetItemPrefab(need).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, true) &&
              ModSlots.For(p).GetAllItems().All(i => i.m_dropPrefab == null || i.m_dropPrefab.name != need))
            inv.AddItem(ObjectDB.instance.GetItemPrefab(need), 1);
        var wb = ByPrefab("Wishbone"); var dm = ByPrefab("Demister"); var ck = ByPrefab("CryptKey");
        // Single & so all three Puts run even when one fails. A missing item counts as success, so
        // a full bag can still read as put.
        bool saidMs = (wb == null || ModSlots.Put(p, wb, 0, 0)) & (dm == null || ModSlots.Put(p, dm, 1, 0)) & (ck == null || ModSlots.Put(p, ck, 0, 1));
        var storeMs = ModSlots.For(p);
        var eWb = storeMs.GetItemAt(0, 0)?.m_shared.m_equipStatusEffect;
        var eDm = storeMs.GetItemAt(1, 0)?.m_shared.m_equipStatusEffect;
        var semMs = p.GetSEMan();
        // Both effects must be active while the items sit in the pouch, not on the body.
        bool effOnMs = eWb != null && eDm != null && semMs.HaveStatusEffect(eWb.NameHash()) && semMs.HaveStatusEffect(eDm.NameHash());
        // The game's own rebuild of equipment effects; they must still be active after it.
        AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects").Invoke(p, null);
        bool effKeptMs = effOnMs && semMs.HaveStatusEffect(eWb.NameHash()) && semMs.HaveStatusEffect(eDm.NameHash());
        // The first door prefab whose key item is CryptKey, used only to ask HaveKey.
        var doorMs = ZNetScene.instance.m_prefabs.Select(g => g.GetComponentInChildren<Door>(true)).FirstOrDefault(d => d != null && d.m_keyItem != null && d.m_keyItem.name == "CryptKey");
        // PASS needs no crypt key in the bag, so the door can only find the key in the pouch.
        bool bagKeyMs = inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "CryptKey");
        bool doorOpens = doorMs != null && (bool)AccessTools.Method(typeof(Door), "HaveKey").Invoke(doorMs, new object[] { p, true });
        int bagNr = storeMs.NrOfItems();
        // A real save has to write the pouch to m_customData under "elrivia.store".
        Game.instance.SavePlayerProfile(false, false);
        bool savedMs = p.m_customData.ContainsKey("elrivia.store");
        // Remove drops the cached pouch; For builds it again from the saved data, which stands in
        // for a reload.
        ModSlots.Remove();
        int afterNr = ModSlots.For(p)?.NrOfItems() ?? -1;
        // A missing wishbone effect counts as not kept, so the test fails rather than throws.
        bool effDropMs = eWb != null && semMs.HaveStatusEffect(eWb.NameHash());
        Log.Info($"MS test: put {saidMs}, effects on {effOnMs}, kept after vanilla rebuild {effKeptMs}, key in bag {bagKeyMs}, door opens with pouch key {doorOpens}, saved {savedMs}, items {bagNr} -> {afterNr} after reload, effects after reload {effDropMs}. " +
                  (saidMs && effOnMs && effKeptMs && !bagKeyMs && doorOpens && savedMs && bagNr == 3 && afterNr == 3 && effDropMs ? "PASS" : "FAIL"));
        return true;

      case "sr-test":
        // food into the first special row, a pickup that must land outside it,
        // and a stone the food row has to refuse
        int srStart = SpecialRows.Start;
        // The raspberries are placed straight into the first special row, with the cell given.
        var food = inv.AddItem("Raspberry", 5, 1, 0, 0L, "", new Vector2i(0, srStart), false, false, true);
        var picked = inv.AddItem("Wood", 3, 1, 0, 0L, "", false, false);
        // A pickup with no fixed cell must not land in any special row; a null result, meaning no
        // room, counts as outside.
        bool outsideReserved = picked == null || !SpecialRows.Is(inv, picked.m_gridPos.y);
        var stoneSr = inv.AddItem("Stone", 2, 1, 0, 0L, "", false, false);
        // Moving the stone to column 2 of the food row must fail; no stone at all also counts as
        // refused.
        bool refused = stoneSr == null || !inv.MoveItemToThis(inv, stoneSr, 2, 1, srStart);
        Log.Info($"SR test: height {inv.GetHeight()}, special rows from {srStart}; food at {food?.m_gridPos.x},{food?.m_gridPos.y}; " +
                 $"pickup landed at {picked?.m_gridPos.x},{picked?.m_gridPos.y} (outside reserved: {outsideReserved}); stone refused by Food row: {refused}. " +
                 (food != null && food.m_gridPos.y == srStart && outsideReserved && refused ? "PASS" : "FAIL"));
        return true;

      case "xr-save":
        // the protocol test needs a real save: every item back in its slot, nothing tagged
        var orig = inv.GetAllItems().Select(i => (i, pos: i.m_gridPos)).ToList();
        Game.instance.SavePlayerProfile(false, false);
        // After a save no item may keep the "elrivia.slot" tag.
        bool back3 = orig.All(b => b.i.m_gridPos == b.pos) && inv.GetAllItems().All(i => !i.m_customData.ContainsKey("elrivia.slot"));
        Log.Info($"XR save: items back in their slots and untagged after a real save: {back3}. " + (back3 ? "PASS" : "FAIL"));
        return true;

      case "tp-grave":
      case "tp-grave-on":
        // to the last death point; the -on variant lands closer to the grave
        var prof = Game.instance?.GetPlayerProfile();
        if (prof == null || !prof.HaveDeathPoint()) { Log.Info("tp-grave: no death point"); return true; }
        _back = p.transform.position;
        // Offsets from the death point: 2 m on x normally, 0.6 m for -on, both 1 m up.
        p.TeleportTo(prof.GetDeathPoint() + (what == "tp-grave-on" ? new Vector3(0.6f, 1f, 0f) : new Vector3(2f, 1f, 0f)), p.transform.rotation, true);
        Log.Info($"tp-grave: {prof.GetDeathPoint():F0}");
        return true;

      case "tp-crypt":
        // teleport 40 m east of the nearest burial chamber
        {
          var zs = ZoneSystem.instance;
          if (zs == null) return true;
          var me = p.transform.position;
          // Nearest location whose prefab name starts with "Crypt", measured on x and z only.
          var crypt = zs.GetLocationList().Where(l => l.m_location?.m_prefabName != null && l.m_location.m_prefabName.StartsWith("Crypt")).OrderBy(l => Utils.DistanceXZ(l.m_position, me)).FirstOrDefault();
          // GetLocationList yields structs, so no match gives a default whose m_location is null;
          // that is the empty test.
          if (crypt.m_location == null) { Log.Info("tp-crypt: no burial chamber known (on a server the client may not have the list)"); return true; }
          // and the ore scout on, dungeons included
          OreScout.On.Value = true; OreScout.Dungeons.Value = true;
          // 40 m east of the crypt, placed on the ground or 1.5 m over water through Ground.
          var at = Ground(crypt.m_position.x + 40f, crypt.m_position.z);
          _back = me;
          p.TeleportTo(at, p.transform.rotation, true);
          Log.Info($"tp-crypt: {crypt.m_location.m_prefabName} at {crypt.m_position:F0}, {Utils.DistanceXZ(crypt.m_position, me):F0} m away");
        }
        return true;

      case "ms-build":
        // equip the first build tool and toggle the piece menu
        var hammer = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
        if (hammer != null && !p.IsItemEquiped(hammer)) p.EquipItem(hammer);
        Hud.instance?.TogglePieceSelection();
        return true;

      case "ms-toast":
        // one action toast
        ActionToast.Show("Ate Cooked meat · 4 left", true);
        return true;

      // Meant to run after xr-die and a respawn; the grave contents are logged to show where the
      // pouch items went.
      case "ms-after":
        // after the graves test and a respawn: the mod slots and the save data must be empty
        int heldaf = ModSlots.For(p)?.NrOfItems() ?? -1;
        bool savedaf = p.m_customData.ContainsKey("elrivia.store");
        foreach (var grave in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
          Log.Info($"grave: {string.Join(", ", grave.GetComponent<Container>().GetInventory().GetAllItems().Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name))}");
        Log.Info($"MS after respawn: {heldaf} item(s) in the mod slots, in save data {savedaf}. " + (heldaf == 0 && !savedaf ? "PASS" : "FAIL"));
        return true;

      case "inv-test":
        // three stacks at fixed cells and the core's cell locked, then merge and sort:
        // the total is kept, the locked core stays, the special rows hold only what they accept
        inv.AddItem("Wood", 7, 1, 0, 0L, "", new Vector2i(3, 2), false, false, true);
        inv.AddItem("Wood", 9, 1, 0, 0L, "", new Vector2i(6, 3), false, false, true);
        inv.AddItem("SurtlingCore", 4, 1, 0, 0L, "", new Vector2i(7, 1), false, false, true);
        // Locked only when not yet locked, since ToggleLock would unlock an already locked cell.
        if (!InvActions.Locked(7, 1)) InvActions.ToggleLock(7, 1);
        int totalBefore = Total();
        bool merged = InvActions.Merge(p);
        InvActions.Sort(p);
        int totalAfter = Total();
        var lockKept = inv.GetItemAt(7, 1);
        // Each item in a special row must be accepted by that row; Accepts takes the row index
        // counted from SpecialRows.Start.
        bool rowsOk = inv.GetAllItems().All(i => i.m_gridPos.y < SpecialRows.Start || SpecialRows.Accepts(i.m_gridPos.y - SpecialRows.Start, i));
        bool coreKept = lockKept != null && lockKept.m_dropPrefab != null && lockKept.m_dropPrefab.name == "SurtlingCore";
        Log.Info($"INV test: total {totalBefore} -> {totalAfter}, merged {merged}, locked core still at 7,1: {coreKept}, rows ok: {rowsOk}; layout: " +
                 string.Join(" ", inv.GetAllItems().OrderBy(i => i.m_gridPos.y * 8 + i.m_gridPos.x)
                   .Select(i => $"{i.m_dropPrefab?.name}x{i.m_stack}@{i.m_gridPos.x},{i.m_gridPos.y}")) +
                 (totalBefore == totalAfter && coreKept && rowsOk ? " PASS" : " FAIL"));
        return true;

      case "xr-state":
        Log.Info($"XR state: base {ExtraRows.Base}, height {inv.GetHeight()}, items {inv.GetAllItems().Count}, in extra rows {ExtraRows.InOurRows(inv)}: " +
                 $"{string.Join(" ", inv.GetAllItems().Where(i => i.m_gridPos.y >= ExtraRows.Base).Select(i => $"{i.m_dropPrefab?.name}x{i.m_stack}@{i.m_gridPos.x},{i.m_gridPos.y}"))}");
        return true;

      case "xr-nomod":
        // the backup test: save with the mod's packing, then load the data the way a
        // game without the mod would, and count what the vanilla height drops
        var all = inv.GetAllItems();
        var before2 = all.Select(i => (i, i.m_gridPos)).ToList();
        int was = inv.GetAllItems().Count;
        // Pack moves items from the extra rows into the vanilla height for the save; its result
        // counts items that would not fit.
        int extra = ExtraRows.Pack(inv);
        var backup = new ZPackage();
        inv.Save(backup);
        // The live inventory is unpacked right after the save, so play goes on with the mod's
        // layout.
        ExtraRows.Unpack(inv);
        // A second inventory with the vanilla height stands for a game without the mod.
        var vanilla = new Inventory("no-mod test", null, inv.GetWidth(), ExtraRows.Base);
        vanilla.Load(new ZPackage(backup.GetArray()));
        int loaded = vanilla.GetAllItems().Count;
        // Items loaded at or past ExtraRows.Base would drop in a game without the mod; PASS needs
        // none.
        int lostAt = vanilla.GetAllItems().Count(i => i.m_gridPos.y >= ExtraRows.Base);
        bool back = before2.All(b => b.i.m_gridPos == b.Item2);
        Log.Info($"XR no-mod: {was} items, without the mod {loaded} load and {lostAt} sit outside the vanilla rows (would drop), {extra} could not be packed; after unpack every item in its slot: {back}. " + (loaded == was && lostAt == 0 && back ? "PASS" : "FAIL"));
        return true;

      case "inv-srvauto":
        // host only: a smelter and a chest far away, run by the server-side automation
        // for 600 s, then a fermenter with a finished batch; the test objects are removed after
        if (!ZNet.instance.IsServer()) { Log.Info("SRVAUTO: needs the host's game. FAIL"); return true; }
        // 3000 m away so that no client has the test objects loaded.
        var far = p.transform.position + new Vector3(3000f, 0f, 0f);
        long owner = p.GetPlayerID();
        var smelterZdo = ZDOMan.instance.CreateNewZDO(far, "smelter".GetStableHashCode());
        var chestZdo = ZDOMan.instance.CreateNewZDO(far + new Vector3(3f, 0f, 0f), "piece_chest_wood".GetStableHashCode());
        // Set again after creating the ZDO, so the prefab hash is surely stored.
        smelterZdo.SetPrefab("smelter".GetStableHashCode());
        chestZdo.SetPrefab("piece_chest_wood".GetStableHashCode());
        var chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>();
        var chestLoad = new Inventory("t", null, chestPrefab.m_width, chestPrefab.m_height);
        chestLoad.AddItem("Coal", 30, 1, 0, 0L, "", false, false);
        chestLoad.AddItem("CopperOre", 6, 1, 0, 0L, "", false, false);
        var pkg = new ZPackage();
        chestLoad.Save(pkg);
        chestZdo.Set(ZDOVars.s_items, pkg.GetArray());
        chestZdo.Set(ZDOVars.s_creator, owner);
        smelterZdo.Set("elrivia.srv", $"{owner}|Coal,CopperOre,TinOre");
        smelterZdo.Set("elrivia.auto", 1);
        smelterZdo.Set("elrivia.autoby", owner);
        var now = ZNet.instance.GetTime();
        // Start time 600 s back, so a single RunOne catches up ten minutes of smelting.
        smelterZdo.Set(ZDOVars.s_startTime, now.AddSeconds(-600).Ticks);
        // Owner 0 marks the ZDOs as unowned, which is the state that server automation takes over.
        smelterZdo.SetOwner(0L);
        chestZdo.SetOwner(0L);
        ServerAuto.RunOne(smelterZdo, now);
        ServerAuto.Held(smelterZdo).TryGetValue("CopperOre", out int copper);
        var chestAfter = new Inventory("t", null, chestPrefab.m_width, chestPrefab.m_height);
        chestAfter.Load(new ZPackage(chestZdo.GetByteArray(ZDOVars.s_items, null)));
        int coal = chestAfter.CountItems("$item_coal", -1, true);
        int ore = chestAfter.CountItems("$item_copperore", -1, true);
        float fuel = smelterZdo.GetFloat(ZDOVars.s_fuel, 0f);
        int queued = smelterZdo.GetInt(ZDOVars.s_queued, 0);
        var smelter = ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>();
        Log.Info($"SRVAUTO: smelter {smelter.m_secPerProduct}s per bar, {smelter.m_fuelPerProduct} coal each, max fuel {smelter.m_maxFuel}; after 600 s: {copper} copper held, queue {queued}, fuel {fuel:F1}; chest coal 30->{coal}, ore 6->{ore}. " +
                 (copper == 6 && ore == 0 && queued == 0 && coal + Mathf.RoundToInt(fuel) + copper * smelter.m_fuelPerProduct == 30 ? "PASS" : "FAIL"));
        var fermenter = ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>();
        var conversion = fermenter.m_conversion[0];
        string baseName = conversion.m_from.gameObject.name;
        var fermZdo = ZDOMan.instance.CreateNewZDO(far + new Vector3(0f, 0f, 3f), "fermenter".GetStableHashCode());
        fermZdo.SetPrefab("fermenter".GetStableHashCode());
        var bases = new Inventory("t", null, chestPrefab.m_width, chestPrefab.m_height);
        bases.AddItem(baseName, 2, 1, 0, 0L, "", false, false);
        var pkg2 = new ZPackage();
        bases.Save(pkg2);
        // The same chest is reused for the fermenter, with its contents replaced by two bases.
        chestZdo.Set(ZDOVars.s_items, pkg2.GetArray());
        fermZdo.Set("elrivia.srv", $"{owner}|{baseName}");
        fermZdo.Set(ZDOVars.s_content, baseName.GetStableHashCode(), false);
        // Fermentation duration plus five seconds back, so the batch is done when RunOne runs.
        fermZdo.Set(ZDOVars.s_startTime, now.AddSeconds(-fermenter.m_fermentationDuration - 5f).Ticks);
        fermZdo.SetOwner(0L);
        ServerAuto.RunOne(fermZdo, now);
        ServerAuto.Held(fermZdo).TryGetValue(baseName, out int brewed);
        var basesAfter = new Inventory("t", null, chestPrefab.m_width, chestPrefab.m_height);
        basesAfter.Load(new ZPackage(chestZdo.GetByteArray(ZDOVars.s_items, null)));
        // After one batch the fermenter must start the next from the chest, with its start time
        // set to now.
        bool nextStarted = fermZdo.GetInt(ZDOVars.s_content, 0) == baseName.GetStableHashCode() && fermZdo.GetLong(ZDOVars.s_startTime, 0L) == now.Ticks;
        int basesLeft = basesAfter.CountItems(conversion.m_from.m_itemData.m_shared.m_name, -1, true);
        Log.Info($"SRVAUTO fermenter: {baseName} batch done -> {brewed} held, next started {nextStarted}, chest bases 2->{basesLeft}. " +
                 (brewed == 1 && nextStarted && basesLeft == 1 ? "PASS" : "FAIL"));
        foreach (var z in new[] { smelterZdo, chestZdo, fermZdo })
        {
          // The session takes ownership first, so the test objects can be destroyed.
          z.SetOwner(ZDOMan.GetSessionID());
          ZDOMan.instance.DestroyZDO(z);
        }
        return true;

      case "inv-srvlist":
        // every automated station the server knows about, with its state
        var zdosAll = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID").Invoke(ZDOMan.instance).Values;
        var prefabsAll = AutomationPage.Kinds();
        foreach (var z in zdosAll)
        {
          if (z == null || prefabsAll == null || !prefabsAll.TryGetValue(z.GetPrefab(), out var pfn)) continue;
          // Listed when automation is on, or when a server copy string is stored.
          if (z.GetInt("elrivia.auto") != 0 || z.GetString("elrivia.srv").Length > 0)
            Log.Info($"SRVLIST: {pfn} at {z.GetPosition():F0} ({Vector3.Distance(z.GetPosition(), p.transform.position):F0} m) auto {z.GetInt("elrivia.auto")} by {z.GetLong("elrivia.autoby")} owner {z.GetOwner()} copy '{z.GetString("elrivia.srv")}' queue {z.GetInt(ZDOVars.s_queued)} fuel {z.GetFloat(ZDOVars.s_fuel):F1} held '{z.GetString("elrivia.held")}' start {new DateTime(z.GetLong(ZDOVars.s_startTime)):HH:mm:ss} now {ZNet.instance.GetTime():HH:mm:ss}");
        }
        Log.Info($"SRVLIST: me {p.GetPlayerID()} session {ZDOMan.GetSessionID()} server {ZNet.instance.IsServer()} smelters on {Smelters.On.Value}");
        return true;

      case "inv-srvskip":
        // move every unloaded automated station's clock back 30 minutes (an hour more
        // when it holds content) and run the automation on it once
        var secTodo = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID").Invoke(ZDOMan.instance).Values.Where(z => z != null && z.GetString("elrivia.srv").Length > 0).ToList();
        var secNow = ZNet.instance.GetTime();
        int secMoved = 0;
        foreach (var z in secTodo)
        {
          // Loaded stations are run by their owner's client; only unloaded ones are moved here.
          if (ServerAuto.Loaded(z)) { Log.Info($"SRVSKIP: {z.GetPosition():F0} still loaded (owner {z.GetOwner()}), skipped"); continue; }
          long old = z.GetLong(ZDOVars.s_startTime, secNow.Ticks);
          // Math.Min keeps a start time set in the future from going forward; 30 minutes are then
          // taken off.
          z.Set(ZDOVars.s_startTime, Math.Min(old, secNow.Ticks) - TimeSpan.FromMinutes(30).Ticks);
          if (z.GetInt(ZDOVars.s_content) != 0)
            z.Set(ZDOVars.s_startTime, z.GetLong(ZDOVars.s_startTime, 0L) - TimeSpan.FromHours(1).Ticks);
          ServerAuto.RunOne(z, secNow);
          secMoved++;
          Log.Info($"SRVSKIP: {z.GetPosition():F0} queue {z.GetInt(ZDOVars.s_queued)} fuel {z.GetFloat(ZDOVars.s_fuel):F1} held '{z.GetString("elrivia.held")}'");
        }
        Log.Info($"SRVSKIP: {secMoved} station(s) moved 30 minutes on");
        return true;

      case "inv-takebar":
        // with a chest open: take into the bag, see whether anything landed on the
        // action bar while bag cells were still free, then put it back
        if (ChestPanel.Open == null) { Log.Info("TAKEBAR: no chest open. FAIL"); return true; }
        var bar0 = new HashSet<ItemDrop.ItemData>(inv.GetAllItems().Where(i => i.m_gridPos.y == 0));
        var out0 = ChestPanel.Take(false);
        var taken = inv.GetAllItems().Where(i => i.m_gridPos.y == 0 && !bar0.Contains(i)).Select(i => i.m_shared.m_name).ToList();
        // Free cells from row 1 up to the special rows, leaving out the action bar row 0 and
        // locked cells.
        int freecells = Enumerable.Range(0, inv.GetWidth() * SpecialRows.Start).Count(k => k / inv.GetWidth() >= 1 && inv.GetItemAt(k % inv.GetWidth(), k / inv.GetWidth()) == null && !InvActions.Locked(k % inv.GetWidth(), k / inv.GetWidth()));
        var back0 = ChestPanel.Put(false);
        // PASS when nothing new went on the action bar, or when no bag cell was free and it had
        // to.
        Log.Info($"TAKEBAR: {out0}; new on the action bar: [{string.Join(", ", taken)}] while {freecells} bag cells were still free; back: {back0}. " + (taken.Count == 0 || freecells == 0 ? "PASS" : "FAIL"));
        return true;

      case "ms-hammer":
        // toggle the first build tool on and off
        var hammer2 = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
        if (hammer2 == null) { Log.Info("ms-hammer: no hammer"); return true; }
        if (p.IsItemEquiped(hammer2)) p.UnequipItem(hammer2); else p.EquipItem(hammer2);
        return true;

      case "ms-noquit":
        Menu.instance?.m_root.Find("ExitConfirm")?.gameObject.SetActive(false);
        return true;

      case "inv-eqrow":
        // worn items parked in the equipment row; the helmet taken off goes to the bag,
        // put back on it returns to the row's first cell
        EqRow.Park(p);
        int eqRow = SpecialRows.EqRow;
        var worn = inv.GetAllItems().Where(i => i.m_gridPos.y == eqRow).Select(i => $"{i.m_shared.m_name}@{i.m_gridPos.x}").ToList();
        var helm = inv.GetAllItems().FirstOrDefault(i => i.m_gridPos.y == eqRow && i.m_gridPos.x == 0);
        if (helm == null)
        {
          Log.Info("EQROW: worn " + string.Join(", ", worn) + "; no helmet worn. FAIL");
          return true;
        }
        p.UnequipItem(helm, false);
        var offPos = helm.m_gridPos;
        p.EquipItem(helm, false);
        var onPos = helm.m_gridPos;
        bool eqOk = offPos.y >= 0 && offPos.y < SpecialRows.Start && onPos.x == 0 && onPos.y == eqRow && p.IsItemEquiped(helm);
        Log.Info($"EQROW: worn {string.Join(", ", worn)}; helmet off -> {offPos.x},{offPos.y}, on -> {onPos.x},{onPos.y}. " + (eqOk ? "PASS" : "FAIL"));
        return true;

      case "inv-chest":
        // with a chest open: the three sort modes, take and put both ways, then the default
        // sort again; the totals of bag and chest together must not change
        var chestOpen = ChestPanel.Open;
        if (chestOpen == null) { Log.Info("CHEST: no chest open. FAIL"); return true; }
        var chestInv = chestOpen.GetInventory();
        // Totals per item name across bag and chest together, e.g. "$item_wood57", so a sort or
        // move that loses or duplicates items changes the text.
        Func<string> totals = () => string.Join(",", inv.GetAllItems().Concat(chestInv.GetAllItems())
          .GroupBy(i => i.m_shared.m_name).OrderBy(g => g.Key).Select(g => g.Key + g.Sum(i => i.m_stack)));
        string totalsBefore = totals();
        var steps = new List<string>();
        foreach (int mode in new[] { 0, 1, 2 })
        {
          ChestPanel.Sort = mode;
          steps.Add(ChestPanel.DoSort());
        }
        steps.Add(ChestPanel.Take(false));
        steps.Add(ChestPanel.Put(true));
        steps.Add(ChestPanel.Put(false));
        steps.Add(ChestPanel.Take(true));
        // Back to sort mode 0, so the chest is left with the default sort.
        ChestPanel.Sort = 0; ChestPanel.DoSort();
        string totalsAfter = totals();
        Log.Info($"CHEST: {string.Join(" | ", steps)}; totals same {totalsBefore == totalsAfter}. " + (totalsBefore == totalsAfter ? "PASS" : "FAIL\n" + totalsBefore + "\n" + totalsAfter));
        return true;

      case "inv-stock":
        // up to eight item names from containers in stack range, counted in the bag and with the nearby stock
        var nearby = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
          .Where(c => (c.transform.position - p.transform.position).magnitude < Cfg.StackRange.Value && c.GetInventory() != null);
        var stocked = nearby.SelectMany(c => c.GetInventory().GetAllItems()).Select(i => i.m_shared.m_name).Distinct().Take(8);
        Log.Info($"STOCK: {string.Join(", ", stocked.Select(n => $"{n} bag {inv.CountItems(n)} all {Stock.Count(p, n)}"))}");
        // and whether three basic recipes can be made
        foreach (var rn in new[] { "Recipe_Torch", "Recipe_Club", "Recipe_AxeStone" })
        {
          var r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.name == rn);
          if (r != null) Log.Info($"STOCK: {rn} craftable {p.HaveRequirements(r, false, 1, 1)}");
        }
        return true;

      case "ms-kit":
        // a bronze-age kit: armour, trinkets, weapons, arrows, food and meads
        (string, int, int)[] kit =
        {
          ("HelmetBronze", 1, 2), ("ArmorBronzeChest", 1, 1), ("ArmorBronzeLegs", 1, 1), ("CapeDeerHide", 1, 1),
          ("BeltStrength", 1, 1), ("Wishbone", 1, 1), ("Demister", 1, 1), ("CryptKey", 1, 1), ("SwordBronze", 1, 3),
          ("ShieldBronzeBuckler", 1, 2), ("KnifeFlint", 1, 4), ("Bow", 1, 1), ("ArrowFlint", 40, 1), ("CookedMeat", 5, 1),
          ("QueensJam", 5, 1), ("MeadHealthMinor", 3, 1), ("MeadStaminaMinor", 3, 1), ("Torch", 1, 1), ("PickaxeAntler", 1, 1)
        };
        // Each entry is prefab, stack and quality; a full bag leaves the rest out without saying.
        foreach (var (n, stack, quality) in kit) inv.AddItem(n, stack, quality, 0, 0L, "", false, false);
        Log.Info("MS kit: given");
        return true;

      case "ms-dup":
        // crypt keys counted after each step: clean, give, into the pouch, unload, save;
        // exactly one key must be left
        var storeD = ModSlots.For(p);
        // Old keys are removed from bag and pouch first, so the count starts at zero.
        foreach (var stale in inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_cryptkey").ToList()) inv.RemoveItem(stale);
        foreach (var stale in storeD.GetAllItems().Where(i => i.m_shared.m_name == "$item_cryptkey").ToList()) storeD.RemoveItem(stale);
        var dupLog = new List<string> { $"clean {KeyCount()}" };
        var k2 = inv.AddItem("CryptKey", 1, 1, 0, 0L, "", false, false);
        dupLog.Add($"give {KeyCount()}");
        ModSlots.Put(p, k2, 0, 1);
        dupLog.Add($"put {KeyCount()}");
        // The pouch is dropped and built again from saved data; a key duplicated here or by the
        // save would leave more than one.
        ModSlots.Remove();
        dupLog.Add($"unload {KeyCount()}");
        Game.instance.SavePlayerProfile(false, false);
        dupLog.Add($"save {KeyCount()}");
        Log.Info($"MS dup: {string.Join(", ", dupLog)}{(KeyCount() == 1 ? " PASS" : " FAIL")}");
        return true;

      case "layers":
        // the player children's render layers and the game camera's culling mask
        var lays = p.GetComponentsInChildren<Renderer>(true).Select(r => r.gameObject.layer).Distinct().Select(l => $"{l}:{LayerMask.LayerToName(l)}");
        Log.Info($"player render layers: {string.Join(", ", lays)}; camera {GameCamera.instance?.GetComponent<Camera>()?.cullingMask:X}");
        return true;

      case "xr-die":
        // count what should drop, note the graves already there, then kill the character;
        // Tick checks the new grave
        int unequipped = inv.GetAllItems().Count(i => !i.m_shared.m_questItem) +
                         (ModSlots.For(p)?.NrOfItems() ?? 0);
        _expectGrave = unequipped;
        _dieAt = Time.unscaledTime;
        // Graves already present are noted, so Tick finds only the one this death makes.
        _oldGraves = new HashSet<int>(UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Select(t => t.GetInstanceID()));
        Log.Info($"XR die: {unequipped} unequipped item(s), {ExtraRows.InOurRows(inv)} of them in extra rows; killing the test character");
        var hit = new HitData { m_point = p.transform.position, m_dir = Vector3.down };
        // Damage far beyond any health, so the hit kills outright.
        hit.m_damage.m_damage = 100000f;
        p.Damage(hit);
        return true;

      case "inv-stockcount":
        // bag counts next to the counts that include nearby stock
        Log.Info($"STOCKC: wood bag {inv.CountItems("$item_wood")} all {Stock.Count(p, "$item_wood")}, resin bag {inv.CountItems("$item_resin")} all {Stock.Count(p, "$item_resin")}, torches {inv.CountItems("$item_torch")}");
        return true;
    }

    return false;
  }

  /// <summary>
  /// Finishes xr-die: once a new grave shows up (or 20 s have passed), compares its
  /// items with the expected count and checks that none lies outside its grid.
  /// </summary>
  internal static void Tick()
  {
    // Waits at least one second after the kill so the grave has time to appear; a negative
    // _expectGrave means no die test is pending.
    if (_expectGrave < 0 || Time.unscaledTime - _dieAt < 1f) return;
    var gr = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(t => !_oldGraves.Contains(t.GetInstanceID()));
    if (gr == null)
    {
      // The 20 s limit ends a pending test that never produced a grave, so Tick stops searching.
      if (Time.unscaledTime - _dieAt > 20f) { _expectGrave = -1; Log.Info("XR die: no new grave within 20 s. FAIL"); }
      return;
    }
    int expect = _expectGrave;
    // Cleared before the checks so the result is logged once, even though Tick keeps being called
    // every frame.
    _expectGrave = -1;
    var ginv = gr.GetComponent<Container>().GetInventory();
    int got = ginv.GetAllItems().Count;
    // An item counts as outside when its row or column lies past the grave's own grid; such an
    // item could not be shown or taken.
    int outside = ginv.GetAllItems().Count(i => i.m_gridPos.y >= ginv.GetHeight() || i.m_gridPos.x >= ginv.GetWidth());
    Log.Info($"XR die: grave {ginv.GetWidth()}x{ginv.GetHeight()} holds {got} item(s), expected {expect}, {outside} outside its grid. " +
              (got == expect && outside == 0 ? "PASS" : "FAIL"));
    Log.Info("XR die: grave has " + string.Join(", ", ginv.GetAllItems().Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name)));
  }
}
