/*
 * Builds and updates the on-screen health, stamina and eitr meters, along with up to three extra
 * gauge meters. The options of the vitals piece decide the mode once at construction: together,
 * where one root holds three stacked rows and the gauges share the eitr row, or split, where
 * stamina, eitr and gauges each get their own root placed after the health bar by Home. Rects
 * computes the bar rectangles from Shape values read through Layout. After construction, Tick sets
 * fills, reserves, numbers and visibility each update, and Gauges divides the shared row among
 * eitr and the visible gauges. Each Meter caches its last values, so unity objects are only
 * written when something changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
  // Health, stamina and eitr as tubes or sticks, horizontal or vertical, full or a minimalist line, with the number beside the bar.
  internal sealed class Vitals
  {
    /// <summary>
    /// _stRoot, _eiRoot and _gaugeRoot stay null in together mode; Active and Destroy check for
    /// that.
    /// </summary>
    private readonly Transform _parent;
    private readonly ThemeData _t;
    private readonly bool _together;
    private readonly Meter _hp, _st, _ei;
    private readonly RectTransform _stRoot, _eiRoot, _gaugeRoot;

    internal RectTransform Root { get; }
    /// <summary>
    /// The rectangle that Gauges divides between the gauges, and eitr too in together mode, laid
    /// out along _rowShape.
    /// </summary>
    private Rect _lastRow;
    private Shape _rowShape;

    /// <summary>
    /// Snapshot of one layout piece's options; Pill means the inside style on a horizontal bar.
    /// </summary>
    private struct Shape { internal float Len, Thick, Text; internal bool Vertical, Flip, Numbers, Labels, Inside;
      internal bool Pill => Inside && !Vertical;
      internal static Shape Of(string id) => new Shape {
        Len = Layout.Opt(id, "len"), Thick = Layout.Opt(id, "thick"), Text = Layout.Opt(id, "text"),
        Vertical = Layout.On(id, "vertical"), Flip = Layout.On(id, "flip"), Numbers = Layout.On(id, "numbers"),
        Labels = Layout.On(id, "labels"), Inside = Layout.On(id, "inside") }; }

    /// <summary>
    /// Passing true adds the options that only the main vitals piece offers.
    /// </summary>
    private static PieceOption[] ShapeOptions(bool block)
    {
      var o = new System.Collections.Generic.List<PieceOption>
      {
        PieceOption.Slide("len", "Length", 400f, 160f, 800f),
        PieceOption.Slide("thick", "Thickness", 1f, 0.5f, 4f),
        PieceOption.Switch("vertical", "Vertical", false),
        PieceOption.Switch("flip", "Fill from the other end", false),
        PieceOption.Switch("numbers", "Numbers", true),
        PieceOption.Slide("text", "Text size", 11.5f, 8f, 20f),
        PieceOption.Switch("labels", "Names beside the bars (HP, ST)", false),
        PieceOption.Switch("inside", "Thick bars, name and number inside", true),
      };
      if (block)
      {
        o.Add(PieceOption.Switch("together", "Keep the bars together", true));
        o.Add(PieceOption.Switch("hideinv", "Hide with the inventory open", true));
      }
      return o.ToArray();
    }

    // The bars laid out as rectangles.
    internal static Rect[] Rects(int meters, float len, float thick, bool vertical, bool numbers, out Vector2 size, bool pill = false)
    {
      // A negative count gives an empty array, and then the stacked size is zero.
      var cells = new Rect[Mathf.Max(0, meters)];
      float at = 0f, gap = 6f;
      // The first bar is thicker than the rest: 6 against 4 pixels, or 18 against 14 in pill
      // style, before the thickness factor.
      float bt = pill ? 18f * 1f : 6f, et = pill ? 14 : 4f;
      if (!vertical)
      {
        // Example, three horizontal bars at thickness 1 with numbers and no pill: rows at y 34, 46
        // and 56 with heights 6, 4 and 4, at ends at 66, and the height is 66 - 6 + 2 = 62.
        at = numbers && !pill ? 34f : 0f; // room above for the numbers
        for (int i = 0; i < cells.Length; i++)
        {
          float t = (i == 0 ? bt : et) * thick;
          cells[i] = new Rect(0, at, len, t);
          at += t + gap;
        }
        size = new Vector2(len, cells.Length == 0 ? 0f : at - gap + 2f);
      }
      else
      {
        // Vertical bars stand side by side along x, each len tall, moved down 20 pixels when a
        // number sits above them.
        float beside = numbers ? 20f : 0f; // room for the number of the column
        for (int i = 0; i < cells.Length; i++)
        {
          float t = (i == 0 ? bt : et) * thick;
          cells[i] = new Rect(at, beside, t, len);
          at += t + gap;
        }
        // Example, three vertical bars at thickness 1 with numbers: they sit at x 0, 12 and 22,
        // the bars span 26 pixels, and the width is raised to 60 for the numbers.
        size = new Vector2(Mathf.Max(numbers ? 60f : 0f, cells.Length == 0 ? 0f : at - gap), len + beside);
      }
      return cells;
    }

    /// <summary>
    /// Three gauge meters are always built and stay hidden until Gauges gives them values.
    /// </summary>
    private readonly Meter[] _gauge = new Meter[3];
    /// <summary>
    /// -1 forces the first Tick to write every number.
    /// </summary>
    private int _shownHp = -1, _shownMax = -1, _shownSt = -1, _shownEi = -1;

    internal Vitals(Transform parent, ThemeData t, float x, float y)
    {
      _parent = parent; _t = t;
      // Options must be registered before On reads them below.
      Layout.Options("vitals", ShapeOptions(block: true));
      // Read once, so the mode stays fixed for the life of this instance.
      _together = Layout.On("vitals", "together");
      var red = new Color(0.898f, 0.282f, 0.302f);
      var gold = new Color(0.961f, 0.725f, 0.259f);
      var s = Shape.Of("vitals");

      Root = Kit.Node(parent, "Vitals");
      if (_together)
      {
        // In together mode the split pieces have no objects of their own, so their layout entries
        // are dropped.
        Layout.Forget("stamina"); Layout.Forget("eitr"); Layout.Forget("gauges");
        var cells = Rects(3, s.Len, s.Thick, s.Vertical, s.Numbers, out var size, s.Pill);
        Root.sizeDelta = size;
        _hp = new Meter(Root, "Health", cells[0], red, s, number: true);
        // Stamina and eitr show their number only in pill style; health always asks for one.
        _st = new Meter(Root, "Stamina", cells[1], gold, s, number: s.Pill);
        _ei = new Meter(Root, "Eitr", cells[2], Theme.C(t.eitr), s, number: s.Pill); // double duty: the eitr row carries the gauges
        // Gauges start on the eitr cell; Gauges later narrows and moves them.
        for (int i = 0; i < _gauge.Length; i++) _gauge[i] = new Meter(Root, "Gauge", cells[2], Theme.C(t.ember), s, number: false);
        _lastRow = cells[2]; _rowShape = s;
      }
      else
      {
        Layout.Options("stamina", ShapeOptions(false)); Layout.Options("eitr", ShapeOptions(false)); Layout.Options("gauges", ShapeOptions(false));
        Layout.Name("stamina", "Stamina"); Layout.Name("eitr", "Eitr"); Layout.Name("gauges", "Gauges"); Layout.Name("vitals", "Health");

        // Single scales thickness by px/6, so px 6 keeps the first-bar thickness and px 4 matches
        // a lower bar: 6 × 4 / 6 = 4.
        _hp = Single(Root, "Health", red, s, 6f, number: true);
        _stRoot = Kit.Node(parent, "Vitals-stamina");
        _st = Single(_stRoot, "Stamina", gold, Shape.Of("stamina"), 4f, number: true);
        _eiRoot = Kit.Node(parent, "Vitals-eitr");
        _ei = Single(_eiRoot, "Eitr", Theme.C(t.eitr), Shape.Of("eitr"), 4f, number: true);
        _gaugeRoot = Kit.Node(parent, "Vitals-gauges");
        var g = Shape.Of("gauges");
        // Gauges never show a number beside their bars, whatever the option says.
        g.Numbers = false;
        // The 4/6 factor gives the gauge row the thickness of a lower bar.
        var cells = Rects(1, g.Len, g.Thick * 4f / 6f, g.Vertical, numbers: false, out var gsize, g.Pill);
        _gaugeRoot.sizeDelta = gsize;
        _lastRow = cells[0]; _rowShape = g;
        for (int i = 0; i < _gauge.Length; i++) _gauge[i] = new Meter(_gaugeRoot, "Gauge", cells[0], Theme.C(t.ember), g, number: false);
      }
      // Set after the split naming, so it replaces the name given there.
      if (_together) Layout.Name("vitals", "Health and stamina"); // in the menu the bar's name follows the mode

      // Gauges turn visible only through a Gauges call.
      foreach (var gauge in _gauge) gauge.Show(false);
      Home(x, y);
    }

    private static Meter Single(RectTransform root, string name, Color c, Shape s, float px, bool number)
    {
      // One bar; its first-bar thickness is rescaled by px, and the root takes the size of this
      // single block.
      var cells = Rects(1, s.Len, s.Thick * px / 6f, s.Vertical, s.Numbers, out var size, s.Pill);
      root.sizeDelta = size;
      return new Meter(root, name, cells[0], c, s, number);
    }

    internal void Home(float x, float y)
    {
      // Default placement comes first; Layout.Apply then runs on the root.
      Kit.At(Root, x, y, Root.sizeDelta.x, Root.sizeDelta.y);
      Layout.Apply("vitals", Root, 1f, true, false, null, false);
      if (_together) return;
      // Split, the other bars land one after another where the vitals end.
      bool v = Layout.On("vitals", "vertical");
      // Split pieces follow the vitals along x when it is vertical, otherwise along y; with a
      // vitals height of 62, stamina sits at y + 68.
      float at = (v ? Root.sizeDelta.x : Root.sizeDelta.y) + 6f;
      var bars = new[] { ("stamina", _stRoot), ("eitr", _eiRoot), ("gauges", _gaugeRoot) };
      foreach (var (id, rt) in bars)
      {
        Kit.At(rt, v ? x + at : x, v ? y : y + at, rt.sizeDelta.x, rt.sizeDelta.y);
        Layout.Apply(id, rt, 1f, true, false, null, false);
        // Each piece moves the next one on by its own size plus a 6 pixel gap.
        at += (v ? rt.sizeDelta.x : rt.sizeDelta.y) + 6f;
      }
    }

    internal void Tick(Player p, bool invOpen)
    {
      // Eitr is handled apart because a maximum of 0 means the player has none.
      float eitrMax = p.GetMaxEitr();
      // Clamping the maximums to at least 1 keeps the divisions below from dividing by zero.
      float hpMax = Mathf.Max(1f, p.GetMaxHealth()), stMax = Mathf.Max(1f, p.GetMaxStamina());
      _hp.Set(p.GetHealth() / hpMax);
      _st.Set(p.GetStamina() / stMax);
      // In layout mode the eitr bar shows even without eitr, so it can still be placed.
      _ei.Show(eitrMax > 0f || LayoutMode.On);
      if (eitrMax > 0f) _ei.Set(p.GetEitr() / eitrMax);

      _hp.Reserve(Look.Reserve("health") / hpMax);
      _st.Reserve(Look.Reserve("stamina") / stMax);
      _ei.Reserve(eitrMax > 0f ? Look.Reserve("eitr") / eitrMax : 0f);

      // Rounding up means 0.3 health reads as 1, not 0.
      int hp = Mathf.CeilToInt(p.GetHealth()), hpMaxI = Mathf.CeilToInt(p.GetMaxHealth());
      // Text is rebuilt only when a whole number changes; 57.2 of 120 shows as 58 / 120.
      if (hp != _shownHp || hpMaxI != _shownMax) { _shownHp = hp; _shownMax = hpMaxI; _hp.Number($"{hp} <color=#FFFFFFB3>/ {hpMaxI}</color>"); }
      int st = Mathf.CeilToInt(p.GetStamina()), ei = Mathf.CeilToInt(p.GetEitr());
      if (st != _shownSt) { _shownSt = st; _st.Number(st.ToString()); }
      if (ei != _shownEi) { _shownEi = ei; _ei.Number(ei.ToString()); }

      // Hidden only with the inventory open, outside layout mode, and with the hideinv option on.
      bool hide = invOpen && !LayoutMode.On && Layout.On("vitals", "hideinv"); // inventory open: step back so armour and hotbar rows read
      Active(Root, !hide); Active(_stRoot, !hide); Active(_eiRoot, !hide); Active(_gaugeRoot, !hide);
    }

    private static void Active(RectTransform rt, bool on) { if (rt != null && rt.gameObject.activeSelf != on) rt.gameObject.SetActive(on); }

    /// <summary>
    /// The four lists are parallel; the first three entries of ks drive the three gauges, and
    /// tints, names and vals are indexed the same way.
    /// </summary>
    internal void Gauges(System.Collections.Generic.List<float> ks, System.Collections.Generic.List<Color> tints,
                         System.Collections.Generic.List<string> names, System.Collections.Generic.List<int> vals)
    {
      // Eitr takes a share of the row only in together mode and only while it is shown.
      bool eitr = _together && _ei.Shown;
      int n = ks.Count + (eitr ? 1 : 0);
      const float gap = 6f;
      float full = _rowShape.Vertical ? _lastRow.height : _lastRow.width;
      // Example: a 400 pixel row with eitr and two gauges gives n = 3, each = (400 - 12) / 3 ≈
      // 129.3, with cells starting at 0, 135.3 and 270.7; with n = 0 each is the full row.
      float each = n > 0 ? (full - gap * (n - 1)) / n : full;
      int i = 0;
      if (_together)
      {
        // Without eitr in the row, the eitr bar is given the whole row again.
        _ei.Place(Cell(0f, eitr ? each : full)); // the eitr bar shares its row with the gauges
        if (eitr) i = 1;
      }
      for (int g = 0; g < _gauge.Length; g++)
      {
        bool visible = g < ks.Count;
        _gauge[g].Show(visible);
        if (!visible) continue;
        // i starts at 1 when eitr holds the first cell, so the gauges move up one place.
        _gauge[g].Place(Cell(i++ * (each + gap), each));
        _gauge[g].Set(ks[g]);
        _gauge[g].Tint(tints[g]);
        _gauge[g].Gauge(names[g], vals[g]);
      }
    }

    /// <summary>
    /// Takes a span of _lastRow along its long axis, keeping the row's cross size.
    /// </summary>
    private Rect Cell(float at, float len) => _rowShape.Vertical
      ? new Rect(_lastRow.x, _lastRow.y + at, _lastRow.width, len)
      : new Rect(_lastRow.x + at, _lastRow.y, len, _lastRow.height);

    /// <summary>
    /// 0 is health, 1 is stamina, and any other index is eitr.
    /// </summary>
    internal RectTransform Bar(int i) => (i == 0 ? _hp : i == 1 ? _st : _ei).Rt;

    internal void Destroy()
    {
      var roots = new[] { Root, _stRoot, _eiRoot, _gaugeRoot };
      // Null roots, as in together mode, are skipped.
      foreach (var r in roots) if (r != null) UnityEngine.Object.Destroy(r.gameObject);
    }

    /// <summary>
    /// One bar: a dark track, a fill whose anchors follow the ratio, and an optional label, number
    /// and reserve overlay.
    /// </summary>
    private sealed class Meter
    {
      private readonly RectTransform _track;
      private readonly Image _fill;
      private readonly TextMeshProUGUI _num, _label;
      private readonly bool _vertical, _flip, _inside;
      /// <summary>
      /// -1 is outside the clamped range, so the first Set always writes.
      /// </summary>
      private float _k = -1f;
      private string _gName;
      /// <summary>
      /// Sentinel that makes the first Gauge call write its number.
      /// </summary>
      private int _gVal = int.MinValue;
      private Image _res;
      private float _resK;

      internal Meter(RectTransform parent, string name, Rect r, Color color, Shape s, bool number)
      {
        _vertical = s.Vertical; _flip = s.Flip;
        // A corner radius of half the shorter side gives the bar round ends.
        var bg = Kit.Panel(parent, name, new Color(0, 0, 0, 0.42f), Mathf.Min(r.width, r.height) / 2f);
        _track = bg.rectTransform;
        Kit.At(_track, r.x, r.y, r.width, r.height);
        _fill = Kit.Panel(_track, "Value", color, Mathf.Min(r.width, r.height) / 2f);
        var fr = _fill.rectTransform;
        // The fill starts stretched over the whole track; Set then narrows its anchors.
        fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
        fr.offsetMin = fr.offsetMax = Vector2.zero;
        if (s.Pill)
        {
          // A sliced ring image outlines the pill.
          var line = Kit.Img(_track, "Line", Kit.Ring(Mathf.RoundToInt(r.height / 2f)), Theme.C(Plugin.Instance.ThemeData.glassLine), false);
          line.type = Image.Type.Sliced;
          Kit.Fill(line.rectTransform, 0f);
          // Text size is the option value, capped at bar height minus 4 but never under 7; an 18
          // pixel bar at 11.5 keeps 11.5.
          float fs = Mathf.Min(s.Text, Mathf.Max(7f, r.height - 4f));
          // Gauge labels start empty and get their text from Gauge.
          _label = Kit.Text(_track, "Label", name == "Health" ? "HP" : name == "Stamina" ? "ST" : name == "Eitr" ? "EITR" : "", Fonts.Mono, fs - 1f, new Color(1, 1, 1, 0.75f));
          _label.characterSpacing = 6; _label.alignment = TextAlignmentOptions.Left; _label.textWrappingMode = TextWrappingModes.NoWrap; _label.overflowMode = TextOverflowModes.Ellipsis;
          // The label sits 9 pixels in from the left end, 110 wide for gauges and 80 for the
          // others.
          Inside(_label.rectTransform, 0f, 9f, name == "Gauge" ? 110f : 80f);
          // The inside number is built only when asked for, or for a gauge, and only when the
          // Numbers option is on.
          if (number || name == "Gauge")
          {
            if (s.Numbers)
            {
              _num = Kit.Text(_track, "Number", "", Fonts.Mono, fs, Color.white);
              _num.richText = true; _num.textWrappingMode = TextWrappingModes.NoWrap; _num.alignment = TextAlignmentOptions.Right;
              Inside(_num.rectTransform, 1f, -8f, 120f);
            }
          }
          // Marks pill style and skips the outside label and number built below.
          _inside = true;
          return;
        }
        // Horizontal, the name in front of the bar.
        if (s.Labels && !s.Vertical && name != "Gauge")
        {
          // The label sits in the parent, 48 pixels left of the cell and centred on it.
          _label = Kit.Text(parent, name + "Label", name == "Health" ? "HP" : name == "Stamina" ? "ST" : "EITR", Fonts.Mono, Mathf.Min(s.Text, 11f), new Color(1, 1, 1, 0.8f));
          _label.alignment = TextAlignmentOptions.Right;
          Kit.At(_label.rectTransform, r.x - 48f, r.y + r.height / 2f - 9f, 42f, 18f);
        }
        // Without both the request and the option, no number text exists and Number does nothing.
        if (!number || !s.Numbers) return;
        _num = Kit.Text(parent, name + "Number", "", Fonts.Mono, s.Text, Color.white);
        _num.richText = true;
        _num.textWrappingMode = TextWrappingModes.NoWrap;
        if (s.Vertical)
        {
          // A vertical number spans the whole parent width at the top and shrinks as far as 6
          // points to fit.
          float width = Mathf.Max(parent.sizeDelta.x, r.xMax);
          _num.alignment = TextAlignmentOptions.Top;
          Kit.At(_num.rectTransform, 0f, 0f, width, 18f); _num.enableAutoSizing = true; _num.fontSizeMin = 6f; _num.fontSizeMax = s.Text;
        }
        else
        {
          _num.alignment = TextAlignmentOptions.Right;
          // A horizontal number is right-aligned over the bar's end, 26 pixels above it.
          Kit.At(_num.rectTransform, r.xMax - 160f, r.y - 26f, 160f, 18f);
        }
      }

      // A name or number inside the pill, pinned to one end with its own width.
      private static void Inside(RectTransform rt, float end, float x, float w)
      {
        // Anchor and pivot share the end, so x measures inward: +9 from the left edge, -8 from the
        // right.
        rt.anchorMin = new Vector2(end, 0f); rt.anchorMax = new Vector2(end, 1f); rt.pivot = new Vector2(end, 0.5f);
        rt.anchoredPosition = new Vector2(x, 0f); rt.sizeDelta = new Vector2(w, 0f);
      }

      internal void Gauge(string name, int val)
      {
        if (!_inside) return; // only the pill carries a name and figure, set only when they change
        if (_label != null && name != _gName) { _gName = name; _label.text = name ?? ""; }
        // A negative value blanks the number.
        if (_num != null && val != _gVal) { _gVal = val; _num.text = val < 0 ? "" : val.ToString(); }
      }

      internal void Tint(Color c) { if (_fill.color != c) _fill.color = c; }

      // The reserve sits at the end opposite the fill, across a vertical bar too.
      internal void Reserve(float k)
      {
        k = Mathf.Clamp01(k);
        // && binds before ||: this returns when no overlay exists yet and nothing is reserved, or
        // when k has not changed.
        if (_res == null && k <= 0f || Mathf.Approximately(k, _resK)) return;
        _resK = k;
        if (_res == null)
        {
          _res = Kit.Panel(_track, "Reserve", new Color(0, 0, 0, 0.55f), 1f);
          _res.raycastTarget = false;
        }
        var rr = _res.rectTransform;
        rr.offsetMin = rr.offsetMax = Vector2.zero;
        // Unflipped fills grow from 0, so the reserve sits at 1; with k = 0.25 on a horizontal bar
        // it spans 0.75 to 1.
        bool high = !_flip;
        if (_vertical)
        {
          rr.anchorMin = new Vector2(0f, high ? 1f - k : 0f);
          rr.anchorMax = new Vector2(1f, high ? 1f : k);
        }
        else
        {
          rr.anchorMin = new Vector2(high ? 1f - k : 0f, 0f);
          rr.anchorMax = new Vector2(high ? 1f : k, 1f);
        }
        // A zero reserve hides the overlay instead of destroying it.
        if (_res.gameObject.activeSelf != (k > 0f)) _res.gameObject.SetActive(k > 0f);
      }

      internal void Place(Rect r)
      {
        // The track moves; an inside label and number move with it as children.
        Kit.At(_track, r.x, r.y, r.width, r.height);
        // Where there is a label it belongs in front of the cell, so let it follow.
        if (_label != null && !_inside) Kit.At(_label.rectTransform, r.x - 48f, r.y + r.height / 2f - 9f, 42f, 18f);
      }

      // Hidden rather than destroyed.
      internal void Show(bool on)
      {
        // Label and number may sit outside the track, so each is toggled on its own.
        if (_track.gameObject.activeSelf != on) _track.gameObject.SetActive(on);
        if (_num != null && _num.gameObject.activeSelf != on) _num.gameObject.SetActive(on);
        if (_label != null && _label.gameObject.activeSelf != on) _label.gameObject.SetActive(on);
      }
      internal bool Shown => _track.gameObject.activeSelf;
      internal RectTransform Rt => _track;

      /// <summary>
      /// Writes every time; Tick's cached values keep it from being called each frame.
      /// </summary>
      internal void Number(string text) { if (_num != null) _num.text = text; }

      internal void Set(float k)
      {
        k = Mathf.Clamp01(k);
        // Skips changes too small to matter, and repeats.
        if (Mathf.Approximately(k, _k)) return;
        _k = k;
        var fr = _fill.rectTransform;
        if (_vertical)
        {
          // Flipped, the fill grows from the far end: k = 0.4 on a vertical bar spans 0.6 to 1.
          fr.anchorMin = new Vector2(0f, _flip ? 1f - k : 0f);
          fr.anchorMax = new Vector2(1f, _flip ? 1f : k);
        }
        else
        {
          fr.anchorMin = new Vector2(_flip ? 1f - k : 0f, 0f);
          fr.anchorMax = new Vector2(_flip ? 1f : k, 1f);
        }
        // An empty bar hides its fill.
        if (_fill.enabled != (k > 0f)) _fill.enabled = k > 0f;
      }
    }
  }
}
