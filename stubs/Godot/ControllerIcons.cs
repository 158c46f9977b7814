// Stand-in for the controller-icons addon (its autoload node /root/ControllerIcons and ControllerSettings),
// built into the Godot engine stand-in. Icons are blank placeholders of a fixed size.
using System;
using Godot;

public partial class ControllerSettings : Resource
{
	public enum Devices { NONE, LUNA, OUYA, PS3, PS4, PS5, STADIA, STEAM, SWITCH, JOYCON, VITA, WII, WIIU, XBOX360, XBOXONE, XBOXSERIES, STEAM_DECK }
	public float joypad_deadzone = 0.5f;
}

public partial class ControllerIcons : Node
{
	// The client reads input type 2 as controller input.
	public enum EInputType { KEYBOARD_MOUSE = 0, CONTROLLER = 2 }
	public delegate void InputTypeChangedEventHandler(int inputType, int controller);
	public event InputTypeChangedEventHandler InputTypeChanged;
	public ControllerSettings Settings { get; } = new();
	public EInputType LastInputType { get; set; } = EInputType.KEYBOARD_MOUSE;
	public int LastController { get; set; }

	public override void _Input(InputEvent @event)
	{
		var type = LastInputType;
		var device = LastController;
		switch (@event)
		{
			case InputEventJoypadButton:
			case InputEventJoypadMotion motion when Math.Abs(motion.AxisValue) > Settings.joypad_deadzone:
				type = EInputType.CONTROLLER; device = @event.Device; break;
			case InputEventKey:
			case InputEventMouseButton:
			case InputEventMouseMotion:
			case InputEventScreenTouch:
				type = EInputType.KEYBOARD_MOUSE; break;
		}
		if (type == LastInputType && device == LastController) return;
		LastInputType = type; LastController = device;
		InputTypeChanged?.Invoke((int)type, device);
	}

	/// <summary>
	/// The input type, controller and forced icon style are ignored here, and the path is only
	/// recorded as ResourcePath; the addon picks its icon from them.
	/// </summary>
	public Texture2D ParsePath(string path, EInputType inputType, int controller, ControllerSettings.Devices forcedControllerIconStyle = ControllerSettings.Devices.NONE) =>
		new CompressedTexture2D { Width = 64, Height = 64, ResourcePath = path };
}
