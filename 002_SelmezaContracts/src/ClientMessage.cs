/*
 * Defines the request a client sends as one flat record whose Kind selects which of its many
 * optional fields matter, plus a Reply helper that builds the matching server answer. Reply sets
 * an ok flag and status text, and copies the rest of its fields from this message: the request
 * kind, room code, visitor token, token, action, charts and seat.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selmeza.Core;

namespace Selmeza.Contracts;

/// <summary>
/// Each value names one request type; it is stored in ClientMessage.Kind and comes back as
/// RequestKind on the reply built from that message.
/// </summary>
public enum ClientMessageKind
{
    HostAttach, GuestJoin, Action, LocalAction, Catalog, Reset, Chat, Presence,
    HostDetach, Takeover, ReleaseSeat, ManageSeat, UpdateIdentity, Ready,
    Scout, Build, Invade, EndTurn
}

public sealed partial class ClientMessage
{
    public ClientMessageKind Kind { get; init; }
    public string? Token { get; init; }
    public string? RoomCode { get; init; }
    public string? AuthToken { get; init; }
    public string? BootstrapPayload { get; init; }
    public string? PlayerId { get; init; }
    public string? Name { get; init; }
    public string? AvatarPath { get; init; }
    public string? Rank { get; init; }
    public string? HostageHandPath { get; init; }
    public string? FirstRowPath { get; init; }
    public int HandIndex { get; init; }
    public int FirstRowIndex { get; init; }
    /// <summary>
    /// Seat defaults to -1 rather than 0, so a message that never sets it can be told apart from
    /// one naming seat index 0.
    /// </summary>
    public int Seat { get; init; } = -1;
    public string? Action { get; init; }
    public string? RoomPassword { get; init; }
    public string? VisitorToken { get; init; }
    public string? StatePayload { get; init; }
    public string? ChartPayload { get; init; }
    public int? StartupCount { get; init; }
    public bool? Ready { get; init; }
    public int? ActiveSeat { get; init; }
    public int Pool1 { get; init; }
    public int Pool5 { get; init; }
    public int Pool50 { get; init; }
    public int CurrentTurn { get; init; }
    public string? CatalogPayload { get; init; }
    public string? Text { get; init; }
    public double? Cost { get; init; }
    public bool Managed { get; init; }
    public string? Tier { get; init; }
    public string? Item { get; init; }
    public double? Ticket { get; init; }
    public PermanentTemplate[] Templates { get; init; } = Array.Empty<PermanentTemplate>();
    /// <summary>
    /// Unless set, coordinates are read in Absolute mode.
    /// </summary>
    public GameCoordinateMode CoordinateMode { get; init; } = GameCoordinateMode.Absolute;
    /// <summary>
    /// SourceSeat, TargetSeat and TargetSlot also default to -1, so an unset value never looks like
    /// index 0.
    /// </summary>
    public int SourceSeat { get; init; } = -1;
    public string? SourceCityId { get; init; }
    public int TargetSeat { get; init; } = -1;
    public int TargetSlot { get; init; } = -1;
    public int Units { get; init; }
    public int Density { get; init; }
    public int WorkerDelta { get; init; }

    /// <summary>
    /// Kind on the reply is fixed to Reply, and the request's Token returns as RecoveryToken; apart
    /// from ok and status, every value is copied from this message, so the client can match the
    /// answer to what it sent.
    /// </summary>
    public ServerMessage Reply(bool ok, string status) => new()
    {
        Kind = ServerMessageKind.Reply,
        Ok = ok,
        Status = status,
        RequestKind = Kind,
        RoomCode = RoomCode,
        VisitorToken = VisitorToken,
        RecoveryToken = Token,
        Action = Action,
        Charts = Charts,
        Seat = Seat
    };
}
