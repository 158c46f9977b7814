// Stand-in for the Godot engine (GodotSharp 4.4): CanvasItem, Node2D, CanvasLayer, Viewport, Window and dialogs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class CanvasItem : Node
{
	public new class SignalName : Node.SignalName
	{
		public static readonly StringName Draw = "draw", VisibilityChanged = "visibility_changed", Hidden = "hidden";
	}
	public new class MethodName : Node.MethodName { public static readonly StringName QueueRedraw = "queue_redraw"; }
	public enum TextureFilterEnum { ParentNode, Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic, LinearWithMipmapsAnisotropic }
	public const long NotificationTransformChanged = 2000, NotificationLocalTransformChanged = 35, NotificationDraw = 30,
		NotificationVisibilityChanged = 31, NotificationEnterCanvas = 32, NotificationExitCanvas = 33, NotificationWorld2DChanged = 36;

	static ulong _rids;
	readonly Rid _rid = new(++_rids);
	bool _visible = true;
	internal bool RedrawQueued;

	public event Action Draw { add => AddSignal(SignalName.Draw, value); remove => RemoveSignal(SignalName.Draw, value); }
	public event Action VisibilityChanged { add => AddSignal(SignalName.VisibilityChanged, value); remove => RemoveSignal(SignalName.VisibilityChanged, value); }

	public bool Visible
	{
		get => _visible;
		set
		{
			if (_visible == value) return;
			_visible = value;
			PropagateVisibility(this);
			if (!value) EmitSignal(SignalName.Hidden);
			if (value) QueueRedraw();
		}
	}
	static void PropagateVisibility(Node node)
	{
		node.Notification((int)NotificationVisibilityChanged);
		if (node is CanvasItem item) item.EmitSignal(SignalName.VisibilityChanged);
		foreach (var child in node.AllChildren.ToArray())
			if (child is CanvasItem { Visible: true }) PropagateVisibility(child);
	}
	public Color Modulate { get; set; } = Colors.White;
	public Color SelfModulate { get; set; } = Colors.White;
	public int ZIndex { get; set; }
	public bool ZAsRelative { get; set; } = true;
	public bool TopLevel { get; set; }
	public TextureFilterEnum TextureFilter { get; set; }
	public void Show() => Visible = true;
	public void Hide() => Visible = false;

	public bool IsVisibleInTree()
	{
		if (!IsInsideTree() || !_visible) return false;
		for (var p = GetParent(); p != null; p = p.GetParent())
			switch (p)
			{
				case CanvasItem c: if (!c._visible) return false; break;
				case Window w: return w.Visible;
				case CanvasLayer l: return l.Visible;
				default: return true;
			}
		return true;
	}

	public void QueueRedraw()
	{
		if (RedrawQueued) return;
		RedrawQueued = true;
		SceneTree.Redraws.Add(this);
	}
	internal void RedrawNow()
	{
		RedrawQueued = false;
		if (Freed || !IsVisibleInTree()) return;
		Notification((int)NotificationDraw);
		SceneTree.Guard(_Draw);
		EmitSignal(SignalName.Draw);
	}
	internal override void NotificationInternal(int what)
	{
		if (what == NotificationEnterTree) QueueRedraw();
	}
	public virtual void _Draw() { }

	// Drawing records nothing: there is no renderer.
	public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
	public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
	public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
	public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null) { }
	public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1f, float dash = 2f, bool aligned = true, bool antialiased = false) { }
	public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
	public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
	public void DrawPolyline(ReadOnlySpan<Vector2> points, Color color, float width = -1f, bool antialiased = false) { }
	public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
	public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
	public void DrawSetTransformMatrix(Transform2D xform) { }
	public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kerning | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
	public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
	public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null) { }
	public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
	public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }

	public Rid GetCanvasItem() => _rid;
	/// <summary>
	/// Always the identity here. Godot returns the viewport's canvas transform, which a Camera2D or
	/// a canvas layer changes, so in this stub canvas and screen positions coincide.
	/// </summary>
	public Transform2D GetCanvasTransform() => Transform2D.Identity;
	internal virtual Transform2D LocalTransform => Transform2D.Identity;
	public Transform2D GetGlobalTransform()
	{
		var t = LocalTransform;
		if (TopLevel) return t;
		switch (GetParent())
		{
			case CanvasItem c: return c.GetGlobalTransform() * t;
			// Here a CanvasLayer parent's offset is folded into the global transform, and the
			// layer's rotation and scale have no counterpart. In Godot get_global_transform stops
			// at the layer, and only get_global_transform_with_canvas adds the layer's transform.
			case CanvasLayer l: return Transform2D.Make(l.Offset, Vector2.One) * t;
			default: return t;
		}
	}
	/// <summary>
	/// Nothing is added to GetGlobalTransform here. In Godot this is where the canvas layer and the
	/// viewport's canvas transform come in.
	/// </summary>
	public Transform2D GetGlobalTransformWithCanvas() => GetGlobalTransform();
	public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();
	public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? Vector2.Zero;
	public Vector2 GetLocalMousePosition() => GetGlobalTransform().AffineInverse() * GetGlobalMousePosition();
	/// <summary>The canvas layer this item draws on (0 for the viewport's own canvas).</summary>
	internal int CanvasLayerIndex
	{
		get
		{
			for (var p = GetParent(); p != null; p = p.GetParent())
				if (p is CanvasLayer l) return l.Layer;
				else if (p is Viewport) return 0;
			return 0;
		}
	}
}

public partial class Node2D : CanvasItem
{
	public new class MethodName : CanvasItem.MethodName { }
	public Vector2 Position { get; set; }
	public Vector2 Scale { get; set; } = Vector2.One;
	public float Rotation { get; set; }
	public float RotationDegrees { get => Rotation * 180f / MathF.PI; set => Rotation = value * MathF.PI / 180f; }
	internal override Transform2D LocalTransform => new Transform2D(Rotation, Position) * Transform2D.Make(Vector2.Zero, Scale);
	public Vector2 GlobalPosition
	{
		get => GetGlobalTransform().Origin;
		set => Position = GetParent() is CanvasItem c ? c.GetGlobalTransform().AffineInverse() * value : value;
	}
	public Vector2 ToLocal(Vector2 globalPoint) => GetGlobalTransform().AffineInverse() * globalPoint;
	public Vector2 ToGlobal(Vector2 localPoint) => GetGlobalTransform() * localPoint;
}

public partial class Sprite2D : Node2D
{
	public Texture2D Texture { get; set; }
	public bool Centered { get; set; } = true;
	public Vector2 Offset { get; set; }
}

public partial class CanvasLayer : Node
{
	public int Layer { get; set; } = 1;
	/// <summary>
	/// A plain property here: changing it sends no notification or signal to the layer or its
	/// items. Godot's CanvasLayer emits visibility_changed and passes the change on to its canvas
	/// items.
	/// </summary>
	public bool Visible { get; set; } = true;
	public Vector2 Offset { get; set; }
}

public partial class Viewport : Node
{
	public new class SignalName : Node.SignalName
	{
		public static readonly StringName SizeChanged = "size_changed", GuiFocusChanged = "gui_focus_changed";
	}
	public event Action SizeChanged { add => AddSignal(SignalName.SizeChanged, value); remove => RemoveSignal(SignalName.SizeChanged, value); }
	public bool GuiEmbedSubwindows { get; set; } = true;
	public bool TransparentBg { get; set; }
	internal Control FocusOwner, Hovered, Pressed;
	internal bool InputHandled;
	internal Vector2 MousePosition;
	ViewportTexture _texture;

	public Control GuiGetFocusOwner() => FocusOwner;
	public Control GuiGetHoveredControl() => Hovered;
	public void GuiReleaseFocus() => SetFocus(null);
	public void SetInputAsHandled() => InputHandled = true;
	public bool IsInputHandled() => InputHandled;
	public Vector2 GetMousePosition() => MousePosition;
	/// <summary>
	/// A base Viewport reports a fixed 1280 by 720 here, whatever its real size; Window and
	/// SubViewport override this with their own Size, as in Godot, where only those two kinds of
	/// viewport exist.
	/// </summary>
	internal virtual Vector2 VisibleSize => new(1280, 720);
	public Rect2 GetVisibleRect() => new(Vector2.Zero, VisibleSize);
	public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);

	internal void SetFocus(Control control)
	{
		if (FocusOwner == control) return;
		var old = FocusOwner;
		FocusOwner = control;
		if (old != null) { old.Notification((int)Control.NotificationFocusExit); old.EmitSignal(Control.SignalName.FocusExited); }
		if (control != null) { control.Notification((int)Control.NotificationFocusEnter); control.EmitSignal(Control.SignalName.FocusEntered); }
		EmitSignal(SignalName.GuiFocusChanged, control);
	}
	internal void ForgetControl(Node node)
	{
		if (node == FocusOwner) FocusOwner = null;
		if (node == Hovered) Hovered = null;
		if (node == Pressed) Pressed = null;
	}

	/// <summary>Delivers an input event in the engine's order: _Input, the GUI, then unhandled input.</summary>
	public void PushInput(InputEvent @event, bool inLocalCoords = false)
	{
		// inLocalCoords is ignored, and positions are used as given. In Godot the event is first
		// converted into the viewport's own coordinates unless the flag is true.
		InputHandled = false;
		Input.Record(@event);
		if (@event is InputEventMouse mouse) MousePosition = mouse.Position;
		var nodes = GetTree().Nodes().Reverse().ToList();
		// The topmost visible embedded window sees the event first, as the engine forwards it to its focused subwindow.
		if (nodes.OfType<Window>().FirstOrDefault(w => w != this && w.Visible && w.IsInsideTree()) is { } top)
			top.EmitSignal(Window.SignalName.WindowInput, @event);
		if (InputHandled) return;
		foreach (var node in nodes)
		{
			if (InputHandled) return;
			if (node.IsInsideTree() && !node.Disabled && node.Overrides(nameof(_Input), typeof(InputEvent))) SceneTree.Guard(() => node._Input(@event));
		}
		if (InputHandled) return;
		Gui.Input(this, @event);
		if (InputHandled) return;
		// There is no shortcut stage here. Godot calls _shortcut_input on nodes after the GUI
		// stage and before _unhandled_key_input.
		if (@event is InputEventKey)
			foreach (var node in nodes)
			{
				if (InputHandled) return;
				if (node.IsInsideTree() && !node.Disabled && node.Overrides(nameof(_UnhandledKeyInput), typeof(InputEvent))) SceneTree.Guard(() => node._UnhandledKeyInput(@event));
			}
		foreach (var node in nodes)
		{
			if (InputHandled) return;
			if (node.IsInsideTree() && !node.Disabled && node.Overrides(nameof(_UnhandledInput), typeof(InputEvent))) SceneTree.Guard(() => node._UnhandledInput(@event));
		}
	}
}

public partial class SubViewport : Viewport
{
	public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }
	public enum ClearMode { Always, Never, Once }
	public Vector2I Size { get; set; } = new(512, 512);
	public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
	internal override Vector2 VisibleSize => Size;
}

public partial class Window : Viewport
{
	public new class SignalName : Viewport.SignalName
	{
		public static readonly StringName CloseRequested = "close_requested", VisibilityChanged = "visibility_changed", AboutToPopup = "about_to_popup", WindowInput = "window_input";
	}
	public delegate void WindowInputEventHandler(InputEvent @event);
	public event WindowInputEventHandler WindowInput { add => AddSignal(SignalName.WindowInput, value); remove => RemoveSignal(SignalName.WindowInput, value); }
	public enum ModeEnum { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
	public enum ContentScaleModeEnum { Disabled, CanvasItems, Viewport }
	public enum ContentScaleAspectEnum { Ignore, Keep, KeepWidth, KeepHeight, Expand }
	public event Action CloseRequested { add => AddSignal(SignalName.CloseRequested, value); remove => RemoveSignal(SignalName.CloseRequested, value); }
	public event Action VisibilityChanged { add => AddSignal(SignalName.VisibilityChanged, value); remove => RemoveSignal(SignalName.VisibilityChanged, value); }
	Vector2I _size = new(100, 100);
	bool _visible = true;
	public Vector2I Size
	{
		get => _size;
		set { if (_size == value) return; _size = value; EmitSignal(Viewport.SignalName.SizeChanged); }
	}
	public Vector2I Position { get; set; }
	public Vector2I MinSize { get; set; }
	public ModeEnum Mode { get; set; }
	public string Title { get; set; } = "";
	public bool Borderless { get; set; }
	public bool Exclusive { get; set; }
	public bool Transient { get; set; }
	public bool Unresizable { get; set; }
	public float ContentScaleFactor { get; set; } = 1;
	public ContentScaleModeEnum ContentScaleMode { get; set; }
	public ContentScaleAspectEnum ContentScaleAspect { get; set; }
	public Vector2I ContentScaleSize { get; set; }
	public int CurrentScreen { get; set; }
	public Theme Theme { get; set; }
	public bool Visible
	{
		get => _visible;
		set
		{
			if (_visible == value) return;
			_visible = value;
			Notification((int)CanvasItem.NotificationVisibilityChanged);
			EmitSignal(SignalName.VisibilityChanged);
		}
	}
	internal override Vector2 VisibleSize => Size;
	public void Show() => Visible = true;
	public void Hide() => Visible = false;
	public void Popup(Rect2I? rect = null)
	{
		if (rect is { } r) { Position = r.Position; if (r.Size != Vector2I.Zero) Size = r.Size; }
		EmitSignal(SignalName.AboutToPopup);
		Visible = true;
	}
	public void PopupCentered(Vector2I? minsize = null)
	{
		if (minsize is { } m && (m.X > Size.X || m.Y > Size.Y)) Size = new(Math.Max(m.X, Size.X), Math.Max(m.Y, Size.Y));
		Center(); Popup();
	}
	public void PopupCenteredRatio(float ratio = 0.8f)
	{
		var parent = (GetTree()?.Root?.Size ?? new Vector2I(1280, 720));
		Size = new((int)(parent.X * ratio), (int)(parent.Y * ratio));
		Center(); Popup();
	}
	void Center()
	{
		var parent = (GetTree()?.Root?.Size ?? new Vector2I(1280, 720));
		Position = (parent - Size) / 2;
	}
}

public partial class Popup : Window
{
	public Popup() { Visible = false; }
}

public partial class PopupMenu : Popup
{
	readonly List<(string Text, bool Separator)> _items = new();
	public int ItemCount => _items.Count;
	/// <summary>
	/// Only the label is kept; the id and accelerator are dropped. Godot stores both, and an id of
	/// -1 becomes the item's index.
	/// </summary>
	public void AddItem(string label, int id = -1, Key accel = 0) => _items.Add((label, false));
	public void AddSeparator(string label = "", int id = -1) => _items.Add((label, true));
	public bool IsItemSeparator(int index) => index >= 0 && index < _items.Count && _items[index].Separator;
	public void Clear(bool freeSubmenus = false) => _items.Clear();
}

public partial class AcceptDialog : Window
{
	public new class SignalName : Window.SignalName
	{
		public static readonly StringName Confirmed = "confirmed", Canceled = "canceled", CustomAction = "custom_action";
	}
	public event Action Confirmed { add => AddSignal(SignalName.Confirmed, value); remove => RemoveSignal(SignalName.Confirmed, value); }
	public event Action Canceled { add => AddSignal(SignalName.Canceled, value); remove => RemoveSignal(SignalName.Canceled, value); }
	readonly Label _label = new();
	readonly Button _ok = new() { Text = "OK" };
	internal readonly HBoxContainer Buttons = new();
	public AcceptDialog()
	{
		Visible = false;
		Exclusive = true;
		Size = new Vector2I(200, 100);
		var box = new VBoxContainer();
		box.AddChild(_label);
		box.AddChild(Buttons);
		Buttons.AddChild(_ok);
		AddChild(box, false, InternalMode.Front);
		// The OK button hides the dialog whatever DialogHideOnOk says. Godot hides it only when
		// hide_on_ok is true, and emits confirmed either way.
		_ok.Pressed += () => { Hide(); EmitSignal(SignalName.Confirmed); };
		CloseRequested += () => { Hide(); EmitSignal(SignalName.Canceled); };
	}
	public string DialogText { get => _label.Text; set => _label.Text = value; }
	public bool DialogAutowrap { get; set; }
	public bool DialogHideOnOk { get; set; } = true;
	public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }
	public Button GetOkButton() => _ok;
	public Label GetLabel() => _label;
}

public partial class ConfirmationDialog : AcceptDialog
{
	readonly Button _cancel = new() { Text = "Cancel" };
	public ConfirmationDialog()
	{
		Buttons.AddChild(_cancel);
		_cancel.Pressed += () => { Hide(); EmitSignal(AcceptDialog.SignalName.Canceled); };
	}
	public string CancelButtonText { get => _cancel.Text; set => _cancel.Text = value; }
	public Button GetCancelButton() => _cancel;
}

public partial class FileDialog : ConfirmationDialog
{
	public new class SignalName : AcceptDialog.SignalName { public static readonly StringName FileSelected = "file_selected"; }
	public enum FileModeEnum { OpenFile, OpenFiles, OpenDir, OpenAny, SaveFile }
	public enum AccessEnum { Resources, Userdata, Filesystem }
	public delegate void FileSelectedEventHandler(string path);
	public event FileSelectedEventHandler FileSelected { add => AddSignal(SignalName.FileSelected, value); remove => RemoveSignal(SignalName.FileSelected, value); }
	public FileModeEnum FileMode { get; set; } = FileModeEnum.SaveFile;
	public AccessEnum Access { get; set; }
	// The dialog's "File:" field, where the player types a name in the current folder or a whole path.
	readonly LineEdit _file = new();
	public string CurrentFile { get => _file.Text; set => _file.Text = value; }
	public string CurrentDir { get; set; } = "";
	/// <summary>
	/// Joined and split with System.IO.Path, so the separator follows the host system. Godot's
	/// FileDialog joins paths with '/'.
	/// </summary>
	public string CurrentPath { get => System.IO.Path.Combine(CurrentDir, CurrentFile); set { CurrentDir = System.IO.Path.GetDirectoryName(value) ?? ""; CurrentFile = System.IO.Path.GetFileName(value); } }
	public string[] Filters { get; set; } = Array.Empty<string>();
	public bool UseNativeDialog { get; set; }
	public FileDialog()
	{
		var row = new HBoxContainer();
		row.AddChild(new Label { Text = "File:" });
		row.AddChild(_file);
		AddChild(row, false, InternalMode.Front);
		// file_selected is emitted on confirm whatever the FileMode. In Godot the OpenFiles mode
		// emits files_selected and the OpenDir mode emits dir_selected instead.
		Confirmed += () => EmitSignal(SignalName.FileSelected, CurrentPath);
	}
}
