using System.Collections.Generic;
using UnityEngine;

namespace PriteVel
{
    /// <summary>
    /// The 3x3 screen grid a piece's position is saved against. Pure geometry over a point and a size.
    /// Cells read left to right, top to bottom: 0 is the top-left corner, 8 the bottom right.
    /// </summary>
    internal static class Anchors
    {
        /// <summary>
        /// Column anchor % 3 and row anchor / 3 each map to 0, half or all of the size. For
        /// example, anchor 5 on 1920x1080 gives (1920, 540).
        /// </summary>
        static Vector2 Point(int anchor, Vector2 size) => new Vector2(anchor % 3 * 0.5f * size.x, anchor / 3 * 0.5f * size.y);

        /// <summary>
        /// The saved anchor and offset for a piece at <paramref name="design"/> — the grid cell whose
        /// third of the screen holds the rect's centre, and the offset that, with that cell's point and
        /// the rect's own matching point, leads back to the rect's top-left corner. That makes the pair
        /// reproduce the place exactly.
        /// </summary>
        internal static PieceState From(string id, Rect design, Vector2 canvas)
        {
            var c = design.center;
            // The cell comes from the third of the screen the centre falls in, clamped so a centre
            // off the screen still gets an edge cell.
            int a = Mathf.Clamp((int)(c.x / (canvas.x / 3f)), 0, 2) + Mathf.Clamp((int)(c.y / (canvas.y / 3f)), 0, 2) * 3;
            // Take a 1920x1080 canvas and a box at (1500, 100) sized 300x60. The centre (1650,
            // 130) gives anchor 2 and offset (-120, 100), so the right edge stays 120 points in
            // from the screen's right.
            var tl = design.position + Point(a, design.size) - Point(a, canvas);
            return new PieceState { id = id, anchor = a, x = tl.x, y = tl.y };
        }

        /// <summary>The top-left corner a piece lands on, before the caller clamps it to the screen.</summary>
        internal static Vector2 TopLeft(PieceState s, Vector2 size, Vector2 canvas) => Point(s.anchor, canvas) + new Vector2(s.x, s.y) - Point(s.anchor, size);
    }

    /// <summary>
    /// Snapping for Layout Mode drags: a moved piece's own value for each axis, bent towards the
    /// nearest alignment point, or towards another piece's edge or centre, when one of those is
    /// within reach. The axes are independent, so an edge of one piece and the middle of another can
    /// both win at once. Clamping to the screen stays the caller's job, after this.
    /// </summary>
    internal static class Snap
    {
        const float Reach = 8f;

        internal static Vector2 Move(Rect moving, Vector2 wanted, IEnumerable<Rect> others, bool grid, int gridSize, bool pieces, Vector2 canvas)
        {
            var s = wanted;
            // With a grid of 16, 37 becomes 32 and 41 becomes 48.
            if (grid && gridSize > 0) s = new Vector2(Mathf.Round(wanted.x / gridSize) * gridSize, Mathf.Round(wanted.y / gridSize) * gridSize);
            if (!pieces) return s;
            // Best distances start just over Reach, so a gap of exactly 8 still snaps. Distances
            // are measured from the wanted point, not the grid result, and a piece snap replaces
            // the grid value on its axis.
            float w = moving.width, h = moving.height, bx = Reach + 0.01f, by = bx, sx = s.x, sy = s.y;
            // mine is the compared point of the moving box, and shift turns the match back into a
            // left or top position. Only a strictly closer candidate wins, so a tie keeps the
            // earlier one.
            void X(float edge, float mine, float shift) { var d = Mathf.Abs(edge - mine); if (d < bx) { bx = d; sx = edge - shift; } }
            void Y(float edge, float mine, float shift) { var d = Mathf.Abs(edge - mine); if (d < by) { by = d; sy = edge - shift; } }
            foreach (var o in Edges(others, canvas))
            {
                // Each side of the moving box is checked against both sides of every box, the
                // screen included.
                X(o.xMin, wanted.x, 0); X(o.xMax, wanted.x, 0); X(o.xMin, wanted.x + w, w); X(o.xMax, wanted.x + w, w);
                Y(o.yMin, wanted.y, 0); Y(o.yMax, wanted.y, 0); Y(o.yMin, wanted.y + h, h); Y(o.yMax, wanted.y + h, h);
            }
            foreach (var o in others) { X(o.center.x, wanted.x + w / 2, w / 2); Y(o.center.y, wanted.y + h / 2, h / 2); }
            X(canvas.x / 2, wanted.x + w / 2, w / 2);
            Y(canvas.y / 2, wanted.y + h / 2, h / 2);
            return new Vector2(sx, sy);
        }

        /// <summary>Every other piece's box, plus the screen itself.</summary>
        private static IEnumerable<Rect> Edges(IEnumerable<Rect> others, Vector2 canvas)
        {
            foreach (var o in others) yield return o;
            // The screen comes last, so its borders snap like any other box's edges.
            yield return new Rect(0, 0, canvas.x, canvas.y);
        }
    }
}
