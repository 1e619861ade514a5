using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PriteVel
{
    // Reusable geometry + primitives shared by every Elrivia page.
    internal static class Kit
    {
        // Rounded-rect and glyph sprites, generated once from a signed-distance function, so
        // they scale crisply and without shipping image assets. Each panel's 9-slice border is
        // matched to its own radius so the corners stay round at any size.
        private static readonly Dictionary<int, Sprite> _round = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, Sprite> _ring = new Dictionary<int, Sprite>();
        private static readonly Dictionary<(Color, Color, Color), Sprite> _vgrads = new Dictionary<(Color, Color, Color), Sprite>();
        // PNG icons embedded as resources (named logical icons). Loaded on demand the first time a
        // button asks for one, falling back to a vanilla sprite with that name if the file is gone
        // or malformed.
        private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Sprite> _vanilla = new Dictionary<string, Sprite>();

        // Look up an icon by logical name (e.g. "create", "cog", "clipboard"); the resource is
        // "icons/<name>.png". The first call decodes the bytes and caches; later calls are free.
        internal static Sprite Icon(string name)
        {
            // A destroyed sprite compares equal to null in Unity, so a stale entry is rebuilt
            // rather than returned.
            if (_icons.TryGetValue(name, out Sprite cached) && cached != null) return cached;
            if (_vanilla.TryGetValue(name, out Sprite borrowed) && borrowed != null) return borrowed;

            using (Stream s = typeof(Kit).Assembly.GetManifestResourceStream("icons/" + name + ".png"))
            {
                if (s != null)
                {
                    var bytes = new byte[s.Length];
                    // The resource stream's length is read upfront, so the whole image lands in
                    // one buffer.
                    s.Read(bytes, 0, bytes.Length);
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "elrivia-icon-" + name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                    // A decode failure returns null without caching or falling back, so every
                    // later call retries the decode.
                    if (!LoadPng(t, bytes)) { UnityEngine.Object.Destroy(t); return null; }
                    var sp = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
                    sp.name = t.name;
                    return _icons[name] = sp;
                }
            }

            // Fallback: borrow a vanilla sprite with the same name so a missing icon shows
            // *something* from the original UI rather than nothing at all.
            foreach (Sprite sp in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sp.name == name) { _vanilla[name] = sp; return sp; }
            return null;
        }

        // Picture embedded as "whatsnew/<name>.jpg". Decoded on every call, not cached.
        internal static Sprite Picture(string name)
        {
            // LoadImage also decodes JPEG, so pictures pass through the same loader. Each call
            // makes a new texture, and the caller owns destroying it.
            using (Stream s = typeof(Kit).Assembly.GetManifestResourceStream("whatsnew/" + name + ".jpg"))
            {
                if (s == null) return null;
                var bytes = new byte[s.Length];
                s.Read(bytes, 0, bytes.Length);
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "elrivia-picture-" + name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                if (!LoadPng(t, bytes)) { UnityEngine.Object.Destroy(t); return null; }
                var sp = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
                sp.name = t.name;
                return sp;
            }
        }

        // The icon a mod ships beside its plugin (the package's "icon.png"), by the mod's GUID or
        // name. Null when that mod is not loaded or has no icon. Each call makes a new texture,
        // and the caller owns destroying it.
        internal static Sprite ModIcon(string mod)
        {
            BepInEx.PluginInfo info = null;
            foreach (var p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (p?.Metadata != null && (string.Equals(p.Metadata.GUID, mod, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Metadata.Name, mod, StringComparison.OrdinalIgnoreCase))) { info = p; break; }
            if (info == null || string.IsNullOrEmpty(info.Location)) return null;
            // The icon sits in the package folder, which may be the DLL's folder or one above it,
            // but never above the plugins folder.
            string plugins = Path.GetFullPath(BepInEx.Paths.PluginPath);
            for (string dir = Path.GetDirectoryName(Path.GetFullPath(info.Location)); dir != null; dir = Path.GetDirectoryName(dir))
            {
                string file = Path.Combine(dir, "icon.png");
                if (File.Exists(file))
                {
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "elrivia-modicon-" + mod, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                    if (!LoadPng(t, File.ReadAllBytes(file))) { UnityEngine.Object.Destroy(t); return null; }
                    var sp = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
                    sp.name = t.name;
                    return sp;
                }
                if (string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar), plugins.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) break;
            }
            return null;
        }

        private static Func<Texture2D, byte[], bool, bool> _load;
        internal static bool LoadPng(Texture2D tex, byte[] bytes)
        {
            if (_load == null)
            {
                // ImageConversion is looked up by name and bound once as a delegate. If it can't
                // be found, nothing is cached and every image load returns false.
                MethodInfo m = AccessTools.Method("UnityEngine.ImageConversion:LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                if (m == null) return false;
                _load = (Func<Texture2D, byte[], bool, bool>)Delegate.CreateDelegate(typeof(Func<Texture2D, byte[], bool, bool>), m);
            }
            // markNonReadable = false keeps the decoded pixels readable on the CPU.
            return _load(tex, bytes, false);
        }

        // Tinted icon image: keeps the source silhouette. preserveAspect keeps square icons square.
        internal static Image IconImg(Transform parent, string name, Color c, float size)
        {
            Image im = Img(parent, "Icon-" + name, Icon(name), c, false);
            im.preserveAspect = true;
            im.rectTransform.sizeDelta = new Vector2(size, size);
            return im;
        }

        // ---- RectTransform-only construction (no layout groups) ----------
        internal static RectTransform Node(Transform parent, string name)
        {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject(name, typeof(RectTransform)) { layer = 5 }; // UI
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        // Anchored at a top-left corner: (x,y) is the top-left offset from the parent's top-left,
        // w/h the size. This is how every widget reserves an exact slot with no layout engine.
        internal static RectTransform At(this RectTransform rt, float x, float y, float w, float h)
        {
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            // y counts downward from the parent's top edge, hence the negated y.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        // Stretch to fill the parent minus optional insets (used for panel fills).
        internal static RectTransform Fill(this RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        // No sprite draws a plain rectangle; no colour is white.
        internal static Image Img(Transform parent, string name, Sprite sprite = null, Color? color = null, bool sliced = true, bool raycast = false)
        {
            Image im = Node(parent, name).gameObject.AddComponent<Image>();
            im.sprite = sprite;
            im.color = color ?? Color.white;
            // Decorative images never swallow pointer events meant for controls beneath them,
            // unless the caller asks for a hit area.
            im.raycastTarget = raycast;
            // Slicing a sprite without borders, or a null sprite, would draw nothing useful, so
            // those stay Simple.
            im.type = (sliced && sprite != null) ? Image.Type.Sliced : Image.Type.Simple;
            return im;
        }

        // Solid, uniformly rounded panel (no border).
        internal static Image Panel(Transform parent, string name, Color fill, float radius = 8f)
        {
            return Img(parent, name, Rounded(Mathf.RoundToInt(radius)), fill);
        }

        // Two-layer panel: a ring outline with a rounded fill inset by 1 px inside it.
        // Returns (outline, fill) so callers can size/round the outline.
        internal static (Image outline, Image fill) Box(Transform parent, string name, Color fill, Color line, float radius = 8f)
        {
            Image outline = Img(parent, name, Ring(Mathf.RoundToInt(radius)), line);
            // The fill radius is one less to follow the ring's inner curve, with a floor of 2.
            Image bg = Panel(outline.transform, "Fill", fill, Mathf.Max(2f, radius - 1f));
            bg.rectTransform.Fill(1f);
            return (outline, bg);
        }

        // Escape a string so TMP treats it as literal text: a lone backslash or stray '<' would
        // otherwise be parsed as an escape / rich-text tag.
        internal static string Plain(string s) => (s ?? "").Replace("\\", "\\\u200B").Replace("<", "<\u200B");

        internal static TextMeshProUGUI Text(Transform parent, string name, string text, TMP_FontAsset font, float size, Color color)
        {
            var tmp = Quiet(Node(parent, name).gameObject, font ?? Fonts.Medium);
            tmp.fontSize = size;
            tmp.color = color;
            tmp.text = text;
            // Text never wraps and spills past its rect, so widths come from W() rather than the
            // RectTransform.
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.raycastTarget = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            return tmp;
        }

        // Add a TMP text while the object is inactive, then set the font before re-activating it.
        internal static TextMeshProUGUI Quiet(GameObject go, TMP_FontAsset font)
        {
            bool was = go.activeSelf;
            // Deactivating first means the component's first enable already sees the chosen font,
            // not TMP's default.
            go.SetActive(false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            go.SetActive(was);
            return tmp;
        }

        // Rounded rectangle (white, alpha-shaped). The 9-slice border is set to the radius + edge
        // padding, so corners stay round at any size.
        internal static Sprite Rounded(int r)
        {
            // Radius is clamped to 2..32 px, so larger radii share the 32 px sprite and the cache
            // never holds more than 31 entries.
            r = Mathf.Clamp(r, 2, 32);
            if (_round.TryGetValue(r, out Sprite cached) && cached != null) return cached;
            const float e = 2f;
            // The texture is the two corners plus 4 px of straight edge: r = 8 gives n = 20, lo =
            // hi = 10, so the flat middle is a single texel and all growth comes from 9-slicing.
            int n = r * 2 + 4;
            float lo = r + e, hi = n - r - e;
            cached = Make("elrivia-round-" + r, n, (fx, fy) =>
            {
                // ax/ay are how far the sample lies outside the central square on each axis. Zero
                // on both means inside, and the distance to the rounded edge is negative there.
                float ax = 0f < lo - fx ? lo - fx : (0f < fx - hi ? fx - hi : 0f);
                float ay = 0f < lo - fy ? lo - fy : (0f < fy - hi ? fy - hi : 0f);
                return Mathf.Sqrt(ax * ax + ay * ay) - r;
            }, new Vector4(r + e, r + e, r + e, r + e));
            _round[r] = cached;
            return cached;
        }

        // Outline ring of the rounded rectangle, with a minimum stroke thickness of 1.5 px.
        internal static Sprite Ring(int r)
        {
            // Same clamp and layout as Rounded, so ring r lines up with panel r when stacked in
            // Box.
            r = Mathf.Clamp(r, 2, 32);
            if (_ring.TryGetValue(r, out Sprite cached) && cached != null) return cached;
            const float e = 2f, minthickness = 1.5f;
            int n = r * 2 + 4;
            float lo = r + e, hi = n - r - e;
            cached = Make("elrivia-ring-" + r, n, (fx, fy) =>
            {
                float ax = 0f < lo - fx ? lo - fx : (0f < fx - hi ? fx - hi : 0f);
                float ay = 0f < lo - fy ? lo - fy : (0f < fy - hi ? fy - hi : 0f);
                float dOuter = Mathf.Sqrt(ax * ax + ay * ay) - r;
                // Inside the flat region the inner distance is the distance to the nearest
                // straight side. In a corner it mirrors the outer distance, so the stroke follows
                // the arc.
                float dInner = (ax <= 0f) && (ay <= 0f)
                    ? Mathf.Min(fx - e, fy - e, n - e - fx, n - e - fy)
                    : -dOuter;
                // The stroke is the band where dOuter <= 0 and dInner >= minthickness. Its width
                // therefore comes from the 1.5 px thickness plus the 2 px edge padding, not from
                // r.
                return Mathf.Max(dOuter, dInner - minthickness);
            }, new Vector4(r + e, r + e, r + e, r + e));
            _ring[r] = cached;
            return cached;
        }

        // Closed-shackle padlock: white-on-alpha.
        internal static Sprite Lock()
        {
            if (_lock != null) return _lock;
            return _lock = Make("elrivia-lock", 32, (x, y) =>
            {
                float body = Mathf.Max(Mathf.Abs(x - 16f) - 9f, Mathf.Abs(y - 10f) - 7.5f);
                // The shackle is a ring of radius 6 around (16, 18), 3.2 px thick, overlapping the
                // body top at y = 17.5.
                float arc = Mathf.Abs(Vector2.Distance(new Vector2(x, y), new Vector2(16f, 18f)) - 6f) - 1.6f;
                if (y < 17f) arc = 99f; // only the upper part of the ring forms the shackle
                return Mathf.Min(body, arc);
            }, Vector4.zero);
        }

        // Filled disc.
        internal static Sprite Circle()
        {
            if (_circle != null) return _circle;
            return _circle = Make("elrivia-circle", 64, (x, y) => Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f)) - 30f, Vector4.zero);
        }

        // 5-point star: the edge radius swings between 14.5 at the tips and 6.2 between them.
        internal static Sprite Star()
        {
            if (_star != null) return _star;
            return _star = Make("elrivia-star", 32, (x, y) =>
            {
                var p = new Vector2(x - 16f, y - 15.2f);
                // Atan2(x, y) measures the angle from the +y axis, so one tip points straight up
                // (texture y grows upward).
                float a = Mathf.Atan2(p.x, p.y), r = p.magnitude;
                float seg = Mathf.PI * 2f / 5f;
                // t is the angle folded into one fifth of the circle, 0 at a tip and ±seg/2 midway
                // between tips.
                float t = Mathf.Repeat(a + seg / 2f, seg) - seg / 2f;
                float edge = Mathf.Lerp(14.5f, 6.2f, Mathf.Abs(t) / (seg / 2f));
                return r - edge;
            }, Vector4.zero);
        }

        // Ornamental divider: a fading horizontal line + a knot at its right end, mirrored for the
        // right side.
        internal static RectTransform Ornament(Transform parent, string name, Color c, float w, float h, bool mirror, bool fade = true, bool line = true)
        {
            RectTransform o = Node(parent, name);
            o.pivot = o.anchorMin = o.anchorMax = new Vector2(0.5f, 0.5f);
            o.sizeDelta = new Vector2(w, h);
            // Negative x scale mirrors the children too, so the right-hand ornament fades toward
            // the outside just like the left.
            if (mirror) o.localScale = new Vector3(-1f, 1f, 1f);
            // Every measurement scales with height relative to 24 px. At h = 24 the knot is 46 px
            // wide and the line stops 45 px short of the right edge, so the two overlap by 1 px
            // with no gap.
            float s = h / 24f;
            if (line)
            {
                Image l = Img(o, "Line", fade ? FadeLine() : null, new Color(c.r, c.g, c.b, c.a * 0.8f), false);
                RectTransform lr = l.rectTransform;
                lr.pivot = lr.anchorMin = lr.anchorMax = new Vector2(0f, 0.5f);
                lr.anchoredPosition = Vector2.zero;
                lr.sizeDelta = new Vector2(Mathf.Max(0f, w - (45f * s)), 1.1f * s);
            }
            Image k = Img(o, "Knot", Icon("knot"), c, false);
            RectTransform kr = k.rectTransform;
            kr.pivot = kr.anchorMin = kr.anchorMax = new Vector2(1f, 0.5f);
            kr.anchoredPosition = Vector2.zero;
            kr.sizeDelta = new Vector2(46f * s, h);

            // Without a line, show only part of the knot, filled from the right
            // (fillOrigin 1 = right).
            if (!line)
            {
                k.type = Image.Type.Filled;
                k.fillMethod = Image.FillMethod.Horizontal;
                k.fillOrigin = 1;
                k.fillAmount = 0.43f;
            }

            // A faint drop shadow under every part keeps it legible.
            foreach (Image g in o.GetComponentsInChildren<Image>())
            {
                Shadow sh = g.gameObject.AddComponent<Shadow>();
                sh.effectColor = new Color(0f, 0f, 0f, 0.6f);
                sh.effectDistance = new Vector2(0f, -1f);
            }
            return o;
        }

        // Place two ornaments symmetrically around a centre line, a fixed gap from its edges.
        internal static void Flank(RectTransform l, RectTransform r, float half, float gap, float y = 0f)
        {
            if (l == null || r == null) return;
            float w = l.sizeDelta.x;
            // Each ornament's pivot is centred, hence the half-width term. The left width is used
            // for both, so both must be the same size.
            l.anchoredPosition = new Vector2(-half - gap - (w / 2f), y);
            r.anchoredPosition = new Vector2(half + gap + (w / 2f), y);
        }

        internal static void OrnamentWidth(RectTransform o, float w)
        {
            // A change under half a pixel is ignored, so repeated calls with the same layout don't
            // touch the RectTransforms.
            if (o == null || Mathf.Abs(o.sizeDelta.x - w) < 0.5f) return;
            float s = o.sizeDelta.y / 24f;
            o.sizeDelta = new Vector2(w, o.sizeDelta.y);
            // Child 0 is the line only when the ornament was built with line = true. With line =
            // false it is the knot, and this resizes the knot instead.
            RectTransform line = (RectTransform)o.GetChild(0);
            line.sizeDelta = new Vector2(Mathf.Max(0f, w - (45f * s)), line.sizeDelta.y);
        }

        // Ornaments on both sides of a title: the title stays where it is, the knots hang just
        // past its rendered width.
        internal static (RectTransform, RectTransform) Heading(TMP_Text title, float edge, Color c, float y = 0f)
        {
            float half = W(title) / 2f;
            // Each ornament fills from just past the text, 12 px gap, to edge beyond the title
            // box's half-width. It is never narrower than 60, even if that overruns.
            float w = Mathf.Max(60f, (title.rectTransform.sizeDelta.x / 2f) + edge - half - 12f);
            RectTransform l = Ornament(title.transform, "elrivia-knot-l", c, w, 24f, false);
            RectTransform r = Ornament(title.transform, "elrivia-knot-r", c, w, 24f, true);
            Flank(l, r, half, 12f, y);
            return (l, r);
        }

        // 64x1 white horizontal gradient, alpha rising linearly from 0 to full: the divider's vein.
        internal static Sprite FadeLine()
        {
            if (_fadeLine != null) return _fadeLine;
            var t = new Texture2D(64, 1, TextureFormat.RGBA32, false) { name = "elrivia-fadeline", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[64];
            // Integer maths gives 0 at i = 0 and exactly 255 at i = 63.
            for (int i = 0; i < 64; i++) px[i] = new Color32(255, 255, 255, (byte)(i * 255 / 63));
            t.SetPixels32(px);
            t.Apply(false, true);
            _fadeLine = Sprite.Create(t, new Rect(0f, 0f, 64f, 1f), new Vector2(0.5f, 0.5f), 100f);
            _fadeLine.name = t.name;
            return _fadeLine;
        }

        private static Sprite _circle, _star, _lock, _fadeLine, _glow, _caret;

        // 64² falloff (32px core of full strength, 16px rim to transparent), white, 9-sliced.
        internal static Sprite Glow()
        {
            if (_glow != null) return _glow;
            return _glow = Make("elrivia-glow", 64, (x, y) =>
            {
                float dx = Mathf.Max(new[] { 16f - x, 0f, x - 48f });
                float dy = Mathf.Max(new[] { 16f - y, 0f, y - 48f });
                float d = Mathf.Sqrt(dx * dx + dy * dy) / 16f;
                // The returned value is 0.5 - (1 - d)^3, which makes Make's alpha exactly (1 -
                // d)^3. With d = 0 across the 16..48 core, the core is fully opaque, and alpha
                // falls to 0 at 16 px past it: halfway out, alpha = 0.125.
                return 0.5f - (1f - Mathf.Clamp01(d)) * (1f - Mathf.Clamp01(d)) * (1f - Mathf.Clamp01(d));
            }, new Vector4(31f, 31f, 31f, 31f));
        }

        // 1x32 vertical gradient blending three colours top→middle→bottom, cached per colour set.
        internal static Sprite VGradient(Color top, Color mid, Color bottom)
        {
            // Keys compare the exact float components, so colours that differ only by rounding
            // each get their own texture.
            if (_vgrads.TryGetValue((top, mid, bottom), out Sprite cached) && cached != null) return cached;
            const int h = 32;
            var t = new Texture2D(1, h, TextureFormat.RGBA32, false) { name = "elrivia-vgrad", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[h];
            for (int i = 0; i < h; i++)
            {
                // Texture row 0 is the bottom, so f runs 1 at the bottom to 0 at the top. The top
                // colour owns the upper 45 % and the bottom colour the rest. For example, i = 16
                // gives f ≈ 0.48, just into the mid-to-bottom blend.
                float f = 1f - i / (float)(h - 1); // i = 0 at the bottom
                px[i] = f < 0.45f ? Color.Lerp(top, mid, f / 0.45f) : Color.Lerp(mid, bottom, (f - 0.45f) / 0.55f);
            }
            t.SetPixels(px);
            t.Apply(false, true);
            cached = Sprite.Create(t, new Rect(0f, 0f, 1f, h), new Vector2(0.5f, 0.5f), 100f);
            cached.name = t.name;
            return _vgrads[(top, mid, bottom)] = cached;
        }

        private static Sprite Make(string name, int n, Func<float, float, float> dist, Vector4 border)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = name };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - dist(x + 0.5f, y + 0.5f)) * 255f));
            t.SetPixels32(px);
            // makeNoLongerReadable is true, so these textures cannot be read or rewritten on the
            // CPU after this.
            t.Apply(false, true);
            // FullRect keeps a quad mesh. A tight mesh would break 9-slicing on the bordered
            // sprites.
            var sp = Sprite.Create(t, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, border);
            sp.name = name;
            return sp;
        }

        // A fold caret: a chevron pointing down (open); turned 90° it points right (shut).
        internal static Sprite Caret()
        {
            if (_caret != null) return _caret;
            return _caret = Make("elrivia-caret", 32, (x, y) =>
                Mathf.Min(ToSegment(x, y, 7f, 21f, 16f, 11f), ToSegment(x, y, 16f, 11f, 25f, 21f)) - 2.5f, Vector4.zero);
        }

        // Distance from (x, y) to the segment a-b.
        private static float ToSegment(float x, float y, float ax, float ay, float bx, float by)
        {
            var ab = new Vector2(bx - ax, by - ay);
            var ap = new Vector2(x - ax, y - ay);
            float k = Mathf.Clamp01(Vector2.Dot(ap, ab) / ab.sqrMagnitude);
            return (ap - ab * k).magnitude;
        }

        // The usual hover lift on a button: its graphic brightens while pointed at. The target
        // graphic is set when one is given. Returns the button, for its onClick.
        internal static Button Lit(Button b, Graphic target = null)
        {
            if (target != null) b.targetGraphic = target;
            ColorBlock cb = b.colors;
            // Components above 1 brighten the graphic, since the button multiplies its colour.
            cb.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            b.colors = cb;
            return b;
        }

        // ---- input field caret ------------------------------------------
        // Force an opaque white caret so it stays visible in every font.
        internal static void Caret(TMP_InputField f)
        {
            f.customCaretColor = true;
            f.caretColor = Color.white;
            f.caretWidth = 2;
            f.caretBlinkRate = 1f;
            // Cycling the component applies the new caret style.
            f.enabled = false;
            f.enabled = true;
        }

        // ---- measurement -------------------------------------------------
        // preferredWidth can read 0 on a text that has not laid out yet, so fall back to measuring
        // through a hidden clone with the same font settings, never rendered.
        private static TextMeshProUGUI _measure;
        // preferredWidth of a properly laid-out text (not mid-rebuild where it can read 0).
        internal static float W(TMP_Text t)
        {
            if (t == null) return 0f;
            if (t.isActiveAndEnabled)
            {
                float w = t.preferredWidth;
                // Zero is a trustworthy answer only for empty text. Otherwise an inactive or
                // not-yet-laid-out text falls through to the clone.
                if (w > 0f || string.IsNullOrEmpty(t.text)) return w;
            }
            if (_measure == null) // clone behind a disabled canvas (never renders, no raycast)
            {
                var host = new GameObject("elrivia-measure");
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<Canvas>().enabled = false;
                _measure = Quiet(Node(host.transform, "T").gameObject, t.font);
                _measure.textWrappingMode = TextWrappingModes.NoWrap;
                _measure.raycastTarget = false;
            }
            _measure.font = t.font;
            _measure.fontSize = t.fontSize;
            _measure.fontStyle = t.fontStyle;
            _measure.characterSpacing = t.characterSpacing;
            _measure.richText = t.richText;
            // Only font, size, style, spacing and rich-text settings are copied. Other settings
            // that affect width are not reflected here.
            return _measure.GetPreferredValues(t.text).x;
        }

        // ---- lifecycle ---------------------------------------------------
        internal static void Unload()
        {
            // Destroying the host removes the hidden canvas together with the clone.
            if (_measure != null) UnityEngine.Object.Destroy(_measure.transform.parent.gameObject);
            _measure = null;
            foreach (Sprite s in _round.Values) Kill(s);
            foreach (Sprite s in _ring.Values) Kill(s);
            _round.Clear();
            _ring.Clear();
            Kill(_circle); Kill(_star); Kill(_lock); Kill(_fadeLine); Kill(_glow); Kill(_caret);
            foreach (Sprite s in _vgrads.Values) Kill(s);
            _vgrads.Clear();
            // The single sprites are reset only after Kill, so the next call regenerates them
            // instead of returning destroyed objects.
            _glow = null; _fadeLine = null; _lock = null; _star = null; _circle = null; _caret = null;
            foreach (Sprite s in _icons.Values) Kill(s);
            _icons.Clear();
            _vanilla.Clear();
        }

        private static void Kill(Sprite s)
        {
            if (s == null) return;
            // The texture goes first because destroying the sprite alone would leave the generated
            // texture alive.
            UnityEngine.Object.Destroy(s.texture);
            UnityEngine.Object.Destroy(s);
        }

        // ---- animation ---------------------------------------------------
        // Uniform scroll speed for ScrollRects.
        internal const float ScrollSpeed = 1500f;
    }

}
