using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Compass stays on Valheim's native HUD scale; only theme colours are applied.
// Top centre, bearing ribbon plus vanilla minimap pins within range.
namespace PriteVel
{
    // Bearing ribbon at 580 px (480 px minimal) / 62 px visible (rest cut by mask), no gradient.
    internal sealed class Compass
    {
        private const float PPD = 3.2f; // px per degree
        private readonly RectTransform _root;
        private readonly float W; // band width; read it rather than sprinkling literals
        /// <summary>
        /// Slots for multiples of 45 stay null, and Tick uses _cards for those angles instead.
        /// </summary>
        private readonly RectTransform[] _ticks = new RectTransform[72]; // every 5 deg, major skipped
        private readonly RectTransform[] _cards = new RectTransform[8];
        internal readonly bool MinimalBuilt;

        /// <summary>The look the setting asks for now; a compass built for the other is rebuilt.</summary>
        internal static bool WantMinimal => Cfg.CompassMinimal != null && Cfg.CompassMinimal.Value;

        internal RectTransform Root { get { return _root; } }

        internal Compass(Transform parent, ThemeData t)
        {
            // The layout is fixed at construction, so changing CompassMinimal later needs a
            // rebuild.
            MinimalBuilt = WantMinimal;
            W = MinimalBuilt ? 480f : 580f;
            _root = Kit.Node(parent, "Compass");
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 1f);
            _root.anchoredPosition = new Vector2(0f, MinimalBuilt ? -6f : -12f);
            _root.sizeDelta = new Vector2(W, 62f);
            // The soft horizontal mask fades the ribbon ends.
            _root.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(MinimalBuilt ? 86 : 70, 0);
            if (!MinimalBuilt)
                Kit.At(Kit.Panel(_root, "Band", new Color(0.05f, 0.05f, 0.06f, 0.32f), 10f).rectTransform, 0f, 14f, W, 34f);
            Kit.At(Kit.Img(_root, "Line", null, new Color(1f, 1f, 1f, MinimalBuilt ? 0.5f : 0.75f), true).rectTransform, 0f, 30f, W, 1f);
            for (int a = 0; a < 360; a += 5)
            {
                if (a % 45 == 0) continue;
                bool med = a % 15 == 0;
                // In the minimal layout the ticks are still made but drawn with zero alpha.
                var tick = Kit.Img(_root, "Tick" + a, null, new Color(1f, 1f, 1f, MinimalBuilt ? 0f : (med ? 0.8f : 0.5f)), true);
                _ticks[a / 5] = Kit.At(tick.rectTransform, 0f, med ? 26 : 28, 1f, med ? 9 : 5);
            }
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            for (int i = 0; i < 8; i++)
            {
                bool inter = names[i].Length > 1;
                var tx = MinimalBuilt
                    ? Kit.Text(_root, names[i], names[i], Fonts.Medium, inter ? 11f : 13f,
                        i == 0 ? new Color(0.965f, 0.69f, 0.541f) : inter ? new Color(0.847f, 0.855f, 0.839f) : Color.white)
                    : Kit.Text(_root, names[i], names[i], Fonts.Bold, inter ? 12f : 15f,
                        i == 0 ? Theme.C(t.ember) : inter ? Theme.C(t.dim) : Color.white);
                tx.alignment = TextAlignmentOptions.Center;
                _cards[i] = Kit.At(tx.rectTransform, 0f, 20f, 40f, 20f);
            }
            for (int i = 0; i < MaxPins; i++)
            {
                var view = new PinView { Root = Kit.At(Kit.Node(_root, "Pin" + i), 0f, 0f, 40f, 58f) };
                view.Icon = Kit.Img(view.Root, "Icon", null, Color.white);
                Kit.At(view.Icon.rectTransform, 12f, 0f, 16f, 16f);
                view.Icon.preserveAspect = true;
                view.Dist = Kit.Text(view.Root, "Dist", "", Fonts.Mono, 10f, Color.white);
                view.Dist.alignment = TextAlignmentOptions.Top;
                Kit.At(view.Dist.rectTransform, -10f, 40f, 60f, 13f);
                view.Root.gameObject.SetActive(false);
                _pins[i] = view;
            }
            // Position notch in the theme accent
            var notch = Kit.Img(_root, "Notch", null, Theme.C(t.accent), true);
            if (MinimalBuilt)
                Kit.At(notch.rectTransform, W / 2f - 3f, 35f, 6f, 6f);
            else
                Kit.At(notch.rectTransform, W / 2f - 4f, 37f, 8f, 8f);
            notch.rectTransform.localEulerAngles = new Vector3(0f, 0f, 45f);
            // Moved as it is, so a rebuild in another look takes its place among the HUD's parts.
            Layout.Apply("compass", _root, 1f, false);
        }

        private readonly PinView[] _pins = new PinView[12];
        private readonly List<(Minimap.PinData pin, float dist, float bearing)> _near = new List<(Minimap.PinData, float, float)>();
        private readonly Dictionary<int, int> _extra = new Dictionary<int, int>();
        private float _lastYaw = float.NaN;

        internal void Tick()
        {
            var cam = GameCamera.instance;
            if (cam == null) return;
            float yaw = cam.transform.eulerAngles.y;
            // Pins update every frame, before the early return, because player movement changes
            // them even when yaw does not.
            TickPins(yaw);
            // Ticks only move when yaw changes by at least 0.05 degrees. The NaN start makes this
            // test fail, so the first frame always lays out.
            if (Mathf.Abs(Mathf.DeltaAngle(yaw, _lastYaw)) < 0.05f) return;
            _lastYaw = yaw;
            for (int a = 0; a < 360; a += 5)
            {
                // a/45 maps 0, 45 and so on up to 315 onto the card slots 0 to 7.
                var tick = a % 45 == 0 ? _cards[a / 45] : _ticks[a / 5];
                float rel = Mathf.DeltaAngle(yaw, a);
                // At PPD 3.2 and a width of 580, the band shows about ±90 degrees. The 40 px
                // margin keeps edge labels from popping.
                float x = W / 2f + rel * PPD;
                bool on = x > -40f && x < W + 40f;
                if (tick.gameObject.activeSelf != on) tick.gameObject.SetActive(on);
                if (on)
                {
                    float wd = tick.sizeDelta.x;
                    // Cards are centred on their bearing, while ticks are placed by their left
                    // edge.
                    tick.anchoredPosition = new Vector2(x - (a % 45 == 0 ? wd / 2f : 0f), tick.anchoredPosition.y);
                }
            }
        }

        // Vanilla minimap pins nearby.
        // Candidates: within the configured pin range, icon set, not the player, ping,
        // shout or untyped pins. Death markers always show when the grave compass is on.
        // Graves sort first, then nearest; MaxPins win, and pins close in bearing to a
        // kept one merge into it with a +N.
        private const float PinRange = 400f;
        private const int MaxPins = 12;

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        private void TickPins(float yaw)
        {
            _near.Clear();
            var map = Minimap.instance;
            var p = Player.m_localPlayer;
            if (map != null && p != null && (Cfg.CompassPins.Value || Cfg.GraveCompass.Value))
            {
                Vector3 pp = p.transform.position;
                foreach (var pin in Pins(map))
                {
                    var type = pin.m_type;
                    if (pin.m_icon == null || type == Minimap.PinType.Player || type == Minimap.PinType.Ping ||
                        type == Minimap.PinType.Shout || type == Minimap.PinType.None) continue;
                    bool grave = type == Minimap.PinType.Death && Cfg.GraveCompass.Value;
                    if (!grave && !Cfg.CompassPins.Value) continue;
                    var d = pin.m_pos - pp; d.y = 0f;
                    float m = d.magnitude;
                    // Graves skip the range limit, so a far grave can still show. The limit comes
                    // from the config, not the PinRange constant.
                    if (!grave && m > Cfg.PinRange.Value) continue;
                    if (m < 2f) continue; // standing on it
                    float rel = Mathf.DeltaAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
                    // 92 degrees is just past the ±90.6 that the ribbon can show.
                    if (Mathf.Abs(rel) > 92f) continue; // off the ribbon
                    _near.Add((pin, m, rel));
                }
                // Death pins come first, and within each group pins are ordered by distance.
                _near.Sort((a, b) =>
                    a.pin.m_type == Minimap.PinType.Death != (b.pin.m_type == Minimap.PinType.Death)
                        ? (a.pin.m_type == Minimap.PinType.Death ? -1 : 1)
                        : a.dist.CompareTo(b.dist));
                _extra.Clear();
                int kept = 0;
                for (int i = 0; i < _near.Count; i++)
                {
                    int into = -1;
                    for (int j = 0; j < kept; j++)
                        if (Mathf.Abs(_near[j].bearing - _near[i].bearing) * PPD < 58f) { into = j; break; }
                    if (into >= 0) _extra[into] = _extra.TryGetValue(into, out var c) ? c + 1 : 1;
                    else if (kept != MaxPins) _near[kept++] = _near[i];
                }
                // After compaction, _near[0..kept) holds the kept pins, in the same order their +N
                // counts are keyed.
                _near.RemoveRange(kept, _near.Count - kept);
            }
            // Fixed pool: MaxPins, only changes when a pin arrives or leaves view. Text is
            // cached and retouched only when the int value it renders changes.
            for (int i = 0; i < MaxPins; i++)
            {
                var v = _pins[i];
                bool on = i < _near.Count;
                if (v.Root.gameObject.activeSelf != on) v.Root.gameObject.SetActive(on);
                if (!on) continue;
                var (pin, dist, bearing) = _near[i];
                if (v.Icon.sprite != pin.m_icon) v.Icon.sprite = pin.m_icon;
                v.Icon.color = pin.m_checked ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
                // Distance is rounded to the nearest 5, so 123 m shows as 125.
                int d5 = Mathf.RoundToInt(dist / 5f) * 5;
                int more = _extra.TryGetValue(i, out int m) ? m : 0;
                // The key hashes distance, the extra count, the name setting and, with names on,
                // the pin's name (a pooled view can show another pin at the same distance), so text
                // is rebuilt only when one of them changes.
                int key = System.HashCode.Combine(d5, more, Cfg.CompassNames.Value, Cfg.CompassNames.Value ? pin.m_name : null);
                if (key != v.Shown)
                {
                    v.Shown = key;
                    string nm = Cfg.CompassNames.Value && !string.IsNullOrEmpty(pin.m_name)
                        ? Kit.Plain(Localization.instance.Localize(pin.m_name)) + " " : "";
                    var suffix = more > 0
                        ? $" m <color=#{ColorUtility.ToHtmlStringRGBA(new Color(1f, 1f, 1f, 0.6f))}>+{more}</color>"
                        : " m";
                    v.Dist.text = nm + d5 + suffix;
                }
                // -20 centres the 40 px wide pin node on its bearing.
                v.Root.anchoredPosition = new Vector2(W / 2f + bearing * PPD - 20f, -3f);
            }
        }

        private sealed class PinView
        {
            internal RectTransform Root;
            internal Image Icon;
            internal TextMeshProUGUI Dist;
            /// <summary>
            /// -1 never matches a key of distance 0 with no extras (key 0), so the first show
            /// always writes text.
            /// </summary>
            internal int Shown = -1;
        }
    }
}
