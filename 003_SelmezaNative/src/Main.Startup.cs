/*
 * Builds the in-game interface pieces of `Main` (build cards, the HUD layout and the turn label)
 * and runs start-up and the move into a game session. `_Ready` loads preferences and then calls
 * `InitializeGame`. That method reads command-line overrides, creates the board, network,
 * analytics, audio and platform nodes, wires their events to a `ReadyScope` and shows the menu.
 * `Start`, `Restart` and `Continue` prepare the local session and then all go through `EnterGame`,
 * which picks an initial selection and presents the board. Most members read shared state such as
 * `_prefs`, `_local`, `_network`, `_multiplayer`, `_timeline` and `_selected`. `Guard` and `Async`
 * turn exceptions into notices, and `Async` lets only one operation run at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Selmeza.Core;
using Selmeza.Contracts;
using Godot;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    /// <summary>
    /// Builds a card button with a picture, a title, an optional detail line, and a cost and upkeep
    /// block. A negative cost hides that block and shortens the tooltip to the bare name. Any
    /// non-desktop form uses the compact card: no detail, upkeep, spacer or shortcut badge, and a
    /// fixed 74px width.
    /// </summary>
    private Button BuildCard(Node parent, string name, string detail, int cost, int upkeep, string art, int shortcut, Action action, bool selected, bool disabled)
    {
        var compact = Form != HudForm.Desktop;
        // The card is also disabled whenever `CanAct()` is false, so callers only pass the extra
        // reasons for disabling.
        var card = new Button { Disabled = disabled || !CanAct(), MouseDefaultCursorShape = Control.CursorShape.PointingHand, ClipContents = true };
        Ui.Style(card, Ui.Tone.Secondary, 5, 0, 0);
        if (selected)
        {
            card.AddThemeStyleboxOverride("normal", Ui.Ring(Ui.Gold, 2, 5, new Color("3a3620")));
            card.AddThemeStyleboxOverride("hover", Ui.Ring(Ui.Gold, 2, 5, new Color("3a3620")));
        }
        // A throwing action is caught and pushed as an engine error, so it never escapes the
        // button's signal handler.
        card.Pressed += () => { try { action(); } catch (Exception error) { GD.PushError(error.Message); } };
        parent.AddChild(card);
        // The body ignores the mouse so that presses anywhere on the card reach the button
        // underneath.
        var body = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Begin };
        body.AddThemeConstantOverride("separation", compact ? 1 : 2);
        card.AddChild(body);
        Picture(body, art, compact ? new Vector2(32, 32) : new Vector2(38, 40)).SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        var title = Ui.Text(body, name, compact ? 12 : 13, Ui.Face(650), null, 1.15f); title.HorizontalAlignment = HorizontalAlignment.Center; title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        if (!compact && detail.Length > 0) Ui.Text(body, detail, 11, null, Ui.Muted).HorizontalAlignment = HorizontalAlignment.Center;
        if (cost >= 0)
        {
            if (!compact) body.AddChild(new Control { CustomMinimumSize = new Vector2(0, 1), MouseFilter = Control.MouseFilterEnum.Ignore });
            var costLabel = Ui.Text(body, Loc.T("godot.game.hud.cost_energy", cost), compact ? 12 : 13, Ui.Face(700), Ui.Gold, 1.15f);
            costLabel.HorizontalAlignment = HorizontalAlignment.Center;
            if (!compact) Ui.Text(body, Loc.T("godot.game.hud.maintenance", upkeep), 11, null, Ui.Muted).HorizontalAlignment = HorizontalAlignment.Center;
        }
        // The minimum size is read only after every child row has been added, so this sizing must
        // stay after the content is built.
        var minimum = body.GetCombinedMinimumSize();
        // On desktop the width is the content width plus 20, clamped to 100..136. Content 60 wide
        // gives 80, which becomes 100; content 150 wide gives 170, which becomes 136. Height adds
        // 12 in compact form and 14 otherwise.
        card.CustomMinimumSize = new Vector2(compact ? 74 : Mathf.Clamp(minimum.X + 20, 100, 136), minimum.Y + (compact ? 12 : 14));
        body.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The negative right and bottom offsets pull the full-rect body inward, giving a symmetric
        // inner margin on each side.
        body.OffsetLeft = compact ? 4 : 10; body.OffsetRight = compact ? -4 : -10; body.OffsetTop = compact ? 6 : 7; body.OffsetBottom = compact ? -6 : -7;
        // The shortcut badge appears only on desktop, for a positive shortcut, and when the layout
        // is not touch-first.
        if (!compact && shortcut > 0 && !TouchFirst)
        {
            // The badge is a direct child of the card, not of the body, so it overlays the
            // top-left corner at (6,5) instead of joining the vertical stack.
            var badge = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Position = new Vector2(6, 5) };
            badge.AddThemeStyleboxOverride("panel", Ui.Flat(new Color("ffffff12"), 4, 0)); card.AddChild(badge);
            Ui.Text(badge, shortcut.ToString(), 11, Ui.Face(700, 80), Ui.Muted);
        }
        card.TooltipText = cost < 0 ? name : Loc.T("godot.game.recruit.tooltip", name, detail, cost, upkeep, shortcut);
        Dim(card);
        return card;
    }

    /// <summary>
    /// Skipping bot delays is offered only in a single-player game on the game screen, outside the
    /// timeline, with no pending decision. Bots must be active, the session must not already be
    /// hurrying, and the fast-rival-turns preference must be off.
    /// </summary>
    private bool CanSkip => !_multiplayer && _screen == "game" && !_timeline && _decision == null &&
        _local.BotsActive && !_local.Hurry && !_prefs.FastRivalTurns;

    /// <summary>
    /// Setting `Hurry` makes `CanSkip` false. The command panel is then rebuilt from a cleared
    /// context so it reflects that.
    /// </summary>
    private void SkipBotDelays()
    {
        _local.Hurry = true;
        _commandContext = null;
        ShowCommands();
    }

    /// <summary>
    /// Arms a build tool only for a selected tile in a province that the viewer owns, that has at
    /// least one town and whose gold covers the cost. Any failed check returns silently and leaves
    /// the current tool unchanged.
    /// </summary>
    private void ChooseBuild(string tool, int level = 1)
    {
        if (!CanAct() || Current is not { } turn || _selected is null) return;
        var province = GameEngine.ProvinceAt(turn, _selected);
        if (province is null || province.Owner != Viewer || province.Towns.Count == 0) return;
        // "recruit" prices by unit level; for example, level 2 compares gold with `UnitRules(turn,
        // 2).Cost`. Every other tool name is priced by its structure rules.
        if (province.Gold < (tool == "recruit" ? GameEngine.UnitRules(turn, level).Cost : GameEngine.StructureRules(turn, tool).Cost)) return;
        _tool = tool;
        _level = level;
        // Targets are marked and commands redrawn only after `_tool` and `_level` are set, because
        // both read the new tool.
        MarkTargets();
        ShowCommands();
    }

    private void ToggleFullscreen()
    {
        // The toggle starts from the live window mode, not the stored preference. Any mode other
        // than "windowed" switches to windowed, and the result is saved.
        _prefs.WindowMode = CurrentWindowMode() == "windowed" ? "fullscreen" : "windowed";
        ApplyWindowMode(_prefs.WindowMode);
        _storage.SavePreferences(_prefs);
    }

    private void UpdateTurnLabel(GameState state)
    {
        // The labels may have been freed by a HUD rebuild, so the update is skipped unless both
        // are still valid.
        if (_hudRound is null || !GodotObject.IsInstanceValid(_hudRound) ||
            _hudStatus is null || !GodotObject.IsInstanceValid(_hudStatus)) return;
        _hudRound.Text = $"{state.Round}";
        // It is the viewer's turn only when there is no winner and the active player is the
        // viewer. In multiplayer the local seat must also match; locally the active player must be
        // human and no planning phase may be running.
        var yourTurn = state.Winner is null && state.ActivePlayer == Viewer && (_multiplayer ? _network.MySeat == state.ActivePlayer : state.Players[state.ActivePlayer].Kind == "human" && !_local.Planning);
        // Off turn, a local planning phase shows the fleet-in-motion notice; otherwise the active
        // player's name is shown, coloured with that player's owner colour.
        _hudStatus.Text = yourTurn ? Loc.T("godot.game.hud.status_your_turn") : (_local.Planning && !_multiplayer ? Loc.T("godot.game.hud.fleet_in_motion") : state.Players[state.ActivePlayer].Name);
        _hudStatus.AddThemeColorOverride("font_color", BoardView.OwnerColor(state.ActivePlayer));
    }

    /// <summary>
    /// Places each HUD control in absolute coordinates for the current form. Desktop uses fixed
    /// 16px margins; landscape and portrait work from the safe-area insets. The board's chart
    /// framing is then updated, and the board refits only when that framing changed.
    /// </summary>
    private void LayoutHud()
    {
        if (_screen != "game" || _hudMenu is null || !GodotObject.IsInstanceValid(_hudMenu)) return;
        var s = UiSize;
        var form = Form;
        var safe = SafeInsets();
        var layout = new HudLayoutScope { size = s, main = this, form = form };
        if (form == HudForm.Desktop)
        {
            PlaceControl(_hudMenu, 16, 16, 48, 48);
            PlaceControl(_hudEnergy, 72, 16);
            // The turn panel is centred on half the width but never left of x=592. At 1000px wide
            // the centre is 592; at 1920px it is 960.
            var turnCenter = Mathf.Max(s.X / 2, 592);
            var turnWidth = Mathf.Max(300, MinSize(_hudTurn).X);
            PlaceControl(_hudTurn, turnCenter - turnWidth / 2, 16, turnWidth);
            PlaceControl(_hudTerritory, turnCenter - 128, 75, 256, 13);
            PlaceControl(_hudLinks, RightAlignedX(_hudLinks, 16, ref layout), 16);
            // At widths of 1000 or less, the view and camera rows each drop by 48px (112 and 158
            // instead of 64 and 110).
            PlaceControl(_hudViews, RightAlignedX(_hudViews, 16, ref layout), s.X <= 1000 ? 112 : 64);
            PlaceControl(_hudCamera, RightAlignedX(_hudCamera, 16, ref layout), s.X <= 1000 ? 158 : 110);
            // Cards get the width minus 346, with at least 120. A 1280px window gives 934.
            FitHudCards(Mathf.Max(120, s.X - 330 - 16), ref layout);
            PlaceControl(_hudBuild, 16, s.Y - 16 - MinSize(_hudBuild).Y);
            var turnW = 272f; var tx = s.X - 16 - turnW;
            var turnY = s.Y - 16 - MinSize(_hudTurnRow).Y;
            PlaceControl(_hudTurnRow, tx, turnY, turnW);
            // The bottom-right column stacks upward with 6px gaps: turn row, then ready, then the
            // 38px time-warp strip. A missing ready or time-warp control adds no height, but its
            // 6px gap stays.
            var readyY = turnY - 6 - (_hudReady is null ? 0 : MinSize(_hudReady).Y);
            PlaceControl(_hudReady, tx + 2, readyY, turnW - 4);
            var warpY = readyY - 6 - (_hudTimewarp is null ? 0 : 38);
            PlaceControl(_hudTimewarp, tx, warpY, turnW, 38);
            // The multiplayer panel goes above the time-warp strip, or above the ready control
            // when there is no strip. With no children it is parked at x=-9999, off-screen.
            if (_hudMultiplayer.GetChildCount() > 0) PlaceControl(_hudMultiplayer, tx, (_hudTimewarp is null ? readyY : warpY) - 8 - MinSize(_hudMultiplayer).Y, turnW);
            else _hudMultiplayer.Position = new Vector2(-9999, 0);
            _board.ChartInset = new Vector4(32, 100, 32, 170); _board.BriefGap = 23; _board.CompactChart = false;
        }
        else
        {
            var inset = safe.Left; var rightInset = safe.Right; var bottomInset = safe.Bottom;
            // Each margin is the amount needed to bring an inset up to 10. An inset of 4 gives 6;
            // an inset of 30 gives 0.
            var leftSafe = Mathf.Max(10, inset) - inset;
            var rightSafe = Mathf.Max(10, rightInset) - rightInset;
            var bottomSafe = Mathf.Max(10, bottomInset) - bottomInset;
            var topSafe = Mathf.Max(10, safe.Top) - safe.Top;
            var landscape = form == HudForm.Landscape;
            // Rows are 46px high in landscape and 52px in portrait.
            var rowH = landscape ? 46f : 52f;
            // The second HUD row sits beneath the top row or the lesson card,
            // whichever is lower.
            var hudTop = Mathf.Max(topSafe + rowH + 8, _lessonInset > 0 ? _lessonInset + 8 : 0);
            // The menu button is a square of one row height in the top-left corner.
            PlaceControl(_hudMenu, leftSafe, topSafe, rowH, rowH);
            var energyW = landscape ? 168f : -1f;
            PlaceControl(_hudEnergy, leftSafe + rowH + 6, topSafe, energyW, Mathf.Max(rowH, MinSize(_hudEnergy).Y));
            // In landscape the turn panel sits on the top row, 180px past the energy panel's
            // start. In portrait it is right-aligned instead.
            if (landscape) PlaceControl(_hudTurn, leftSafe + rowH + 180, topSafe, -1f, rowH);
            else PlaceControl(_hudTurn, RightAlignedX(_hudTurn, rightSafe, ref layout), topSafe, -1f, rowH);
            if (landscape) PlaceControl(_hudTerritory, leftSafe, topSafe + rowH + 6, rowH + 180 + 150, 13);
            else PlaceControl(_hudTerritory, leftSafe, hudTop + 46, s.X - leftSafe - rightSafe, 13);
            // The 162px extra margin equals the camera's 156px width plus a 6px gap, so the view
            // switcher sits just left of the camera.
            PlaceControl(_hudViews, RightAlignedX(_hudViews, rightSafe + 162, ref layout), landscape ? topSafe : hudTop, -1f);
            PlaceControl(_hudCamera, s.X - rightSafe - 156, landscape ? topSafe : hudTop, 156);
            if (landscape)
            {
                // The landscape turn row is 250px wide at bottom right, with the 36px time-warp
                // strip 6px above it.
                PlaceControl(_hudTurnRow, s.X - rightSafe - 250, s.Y - bottomSafe - rowH, 250, rowH);
                PlaceControl(_hudTimewarp, s.X - rightSafe - 250, s.Y - bottomSafe - rowH - 6 - 36, 250, 36);
                // Cards get the width between the safe margins minus 278, with at least 80,
                // leaving room for the 250px turn column.
                FitHudCards(Mathf.Max(80, s.X - leftSafe - rightSafe - 266 - 12), ref layout);
                PlaceControl(_hudBuild, leftSafe, s.Y - bottomSafe - MinSize(_hudBuild).Y);
                if (_hudMultiplayer.GetChildCount() > 0) PlaceControl(_hudMultiplayer, s.X - rightSafe - 250, topSafe + rowH + 18, 250);
                else _hudMultiplayer.Position = new Vector2(-9999, 0);
            }
            else
            {
                // In portrait the turn row spans the full safe width at the bottom, and the build
                // bar sits 6px above it.
                PlaceControl(_hudTurnRow, leftSafe, s.Y - bottomSafe - rowH, s.X - leftSafe - rightSafe, rowH);
                PlaceControl(_hudTimewarp, leftSafe, hudTop, -1f, 40);
                FitHudCards(s.X - leftSafe - rightSafe - 12, ref layout);
                var buildH = MinSize(_hudBuild).Y;
                PlaceControl(_hudBuild, leftSafe, s.Y - bottomSafe - rowH - 6 - buildH, s.X - leftSafe - rightSafe, buildH);
                // The portrait multiplayer panel is at most 250px wide and shrinks to the width
                // minus 220 on narrow screens.
                if (_hudMultiplayer.GetChildCount() > 0) PlaceControl(_hudMultiplayer, leftSafe, hudTop, Mathf.Min(250, s.X - 220));
                else _hudMultiplayer.Position = new Vector2(-9999, 0);
            }
            _board.ChartInset = landscape ? new Vector4(8, 70, 8, 112) : new Vector4(8, 136, 8, 180); _board.BriefGap = landscape ? 12 : 58; _board.CompactChart = true;
        }
        // Tile hover details show only on desktop, on the game screen, while a tile is hovered.
        _hover.Visible = _screen == "game" && _hoveredTile is not null && form == HudForm.Desktop;
        _board.SafeTop = safe.Top;
        // The framing tuple includes the visible viewport size, so a resize alone also triggers a
        // refit. The refit is skipped while the board is hidden or the timeline is open.
        var chartFraming = (_board.ChartInset, _board.BriefGap, _board.CompactChart, _board.TutorialInset, GetViewport().GetVisibleRect().Size);
        if (chartFraming != _chartFraming) { _chartFraming = chartFraming; if (_board.Visible && !_timeline) _board.Fit(); }
    }

    /// <summary>
    /// The timeline preview takes priority. Otherwise the room state is used in multiplayer (null
    /// without a room), and the local session's state is used otherwise.
    /// </summary>
    private GameState? Current => _timeline ? _preview : _multiplayer ? _network.Room?.State : _local.State;
    /// <summary>
    /// Watching means a local session whose rewind is a replay; it is never true in multiplayer.
    /// </summary>
    private bool Watching => !_multiplayer && (_local.Session?.Rewind?.Replay ?? false);

    public override void _Ready()
    {
        // Preferences load before the locale is applied and before `InitializeGame`, because both
        // read them.
        _prefs = _storage.LoadPreferences();
        I18n.Apply(_prefs.Locale);
        GetTree().Root.GuiEmbedSubwindows = true;
        GetTree().Root.ContentScaleMode = Window.ContentScaleModeEnum.Disabled;
        // Analytics consent holds only for an adult record.
        if (_prefs.AgeBand != "adult") _prefs.AnalyticsConsent = false;
        // Consent is already cleared for non-adult records at this point, so analytics and
        // monetization start from the adjusted value.
        InitializeGame();
        // The age gate for under-13 records opens after the interface is built, so it sits over
        // the menu.
        if (_prefs.AgeBand == "under13") ShowAgeGate();
        GetViewport().SizeChanged += ResizeAgeGate;
    }

    private void InitializeGame()
    {
        GetTree().Root.GuiEmbedSubwindows = true;
        GetTree().Root.ContentScaleMode = Window.ContentScaleModeEnum.Disabled;
        // `[11..]` strips the "--viewport=" prefix. "--viewport=390x844" forces a 390x844 windowed
        // root; a malformed value is ignored.
        var forcedViewportArg = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--viewport="))?[11..];
        if (forcedViewportArg is not null)
        {
            var sizeParts = forcedViewportArg.Split('x');
            if (sizeParts.Length == 2 && int.TryParse(sizeParts[0], out var width) && int.TryParse(sizeParts[1], out var height))
            {
                GetTree().Root.Mode = Window.ModeEnum.Windowed;
                GetTree().Root.Size = new Vector2I(width, height);
            }
        }
        // The eligibility delegates read `_prefs` and `_identity` on each call, so later consent
        // or sign-in changes take effect without rebuilding.
        _monetization = new Monetization(_storage)
        {
            AdultEligible = () => _prefs.AgeBand == "adult" && _prefs.AnalyticsConsent,
            NeedsAgeDeclaration = () => _ageCloudReady && (_identity is not null ? _identity.AgeBand == "unknown" : _prefs.AgeBand == "unknown"),
        };
        if (_monetization.Ads is AdMobRewardedAds ads) ads.AdultEligible = () => _prefs.AgeBand == "adult" && _prefs.AnalyticsConsent;
        // A launch option may override the stored server.
        var forcedServer = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--server="))?[9..];
        // An invalid stored server falls back to the default region's origin. A valid "--server="
        // value then replaces it; a rejected one only logs a warning and keeps the stored server.
        try { _prefs.ServerAddress = ServerConnection.NormalizeAddress(_prefs.ServerAddress); }
        catch (ArgumentException) { _prefs.ServerAddress = Regions.Default.ApiOrigin; }
        if (forcedServer is not null)
        {
            try { _prefs.ServerAddress = ServerConnection.NormalizeAddress(forcedServer); }
            catch (ArgumentException) { GD.PushWarning("The launch destination was rejected."); }
        }
        var name = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--name="))?[7..];
        // A "--name=" argument replaces the player name in the loaded preferences.
        if (name is not null) _prefs.PlayerName = name;
        // When a viewport size was forced, the stored window mode is not applied, so the forced
        // windowed size stays. An empty stored mode keeps the current one.
        if (forcedViewportArg is null) ApplyWindowMode(_prefs.WindowMode is { Length: > 0 } mode ? mode : CurrentWindowMode());
        // The cloud age flag becomes true only when loading succeeds and finds no saved identity.
        // If loading throws, both fields keep their previous values.
        try { _identity = _vault.Load(AccountAddress(_prefs.ServerAddress)); _ageCloudReady = _identity is null; }
        catch (Exception error) { GD.PushWarning($"Saved identity unavailable: {error.Message}"); }
        RenderingServer.SetDefaultClearColor(new Color("091820"));
        // Idle sleeps last one frame at the display's own rate; the game
        // then draws continuously for a moment.
        var refresh = DisplayServer.ScreenGetRefreshRate();
        // Each idle sleep lasts one frame at the display rate. 60 Hz gives 16666 µs and 144 Hz
        // gives 6944 µs; an unknown rate of 0 or less counts as 60 Hz.
        OS.LowProcessorUsageModeSleepUsec = (int)(1_000_000f / (refresh > 0 ? refresh : 60f));
        DrawContinuously(1500);
        var background = new Sprite2D { Texture = GD.Load<Texture2D>("res://Assets/star-atlas.svg"), Centered = false, Modulate = new Color(1, 1, 1, 0.7f) };
        AddChild(background);
        // The backdrop is scaled to the viewport size at start-up and again on each resize (ReadyScope).
        background.Scale = GetViewportRect().Size / background.Texture.GetSize();
        // The start-up handlers are ReadyScope's (Main.Scopes.cs).
        var ready = new ReadyScope { main = this, background = background };
        _board = new BoardView(); AddChild(_board);
        // Board input goes to selection, tooltip, clearing and inspection handlers.
        _board.CellPressed += SelectCell;
        _board.CellHovered += UpdateTooltip;
        _board.EmptyPressed += ClearSelection;
        _board.InspectPressed += InspectTile;
        // Each pointer move keeps continuous drawing on for 250 ms, and the position is also
        // passed to the cursor sender.
        _board.PointerMoved += (_, _, _) => DrawContinuously(250);
        _board.PointerMoved += ready.SendCursor;
        _network = new ServerConnection(); AddChild(_network);
        // Once sign-in expires, the identity is marked expired so that the next request signs in
        // again.
        _network.AuthenticationExpired += ready.ExpireIdentity;
        _network.RefreshAccessToken = ready.RefreshTokenAsync;
        _network.Notice += Notify; _network.Received += NetworkChanged;
        _network.Left += ready.LeaveRoom;
        _steam = new SteamPlatform(); AddChild(_steam);
        _analytics = new() { AdultEligible = () => _prefs.AgeBand == "adult" && _prefs.AnalyticsConsent };
        AddChild(_analytics);
        // Analytics starts with the adjusted consent and Steam availability, and links the saved
        // identity's analytics id, which is null when no identity is loaded.
        _analytics.Initialize(_prefs.AnalyticsConsent, _steam.IsAvailable);
        _analytics.SetAccount(_identity?.AnalyticsId);
        _local.Analytics = _analytics;
        _network.AnalyticsContext = ready.GetAnalyticsContext;
        _audio = new AudioStreamPlayer(); AddChild(_audio);
        _music = new(); AddChild(_music);
        _local.Difficulty = _prefs.Difficulty;
        _local.Error += Notify;
        _local.Changed += ready.OnLocalAction;
        // Any control built below may be a pointer target, so touch buttons
        // are laid out as controls enter the tree.
        GetTree().NodeAdded += TouchUi.Attach;
        // The interface is built after every service node exists and after the touch hook is in
        // place.
        BuildInterface();
        SetupController();
        // Join, push-token and recovery handlers are subscribed before `ReadLaunchArguments`, so
        // requests carried in the launch arguments find a listener.
        _platform.JoinRequested += ready.OnJoinRequested;
        _steam.JoinRequested += ready.OnJoinRequested;
        _platform.PushTokenAvailable += ready.RegisterPushToken;
        _platform.RecoveryLinkReceived += ready.OnRecoveryLink;
        ShowMenu();
        _platform.ReadLaunchArguments();
        GetViewport().SizeChanged += ready.OnViewportResized;
        // With auto-accept off, a close request no longer ends the program by itself.
        GetTree().AutoAcceptQuit = false;
        var autoCapture = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--capture="));
        // `[10..]` strips "--capture=". The capture is deferred until the current call finishes.
        if (autoCapture is not null) CallDeferred(MethodName.Capture, autoCapture[10..]);
        RequestProfileSync(1.0);
        _gameInitialized = true;
    }

    internal static Label Label(Node parent, string text, int size = 13)
    {
        // Text wraps by word only inside a container; under any other parent it stays on one line.
        var label = new Label { Text = text, AutowrapMode = parent is Container ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        label.AddThemeFontSizeOverride("font_size", size);
        parent.AddChild(label);
        return label;
    }

    internal static Button Button(Node parent, string text, Action action, bool disabled = false)
    {
        // Inside horizontal rows the button shrinks to its text. Elsewhere it fills the width. It
        // is always at least 36px tall.
        var button = new Button { Text = text, Disabled = disabled, MouseDefaultCursorShape = Control.CursorShape.PointingHand, SizeFlagsHorizontal = parent is HBoxContainer or HFlowContainer ? Control.SizeFlags.ShrinkBegin : Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(0, 36), Alignment = HorizontalAlignment.Center };
        button.Pressed += () => { try { action(); } catch (Exception error) { GD.PushError(error.Message); } };
        parent.AddChild(button);
        return button;
    }

    private static LineEdit Entry(Node parent, string value, string placeholder)
    {
        var edit = new LineEdit { Text = value, PlaceholderText = placeholder, CustomMinimumSize = new Vector2(0, 42) };
        parent.AddChild(edit);
        return edit;
    }

    private static void Clear(Node node)
    {
        // Each child is detached immediately, so child counts drop and new content can be added at
        // once; freeing waits for the end of the frame.
        foreach (var child in node.GetChildren())
        {
            node.RemoveChild(child);
            child.QueueFree();
        }
    }

    private void Heading(string title, string description = "")
    {
        SetSurface("secondary");
        Clear(_panel);
        // Replaces the whole panel with a 30pt heading and an optional muted 14pt description.
        Label(_panel, title, 30).AddThemeFontOverride("font", Ui.Heading);
        if (description.Length > 0) Label(_panel, description, 14).Modulate = Ui.Muted;
    }

    private void Notify(string text)
    {
        _notice.Text = text;
        // The notice is also printed to the log with a "Selmeza:" prefix.
        GD.Print("Selmeza: " + text);
    }

    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception error) { Notify(error.Message); }
    }

    /// <summary>
    /// Runs one asynchronous operation at a time. A call made while another is busy shows a notice
    /// and is dropped, not queued. The busy flag is cleared in `finally`, even after a failure.
    /// </summary>
    private async void Async(Func<Task> action)
    {
        if (_operationBusy) { Notify(Loc.T("godot.main.notice.busy")); return; }
        _operationBusy = true;
        try { await action(); }
        catch (Exception error) { Notify(error.Message); }
        finally { _operationBusy = false; }
    }

    private void Continue() => Guard(() =>
    {
        // A save is loaded only when no local state exists. Otherwise the current session is
        // simply re-entered.
        if (_local.State is null)
        {
            // Any failure on the main save, including a missing one, falls to the backup. When
            // both fail, the IOException reaches `Guard` and appears as the load-failed notice.
            try { _local.Load(_storage.Read(SaveFile) ?? throw new IOException(Loc.T("godot.main.error.no_save"))); }
            catch { _local.Load(_storage.ReadBackup(SaveFile) ?? throw new IOException(Loc.T("godot.main.error.save_load_failed"))); }
            // A missing options file is read as "{}", which yields default options. The map and
            // seed fallback applies only when deserialization returns null.
            _options = JsonSerializer.Deserialize(_storage.Read(OptionsFile) ?? "{}", CoreJsonContext.Default.GameOptions) ?? new() { Map = _local.State.Map, Seed = _local.State.Seed };
        }
        _multiplayer = false; EnterGame();
    });

    /// <summary>
    /// Leaves menu and timeline mode, clears the preview and enables the local session only outside
    /// multiplayer.
    /// </summary>
    private void EnterGame()
    {
        _menu = false; _timeline = false; _preview = null; _board.Visible = true; _board.TimelineView = false; _local.SetEnabled(!_multiplayer);
        if (_selected is null && Current is not null)
        {
            // With nothing selected, it picks the first town tile owned by the local seat (0 in a
            // local game), then records that tile's province.
            _selected = Current.Tiles.Values.FirstOrDefault(t => t.Owner == (_multiplayer ? _network.MySeat : 0) && t.Building == "town")?.Id;
            _province = _selected is null ? null : GameEngine.ProvinceAt(Current, _selected)?.Id;
        }
        Present(fit: true); ShowCommands();
        // In a replay, the game opens straight into the timeline at position 0.
        if (Watching) ShowTimeline(0);
    }

    /// <summary>
    /// Playback stops; replays go back to the menu and live games return to the board.
    /// </summary>
    private void LeaveTimeline()
    {
        _playing = false;
        if (Watching) ShowMenu(); else EnterGame();
    }

    private void Restart()
    {
        // When the rewind base is round 1, turn 1, the session restarts in place. Any other base
        // goes through `Start` as a restart.
        if (_local.Session?.Rewind?.Base is { Round: 1, TurnId: 1 })
        {
            Guard(() =>
            {
                _network.Disconnect(); _board.ClearCursors(); _multiplayer = false; ResetGameView();
                // Tutorial maps begin with 3 charges; other maps use monetization's starting
                // charge count.
                _local.Restart(_options, Tutorials.Find(_local.State.Map) is null ? _monetization.StartingCharges : 3);
                _selected = null; _province = null; EnterGame();
            });
            return;
        }
        Start(_options, true);
    }

    private void Start(GameOptions options, bool restarted = false) => Guard(() =>
    {
        // The player name and difficulty always come from the preferences, overriding values in
        // the passed options.
        _network.Disconnect(); _board.ClearCursors(); _multiplayer = false; ResetGameView(); _options = options; _options.PlayerName = _prefs.PlayerName; _options.Difficulty = _prefs.Difficulty;
        _local.New(options, restarted, Tutorials.Find(options.Map) is null ? _monetization.StartingCharges : 3);
        // Options are written after the session is created, so `Continue` can later restore them.
        _storage.Write(OptionsFile, JsonSerializer.Serialize(_options, CoreJsonContext.Default.GameOptions));
        _selected = null; _province = null; EnterGame();
    });
}
