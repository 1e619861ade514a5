/*
 * Adds knot ornaments and fading edge lines to existing UI rects, and keeps every piece in a
 * registry so that one setting can show or hide them all. Bind hooks Apply to that setting's
 * change event. Apply prunes destroyed entries, toggles the tracked ornaments and swaps each
 * divider against its plain graphic. It then switches each restyled box between margin-padded
 * sprites drawn here and the plain Kit ones, and finally raises Changed. Textures drawn here are
 * cached, and Unload destroys them after restoring the plain sprites and clearing the registries.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// Celtic knotwork that fades into the vanilla panels. Corner knots and
/// shield dividers, plain images attached to the native rects, gated
/// on the KNOTWORK setting.
internal static class Knots
{
    internal const float CornerKnot = 22f;
    internal const float CornerSmall = 3f;
    internal const float EdgeReach = 0.62f;
    internal const float Shield = 14f;
    internal const float Trinity = 11f;
    internal const float DialogKnot = 18f;

    private static readonly List<GameObject> _orn = new List<GameObject>();
    private static readonly List<Swap> _swaps = new List<Swap>();
    private static readonly List<Box> _boxes = new List<Box>();

    /// <summary>
    /// A missing setting counts as on, so decoration shows by default.
    /// </summary>
    private static bool Show => Cfg.Knotwork == null || Cfg.Knotwork.Value;

    private static Sprite _fadeV;
    private static readonly Dictionary<int, Sprite> _ring2 = new Dictionary<int, Sprite>();
    private static readonly Dictionary<int, Sprite> _round2 = new Dictionary<int, Sprite>();

    internal static void Bind()
    {
        if (Cfg.Knotwork == null) return;
        // Removing the handler before adding it means repeated Bind calls still leave exactly one
        // subscription.
        Cfg.Knotwork.SettingChanged -= OnSetting;
        Cfg.Knotwork.SettingChanged += OnSetting;
    }

    private static void OnSetting(object s, EventArgs e) => Apply();

    internal static void Apply()
    {
        // The forced prune runs first so the loops below never touch a destroyed GameObject.
        Prune(true);
        bool on = Show;
        foreach (var g in _orn) if (g.activeSelf != on) g.SetActive(on);
        foreach (var w in _swaps)
        {
            if (w.Orn.activeSelf != on) w.Orn.SetActive(on);
            if (w.Plain != null) w.Plain.enabled = !on;
        }
        foreach (var b in _boxes) Corners(b, on);
        Changed?.Invoke();
    }

    internal static event Action Changed;

    // Destroyed decoration is dropped from the registry once it has
    // grown past the threshold.
    private static int _pruneAt = 64;
    private static void Prune(bool now)
    {
        // Unforced pruning waits for the combined count to reach the threshold, so most Track
        // calls skip the scan.
        if (!now && _orn.Count + _swaps.Count + _boxes.Count < _pruneAt) return;
        _orn.RemoveAll(g => g == null);
        _swaps.RemoveAll(w => w.Orn == null);
        _boxes.RemoveAll(b => b.Line == null);
        // The next threshold is twice the survivors, never below 64; for example, 40 survivors
        // move it to 80.
        _pruneAt = Mathf.Max(64, (_orn.Count + _swaps.Count + _boxes.Count) * 2);
    }

    private static GameObject Track(GameObject g)
    {
        Prune(false);
        _orn.Add(g);
        // A new piece starts in the current setting state, so an ornament added while the setting
        // is off stays hidden.
        g.SetActive(Show);
        return g;
    }

    /// <summary>
    /// Builds an overlay over a box outline with two fading runs per decorated corner plus a knot
    /// on each. It then registers the overlay as an ornament and the line and fill as a Box, so
    /// Apply can swap their sprites later.
    /// </summary>
    internal static void Corners(Image line, Image fill, int r,
        Color accent, Transform host = null)
    {
        if (line == null) return;
        RectTransform t;
        if (host == null)
            t = Kit.Fill(Kit.Node(line.transform, "elrivia-corners"));
        else
        {
            // Under a separate host, the overlay copies the line's anchors, pivot, position and
            // size so it takes the same rect relative to that host.
            var src = line.rectTransform;
            t = Kit.Node(host, "elrivia-corners");
            t.anchorMin = src.anchorMin; t.anchorMax = src.anchorMax;
            t.pivot = src.pivot;
            t.anchoredPosition = src.anchoredPosition;
            t.sizeDelta = src.sizeDelta;
        }
        Color c = new Color(accent.r, accent.g, accent.b, 0.75f);
        // With a 22px knot centred on the corner, ts is 22/2 - 1 = 10. Each run therefore starts
        // 10px in, just under the knot's inner half.
        float ks = CornerKnot, ts = ks / 2f - 1f;

        /* Two fading runs meet at the top-left corner, two at the
         * bottom-right one. */
        Line(t, true, new Vector2(0, 1), new Vector2(EdgeReach, 1),
            new Vector2(ts, -1), new Vector2(0, 0), c, true);
        // Each run starts at its knot corner and covers 62% of that edge, which is the 0.38 to 1
        // span here. FadeV is opaque at the top, so this left run ending at the top corner stays
        // unflipped and the right run is mirrored.
        Line(t, false, new Vector2(0, 0.38f), new Vector2(0, 1),
            new Vector2(0, 0), new Vector2(1, -ts), c, false);
        Line(t, true, new Vector2(0.38f, 0), new Vector2(1, 0),
            new Vector2(0, 0), new Vector2(-ts, 1), c, false);
        Line(t, false, new Vector2(1, 0), new Vector2(1, EdgeReach),
            new Vector2(-1, ts), new Vector2(0, 0), c, true);

        /* An eternity knot on each of those two corners. */
        Color knot = new Color(accent.r, accent.g, accent.b, 0.85f);
        foreach (var corner in new[] { new Vector2(0, 1), new Vector2(1, 0) })
        {
            var p = Kit.Img(t, "Knot", Kit.Icon("eternity"), knot);
            p.preserveAspect = true;
            var pr = p.rectTransform; pr.anchorMin = pr.anchorMax = corner;
            pr.pivot = new Vector2(0.5f, 0.5f);
            pr.anchoredPosition = Vector2.zero;
            pr.sizeDelta = new Vector2(ks, ks);
        }
        // Being the last sibling draws the overlay above the line's other children.
        t.SetAsLastSibling();
        Track(t.gameObject);

        // The box is registered before its sprites are set, so later Apply calls keep it in step
        // with the setting.
        var b = new Box { Line = line, Fill = fill, R = r };
        _boxes.Add(b);
        Corners(b, Show);
    }

    /// <summary>
    /// Each run is a 1px band on the inner side of its edge; for example, the top run spans offsets
    /// -1 to 0 in y.
    /// </summary>
    private static void Line(RectTransform parent, bool horizontal,
        Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax,
        Color c, bool flip)
    {
        var i = Kit.Img(parent, horizontal ? "EdgeH" : "EdgeV",
            horizontal ? Kit.FadeLine() : FadeV(), c);
        var r = i.rectTransform;
        r.anchorMin = aMin; r.anchorMax = aMax; r.pivot = new Vector2(0.5f, 0.5f);
        r.offsetMin = oMin; r.offsetMax = oMax;
        // A negative scale mirrors the image about its centred pivot, which reverses the fade
        // without moving the rect.
        if (flip) r.localScale = horizontal
            ? new Vector3(-1f, 1f, 1f) : new Vector3(1f, -1f, 1f);
    }

    private static void Corners(Box b, bool on)
    {
        if (b.Line == null) return;
        // While the setting is on, the line takes the margin-padded ring; otherwise it takes the
        // plain Kit ring of the same radius.
        b.Line.sprite = on ? Ring2(b.R) : Kit.Ring(b.R);
        if (b.Fill != null)
        {
            // The fill radius is one less than the line's, with a floor of 2; R 8 gives 7, and R 2
            // gives 2.
            int f = Mathf.RoundToInt(Mathf.Max(2f, b.R - 1f));
            b.Fill.sprite = on ? Round2(f) : Kit.Rounded(f);
        }
    }

    private static Sprite FadeV()
    {
        if (_fadeV != null) return _fadeV;
        // A 1x64 texture whose alpha rises row by row from 0 at the bottom to 255 at the top; row
        // 32 gets 32*255/63 = 129 by integer division. It is built once and cached.
        var t = new Texture2D(1, 64, TextureFormat.RGBA32, false) { name = "elrivia-fadeline-v" };
        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
        var px = new Color32[64];
        for (int y = 0; y < 64; y++) px[y] = new Color32(255, 255, 255, (byte)(y * 255 / 63));
        // Apply(false, true) uploads without mipmaps and drops the CPU-side copy, so the pixels
        // cannot be read back.
        t.SetPixels32(px); t.Apply(false, true);
        _fadeV = Sprite.Create(t, new Rect(0, 0, 1, 64), new Vector2(0.5f, 0.5f), 100f);
        _fadeV.name = t.name;
        return _fadeV;
    }

    /* Corner sprites with a 2px transparent margin, cached per radius. */
    private static Sprite Round2(int r) => Two(_round2, r, false);
    private static Sprite Ring2(int r) => Two(_ring2, r, true);

    private static Sprite Two(Dictionary<int, Sprite> cache, int r, bool ring)
    {
        // Radii outside 2 to 32 are clamped, and the clamped value is the cache key, so a request
        // for 40 reuses the 32 sprite.
        r = Mathf.Clamp(r, 2, 32);
        // A cached sprite that has since been destroyed fails the null check and is drawn again.
        if (cache.TryGetValue(r, out var s) && s != null) return s;
        // The side is the radius on both sides plus the 2px margin on both sides; r 8 gives a
        // 20x20 texture.
        int n = r * 2 + 4;
        float c = Mathf.Min(CornerSmall, r);
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
        t.name = (ring ? "elrivia-ring2-" : "elrivia-round2-") + r;
        var px = new Color32[n * n];
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            float px_ = x + 0.5f, py = y + 0.5f;
            // Pixels are sampled at their centres. With y pointing up, the quadrants where left
            // equals up are top-left and bottom-right, and these take the small radius.
            bool left = px_ < n / 2f, up = py > n / 2f;
            float rr = left == up ? c : r;
            /* Distance to a rounded rect inset by the 2px margin; the
             * top-left and bottom-right corners take the small radius. */
            float md = rr + 2f, far = n - rr - 2f;
            float dx = Mathf.Max(md - px_, 0f, px_ - far);
            float dy = Mathf.Max(md - py, 0f, py - far);
            // dx and dy measure how far the pixel lies outside the inner rect, so d is its
            // distance past the rounded edge. Where r is 8 and the small radius is 3, the pixel at
            // x 1.5 gets d 0.5 and x 2.5 gets d -0.5, which puts the edge exactly at the 2px
            // margin.
            float d = Mathf.Sqrt(dx * dx + dy * dy) - rr;
            if (ring)
            {
                /* The ring fades out 1.5px inside the outline. */
                const float Margin = 1.5f;
                // Inside the straight part, quiet is the depth from the nearest inset edge; in the
                // curved corners it is -d. Raising d to quiet - 1.5 hollows the shape. For
                // example, x 2.5 has alpha 1, x 3.5 has alpha 0.5 and x 4.5 has alpha 0.
                float quiet = dx <= 0f && dy <= 0f
                    ? Mathf.Min(px_ - 2f, py - 2f, n - 2f - px_, n - 2f - py)
                    : -d;
                d = Mathf.Max(d, quiet - Margin);
            }
            // Alpha 0.5 - d gives a one-pixel antialiased edge; d 0 yields alpha 0.5, stored as
            // byte 127.
            float a = Mathf.Clamp01(0.5f - d);
            px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
        }
        t.SetPixels32(px); t.Apply(false, true);
        // Slice borders of r+2 keep each corner, margin included, at full size while the middle
        // stretches.
        s = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f,
            0, SpriteMeshType.FullRect, new Vector4(r + 2, r + 2, r + 2, r + 2));
        s.name = t.name;
        return cache[r] = s;
    }

    internal static void Unload()
    {
        // Boxes get their plain Kit sprites back before the cached sprites are destroyed, so no
        // restyled Image keeps a destroyed sprite. Tracked ornaments are only forgotten here, not
        // destroyed.
        if (Cfg.Knotwork != null) Cfg.Knotwork.SettingChanged -= OnSetting;
        Changed = null;
        foreach (var w in _swaps) if (w.Plain != null) w.Plain.enabled = true;
        foreach (var b in _boxes) Corners(b, false);
        _orn.Clear(); _swaps.Clear(); _boxes.Clear(); _pruneAt = 64;
        foreach (var s in _ring2.Values) Kill(s);
        foreach (var s in _round2.Values) Kill(s);
        _ring2.Clear(); _round2.Clear();
        Kill(_fadeV); _fadeV = null;
    }

    private static void Kill(Sprite s)
    {
        if (s == null) return;
        // The texture and the sprite were both created here, so both are destroyed.
        UnityEngine.Object.Destroy(s.texture);
        UnityEngine.Object.Destroy(s);
    }

    // A restyled box: its line and fill carry the knotwork sprites
    // while the setting is on, the plain ones while it is off.
    private sealed class Box
    {
        /// <summary>
        /// R is the outline radius; the fill uses R - 1, with a floor of 2.
        /// </summary>
        internal Image Line; internal Image Fill; internal int R;
    }

    /* A divider: the plain graphic is disabled while its knotwork
     * twin shows, and enabled again when it is hidden. */
    private sealed class Swap { internal GameObject Orn; internal Graphic Plain; }

    internal static RectTransform Divider(Graphic plain, bool shield, Color accent)
    {
        if (plain == null) return null;
        float ks = shield ? Shield : Trinity;
        var root = Kit.Node(plain.transform, "elrivia-kdiv");
        root.anchorMin = new Vector2(0f, 0.5f); root.anchorMax = new Vector2(1f, 0.5f);
        root.pivot = new Vector2(0.5f, 0.5f);
        // The anchors span the parent's full width with zero size delta, so the strip matches that
        // width at height ks and is centred vertically.
        root.anchoredPosition = Vector2.zero; root.sizeDelta = new Vector2(0f, ks);
        Fill(root, ks, shield, accent);
        Prune(false);
        _swaps.Add(new Swap { Orn = root.gameObject, Plain = plain });
        // The plain graphic is hidden exactly while its knotwork twin shows.
        root.gameObject.SetActive(Show); plain.enabled = !Show;
        return root;
    }

    internal static RectTransform DividerAt(Transform parent, float x, float y, float w,
        bool shield, Color accent)
    {
        float ks = shield ? Shield : Trinity;
        // The given y is offset by half the strip height; a shield divider at y 100 passes 93.
        var d = Kit.At(Kit.Node(parent, "elrivia-kdiv"), x, y - ks / 2f, w, ks);
        Fill(d, ks, shield, accent);
        Track(d.gameObject); return d;
    }

    /* A freestanding divider at a width the caller gives; it is not
     * tracked by the setting. */
    internal static RectTransform Loose(Transform parent, float w, bool shield, Color accent)
    {
        // The result is never registered, so Apply and Unload leave it alone.
        float ks = shield ? Shield : Trinity;
        var d = Kit.Node(parent, "elrivia-kdiv");
        d.sizeDelta = new Vector2(w, ks);
        Fill(d, ks, shield, accent);
        return d;
    }

    internal static bool On => Show;
    private static void Fill(RectTransform root, float ks, bool shield, Color accent)
    {
        // Each line stops ks/2 + 8 short of the centre; for a shield that is 15px, leaving a 30px
        // gap around the 14px knot. Both lines are 1px tall.
        var line = new Color(accent.r, accent.g, accent.b, 0.315f);
        var l = Kit.Img(root, "L", Kit.FadeLine(), line).rectTransform;
        l.anchorMin = new Vector2(0f, 0.5f); l.anchorMax = new Vector2(0.5f, 0.5f);
        l.pivot = new Vector2(0.5f, 0.5f);
        l.offsetMin = new Vector2(0f, -0.5f);
        l.offsetMax = new Vector2(-(ks / 2f + 8f), 0.5f);
        var r = Kit.Img(root, "R", Kit.FadeLine(), line).rectTransform;
        r.anchorMin = new Vector2(0.5f, 0.5f); r.anchorMax = new Vector2(1f, 0.5f);
        r.pivot = new Vector2(0.5f, 0.5f);
        r.offsetMin = new Vector2(ks / 2f + 8f, -0.5f);
        r.offsetMax = new Vector2(0f, 0.5f);
        // Mirroring the right line makes its fade the reverse of the left line's, so both sides
        // match around the knot.
        r.localScale = new Vector3(-1f, 1f, 1f);
        /* The knot sits at 0.45 alpha between lines at 0.315. */
        var k = Kit.Img(root, "Knot", Kit.Icon(shield ? "shield-knot" : "knot-up"),
            new Color(accent.r, accent.g, accent.b, 0.45f));
        k.preserveAspect = true;
        var kr = k.rectTransform; kr.pivot = kr.anchorMax = kr.anchorMin = new Vector2(0.5f, 0.5f);
        kr.anchoredPosition = Vector2.zero; kr.sizeDelta = new Vector2(ks, ks);
    }

    // The dialogs have no header, the knot is a free
    // piece. Pivot at its own bottom above the title's centre.
    internal static RectTransform AboveTitle(TMP_Text title, Color accent, float gap = 6f)
    {
        // The knot is a child of the title, anchored at its centre with a bottom pivot. It is
        // raised by half the font size plus the gap, so font size 36 with a gap of 6 places it
        // 24px up.
        if (title == null) return null;
        var knot = Kit.Img(title.rectTransform, "elrivia-dlgknot",
            Kit.Icon("knot-up"), new Color(accent.r, accent.g, accent.b, 0.45f));
        knot.preserveAspect = true;
        var r = knot.rectTransform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.pivot = new Vector2(0.5f, 0f);
        r.sizeDelta = new Vector2(DialogKnot, DialogKnot);
        float ch = title.fontSize * 0.5f;
        r.anchoredPosition = new Vector2(0f, ch + gap);
        Track(knot.gameObject);
        return r;
    }
    // A knot centred at the top of a box, y px below its edge.
    internal static RectTransform DialogTop(RectTransform box, float y, Color accent)
    {
        // The top pivot and top anchor put the knot's upper edge y px down, and tracking lets the
        // setting toggle it.
        var knot = Kit.Img(box, "elrivia-dlgknot", Kit.Icon("knot-up"),
            new Color(accent.r, accent.g, accent.b, 0.45f));
        knot.preserveAspect = true;
        var r = knot.rectTransform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
        r.pivot = new Vector2(0.5f, 1f);
        r.sizeDelta = new Vector2(DialogKnot, DialogKnot);
        r.anchoredPosition = new Vector2(0f, -y);
        Track(knot.gameObject);
        return r;
    }
}
