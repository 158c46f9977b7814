/*
 * Registers named gamepad actions in Godot's InputMap so that game code can query them by the
 * string constants. Register is the only entry point, and Button and Axis each create one action
 * and bind one joypad event to it.
 */
using Godot;

namespace Selmeza.Native;

internal static class ControllerActions
{
    public const string Select = "pad_select";
    public const string Cancel = "pad_cancel";
    public const string Build = "pad_build";
    public const string Undo = "pad_undo";
    public const string Previous = "pad_previous";
    public const string Next = "pad_next";
    public const string Menu = "pad_menu";
    public const string Panels = "pad_panels";
    public const string Center = "pad_center";
    public const string EndTurn = "pad_end_turn";
    public const string Pan = "pad_pan";
    public const string Navigate = "pad_navigate";
    public const string ZoomIn = "pad_zoom_in";
    public const string ZoomOut = "pad_zoom_out";

    /// <summary>
    /// Besides its own actions, Register adds the shoulder buttons to the built-in focus actions,
    /// so Previous and Next also move UI focus.
    /// </summary>
    public static void Register()
    {
        Button(Select, JoyButton.A);
        Button(Cancel, JoyButton.B);
        Button(Build, JoyButton.X);
        Button(Undo, JoyButton.Y);
        Button(Previous, JoyButton.LeftShoulder);
        Button(Next, JoyButton.RightShoulder);
        Button(Menu, JoyButton.Start);
        Button(Panels, JoyButton.Back);
        Button(Center, JoyButton.LeftStick);
        Button(EndTurn, JoyButton.RightStick);
        Axis(Navigate, JoyAxis.LeftX);
        Axis(Pan, JoyAxis.RightX);
        Axis(ZoomIn, JoyAxis.TriggerRight);
        Axis(ZoomOut, JoyAxis.TriggerLeft);

        InputMap.ActionAddEvent("ui_focus_next", new InputEventJoypadButton { Device = -1, ButtonIndex = JoyButton.RightShoulder });
        InputMap.ActionAddEvent("ui_focus_prev", new InputEventJoypadButton { Device = -1, ButtonIndex = JoyButton.LeftShoulder });
    }

    private static void Button(string name, JoyButton button)
    {
        // An action that already exists keeps its current binding and gets no added event.
        if (InputMap.HasAction(name)) return;
        // 0.28 is the deadzone: input weaker than that does not trigger the action.
        InputMap.AddAction(name, 0.28f);
        // Device -1 matches any connected controller.
        InputMap.ActionAddEvent(name, new InputEventJoypadButton { Device = -1, ButtonIndex = button });
    }

    private static void Axis(string name, JoyAxis axis)
    {
        if (InputMap.HasAction(name)) return;
        InputMap.AddAction(name, 0.28f);
        // AxisValue 1 binds only the positive direction of the axis; for the triggers this is
        // their whole travel.
        InputMap.ActionAddEvent(name, new InputEventJoypadMotion { Device = -1, Axis = axis, AxisValue = 1f });
    }
}
