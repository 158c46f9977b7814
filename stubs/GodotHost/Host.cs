// Host for the Godot engine stand-in: does what the engine does with the main scene (root window,
// the ControllerIcons autoload, a new Selmeza.Native.Main, frames at 1/60 s) and runs text commands.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Godot;

namespace GodotHost;

public sealed class Host
{
	public const double FrameTime = 1.0 / 60;
	readonly GodotSynchronizationContext _context = new();
	readonly Stopwatch _clock = new();
	public SceneTree Tree { get; private set; }
	/// <summary>Whether frames keep to real time (1/60 s each), so network replies arrive as in the engine.</summary>
	public bool RealTime { get; set; } = true;
	/// <summary>True once the game quit (by itself or through "quit").</summary>
	public bool Finished { get; private set; }
	/// <summary>Exceptions the engine reported from script callbacks.</summary>
	public System.Collections.Generic.IReadOnlyList<string> Errors => SceneTree.Errors;

	/// <summary>Starts the game: [--user-dir DIR] [-- game arguments].</summary>
	public void Start(string[] args)
	{
		var split = Array.IndexOf(args, "--");
		var own = split < 0 ? args : args[..split];
		OS.UserArgs = split < 0 ? Array.Empty<string>() : args[(split + 1)..];
		var userDir = Array.IndexOf(own, "--user-dir");
		if (userDir >= 0 && userDir + 1 < own.Length) ProjectSettings.UserDir = Path.GetFullPath(own[userDir + 1]);
		// --steam: the Steam add-on is in the game and configured (stubs/Steam); the engine's singletons live as long as the process.
		if (own.Contains("--steam")) { Engine.RegisterSingleton("Steam", new SteamStandIn.Steam()); ProjectSettings.SetSetting("platform/steam/app_id", 480); }
		else Engine.UnregisterSingleton("Steam");
		Directory.CreateDirectory(ProjectSettings.UserDir);
		InContext(() =>
		{
			Tree = new SceneTree();
			Tree.Root.AddChild(new ControllerIcons { Name = "ControllerIcons" });
			Tree.Root.AddChild(new Selmeza.Native.Main { Name = "Main" });
			Frame();
		});
	}

	/// <summary>Runs one command and one frame after it; returns what the command prints.</summary>
	public string Run(string command)
	{
		var output = new StringBuilder();
		InContext(() =>
		{
			Execute((command ?? "").Trim(), output);
			if (!Finished) Frame();
		});
		return output.ToString();
	}

	void InContext(Action action)
	{
		var previous = SynchronizationContext.Current;
		SynchronizationContext.SetSynchronizationContext(_context);
		try { action(); }
		finally { SynchronizationContext.SetSynchronizationContext(previous); }
	}

	void Frame()
	{
		// Pacing only waits out what is left of 1/60 s since the last frame. With RealTime off,
		// frames run back to back while each still counts as 1/60 s, so timers and network waits
		// advance faster than the wall clock.
		if (RealTime && _clock.IsRunning)
		{
			var left = FrameTime * 1000 - _clock.Elapsed.TotalMilliseconds;
			if (left > 0) Thread.Sleep(TimeSpan.FromMilliseconds(left));
		}
		_clock.Restart();
		// Each step gets exactly 1/60 s as its delta, whatever time really passed. The engine
		// passes the measured time since the last frame, so a slow frame here does not make game
		// time catch up.
		if (Tree.Step(FrameTime)) Stop();
	}

	/// <summary>The engine's shutdown: the scene is freed, so every node leaves the tree.</summary>
	void Stop()
	{
		if (Finished) return;
		Finished = true;
		foreach (var child in Tree.Root.GetChildren(true).Reverse()) child.Free();
		SceneTree.FlushDeferred();
	}

	void Execute(string command, StringBuilder output)
	{
		var space = command.IndexOf(' ');
		var verb = space < 0 ? command : command[..space];
		var rest = space < 0 ? "" : command[(space + 1)..].Trim();
		switch (verb)
		{
			case "": return;
			case "show": Show(Tree.Root, 0, output); return;
			case "press":
			{
				// A button without text of its own is known by the first label it holds, as a player reads it.
				var button = Visible<BaseButton>().FirstOrDefault(b => !b.Disabled && (TextOf(b) == rest || b.TooltipText == rest
					|| TextOf(b) == "" && FirstLabel(b)?.Text == rest));
				if (button == null) output.AppendLine($"no button: {rest}"); else button.Click();
				return;
			}
			case "fill":
			{
				var (hint, text) = Pair(rest);
				var field = Visible<Control>().FirstOrDefault(c => c is LineEdit l && (l.PlaceholderText == hint || l.Text == hint) || c is TextEdit t && (t.PlaceholderText == hint || t.Text == hint));
				switch (field)
				{
					// The whole text is set at once and TextChanged fires a single time with it,
					// whereas typing in the engine emits it after each edit. Setting Text in the
					// engine emits nothing, which is why the signal is emitted here.
					case LineEdit line: line.Text = text; line.CaretColumn = text.Length; line.EmitSignal(LineEdit.SignalName.TextChanged, text); break;
					case TextEdit edit: edit.Text = text; edit.EmitSignal(TextEdit.SignalName.TextChanged); break;
					default: output.AppendLine($"no field: {hint}"); break;
				}
				return;
			}
			case "submit":
			{
				var line = Visible<LineEdit>().FirstOrDefault(l => l.PlaceholderText == rest || l.Text == rest);
				if (line == null) output.AppendLine($"no field: {rest}"); else line.EmitSignal(LineEdit.SignalName.TextSubmitted, line.Text);
				return;
			}
			case "pick":
			{
				var (current, item) = Pair(rest);
				var option = Visible<OptionButton>().FirstOrDefault(o => o.Text == current);
				var index = option == null ? -1 : Enumerable.Range(0, option.ItemCount).FirstOrDefault(i => option.GetItemText(i) == item, -1);
				if (option == null) output.AppendLine($"no option: {current}");
				else if (index < 0) output.AppendLine($"no item: {item}");
				else { option.Select(index); option.EmitSignal(OptionButton.SignalName.ItemSelected, (long)index); }
				return;
			}
			case "click":
			{
				var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length < 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
					|| !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) { output.AppendLine("usage: click X Y [right]"); return; }
				var button = parts.Length > 2 && parts[2] == "right" ? MouseButton.Right : MouseButton.Left;
				var at = new Vector2(x, y);
				var from = Tree.Root.GetMousePosition();
				Tree.Root.PushInput(new InputEventMouseMotion { Position = at, GlobalPosition = at, Relative = at - from });
				Tree.Root.PushInput(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = button, Pressed = true, ButtonMask = button == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right });
				Tree.Root.PushInput(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = button, Pressed = false });
				return;
			}
			case "key":
			{
				if (!TryKey(rest, out var key, out var unicode)) { output.AppendLine($"no key: {rest}"); return; }
				Tree.Root.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Unicode = unicode, Pressed = true });
				Tree.Root.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Unicode = unicode, Pressed = false });
				return;
			}
			case "pad":
			{
				// A pad button pressed for one frame (the client reads the d-pad in _Process), then released.
				if (!Enum.TryParse<JoyButton>(rest, true, out var pad) || pad < 0) { output.AppendLine($"no pad button: {rest} ({string.Join(", ", Enum.GetNames<JoyButton>()[1..16])})"); return; }
				Tree.Root.PushInput(new InputEventJoypadButton { ButtonIndex = pad, Pressed = true, Pressure = 1 });
				Frame();
				Tree.Root.PushInput(new InputEventJoypadButton { ButtonIndex = pad, Pressed = false });
				return;
			}
			case "tap":
			{
				// A finger on the screen, held N frames (a long press) or lifted at once; the engine also emulates the mouse
				// from it (input_devices/pointing/emulate_mouse_from_touch).
				var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length < 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
					|| !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) { output.AppendLine("usage: tap X Y [N]"); return; }
				var at = new Vector2(x, y);
				var hold = parts.Length > 2 && int.TryParse(parts[2], out var n) ? n : 0;
				foreach (var pressed in new[] { true, false })
				{
					Tree.Root.PushInput(new InputEventMouseButton { Device = InputEvent.DeviceIdEmulation, Position = at, GlobalPosition = at, ButtonIndex = MouseButton.Left, Pressed = pressed, ButtonMask = pressed ? MouseButtonMask.Left : 0 });
					Tree.Root.PushInput(new InputEventScreenTouch { Index = 0, Position = at, Pressed = pressed });
					for (var i = 0; pressed && i < hold && !Finished; i++) Frame();
				}
				return;
			}
			case "wait":
			{
				var frames = int.TryParse(rest, out var n) ? n : 1;
				for (var i = 0; i < frames - 1 && !Finished; i++) Frame();
				return;
			}
			case "push":
			{
				// The platform hands the game a push-notification token, as the mobile OS does through NativePlatformHooks.
				var hooks = typeof(Selmeza.Native.Main).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Single(f => f.FieldType == typeof(Selmeza.Native.NativePlatformHooks));
				((Selmeza.Native.NativePlatformHooks)hooks.GetValue(Tree.Root.GetNode("Main"))).RegisterPushToken(rest);
				return;
			}
			case "quit":
				Tree.Root.PropagateNotification((int)Node.NotificationWMCloseRequest);
				if (Tree.AutoAcceptQuit) Tree.Quit();
				// In the engine, a close request with AutoAcceptQuit off leaves the game running
				// until it quits by itself. Here one more frame runs and the host then shuts down
				// either way.
				Frame();
				Stop();
				return;
			default:
				output.AppendLine($"unknown command: {verb} (show, press, fill, submit, pick, click, key, pad, tap, wait, push, quit)");
				return;
		}
	}

	static (string, string) Pair(string text)
	{
		var eq = text.IndexOf('=');
		return eq < 0 ? (text, "") : (text[..eq], text[(eq + 1)..]);
	}

	static bool TryKey(string name, out Key key, out long unicode)
	{
		unicode = 0;
		key = name.ToLowerInvariant() switch
		{
			"escape" or "esc" => Key.Escape, "enter" or "return" => Key.Enter, "space" => Key.Space, "tab" => Key.Tab,
			"backspace" => Key.Backspace, "delete" => Key.Delete, "up" => Key.Up, "down" => Key.Down, "left" => Key.Left, "right" => Key.Right,
			"home" => Key.Home, "end" => Key.End, "pageup" => Key.Pageup, "pagedown" => Key.Pagedown,
			_ => Key.None,
		};
		if (key == Key.Space) unicode = ' ';
		if (key != Key.None) return true;
		if (name.Length == 1 && char.IsLetterOrDigit(name[0]) && name[0] < 128)
		{
			var c = name[0];
			key = char.IsDigit(c) ? Key.Key0 + (c - '0') : Key.A + (char.ToUpperInvariant(c) - 'A');
			unicode = c;
			return true;
		}
		var f = Regex.Match(name, @"^[Ff]([1-9]|1[0-2])$");
		if (f.Success) { key = Key.F1 + (int.Parse(f.Groups[1].Value) - 1); return true; }
		return false;
	}

	// While an exclusive window (a dialog) is open, only its own controls can be reached, as in the engine.
	System.Collections.Generic.IEnumerable<T> Visible<T>() where T : Control =>
		Tree.Nodes().OfType<T>().Where(c => c.IsVisibleInTree() && (Modal() is not { } modal || modal.IsAncestorOf(c)));

	Window Modal() => Tree.Nodes().OfType<Window>().LastOrDefault(w => w != Tree.Root && w.Visible && w.Exclusive && w.IsInsideTree());

	static Label FirstLabel(Node node) =>
		node.GetChildren(true).Select(c => c as Label ?? FirstLabel(c)).FirstOrDefault(l => l != null);

	static string TextOf(Control control) => control switch
	{
		Button b => b.Text,
		Label l => l.Text,
		_ => "",
	};

	static string Describe(Control control)
	{
		var text = control switch
		{
			CheckBox or CheckButton => $"[{(((BaseButton)control).ButtonPressed ? "x" : " ")}] \"{((Button)control).Text}\"",
			OptionButton o => $"<{o.Text}>",
			Button b when b.Text.Length == 0 && b.TooltipText.Length > 0 => $"{{{b.TooltipText}}}",
			Button b => $"\"{b.Text}\"" + (b.ToggleMode && b.ButtonPressed ? " (on)" : ""),
			Label l => $"\"{l.Text}\"",
			LineEdit l => l.Text.Length > 0 ? $"\"{(l.Secret ? new string('*', l.Text.Length) : l.Text)}\"" : $"({l.PlaceholderText})",
			TextEdit t => t.Text.Length > 0 ? $"\"{t.Text}\"" : $"({t.PlaceholderText})",
			RichTextLabel r => $"\"{r.GetParsedText()}\"",
			Godot.Range r => r.Value.ToString(CultureInfo.InvariantCulture),
			_ => "",
		};
		var disabled = control is BaseButton { Disabled: true } ? " [disabled]" : "";
		var focus = control.HasFocus() ? " [focus]" : "";
		return (control.GetType().Name + " " + text.Replace("\n", "\\n")).TrimEnd() + disabled + focus;
	}

	static void Show(Node node, int depth, StringBuilder output)
	{
		foreach (var child in node.GetChildren(true))
			switch (child)
			{
				case Control c:
					if (!c.IsVisibleInTree()) continue;
					output.Append(' ', depth * 2).AppendLine(Describe(c));
					Show(c, depth + 1, output);
					break;
				case Window w:
					if (!w.Visible) continue;
					output.Append(' ', depth * 2).AppendLine($"{w.GetType().Name} \"{w.Title}\"");
					Show(w, depth + 1, output);
					break;
				case CanvasItem { Visible: false }:
				case CanvasLayer { Visible: false }:
					continue;
				default:
					Show(child, depth, output);
					break;
			}
	}
}
