using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    ///     The surface another mod reads and actuates. Versioned below: read it, not the
    ///     internals. Everything is safe to call from an OnGUI, and a throwing callback is
    ///     reported once and never called again, so a broken mod cannot break ours.
    /// </summary>
    public static class Look
    {
        /// <summary>
        ///     1. The palette, the places, the earned chrome and the dock.
        ///     2. The expedition rail.
        ///     3. Header buttons, bars, the dock's pip callback and the keys.
        /// </summary>
        public const int Version = 3;

        /// <summary>One theme colour by its token name; transparent when there is no such token.</summary>
        public static Color Color(string token)
        {
            ThemeData d = Plugin.Instance?.ThemeData;
            // The token is matched case-sensitively against the public fields of ThemeData, and
            // only string fields count. No plugin or no theme gives transparent too.
            FieldInfo f = d != null ? typeof(ThemeData).GetField(token) : null;
            return f != null && f.FieldType == typeof(string) ? Theme.C((string)f.GetValue(d)) : new Color(0, 0, 0, 0);
        }

        /// <summary>The name is bold | mono | title | lore | medium; anything else is medium.</summary>
        public static TMP_FontAsset Font(string kind)
        {
            switch (kind)
            {
                case "bold": return Fonts.Bold;
                case "mono": return Fonts.Mono;
                case "title": return Fonts.Norse;
                case "lore": return Fonts.Lore;
                default: return Fonts.Medium;
            }
        }

        /// <summary>The shared radius sprite, so a mod's pip meets every pip of ours.</summary>
        public static Sprite Rounded(int radius) => Kit.Rounded(radius);

        /// <summary>The shared ring sprite (the placed set's own outline symbol).</summary>
        public static Sprite Ring(int radius) => Kit.Ring(radius);

        /// <summary>One of our icons by name, or null.</summary>
        public static Sprite Icon(string name) => Kit.Icon(name);

        /// <summary>The theme changed; re-read Color and Font rather than caching them.</summary>
        public static event Action ThemeChanged
        {
            add => _themed += value;
            remove => _themed -= value;
        }

        /// <summary>A panel moved or resized; re-read WindowRect. Polled once a second.</summary>
        public static event Action LayoutChanged
        {
            add => _laid += value;
            remove => _laid -= value;
        }

        private static Action _themed;
        private static Action _laid;

        /// <summary>
        ///     Add a button to the top of every vanilla panel, beside close. Up to ten per panel;
        ///     the rest are dropped and counted. <paramref name="lit" /> reads true and the button
        ///     holds its highlight (open and closed).
        /// </summary>
        public static bool AddHeaderButton(string id, Sprite icon, string title, string tooltip,
            Action onClick, int order, Func<bool> lit)
        {
            if (string.IsNullOrEmpty(id) || onClick == null)
                return false;
            // Adding an existing id replaces that button rather than duplicating it.
            Buttons.RemoveAll(b => b.Id == id);
            Buttons.Add(new HeadButton { Id = id, Icon = icon, Title = title ?? id, Tip = tooltip ?? "", Click = onClick, Order = order, Lit = lit });
            // Ties in order fall back to an ordinal id compare, because List.Sort is not stable.
            // Equal orders would otherwise shuffle between calls.
            Buttons.Sort((a, b) => a.Order != b.Order
                ? a.Order.CompareTo(b.Order)
                : string.CompareOrdinal(a.Id, b.Id));
            // Only header buttons push a rebuild; status bars are read where they are drawn.
            InventoryStyle.ModButtonsChanged();
            return true;
        }

        /// <summary>Remove a header button by id.</summary>
        public static void RemoveHeaderButton(string id)
        {
            if (Buttons.RemoveAll(b => b.Id == id) > 0)
                InventoryStyle.ModButtonsChanged();
        }

        /// <summary>A panel's rect in screen space, y up; zero when it is not showing.</summary>
        public static Rect WindowRect(string name) => Windows(name);

        /// <summary>
        ///     Add a status bar to the vitals section, with vanilla's geometry and ghost bar.
        ///     <paramref name="value" /> is what the fill shows and <paramref name="max" /> its scale,
        ///     which may stand below the real value (flooded past 100) or above it (hit points).
        /// </summary>
        public static bool AddStatusBar(string id, string label, Color colour,
            Func<float> value, Func<float> max, int order)
        {
            if (string.IsNullOrEmpty(id) || value == null || max == null)
                return false;
            Bars.RemoveAll(b => b.Id == id);
            // Invariant upper-casing keeps the label the same under every culture.
            Bars.Add(new ModBar { Id = id, Label = (label ?? "").ToUpperInvariant(), Colour = colour, Value = value, Max = max, Order = order });
            Bars.Sort((a, b) => a.Order != b.Order
                ? a.Order.CompareTo(b.Order)
                : string.CompareOrdinal(a.Id, b.Id));
            return true;
        }

        /// <summary>Remove a status bar by id.</summary>
        public static void RemoveStatusBar(string id) => Bars.RemoveAll(b => b.Id == id);

        /// <summary>
        ///     Add an action bar: a strip of key pips, each drawing the item in its slot with
        ///     durability and a charge arc, and using it on a key press, by click and on the dock.
        ///     The callbacks run on our UI; failures are counted and, past a few, the bar is dropped
        ///     with one line to the log.
        /// </summary>
        public static bool AddBar(string id, string label, int slots, Func<int, ItemDrop.ItemData> item,
            Func<int, string> key, Action<int> use, int order)
        {
            // Unlike the other Add methods, a taken id is refused here, not replaced. An id Layout
            // already knows counts as taken.
            if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, "^[A-Za-z0-9._-]{1,32}$")
                || slots < 1 || ActionBars.Exists(b => b.Id == id) || Layout.Known(id))
            {
                Log.Warn($"Look.AddBar(\"{id}\", {slots} slots) refused: the id must be 1 to 32 letters, digits, '.', '_' or '-' and not taken, and slots at least 1");
                return false;
            }
            ActionBars.Add(new ModActionBar
            {
                Id = id,
                Label = string.IsNullOrEmpty(label) ? id : label,
                Slots = Mathf.Min(slots, 16),
                Item = item,
                Key = key,
                Use = use,
                Order = order
            });
            ActionBars.Sort((a, b) => a.Order != b.Order
                ? a.Order.CompareTo(b.Order)
                : string.CompareOrdinal(a.Id, b.Id));
            return true;
        }

        /// <summary>Remove an action bar and forget the spot its player put it in.</summary>
        public static void RemoveBar(string id)
        {
            // Layout is told to forget only when a bar was actually removed.
            if (ActionBars.RemoveAll(b => b.Id == id) > 0)
                Layout.Forget(id);
        }

        /// <summary>
        ///     The display cup of one cell of a bar the player has put on screen, sized and placed
        ///     as they set it, or null when the bar is not on screen. Fill and parent it; the rect
        ///     follows what the player does with the resize grips.
        /// </summary>
        public static RectTransform BarSlot(string id, int index)
        {
            // An id not registered here gives null even if the dock holds a bar by that name.
            if (!ActionBars.Exists(b => b.Id == id))
                return null;
            return MinimalDock.BarOf(id)?.Slot(index);
        }

        /// <summary>
        ///     The share of a vital that is not there, 0 to 1, shown as a dark cap at its end with a
        ///     hatched edge against your own ghost bar. Null stops it.
        /// </summary>
        public static void SetReserve(string bar, Func<float> amount)
        {
            // Any other bar name is ignored without a message.
            if (bar != "health" && bar != "stamina" && bar != "eitr")
                return;
            if (amount == null)
                Reserves.Remove(bar);
            else
                Reserves[bar] = amount;
        }

        /// <summary>Our reserved keys as the role that holds each one; an empty dictionary is the vanilla keys.</summary>
        /// <remarks>Reads every config entry of our plugin, so call it when needed, not every frame.</remarks>
        public static Dictionary<string, string> Keys()
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            ConfigFile config = Plugin.Instance?.Config;
            if (config == null)
                return keys;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in config)
            {
                object boxed = entry.Value.BoxedValue;
                string name = null;
                // Unbound entries (no main key, or KeyCode.None) are left out, so an empty result
                // means nothing of ours is bound.
                if (boxed is KeyboardShortcut shortcut && shortcut.MainKey != KeyCode.None)
                    name = shortcut.ToString();
                else if (boxed is KeyCode code && code != KeyCode.None)
                    name = code.ToString();
                // When two entries share a key name, the one whose section matches the current
                // mode wins, whatever the order. With MinimalSlots true, "Pip1" under "Keys
                // (Minimal)" replaces "Pip1" under any other section, never the reverse. The
                // result is keyed by entry name only, so the section is lost.
                if (name != null && (!keys.ContainsKey(entry.Key.Key) || (entry.Key.Section == "Keys (Minimal)") == Cfg.MinimalSlots))
                    keys[entry.Key.Key] = name;
            }
            return keys;
        }

        internal sealed class HeadButton
        {
            internal string Id;
            internal string Title;
            internal string Tip;
            internal Sprite Icon;
            internal Action Click;
            internal int Order;
            internal Func<bool> Lit;
        }

        internal sealed class ModBar
        {
            internal string Id;
            internal string Label;
            internal Color Colour;
            internal Func<float> Value;
            internal Func<float> Max;
            internal int Order;
        }

        internal sealed class ModActionBar
        {
            internal string Id;
            internal string Label;
            internal int Slots;
            internal int Order;
            internal Func<int, ItemDrop.ItemData> Item;
            internal Func<int, string> Key;
            internal Action<int> Use;
            internal bool Warned;
        }

        internal static readonly List<HeadButton> Buttons = new List<HeadButton>();
        internal static readonly List<ModBar> Bars = new List<ModBar>();
        internal static readonly List<ModActionBar> ActionBars = new List<ModActionBar>();
        internal static readonly Dictionary<string, Func<float>> Reserves = new Dictionary<string, Func<float>>();

        /// <summary>Run a mod callback; a failing one is reported and dropped.</summary>
        internal static bool Try(string id, Action f, Action drop)
        {
            try
            {
                f();
                return true;
            }
            catch (Exception e)
            {
                Log.Warn($"mod callback '{id}' failed and was switched off: {e.GetType().Name}: {e.Message}");
                drop?.Invoke();
                return false;
            }
        }

        internal static float Read(string id, Func<float> f, out bool failed)
        {
            // Set before the try so the out parameter is assigned on every path.
            failed = false;
            try
            {
                float v = f();
                // NaN and infinity read as 0 so the fill never gets a value it cannot draw. A
                // finite value passes through unclamped.
                return float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
            }
            catch (Exception e)
            {
                // This only reports the failure; removing the callback is left to the caller,
                // which checks failed.
                Log.Warn($"mod callback '{id}' failed and was switched off: {e.GetType().Name}: {e.Message}");
                failed = true;
                return 0f;
            }
        }

        internal static float Reserve(string bar)
        {
            if (Reserves.Count == 0 || !Reserves.TryGetValue(bar, out Func<float> f))
                return 0f;
            // Our own map lookup: a throwing mod callback here would throw every frame of the
            // vital bar's update, so drop it like the rest rather than keeping it.
            float v = Read("reserve " + bar, f, out bool failed);
            if (failed)
                Reserves.Remove(bar);
            // A negative reserve reads as none. There is no upper clamp here, so a value above 1
            // reaches the bar as is.
            return Mathf.Max(0f, v);
        }

        internal static void FireTheme()
        {
            if (_themed == null)
                return;
            // Each handler runs on its own, so one that throws neither stops the rest nor stays
            // subscribed. Unsubscribing inside the loop works because the invocation list is a
            // copy.
            foreach (Delegate h in _themed.GetInvocationList())
            {
                Action a = (Action)h;
                // The lambda captures this one handler, so only it is removed.
                Try("ThemeChanged", a, () => _themed -= a);
            }
        }

        private static readonly string[] Names = { "inventory", "crafting", "character", "chest", "health", "hotbar" };
        private static readonly Rect[] _was = new Rect[Names.Length];
        private static readonly Vector3[] _c = new Vector3[4];
        private static readonly List<RectTransform> _parts = new List<RectTransform>();

        internal static void TickLayout()
        {
            // With no listeners nothing is polled and _was is left as it was. The first tick after
            // a subscription then fires if any panel's rect differs from the last one recorded.
            if (_laid == null)
                return;
            bool changed = false;
            // All six are compared even after the first difference, so every stored rect stays
            // current for the next tick.
            for (int i = 0; i < Names.Length; i++)
            {
                Rect r = Windows(Names[i]);
                if (r != _was[i])
                {
                    _was[i] = r;
                    changed = true;
                }
            }
            if (!changed)
                return;
            foreach (Delegate h in _laid.GetInvocationList())
            {
                Action a = (Action)h;
                Try("LayoutChanged", a, () => _laid -= a);
            }
        }

        private static Rect Windows(string name)
        {
            switch (name)
            {
                case "inventory":
                    return InventoryGui.IsVisible() ? ScreenRect(InventoryStyle.Frame, true) : Rect.zero;
                case "crafting":
                    // While a chest is open, crafting reports zero even though the inventory
                    // shows.
                    return InventoryGui.IsVisible() && ChestPanel.Open == null
                        ? ScreenRect(CraftingStyle.Panel, false)
                        : Rect.zero;
                case "character":
                    return InventoryGui.IsVisible() ? ScreenRect(InventoryStyle.InfoPanel, false) : Rect.zero;
                case "chest":
                    return ChestPanel.Open != null ? ScreenRect(ChestPanel.Frame, false) : Rect.zero;
                case "health":
                    return Root.Hud != null ? Union(Root.Hud.HealthParts) : Rect.zero;
                case "hotbar":
                    return Root.Hud != null ? Union(Root.Hud.HotbarParts) : Rect.zero;
                default:
                    return Rect.zero;
            }
        }

        private static Rect ScreenRect(RectTransform rt, bool children)
        {
            if (rt == null)
                return Rect.zero;
            // _parts is a shared buffer, so Union must finish with it before ScreenRect runs
            // again.
            _parts.Clear();
            _parts.Add(rt);
            // Only direct children widen the rect; grandchildren are not measured.
            if (children)
                for (int i = 0; i < rt.childCount; i++)
                    if (rt.GetChild(i) is RectTransform c)
                        _parts.Add(c);
            return Union(_parts);
        }

        private static Rect Union(List<RectTransform> parts)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (RectTransform rt in parts)
            {
                // Inactive or canvas-less parts are skipped, so a hidden part never stretches the
                // rect.
                if (rt == null || !rt.gameObject.activeInHierarchy)
                    continue;
                Canvas canvas = rt.GetComponentInParent<Canvas>();
                if (canvas == null)
                    continue;
                // An overlay canvas maps with a null camera; other modes use the root canvas's
                // camera.
                Camera cam = canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.rootCanvas.worldCamera
                    : null;
                // GetWorldCorners fills exactly four corners into the shared buffer.
                rt.GetWorldCorners(_c);
                foreach (Vector3 w in _c)
                {
                    Vector2 s = RectTransformUtility.WorldToScreenPoint(cam, w);
                    x0 = Mathf.Min(x0, s.x);
                    y0 = Mathf.Min(y0, s.y);
                    x1 = Mathf.Max(x1, s.x);
                    y1 = Mathf.Max(y1, s.y);
                }
            }
            // If no part was measured, the bounds are still at their starting values and zero is
            // returned. Otherwise it is the bounding box of every corner: parts spanning x 10 to
            // 50 and 40 to 90 give x from 10 to 90.
            return x0 == float.MaxValue ? Rect.zero : Rect.MinMaxRect(x0, y0, x1, y1);
        }
    }
}
