// Stand-in for the Godot engine (GodotSharp 4.4): input events, Input and InputMap.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum Key : long
{
	None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
	Insert = 4194311, Delete = 4194312, Pause = 4194313, Print = 4194314, Sysreq = 4194315, Clear = 4194316, Home = 4194317, End = 4194318,
	Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326,
	Meta = 4194327, Alt = 4194328, Capslock = 4194329, Numlock = 4194330, Scrolllock = 4194331,
	F1 = 4194332, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
	Space = 32, Exclam = 33, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
	Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
	A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
}
public enum MouseButton : long { None, Left, Right, Middle, WheelUp, WheelDown, WheelLeft, WheelRight, Xbutton1, Xbutton2 }
public enum JoyButton : long { Invalid = -1, A = 0, B, X, Y, Back, Guide, Start, LeftStick, RightStick, LeftShoulder, RightShoulder, DpadUp, DpadDown, DpadLeft, DpadRight, Misc1, Paddle1, Paddle2, Paddle3, Paddle4, Touchpad, SdlMax, Max = 128 }
public enum JoyAxis : long { Invalid = -1, LeftX = 0, LeftY, RightX, RightY, TriggerLeft, TriggerRight, SdlMax, Max = 10 }

public partial class InputEvent : Resource
{
	public const int DeviceIdEmulation = -1;
	public int Device { get; set; }
	internal virtual bool IsPressedState => false;
	public bool IsPressed() => IsPressedState;
	public virtual bool IsEcho() => false;
	public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventIsAction(this, action, exactMatch);
	public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
		IsPressedState && (allowEcho || !IsEcho()) && InputMap.EventIsAction(this, action, exactMatch);
	public bool IsActionReleased(StringName action, bool exactMatch = false) => !IsPressedState && InputMap.EventIsAction(this, action, exactMatch);
	/// <summary>Whether this event (as bound to an action) matches another.</summary>
	internal virtual bool Matches(InputEvent @event, bool exact, float deadzone) => false;
	public string AsText() => ToString();
}
public partial class InputEventFromWindow : InputEvent { public long WindowId { get; set; } }
public partial class InputEventWithModifiers : InputEventFromWindow
{
	public bool CtrlPressed { get; set; }
	public bool ShiftPressed { get; set; }
	public bool AltPressed { get; set; }
	public bool MetaPressed { get; set; }
	public bool CommandOrControlAutoremap { get; set; }
	internal bool SameModifiers(InputEventWithModifiers o) => CtrlPressed == o.CtrlPressed && ShiftPressed == o.ShiftPressed && AltPressed == o.AltPressed && MetaPressed == o.MetaPressed;
}
public partial class InputEventKey : InputEventWithModifiers
{
	public bool Pressed { get; set; }
	public Key Keycode { get; set; }
	public Key PhysicalKeycode { get; set; }
	public Key KeyLabel { get; set; }
	public long Unicode { get; set; }
	public bool Echo { get; set; }
	internal override bool IsPressedState => Pressed;
	public override bool IsEcho() => Echo;
	internal override bool Matches(InputEvent e, bool exact, float deadzone) =>
		e is InputEventKey k && (k.Keycode == Keycode || Keycode == Key.None && k.PhysicalKeycode == PhysicalKeycode && k.PhysicalKeycode != Key.None)
		&& (!exact || SameModifiers(k)) && (!ShiftPressed || k.ShiftPressed) && (!CtrlPressed || k.CtrlPressed);
	public override string ToString() => $"InputEventKey: keycode={Keycode}, pressed={Pressed}";
}
public partial class InputEventMouse : InputEventWithModifiers
{
	public MouseButtonMask ButtonMask { get; set; }
	public Vector2 Position { get; set; }
	public Vector2 GlobalPosition { get; set; }
}
[Flags] public enum MouseButtonMask : long { Left = 1, Right = 2, Middle = 4, MbXbutton1 = 128, MbXbutton2 = 256 }
public partial class InputEventMouseButton : InputEventMouse
{
	public MouseButton ButtonIndex { get; set; }
	public bool Pressed { get; set; }
	public bool Canceled { get; set; }
	public bool DoubleClick { get; set; }
	public float Factor { get; set; } = 1;
	internal override bool IsPressedState => Pressed;
	internal override bool Matches(InputEvent e, bool exact, float deadzone) => e is InputEventMouseButton m && m.ButtonIndex == ButtonIndex;
	public override string ToString() => $"InputEventMouseButton: button_index={ButtonIndex}, pressed={Pressed}, position={Position}";
}
public partial class InputEventMouseMotion : InputEventMouse
{
	public Vector2 Relative { get; set; }
	public Vector2 ScreenRelative { get; set; }
	public Vector2 Velocity { get; set; }
	public float Pressure { get; set; }
}
public partial class InputEventJoypadButton : InputEvent
{
	public JoyButton ButtonIndex { get; set; }
	public bool Pressed { get; set; }
	public float Pressure { get; set; }
	internal override bool IsPressedState => Pressed;
	internal override bool Matches(InputEvent e, bool exact, float deadzone) => e is InputEventJoypadButton j && j.ButtonIndex == ButtonIndex;
	public override string ToString() => $"InputEventJoypadButton: button_index={ButtonIndex}, pressed={Pressed}";
}
public partial class InputEventJoypadMotion : InputEvent
{
	public JoyAxis Axis { get; set; }
	public float AxisValue { get; set; }
	/// <summary>
	/// Pressed state uses a fixed 0.5 threshold here, not the deadzone of any action.
	/// </summary>
	internal override bool IsPressedState => MathF.Abs(AxisValue) >= 0.5f;
	internal override bool Matches(InputEvent e, bool exact, float deadzone) =>
		e is InputEventJoypadMotion j && j.Axis == Axis && MathF.Sign(j.AxisValue) == MathF.Sign(AxisValue) && MathF.Abs(j.AxisValue) >= deadzone;
}
public partial class InputEventScreenTouch : InputEventFromWindow
{
	public int Index { get; set; }
	public Vector2 Position { get; set; }
	public bool Pressed { get; set; }
	public bool Canceled { get; set; }
	public bool DoubleTap { get; set; }
	internal override bool IsPressedState => Pressed;
}
public partial class InputEventScreenDrag : InputEventFromWindow
{
	public int Index { get; set; }
	public Vector2 Position { get; set; }
	public Vector2 Relative { get; set; }
	public Vector2 ScreenRelative { get; set; }
	public Vector2 Velocity { get; set; }
}
public partial class InputEventGesture : InputEventWithModifiers { public Vector2 Position { get; set; } }
public partial class InputEventMagnifyGesture : InputEventGesture { public float Factor { get; set; } = 1; }
public partial class InputEventPanGesture : InputEventGesture { public Vector2 Delta { get; set; } }
public partial class InputEventAction : InputEvent
{
	public StringName Action { get; set; } = "";
	public bool Pressed { get; set; }
	public float Strength { get; set; } = 1;
	internal override bool IsPressedState => Pressed;
}

public static class InputMap
{
	sealed class ActionEntry { public float Deadzone; public readonly List<InputEvent> Events = new(); }
	static readonly Dictionary<string, ActionEntry> Actions = new();
	/// <summary>
	/// This stub registers only a subset of Godot's built-in ui_ actions and their bindings, each
	/// with a 0.5 deadzone.
	/// </summary>
	static InputMap()
	{
		void Add(string name, params InputEvent[] events) { AddAction(name, 0.5f); foreach (var e in events) ActionAddEvent(name, e); }
		InputEventKey K(Key key, bool shift = false) => new() { Keycode = key, ShiftPressed = shift };
		InputEventJoypadButton J(JoyButton button) => new() { ButtonIndex = button, Device = -1 };
		Add("ui_accept", K(Key.Enter), K(Key.KpEnter), K(Key.Space), J(JoyButton.A));
		Add("ui_select", K(Key.Space), J(JoyButton.Y));
		Add("ui_cancel", K(Key.Escape), J(JoyButton.B));
		Add("ui_focus_next", K(Key.Tab));
		Add("ui_focus_prev", K(Key.Tab, true));
		Add("ui_left", K(Key.Left), J(JoyButton.DpadLeft));
		Add("ui_right", K(Key.Right), J(JoyButton.DpadRight));
		Add("ui_up", K(Key.Up), J(JoyButton.DpadUp));
		Add("ui_down", K(Key.Down), J(JoyButton.DpadDown));
		Add("ui_page_up", K(Key.Pageup));
		Add("ui_page_down", K(Key.Pagedown));
		Add("ui_home", K(Key.Home));
		Add("ui_end", K(Key.End));
		Add("ui_text_backspace", K(Key.Backspace));
		Add("ui_text_delete", K(Key.Delete));
		Add("ui_text_submit", K(Key.Enter), K(Key.KpEnter));
	}
	/// <summary>
	/// Adding an action that already exists is silently ignored, where Godot reports an error.
	/// </summary>
	public static void AddAction(StringName action, float deadzone = 0.2f) { if (!Actions.ContainsKey(action)) Actions[action] = new ActionEntry { Deadzone = deadzone }; }
	public static void EraseAction(StringName action) => Actions.Remove(action);
	public static bool HasAction(StringName action) => Actions.ContainsKey(action);
	/// <summary>
	/// Adding an event to an unknown action is silently dropped, where Godot reports an error.
	/// </summary>
	public static void ActionAddEvent(StringName action, InputEvent @event) { if (Actions.TryGetValue(action, out var a)) a.Events.Add(@event); }
	public static void ActionEraseEvents(StringName action) { if (Actions.TryGetValue(action, out var a)) a.Events.Clear(); }
	public static void ActionSetDeadzone(StringName action, float deadzone) { if (Actions.TryGetValue(action, out var a)) a.Deadzone = deadzone; }
	public static Collections.Array<InputEvent> ActionGetEvents(StringName action) => new(Actions.TryGetValue(action, out var a) ? a.Events : Enumerable.Empty<InputEvent>());
	public static Collections.Array<StringName> GetActions() => new(Actions.Keys.Select(k => new StringName(k)));
	public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false)
	{
		if (@event is InputEventAction a) return a.Action == action;
		if (!Actions.TryGetValue(action, out var entry)) return false;
		foreach (var bound in entry.Events)
			if (bound.Matches(@event, exactMatch, entry.Deadzone) && (bound.Device == -1 || bound.Device == @event.Device || bound is not (InputEventJoypadButton or InputEventJoypadMotion)))
				return true;
		return false;
	}
	internal static IEnumerable<string> ActionsOf(InputEvent @event) => Actions.Keys.Where(a => EventIsAction(@event, a));
}

public static class Input
{
	public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }
	public enum CursorShape { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help }
	public delegate void JoyConnectionChangedEventHandler(long device, bool connected);
	public static event JoyConnectionChangedEventHandler JoyConnectionChanged;
	static readonly HashSet<Key> Keys = new();
	static readonly HashSet<MouseButton> Buttons = new();
	static readonly HashSet<(int, JoyButton)> JoyButtons = new();
	static readonly Dictionary<(int, JoyAxis), float> Axes = new();
	static readonly HashSet<string> ActionsDown = new();
	public static MouseModeEnum MouseMode { get; set; }

	internal static void Record(InputEvent @event)
	{
		switch (@event)
		{
			// Keys are recorded by logical Keycode only, so physical keycodes are never tracked.
			case InputEventKey k: if (k.Pressed) Keys.Add(k.Keycode); else Keys.Remove(k.Keycode); break;
			case InputEventMouseButton m: if (m.Pressed) Buttons.Add(m.ButtonIndex); else Buttons.Remove(m.ButtonIndex); break;
			case InputEventJoypadButton j: if (j.Pressed) JoyButtons.Add((j.Device, j.ButtonIndex)); else JoyButtons.Remove((j.Device, j.ButtonIndex)); break;
			case InputEventJoypadMotion a: Axes[(a.Device, a.Axis)] = a.AxisValue; break;
		}
		foreach (var action in InputMap.ActionsOf(@event))
			if (@event.IsPressed()) ActionsDown.Add(action); else ActionsDown.Remove(action);
	}
	public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);
	/// <summary>
	/// This stub checks the same logical-keycode set as IsKeyPressed, so a key that was only given
	/// a PhysicalKeycode is never reported as pressed.
	/// </summary>
	public static bool IsPhysicalKeyPressed(Key keycode) => Keys.Contains(keycode);
	public static bool IsMouseButtonPressed(MouseButton button) => Buttons.Contains(button);
	public static bool IsJoyButtonPressed(int device, JoyButton button) => JoyButtons.Contains((device, button));
	public static float GetJoyAxis(int device, JoyAxis axis) => Axes.GetValueOrDefault((device, axis));
	/// <summary>
	/// In this stub no joypads are ever reported, and GetJoyName always returns an empty string.
	/// </summary>
	public static Collections.Array<int> GetConnectedJoypads() => new();
	public static string GetJoyName(int device) => "";
	/// <summary>
	/// The exactMatch argument is ignored. The result depends only on what Record saw for events
	/// that reached it.
	/// </summary>
	public static bool IsActionPressed(StringName action, bool exactMatch = false) => ActionsDown.Contains(action);
	/// <summary>
	/// This stub always gives 1 or 0, never an analog value from an axis as Godot does.
	/// </summary>
	public static float GetActionStrength(StringName action, bool exactMatch = false) => IsActionPressed(action) ? 1 : 0;
	/// <summary>
	/// Cursor changes and, further down, joypad vibration do nothing in this stub.
	/// </summary>
	public static void SetCustomMouseCursor(Resource image, CursorShape shape = CursorShape.Arrow, Vector2? hotspot = null) { }
	public static void SetDefaultCursorShape(CursorShape shape = CursorShape.Arrow) { }
	/// <summary>
	/// The event goes straight to the current root viewport and does nothing when there is no
	/// current SceneTree.
	/// </summary>
	public static void ParseInputEvent(InputEvent @event) => SceneTree.Current?.Root.PushInput(@event);
	public static void StartJoyVibration(int device, float weakMagnitude, float strongMagnitude, float duration = 0) { }
	internal static void ConnectJoypad(int device, bool connected) => JoyConnectionChanged?.Invoke(device, connected);
}
