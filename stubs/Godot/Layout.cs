// Stand-in for the Godot engine (GodotSharp 4.4): containers placing their children (the engine's queue_sort,
// done here once a frame for every container, parents first) and focus moves by position (ui_up/down/left/right).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Container
{
	internal override void NotificationInternal(int what)
	{
		base.NotificationInternal(what);
		if (what == NotificationSortChildren) Sort();
	}

	/// <summary>Places the children as the engine's NOTIFICATION_SORT_CHILDREN does.</summary>
	internal void Sort()
	{
		EmitSignal(SignalName.PreSortChildren);
		SortChildrenNow();
		EmitSignal(SignalName.SortChildren);
	}
	internal virtual void SortChildrenNow() { }

	/// <summary>Every container in the tree, parents before children, once a frame.</summary>
	internal static void SortAll(SceneTree tree)
	{
		foreach (var container in tree.Nodes().OfType<Container>().ToList())
			if (container.IsInsideTree() && container.IsVisibleInTree()) SceneTree.Guard(container.Sort);
	}

	/// <summary>The engine's fit_child_in_rect: a child without the fill flag keeps its minimum size and shrinks to its side.</summary>
	internal static void Fit(Control child, Rect2 rect)
	{
		var min = child.GetCombinedMinimumSize();
		var r = rect;
		if (!child.SizeFlagsHorizontal.HasFlag(SizeFlags.Fill))
		{
			r.Size = new Vector2(min.X, r.Size.Y);
			if (child.SizeFlagsHorizontal.HasFlag(SizeFlags.ShrinkEnd)) r.Position += new Vector2(rect.Size.X - min.X, 0);
			else if (child.SizeFlagsHorizontal.HasFlag(SizeFlags.ShrinkCenter)) r.Position += new Vector2(MathF.Floor((rect.Size.X - min.X) / 2), 0);
		}
		if (!child.SizeFlagsVertical.HasFlag(SizeFlags.Fill))
		{
			r.Size = new Vector2(r.Size.X, min.Y);
			if (child.SizeFlagsVertical.HasFlag(SizeFlags.ShrinkEnd)) r.Position += new Vector2(0, rect.Size.Y - min.Y);
			else if (child.SizeFlagsVertical.HasFlag(SizeFlags.ShrinkCenter)) r.Position += new Vector2(0, MathF.Floor((rect.Size.Y - min.Y) / 2));
		}
		child.Position = r.Position;
		child.Size = r.Size;
	}
}

public partial class BoxContainer
{
	internal override void SortChildrenNow()
	{
		var children = SortedChildren.ToList();
		if (children.Count == 0) return;
		var size = Size;
		var separation = GetThemeConstant("separation");
		float Along(Vector2 v) => Vertical ? v.Y : v.X;
		var min = children.Select(c => Along(c.GetCombinedMinimumSize())).ToList();
		var final = min.ToList();
		var stretch = children.Select(c => (Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal).HasFlag(SizeFlags.Expand)).ToList();
		var stretchMin = min.Sum();
		var ratioTotal = children.Where((_, i) => stretch[i]).Sum(c => c.SizeFlagsStretchRatio);
		var diff = Math.Max(0, Along(size) - (children.Count - 1) * separation - stretchMin);
		var available = min.Where((_, i) => stretch[i]).Sum() + diff;
		var stretched = false;
		while (ratioTotal > 0)
		{
			stretched = true;
			var refit = true;
			for (var i = 0; i < children.Count; i++)
			{
				if (!stretch[i]) continue;
				var share = MathF.Floor(available * children[i].SizeFlagsStretchRatio / ratioTotal);
				if (share < min[i]) { stretch[i] = false; ratioTotal -= children[i].SizeFlagsStretchRatio; available -= min[i]; final[i] = min[i]; refit = false; break; }
				final[i] = share;
			}
			if (refit) break;
		}
		var offset = stretched ? 0 : Alignment switch { AlignmentMode.Center => MathF.Floor(diff / 2), AlignmentMode.End => diff, _ => 0 };
		for (var i = 0; i < children.Count; i++)
		{
			if (i > 0) offset += separation;
			var to = stretch[i] && i == children.Count - 1 ? Math.Max(offset + final[i], Along(size)) : offset + final[i];
			Fit(children[i], Vertical ? new Rect2(0, offset, size.X, to - offset) : new Rect2(offset, 0, to - offset, size.Y));
			offset = to;
		}
	}
}

public partial class MarginContainer
{
	internal override void SortChildrenNow()
	{
		float l = GetThemeConstant("margin_left"), t = GetThemeConstant("margin_top"), r = GetThemeConstant("margin_right"), b = GetThemeConstant("margin_bottom");
		foreach (var child in SortedChildren.ToList()) Fit(child, new Rect2(l, t, Size.X - l - r, Size.Y - t - b));
	}
}

public partial class PanelContainer
{
	internal override void SortChildrenNow()
	{
		var style = GetThemeStylebox("panel");
		var offset = new Vector2(style.GetMargin(Side.Left), style.GetMargin(Side.Top));
		foreach (var child in SortedChildren.ToList()) Fit(child, new Rect2(offset, Size - style.GetMinimumSize()));
	}
}

public partial class CenterContainer
{
	internal override void SortChildrenNow()
	{
		foreach (var child in SortedChildren.ToList())
		{
			var min = child.GetCombinedMinimumSize();
			var at = UseTopLeft ? (-min / 2).Floor() : ((Size - min) / 2).Floor();
			Fit(child, new Rect2(at, min));
		}
	}
}

public partial class ScrollContainer
{
	internal override void SortChildrenNow()
	{
		foreach (var child in SortedChildren.Where(c => c is not ScrollBar).ToList())
		{
			var min = child.GetCombinedMinimumSize();
			var size = new Vector2(child.SizeFlagsHorizontal.HasFlag(SizeFlags.Expand) ? Math.Max(Size.X, min.X) : min.X,
				child.SizeFlagsVertical.HasFlag(SizeFlags.Expand) ? Math.Max(Size.Y, min.Y) : min.Y);
			Fit(child, new Rect2(new Vector2(-ScrollHorizontal, -ScrollVertical), size));
		}
	}
}

public partial class GridContainer
{
	internal override void SortChildrenNow()
	{
		var children = SortedChildren.ToList();
		if (children.Count == 0) return;
		var cols = Math.Max(1, Columns);
		var rows = (children.Count + cols - 1) / cols;
		int hsep = GetThemeConstant("h_separation"), vsep = GetThemeConstant("v_separation");
		var widths = new float[Math.Min(cols, children.Count)];
		var heights = new float[rows];
		var expandCols = new HashSet<int>();
		var expandRows = new HashSet<int>();
		for (var i = 0; i < children.Count; i++)
		{
			var min = children[i].GetCombinedMinimumSize();
			widths[i % cols] = Math.Max(widths[i % cols], min.X);
			heights[i / cols] = Math.Max(heights[i / cols], min.Y);
			if (children[i].SizeFlagsHorizontal.HasFlag(SizeFlags.Expand)) expandCols.Add(i % cols);
			if (children[i].SizeFlagsVertical.HasFlag(SizeFlags.Expand)) expandRows.Add(i / cols);
		}
		var spareX = Size.X - widths.Sum() - (widths.Length - 1) * hsep;
		if (spareX > 0 && expandCols.Count > 0) foreach (var c in expandCols) widths[c] += MathF.Floor(spareX / expandCols.Count);
		var spareY = Size.Y - heights.Sum() - (rows - 1) * vsep;
		if (spareY > 0 && expandRows.Count > 0) foreach (var r in expandRows) heights[r] += MathF.Floor(spareY / expandRows.Count);
		for (var i = 0; i < children.Count; i++)
		{
			int c = i % cols, r = i / cols;
			var x = widths.Take(c).Sum() + c * hsep;
			var y = heights.Take(r).Sum() + r * vsep;
			Fit(children[i], new Rect2(x, y, widths[c], heights[r]));
		}
	}
}

public partial class FlowContainer
{
	internal override void SortChildrenNow()
	{
		int hsep = GetThemeConstant("h_separation"), vsep = GetThemeConstant("v_separation");
		var lines = new List<List<(Control Child, Vector2 Min)>> { new() };
		float used = 0;
		foreach (var child in SortedChildren.ToList())
		{
			var min = child.GetCombinedMinimumSize();
			var along = Vertical ? min.Y : min.X;
			if (lines[^1].Count > 0 && used + hsep + along > (Vertical ? Size.Y : Size.X)) { lines.Add(new()); used = 0; }
			used += (lines[^1].Count > 0 ? hsep : 0) + along;
			lines[^1].Add((child, min));
		}
		float across = 0;
		foreach (var line in lines)
		{
			var thickness = line.Count == 0 ? 0 : line.Max(x => Vertical ? x.Min.X : x.Min.Y);
			float at = 0;
			foreach (var (child, min) in line)
			{
				Fit(child, Vertical ? new Rect2(across, at, thickness, min.Y) : new Rect2(at, across, min.X, thickness));
				at += (Vertical ? min.Y : min.X) + hsep;
			}
			across += thickness + vsep;
		}
	}
}

internal static class FocusByPosition
{
	/// <summary>The nearest focusable control on the given side, as the engine finds a focus neighbour when none is set.</summary>
	internal static Control Neighbor(Viewport viewport, Control from, Vector2 direction)
	{
		var origin = from.GetGlobalRect();
		Control best = null;
		var bestDistance = float.MaxValue;
		foreach (var c in viewport.GetTree().Nodes().OfType<Control>())
		{
			if (c == from || c.FocusMode != Control.FocusModeEnum.All || !c.IsVisibleInTree() || c.GetViewport() != viewport) continue;
			var rect = c.GetGlobalRect();
			// Only controls lying past the current one's far edge on that side count.
			if (Project(rect, direction).Min < Project(origin, direction).Max - 0.01f) continue;
			var distance = Closest(origin, rect);
			if (distance < bestDistance) { bestDistance = distance; best = c; }
		}
		return best;
	}
	static (float Min, float Max) Project(Rect2 rect, Vector2 direction)
	{
		var points = new[] { rect.Position, rect.Position + new Vector2(rect.Size.X, 0), rect.End, rect.Position + new Vector2(0, rect.Size.Y) }.Select(p => p.Dot(direction)).ToList();
		return (points.Min(), points.Max());
	}
	static float Closest(Rect2 a, Rect2 b)
	{
		var dx = Math.Max(0, Math.Max(b.Position.X - a.End.X, a.Position.X - b.End.X));
		var dy = Math.Max(0, Math.Max(b.Position.Y - a.End.Y, a.Position.Y - b.End.Y));
		return dx * dx + dy * dy;
	}
}
