namespace PriteVel;

using Elrivia;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal sealed class MinimapFrame
{
    // The minimap becomes a glass card with time-of-day readouts. The map bitmap itself is placed by VanillaMinimap.
    readonly float W = 190f /* layout:size */, Map = 174f /* layout:size */, Pad = 8f /* layout:size */;
    readonly RectTransform _root, _hole;
    readonly TextMeshProUGUI _biome, _coords, _day;
    readonly Image[] _bars = new Image[5];
    readonly RectTransform _windArrow;
    readonly ThemeData _t;
    internal readonly bool MinimalBuilt;
    /// <summary>
    /// The sentinels differ from any real reading, so the first Tick writes every readout. `_real`
    /// starts at -2 because -1 already means the real clock is off.
    /// </summary>
    int _cx = int.MinValue, _cz, _dayN = -1, _min = -1, _windN = -1, _real = -2;
    /// <summary>
    /// -1 is no biome the player can stand in, so the name is localized on the first frame.
    /// </summary>
    Heightmap.Biome _biomeShown = (Heightmap.Biome)(-1);
    /// <summary>
    /// -1 makes the first TickPanel apply the card state, and makes the first wind update repaint
    /// the bars.
    /// </summary>
    int _panel = -1, _windPanel = -1;
    readonly bool _clock, _dayOn;
    readonly Image _panelLine, _panelFill;

    internal MinimapFrame(Transform parent, ThemeData t)
    {
        Layout.Options("minimap", PieceOption.Slide("size", "Map size", 168f, 120f, 360f),
            PieceOption.Switch("biome", "Biome name", true), PieceOption.Switch("day", "Day", true),
            PieceOption.Switch("coords", "Coordinates", false), PieceOption.Switch("clock", "Clock", false),
            PieceOption.Switch("wind", "Wind", false), PieceOption.Switch("card", "Card behind it", false));
        var bioOn = Layout.On("minimap", "biome");
        _dayOn = Layout.On("minimap", "day");
        var coordsOn = Layout.On("minimap", "coords");
        var windOn = Layout.On("minimap", "wind");
        _clock = Layout.On("minimap", "clock");
        _t = t;
        // The card is minimal only when coordinates, clock and wind are all off. Biome and day
        // alone fit under the bare map.
        var minimal = MinimalBuilt = !(coordsOn || _clock || windOn);
        Map = Layout.Opt("minimap", "size");
        // The bare map has no card around it, so no margin either.
        Pad = minimal ? 0f : 8f /* layout:size */;
        W = Map + 2 * Pad;
        var (line, fill) = Kit.Box(parent, "Minimap", Theme.C(t.glass), Theme.C(t.glassLine), 12f);
        _root = line.rectTransform; _panelLine = line; _panelFill = fill;
        _root.pivot = _root.anchorMax = _root.anchorMin = new Vector2(1, 1);
        // Against the top-right corner like vanilla's; the minimal one sits 2px lower.
        _root.anchoredPosition = new Vector2(-28f, minimal ? -26f : -24f);
        // Two 18px lines with a 4px gap sit under the map. With size 168 and Pad 8 the card is 184
        // wide and 8+168+6+18+4+18+8 = 230 tall.
        _root.sizeDelta = new Vector2(W, Pad + Map + 6f + 18 + 4 + 18 + Pad);
        Layout.Apply("minimap", _root, 1f);
        _hole = Kit.At(Kit.Node(_root, "MapArea"), Pad, Pad, Map, Map);

        // The readouts live in the gap BELOW the map: two lines.
        var y = Pad + Map + 6f;
        _biome = Kit.Text(_root, "Biome", "", Fonts.Bold, 13f, Theme.C(t.text));
        Kit.At(_biome.rectTransform, Pad, y, 110, 18f); _biome.alignment = TextAlignmentOptions.Left;
        _coords = Kit.Text(_root, "Coords", "", Fonts.Mono, 11f, Theme.C(t.dim));
        Kit.At(_coords.rectTransform, W - Pad - 90f, y, 90f, 18f); _coords.alignment = TextAlignmentOptions.Right;
        y += 22 /* layout:size */;
        _day = Kit.Text(_root, "Day", "", Fonts.Mono, 11f, Theme.C(t.dim));
        Kit.At(_day.rectTransform, Pad, y, W - 2 * Pad - 56, 18f); _day.alignment = TextAlignmentOptions.Left;
        _day.enableAutoSizing = true; _day.fontSizeMin = 8f; _day.fontSizeMax = 11f;

        // The wind arrow and its strength bars share the second line.
        var wind = Kit.Node(_root, "Wind");
        var windRt = Kit.At(wind, W - Pad - 52f, y + 3, 12f, 12f);
        Kit.At(Kit.IconImg(windRt, "arrow-up", Theme.C(t.dim), 14f).rectTransform, -1, -1, 14f, 14f);
        // This moves the pivot to the centre so the arrow turns about its middle. The half-size
        // offset (6, -6) is meant to keep the 12px box where Kit.At placed it.
        windRt.pivot = new(.5f, .5f); windRt.anchoredPosition += new Vector2(6f, -6f);
        _windArrow = windRt;
        for (int i = 0; i < 5; i++)
        {
            var h = 4f /* layout:size */ + i * 2 /* layout:size */;
            _bars[i] = Kit.Panel(_root, "Bar" + i, Theme.C(t.mute), 2f);
            Kit.At(_bars[i].rectTransform, W - Pad - 34f + i * 7, y + 15 - h, 4f, h);
        }
        if (!bioOn) _biome.gameObject.SetActive(false);
        if (!_dayOn && !_clock) _day.gameObject.SetActive(false);
        if (!minimal && !coordsOn) _coords.gameObject.SetActive(false);
        if (!minimal && !windOn) { windRt.gameObject.SetActive(false); foreach (var b in _bars) b.gameObject.SetActive(false); }
        // The bare map has no row for coordinates or wind, so they go away.
        if (minimal)
        {
            // This covers nothing the earlier checks missed, since they skip the minimal case.
            _coords.gameObject.SetActive(false); windRt.gameObject.SetActive(false); foreach (var b in _bars) b.gameObject.SetActive(false);
            // The day line moves to the right, just under the map.
            Kit.At(_day.rectTransform, W - 80f, Map + 7 /* layout:size */, 80f, 18f); _day.alignment = TextAlignmentOptions.Right;
            _day.color = new Color(.886f, .894f, .878f);
            // Pinning the minimum to the current size stops auto-sizing from shrinking these
            // texts.
            foreach (var l in new[] { _biome, _day }) l.fontSizeMin = l.fontSize;
        }
    }

    List<GameObject> _shades = [];
    Material[] _mat0;
    // Keeps a shadow copy of a text in step with its source.
    sealed class TextShade : MonoBehaviour
    {
        internal TMP_Text Src, Me;
        void LateUpdate()
        {
            if (Src == null || Me == null) return;
            if (Me.text != Src.text) Me.text = Src.text;
            if (Me.fontSize != Src.fontSize) Me.fontSize = Src.fontSize;
        }
    }
    List<GameObject> _windShades = [];
    // Without the card the readouts turn white and get dark shadow copies, so they stay legible over the map.
    void TickPanel()
    {
        var p = Layout.On("minimap", "card") ? 1 : 0;
        // Materials, colours and shadow visibility are touched only when the card toggle changes.
        if (p == _panel) return;   // nothing until the toggle moves
        _panel = p;
        _panelLine.color = p == 1 ? Theme.C(_t.glassLine) : Color.clear;
        _panelFill.color = p == 1 ? Theme.C(_t.glass) : Color.clear;
        var bare = p == 0;
        foreach (var (txt, font, dim) in new[] { (_biome, Fonts.Bold, false), (_coords, Fonts.Mono, true), (_day, Fonts.Mono, true) })
        {
            if (_mat0 == null) _mat0 = new Material[3];
            var i = txt == _biome ? 0 : txt == _coords ? 1 : 2;
            // Each text's first material is cached once and reassigned on every toggle.
            if (_mat0[i] == null) _mat0[i] = txt.fontSharedMaterial;
            txt.fontSharedMaterial = _mat0[i];
            txt.color = bare ? Color.white : Theme.C(dim ? _t.dim : _t.text);
        }
        // The shadows are built once, as siblings placed just behind each text.
        if (_shades.Count == 0) foreach (var txt in new[] { _biome, _coords, _day })
            if (txt.gameObject.activeSelf) foreach (var o in new Vector2[] { new(1.2f, -1.2f), new(-1, -1), new(1, 1), new(-1, 1) })
            {
                var s = UnityEngine.Object.Instantiate(txt.gameObject, txt.transform.parent);
                s.name = txt.name + "-shade";
                var g = s.GetComponent<TextMeshProUGUI>();
                g.color = new(0, 0, 0, .85f); g.raycastTarget = false;
                ((RectTransform)s.transform).anchoredPosition = txt.rectTransform.anchoredPosition + o;
                // Taking the source's sibling index pushes the source after the shadow, so the
                // text draws on top.
                s.transform.SetSiblingIndex(txt.transform.GetSiblingIndex());
                // The readouts change every frame, so each copy follows its source's text and size
                // in LateUpdate.
                var k = s.AddComponent<TextShade>(); k.Src = txt; k.Me = g;
                _shades.Add(s);
            }
        foreach (var s in _shades) if (s != null) s.SetActive(bare);
        foreach (var b in _bars) if (b != null) b.color = bare ? Color.white : Theme.C(_t.mute);
        var wind = _windArrow.GetComponentInChildren<Image>();
        if (wind != null) wind.color = bare ? Color.white : Theme.C(_t.dim);
        // The arrow gets a shadow only if its node is active. The bars are checked on their own
        // state.
        if (_windShades.Count == 0) foreach (var g in _bars.Append(wind))
            if (g != null && g.gameObject.activeSelf && (g != wind || _windArrow.gameObject.activeSelf))
            {
                var s = UnityEngine.Object.Instantiate(g.gameObject, g.transform.parent); s.name = g.name + "-shade";
                var i = s.GetComponent<Image>(); i.color = new(0, 0, 0, .7f); i.raycastTarget = false;
                ((RectTransform)s.transform).anchoredPosition = g.rectTransform.anchoredPosition + new Vector2(1, -1);
                s.transform.SetSiblingIndex(g.transform.GetSiblingIndex());
                _windShades.Add(s);
            }
        foreach (var s in _windShades) if (s != null) s.SetActive(bare);
    }

    internal void Tick(Player p)
    {
        TickPanel();
        var vm = Minimap.instance;
        // `&&` binds tighter than `||`, so the inventory hides the card only when it is not
        // minimal. A menu or the config page always does.
        var over = Menu.IsVisible() || ConfigPage.Open != null || InventoryGui.IsVisible() /* minimal HUD has nothing under it */ && !MinimalBuilt;
        // The card shows only while the small map does and no screen covers it; the vanilla map fades out under a screen.
        var v = vm != null && vm.m_smallRoot != null && vm.m_smallRoot.activeInHierarchy && !over;
        if (vm != null && vm.m_smallRoot != null)
        {
            var grp = vm.m_smallRoot.GetComponent<CanvasGroup>() ?? vm.m_smallRoot.AddComponent<CanvasGroup>();
            var a = over ? 0f : 1f;
            // Alpha and raycast blocking are written only when they change.
            if (grp.alpha != a) { grp.alpha = a; grp.blocksRaycasts = !over; }
        }
        // The card hides too while the bitmap does: that is what turns the minimal HUD off with the map.
        if (_root.gameObject.activeSelf != v) _root.gameObject.SetActive(v);
        if (!v) return;
        var q = p.transform.position;
        var x = Mathf.RoundToInt(q.x); var z = Mathf.RoundToInt(q.z);
        if (x != _cx || z != _cz) { _cx = x; _cz = z; _coords.text = $"{x}, {z}"; }
        // Readouts: biome, day/time, wind.
        var b = p.GetCurrentBiome();
        if (b != _biomeShown) { _biomeShown = b; _biome.text = Localization.instance.Localize("$biome_" + b.ToString().ToLowerInvariant()); }
        var env = EnvMan.instance;
        if (env != null)
        {
            // The day fraction times 1440 gives minutes since midnight, e.g. 0.6 → 864 → 14:24.
            var day = env.GetDay(); var min = Mathf.FloorToInt(env.GetDayFraction() * 1440);
            // This is wall-clock minutes since midnight, or -1 when the real clock is off.
            var real = Cfg.RealClock.Value == Cfg.Clock.Off ? -1 : DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            if (day != _dayN || min != _min || real != _real)
            { _dayN = day; _min = min; _real = real;
              var dt = DateTime.Now;
              var r = real < 0 ? "" : Cfg.RealClock.Value == Cfg.Clock.H24 ? $" · {dt:HH:mm}" : $" · {dt:h:mm tt}";
              // The Day and Clock toggles: either, both or neither.
              var dayTxt = _dayOn ? $"Day {day}" : "";
              var timeTxt = _clock ? $"{min / 60:00}:{min % 60:00}{r}" : "";
              _day.text = dayTxt.Length > 0 && timeTxt.Length > 0 ? dayTxt + " · " + timeTxt : dayTxt + timeTxt; }
            // Wind readout: the arrow turns with the wind direction, the bars show its strength.
            _ = GameCamera.instance;
            var wd = env.GetWindDir();
            // Yaw runs clockwise from +z, while UI rotation runs counter-clockwise, hence the
            // minus. Wind toward +x gives yaw 90 and z -90, so the arrow points right.
            _windArrow.localEulerAngles = new Vector3(0, 0, -Quaternion.LookRotation(wd).eulerAngles.y);
            // Intensity is scaled to 0–5 bars and rounded up, e.g. 0.21 → 2. Any wind above zero
            // lights at least one bar.
            var intensity = Mathf.Clamp(Mathf.CeilToInt(env.GetWindIntensity() * 5), 0, 5);
            // The bars also repaint when the card toggles. TickPanel runs earlier in the same
            // frame and resets them to a flat colour.
            if (intensity != _windN || _panel != _windPanel) { _windN = intensity; _windPanel = _panel;
                for (int i = 0; i < 5; i++) _bars[i].color = _panel == 0 ? i < intensity ? Color.white : new Color(0, 0, 0, .4f) : Theme.C(i < intensity ? _t.text : _t.mute); }
        }
    }
    // The rectangle the bitmap stretches to; null while the card is hidden, so the vanilla map goes back to its place.
    internal RectTransform Hole => _root.gameObject.activeInHierarchy ? _hole : null;
    internal RectTransform Root => _root;
    internal void Destroy() { if (_root != null) UnityEngine.Object.Destroy(_root.gameObject); }
}

// Fits the vanilla small map, its pins and pin names into the card's map area and switches off the vanilla
// frame graphics around them, restoring everything when the map area goes away.
internal static class VanillaMinimap
{
    struct Saved { public RectTransform Rt; public Vector2 AMin, AMax, Pivot, Pos, Size; }
    static readonly List<Saved> _moved = [];
    static readonly List<Graphic> _off = [];
    static readonly Vector3[] _c = new Vector3[4];
    static Minimap _for;

    // Every frame, because the game's UpdateMap rewrites the layout.
    internal static void Tick(RectTransform hole)
    {
        var vm = Minimap.instance;
        // With no map instance the saved targets are gone, so the state is dropped without
        // restoring.
        if (vm == null) { _moved.Clear(); _off.Clear(); _for = null; return; }
        // Without a map area the vanilla layout is put back.
        if (hole == null) { if (_for != null) Restore(); return; }
        var map = vm.m_mapImageSmall.rectTransform;
        // On the first Tick for a Minimap instance, the earlier one is restored and this one's
        // layout is snapshotted.
        if (_for != vm)
        {
            Restore(); _for = vm;
            // A pin root under the map image moves with it. Repositioning it as well would shift
            // it twice.
            foreach (var rt in new[] { map, vm.m_pinRootSmall, vm.m_pinNameRootSmall })
                if (rt != null && (rt == map || !rt.IsChildOf(map))) _moved.Add(new Saved { Rt = rt, AMin = rt.anchorMin, AMax = rt.anchorMax, Pivot = rt.pivot, Pos = rt.anchoredPosition, Size = rt.sizeDelta });
            foreach (var g in vm.m_smallRoot.GetComponentsInChildren<Graphic>(true))
            {
                var t = g.transform;
                bool owned = t.IsChildOf(map) || (vm.m_pinRootSmall != null && t.IsChildOf(vm.m_pinRootSmall))
                    || (vm.m_pinNameRootSmall != null && t.IsChildOf(vm.m_pinNameRootSmall)) || (vm.m_smallMarker != null && t.IsChildOf(vm.m_smallMarker));
                // The vanilla wind marker is replaced by the card's own readout.
                if (vm.m_windMarker != null && t.IsChildOf(vm.m_windMarker)) owned = false;
                // Only graphics the game had enabled are recorded, so Restore never switches on
                // one that was off.
                if (!owned && g.enabled) { g.enabled = false; _off.Add(g); }
            }
        }
        // World corners 0 (bottom-left) and 2 (top-right) are mapped into each parent's space.
        // This lets the targets follow the hole even under a different parent.
        hole.GetWorldCorners(_c);
        foreach (var s in _moved)
        {
            var p = (RectTransform)s.Rt.parent;
            var min = (Vector2)p.InverseTransformPoint(_c[0]);
            var max = (Vector2)p.InverseTransformPoint(_c[2]);
            // With anchors and pivot collapsed to the centre, localPosition is the rect's centre
            // and sizeDelta is its full size.
            s.Rt.anchorMin = s.Rt.anchorMax = s.Rt.pivot = new(.5f, .5f);
            s.Rt.localPosition = (min + max) / 2f;
            s.Rt.sizeDelta = max - min;
        }
        // The game may switch these back on: keep them off every frame.
        foreach (var g in _off) if (g != null && g.enabled) g.enabled = false;
        // A menu or the config page over the map hides the vanilla bitmap.
        var img = vm.m_mapImageSmall;
        var sc = Menu.IsVisible() || ConfigPage.Open != null;
        // The image is written only when it disagrees with the screen state.
        if (img != null && img.enabled == sc) img.enabled = !sc;
    }

    internal static void Restore()
    {
        foreach (var s in _moved)
            if (s.Rt != null) { s.Rt.anchorMin = s.AMin; s.Rt.anchorMax = s.AMax; s.Rt.pivot = s.Pivot; s.Rt.anchoredPosition = s.Pos; s.Rt.sizeDelta = s.Size; }
        foreach (var g in _off) if (g != null) g.enabled = true;
        // The bitmap is re-enabled whatever it was, since Tick may have switched it off.
        if (Minimap.instance != null && Minimap.instance.m_mapImageSmall != null) Minimap.instance.m_mapImageSmall.enabled = true;
        // Clearing `_for` makes the next Tick with a map area snapshot afresh.
        _moved.Clear(); _off.Clear(); _for = null;
    }
}
