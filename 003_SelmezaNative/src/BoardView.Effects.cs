/*
 * Draws the board's transient overlays as nested nodes of BoardView: route arrows and target
 * pointers, capture flashes with sparks, and fleets in transit. BoardMarks reads RouteFrom,
 * RouteTo and the board's cell centres to place its arrow. CaptureBurst animates from its own
 * clock and removes itself after 0.8 seconds. MovingFleet draws a fixed shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Selmeza.Native;

public partial class BoardView : Node2D
{
    // Route and target marks drawn above the pieces.
    private partial class BoardMarks : Node2D
    {
        public HashSet<string> Targets = new();
        public List<string> Highlights = new();

        private static readonly Color VoidInk = new Color("d48ad8");
        private static readonly Color VoidCasing = new Color("2a1030eb");
        private static readonly Color StormInk = new Color("9fc2e0");

        // A route arrow between two cells, or a bobbing pointer above a lone target.
        private void DrawRoute()
        {
            // Nothing is drawn unless the target cell has a known centre.
            if (RouteTo == null || !Board._centers.TryGetValue(RouteTo, out var to))
                return;

            // When any of these flags is set, the bob and pulse offsets below are zero, so the
            // mark stays still.
            bool still = Board.ReducedMotion || Board.PreviewArea || Board.TimelineView;

            // Without a usable origin, a downward pointer is drawn from 74 px to 46 px above the
            // target, bobbing by up to 3 px.
            if (RouteFrom == null || !Board._centers.TryGetValue(RouteFrom, out var from))
            {
                float bob = still ? 0f : (float)(Math.Sin(BoardView.Now * 2.4) * 3.0);
                Arrowhead(to + new Vector2(0f, -74f + bob), Vector2.Down, to + new Vector2(0f, -46f + bob));
                return;
            }

            Vector2 direction = (to - from).Normalized();
            // Godot's Normalized returns the zero vector for a zero-length input, which happens
            // when both centres coincide, so no arrow is drawn.
            if (direction == Vector2.Zero)
                return;

            // The arrow is moved 6 px perpendicular to its direction, off the straight line
            // between the centres.
            Vector2 side = new Vector2(-direction.Y, direction.X) * 6f;
            float pulse = still ? 0f : (float)(Math.Sin(BoardView.Now * 2.2) * 2.5);
            Vector2 start = from + direction * 7.9199996f + side;
            // The tip stops about 9.9 px short of the target centre and moves up to 2.5 px along
            // the route.
            Vector2 tip = to - direction * 9.900001f + side + direction * pulse;
            Arrowhead(start, direction, tip);
        }

        // Casing first, then the cue colour at a smaller size.
        private void Arrowhead(Vector2 from, Vector2 direction, Vector2 tip)
        {
            Vector2 normal = new Vector2(-direction.Y, direction.X);
            // The shaft ends 9 px behind the tip, so its end is covered by the head.
            Vector2 shaftEnd = tip - direction * 9f;

            DrawLine(from, shaftEnd, BoardView.Casing, 8f, true);
            DrawLine(from, shaftEnd, BoardView.Cue, 4f, true);

            // The casing triangle is larger than the cue triangle drawn over it, which leaves a
            // dark border around the head.
            DrawColoredPolygon(new[]
            {
                tip + direction * 3f,
                tip - direction * 15f + normal * 10f,
                tip - direction * 15f - normal * 10f,
            }, BoardView.Casing);
            DrawColoredPolygon(new[]
            {
                tip - direction * 1f,
                tip - direction * 13f + normal * 7.5f,
                tip - direction * 13f - normal * 7.5f,
            }, BoardView.Cue);
        }
    }

    // A short flash and a spray of sparks when a cell is captured; frees itself when done.
    private partial class CaptureBurst : Node2D
    {
        public Color Tint;

        private float _age;

        /// <summary>
        /// Each burst has 20 sparks with random angles, travel distances of 30 to 100 px and sizes
        /// of 1 to 3.6 px.
        /// </summary>
        private readonly (float Angle, float Distance, float Size)[] _sparks =
            Enumerable.Range(0, 20)
                .Select(_ => (GD.Randf() * Mathf.Tau, 30f + GD.Randf() * 70f, 1f + GD.Randf() * 2.6f))
                .ToArray();

        public override void _Process(double delta)
        {
            _age += (float)delta;
            if (_age >= 0.8f)
            {
                QueueFree();
                return;
            }
            QueueRedraw();
        }

        public override void _Draw()
        {
            static float Out(float t) => 1f - Mathf.Pow(1f - t, 3f);

            // This is an ease-out-back curve over the first 0.38 s. It gives 0 at the start and 1
            // at the end, with an overshoot between, for example 1.088 at the midpoint.
            float grow = Mathf.Min(1f, _age / 0.38f) - 1f;
            grow = 1f + 2.70158f * grow * grow * grow + 1.70158f * grow * grow;

            // The flash is skipped while the hex is tiny, and it fades from alpha 0.75 to 0 by
            // 0.61 s.
            if (_age < 0.61f && grow > 0.02f)
            {
                Vector2[] hex = BoardView.Hex(Vector2.Zero, BoardView.Radius * grow);
                Color flash = Tint;
                flash.A = (1f - _age / 0.61f) * 0.75f;
                DrawColoredPolygon(hex, flash);
            }

            // Sparks ease outward on a cubic curve while shrinking to half size and fading from
            // 0.95 to 0.
            float progress = _age / 0.8f;
            foreach (var (angle, distance, size) in _sparks)
            {
                Vector2 at = Vector2.FromAngle(angle) * distance * Out(progress);
                float radius = size * (1f - progress * 0.5f);
                Color spark = Tint;
                spark.A = (1f - progress) * 0.95f;
                DrawCircle(at, radius, spark);
            }
        }
    }

    // A fleet in transit between two cells.
    private partial class MovingFleet : Node2D
    {
        public Color Tint;
        public Texture2D Texture;

        public override void _Draw()
        {
            Color trail = Tint;
            trail.A = 0.4f;
            // The faded trail runs 19 px along negative x, behind the origin.
            DrawLine(new Vector2(-19f, 0f), Vector2.Zero, trail, 4f, true);

            if (Texture != null)
            {
                // A texture, when set, fills a 54×60 box centred on the origin. Otherwise a 9 px
                // circle is drawn.
                DrawTextureRect(Texture, new Rect2(new Vector2(-27f, -30f), new Vector2(54f, 60f)), false);
                return;
            }
            DrawCircle(Vector2.Zero, 9f, Tint);
        }
    }
}
