using System.Collections.Generic;
using System.Text.Json.Serialization;
using Selmeza.Core;

namespace Selmeza.Contracts;

/// <summary>Server-authoritative room state sent to worker execution.</summary>
public sealed class RoomSnapshot
{
    /// <summary>
    /// Starts at 1 so a snapshot with the field absent still reads as the first schema rather than
    /// zero.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string RoomId { get; set; } = "";
    /// <summary>
    /// Kept as a plain string, so any value outside these three passes through serialization
    /// unchecked.
    /// </summary>
    public string Status { get; set; } = "open";       // open | running | ended
    public List<SnapshotMember> Members { get; set; } = new();
    /// <summary>The loaded game state, or null until the host selects a map.</summary>
    public GameState? State { get; set; }
}

public sealed class SnapshotMember
{
    public string UserId { get; set; } = "";
    /// <summary>
    /// Null means the member has no colour yet; zero is a real colour index, not "unset".
    /// </summary>
    public int? Color { get; set; }
    public bool IsHost { get; set; }
    public bool Connected { get; set; }
}

/// <summary>
/// The string converter sends the op by its name, so renaming a member breaks older peers while
/// reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WorkerOp>))]
public enum WorkerOp { LoadGame, Apply, EndProcessUpkeep, Ping }

/// <summary>Request sent to a worker — it holds no state between requests.</summary>
public sealed class WorkerRequest
{
    /// <summary>
    /// Defaults to LoadGame, so a request that omits the op is treated as a load.
    /// </summary>
    public WorkerOp Op { get; set; } = WorkerOp.LoadGame;
    /// <summary>GameState JSON (LoadGame) or GameAction JSON (Apply).</summary>
    [JsonPropertyName("payload")]
    public System.Text.Json.JsonElement? Payload { get; set; }
}

public sealed class WorkerDomainError
{
    public string Message { get; set; } = "";
    public string Code { get; set; } = "rule_rejected";
}

/// <summary>Result sent back by the worker.</summary>
public sealed class WorkerReply
{
    /// <summary>
    /// When Ok is false, callers read Error and ErrorCode; State is dropped from the JSON when
    /// null.
    /// </summary>
    public bool Ok { get; set; }
    public GameState? State { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
}

/// <summary>Response of the private resolve-room endpoint.</summary>
public sealed class ResolveRoomResponse
{
    public bool Ok { get; set; }
    public string? PartitionKey { get; set; }
    public string? Error { get; set; }
}
