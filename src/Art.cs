using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Hand-drawn nine-slice art, read once from the assembly's resources and painted onto
    // panels, buttons, slots, bars and sliders while the wood look is chosen.
    internal static class Art
    {
        /// <summary>
        /// Resources are looked up as this folder, the piece's file and the extension, so a piece's
        /// file names its image without either.
        /// </summary>
        private const string ResourceFolder = "art/";

        private const string BackingName = "elrivia-art";

        // The child outline beside a box, cleared once the art is painted on the box.
        private const string OutlineName = "Line";

        private const string ResourceExtension = ".png";

        /// <summary>
        /// Every sprite uses this rate. Thinness then divides the drawn border, so a 46-pixel edge
        /// at thinness 2.4 draws about 19.2 wide. SurroundReach and the title and foot bands
        /// compute the same value.
        /// </summary>
        private const float PixelsPerUnit = 100f;

        // The bar fill's side caps.
        private const int BarCap = 8;

        // The bar's housing: the drawn groove around a bar, and its reach past the bar on each
        // side at the art's own height.
        private const int HousingSides = 24;
        private const int HousingEnds = 13;
        private const float GrooveLeft = 19f;
        private const float GrooveRight = 24f;
        private const float GrooveTop = 13f;
        private const float GrooveBottom = 13f;
        private const string HousingName = "elrivia-housing";

        private const string SurroundName = "elrivia-surround";

        // The groove's height in the art; the housing's reach scales from it to the bar's height.
        private const float GrooveHeight = 20f;
        private const int RackEdge = 36;

        // A floating panel: its title and foot bands.
        private const int PeekSides = 24;
        private const int PeekTitleBand = 43;
        private const int PeekFootBand = 49;
        private const float PeekThinness = 1.1f;

        // A docked panel - the stash.
        private const int PlankTitleBand = 40;
        private const int PlankFootBand = 50;
        private const float ColumnThinness = 3.2f;

        private const float ColumnOutset = 4f;
        private const float RackThinness = 2.1f;

        private const float RackOutset = 4f;

        // A chosen tile's selection ring.
        private const int SelectedRadius = 4;
        private const float SelectedAlpha = 0.85f;

        private const int NoBorder = 0;

        private const float Natural = 1f;

        private const float Flush = 0.0f;

        private const int FrameEdge = 46;

        // The window's line is thinner than the card's.
        private const float WindowThinness = 1.3f;

        // How far the window's art reaches outward past its rect.
        private const float WindowOutset = 14f;
        private const float CardThinness = 2.4f;

        private const float CardOutset = 6f;

        private const int SlotEdge = 9;

        private const int ButtonSides = 10;
        private const int ButtonEnds = 9;

        private const int PrimarySides = 16;

        private const float SmallButtonThinness = 1.7f;

        private const float TagThinness = 5f;

        // The scroll track's and thumb's end caps.
        private const int TrackCap = 56;
        private const int ThumbCap = 48;

        private const float BothSides = 2.0f;

        // Drawn trilinear and anisotropically, since a sprite is often drawn smaller than its pixels.
        private const int AnisoLevel = 4;

        // The disabled tint's shade and alpha.
        private const float FadedShade = 0.45f;
        private const float FadedAlpha = 0.9f;

        /// <summary>
        /// Pieces that share a File share one cached sprite, and only the first one loaded sets its
        /// borders. So pieces that share a file must carry the same Sides, Top and Bottom, and may
        /// differ only in thinness and outset.
        /// </summary>
        private sealed class Piece
        {
            internal readonly string File;
            internal readonly int Sides;
            internal readonly int Top;
            internal readonly int Bottom;
            internal readonly float Thinness;

            // How far the art reaches outward past the rect it is painted on.
            internal readonly float Outset;
            /// <summary>
            /// One end value serves as both top and bottom.
            /// </summary>
            internal Piece(string file, int sides, int ends, float thinness, float outset) :
                this(file, sides, ends, ends, thinness, outset) {}

            // An uneven top and bottom.
            internal Piece(string file, int sides, int top, int bottom, float thinness, float outset)
            { File = file; Sides = sides; Top = top; Bottom = bottom; Thinness = thinness;
                Outset = outset; }
        }

        internal enum Look { Wood, Glass }

        /// <summary>
        /// The outset counted on both sides, 14 × 2 = 28. It is zero on glass.
        /// </summary>
        internal static float FrameSpread => Wood ? WindowOutset * BothSides : 0f;
        internal static float FrameReach => Wood ? WindowOutset : 0f;
        /// <summary>
        /// The card's border at its drawn width, 46 / 2.4 ≈ 19.2. Surround pushes its frame out by
        /// this much so the inner edge of the frame lies on the area's edge.
        /// </summary>
        internal static float SurroundReach => Wood ? CardPiece.Sides / CardPiece.Thinness : 0f;

        // Pushes a clip's sides outward past the window's art.
        internal static void PastFrame(RectTransform clip, Vector2 outward)
        {
            if (!Wood || clip == null) return;
            // Both offsets move by the same amount, so the rect shifts by 14 per unit of outward
            // and keeps its size.
            var push = outward * WindowOutset;
            clip.offsetMin += push;
            clip.offsetMax += push;
        }

        /// <summary>
        /// With no style setting, the look counts as wood.
        /// </summary>
        internal static bool Wood => Extras.Style == null || Extras.Style.Value == Look.Wood;

        // A WINDOW: the carved pieces at the window's own thickness, with its bigger outset.
        internal static void Window(Image line, Image fill) => Dress(line, fill, WindowPiece);

        // A CARD: the same pieces at a narrower thickness and outset.
        internal static void Card(Image line, Image fill) => Dress(line, fill, CardPiece);

        internal static void Button(Image line, Image fill) => Dress(line, fill, ButtonPiece);

        // A SLOT: the slot's own piece with no outset.
        internal static void Slot(Image line, Image fill) => Dress(line, fill, SlotPiece);

        // A ledger's panels wear the parchment window.
        internal static void Paper(Image line, Image fill) =>
            Dress(line, fill, PaperWindowPiece);

        internal static void Peek(Image line, Image fill) => Dress(line, fill, PeekPiece);

        internal static void Column(Image line, Image fill) => Dress(line, fill, ColumnPiece);

        /// <summary>
        /// The title band's drawn height, 43 / 1.1 ≈ 39.1, taken from the same division Paint uses.
        /// The foot band is 49 / 1.1 ≈ 44.5.
        /// </summary>
        internal static float PeekTitle => Wood ? PeekPiece.Top / PeekPiece.Thinness : 0f;
        internal static float PeekFoot => Wood ? PeekPiece.Bottom / PeekPiece.Thinness : 0f;

        // The stash's own drop.
        internal static void Plank(Image line, Image fill) => Dress(line, fill, PlankPiece);
        /// <summary>
        /// The stash's bands are 40 / 1.1 ≈ 36.4 and 50 / 1.1 ≈ 45.5.
        /// </summary>
        internal static float PlankTitle => Wood ? PlankPiece.Top / PlankPiece.Thinness : 0f;
        internal static float PlankFoot => Wood ? PlankPiece.Bottom / PlankPiece.Thinness : 0f;

        /// <summary>
        /// The side width is 24 / 1.1 ≈ 21.8.
        /// </summary>
        internal static float PeekSide => Wood ? PeekPiece.Sides / PeekPiece.Thinness : 0f;

        // A ledger's tags take the parchment slot.
        internal static void PaperSlot(Image line, Image fill) =>
            Dress(line, fill, PaperSlotPiece);

        // A tag's face on paper: the parchment tag-slot, with the box's outline cleared.
        internal static void PaperFace(Image box)
        {
            if (!Wood || box == null) return;
            var sprite = Get(PaperSlotPiece);
            if (sprite == null) return;
            Paint(box, sprite, PaperSlotPiece);
            HideOutline(box);
        }

        // A ledger tag's face, lit by its state: filled and picked are different tiles. Only a
        // face already wearing one of the ledger's slot tiles is changed.
        internal static void PaperState(Image fill, bool filled, bool picked)
        {
            if (!Wood || fill == null || fill.sprite == null) return;
            // Known never loads anything, so a tile that was never loaded yields null here, and a
            // null never matches, because the face's sprite was checked to be non-null.
            bool owned = fill.sprite == Known(PaperSlotPiece) || DarkSlot(fill);
            if (!owned) return;
            // Picked takes precedence over filled.
            var want = picked ? PickedSlotPiece : filled ? FilledSlotPiece : PaperSlotPiece;
            var sprite = Get(want);
            // The face is repainted only when its tile changes.
            if (sprite != null && fill.sprite != sprite) Paint(fill, sprite, want);
        }

        // Known sprites only: reading never loads art.
        internal static bool DarkSlot(Image image) =>
            image != null && image.sprite != null &&
            (image.sprite == Known(FilledSlotPiece) ||
                image.sprite == Known(PickedSlotPiece));

        // Whether the image wears the parchment window or tag-slot.
        internal static bool OnPaper(Image image) =>
            image != null && image.sprite != null &&
            (image.sprite == Known(PaperWindowPiece) ||
                image.sprite == Known(PaperSlotPiece));

        /// <summary>
        /// Unlike Get, this only reads the cache.
        /// </summary>
        private static Sprite Known(Piece piece) =>
            Loaded.TryGetValue(piece.File, out var sprite) ? sprite : null;

        internal static void PrimaryButton(Image line, Image fill) =>
            Dress(line, fill, PrimaryPiece);

        internal static void Rack(Image line, Image fill) => Dress(line, fill, RackPiece);

        // A chosen cell's selection ring, a rounded sliced sprite in the accent colour.
        internal static void Selected(Image glow, Color accent)
        {
            if (!Wood || glow == null) return;
            glow.sprite = Kit.Rounded(SelectedRadius);
            glow.type = Image.Type.Sliced;
            glow.color = new Color(accent.r, accent.g, accent.b, SelectedAlpha);
        }

        // Whether the image wears any loaded art.
        internal static bool Wears(Image image) =>
            image != null && image.sprite != null && Loaded.ContainsValue(image.sprite);

        // The button's flat face.
        internal static void Face(Image image)
        {
            if (!Wood || image == null) return;
            var sprite = Get(ButtonPiece);
            if (sprite == null) return;
            Paint(image, sprite, ButtonPiece);
        }

        // A drawn slider: the track and the thumb share one thinness, taken from the track's
        // width. Returns the track's end cap, and gives the thumb's least length.
        internal static float Rail(Image track, Image thumb, float width, out float thumbLeast)
        {
            thumbLeast = 0f;
            // A zero width would divide by zero when the thinness is worked out.
            if (!Wood || track == null || thumb == null || width <= 0f) return 0f;
            var wall = Get(TrackPiece);
            var drop = Get(ThumbPiece);
            if (wall == null || drop == null) return 0f;
            // The track art fills the slider's width exactly. For example, art 40 pixels wide on a
            // 10-wide slider gives thinness 4, and the 56-pixel cap then spans 14.
            float thinness = wall.rect.width / width;
            Paint(track, wall, TrackPiece);
            // This must follow Paint, which would otherwise reset the multiplier to the piece's
            // own thinness of 1.
            track.pixelsPerUnitMultiplier = thinness * Shrink(track);
            Paint(thumb, drop, ThumbPiece);
            thumb.pixelsPerUnitMultiplier = thinness * Shrink(thumb);
            // The thumb is inset on each side by half the width difference between track and
            // thumb, at the shared thinness, which keeps it centred in the track.
            float side = (wall.rect.width - drop.rect.width) / thinness / 2f;
            thumb.rectTransform.offsetMin = new Vector2(side, 0f);
            thumb.rectTransform.offsetMax = new Vector2(-side, 0f);
            // The thumb can't be shorter than its two caps at this thinness, or they would
            // overlap.
            thumbLeast = (ThumbPiece.Top + ThumbPiece.Bottom) / thinness;
            return TrackPiece.Top / thinness;
        }

        internal static void Tag(Image card) => Face(card, TagPiece);

        internal static void SmallFace(Image image) => Face(image, SmallButtonPiece);
        internal static void SmallPrimary(Image image) => Face(image, SmallPrimaryPiece);

        private static void Face(Image image, Piece piece)
        {
            if (!Wood || image == null) return;
            var sprite = Get(piece);
            if (sprite == null) return;
            Paint(image, sprite, piece);
        }

        // A lone box outlined by the window or the card art, painted on a child behind it.
        internal static void Frame(Image box, bool window)
        {
            if (!Wood || box == null) return;
            var piece = window ? WindowPiece : CardPiece;
            var sprite = Get(piece);
            if (sprite == null) return;
            // The box itself turns invisible, and the art is carried by the tray child.
            box.color = Color.clear;
            HideOutline(box);
            var tray = Kit.Img(box.transform, BackingName, sprite, Color.white, true);
            Paint(tray, sprite, piece);
            // The outset is divided by the tray's scale, so the art reaches the same distance past
            // the box at any scale.
            Kit.Fill(tray.rectTransform, -piece.Outset / Shrink(tray));
            // As the first sibling, the tray draws under the box's other children.
            tray.transform.SetAsFirstSibling();
        }

        // A sliced frame child stretched around an area, with no centre and no raycasts.
        internal static Image Surround(RectTransform around)
        {
            if (!Wood || around == null) return null;
            var sprite = Get(CardPiece);
            if (sprite == null) return null;
            var frame = Kit.Img(around, SurroundName, sprite, Color.white, true);
            Paint(frame, sprite, CardPiece);
            // This is set after Paint so it isn't overwritten. It leaves out the scale factor, as
            // SurroundReach does.
            frame.pixelsPerUnitMultiplier = CardPiece.Thinness;
            frame.fillCenter = false;
            frame.raycastTarget = false;
            Kit.Fill(frame.rectTransform, -SurroundReach);
            return frame;
        }

        // A button's plate, plain or primary, with the box's outline cleared.
        internal static void Plate(Image box, bool primary)
        {
            if (!Wood || box == null) return;
            var piece = primary ? PrimaryPiece : ButtonPiece;
            var sprite = Get(piece);
            if (sprite == null) return;
            Paint(box, sprite, piece);
            HideOutline(box);
        }

        private static void HideOutline(Image box)
        {
            // Find with a plain name looks only among direct children.
            var child = box.transform.Find(OutlineName);
            var outline = child != null ? child.GetComponent<Image>() : null;
            if (outline != null) outline.color = Color.clear;
        }

        internal static void Primary(Image face)
        {
            if (!Wood || face == null) return;
            var sprite = Get(PrimaryPiece);
            if (sprite == null) return;
            Paint(face, sprite, PrimaryPiece);
        }

        internal static void Sheet(Image card)
        {
            if (!Wood || card == null) return;
            var sprite = Get(CardPiece);
            if (sprite == null) return;
            Paint(card, sprite, CardPiece);
        }

        private static void Dress(Image line, Image fill, Piece piece)
        {
            if (!Wood || line == null || fill == null) return;
            var sprite = Get(piece);
            if (sprite == null) return;
            // The line is hidden and the fill carries the whole drawing.
            line.color = Color.clear;
            Paint(fill, sprite, piece);
            Kit.Fill(fill.rectTransform, -piece.Outset / Shrink(fill));
        }

        // ONE image across its area, at the piece's own thinness - a single stretch, so the
        // strokes keep widths and the ends keep their proportions.
        private static void Paint(Image image, Sprite sprite, Piece piece)
        {
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            // Thinness is scaled by the graphic's scale under the canvas. A graphic at twice the
            // root's scale gets twice the multiplier, so its drawn border stays the same on
            // screen.
            image.pixelsPerUnitMultiplier = piece.Thinness * Shrink(image);
            image.color = Color.white;
        }

        // The graphic's own scale relative to its root canvas, so the art keeps its thickness
        // however the graphic is scaled under the canvas.
        private static float Shrink(Graphic graphic)
        {
            // A graphic with no canvas yet gets a factor of 1.
            var root = graphic.canvas != null ? graphic.canvas.rootCanvas : null;
            if (root == null) return 1f;
            float rootScale = root.transform.lossyScale.x;
            float ownScale = graphic.transform.lossyScale.x;
            // A zero or mirrored scale falls back to 1 rather than dividing by it.
            if (rootScale <= 0f || ownScale <= 0f) return 1f;
            return ownScale / rootScale;
        }

        private static Sprite Get(Piece piece)
        {
            // Unity's null check also catches a destroyed sprite, which is then loaded again.
            if (Loaded.TryGetValue(piece.File, out var sprite) && sprite != null) return sprite;
            using var stream = typeof(Art).Assembly.GetManifestResourceStream(
                ResourceFolder + piece.File + ResourceExtension);
            if (stream == null) return null;
            var bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            // The mip chain is built here so trilinear filtering has levels to blend.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                { name = "elrivia-art-" + piece.File };
            texture.filterMode = FilterMode.Trilinear;
            // Clamping keeps the sliced edges from sampling the opposite side of the image.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.anisoLevel = AnisoLevel;
            if (!Kit.LoadPng(texture, bytes))
            {
                // A failed load caches nothing, so later calls try again. Callers leave the image
                // untouched when they get null.
                Object.Destroy(texture);
                return null;
            }

            // Nine-slice border: left, bottom, right, top.
            var border = new Vector4(piece.Sides, piece.Bottom, piece.Sides, piece.Top);
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), PixelsPerUnit, 0, SpriteMeshType.FullRect, border);
            sprite.name = texture.name;
            // This is cached by file, not by piece, so every piece naming this file reuses this
            // sprite and its border.
            return Loaded[piece.File] = sprite;
        }

        // Destroys every loaded sprite and its texture, and forgets them.
        internal static void Unload()
        {
            foreach (var sprite in Loaded.Values)
            {
                if (sprite == null) continue;
                // The texture is destroyed alongside the sprite, because each texture is made for
                // one sprite only. After Clear, the next Get loads the art anew.
                Object.Destroy(sprite.texture);
                Object.Destroy(sprite);
            }
            Loaded.Clear();
        }

        private static readonly Piece WindowPiece = new Piece("window", FrameEdge, FrameEdge,
            WindowThinness, WindowOutset);
        private static readonly Piece CardPiece = new Piece("window", FrameEdge, FrameEdge,
            CardThinness, CardOutset);
        private static readonly Piece SlotPiece = new Piece("slot", SlotEdge, SlotEdge, 1f, Flush);

        private static readonly Piece PeekPiece =
            new Piece("peek", PeekSides, PeekTitleBand, PeekFootBand, PeekThinness, Flush);

        private static readonly Piece PlankPiece =
            new Piece("plank", PeekSides, PlankTitleBand, PlankFootBand, PeekThinness, Flush);

        private static readonly Piece ColumnPiece =
            new Piece("window", FrameEdge, FrameEdge, ColumnThinness, ColumnOutset);

        // A ledger panel's own frame and tag, in the sheet's colours.
        private static readonly Piece PaperWindowPiece =
            new Piece("window_parchment", FrameEdge, FrameEdge, WindowThinness, WindowOutset);

        private static readonly Piece PaperSlotPiece = new Piece("slot_parchment", SlotEdge,
            SlotEdge, 1f, Flush);

        // A tag's face when filled or picked.
        private static readonly Piece FilledSlotPiece =
            new Piece("slot_filled", SlotEdge, SlotEdge, 1f, Flush);
        private static readonly Piece PickedSlotPiece =
            new Piece("slot_selected", SlotEdge, SlotEdge, 1f, Flush);
        private static readonly Piece ButtonPiece =
            new Piece("button", ButtonSides, ButtonEnds, 1f, Flush);
        private static readonly Piece PrimaryPiece =
            new Piece("button_primary", PrimarySides, ButtonEnds, 1f, Flush);
        private static readonly Piece TagPiece =
            new Piece("window", FrameEdge, FrameEdge, TagThinness, Flush);

        // The slider's track and thumb: end caps only.
        private static readonly Piece TrackPiece =
            new Piece("scroll_track", NoBorder, TrackCap, 1f, Flush);
        /// <summary>
        /// With zero sides only the ends are sliced, and the width stretches freely.
        /// </summary>
        private static readonly Piece ThumbPiece =
            new Piece("scroll_thumb", NoBorder, ThumbCap, 1f, Flush);
        private static readonly Piece SmallButtonPiece =
            new Piece("button", ButtonSides, ButtonEnds, SmallButtonThinness, Flush);
        private static readonly Piece SmallPrimaryPiece =
            new Piece("button_primary", PrimarySides, ButtonEnds, SmallButtonThinness, Flush);

        private static readonly Piece RackPiece =
            new Piece("rack", RackEdge, RackEdge, RackThinness, RackOutset);

        // A bar's housing and its fill.
        private static readonly Piece HousingPiece =
            new Piece("bar_housing", HousingSides, HousingEnds, 1f, Flush);
        /// <summary>
        /// Only the side caps are kept whole, and the height stretches.
        /// </summary>
        private static readonly Piece FillPiece =
            new Piece("bar_fill", BarCap, NoBorder, 1f, Flush);

        // The disabled pass's own tint - a dimmed material.
        internal static readonly Color Faded = new Color(FadedShade, FadedShade, FadedShade, FadedAlpha);

        /// <summary>
        /// Keyed by file name. Pieces that share a file share one entry.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Loaded =
            new Dictionary<string, Sprite>();

        // The housing's reach past a bar on each side, scaled to the bar's height.
        internal static float HousingBelow(float barHeight) =>
            Wood ? HousingPiece.Bottom * barHeight / GrooveHeight : 0f;

        internal static float HousingAbove(float barHeight) =>
            Wood ? HousingPiece.Top * barHeight / GrooveHeight : 0f;

        internal static float RackReach => Wood ? RackPiece.Outset : 0f;
        internal static float CardReach => Wood ? CardPiece.Outset : 0f;

        /// <summary>
        /// The reach scales from the groove's 20-pixel height in the art. For a bar 10 tall, left
        /// is 19 × 0.5 = 9.5, right is 12, and above and below are 6.5 each.
        /// </summary>
        internal static float HousingLeft(float barHeight) =>
            Wood ? GrooveLeft * barHeight / GrooveHeight : 0f;

        internal static float HousingRight(float barHeight) =>
            Wood ? GrooveRight * barHeight / GrooveHeight : 0f;

        // A BAR: the line and the track are hidden, and a housing drawn behind the bar follows it.
        internal static void Housing(Image line, Image track, float barHeight)
        {
            if (!Wood || line == null || track == null || barHeight <= 0f) return;
            var sprite = Get(HousingPiece);
            if (sprite == null) return;

            // A zero height is refused above, since here it would end up dividing by zero through
            // the scale.
            float scale = barHeight / GrooveHeight;
            var reach = new Vector4(HousingLeft(barHeight), HousingAbove(barHeight),
                HousingRight(barHeight), HousingBelow(barHeight));
            var rect = line.rectTransform;
            // A bar that already has a housing only gets its reach and thinness refreshed. Adding
            // another would stack a second housing.
            var existing = rect.GetComponent<BarHousing>();
            if (existing != null)
            {
                existing.Reach(reach, Natural / scale);
                return;
            }
            line.color = Color.clear;
            track.color = Color.clear;
            // The housing is a sibling of the bar, not a child, so BarHousing has to move it and
            // mirror the bar's activity.
            var housing = Kit.Img(rect.parent, HousingName, sprite, Color.white, true);
            Paint(housing, sprite, HousingPiece);
            // The inverse of the scale. A bar 10 tall gives a scale of 0.5 and a multiplier of 2,
            // which halves the drawn border to match the bar.
            housing.pixelsPerUnitMultiplier = Natural / scale;
            housing.transform.SetAsFirstSibling();
            BarHousing.Attach(rect, housing.rectTransform, reach);
        }

        // The bar's fill, painted with the fill art while keeping its own colour.
        internal static void Fill(Image bar)
        {
            if (!Wood || bar == null) return;
            var sprite = Get(FillPiece);
            if (sprite == null) return;

            // Paint turns the image white, so the bar's own colour is saved first and put back
            // afterwards.
            var color = bar.color;
            Paint(bar, sprite, FillPiece);
            bar.color = color;
        }
    }
}
