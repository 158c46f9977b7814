/*
 * Handles in-game interaction for the main node: importing a map file, sizing and moderating the
 * window, settings and language controls, and the play loop. A cell click goes through SelectCell,
 * which either builds a GameAction checked by Core.GameEngine and sends it through Command, or
 * changes the selection and re-marks targets. Present then redraws from Current, reusing cached
 * positions when it can. CanAct is the shared gate: every command path checks it, so overlays,
 * turn ownership and network state block input in one place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Contracts = Selmeza.Contracts;
using Core = Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main
{
  void ImportMap()
  {
    // The native dialog is used only while no controller is active; the filter admits .json and
    // .konkr files.
    var dialog = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenFile, Access = FileDialog.AccessEnum.Filesystem, Filters = new[] { $"*.json, *.konkr ; {Core.Loc.T("godot.main.import.filter")}" }, UseNativeDialog = !_controllerActive, Theme = _ui.Theme };
    _ui.AddChild(dialog);
    // The size is checked before reading, so files over 8 MiB (8,388,608 bytes) are rejected
    // without loading. The file name without extension is passed to MapExchange.Import, and the
    // dialog is queued for freeing after the Guard call.
    dialog.FileSelected += path => { Guard(() => { var info = new FileInfo(path); if (info.Length > 8 * 1024 * 1024) throw new IOException(Core.Loc.T("godot.main.import.too_large")); Start(MapExchange.Import(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path))); }); dialog.QueueFree(); };
    // Cancelling frees the dialog as well, so both outcomes release it.
    dialog.Canceled += dialog.QueueFree;
    dialog.PopupCenteredRatio(.75f);
  }

  void ApplyResolution()
  {
    var os = OS.GetName();
    // Only a plain window on desktop is resized; fullscreen and borderless sizes come from the
    // screen itself.
    if (os == "Android" || os == "iOS" || CurrentWindowMode() != "windowed") return;
    var window = GetTree().Root;
    var target = window.Size;
    var parts = _prefs.Resolution.Split('x');
    // The preference is parsed as "WIDTHxHEIGHT": "1280x720" gives (1280, 720), while "abc" or
    // "0x720" keeps the current window size as the target.
    if (parts.Length == 2 && int.TryParse(parts[0], out var width) && int.TryParse(parts[1], out var height) && width > 0 && height > 0) target = new Vector2I(width, height);
    var usable = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
    // A screen that reports no usable area leaves the window untouched.
    if (usable.Size.X <= 0 || usable.Size.Y <= 0) return;
    var chrome = DisplayServer.WindowGetSizeWithDecorations() - window.Size;
    // The margin is the real decoration size but at least 32 px wide and 64 px tall.
    var margin = new Vector2I(Math.Max(32, chrome.X), Math.Max(64, chrome.Y));
    var available = new Vector2I(Math.Max(1, usable.Size.X - margin.X), Math.Max(1, usable.Size.Y - margin.Y));
    // The ratio is capped at 1, so the window only shrinks to fit. With usable 1920x1040 and a
    // margin of (32, 64), available is 1888x976; a 2560x1440 target gives min(0.7375, 0.6778) =
    // 0.6778, so the window becomes 1735x976.
    var ratio = Mathf.Min(1, Mathf.Min((float)available.X / target.X, (float)available.Y / target.Y));
    window.Size = new Vector2I(Math.Max(1, (int)(target.X * ratio)), Math.Max(1, (int)(target.Y * ratio)));
    // Centres the resized window inside the usable rectangle.
    window.Position = usable.Position + (usable.Size - window.Size) / 2;
  }

  string CurrentWindowMode()
  {
    var window = GetTree().Root;
    // The returned strings match the cases ApplyWindowMode switches on.
    return window.Mode is Window.ModeEnum.Fullscreen or Window.ModeEnum.ExclusiveFullscreen ? "fullscreen" : window.Borderless ? "borderless" : "windowed";
  }

  void ApplyWindowMode(string mode)
  {
    var os = OS.GetName();
    // An empty mode is a no-op, as are mobile platforms.
    if (os == "Android" || os == "iOS" || mode.Length == 0) return;
    var window = GetTree().Root;
    switch (mode)
    {
      case "fullscreen":
        window.Borderless = false;
        window.Mode = Window.ModeEnum.Fullscreen;
        break;
      case "borderless":
        {
          // Borderless mode covers the whole current screen; on Windows the height is one pixel
          // more than the screen.
          var screen = DisplayServer.WindowGetCurrentScreen();
          window.Mode = Window.ModeEnum.Windowed;
          window.Borderless = true;
          window.Position = DisplayServer.ScreenGetPosition(screen);
          window.Size = DisplayServer.ScreenGetSize(screen) + new Vector2I(0, OS.GetName() == "Windows" ? 1 : 0);
          break;
        }
      // Any other string, including "windowed", restores a decorated window. Mode and Borderless
      // must be set first, because ApplyResolution returns early unless CurrentWindowMode reports
      // "windowed".
      default:
        window.Mode = Window.ModeEnum.Windowed;
        window.Borderless = false;
        ApplyResolution();
        break;
    }
  }

  void SettingsHeader()
  {
    Clear(_selectionHeader);
    // The back link names the main menu or the game menu, depending on where settings were opened
    // from.
    BackLink(_selectionHeader, Core.Loc.T(_menu ? "godot.main.menu.main" : "godot.main.menu.game"), CloseSettings);
  }

  static Button BackLink(Node parent, string text, Action action)
  {
    // Hover and pressed styles are transparent, so the link shows only its icon and text, and
    // focus keeps the normal colour.
    var button = Ui.Style(new Button { Text = text, Icon = Ui.Glyph("ArrowLeft"), CustomMinimumSize = new Vector2(0, 40), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin, MouseDefaultCursorShape = Control.CursorShape.PointingHand }, Ui.Tone.Icon);
    button.AddThemeStyleboxOverride("hover", Ui.Flat(Colors.Transparent, 0));
    button.AddThemeStyleboxOverride("pressed", Ui.Flat(Colors.Transparent, 0));
    button.AddThemeFontSizeOverride("font_size", 16);
    button.AddThemeConstantOverride("icon_max_width", 17);
    button.AddThemeConstantOverride("h_separation", 9);
    foreach (var key in new[] { "font_color", "font_focus_color", "icon_normal_color", "icon_focus_color" }) button.AddThemeColorOverride(key, new Color("C4D0CE"));
    button.Pressed += action;
    parent.AddChild(button);
    return button;
  }

  void LanguageChoice(Node parent, bool showLabel = true)
  {
    var row = new HBoxContainer();
    row.AddThemeConstantOverride("separation", 12);
    parent.AddChild(row);
    if (showLabel) Label(row, Core.Loc.T("locale.label"), 12).VerticalAlignment = VerticalAlignment.Center;
    row.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
    var language = new OptionButton { CustomMinimumSize = new Vector2(120, 44), TooltipText = Core.Loc.T("locale.label") };
    foreach (var locale in Core.Loc.Locales) language.AddItem(Core.Loc.T($"locale.{locale}"));
    // The saved locale is normalized first; an unknown one gives IndexOf = -1, which Math.Max
    // turns into the first locale.
    language.Selected = Math.Max(0, Core.Loc.Locales.ToList().IndexOf(Core.Loc.Normalize(_prefs.Locale)));
    row.AddChild(language);
    // Items were added in Locales order, so the index maps straight back to a locale. The refresh
    // is deferred so the rebuild, which replaces this control, runs after the signal handler
    // returns.
    language.ItemSelected += i => { _prefs.Locale = Core.Loc.Locales[(int)i]; _storage.SavePreferences(_prefs); I18n.Apply(_prefs.Locale); Callable.From(RefreshLanguage).CallDeferred(); };
  }

  void RefreshLanguage()
  {
    // The screen is read before Present runs, so the screen rebuilt is the one shown when the
    // language changed.
    var screen = _screen;
    // Dropping the cached state, room key, derived view and prompt key forces Present to rebuild
    // everything under the new locale.
    _presentedBoardState = null;
    _presentedRoomKey = null;
    _derivedState = null;
    _commandContext = null;
    _controllerPromptKey = "";
    if (Current is not null) Present();
    if (screen == "menu") ShowMenu();
    else if (screen == "settings") ShowSettings();
  }

  void CloseSettings()
  {
    // Preferences are saved, and in a local game with a state the player is renamed to match.
    // Multiplayer names are not touched here.
    Guard(() => { _storage.SavePreferences(_prefs); if (!_multiplayer && _local.State is not null) _local.Rename(_prefs.PlayerName); });
    if (_menu) ShowMenu();
    else { EnterGame(); ShowGameMenu(); }
  }

  void Toggle(string text, bool value, Action<bool> changed)
  {
    var row = new CheckButton { Text = text, ButtonPressed = value };
    row.Toggled += changed.Invoke;
    _panel.AddChild(row);
  }

  // Commands are legal only while this seat can act, no overlay owns input, and the core is idle.
  bool CanAct()
  {
    // Any open overlay, the menu, the timeline, or a screen other than the game blocks commands.
    if (_ageWindow is not null || _screen != "game" || _menu || _timeline || _resultOverlay is not null || _decision is not null || _controllerKeyboard is not null) return false;
    // A finished game or a completed tutorial accepts no further commands.
    if (Current is not { Winner: null } state || state.Tutorial?.Completed == true) return false;
    if (!_multiplayer) return _local.State!.Players[state.ActivePlayer].Kind == "human" && !_local.Planning;
    // Online, the client must be connected with no pending request, hold the active seat, and the
    // room clock must be running on a human turn.
    return _network.Connected && !_network.Pending && _network.MySeat == state.ActivePlayer && _network.Room?.Clock.Paused == false && _network.Room.Clock.TurnOwner == "human";
  }

  Core.GameAction TargetAction(string target)
  {
    return new Core.GameAction { Type = _tool, From = _selected, To = target, ProvinceId = _province, Level = _level };
  }

  void MarkTargets()
  {
    if (Current is not { } state) return;
    var view = Derived(state);
    IEnumerable<string> targets = [];
    // The map is reset on every call, so SelectCell only sees sources from the latest marking.
    _moveSources = new Dictionary<string, string>();
    if (CanAct())
    {
      // The cache key joins tool, province, selection and level, e.g. "move:p3:t12:1".
      var key = $"{_tool}:{_province}:{_selected}:{_level}";
      if (_tool == "move" && _province is not null)
      {
        // MoveSources maps each reachable tile to the tile the unit would move from, and the
        // result is cached under the key.
        if (!_targetCache.TryGetValue(key, out _moveSources)) _targetCache[key] = _moveSources = Core.GameEngine.MoveSources(state, _province, _selected);
        var own = view.Provinces.Find(p => p.Id == _province)?.TileIds.ToHashSet() ?? [];
        // Tiles already inside the selected province are not highlighted as move targets.
        targets = _moveSources.Keys.Where(id => !own.Contains(id)).ToArray();
      }
      else if (_tool != "move" && (_province is not null || _tool == "land"))
      {
        // The land tool may run with no province, in which case an empty province id is passed.
        if (!_deploymentCache.TryGetValue(key, out var deploymentTargets)) _deploymentCache[key] = deploymentTargets = Core.GameEngine.LegalDeployments(state, _province ?? "", _level, _tool).ToArray();
        targets = deploymentTargets;
      }
    }
    var visibleTargets = targets.ToHashSet();
    var focus = view.Tutorial?.Action;
    _board.Mark(_selected, visibleTargets, _prefs.ShowDefense, view.Tutorial?.Highlights, focus?.From, focus?.To);
    // The details panel gets only the move sources whose targets are visible.
    _board.Details(state, view, Viewer, _selected, _moveSources.Where(p => visibleTargets.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value));
  }

  void SelectCell(string id)
  {
    // These are the same overlay checks as CanAct, but selection still works when it is not this
    // seat's turn.
    if (_menu || _timeline || _screen != "game" || _resultOverlay is not null || _decision is not null || _controllerKeyboard is not null || Current is not { } state) return;
    // An action is tried when something is selected or the land tool is active. Clicking the
    // selected tile again in move mode falls through to reselecting it.
    if (CanAct() && (_selected is not null || _tool == "land") && !(_tool == "move" && id == _selected))
    {
      var action = TargetAction(id);
      // For moves, From becomes the source tile recorded by MarkTargets, not the clicked
      // selection.
      if (_tool == "move" && _moveSources.TryGetValue(id, out var source)) action.From = source;
      var error = Core.GameEngine.ActionError(state, state.ActivePlayer, action);
      if (error is null)
      {
        // After a successful deployment, the tool returns to move at level 1.
        var wasDeployment = _tool != "move";
        Command(action);
        if (wasDeployment)
        {
          _tool = "move";
          _level = 1;
          MarkTargets();
          ShowCommands();
        }
        return;
      }
      else if (_tool != "move") Notify(error);
    }
    // A click on a tile that the engine can reach from a single obvious source issues that move
    // directly.
    if (CanAct() && _tool == "move" && Core.GameEngine.AutoMoveSource(state, id) is { } moveFrom) { Command(new Core.GameAction { Type = "move", From = moveFrom, To = id }); return; }
    var previousProvince = Core.GameEngine.ProvinceAt(state, _selected ?? "")?.Id;
    var previousTool = _tool;
    _selected = id;
    var province = Core.GameEngine.ProvinceAt(state, id);
    // A province is kept only when the viewer owns it, so deployment tools are offered only for
    // one's own provinces.
    _province = province?.Owner == Viewer ? province.Id : null;
    _tool = "move";
    // Reselecting in the same province with the move tool just re-marks targets; anything else
    // rebuilds the command panel.
    if (previousTool == "move" && previousProvince == province?.Id) MarkTargets();
    else ShowCommands();
  }

  void Command(Core.GameAction action)
  {
    // tutorialContinue bypasses CanAct. Online, undo is sent as its own message type with no
    // action attached, and the panel is refreshed at once while the reply is pending.
    Guard(() => { if (!CanAct() && action.Type != "tutorialContinue") return; if (_multiplayer) { _network.Send(new Contracts.ClientMessage { Type = action.Type == "undo" ? "undo" : "action", Action = action.Type == "undo" ? null : action }); ShowCommands(); } else _local.Dispatch(action); });
  }

  void Confirm(string text, Action accepted, string? title = null, string? confirmLabel = null, string cancelLabel = null, Action? declined = null)
  {
    title ??= Core.Loc.T("godot.main.confirm.title");
    confirmLabel ??= Core.Loc.T("godot.main.confirm.accept");
    cancelLabel ??= Core.Loc.T("godot.main.confirm.cancel");
    var box = DecisionBox(18);
    Picture(box, "res://Assets/UI/Target.svg", new Vector2(28, 28)).SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
    var heading = Label(box, title, 32);
    heading.AddThemeFontOverride("font", Serif);
    heading.HorizontalAlignment = HorizontalAlignment.Center;
    var body = Label(box, text, 13);
    body.CustomMinimumSize = new Vector2(Mathf.Min(374, UiSize.X - 88), 0);
    body.HorizontalAlignment = HorizontalAlignment.Center;
    body.Modulate = BoardView.Muted;
    var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
    actions.AddThemeConstantOverride("separation", 10);
    box.AddChild(actions);
    // The cancel button takes focus by default. Each button closes the decision before running its
    // callback.
    Button(actions, cancelLabel, () => { CloseDecision(); declined?.Invoke(); }, false).GrabFocus();
    GoldButton(actions, confirmLabel, () => { CloseDecision(); accepted(); }, false);
  }

  void CloseDecision()
  {
    _decision?.QueueFree();
    _decision = null;
  }

  void EndTurn()
  {
    if (!CanAct() || Current is not { } state) return;
    // Outside the tutorial, ending the turn with actionable provinces left asks for confirmation
    // and shows their count.
    if (state.Tutorial is null && Derived(state).ActionableProvinceIds.Count > 0)
      Confirm(Core.Loc.T("godot.main.end_turn.orders_remain", Derived(state).ActionableProvinceIds.Count), () => Command(new Core.GameAction { Type = "endTurn" }), Core.Loc.T("godot.main.end_turn.orders_title"), Core.Loc.T("godot.main.end_turn.anyway"), Core.Loc.T("godot.main.end_turn.keep_planning"));
    else Command(new Core.GameAction { Type = "endTurn" });
  }

  void Present(Core.GameAction? action = null, bool fit = false)
  {
    if (Current is not { } state) return;
    // After a move onto the player's own tile, the selection follows the unit; the local seat is
    // always 0.
    if (!_timeline && action?.Type == "move" && action.To is { } selected && state.Tiles.GetValueOrDefault(selected)?.Owner == (_multiplayer ? _network.MySeat : 0)) { _selected = selected; _province = Core.GameEngine.ProvinceAt(state, selected)?.Id; }
    if (!_timeline && action?.ProvinceId is not null && _selected is not null) _province = Core.GameEngine.ProvinceAt(state, _selected) is { } province && province.Owner == Viewer ? province.Id : null;
    if (!_timeline && action?.Type == "undo")
    {
      // If an undo leaves the selection off the player's own tiles, it falls back to the first
      // town the player owns, or to nothing.
      if (_selected is null || state.Tiles.GetValueOrDefault(_selected)?.Owner != (_multiplayer ? _network.MySeat : 0))
      {
        _selected = state.Tiles.Values.FirstOrDefault(t => t.Owner == (_multiplayer ? _network.MySeat : 0) && t.Building == "town")?.Id;
        _province = _selected is null ? null : Core.GameEngine.ProvinceAt(state, _selected)?.Id;
      }
    }
    AcceptedCue(action, state);
    _board.ReducedMotion = _prefs.ReducedMotion;
    var timer = Stopwatch.StartNew();
    // Online, the key is address/room/revision. The position is recomputed when the room key
    // changes, or, in a local game, when a new state object arrives. A new state with the same
    // room revision only updates the reference.
    var roomKey = _multiplayer && _network.Room is { } room ? $"{_network.Address}/{room.Id}/{room.Revision}" : null;
    if (!ReferenceEquals(_presentedBoardState, state) || roomKey != _presentedRoomKey)
    {
      _presentedBoardState = state;
      if (roomKey is null || roomKey != _presentedRoomKey) _presentedPosition = CoreSession.Present(state, Derived(state));
      _presentedRoomKey = roomKey;
    }
    // Animation runs only for a fresh action that is not undo or tutorialContinue, outside the
    // timeline and without reduced motion.
    _board.ShowPosition(_presentedPosition, fit, !_timeline && !_prefs.ReducedMotion && action is not null and not { Type: "undo" or "tutorialContinue" });
    _lastPresentMs = timer.Elapsed.TotalMilliseconds;
    if (action?.Type == "move" && action.From is { } from && action.To is { } to) _board.AnimateMove(from, to, _prefs.ReducedMotion);
    if (!_menu && !_timeline && (_screen == "game" || state.Winner is not null || state.Tutorial?.Completed == true)) ShowCommands();
    OfferSurrender(state);
    UpdateTooltip(_hoveredTile);
  }

  void OfferSurrender(Core.GameState state)
  {
    // Offered only in local games, at most once per TurnId, and only when the viewer can act.
    if (_multiplayer || state.SurrenderOffer is not { } offeringPlayer || _surrenderOfferShown == state.TurnId || !CanAct()) return;
    _surrenderOfferShown = state.TurnId;
    var offeringNames = state.Players.Where(p => p.Id != Viewer && !Core.GameEngine.IsTeammate(state, Viewer, p.Id) && Core.GameEngine.IsAlive(state, p.Id)).Select(p => p.Name).ToList();
    // With more than one living opponent outside the viewer's team, the title names all of them;
    // otherwise it names the offering player.
    var title = offeringNames.Count > 1
      ? Core.Loc.T("godot.game.surrender_offer.title_all", string.Join(", ", offeringNames))
      : Core.Loc.T("godot.game.surrender_offer.title", state.Players[offeringPlayer].Name);
    Confirm(
      Core.Loc.T("godot.game.surrender_offer.body"),
      () => Command(new Core.GameAction { Type = "acceptSurrender" }),
      title,
      Core.Loc.T("godot.game.surrender_offer.accept"),
      Core.Loc.T("godot.game.surrender_offer.play_on"),
      () => Command(new Core.GameAction { Type = "declineSurrender" }));
  }

  void ShowRoster()
  {
    if (Current is not { } state) return;
    Heading(Core.Loc.T("godot.main.roster.title"));
    foreach (var player in state.Players)
    {
      var stats = Core.GameEngine.PlayerStats(state, player.Id);
      var title = Label(_panel, player.Team is { } team ? Core.Loc.T("godot.main.roster.player_team", player.Name, team) : player.Name, 20);
      title.Modulate = BoardView.OwnerColor(player.Id);
      // Net income uses "+0;-0;0": 5 gives "+5", -3 gives "-3", and 0 gives "0".
      Label(_panel, Core.Loc.T("godot.main.roster.stats", stats.Land, stats.Towns, stats.Units, stats.Gold, (stats.Income - stats.Upkeep).ToString("+0;-0;0")), 14);
      // Attitudes are read from this seat's row of the diplomacy table; a client without a seat
      // reads seat 0.
      var myId = _multiplayer ? _network.MySeat ?? 0 : 0;
      var attitude = Derived(state).Diplomacy.GetValueOrDefault(myId)?.GetValueOrDefault(player.Id);
      if (attitude is not null) Label(_panel, $"{attitude.Label}\n{attitude.Quote}", 14);
    }
    Button(_panel, Core.Loc.T("godot.main.return_to_command"), ShowCommands);
  }
}
