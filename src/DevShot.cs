/*
 * Polls a request file under the cache folder every half second of unscaled time and acts on its
 * text. Each Tick call is one step: it first runs countdown counters and the relog state machine,
 * then, once Init has set the paths, a pending capture wait, and only then reads a new request.
 * The request is trimmed, lowercased and deleted, and then tried against a long chain of branches.
 * Many of them log or dump a tree and return. Others change game state and rewrite the text to
 * "inventory" or "asis" for later branches. Any text that reaches the end, including text no
 * branch knows, schedules Capture, which saves a numbered screenshot and keeps the newest few.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI;
using Campfire = Elrivia.Campfire;

namespace PriteVel;

/// <summary>Capture half of the dev loop. Request files are picked up here; a request can run a
/// dev command or dump, and unless it returns early the game gets a few frames to settle before
/// the screen is saved.</summary>
internal static class DevShot {
  /// <summary>
  /// _dir is the elrivia.ui folder under the cache folder and _req the request file inside it; both
  /// stay null until Init, and while _dir is null Tick stops right after Relog.
  /// </summary>
  static string _dir, _req;
  /// <summary>
  /// -1 means idle. A positive value counts down one per Tick, and 0 makes the next Tick capture. A
  /// value of 6 set in one Tick captures on the seventh Tick after it. While this is not -1 no
  /// request is read, so a new request file simply waits.
  /// </summary>
  static int _wait = -1;
  /// <summary>
  /// Set to 3 by the dump-settings request and counted down at the top of Tick; the dump runs on
  /// the Tick that brings it to zero, and only if Settings.instance exists then, otherwise it is
  /// skipped for good.
  /// </summary>
  static int _dumpSettings; // settings tree dumps once the page is actually up
  /// <summary>
  /// Unscaled time before which the request file is not looked at again, which limits polling to
  /// twice a second.
  /// </summary>
  static float _nextCheck;
  /// <summary>
  /// Tick countdowns that fire their action on the Tick they reach zero, except _cycle, which
  /// counts inventory toggles made every 20th frame.
  /// </summary>
  static int _focusCheck, _gearCheck, _skillShot, _cycle;

  /// <summary>
  /// Only builds the two paths; no folder is created here, and Capture creates the shots folder
  /// itself.
  /// </summary>
  internal static void Init(string cacheDir) {
    _dir = Path.Combine(cacheDir, "elrivia.ui");
    _req = Path.Combine(_dir, "shot.request");
  }

  /// <summary>Quit to the start menu and back into the same world, so coming UI can be looked
  /// at without doing it by hand.</summary>
  static string _relogWho, _relogWorld;
  /// <summary>
  /// Set to -1 by the relog request; Relog replaces that with a deadline three seconds ahead the
  /// first time it sees the start screen.
  /// </summary>
  static float _relogAt;
  /// <summary>
  /// Called on every Tick and idle while no profile name is saved. It needs FejdStartup.instance,
  /// so it waits until the start screen exists after Logout. The first such call arms the deadline,
  /// and a later call past the deadline looks up the profile and world by name and starts them.
  /// </summary>
  static void Relog() {
    if (_relogWho == null || FejdStartup.instance == null) return;
    if (_relogAt < 0) { _relogAt = Time.unscaledTime + 3f; return; } // give Logout time
    if (Time.unscaledTime < _relogAt) return;
    // Matches by exact name, so with duplicate names the first profile or world in the list is
    // used.
    var who = Campfire.Fejd.Profiles.FirstOrDefault(x => x.GetName() == _relogWho);
    var world = Campfire.Fejd.Worlds.FirstOrDefault(x => x.m_name == _relogWorld);
    // Cleared before StartWorld, so a relog runs once whatever StartWorld returns.
    _relogWho = null;
    // If no profile or world has the saved name, who or world is null and goes to StartWorld as it
    // is. The world starts as a plain local game: not hosted, no password.
    Log.Info("relog: " + (Campfire.Fejd.StartWorld(who, world, false, false, false, "") ?? "starting"));
  }

  /// <summary>
  /// The order matters: countdowns and Relog run even before Init, DevTest.Tick and the settings
  /// dump need the paths, and a capture in progress blocks any new request.
  /// </summary>
  internal static void Tick() {
    // Runs first on every call, before any counter or request is handled.
    TestKit.Hold();
    // When this reaches zero the request file is written with "asis", and the next poll picks it
    // up. As far as the branches here go, that only leads to the capture. With 25, the file is
    // written on the 25th Tick, and the shot follows the usual wait after the poll reads it.
    if (_skillShot > 0 && --_skillShot == 0) File.WriteAllText(_req, "asis");
    // Runs 30 Ticks after ui-gear opened the settings page, logging whether text input, chat focus
    // and the cursor lock look as they should.
    if (_gearCheck > 0 && --_gearCheck == 0)
      Log.Info($"gear page: text input {TextInput.IsVisible()}, player input blocked {Chat.instance?.HasFocus()}, cursor {Cursor.lockState}");
    // Runs 3 Ticks after craft-focus, to see whether the selection and TMP focus still hold a few
    // frames later.
    if (_focusCheck > 0 && --_focusCheck == 0) {
      var cur = EventSystem.current?.currentSelectedGameObject;
      Log.Info($"focus: selected {(cur ? cur.name : "none")}, focused {cur?.GetComponent<TMP_InputField>()?.isFocused}, typing {Typing.Active}, chat focus {Chat.instance?.HasFocus()}");
    }
    // Keyed to Time.frameCount, so a toggle happens on every 20th frame, not every 20th Tick.
    // Forty toggles are twenty opens and twenty closes, and after the last one the utility items
    // and their equipped state are logged.
    if (_cycle > 0 && Time.frameCount % 20 == 0 && InventoryGui.instance != null) {
      if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); else InventoryGui.instance.Show(null);
      // DefaultIfEmpty gives Aggregate one element when there are no utility items, since
      // Aggregate without a seed throws on an empty sequence; with no local player the whole
      // expression is null and the message ends after the label.
      if (--_cycle == 0) Log.Info("cycle-inv done: wisp/utility " + (Player.m_localPlayer?.GetInventory().GetAllItems()
        .Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
        .Select(i => i.m_shared.m_name + (i.m_equipped ? " on" : " off")).DefaultIfEmpty("none")
        .Aggregate((a, b) => a + ", " + b)));
    }
    Relog();
    // Everything below reads or writes files under _dir, so nothing past here runs before Init.
    if (_dir == null) return;
    // The counter is only decremented while positive, so it stays at zero once the dump has run or
    // been skipped.
    if (_dumpSettings > 0 && --_dumpSettings == 0 && Settings.instance != null) {
      // Dumps go to the parent of _dir, the cache folder passed to Init, not to the elrivia.ui
      // folder.
      DevDump.Tree("settings", Settings.instance.transform, Path.GetDirectoryName(_dir));
      Log.Info("dev dump -> dump-settings.txt");
    }
    // Runs on every initialised Tick, even while a capture is counting down.
    DevTest.Tick();
    // While the counter is positive the Tick ends here, so the screen gets these frames to settle.
    if (_wait > 0) { _wait--; return; }
    // Reset to idle before Capture so a failing capture is not retried on every Tick.
    if (_wait == 0) { _wait = -1; Capture(); return; }
    if (Time.unscaledTime < _nextCheck) return;
    _nextCheck = Time.unscaledTime + 0.5f;
    if (!File.Exists(_req)) return;
    // Deleted as soon as it is read, so each request is handled once. Lowercasing here means every
    // comparison below sees lowercase text, including names and values after a prefix such as
    // "cfg:" or "equip:".
    var what = File.ReadAllText(_req).Trim().ToLowerInvariant(); File.Delete(_req);
    // DevTest gets the first chance at every request; when it claims the text, none of the
    // branches below run.
    if (DevTest.Run(what)) return;
    // put on a bag that is sitting in the inventory, without any of the UI involved
    if (what.StartsWith("equip:") && Player.m_localPlayer != null) {
      var p = Player.m_localPlayer;
      // The name after "equip:" (six characters) is compared with each inventory item's drop
      // prefab name ignoring case, and the first match is used.
      var gear = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Equals(what.Substring(6), StringComparison.OrdinalIgnoreCase));
      // Three outcomes are logged: no such item, EquipItem returning true, or EquipItem returning
      // false.
      Log.Info($"equip {what.Substring(6)}: {(gear == null ? "not in the bag" : p.EquipItem(gear) ? "on" : "refused")}");
      return;
    }
    if (what.StartsWith("take:") && Player.m_localPlayer != null) {
      var inv = Player.m_localPlayer.GetInventory();
      // Only unequipped items match, so a worn item of the same prefab is left alone and the next
      // unequipped one is removed.
      var it = inv.GetAllItems().FirstOrDefault(i => !i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name.Equals(what.Substring(5), StringComparison.OrdinalIgnoreCase));
      // RemoveItem runs only when an item was found, so the log shows "none in the bag" both when
      // nothing matched and when RemoveItem returned false.
      Log.Info($"take {what.Substring(5)}: {(it != null && inv.RemoveItem(it) ? "removed" : "none in the bag")}");
      return;
    }
    // Everything after "t:" goes to TestKit as is, already lowercased.
    if (what.StartsWith("t:")) { TestKit.Run(what.Substring(2)); return; }
    if (what == "loading-preview") { Campfire.LoadBar.Preview(); return; }
    // Hide before Show, so the character screen is shown fresh even if it was already up.
    if (what == "cs-show") { Campfire.CharScreen.Hide(); Campfire.CharScreen.Show(); Log.Info("cs-show"); return; }
    if (what.StartsWith("cs-open:")) { Campfire.CharScreen.DevOpen(what.Substring(8)); Log.Info("cs-open: " + what.Substring(8)); return; }
    // DevTab gets true only for exactly "cs-tab:servers"; any other suffix passes false.
    if (what.StartsWith("cs-tab:")) { Campfire.CharScreen.DevTab(what == "cs-tab:servers"); Log.Info("cs-tab: " + what.Substring(7)); return; }
    // The word "off" clears the alias; any other text becomes the alias in lowercase.
    if (what.StartsWith("serveralias:")) { var v = what.Substring(12); Campfire.Fejd.ServerAlias = v == "off" ? null : v; Log.Info("serveralias: " + v); return; }
    // A comma list becomes a set of trimmed entries, so "a, b" yields "a" and "b"; "off" clears
    // the filter.
    if (what.StartsWith("showonly:")) { var v = what.Substring(9); Campfire.Fejd.ShowOnly = v == "off" ? null : new System.Collections.Generic.HashSet<string>(v.Split(',').Select(x => x.Trim())); Log.Info("showonly: " + (Campfire.Fejd.ShowOnly == null ? "off" : string.Join(", ", Campfire.Fejd.ShowOnly))); return; }
    if (what == "badge-off" || what == "badge-on") { Root.Badge(what == "badge-on"); return; }
    // _cycle counts toggles, so 40 means 20 opens and 20 closes spread over 800 frames.
    if (what == "cycle-inv") { _cycle = 40; Log.Info("cycle-inv: 20 opens and closes"); return; }
    // The PvP toggle flips only while it is interactable; either way the text becomes "inventory",
    // which later opens the inventory and captures it.
    if (what == "ui-pvp") { var ig = InventoryGui.instance; if (ig.m_pvp.interactable) ig.m_pvp.isOn = !ig.m_pvp.isOn; what = "inventory"; }
    if (what == "ui-trophies") { InventoryGui.instance.OnOpenTrophies(); what = "inventory"; }
    if (what == "ui-crafting") { var ig = InventoryGui.instance; ig.OnCloseTrophies(); ig.OnCloseAchievements(); what = "inventory"; }
    // The keys button is found by its path under the player panel, and Fire runs as a click would;
    // "asis" then captures without opening the inventory.
    if (what == "ui-keys") {
      // press the keys button on the doll the way a click does
      var panel = InventoryGui.instance.m_player.Find("elrivia-frame/elrivia-equipment/Doll/Keys")?.GetComponent<Press>();
      panel?.Fire();
      what = "asis";
    }
    // The name is added to AutomationPage._open before the page is shown, so that entry is open in
    // the capture.
    if (what.StartsWith("auto-open:")) { AutomationPage._open.Add(what.Substring(10)); what = "ui-auto"; }
    if (what == "ui-auto" || what == "ui-recipes" || what == "ui-index" || what == "ui-ach"
        || what == "ui-trophies2" || what == "ui-texts" || what == "ui-craftpage") {
      // The page name is the text after "ui-", so "ui-recipes" shows "recipes". The exceptions are
      // ui-craftpage, which passes null, and ui-trophies2, which passes "trophies".
      Pages.Show(what == "ui-craftpage" ? null : what == "ui-trophies2" ? "trophies" : what.Substring(3)); what = "inventory";
    }
    if (what == "ul-seed") { // up to eight unknown materials become known
      // Walks ObjectDB items in their stored order and marks unknown materials as known. n counts
      // only the ones added, so items that are already known do not use up any of the eight.
      var p = Player.m_localPlayer; int n = 0;
      foreach (var go in ObjectDB.instance.m_items) {
        var di = go.GetComponent<ItemDrop>();
        if (di == null || di.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material) continue;
        if (p.IsMaterialKnown(di.m_itemData.m_shared.m_name)) continue;
        p.AddKnownItem(di.m_itemData);
        if (++n == 8) break;
      }
      what = "asis";
    }
    // UnityExplorer's UIManager is found by type name across all loaded assemblies, so the log
    // shows empty for the menu state when that tool is not loaded.
    if (what == "es-info") { var es = EventSystem.current; var sm = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType("UnityExplorer.UI.UIManager")).FirstOrDefault(x => x != null);
      Log.Info($"es-info: {(es ? es.name : "none")} module {es?.currentInputModule?.GetType().Name}, UE menu {sm?.GetProperty("ShowMenu")?.GetValue(null)}"); return; }
    // The key comes from the first mod slot item on row 1 or below, or else from the first
    // inventory item that ModSlots.IsKey accepts.
    if (what == "lift-key") {
      var p = Player.m_localPlayer;
      var key = ModSlots.For(p).GetAllItems().FirstOrDefault(i => i.m_gridPos.y >= 1)
        ?? p.GetInventory().GetAllItems().FirstOrDefault(ModSlots.IsKey);
      // A key still in the main inventory is first moved to slot column 0, row 1. PickUp then uses
      // whatever grid position the item holds after that.
      if (key != null && p.GetInventory().ContainsItem(key)) ModSlots.Put(p, key, 0, 1);
      if (key == null) { Log.Info("lift: no key to pick"); return; }
      Log.Info($"lift: picked {ModSlots.PickUp(p, key.m_gridPos.x, key.m_gridPos.y)}"); return;
    }
    // m_dragItem is private, so it is read through AccessTools; the log shows the carried item's
    // name or "nothing".
    if (what == "lift-check") { var ig = InventoryGui.instance;
      Log.Info("lift: carrying " + ((AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(ig) as ItemDrop.ItemData)?.m_shared.m_name ?? "nothing")); return; }
    // The private SetupDragItem is invoked with no item, no inventory and an amount of 1.
    if (what == "lift-cancel") { AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(InventoryGui.instance, new object[] { null, null, 1 }); return; }
    if (what == "scroll-info") { foreach (var s in Resources.FindObjectsOfTypeAll<ScrollRect>())
      Log.Info($"scroll: {s.name} sens {s.scrollSensitivity} under {(s.transform.root ? s.transform.root.name : "")}"); return; }
    if (what == "ul-open") { // the last boss entry open, on the recipes page
      // FindLastIndex gives the last boss entry in Unlocks.All, or -1 when there is none.
      var list = Unlocks.All; var bossIdx = list.FindLastIndex(e => e.Kind == Unlocks.EntryKind.Boss);
      // Pages._unlocks is reached through Traverse. Its _open index is set to the boss entry and
      // its _key is cleared, so Show("recipes") opens on that entry.
      var t = Traverse.Create(typeof(Pages)).Field("_unlocks"); t.Field("_open").SetValue(bossIdx); t.Field("_key").SetValue(null as string);
      Pages.Show("recipes"); what = "inventory";
    }
    if (what == "tab-mats") { // material names under each tab icon
      var info = InventoryGui.instance.m_info;
      // Each path is looked up under the inventory info panel, and a missing one logs "none"
      // instead of failing.
      foreach (var p in new[] { "Texts/Icon", "Trophies/Image", "Achievements/Image", "Skills/Icon" }) {
        var img = info.Find(p)?.GetComponent<Image>();
        Log.Info($"tabmat {p}: {(img ? img.sprite?.name : "none")} mat {(img && img.material ? img.material.name + " / " + img.material.shader.name : "none")} color {(img ? img.color.ToString() : "")}");
      }
      return;
    }
    if (what == "lit-swap") { // the trophies and recipes tab icons trade sprites
      var info = InventoryGui.instance.m_info;
      var tr = info.Find("Trophies/Image").GetComponent<Image>(); var rc = info.Find("Recipes-tab/Icon").GetComponent<Image>();
      // The two Image sprites are swapped through a temporary, and the swap stays in place for the
      // capture and afterwards.
      var tmp = tr.sprite; tr.sprite = rc.sprite; rc.sprite = tmp; what = "asis"; }
    if (what == "btn-info") { // which child does a tab button tint, and what the colours say
      foreach (var nm in new[] { "Trophies", "Texts", "Recipes-tab", "Crafting-tab" }) {
        var b = InventoryGui.instance.m_info.Find(nm)?.GetComponent<Button>();
        // The icon child looked up is "Image" for Trophies and "Icon" for the other three buttons.
        Log.Info($"btn {nm}: target {(b && b.targetGraphic ? b.targetGraphic.name : "none")} transition {b?.transition} normal {b?.colors.normalColor} mult {b?.colors.colorMultiplier} icon crColor {b?.transform.Find(nm=="Trophies"?"Image":(nm=="Texts"?"Icon":"Icon"))?.GetComponent<CanvasRenderer>()?.GetColor()}");
      }
      return; }
    if (what == "lit-ours") { // the material each tab control renders with
      foreach (var nm in new[] { "Crafting-tab/Icon", "Recipes-tab/Icon", "Trophies/Image" }) {
        var img = InventoryGui.instance.m_info.Find(nm)?.GetComponent<Image>();
        Log.Info($"litours {nm}: mat {(img && img.material ? img.material.name : "null")} matForRender {(img? img.materialForRendering?.name : "")} shader {(img? img.materialForRendering?.shader.name : "")} canvas {(img? img.canvas?.name : "")} additional {(img && img.canvas ? img.canvas.additionalShaderChannels.ToString() : "")} color {(img ? img.color.ToString() : "")}");
      }
      return; }
    if (what == "lit-info") { var img = InventoryGui.instance.m_info.Find("Trophies/Image").GetComponent<Image>();
      var m = img.material; var sh = m.shader;
      var props = new System.Text.StringBuilder();
      // Each shader property is written as name:type=value. Only colour, float, range and texture
      // properties get a value, so other types show an empty value.
      for (int i = 0; i < sh.GetPropertyCount(); i++) { var pn = sh.GetPropertyName(i); var pt = sh.GetPropertyType(i);
        props.Append($"{pn}:{pt}=");
        if (pt == UnityEngine.Rendering.ShaderPropertyType.Color) props.Append(m.GetColor(pn));
        else if (pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range) props.Append(m.GetFloat(pn));
        else if (pt == UnityEngine.Rendering.ShaderPropertyType.Texture) props.Append(m.GetTexture(pn)?.name);
        props.Append("; ");
      }
      Log.Info($"lit: sprite tex {img.sprite.texture.name} {img.sprite.texture.format} {img.sprite.texture.width}x{img.sprite.texture.height}; secondary {img.sprite.GetSecondaryTextureCount()}; keywords {string.Join(",",m.shaderKeywords)}; props {props}");
      // The buffer holds four entries; got is how many GetSecondaryTextures filled, and only those
      // are logged.
      var sec = new UnityEngine.SecondarySpriteTexture[4]; int got = img.sprite.GetSecondaryTextures(sec);
      for (int i = 0; i < got; i++) Log.Info($"lit: secondary {sec[i].name} = {sec[i].texture?.name}"); return; }
    if (what == "ue-hide") {
      // The same reflection lookup as es-info. When UnityExplorer is absent t is null, and both
      // the log value and the SetValue are skipped.
      var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("UnityExplorer.UI.UIManager")).FirstOrDefault(x => x != null)
        ?.GetProperty("ShowMenu");
      Log.Info($"UE menu was {t?.GetValue(null)}"); t?.SetValue(null, false); return; }
    if (what.StartsWith("sprites:")) {
      // Keys are already lowercase, and each sprite name is lowercased before the Contains check,
      // so matching ignores case.
      var keys = what.Substring(8).Split(',');
      // Names matching any key are de-duplicated and sorted before being written one per line to
      // sprites.txt.
      var names = Resources.FindObjectsOfTypeAll<Sprite>().Select(sp => sp.name)
        .Where(n => keys.Any(k => n.ToLowerInvariant().Contains(k))).Distinct().OrderBy(n => n);
      File.WriteAllText(Path.Combine(_dir, "sprites.txt"), string.Join("\n", names));
      Log.Info("sprites -> sprites.txt"); return; }
    if (what == "craft-focus") { // a click should leave the search able to take typing
      var es = UnityEngine.EventSystems.EventSystem.current;
      // The "craft-" block further down would also match this text. Rewriting it to "asis" keeps
      // it out of that block.
      CraftFilter.FocusSearch();
      Log.Info($"focus now: field {CraftFilter.FieldInfo()} es {(es ? es.name : "null")} module {es?.currentInputModule?.GetType().Name} sel {es?.currentSelectedGameObject?.name} all {UnityEngine.Object.FindObjectsByType<UnityEngine.EventSystems.EventSystem>(UnityEngine.FindObjectsSortMode.None).Length}");
      // Tick logs the focus state again once _focusCheck has counted down from 3.
      _focusCheck = 3; // looked at again a few frames on
      what = "asis";
    }
    if (what == "ui-gear") {
      // close the inventory first, then open the settings page
      InventoryGui.instance.Hide();
      ConfigPage.Show(Root.Canvas.transform, Plugin.Instance.ThemeData, false);
      // _gearCheck makes Tick log input and cursor state 30 Ticks later.
      _gearCheck = 30; what = "asis";
    }
    if (what == "inv-skills") { Equipment.ForceSkills = true; what = "inventory"; }
    // After any change CraftFilter.Poke runs and the inventory is opened for the capture.
    // int.Parse on "craft-cat:" throws on a non-numeric value.
    if (what.StartsWith("craft-")) {
      if (what == "craft-avail") CraftFilter.ByAvail = !CraftFilter.ByAvail;
      else if (what == "craft-fav") { var sel = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe").GetValue(InventoryGui.instance); if (sel != null) RecipeView.ToggleFav(Traverse.Create(sel).Property<Recipe>("Recipe").Value); }
      else if (what == "craft-grid") CraftFilter.Grid = true;
      else if (what == "craft-list") CraftFilter.Grid = false;
      else if (what.StartsWith("craft-q:")) CraftFilter.Query = what.Substring(8);
      else if (what.StartsWith("craft-cat:")) CraftFilter.Cat = int.Parse(what.Substring(10));
      CraftFilter.Poke(); what = "inventory";
    }
    // Up to four trees from the build HUD are written beside the other dumps; the build UI one
    // only when it exists.
    if (what == "dump-build" && Hud.instance != null) { DevDump.Tree("build", Hud.instance.m_buildHud.transform, Path.GetDirectoryName(_dir)); DevDump.Tree("buildwindow", Hud.instance.m_pieceSelectionWindow.transform, Path.GetDirectoryName(_dir)); DevDump.Tree("pieceicon", Hud.instance.m_pieceIconPrefab.transform, Path.GetDirectoryName(_dir)); if (Hud.instance.m_buildUi != null) DevDump.Tree("buildui", Hud.instance.m_buildUi.transform, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-build.txt"); return; }
    if (what == "dump-msg" && MessageHud.instance != null) { DevDump.Tree("msg", MessageHud.instance.transform, Path.GetDirectoryName(_dir)); DevDump.Tree("unlockmsg", MessageHud.instance.m_unlockMsgPrefab.transform, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-msg.txt"); return; }
    if (what == "msg-test" && MessageHud.instance != null) {
      // where the text node actually sits, and some messages to look at
      var mh = MessageHud.instance; var t = mh.m_messageText.transform; string path = "";
      // Walks from the text node up to the root, adding each name in front, so the result reads
      // root first and ends with a slash, for example "Root/Panel/Text/".
      for (Transform x = t; x != null; x = x.parent) path = x.name + "/" + path;
      Log.Info($"msg text at {path} pos {((RectTransform)t).anchoredPosition} anchors {((RectTransform)t).anchorMin} size {((RectTransform)t).sizeDelta}");
      // One top-left message and one queued unlock message are shown, and "asis" captures them
      // after the usual wait.
      mh.ShowMessage(MessageHud.MessageType.TopLeft, "Test pickup message", 0, null, false);
      mh.QueueUnlockMsg(null, "Test unlock", "Something new");
      what = "asis"; }
    if (what == "skill-test" && MessageHud.instance != null) {
      // Uses the first entry of the player's skill list. The message key is built from that
      // skill's enum name in lowercase.
      var sd = Player.m_localPlayer.GetSkills().m_skills[0];
      MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + sd.m_skill.ToString().ToLower() + ": 23", 0, sd.m_icon, false);
      // Returning here skips the usual six-Tick wait; the capture is requested 25 Ticks later
      // through _skillShot.
      _skillShot = 25; return; }
    if (what == "pickup-test") {
      var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
      // Three pickup messages for the same item with amounts 1, 2 and 3.
      for (int i = 0; i < 3; i++) Player.m_localPlayer.ShowPickupMessage(wood, i + 1);
      _skillShot = 20; return; }
    if (what == "biome-test" && MessageHud.instance != null) {
      MessageHud.instance.ShowBiomeFoundMsg("$biome_blackforest", false);
      // The longest of these waits, 90 Ticks, before the capture is requested.
      _skillShot = 90; return; }
    if (what == "test-panel") { TestPanel.Toggle(); what = "asis"; }
    if (what == "raid-test") { // give the event banner something to draw, without a spawn
      // FakeUntil is eight seconds of unscaled time ahead, and the capture is requested after 40
      // Ticks.
      RaidBanner.FakeUntil = UnityEngine.Time.unscaledTime + 8f;
      _skillShot = 40; return; }
    if (what.StartsWith("sprite-png:")) { // a sprite extracted whole, to look at next to the icon we drew
      foreach (var name in what.Substring(11).Split(',')) {
        // Names come lowercased from the request, so each is compared with the sprite's lowercased
        // name and the first exact match is used.
        var s = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(x => x.name.ToLowerInvariant() == name);
        if (s == null) { Log.Info("sprite " + name + ": none"); continue; }
        var r = s.textureRect;
        // The whole atlas texture is blitted into a temporary RenderTexture; only the sprite's
        // textureRect is then read back from it.
        var rt = RenderTexture.GetTemporary(s.texture.width, s.texture.height);
        Graphics.Blit(s.texture, rt);
        // The active RenderTexture is saved and restored around ReadPixels, and the temporary one
        // is released.
        var prev = RenderTexture.active; RenderTexture.active = rt;
        var hard = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
        hard.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0); hard.Apply();
        RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
        // Pixels are packed as r, g, b, a, four bytes each, with no header, so a 64x64 sprite
        // gives a 16384 byte file.
        var cols2 = hard.GetPixels32(); var bytes2 = new byte[cols2.Length * 4];
        for (int i = 0; i < cols2.Length; i++) { bytes2[i*4]=cols2[i].r; bytes2[i*4+1]=cols2[i].g; bytes2[i*4+2]=cols2[i].b; bytes2[i*4+3]=cols2[i].a; }
        // The size is in the file name, because the raw file carries no dimensions.
        File.WriteAllBytes(Path.Combine(_dir, $"sprite-{name}-{hard.width}x{hard.height}.rgba"), bytes2);
        UnityEngine.Object.Destroy(hard);
        Log.Info($"sprite {name} -> {hard.width}x{hard.height}");
      }
      return; }
    if (what == "start-logo") {
      // the start screen's tree, and every logo texture on it
      var fj = UnityEngine.Object.FindFirstObjectByType<FejdStartup>();
      if (fj == null) { Log.Info("start-logo: not on the start screen"); return; }
      DevDump.Tree("start", fj.transform, Path.GetDirectoryName(_dir));
      foreach (var g in fj.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) {
        // GetComponentsInParent lists the graphic first and the root last, so Reverse gives a
        // root-first path.
        var path = string.Join("/", g.GetComponentsInParent<Transform>(true).Reverse().Select(t => t.name));
        // For an Image the sprite's texture is used; otherwise the RawImage texture is used, which
        // is null for any other Graphic.
        var tex = (g as UnityEngine.UI.Image)?.sprite ? (g as UnityEngine.UI.Image).sprite.texture : (g as UnityEngine.UI.RawImage)?.texture;
        // Only graphics with a texture and "logo" somewhere in their path are saved.
        if (tex == null || !path.ToLowerInvariant().Contains("logo")) continue;
        // An Image saves just its sprite's rect; a RawImage saves the whole texture.
        var r = (g as UnityEngine.UI.Image)?.sprite ? (g as UnityEngine.UI.Image).sprite.textureRect : new Rect(0, 0, tex.width, tex.height);
        var rt = RenderTexture.GetTemporary(tex.width, tex.height);
        Graphics.Blit(tex, rt);
        var prev = RenderTexture.active; RenderTexture.active = rt;
        var hard = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
        hard.ReadPixels(r, 0, 0); hard.Apply();
        RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
        var cols2 = hard.GetPixels32(); var bytes2 = new byte[cols2.Length * 4];
        for (int i = 0; i < cols2.Length; i++) { bytes2[i*4]=cols2[i].r; bytes2[i*4+1]=cols2[i].g; bytes2[i*4+2]=cols2[i].b; bytes2[i*4+3]=cols2[i].a; }
        // The file name carries the graphic name, texture name and size, so logos sharing a
        // texture still get separate files.
        File.WriteAllBytes(Path.Combine(_dir, $"start-{g.name}-{tex.name}-{hard.width}x{hard.height}.rgba"), bytes2);
        UnityEngine.Object.Destroy(hard);
        Log.Info($"start-logo: {path} = {tex.name} {hard.width}x{hard.height} active {g.isActiveAndEnabled}");
      }
      return; }
    if (what.StartsWith("tex-png:")) { // unpacked textures, by name fragment
      // Every Texture2D whose lowercased name contains any comma-separated fragment is a
      // candidate.
      foreach (var tex in Resources.FindObjectsOfTypeAll<Texture2D>()
          .Where(x => what.Substring(8).Split(',').Any(k => x.name.ToLowerInvariant().Contains(k)))
          .GroupBy(x => x.name).Select(g => g.First()).Take(40)) {
        // Textures wider or taller than 4096 are skipped.
        if (tex.width > 4096 || tex.height > 4096) continue;
        var rt = RenderTexture.GetTemporary(tex.width, tex.height);
        Graphics.Blit(tex, rt);
        var prev = RenderTexture.active; RenderTexture.active = rt;
        // The readback is the full texture size, so the file holds width times height times four
        // bytes.
        var hard = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        hard.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0); hard.Apply();
        RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
        var cols = hard.GetPixels32(); var bytes = new byte[cols.Length * 4];
        for (int i = 0; i < cols.Length; i++) { bytes[i*4]=cols[i].r; bytes[i*4+1]=cols[i].g; bytes[i*4+2]=cols[i].b; bytes[i*4+3]=cols[i].a; }
        File.WriteAllBytes(Path.Combine(_dir, $"tex-{tex.name}-{tex.width}x{tex.height}.rgba"), bytes);
        UnityEngine.Object.Destroy(hard);
        Log.Info($"tex {tex.name} -> {tex.width}x{tex.height}");
      }
      return; }
    if (what.StartsWith("icon-png:")) { // a known icon saved WITHOUT the GPU mipmaps, to test whether those are the blur
      var name = what.Substring(9);
      // The item prefab is matched by lowercased name, and its icon comes from the item data's
      // GetIcon.
      var ico = ObjectDB.instance.m_items.FirstOrDefault(g => g && g.name.ToLowerInvariant() == name)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
      Log.Info("icon-png " + name + ": " + (ico ? ico.name : "none"));
      if (ico != null) {
        // blit the FULL texture to a RenderTexture and read THAT back, which works whatever
        // the texture's own flags are
        var r = ico.textureRect;
        var rt = RenderTexture.GetTemporary(ico.texture.width, ico.texture.height);
        Graphics.Blit(ico.texture, rt);
        var prev = RenderTexture.active; RenderTexture.active = rt;
        // Only the icon's rect inside its texture is read, so the file has the icon's own size.
        var hard = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
        hard.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0); hard.Apply();
        RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
        // rows stay bottom-up, the way ReadPixels leaves them
        var cols = hard.GetPixels32(); var bytes = new byte[cols.Length * 4];
        for (int i = 0; i < cols.Length; i++) { bytes[i*4]=cols[i].r; bytes[i*4+1]=cols[i].g; bytes[i*4+2]=cols[i].b; bytes[i*4+3]=cols[i].a; }
        // The file name holds only the size, so a later icon of the same size overwrites it.
        File.WriteAllBytes(Path.Combine(_dir, $"icon-{hard.width}x{hard.height}.rgba"), bytes);
        UnityEngine.Object.Destroy(hard);
        Log.Info($"icon -> icon-{hard.width}x{hard.height}.rgba (bottom-up)");
      }
      return;
    }
    // a centre message and a top-left one with a skill icon, in one frame
    if (what == "centre-test" && MessageHud.instance != null) {
      MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You need a key", 0, null, false);
      // Uses the first skill in the player's list, as skill-test does, so the two captures show
      // the same skill.
      var sk = Player.m_localPlayer.GetSkills().m_skills[0];
      MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + sk.m_skill.ToString().ToLower() + ": 24", 0, sk.m_icon, false);
      _skillShot = 25; return; }
    if (what == "feed-test" && MessageHud.instance != null) {
      // every line kind at once, so the tall one and the icon-less one are visible side by side
      var mh = MessageHud.instance;
      // Wood gives the one line with an icon and a count of 12. The centre line takes the CryptKey
      // item's icon.
      var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
      mh.ShowMessage(MessageHud.MessageType.TopLeft, "Your inventory is full", 0, null, false);
      mh.ShowMessage(MessageHud.MessageType.TopLeft, "$item_wood", 12, wood.GetIcon(), false);
      mh.ShowMessage(MessageHud.MessageType.TopLeft, "Wishbone guides you to buried treasure", 0, null, false);
      mh.ShowMessage(MessageHud.MessageType.Center, "You need a key", 0,
        ObjectDB.instance.GetItemPrefab("CryptKey").GetComponent<ItemDrop>().m_itemData.GetIcon(), false);
      // A wait of 120 Ticks before the capture is requested.
      _skillShot = 120; return; }
    if (what == "icons-test") {
      // which icon each notice key maps to
      foreach (var k in new[] { "$msg_donthaveany $item_resin", "$msg_bedneedroof", "$msg_youdied", "$msg_noteleport",
          "$msg_pvpon", "$inventory_full", "$msg_outof $ammo_arrows", "$hud_powernotready", "$msg_nobuildzone", "$msg_needfire",
          "$se_rested_start", "$piece_fermenter_needroof", "$msg_cantconsume", "$msg_worldsaved", "$msg_pin_added",
          "$msg_dropped $item_wood", Localization.instance.Localize("$msg_door_needkey", new[] { "$item_cryptkey" }),
          "$msg_noturretammo", "$hud_eitrrequired" }) {
        // Each key, including one localized string with an argument, is passed to NoticeIcons.For,
        // and the log shows the matched sprite or NONE.
        var ico = NoticeIcons.For(k);
        Log.Info($"icon for {k}: {(ico ? ico.name : "NONE")}");
      }
      // One centre message is also shown so the capture 30 Ticks later has an icon on screen.
      MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_bedneedroof", 0, null, false);
      _skillShot = 30;
      return; }
    if (what == "do-craft" && InventoryGui.instance != null) {
      // fire OnCraftPressed now, so the key and the spam guard can be exercised from a script
      var ig = InventoryGui.instance;
      // The private OnCraftPressed is invoked by reflection. The private craft timer and recipe
      // fields are read back straight after.
      AccessTools.Method(typeof(InventoryGui), "OnCraftPressed").Invoke(ig, null);
      Log.Info($"do-craft: timer {AccessTools.Field(typeof(InventoryGui),"m_craftTimer").GetValue(ig)} recipe {AccessTools.Field(typeof(InventoryGui),"m_craftRecipe").GetValue(ig)}");
      // The capture is requested 12 Ticks later through _skillShot.
      _skillShot = 12;
      return; }
    if (what == "trash-dialog") {
      // clear the pause menu, open the inventory and show the trash dialog
      if (Menu.IsVisible()) { Settings.instance?.OnBack(); Menu.instance?.Hide(); }
      if (InventoryGui.instance != null && !InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
      // DevShow is only called when a trash slot exists.
      InventoryStyle.TrashSlot?.DevShow(true);
      what = "asis"; }
    if (what == "trash-close") { InventoryStyle.TrashSlot?.DevShow(false); return; }
    if (what == "dump-save" && Hud.instance != null) { DevDump.Tree("save", Hud.instance.m_saveIcon.transform.parent, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-save.txt"); return; }
    if (what == "export-hudicons" && EnemyHud.instance != null) {
      // every sprite the enemy and boss frames hold, saved so they can be compared as files
      var set = Path.Combine(_dir, "hudicons");
      // Sprites go into a hudicons folder under _dir, created if missing.
      Directory.CreateDirectory(set);
      int n = 0;
      foreach (var root in new[] { EnemyHud.instance.m_baseHud, EnemyHud.instance.m_baseHudBoss })
        if (root != null) foreach (var img in root.GetComponentsInChildren<Image>(true))
          if (img.sprite != null && DevIcons.Save(img.sprite, Path.Combine(set, img.name + "-" + img.sprite.name + ".png"))) n++;
      Log.Info($"export-hudicons: {n} sprites -> {set}");
      return; }
    if (what == "dump-enemyhud" && EnemyHud.instance != null) { DevDump.Tree("enemyhud", EnemyHud.instance.m_baseHud.transform, Path.GetDirectoryName(_dir)); DevDump.Tree("enemyhud-boss", EnemyHud.instance.m_baseHudBoss.transform, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-enemyhud.txt"); return; }
    if (what == "dump-loading" && Hud.instance != null) {
      DevDump.Tree("loading", Hud.instance.m_loadingScreen.transform, Path.GetDirectoryName(_dir));
      Log.Info("dev dump -> dump-loading.txt (image " + Hud.instance.m_loadingImage?.name + ", sprite " + Hud.instance.m_loadingImage?.sprite?.name + ")");
      return; }
    if (what == "ach-icons") {
      // the first few achievements and their icons
      foreach (var a in (Achievements.m_instance?.m_achievementLists ?? new List<AchievementList>()).Where(l => l != null).SelectMany(l => l.m_achievements).Where(x => x != null).Take(6))
        Log.Info($"ach {a.m_id}: icon {(a.m_icon == null ? (ReferenceEquals(a.m_icon, null) ? "null" : "DESTROYED") : a.m_icon.name + " tex " + (a.m_icon.texture ? a.m_icon.texture.name : "none"))}");
      // the tracker card is ours and shows people which deed they are chasing
      foreach (var img in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Image>(UnityEngine.FindObjectsSortMode.None).Where(i => i.name == "Icon" && i.transform.parent != null && i.transform.parent.name.Contains("Deed")).Take(4))
        Log.Info($"tracker img {img.transform.parent.name}: sprite {(img.sprite ? img.sprite.name : "none")} mat {(img.material ? img.material.name : "-")} color {img.color}");
      return;
    }
    // Saves the profile, then captures.
    if (what == "save-now") { Game.instance.SavePlayerProfile(false, false); what = "asis"; }
    if (what == "dump-tooltip" && TooltipStyle.Tip != null) { DevDump.Tree("tooltip", TooltipStyle.Tip.transform, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-tooltip.txt"); return; }
    if (what == "relog" && Game.instance != null && ZNet.instance != null) {
      // The profile and world names are saved for Relog before Logout. Setting _relogAt to -1
      // tells Relog to arm its three-second delay once the start screen exists.
      _relogWho = Game.instance.GetPlayerProfile()?.GetName();
      _relogWorld = ZNet.instance.GetWorldName(); _relogAt = -1;
      Log.Info("relog: " + _relogWho + " into " + _relogWorld);
      // Returning here means no capture is scheduled for the relog.
      Game.instance.Logout(true, true);
      return;
    }
    if (what == "dump-itemtip" && Root.Canvas != null) { DevDump.Tree("itemtip", Root.Canvas.transform.Find("elrivia-itemtip"), Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-itemtip.txt"); return; }
    if (what == "dump-inv" && InventoryGui.instance != null) { DevDump.Tree("inv-now", InventoryGui.instance.transform, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-inv-now.txt"); return; }
    if (what == "dump-map" && Minimap.instance != null) { DevDump.Tree("map", Minimap.instance.m_largeRoot.transform, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-map.txt"); return; }
    if (what == "settings-warn" && Settings.instance != null) {
      // scroll our settings list to the bottom, then hover the first warning on it
      foreach (var sr in Settings.instance.GetComponentsInChildren<ScrollRect>()) if (sr.name == "elrivia-view") sr.verticalNormalizedPosition = 0f;
      UnityEngine.Canvas.ForceUpdateCanvases();
    }
    if (what == "settings-warn" && Settings.instance != null) {
      // This is a separate block so that it runs after the layout update above. The first Warning
      // image gets a pointer enter, and only then is the text rewritten to "asis".
      foreach (var w in Settings.instance.GetComponentsInChildren<Image>()) if (w.name == "Warning") {
        ExecuteEvents.Execute(w.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
        what = "asis";
        break;
      }
    }
    if (what.StartsWith("settings-q") && Settings.instance != null) {
      var field = Settings.instance.transform.Find("Panel/elrivia-search")?.GetComponentInChildren<TMP_InputField>();
      // The search text is everything after the ten characters of "settings-q", so "settings-qfov"
      // enters "fov".
      if (field != null) field.text = what.Substring(10);
      what = "asis";
    }
    if (what == "settings-flip" && Settings.instance != null) {
      // Only the first Toggle under the settings page is flipped.
      var t = Settings.instance.GetComponentInChildren<Toggle>();
      if (t != null) t.isOn = !t.isOn;
      what = "asis";
    }
    if (what == "settings-jui" && Settings.instance != null && Menu.instance != null) {
      // The menu entry is found by its path under the menu root and clicked with a left-button
      // pointer event.
      var b = Menu.instance.m_root.Find("Menu/MenuEntries/elrivia-PriteVel");
      if (b != null) ExecuteEvents.Execute(b.gameObject,
        new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
      what = "asis";
    }
    // "settings-tabN"; the "settings-tab:N" form is taken by its own block further down.
    if (what.StartsWith("settings-tab") && !what.StartsWith("settings-tab:") && Settings.instance != null) {
      // The number follows "settings-tab" directly, so "settings-tab2" selects tab 2; int.Parse
      // throws when the rest is not a number.
      Settings.instance.GetComponentInChildren<TabHandler>().SetActiveTab(int.Parse(what.Substring(12)), false, true);
      what = "asis";
    }
    if (what == "dump-selinfo" && Hud.instance != null) { DevDump.Tree("selinfo", Hud.instance.m_buildHud.transform.Find("SelectedInfo"), Path.GetDirectoryName(_dir)); return; }
    // Only sets the flag; whatever reads DropdownOnTop.Arm does the dump.
    if (what == "arm-dropdown") { DropdownOnTop.Arm = true; Log.Info("dev: the next dropdown list that opens gets dumped"); return; }
    if (what == "dump-dropdown") {
      int n = 0;
      // Every TMP_Dropdown in the scene is dumped as dropdownN. When it has a "Dropdown List"
      // child, that list is dumped as dropdownlistN too.
      foreach (var d in UnityEngine.Object.FindObjectsByType<TMPro.TMP_Dropdown>(UnityEngine.FindObjectsSortMode.None)) {
        DevDump.Tree("dropdown" + n, d.transform, Path.GetDirectoryName(_dir));
        var list = d.transform.Find("Dropdown List");
        if (list != null) DevDump.Tree("dropdownlist" + n, list, Path.GetDirectoryName(_dir));
        n++;
      }
      Log.Info($"dev dump -> {n} dropdowns");
      return; }
    if (what == "dump-quit" && Menu.instance != null) { DevDump.Tree("quit", Menu.instance.m_quitDialog, Path.GetDirectoryName(_dir)); return; }
    if (what == "dump-mini" && Minimap.instance != null) { DevDump.Tree("mini", Minimap.instance.m_smallMarker.parent, Path.GetDirectoryName(_dir)); return; }
    // The text input panel's tree is dumped, and the request returns without a capture.
    if (what == "dump-textinput" && TextInput.instance != null) { DevDump.Tree("textinput", TextInput.instance.m_panel.transform, Path.GetDirectoryName(_dir)); return; }
    // Logs what ChestAssign.Debug returns and captures nothing.
    if (what == "chest-marks") { Log.Info("chest-marks: " + ChestAssign.Debug()); return; }
    if (what.StartsWith("chest-only:") && Player.m_localPlayer != null) {
      // the nearest chest gets assigned to one item, or to anything when none is named
      var me = Player.m_localPlayer.transform.position;
      // The nearest container that is not a tombstone is used, with no distance limit.
      var near = UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None)
        .Where(x => x.GetComponent<TombStone>() == null).OrderBy(x => (x.transform.position - me).sqrMagnitude).FirstOrDefault();
      var pf = what.Substring(11);
      // An empty name, or one that matches no item, leaves prefab null, and then the chest is
      // assigned an empty string, which is logged as "anything".
      var prefab = pf.Length > 0 ? ObjectDB.instance.m_items.FirstOrDefault(g => g != null && g.name.ToLowerInvariant() == pf) : null;
      if (near != null) ChestAssign.Set(near, prefab != null ? prefab.name : "");
      Log.Info($"chest-only: {(near != null ? near.name : "no chest")} -> {(prefab != null ? prefab.name : "anything")}");
      return;
    }
    if (what == "dump-chest" && Player.m_localPlayer != null) {
      // where each part of the nearest chest sits relative to the chest root, with render bounds
      var me = Player.m_localPlayer.transform.position;
      var near = UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None)
        .Where(x => x.GetComponent<TombStone>() == null).OrderBy(x => (x.transform.position - me).sqrMagnitude).FirstOrDefault();
      if (near == null) return;
      var sb = new System.Text.StringBuilder($"{near.name} pos {near.transform.position} fwd {near.transform.forward} right {near.transform.right}\n");
      // GetComponentsInChildren includes the chest root itself. Each local position is relative to
      // the chest, while renderer bounds stay in world space.
      foreach (var t in near.GetComponentsInChildren<Transform>(true))
        sb.Append($"{t.name} local {near.transform.InverseTransformPoint(t.position)} {(t.GetComponent<Renderer>() is Renderer r ? "bounds " + r.bounds.center + " " + r.bounds.size : "")}\n");
      // Written to chest.txt in _dir, replacing the file from any earlier request.
      File.WriteAllText(Path.Combine(_dir, "chest.txt"), sb.ToString());
      return;
    }
    // Chat and console are dumped independently, each only when its instance exists.
    if (what == "dump-chat") { if (Chat.instance != null) DevDump.Tree("chat", Chat.instance.m_chatWindow, Path.GetDirectoryName(_dir)); if (Console.instance != null) DevDump.Tree("console", Console.instance.m_chatWindow, Path.GetDirectoryName(_dir)); Log.Info("dump-chat done"); return; }
    if (what == "dump-store" && StoreGui.instance != null) { DevDump.Tree("store", StoreGui.instance.m_rootPanel.transform, Path.GetDirectoryName(_dir)); return; }
    if (what == "settings-close") { Settings.instance?.OnBack(); Menu.instance?.Hide(); return; }
    if (what.StartsWith("settings-tab:") && Settings.instance != null) {
      var tabs = Settings.instance.GetComponentInChildren<TabHandler>();
      // Unlike settings-tabN, a non-numeric value here is ignored by TryParse.
      if (tabs != null && int.TryParse(what.Substring(13), out var n2)) tabs.SetActiveTab(n2, false, true);
      return;
    }
    if (what == "dd-open" && Settings.instance != null) {
      // open a dropdown exactly as a click would, so its panel can be captured too
      var dd = Settings.instance.GetComponentsInChildren<TMPro.TMP_Dropdown>(true).FirstOrDefault(d => d.name == "Resolution" && d.gameObject.activeInHierarchy);
      dd?.Show();
      // The capture wait is set directly to 10 and the Tick returns, so the shot comes 11 Ticks
      // later instead of the usual seven.
      _wait = 10;
      return;
    }
    if (what == "dump-dropdown" && Settings.instance != null) {
      var dd = Settings.instance.GetComponentsInChildren<TMPro.TMP_Dropdown>(true).FirstOrDefault();
      if (dd != null) DevDump.Tree("dropdown", dd.template, Path.GetDirectoryName(_dir));
      Log.Info($"dump-dropdown: {(dd != null ? dd.name + " item text " + dd.itemText?.name + " font " + dd.itemText?.font?.name + " mat " + dd.itemText?.fontSharedMaterial?.shader?.name + " color " + dd.itemText?.color : "none")}");
      return;
    }
    if (what == "dump-settings" && Menu.instance != null) {
      // the page is only built when Settings opens and the result is only there on the next
      // frame, so drive it here, wait a couple of frames, then dump
      if (!Menu.IsVisible()) Menu.instance.Show();
      if (Settings.instance == null) Menu.instance.OnSettings();
      _dumpSettings = 3;
      return;
    }
    if (what == "dump-menu" && Menu.instance != null) { DevDump.Tree("menu", Menu.instance.m_root, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-menu.txt"); return; }
    // Reached only when Menu.instance is null, so the earlier dump-settings branch did not apply;
    // this dumps any Settings found right away.
    if (what == "dump-settings") { var st = UnityEngine.Object.FindFirstObjectByType<Settings>(); if (st != null) DevDump.Tree("settings", st.transform, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-settings.txt"); return; }
    if (what.StartsWith("cfg:") && Plugin.Instance != null) {
      // Expects "cfg:section.key=value". Anything not split into exactly two parts, such as a
      // value containing "=", reports "no such setting".
      var kv = what.Substring(4).Split('=');
      var cfg = Plugin.Instance.Config;
      // Section and key are joined and lowercased to match the lowercased request.
      var def = kv.Length == 2 ? cfg.Keys.FirstOrDefault(d => (d.Section + "." + d.Key).ToLowerInvariant() == kv[0]) : null;
      // The value text, already lowercase, is converted to the entry's own type by BepInEx's TOML
      // converter before it is assigned.
      if (def != null) { var e = cfg[def]; e.BoxedValue = BepInEx.Configuration.TomlTypeConverter.ConvertToValue(kv[1], e.SettingType); }
      Log.Info($"dev cfg {kv[0]}: {(def != null ? cfg[def].BoxedValue : "no such setting")}");
      return;
    }
    if (what.StartsWith("remove:") && Player.m_localPlayer != null && ZNetScene.instance != null) {
      var me = Player.m_localPlayer.transform.position;
      var key = what.Substring(7);
      // The nearest valid network object within 15 m whose name contains the key is taken, never
      // the local player.
      var near = UnityEngine.Object.FindObjectsByType<ZNetView>(UnityEngine.FindObjectsSortMode.None)
        .Where(v => v != null && v.IsValid() && v.gameObject != Player.m_localPlayer.gameObject && v.name.ToLowerInvariant().Contains(key) && UnityEngine.Vector3.Distance(v.transform.position, me) < 15f)
        .OrderBy(v => UnityEngine.Vector3.Distance(v.transform.position, me)).FirstOrDefault();
      // Destroyed through ZNetScene, not Object.Destroy.
      if (near != null) ZNetScene.instance.Destroy(near.gameObject);
      Log.Info($"dev remove {key}: {(near != null ? near.name : "none")}");
      return;
    }
    if (what.StartsWith("eat:") && Player.m_localPlayer != null) {
      var a = what.Split(':');
      var p = Player.m_localPlayer;
      // Expects "eat:prefab" or "eat:prefab:fraction", with the prefab name matched in lowercase.
      var prefab = ObjectDB.instance?.m_items.Find(x => x != null && x.name.ToLowerInvariant() == a[1]);
      // The item data is cloned, so the prefab's own data is not changed, and m_dropPrefab is set
      // on the clone.
      var it = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
      if (it != null) it.m_dropPrefab = prefab;
      bool ok = it != null && p.EatFood(it);
      // The fraction is parsed with the invariant culture, so "0.25" works under any locale.
      if (ok && a.Length > 2 && float.TryParse(a[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var frac))
        foreach (var f in p.GetFoods()) // the fraction sets how much of the food's time is left
          if (f.m_item.m_shared.m_name == it.m_shared.m_name) f.m_time = f.m_item.m_shared.m_foodBurnTime * frac;
      Log.Info($"dev eat {a[1]}: {ok}");
      return;
    }
    if (what == "dump-hud" && Root.Canvas != null) { DevDump.Tree("hud", Root.Canvas.transform, Path.GetDirectoryName(_dir)); Log.Info("dev dump -> dump-hud.txt"); return; }
    // Catches any "dump…" text not handled above and dumps the inventory as dump-live, so it has
    // to stay after the specific dump branches.
    if (what.StartsWith("dump") && InventoryGui.instance != null) {
      DevDump.Tree("live", InventoryGui.instance.transform, Path.GetDirectoryName(_dir));
      Log.Info("dev dump -> dump-live.txt"); return;
    }
    // Opening with null shows the inventory without a container, and only when it is hidden.
    if (what == "inventory" && InventoryGui.instance != null && !InventoryGui.IsVisible())
      InventoryGui.instance.Show(null);
    // open the nearest chest within 15 m
    if (what == "chest" && InventoryGui.instance != null && Player.m_localPlayer != null) {
      var me = Player.m_localPlayer.transform.position;
      Container best = null; float d = 15f;
      foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None)) {
        var dist = Vector3.Distance(me, c.transform.position);
        // d shrinks to each closer hit, so the nearest container within 15 m that has an inventory
        // is chosen.
        if (dist < d && c.GetInventory() != null && !c.m_checkGuardStone || dist < d && c.GetInventory() != null) { d = dist; best = c; }
      }
      if (best != null) InventoryGui.instance.Show(best);
      else Log.Info("dev shot: no chest within 15 m");
    }
    // a hover walks the same path as a click but only enters the target
    if (what.StartsWith("map-hover:") && Minimap.instance != null) what = "map-click:" + what.Substring(10) + "|hover";
    // a path of child names under the large map; "name#n" picks the n-th child of that name
    if (what.StartsWith("map-click:") && Minimap.instance != null) {
      // A hover arrives here with "|hover" on the end; that suffix is removed before the path is
      // split.
      bool hovering = what.EndsWith("|hover");
      if (hovering) what = what.Substring(0, what.Length - 6);
      var t = Minimap.instance.m_largeRoot.transform;
      foreach (var part in what.Substring(10).Split('/')) {
        // "name#n" takes the n-th child with that name, counting from 0; a name with no "#" takes
        // the first.
        var hit = part.Split('#'); var want = hit.Length > 1 ? int.Parse(hit[1]) : 0;
        Transform next = null;
        // Children are compared by lowercased name, and want counts down across same-named
        // children, so "pin#2" takes the third child named pin. Once a step finds nothing, t stays
        // null for the rest of the path.
        if (t != null) foreach (Transform c in t)
          if (c.name.ToLowerInvariant() == hit[0]) { if (want-- == 0) { next = c; break; } }
        t = next;
      }
      // A left-button event is sent to the final node: pointer enter for a hover, pointer click
      // otherwise, or a warning when the path failed.
      var d = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
      if (t != null && hovering) ExecuteEvents.Execute(t.gameObject, d, ExecuteEvents.pointerEnterHandler);
      else if (t != null) ExecuteEvents.Execute(t.gameObject, d, ExecuteEvents.pointerClickHandler);
      else Log.Warn("map-click: no " + what.Substring(10)); what = "asis";
    }
    if (what == "map-addpin" && Minimap.instance != null && Player.m_localPlayer != null) {
      // The private ShowPinNameInput is invoked with a point 30 units along both x and z from the
      // player.
      AccessTools.Method(typeof(Minimap), "ShowPinNameInput").Invoke(Minimap.instance, new object[] { Player.m_localPlayer.transform.position + new Vector3(30f, 0f, 30f) }); what = "asis";
    }
    if (what == "map" && Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Large);
    if (what == "build" && Player.m_localPlayer != null && Hud.instance != null) {
      // the selection wheel is only honoured while the hammer is out, so make sure there is
      // one: equip an existing hammer or add one
      if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
      var p = Player.m_localPlayer;
      var inv = p.GetInventory();
      var hammer = inv.GetAllItems().Find(i => i.m_shared.m_buildPieces != null);
      // When no item with build pieces is found, a Hammer is added and the search repeated, so the
      // piece selection below has a tool.
      if (hammer == null) { inv.AddItem("Hammer", 1, 1, 0, 0L, ""); hammer = inv.GetAllItems().Find(i => i.m_shared.m_buildPieces != null); }
      if (hammer != null && !hammer.m_equipped) p.EquipItem(hammer);
      // TogglePieceSelection is called only when the selection is hidden, so a shown panel stays
      // open.
      if (!Hud.IsPieceSelectionVisible()) Hud.instance.TogglePieceSelection();
    }
    if (what == "menu" && Menu.instance != null && !Menu.IsVisible()) {
      // drop the large map back to the small one before the menu opens
      if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
      Menu.instance.Show();
    }
    if (what == "settings" && Menu.instance != null) {
      if (!Menu.IsVisible()) Menu.instance.Show();
      // OnSettings is called even when settings are already open.
      Menu.instance.OnSettings();
    }
    if (what == "skills" && InventoryGui.instance != null) {
      if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
      InventoryGui.instance.OnOpenSkills();
    }
    if (what == "track3" && Deeds.Model.Ready) {
      // three deeds closest to done, so the marks show three bars rather than one and two empties
      foreach (var d in Deeds.Model.All.Where(x => !x.IsEarned && x.Criteria.Count > 0)
          .OrderByDescending(x => (float)x.Done / x.Criteria.Count).Take(3))
        if (!Deeds.Model.IsTracked(d)) Deeds.Model.ToggleTrack(d);
    }
    if (what == "banners" && Deeds.Model.Ready && Root.Ach != null) {
      // several completions back to back, so the second can be checked against a timer that
      // races the first one's fade
      foreach (var d in Deeds.Model.All.Take(5)) Root.Ach.Show(d);
    }
    // The bool passed to Show is true only for page-mods.
    if ((what == "page-jui" || what == "page-mods")) ConfigPage.Show(Root.Canvas.transform, Plugin.Instance.ThemeData, what == "page-mods");
    if (what == "hud") {
      // close any page first, so the capture is the HUD rather than whatever was being tested
      ConfigPage.Open?.Close();
      Hud.HidePieceSelection();
      // Settings is looked up directly here, because backing out needs the instance.
      var s = UnityEngine.Object.FindFirstObjectByType<Settings>();
      if (s != null) s.OnBack();
      if (Menu.IsVisible()) Menu.instance.Hide();
      if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
      if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
    }
    // Every request that reaches here schedules a capture seven Ticks later. That includes the
    // ones rewritten to "inventory" or "asis" and any text that matched nothing.
    _wait = 6;
  }

  static void Capture() {
    var dir = Path.Combine(_dir, "shots");
    Directory.CreateDirectory(dir);
    // The next number is one past the highest existing shot number, so shot-3 and shot-7 give
    // shot-8. A suffix that does not parse counts as 0, and an empty folder starts at 1.
    int n = Directory.GetFiles(dir, "shot-*.png").Select(f => {
      // Substring(5) drops the "shot-" prefix before parsing.
      int v; return int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(5), out v) ? v : 0;
    }).DefaultIfEmpty(0).Max() + 1;
    string path = Path.Combine(dir, $"shot-{n}.png");
    UnityEngine.ScreenCapture.CaptureScreenshot(path);
    // Files are ordered newest first by write time, and all but the first five are deleted.
    foreach (var old in Directory.GetFiles(dir, "shot-*.png").OrderByDescending(File.GetLastWriteTimeUtc).Skip(5))
      File.Delete(old);
    Log.Info("dev shot -> " + path);
  }
}
