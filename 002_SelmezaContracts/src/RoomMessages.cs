using Selmeza.Core;

namespace Selmeza.Contracts;

/// <summary>
/// One frame the client sends over the room socket. Type names the command (join, leave,
/// configure, pause, start, newLobby, action, undo, chat, cursor, analyticsConsent); only the
/// members that command uses are set, and nulls are left out of the JSON.
/// </summary>
public sealed class ClientMessage
{
    public string Type { get; set; } = "";
    public string? RequestId { get; set; }
    /// <summary>The room revision the command was issued against.</summary>
    public long? ExpectedRevision { get; set; }
    public GameAction? Action { get; set; }
    public string? DisplayName { get; set; }
    public GameOptions? Options { get; set; }
    /// <summary>Turn mode: "live" or "async".</summary>
    public string? Mode { get; set; }
    public int? TurnSeconds { get; set; }
    public bool? Paused { get; set; }
    public string? Text { get; set; }
    /// <summary>Chat channel: "room", "team" or "whisper"; a whisper goes to ToPlayerId.</summary>
    public string? Channel { get; set; }
    public string? ToPlayerId { get; set; }
    public AnalyticsContext? Analytics { get; set; }
    public CursorPosition? Cursor { get; set; }
}

/// <summary>
/// One frame the server sends: authenticated (with PlayerId), ack (with the RequestId it answers),
/// a room snapshot with the events that led to it, a teammate's cursor, or a chat message.
/// </summary>
public sealed class ServerMessage
{
    public string Type { get; set; } = "";
    public string? RequestId { get; set; }
    public string? PlayerId { get; set; }
    public CursorPosition? Cursor { get; set; }
    public ChatMessage? Chat { get; set; }
    public RoomSnapshot? Room { get; set; }
    public List<GameEvent> Events { get; set; } = [];
}

/// <summary>The room as the server holds it.</summary>
public sealed class RoomSnapshot
{
    public string Id { get; set; } = "";
    /// <summary>The code players type or share to join.</summary>
    public string Code { get; set; } = "";
    public string Status { get; set; } = "lobby";       // lobby | playing | finished
    public long Revision { get; set; }
    public string? LeaderPlayerId { get; set; }
    public GameOptions Options { get; set; } = new();
    /// <summary>Null until a game is started.</summary>
    public GameState? State { get; set; }
    public int UndoDepth { get; set; }
    public List<RoomSeat> Seats { get; set; } = [];
    public RoomClock Clock { get; set; } = new();
}

/// <summary>A seat of the room; PlayerId is null while the seat is open.</summary>
public sealed class RoomSeat
{
    public int Seat { get; set; }
    public string? PlayerId { get; set; }
    public string DisplayName { get; set; } = "";
    public bool Connected { get; set; }
    /// <summary>Null plays free-for-all.</summary>
    public int? Team { get; set; }
}

/// <summary>
/// The turn clock. Times are Unix milliseconds on the server's clock: unpaused, the time left is
/// DeadlineUnixMs minus ServerNowUnixMs; paused, RemainingMs holds it.
/// </summary>
public sealed class RoomClock
{
    public string Mode { get; set; } = "live";          // live | async
    public int TurnSeconds { get; set; }
    public bool Paused { get; set; }
    public long RemainingMs { get; set; }
    public long? DeadlineUnixMs { get; set; }
    public long ServerNowUnixMs { get; set; }
    /// <summary>Who is to move: "human" while a player's turn runs.</summary>
    public string TurnOwner { get; set; } = "";
}

public sealed class ChatMessage
{
    public string DisplayName { get; set; } = "";
    public string Channel { get; set; } = "room";
    public string Text { get; set; } = "";
}

/// <summary>A player's pointer on the board, in hex coordinates.</summary>
public sealed class CursorPosition
{
    public double Q { get; set; }
    public double R { get; set; }
    public bool Visible { get; set; }
}

/// <summary>Answer of <c>/v1/rooms/resolve/{code}</c>: the room and the region that holds it.</summary>
public sealed class ResolveRoomResponse
{
    public string RoomId { get; set; } = "";
    public string? RegionId { get; set; }
    public string? JoinUrl { get; set; }
}
