using System;
using System.Collections.Generic;
using HarmonyLib;
using PriteVel;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>Works with the Fate Woven mod: opens its panel from Elrivia's tab, puts the inventory's contents
/// away while that panel is up, and keeps Fate Woven's ability bar above the health bars.</summary>
internal static class FateWoven
{
    // Whether Fate Woven is there and bound; null until it's looked for.
    static bool? _on;

    static Action _toggle;
    static Func<bool> _open;

    // The tab carrying Fate Woven's icon, and Fate Woven's own button, parked out of sight.
    static Transform _iconOn;
    static float _lookAt;
    static GameObject _parked;
    static Sprite _icon;

    // The stage's contents, scaled to zero while Fate Woven's panel is open, with the scales to put back.
    static readonly Dictionary<Transform, Vector3> _held = new();

    // The container inventory last shown.
    static object _shown;

    // The container's canvas group, faded out while Fate Woven's panel is open.
    static CanvasGroup _cg;
    static bool _hid;
    static bool _copied;
    static Transform _topic;

    // The stage's size before it was grown for the panel.
    static bool _grown;
    static Vector2 _small;
    const float Gap = 40f;

    // Fate Woven's ability bar, looked for once a second until it turns up, and when its parts were last read.
    static RectTransform _bar;
    static float _barLook;
    static float _partsAt;

    // Whether the player has moved the bar in Fate Woven's own options, read four times a second.
    static float _moveAt;
    static bool _placed;
    static System.Reflection.PropertyInfo _moveProp;
    static System.Reflection.FieldInfo _offField;
    static bool _moveLooked;
    static float _heldY = float.NaN;
    static readonly List<RectTransform> _parts = new();
    static readonly Vector3[] _c4 = new Vector3[4];

    /// <summary>
    /// Bind runs only on the first read; its result, failure included, is kept, so a missing or
    /// broken Fate Woven is never looked for again.
    /// </summary>
    internal static bool On => _on ??= Bind();

    static bool Bind()
    {
        // Set before binding, so anything that reads On while binding is under way gets false
        // rather than starting a second Bind.
        _on = false;
        try
        {
            return BindNow();
        }
        catch (Exception e)
        {
            _on = false;
            _toggle = null;
            _open = null;
            Log.Warn("Fate Woven found, but its panel can't be opened from Elrivia: " + e.Message);
            return false;
        }
    }

    static bool BindNow()
    {
        Type ui = Type.GetType("ValheimWildcard.FateWovenUi, FateWoven");
        var toggle = ui?.GetMethod("Toggle", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);
        // Toggle must be public, static, parameterless and return void to become an Action;
        // otherwise On stays false for good.
        if (toggle == null || toggle.ReturnType != typeof(void))
            return false;
        _toggle = (Action)Delegate.CreateDelegate(typeof(Action), toggle);

        // Whether the panel is open, and so whether the tab reads as pressed.
        var wb = ui.Assembly.GetType("ValheimWildcard.UI.WildcardBoard");
        System.Reflection.MethodInfo anyOpen = wb?.GetProperty("AnyOpen", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetGetMethod();
        // Without AnyOpen, Open always reads false.
        if (anyOpen != null && anyOpen.ReturnType == typeof(bool))
            _open = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), anyOpen);

        // Set before patching, so the tab still works when the prefix can't be attached.
        _on = true;
        // Watch the panel opening from anything—its own key included—without owning its Toggle.
        try { Plugin.Instance.Harmony.Patch(toggle, prefix: new HarmonyMethod(typeof(FateWoven), nameof(BeforeToggle))); }
        catch (Exception e)
        {
            Log.Warn("Fate Woven: its Toggle can't be watched: " + e.Message);
        }

        Log.Info("Fate Woven found: its panel opens from a tab on the inventory's right edge"
            + (_open == null ? " (no open state: the tab isn't lit)" : ""));
        return true;
    }

    internal static void Toggle()
    {
        try
        {
            _toggle?.Invoke();
        }
        catch (Exception e)
        {
            Log.Warn("Fate Woven: Toggle failed: " + e.Message);
        }
    }

    internal static void Close()
    {
        if (Open)
            Toggle();
    }

    internal static bool Open
    {
        get
        {
            try
            {
                return _open != null && _open();
            }
            catch
            {
                // A getter that throws once is dropped, and Open reads false from then on.
                _open = null;
                return false;
            }
        }
    }

    internal static bool Covers => _hid;

    // Before the panel opens, the stage's contents are put away—the title stays unless the panel
    // already carries Elrivia's copied header.
    static void BeforeToggle()
    {
        try
        {
            // Toggle hasn't run yet, so a closed panel here means this call is opening it.
            if (!Open && InventoryGui.instance != null)
                Hold(InventoryGui.instance, keepTitle: !HeaderCopied);
        }
        catch (Exception e)
        {
            Log.Warn("Fate Woven: " + e.Message);
        }
    }

    /// <summary>Put the stage's contents away for the duration, so Fate Woven's panel stands alone on
    /// it—except Elrivia's own panel, and the title when asked to keep it.</summary>
    static void Hold(InventoryGui g, bool keepTitle)
    {
        if (g.m_crafting == null)
            return;
        foreach (Transform c in g.m_crafting)
            if (c.name != "elrivia-panel" && !(keepTitle && c.name == "topic") && c.localScale.sqrMagnitude >= 0.0001f)
            {
                _held[c] = c.localScale;
                c.localScale = Vector3.zero;
            }
    }

    // Whether Elrivia's header has been copied onto Fate Woven's panel.
    static bool HeaderCopied => _copied = _copied || (InventoryGui.instance != null && InventoryGui.instance.transform.Find("root/WildcardFateWovenPanel/ElriviaHeader") != null);

    /// <summary>Put back the stage's size and the contents that were put away.</summary>
    static void Release()
    {
        if (_grown && InventoryGui.instance != null && InventoryGui.instance.m_crafting != null)
        {
            InventoryGui.instance.m_crafting.sizeDelta = _small;
            _grown = false;
        }
        foreach (var kv in _held)
            if (kv.Key != null && kv.Key.localScale.sqrMagnitude < 0.0001f)
                kv.Key.localScale = kv.Value;
        _held.Clear();
    }

    static void Title(InventoryGui g)
    {
        if (_topic == null)
        {
            if (g.m_crafting == null || (_topic = g.m_crafting.Find("topic")) == null)
                return;
        }
        // With the panel closed, the title is forced back to full scale, whatever scale it had
        // before.
        if (_topic.localScale.sqrMagnitude < 0.0001f)
            _topic.localScale = Vector3.one;
    }

    internal static void Unhide()
    {
        Release();
        if (_cg != null && _hid)
        {
            _cg.alpha = 1f;
            _cg.blocksRaycasts = true;
            _cg.interactable = true;
        }
        _hid = false;
        _shown = null; // so the next Update re-reads what the container shows
    }

    /// <summary>Called from Update: put the inventory's contents away while Fate Woven's panel is up,
    /// and bring them back when it closes.</summary>
    internal static void Share(InventoryGui g)
    {
        if (g == null)
            return;
        if (Open)
            Hold(g, keepTitle: !HeaderCopied);
        else
        {
            if (_held.Count > 0)
                Release();
            Title(g);
        }

        // With Compact on, the stage is grown while the panel is open, and set back when it closes.
        if (g.m_crafting != null)
        {
            bool open = Open && Cfg.Compact;
            // The small size is taken once, on the first frame the panel is open with Compact on.
            if (open && !_grown)
            {
                _small = g.m_crafting.sizeDelta;
                _grown = true;
            }
            if (_grown)
            {
                // The stage is 642 by 790 while open, and gets its recorded size back on the first
                // frame Compact is off or the panel closed.
                Vector2 wanted = open ? new Vector2(642f, 790f) : _small;
                if (g.m_crafting.sizeDelta != wanted)
                    g.m_crafting.sizeDelta = wanted;
                if (!open)
                    _grown = false;
            }
        }

        if (g.m_container == null)
            return;
        bool shows = g.m_container.gameObject.activeInHierarchy;
        // The current container, or failing that, the inventory the container grid shows; null
        // when the container view is hidden.
        object cur = shows ? (object)Cur(g) ?? Grid(g)?.GetInventory() : null;
        bool up = Open;
        // Another container shown with the panel open: the panel closes.
        if (cur != null && cur != _shown && up)
        {
            Toggle();
            up = Open;
        }
        _shown = cur;
        bool hide = shows && up;
        // A new or first-seen container view: _hid is set to the opposite of hide, so the check
        // below always applies the state to the new group.
        if (_cg == null || _cg.transform != g.m_container)
        {
            // With nothing shown there is nothing to fade, and the group stays unbound until a
            // container appears.
            if (!shows)
                return;
            _cg = g.m_container.GetComponent<CanvasGroup>() ?? g.m_container.gameObject.AddComponent<CanvasGroup>();
            _hid = !hide;
        }
        if (hide == _hid)
            return;
        _hid = hide;
        _cg.alpha = hide ? 0f : 1f;
        _cg.blocksRaycasts = !hide;
        _cg.interactable = !hide;
    }
    static readonly AccessTools.FieldRef<InventoryGui, Container> Cur = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> Grid = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");

    static bool Placed()
    {
        try
        {
            if (!_moveLooked)
            {
                _moveLooked = true;
                _moveProp = Type.GetType("ValheimWildcard.UI.HudBar, FateWoven")?.GetProperty("Move", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                _offField = _moveProp?.PropertyType.GetField("Offset");
            }
            object v = _moveProp?.GetValue(null);
            // The bar counts as moved once its offset is longer than 0.1.
            return v != null && _offField != null && ((Vector2)_offField.GetValue(v)).sqrMagnitude >= 0.01f;
        }
        catch
        {
            // _moveLooked stays set, so after a failed read the property isn't looked up again and
            // Placed reads false.
            _moveProp = null;
            return false;
        }
    }

    /// <summary>Keep Fate Woven's ability bar a gap above the health bars, unless the player has moved
    /// it in Fate Woven's options. With no health bars showing, the bar keeps the place it last had.</summary>
    internal static void HoldBar()
    {
        if (Player.m_localPlayer == null || Root.Hud == null || Root.Canvas == null || !On)
            return;
        // Looked for by name until it turns up; its parts are re-read twice a second.
        if (_bar == null)
        {
            if (Time.unscaledTime < _barLook)
                return;
            _barLook = Time.unscaledTime + 1f;
            _bar = GameObject.Find("WildcardAbilityBar")?.transform as RectTransform;
            if (_bar == null)
                return;
            _partsAt = 0f;
            _heldY = float.NaN; // a fresh bar: whatever's held is of the one that was here before
        }
        if (!_bar.gameObject.activeInHierarchy || _bar.parent == null)
            return;
        if (Time.unscaledTime >= _moveAt)
        {
            _moveAt = Time.unscaledTime + 0.25f;
            _placed = Placed();
        }
        if (_placed)
            return;
        if (Time.unscaledTime >= _partsAt)
        {
            _partsAt = Time.unscaledTime + 0.5f;
            _bar.GetComponentsInChildren(false, _parts);
        }

        // The lowest bottom edge, in world space, of the bar's visible parts; parts under half a
        // unit tall don't count.
        float low = float.MaxValue;
        foreach (RectTransform r in _parts)
            if (r != null && r != _bar && r.gameObject.activeInHierarchy && r.rect.height >= 0.5f)
            {
                r.GetWorldCorners(_c4); // 0 is the bottom left of each
                low = Mathf.Min(low, _c4[0].y);
            }
        // The bar goes above whichever health bar sits higher.
        float high = float.MinValue;
        foreach (RectTransform r in Root.Hud.HealthParts)
            if (r != null && r.gameObject.activeInHierarchy)
            {
                r.GetWorldCorners(_c4); // 1 is the top left of each
                high = Mathf.Max(high, _c4[1].y);
            }
        if (low == float.MaxValue || high == float.MinValue)
        {
            // Nothing to measure against: the bar keeps the place it was last given.
            if (!float.IsNaN(_heldY) && _bar.anchoredPosition.y != _heldY)
                _bar.anchoredPosition = new Vector2(_bar.anchoredPosition.x, _heldY);
            return;
        }
        // Example: health top at 300 with canvas scale 0.5 gives a target of 300 + 40 × 0.5 = 320
        // in world units.
        float want = high + Gap * Root.Canvas.transform.lossyScale.y; // the canvas scales both
        // World distance turned into the parent's units: bar bottom at 310 and parent scale 0.5
        // give (320 − 310) / 0.5 = 20. The floor keeps a zero scale from dividing by zero.
        float delta = (want - low) / Mathf.Max(0.0001f, _bar.parent.lossyScale.y);
        // Shifts of half a unit or less are left alone, so the bar doesn't creep from rounding.
        if (Mathf.Abs(delta) > 0.5f)
            _bar.anchoredPosition += new Vector2(0f, delta);
        _heldY = _bar.anchoredPosition.y;
    }

    /// <summary>Park Fate Woven's own button out of sight and put its icon on the given tab.</summary>
    internal static void Park(RectTransform tab)
    {
        // Each tab is set up once; until Fate Woven's button turns up, it is looked for every half
        // second.
        if (tab == null || _iconOn == tab || Time.unscaledTime < _lookAt)
            return;
        _lookAt = Time.unscaledTime + 0.5f;
        if (_parked == null)
        {
            // The button goes under a hidden holder on the inventory, keeping its icon's art.
            if (InventoryGui.instance == null)
                return;
            Transform box = InventoryGui.instance.transform.Find("elrivia-fatewoven-parked");
            // GameObject.Find sees only active objects, so a button already under the inactive
            // holder must be found through the holder.
            GameObject found = box != null ? box.Find("WildcardFateWovenButton")?.gameObject : GameObject.Find("WildcardFateWovenButton");
            if (found == null)
                return;
            // The sprite is read before the button is deactivated and moved.
            _icon = found.transform.Find("icon")?.GetComponent<Image>()?.sprite;
            if (box == null)
            {
                var holder = new GameObject("elrivia-fatewoven-parked");
                // Inactive, so nothing parked under it ever shows.
                holder.SetActive(false);
                holder.transform.SetParent(InventoryGui.instance.transform, false);
                box = holder.transform;
            }
            found.transform.SetParent(box, false);
            found.SetActive(false);
            _parked = found;
        }

        // Only the icon moves onto the tab.
        Image icon = tab.Find("Clip/Tab/Icon")?.GetComponent<Image>();
        if (_icon != null && icon != null)
        {
            icon.sprite = _icon;
            icon.enabled = true;
        }
        // Recorded even when no icon could be set, so this tab isn't tried again.
        _iconOn = tab;
    }
}
