/*
 * Gamepad support for the main scene has two paths that work together. `_Input` turns joypad
 * button presses into single actions such as select, cancel, menu, build, undo, centering and
 * cycling. `UpdateController` takes an elapsed-time delta and polls the sticks, D-pad and triggers
 * for repeating navigation, panning, zoom and the hold-to-end-turn timer. Both paths use
 * `ControllerUiMode` to choose between moving focus through UI controls and moving a board cursor,
 * and both stand down while a `Window` is visible or the window lacks focus.
 * `_controllerAwaitNeutral` is shared state: once set, presses are ignored until every stick,
 * trigger and button is released. Setting `_controllerPromptKey` to "" makes the hint bar rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    /// <summary>
    /// Handles discrete joypad events only; stick and trigger positions are read by polling in
    /// UpdateController instead. A screen touch press is also passed to _controllerIcons, but
    /// nothing else happens for it.
    /// </summary>
    public override void _Input(InputEvent input)
    {
        if (_controllerIcons is null) return;
        if (input is InputEventScreenTouch touch && touch.Pressed) _controllerIcons._Input(input);
        if (input is not (InputEventJoypadButton or InputEventJoypadMotion)) return;
        _controllerIcons._Input(input);
        // The last-used device changes only on a press or an axis past 0.28, the same deadzone
        // ControllerStick uses, so a resting stick's noise does not switch devices.
        if (input is InputEventJoypadButton { Pressed: true }
            || input is InputEventJoypadMotion { AxisValue: var axis } && Mathf.Abs(axis) > 0.28f)
            _controllerLastUsedDevice = input.Device;
        // While any Window is visible the event is left unhandled so the window can consume it.
        if (ControllerWindowOpen()) return;
        GetViewport().SetInputAsHandled();
        // The pad_select release reaches the editor board even while waiting for neutral or
        // unfocused, so a paint stroke started by a press always gets its release.
        if (input is InputEventJoypadButton { Pressed: false } && input.IsActionReleased("pad_select"))
            _editor?.Board.PadRelease();
        // Only fresh button presses go further; releases and axis motion stop here.
        if (!DisplayServer.WindowIsFocused(0) || _controllerAwaitNeutral
            || input is not InputEventJoypadButton { Pressed: true })
            return;
        // The device that pressed becomes the one UpdateController polls from now on.
        _controllerDevice = input.Device;
        _controllerLastUsedDevice = input.Device;
        EnsureControllerFocus();
        // While a slider is being edited, only select or cancel do anything: they end the edit and
        // wait for neutral so the stick used to adjust it doesn't immediately move focus.
        if (EditingControllerSlider)
        {
            if (input.IsActionPressed("pad_select") || input.IsActionPressed("pad_cancel"))
            {
                EndControllerSliderEdit();
                _controllerAwaitNeutral = true;
            }
            return;
        }
        // Any press in board mode on the game screen makes the cursor visible at the current
        // selection.
        if (!ControllerUiMode && _screen == "game") _board.SetControllerCursor(true, _selected);
        // In the editor, the first select only reveals the cursor instead of painting at a spot
        // the player cannot see yet.
        if (!ControllerUiMode && _screen == "editor" && !_editor.Board.CursorActive && input.IsActionPressed("pad_select"))
        {
            _editor.Board.SetCursor(true, _editor.Selection);
            return;
        }
        if (input.IsActionPressed("pad_cancel"))
        {
            ControllerBack();
            return;
        }
        // Informational windows capture their own navigation while open.
        if (_fieldGuide != null || _controllerOptions != null || _controllerKeyboard != null || _decision != null || _resultOverlay != null)
        {
            // These layers treat shoulder buttons as focus cycling, and menu, build and the others
            // are swallowed by the return.
            if (input.IsActionPressed("pad_select")) ActivateControllerControl();
            else if (input.IsActionPressed("pad_previous")) CycleControllerFocus(-1);
            else if (input.IsActionPressed("pad_next")) CycleControllerFocus(1);
            return;
        }
        if (input.IsActionPressed("pad_menu"))
        {
            if (_screen == "game") ShowGameMenu();
            else ControllerBack();
            return;
        }
        // Toggles between board and panel control; the cleared key makes the hint bar rebuild on
        // the next update.
        if (input.IsActionPressed("pad_panels") && (_screen == "game" || _screen == "editor"))
        {
            _controllerUi = !_controllerUi;
            _controllerPromptKey = "";
            if (!_controllerUi) ReturnControllerToBoard();
            else EnsureControllerFocus();
            return;
        }
        // Select activates the focused control in panel mode, presses the editor brush, or selects
        // the cell under the game cursor when there is one.
        if (input.IsActionPressed("pad_select"))
        {
            if (ControllerUiMode) ActivateControllerControl();
            else if (_screen == "editor") _editor.Board.PadPress();
            else if (_board.ControllerCell is { } c) SelectCell(c);
            return;
        }
        if (input.IsActionPressed("pad_previous") || input.IsActionPressed("pad_next"))
        {
            // Previous wins when both shoulders report pressed. Timewarp stepping takes priority
            // over every other use of the shoulders.
            var direction = input.IsActionPressed("pad_previous") ? -1 : 1;
            if (_timeline) StepTimewarp(direction);
            else if (ControllerUiMode) CycleControllerFocus(direction);
            else if (_screen == "editor") _editor.CycleBrush(direction);
            else CycleControllerUnit(direction);
            return;
        }
        // Build is refused when the player cannot act; otherwise it opens the command panel with
        // recruits expanded and focuses the first enabled button among recruit:1 to recruit:4,
        // falling back to the usual focus.
        if (input.IsActionPressed("pad_build") && _screen == "game")
        {
            if (!CanAct()) return;
            _controllerUi = true;
            _recruitExpanded = true;
            ShowCommands();
            var control = Enumerable.Range(1, 4).Select(i => _focusTargets.GetValueOrDefault($"recruit:{i}"))
                .FirstOrDefault(c => c is BaseButton { Disabled: false });
            if (control != null) FocusControllerControl(control);
            else EnsureControllerFocus();
            return;
        }
        // Each action is tied to a screen, so undo and center do nothing elsewhere; centering in
        // Timewarp fits the main board.
        if (input.IsActionPressed("pad_undo") && _screen == "game") Command(new GameAction { Type = "undo" });
        else if (input.IsActionPressed("pad_undo") && _screen == "editor") _editor.UndoEdit();
        else if (input.IsActionPressed("pad_center") && (_screen == "game" || _timeline)) _board.Fit();
        else if (input.IsActionPressed("pad_center") && _screen == "editor") _editor.Board.Fit();
    }

    /// <summary>
    /// Closes one layer per call, in a fixed priority: field guide, options, keyboard, decision,
    /// result overlay, then the current screen. Repeated presses therefore peel layers from the top
    /// down.
    /// </summary>
    private void ControllerBack()
    {
        // Any hold-to-end-turn timing restarts, so a back press during a hold starts the 0.85
        // second count again.
        CancelControllerEndTurn();
        if (_fieldGuide != null) CloseFieldGuide();
        else if (_controllerOptions != null) CloseControllerOptions();
        else if (_controllerKeyboard != null) CloseControllerKeyboard();
        else if (_decision != null) CloseDecision();
        else if (_resultOverlay != null) { _resultOverlay.QueueFree(); _resultOverlay = null; ShowMenu(); }
        else if (_screen == "settings") CloseSettings();
        else if (_screen == "editor")
        {
            // On the editor board, PadCancel returning false means nothing was cancelled, so
            // control moves to the panels; in panels, the editor is left only when no menu was
            // open to close.
            if (!ControllerUiMode) { if (!_editor.Board.PadCancel()) ReturnControllerToPanels(); }
            else if (!_editor.CloseMenus()) LeaveEditor();
        }
        else if (_timeline) LeaveTimeline();
        else if (_screen == "game")
        {
            // The game screen backs out in order: chat, panel mode, selection or non-move tool,
            // and finally the game menu.
            if (_roomChatOpen)
            {
                ShowChat();
                ReturnControllerToBoard();
            }
            else if (_controllerUi)
                ReturnControllerToBoard();
            else if (_selected is not null || _tool != "move")
                ClearSelection();
            else
                ShowGameMenu();
        }
        else if (!_menu && Current is not null) EnterGame();
        else ShowMenu();
    }

    /// <summary>
    /// Waiting for neutral here keeps the press or stick that triggered the switch from also acting
    /// on the board in the next frame.
    /// </summary>
    private void ReturnControllerToBoard()
    {
        _controllerUi = false;
        _controllerPromptKey = "";
        GetViewport().GuiReleaseFocus();
        _controllerAwaitNeutral = true;
        if (_screen == "editor") _editor.Board.SetCursor(true, _editor.Selection);
        else _board.SetControllerCursor(true, _selected);
    }

    private void ReturnControllerToPanels()
    {
        _controllerUi = true;
        _controllerPromptKey = "";
        EnsureControllerFocus();
    }

    private void HideControllerCursors()
    {
        _board?.SetControllerCursor(false, null);
        _editor?.Board.SetCursor(false, null);
    }

    /// <summary>
    /// Cycles only on the viewer's own turn. Ready unit ids are sorted ordinally for a stable
    /// order, e.g. ready [a, b, c] with the cursor on c and direction +1 gives (2 + 1 + 3) % 3 = 0,
    /// so a. With the cursor off any ready unit, +1 picks the first and -1 the last.
    /// </summary>
    private void CycleControllerUnit(int direction)
    {
        var state = Current;
        if (state is null || state.ActivePlayer != Viewer) return;
        var units = Derived(state).ReadyUnitIds.OrderBy(
            id => id, StringComparer.Ordinal).ToArray();
        if (units.Length == 0) { Notify("No ships ready to move."); return; }
        var index = Array.IndexOf(units, _board.ControllerCell);
        var id = units[index < 0
            ? (direction > 0 ? 0 : units.Length - 1)
            : (index + direction + units.Length) % units.Length];
        InspectTile(id);
        _board.FocusControllerCell(id);
    }

    /// <summary>
    /// Radial deadzone with rescaling: a raw length of 0.28 or less gives zero, and larger lengths
    /// map onto 0 to 1 in the same direction. For example, a length of 0.64 gives (0.64 - 0.28) /
    /// 0.72 = 0.5. The clamp caps diagonal readings above 1.
    /// </summary>
    private static Vector2 ControllerStick(int device, JoyAxis horizontal, JoyAxis vertical)
    {
        const float deadzone = 0.28f;
        var result = new Vector2(Input.GetJoyAxis(device, horizontal), Input.GetJoyAxis(device, vertical));
        var length = result.Length();
        return length <= deadzone
            ? Vector2.Zero
            : result.Normalized() * Mathf.Clamp((length - deadzone) / (1 - deadzone), 0, 1);
    }

    /// <summary>
    /// Per-frame polling: chooses a move direction, applies repeat timing, then routes movement,
    /// pan and zoom to the field guide, the UI, the editor board or the game board.
    /// </summary>
    private void UpdateController(double delta)
    {
        if (_controllerBar is null) return;
        _controllerBar.Visible = _controllerActive;
        // The focus ring is hidden first each frame, so it stays hidden on every early return
        // below.
        _controllerFocusRing.Visible = false;
        if (!_controllerActive) return;
        UpdateControllerPrompts();
        _board.ControllerBottomInset = ControllerBarHeight * InterfaceScale;
        // An unfocused window or an open Window resets motion and the end-turn hold so nothing
        // fires when control returns.
        if (!DisplayServer.WindowIsFocused(0) || ControllerWindowOpen())
        {
            HideControllerCursors();
            _controllerDirection = Vector2.Zero;
            CancelControllerEndTurn();
            return;
        }
        // The on-screen keyboard and option list close themselves once their target control is no
        // longer valid, freed, detached or queued for deletion.
        if (_controllerKeyboard != null && !IsControllerTextTargetValid()) CloseControllerKeyboard();
        if (_controllerOptions != null
            && (_controllerOptionTarget == null || !GodotObject.IsInstanceValid(_controllerOptionTarget)
                || !_controllerOptionTarget.IsInsideTree() || _controllerOptionTarget.IsQueuedForDeletion()))
            CloseControllerOptions();
        var move = ControllerStick(_controllerDevice, JoyAxis.LeftX, JoyAxis.LeftY);
        // Each D-pad axis is -1, 0 or 1, and any D-pad input replaces the stick; normalizing keeps
        // diagonals at unit length like a full stick push.
        var dpad = new Vector2(
            (Input.IsJoyButtonPressed(_controllerDevice, JoyButton.DpadRight) ? 1 : 0)
            - (Input.IsJoyButtonPressed(_controllerDevice, JoyButton.DpadLeft) ? 1 : 0),
            (Input.IsJoyButtonPressed(_controllerDevice, JoyButton.DpadDown) ? 1 : 0)
            - (Input.IsJoyButtonPressed(_controllerDevice, JoyButton.DpadUp) ? 1 : 0));
        if (!dpad.IsZeroApprox()) move = dpad.Normalized();
        var pan = ControllerStick(_controllerDevice, JoyAxis.RightX, JoyAxis.RightY);
        // Each trigger has a 0.1 deadzone. Right zooms positive and left negative, so pulling both
        // fully gives roughly zero.
        var zoom = Mathf.Max(0, Input.GetJoyAxis(_controllerDevice, JoyAxis.TriggerRight) - 0.1f)
            - Mathf.Max(0, Input.GetJoyAxis(_controllerDevice, JoyAxis.TriggerLeft) - 0.1f);
        // Scans button indices 0 to 127 for any held button. The frame returns even after neutral
        // is reached, so input acts from the next frame on.
        if (_controllerAwaitNeutral)
        {
            var anyButton = Enumerable.Range(0, 128).Any(i => Input.IsJoyButtonPressed(_controllerDevice, (JoyButton)i));
            if (move.IsZeroApprox() && pan.IsZeroApprox()
                && Input.GetJoyAxis(_controllerDevice, JoyAxis.TriggerLeft) < 0.1f
                && Input.GetJoyAxis(_controllerDevice, JoyAxis.TriggerRight) < 0.1f
                && !anyButton) _controllerAwaitNeutral = false;
            return;
        }
        if (_screen == "editor") _editor.Board.SetCursor(!ControllerUiMode, _editor.Selection);
        else _board.SetControllerCursor(!ControllerUiMode, _selected);
        if (ControllerUiMode) EnsureControllerFocus();
        else GetViewport().GuiReleaseFocus();
        var direction = move.IsZeroApprox() ? Vector2.Zero : move.Normalized();
        // UI navigation snaps to the dominant axis, with ties going vertical; for example (0.6,
        // 0.8) becomes (0, 1).
        if (ControllerUiMode && !direction.IsZeroApprox())
            direction = Mathf.Abs(direction.X) > Mathf.Abs(direction.Y)
                ? new Vector2(Math.Sign(direction.X), 0)
                : new Vector2(0, Math.Sign(direction.Y));
        // A new direction, or one more than about 41 degrees from the last (dot below 0.75), acts
        // at once and then waits 0.32 s. Holding the same direction repeats every 0.12 s, and
        // release resets both.
        _controllerRepeat -= delta;
        if (direction.IsZeroApprox()) { _controllerDirection = Vector2.Zero; _controllerRepeat = 0; }
        else if (_controllerDirection.IsZeroApprox() || direction.Dot(_controllerDirection) < 0.75f || _controllerRepeat <= 0)
        {
            var changed = _controllerDirection.IsZeroApprox() || direction.Dot(_controllerDirection) < 0.75f;
            _controllerDirection = direction;
            _controllerRepeat = changed ? 0.32 : 0.12;
            // The open field guide takes every step as vertical scrolling of 80 px.
            if (_fieldGuideScroll != null) _fieldGuideScroll.ScrollVertical += (int)(direction.Y * 80);
            else if (ControllerUiMode) NavigateControllerUi(direction);
            else if (_screen == "editor") _editor.Board.MoveCursor(direction);
            else _board.NavigateController(direction);
        }
        // The right stick and triggers drive the editor board when painting, the game board
        // outside panel mode or in Timewarp, and otherwise scroll the UI at up to 650 px per
        // second.
        if (!ControllerUiMode && _screen == "editor")
        {
            if (!pan.IsZeroApprox()) _editor.Board.PadPan(pan, (float)delta);
            if (Mathf.Abs(zoom) > 0.01f) _editor.Board.PadZoom(zoom, (float)delta);
        }
        else if (!ControllerUiMode || _timeline)
        {
            if (!pan.IsZeroApprox()) _board.PanController(pan, (float)delta);
            if (Mathf.Abs(zoom) > 0.01f) _board.ZoomController(zoom, (float)delta);
        }
        else if (Mathf.Abs(pan.Y) > 0.01f) ScrollControllerUi(pan.Y * (float)delta * 650);
        UpdateControllerEndTurn(delta);
        PositionControllerFocusRing();
        RememberControllerFocus();
    }

    /// <summary>
    /// Ends the turn after the right stick click is held 0.85 s. _controllerEndConsumed allows one
    /// result per press, and a hold that begins when acting is not allowed is consumed at once, so
    /// it cannot finish later.
    /// </summary>
    private void UpdateControllerEndTurn(double delta)
    {
        if (!Input.IsJoyButtonPressed(_controllerDevice, JoyButton.RightStick))
        { CancelControllerEndTurn(); return; }
        if (_controllerEndConsumed) return;
        if (ControllerUiMode || _screen != "game" || !CanAct())
        { _controllerEndConsumed = true; _controllerEndHeld = 0; return; }
        // Snapshot of turn, active player and, in multiplayer, room revision; single player uses
        // 0. If this or the Current object changes mid-hold, the press is aborted rather than
        // ending a different turn.
        var revision = $"{Current.TurnId}:{Current.ActivePlayer}:{(_multiplayer ? _network.Room?.Revision : 0)}";
        if (_controllerEndHeld == 0) { _controllerEndRevision = revision; _controllerEndState = Current; }
        if (revision != _controllerEndRevision || !ReferenceEquals(_controllerEndState, Current))
        { _controllerEndConsumed = true; _controllerEndHeld = 0; return; }
        _controllerEndHeld += delta;
        if (_controllerEndHeld >= 0.85) { _controllerEndConsumed = true; _controllerEndHeld = 0; EndTurn(); }
    }

    /// <summary>
    /// Resetting consumed lets a press still held start counting again on the next frame.
    /// </summary>
    private void CancelControllerEndTurn()
    {
        _controllerEndHeld = 0; _controllerEndConsumed = false; _controllerEndRevision = null;
        _controllerEndState = null;
    }

    private bool ControllerWindowOpen() => VisibleControllerWindow(_ui) is not null;

    /// <summary>
    /// Depth-first search over all children, including internal ones, returning the first visible
    /// Window. It does not look inside Windows, whether hidden or visible.
    /// </summary>
    private static Window? VisibleControllerWindow(Node node)
    {
        foreach (var child in node.GetChildren(true))
        {
            if (child is Window window)
            {
                if (window.Visible) return window;
                continue;
            }
            if (VisibleControllerWindow(child) is { } descendant) return descendant;
        }
        return null;
    }

    /// <summary>
    /// Losing app focus or pausing drops slider editing, motion, the end-turn hold and the cursors,
    /// and requires a neutral pad before input resumes.
    /// </summary>
    private void ControllerNotification(int what)
    {
        if (what == NotificationApplicationFocusOut || what == NotificationApplicationPaused)
        {
            EndControllerSliderEdit();
            _controllerAwaitNeutral = true;
            _controllerDirection = Vector2.Zero;
            CancelControllerEndTurn();
            HideControllerCursors();
        }
    }

    public override void _ExitTree()
    {
        Input.MouseMode = Input.MouseModeEnum.Visible;
        // The connection handler is removed only when _gameInitialized is set, and the icon
        // handler only while _controllerIcons is still a valid object.
        if (_gameInitialized) Input.JoyConnectionChanged -= ControllerConnectionChanged;
        if (GodotObject.IsInstanceValid(_controllerIcons))
            _controllerIcons.InputTypeChanged -= ControllerInputChanged;
    }

    /// <summary>
    /// Editing holds only while the slider is alive, in the tree, visible, editable, focused and
    /// inside the current scope; if any of these fails, editing ends without the field being
    /// cleared.
    /// </summary>
    private bool EditingControllerSlider => _controllerSlider != null
        && GodotObject.IsInstanceValid(_controllerSlider) && _controllerSlider.IsInsideTree()
        && !_controllerSlider.IsQueuedForDeletion() && _controllerSlider.IsVisibleInTree()
        && _controllerSlider.Editable && GetViewport().GuiGetFocusOwner() == _controllerSlider
        && ControllerScope.IsAncestorOf(_controllerSlider);

    /// <summary>
    /// Clearing direction and repeat makes the next stick input count as a fresh press.
    /// </summary>
    private void EndControllerSliderEdit()
    {
        _controllerSlider = null;
        _controllerPromptKey = "";
        _controllerDirection = Vector2.Zero;
        _controllerRepeat = 0;
    }

    /// <summary>
    /// Part of the prompt cache key, with layers checked in the same order as ControllerScope and
    /// ControllerBack.
    /// </summary>
    private string ControllerScopeKey => _screen +
        (_fieldGuide is not null ? "/guide" : _controllerOptions is not null ? "/options" : _controllerKeyboard is not null ? "/keyboard" :
         _decision is not null ? "/decision" : _resultOverlay is not null ? "/result" : "");

    /// <summary>
    /// The topmost open layer bounds focus, falling back to the whole _ui.
    /// </summary>
    private Control ControllerScope => _fieldGuide ?? _controllerOptions ?? _controllerKeyboard
        ?? _decision ?? _resultOverlay ?? _ui;

    /// <summary>
    /// The ring and hint bar ignore the mouse so they never block clicks. They sit at ZIndex 110
    /// and start hidden.
    /// </summary>
    private void BuildControllerOverlay()
    {
        _controllerFocusRing = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 110, Visible = false };
        _controllerFocusRing.AddThemeStyleboxOverride("panel", Ui.Ring(Ui.GoldHi, 2));
        _ui.AddChild(_controllerFocusRing);

        _controllerBar = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 110, Visible = false };
        _controllerBar.AddThemeStyleboxOverride("panel", Ui.Chamfer(Ui.Plate, 5, 8, 5, true));
        _ui.AddChild(_controllerBar);
        var bar = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        bar.AddThemeConstantOverride("separation", 0);
        _controllerBar.AddChild(bar);
        _controllerHints = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _controllerHints.AddThemeConstantOverride("h_separation", 12);
        _controllerHints.AddThemeConstantOverride("v_separation", 0);
        bar.AddChild(_controllerHints);
        _controllerHold = Label(bar, "", 10);
        _controllerHold.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// "auto" and any unrecognized value map to NONE.
    /// </summary>
    private ControllerSettings.Devices ControllerStyle =>
        _prefs.ControllerPrompts == "xbox" ? ControllerSettings.Devices.XBOXSERIES
        : _prefs.ControllerPrompts == "playstation" ? ControllerSettings.Devices.PS5
        : _prefs.ControllerPrompts == "nintendo" ? ControllerSettings.Devices.SWITCH
        : _prefs.ControllerPrompts == "steamdeck" ? ControllerSettings.Devices.STEAM_DECK
        : ControllerSettings.Devices.NONE;

    /// <summary>
    /// Rebuilds the hint icons only when the cache key changes, but refreshes the status line and
    /// bar placement on every call.
    /// </summary>
    private void UpdateControllerPrompts()
    {
        void Hint(string action, string text)
        {
            var hint = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            hint.AddThemeConstantOverride("separation", 4); _controllerHints.AddChild(hint);
            hint.AddChild(new TextureRect
            {
                Texture = _controllerIcons.ParsePath(action,
                    ControllerIcons.EInputType.CONTROLLER, _controllerDevice, ControllerStyle),
                CustomMinimumSize = new Vector2(25, 25), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });
            var label = Label(hint, text, 11);
            label.AutowrapMode = TextServer.AutowrapMode.Off;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.MouseFilter = Control.MouseFilterEnum.Ignore;
        }
        // Narrower than 900 units counts as compact and drops secondary hints.
        var compact = UiSize.X < 900;
        var editingSlider = EditingControllerSlider;
        var paintingEditor = _screen == "editor" && !ControllerUiMode ? _editor : null;
        // The key covers every input that changes the hint set: scope, mode, slider editing, width
        // class, device, prompt style and painting state.
        var key = $"{ControllerScopeKey}:{ControllerUiMode}:{editingSlider}:{compact}:{_controllerDevice}:{_prefs.ControllerPrompts}:{paintingEditor?.Painting}";
        if (key != _controllerPromptKey)
        {
            _controllerPromptKey = key;
            Clear(_controllerHints);
            Hint("pad_select", Loc.T(editingSlider ? "godot.game.controller.hint.done"
                : ControllerUiMode ? "godot.game.controller.hint.choose_edit"
                : paintingEditor?.Painting == true ? "godot.game.controller.hint.paint"
                : "godot.game.controller.hint.select_move"));
            Hint("pad_cancel", Loc.T(editingSlider ? "godot.game.controller.hint.done"
                : ControllerUiMode ? "godot.game.controller.hint.back"
                : "godot.game.controller.hint.cancel"));
            if (editingSlider) Hint("pad_navigate", Loc.T("godot.game.controller.hint.adjust"));
            else if (ControllerUiMode)
            {
                Hint("pad_navigate", Loc.T("godot.game.controller.hint.navigate"));
                Hint("pad_next", Loc.T(_timeline ? "godot.game.timewarp.next" : "godot.game.controller.hint.next_control"));
                if (!compact)
                {
                    Hint("pad_previous", Loc.T(_timeline ? "godot.game.timewarp.previous" : "godot.game.controller.hint.previous_control"));
                    Hint("pad_pan", Loc.T("godot.game.controller.hint.scroll"));
                }
                if ((_screen == "game" || _screen == "editor") && _decision == null
                    && _resultOverlay == null && _controllerKeyboard == null)
                    Hint("pad_panels", Loc.T("godot.game.controller.hint.board"));
            }
            else if (paintingEditor != null)
            {
                Hint("pad_next", Loc.T("godot.editor.brush"));
                Hint("pad_panels", Loc.T("godot.game.controller.hint.panels"));
                if (!compact) Hint("pad_undo", Loc.T("godot.game.controller.hint.undo"));
            }
            else
            {
                Hint("pad_build", Loc.T("godot.game.controller.hint.build"));
                Hint("pad_panels", Loc.T("godot.game.controller.hint.panels"));
                Hint("pad_menu", Loc.T("godot.game.controller.hint.menu"));
                if (!compact)
                {
                    Hint("pad_undo", Loc.T("godot.game.controller.hint.undo"));
                    Hint("pad_next", Loc.T("godot.game.controller.hint.next_ship"));
                    Hint("pad_end_turn", Loc.T("godot.game.controller.hint.hold_end_turn"));
                }
            }
        }
        // Hold progress is shown as a percent, e.g. 0.425 s held gives 0.425 / 0.85 * 100 = 50.
        _controllerHold.Text = _controllerEndHeld > 0
            ? Loc.T("godot.game.controller.end_turn_hold", Math.Min(100, (int)(_controllerEndHeld / 0.85 * 100)))
            : Loc.T(ControllerUiMode ? "godot.game.controller.help_ui" : "godot.game.controller.help_board");
        // Context is the brush label while painting, or in panel mode the focused control's
        // tooltip, unless it is a button whose text already shows.
        string? context = paintingEditor != null
            ? Loc.T("godot.editor.brush") + ": " + paintingEditor.BrushLabel
            : ControllerUiMode && GetViewport().GuiGetFocusOwner() is { TooltipText.Length: > 0 } focused
              && focused is not Button { Text.Length: > 0 }
                ? focused.TooltipText
                : null;
        // Slider editing overrides context, which overrides the compact bindings line; compact
        // mode still keeps hold progress.
        if (editingSlider) _controllerHold.Text = Loc.T("godot.game.controller.adjusting");
        else if (context != null) _controllerHold.Text = context;
        else if (compact) _controllerHold.Text = _controllerEndHeld > 0 ? _controllerHold.Text : Loc.T("godot.game.controller.bindings");
        // The bar is placed just below UiSize.Y, where the board's bottom inset reserves space,
        // and is at least 100 units wide.
        _controllerBar.Position = new Vector2(6, UiSize.Y + 2);
        _controllerBar.Size = new Vector2(Mathf.Max(100, UiSize.X - 12), 58);
    }

    private void ControllerSettingsUi(Node parent)
    {
        string[] styles = { "auto", "xbox", "playstation", "nintendo", "steamdeck" };
        var option = new OptionButton { CustomMinimumSize = new Vector2(0, 44) };
        foreach (var s in styles) option.AddItem(Loc.T($"godot.game.controller.style.{s}"));
        // A stored value not in the list gives index -1, which becomes 0, the "auto" entry.
        option.Selected = Math.Max(0, Array.IndexOf(styles, _prefs.ControllerPrompts));
        SettingRow(parent, Loc.T("godot.game.controller.prompts"), "", option);
        var preview = new VBoxContainer();
        preview.AddThemeConstantOverride("separation", 8);
        var icons = new HFlowContainer();
        icons.AddThemeConstantOverride("h_separation", 12); preview.AddChild(icons);
        void ShowPreview()
        {
            Clear(icons);
            // Same mapping as ControllerStyle, read from the stored preference so it follows a new
            // selection.
            var style = _prefs.ControllerPrompts == "xbox" ? ControllerSettings.Devices.XBOXSERIES
                : _prefs.ControllerPrompts == "playstation" ? ControllerSettings.Devices.PS5
                : _prefs.ControllerPrompts == "nintendo" ? ControllerSettings.Devices.SWITCH
                : _prefs.ControllerPrompts == "steamdeck" ? ControllerSettings.Devices.STEAM_DECK
                : ControllerSettings.Devices.NONE;
            foreach (var action in new[] { "pad_select", "pad_cancel", "pad_undo", "pad_center", "pad_panels" })
                icons.AddChild(new TextureRect
                {
                    Texture = _controllerIcons.ParsePath(action,
                        ControllerIcons.EInputType.CONTROLLER, _controllerDevice, style),
                    CustomMinimumSize = new Vector2(56, 56),
                    ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    TooltipText = action.Replace('_', ' '), });
        }
        // A choice is saved immediately, and clearing the prompt key makes the hint bar pick up
        // the new icon style.
        option.ItemSelected += index =>
        {
            _prefs.ControllerPrompts = styles[(int)index]; _storage.SavePreferences(_prefs); _controllerPromptKey = "";
            ShowPreview();
        };
        ShowPreview();
        Label(preview, "Controller: left stick / D-pad navigates; right stick pans or scrolls; triggers zoom.\n" +
            "Select a slider to adjust it with left / right. Select or Cancel finishes editing.\n" +
            "Bottom face button selects; right cancels; left opens Build; top undoes.\nShoulders cycle ready ships " +
            "on the board, controls in menus, or Timewarp moments.\nView / Select switches board and panels. " +
            "Menu / Start opens the game menu.\nClick left stick to center. Hold right stick click for 0.85 seconds " +
            "to end turn.\nSelect a text field to open the on-screen keyboard. Prompt style changes icons, not button positions.",
            12).Modulate = Ui.Muted;
        var box = new PanelContainer(); box.AddThemeStyleboxOverride("panel", Ui.Chamfer(Ui.Plate2, 5, 15, 13, true));
        box.AddChild(preview); parent.AddChild(box);
    }
}
