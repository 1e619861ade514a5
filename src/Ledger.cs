using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// Every change records its undo the moment it makes. Disable never answers
/// for something its enable was not asked to do.
internal sealed class Ledger
{
    private readonly List<Action> _undo = new List<Action>();

    internal void Img(Image i, Sprite sprite, Color color,
        Image.Type type = Image.Type.Sliced)
    {
        if (i == null) return;
        var s0 = i.sprite; var c0 = i.color; var t0 = i.type;
        // The undo is recorded before the change, so a failure part way still leaves a way back.
        _undo.Add(() => { if (i) { i.sprite = s0; i.color = c0; i.type = t0; } });
        i.sprite = sprite; i.color = color;
        /* Without a sprite there is nothing to slice. */
        i.type = sprite != null ? type : Image.Type.Simple;
    }

    internal void Txt(TMP_Text x, TMP_FontAsset font, float size, Color color,
        FontStyles style = FontStyles.Normal)
    {
        if (x == null) return;
        var f0 = x.font; var s0 = x.fontSize; var c0 = x.color; var st0 = x.fontStyle;
        bool a0 = x.enableAutoSizing;
        // Auto-sizing is restored as well, because a fixed size is forced below.
        _undo.Add(() => { if (x) { x.font = f0; x.fontSize = s0; x.color = c0;
            x.fontStyle = st0; x.enableAutoSizing = a0; } });
        if (font != null) x.font = font;
        x.fontSize = size; x.color = color; x.fontStyle = style;
        x.enableAutoSizing = false;
    }

    internal void Do(Action apply, Action undo)
    {
        _undo.Add(undo);
        apply();
    }

    internal void Font(TMP_Text x, TMP_FontAsset font)
    {
        if (x == null || font == null) return;
        var f0 = x.font;
        _undo.Add(() => { if (x) x.font = f0; });
        x.font = font;
    }

    internal void Align(TMP_Text x, TextAlignmentOptions a)
    {
        if (x == null) return;
        var a0 = x.alignment;
        _undo.Add(() => { if (x) x.alignment = a0; });
        x.alignment = a;
    }

    internal void Off(Graphic g)
    {
        // A graphic that is already off records nothing, so undo never enables something this
        // ledger did not disable.
        if (g == null || !g.enabled) return;
        _undo.Add(() => { if (g) g.enabled = true; });
        g.enabled = false;
    }

    internal void Hide(GameObject go)
    {
        // The same rule for objects: only what this ledger hid is shown again.
        if (go == null || !go.activeSelf) return;
        _undo.Add(() => { if (go) go.SetActive(true); });
        go.SetActive(false);
    }

    /// Full rect state: restyle patches also nudge a native rect (a box's
    /// pivot, handed across in one move), so remembering sizeDelta alone
    /// would leave part of such a patch behind after undo.
    internal void Rect(RectTransform r, Action<RectTransform> change)
    {
        if (r == null) return;
        var a = r.anchorMin; var b = r.anchorMax; var p = r.pivot;
        var pos = r.anchoredPosition; var size = r.sizeDelta; var scale = r.localScale;
        _undo.Add(() => { if (r) { r.anchorMin = a; r.anchorMax = b; r.pivot = p;
            r.anchoredPosition = pos; r.sizeDelta = size; r.localScale = scale; } });
        change(r);
    }

    /// A clone is destroyed on undo.
    internal T Own<T>(T c) where T : Component
    {
        if (c != null) _undo.Add(() =>
        {
            if (c)
            {
                // Destroy is last-frame: a stale clone on the next apply's
                // insertion index shifts every instance behind it.
                var g = c.gameObject;
                // It is disabled and detached at once because Destroy takes effect only at the end
                // of the frame.
                g.SetActive(false);
                g.transform.SetParent(null, false);
                Object.Destroy(g);
            }
        });
        return c;
    }

    internal T Added<T>(T c) where T : Component
    {
        // Components are removed at once, so a re-apply in the same frame finds none left over.
        if (c != null) _undo.Add(() => { if (c) Object.DestroyImmediate(c); });
        return c;
    }

    internal void Undo()
    {
        // Undo runs newest first, so repeated changes to one object end on its oldest state.
        for (int i = _undo.Count - 1; i >= 0; i--)
        {
            // One failing undo is logged and the rest still run.
            try { _undo[i](); }
            catch (Exception e) { Log.Warn("undo: " + e.Message); }
        }
        // Cleared afterward, so a second Undo does nothing.
        _undo.Clear();
    }
}
