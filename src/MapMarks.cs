/*
 * Places minimap pins for ship and cart objects and for portals, and draws link lines between
 * paired portals on the large map. Tick drives the process each frame: it builds the vehicle
 * prefab table once, waits until a pin type slot has been picked, makes sure the map's visibility
 * array covers that slot, advances a scan pass, and then refreshes the position, name and icon of
 * existing marks. A scan pass walks the ZDO sector lists a slice per frame and calls Keep for
 * every vehicle and portal it finds; Keep records each id in _seen. When the pass ends, marks not
 * seen are dropped and stray unsaved vehicle-type pins are removed. LinkView finds a portal pin's
 * partners through LinkedTo and places animated dashed lines using OnMap. Clear takes the pins off
 * the map and resets most of the scan state between sessions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Splatform;

namespace PriteVel
{
    // Map marks for vehicles and portals: vehicles follow their object and
    // come off the map once they are gone, portals show their tag.
    internal static class MapMarks
    {
        /// <summary>
        /// The number of named PinType values. It is the lowest slot a new type may take, and the
        /// threshold below which a type reported by another mod counts as not yet registered.
        /// </summary>
        static readonly int Base = Enum.GetValues(typeof(Minimap.PinType)).Length;

        /// <summary>
        /// _typed is set once PickType has chosen a slot. _typeWait adds up unscaled seconds across
        /// the ticks that reach PickType.
        /// </summary>
        static bool _typed;
        static float _typeWait;

        /// The pin types live in one-element arrays, so holders of the
        /// array see the type once it has been picked.
        internal static readonly Minimap.PinType[]
            VehicleTypes = { (Minimap.PinType)Base },
            BountyTypes = { (Minimap.PinType)(-1) },
            TreasureTypes = { (Minimap.PinType)(-1) };
        /// <summary>
        /// Reads the array element on each call, so it returns the picked slot once PickType has
        /// written it.
        /// </summary>
        internal static Minimap.PinType Vehicle => VehicleTypes[0];

        // Every mark we placed, by the ZDO it stands for; the vehicle
        // prefabs by hash, with their display name and icon.
        static readonly Dictionary<ZDOID, Mark> _marks = new Dictionary<ZDOID, Mark>();
        static readonly Dictionary<int, (string, Sprite)> _vehicles =
            new Dictionary<int, (string, Sprite)>();
        /// <summary>
        /// Ids Keep accepted during the current pass. The set is cleared at pass start, and any
        /// mark whose id is missing from it at pass end is dropped.
        /// </summary>
        static readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();

        /// <summary>
        /// Harmony accessors for private fields of ZDOMan and Minimap. A FieldRef returns a ref,
        /// which lets Extend assign a new array in place.
        /// </summary>
        static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        static readonly AccessTools.FieldRef<Minimap, bool[]> Visible =
            AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        static readonly MethodInfo ToMap = AccessTools.Method(typeof(Minimap), "WorldToMapPoint");

        /// <summary>
        /// Keep only stores a Mark after AddPin returned a pin. Icon is the piece icon for vehicles
        /// and null for portals.
        /// </summary>
        sealed class Mark
        {
            internal ZDO Zdo;
            internal Minimap.PinData Pin;
            internal bool Portal;
            internal Sprite Icon;
        }

        /// <summary>
        /// A linear search comparing by reference. It is true only for pins placed by Keep that
        /// have not yet been dropped.
        /// </summary>
        internal static bool Is(Minimap.PinData p)
        {
            foreach (Mark m in _marks.Values)
                if (m.Pin == p) return true;
            return false;
        }

        /// <summary>
        /// Counts marks whose Portal flag is false, walking every mark on each read.
        /// </summary>
        internal static int VehicleCount
        {
            get
            {
                int n = 0;
                foreach (Mark m in _marks.Values)
                    if (!m.Portal) n++;
                return n;
            }
        }

        /// <summary>
        /// _nextPass is the unscaled time at which the next pass may begin. _scanning stays true
        /// while a pass is spread over frames, and _sector is the next sector index to read.
        /// </summary>
        static float _nextPass;
        static bool _scanning;
        static int _sector;

        /// <summary>
        /// Returns early until the map, ZDO manager, scene and local player all exist. The order of
        /// steps matters: Extend sizes the visibility array from Vehicle, so it must run after
        /// PickType has succeeded.
        /// </summary>
        internal static void Tick(Minimap mm)
        {
            if (mm == null || ZDOMan.instance == null || ZNetScene.instance == null
                || Player.m_localPlayer == null)
                return;

            // Every prefab that is a ship or a cart, with its hash.
            if (_vehicles.Count == 0) Init();
            // PickType returns false for at least the first 3 seconds, so nothing below runs until
            // a slot is chosen.
            if (!_typed && !PickType(mm)) return;
            Extend(mm);

            // A pass runs over several frames (up to 250 sectors a frame)
            // and starts again two seconds after the last one finished.
            if (!_scanning && Time.unscaledTime >= _nextPass)
            {
                _scanning = true;
                _sector = 0;
                _seen.Clear();
            }

            if (_scanning) Scan(mm);

            // Track the live ZDO - a vehicle's mark follows it, a portal's
            // mark follows its tag.
            foreach (Mark m in _marks.Values)
            {
                // Marks whose ZDO is no longer valid are left alone here and handled by the
                // pass-end cleanup.
                if (m.Pin == null || !m.Zdo.IsValid()) continue;
                if (!m.Portal)
                {
                    Vector3 at = m.Zdo.GetPosition();
                    // Moves the pin only when it is more than 1 unit off. For example, a drift of
                    // 0.8 gives 0.64 and no write, while a drift of 1.2 gives 1.44 and the pin
                    // moves.
                    if ((at - m.Pin.m_pos).sqrMagnitude > 1f) m.Pin.m_pos = at;
                }
                else
                {
                    string tag = m.Zdo.GetString(ZDOVars.s_tag, "");
                    // An untagged portal shows the localized generic portal name.
                    string shown = tag.Length > 0 ? tag : Localization.instance.Localize("$piece_portal");
                    if (m.Pin.m_name != shown) m.Pin.m_name = shown;
                }
                // Puts the stored icon back if the pin's icon has been changed elsewhere.
                if (m.Icon != null && m.Pin.m_icon != m.Icon) m.Pin.m_icon = m.Icon;
            }
        }

        /// <summary>
        /// Keys are the stable hash of the prefab name, which is the value Scan compares against
        /// ZDO.GetPrefab(). Only prefabs with a Ship or Vagon component are kept; a later prefab
        /// with the same hash overwrites an earlier one.
        /// </summary>
        static void Init()
        {
            // Named by the piece's name where there is one, else by the
            // prefab's name.
            foreach (GameObject g in ZNetScene.instance.m_prefabs)
            {
                if (g == null) continue;
                if (g.GetComponent<Ship>() == null && g.GetComponent<Vagon>() == null) continue;
                Piece piece = g.GetComponent<Piece>();
                _vehicles[(g.name).GetStableHashCode()] =
                    (Localization.instance.Localize(piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : g.name),
                     piece != null ? piece.m_icon : null);
            }
        }

        /// The first free slot past every known type is where vehicles
        /// live. Waits a moment before choosing, so that other mods' types
        /// are bound, and rides on top of them if they are there.
        static bool PickType(Minimap mm)
        {
            // At 60 frames a second this returns false for about 180 ticks before a slot is
            // considered.
            if ((_typeWait += Time.unscaledDeltaTime) < 3f) return false;

            int slot = Base;
            bool[] v = Visible(mm);
            // If something has already lengthened the visibility array, the slot goes past it. For
            // example, Base 20 with an array length of 23 gives slot 23.
            if (v != null && v.Length > slot) slot = v.Length;
            if (Epic.On)
            {
                // Wait for their types to register, then sit above both.
                int bounty = Epic.PinType("BountyPinType"), loot = Epic.PinType("TreasureMapPinType");
                // A type below Base means it is not registered yet. The code waits for it until 10
                // seconds of total wait have passed, then goes on with whatever is known.
                if (bounty < Base && loot < Base && _typeWait < 10f) return false;
                // With bounty 23 and loot 24 the slot is at least 25. If both are still -1, the
                // Max gives 0 and the slot is unchanged.
                slot = Math.Max(slot, Math.Max(bounty, loot) + 1);
                // Only registered types are stored; the others stay at -1.
                if (bounty >= Base) BountyTypes[0] = (Minimap.PinType)bounty;
                if (loot >= Base) TreasureTypes[0] = (Minimap.PinType)loot;
            }

            VehicleTypes[0] = (Minimap.PinType)slot;
            _typed = true;
            return true;
        }

        /// <summary>
        /// Grows the visibility array so that index Vehicle exists, filling new entries with true
        /// so the added types show. It runs every tick and does nothing once the array is long
        /// enough. For example, slot 25 needs length 26.
        /// </summary>
        static void Extend(Minimap mm)
        {
            bool[] v = Visible(mm);
            int n = (int)Vehicle + 1;
            if (v != null && v.Length < n)
            {
                var longer = new bool[n];
                Array.Copy(v, longer, v.Length);
                for (int i = v.Length; i < n; i++) longer[i] = true;
                Visible(mm) = longer;
            }
        }

        /// <summary>
        /// Each call resumes the sector walk at _sector. The portal, drop and leftover steps run
        /// only on the call that reaches the last sector.
        /// </summary>
        static void Scan(Minimap mm)
        {
            var sectors = Sectors(ZDOMan.instance);
            // With no sector array the pass is abandoned. _nextPass is left as it is, so the next
            // tick starts a fresh pass at once.
            if (sectors == null) { _scanning = false; return; }

            // At most 250 non-empty sectors a frame.
            int left = 250;
            while (_sector < sectors.Length && left > 0)
            {
                // _sector advances before the null check, so null sectors are skipped without
                // using up the budget. Only non-null lists count against it.
                List<ZDO> list = sectors[_sector++];
                if (list == null) continue;
                left -= 1;
                foreach (ZDO z in list)
                {
                    if (z == null) continue;
                    // Vehicles are matched by prefab hash here; portals are handled after the
                    // sweep, from the portal list.
                    if (_vehicles.TryGetValue(z.GetPrefab(), out (string, Sprite) ship))
                        Keep(mm, z, false, ship.Item1, ship.Item2);
                }
            }
            // The pass is not finished yet, so it continues from _sector on the next frame.
            if (_sector < sectors.Length) return;

            // Portals come from the portal list, wherever they are, unless Ross Portals keeps one
            // off the map.
            foreach (ZDO z in ZDOMan.instance.GetPortalList())
                if (z != null && RossPortals.ShowsOnMap(z)) Keep(mm, z, true, null, null);

            // Ids are collected first because Drop removes entries from _marks, and changing a
            // dictionary while enumerating it throws.
            var gone = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Mark> kv in _marks)
                if (!_seen.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (ZDOID id in gone) Drop(mm, id);

            // Any unsaved pin that wears the vehicle type without being
            // ours is a left-over and goes.
            HashSet<Minimap.PinData> ours = new HashSet<Minimap.PinData>();
            foreach (Mark m in _marks.Values) ours.Add(m.Pin);
            var pins = Pins(mm);
            // Walks backwards so that removals from the list do not shift entries still to be
            // visited.
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                Minimap.PinData p = pins[i];
                // Skips saved pins, pins of other types, and pins that belong to a mark.
                if (p.m_save || p.m_type != Vehicle || ours.Contains(p)) continue;
                mm.RemovePin(p);
            }

            _scanning = false;
            // The next pass is scheduled 2 seconds after this one finished, not after it started.
            _nextPass = Time.unscaledTime + 2f;
        }

        static void Keep(Minimap mm, ZDO z, bool portal, string name, Sprite icon)
        {
            Vector3 pos = z.GetPosition();

            // Only ground you have explored, and no portal where you
            // already placed a portal pin by hand.
            if (!MapStyle.KnownAt(mm, pos)) return;
            if (portal && PinnedByHand(mm, pos)) return;

            // The id is recorded before the duplicate check, so an existing mark survives the
            // pass-end drop. A mark whose object now fails either check above goes unseen and is
            // dropped.
            _seen.Add(z.m_uid);
            // An existing mark is not added again; Tick keeps its position and name current.
            if (_marks.ContainsKey(z.m_uid)) return;

            Minimap.PinData pin = mm.AddPin(pos,
                portal ? Minimap.PinType.Icon4 : Vehicle,
                // A portal's name is filled in from its tag as it ticks.
                portal ? "" : name, false, false, 0L, default);
            // A failed AddPin records nothing, so the object is tried again on the next pass.
            if (pin == null) return;
            if (icon != null) pin.m_icon = icon;
            _marks[z.m_uid] = new Mark { Zdo = z, Pin = pin, Portal = portal, Icon = icon };
        }

        /// A saved portal pin within 12 m of the spot.
        static bool PinnedByHand(Minimap mm, Vector3 pos)
        {
            // Uses horizontal distance only, so height differences are ignored.
            foreach (Minimap.PinData p in Pins(mm))
                if (p.m_save && p.m_type == Minimap.PinType.Icon4
                    && Utils.DistanceXZ(p.m_pos, pos) < 12f) return true;
            return false;
        }

        /// <summary>
        /// Does nothing for ids with no mark.
        /// </summary>
        static void Drop(Minimap mm, ZDOID id)
        {
            if (_marks.TryGetValue(id, out Mark m))
            {
                if (m.Pin != null) mm.RemovePin(m.Pin);
                _marks.Remove(id);
            }
        }

        /// Takes our pins back off the map and resets the state, so a later
        /// session won't inherit the previous session's marks.
        internal static void Clear()
        {
            // Pins come off only if a map exists, but the marks are cleared either way. Clearing
            // _vehicles makes the next Tick rebuild the prefab table through Init.
            Minimap mm = Minimap.instance;
            if (mm != null)
            {
                foreach (Mark m in _marks.Values)
                    if (m.Pin != null) mm.RemovePin(m.Pin);
            }
            _marks.Clear();
            _vehicles.Clear();
            _scanning = false;
            _nextPass = 0f;
            LinkView.Destroy();
        }

        // A portal's pair: the id it names itself, else its vanilla
        // portal connection.
        static ZDOID TargetOf(ZDO z)
        {
            // ZDOID.None means no id is stored, so the code falls back to the vanilla connection.
            ZDOID t = z.GetZDOID("XPortal_TargetId");
            return t == ZDOID.None ? z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : t;
        }

        /// <summary>
        /// Holds one host RectTransform under the large map's pin root and a pool of line and label
        /// pairs that are reused from frame to frame.
        /// </summary>
        internal static class LinkView
        {
            static RectTransform _host;
            static Texture2D _dash;
            /// <summary>
            /// _from is the pin currently shown, _t0 is when it became shown (the start of the
            /// draw-in), _nextLook is when links are refreshed next, and _to holds the cached
            /// linked pins.
            /// </summary>
            static Minimap.PinData _from;
            static float _t0, _nextLook;
            private static readonly List<System.ValueTuple<RawImage, TextMeshProUGUI>> _lines = new List<System.ValueTuple<RawImage, TextMeshProUGUI>>();
            private static List<Minimap.PinData> _to = new List<Minimap.PinData>();

            /// <summary>
            /// Destroying the host also destroys the pooled children, so the list only needs
            /// clearing. The shared dash texture is kept.
            /// </summary>
            internal static void Destroy()
            {
                if (_host != null) UnityEngine.Object.Destroy(_host.gameObject);
                _host = null;
                _lines.Clear();
                _from = null;
            }

            internal static void Show(Minimap mm, Minimap.PinData from, ThemeData t)
            {
                // Lines show only on the open large map and only for portal pins.
                if (mm == null || mm.m_mode != Minimap.MapMode.Large || !IsPortal(from))
                {
                    Hide();
                    return;
                }
                // Links are looked up again when the pin changes, or every 0.5 seconds for the
                // same pin.
                if (from != _from || Time.unscaledTime >= _nextLook)
                {
                    // The draw-in animation restarts only for a different pin.
                    if (from != _from) _t0 = Time.unscaledTime;
                    _from = from;
                    _to = LinkedTo(from);
                    _nextLook = Time.unscaledTime + 0.5f;
                }
                if (_to.Count == 0)
                {
                    Hide();
                    return;
                }

                if (_host == null)
                {
                    _host = Kit.Node(mm.m_pinRootLarge, "elrivia-portallinks");
                    _host.anchorMin = _host.anchorMax = Vector2.zero;
                    _host.pivot = Vector2.zero;
                    _host.anchoredPosition = _host.sizeDelta = Vector2.zero;
                    // Making it the first sibling draws the lines beneath the pins, because UI
                    // draws earlier siblings first.
                    _host.SetAsFirstSibling();
                }
                if (!_host.gameObject.activeSelf) _host.gameObject.SetActive(true);

                Vector2 a = OnMap(mm, from.m_pos);
                // Progress over 0.45 seconds, eased out with a square. For example, 0.225 seconds
                // in gives a linear 0.5, which becomes 1 - 0.25 = 0.75.
                float draw = Mathf.Clamp01((Time.unscaledTime - _t0) / 0.45f);
                draw = 1f - (1f - draw) * (1f - draw);
                for (int i = 0; i < _to.Count; i++)
                {
                    // The pool grows only when more links are shown than ever before.
                    if (i >= _lines.Count) _lines.Add(MakeLine(t));
                    var (img, dist) = _lines[i];
                    img.gameObject.SetActive(true);
                    dist.gameObject.SetActive(true);
                    // The offset in map pixels from the source pin to this target.
                    Vector2 d = OnMap(mm, _to[i].m_pos) - a;
                    float len = d.magnitude * draw;

                    RectTransform r = img.rectTransform;
                    r.anchoredPosition = a;
                    r.sizeDelta = new Vector2(len, 4f);
                    // With the pivot at left-middle, rotating by the angle of d lays the
                    // 4-pixel-tall rect from a toward the target.
                    r.localRotation = Quaternion.Euler(0f, 0f,
                        Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                    // A width of len/16 repeats the 16-pixel dash once per 16 pixels of line, and
                    // the time-based x offset scrolls the dashes along the line at 1.6 tiles a
                    // second.
                    img.uvRect = new Rect(-Time.unscaledTime * 1.6f, 0f, len / 16f, 1f);

                    dist.gameObject.SetActive(false);
                }
                // Pool entries past the current link count are hidden, not destroyed.
                for (int i = _to.Count; i < _lines.Count; i++)
                {
                    _lines[i].Item1.gameObject.SetActive(false);
                    _lines[i].Item2.gameObject.SetActive(false);
                }
            }

            internal static void Hide()
            {
                if (_host != null && _host.gameObject.activeSelf) _host.gameObject.SetActive(false);
                // Clearing _from makes the next Show treat the pin as new, which restarts the
                // draw-in.
                _from = null;
            }

            static (RawImage, TextMeshProUGUI) MakeLine(ThemeData t)
            {
                // The dash texture is built once and shared by every line.
                if (_dash == null)
                {
                    _dash = new Texture2D(16, 4, TextureFormat.RGBA32, false)
                    {
                        wrapMode = TextureWrapMode.Repeat,
                        filterMode = FilterMode.Bilinear,
                        name = "elrivia-dash",
                    };
                    Color32[] px = new Color32[64];
                    // Opaque white only in columns 0 to 9 of rows 1 and 2: a dash 10 pixels long
                    // and 2 thick, then a gap of 6, repeated through Repeat wrap.
                    for (int y = 0; y < 4; y++)
                        for (int x = 0; x < 16; x++)
                            px[y * 16 + x] = new Color32(255, 255, 255,
                                x < 10 && y > 0 && y < 3 ? (byte)255 : (byte)0);
                    _dash.SetPixels32(px);
                    // The second argument makes the texture no longer readable from the CPU once
                    // it is uploaded.
                    _dash.Apply(false, true);
                }

                var go = new GameObject("Line", typeof(RectTransform)) { layer = 5 };
                go.transform.SetParent(_host, false);
                var img = go.AddComponent<RawImage>();
                img.texture = _dash;
                // A white texture tinted with the theme accent colour.
                img.color = Theme.C(t.accent);
                // Leaving the lines out of raycasts keeps them from blocking clicks on the map.
                img.raycastTarget = false;
                RectTransform r = img.rectTransform;
                r.anchorMin = r.anchorMax = Vector2.zero;
                r.pivot = new Vector2(0f, 0.5f);

                var txt = Kit.Text(_host, "Km", "", Fonts.Mono, 11f, Color.white);
                txt.alignment = TextAlignmentOptions.Center;

                txt.outlineWidth = 0.25f;
                txt.outlineColor = new Color32(0, 0, 0, 200);
                RectTransform tr = txt.rectTransform;
                tr.anchorMin = tr.anchorMax = Vector2.zero;
                tr.pivot = new Vector2(0.5f, 0.5f);
                tr.sizeDelta = new Vector2(80, 18);
                return (img, txt);
            }
        }

        /// <summary>
        /// True for any Icon4 pin, whether it was placed by Keep or by hand.
        /// </summary>
        internal static bool IsPortal(Minimap.PinData p)
            => p != null && p.m_type == Minimap.PinType.Icon4;

        /// The pins of the portals linked to a portal pin: by id first,
        /// else the one other portal that carries the same tag.
        internal static List<Minimap.PinData> LinkedTo(Minimap.PinData pin)
        {
            var pair = new List<Minimap.PinData>();
            Mark here = null;
            // First looks for the mark this pin belongs to.
            foreach (Mark k in _marks.Values) if (k.Pin == pin && k.Portal) { here = k; break; }
            ZDO self = here?.Zdo;
            // For a hand-placed pin, the portal is the first one in the list within 12 units
            // horizontally.
            if (self == null && pin != null && pin.m_type == Minimap.PinType.Icon4)
            {
                foreach (ZDO z in ZDOMan.instance.GetPortalList())
                    if (z != null && Utils.DistanceXZ(z.GetPosition(), pin.m_pos) < 12f)
                    { self = z; break; }
            }
            // With no portal found, or one that is no longer valid, the list comes back empty.
            if (self == null || !self.IsValid()) return pair;
            ZDOID otherSelf = TargetOf(self);

            // Either side of a pair may name the other.
            List<ZDO> portals = ZDOMan.instance.GetPortalList();
            foreach (ZDO z in portals)
            {
                // A portal matches if self names it or it names self. The Contains check avoids
                // duplicates, for example when PinAt returns one pin for two nearby portals.
                if (z != null && z !=self
                    && (z.m_uid == otherSelf || TargetOf(z) == self.m_uid))
                {
                    Minimap.PinData pin2 = PinAt(z);
                    if (pin2 != null && !pair.Contains(pin2)) pair.Add(pin2);
                }
            }
            // Id links take precedence, so tags are read only when no id link is found.
            if (pair.Count > 0) return pair;

            string tag = self.GetString(ZDOVars.s_tag, "");
            if (tag.Length == 0) return pair;

            ZDO found = null;
            int matches = 0;
            // Only a unique match links. With three portals sharing a tag, matches is 2 and
            // nothing is added.
            foreach (ZDO z in portals)
                if (z != null && z != self && z.GetString(ZDOVars.s_tag, "") == tag)
                {
                    found = z;
                    matches++;
                }
            if (matches == 1)
            {
                Minimap.PinData pin2 = PinAt(found);
                if (pin2 != null) pair.Add(pin2);
            }
            return pair;
        }

        static Minimap.PinData PinAt(ZDO z)
        {
            // A mark's pin comes first; otherwise any Icon4 pin within 12 units horizontally of
            // the portal counts.
            if (_marks.TryGetValue(z.m_uid, out Mark m) && m.Pin != null) return m.Pin;
            Minimap mm = Minimap.instance;
            if (mm == null) return null;
            foreach (Minimap.PinData p in Pins(mm))
                if (p.m_type == Minimap.PinType.Icon4 && Utils.DistanceXZ(p.m_pos, z.GetPosition()) < 12f) return p;
            return null;
        }


        /// <summary>
        /// A reused argument array for the reflected call. Invoke writes WorldToMapPoint's out
        /// values back into slots 1 and 2.
        /// </summary>
        static readonly object[] _mp = new object[3];

        /// World -> pixel on the LARGE map image, from its bottom-left
        /// corner, with the map's current zoom and pan applied.
        internal static Vector2 OnMap(Minimap mm, Vector3 world)
        {
            _mp[0] = world;
            ToMap.Invoke(mm, _mp);
            float px = (float)_mp[1], py = (float)_mp[2];
            RawImage im = mm.m_mapImageLarge;
            Rect uv = im.uvRect, r = im.rectTransform.rect;
            // The map point is shifted and scaled from the visible uvRect into the image's pixel
            // rect. For example, uv xMin 0.4, width 0.2, px 0.5 and a rect width of 1000 give (0.1
            // / 0.2) * 1000 = 500.
            return new Vector2((px - uv.xMin) / uv.width * r.width,
                               (py - uv.yMin) / uv.height * r.height);
        }
    }
}
