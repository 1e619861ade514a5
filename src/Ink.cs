/*
 * Recolours the text and image graphics under watched UI pages into an ink palette while the
 * inventory screen is visible, and can undo it. Watch registers pages and Leave registers subtrees
 * to skip. Tick, called repeatedly, finds new TMP texts and Images on each active page and decides
 * whether each sits on a dark backing, by walking its ancestors and by checking dark images that
 * overlap it. It then attaches an Inked or InkedImage component, which remembers the original
 * colour and reapplies the ink every LateUpdate. The seen sets make each graphic be judged once,
 * and Release restores recorded colours and empties the page and seen records, so pages must be
 * watched again afterwards.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    internal static class Ink
    {
        /// <summary>
        /// Luminance below which an image counts as a dark backing; the weights below are the Rec.
        /// 601 luma coefficients, so (0.2, 0.2, 0.2) gives 0.2 and is dark while (0.5, 0.5, 0.5)
        /// gives 0.5 and is not.
        /// </summary>
        private const float DarkLuminance = 0.35f;
        /// <summary>
        /// Alpha an image needs to count as dark: Dark uses &gt;= for plain images but &gt; for
        /// images Art.Wears reports, and OverDark also requires the inherited alpha to exceed it.
        /// </summary>
        private const float DarkAlpha = 0.3f;
        private const float InkHue = 0.075f;
        private const float InkSaturation = 0.6f;
        private const float InkTop = 1.08f;
        private const float Darkest = 0.14f;
        private const float Lightest = 0.38f;
        /// <summary>
        /// Saturation at or above which a colour keeps its own hue in Of and counts as coloured for
        /// Selection and Line.
        /// </summary>
        private const float SaturatedFrom = 0.35f;
        private const float SaturationBoost = 1.15f;
        private const float SaturatedValue = 0.42f;
        private const float RedWeight = 0.299f;
        private const float GreenWeight = 0.587f;
        private const float BlueWeight = 0.114f;
        private const int RedShift = 16;
        private const int GreenShift = 8;
        /// <summary>
        /// Name of the sibling that marks a text as sitting in a cell; see CellOf.
        /// </summary>
        private const string CellFillName = "elrivia-fill";
        private const string KnotSpritePrefix = "elrivia-icon-knot";
        private const float ThinLine = 2f;
        /// <summary>
        /// Alpha at or below which a colour is treated as not shown and left untouched.
        /// </summary>
        private const float Invisible = 0.01f;
        private const float InkAlphaFloor = 0.55f;
        /// <summary>
        /// Highest alpha a saturated fill may have to be read as a selection highlight.
        /// </summary>
        private const float SoftMost = 0.2f;
        private const string RoundSpritePrefix = "elrivia-round-";
        private const string RingSpritePrefix = "elrivia-ring-";
        private const string BoxFillName = "Fill";
        private const float PickedFillAlpha = 0.2f;
        private const float PickedLineAlpha = 0.45f;
        private const float PickedGrey = 0.24f;
        private const float PickedLightGrey = 0.85f;
        private const float LeatherFillAlpha = 0.16f;
        private const float LeatherLineAlpha = 0.4f;
        /// <summary>
        /// Captures six hex digits for RGB and an optional two-digit alpha suffix, which Tags
        /// carries over unchanged.
        /// </summary>
        private static readonly Regex ColorTag = new Regex("<color=#([0-9A-Fa-f]{6})([0-9A-Fa-f]{2})?>");
        /// <summary>
        /// Shared by all pages: seen and seenImages hold instance IDs of graphics already judged,
        /// so a rejected graphic is not examined again on later ticks until Release clears them.
        /// </summary>
        private static readonly List<Transform> pages = new List<Transform>();
        /// <summary>
        /// Subtrees registered by Leave; anything at or under one of these is never inked. Entries
        /// persist across Release, and only destroyed ones are pruned, in Tick.
        /// </summary>
        private static readonly List<Transform> left = new List<Transform>();
        private static readonly HashSet<int> seen = new HashSet<int>();
        private static readonly List<Inked> inked = new List<Inked>();
        /// <summary>
        /// Reused buffers filled by GetComponentsInChildren; images holds the current page's active
        /// images and is what OverDark reads.
        /// </summary>
        private static readonly List<TMP_Text> found = new List<TMP_Text>();
        private static readonly List<Image> images = new List<Image>();
        private static readonly HashSet<int> seenImages = new HashSet<int>();
        private static readonly List<InkedImage> tinted = new List<InkedImage>();

        internal static void Watch(Transform page)
        {
            // Pages are only collected when Art.Wood is set; null and duplicates are ignored.
            if (!Art.Wood || page == null || pages.Contains(page))
                return;
            pages.Add(page);
        }

        internal static void Leave(Transform part)
        {
            if (part != null && !left.Contains(part))
                left.Add(part);
        }

        internal static void Tick()
        {
            // Each call handles only graphics not yet seen, so it can run every frame at little
            // cost once a page is settled.
            if (pages.Count == 0 || !InventoryGui.IsVisible())
                return;
            // Destroyed pages and parts compare equal to null in Unity, so they are dropped before
            // use.
            pages.RemoveAll(delegate (Transform page) { return page == null; });
            left.RemoveAll(delegate (Transform part) { return part == null; });
            foreach (Transform page in pages)
            {
                if (!page.gameObject.activeInHierarchy)
                    continue;
                // Inactive children are included here but skipped below before being marked seen,
                // so they are picked up once they become active.
                page.GetComponentsInChildren(true, found);
                bool gathered = false;
                foreach (TMP_Text text in found)
                {
                    // seen.Add runs before the Left check, so a text under a left part is marked
                    // seen and never revisited.
                    if (!text.gameObject.activeInHierarchy || !seen.Add(text.GetInstanceID()) || Left(text.transform))
                        continue;
                    // A label on a dark backing keeps its colour unless it sits in a cell.
                    if (CellOf(text.transform) == null && OnDark(text.transform, page))
                        continue;
                    // Cell texts skip the overlap test and are always inked here; Inked itself
                    // later checks whether the cell is a dark slot.
                    if (CellOf(text.transform) == null)
                    {
                        if (!gathered)
                        {
                            // Gathered lazily, once per page and only for active images, because
                            // OverDark reads this buffer.
                            page.GetComponentsInChildren(images);
                            gathered = true;
                        }
                        if (OverDark(text.rectTransform))
                            continue;
                    }
                    Inked mark = text.gameObject.AddComponent<Inked>();
                    mark.Apply();
                    inked.Add(mark);
                }
                // Makes sure the image pass sees this page's images even when no text needed them.
                if (!gathered)
                    page.GetComponentsInChildren(images);
                foreach (Image image in images)
                {
                    if (image == null || !seenImages.Add(image.GetInstanceID()) || Art.Wears(image) || Left(image.transform))
                        continue;
                    // Three kinds are inked: ornaments, ring sprites with a child named Fill, and
                    // round or sprite-less fills; anything else is marked seen and left as it is.
                    bool ornament = OrnamentShape(image);
                    Image fill = ornament ? null : PairedFill(image);
                    if (!ornament && fill == null && !FillShape(image))
                        continue;
                    // Passing the image itself to OverDark stops it counting as its own backing.
                    // Ornaments on dark backings are skipped entirely, while fills and rings keep
                    // the flag so they get the lighter grey.
                    bool leather = OnDark(image.transform, page) || OverDark(image.rectTransform, image);
                    if (leather && ornament)
                        continue;
                    // The fields are set before Apply because Apply picks its colour route from
                    // them, and every later LateUpdate reuses them.
                    InkedImage mark = image.gameObject.AddComponent<InkedImage>();
                    mark.Ornament = ornament;
                    mark.Pair = fill;
                    mark.Leather = leather;
                    mark.Apply();
                    tinted.Add(mark);
                }
            }
        }

        internal static void Release()
        {
            // Each mark restores only a colour it still holds and then destroys itself; null
            // entries are marks already destroyed.
            foreach (Inked mark in inked)
                if (mark != null)
                    mark.Release();
            inked.Clear();
            foreach (InkedImage mark in tinted)
                if (mark != null)
                    mark.Release();
            tinted.Clear();
            seenImages.Clear();
            pages.Clear();
            seen.Clear();
        }

        internal static Color Of(Color color)
        {
            float hue, saturation, value;
            Color.RGBToHSV(color, out hue, out saturation, out value);
            // Saturated colours keep their hue, get saturation ×1.15 capped at 1, and a fixed
            // value of 0.42. Others take hue 0.075 and value 1.08 minus the source value, clamped
            // to 0.14–0.38: white gives 0.08, clamped to 0.14, so light text turns dark; value 0.8
            // gives 0.28; black gives 0.38.
            Color ink = saturation >= SaturatedFrom
                ? Color.HSVToRGB(hue, Mathf.Min(1f, saturation * SaturationBoost), SaturatedValue)
                : Color.HSVToRGB(InkHue, InkSaturation, Mathf.Clamp(InkTop - value, Darkest, Lightest));
            ink.a = color.a;
            return ink;
        }

        // Hex colours in rich text tags are inked as well, keeping any alpha suffix.
        internal static string Tags(string text)
        {
            // The plain substring test avoids running the regex on text that has no colour tag.
            if (string.IsNullOrEmpty(text) || text.IndexOf("<color=#", System.StringComparison.Ordinal) < 0)
                return text;
            return ColorTag.Replace(text, delegate (Match match)
            {
                // Groups[1] is always six hex digits; the shifts and byte casts then pick out red,
                // green and blue, e.g. 0x336699 gives 0x33, 0x66 and 0x99.
                int rgb = int.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                // Alpha is fixed at 255 for the conversion; the tag's own alpha suffix comes back
                // unchanged from Groups[2], which is empty when there is none.
                Color32 source = new Color32((byte)(rgb >> RedShift), (byte)(rgb >> GreenShift), (byte)rgb, 255);
                return "<color=#" + ColorUtility.ToHtmlStringRGB(Of(source)) + match.Groups[2].Value + ">";
            });
        }

        internal static Image CellOf(Transform text)
        {
            if (text.parent == null)
                return null;
            // A text is in a cell when its parent has a child named elrivia-fill; the result is
            // that child's Image, or null if it has none.
            return text.parent.Find(CellFillName) == null ? null : text.parent.Find(CellFillName).GetComponent<Image>();
        }

        private static bool Left(Transform text)
        {
            // IsChildOf is also true for the part itself.
            foreach (Transform part in left)
                if (text.IsChildOf(part))
                    return true;
            return false;
        }

        // Walking outward, the first paper or dark backing found settles it.
        private static bool OnDark(Transform text, Transform page)
        {
            // branch is the child of the current ancestor on the path up from the text, used to
            // tell which siblings are drawn before it.
            Transform branch = text;
            for (Transform parent = text.parent; parent != null && parent != page; parent = parent.parent)
            {
                Image own = parent.GetComponent<Image>();
                if (Art.OnPaper(own))
                    return false;
                if (Dark(own))
                    return true;
                // Earlier siblings are drawn behind the branch; only ones stretched over the whole
                // parent count as a backing.
                for (int sibling = 0; sibling < branch.GetSiblingIndex(); sibling++)
                {
                    RectTransform under = parent.GetChild(sibling) as RectTransform;
                    if (under == null || !Behind(under))
                        continue;
                    Image tray = under.GetComponent<Image>();
                    if (Art.OnPaper(tray))
                        return false;
                    if (Dark(tray))
                        return true;
                }
                branch = parent;
            }
            // Reaching the page or the root without a decision means the text is treated as being
            // on a light background.
            return false;
        }

        internal static Color Text(Color source)
        {
            Color ink = Of(source);
            // Visible text gets its alpha mapped from 0–1 into 0.55–1, e.g. 0.5 becomes 0.775, so
            // faint labels stay readable; alpha at or below 0.01 is kept as it is.
            if (source.a > Invisible)
                ink.a = Mathf.Lerp(InkAlphaFloor, 1f, source.a);
            return ink;
        }

        internal static Color Ornament(Color source)
        {
            return source.a <= Invisible ? source : Of(source);
        }

        internal static Color Fill(Color source, bool leather)
        {
            // Only a faint saturated fill (alpha above 0.01 and at most 0.2, saturation at least
            // 0.35) is changed: to 0.24 grey at alpha 0.2, or to 0.85 grey at alpha 0.16 on
            // leather.
            if (!Selection(source))
                return source;
            return Picked(leather ? LeatherFillAlpha : PickedFillAlpha, leather);
        }

        internal static Color Line(Color source, Image fill, bool leather)
        {
            // A ring outline turns grey only if it is visible and saturated and its paired fill
            // currently holds a selection colour; it then takes alpha 0.45, or 0.4 on leather.
            if (fill == null || source.a <= Invisible || !Saturated(source) || !Selection(fill.color))
                return source;
            return Picked(leather ? LeatherLineAlpha : PickedLineAlpha, leather);
        }

        private static bool Selection(Color color)
        {
            return color.a > Invisible && color.a <= SoftMost && Saturated(color);
        }

        private static bool Saturated(Color source)
        {
            float hue, saturation, value;
            Color.RGBToHSV(source, out hue, out saturation, out value);
            return saturation >= SaturatedFrom;
        }

        private static Color Picked(float alpha, bool leather)
        {
            float grey = leather ? PickedLightGrey : PickedGrey;
            return new Color(grey, grey, grey, alpha);
        }

        // A ring glyph is paired with its own child fill.
        private static Image PairedFill(Image image)
        {
            if (image.sprite == null || !image.sprite.name.StartsWith(RingSpritePrefix))
                return null;
            Transform fill = image.transform.Find(BoxFillName);
            return fill == null ? null : fill.GetComponent<Image>();
        }

        private static bool FillShape(Image image)
        {
            return image.sprite == null || image.sprite.name.StartsWith(RoundSpritePrefix);
        }

        private static bool OrnamentShape(Image image)
        {
            Sprite sprite = image.sprite;
            // Kit.FadeLine's sprite and knot sprites are ornaments; with no sprite at all, a rect
            // whose narrower side is at most 2 units counts as a line.
            if (sprite != null && (sprite == Kit.FadeLine() || sprite.name.StartsWith(KnotSpritePrefix)))
                return true;
            Vector2 size = image.rectTransform.rect.size;
            return sprite == null && Mathf.Min(size.x, size.y) <= ThinLine;
        }

        // A letter drawn over a dark cap or panel.
        private static bool OverDark(RectTransform text, Graphic self = null)
        {
            // Takes the world-space centre of the rect, which is tested against each image's
            // rectangle with no camera.
            Vector3 point = text.TransformPoint(text.rect.center);
            foreach (Image image in images)
            {
                // Only dark images whose inherited alpha is above 0.3 can count as something the
                // graphic is drawn over.
                if (image == null || image == self || !Dark(image) || image.canvasRenderer.GetInheritedAlpha() <= DarkAlpha)
                    continue;
                if (RectTransformUtility.RectangleContainsScreenPoint(image.rectTransform, point))
                    return true;
            }
            return false;
        }

        private static bool Behind(RectTransform rect)
        {
            return rect.anchorMin == Vector2.zero && rect.anchorMax == Vector2.one;
        }

        private static bool Dark(Image image)
        {
            if (image == null || !image.enabled || !image.gameObject.activeInHierarchy || Art.OnPaper(image))
                return false;
            // Images Art.Wears reports count as dark on alpha alone; all other images also need a
            // luma below 0.35.
            if (Art.Wears(image))
                return image.color.a > DarkAlpha;
            Color linear = image.color;
            return linear.a >= DarkAlpha
                && (linear.r * RedWeight + linear.g * GreenWeight + linear.b * BlueWeight) < DarkLuminance;
        }
    }

    // Inked holds one text in ink colour at late update, and inks the colours in its rich tags.
    internal sealed class Inked : MonoBehaviour
    {
        /// <summary>
        /// source is the game's colour and inked its ink; text.color == inked is how Apply and
        /// Release tell whether the game has changed the colour since.
        /// </summary>
        private TMP_Text text;
        private Image cell;
        private Color source;
        private Color inked;
        /// <summary>
        /// sourceText is the game's text and inkedText what was written back; text.text !=
        /// inkedText means the game has set new text.
        /// </summary>
        private string sourceText;
        private string inkedText;
        /// <summary>
        /// sourceMaterial is the font material from before the swap; plainMaterial is the
        /// Fonts.Plain version now applied, or null.
        /// </summary>
        private Material sourceMaterial;
        private Material plainMaterial;
        private bool started;

        private void Awake()
        {
            text = GetComponent<TMP_Text>();
            // Looked up only once, so a cell fill added later does not make this text count as in
            // a cell.
            cell = Ink.CellOf(transform);
        }

        private void LateUpdate()
        {
            // Runs every frame, so colours or text the game sets during Update are inked again
            // before rendering.
            Apply();
        }

        internal void Apply()
        {
            if (text == null)
                text = GetComponent<TMP_Text>();
            if (text == null)
                return;
            // A letter in a dark slot keeps its own colour and material.
            if (Art.DarkSlot(cell))
            {
                // Puts the source back only while the ink is still showing, so a colour the game
                // has set since is kept.
                if (started && text.color == inked)
                    text.color = source;
                Unplain();
                return;
            }
            Plain();
            // A colour differing from the last ink is taken as a new game colour and becomes the
            // new source.
            if (!started || text.color != inked)
            {
                source = text.color;
                inked = Ink.Text(source);
                text.color = inked;
                started = true;
            }
            if (text.text != inkedText)
            {
                sourceText = text.text;
                inkedText = Ink.Tags(sourceText);
                // When tagging leaves the text unchanged nothing is written, and inkedText then
                // equals the current text, so this branch stays idle on later frames.
                if (inkedText != sourceText)
                    text.text = inkedText;
            }
        }

        private void Plain()
        {
            Material shared = text.fontSharedMaterial;
            // Returns early when already on the plain material; any other shared material is
            // recorded as the new source before swapping.
            if (shared == null || shared == plainMaterial)
                return;
            sourceMaterial = shared;
            plainMaterial = Fonts.Plain(shared);
            if (plainMaterial != shared)
                text.fontSharedMaterial = plainMaterial;
        }

        private void Unplain()
        {
            // Restores only if the text still uses the plain material, so a material set by the
            // game since is kept.
            if (plainMaterial != null && text.fontSharedMaterial == plainMaterial && sourceMaterial != null)
                text.fontSharedMaterial = sourceMaterial;
            plainMaterial = null;
        }

        internal void Release()
        {
            if (text != null)
                Unplain();
            if (text != null && started)
            {
                // Colour and text are restored only while they still hold what was written, so
                // later changes by the game stay.
                if (text.color == inked)
                    text.color = source;
                if (inkedText != sourceText && text.text == inkedText)
                    text.text = sourceText;
            }
            Destroy(this);
        }
    }

    // InkedImage repaints one icon or panel fill. A ring glyph's tick is carried with the box it lies in.
    internal sealed class InkedImage : MonoBehaviour
    {
        /// <summary>
        /// Set by Ink.Tick before the first Apply; they decide whether Apply uses Ornament, Line
        /// with Pair, or Fill.
        /// </summary>
        internal bool Ornament;
        internal bool Leather;
        internal Image Pair;
        private Image image;
        private Color source;
        private Color inked;
        private bool started;

        private void Awake()
        {
            image = GetComponent<Image>();
        }

        private void LateUpdate()
        {
            Apply();
        }

        internal void Apply()
        {
            if (image == null)
                image = GetComponent<Image>();
            // Returns while the colour still equals the last ink; any other colour is taken as new
            // and inked again. When the route leaves a colour unchanged, inked equals source and
            // later calls stop here.
            if (image == null || started && image.color == inked)
                return;
            source = image.color;
            inked = Ornament ? Ink.Ornament(source) : Pair != null ? Ink.Line(source, Pair, Leather) : Ink.Fill(source, Leather);
            image.color = inked;
            started = true;
        }

        internal void Release()
        {
            if (image != null && started && image.color == inked)
                image.color = source;
            Destroy(this);
        }
    }
}
