/*
 * Runs the multiplayer and review side of the main scene: the journal and rewind timeline screens,
 * the multiplayer menu with its region picker, joining a room from a code or link, signing in to
 * the account server, and reacting to each server message. ShowMultiplayer builds the menu and
 * hands its buttons to a MultiplayerScope. Joining resolves the room, validates the region and
 * then calls Authenticate before ConnectRoom, so the room connection always gets the token just
 * obtained. Sign-in state lives in four fields (_identity, _token, _refreshToken, _authAddress)
 * that AcceptIdentity and ForgetSessionIfAccountMoved set or clear together. NetworkChanged then
 * routes chat, teammate cursors, the saved room and the lobby-or-game switch.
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

namespace Selmeza.Native;

public partial class Main : Node2D
{
    private void ShowJournal()
    {
        Heading(Loc.T("godot.main.journal.title"), "");
        // Entries are listed newest first. With no Current game the null-coalesce yields an empty
        // collection, so only the two buttons appear.
        foreach (var entry in Current?.Log.AsEnumerable().Reverse() ?? [])
        {
            Label(_panel,
                Loc.T("godot.main.journal.entry", entry.Round, Loc.Keyed(entry.Key, entry.Args, entry.Text)),
                14);
        }

        Button(_panel, Loc.T("godot.main.journal.copy"), () =>
        {
            if (Current is not null)
            {
                // The copied text is labelled with the room clock mode in multiplayer, falling
                // back to the multiplayer title when there is no room, and with the single-player
                // label otherwise.
                DisplayServer.ClipboardSet(GamePresentation.JournalText(
                    Current,
                    _multiplayer ? _network.Room?.Clock.Mode ?? Loc.T("godot.main.multiplayer.title") : Loc.T("godot.main.single_player")));
            }
        }, false);
        Button(_panel, Loc.T("godot.main.return_to_command"), ShowCommands, false);
    }

    private void ShowTimeline()
    {
        ShowTimeline(null);
    }

    private void ShowTimeline(int? start)
    {
        // The timeline exists only in single player with a session that carries Rewind data; in
        // every other case this is a no-op.
        if (_multiplayer || _local.Session?.Rewind is not { } timeline)
        {
            return;
        }

        // Opening a replay's timeline is not reported to analytics; only a live session's is.
        if (!timeline.Replay)
        {
            _analytics.Opened(_local.Session);
        }

        // Moments are recomputed on each open so Seek validates against the current session's
        // list.
        _timewarpMoments = TimewarpMoments();
        _timeline = true;
        _playing = false;
        // Local input is disabled so the board only shows the preview and cannot change the game
        // while browsing.
        _local.SetEnabled(false);
        // Without a start index the view opens on the last moment. If there are no moments, it
        // opens at Steps.Count, the end of the recorded steps.
        _timelineIndex = start ?? (_timewarpMoments.LastOrDefault()?.Index ?? timeline.Steps.Count);
        _preview = _local.Preview(_timelineIndex);
        _board.TimelineView = true;
        Present(null, false);
        DrawTimeline();
        _board.Fit();
    }

    private void Seek(int index)
    {
        // Seek accepts only indexes that match a listed moment, so the timeline can stop only on
        // those positions; any other index is ignored.
        if (_timewarpMoments.All(moment => moment.Index != index))
        {
            return;
        }

        _timelineIndex = index;
        _preview = _local.Preview(_timelineIndex);
        Present(null, false);
        UpdateTimewarpControls();
    }

    private LineEdit RegionSelector(VBoxContainer parent)
    {
        Label(parent, Loc.T("godot.main.region.label"), 12);
        // The starting choice comes from the saved server address, so the picker reflects the last
        // applied region.
        var target = ServerConnection.Destination(_prefs.ServerAddress);
        var selector = new OptionButton();
        parent.AddChild(selector);
        foreach (var region in Regions.Available)
        {
            selector.AddItem(region.Label);
        }

        if (ServerConnection.CustomServersEnabled)
        {
            selector.AddItem(Loc.T("godot.main.region.custom"));
        }

        // The custom entry is appended after all regions, so its index equals
        // Regions.Available.Count (with 3 regions, custom is item 3). For a known region FindIndex
        // matches on ServiceId and returns -1 if none matches.
        selector.Selected = target.RegionId == "custom"
            ? Regions.Available.Count
            : Regions.Available.ToList().FindIndex(r => r.ServiceId == target.ServiceId);
        // This hidden entry is returned to the caller as the address source for joining. It is
        // kept in sync with the picker by the handler below.
        var address = Entry(parent, target.ApiOrigin, "http://localhost:5088");
        address.Visible = false;
        if (ServerConnection.CustomServersEnabled && target.RegionId == "custom")
        {
            Label(parent, Loc.T("godot.main.region.server_url"), 12);
            var draft = Entry(parent, target.ApiOrigin, "http://localhost:5088");
            Button(parent, Loc.T("godot.main.region.use_address"), () =>
            {
                Guard(() =>
                {
                    // Changing servers is refused while an operation, an identity refresh or a
                    // room connection is active. The exception is thrown inside Guard before
                    // anything is saved.
                    if (_operationBusy || _refreshingIdentity || _network.Room is not null)
                    {
                        throw new IOException(Loc.T("godot.main.region.busy"));
                    }

                    // The typed text is normalised through Destination, and the result's origin,
                    // region and service are saved together.
                    var selected = ServerConnection.Destination(draft.Text);
                    _prefs.ServerAddress = selected.ApiOrigin;
                    _prefs.SelectedRegionId = selected.RegionId;
                    _prefs.ServiceId = selected.ServiceId;
                    _storage.SavePreferences(_prefs);
                    // Disconnecting and dropping a sign-in that belongs to another account server
                    // keep old tokens from being sent to the new server. The screen is then
                    // rebuilt for the new choice.
                    _network.Disconnect();
                    ForgetSessionIfAccountMoved();
                    ShowMultiplayer();
                });
            }, false);
        }

        if (_network.Room is not null)
        {
            selector.Disabled = true;
            address.Editable = false;
            Label(parent, Loc.T("godot.main.region.locked"), 12);
        }

        selector.ItemSelected += (long index) =>
        {
            // While busy, the picker snaps back to the last applied target. target is captured and
            // reassigned below, so this reverts to the latest accepted choice, not the first one.
            if (_operationBusy || _refreshingIdentity || _network.Room is not null)
            {
                selector.Selected = target.RegionId == "custom"
                    ? Regions.Available.Count
                    : Regions.Available.ToList().FindIndex(r => r.ServiceId == target.ServiceId);
                return;
            }

            // Any index past the region list is the custom item, which starts at the default local
            // address until the user applies another.
            target = index < Regions.Available.Count
                ? Regions.Available[(int)index]
                : ServerConnection.Destination("http://localhost:5088");
            address.Text = target.ApiOrigin;
            _prefs.ServerAddress = target.ApiOrigin;
            _prefs.SelectedRegionId = target.RegionId;
            _prefs.ServiceId = target.ServiceId;
            _storage.SavePreferences(_prefs);
            _network.Disconnect();
            ForgetSessionIfAccountMoved();
            ShowMultiplayer();
        };
        return address;
    }

    private void ForgetSessionIfAccountMoved()
    {
        // The sign-in is kept only while its account server matches the account address of the new
        // selection. Blanking the tokens makes AuthenticateCore reload from the vault for the new
        // account.
        if (_identity is not null && _identity.ServerAddress != AccountAddress(_prefs.ServerAddress))
        {
            _identity = null;
            _token = "";
            _refreshToken = "";
            _authAddress = "";
        }
    }

    private void ShowMultiplayer()
    {
        // RequireAge receives this method as the follow-up, so the menu can be reopened once the
        // age question is answered.
        if (!RequireAge(ShowMultiplayer))
        {
            return;
        }

        _menu = true;
        _board.Visible = false;
        _local.SetEnabled(false);
        SetSurface("multiplayer");
        Clear(_panel);
        SelectionHeader(Loc.T("godot.main.multiplayer.title"), Loc.T("godot.main.multiplayer.description"), null, null);
        // Wide layouts put the join and create cards side by side: a 1280-wide UI gets two
        // columns, a 900-wide UI stacks them.
        _multiplayerColumns = new GridContainer
        {
            Columns = UiSize.X >= 1050 ? 2 : 1,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _multiplayerColumns.AddThemeConstantOverride("h_separation", 24);
        _multiplayerColumns.AddThemeConstantOverride("v_separation", 20);
        _panel.AddChild(_multiplayerColumns);
        var join = Card(_multiplayerColumns, 16);
        Label(join, Loc.T("godot.main.multiplayer.join_heading"), 11).Modulate = BoardView.Gold;
        var address = RegionSelector(join);
        Label(join, Loc.T("godot.main.commander.name"), 12);
        var name = Entry(join, _prefs.PlayerName, Loc.T("godot.main.commander.placeholder"));
        Label(join, Loc.T("godot.main.multiplayer.room_code"), 12);
        var code = Entry(join, "", Loc.T("godot.main.multiplayer.room_code_placeholder"));
        _roomCode = code;
        // The screen's actions are MultiplayerScope's (Main.Scopes.cs, Main.MultiplayerScope.cs).
        var scope = new MultiplayerScope { main = this, code = code, address = address, name = name, saved = _identity };
        GoldButton(join, Loc.T("godot.main.multiplayer.join_room"), scope.JoinRoom, false);
        code.TextSubmitted += scope.OnCodeSubmitted;
        Rule(join);
        Label(join, Loc.T("godot.main.multiplayer.matches_heading"), 11).Modulate = BoardView.Gold;
        var matches = new VBoxContainer();
        join.AddChild(matches);
        scope.matches = matches;
        Label(matches, Loc.T("godot.main.multiplayer.matches_hint"), 12);
        Button(join, Loc.T("godot.main.multiplayer.refresh_matches"), scope.RefreshMatches, false);
        Button(join, Loc.T("godot.main.multiplayer.notifications"), scope.OpenNotifications, false);
        var saved = _identity;
        // Rejoin is offered only when the signed-in identity remembers a non-empty room id.
        if (saved?.RoomId is { Length: > 0 })
        {
            Button(join, Loc.T("godot.main.multiplayer.rejoin"), scope.Rejoin, false);
        }

        var create = Card(_multiplayerColumns, 16);
        Label(create, Loc.T("godot.main.multiplayer.create_heading"), 11).Modulate = BoardView.Gold;
        Label(create, Loc.T("godot.main.multiplayer.create_hint"), 12);
        Button(create, Loc.T("godot.main.multiplayer.find_public"), scope.FindMatch, false);
        GoldButton(create, Loc.T("godot.main.multiplayer.create_room"), scope.EnterPrivateRoom, false);
        // The account card uses the identity saved for this selection's account address, which can
        // differ from _identity when the user has just switched regions.
        var savedForThisRegion = SavedIdentity(AccountAddress(_prefs.ServerAddress));
        var (title, intent) = IdentityAction(savedForThisRegion);
        var accountRow = new HBoxContainer();
        accountRow.AddThemeConstantOverride("separation", 12);
        Card(_panel, 14).AddChild(accountRow);
        var accountText = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        accountRow.AddChild(accountText);
        IdentityTitle(accountText, savedForThisRegion, 13);
        Label(accountText, IdentityHint(savedForThisRegion), 11).Modulate = Ui.Muted;
        scope.intent = intent;
        Button(accountRow, title, scope.OpenIdentity, false);
        Layout();
    }

    private async Task JoinLocator(string locator, string fallback, string name)
    {
        // Ineligible users return silently here, while AuthenticateCore throws for the same
        // condition.
        if (!AgeEligible)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(locator))
        {
            throw new ArgumentException(Loc.T("godot.main.error.enter_room_code"));
        }

        // An absolute URI must carry a room code; plain text that is not a URI, such as a bare
        // code, passes straight through as the code.
        if (Uri.TryCreate(locator.Trim(), UriKind.Absolute, out _)
            && string.IsNullOrWhiteSpace(NativePlatformHooks.RoomFromLink(locator.Trim())))
        {
            throw new ArgumentException(Loc.T("godot.main.error.link_without_code"));
        }

        // The server comes from the link when it names one, otherwise from the fallback address
        // the menu supplied.
        var address = NativePlatformHooks.ServerFromLocator(locator.Trim(), fallback);
        var code = NativePlatformHooks.RoomFromLink(locator.Trim()) ?? locator.Trim();
        var resolved = await _network.Request(address,
            "/v1/rooms/resolve/" + Uri.EscapeDataString(code),
            HttpClient.Method.Get);
        var response = JsonSerializer.Deserialize(resolved, ContractJsonContext.Default.ResolveRoomResponse)
            ?? throw new IOException(Loc.T("godot.main.error.invalid_room_response"));
        // The resolution is validated against the destination before any sign-in, so a rejected
        // region never triggers authentication.
        Regions.ValidateResolution(ServerConnection.Destination(address), response, ServerConnection.CustomServersEnabled);
        var server = address;
        // While connected to one server, a room on a different server cannot be joined; a room on
        // the same server can.
        if (_network.Room is not null && _network.Address != server)
        {
            throw new IOException(Loc.T("godot.main.error.disconnect_first"));
        }

        // The room id is read from the raw JSON rather than from the typed response.
        var id = resolved["roomId"]?.GetValue<string>()
            ?? throw new IOException(Loc.T("godot.main.error.missing_room_id"));
        // Authenticate runs first so _token is current, and _multiplayer is set before connecting
        // so NetworkChanged handles the incoming messages.
        await Authenticate(server, name);
        _multiplayer = true;
        _network.ConnectRoom(server, id, _token);
    }

    private async Task<string> RoomInvitation(string code)
    {
        var response = await _network.Request(_network.Address,
            "/v1/rooms/resolve/" + Uri.EscapeDataString(code),
            HttpClient.Method.Get);
        // A join link from the server is preferred; otherwise one is built locally. It is returned
        // only after the resolution passes validation.
        var invitation = response["joinUrl"]?.GetValue<string>() ?? NativePlatformHooks.Invitation(_network.Address, code);
        Regions.ValidateResolution(
            ServerConnection.Destination(_network.Address),
            JsonSerializer.Deserialize(response, ContractJsonContext.Default.ResolveRoomResponse)
                ?? throw new IOException(Loc.T("godot.main.error.invalid_room_response")),
            ServerConnection.CustomServersEnabled);
        return invitation;
    }

    /// <summary>
    /// Sign-in happens against an account origin derived from the selected server, which may differ
    /// from the gameplay server.
    /// </summary>
    private static string AccountAddress(string selected)
    {
        return Regions.AccountDestination(selected, ServerConnection.CustomServersEnabled).ApiOrigin;
    }

    private async Task Authenticate(string address, string name)
    {
        // The gate lets one sign-in run at a time. A second caller waits and then normally takes
        // the fast path, because the first has already stored a fresh token. It is released in
        // finally so a failed sign-in does not block later ones.
        await _authenticationGate.WaitAsync();
        try
        {
            await AuthenticateCore(address, name);
        }
        finally
        {
            _authenticationGate.Release();
        }
    }

    private async Task AuthenticateCore(string address, string name)
    {
        if (!AgeEligible)
        {
            throw new IOException(Loc.T("age.question"));
        }

        // Preferences are saved before any network call, so the chosen server and name persist
        // even if sign-in fails.
        var normalized = ServerConnection.NormalizeAddress(address);
        _prefs.ServerAddress = normalized;
        _prefs.SelectedRegionId = ServerConnection.Destination(normalized).RegionId;
        _prefs.ServiceId = ServerConnection.Destination(normalized).ServiceId;
        SetPlayerName(name);
        _storage.SavePreferences(_prefs);
        var account = AccountAddress(normalized);
        // Fast path: a token for the same account with more than 60 seconds left is reused. With
        // ExpiresAt at now+61 it returns; at now+60 it falls through. A null identity compares
        // false.
        if (_token.Length > 0 && _authAddress == account
            && _identity?.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60)
        {
            return;
        }

        // On an account change the vault's identity for that account is loaded and the old tokens
        // are blanked, so nothing from the previous server is reused.
        if (_identity?.ServerAddress != account)
        {
            _identity = _vault.Load(account);
            _token = "";
            _refreshToken = "";
            _analytics.SetAccount(_identity?.AnalyticsId);
        }

        _authAddress = account;
        // When Steam is available its ticket sign-in takes precedence over any saved identity. The
        // ticket is released in finally even if the request throws.
        if (_steam.IsAvailable)
        {
            var ticket = await _steam.GetSteamWebApiTicketAsync(CancellationToken.None);
            try
            {
                var steamResponse = await _network.Request(account, "/v1/auth/steam", HttpClient.Method.Post,
                    new JsonObject { ["ticket"] = ticket }, null);
                AcceptIdentity(steamResponse, account, true, "");
            }
            finally
            {
                _steam.ReleaseTicket();
            }

            return;
        }

        if (_identity?.ServerAddress == account)
        {
            // A saved identity with over 60 seconds left is adopted without a network call.
            if (_identity.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60)
            {
                _token = _identity.AccessToken;
                _refreshToken = _identity.RefreshToken;
                return;
            }

            if (_identity.RefreshToken.Length > 0)
            {
                var refreshed = await _network.Request(account, "/v1/auth/refresh", HttpClient.Method.Post,
                    new JsonObject { ["refreshToken"] = _identity.RefreshToken }, null);
                // A refresh must return the same player as the saved identity when one is known. A
                // mismatch throws before anything is saved.
                if (_identity.PlayerId.Length > 0 && refreshed["playerId"]?.GetValue<string>() != _identity.PlayerId)
                {
                    throw new IOException(Loc.T("godot.main.error.refresh_mismatch"));
                }

                AcceptIdentity(refreshed, account, true, "");
                return;
            }

            // A saved identity with neither time left nor a refresh token is an error rather than
            // a silent switch to a new guest.
            throw new IOException(Loc.T("godot.main.error.identity_expired"));
        }

        // With no saved identity for this account, a new guest account is created under the given
        // display name.
        var guest = await _network.Request(account, "/v1/auth/guest", HttpClient.Method.Post,
            new JsonObject { ["displayName"] = name }, null);
        AcceptIdentity(guest, account, true, "");
        Notify(Loc.T("godot.main.notice.guest_established"));
    }

    private void AcceptIdentity(JsonObject response, string address, bool preserveRoom = true, string email = "")
    {
        var playerId = response["playerId"]?.GetValue<string>()
            ?? throw new IOException(Loc.T("godot.main.error.missing_player_id"));
        // The previous identity counts only if it has the same server and player, so an email is
        // carried over only for the same player.
        var previous = _identity?.ServerAddress == address && _identity.PlayerId == playerId ? _identity : null;
        // Keeping the room needs only the same server; every call here passes true.
        var keepRoom = preserveRoom && _identity?.ServerAddress == address;
        var identity = new StoredIdentity
        {
            OriginAdopted = true,
            ServerAddress = address,
            ServiceId = ServerConnection.Destination(address).ServiceId,
            PlayerId = playerId,
            Email = email.Length > 0 ? email : previous?.Email ?? "",
            AccessToken = response["accessToken"]?.GetValue<string>()
                ?? throw new IOException(Loc.T("godot.main.error.missing_access_token")),
            RefreshToken = response["refreshToken"]?.GetValue<string>() ?? "",
            ExpiresAt = response["expiresAt"]?.GetValue<long>() ?? 0,
            RoomId = keepRoom ? _identity!.RoomId : "",
            RoomAddress = keepRoom ? _identity!.RoomAddress : "",
            AnalyticsId = (response["isGuest"]?.GetValue<bool>() ?? false)
                ? ""
                : response["analyticsId"]?.GetValue<string>() ?? ""
        };
        _vault.Save(identity);
        _analytics.SetAccount(identity.AnalyticsId);
        // This compares against the old _identity before it is replaced below. A player change
        // resets the cloud age state and schedules a profile sync two seconds out.
        if (_identity?.PlayerId != identity.PlayerId)
        {
            _ageCloudReady = false;
            ApplyAgeFeatures();
            RequestProfileSync(2.0);
        }

        _identity = identity;
        _token = identity.AccessToken;
        _refreshToken = identity.RefreshToken;
        _authAddress = address;
    }

    private void NetworkChanged(ServerMessage message)
    {
        if (!_multiplayer)
        {
            return;
        }

        // The chat key joins server address and room id, so chat, draft and channel reset whenever
        // either changes.
        if (_network.Room is { } currentRoom && _chatRoomKey != $"{_network.Address}/{currentRoom.Id}")
        {
            _chatRoomKey = $"{_network.Address}/{currentRoom.Id}";
            _chat.Clear();
            _chatDraft = "";
            _chatChannel = 0;
            RefreshRoomChat();
        }

        if (message.Type == "cursor" && message.Cursor is { } cursor && message.PlayerId is { } cursorId)
        {
            var cursorSeat = _network.Room?.Seats.FirstOrDefault(s => s.PlayerId == cursorId);
            var ownSeat = _network.Room?.Seats.FirstOrDefault(s => s.PlayerId == _network.PlayerId);
            // A cursor is drawn only during play, from a connected teammate other than this
            // player, with finite coordinates. Cursor messages stop here either way.
            if (_network.Room?.Status == "playing" && cursorId != _network.PlayerId
                && cursorSeat?.Connected == true && ownSeat?.Team is not null
                && cursorSeat.Team == ownSeat.Team && double.IsFinite(cursor.Q) && double.IsFinite(cursor.R))
            {
                _board.Cursor(cursorId, cursor.Q, cursor.R, cursorSeat.DisplayName, cursorSeat.Seat, cursor.Visible);
            }

            return;
        }
        else if (message.Chat is { } chat)
        {
            _chat.Add(chat);
            // The chat log keeps the latest 100 messages by dropping the oldest.
            if (_chat.Count > 100)
            {
                _chat.RemoveAt(0);
            }

            RefreshRoomChat();
            return;
        }
        else if (message.Type == "authenticated" && _network.Room?.Status == "lobby"
                                                 && _network.MySeat is null && !_network.Pending)
        {
            Guard(() => _network.Send(new ClientMessage { Type = "join", DisplayName = _prefs.PlayerName }));
        }

        // Messages without a room snapshot do nothing further, except that an ack on the room
        // screen resubmits the lobby map.
        if (message.Room is null)
        {
            if (message.Type == "ack" && _screen == "room")
            {
                SubmitLobbyMap();
            }

            return;
        }

        var room = _network.Room;
        if (room is null)
        {
            return;
        }

        var local = room.Seats.FirstOrDefault(s => s.PlayerId == _network.PlayerId);
        // Only teammates' cursors are kept; outside play, or without a team, the empty set clears
        // them all.
        _board.RetainCursors(room.Status == "playing" && local?.Team is not null
            ? room.Seats.Where(s => s.PlayerId is not null && s.PlayerId != _network.PlayerId
                && s.Connected && s.Team == local.Team).Select(s => s.PlayerId!).ToHashSet()
            : []);
        // The current room is saved with the identity so Rejoin can be offered later. Save errors
        // go through Guard.
        if (_identity is not null && (_identity.RoomId != room.Id || _identity.RoomAddress != _network.Address))
        {
            _identity.RoomId = room.Id;
            _identity.RoomAddress = _network.Address;
            Guard(() => _vault.Save(_identity));
        }

        if (message.Type == "ack" && room.Seats.All(s => s.PlayerId != _network.PlayerId) && !_network.Pending)
        {
            Notify(Loc.T("godot.main.notice.joining_lobby"));
        }

        // A lobby status, or an ack on the room screen, shows the lobby. Otherwise a game state
        // enters the game from the menu, or presents the last event's action in place.
        if (room.Status == "lobby" || (_screen == "room" && message.Type == "ack"))
        {
            ShowLobby();
        }
        else if (room.State is not null)
        {
            if (_menu)
            {
                EnterGame();
            }
            else
            {
                Present(message.Events.LastOrDefault()?.Action, false);
            }
        }
    }

    private void ShowLobby()
    {
        if (_network.Room is not { } room)
        {
            return;
        }

        // Returning to the lobby clears the previous result and sound progress so the next match
        // starts fresh.
        if (room.Status == "lobby")
        {
            _resultToken = null;
            _soundRevision = -1;
        }

        // The shape combines room, status and leadership, e.g. "r1/lobby/True". The lobby is
        // rebuilt only when it changes or the seats container is gone; otherwise it is refreshed
        // in place.
        var shape = $"{room.Id}/{room.Status}/{_network.IsLeader}";
        var rebuild = _screen != "room" || shape != _lobbyShape
            || _lobbySeats is null || !GodotObject.IsInstanceValid(_lobbySeats);
        if (rebuild)
        {
            BuildLobby(room, shape);
        }

        RefreshLobby(room);
        // Layout runs only after a rebuild, since an in-place refresh keeps the existing controls.
        if (rebuild)
        {
            Layout();
        }
    }
}
