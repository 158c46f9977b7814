// Stand-in for the Godot engine (GodotSharp 4.4): buttons, labels, text fields, ranges and containers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class BaseButton : Control
{
	public new class SignalName : Control.SignalName
	{
		public static readonly StringName Pressed = "pressed", Toggled = "toggled", ButtonDown = "button_down", ButtonUp = "button_up";
	}
	public enum ActionModeEnum { Press, Release }
	public delegate void ToggledEventHandler(bool toggledOn);
	public event Action Pressed { add => AddSignal(SignalName.Pressed, value); remove => RemoveSignal(SignalName.Pressed, value); }
	public event ToggledEventHandler Toggled { add => AddSignal(SignalName.Toggled, value); remove => RemoveSignal(SignalName.Toggled, value); }
	public event Action ButtonDown { add => AddSignal(SignalName.ButtonDown, value); remove => RemoveSignal(SignalName.ButtonDown, value); }
	public event Action ButtonUp { add => AddSignal(SignalName.ButtonUp, value); remove => RemoveSignal(SignalName.ButtonUp, value); }
	bool _pressed, _down;
	public BaseButton() { FocusMode = FocusModeEnum.All; }
	public bool Disabled { get; set; }
	public bool ToggleMode { get; set; }
	public ActionModeEnum ActionMode { get; set; } = ActionModeEnum.Release;
	ButtonGroup _group;
	public ButtonGroup ButtonGroup
	{
		get => _group;
		set { _group?.Buttons.Remove(this); _group = value; _group?.Buttons.Add(this); }
	}
	public bool ButtonPressed
	{
		get => _pressed;
		set
		{
			if (_pressed == value) return;
			_pressed = value;
			if (value && _group != null)
				foreach (var other in _group.Buttons.ToArray()) if (other != this) other.ButtonPressed = false;
			if (ToggleMode) { EmitSignal(SignalName.Toggled, value); Toggle(value); }
			if (value && _group != null) _group.EmitSignal(ButtonGroup.SignalName.Pressed, this);
			QueueRedraw();
		}
	}
	public void SetPressedNoSignal(bool pressed) { _pressed = pressed; QueueRedraw(); }
	public bool IsHovered() => GetViewport()?.Hovered == this;
	public virtual void _Pressed() { }
	public virtual void _Toggled(bool toggledOn) { }
	void Toggle(bool on) => SceneTree.Guard(() => _Toggled(on));
	/// <summary>A press as the engine makes it: toggles, then emits Pressed.</summary>
	internal void Click()
	{
		if (Disabled) return;
		if (ToggleMode && !(_pressed && _group is { AllowUnpress: false })) ButtonPressed = !_pressed;
		SceneTree.Guard(_Pressed);
		EmitSignal(SignalName.Pressed);
	}
	internal override void BuiltInGuiInput(InputEvent @event)
	{
		if (Disabled) return;
		if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse)
		{
			if (mouse.Pressed) { _down = true; EmitSignal(SignalName.ButtonDown); if (ActionMode == ActionModeEnum.Press) Click(); }
			else if (_down) { _down = false; EmitSignal(SignalName.ButtonUp); if (ActionMode == ActionModeEnum.Release && _HasPoint(mouse.Position)) Click(); }
			AcceptEvent();
		}
		else if (@event.IsActionPressed("ui_accept"))
		{
			Click();
			AcceptEvent();
		}
	}
}

public partial class ButtonGroup : Resource
{
	public new class SignalName : Resource.SignalName { public static readonly StringName Pressed = "pressed"; }
	public delegate void PressedEventHandler(BaseButton button);
	public event PressedEventHandler Pressed { add => AddSignal(SignalName.Pressed, value); remove => RemoveSignal(SignalName.Pressed, value); }
	internal readonly List<BaseButton> Buttons = new();
	public bool AllowUnpress { get; set; }
	public BaseButton GetPressedButton() => Buttons.FirstOrDefault(b => b.ButtonPressed);
	public Collections.Array<BaseButton> GetButtons() => new(Buttons);
}

public partial class Button : BaseButton
{
	string _text = "";
	public Button() { }
	public Button(string text) { _text = text ?? ""; }
	public string Text { get => _text; set { _text = value ?? ""; UpdateMinimumSize(); QueueRedraw(); } }
	public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
	public TextServer.AutowrapMode AutowrapMode { get; set; }
	public bool ClipText { get; set; }
	public bool ExpandIcon { get; set; }
	public bool Flat { get; set; }
	public Texture2D Icon { get; set; }
	public HorizontalAlignment IconAlignment { get; set; }
	public VerticalAlignment VerticalIconAlignment { get; set; } = VerticalAlignment.Center;
	public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
	internal override Vector2 MinimumSize
	{
		get
		{
			var text = ClipText || Text.Length == 0 ? new Vector2(0, Font.GetHeight(FontSize)) : TextSize(Text);
			var style = GetThemeStylebox("normal").GetMinimumSize();
			var icon = Icon != null && !ExpandIcon ? Icon.GetSize().X + (Text.Length > 0 ? 4 : 0) : 0;
			return new(text.X + icon + style.X, Math.Max(text.Y, Icon != null && !ExpandIcon ? Icon.GetSize().Y : 0) + style.Y);
		}
	}
}

public partial class CheckBox : Button { public CheckBox() { ToggleMode = true; Alignment = HorizontalAlignment.Left; } }
public partial class CheckButton : Button { public CheckButton() { ToggleMode = true; Alignment = HorizontalAlignment.Left; } }

public partial class OptionButton : Button
{
	public new class SignalName : BaseButton.SignalName
	{
		public static readonly StringName ItemSelected = "item_selected", ItemFocused = "item_focused";
	}
	public delegate void ItemSelectedEventHandler(long index);
	public event ItemSelectedEventHandler ItemSelected { add => AddSignal(SignalName.ItemSelected, value); remove => RemoveSignal(SignalName.ItemSelected, value); }
	readonly List<(string Text, int Id, bool Disabled)> _items = new();
	readonly PopupMenu _popup = new();
	int _selected = -1;
	public OptionButton() { AddChild(_popup, false, InternalMode.Front); Alignment = HorizontalAlignment.Left; }
	public bool FitToLongestItem { get; set; } = true;
	public int ItemCount => _items.Count;
	public void AddItem(string label, int id = -1)
	{
		_items.Add((label, id < 0 ? _items.Count : id, false));
		_popup.AddItem(label, id);
		if (_selected < 0) Select(0);
		UpdateMinimumSize();
	}
	public void AddSeparator(string text = "") { _items.Add((text, -1, true)); _popup.AddSeparator(text); }
	public void Clear() { _items.Clear(); _popup.Clear(); _selected = -1; Text = ""; }
	public string GetItemText(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Text : "";
	public void SetItemText(int idx, string text) { if (idx >= 0 && idx < _items.Count) { _items[idx] = (text, _items[idx].Id, _items[idx].Disabled); if (idx == _selected) Text = text; } }
	public int GetItemId(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Id : -1;
	public int GetSelectedId() => GetItemId(_selected);
	public bool IsItemDisabled(int idx) => idx >= 0 && idx < _items.Count && _items[idx].Disabled;
	public void SetItemDisabled(int idx, bool disabled) { if (idx >= 0 && idx < _items.Count) _items[idx] = (_items[idx].Text, _items[idx].Id, disabled); }
	public PopupMenu GetPopup() => _popup;
	public void Select(int idx)
	{
		if (idx < -1 || idx >= _items.Count) return;
		_selected = idx;
		Text = idx < 0 ? "" : _items[idx].Text;
	}
	public int Selected { get => _selected; set => Select(value); }
	internal override Vector2 MinimumSize
	{
		get
		{
			var width = FitToLongestItem && _items.Count > 0 ? _items.Max(i => TextSize(i.Text).X) : TextSize(Text).X;
			var style = GetThemeStylebox("normal").GetMinimumSize();
			return new(width + style.X + 20, Font.GetHeight(FontSize) + style.Y);
		}
	}
	/// <summary>
	/// Input is ignored, so clicking does not open the popup or pick an item as Godot's
	/// OptionButton does; selection changes only through Select or Selected.
	/// </summary>
	internal override void BuiltInGuiInput(InputEvent @event) { }
}

public partial class Label : Control
{
	string _text = "";
	public Label() { MouseFilter = MouseFilterEnum.Ignore; SizeFlagsVertical = SizeFlags.ShrinkCenter; }
	public Label(string text) : this() { _text = text ?? ""; }
	public string Text { get => _text; set { _text = value ?? ""; UpdateMinimumSize(); QueueRedraw(); } }
	public TextServer.AutowrapMode AutowrapMode { get; set; }
	public bool ClipText { get; set; }
	public HorizontalAlignment HorizontalAlignment { get; set; }
	public VerticalAlignment VerticalAlignment { get; set; }
	public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
	public bool Uppercase { get; set; }
	public int MaxLinesVisible { get; set; } = -1;
	public float VisibleRatio { get; set; } = 1;
	public LabelSettings LabelSettings { get; set; }
	/// <summary>
	/// Only newline-separated lines are counted, so autowrapped lines are never added; Godot counts
	/// the wrapped lines.
	/// </summary>
	public int GetLineCount() => Math.Max(1, Text.Split('\n').Length);
	internal override Vector2 MinimumSize
	{
		get
		{
			var lines = Text.Split('\n');
			var height = Font.GetHeight(FontSize) * lines.Length;
			if (AutowrapMode != TextServer.AutowrapMode.Off || ClipText || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming)
				return new(0, height);
			return new(lines.Max(l => TextSize(l).X), height);
		}
	}
}

public partial class LabelSettings : Resource
{
	public Font Font { get; set; }
	public int FontSize { get; set; } = 16;
	public Color FontColor { get; set; } = Colors.White;
}

public partial class RichTextLabel : Control
{
	string _text = "";
	public string Text { get => _text; set { _text = value ?? ""; UpdateMinimumSize(); QueueRedraw(); } }
	public bool FitContent { get; set; }
	public bool BbcodeEnabled { get; set; }
	public bool ScrollActive { get; set; } = true;
	public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
	public void Clear() => Text = "";
	public void AppendText(string bbcode) => Text += bbcode;
	public void AddText(string text) => Text += text;
	public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(Text, @"\[/?[a-z_]+[^\]]*\]", "");
	internal override Vector2 MinimumSize => FitContent ? new(0, Font.GetHeight(FontSize) * Math.Max(1, Text.Split('\n').Length)) : Vector2.Zero;
}

public partial class LineEdit : Control
{
	public new class SignalName : Control.SignalName
	{
		public static readonly StringName TextChanged = "text_changed", TextSubmitted = "text_submitted", TextChangeRejected = "text_change_rejected";
	}
	public enum VirtualKeyboardTypeEnum { Default, Multiline, Number, NumberDecimal, Phone, EmailAddress, Password, Url }
	public delegate void TextChangedEventHandler(string newText);
	public delegate void TextSubmittedEventHandler(string newText);
	public event TextChangedEventHandler TextChanged { add => AddSignal(SignalName.TextChanged, value); remove => RemoveSignal(SignalName.TextChanged, value); }
	public event TextSubmittedEventHandler TextSubmitted { add => AddSignal(SignalName.TextSubmitted, value); remove => RemoveSignal(SignalName.TextSubmitted, value); }
	string _text = "";
	readonly PopupMenu _menu = new();
	public LineEdit() { FocusMode = FocusModeEnum.All; AddChild(_menu, false, InternalMode.Front); }
	public string Text
	{
		get => _text;
		set { _text = value ?? ""; if (MaxLength > 0 && _text.Length > MaxLength) _text = _text[..MaxLength]; CaretColumn = Math.Min(CaretColumn, _text.Length); QueueRedraw(); }
	}
	public string PlaceholderText { get; set; } = "";
	public int CaretColumn { get; set; }
	public bool CaretBlink { get; set; }
	public bool ContextMenuEnabled { get; set; } = true;
	public bool Editable { get; set; } = true;
	public int MaxLength { get; set; }
	public bool Secret { get; set; }
	public bool SelectAllOnFocus { get; set; }
	public bool ClearButtonEnabled { get; set; }
	public HorizontalAlignment Alignment { get; set; }
	public bool VirtualKeyboardEnabled { get; set; } = true;
	public VirtualKeyboardTypeEnum VirtualKeyboardType { get; set; }
	public PopupMenu GetMenu() => _menu;
	public void Clear() => Text = "";
	/// <summary>
	/// SelectAll and Deselect do nothing in this stub; Godot selects or clears the text selection.
	/// </summary>
	public void SelectAll() { }
	public void Deselect() { }
	public void InsertTextAtCaret(string text) { Text = _text.Insert(Math.Min(CaretColumn, _text.Length), text); CaretColumn += text.Length; }
	internal override Vector2 MinimumSize { get { var style = GetThemeStylebox("normal").GetMinimumSize(); return new(style.X + 4 * Font.GetStringSize("M", fontSize: FontSize).X, Font.GetHeight(FontSize) + style.Y); } }
	/// <summary>
	/// Only Enter, Backspace and printable characters are handled; arrow keys, Delete, selection
	/// and shortcuts, which Godot's LineEdit handles, do nothing here.
	/// </summary>
	internal override void BuiltInGuiInput(InputEvent @event)
	{
		if (@event is not InputEventKey { Pressed: true } key || !Editable) return;
		if (key.Keycode is Key.Enter or Key.KpEnter) { EmitSignal(SignalName.TextSubmitted, _text); AcceptEvent(); }
		else if (key.Keycode == Key.Backspace)
		{
			if (CaretColumn > 0) { _text = _text.Remove(CaretColumn - 1, 1); CaretColumn--; EmitSignal(SignalName.TextChanged, _text); }
			AcceptEvent();
		}
		else if (key.Unicode >= 32 && !key.CtrlPressed && (MaxLength <= 0 || _text.Length < MaxLength))
		{
			_text = _text.Insert(Math.Min(CaretColumn, _text.Length), char.ConvertFromUtf32((int)key.Unicode)); CaretColumn++;
			EmitSignal(SignalName.TextChanged, _text); AcceptEvent();
		}
	}
}

public partial class TextEdit : Control
{
	public new class SignalName : Control.SignalName { public static readonly StringName TextChanged = "text_changed", TextSet = "text_set"; }
	public enum LineWrappingMode { None, Boundary }
	public event Action TextChanged { add => AddSignal(SignalName.TextChanged, value); remove => RemoveSignal(SignalName.TextChanged, value); }
	string _text = "";
	readonly PopupMenu _menu = new();
	public TextEdit() { FocusMode = FocusModeEnum.All; AddChild(_menu, false, InternalMode.Front); }
	public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
	public string PlaceholderText { get; set; } = "";
	public bool Editable { get; set; } = true;
	public LineWrappingMode WrapMode { get; set; }
	public int GetLineCount() => _text.Split('\n').Length;
	public string GetLine(int line) { var lines = _text.Split('\n'); return line >= 0 && line < lines.Length ? lines[line] : ""; }
	/// <summary>
	/// Both caret setters ignore their arguments in this stub, whereas Godot moves the caret.
	/// </summary>
	public void SetCaretColumn(int column, bool adjustViewport = true, int caretIndex = 0) { }
	public void SetCaretLine(int line, bool adjustViewport = true, bool canBeHidden = true, int wrapIndex = 0, int caretIndex = 0) { }
	public PopupMenu GetMenu() => _menu;
	public void Clear() => Text = "";
	/// <summary>
	/// Typing and Backspace always act at the end of the text, not at a caret as in Godot, and
	/// caret movement keys are ignored.
	/// </summary>
	internal override void BuiltInGuiInput(InputEvent @event)
	{
		if (@event is not InputEventKey { Pressed: true } key || !Editable) return;
		if (key.Keycode == Key.Backspace) { if (_text.Length > 0) { _text = _text[..^1]; EmitSignal(SignalName.TextChanged); } AcceptEvent(); }
		else if (key.Keycode is Key.Enter or Key.KpEnter) { _text += "\n"; EmitSignal(SignalName.TextChanged); AcceptEvent(); }
		else if (key.Unicode >= 32 && !key.CtrlPressed) { _text += char.ConvertFromUtf32((int)key.Unicode); EmitSignal(SignalName.TextChanged); AcceptEvent(); }
	}
}

public partial class Range : Control
{
	public new class SignalName : Control.SignalName { public static readonly StringName ValueChanged = "value_changed", Changed = "changed"; }
	public delegate void ValueChangedEventHandler(double value);
	public event ValueChangedEventHandler ValueChanged { add => AddSignal(SignalName.ValueChanged, value); remove => RemoveSignal(SignalName.ValueChanged, value); }
	double _value, _min, _max = 100, _step = 1;
	public double MinValue { get => _min; set { _min = value; SetValueNoSignal(_value); } }
	public double MaxValue { get => _max; set { _max = value; SetValueNoSignal(_value); } }
	public double Step { get => _step; set => _step = value; }
	public double Page { get; set; }
	public bool Rounded { get; set; }
	public bool AllowGreater { get; set; }
	public bool AllowLesser { get; set; }
	double Clean(double v)
	{
		if (_step > 0) v = Math.Round((v - _min) / _step) * _step + _min;
		if (Rounded) v = Math.Round(v);
		if (!AllowGreater) v = Math.Min(v, _max - Page);
		if (!AllowLesser) v = Math.Max(v, _min);
		return v;
	}
	public double Value
	{
		get => _value;
		set { var v = Clean(value); if (v == _value) return; _value = v; QueueRedraw(); EmitSignal(SignalName.ValueChanged, v); }
	}
	public void SetValueNoSignal(double value) { _value = Clean(value); QueueRedraw(); }
	public double Ratio { get => _max == _min ? 0 : (_value - _min) / (_max - _min); set => Value = _min + value * (_max - _min); }
}

public partial class Slider : Range
{
	public new class SignalName : Range.SignalName { public static readonly StringName DragEnded = "drag_ended", DragStarted = "drag_started"; }
	public delegate void DragEndedEventHandler(bool valueChanged);
	public event DragEndedEventHandler DragEnded { add => AddSignal(SignalName.DragEnded, value); remove => RemoveSignal(SignalName.DragEnded, value); }
	public event Action DragStarted { add => AddSignal(SignalName.DragStarted, value); remove => RemoveSignal(SignalName.DragStarted, value); }
	public Slider() { FocusMode = FocusModeEnum.All; }
	public bool Editable { get; set; } = true;
	public bool Scrollable { get; set; } = true;
	/// <summary>
	/// Only ui_left and ui_right move the value, with no mouse drag or wheel handling, and VSlider
	/// uses them too; Godot's VSlider responds to ui_up and ui_down.
	/// </summary>
	internal override void BuiltInGuiInput(InputEvent @event)
	{
		if (!Editable) return;
		var step = Step > 0 ? Step : (MaxValue - MinValue) / 16;
		if (@event.IsActionPressed("ui_left", true)) { Value -= step; AcceptEvent(); }
		else if (@event.IsActionPressed("ui_right", true)) { Value += step; AcceptEvent(); }
	}
}
public partial class HSlider : Slider { }
public partial class VSlider : Slider { }

public partial class SpinBox : Range
{
	readonly LineEdit _line = new();
	public SpinBox()
	{
		AddChild(_line, false, InternalMode.Front);
		_line.Text = "0";
		// The field shows the bare number without Prefix or Suffix, whereas Godot's SpinBox shows
		// them around the value.
		ValueChanged += v => _line.Text = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
		_line.TextSubmitted += _ => Apply();
	}
	public bool Editable { get => _line.Editable; set => _line.Editable = value; }
	public string Prefix { get; set; } = "";
	public string Suffix { get; set; } = "";
	public LineEdit GetLineEdit() => _line;
	// Godot's SpinBox rewrites its field from the value when it draws, so values set without a signal show too.
	internal override void NotificationInternal(int what)
	{
		base.NotificationInternal(what);
		if (what == NotificationDraw) _line.Text = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
	public void Apply()
	{
		if (double.TryParse(_line.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) Value = v;
		_line.Text = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
}

public partial class ScrollBar : Range { }
public partial class VScrollBar : ScrollBar { }
public partial class HScrollBar : ScrollBar { }

public partial class Container : Control
{
	public new class SignalName : Control.SignalName { public static readonly StringName SortChildren = "sort_children", PreSortChildren = "pre_sort_children"; }
	public const long NotificationPreSortChildren = 50, NotificationSortChildren = 51;
	public Container() { MouseFilter = MouseFilterEnum.Pass; }
	/// <summary>
	/// QueueSort does nothing here, whereas Godot schedules the container to re-sort its children.
	/// </summary>
	public void QueueSort() { }
	public void FitChildInRect(Control child, Rect2 rect) { child.Position = rect.Position; child.Size = rect.Size; }
	internal IEnumerable<Control> SortedChildren => AllChildren.OfType<Control>().Where(c => c.Visible && !c.TopLevel);
	internal Vector2 Largest => SortedChildren.Aggregate(Vector2.Zero, (m, c) => { var s = c.GetCombinedMinimumSize(); return new(Math.Max(m.X, s.X), Math.Max(m.Y, s.Y)); });
}

public partial class BoxContainer : Container
{
	public enum AlignmentMode { Begin, Center, End }
	public AlignmentMode Alignment { get; set; }
	public bool Vertical { get; set; }
	public BoxContainer() { }
	internal override Vector2 MinimumSize
	{
		get
		{
			var children = SortedChildren.Select(c => c.GetCombinedMinimumSize()).ToList();
			var gap = Math.Max(0, children.Count - 1) * GetThemeConstant("separation");
			return Vertical ? new(children.Count == 0 ? 0 : children.Max(s => s.X), children.Sum(s => s.Y) + gap)
				: new(children.Sum(s => s.X) + gap, children.Count == 0 ? 0 : children.Max(s => s.Y));
		}
	}
}
public partial class HBoxContainer : BoxContainer { }
public partial class VBoxContainer : BoxContainer { public VBoxContainer() { Vertical = true; } }

public partial class FlowContainer : Container
{
	public enum AlignmentMode { Begin, Center, End }
	public AlignmentMode Alignment { get; set; }
	public bool Vertical { get; set; }
	internal override Vector2 MinimumSize => Largest;
}
public partial class HFlowContainer : FlowContainer { }
public partial class VFlowContainer : FlowContainer { public VFlowContainer() { Vertical = true; } }

public partial class GridContainer : Container
{
	public int Columns { get; set; } = 1;
	internal override Vector2 MinimumSize
	{
		get
		{
			var children = SortedChildren.Select(c => c.GetCombinedMinimumSize()).ToList();
			if (children.Count == 0) return Vector2.Zero;
			var cols = Math.Max(1, Columns); var rows = (children.Count + cols - 1) / cols;
			var width = Enumerable.Range(0, Math.Min(cols, children.Count)).Sum(c => children.Where((_, i) => i % cols == c).Max(s => s.X));
			var height = Enumerable.Range(0, rows).Sum(r => children.Skip(r * cols).Take(cols).Max(s => s.Y));
			return new(width + (Math.Min(cols, children.Count) - 1) * GetThemeConstant("h_separation"), height + (rows - 1) * GetThemeConstant("v_separation"));
		}
	}
}

public partial class CenterContainer : Container { public bool UseTopLeft { get; set; } internal override Vector2 MinimumSize => Largest; }
public partial class MarginContainer : Container
{
	internal override Vector2 MinimumSize => Largest + new Vector2(GetThemeConstant("margin_left") + GetThemeConstant("margin_right"), GetThemeConstant("margin_top") + GetThemeConstant("margin_bottom"));
}
public partial class PanelContainer : Container
{
	public PanelContainer() { MouseFilter = MouseFilterEnum.Stop; }
	internal override Vector2 MinimumSize => Largest + GetThemeStylebox("panel").GetMinimumSize();
}

public partial class ScrollContainer : Container
{
	public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever, Reserve }
	readonly VScrollBar _v = new() { Visible = false };
	readonly HScrollBar _h = new() { Visible = false };
	public ScrollContainer() { AddChild(_h, false, InternalMode.Front); AddChild(_v, false, InternalMode.Front); ClipContents = true; }
	public bool FollowFocus { get; set; }
	public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
	public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
	public int ScrollHorizontal { get; set; }
	public int ScrollVertical { get; set; }
	public VScrollBar GetVScrollBar() => _v;
	public HScrollBar GetHScrollBar() => _h;
	/// <summary>
	/// EnsureControlVisible does nothing in this stub; Godot scrolls so the control is visible.
	/// </summary>
	public void EnsureControlVisible(Control control) { }
	internal override Vector2 MinimumSize
	{
		get
		{
			var largest = Largest;
			return new(HorizontalScrollMode == ScrollMode.Disabled ? largest.X : 0, VerticalScrollMode == ScrollMode.Disabled ? largest.Y : 0);
		}
	}
}

public partial class Panel : Control { }
public partial class ColorRect : Control { public Color Color { get; set; } = Colors.White; }

public partial class TextureRect : Control
{
	public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
	public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
	public TextureRect() { MouseFilter = MouseFilterEnum.Pass; }
	Texture2D _texture;
	public Texture2D Texture { get => _texture; set { _texture = value; UpdateMinimumSize(); QueueRedraw(); } }
	public ExpandModeEnum ExpandMode { get; set; }
	public StretchModeEnum StretchMode { get; set; }
	public bool FlipH { get; set; }
	public bool FlipV { get; set; }
	internal override Vector2 MinimumSize => _texture != null && ExpandMode == ExpandModeEnum.KeepSize ? _texture.GetSize() : Vector2.Zero;
}
