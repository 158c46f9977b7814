/*
 * Builds two overlays for the main scene: a confirmation dialog for account deletion and an
 * on-screen keyboard for entering text with a controller. The keyboard edits its own LineEdit,
 * seeded from the current _controllerTextTarget. It copies the result back into that target only
 * when Done is pressed and IsControllerTextTargetValid approves, and every Done press then calls
 * CloseControllerKeyboard. The key handlers share the local entry and upper flag through closures,
 * so they work only after MountControllerKeyboard has assigned entry.
 */
using Godot;

// The presentation orchestrator: it owns nodes, routes presentation events, converts device input into
// game actions, presents match-bearing lobby rooms and runs the platform shell around the gameplay
// rule authority. Heavier presentation branches are partial companions.
namespace Selmeza.Native;

#pragma warning disable CA1416

public partial class Main : Node2D
{
    /// <summary>
    /// Shows a two-choice pager where Delete data carries the value 1 and Cancel carries 0.
    /// Cancel's value is passed as the initial value, so confirming without moving lands on the
    /// harmless choice.
    /// </summary>
    private void ConfirmDeleteAccount()
    {
        // Account removal is a destructive lifecycle action.
        var dialog = SteamSurface.Panel("Delete local games, leave Steam groups and delete account?", 560f, 300f);
        var view = SteamSurface.Bands(dialog, 112f);
        var names = new Godot.Collections.Array<string>();
        names.Add("Delete data");
        names.Add("Cancel");
        var optionValues = new Godot.Collections.Array<Variant>();
        optionValues.Add(Variant.CreateFrom(1L));
        optionValues.Add(Variant.CreateFrom(0L));
        var tip = Ui.Text(view.Header, "Load any saved games before deletion. Account deletion removes cloud progress, collected content, authentication and presentation contributions. Released fonts and local game files belong to the GPL upstream source.", 13, null, null, 0f);
        tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        tip.CustomMinimumSize = new Vector2(336f, 0f);
        ((Control)tip).SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        view.Footer.AddChild(Ui.ChoicePager(
            dialog,
            "Account and data choices",
            names,
            optionValues,
            optionValues[1],
            value =>
        {
            dialog.QueueFree();
            // Any choice closes the dialog first. The Variant is read as a double and truncated to
            // long, so only the value 1 opens the external deletion page with the system's default
            // handler, while 0 just dismisses.
            if ((long)value.AsDouble() == 1)
                OS.ShellOpen("https://account.example/delete-account");
        }));
    }

    private void MountControllerKeyboard(Godot.Control control, string title)
    {
        var letters = new Godot.Collections.Array<string>();
        letters.Add("a"); letters.Add("b");
        letters.Add("c"); letters.Add("d");
        letters.Add("e"); letters.Add("f");
        letters.Add("g"); letters.Add("h");
        letters.Add("i"); letters.Add("j");
        letters.Add("k"); letters.Add("l");
        letters.Add("m"); letters.Add("n");
        letters.Add("o"); letters.Add("p");
        letters.Add("q"); letters.Add("r");
        letters.Add("s"); letters.Add("t");
        letters.Add("u"); letters.Add("v");
        letters.Add("w"); letters.Add("x");
        letters.Add("y"); letters.Add("z");

        var numbers = new Godot.Collections.Array<string>();
        numbers.Add("1"); numbers.Add("2");
        numbers.Add("3"); numbers.Add("4");
        numbers.Add("5"); numbers.Add("6");
        numbers.Add("7"); numbers.Add("8");
        numbers.Add("9"); numbers.Add("0");
        numbers.Add("-"); numbers.Add("_");
        numbers.Add("/"); numbers.Add(".");
        numbers.Add("@"); numbers.Add(":");
        numbers.Add("#"); numbers.Add("&");
        numbers.Add("("); numbers.Add(")");
        numbers.Add("'"); numbers.Add("[");
        numbers.Add("]"); numbers.Add("{");
        numbers.Add("}");

        // entry starts null and is assigned further down; the closures below capture the variable
        // itself, so they see the real field once the buttons can be pressed.
        Godot.LineEdit entry = null; bool upper = false;
        var letterButtons = new System.Collections.Generic.List<Button>();

        // Moving the caret to the end makes the next key land after the text just typed.
        void type(string text) { entry.Text += text; entry.CaretColumn = entry.Text.Length; }
        var shift = new System.Action(
            () =>
        {
            upper = !upper;
            // Shift relabels every key button, including digits and symbols, whose case conversion
            // leaves them unchanged.
            foreach (var letter in letterButtons) letter.Text = upper ? letter.Text.ToUpperInvariant() : letter.Text.ToLowerInvariant();
        }
        );
        var space = new System.Action(() => type(" "));
        // Drops the last character and does nothing on an empty field.
        var backspace = new System.Action(() => { if (entry.Text.Length > 0) entry.Text = entry.Text.Substring(0, entry.Text.Length - 1); });
        var clear = new System.Action(() => entry.Text = "");
        // The clipboard contents are appended at the end, the same way as a typed key.
        var paste = new System.Action(() => type(DisplayServer.ClipboardGet()));
        var submit = new System.Action(() =>
        {
            if (IsControllerTextTargetValid())
            {
                if (_controllerTextTarget is Godot.LineEdit line)
                {
                    line.Text = entry.Text;
                    // Assigning Text from code does not raise TextChanged, so the signal is
                    // emitted by hand for listeners. A LineEdit whose parent is a SpinBox is then
                    // applied, so the spin box parses the new text into its value.
                    line.EmitSignal(Godot.LineEdit.SignalName.TextChanged, line.Text);
                    if (line.GetParent() is Godot.SpinBox spin)
                        spin.Apply();
                }
                else if (_controllerTextTarget is Godot.TextEdit area)
                {
                    area.Text = entry.Text;
                }
            }
            // The keyboard closes even when the target is no longer valid, and the typed text is
            // then discarded.
            CloseControllerKeyboard();
        });

        var outer = Selmeza.Native.Ui.Panel(control, Ui.Paper, Ui.Line, 1, 8, 20);
        outer.CustomMinimumSize = new Vector2(0f, 320f);
        outer.PivotOffset = outer.Size / 2f;
        outer.Scale = Vector2.One;
        // The panel starts fully transparent, with a centred pivot and unit scale, as the base
        // state for Ui.MountEntrance.
        outer.Modulate = new Color(Selmeza.Native.Ui.Paper, 0f);
        outer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        outer.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
        Ui.MountEntrance(outer);

        var stack = new Godot.VBoxContainer();
        stack.AddThemeConstantOverride("separation", 10);
        outer.AddChild(stack);
        Ui.Text(Ui.HeadingBlock(stack, 7, 14, 330f), "Editor input", 12, Ui.Face(650, 90), Ui.Gold, 0f);
        Ui.Text(Ui.HeadingBlock(stack, 8, 16, 360f), title, 18, Ui.Face(650, 88), Ui.Ink, 0f);
        entry = Selmeza.Native.Ui.Style(new Godot.LineEdit(),
            Selmeza.Native.Ui.Surface, Selmeza.Native.Ui.Line, 1, 4, 12);
        entry.CustomMinimumSize = new Vector2(0f, 56f);
        entry.PlaceholderText = "Tap keys to build; use the field to be sure";
        // Seeds the editor from whichever kind of text control the target is, or an empty string
        // when it is neither.
        entry.Text = (_controllerTextTarget as Godot.LineEdit)?.Text ?? (_controllerTextTarget as Godot.TextEdit)?.Text ?? "";
        entry.VirtualKeyboardEnabled = true;
        entry.CaretBlink = true;
        // Always keeps the field processing even while the scene tree is paused.
        entry.ProcessMode = Node.ProcessModeEnum.Always;
        stack.AddChild(entry);
        var letterGrid = Ui.GridForWidth(stack, 58f, 620f, 440f, 6, 5, 1, "separation", 7);
        void AddKey(string key)
        {
            // Labels reflect the shift state at build time, while the click handler checks upper
            // again when pressed. With shift on, "q" types "Q" and "7" still types "7".
            var shown = char.IsLetter(key[0]) ? (upper ? key.ToUpperInvariant() : key) : key;
            letterButtons.Add(Ui.PillButton(letterGrid, shown, 16, () => type(char.IsLetter(key[0]) && upper ? key.ToUpperInvariant() : key)));
        }
        foreach (string key in letters) AddKey(key);
        foreach (string key in numbers) AddKey(key);

        var actions = new Godot.HFlowContainer();
        stack.AddChild(actions);
        Ui.PillButton(actions, "Shift", 14, shift);
        Ui.PillButton(actions, "Space", 14, space);
        Ui.PillButton(actions, "Delete", 14, backspace);
        Ui.PillButton(actions, "Clear", 14, clear);
        Ui.PillButton(actions, "Paste", 14, paste);
        Ui.PillButton(actions, "Done", 14, submit);
    }
}
