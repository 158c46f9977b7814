/*
 * Builds and refreshes the multiplayer room screen: a header with room code, clock and actions, a
 * seat roster with team pickers, a map setup card, host controls and room chat. BuildLobby creates
 * the lasting containers once and keeps them in fields. RefreshLobby then rebuilds their contents
 * from each RoomSnapshot, so BuildLobby must run first. The leader's edits go to the server as
 * "configure", "pause", "start" or "newLobby" messages. SubmitLobbyMap skips map options it has
 * already sent and keeps the start button in step, and LayoutLobby fits columns and orientation to
 * the window width.
 */
using System;
using System.Linq;
using System.Text.Json;
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main
{
	private void BuildLobby(RoomSnapshot room, string shape)
	{
		// Clearing these fields stops a previous room's setup card or submitted-map key from
		// carrying over, so the first map of this room is sent even if its options match the last
		// one.
		_lobbyShape = shape;
		_lobbySubmittedMap = null;
		_lobbySetup = null;
		_lobbySetupSlot = null;
		_menu = true;
		SetSurface("room");
		Clear(_panel);
		Clear(_selectionHeader);
		var header = new HBoxContainer();
		header.AddThemeConstantOverride("separation", 22);
		_selectionHeader.AddChild(header);
		// Both back links go through LeaveLobby, so the connection is dropped before the menu or
		// match list is shown.
		BackLink(header, Loc.T("godot.game.common.main_menu"), () => LeaveLobby(ShowMenu));
		var matches = BackLink(header, Loc.T("godot.main.lobby.my_matches"), () => LeaveLobby(ShowMultiplayer));
		matches.Icon = Ui.Glyph("res://Assets/UI/versus.svg");
		_lobbyHeader = new BoxContainer();
		_lobbyHeader.AddThemeConstantOverride("separation", 14);
		_panel.AddChild(_lobbyHeader);
		_multiplayerColumns = new GridContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		_multiplayerColumns.AddThemeConstantOverride("h_separation", 24);
		_multiplayerColumns.AddThemeConstantOverride("v_separation", 16);
		_panel.AddChild(_multiplayerColumns);
		var roster = ScrollCard(_multiplayerColumns);
		Label(roster, Loc.T("godot.main.lobby.commanders_heading"), 11).Modulate = BoardView.Gold;
		Label(roster, Loc.T("godot.main.lobby.roster_hint"), 12).Modulate = Ui.Muted;
		_lobbySeats = new VBoxContainer();
		_lobbySeats.AddThemeConstantOverride("separation", 8);
		roster.AddChild(_lobbySeats);
		if (_steam.IsAvailable)
		{
			var friend = Entry(roster, "", Loc.T("godot.main.lobby.steam_friend_placeholder"));
			Button(roster, Loc.T("godot.main.lobby.invite_steam"), () => Async(async () =>
			{
				// Empty or non-numeric text throws here, before any invitation is fetched or
				// published.
				if (!ulong.TryParse(friend.Text, out var id))
					throw new ArgumentException(Loc.T("godot.main.error.invalid_steam_id"));
				// The room is published with the invitation before the invite is sent, and the
				// invite's boolean result picks the notice.
				var invitation = await RoomInvitation(room.Code);
				_steam.PublishRoom(invitation, room.Code);
				Notify(_steam.Invite(id, invitation) ? Loc.T("godot.main.notice.steam_invited") : Loc.T("godot.main.notice.steam_invite_failed"));
			}), false);
		}
		Rule(roster);
		BuildRoomChat(roster);
		// The setup card is the grid's second child. LayoutLobby uses two columns only when there
		// is more than one child, so rooms past the lobby stage stay single-column.
		if (room.Status == "lobby")
		{
			_lobbySetupSlot = ScrollCard(_multiplayerColumns);
			PlaceLobbySetup(room);
		}
		_lobbyHost = new BoxContainer();
		_lobbyHost.AddThemeConstantOverride("separation", 10);
		_panel.AddChild(_lobbyHost);
	}

	/// <summary>
	/// Rebuilds header, seats and host controls from the snapshot. "stacked" marks the leader
	/// during the lobby stage, who gets a team picker per seat and the arrangement buttons instead
	/// of plain team text.
	/// </summary>
	private void RefreshLobby(RoomSnapshot room)
	{
		var leader = _network.IsLeader;
		var stacked = leader && room.Status == "lobby";
		Clear(_lobbyHeader);
		var info = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		info.AddThemeConstantOverride("separation", 2);
		_lobbyHeader.AddChild(info);
		SecretText(info, "godot.main.lobby.title", room.Code, SecretKind.Code, 30).AddThemeFontOverride("font", Ui.Heading);
		// Example: live mode with 90 turn seconds passes the live label and Duration(90), which is
		// the minutes entry with 1 and 0.
		var settings = Loc.T("godot.main.lobby.clock", Loc.T(room.Clock.Mode == "async" ? "godot.main.lobby.mode_async" : "godot.main.lobby.mode_live"), Duration(room.Clock.TurnSeconds));
		var subtitle = Label(info, string.Join(" · ", ServerConnection.Destination(_network.Address).Label, settings, Loc.T("godot.main.lobby.status." + room.Status)), 13);
		subtitle.Modulate = Ui.Muted;
		subtitle.TooltipText = Loc.T("godot.main.lobby.region_locked");
		subtitle.MouseFilter = Control.MouseFilterEnum.Pass;
		var actions = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, Alignment = FlowContainer.AlignmentMode.End };
		actions.AddThemeConstantOverride("h_separation", 8);
		_lobbyHeader.AddChild(actions);
		LobbyAction(actions, Loc.T("godot.main.lobby.copy_invitation"), () => Async(async () =>
		{
			DisplayServer.ClipboardSet(await RoomInvitation(room.Code));
			Notify(Loc.T("godot.main.notice.invitation_copied"));
		}), Ui.Tone.Secondary, false);
		// The return button appears only when the room already carries game state.
		if (room.State != null)
			LobbyAction(actions, Loc.T("godot.main.lobby.return_to_board"), EnterGame, Ui.Tone.Primary);
		if (room.Status == "finished" && leader)
			LobbyAction(actions, Loc.T("godot.main.lobby.new_lobby"), () => Guard(() => _network.Send(new ClientMessage { Type = "newLobby" })), Ui.Tone.Primary);
		if (room.Status == "lobby")
			LobbyAction(actions, Loc.T("godot.main.lobby.leave"), () => Guard(() =>
			{
				_network.Leave();
				Notify(Loc.T("godot.main.notice.leaving_room"));
			}), Ui.Tone.Danger, _network.Pending).TooltipText = Loc.T("godot.main.lobby.leave_hint");
		Clear(_lobbySeats);
		foreach (var seat in room.Seats)
		{
			var row = new HBoxContainer();
			row.AddThemeConstantOverride("separation", 10);
			_lobbySeats.AddChild(row);
			// Seat numbers are zero-based and shown plus one. A seat with no player reads as open,
			// otherwise online or away by its connection flag.
			var state = Loc.T(seat.PlayerId == room.LeaderPlayerId ? "godot.main.lobby.seat_entry_host" : "godot.main.lobby.seat_entry", seat.Seat + 1, seat.DisplayName, Loc.T(seat.PlayerId == null ? "godot.main.lobby.seat.open" : seat.Connected ? "godot.main.lobby.seat.online" : "godot.main.lobby.seat.away"));
			if (!stacked && seat.Team != null)
				state += " · " + Loc.T("godot.main.lobby.team", seat.Team.Value);
			Label(row, state, 15).SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			if (stacked)
			{
				var team = new OptionButton { Disabled = _network.Pending, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
				team.AddItem(Loc.T("godot.main.lobby.free_for_all"), -1);
				// Seventeen items: index 0 is free-for-all and index i is team i, so Selected
				// equals the team number and a null team maps to 0.
				for (var i = 1; i <= 16; i++)
					team.AddItem(Loc.T("godot.main.lobby.team", i), -1);
				team.Selected = seat.Team ?? 0;
				row.AddChild(team);
				team.ItemSelected += _ => Guard(() =>
				{
					// Sends a full team list over PlayerCount slots: the changed seat gets the
					// picked team (0 becomes null), other seats keep their current team, and slots
					// with no seat entry get null. Example: with 4 players, seat 2 picking team 3
					// gives [t0, t1, 3, t3].
					var options = MultiplayerMapSetup.Copy(room.Options);
					options.Humans = OccupiedSeats(room).ToList();
					options.Teams = Enumerable.Range(0, room.Options.PlayerCount).Select(id => id == seat.Seat ? (team.Selected == 0 ? null : (int?)team.Selected) : room.Seats.Find(s => s.Seat == id)?.Team).ToList();
					_network.Send(new ClientMessage { Type = "configure", Options = options });
				});
			}
		}
		if (stacked)
		{
			var arrangements = new HFlowContainer();
			arrangements.AddThemeConstantOverride("h_separation", 8);
			_lobbySeats.AddChild(arrangements);
			// Teams come from each seat's position in the Seats list, not its seat number:
			// positions 0 and 1 form team 1, positions 2 and 3 form team 2, and so on. Seat
			// numbers missing from the list get null.
			LobbyAction(arrangements, Loc.T("godot.main.lobby.pair_teams"), () => Guard(() =>
			{
				var options = MultiplayerMapSetup.Copy(room.Options);
				options.Teams = Enumerable.Range(0, room.Options.PlayerCount).Select(id =>
				{
					var index = room.Seats.FindIndex(seat => seat.Seat == id);
					return index < 0 ? (int?)null : index / 2 + 1;
				}).ToList();
				_network.Send(new ClientMessage { Type = "configure", Options = options });
			}), Ui.Tone.Secondary, _network.Pending);
			LobbyAction(arrangements, Loc.T("godot.main.lobby.free_for_all"), () => Guard(() =>
			{
				var options = MultiplayerMapSetup.Copy(room.Options);
				// A null team list means free-for-all for every seat.
				options.Teams = null;
				_network.Send(new ClientMessage { Type = "configure", Options = options });
			}), Ui.Tone.Secondary, _network.Pending);
		}
		// An existing card is updated in place; when Accept returns false, the card is rebuilt
		// from the snapshot's options.
		if (room.Status == "lobby" && _lobbySetup is {} setup && GodotObject.IsInstanceValid(setup))
		{
			setup.SetOccupied(OccupiedSeats(room));
			if (!setup.Accept(room.Options)) PlaceLobbySetup(room);
		}
		Clear(_lobbyHost);
		// Cleared on each refresh so SubmitLobbyMap and FitLobbyStart never touch the button freed
		// by Clear above.
		_lobbyStart = null;
		// Host controls show only to the leader and only until the room finishes.
		_lobbyHost.Visible = leader && room.Status != "finished";
		if (_lobbyHost.Visible)
		{
			var grid = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			grid.AddThemeConstantOverride("h_separation", 10);
			grid.AddThemeConstantOverride("v_separation", 8);
			_lobbyHost.AddChild(grid);
			Caption(grid, Loc.T("godot.main.lobby.host_heading")).Modulate = BoardView.Gold;
			var mode = new OptionButton { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
			mode.AddItem(Loc.T("godot.main.lobby.mode_live"), -1);
			mode.AddItem(Loc.T("godot.main.lobby.mode_async"), -1);
			mode.Selected = room.Clock.Mode == "async" ? 1 : 0;
			grid.AddChild(mode);
			Caption(grid, Loc.T("godot.main.lobby.turn_timer"));
			// Turn timer ranges from 5 seconds to 604800 seconds (seven days), in steps of 5.
			var seconds = new SpinBox
			{
				MinValue = 5,
				MaxValue = 604800,
				Value = room.Clock.TurnSeconds,
				Step = 5,
				SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
			};
			grid.AddChild(seconds);
			// Changing mode only presets the timer (86400 for async, 60 for live); nothing is sent
			// until the apply button is pressed.
			mode.ItemSelected += i => seconds.Value = i == 1 ? 86400 : 60;
			LobbyAction(grid, Loc.T("godot.main.lobby.apply_mode"), () => Guard(() => _network.Send(new ClientMessage
			{
				Type = "configure",
				Mode = mode.Selected == 1 ? "async" : "live",
				TurnSeconds = (int)seconds.Value
			})), Ui.Tone.Secondary, _network.Pending);
			if (room.Status == "playing")
				LobbyAction(grid, Loc.T(room.Clock.Paused ? "godot.main.lobby.resume" : "godot.main.lobby.pause"), () => Guard(() => _network.Send(new ClientMessage { Type = "pause", Paused = !room.Clock.Paused })), Ui.Tone.Secondary, _network.Pending);
			if (room.Status == "lobby")
			{
				// Start stays disabled until LobbyReady holds; SubmitLobbyMap re-evaluates it
				// later.
				_lobbyStart = GoldButton(_lobbyHost, Loc.T("godot.main.lobby.start"), () => Guard(() => _network.Send(new ClientMessage { Type = "start" })), !LobbyReady());
				_lobbyStart.CustomMinimumSize = new Vector2(220, 44);
				FitLobbyStart();
			}
		}
		// Runs last so pending map edits are sent and the new start button gets its correct
		// enabled state.
		SubmitLobbyMap();
	}

	/// <summary>
	/// Replaces the setup card. Options is a copy so edits leave the snapshot untouched, while
	/// AcceptedOptions keeps the server's version. Only the leader's card is editable and wired to
	/// SubmitLobbyMap. It is only reached after BuildLobby created the slot.
	/// </summary>
	private void PlaceLobbySetup(RoomSnapshot room)
	{
		Clear(_lobbySetupSlot);
		_lobbySetup = new MultiplayerMapSetup
		{
			Options = MultiplayerMapSetup.Copy(room.Options),
			AcceptedOptions = room.Options,
			Lobby = true,
			ReadOnly = !_network.IsLeader,
			Occupied = OccupiedSeats(room)
		};
		_lobbySetupSlot!.AddChild(_lobbySetup);
		if (_network.IsLeader) _lobbySetup.Changed += SubmitLobbyMap;
	}

	/// <summary>
	/// Sends map options only for the leader with a live, dirty setup that has ready options and no
	/// pending request. The key joins room id and serialized options, so repeated change events
	/// with the same options send once, while the same options in a new room are sent again.
	/// </summary>
	private void SubmitLobbyMap()
	{
		if (_network.Room is {} room && _lobbySetup is {} setup && GodotObject.IsInstanceValid(setup) && !_network.Pending && _network.IsLeader && setup.Dirty && setup.ReadyOptions is {} options)
		{
			var key = room.Id + JsonSerializer.Serialize(options, CoreJsonContext.Default.GameOptions);
			if (_lobbySubmittedMap != key)
			{
				_lobbySubmittedMap = key;
				setup.MarkSubmitted();
				Guard(() => _network.Send(new ClientMessage { Type = "configure", Options = options }));
			}
		}
		// The start button is refreshed whether or not anything was sent.
		if (_lobbyStart != null && GodotObject.IsInstanceValid(_lobbyStart))
			_lobbyStart.Disabled = !LobbyReady();
	}

	/// <summary>
	/// Ready means nothing is pending and the setup has ready options with no unsubmitted edits.
	/// </summary>
	private bool LobbyReady() => !_network.Pending && _lobbySetup is { } setup && GodotObject.IsInstanceValid(setup) && setup.ReadyOptions != null && !setup.Dirty;

	/// <summary>
	/// Returns the seat numbers that hold a player.
	/// </summary>
	private static int[] OccupiedSeats(RoomSnapshot room) => [.. room.Seats.Where(s => s.PlayerId != null).Select(s => s.Seat)];

	private void LeaveLobby(Action next)
	{
		// Disconnects and clears the multiplayer flag before the next screen builds, so that
		// screen sees no active room.
		_network.Disconnect();
		_multiplayer = false;
		next();
	}

	private void LayoutLobby(Vector2 s)
	{
		// Width is capped at 1160 with 16 px margins. Example: at 1400 wide, width is 1160 and
		// left is 120; at 900 wide, width is 868 and left is 16. The shell sits 48 px below the
		// header and is at least 120 tall.
		var width = Mathf.Min(1160, s.X - 32);
		var left = (s.X - width) / 2;
		var top = s.X <= 800 ? 8 : 16;
		_selectionHeader.Position = new Vector2(left, top);
		_selectionHeader.Size = new Vector2(width, 40);
		_shell.Position = new Vector2(left, top + 48);
		_shell.Size = new Vector2(width, Mathf.Max(120, s.Y - top - 64));
		if (_multiplayerColumns == null || !GodotObject.IsInstanceValid(_multiplayerColumns)) return;
		// Two columns need at least 1050 px and the setup card. Then the outer panel stops
		// scrolling and each card scrolls itself; in one column the reverse holds, so only one
		// scroller is active.
		var columns = s.X >= 1050 && _multiplayerColumns.GetChildCount() > 1;
		// Below 760 px the header and host rows switch to vertical layout.
		var stacked = s.X < 760;
		_multiplayerColumns.Columns = columns ? 2 : 1;
		_panel.GetParent<ScrollContainer>().VerticalScrollMode = columns ? ScrollContainer.ScrollMode.Disabled : ScrollContainer.ScrollMode.Auto;
		_panel.SizeFlagsVertical = columns ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill;
		foreach (var child in _multiplayerColumns.GetChildren())
			if (child.GetChildOrNull<ScrollContainer>(0) is {} scroll) scroll.VerticalScrollMode = columns ? ScrollContainer.ScrollMode.Auto : ScrollContainer.ScrollMode.Disabled;
		if (_lobbyHeader != null && GodotObject.IsInstanceValid(_lobbyHeader)) _lobbyHeader.Vertical = stacked;
		if (_lobbyHost != null && GodotObject.IsInstanceValid(_lobbyHost)) _lobbyHost.Vertical = stacked;
		FitLobbyStart();
	}

	private void FitLobbyStart()
	{
		// Below 760 px the start button fills the row; otherwise it sits at the end.
		if (_lobbyStart != null && GodotObject.IsInstanceValid(_lobbyStart)) _lobbyStart.SizeFlagsHorizontal = UiSize.X < 760 ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkEnd;
	}

	private static Label Caption(Node parent, string text)
	{
		var label = Label(parent, text, 11);
		label.AutowrapMode = TextServer.AutowrapMode.Off;
		label.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		return label;
	}

	/// <summary>
	/// Uses the largest fitting unit plus the next smaller one, truncating remainders. Examples: 45
	/// gives seconds 45, 125 gives minutes 2 and 5, 3700 gives hours 1 and 1, 90000 gives days 1
	/// and 1.
	/// </summary>
	private static string Duration(int seconds)
	{
		if (seconds < 60) return Loc.T("godot.main.duration.seconds", seconds);
		if (seconds < 3600) return Loc.T("godot.main.duration.minutes", seconds / 60, seconds % 60);
		if (seconds < 86400) return Loc.T("godot.main.duration.hours", seconds / 3600, seconds % 3600 / 60);
		return Loc.T("godot.main.duration.days", seconds / 86400, seconds % 86400 / 3600);
	}

	private static Button LobbyAction(Node parent, string text, Action action, Ui.Tone tone = Ui.Tone.Secondary, bool disabled = false)
	{
		var button = Ui.Style(Button(parent, text, action, disabled), tone);
		button.CustomMinimumSize = new Vector2(0, 38);
		button.AddThemeFontSizeOverride("font_size", 13);
		return button;
	}

	private static Button RoomAction(Node parent, string text, Action action, bool disabled = false)
	{
		var button = FlatButton(parent, text, action);
		button.Disabled = disabled;
		button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		button.CustomMinimumSize = new Vector2(0, 32);
		return button;
	}

	private void ShowChat()
	{
		// Toggles the chat flag and redraws the command area so it takes effect.
		_roomChatOpen = !_roomChatOpen;
		ShowCommands();
	}

	private void BuildRoomChat(Node parent)
	{
		Label(parent, Loc.T("godot.main.chat.heading"), 11).Modulate = BoardView.Gold;
		_chatScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 180), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		parent.AddChild(_chatScroll);
		_chatList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_chatScroll.AddChild(_chatList);
		RefreshRoomChat();
		var composer = new HBoxContainer();
		parent.AddChild(composer);
		var channel = new OptionButton();
		channel.AddItem(Loc.T("godot.main.chat.channel.room"), -1);
		channel.AddItem(Loc.T("godot.main.chat.channel.team"), -1);
		channel.AddItem(Loc.T("godot.main.chat.channel.whisper"), -1);
		channel.Selected = _chatChannel;
		composer.AddChild(channel);
		var recipient = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		// Recipients are occupied seats other than the player's own. The array is captured so the
		// picker's selected index maps straight to a seat.
		var seats = _network.Room?.Seats.Where(seat => seat.PlayerId != null && seat.Seat != _network.MySeat).ToArray() ?? [];
		foreach (var seat in seats) recipient.AddItem(seat.DisplayName, -1);
		composer.AddChild(recipient);
		// The channel choice lives in _chatChannel and the draft in _chatDraft, so both survive a
		// rebuild; the recipient picker shows only for whispers.
		recipient.Visible = (ChatChannel)_chatChannel == ChatChannel.Whisper;
		channel.ItemSelected += index => { _chatChannel = (int)index; recipient.Visible = (ChatChannel)index == ChatChannel.Whisper; };
		var line = new HBoxContainer();
		parent.AddChild(line);
		var text = Entry(line, _chatDraft, Loc.T("godot.main.chat.placeholder"));
		text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		text.MaxLength = 500;
		text.TextChanged += draft => _chatDraft = draft;
		RoomAction(line, Loc.T("godot.main.chat.send"), () => Guard(() =>
		{
			var message = text.Text.Trim();
			if (message.Length == 0) return;
			// The channel goes out as the lower-cased enum name. A recipient is sent only for a
			// whisper with at least one candidate; otherwise null.
			_network.Chat(message, ((ChatChannel)channel.Selected).ToString().ToLowerInvariant(), (ChatChannel)channel.Selected == ChatChannel.Whisper && seats.Length != 0 ? seats[recipient.Selected].PlayerId : null);
			text.Text = _chatDraft = "";
		}));
		// Enter presses the line's second child, the send button added after the entry, so both
		// paths share one handler.
		text.TextSubmitted += _ => line.GetChild<Button>(1).EmitSignal(BaseButton.SignalName.Pressed);
	}

	private void RefreshRoomChat()
	{
		// Does nothing until the chat list exists and is in the scene tree.
		if (_chatList == null || !GodotObject.IsInstanceValid(_chatList) || !_chatList.IsInsideTree()) return;
		var scroll = _chatScroll;
		// Follows new messages only if the view was within 30 px of the bottom before rebuilding,
		// so reading older messages is not interrupted.
		var shouldFollow = scroll != null && GodotObject.IsInstanceValid(scroll) && scroll.ScrollVertical + scroll.Size.Y >= scroll.GetVScrollBar().MaxValue - 30;
		Clear(_chatList);
		foreach (var message in _chat)
			Label(_chatList, Loc.T("godot.main.chat.entry", message.DisplayName, Loc.Text("godot.main.chat.tag." + message.Channel, message.Channel), message.Text), 12);
		if (_chat.Count == 0)
			Label(_chatList, Loc.T("godot.main.chat.empty"), 12);
		if (shouldFollow && scroll != null)
			Callable.From(() =>
			{
				if (GodotObject.IsInstanceValid(scroll) && scroll.IsInsideTree())
					scroll.ScrollVertical = (int)scroll.GetVScrollBar().MaxValue;
			}).CallDeferred();
	}
}
