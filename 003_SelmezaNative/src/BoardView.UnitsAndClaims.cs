using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Selmeza.Native;

public partial class BoardView : Node2D
{
    private partial class ControllerMarker : Node2D
    {
        public override void _Draw()
        {
            var cell = Board?.ControllerCell;
            // The cell is checked against _cells before _centers is indexed, so a stale controller
            // cell draws nothing instead of throwing.
            if (cell == null || !Board!._cells.ContainsKey(cell)) return;
            var p = Board._centers[cell];
            var hex = Hex(p, 37f);
            // Dark casing underneath for contrast against terrain art, then the
            // cue line on top.
            DrawPolyline([.. hex, hex[0]], Casing, 7f / Board!._zoom, true);
            DrawPolyline([.. hex, hex[0]], Cue, 3f / Board._zoom, true);
            // The dot's offset and radius are divided by zoom, so it keeps a constant on-screen
            // size above the hex.
            DrawCircle(p + new Vector2(0, -Radius - 12f / Board._zoom), 4f / Board._zoom, Cue);
        }
    }

    private sealed class RemoteCursor
    {
        public string Name = "";
        public Vector2 Point;
        public readonly List<(Vector2 Point, double At)> Trail = [];
        public Color Color;
        public double Received;
    }

    private partial class BoardUnits : Node2D
    {
        public BoardView? Board;
        internal static void Fleet(Node2D draw, BoardView board, CellView cell, Vector2 p, float alpha, bool badge)
        {
            // Art named by the unit type wins. Otherwise the key comes from the owner modulo 16
            // and the level clamped to 1..4, so an unowned level-0 unit maps to ship-0-1.
            var variant = cell.UnitType is { } type && board._art.ContainsKey(type)
                ? type
                : $"ship-{Math.Max(0, cell.Owner ?? 0) % 16}-{Math.Clamp(cell.UnitLevel, 1, 4)}";
            if (board._art.TryGetValue(variant, out var art))
                draw.DrawTextureRect(art, new Rect2(p - new Vector2(36, 40), new Vector2(72, 80)), false, new Color(1, 1, 1, alpha));
            if (!badge) return;
            var badgeAt = p + new Vector2(19, 12);
            draw.DrawTextureRect(board._art["badge"], new Rect2(badgeAt - new Vector2(8, 9), new Vector2(16, 18)), false);
            CompactNumber(draw, cell.UnitLevel, badgeAt, 0.8f, new Color("fff4d3"));
        }
        public override void _Draw()
        {
            foreach (var cell in Board!._position.Cells)
            {
                // The cell the animation is heading to is left out here, and so are cells with
                // neither a level nor a type.
                if (cell.Id == Board._animatedTo || (cell.UnitLevel == 0 && cell.UnitType == null)) continue;
                if (Board._position.ReadyUnits?.Contains(cell.Id) == true) continue; // lifted drawing owns it
                var p = Board._centers[cell.Id];
                Fleet(this, Board, cell, p + (cell.Building == null ? Vector2.Zero : new Vector2(9, 8)), cell.Moved ? 0.48f : 1f, true);
            }
        }
    }
    // Ready units float slightly above the board; the translucent copy at the
    // cursor previews where a move would land.
    private partial class BoardReadyUnits : Node2D
    {
        public BoardView? Board;
        public override void _Draw()
        {
            foreach (var id in Board!._position.ReadyUnits ?? [])
            {
                if (id == Board._animatedTo || !Board._cells.TryGetValue(id, out var cell) || (cell.UnitLevel == 0 && cell.UnitType == null)) continue;
                var p = Board._centers[id];
                // The phase depends on Q minus R, so neighbouring units bob out of step. The bob
                // is ±2 pixels and stays at 0 under reduced motion, in the preview area or in the
                // timeline view.
                var hover = !Board.ReducedMotion && !Board.PreviewArea && !Board.TimelineView ? (float)Math.Sin(Now * 2.5 + (cell.Q - cell.R) * 0.17) * 2f : 0f;
                // Units on cells with a building shift by (9, 8), matching the static unit layer.
                var offset = cell.Building == null ? Vector2.Zero : new Vector2(9, 8);
                BoardUnits.Fleet(this, Board, cell, p + offset + new Vector2(0, hover), cell.Moved ? 0.48f : 1f, true);
                // The ready mark sits below the unit, clear of the level badge
                // at its lower right.
                DrawTextureRect(Board._art["ready"], new Rect2(p + new Vector2(-7, 16), new Vector2(14, 14)), false);
            }
            // A translucent copy of the unit that would move to the hovered
            // cell, drawn on that cell.
            if (Board.CursorActive && !Board.TimelineView && !Board._dragging && Board._hovered is { } h
                && Board._moveSources.TryGetValue(h, out var src) && Board._cells.TryGetValue(src, out var sourceCell)
                && Board._centers.TryGetValue(h, out var target))
                BoardUnits.Fleet(this, Board, sourceCell, target, 0.55f, false);
        }
    }

    // Cells are static between claim events, so the whole field is three
    // retained draws rather than hundreds of per-frame immediate calls.
    private partial class BoardGeometry : Node2D
    {
        public BoardView? Board;
        public GeometryLayer Layer;
        private void Art(string name, Vector2 center, float scale = 1f, float alpha = 1f)
        {
            if (Board!._art.TryGetValue(name, out var texture))
                DrawTextureRect(texture, new Rect2(center - new Vector2(36, 40) * scale, new Vector2(72, 80) * scale), false, new Color(1, 1, 1, alpha));
        }
        private void Flush(Lines lines, float width)
        {
            // An empty batch adds nothing, which avoids an empty triangle array call.
            if (lines.Points.Count == 0) return;
            // Lines become feathered triangle strips: widths up to 2.5 keep a
            // half-width core, widths from 5 on nearly their full width, with a
            // blend in between.
            var bevel = width <= 2.5f ? width * 0.5f
                : width <= 5 ? Mathf.Remap(width, 2.5f, 5f, width * 0.5f, width - 0.625f)
                : width - 0.625f;
            var shapes = new Shapes();
            // Each colour pairs with two consecutive points, so Points must hold exactly twice as
            // many entries as Colors.
            for (var i = 0; i < lines.Colors.Count; i++)
                shapes.Stroke(lines.Points[i * 2], lines.Points[i * 2 + 1], bevel * 0.5f,
                    bevel < 1f ? 1.25f * bevel : 1.25f, lines.Colors[i]);
            Flush(shapes);
        }
        private void Flush(Shapes shapes)
        {
            // Indices, points and colours are passed as parallel arrays in one call, so Shapes
            // must keep them in step.
            if (shapes.Points.Count > 0)
                RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), [.. shapes.Indices], [.. shapes.Points], [.. shapes.Colors]);
        }

        public override void _Draw()
        {
            if (Layer == GeometryLayer.Orbits) DrawOrbits();
            else if (Layer == GeometryLayer.Claims) DrawClaims();
            else DrawFeatures();
        }

        private void DrawOrbits()
        {
            var cells = Board!._position.Cells;
            var lines = new Lines();
            if (!Board.PreviewArea && cells.Length > 0)
            {
                // The large rings are centred on the mean of all cell centres; the length check
                // above keeps this from dividing by zero.
                var center = cells.Select(c => Board._centers[c.Id]).Aggregate(Vector2.Zero, (a, b) => a + b) / cells.Length;
                lines.Ellipse(center, Vector2.One * 430, 0, 144, new Color("89b0b014"));
                lines.Ellipse(center + new Vector2(155, -115), Vector2.One * 220, 0, 96, new Color("89b0b010"));
                Flush(lines, 0.8f);
                // A fresh batch is needed so the per-cell ellipses are flushed at width 0.5 rather
                // than the 0.8 used above.
                lines = new Lines();
            }
            // A faint orbit ellipse around every non-forest cell, batched into
            // a single flush.
            foreach (var c in cells)
                if (c.Terrain != "forest") lines.Ellipse(Board._centers[c.Id], new Vector2(26, 11),
                    Mathf.DegToRad(c.Variation * 37 - 25), 40, new Color("dcd3b821"));
            Flush(lines, 0.5f);
        }

        private void DrawClaims()
        {
            var cells = Board!._position.Cells;
            // ToDictionary throws on duplicate (Q, R) pairs, so the cells must have unique
            // coordinates.
            var byCoord = cells.ToDictionary(c => (c.Q, c.R));
            // Fill every cell: unowned ones by terrain, owned ones with a
            // darkened owner colour.
            var shapes = new Shapes();
            foreach (var c in cells)
            {
                var color = OwnerColor(c.Owner);
                var fill = c.Owner == null ? new Color(c.Terrain == "forest" ? "252e40" : "34434b") { A = 0.38f }
                    : new Color(color.R * 0.68f, color.G * 0.68f, color.B * 0.68f, 0.92f);
                shapes.Fan(Board._hexes[c.Id], fill);
            }
            Flush(shapes);
            // Hex face overlay: owned cells tinted with the border ink, unowned
            // ones with the neutral colour.
            var claimTexture = Board._art["hex"];
            foreach (var c in cells)
                DrawTextureRect(claimTexture, new Rect2(Board._centers[c.Id] - new Vector2(30, 35), new Vector2(60, 70)), false,
                    c.Owner == null ? OwnerColor(null) with { A = 0.2f } : BorderInk with { A = 0.22f });
            // Faint links join the centres of same-owner neighbours; three
            // directions visit each neighbouring pair once.
            var adjacent = new[] { (1, 0), (0, 1), (-1, 1) };
            var jumps = new Lines();
            foreach (var c in cells.Where(c => c.Owner != null && c.Terrain != "forest"))
                foreach (var (dq, dr) in adjacent)
                    if (byCoord.TryGetValue((c.Q + dq, c.R + dr), out var n) && n.Owner == c.Owner && n.Terrain != "forest")
                        jumps.Add(Board._centers[c.Id], Board._centers[n.Id], OwnerColor(c.Owner) with { A = 0.45f });
            Flush(jumps, 1.1f);
            // Where a neighbour has another owner or none, draw a dark edge on
            // the hex outline and an owner-coloured edge just inside it.
            var neighbours = new[] { (1, 0), (0, 1), (-1, 1), (-1, 0), (0, -1), (1, -1) };
            var ink = new Lines();
            var colours = new Lines();
            foreach (var c in cells.Where(c => c.Owner != null && c.Terrain != "forest"))
            {
                Vector2[]? inner = null;
                for (var k = 0; k < 6; k++)
                {
                    // A missing neighbour at the board edge counts as a different owner, so the
                    // outer rim of a territory always gets a border.
                    if (byCoord.TryGetValue((c.Q + neighbours[k].Item1, c.R + neighbours[k].Item2), out var n) && n.Owner == c.Owner) continue;
                    var a = Board._hexes[c.Id];
                    // The inset hex is built once per cell, and only when at least one edge needs
                    // a border.
                    inner ??= Hex(Board._centers[c.Id], 30f);
                    ink.Add(a[k], a[(k + 1) % 6], BorderInk);
                    // Vertex k to k+1 on both hexes is taken as the edge facing neighbour k, so
                    // the neighbour order here must match the corner order of Hex and of _hexes.
                    colours.Add(inner[k], inner[(k + 1) % 6], OwnerColor(c.Owner));
                }
            }
            // The ink is flushed before the colours so the thinner owner-coloured edge lands on
            // top of the dark casing.
            Flush(ink, 3.5f);
            Flush(colours, 2);
            foreach (var c in cells)
            {
                if (c.Terrain == "forest") Art("forest", Board._centers[c.Id]);
                else if (c.Terrain == "swamp") Art("ion-storm", Board._centers[c.Id]);
            }
        }
    }
}
