// Stand-in for the Godot engine (GodotSharp 4.4): Control, its theme lookups and the GUI input path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

public partial class Control : CanvasItem
{
	public new class SignalName : CanvasItem.SignalName
	{
		public static readonly StringName FocusEntered = "focus_entered", FocusExited = "focus_exited", MouseEntered = "mouse_entered",
			MouseExited = "mouse_exited", Resized = "resized", MinimumSizeChanged = "minimum_size_changed", GuiInput = "gui_input";
	}
	public new class MethodName : CanvasItem.MethodName { public static readonly StringName GrabFocus = "grab_focus", ReleaseFocus = "release_focus"; }
	public enum CursorShape { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help }
	public enum FocusModeEnum { None, Click, All }
	public enum GrowDirection { Begin, End, Both }
	public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }
	public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }
	public enum MouseFilterEnum { Stop, Pass, Ignore }
	[Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
	public const long NotificationResized = 40, NotificationMouseEnter = 41, NotificationMouseExit = 42, NotificationFocusEnter = 43,
		NotificationFocusExit = 44, NotificationThemeChanged = 45, NotificationScrollBegin = 47, NotificationScrollEnd = 48,
		NotificationLayoutDirectionChanged = 49, NotificationMouseEnterSelf = 60, NotificationMouseExitSelf = 61;

	public delegate void GuiInputEventHandler(InputEvent @event);
	public event Action FocusEntered { add => AddSignal(SignalName.FocusEntered, value); remove => RemoveSignal(SignalName.FocusEntered, value); }
	public event Action FocusExited { add => AddSignal(SignalName.FocusExited, value); remove => RemoveSignal(SignalName.FocusExited, value); }
	public event Action MouseEntered { add => AddSignal(SignalName.MouseEntered, value); remove => RemoveSignal(SignalName.MouseEntered, value); }
	public event Action MouseExited { add => AddSignal(SignalName.MouseExited, value); remove => RemoveSignal(SignalName.MouseExited, value); }
	public event Action Resized { add => AddSignal(SignalName.Resized, value); remove => RemoveSignal(SignalName.Resized, value); }
	public event Action MinimumSizeChanged { add => AddSignal(SignalName.MinimumSizeChanged, value); remove => RemoveSignal(SignalName.MinimumSizeChanged, value); }
	public event GuiInputEventHandler GuiInput { add => AddSignal(SignalName.GuiInput, value); remove => RemoveSignal(SignalName.GuiInput, value); }

	// ---- rect: anchors and offsets as the engine keeps them ----
	readonly float[] _anchor = new float[4];
	readonly float[] _offset = new float[4];
	Vector2 _customMinimumSize;

	// Outside the tree a control has no parent rect to anchor to (Control::get_parent_anchorable_rect).
	Vector2 ParentSize => !IsInsideTree() ? Vector2.Zero : GetParent() switch
	{
		Control c when !TopLevel => c.Size,
		_ => GetViewport()?.GetVisibleRect().Size ?? new Vector2(1280, 720),
	};
	public Vector2 Position
	{
		get { var p = ParentSize; return new(_anchor[0] * p.X + _offset[0], _anchor[1] * p.Y + _offset[1]); }
		set
		{
			var p = ParentSize; var size = Size;
			_offset[0] = value.X - _anchor[0] * p.X; _offset[1] = value.Y - _anchor[1] * p.Y;
			_offset[2] = value.X + size.X - _anchor[2] * p.X; _offset[3] = value.Y + size.Y - _anchor[3] * p.Y;
		}
	}
	public Vector2 Size
	{
		// The parent's size is read once: a Position read here would read it again, at every level of the tree.
		get { var p = ParentSize; return new((_anchor[2] - _anchor[0]) * p.X + _offset[2] - _offset[0], (_anchor[3] - _anchor[1]) * p.Y + _offset[3] - _offset[1]); }
		set
		{
			var old = Size; var p = ParentSize; var pos = Position;
			var min = GetCombinedMinimumSize();
			value = new(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y));
			_offset[2] = pos.X + value.X - _anchor[2] * p.X; _offset[3] = pos.Y + value.Y - _anchor[3] * p.Y;
			if (old != value) OnResized();
		}
	}
	Vector2 _sizeCache;
	void OnResized()
	{
		_sizeCache = Size;
		Notification((int)NotificationResized);
		EmitSignal(SignalName.Resized);
		QueueRedraw();
		foreach (var child in GetChildren(true)) if (child is Control { TopLevel: false } c) c.SizeChanged();
	}
	/// <summary>The engine's _size_changed: a size that follows the anchors (on entering the tree, or when the parent resizes) is notified too.</summary>
	void SizeChanged() { if (IsInsideTree() && Size != _sizeCache) OnResized(); }
	public Vector2 GlobalPosition
	{
		get => GetGlobalTransform().Origin;
		set => Position = GetParent() is CanvasItem c && !TopLevel ? c.GetGlobalTransform().AffineInverse() * value : value;
	}
	public Vector2 Scale { get; set; } = Vector2.One;
	public float Rotation { get; set; }
	public Vector2 PivotOffset { get; set; }
	/// <summary>
	/// Rotation and PivotOffset are left out of the transform here. In Godot a control's transform
	/// rotates and scales about its pivot offset.
	/// </summary>
	internal override Transform2D LocalTransform => Transform2D.Make(Position, Scale);
	public float OffsetLeft { get => _offset[0]; set => _offset[0] = value; }
	public float OffsetTop { get => _offset[1]; set => _offset[1] = value; }
	public float OffsetRight { get => _offset[2]; set => _offset[2] = value; }
	public float OffsetBottom { get => _offset[3]; set => _offset[3] = value; }
	public float AnchorLeft { get => _anchor[0]; set => _anchor[0] = value; }
	public float AnchorTop { get => _anchor[1]; set => _anchor[1] = value; }
	public float AnchorRight { get => _anchor[2]; set => _anchor[2] = value; }
	public float AnchorBottom { get => _anchor[3]; set => _anchor[3] = value; }
	public Rect2 GetRect() => new(Position, Size);
	public Rect2 GetGlobalRect() { var t = GetGlobalTransform(); return new Rect2(t.Origin, Size * t.Scale); }
	/// <summary>
	/// keepOffsets is ignored: the offsets always change and the anchors stay. In Godot,
	/// keepOffsets set to true keeps the offsets and moves the anchors instead.
	/// </summary>
	public void SetPosition(Vector2 position, bool keepOffsets = false) => Position = position;
	public void SetSize(Vector2 size, bool keepOffsets = false) => Size = size;

	static (float, float) Anchors(int kind) => kind switch { 1 => (0.5f, 0.5f), 2 => (1, 1), 3 => (0, 1), _ => (0, 0) };
	static (int H, int V) Kinds(LayoutPreset preset) => preset switch
	{
		LayoutPreset.TopLeft => (0, 0), LayoutPreset.TopRight => (2, 0), LayoutPreset.BottomLeft => (0, 2), LayoutPreset.BottomRight => (2, 2),
		LayoutPreset.CenterLeft => (0, 1), LayoutPreset.CenterTop => (1, 0), LayoutPreset.CenterRight => (2, 1), LayoutPreset.CenterBottom => (1, 2),
		LayoutPreset.Center => (1, 1), LayoutPreset.LeftWide => (0, 3), LayoutPreset.TopWide => (3, 0), LayoutPreset.RightWide => (2, 3),
		LayoutPreset.BottomWide => (3, 2), LayoutPreset.VcenterWide => (1, 3), LayoutPreset.HcenterWide => (3, 1), _ => (3, 3),
	};
	public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
	{
		var pos = Position; var size = Size;
		var (h, v) = Kinds(preset);
		(_anchor[0], _anchor[2]) = Anchors(h); (_anchor[1], _anchor[3]) = Anchors(v);
		if (!keepOffsets) { Position = pos; _offset[2] = pos.X + size.X - _anchor[2] * ParentSize.X; _offset[3] = pos.Y + size.Y - _anchor[3] * ParentSize.Y; }
	}
	public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
	{
		var old = Size;
		SetAnchorsPreset(preset);
		var size = Size; var min = GetCombinedMinimumSize();
		if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight) size.X = min.X;
		if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth) size.Y = min.Y;
		var (h, v) = Kinds(preset);
		static (float, float) Offsets(int kind, float w, float m) => kind switch
		{
			0 => (m, w + m), 1 => (-w / 2, w / 2), 2 => (-w - m, -m), _ => (m, -m),
		};
		(_offset[0], _offset[2]) = Offsets(h, size.X, margin);
		(_offset[1], _offset[3]) = Offsets(v, size.Y, margin);
		if (Size != old) OnResized();
	}

	public Vector2 CustomMinimumSize
	{
		get => _customMinimumSize;
		set { if (_customMinimumSize == value) return; _customMinimumSize = value; UpdateMinimumSize(); }
	}
	public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
	internal virtual Vector2 MinimumSize => Vector2.Zero;
	public Vector2 GetMinimumSize() { var a = MinimumSize; var b = _GetMinimumSize(); return new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)); }
	public Vector2 GetCombinedMinimumSize()
	{
		var m = GetMinimumSize();
		return new(Math.Max(m.X, _customMinimumSize.X), Math.Max(m.Y, _customMinimumSize.Y));
	}
	public void UpdateMinimumSize()
	{
		// The signal goes out at once. Godot queues minimum-size updates and emits
		// minimum_size_changed later, from the message queue.
		EmitSignal(SignalName.MinimumSizeChanged);
		var min = GetCombinedMinimumSize(); var size = Size;
		if (size.X < min.X || size.Y < min.Y) Size = size;
	}
	public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
	public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
	public float SizeFlagsStretchRatio { get; set; } = 1;
	public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
	public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
	public bool ClipContents { get; set; }
	public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
	public FocusModeEnum FocusMode { get; set; }
	public CursorShape MouseDefaultCursorShape { get; set; }
	public string TooltipText { get; set; } = "";
	public NodePath FocusNeighborLeft { get; set; } = new();
	public NodePath FocusNeighborRight { get; set; } = new();
	public NodePath FocusNeighborTop { get; set; } = new();
	public NodePath FocusNeighborBottom { get; set; } = new();
	public NodePath FocusNext { get; set; } = new();
	public NodePath FocusPrevious { get; set; } = new();

	// ---- theme ----
	public Theme Theme { get; set; }
	public StringName ThemeTypeVariation { get; set; } = "";
	readonly Dictionary<string, object> _overrides = new();
	public void AddThemeColorOverride(StringName name, Color color) { _overrides["color/" + name] = color; QueueRedraw(); }
	public void AddThemeConstantOverride(StringName name, int constant) { _overrides["constant/" + name] = constant; UpdateMinimumSize(); }
	public void AddThemeFontOverride(StringName name, Font font) { _overrides["font/" + name] = font; UpdateMinimumSize(); }
	public void AddThemeFontSizeOverride(StringName name, int fontSize) { _overrides["font_size/" + name] = fontSize; UpdateMinimumSize(); }
	public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { _overrides["stylebox/" + name] = stylebox; UpdateMinimumSize(); }
	public void AddThemeIconOverride(StringName name, Texture2D texture) => _overrides["icon/" + name] = texture;
	public void RemoveThemeColorOverride(StringName name) => _overrides.Remove("color/" + name);
	public void RemoveThemeConstantOverride(StringName name) => _overrides.Remove("constant/" + name);
	public void RemoveThemeFontOverride(StringName name) => _overrides.Remove("font/" + name);
	public void RemoveThemeFontSizeOverride(StringName name) => _overrides.Remove("font_size/" + name);
	public void RemoveThemeStyleboxOverride(StringName name) => _overrides.Remove("stylebox/" + name);
	public bool HasThemeStyleboxOverride(StringName name) => _overrides.ContainsKey("stylebox/" + name);
	public bool HasThemeColorOverride(StringName name) => _overrides.ContainsKey("color/" + name);

	IEnumerable<string> ThemeTypes(StringName themeType)
	{
		if (themeType is { IsEmpty: false }) { yield return themeType; yield break; }
		if (ThemeTypeVariation is { IsEmpty: false }) yield return ThemeTypeVariation;
		for (var t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
			if (t.Assembly == typeof(Control).Assembly) yield return t.Name;
	}
	IEnumerable<Theme> Themes()
	{
		for (Node n = this; n != null; n = n.GetParent())
			if (n is Control { Theme: not null } c) yield return c.Theme;
			else if (n is Window { Theme: not null } w) yield return w.Theme;
		if (ThemeDB.ProjectTheme != null) yield return ThemeDB.ProjectTheme;
	}
	T Lookup<T>(string kind, StringName name, StringName themeType, T fallback)
	{
		if ((themeType == null || themeType.IsEmpty) && _overrides.TryGetValue(kind + "/" + name, out var o)) return (T)o;
		foreach (var theme in Themes())
			foreach (var type in ThemeTypes(themeType))
				if (theme.TryGet(kind, name, type, out var value)) return (T)value;
		return fallback;
	}
	/// <summary>
	/// When no theme has the name, the fallback is a guess made from the name: light grey if it
	/// contains "font", white otherwise. Godot falls back to its default theme's value for that
	/// type and name.
	/// </summary>
	public Color GetThemeColor(StringName name, StringName themeType = null) => Lookup("color", name, themeType, name.ToString().Contains("font") ? new Color(0.875f, 0.875f, 0.875f) : Colors.White);
	public int GetThemeConstant(StringName name, StringName themeType = null) => Lookup("constant", name, themeType, name.ToString().Contains("separation") ? 4 : 0);
	public Font GetThemeFont(StringName name, StringName themeType = null)
	{
		var font = Lookup<Font>("font", name, themeType, null);
		if (font != null) return font;
		foreach (var theme in Themes()) if (theme.DefaultFont != null) return theme.DefaultFont;
		return ThemeDB.FallbackFont;
	}
	public int GetThemeFontSize(StringName name, StringName themeType = null)
	{
		var size = Lookup("font_size", name, themeType, -1);
		if (size > 0) return size;
		foreach (var theme in Themes()) if (theme.DefaultFontSize > 0) return theme.DefaultFontSize;
		return ThemeDB.FallbackFontSize;
	}
	/// <summary>
	/// Each miss builds a new StyleBoxFlat, so two failed lookups never give the same object. Godot
	/// returns the default theme's stylebox or its shared fallback.
	/// </summary>
	public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) => Lookup<StyleBox>("stylebox", name, themeType, null) ?? new StyleBoxFlat();
	public Texture2D GetThemeIcon(StringName name, StringName themeType = null) => Lookup<Texture2D>("icon", name, themeType, null) ?? new ImageTexture();
	internal Font Font => GetThemeFont("font");
	internal int FontSize => GetThemeFontSize("font_size");
	internal Vector2 TextSize(string text) => Font.GetStringSize(text ?? "", HorizontalAlignment.Left, -1, FontSize);

	// ---- focus and input ----
	public void GrabFocus()
	{
		if (!IsInsideTree()) return;
		if (FocusMode == FocusModeEnum.None) { GD.PushWarning("This control can't grab focus. Use set_focus_mode() and set_focus_behavior_recursive() to allow a control to get focus."); return; }
		GetViewport()?.SetFocus(this);
	}
	public void ReleaseFocus() { if (HasFocus()) GetViewport().SetFocus(null); }
	public bool HasFocus() => IsInsideTree() && GetViewport()?.FocusOwner == this;
	public void AcceptEvent() => GetViewport()?.SetInputAsHandled();
	public virtual void _GuiInput(InputEvent @event) { }
	/// <summary>What the engine's own control does with an event after the script saw it.</summary>
	internal virtual void BuiltInGuiInput(InputEvent @event) { }
	public virtual bool _HasPoint(Vector2 point) => new Rect2(Vector2.Zero, Size).HasPoint(point);
	public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
	public virtual void _DropData(Vector2 atPosition, Variant data) { }
	public virtual Variant _GetDragData(Vector2 atPosition) => default;
	/// <summary>
	/// Empty bodies: no drag begins and no preview is shown. In Godot, ForceDrag starts a drag
	/// carrying the given data and preview.
	/// </summary>
	public void SetDragPreview(Control control) { }
	public void ForceDrag(Variant data, Control preview) { }

	internal override void NotificationInternal(int what)
	{
		base.NotificationInternal(what);
		if (what == NotificationExitTree && HasFocus()) GetViewport().SetFocus(null);
		if (what == NotificationEnterTree) SizeChanged();
	}
}

/// <summary>The GUI stage of input: mouse events go to the control under the pointer, the rest to the focused control.</summary>
internal static class Gui
{
	static bool Pickable(Control c) => c.MouseFilter != Control.MouseFilterEnum.Ignore && c.IsVisibleInTree() && !c.Freed;
	internal static Control ControlAt(Viewport viewport, Vector2 point)
	{
		var controls = viewport.GetTree().Nodes().OfType<Control>().Select((c, i) => (c, i)).Where(x => x.c.GetViewport() == viewport && Pickable(x.c));
		foreach (var (c, _) in controls.OrderByDescending(x => x.c.CanvasLayerIndex).ThenByDescending(x => x.i))
			if (c._HasPoint(c.GetGlobalTransform().AffineInverse() * point) && !Clipped(c, point)) return c;
		return null;
	}
	static bool Clipped(Control c, Vector2 point)
	{
		for (var p = c.GetParent() as Control; p != null; p = p.GetParent() as Control)
			if (p.ClipContents && !p._HasPoint(p.GetGlobalTransform().AffineInverse() * point)) return true;
		return false;
	}

	static void Deliver(Viewport viewport, Control target, InputEvent @event, bool mouse)
	{
		for (var c = target; c != null; c = c.TopLevel ? null : c.GetParent() as Control)
		{
			var local = @event;
			if (@event is InputEventMouse m) { var copy = (InputEventMouse)m.Duplicate(); copy.Position = c.GetGlobalTransform().AffineInverse() * m.GlobalPosition; local = copy; }
			c.EmitSignal(Control.SignalName.GuiInput, local);
			if (viewport.InputHandled || !c.IsInsideTree()) return;
			SceneTree.Guard(() => c._GuiInput(local));
			if (viewport.InputHandled || !c.IsInsideTree()) return;
			SceneTree.Guard(() => c.BuiltInGuiInput(local));
			if (viewport.InputHandled) return;
			if (mouse && c.MouseFilter == Control.MouseFilterEnum.Stop) { viewport.SetInputAsHandled(); return; }
			if (mouse && c.MouseFilter == Control.MouseFilterEnum.Ignore) return;
		}
	}

	static void Hover(Viewport viewport, Control over)
	{
		if (viewport.Hovered == over) return;
		var old = viewport.Hovered;
		viewport.Hovered = over;
		if (old != null && Control.IsInstanceValid(old)) { old.Notification((int)Control.NotificationMouseExit); old.EmitSignal(Control.SignalName.MouseExited); }
		if (over != null) { over.Notification((int)Control.NotificationMouseEnter); over.EmitSignal(Control.SignalName.MouseEntered); }
	}

	internal static void Input(Viewport viewport, InputEvent @event)
	{
		switch (@event)
		{
			case InputEventMouseButton button:
			{
				button.GlobalPosition = button.Position;
				var target = button.Pressed ? ControlAt(viewport, button.Position) : viewport.Pressed ?? ControlAt(viewport, button.Position);
				Hover(viewport, ControlAt(viewport, button.Position));
				if (button.Pressed)
				{
					viewport.Pressed = target;
					if (target != null && target.FocusMode != Control.FocusModeEnum.None && button.ButtonIndex == MouseButton.Left) target.GrabFocus();
					else if (target == null || target.FocusMode == Control.FocusModeEnum.None) { }
				}
				else viewport.Pressed = null;
				if (target != null) Deliver(viewport, target, @event, true);
				return;
			}
			case InputEventMouse mouse:
			{
				mouse.GlobalPosition = mouse.Position;
				var over = ControlAt(viewport, mouse.Position);
				Hover(viewport, over);
				var target = viewport.Pressed ?? over;
				if (target != null) Deliver(viewport, target, @event, true);
				return;
			}
			// Touch, drag and gesture events reach no control here. Godot hands screen touches,
			// drags and gestures to the control under them.
			case InputEventScreenTouch or InputEventScreenDrag or InputEventGesture:
				return;
		}
		var focus = viewport.FocusOwner;
		if (focus == null || !focus.IsVisibleInTree()) return;
		Deliver(viewport, focus, @event, false);
		if (viewport.InputHandled) return;
		var step = @event.IsActionPressed("ui_focus_next", true) ? 1 : @event.IsActionPressed("ui_focus_prev", true) ? -1 : 0;
		// The arrows move to the nearest control on that side, Tab to the next in tree order.
		var side = @event.IsActionPressed("ui_down", true) ? Vector2.Down : @event.IsActionPressed("ui_up", true) ? Vector2.Up
			: @event.IsActionPressed("ui_right", true) ? Vector2.Right : @event.IsActionPressed("ui_left", true) ? Vector2.Left : Vector2.Zero;
		// FocusNeighborLeft and the other neighbour paths are not looked at. Godot moves to the
		// control such a path names when it is set, and searches by position only otherwise.
		if (side != Vector2.Zero) { FocusByPosition.Neighbor(viewport, focus, side)?.GrabFocus(); viewport.SetInputAsHandled(); return; }
		if (step == 0) return;
		// Tab order here ignores FocusNext and FocusPrevious, which Godot follows first when they
		// are set.
		var focusable = viewport.GetTree().Nodes().OfType<Control>()
			.Where(c => c.FocusMode == Control.FocusModeEnum.All && c.IsVisibleInTree() && c.GetViewport() == viewport).ToList();
		var at = focusable.IndexOf(focus);
		if (focusable.Count > 0) focusable[((at + step) % focusable.Count + focusable.Count) % focusable.Count].GrabFocus();
		viewport.SetInputAsHandled();
	}
}
