using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Selmeza.Contracts;

/// <summary>Final, user-facing rejection of an action by the rules. Raised by
/// EngineService/ApplyEndpoint and sent to the client without retry.</summary>
public class DomainException : Exception
{
    public string Code { get; }
    /// <summary>
    /// The code defaults to rule_rejected, the same default WorkerDomainError carries, so both
    /// paths report the same code.
    /// </summary>
    public DomainException(string message, string code = "rule_rejected") : base(message)
    {
        Code = code;
    }
}

/// <summary>Account session returned by the auth endpoints.</summary>
public sealed class AuthSession
{
    public string Token { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Kept as a free string; only these three values are expected, and the default grants the
    /// lowest role.
    /// </summary>
    public string Role { get; set; } = "community";   // community | moderator | admin
}

/// <summary>Web/desktop form of an archived game: the Discord /partie button files
/// games in selmeza/ as <name>_<timestamp>.pgb.gz alongside its NDJSON, begging
/// event and rank overlay. This reads that layout back.</summary>
public sealed class ArchiveEntry
{
    /// <summary>
    /// The id is base64url of "&lt;space&gt;:&lt;stem&gt;", so it stays URL-safe and keeps the
    /// namespace prefix when decoded.
    /// </summary>
    public string Id { get; set; } = "";       // base64url, namespaced "<space>:<stem>"
    public string File { get; set; } = "";     // the stored .pgb.gz / .ndjson object
    public string Label { get; set; } = "";    // e.g. Selmeza_2024-01-01_21-45-12
    public string Modified { get; set; } = ""; // ISO-8601
    public long Size { get; set; }
    /// <summary>
    /// Turn, Round and Players are null when the boundary blob gives no value, and are then omitted
    /// from the JSON.
    /// </summary>
    public int? Turn { get; set; }             // game turn, from the boundary blob
    public int? Round { get; set; }
    public int? Players { get; set; }
    public bool HasEvents { get; set; }        // the .events.ndjson sibling exists
    /// <summary>Discord display name of each community seat (seat order), for the
    /// archive list — resolved from discord-map.json at list time, so renames show.
    /// Null when the boundary blob was not found.</summary>
    public IReadOnlyList<IReadOnlyList<string>>? Seats { get; set; }
}

/// <summary>One published map stored by selmeza.</summary>
public class MapSummary
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string AuthorId { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Created { get; set; } = "";     // ISO-8601
    /// <summary>Platform libraries/compat shims the map was authored against. A map
    /// must run unmodified when new ones are added, so the client warns on mismatch.</summary>
    public List<long> Libraries { get; set; } = new();
    public long Downloads { get; set; }
    /// <summary>
    /// This is an average over Votes; with zero votes its value says nothing and it should be read
    /// alongside Votes.
    /// </summary>
    public double Rating { get; set; }             // average, 0..5
    public int Votes { get; set; }
    public bool Private { get; set; }              // invitation-only (UUID share URL)
}

/// <summary>A full map: descriptor + the compressed .pgb.txt body (base64).</summary>
public sealed class MapDocument : MapSummary
{
    /// <summary>
    /// The body is base64 of gzip of the pgb text, so readers decode and then decompress, in that
    /// order.
    /// </summary>
    public string Body { get; set; } = "";         // base64(gzip(pgb))
}

/// <summary>Create or update a library map from a `Maps!PGB:` text body.</summary>
public sealed class PublishMapRequest
{
    /// <summary>
    /// Null creates a new map; a set id updates the caller's own existing map.
    /// </summary>
    public string? Id { get; set; }                // set on re-publish of your own map
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Pgb { get; set; } = "";          // Maps!PGB: header + body text
    public bool Private { get; set; }              // invitation-only (UUID share URL)
}

/// <summary>Set (or clear) the caller's 1..5 rating of one map.</summary>
public sealed class MapRatingRequest
{
    /// <summary>
    /// Zero is a sentinel that removes the caller's rating, which is why the valid range starts at
    /// 1.
    /// </summary>
    public int Rating { get; set; }                // 1..5, or 0 to remove
}

/// <summary>Response of listing the caller's own maps (private + shared).</summary>
public sealed class MyMapsResponse
{
    public List<MapSummary> Mine { get; set; } = new();    // caller authored
    public List<MapSummary> Shared { get; set; } = new();  // reach via /map/<uuid> link
}

/// <summary>A player's private cloud save: the outer .gsave document whose JSON
/// is exactly the web client's own local-save format (server-authored wrapper —
/// live rooms autosave; a dead last room can be restored as cold setup, same as
/// the local "Last Game" button). Gzip+base64 like maps; the file is tiny.</summary>
public sealed class CloudSave
{
    /// <summary>
    /// Paired with Saved so that newer and older copies of one save can be told apart.
    /// </summary>
    public long Version { get; set; }
    public string Saved { get; set; } = "";            // ISO-8601
    public string Kind { get; set; } = "board";        // board | tutorial | builder
    public string Status { get; set; } = "";           // the room's snapshot status
    /// <summary>Base64 gzip of the .gsave JSON text.</summary>
    public string Body { get; set; } = "";
}

/// <summary>A full character cloud sync. Startup/login use the empty request as a
/// pure fetch; later syncs send the complete current override set. The character
/// itself remains a local game resource.</summary>
public sealed class ProfileSyncRequest
{
    /// <summary>
    /// An empty dictionary acts as a fetch only; any later sync must send the full set, because the
    /// request replaces the stored overrides rather than merging with them.
    /// </summary>
    public Dictionary<string, string> Options { get; set; } = new();
}

public sealed class ProfileSyncResponse
{
    public Dictionary<string, string> Options { get; set; } = new();
}

/// <summary>Version catalogue. Action/fix/communication entries keep the pre-tiered
/// shape; deterministic mobile features carry their own typed contract metadata.</summary>
public sealed class CatalogSnapshot
{
    public long Version { get; set; }
    public Dictionary<string, Dictionary<string, string>> Entries { get; set; } = new();
}

/// <summary>Request to resolve a 4-digit join code into the room's partition key.</summary>
public sealed class ResolveRoomRequest
{
    /// <summary>
    /// The name is pinned to "code" explicitly, which matches what the camel-case policy would
    /// produce anyway.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("code")]
    public string Code { get; set; } = "";
}
