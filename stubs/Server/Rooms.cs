// Stand-in for the game server (not the real one): rooms, their sockets and the turn clock. Room
// games are played through Selmeza.Core's own GameEngine; bot seats are played by its BotPlanner.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Selmeza.Contracts;
using Selmeza.Core;

namespace Selmeza.Server;

public sealed class Room
{
    public RoomSnapshot Snapshot { get; } = new();
    public GameSession? Session { get; set; }
    public bool Matchmaking { get; init; }
    public List<Client> Clients { get; } = [];
}

/// <summary>One open socket; frames to it are queued and written in order by its own loop.</summary>
public sealed class Client(WebSocket socket)
{
    public string? PlayerId { get; set; }
    public Channel<string> Outbox { get; } = Channel.CreateUnbounded<string>();

    public void Send(ServerMessage message) => Outbox.Writer.TryWrite(JsonSerializer.Serialize(message, ContractJsonContext.Default.ServerMessage));

    public void Send(JsonObject frame) => Outbox.Writer.TryWrite(frame.ToJsonString());

    /// <summary>Writes queued frames until the outbox is closed, then closes the socket.</summary>
    public async Task WriteAll()
    {
        try
        {
            await foreach (var text in Outbox.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException) { }
    }
}

/// <summary>A command the room turns down; sent back as an error frame.</summary>
public sealed class Refusal(string message, string code) : Exception(message)
{
    public string Code { get; } = code;
}

public static class Rooms
{
    static readonly Dictionary<string, Room> ById = [];

    public static Room? Find(string id) => ById.GetValueOrDefault(id);

    public static Room? ByCode(string code) => ById.Values.FirstOrDefault(r => string.Equals(r.Snapshot.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<Room> Of(string playerId) => ById.Values.Where(r => r.Snapshot.LeaderPlayerId == playerId || r.Snapshot.Seats.Any(s => s.PlayerId == playerId));

    public static Room Create(Account leader, GameOptions options, string? mode, int? turnSeconds, bool matchmaking)
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code;
        do code = new string(Enumerable.Range(0, 6).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray());
        while (ByCode(code) is not null);
        var room = new Room { Matchmaking = matchmaking };
        var s = room.Snapshot;
        s.Id = Guid.NewGuid().ToString("N");
        s.Code = code;
        s.LeaderPlayerId = leader.Id;
        s.Options = options;
        s.Clock.Mode = mode == "async" ? "async" : "live";
        s.Clock.TurnSeconds = Math.Clamp(turnSeconds ?? 60, 5, 604800);
        ArrangeSeats(room);
        ById[s.Id] = room;
        Console.WriteLine($"[room] {code} ({s.Id}) created by {leader.DisplayName}{(matchmaking ? " for matchmaking" : "")}");
        return room;
    }

    /// <summary>A matchmaking lobby with an open seat the player is not already in, else a new one.</summary>
    public static Room Match(Account player, GameOptions options, string? mode, int? turnSeconds) =>
        ById.Values.FirstOrDefault(r => r.Matchmaking && r.Snapshot.Status == "lobby"
            && r.Snapshot.Seats.Any(s => s.PlayerId is null) && r.Snapshot.Seats.All(s => s.PlayerId != player.Id))
        ?? Create(player, options, mode, turnSeconds, true);

    /// <summary>One seat per faction of the options; players on seats that went away take open ones.</summary>
    static void ArrangeSeats(Room room)
    {
        var s = room.Snapshot;
        var count = Math.Max(1, s.Options.PlayerCount);
        var moved = s.Seats.Where(seat => seat.Seat >= count && seat.PlayerId is not null).ToList();
        s.Seats.RemoveAll(seat => seat.Seat >= count);
        for (var i = s.Seats.Count; i < count; i++) s.Seats.Add(new RoomSeat { Seat = i });
        foreach (var seat in moved)
            if (s.Seats.FirstOrDefault(open => open.PlayerId is null) is { } open)
                (open.PlayerId, open.DisplayName, open.Connected) = (seat.PlayerId, seat.DisplayName, seat.Connected);
        foreach (var seat in s.Seats) seat.Team = s.Options.Teams?.ElementAtOrDefault(seat.Seat);
    }

    /// <summary>The room socket: the first frame authenticates, later frames are commands.</summary>
    public static async Task Serve(HttpContext context, string roomId)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        Room? room;
        lock (Accounts.Gate) room = Find(roomId);
        if (room is null) { context.Response.StatusCode = 404; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var client = new Client(socket);
        var writer = client.WriteAll();
        try
        {
            while (await Receive(socket) is { } text)
                lock (Accounts.Gate) Handle(room, client, text);
        }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException) { }
        finally
        {
            lock (Accounts.Gate)
                if (room.Clients.Remove(client) && room.Clients.All(c => c.PlayerId != client.PlayerId)
                    && room.Snapshot.Seats.FirstOrDefault(s => s.PlayerId == client.PlayerId) is { } seat)
                {
                    seat.Connected = false;
                    Broadcast(room, null, null, []);
                }
            client.Outbox.Writer.TryComplete();
            await writer;
        }
    }

    static async Task<string?> Receive(WebSocket socket)
    {
        var buffer = new byte[16384];
        using var text = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
        }
    }

    static void Handle(Room room, Client client, string text)
    {
        JsonObject? raw;
        try { raw = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return; }
        if (raw is null) return;
        if (client.PlayerId is null)
        {
            // Only an authenticate frame with a live access token opens the room.
            if (raw["type"]?.ToString() != "authenticate" || Accounts.ByAccessToken(raw["accessToken"]?.ToString()) is not { } account)
            {
                client.Send(Error(null, "Sign in again to open this room.", "unauthorized"));
                client.Outbox.Writer.TryComplete();
                return;
            }
            client.PlayerId = account.Id;
            room.Clients.Add(client);
            if (room.Snapshot.Seats.FirstOrDefault(s => s.PlayerId == account.Id) is { } seat) seat.Connected = true;
            foreach (var notification in account.Notifications.Where(n => n.RoomId == room.Snapshot.Id)) notification.Read = true;
            room.Snapshot.Clock.ServerNowUnixMs = Now();
            client.Send(new ServerMessage { Type = "authenticated", PlayerId = account.Id, Room = room.Snapshot });
            Broadcast(room, client, null, [], skipOrigin: true);
            return;
        }
        ClientMessage? message;
        try { message = raw.Deserialize(ContractJsonContext.Default.ClientMessage); }
        catch (JsonException) { return; }
        if (message is null) return;
        switch (message.Type)
        {
            case "ping": return;
            case "analyticsConsent":
                Console.WriteLine($"[analytics] consent from {client.PlayerId}: " + (message.Analytics is { } a ? $"on, distinct {a.DistinctId}, age {a.AgeBand}, {a.Platform} {a.AppVersion}" : "off"));
                return;
            case "cursor": Cursor(room, client, message); return;
            case "chat": Chat(room, client, message); return;
        }
        try
        {
            var events = Command(room, client.PlayerId, message);
            room.Snapshot.Revision++;
            Broadcast(room, client, message.RequestId, events);
        }
        catch (Refusal refusal) { client.Send(Error(message.RequestId, refusal.Message, refusal.Code)); }
        catch (RuleException rule)
        {
            var frame = Error(message.RequestId, rule.Message, "rule");
            frame["messageKey"] = rule.Key;
            frame["messageArgs"] = new JsonArray([.. rule.Args.Select(arg => (JsonNode?)arg)]);
            client.Send(frame);
        }
        catch (Exception e) { client.Send(Error(message.RequestId, e.Message, e is InvalidOperationException or ArgumentException ? "rule" : "failed")); }
    }

    static JsonObject Error(string? requestId, string message, string code) =>
        new() { ["type"] = "error", ["requestId"] = requestId, ["message"] = message, ["errorCode"] = code };

    /// <summary>Runs one room command and returns the game events it caused.</summary>
    static List<GameEvent> Command(Room room, string playerId, ClientMessage message)
    {
        var s = room.Snapshot;
        var seat = s.Seats.FirstOrDefault(x => x.PlayerId == playerId);
        // Game commands name the revision they were issued against; one made against an older room
        // (such as a command re-sent after a reconnect that was already applied) is refused.
        if (message.Type is "action" or "undo" or "start" or "newLobby" && message.ExpectedRevision is { } expected && expected != s.Revision)
            throw new Refusal("The room changed meanwhile; look again and retry.", "stale_revision");
        if (message.Type is "configure" or "pause" or "start" or "newLobby" && s.LeaderPlayerId != playerId)
            throw new Refusal("Only the host can do this.", "host_only");
        switch (message.Type)
        {
            case "join":
                if (seat is not null) return [];
                if (s.Status != "lobby") throw new Refusal("This match has already started.", "room_started");
                var open = s.Seats.FirstOrDefault(x => x.PlayerId is null) ?? throw new Refusal("This room is full.", "room_full");
                open.PlayerId = playerId;
                open.DisplayName = message.DisplayName ?? Accounts.Find(playerId)?.DisplayName ?? "Commander";
                open.Connected = true;
                s.LeaderPlayerId ??= playerId;
                Console.WriteLine($"[room] {s.Code}: {open.DisplayName} took seat {open.Seat + 1}");
                return [];
            case "leave":
                if (seat is not null && s.Status == "lobby") (seat.PlayerId, seat.DisplayName, seat.Connected) = (null, "", false);
                if (s.LeaderPlayerId == playerId) s.LeaderPlayerId = s.Seats.FirstOrDefault(x => x.PlayerId is not null && x.PlayerId != playerId)?.PlayerId;
                return [];
            case "configure":
                if (message.Options is { } options)
                {
                    if (s.Status != "lobby") throw new Refusal("The map can only change in the lobby.", "room_started");
                    s.Options = options;
                    ArrangeSeats(room);
                }
                if (message.Mode is "live" or "async") s.Clock.Mode = message.Mode;
                if (message.TurnSeconds is { } seconds)
                {
                    s.Clock.TurnSeconds = Math.Clamp(seconds, 5, 604800);
                    if (s.Status == "playing") RestartClock(room);
                }
                return [];
            case "pause":
                if (s.Status != "playing") throw new Refusal("No match is running.", "not_playing");
                var paused = message.Paused ?? !s.Clock.Paused;
                if (paused && !s.Clock.Paused) (s.Clock.RemainingMs, s.Clock.DeadlineUnixMs) = (Math.Max(0, (s.Clock.DeadlineUnixMs ?? Now()) - Now()), null);
                if (!paused && s.Clock.Paused) s.Clock.DeadlineUnixMs = Now() + s.Clock.RemainingMs;
                s.Clock.Paused = paused;
                return [];
            case "start":
                if (s.Status != "lobby") throw new Refusal("This match has already started.", "room_started");
                var humans = s.Seats.Where(x => x.PlayerId is not null).Select(x => x.Seat).ToList();
                if (humans.Count == 0) throw new Refusal("Nobody has taken a seat yet.", "no_players");
                s.Options.Humans = humans;
                var session = GameEngine.CreateSession(s.Options);
                foreach (var taken in s.Seats.Where(x => x.PlayerId is not null && !string.IsNullOrWhiteSpace(x.DisplayName)))
                    session = GameEngine.RenamePlayer(session, taken.Seat, taken.DisplayName);
                room.Session = session;
                s.Status = "playing";
                s.Clock.Paused = false;
                Console.WriteLine($"[room] {s.Code}: match started on {session.State.MapName ?? session.State.Map}");
                return Settle(room, [], null);
            case "action" or "undo":
                if (s.Status != "playing" || room.Session is null) throw new Refusal("No match is running.", "not_playing");
                if (seat is null) throw new Refusal("You have no seat in this match.", "no_seat");
                var action = message.Type == "undo" ? new GameAction { Type = "undo" } : message.Action ?? throw new Refusal("No action was given.", "no_action");
                if (s.Clock.Paused && action.Type != "surrender") throw new Refusal("The match is paused.", "paused");
                var before = room.Session;
                room.Session = GameEngine.Dispatch(before, seat.Seat, action);
                return Settle(room, GameEngine.EventsBetween(before.State, room.Session.State, action), (before.State.TurnId, before.State.ActivePlayer));
            case "newLobby":
                if (s.Status != "finished") throw new Refusal("The match has not ended.", "not_finished");
                room.Session = null;
                (s.Status, s.State, s.UndoDepth) = ("lobby", null, 0);
                (s.Clock.Paused, s.Clock.RemainingMs, s.Clock.DeadlineUnixMs, s.Clock.TurnOwner) = (false, 0, null, "");
                return [];
            default:
                throw new Refusal("Unknown command: " + message.Type, "unknown_command");
        }
    }

    /// <summary>
    /// Plays the bot seats until a human is to move (at most a few rounds at a time), then puts the
    /// game into the snapshot: a winner finishes the room, a new turn restarts the clock.
    /// </summary>
    static List<GameEvent> Settle(Room room, List<GameEvent> events, (int TurnId, int Player)? turnBefore)
    {
        var s = room.Snapshot;
        for (var turns = 0; turns < 64 && room.Session!.State is { Winner: null } state && state.Players[state.ActivePlayer].Kind != "human"; turns++)
        {
            var player = state.ActivePlayer;
            var plan = BotPlanner.PlanTurn(state, s.Options.Difficulty ?? "normal");
            foreach (var action in plan.Actions)
            {
                var before = room.Session;
                try { room.Session = GameEngine.Dispatch(before, player, action); }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException)
                {
                    if (action.Type == "endTurn") break;
                    continue;
                }
                events.AddRange(GameEngine.EventsBetween(before.State, room.Session.State, action));
            }
            if (room.Session.State == state) break;
        }
        var now = room.Session!.State;
        s.State = now;
        s.UndoDepth = room.Session.History.Count;
        if (now.Winner is not null)
        {
            s.Status = "finished";
            (s.Clock.DeadlineUnixMs, s.Clock.RemainingMs, s.Clock.TurnOwner) = (null, 0, "");
            Console.WriteLine($"[room] {s.Code}: match over, winner {now.Players.FirstOrDefault(p => p.Id == now.Winner)?.Name}");
        }
        else if (turnBefore != (now.TurnId, now.ActivePlayer))
        {
            RestartClock(room);
            // A player whose turn comes while away finds it under /v1/me/notifications.
            if (s.Seats.FirstOrDefault(x => x.Seat == now.ActivePlayer) is { PlayerId: { } id, Connected: false } && Accounts.Find(id) is { } away)
                away.Notifications.Add(new Notification { RoomId = s.Id, Revision = s.Revision + 1 });
        }
        return events;
    }

    /// <summary>The running turn gets the whole turn time again.</summary>
    static void RestartClock(Room room)
    {
        var clock = room.Snapshot.Clock;
        var state = room.Snapshot.State;
        clock.TurnOwner = state is null ? "" : state.Players[state.ActivePlayer].Kind == "human" ? "human" : "bot";
        clock.RemainingMs = clock.TurnSeconds * 1000L;
        clock.DeadlineUnixMs = clock.Paused ? null : Now() + clock.RemainingMs;
    }

    /// <summary>Called every half second: a live-mode turn whose time ran out is ended for its player.</summary>
    public static void Tick()
    {
        lock (Accounts.Gate)
            foreach (var room in ById.Values)
            {
                var s = room.Snapshot;
                if (s.Status != "playing" || room.Session is null || s.Clock.Paused || s.Clock.Mode != "live" || s.Clock.DeadlineUnixMs is not { } deadline || deadline > Now()) continue;
                var before = room.Session;
                var endTurn = new GameAction { Type = "endTurn" };
                List<GameEvent> events;
                try
                {
                    room.Session = GameEngine.Dispatch(before, before.State.ActivePlayer, endTurn);
                    events = GameEngine.EventsBetween(before.State, room.Session.State, endTurn);
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException) { events = []; }
                Console.WriteLine($"[room] {s.Code}: time ran out for seat {before.State.ActivePlayer + 1}");
                events = Settle(room, events, (before.State.TurnId, before.State.ActivePlayer));
                // An end of turn the rules refuse still gives the player a fresh clock, so this does not repeat every tick.
                if (room.Session == before) RestartClock(room);
                s.Revision++;
                Broadcast(room, null, null, events);
            }
    }

    /// <summary>Sends the room to everyone in it: the origin of a command gets it as the ack of its request.</summary>
    static void Broadcast(Room room, Client? origin, string? requestId, List<GameEvent> events, bool skipOrigin = false)
    {
        room.Snapshot.Clock.ServerNowUnixMs = Now();
        foreach (var client in room.Clients)
            if (client != origin || !skipOrigin)
                client.Send(new ServerMessage
                {
                    Type = client == origin && requestId is not null ? "ack" : "room",
                    RequestId = client == origin ? requestId : null,
                    Room = room.Snapshot,
                    Events = events,
                });
    }

    static void Chat(Room room, Client client, ClientMessage message)
    {
        var seats = room.Snapshot.Seats;
        var team = seats.FirstOrDefault(s => s.PlayerId == client.PlayerId)?.Team;
        var channel = message.Channel is "team" or "whisper" ? message.Channel : "room";
        var chat = new ChatMessage
        {
            DisplayName = seats.FirstOrDefault(s => s.PlayerId == client.PlayerId)?.DisplayName ?? Accounts.Find(client.PlayerId)?.DisplayName ?? "",
            Channel = channel,
            Text = message.Text ?? "",
        };
        foreach (var other in room.Clients)
            if (other.PlayerId == client.PlayerId || channel == "room"
                || channel == "team" && team is not null && seats.FirstOrDefault(s => s.PlayerId == other.PlayerId)?.Team == team
                || channel == "whisper" && other.PlayerId == message.ToPlayerId)
                other.Send(new ServerMessage { Type = "chat", PlayerId = client.PlayerId, Chat = chat });
    }

    /// <summary>A cursor goes to the sender's connected teammates only.</summary>
    static void Cursor(Room room, Client client, ClientMessage message)
    {
        var seats = room.Snapshot.Seats;
        if (message.Cursor is null || seats.FirstOrDefault(s => s.PlayerId == client.PlayerId)?.Team is not { } team) return;
        foreach (var other in room.Clients)
            if (other.PlayerId != client.PlayerId && seats.FirstOrDefault(s => s.PlayerId == other.PlayerId)?.Team == team)
                other.Send(new ServerMessage { Type = "cursor", PlayerId = client.PlayerId, Cursor = message.Cursor });
    }

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
