/*
 * Runs the main node's per-frame loop, keyboard shortcuts, app lifecycle notifications,
 * command-line screenshot capture, map-server requests and the multiplayer turn HUD. Each frame,
 * _Process updates controller and music, keeps the identity token fresh, ticks the local game,
 * flushes deferred saves and command rebuilds, advances timeline playback and refreshes clocks.
 * Low-processor mode is switched off by DrawContinuously and back on by _Process once the deadline
 * passes. Map calls go through MapRequest, which sends via _network to MapHome with a token from
 * ProfileSession. Derived caches one presentation snapshot per state object and clears the target
 * and deployment caches whenever the state changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;
using FileAccess = Godot.FileAccess;
namespace Selmeza.Native;

public partial class Main : Node2D
{
    /// <summary>
    /// Detects changes by reference: only a Session object different from the last one written
    /// causes a write. Multiplayer sessions are never saved here.
    /// </summary>
    private void Save()
    {
        if (_saving || _multiplayer || _local.Session is null || _savedSession == _local.Session) return;
        try
        {
            // The flag blocks re-entry, and the finally block clears it even when the write
            // throws. Only IO and permission errors are turned into a notice; any other exception
            // still propagates.
            _saving = true;
            _storage.Write(SaveFile, JsonSerializer.Serialize(_local.Session, CoreJsonContext.Default.GameSession));
            // Recorded only after a successful write, so after a failed write the next call tries
            // again.
            _savedSession = _local.Session;
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException) { Notify(Loc.T("godot.main.error.save_failed", caught.Message)); }
        finally { _saving = false; }
    }
    private void Chime() => PlayCue("endTurn");
    /// <summary>
    /// Only ever extends the deadline. For example, with a deadline of 5000 ms, a clock of 3000 and
    /// 1500 requested, the deadline stays 5000.
    /// </summary>
    private void DrawContinuously(ulong milliseconds = 1500)
    {
        _continuousDrawUntilMs = Math.Max(_continuousDrawUntilMs, Time.GetTicksMsec() + milliseconds); OS.LowProcessorUsageMode = false;
    }
    public override void _Process(double delta)
    {
        if (!_gameInitialized) return;
        // Once the continuous-draw window has passed, the engine goes back to redrawing only on
        // change.
        if (!OS.LowProcessorUsageMode && Time.GetTicksMsec() >= _continuousDrawUntilMs) OS.LowProcessorUsageMode = true;
        // Music is silent if any mute flag is set or the age band is "under13". Otherwise the
        // volume is the product of master and music volume, e.g. 0.8 * 0.5 = 0.4.
        UpdateController(delta); _music.Volume = _prefs.Muted || _prefs.MusicMuted || _prefs.AgeBand == "under13" ? 0 : _prefs.Volume * _prefs.MusicVolume;
        // Platform callbacks are held back while an operation is busy.
        _music.SetTracks(_menu ? Music.MenuTracks : Music.GameTracks); if (!_operationBusy) _platform.PumpCallbacks();
        if (_zoomLabel is not null && GodotObject.IsInstanceValid(_zoomLabel))
        {
            // Percentage relative to interface scale, e.g. Zoom 1.5 with InterfaceScale 1.25 gives
            // "120%". The label is assigned only when its text changes.
            var value = $"{Mathf.RoundToInt(_board.Zoom / InterfaceScale * 100)}%";
            if (_zoomLabel.Text != value) _zoomLabel.Text = value;
        }
        // Each pending frame runs one Layout, so a count of 3 lays out on the next three frames.
        if (_layoutFrames > 0) { _layoutFrames--; Layout(); }
        if (_focusRing is not null && _focusTarget is not null && _screen == "game") PositionFocusRing();
        // The countdown runs every frame. After a refresh starts it is set to 30, so expiry is
        // checked again at most every 30 seconds.
        _identityRefreshIn -= delta;
        if (_multiplayer && !_operationBusy && !_refreshingIdentity && _identityRefreshIn <= 0)
        {
            var current = _identity;
            // Refreshes once the token has less than 90 seconds of life left. Unix seconds are
            // used on both sides of the comparison.
            if (current is not null && current.ExpiresAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 90)
            {
                // The flag stops a second refresh from starting while one is still awaiting
                // Authenticate.
                _refreshingIdentity = true;
                _identityRefreshIn = 30;
                Async(async () =>
                {
                    try
                    {
                        await Authenticate(_prefs.ServerAddress, _prefs.PlayerName);
                        // Hands the new token to the network layer so later room traffic uses it.
                        _network.UpdateIdentity(_token);
                    }
                    finally
                    {
                        // Cleared even if authentication throws, so a failed attempt is retried
                        // after the 30-second wait.
                        _refreshingIdentity = false;
                    }
                });
            }
        }

        // Worst frame time during bot planning, in milliseconds. It is reported by Capture.
        if (_local.Planning) _maxPlanningFrameMs = Math.Max(_maxPlanningFrameMs, delta * 1000);
        // The local simulation advances only in a single-player game with no age window, no menu
        // and no timeline open.
        if (_ageWindow is null && !_menu && !_multiplayer && !_timeline)
            _local.Tick(delta, _prefs.ReducedMotion, _prefs.FastRivalTurns);
        // A pending save fires at its due time, or at once when the menu is up. The timer is
        // cleared before Save so it fires once.
        if (_saveDueMs > 0 && (_menu || Time.GetTicksMsec() >= _saveDueMs)) { _saveDueMs = 0; Save(); }
        // Leaving the game screen drops a pending command rebuild rather than running it
        // off-screen.
        if (_commandsDeferred && (_menu || _timeline || _screen != "game")) _commandsDeferred = false;
        // The rebuild waits until bots are idle, or at most 500 ms after _commandsBuiltAt.
        if (_commandsDeferred && (!_local.BotsActive || Time.GetTicksMsec() >= _commandsBuiltAt + 500)) ShowCommands();
        if (_ageWindow is null && _playing && _timeline)
        {
            _playTime += delta;
            // Playback steps one moment per _playPace seconds. Resetting to 0 drops any overshoot,
            // and past the last moment playback stops and the controls are updated.
            if (_playTime > _playPace)
            {
                _playTime = 0;
                var next = TimewarpOrdinal + 1;
                if (next < _timewarpMoments.Count) Seek(_timewarpMoments[next].Index); else { _playing = false; UpdateTimewarpControls(); }
            }
        }
        _clockTick += delta;
        // The counter resets only when this branch runs, so turn and room clocks refresh at most
        // twice a second. After leaving the menu they refresh on the first eligible frame.
        if (_clockTick > 0.5 && Current is { } stateForClock && !_menu)
        {
            _clockTick = 0;
            UpdateTurnLabel(stateForClock);
            UpdateRoomClock();
        }
    }
    public override void _UnhandledKeyInput(InputEvent input)
    {
        // Only fresh presses count; held-key repeats are ignored.
        if (!_gameInitialized || _ageWindow is not null || input is not InputEventKey { Pressed: true, Echo: false } key) return;
        // Modal layers are checked in priority order: field guide, controller keyboard, decision.
        // Each one swallows every key, and Escape closes it.
        if (_fieldGuide is not null)
        {
            if (key.Keycode == Key.Escape) CloseFieldGuide();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_controllerKeyboard is not null)
        {
            if (key.Keycode == Key.Escape) CloseControllerKeyboard();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_decision is not null)
        {
            if (key.Keycode == Key.Escape) CloseDecision();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_resultOverlay is not null)
        {
            // On the result overlay, Escape frees it and returns to the menu. Other keys return
            // without being marked handled.
            if (key.Keycode == Key.Escape) { _resultOverlay.QueueFree(); _resultOverlay = null; ShowMenu(); }
            return;
        }
        // Off the game screen only F1, F2, F6, F11, F12 and Escape get through.
        if (_screen != "game" && key.Keycode is not (Key.F6 or Key.Escape or Key.F11 or Key.F12 or >= Key.F1 and <= Key.F2)) return;
        switch (key.Keycode)
        {
            // Keys 1 to 4 map to recruit levels 1 to 4; ChooseBuild checks the province and its gold.
            case >= Key.Key1 and <= Key.Key4: ChooseBuild("recruit", 1 + (int)(key.Keycode - Key.Key1)); break;
            case Key.Key5: ChooseBuild("tower", 1); break;
            case Key.F6: _board.Fit(); break;
            case Key.Space when _timeline: ToggleTimewarpPlayback(); break;
            case Key.F11:
                // Toggles between windowed and fullscreen and persists the choice. An open
                // settings screen is rebuilt so it shows the new mode.
                _prefs.WindowMode = CurrentWindowMode() == "windowed" ? "fullscreen" : "windowed";
                ApplyWindowMode(_prefs.WindowMode);
                _storage.SavePreferences(_prefs);
                if (_screen == "settings") ShowSettings();
                break;
            case Key.F12: Capture(ProjectSettings.GlobalizePath("user://capture.png")); break;
            // Undo needs history: the room's undo depth in multiplayer, otherwise the local
            // history count. A missing room or session gives null, and null compared with 0 is
            // false.
            case Key.Z when (_multiplayer ? _network.Room?.UndoDepth : _local.Session?.History.Count) > 0: Command(new GameAction { Type = "undo" }); break;
            // Enter first cuts bot delays short when it can; only otherwise does it end the turn.
            case Key.Enter: if (CanSkip) SkipBotDelays(); else EndTurn(); break;
            case Key.Escape:
                // Escape backs out one layer: settings, then open chat, timeline, a menu
                // sub-screen, then selection or a non-move tool, then the game menu. An active
                // game shown on another screen returns to the game.
                if (_screen == "settings") CloseSettings();
                else if (_roomChatOpen && _screen == "game") ShowChat();
                else if (_timeline) LeaveTimeline();
                else if (_menu && _screen != "menu") ShowMenu();
                else if (!_menu && Current is not null && _screen == "game")
                    if (_selected is not null || _tool != "move") ClearSelection(); else ShowGameMenu();
                else if (!_menu && Current is not null) EnterGame();
                else ShowMenu();
                break;
        }
    }
    public override void _Notification(int what)
    {
        if (!_gameInitialized) return;
        ControllerNotification(what);
        // Session and preferences are written before quitting so nothing in memory is lost.
        if (what == NotificationWMCloseRequest)
        {
            Save();
            _storage.SavePreferences(_prefs);
            GetTree().Quit(0);
        }
        if (what == NotificationApplicationPaused)
        {
            // Pausing saves, stops timeline playback and freezes the local simulation. Resume
            // re-enables it only under the same conditions _Process uses for ticking.
            Save();
            _playing = false;
            _local.SetEnabled(false);
        }
        // Pause or focus loss also queues an immediate save upload when a local session exists.
        if ((what == NotificationApplicationPaused || what == NotificationApplicationFocusOut) && IsInsideTree() && _local.Session is not null) RequestSaveUpload(0, false);
        if (what == NotificationApplicationResumed && _ageWindow is null && !_menu && !_multiplayer && !_timeline) _local.SetEnabled(true);
        if (what == NotificationApplicationResumed) RefreshResponsiveLayout();
        // On resume or focus-in, 1.5 s of continuous drawing lets the UI catch up, and a profile
        // sync is requested.
        if (what == NotificationApplicationResumed || what == NotificationApplicationFocusIn) DrawContinuously(1500);
        if ((what == NotificationApplicationResumed || what == NotificationApplicationFocusIn) && IsInsideTree()) RequestProfileSync(0);
    }
    /// <summary>
    /// Driven by command-line user args: it may start a board or continue, open a screen, apply HUD
    /// steps one frame at a time, wait, then save the viewport as PNG with JSON sidecars and a
    /// metrics line.
    /// </summary>
    private async void Capture(string path)
    {
        if (OS.GetCmdlineUserArgs().Contains("--board") && _local.State is null)
        {
            // Each slice skips its prefix, e.g. "--map=" is 6 characters. Defaults are map and
            // seed "greenreach" and 12 percent forest.
            var map = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--map="))?[6..] ?? "greenreach";
            var seed = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--seed="))?[7..] ?? "greenreach";
            var forest = int.TryParse(OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--forest="))?[9..], out var requested) ? requested : 12;
            Start(new GameOptions { Map = map, Seed = seed, ForestPercent = forest }, false);
        }
        if (OS.GetCmdlineUserArgs().Contains("--continue") && _local.State is null) Continue();
        var screen = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--screen="))?[9..];
        if (screen == "atlas") ShowAtlas(); else if (screen == "generator") ShowGenerator(); else if (screen == "timeline") ShowTimeline(); else if (screen == "settings") ShowSettings(); else if (screen == "multiplayer") ShowMultiplayer();
        // Waits for a drawn frame so the screen chosen above is rendered before the HUD steps run.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // Takes a comma list, e.g. "--hud=recruit:2,menu" picks recruit level 2 and then opens the
        // game menu, with a frame drawn after each step. A non-numeric recruit level makes
        // int.Parse throw.
        foreach (var hud in (OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--hud="))?[6..] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (hud == "continue") Command(new GameAction { Type = "tutorialContinue" });
            else if (hud == "energy") { _economyOpen = true; ShowCommands(); }
            else if (hud.StartsWith("recruit:")) { _tool = "recruit"; _level = int.Parse(hud[8..]); MarkTargets(); ShowCommands(); }
            else if (hud == "tile") UpdateTooltip(_board.CellAt(GetViewportRect().Size * new Vector2(0.5f, 0.45f)));
            else if (hud == "menu") ShowGameMenu();
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        }
        if (OS.GetCmdlineUserArgs().Contains("--controller-preview"))
        {
            _controllerIcons.LastInputType = ControllerIcons.EInputType.CONTROLLER;
            // Uses the first connected joypad, or 0 when none is connected.
            ControllerInputChanged(2, Input.GetConnectedJoypads().FirstOrDefault());
        }
        var delay = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--capture-delay="))?[16..];
        // Clamped to 1 to 60 seconds, e.g. "--capture-delay=120" waits 60; a missing or unparsable
        // value waits 1.
        var seconds = double.TryParse(delay, out var parsed) ? Math.Clamp(parsed, 1, 60) : 1;
        // The timer is created with process_always true, so it also counts while the tree is
        // paused.
        await ToSignal(GetTree().CreateTimer(seconds, true, false, false), SceneTreeTimer.SignalName.Timeout);
        var error = GetViewport().GetTexture().GetImage().SavePng(path);
        if (error != Error.Ok) Notify(Loc.T("godot.main.error.capture_failed", error));
        else
        {
            // Sidecars are written only after the PNG saved; their names are the image path plus a
            // suffix.
            if (Current is { } capturedState)
                File.WriteAllText(path + ".state.json", CoreJson.SerializeState(capturedState));
            if (_screen == "generator" && _generatorExport is not null) File.WriteAllText(path + ".conqmap.json", _generatorExport());
            // One log line with cell count, timing, draw-call, memory, state hash, room revision
            // and renderer figures for the capture.
            GD.Print($"Capture {path}; cells={Current?.Tiles.Count ?? 0}; presentationMs={_lastPresentMs:F2}; botMs={_local.LastBotMilliseconds:F2}; planningMaxFrameMs={_maxPlanningFrameMs:F2}; drawCalls={Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)}; videoBytes={Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed)}; stateHash={(Current == null ? "none" : CoreJson.StateHash(Current))}; revision={_network.Room?.Revision}; renderer={RenderingServer.GetCurrentRenderingMethod()}; adapter={RenderingServer.GetVideoAdapterName()}");
            if (OS.GetCmdlineUserArgs().Contains("--exit-after-capture")) GetTree().Quit(0);
        }
    }
    private static string NameOf(string name) => Loc.Text("presentation.name." + name, name);
    private string MapHome => AccountAddress(_prefs.ServerAddress);
    /// <summary>
    /// Throws a 401 RequestFailure when there is no profile session or token, so authenticated
    /// calls fail before any request.
    /// </summary>
    private async Task<string> MapToken() => (await ProfileSession(MapHome))?.token ?? throw new ServerConnection.RequestFailure(401, Loc.T("server.http.bearer_required"));
    /// <summary>
    /// Casts the network reply to a JsonNode and deserializes it with the given source-generated
    /// type info. A null result becomes an IOException.
    /// </summary>
    private async Task<T> MapRequest<T>(string path, HttpClient.Method method, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, string token, System.Text.Json.Nodes.JsonObject body = null)
        => JsonSerializer.Deserialize((JsonNode)await _network.Request(MapHome, path, method, body, token), type) ?? throw new IOException(Loc.T("godot.platform.net.empty_message"));
    /// <summary>
    /// Escaping keeps characters such as '/' in an id from changing the route.
    /// </summary>
    private static string MapPath(string mapId) => "/v1/maps/" + Uri.EscapeDataString(mapId);
    private async Task<MapSummary> PublishMap(PublishMapRequest request) =>
        await MapRequest("/v1/maps", HttpClient.Method.Post, ContractJsonContext.Default.MapSummary, await MapToken(),
            JsonSerializer.SerializeToNode(request, ContractJsonContext.Default.PublishMapRequest)!.AsObject());
    /// <summary>
    /// Codes are normalized, e.g. " ab12 " becomes "AB12", and the request is sent without a token.
    /// </summary>
    private Task<MapSummary> ResolveMap(string code) => MapRequest("/v1/maps/resolve/" + Uri.EscapeDataString(code.Trim().ToUpperInvariant()), HttpClient.Method.Get, ContractJsonContext.Default.MapSummary, null!);
    /// <summary>
    /// Uses a token when a session exists but, unlike MapToken, does not require one.
    /// </summary>
    private async Task<MapSummary> MapInfo(string mapId) => await MapRequest(MapPath(mapId), HttpClient.Method.Get, ContractJsonContext.Default.MapSummary, (await ProfileSession(MapHome))?.token);
    /// <summary>
    /// A version of 0 or less asks for ".../versions/current".
    /// </summary>
    private async Task<MapDocument> FetchMapDocument(string mapId, int version = 0) => await MapRequest(MapPath(mapId) + "/versions/" + (version > 0 ? version.ToString() : "current"), HttpClient.Method.Get, ContractJsonContext.Default.MapDocument, await MapToken());
    private async Task<MapSummary> RateMap(string mapId, int rating) =>
        await MapRequest(MapPath(mapId) + "/rating", HttpClient.Method.Put, ContractJsonContext.Default.MapSummary, await MapToken(), new() { ["rating"] = rating });
    private async Task<MapSummary> UnrateMap(string mapId) =>
        await MapRequest(MapPath(mapId) + "/rating", HttpClient.Method.Delete, ContractJsonContext.Default.MapSummary, await MapToken());
    /// <summary>
    /// Calls the network directly because no response body is deserialized.
    /// </summary>
    private async Task UnpublishMap(string mapId) => await _network.Request(MapHome, MapPath(mapId), HttpClient.Method.Delete, null, await MapToken());
    private async Task<MyMapsResponse> MyMaps() => await MapRequest("/v1/me/maps", HttpClient.Method.Get, ContractJsonContext.Default.MyMapsResponse, await MapToken());
    /// <summary>
    /// Picks the largest fitting unit. For example, 93784 s becomes days (1, 2), 3700 s becomes
    /// hours (1, 1), and 125 s becomes minutes (2, 5). A paused clock shows the paused text
    /// instead.
    /// </summary>
    private void UpdateRoomClock()
    {
        if (_roomClock is null || !GodotObject.IsInstanceValid(_roomClock) || _network.Room is not { } room) return;
        var span = TimeSpan.FromSeconds(_network.DisplaySeconds);
        _roomClock.Text = room.Clock.Paused ? Loc.T("godot.platform.turn.paused") : span.TotalDays >= 1 ? Loc.T("godot.platform.turn.clock.days", (int)span.TotalDays, span.Hours) : span.TotalHours >= 1 ? Loc.T("godot.platform.turn.clock.hours", (int)span.TotalHours, span.Minutes) : Loc.T("godot.platform.turn.clock.minutes", span.Minutes, span.Seconds);
    }
    /// <summary>
    /// Rebuilds the room HUD: a read-only region picker, the chat section, the clock card, and host
    /// controls shown only to the leader while expanded.
    /// </summary>
    private void BuildMultiplayerTurnControls()
    {
        if (_network.Room is not { } room) return;
        var destination = new OptionButton { Disabled = true, TooltipText = Loc.T("godot.platform.turn.region_tooltip") };
        destination.AddItem(Loc.T("godot.platform.turn.region", ServerConnection.Destination(_network.Address).Label));
        _hudMultiplayer.AddChild(destination);
        var chat = Card(_hudMultiplayer, 10);
        var disclosure = Disclosure(chat, Loc.T("godot.platform.turn.chat"), _roomChatOpen, ShowChat, 10);
        disclosure.Modulate = BoardView.Gold;
        disclosure.CustomMinimumSize = new(0, 40);
        if (_roomChatOpen)
        {
            var scroll = new ScrollContainer { CustomMinimumSize = new(0, Mathf.Min(280, UiSize.Y * 0.32f)), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            chat.AddChild(scroll);
            var messages = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            scroll.AddChild(messages);
            BuildRoomChat(messages);
        }
        var clock = Card(_hudMultiplayer, 9);
        var row = new HBoxContainer();
        clock.AddChild(row);
        var mode = Label(row, Loc.Text("godot.platform.turn.mode." + room.Clock.Mode, room.Clock.Mode.ToUpperInvariant()), 9);
        mode.Modulate = BoardView.Muted;
        mode.VerticalAlignment = VerticalAlignment.Center;
        _roomClock = Label(row, "", 16);
        _roomClock.HorizontalAlignment = HorizontalAlignment.Right;
        _roomClock.Modulate = BoardView.Gold;
        UpdateRoomClock();
        // Non-leaders stop here, after the region, chat and clock cards.
        if (!_network.IsLeader) return;
        var controls = Card(_hudMultiplayer, 8);
        Disclosure(controls, Loc.T("godot.platform.turn.host_controls"), _hostControlsOpen, () => { _hostControlsOpen = !_hostControlsOpen; ShowCommands(); }, 10);
        if (!_hostControlsOpen) return;
        var modeOption = new OptionButton();
        modeOption.AddItem(Loc.T("godot.platform.turn.live")); modeOption.AddItem(Loc.T("godot.platform.turn.async"));
        modeOption.Selected = room.Clock.Mode == "async" ? 1 : 0;
        controls.AddChild(modeOption);
        Label(controls, Loc.T("godot.platform.turn.deadline_seconds"), 10);
        // Range is 5 seconds to 7 days (604800 s).
        var seconds = new SpinBox { MinValue = 5, MaxValue = 7 * 24 * 3600, Step = 1, Value = room.Clock.TurnSeconds };
        controls.AddChild(seconds);
        // Changing mode presets the deadline: async gives 86400 s, live gives 60 s. It can still
        // be edited before applying.
        modeOption.ItemSelected += i => seconds.Value = i == 1 ? 24 * 3600 : 60;
        Button(controls, Loc.T("godot.platform.turn.apply_deadline"), () => Guard(() => _network.Send(new ClientMessage { Type = "configure", Mode = modeOption.Selected == 1 ? "async" : "live", TurnSeconds = (int)seconds.Value })), _network.Pending);
        // The pause flag is captured when the HUD is built, so the label and the value sent
        // reflect the room state at that moment.
        Button(controls, Loc.T(room.Clock.Paused ? "godot.platform.turn.resume" : "godot.platform.turn.pause"), () => Guard(() => _network.Send(new ClientMessage { Type = "pause", Paused = !room.Clock.Paused })), _network.Pending);
        FlatButton(controls, Loc.T("godot.platform.turn.room_settings"), ShowLobby);
    }
    /// <summary>
    /// Seat 0 is used in single-player, or when no seat is known.
    /// </summary>
    private int Viewer => _multiplayer ? _network.MySeat ?? 0 : 0;
    private PresentationSnapshot Derived(GameState state)
    {
        // Memoized by reference. A new state object recomputes the snapshot and clears the target
        // and deployment caches built from the old one.
        if (!ReferenceEquals(_derivedState, state)) { _derivedState = state; _derived = GameEngine.Presentation(new() { State = state }); _targetCache.Clear(); _deploymentCache.Clear(); }
        return _derived;
    }

    private void ResetGameView()
    {
        // Frees any result overlay and drops every cached state reference, so the next
        // presentation is built from scratch with the move tool and coach open.
        _resultOverlay?.QueueFree(); _resultOverlay = null; _resultToken = null; _soundRevision = -1;
        _displayedState = null; _derivedState = null; _presentedBoardState = null; _presentedRoomKey = null;
        _selected = null; _province = null; _tool = "move"; _coachOpen = true;
    }
}
