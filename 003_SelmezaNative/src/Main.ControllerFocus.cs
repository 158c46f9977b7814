/*
 * Lets a game controller drive the Godot UI. It collects the visible, enabled, focusable controls
 * under ControllerScope, orders them for cycling, picks a neighbour for a direction by comparing
 * rects, and activates the focused control by emitting its signal or by opening a substitute
 * overlay. Focus is remembered per ControllerScopeKey as a string (a command key, or a class plus
 * a child-index path), so it can be restored after the tree is rebuilt. Option buttons and text
 * fields are handled by full-screen overlays (a button list, an on-screen keyboard) that keep
 * their target control and return focus to it on close.
 */
using Godot;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmeza.Native;

public partial class Main
{
    /// <summary>
    /// Walks the subtree depth-first in child order. Windows, nodes queued for deletion and hidden
    /// controls are skipped together with their whole subtree. An editable SpinBox yields its inner
    /// LineEdit instead of itself, and its children are not searched. Any other control needs
    /// FocusMode All and must not be a scrollbar, a disabled button or a read-only text field or
    /// slider. A control that fails these checks still has its children searched.
    /// </summary>
    private static IEnumerable<Control> ControllerControls(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is Window || child.IsQueuedForDeletion()) continue;
            if (child is Control candidate)
            {
                if (!candidate.IsVisibleInTree()) continue;
                if (candidate is SpinBox spinBox)
                {
                    if (!spinBox.Editable) continue;
                    yield return spinBox.GetLineEdit();
                    continue;
                }
                if (candidate.FocusMode == Control.FocusModeEnum.All &&
                    candidate is not ScrollBar &&
                    candidate is not BaseButton { Disabled: true } &&
                    candidate is not LineEdit { Editable: false } and not TextEdit { Editable: false } and not Slider { Editable: false })
                {
                    yield return candidate;
                }
            }
            foreach (var item in ControllerControls(child)) yield return item;
        }
    }

    /// <summary>
    /// A control registered in _focusTargets gets "command:" plus its key. Any other control gets
    /// its class plus the child-index path from just below _ui. For example, "Button:0/3/1" is
    /// child 1 of child 3 of _ui's child 0. A different control that later sits at the same path
    /// with the same class gets the same key.
    /// </summary>
    private string ControllerFocusKey(Control control)
    {
        foreach (var target in _focusTargets)
        {
            if (target.Value == control) return "command:" + target.Key;
        }

        List<int> path = new List<int>();
        for (Node n = control; n != null && n != _ui; n = n.GetParent()) path.Add(n.GetIndex());
        path.Reverse();
        return control.GetClass() + ":" + string.Join('/', path);
    }

    private void RememberControllerFocus()
    {
        if (!_controllerActive || _ui == null) return;
        Control focused = GetViewport().GuiGetFocusOwner();
        // The focus owner is stored only when it lies inside the current scope. Focus outside the
        // scope never overwrites the key remembered for that scope.
        if (focused != null && IsInstanceValid(focused) && focused.IsInsideTree() && ControllerScope.IsAncestorOf(focused))
            _controllerFocusMemory[ControllerScopeKey] = ControllerFocusKey(focused);
    }

    private void EnsureControllerFocus()
    {
        // A held slider whose edit is no longer active is released before focus is checked.
        if (_controllerSlider != null && !EditingControllerSlider) EndControllerSliderEdit();
        if (!ControllerUiMode) return;
        Control[] available = OrderedControllerControls();
        Control current = GetViewport().GuiGetFocusOwner();
        // Existing focus is kept whenever it is already one of the reachable controls.
        if (current != null && available.Contains(current)) return;
        string remembered = _controllerFocusMemory.GetValueOrDefault(ControllerScopeKey);
        // Fallback order: the control whose key matches the one remembered for this scope, then
        // the first button inside _panel, then the first reachable control. With nothing
        // available, focus is left as it is.
        Control target = available.FirstOrDefault(c => ControllerFocusKey(c) == remembered) ??
                         available.FirstOrDefault(c => _panel.IsAncestorOf(c) && c is BaseButton) ??
                         available.FirstOrDefault();
        if (target != null) FocusControllerControl(target);
    }

    private void FocusControllerControl(Control control)
    {
        if (_controllerSlider != null && control != _controllerSlider) EndControllerSliderEdit();
        control.GrabFocus();
        // Every ScrollContainer ancestor is scrolled, not only the nearest, so nested scroll areas
        // all bring the control into view.
        for (Node n = control.GetParent(); n != null; n = n.GetParent())
        {
            if (n is ScrollContainer scroll)
            {
                scroll.FollowFocus = true;
                scroll.EnsureControlVisible(control);
            }
        }
        // This runs after GrabFocus, so the key saved is the one for the control just focused.
        RememberControllerFocus();
    }

    private Control[] OrderedControllerControls()
    {
        Control[] controls = ControllerControls(ControllerScope).ToArray();
        // Outside the game screen, or when an overlay narrows the scope, plain tree order is
        // returned.
        if (_screen != "game" || ControllerScope != _ui) return controls;

        // Field controls are drawn in a secondary canvas layer. Keep focus traversal aligned with
        // what the player sees: banner and resource pill first, then the decision/recruitment panel,
        // and finally the readiness strip.
        return controls.Select((control, order) => (control, order))
            .OrderBy(item => item.control == _controllerTextTarget ? -2 : item.control == _controllerOptions ? -1 : 0)
            .ThenBy(item => (GetCanvasTransform().AffineInverse() * item.control.GetGlobalRect().Position) switch
            {
                { Y: < 20f } => 0,
                { Y: <= 82f } => 1,
                { Y: < 510f } => 2,
                _ => 3
            })
            .ThenBy(item =>
            {
                // OrderBy is stable, so ties keep tree order. The first key is the Y band of the
                // top-left corner in canvas space: below 20, up to 82, below 510, then the rest.
                // Within the middle band controls sort by Y, and in the other bands by X. For
                // example, a control at (300, 40) is in band 1 and sorts by 300, while one at (10,
                // 200) is in band 2 and sorts by 200.
                Vector2 position = GetCanvasTransform().AffineInverse() * item.control.GetGlobalRect().Position;
                return position.Y is > 82f and < 510f ? position.Y : position.X;
            }).Select(item => item.control).ToArray();
    }

    private void CycleControllerFocus(int step)
    {
        Control[] controls = OrderedControllerControls();
        if (controls.Length == 0) return;
        int index = Array.IndexOf(controls, GetViewport().GuiGetFocusOwner());
        // When nothing in the list has focus, IndexOf gives -1. A step of 1 then lands on the
        // first control and a step of -1, counted from 0, on the last. Adding Length keeps the
        // modulo non-negative for backward steps.
        if (index < 0 && step < 0) index = 0;
        // With 4 controls and focus on index 3, a step of 1 gives (3 + 1 + 4) % 4 = 0, which wraps
        // to the first control.
        FocusControllerControl(controls[(index + step + controls.Length) % controls.Length]);
    }

    private void NavigateControllerUi(Vector2 direction)
    {
        EnsureControllerFocus();
        Control current = GetViewport().GuiGetFocusOwner();
        if (current == null) return;
        // While a slider is being edited, only horizontal input changes it. Vertical input is
        // swallowed, so focus stays on the slider.
        if (EditingControllerSlider)
        {
            if (Mathf.Abs(direction.X) > Mathf.Abs(direction.Y) && current is Slider editedSlider)
            {
                int step = Math.Sign(direction.X);
                double oldValue = editedSlider.Value;
                // Each press moves the value by at least 1% of the range. A 0–1000 slider with
                // Step 1 moves by 10, and a 0–10 slider with Step 2 moves by 2.
                editedSlider.Value += step * Math.Max(editedSlider.Step, (editedSlider.MaxValue - editedSlider.MinValue) / 100.0);
                // DragEnded is emitted with true only when the value really changed, so its
                // handlers run as they would after a drag.
                if (IsInstanceValid(editedSlider) && oldValue != editedSlider.Value)
                    editedSlider.EmitSignal(Slider.SignalName.DragEnded, true);
            }
            return;
        }
        // A focused SpinBox's LineEdit has the SpinBox as its parent. Left and right then change
        // the SpinBox value by one Step instead of moving focus.
        if (Mathf.Abs(direction.X) > Mathf.Abs(direction.Y) && current.GetParent() is SpinBox focusedSpinBox && focusedSpinBox.Editable)
        {
            focusedSpinBox.Value += Math.Sign(direction.X) * focusedSpinBox.Step;
            return;
        }
        // Controllers should never become diagonal navigation. Treat stick noise as a cardinal move.
        direction = Mathf.Abs(direction.X) > Mathf.Abs(direction.Y)
            ? new Vector2(Math.Sign(direction.X), 0)
            : new Vector2(0, Math.Sign(direction.Y));
        Rect2 currentRect = current.GetGlobalRect();
        Control best = null;
        float bestScore = float.MaxValue;
        // Candidates come in tree order, not the sorted order. Only a strictly lower score
        // replaces the best one, so on a tie the first candidate found wins.
        foreach (Control candidate in ControllerControls(ControllerScope))
        {
            if (candidate == current) continue;
            Rect2 rect = candidate.GetGlobalRect();
            Vector2 delta = rect.GetCenter() - currentRect.GetCenter();
            float forward = delta.Dot(direction);
            // forward is the offset between centres along the direction of travel. Candidates less
            // than 2 pixels ahead, which includes those beside or behind, are ignored.
            if (forward < 2) continue;
            bool horizontal = direction.X != 0;
            // This is the sideways distance between the two rects off the axis
            // of travel. It is zero when they share rows or columns, and grows as they move apart.
            float sideways = horizontal
                ? Mathf.Max(0, Mathf.Max(rect.Position.Y - currentRect.End.Y, currentRect.Position.Y - rect.End.Y))
                : Mathf.Max(0, Mathf.Max(rect.Position.X - currentRect.End.X, currentRect.Position.X - rect.End.X));
            // gap is the edge-to-edge distance along the direction of travel. It is negative when
            // the rects overlap on that axis, and the score clamps it to zero.
            float gap = horizontal
                ? (direction.X > 0 ? rect.Position.X - currentRect.End.X : currentRect.Position.X - rect.End.X)
                : (direction.Y > 0 ? rect.Position.Y - currentRect.End.Y : currentRect.Position.Y - rect.End.Y);
            // Sideways distance costs three times as much as gap, and forward only breaks
            // near-ties. Moving right, a control 40 px away in the same row scores about 40. One
            // 10 px away but 20 px below the row scores about 10 + 60 = 70, so the same-row
            // control wins.
            float score = Mathf.Max(0, gap) + sideways * 3 + forward * 0.001f;
            if (score < bestScore) { bestScore = score; best = candidate; }
        }
        if (best != null) FocusControllerControl(best);
    }

    private void ActivateControllerControl()
    {
        EnsureControllerFocus();
        // Stops when nothing is focused or when focus lies outside the scope.
        if (GetViewport().GuiGetFocusOwner() is not Control focused || !ControllerScope.IsAncestorOf(focused)) return;
        RememberControllerFocus();
        // Pressing on an editable slider starts an edit instead of a press. Later horizontal input
        // then changes the slider's value.
        if (focused is Slider slider && slider.Editable)
        {
            _controllerSlider = slider;
            _controllerPromptKey = "";
            _controllerAwaitNeutral = true;
            return;
        }
        if (focused is OptionButton option) { OpenControllerOptions(option); return; }
        if (focused is LineEdit or TextEdit) { OpenControllerKeyboard(focused); return; }
        if (focused is not BaseButton button || button.Disabled) return;
        // _tool and _level are captured before the press, so a change made by the Pressed handlers
        // can be detected afterwards.
        string tool = _tool;
        int level = _level;
        bool recruit = _focusTargets.Any(p => p.Value == button && (p.Key.StartsWith("recruit:") || p.Key == "tower"));
        // Emitting Pressed does not flip a toggle button's state, so it is flipped here first.
        if (button.ToggleMode) button.ButtonPressed = !button.ButtonPressed;
        button.EmitSignal(BaseButton.SignalName.Pressed);
        // On the game screen with no pending decision, focus goes back to the board after a
        // recruit or tower button, or after any press that changed _tool or _level. This does not
        // happen when the tool is now "move".
        if (_screen == "game" && _decision == null && (recruit || _tool != tool || _level != level) && _tool != "move")
            ReturnControllerToBoard();
        if (_screen == "editor" && _editor.IsPaletteItem(button)) ReturnControllerToBoard();
    }

    private void ScrollControllerUi(float amount)
    {
        if (_fieldGuideScroll != null)
        {
            // An open field guide takes the scroll input first. The amount is truncated to an int,
            // so 0.9 scrolls nothing.
            _fieldGuideScroll.ScrollVertical += (int)amount;
            return;
        }
        for (Node n = GetViewport().GuiGetFocusOwner(); n != null; n = n.GetParent())
            if (n is ScrollContainer scroll) { scroll.ScrollVertical += (int)amount; return; }
    }

    private void PositionControllerFocusRing()
    {
        Control focused = GetViewport().GuiGetFocusOwner();
        if (!ControllerUiMode || focused == null || !focused.IsVisibleInTree() || focused.IsQueuedForDeletion()) return;
        // The control's local rect is mapped through both canvas transforms into _ui's space, so
        // the ring lines up even across canvas layers.
        Rect2 rect = _ui.GetGlobalTransformWithCanvas().AffineInverse() * focused.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, focused.Size);
        // Each ancestor Control that clips its contents shrinks the rect. The walk stops at the
        // first parent that is not a Control.
        for (Node parent = focused.GetParent(); parent is Control clip; parent = parent.GetParent())
        {
            if (clip.ClipContents)
                rect = rect.Intersection(_ui.GetGlobalTransformWithCanvas().AffineInverse() * clip.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, clip.Size));
        }
        // A fully clipped control returns without moving the ring, as do the early exits above.
        if (!rect.HasArea()) return;
        if (_controllerFocusRing.GetThemeStylebox("panel") is StyleBoxFlat focusStyle)
            focusStyle.BorderColor = EditingControllerSlider ? Ui.Gold : Ui.GoldHi;
        // The ring extends 2 px beyond the control on every side.
        _controllerFocusRing.Position = rect.Position - new Vector2(2, 2);
        _controllerFocusRing.Size = rect.Size + new Vector2(4, 4);
        _controllerFocusRing.Visible = true;
    }

    private void CloseControllerOptions()
    {
        _controllerOptions?.QueueFree();
        _controllerOptions = null;
        // The target is read and cleared first, then refocused only if it is still live in the
        // tree.
        var target = _controllerOptionTarget;
        _controllerOptionTarget = null;
        if (target != null && IsInstanceValid(target) && target.IsInsideTree() && !target.IsQueuedForDeletion()) FocusControllerControl(target);
    }

    private void OpenControllerOptions(OptionButton target)
    {
        // Only one options overlay can exist at a time, so a second call is ignored.
        if (_controllerOptions != null) return;
        _controllerOptionTarget = target;
        ColorRect overlay = new ColorRect { Color = new Color("020b12ee"), MouseFilter = Control.MouseFilterEnum.Stop, ZIndex = 100 };
        _ui.AddChild(overlay);
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _controllerOptions = overlay;
        CenterContainer center = new(); overlay.AddChild(center); center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The panel is at most 440 px wide and keeps at least 10 px of margin on each side of the
        // UI.
        PanelContainer panel = new() { CustomMinimumSize = new Vector2(Mathf.Min(440, UiSize.X - 20), 0) };
        panel.AddThemeStyleboxOverride("panel", PanelStyle("10232c")); center.AddChild(panel);
        ScrollContainer scroll = new() { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true, CustomMinimumSize = new Vector2(0, Mathf.Min(430, UiSize.Y - 48)) };
        panel.AddChild(scroll);
        VBoxContainer box = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; scroll.AddChild(box);
        Control first = null;
        for (int i = 0; i < target.ItemCount; i++)
        {
            // Separators get no button, but i stays the item's real index, so Select and
            // ItemSelected receive the right value.
            if (target.GetPopup().IsItemSeparator(i)) continue;
            // Each closure needs its own copy of the index, not the shared loop variable.
            int index = i;
            var button = Button(box, target.GetItemText(i), () =>
            {
                // Closing first returns focus to the target; the selection is then applied and
                // ItemSelected is emitted only if the target still lives.
                CloseControllerOptions();
                if (!IsInstanceValid(target) || !target.IsInsideTree() || target.IsQueuedForDeletion()) return;
                target.Select(index);
                target.EmitSignal(OptionButton.SignalName.ItemSelected, (long)index);
            }, target.IsItemDisabled(i));
            // Initial focus goes to the currently selected item if it is enabled. Otherwise it
            // goes to the first reachable button in the list, and otherwise to Cancel.
            if (i == target.Selected && !button.Disabled) first = button;
        }
        var cancelButton = Button(box, "Cancel", CloseControllerOptions);
        FocusControllerControl(first ?? ControllerControls(box).FirstOrDefault() ?? cancelButton);
    }

    private bool IsControllerTextTargetValid()
    {
        return _controllerTextTarget != null && IsInstanceValid(_controllerTextTarget) &&
               _controllerTextTarget.IsInsideTree() && !_controllerTextTarget.IsQueuedForDeletion();
    }

    private void CloseControllerKeyboard()
    {
        _controllerKeyboard?.QueueFree();
        _controllerKeyboard = null;
        // Focus returns to the original field only while it is still valid, and the target is
        // cleared either way.
        if (IsControllerTextTargetValid()) FocusControllerControl(_controllerTextTarget);
        _controllerTextTarget = null;
    }

    private void OpenControllerKeyboard(Control target)
    {
        // Only one keyboard can exist at a time, so a second call is ignored.
        if (_controllerKeyboard != null) return;
        _controllerTextTarget = target;
        ColorRect overlay = new ColorRect
        {
            Color = new Color("020b12ee"),
            MouseFilter = Control.MouseFilterEnum.Stop,
            ZIndex = 100
        };
        _ui.AddChild(overlay);
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _controllerKeyboard = overlay;

        CenterContainer center = new();
        overlay.AddChild(center); center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        PanelContainer panel = new() { CustomMinimumSize = new Vector2(Mathf.Min(660, UiSize.X - 20), 0) };
        panel.AddThemeStyleboxOverride("panel", PanelStyle("10232c"));
        center.AddChild(panel);
        ScrollContainer scroll = new()
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true,
            CustomMinimumSize = new Vector2(0, Mathf.Min(430, UiSize.Y - 48))
        };
        panel.AddChild(scroll);
        VBoxContainer box = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(box);
        Label(box, "Enter text", 20);

        // The entry copies text, the secret flag and MaxLength from a LineEdit. A TextEdit
        // supplies its text only, and MaxLength 0 means no limit. FocusMode None keeps the
        // controller off the entry, so all typing goes through the key buttons.
        LineEdit entry = new()
        {
            Text = target is LineEdit source ? source.Text : ((TextEdit)target).Text,
            Secret = target is LineEdit secret && secret.Secret,
            MaxLength = target is LineEdit limited ? limited.MaxLength : 0,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 40)
        };
        box.AddChild(entry);
        GridContainer grid = new() { Columns = 10 };
        box.AddChild(grid);
        bool upper = false;
        var letters = new List<Button>();
        foreach (char c in "1234567890qwertyuiopasdfghjkl-zxcvbnm_./@:+?=&%#!")
        {
            string key = c.ToString();
            Button button = null;
            button = Button(grid, key, () =>
            {
                // A key is appended only while there is room under MaxLength. Shift upper-cases
                // letters only.
                if (entry.MaxLength == 0 || entry.Text.Length < entry.MaxLength)
                    entry.Text += upper && char.IsLetter(key[0]) ? key.ToUpperInvariant() : key;
            });
            button.CustomMinimumSize = new Vector2(0, 36);
            // Letter buttons are kept so that Shift can relabel them.
            if (char.IsLetter(c)) letters.Add(button);
        }

        HFlowContainer actions = new();
        box.AddChild(actions);
        Button(actions, "Shift", () =>
        {
            upper = !upper;
            foreach (Button letter in letters) letter.Text = upper ? letter.Text.ToUpperInvariant() : letter.Text.ToLowerInvariant();
        });
        Button(actions, "Space", () => { if (entry.MaxLength == 0 || entry.Text.Length < entry.MaxLength) entry.Text += " "; });
        // Removes the last character, and does nothing when the text is empty.
        Button(actions, "⌫", () => { if (entry.Text.Length > 0) entry.Text = entry.Text[..^1]; });
        Button(actions, "Clear", () => entry.Text = "");
        Button(actions, "Paste", () => entry.Text += DisplayServer.ClipboardGet());

        HBoxContainer final = new(); box.AddChild(final);
        Button(final, "Cancel", CloseControllerKeyboard);
        GoldButton(final, "Done", () =>
        {
            // If the original field is gone, Done just closes the keyboard. Otherwise the text is
            // written back and TextChanged is emitted explicitly so that listeners see it.
            if (!IsControllerTextTargetValid()) { CloseControllerKeyboard(); return; }
            if (target is LineEdit line) { line.Text = entry.Text; line.EmitSignal(LineEdit.SignalName.TextChanged, entry.Text); }
            else { ((TextEdit)target).Text = entry.Text; ((TextEdit)target).EmitSignal(TextEdit.SignalName.TextChanged); }
            CloseControllerKeyboard();
        });
        // Focus starts on the first key of the grid.
        FocusControllerControl(grid.GetChild<Control>(0));
    }


    /// <summary>
    /// Focus is restored with GrabFocus directly rather than FocusControllerControl, so neither the
    /// remembered focus nor the scroll position is updated here.
    /// </summary>
    private void CloseFieldGuide()
    {
        _fieldGuide?.QueueFree();
        _fieldGuide = null;
        _fieldGuideScroll = null;
        var target = _fieldGuideFocus;
        _fieldGuideFocus = null;
        if (target != null && IsInstanceValid(target) && target.IsInsideTree() && !target.IsQueuedForDeletion()) target.GrabFocus();
    }

}
