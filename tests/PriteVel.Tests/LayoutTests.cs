/*
 * Checks two layout calculations against a fixed 1920 by 1080 screen: turning a box's place into
 * an anchor with an offset and back again, and snapping a dragged box to the grid or to another
 * box's edge.
 */
using PriteVel;
using UnityEngine;
using Xunit;

namespace PriteVel.Tests
{
    public class LayoutTests
    {
        static readonly Vector2 Screen = new Vector2(1920, 1080);

        [Fact]
        public void A_saved_place_leads_back_to_the_same_corner()
        {
            // The box spans 1500 to 1800 on a 1920-wide screen, so its right edge is 120 from the
            // screen's right: it gets anchor 2 with x -120 and y 100, and TopLeft turns that back
            // into (1500, 100).
            var s = Anchors.From("compass", new Rect(1500, 100, 300, 60), Screen);
            Assert.Equal(2, s.anchor);
            Assert.Equal(new Vector2(-120, 100), new Vector2(s.x, s.y));
            Assert.Equal(new Vector2(1500, 100), Anchors.TopLeft(s, new Vector2(300, 60), Screen));
        }

        [Fact]
        public void A_drag_snaps_to_the_grid_then_to_a_near_edge()
        {
            var moving = new Rect(0, 0, 100, 50);
            // With a grid of 16, 37 goes to 32 and 41 to 48, each to the nearest multiple.
            Assert.Equal(new Vector2(32, 48), Snap.Move(moving, new Vector2(37, 41), new Rect[0], true, 16, false, Screen));
            // The other box's left edge at 500 is 5 away from the moving box's right edge at 495.
            var other = new Rect(500, 300, 80, 80);
            // Moved to x 395, the box's right edge is at 495; it snaps so that edge meets 500,
            // which gives x 400, and y stays 200.
            Assert.Equal(new Vector2(400, 200), Snap.Move(moving, new Vector2(395, 200), new[] { other }, false, 16, true, Screen));
        }
    }
}
