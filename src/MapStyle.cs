using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PriteVel.Theme;

namespace PriteVel {
/// <summary>The world map: a side window for its controls, the map art kept clear, and knotwork
/// corners on the window. The map art lives in <c>m_largeRoot</c>, every other child of which
/// is hidden, so one dim panel holds back the game behind the map.</summary>
internal static class MapStyle {
 static Minimap _for;
 static ThemeData _t;
 static readonly Ledger _l = new Ledger();

 // The window and the map inside it, in reference pixels.
 const float WX = 40, WY = 30, WW = 1840, WH = 1000;
 const float Side = 320, Bar = 44;
 const float MX = 360, MY = 30, MW = 1520, MH = 956;
 const float AddH = 204;
 const float ChipW = 142; // two columns of chips fit the sidebar

 static int _newKind;
 static Minimap.PinData _kindedPin;
 static TextMeshProUGUI _sub, _pinCount, _cursorBiome, _cursorXY, _scaleText, _allBtn;
 static RectTransform _cursor, _list, _scaleBar, _window, _card;
 static TMP_InputField _search;
 static RectTransform _pinsLabel, _pinsView, _addCard, _nameField, _cone;
 static RectTransform _portalTip;
 static TextMeshProUGUI _tipName, _tipTo;
 static RectTransform _groupCard, _groupRows;
 static TextMeshProUGUI _groupTitle;
 static TextMeshProUGUI _undo;
 static Minimap.PinData _sel;
 /// <summary>The pin picked on the map (drawn at 1.25×), or null.</summary>
 internal static Minimap.PinData Picked => _sel;
 static string _chipKey;
 static ValueTuple<Image, RectTransform> _swPublic, _swShared;
 static string _listKey;
 static RectTransform _coneSmall;
 static Minimap.PinData _tipFor;
 static float _tipNext;
 static string _q = "";

 static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
  AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
 static readonly AccessTools.FieldRef<Minimap, bool[]> Visible =
  AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");
 static readonly AccessTools.FieldRef<Minimap, bool> PinUpdate =
  AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
 static readonly AccessTools.FieldRef<Minimap, Vector3> Offset =
  AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");
  static readonly AccessTools.FieldRef<Minimap, Minimap.PinType> Selected =
  AccessTools.FieldRefAccess<Minimap, Minimap.PinType>("m_selectedType");
  static readonly AccessTools.FieldRef<Minimap, bool> SharedOn =
  AccessTools.FieldRefAccess<Minimap, bool>("m_showSharedMapData");
  static readonly AccessTools.FieldRef<Minimap, System.Collections.BitArray> Explored =
  AccessTools.FieldRefAccess<Minimap, System.Collections.BitArray>("m_explored");
  static readonly AccessTools.FieldRef<Minimap, System.Collections.BitArray> ExploredOthers =
  AccessTools.FieldRefAccess<Minimap, System.Collections.BitArray>("m_exploredOthers");
  static readonly MethodInfo ToPixel = AccessTools.Method(typeof(Minimap), "WorldToPixel");
  // ScreenToWorldPoint maps a point on the large map to its world position.
  static readonly MethodInfo ToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
  // Pin type selection and icon lookup.
  static readonly MethodInfo SelectIcon = AccessTools.Method(typeof(Minimap), "SelectIcon");
  static readonly MethodInfo SpriteOf = AccessTools.Method(typeof(Minimap), "GetSprite");
  static readonly MethodInfo ToggleFilter = AccessTools.Method(typeof(Minimap), "ToggleIconFilter");

  // The filter chips: the vanilla pin types, plus the custom kinds. These only show or hide.
  static readonly List<ValueTuple<string, Minimap.PinType[], int>> Kinds = BuildKinds();
  static List<ValueTuple<string, Minimap.PinType[], int>> BuildKinds() {
   var kinds = new List<ValueTuple<string, Minimap.PinType[], int>> {
    ("Fire", new Minimap.PinType[] { Minimap.PinType.Icon0 }, 0),
    ("House", new Minimap.PinType[] { Minimap.PinType.Icon1 }, 0),
    ("Hammer", new Minimap.PinType[] { Minimap.PinType.Icon2 }, 0),
    ("Pin", new Minimap.PinType[] { Minimap.PinType.Icon3 }, 0),
    ("Portal", new Minimap.PinType[] { Minimap.PinType.Icon4 }, 0)
   };
   for (int i = 0; i < PinKinds.Names.Length; i++)
    kinds.Add((PinKinds.Names[i], new Minimap.PinType[] { Minimap.PinType.Icon3 }, i + 1));
   kinds.Add(("Boss", new Minimap.PinType[] { Minimap.PinType.Boss }, 0));
   kinds.Add(("Hildir", new Minimap.PinType[] {
    Minimap.PinType.Hildir1, Minimap.PinType.Hildir2, Minimap.PinType.Hildir3 }, 0));
   kinds.Add(("Death", new Minimap.PinType[] { Minimap.PinType.Death }, 0));
   kinds.Add(("Bed", new Minimap.PinType[] { Minimap.PinType.Bed }, 0));
   kinds.Add(("Vehicles", MapMarks.VehicleTypes, 0));
   kinds.Add(("Bounties", MapMarks.BountyTypes, 0));
   kinds.Add(("Treasure", MapMarks.TreasureTypes, 0));
   kinds.Add(("Players", new Minimap.PinType[] { Minimap.PinType.Player }, 0));
   return kinds;
  }
   // Add to map: the only types a player adds themselves, each with a kind where
   // one applies.
   static readonly List<ValueTuple<Minimap.PinType, int>> NewTypes = BuildNew();
   static List<ValueTuple<Minimap.PinType, int>> BuildNew() {
    var names = new List<ValueTuple<Minimap.PinType, int>> {
     (Minimap.PinType.Icon0, 0), (Minimap.PinType.Icon1, 0),
     (Minimap.PinType.Icon2, 0), (Minimap.PinType.Icon3, 0),
     (Minimap.PinType.Icon4, 0)
    };
    for (int i = 0; i < PinKinds.Names.Length; i++)
     names.Add((Minimap.PinType.Icon3, i + 1));
    return names;
   }
  static readonly List<ValueTuple<Image, Image, TextMeshProUGUI, TextMeshProUGUI, Image, int>> _chips =
   new List<ValueTuple<Image, Image, TextMeshProUGUI, TextMeshProUGUI, Image, int>>();
  static readonly List<ValueTuple<Image, Minimap.PinType, int>> _newPin =
   new List<ValueTuple<Image, Minimap.PinType, int>>();

  // The backup of every pin removed, newest last: what AddPin needs to restore the pin,
  // plus its custom kind.
  internal static readonly List<ValueTuple<Vector3, Minimap.PinType, string, bool, long, PlatformUserID, int>> Removed =
   new List<ValueTuple<Vector3, Minimap.PinType, string, bool, long, PlatformUserID, int>>();
  // The pin being named in the add-pin dialog.
  static readonly AccessTools.FieldRef<Minimap, Minimap.PinData> NamePin =
   AccessTools.FieldRefAccess<Minimap, Minimap.PinData>("m_namePin");
   internal static bool AppliedTo(Minimap m) { return _for == m && m != null; }

   // Drop every reference to the map and the pins it held, so a new apply starts clean.
   internal static void Restore() {
    MapMarks.Clear();
    MapClusters.Clear();
    _cardGroup = null;
    _l.Undo();
    _for = null;
    _chips.Clear();
    _newPin.Clear();
    _listKey = _chipKey = null;
    _sel = null;
  }

  internal static void Apply(ThemeData t) {
   var m = Minimap.instance;
   if (m == null || m.m_largeRoot == null) return;
   Restore();
   _for = m;
   _t = t;
   var large = (RectTransform)m.m_largeRoot.transform;

   _l.Rect(large, r => { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
    r.offsetMin = r.offsetMax = Vector2.zero; });
   _l.Off(large.GetComponent<Graphic>());
   foreach (Transform child in large) {
    string n = child.name;
    // The map, its click catcher, the crosshair, the name field and the pin names stay.
    if (n == "map" || n == "OutsideMapClick" || n == "GamepadCrosshair"
     || n == "NameField" || child == m.m_pinNameRootLarge) continue;
    var g = child.GetComponent<CanvasGroup>() ?? _l.Added(child.gameObject.AddComponent<CanvasGroup>());
    float a = g.alpha;
    bool rc = g.blocksRaycasts, ia = g.interactable;
    _l.Do(() => { g.alpha = 0f; g.blocksRaycasts = false; g.interactable = false; },
          () => { if (g != null) { g.alpha = a; g.blocksRaycasts = rc; g.interactable = ia; } });
   }

   if (Cfg.MapZoomIn.Value > 1) {
    float minZoom = m.m_minZoom;
    _l.Do(() => m.m_minZoom = minZoom / Cfg.MapZoomIn.Value,
          () => { if (m != null) m.m_minZoom = minZoom; });
   }

   var dim = Kit.Img(large, "elrivia-dim", null, new Color(0.02f, 0.02f, 0.024f, 0.6f), true);
   _l.Own(dim); Kit.Fill(dim.rectTransform, 0); dim.transform.SetSiblingIndex(1);

   // The fog is darkened so unexplored land fades into the dark. A texture that is not
   // the game's fog_layer is swapped for it before darkening.
   var mat = m.m_mapImageLarge.material;
   if (mat != null && mat.HasProperty("_FogLayerTex")
    && mat.GetTexture("_FogLayerTex") is Texture fog0) {
    if (fog0.name != "fog_layer") {
     foreach (var tex in Resources.FindObjectsOfTypeAll<Texture2D>())
      if (tex.name == "fog_layer") { fog0 = tex; break; }
    }
    var dark = Darken(fog0, new Color(0.27f, 0.30f, 0.40f)); // blue teal, not parchment
    _l.Do(() => mat.SetTexture("_FogLayerTex", dark),
          () => { if (mat != null) mat.SetTexture("_FogLayerTex", fog0);
                  if (dark != null) UnityEngine.Object.Destroy(dark); });
   }

   var (win, inner) = Kit.Box(large, "elrivia-window", C(t.glass), C(t.glassLine), 14);
   _l.Own(win); _window = Kit.At(win.rectTransform, WX, WY, WW, WH);
   win.transform.SetSiblingIndex(2); win.raycastTarget = true;

   // The map art and its name tags sit right of the sidebar, above the hint strip.
   var artFrame = (RectTransform)m.m_mapImageLarge.transform;
   _l.Rect(artFrame, r => Kit.At(r, MX, MY, MW, MH));
   _l.Rect(m.m_pinNameRootLarge, r => Kit.At(r, MX, MY, MW, MH));
   // The sidebar pane and divider, the hint strip, and the window's corner knotwork.
   Kit.At(Kit.Img(_window, "Sep", null, C(t.line2), true).rectTransform, Side, 0, 1, WH);
   Kit.At(Kit.Img(_window, "BarLine", null, C(t.line2), true).rectTransform, Side, MH, MW, 1);
   Sidebar(_window, t);
   Overlay(large, t);
   HintBar(_window, t);

   var knot = Kit.Node(large, "elrivia-knotwork"); _l.Own(knot); Kit.Fill(knot);
   Knots.Corners(win, inner, 14, C(t.accent), knot);

   NameField(large, t);
   Cone(m, t);
  }
  static Texture2D Darken(Texture src, Color k) {
   var tmp = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
   var prev = RenderTexture.active;
   Graphics.Blit(src, tmp);
   RenderTexture.active = tmp;
   var dst = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) {
    name = "elrivia-fog", wrapMode = src.wrapMode, filterMode = src.filterMode
   };
   dst.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
   RenderTexture.active = prev;
   RenderTexture.ReleaseTemporary(tmp);
   var px = dst.GetPixels32();
   for (int i = 0; i < px.Length; i++) {
    var c = px[i];
    px[i] = new Color32((byte)(c.r * k.r), (byte)(c.g * k.g), (byte)(c.b * k.b), c.a);
   }
   dst.SetPixels32(px);
   dst.Apply(true, true);
   return dst;
  }

  static void Sidebar(RectTransform w, ThemeData t) {
   var title = Kit.Text(w, "Title", "World map", Fonts.Norse, 21, Color.white);
   Kit.At(title.rectTransform, 15, 16, 120, 22);
   _sub = Kit.Text(w, "Sub", "", Fonts.Medium, 12, C(t.mute));
   Kit.At(_sub.rectTransform, 15 + Kit.W(title) + 8, 18, 160, 20);

   // Search above the list filters the pins by name.
   Pages.T = Pages.T ?? t;
   _search = Pages.Search(Kit.At(Kit.Node(w, "elrivia-search"), 0, 0, Side, 90f),
    "Search pins", 15, 46, 290f, q => { _q = (q ?? "").Trim().ToLowerInvariant(); _listKey = null; });

   var show = Kit.Text(w, "Show", "SHOW", Fonts.Mono, 10, C(t.mute));
   show.characterSpacing = 8; Kit.At(show.rectTransform, 15, 92, 100, 16);
   _allBtn = Kit.Text(w, "All", "NONE", Fonts.Mono, 10, C(t.accent));
   _allBtn.alignment = TextAlignmentOptions.MidlineRight;
   Kit.At(_allBtn.rectTransform, 205, 90, 100, 20);
   _allBtn.raycastTarget = true;
   _allBtn.gameObject.AddComponent<Button>().onClick.AddListener(() => {
    bool any = AnyShown();
    for (int i = 0; i < Kinds.Count; i++) SetShown(i, !any);
   });

   for (int i = 0; i < Kinds.Count; i++) {
    int k = i;
    var (box, inner) = Kit.Box(w, "Chip " + Kinds[i].Item1, C(t.raised), C(t.line2), 7);
    Kit.At(box.rectTransform, 15, 112, ChipW, 30); box.raycastTarget = true;
    box.gameObject.AddComponent<Button>().onClick.AddListener(() => SetShown(k, !Shown(k)));
    // A custom kind keeps its own icon; the cart's icon is read from its prefab.
    var icon = Kit.Img(box.rectTransform, "I",
     Kinds[i].Item3 > 0 ? PinKinds.Icon(Kinds[i].Item3)
      : Kinds[i].Item2[0] == MapMarks.Vehicle
       ? ZNetScene.instance?.GetPrefab("Cart")?.GetComponent<Piece>()?.m_icon
      : Sprite(Kinds[i].Item2[0]), Color.white, false);
    Kit.At(icon.rectTransform, 10, 7, 16, 16); icon.preserveAspect = true;
    var name = Kit.Text(box.rectTransform, "N", Kinds[i].Item1, Fonts.Medium,
     12.5f, Color.white);
    Kit.At(name.rectTransform, 32, 0, 70, 30); name.alignment = TextAlignmentOptions.MidlineLeft;
    var cnt = Kit.Text(box.rectTransform, "C", "", Fonts.Mono, 10.5f, C(t.mute));
    Kit.At(cnt.rectTransform, 94, 0, 38, 30); cnt.alignment = TextAlignmentOptions.MidlineRight;
    _chips.Add(new ValueTuple<Image, Image, TextMeshProUGUI, TextMeshProUGUI, Image, int>(inner, box, name, cnt, icon, k));
   }

   var pins = Kit.Text(w, "Pins", "PINS", Fonts.Mono, 10, C(t.mute));
   pins.characterSpacing = 8; _pinsLabel = pins.rectTransform;
   _pinCount = Kit.Text(pins.rectTransform, "PinCount", "", Fonts.Mono, 10, C(t.mute));
   _pinCount.alignment = TextAlignmentOptions.MidlineRight;
   Kit.At(_pinCount.rectTransform, 190, -2, 100, 20);

   var view = Kit.Node(w, "PinList"); _pinsView = view;
   view.gameObject.AddComponent<RectMask2D>();
   view.gameObject.AddComponent<Image>().color = Color.clear;
   _list = Kit.Node(view, "Content");
   _list.anchorMin = new Vector2(0, 1); _list.anchorMax = Vector2.one;
   _list.pivot = new Vector2(.5f, 1); _list.anchoredPosition = Vector2.zero;
   var scroll = view.gameObject.AddComponent<ScrollRect>();
   scroll.content = _list; scroll.horizontal = false; scroll.scrollSensitivity = Kit.ScrollSpeed;
   scroll.movementType = ScrollRect.MovementType.Clamped;

   LayoutChips(new bool[Kinds.Count]); // sizes the list; rebuilt as pins appear
  }

  // The chips of the kinds that exist, in two columns, with the pin list below them.
  static void LayoutChips(bool[] has) {
   int shown = 0;
   foreach (var c in _chips) {
    bool on = has[c.Item6] || Kinds[c.Item6].Item1 == "Players"; // you are always somewhere
    // A chip that shows gets its icon if it has none yet.
    if (on && c.Item5.sprite == null && Kinds[c.Item6].Item3 == 0)
     c.Item5.sprite = Sprite(Kinds[c.Item6].Item2[0]);
    c.Item2.gameObject.SetActive(on);
    if (!on) continue;
    Kit.At(c.Item2.rectTransform, 15 + (shown % 2) * 148, 112 + (shown / 2) * 35, ChipW, 30);
    shown++;
   }
   float y = 112 + ((shown + 1) / 2) * 35 + 8;
   Kit.At(_pinsLabel, 15, y, 290f, 16);
   Kit.At(_pinsView, 0, y + 22, Side, WH - y - 30);
  }

  // Whether a chip's pins are shown.
  static bool Shown(int i) {
   var kind = Kinds[i];
   var types = kind.Item2; int custom = kind.Item3;
   if (custom > 0) return !PinKinds.Hidden.Contains(custom);
   var vis = Visible.Invoke(_for);
   return vis != null && (int)types[0] >= 0 && (int)types[0] < vis.Length && vis[(int)types[0]];
  }
  static bool AnyShown() {
   for (int i = 0; i < Kinds.Count; i++) if (Shown(i)) return true;
   return false;
  }
  static void SetShown(int i, bool on) {
   var kind = Kinds[i];
   var types = kind.Item2; int custom = kind.Item3;
   if (custom > 0) {
    if (on) PinKinds.Hidden.Remove(custom); else PinKinds.Hidden.Add(custom);
   } else {
    var vis = Visible.Invoke(_for);
    if (vis == null) return;
    foreach (var t in types)
     if ((int)t >= 0 && (int)t < vis.Length && vis[(int)t] != on) {
      // Bounty and treasure pins go through the game's own filter toggle.
      if (t == MapMarks.BountyTypes[0] || t == MapMarks.TreasureTypes[0])
       ToggleFilter.Invoke(_for, new object[] { t });
      else vis[(int)t] = on;
     }
   }
   PinUpdate.Invoke(_for) = true; _listKey = null;
  }

  static Sprite Sprite(Minimap.PinType ty) {
   return (int)ty < 0 ? null : SpriteOf.Invoke(_for, new object[] { ty }) as Sprite;
  }

  // The sidebar lists pins, not players, pings, shouts, events or vehicles.
  static bool Listed(Minimap.PinData p) {
   return p.m_type != MapMarks.Vehicle
    && p.m_type != Minimap.PinType.Player && p.m_type != Minimap.PinType.Ping
    && p.m_type != Minimap.PinType.Shout && p.m_type != Minimap.PinType.RandomEvent
    && p.m_type != Minimap.PinType.EventArea && p.m_type != Minimap.PinType.None;
  }
  // An unnamed pin shows its type. A local pin's name is localized; a shared pin's or a
  // portal's name is shown plain.
  static string NameOf(Minimap.PinData p) {
   if (string.IsNullOrEmpty(p.m_name)) return TypeName(p);
   return p.m_ownerID == 0 && !MapMarks.IsPortal(p)
    ? Localization.instance.Localize(p.m_name) : Kit.Plain(p.m_name);
  }
  static string TypeName(Minimap.PinData p) {
   int custom = PinKinds.Of(p);
   if (custom > 0) return PinKinds.Names[custom - 1];
   // The chip's own name for the type, so a Boss pin reads "Boss" rather than a code.
   foreach (var kind in Kinds)
    foreach (var t in kind.Item2)
     if (t == p.m_type) return kind.Item1;
   return p.m_type.ToString();
  }
  static void TickList(Player me) {
   var pins = Pins.Invoke(_for); var vis = Visible.Invoke(_for);
   var at = me != null ? me.transform.position : Vector3.zero;
   string key = pins.Count + "|" + _q + "|" + Mathf.RoundToInt(at.x / 20) + "," + Mathf.RoundToInt(at.z / 20)
    + "|" + string.Join("", Array.ConvertAll(vis, v => v ? "1" : "0"));
   foreach (var p in pins) { if (p.m_checked) key += "c"; key += "/" + p.m_name; } // crossing off or naming changes the rows
   // The selection and the hidden kinds are part of the key too.
   key += "|" + (_sel != null ? _sel.GetHashCode() : 0) + "|" + string.Join(",", PinKinds.Hidden);
   if (key == _listKey) return;
   _listKey = key;

   // The count covers every listed pin; the rows are capped below.
   var buf = new List<ValueTuple<Minimap.PinData, string, float>>();
   int declared = 0;
   foreach (var p in pins) {
    if (!Listed(p)) continue;
    declared++;
    int ck = PinKinds.Of(p);
    if ((int)p.m_type >= vis.Length || !vis[(int)p.m_type]) continue;
    if (ck > 0 && PinKinds.Hidden.Contains(ck)) continue;
    string name = NameOf(p);
    if (_q.Length > 0 && !name.Replace("\u200B", "").ToLowerInvariant().Contains(_q)) continue;
    buf.Add(new ValueTuple<Minimap.PinData, string, float>(p, name, Utils.DistanceXZ(at, p.m_pos)));
   }
   buf.Sort((a, b) => a.Item3.CompareTo(b.Item3));
   _pinCount.text = declared.ToString();
   // The box carries the count, shown before anything is typed into it.
   if (_search != null && _search.placeholder is TMP_Text h) h.text = $"Search {declared} pins";
   foreach (Transform c in _list) UnityEngine.Object.Destroy(c.gameObject);
   const float RowH = 35, W = 296;
   float y = 0;
   // Past a few hundred rows the sidebar gets slow, so it stays capped (the search still finds the rest).
   int cap = Mathf.Min(buf.Count, 300);
   for (int i = 0; i < cap; i++) {
    var (p, name, dist) = buf[i];
    bool sel = p == _sel;
    var b = Kit.Img(_list, "Row", Kit.Rounded(8), Color.white, true);
    Kit.At(b.rectTransform, 10, y, W, RowH); b.raycastTarget = true;
    var btn = b.gameObject.AddComponent<Button>();
    // Quiet at rest, as the chips are: the boxes read as noise against the parchment.
    var cb = ColorBlock.defaultColorBlock;
    cb.normalColor = sel ? C(_t.accentSoft) : Color.clear;
    cb.highlightedColor = new Color(1, 1, 1, 0.06f);
    cb.pressedColor = new Color(1, 1, 1, 0.10f);
    cb.selectedColor = Color.clear;
    btn.colors = cb;
    btn.onClick.AddListener(() => FlyTo(p));
    // A crossed-off pin dims, the icon more than the name: clearly done, still findable.
    float al = p.m_checked ? 0.45f : 1f;
    var ic = Kit.Img(b.rectTransform, "I", p.m_icon, new Color(1, 1, 1, al), false);
    Kit.At(ic.rectTransform, 10, 8, 19, 19); ic.preserveAspect = true;
    bool un = string.IsNullOrEmpty(p.m_name);
    var nm = Kit.Text(b.rectTransform, "N", name, Fonts.Medium, 13.5f, un ? C(_t.mute) : new Color(1f, 1f, 1f, p.m_checked ? .5f : 1f));
    if (un) nm.fontStyle = FontStyles.Italic;
    nm.alignment = TextAlignmentOptions.MidlineLeft;
    nm.overflowMode = TextOverflowModes.Ellipsis;
    float npw = Mathf.Min(Kit.W(nm), 170f);
    Kit.At(nm.rectTransform, 38, 0, npw + 2f, RowH);
    // Shared pins carry a badge.
    if (p.m_ownerID != 0) {
     var (bshare, _) = Kit.Box(b.rectTransform, "Shared",
      new Color(.36f, .55f, 1f, .12f), new Color(.36f, .55f, 1f, .6f), 3);
     Kit.At(bshare.rectTransform, 38 + npw + 6, 11, 50, 14);
     var shareTx = Kit.Text(bshare.rectTransform, "T", "SHARED", Fonts.Mono, 8.5f,
      new Color(.55f, .7f, 1f));
     shareTx.alignment = TextAlignmentOptions.Center;
     Kit.Fill(shareTx.rectTransform);
    }
    // A portal shows how far its linked portal is.
    if (MapMarks.IsPortal(p)) {
     var peers = MapMarks.LinkedTo(p);
     float lx = 38 + npw + (p.m_ownerID != 0 ? 62 : 6); // after the shared badge when there is one
     var lb = Kit.Text(b.rectTransform, "Link",
      peers.Count > 0 ? "→ " + Km(Utils.DistanceXZ(p.m_pos, peers[0].m_pos)) : "not linked",
      Fonts.Medium, 11.5f, peers.Count > 0 ? C(_t.accent) : C(_t.mute));
     lb.alignment = TextAlignmentOptions.MidlineLeft;
     lb.overflowMode = TextOverflowModes.Ellipsis;
     Kit.At(lb.rectTransform, lx, 0, Mathf.Max(20, 212 - lx), RowH);
    }
    b.gameObject.AddComponent<RowHover>().Pin = p;
    var dl = Kit.Text(b.rectTransform, "D", dist >= 10000 ? $"{dist / 1000f:0.0} km" : $"{dist:0} m", Fonts.Mono, 11, C(_t.mute));
    dl.alignment = TextAlignmentOptions.MidlineRight;
    Kit.At(dl.rectTransform, 216, 0, 70, RowH);
    y += RowH;
   }
   if (buf.Count > cap) {
    var more = Kit.Text(_list, "More", $"+{buf.Count - cap} more · search to narrow", Fonts.Medium, 12, C(_t.mute));
    Kit.At(more.rectTransform, 20, y + 6, 260, 20); y += 32;
   }

   var none = buf.Count == 0
    ? Kit.Text(_list, "None", _q.Length > 0 ? $"No pin matches “{_q}”." : "No pins to show.",
       Fonts.Medium, 12.5f, C(_t.mute))
    : null;
   if (none != null) { Kit.At(none.rectTransform, 20, 8, 270, 20); y = 40; }
   _list.sizeDelta = new Vector2(0, y + 10);
  }

  // Centre the map on the pin and select it.
  static void FlyTo(Minimap.PinData p) {
   var me = Player.m_localPlayer; if (me == null) return;
   var d = p.m_pos - me.transform.position; d.y = 0;
   Offset.Invoke(_for) = d;
   PinUpdate.Invoke(_for) = true;
   _sel = p;
   _listKey = null; // rebuild so the clicked row can light up
  }

  static void Overlay(RectTransform large, ThemeData t) {
   var overlay = _l.Own(Kit.Node(large, "elrivia-overlay")); Kit.Fill(overlay);
   overlay.SetAsLastSibling();

   // One card for a cluster of pins; rows rebuild each open.
   var (back, glass) = Kit.Box(overlay, "GroupCard", C(t.glass), C(t.glassLine), 10);
   _groupCard = back.rectTransform; back.raycastTarget = true;
   _groupCard.anchorMin = _groupCard.anchorMax = _groupCard.pivot = new Vector2(0, 1);
   _groupTitle = Kit.Text(_groupCard, "T", "", Fonts.Mono, 10, C(t.mute));
   _groupTitle.characterSpacing = 6;
   Kit.At(_groupTitle.rectTransform, 14, 10, 240, 16) ;
   _groupRows = Kit.At(Kit.Node(_groupCard, "Rows"), 0, 30, 280, 10);
   _groupCard.gameObject.SetActive(false);

   // Portal card: the portal's name and where it leads.
   var (tip, _) = Kit.Box(overlay, "PortalTip", C(t.glass), C(t.glassLine), 8);
   _portalTip = tip.rectTransform;
   _portalTip.anchorMin = _portalTip.anchorMax = _portalTip.pivot = new Vector2(0, 1);
   _tipName = Kit.Text(_portalTip, "N", "", Fonts.Bold, 13, Color.white);
   Kit.At(_tipName.rectTransform, 12, 8, 260, 20); _tipName.alignment = TextAlignmentOptions.MidlineLeft;
   _tipTo = Kit.Text(_portalTip, "T", "", Fonts.Medium, 12, C(t.accent));
   Kit.At(_tipTo.rectTransform, 12, 28, 260, 18); _tipTo.alignment = TextAlignmentOptions.MidlineLeft;
   _portalTip.gameObject.SetActive(false);

   // A readout of the biome and position under the pointer.
   var (readout, _) = Kit.Box(overlay, "Cursor", C(t.glass), C(t.glassLine), 8);
   _cursor = Kit.At(readout.rectTransform, 376, 46, 250f, 30f);
   var lead = Kit.Text(_cursor, "L", "Under cursor", Fonts.Medium, 11.5f, C(t.mute));
   Kit.At(lead.rectTransform, 12, 0, 90, 30); lead.alignment = TextAlignmentOptions.MidlineLeft;
   _cursorBiome = Kit.Text(_cursor, "B", "", Fonts.Bold, 12f, Color.white);
   _cursorBiome.alignment = TextAlignmentOptions.MidlineLeft;
   _cursorXY = Kit.Text(_cursor, "XY", "", Fonts.Mono, 11.5f, C(t.dim));
   _cursorXY.alignment = TextAlignmentOptions.MidlineLeft;

   // Zoom buttons at the map's right edge.
   ZoomButton(overlay, "+", 48, .7f, t);
   ZoomButton(overlay, "−", 86, 1.4f, t);

   // Centre on yourself.
   var (me, _) = Kit.Box(overlay, "Me", C(t.glass), C(t.glassLine), 8);
   Kit.At(me.rectTransform, 1832, 124, 32, 32);
   me.raycastTarget = true;
   me.gameObject.AddComponent<Button>().onClick.AddListener(() => {
    Offset.Invoke(_for) = Vector3.zero; PinUpdate.Invoke(_for) = true; _sel = null; _listKey = null;
   });
   var meIcon = Kit.Img(me.rectTransform, "I", Sprite(Minimap.PinType.Player), Color.white, false);
   Kit.At(meIcon.rectTransform, 7, 7, 18, 18); meIcon.preserveAspect = true;

   // Scale: a bar and its distance between lines, rebuilt as the zoom changes.
   var (scaleBox, _) = Kit.Box(overlay, "Scale", C(t.glass), C(t.glassLine), 8);
   var scale = Kit.At(scaleBox.rectTransform, 376, 940, 90, 30);
   _scaleBar = Kit.At(Kit.Node(scale, "Bar"), 12, 11, 20, 8);
   var barB = Kit.Img(_scaleBar, "B", null, Color.white, true);
   barB.rectTransform.anchorMin = Vector2.zero; barB.rectTransform.anchorMax = new Vector2(1, 0);
   barB.rectTransform.offsetMin = Vector2.zero; barB.rectTransform.offsetMax = new Vector2(0, 1.5f);
   var barL = Kit.Img(_scaleBar, "L", null, Color.white, true);
   barL.rectTransform.anchorMin = Vector2.zero; barL.rectTransform.anchorMax = new Vector2(0, 1);
   barL.rectTransform.offsetMin = Vector2.zero; barL.rectTransform.offsetMax = new Vector2(1.5f, 0);
   var barR = Kit.Img(_scaleBar, "R", null, Color.white, true);
   barR.rectTransform.anchorMin = new Vector2(1, 0); barR.rectTransform.anchorMax = Vector2.one;
   barR.rectTransform.offsetMin = new Vector2(-1.5f, 0); barR.rectTransform.offsetMax = Vector2.zero;
   _scaleText = Kit.Text(scale, "T", "", Fonts.Mono, 11.5f, Color.white);
   _scaleText.alignment = TextAlignmentOptions.MidlineLeft;

   // Settings card: position sharing, the cartography table's data, pin and name sizes.
   var (card, _) = Kit.Box(overlay, "Card", C(t.glass), C(t.glassLine), 10);
   _card = Kit.At(card.rectTransform, 1574, 830, 290, 140);
   card.raycastTarget = true;
   // The cartography table's icon, read from its prefab.
   var table = ZNetScene.instance != null
    ? ZNetScene.instance.GetPrefab("piece_cartographytable")
      ?.GetComponent<Piece>()?.m_icon : null;
   _swPublic = Switch(_card, Sprite(Minimap.PinType.Player), "Visible to other players", 10,
    () => { var b = _for.m_publicPosition; if (b != null) b.isOn = !b.isOn; }, t);
   _swShared = Switch(_card, table, "Cartography table", 40,
    () => _for.OnToggleSharedMapData(), t);

   SizeSlider(_card, Sprite(Minimap.PinType.Icon3), "Pins", 74,
    Cfg.MapPinSize, 40, 150, t);
   SizeSlider(_card, null, "Names", 104,
    Cfg.MapNameSize, 0, 150, t);
  }

  // A zoom button: each press scales the large map's zoom by k.
  static void ZoomButton(RectTransform o, string label, float y, float k, ThemeData t) {
   var (b, _) = Kit.Box(o, "Zoom", C(t.glass), C(t.glassLine), 8);
   Kit.At(b.rectTransform, 1832, y, 32, 32);
   b.raycastTarget = true;
   b.gameObject.AddComponent<Button>().onClick.AddListener(
    () => { _for.LargeZoom = _for.LargeZoom * k; PinUpdate.Invoke(_for) = true; });
   var lbl = Kit.Text(b.rectTransform, "T", label, Fonts.Bold, 17, Color.white);
   lbl.alignment = TextAlignmentOptions.Center;
   Kit.Fill(lbl.rectTransform);
  }

// Setting rows share a fixed icon lane, the label beside it, the control after a gap.
  static void RowIcon(RectTransform c, Sprite icon, float y) {
   if (icon != null) {
    var ic = Kit.Img(c, "I", icon, Color.white, false);
    Kit.At(ic.rectTransform, 14, y + 6, 16, 16);
    ic.preserveAspect = true;
   } else { // no glyph: a text mark in the icon lane
    var dot = Kit.Text(c, "I", "Aa", Fonts.Bold, 11, C(_t.dim));
    Kit.At(dot.rectTransform, 12, y, 22, 28);
    dot.alignment = TextAlignmentOptions.Center;
   }
  }
  // A switch: the track takes the click, and Paint() places the thumb and colours the track.
  static ValueTuple<Image, RectTransform> Switch(RectTransform c, Sprite icon, string label, float y,
      Action flip, ThemeData t) {
   RowIcon(c, icon, y);
   var lab = Kit.Text(c, "L", label, Fonts.Medium, 12.5f, Color.white);
   Kit.At(lab.rectTransform, 38, y, 200, 28); lab.alignment = TextAlignmentOptions.MidlineLeft;
   var track = Kit.Panel(c, "Sw", C(t.raised), 10);
   Kit.At(track.rectTransform, 238, y + 4, 38, 20); track.raycastTarget = true;
   track.gameObject.AddComponent<Button>().onClick.AddListener(() => flip());
   var thumb = Kit.Img(track.rectTransform, "K", Kit.Circle(), Color.white, false);
   return (track, thumb.rectTransform);
  }

  static void SizeSlider(RectTransform c, Sprite icon, string label, float y,
      ConfigEntry<int> e, int min, int max, ThemeData t) {
   RowIcon(c, icon, y - 2);
   var lab = Kit.Text(c, "L", label, Fonts.Medium, 12.5f, Color.white);
   Kit.At(lab.rectTransform, 38, y, 70, 24);
   lab.alignment = TextAlignmentOptions.MidlineLeft;
   var track = Kit.Panel(c, "Track", new Color(1, 1, 1, .12f), 3);
   Kit.At(track.rectTransform, 104, y + 9, 128, 6);
   track.raycastTarget = true;
   var fill = Kit.Panel(track.rectTransform, "Fill", C(t.accent), 3);
   fill.rectTransform.anchorMin = Vector2.zero;
   fill.rectTransform.anchorMax = new Vector2(Mathf.InverseLerp(min, max, e.Value), 1);
   fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;
   var knob = Kit.Img(Kit.Fill(Kit.Node(track.rectTransform, "Area")), "Handle", Kit.Circle(), Color.white, false);
   knob.rectTransform.sizeDelta = new Vector2(12, 12);
   var val = Kit.Text(c, "V", $"{e.Value}%", Fonts.Mono, 11, Color.white);
   val.alignment = TextAlignmentOptions.MidlineRight;
   Kit.At(val.rectTransform, 236, y, 40, 24);
   var s = track.gameObject.AddComponent<Slider>();
   s.minValue = min; s.maxValue = max; s.wholeNumbers = true;
   s.fillRect = fill.rectTransform; s.handleRect = knob.rectTransform;
   s.transition = Selectable.Transition.None;
   s.value = e.Value;
   s.onValueChanged.AddListener(x => { e.Value = (int)x; val.text = $"{(int)x}%"; });
  }

  // Hints on the left, the undo button after them, Close on the right, in a strip of their own.
  static void HintBar(RectTransform w, ThemeData t) {
   var bar = Kit.At(Kit.Node(w, "Hints"), Side, MH, MW, Bar);
   var left = Kit.Fill(Kit.Node(bar, "Keys")); HintRows.Register(left.gameObject);
   float x0 = 16;
   var pairs = new (string, string)[] {
    ("Double-click", "pin"),    ("Click", "cross off"), ("Right-click", "remove"),
    ("Middle", "ping"),         ("Drag", "move"),       ("Wheel", "zoom")
   };
   foreach (var p in pairs) x0 += HoverCard.Row(left, p.Item1, p.Item2, x0, 11f, t) + 18;
   var (ubox, _) = Kit.Box(bar, "Undo", C(t.raised), C(t.line2), 7);
   Kit.At(ubox.rectTransform, x0 + 6, 8, 92, 28);
   ubox.raycastTarget = true;
   ubox.gameObject.AddComponent<Button>().onClick.AddListener(UndoRemove);
   _undo = Kit.Text(ubox.rectTransform, "T", "", Fonts.Medium, 12, Color.white);
   _undo.alignment = TextAlignmentOptions.Center; Kit.Fill(_undo.rectTransform);
   var closer = Kit.At(Kit.Node(bar, "Close"), 1430, 0, 90, 44);
   HoverCard.Row(closer, "M", "close", 0, 11f, t);
   HintRows.Register(closer.gameObject);
  }

  // Restores the newest removed pin, with its custom kind.
  static void UndoRemove() {
   if (Removed.Count == 0 || _for == null) return;
   var p = Removed[Removed.Count - 1]; Removed.RemoveAt(Removed.Count - 1);
   var pin = _for.AddPin(p.Item1, p.Item2, p.Item3, true, p.Item4, p.Item5, p.Item6);
   if (p.Item7 > 0) PinKinds.Set(pin, p.Item7);
   _listKey = null;
  }

  // The pin-name field, restyled, with a card of pin types and buttons around it.
  static void NameField(RectTransform large, ThemeData t) {
   var nf = _nameField = large.Find("NameField") as RectTransform;
   if (nf == null) return;
   _l.Img(nf.GetComponent<Image>(), Kit.Rounded(8), Color.clear, Image.Type.Sliced);
   var (box, _) = Kit.Box(nf, "elrivia-field", C(t.raised), C(t.line2), 8);
   _l.Own(box); box.raycastTarget = false;
   Kit.Fill(box.rectTransform); box.transform.SetAsFirstSibling();
   foreach (var tx in nf.GetComponentsInChildren<TMP_Text>(true)) {
    _l.Txt(tx, Fonts.Medium, 15f, tx.name == "Placeholder" ? C(t.dim) : Color.white, FontStyles.Normal);
    var a = tx.alignment;
    _l.Do(() => tx.alignment = TextAlignmentOptions.MidlineLeft,
          () => { if (tx != null) tx.alignment = a; });
    if (tx.name == "Placeholder") {
     string was = tx.text;
     _l.Do(() => tx.text = "Name (optional)",
           () => { if (tx != null) tx.text = was; });
    }
   }
   var input = nf.GetComponent<TMP_InputField>();
   if (input != null) {
    var c = input.caretColor; bool cust = input.customCaretColor;
    _l.Do(() => { input.customCaretColor = true; input.caretColor = C(t.accent); },
          () => { if (input != null) { input.customCaretColor = cust; input.caretColor = c; } });
   }
   _l.Rect(nf, r => r.sizeDelta = new Vector2(236, 34));

   var (addBack, _) = Kit.Box(large, "elrivia-addpin", C(t.glass), C(t.glassLine), 10);
   _l.Own(addBack); addBack.raycastTarget = true;
   _addCard = addBack.rectTransform;
   _addCard.anchorMin = _addCard.anchorMax = nf.anchorMin;
   _addCard.pivot = new Vector2(.5f, 1);
   _addCard.sizeDelta = new Vector2(260, AddH);
   // The field goes last so it draws above the window and the knotwork; the card right under it.
   int fi = nf.GetSiblingIndex();
   _l.Do(() => nf.SetAsLastSibling(), () => { if (nf != null) nf.SetSiblingIndex(fi); });
   _addCard.SetSiblingIndex(nf.GetSiblingIndex());

   for (int i = 0; i < NewTypes.Count; i++) {
    var kind = NewTypes[i];
    var ty = kind.Item1; int k = kind.Item2;
    var b = Kit.Img(_addCard, "Type " + i, Kit.Rounded(7), Color.clear, true);
    Kit.At(b.rectTransform, 12 + (i % 5) * 48, 52 + (i / 5) * 36, 44, 32);
    b.raycastTarget = true;
    b.gameObject.AddComponent<Button>().onClick.AddListener(() => SetNewType(ty, k));
    var ic = Kit.Img(b.rectTransform, "I", k > 0 ? PinKinds.Icon(k) : Sprite(ty), Color.white, false);
    Kit.At(ic.rectTransform, 12, 6, 20, 20); ic.preserveAspect = true;
    _newPin.Add(new ValueTuple<Image, Minimap.PinType, int>(b, ty, k));
   }
   CardButton(_addCard, "Cancel", 12, C(t.raised), Color.white, () => {
    var junk = NamePin.Invoke(_for); if (junk != null) _for.RemovePin(junk);
    _for.OnPinTextEntered("");
   });
   CardButton(_addCard, "Add pin", 134, C(t.accent), new Color(.03f, .10f, .06f), () => {
    var field = _nameField.GetComponent<TMP_InputField>();
    _for.OnPinTextEntered(field != null ? field.text : "");
   });
   _addCard.gameObject.SetActive(false);
  }

  static void CardButton(RectTransform c, string label, float x, Color fill, Color text, Action click) {
   var b = Kit.Panel(c, label, fill, 8);
   Kit.At(b.rectTransform, x, 162, 114, 30); b.raycastTarget = true;
   b.gameObject.AddComponent<Button>().onClick.AddListener(() => click());
   var t = Kit.Text(b.rectTransform, "T", label, Fonts.Bold, 12.5f, text);
   t.alignment = TextAlignmentOptions.Center; Kit.Fill(t.rectTransform);
  }

  // Picks the type and custom kind for the pin being added, and applies them to that pin.
  static void SetNewType(Minimap.PinType ty, int kind) {
   SelectIcon.Invoke(_for, new object[] { ty });
   _newKind = kind;
   var pen = NamePin.Invoke(_for);
   if (pen == null) return;
   pen.m_type = ty;
   pen.m_icon = Sprite(ty);
   if (pen.m_iconElement != null) pen.m_iconElement.sprite = pen.m_icon;
   PinKinds.Set(pen, kind);
   PinUpdate.Invoke(_for) = true;
  }

  static void Cone(Minimap m, ThemeData t) {
   var marker = m.m_largeMarker;
   if (marker == null) return;
   // Cones left over on either map are removed first.
   foreach (var sheet in new[] { marker.parent,
     m.m_smallMarker != null ? m.m_smallMarker.parent : null })
    if (sheet != null)
     foreach (Transform child in sheet)
      if (child.name == "elrivia-cone") UnityEngine.Object.Destroy(child.gameObject);
   var cone = Kit.Img(marker.parent, "elrivia-cone", ConeSprite(), Color.white, false);
   _l.Own(cone); cone.raycastTarget = false;
   _cone = cone.rectTransform;
   _cone.anchorMin = _cone.anchorMax = marker.anchorMin;
   // Pivot on the base, so the fan opens upward from the player dot rather than
   // straddling it.
   _cone.pivot = new Vector2(.5f, 0f);
   _cone.sizeDelta = new Vector2(120, 90);
   _cone.SetSiblingIndex(marker.GetSiblingIndex());

   // The same fan on the small map, brighter and smaller, on its marker.
   var sm = m.m_smallMarker;
   if (sm == null) return;
   var smConeS = Kit.Img(sm.parent, "elrivia-cone", ConeSprite(true), Color.white, false);
   _l.Own(smConeS); smConeS.raycastTarget = false;
   _coneSmall = smConeS.rectTransform;
   _coneSmall.anchorMin = _coneSmall.anchorMax = sm.anchorMin;
   _coneSmall.pivot = new Vector2(.5f, 0f);
   _coneSmall.sizeDelta = new Vector2(70, 52);
   _coneSmall.anchoredPosition = sm.anchoredPosition;
   _coneSmall.SetSiblingIndex(sm.GetSiblingIndex());
  }

  static Sprite _coneSprite;
  // The fan, drawn once per strength.
  static Sprite _coneStrong; // the brighter fan for the small map
  static Sprite ConeSprite(bool strong = false) {
   if (!strong && _coneSprite != null) return _coneSprite;
   if (strong && _coneStrong != null) return _coneStrong;
   const int W = 128, H = 96; float a = strong ? .42f : .16f;
   // Opacity eases toward the rim and the edges of the fan.
   var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
   var px = new Color32[W * H]; float half = 35f * Mathf.Deg2Rad;
   for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) {
    float dx = x - W / 2f + .5f, dy = y + .5f;
    float r = Mathf.Sqrt(dx * dx + dy * dy) / H;
    float ang = Mathf.Abs(Mathf.Atan2(dx, dy));
    float k = r > 1 || ang > half ? 0
     : a * (1 - r) * (1 - r) * Mathf.Clamp01((half - ang) / .12f);
    px[y * W + x] = new Color32(255, 255, 255, (byte)(k * 255));
   }
   tex.SetPixels32(px); tex.Apply(false, true);
   var s = UnityEngine.Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(.5f, 0));
   if (strong) _coneStrong = s; else _coneSprite = s;
   return s;
  }
  #region Per-frame synchronisation
  static float _nextList; // the pin list rebuild's 0.5 s clock
  internal static void Tick() {
   // The small cone tracks its marker, which carries the orientation.
   if (_coneSmall != null && _for != null && _for.m_smallMarker != null) {
    _coneSmall.localRotation = _for.m_smallMarker.localRotation;
    _coneSmall.anchoredPosition = _for.m_smallMarker.anchoredPosition;
   }
   var m = _for;
   if (m == null || m.m_mode != Minimap.MapMode.Large || _window == null) return;
   var t = _t; var me = Player.m_localPlayer; var env = EnvMan.instance;
   if (env != null) {
    float f = env.GetDayFraction();
    _sub.text = $"Day {env.GetDay()} · {(int)(f * 24):00}:{((int)(f * 1440) % 60):00}";
   }

   // Pointer readout: the biome and world position under the cursor.
   var rect = (RectTransform)m.m_mapImageLarge.transform;
   Vector3 ptr = ZInput.pointerPosition;
   bool over = RectTransformUtility.RectangleContainsScreenPoint(rect, ptr);
   if (_cursor.gameObject.activeSelf != over) _cursor.gameObject.SetActive(over);
   if (over) {
    var wp = (Vector3)ToWorld.Invoke(m, new object[] { ptr });
    var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(wp) : Heightmap.Biome.None;
    // Unexplored land does not give its biome away.
    _cursorBiome.text = Known(m, wp) ? Localization.instance.Localize("$biome_" + biome.ToString().ToLowerInvariant()) : "Unknown";
    _cursorXY.text = $"{wp.x:0}, {wp.z:0}";
    float bw = Kit.W(_cursorBiome), xw = Kit.W(_cursorXY);
    Kit.At(_cursorBiome.rectTransform, 98, 0, bw + 4, 30);
    Kit.At(_cursorXY.rectTransform, 98 + bw + 10, 0, xw + 4, 30);
    _cursor.sizeDelta = new Vector2(98 + bw + 10 + xw + 14, 30);
   }

   // Scale: the first round step whose bar is at least 40 px long. The texture size and
   // pixel size read from the map itself, so the bar tracks whatever the zoom settled on.
   float mapW = m.m_mapImageLarge.uvRect.width * m.m_textureSize * m.m_pixelSize;
   float unit = rect.rect.width / Mathf.Max(1f, mapW); // units per world metre right now
   float step = 10;
   foreach (float s in new[] { 10f, 25f, 50f, 100f, 250f, 500f, 1000f, 2500f, 5000f }) {
    step = s; if (s * unit >= 40) break;
   }
   float len = Mathf.Clamp(step * unit, 10, 140);
   _scaleBar.sizeDelta = new Vector2(len, 8);
   _scaleText.text = step >= 1000 ? $"{step / 1000f:0.#} km" : $"{step:0} m";
   Kit.At(_scaleText.rectTransform, 12 + len + 8, 0, 70, 30);
   // The enclosing box hugs bar + gap + text.
   var scRoot = (RectTransform)_scaleBar.parent;
   scRoot.sizeDelta = new Vector2(12 + len + 8 + Kit.W(_scaleText) + 12, 30);

   Paint(_swPublic, m.m_publicPosition != null && m.m_publicPosition.isOn);
   Paint(_swShared, SharedOn.Invoke(m));

   // The selected add-pin type is highlighted, also when the game resets the selection.
   var selected = Selected.Invoke(m);
   foreach (var b in _newPin) b.Item1.color = b.Item2 == selected && b.Item3 == _newKind ? C(t.accentSoft) : Color.clear;

   // The add-pin card shows with the name field, and the chosen custom kind is applied
   // to the pin being named as soon as it exists.
   bool newPinOpen = _nameField != null && _nameField.gameObject.activeSelf;
   if (_addCard.gameObject.activeSelf != newPinOpen) _addCard.gameObject.SetActive(newPinOpen);
   if (newPinOpen) {
    var pen = NamePin.Invoke(m);
    if (pen != null && pen != _kindedPin) {
     _kindedPin = pen;
     if (_newKind > 0 && pen.m_type == Minimap.PinType.Icon3) PinKinds.Set(pen, _newKind);
    }
   }
   if (newPinOpen) { // keep the field inside the map area
    var screen = ((RectTransform)m.m_largeRoot.transform).rect;
    var half = new Vector2(screen.width, screen.height) * .5f;
    var p = _nameField.anchoredPosition;
    p.x = Mathf.Clamp(p.x, 490 - half.x, 1750 - half.x);
    p.y = Mathf.Clamp(p.y, half.y - 986 + AddH - 29, half.y - 30 - 29);
    if (p != _nameField.anchoredPosition) _nameField.anchoredPosition = p;
    _addCard.anchoredPosition = p + new Vector2(0, 29); // sits just above the field, however it moves
   }
   if (_undo != null) {
    _undo.text = Removed.Count > 0 ? $"↩ Undo ({Removed.Count})" : "↩ Undo";
    _undo.color = Removed.Count > 0 ? Color.white : C(t.mute);
   }

   if (_cone != null && m.m_largeMarker != null) {
    _cone.anchoredPosition = m.m_largeMarker.anchoredPosition;
    _cone.localRotation = m.m_largeMarker.localRotation;
    _cone.gameObject.SetActive(m.m_largeMarker.gameObject.activeSelf);
   }

   // The pin size lands on the live map: pins already drawn are resized too.
   float pmul = 48f * Cfg.MapPinSize.Value / 100f;
   if (Mathf.Abs(m.m_pinSizeLarge - pmul) > .01f) {
    m.m_pinSizeLarge = pmul;
    foreach (var pc in Pins.Invoke(m)) {
     if (pc.m_uiElement == null || pc.m_animate || !pc.m_uiElement.IsChildOf(m.m_pinRootLarge)) continue;
     float s = pc.m_doubleSize ? pmul * 2f : pmul;
     pc.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, s);
     pc.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, s);
    }
   }
   // Names: a zero size hides the tags; otherwise they are scaled.
   float namePct = Cfg.MapNameSize.Value / 100f;
   bool tags = namePct > .01f;
   if (m.m_pinNameRootLarge.gameObject.activeSelf != tags)
    m.m_pinNameRootLarge.gameObject.SetActive(tags);
   foreach (Transform tag in m.m_pinNameRootLarge)
    if (Mathf.Abs(tag.localScale.x - namePct) > .001f) tag.localScale = new Vector3(namePct, namePct, 1);

   // The selected pin is drawn larger.
   if (_sel != null && _sel.m_uiElement != null) _sel.m_uiElement.localScale = Vector3.one * 1.25f;

   // A hovered row or portal shows its links and the portal card; the selected portal
   // keeps its links when nothing is hovered.
   var under = RowHover.Over ?? PortalUnder(m, ptr);
   MapMarks.LinkView.Show(m, under ?? (MapMarks.IsPortal(_sel) ? _sel : null), t);
   PortalTip(m, MapMarks.IsPortal(under) ? under : null, ptr, t);
   GroupCard(m, ptr, t);

   // The chips and the pin list refresh twice a second, not every frame.
   if (Time.unscaledTime < _nextList) return;
   _nextList = Time.unscaledTime + .5f;
   // Counts per chip in one pass; the Players chip counts the other players.
   var all = Pins.Invoke(m);
   var counts = new int[Kinds.Count];
   foreach (var p in all) {
    int ck = PinKinds.Of(p);
    for (int i = 0; i < Kinds.Count; i++)
     if (ck > 0 ? Kinds[i].Item3 == ck
        : Kinds[i].Item3 == 0 && Array.IndexOf(Kinds[i].Item2, p.m_type) >= 0)
      counts[i]++;
   }
   if (ZNet.instance != null)
    counts[Kinds.Count - 1] = Mathf.Max(0, ZNet.instance.GetPlayerList().Count - 1); // self
   // The strip reflows whenever the set of pins that exist changes.
   var has = new bool[Kinds.Count]; string hk = "";
   for (int i = 0; i < Kinds.Count; i++) { has[i] = counts[i] > 0; hk += has[i] ? "1" : "0"; }
   if (hk != _chipKey) { _chipKey = hk; LayoutChips(has); }
   foreach (var c in _chips) {
    var o = c.Item1; var box = c.Item2; var name = c.Item3; var cnt = c.Item4; var icon = c.Item5; int ci = c.Item6;
    bool on = Shown(ci);
    o.color = on ? C(t.raised) : new Color(0, 0, 0, 0);
    box.color = on ? C(t.line2) : new Color(1, 1, 1, .06f);
    name.color = on ? Color.white : C(t.mute);
    icon.color = new Color(1, 1, 1, on ? 1f : .35f);
    cnt.text = counts[ci].ToString();
   }
   _allBtn.text = AnyShown() ? "NONE" : "ALL";

   TickList(me);
  }

  // The portal pin nearest the pointer, within 22 px.
  static Minimap.PinData PortalUnder(Minimap m, Vector2 ptr) {
   Minimap.PinData best = null;
   float bestD = 484f; // 22 px, squared
   foreach (var p in Pins.Invoke(m)) {
    if (!MapMarks.IsPortal(p) || p.m_uiElement == null || !p.m_uiElement.gameObject.activeInHierarchy) continue;
    float d = (RectTransformUtility.WorldToScreenPoint(null, p.m_uiElement.position) - ptr).sqrMagnitude;
    if (d < bestD) { bestD = d; best = p; }
   }
   return best;
  }

  // Whether a world point is explored on the map.
  internal static bool KnownAt(Minimap m, Vector3 wp) { return Known(m, wp); }
  internal static void ZoomTo(Vector3 world, float k) {
   var m = _for; var me = Player.m_localPlayer;
   if (m == null || me == null) return;
   var off = world - me.transform.position; off.y = 0;
   Offset.Invoke(m) = off;
   m.LargeZoom = m.LargeZoom * k;
   PinUpdate.Invoke(m) = true;
  }

  static void GroupCard(Minimap m, Vector2 ptr, ThemeData t) {
   var g = MapClusters.Over = MapClusters.Under(ptr);
   float now = Time.unscaledTime;
   if (g != null && ZInput.GetMouseButtonDown(0)) { PinGroup(g); return; } // a badge click pins the card
   if (_cardGroup != null) _cardGroup = Same(_cardGroup); // a rebuild swapped the groups under us
   // The same cluster, rebuilt, is still the open one.
   if (g != null && _cardGroup != null && g.Pins.Contains(_cardGroup.Pins[0])) g = _cardGroup;
   bool onCard = _cardGroup != null && RectTransformUtility.RectangleContainsScreenPoint(_groupCard, ptr);
   // Pinned: only a click elsewhere, Escape, or the cluster dissolving take it down.
   // The pointer leaving the card does not.
   if (_cardPinned) {
    bool outside = ZInput.GetMouseButtonDown(0) && !onCard && g != _cardGroup;
    if (ZInput.GetKeyDown(KeyCode.Escape, true) || outside || _cardGroup == null) CloseGroup();
    return;
   }
   if (g != null && g != _cardGroup && !onCard) OpenGroup(m, g, t);
   if (g != null || onCard) _cardKeep = now + .35f; // the slack is travel time, not patience
   if (_cardGroup != null && now > _cardKeep) CloseGroup();
   if (_cardGroup == null && _groupCard.gameObject.activeSelf) CloseGroup(); // its pins despawned
  }
  static MapClusters.Group _cardGroup; // what the open card is about
  static float _cardKeep; // when the card lets go if the pointer stays away
  static bool _cardPinned; // opened by a badge click: only a click elsewhere, Escape, or the cluster dissolving takes it

  static void OpenGroup(Minimap m, MapClusters.Group g, ThemeData t) {
   _cardGroup = g;
   MapClusters.Highlight = null;
   foreach (Transform c in _groupRows) UnityEngine.Object.Destroy(c.gameObject);
   var me = Player.m_localPlayer;
   var pos = me != null ? me.transform.position : g.World;
   var pins = new List<Minimap.PinData>(g.Pins);
   pins.Sort((a, b) => Utils.DistanceXZ(pos, a.m_pos).CompareTo(Utils.DistanceXZ(pos, b.m_pos)));
   _groupTitle.text = $"{pins.Count} PINS HERE";
   float y = 0;
   for (int i = 0; i < pins.Count && i < 12; i++) {
    var p = pins[i];
    var row = Kit.Img(_groupRows, "Row", Kit.Rounded(7), Color.white, true);
    Kit.At(row.rectTransform, 6, y, 268, 30);
    row.raycastTarget = true;
    var btn = row.gameObject.AddComponent<Button>();
    var cb = ColorBlock.defaultColorBlock;
    cb.normalColor = Color.clear; cb.highlightedColor = C(t.accentSoft); cb.pressedColor = C(t.accentSoft);
    cb.selectedColor = Color.clear;
    btn.colors = cb;
    btn.onClick.AddListener(() => { CloseGroup(); FlyTo(p); ZoomTo(p.m_pos, .35f); });
    row.gameObject.AddComponent<GroupRow>().Pin = p;
    var icon = Kit.Img(row.rectTransform, "I", p.m_icon, new Color(1, 1, 1, p.m_checked ? .45f : 1), false);
    Kit.At(icon.rectTransform, 8, 6, 18, 18);
    icon.preserveAspect = true;
    bool un = string.IsNullOrEmpty(p.m_name);
    var name = Kit.Text(row.rectTransform, "N", NameOf(p), Fonts.Medium,
     13, un ? C(t.mute) : Color.white);
    if (un) name.fontStyle = FontStyles.Italic;
    name.alignment = TextAlignmentOptions.MidlineLeft;
    name.overflowMode = TextOverflowModes.Ellipsis;
    Kit.At(name.rectTransform, 34, 0, 160, 30);
    var dist = Kit.Text(row.rectTransform, "D", Km(Utils.DistanceXZ(pos, p.m_pos)),
     Fonts.Mono, 10.5f, C(t.mute));
    dist.alignment = TextAlignmentOptions.MidlineRight;
    Kit.At(dist.rectTransform, 196, 0, 64, 30);
    y += 30;
   }
   if (pins.Count > 12) {
    var more = Kit.Text(_groupRows, "More", $"+{pins.Count - 12} more · zoom in to see them", Fonts.Medium, 11.5f, C(t.mute));
    Kit.At(more.rectTransform, 14, y + 4, 250, 18);
    y += 26;
   }
   _groupCard.sizeDelta = new Vector2(280, 30 + y + 8);

   var parent = (RectTransform)_groupCard.parent;
   var at = RectTransformUtility.WorldToScreenPoint(null, g.Badge.position);
   RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, at, null, out var local);
   var area = parent.rect; var size = _groupCard.sizeDelta;
   var card = new Vector2(local.x - area.xMin - size.x / 2,
    local.y - area.yMax + size.y + 26);
   if (-card.y < 8) card.y = local.y - area.yMax - 26; // flip when it would leave the top edge
   card.x = Mathf.Clamp(card.x, 8, area.width - size.x - 8);
   _groupCard.anchoredPosition = card;
   _groupCard.gameObject.SetActive(true);
  }

  // The same cluster after a rebuild of the clusters, matched by its first pin.
  static MapClusters.Group Same(MapClusters.Group old) {
   if (MapClusters.Groups.Contains(old)) return old;
   var first = old.Pins[0];
   foreach (var g in MapClusters.Groups) if (g.Pins.Contains(first)) return g;
   return null;
  }
  // Badge click: open the card for the cluster, if it is not already open, and pin it.
  internal static void PinGroup(MapClusters.Group g) {
   if (_cardGroup == null || Same(_cardGroup) != g) OpenGroup(_for, g, _t);
   _cardPinned = true;
  }
  static void CloseGroup() {
   _cardPinned = false;
   _cardGroup = null; MapClusters.Highlight = null;
   if (_groupCard != null) _groupCard.gameObject.SetActive(false);
  }

  static void PortalTip(Minimap m, Minimap.PinData p, Vector2 ptr, ThemeData t) {
   if (p == null) {
    if (_portalTip.gameObject.activeSelf) _portalTip.gameObject.SetActive(false);
    _tipFor = null;
    return;
   }
   if (p != _tipFor || Time.unscaledTime >= _tipNext) {
    _tipFor = p; _tipNext = Time.unscaledTime + .5f;
    var peers = MapMarks.LinkedTo(p);
    _tipName.text = NameOf(p);
    _tipTo.text = peers.Count > 0
     ? $"→ {NameOf(peers[0])} · {Km(Utils.DistanceXZ(p.m_pos, peers[0].m_pos))}"
      + (peers.Count > 1 ? $"  +{peers.Count - 1}" : "")
     : "not linked";
    _tipTo.color = peers.Count > 0 ? C(t.accent) : C(t.mute);
    _portalTip.sizeDelta = new Vector2(Mathf.Max(Kit.W(_tipName), Kit.W(_tipTo)) + 24, 52);
   }
   if (!_portalTip.gameObject.activeSelf) _portalTip.gameObject.SetActive(true);
   var parent = (RectTransform)_portalTip.parent;
   RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, ptr, null, out var local);
   var area = parent.rect; var size = _portalTip.sizeDelta;
   var pos = new Vector2(local.x - area.xMin - size.x / 2, local.y - area.yMax + size.y + 14);
   // Above the cursor when there is room, below it, clear of the cursor, when not.
   if (-pos.y < 8) pos.y = local.y - area.yMax - (Cfg.ElriviaCursor.Value ? Cfg.CursorSize.Value : 32f) - 6f;
   pos.x = Mathf.Clamp(pos.x, 8, area.width - size.x - 8);
   _portalTip.anchoredPosition = pos;
  }

  static string Km(float d) {
   return d >= 1000f ? $"{d / 1000f:0.0} km" : $"{d:0} m";
  }

  // Vanilla's own fog test at a world point: the explored bits, plus the shared ones
  // when shared map data is shown.
  static bool Known(Minimap m, Vector3 wp) {
   var px = _px; px[0] = wp; ToPixel.Invoke(m, px);
   int x = (int)px[1], y = (int)px[2]; int ts = m.m_textureSize;
   if (x < 0 || y < 0 || x >= ts || y >= ts) return false; // outside the square = off the map
   int i = y * ts + x;
   return Explored.Invoke(m)[i] || SharedOn.Invoke(m) && ExploredOthers.Invoke(m)[i];
  }
  static readonly object[] _px = new object[3];

  internal static bool PointerOffMap() {
   // Off the map, on the settings card, or on the open group card all count as off the map.
   var m = _for;
   if (m == null || m.m_mode != Minimap.MapMode.Large || _window == null) return false;
   if (!ZInput.IsMouseActive()) return false;
   var ptr = (Vector3)ZInput.pointerPosition;
   if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)m.m_mapImageLarge.transform, ptr)
    && (_card == null || !RectTransformUtility.RectangleContainsScreenPoint(_card, ptr)))
    return _groupCard != null && _groupCard.gameObject.activeSelf
     && RectTransformUtility.RectangleContainsScreenPoint(_groupCard, ptr);
   return true;
  }

  static void Paint((Image, RectTransform) sw, bool on) {
   if (sw.Item1 == null) return;
   sw.Item1.color = on ? C(_t.accent) : new Color(1, 1, 1, .14f);
   Kit.At(sw.Item2, on ? 20 : 2, 2, 16, 16);
  }
  #endregion
 }
}
