/*
 * Draws the board's cell decorations and the interactive marks over them, using two nested Godot
 * nodes. BoardGeometry.DrawFeatures first gathers every cell's fills, sun discs, pips, overlay
 * art, fallback letters and feature ellipses into lists, then draws them in a fixed order so that
 * later layers sit on top. It finds shield outlines by cancelling the hex edges that protected
 * cells share. Lines and Shapes collect point, colour and index lists so that segments and
 * triangles can be submitted in batches. BoardMarks._Draw walks the cells for the selection,
 * targets, pulsing numbered highlights and ready-colony pips, then draws defense, threats, the
 * route, inspection and remote cursors in that order.
 */
using Godot;
using Selmeza.Core;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Selmeza.Native;

public partial class BoardView : Node2D
{
    private partial class BoardGeometry : Node2D
    {
        private void DrawFeatures()
        {
            var font = ThemeDB.FallbackFont;
            var cells = Board._position.Cells;
            var fills = new List<(Vector2 At, float Radius, Color Color)>();
            var suns = new List<(Vector2 At, float Radius, Color Color)>();
            var pips = new List<(Vector2 At, float Radius, Color Color)>();
            var linework = new Lines();
            var fallbackText = new List<(Vector2 At, string Glyph, Color Color)>();
            var overlays = new List<(string Name, Vector2 Center, float Scale)>();
            foreach (var cell in cells)
            {
                // Forest cells are skipped entirely, so they get no fill, sun, building, grave,
                // cargo or feature.
                if (cell.Terrain == "forest") continue;
                var at = Board._centers[cell.Id];
                var ownerColor = BoardView.OwnerColor(cell.Owner);
                // The ring radius is 20 plus Variation (a Variation of 2 gives 22). Unowned cells
                // get alpha 0.6 and owned cells get 0.35.
                fills.Add((at, 20f + cell.Variation, ownerColor with { A = cell.Owner == null ? 0.6f : 0.35f }));
                // Only a completely empty cell gets a sun, a small disc inside a larger
                // one plus a faint offset speck.
                if (cell.UnitLevel == 0 && cell.UnitType == null && cell.Building == null)
                {
                    // The outer sun disc uses the owner colour: radius 3.5 when unowned and 5.2
                    // when owned.
                    suns.Add((at, cell.Owner == null ? 3.5f : 5.2f, ownerColor));
                    suns.Add((at, 1.7f, new Color("fff2d3")));
                    suns.Add((at + new Vector2(-16f, -11f), 1f, new Color("e9e1c980")));
                }
                if (cell.Building == "town")
                {
                    // Picks one of 16 town art variants by owner. A null owner becomes 0, a
                    // negative owner is clamped to 0, and owner 18 gives "town-2".
                    overlays.Add(($"town-{Math.Max(0, cell.Owner ?? 0) % 16}", at, 1f));
                    // Six pips sit at radius 26 on angles 50, 66, 82, 98, 114 and 130 degrees,
                    // which is below the centre in Godot's y-down space. Ceil(Gold/10) of them are
                    // lit: Gold 25 lights 3, and Gold of 0 or less lights none.
                    for (var i = 0; i < 6; i++)
                    {
                        pips.Add((at + Vector2.FromAngle(Mathf.DegToRad((float)(i * 16 + 50))) * 26f, 1.5f,
                            i < Math.Ceiling(cell.Gold / 10.0) ? BoardView.Gold : new("4a5a63")));
                    }
                }
                else if (cell.Building != null)
                {
                    // Buildings without art fall back to their first letter, upper-cased and drawn
                    // on a disc in the owner colour.
                    if (Board._art.ContainsKey(cell.Building)) overlays.Add((cell.Building, at, 1f));
                    else fallbackText.Add((at, cell.Building.Substring(0, 1).ToUpperInvariant(), ownerColor));
                }
                if (cell.Terrain == "grave") overlays.Add(("grave", at, 0.7f));
                if (cell.Cargo) overlays.Add(("cargo", at, 0.65f));
                var feature = cell.Feature;
                if (feature != null)
                {
                    // Features without art fall back to a gold ellipse of radius 13 with a gold
                    // 4-unit pip at its centre.
                    if (Board._art.ContainsKey(feature)) overlays.Add((feature, at, 1f));
                    else
                    {
                        linework.Ellipse(at, Vector2.One * 13f, 0f, 20, BoardView.Gold);
                        pips.Add((at, 4f, BoardView.Gold));
                    }
                }
            }
            // Draw order sets layering: owner rings first, then suns, overlay art, fallback
            // letters, pips, and the feature ellipses last on top.
            var ring = (AtlasTexture)Board._art["ring"];
            // The ring is drawn in a square of side 2.1×radius, so it extends slightly beyond the
            // nominal radius.
            foreach (var (at, radius, color) in fills) DrawTextureRect(ring, new Rect2(at - Vector2.One * radius * 1.05f, Vector2.One * radius * 2.1f), false, color);
            var disc = (AtlasTexture)Board._art["disc"];
            foreach (var (at, radius, color) in suns) DrawTextureRect(disc, new Rect2(at - Vector2.One * radius, Vector2.One * radius * 2f), false, color);
            foreach (var (name, center, scale) in overlays) Art(name, center, scale, 1f);
            foreach (var (at, glyph, color) in fallbackText)
            {
                DrawCircle(at, 15f, color);
                DrawString(font, at + new Vector2(-8f, 5f), glyph, HorizontalAlignment.Left, -1, 13, BoardView.Gold);
            }
            foreach (var (at, radius, color) in pips) DrawTextureRect(disc, new Rect2(at - Vector2.One * radius, Vector2.One * radius * 2f), false, color);
            Flush(linework, 2f);

            var shieldBands = new Lines();
            var shieldEdges = new Lines();
            foreach (var shield in Board._position.Shields)
            {
                // Maps each hex edge to its endpoints, keyed independently of direction. An edge
                // shared by two protected hexes is seen twice: the second sighting removes it, so
                // only the outer perimeter survives. Two adjacent hexes give 12 edges and 10
                // remain.
                var boundary = new Dictionary<string, (Vector2 A, Vector2 B)>();
                foreach (var id in shield.ProtectedIds)
                {
                    if (!Board._hexes.TryGetValue(id, out var points)) continue;
                    for (var i = 0; i < 6; i++)
                    {
                        var (a, b) = (points[i], points[(i + 1) % 6]);
                        // Coordinates are rounded to hundredths so that a vertex computed
                        // separately for neighbouring hexes yields the same key despite float
                        // noise.
                        var ka = $"{Mathf.RoundToInt(a.X * 100)},{Mathf.RoundToInt(a.Y * 100)}";
                        var kb = $"{Mathf.RoundToInt(b.X * 100)},{Mathf.RoundToInt(b.Y * 100)}";
                        // Endpoint keys are put in ordinal order so that A→B and B→A produce the
                        // same key.
                        var key = string.CompareOrdinal(ka, kb) < 0 ? ka + ":" + kb : kb + ":" + ka;
                        if (!boundary.Remove(key)) boundary[key] = (a, b);
                    }
                }
                // The shield takes its colour from the first protected id. That is null when the
                // id has no cell or the shield protects nothing.
                var owner = shield.ProtectedIds.Select(id => Board._cells.GetValueOrDefault(id)?.Owner).FirstOrDefault();
                foreach (var (A, B) in boundary.Values)
                {
                    shieldBands.Add(A, B, BoardView.OwnerColor(owner) with { A = 0.12f });
                    shieldEdges.Add(A, B, new Color(.72f, .89f, .85f, .8f));
                }
            }
            // The wide translucent band is flushed before the thin edge, so the edge lies on top
            // of it.
            Flush(shieldBands, 6f);
            Flush(shieldEdges, 1.6f);
        }

        private sealed class Lines
        {
            public readonly List<Vector2> Points = new();
            public readonly List<Color> Colors = new();

            /// <summary>
            /// Each segment stores two points but one colour, so Colors always holds half as many
            /// entries as Points.
            /// </summary>
            public void Add(Vector2 a, Vector2 b, Color color)
            {
                Points.Add(a); Points.Add(b);
                Colors.Add(color);
            }

            /// <summary>
            /// Approximates the ellipse with `segments` chords. It starts at angle 0 and the last
            /// step returns to the start, closing the loop; rotation is applied to every vertex.
            /// </summary>
            public void Ellipse(Vector2 center, Vector2 radii, float rotation, int segments, Color color)
            {
                var previous = center + new Vector2(radii.X, 0).Rotated(rotation);
                for (var i = 1; i <= segments; i++)
                {
                    var next = center + new Vector2(Mathf.Cos(i * Mathf.Tau / segments) * radii.X, Mathf.Sin(i * Mathf.Tau / segments) * radii.Y).Rotated(rotation);
                    Add(previous, next, color); previous = next;
                }
            }
        }

        private sealed class Shapes
        {
            public readonly List<int> Indices = new();
            public readonly List<Vector2> Points = new();
            public readonly List<Color> Colors = new();

            /// <summary>
            /// Triangulates the ring as a fan from its first vertex, so n points give n−2
            /// triangles. This is correct only for convex rings. With fewer than 3 points, vertices
            /// are added but no triangles.
            /// </summary>
            public void Fan(ReadOnlySpan<Vector2> ring, Color color)
            {
                var start = Points.Count;
                foreach (var point in ring) { Points.Add(point); Colors.Add(color); }
                for (var i = 1; i < ring.Length - 1; i++) { Indices.Add(start); Indices.Add(start + i); Indices.Add(start + i + 1); }
            }

            /// <summary>
            /// Builds a feathered line as four vertices across each end: outer edges at alpha 0 and
            /// an opaque core of width 2×half. A zero-length segment normalizes to zero and returns
            /// before anything is added.
            /// </summary>
            public void Stroke(Vector2 a, Vector2 b, float half, float feather, Color color)
            {
                var normal = (b - a).Orthogonal();
                var direction = normal.Normalized();
                if (direction == Vector2.Zero) return;
                var start = Points.Count;
                var cap = color with { A = 0f };
                Vector2[] ends = { a, b };
                foreach (var end in ends)
                {
                    Points.Add(end + direction * (half + feather)); Colors.Add(cap);
                    Points.Add(end + direction * half); Colors.Add(color);
                    Points.Add(end - direction * half); Colors.Add(color);
                    Points.Add(end - direction * (half + feather)); Colors.Add(cap);
                }
                // Joins column i to column i+1 across both ends with two triangles, giving
                // feather, core and feather bands.
                for (var i = 0; i < 3; i++)
                {
                    var inner = start + i;
                    var outer = start + 4 + i;
                    Indices.AddRange(new[] { inner, outer, inner + 1, inner + 1, outer, outer + 1 });
                }
            }
        }
    }

    private partial class BoardMarks : Node2D
    {
        public BoardView Board;
        public string Selected;
        public string RouteFrom;
        public string RouteTo;
        public bool Defense;
        /// <summary>
        /// True while any highlight exists or a route target is set.
        /// </summary>
        public bool HasLessonCue => Highlights.Count > 0 || RouteTo != null;

        public override void _Draw()
        {
            var still = Board.ReducedMotion || Board.PreviewArea || Board.TimelineView;
            // Oscillates between 0 and 1 at three radians per unit of Now. When motion is reduced
            // or a preview or timeline is showing, it is held at 1.
            var pulse = still ? 1f : (float)(0.5 + 0.5 * Math.Sin(Now * 3));
            foreach (var c in Board._position.Cells)
            {
                var at = Board._centers[c.Id];
                // The first hex vertex is repeated so the polyline closes the outline.
                if (c.Id == Selected) DrawPolyline([.. BoardView.Hex(at, 30), BoardView.Hex(at, 30)[0]], Gold, 2.5f, true);
                if (Targets.Contains(c.Id)) DrawArc(at, 24, 0, Mathf.Tau, 24, new(.7f, .94f, .86f, .9f), 2f, true);
                // The highlight's list position becomes its badge number, shown 1-based.
                var highlight = Highlights.IndexOf(c.Id);
                if (highlight >= 0)
                {
                    var outline = BoardView.Hex(at, 30);
                    // The fill alpha swings between 0.08 and 0.18 with the pulse. A dark casing is
                    // drawn under the cue outline so the outline stays legible.
                    DrawColoredPolygon(BoardView.Hex(at, 30), Cue with { A = 0.08f + 0.1f * pulse });
                    DrawPolyline([.. outline, outline[0]], Casing, 5f, true);
                    DrawPolyline([.. outline, outline[0]], Cue with { A = 0.55f + 0.45f * pulse }, 2.5f, true);
                    // An expanding ring grows from radius 35 to 42 and fades as it grows. It is
                    // omitted when motion is still.
                    if (!still) DrawArc(at, 35 + 7 * pulse, 0, Mathf.Tau, 28, Cue with { A = 0.4f * (1f - pulse) }, 2f, true);
                    var badge = at + new Vector2(0, -27); DrawCircle(badge, 10, Casing); DrawCircle(badge, 8, Cue);
                    DrawString(ThemeDB.FallbackFont, badge + new Vector2(-4, 4), (highlight + 1).ToString(), HorizontalAlignment.Left, -1, 11, new("091820"));
                }
                // ReadyColonies may be null, and `== true` treats that the same as not containing
                // the cell.
                if (Board._position.ReadyColonies?.Contains(c.Id) == true)
                {
                    var pip = at + new Vector2(0, -37);
                    DrawLine(pip + new Vector2(0, 10), pip + new Vector2(0, 19), new("a9ecdf"), 1f, true);
                    DrawColoredPolygon(BoardView.Hex(pip, 10), new("102b36"));
                    DrawPolyline([.. BoardView.Hex(pip, 10), BoardView.Hex(pip, 10)[0]], new("b8f3df"), 1.5f, true);
                    DrawPolyline(new[] { pip + new Vector2(1, -6), pip + new Vector2(-4, 1), pip, pip + new Vector2(-1, 6), pip + new Vector2(4, -1), pip }, Gold, 1.8f, true);
                }
            }
            // Defense badges appear only on owned cells, offset up and to the right of the centre.
            if (Defense) foreach (var c in Board._position.Cells) if (c.Owner.HasValue) BoardView.DrawDefense(this, Board._centers[c.Id] + new Vector2(15, -19), c.Defense);
            // Threats, then the route, then inspection and remote cursors are drawn last so they
            // cover the marks below.
            DrawThreats();
            DrawRoute();
            Board.DrawInspection(this);
            Board.DrawRemoteCursors(this);
        }

        private void Dashed(Vector2 a, Vector2 b, Color color, float width, float dash = 7, float gap = 6)
        {
            // Segments shorter than 1 are skipped, which also prevents dividing by a near-zero
            // distance.
            var distance = a.DistanceTo(b); if (distance < 1) return;
            var unit = (b - a) / distance;
            // Each dash is clipped at the end point. At distance 20 with dash 7 and gap 6, dashes
            // span 0–7 and 13–20.
            for (var offset = 0f; offset < distance; offset += dash + gap)
                DrawLine(a + unit * offset, a + unit * Mathf.Min(distance, offset + dash), color, width, true);
        }

        private void Countdown(Vector2 at, int rounds, Color color)
        {
            DrawCircle(at, 8.5f, VoidCasing); DrawArc(at, 8.5f, 0, Mathf.Tau, 24, color, 1.2f, true);
            // Two-digit counts shift further left to stay roughly centred in the circle.
            DrawString(ThemeDB.FallbackFont, at + new Vector2(rounds >= 10 ? -7 : -3.5f, 4), rounds.ToString(), HorizontalAlignment.Left, -1, 11, color);
        }

        private void DrawThreats()
        {
            foreach (var threat in Board._position.Threats ?? Array.Empty<VoidThreat>())
            {
                // A threat whose source has no centre is skipped; a missing or unknown target is
                // allowed and leaves target null.
                if (!Board._centers.TryGetValue(threat.SourceId, out var from)) continue;
                var target = threat.TargetId != null && Board._centers.TryGetValue(threat.TargetId, out var t) ? t : (Vector2?)null;
                if (threat.Kind == "storm")
                {
                    // A storm outlines its target hex and dashes only 62% of the way from the
                    // source. A storm without a target draws nothing, and `continue` skips the
                    // remaining kinds.
                    if (target.HasValue) { var point = target.Value; DrawPolyline([.. BoardView.Hex(point, 27.06f), BoardView.Hex(point, 27.06f)[0]], StormInk with { A = 0.32f }, 1.1f, true); Dashed(from, from + (point - from) * 0.62f, StormInk with { A = 0.5f }, 1.3f, 4, 4); }
                    continue;
                }
                if (target.HasValue && threat.Kind is "raider" or "titan" or "raid")
                {
                    // Both ends are pulled in by min(half the distance, 22) so the line clears the
                    // cell art, and Max(1, …) guards against division by zero. At distance 30 the
                    // start and end meet at the midpoint, so Dashed draws nothing.
                    var distance = from.DistanceTo(target.Value); var shorten = Mathf.Min(distance / 2, 22); var unit = (target.Value - from) / Mathf.Max(1, distance); var raid = threat.Kind == "raid";
                    var start = from + unit * shorten; var end = target.Value - unit * shorten;
                    // A wide casing is dashed under the thin ink using the same dash pattern.
                    // Raids are drawn fainter than raiders and titans.
                    Dashed(start, end, VoidCasing with { A = .7f }, 4, 7, 6); Dashed(start, end, VoidInk with { A = raid ? .55f : .9f }, 1.6f, 7, 6);
                    DrawArc(target.Value, 26, 0, Mathf.Tau, 32, VoidInk with { A = raid ? .35f : .7f }, 1.5f, true);
                }
                // Creatures and titans get a ring at their source, with the titan's ring thicker
                // and more opaque.
                if (threat.Kind is "creature" or "titan") DrawArc(from, 24, 0, Mathf.Tau, 32, VoidInk with { A = threat.Kind == "titan" ? .85f : .5f }, threat.Kind == "titan" ? 2f : 1.2f, true);
                // Only raid, derelict and wreckage threats show a round countdown, each in its own
                // colour.
                if (threat.Kind == "raid") Countdown(from + new Vector2(-15, -19), threat.Rounds, new("f0a888"));
                else if (threat.Kind == "derelict") Countdown(from + new Vector2(-15, -19), threat.Rounds, VoidInk);
                else if (threat.Kind == "wreckage") Countdown(from + new Vector2(-15, -19), threat.Rounds, new("9fb3bd"));
            }
        }
    }
}
