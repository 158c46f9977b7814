using System.Text.Json;
using Selmeza.Core;

namespace Selmeza.Contracts;

/// <summary>Authoritative room state broadcast to seats and spectators.</summary>
public sealed class RoomSnapshot {
  /// <summary>Stable room identifier.</summary>
  public string RoomId { get; set; } = "";
  /// <summary>Client action/command revision for ordering and undo protection.</summary>
  public long Revision { get; set; }
  /// <summary>Whole-game match generation separate from subgame/session revision.</summary>
  public long Generation { get; set; }
  /// <summary>Authoritative simulation object returned by the worker/engine bundle.</summary>
  public GameSession? Session { get; set; }
  /// <summary>Denotes whether gameplay projection for the current room/session is terminal.</summary>
  public bool? SessionComplete { get; set; }
  /// <summary>Player limit.</summary>
  public int MaxPlayers { get; set; }
  /// <summary>Active or humanized AI seat lookup by stable character key.</summary>
  public Dictionary<string, int> CharacterToSeat { get; set; } = new();
  /// <summary>Map and replay presentation features for spectators and history.</summary>
  public PresentationSnapshot Presentation { get; set; } = new();
  /// <summary>Immutable content catalog (seats, maps, board themes) served by this worker for this room.</summary>
  public CatalogSnapshot? Catalog { get; set; }
}
/// <summary>Frame sent by browser or AI agent.</summary>
public sealed class ClientMessage {
  /// <summary>Message type binding to documented user/AI command;</summary>
  public string Type { get; set; } = "";
  /// <summary>Client/command revision for idempotency.</summary>
  public long? Revision { get; set; }
  /// <summary>Request correlation;</summary>
  public string? RequestId { get; set; }
  /// <summary>Token for authenticated/seat actions.</summary>
  public string? Token { get; set; }
  /// <summary>Seat for seat-specific commands.</summary>
  public int? Seat { get; set; }
  /// <summary>Game command payload.</summary>
  public ClientCommand? Command { get; set; }
  /// <summary>Generation guard for session rematches/resets.</summary>
  public long? ExpectedGeneration { get; set; }
  /// <summary>Session guard for move/subgame actions.</summary>
  public long? ExpectedRevision { get; set; }
  /// <summary>Preferred seat orderings.</summary>
  public int[]? Seats { get; set; }
  /// <summary>Character selection map for humanized AI seats.</summary>
  public Dictionary<string, int>? CharacterToSeat { get; set; }
  /// <summary>Preferred display language.</summary>
  public string? Locale { get; set; }
  /// <summary>Text for chat messages.</summary>
  public string? Text { get; set; }
  /// <summary>Portrait URLs or symbolic list for chat party-dot.</summary>
  public string[]? Cast { get; set; }
  /// <summary>Subgame id for history or world replay.</summary>
  public string? SubgameId { get; set; }
}
/// <summary>Worker-to-room response.</summary>
public sealed class WorkerReply {
  /// <summary>Worker RPC envelope version supported by this response.</summary>
  public int ProtocolVersion { get; set; }
  /// <summary>Response type;</summary>
  public string Type { get; set; } = "";
  /// <summary>Correlates with request.</summary>
  public string RequestId { get; set; } = "";
  /// <summary>Match generation.</summary>
  public long Generation { get; set; }
  /// <summary>Simulation session returned by the worker.</summary>
  public GameSession? Session { get; set; }
  /// <summary>Whether the returned session is terminal.</summary>
  public bool? SessionComplete { get; set; }
  /// <summary>Subgame revision when available.</summary>
  public long? Revision { get; set; }
  /// <summary>Depth of available rewind snapshots;</summary>
  public int? UndoDepth { get; set; }
  /// <summary>Rewind allowance remaining;</summary>
  public int? RewindLivesLeft { get; set; }
  /// <summary>Seat-visible or committed timeline length when available;</summary>
  public int? TimelineLength { get; set; }
  /// <summary>AI choices for the context.</summary>
  public BotPlan? Plan { get; set; }
  /// <summary>Events produced by the request.</summary>
  public List<GameEvent>? Events { get; set; } = [];
  /// <summary>Envelope-addressed targets for distinct browser messages.</summary>
  public List<string>? Targets { get; set; } = [];
  /// <summary>State identity for verification.</summary>
  public string? StateHash { get; set; }
  /// <summary>Stable error code;</summary>
  public string? ErrorCode { get; set; }
  /// <summary>Error message;</summary>
  public string? Message { get; set; }
  /// <summary>Translation key for the message;</summary>
  public string? MessageKey { get; set; }
  /// <summary>Arguments for the translation key;</summary>
  public List<string>? MessageArgs { get; set; } = [];
  /// <summary>Presentation snapshot;</summary>
  public PresentationSnapshot? Presentation { get; set; }
  /// <summary>Content catalog for this response's worker;</summary>
  public CatalogSnapshot? Catalog { get; set; }
  /// <summary>Generated map, when present;</summary>
  public GeneratedMap? GeneratedMap { get; set; }
  /// <summary>Static-map export;</summary>
  public string? MapExport { get; set; }
  /// <summary>Preview state for forecast requests.</summary>
  public GameState? PreviewState { get; set; }
  /// <summary>Seat ownership;</summary>
  public List<int>? Seats { get; set; }
  /// <summary>Chart evaluation;</summary>
  public ChartReport? Chart { get; set; }
}
/// <summary>Browser-safe correlated error.</summary>
public sealed class ServerError {
  /// <summary>Stable code;</summary>
  public string Code { get; set; } = "";
  /// <summary>Human-safe message;</summary>
  public string Message { get; set; } = "";
  /// <summary>Translation key;</summary>
  public string? MessageKey { get; set; }
  /// <summary>Correlation ID from ClientMessage;</summary>
  public string? RequestId { get; set; }
}
/// <summary>Envelope delivered to WebSocket.</summary>
public sealed class ServerMessage {
  /// <summary>Envelope type;</summary>
  public string Type { get; set; } = "";
  /// <summary>Addressed local seats; absent means room broadcast;</summary>
  public List<int>? Targets { get; set; }
  /// <summary>Wall-clock timestamp;</summary>
  public string At { get; set; } = "";
  /// <summary>Core message; null for error/container.</summary>
  public ClientMessage? Message { get; set; }
  /// <summary>Command rejection when Type is error;</summary>
  public ServerError? Error { get; set; }
}
/// <summary>Resolution response from the room service.</summary>
public sealed class ResolveRoomResponse {
  /// <summary>WebSocket URL;</summary>
  public string Url { get; set; } = "";
  /// <summary>Session token for that room;</summary>
  public string Token { get; set; } = "";
  /// <summary>Assigned seat;</summary>
  public int? Seat { get; set; }
  /// <summary>URL path room ID;</summary>
  public string RoomId { get; set; } = "";
}
/// <summary>Client-issued command.</summary>
public sealed class ClientCommand {
  /// <summary>public run command;</summary>
  public string? Run { get; set; }
  /// <summary>public doom command;</summary>
  public string? Doom { get; set; }
  /// <summary>Committed board coordinate.</summary>
  public Coordinate? Target { get; set; }
  /// <summary>Resolve prospectively simulated d10 hazard roll 1..10 rather than drawing a real roll.</summary>
  public int? ForecastHazardRoll { get; set; }
}
/// <summary>Seat authentication issued with the room creation record.</summary>
public sealed class AuthSession {
  /// <summary>Assigned seat;</summary>
  public int Seat { get; set; }
  /// <summary>Session token for that room;</summary>
  public string Token { get; set; } = "";
}
/// <summary>Room creation input.</summary>
public sealed class CreateRoomRequest {
  /// <summary>Desired room;</summary>
  public string? RoomId { get; set; }
  /// <summary>Apex auth;</summary>
  public string AuthToken { get; set; } = "";
  /// <summary>"username" or "discordId";</summary>
  public string IdentityKind { get; set; } = "username";
  /// <summary>Apex-verified creator identity;</summary>
  public string CreatorIdentity { get; set; } = "";
  /// <summary>Apex session used for worker job signatures;</summary>
  public string AuthSession { get; set; } = "";
  /// <summary>Seat order; null randomizes;</summary>
  public int[]? Seats { get; set; }
  /// <summary>Humanized AI: seat → character label.</summary>
  public Dictionary<int, string>? CharacterBySeat { get; set; }
  /// <summary>Room TTL;</summary>
  public int TtlSeconds { get; set; } = 21600;
  /// <summary>Requested SubGame id; null falls back to the default;</summary>
  public string? SubGameId { get; set; }
  /// <summary>Player limit for this room;</summary>
  public int? MaxPlayers { get; set; }
  /// <summary>Public room flag.</summary>
  public bool Featured { get; set; }
  /// <summary>Browser language for protocol error messages and envelope metadata.</summary>
  public string Locale { get; set; } = "en";
  /// <summary>Worker generation;</summary>
  public long? WorkerGeneration { get; set; }
}
/// <summary>Chat message delivered to all seats in the room via the worker.</summary>
public sealed class ChatMessage {
  /// <summary>Sender seat;</summary>
  public int Seat { get; set; }
  /// <summary>Message text;</summary>
  public string Text { get; set; } = "";
  /// <summary>Seconds since epoch;</summary>
  public double Timestamp { get; set; }
  /// <summary>Party-dot portrait URLs or symbolic entries.</summary>
  public string[]? Cast { get; set; }
}
/// <summary>Room service to worker RPC.</summary>
public sealed class WorkerRequest {
  /// <summary>RPC protocol version;</summary>
  public int ProtocolVersion { get; set; } = Selmeza.Core.Protocol.WorkerProtocol.Current;
  /// <summary>Request ID;</summary>
  public string RequestId { get; set; } = "";
  /// <summary>Room ID;</summary>
  public string RoomId { get; set; } = "";
  /// <summary>Player limit for this room;</summary>
  public int? MaxPlayers { get; set; }
  /// <summary>Requested SubGame id; null falls back to the default;</summary>
  public string? SubGameId { get; set; }
  /// <summary>Protocol branch;</summary>
  public string Branch { get; set; } = Selmeza.Core.Protocol.WorkerProtocol.DefaultBranch;
  /// <summary>Room language for worker messages;</summary>
  public string Locale { get; set; } = "en";
  /// <summary>Presentation feature artifact set version;</summary>
  public string FeatureVersion { get; set; } = "2026-06-21.inquiry-v5";
  /// <summary>Presentation features supported in this context;</summary>
  public PresentationFeatures Features { get; set; } = new();
  /// <summary>Expected match generation for guarding;</summary>
  public long? Generation { get; set; }
  /// <summary>Character selection map for early humanization or an accepted AI seat swap;</summary>
  public Dictionary<string, int>? CharacterToSeat { get; set; }
  /// <summary>Authenticated client message;</summary>
  public ClientMessage? Message { get; set; } = new();
  /// <summary>Committed start/reset/replay/spectate/humanization/active AI swap command;</summary>
  public string? Command { get; set; }
  /// <summary>Session revision for guarding;</summary>
  public long? Revision { get; set; }
  /// <summary>Rewind allowance;</summary>
  public int? RewindLives { get; set; }
  /// <summary>AI choices for the context.</summary>
  public BotPlan? Plan { get; set; }
  /// <summary>Prospective hazard-roll forecast, only for preview requests;</summary>
  public int? ForecastHazardRoll { get; set; }
  /// <summary>Previous result to verify against;</summary>
  public WorkerReply? PreparedResult { get; set; }
  /// <summary>Explicit inquiry capability.</summary>
  public WorkerInquiryCapability? InquiryCapability { get; set; }
}
/// <summary>Inquiry capability passed to workers.</summary>
public sealed class WorkerInquiryCapability {
  /// <summary>Expected registry manifest digest;</summary>
  public string? ManifestDigest { get; set; }
  /// <summary>Sorted sparse tokens allowing generated-map export;</summary>
  public UInt128[]? MapTokens { get; set; }
}
  /// <summary>Single-worker read-only metadata.</summary>
  public sealed class CatalogSnapshot {
    /// <summary>RPC protocol version;</summary>
    public int ProtocolVersion { get; set; }
    /// <summary>Current build-mode ID;</summary>
    public string BuildModeId { get; set; } = "";
    /// <summary>Worker serving this local metadata;</summary>
    public string WorkerId { get; set; } = "";
    /// <summary>Environment mode;</summary>
    public string Mode { get; set; } = "";
    /// <summary>Character metadata aggregated from the serving worker;</summary>
    public List<CharacterCatalogEntry> Characters { get; set; } = [];
    /// <summary>Character metadata aggregated from the serving worker;</summary>
    public List<CharacterSeatTier> CharacterTiers { get; set; } = [];
    /// <summary>Scenario metadata aggregated from the serving worker;</summary>
    public List<SubGameCatalogEntry> SubGames { get; set; } = [];
    /// <summary>Replay catalog;</summary>
    public ReplayCatalog? Replays { get; set; }
    /// <summary>Replay and map metadata aggregated from the serving worker;</summary>
    public List<ReplayId> IncludedReplayIds { get; set; } = [];
    /// <summary>Immutable default subgame;</summary>
    public string? DefaultSubGameId { get; set; }
    /// <summary>Minimum/maximum seat policy;</summary>
    public SeatLimits? SeatLimits { get; set; }
  }
/// <summary>Map publish request.</summary>
public sealed class PublishMapRequest {
  /// <summary>Publisher auth token;</summary>
  public string AuthToken { get; set; } = "";
  /// <summary>"username" or "discordId";</summary>
  public string IdentityKind { get; set; } = "username";
  /// <summary>Verified creator identity;</summary>
  public string CreatorIdentity { get; set; } = "";
  /// <summary>Apex session used for the hosted worker job signature;</summary>
  public string AuthSession { get; set; } = "";
  /// <summary>User-authored map name;</summary>
  public string Name { get; set; } = "";
  /// <summary>Requested public discovery flag;</summary>
  public bool Featured { get; set; }
  /// <summary>Requested listing flag;</summary>
  public bool Listed { get; set; } = true;
  /// <summary>Runtime rules;</summary>
  public RuntimeRules Runtime { get; set; } = new();
  /// <summary>Map bundle.</summary>
  public MapDocument Map { get; set; } = new();
}
/// <summary>Published scenario summary for the map-select catalog.</summary>
public sealed class MapSummary {
  /// <summary>Provenance: builtin | published | private_savegame;</summary>
  public string Kind { get; set; } = "builtin";
  /// <summary>SubGame.MapId;</summary>
  public string Id { get; set; } = "";
  /// <summary>Presentation defaults (frontend fallbacks when null);</summary>
  public string? Name { get; set; }
  /// <summary>Presentation defaults (frontend fallbacks when null);</summary>
  public string? Description { get; set; }
  /// <summary>normal | narrow | unavailable;</summary>
  public string Syntax { get; set; } = "unavailable";
  /// <summary>Legal seat counts;</summary>
  public List<int> SeatCounts { get; set; } = [];
  /// <summary>Unauthenticated users may participate;</summary>
  public bool Accessible { get; set; }
  /// <summary>Unauthenticated users may play;</summary>
  public bool Playable { get; set; }
}
/// <summary>Full scenario payload returned to room workers and any other fetcher.</summary>
public sealed class MapDocument {
  /// <summary>Scenario logic knobs;</summary>
  public Dictionary<string, JsonElement> Logic { get; set; } = [];
  /// <summary>Initial state payload for normal scenario syntax;</summary>
  public Dictionary<string, JsonElement> InitialState { get; set; } = [];
  /// <summary>Scenario/UI strings keyed by rules locale.</summary>
  public Dictionary<string, Dictionary<string, string>> Language { get; set; } = [];
  /// <summary>Board themes referenced by SubGame.Theme.</summary>
  public Dictionary<string, Dictionary<string, JsonElement>> Boards { get; set; } = [];
  /// <summary>Public ruleset payloads referenced by RuntimeRules.</summary>
  public Dictionary<string, JsonElement> Rulesets { get; set; } = [];
  /// <summary>Scenario metadata;</summary>
  public SubGameCatalogEntry SubGame { get; set; } = new();
  /// <summary>Per-seat availability;</summary>
  public Dictionary<string, JsonElement>? SeatAvailability { get; set; }
  /// <summary>Replay bundle;</summary>
  public Dictionary<string, JsonElement>? Replay { get; set; }
}
/// <summary>Rating for a public map.</summary>
public sealed class MapRatingRequest {
  /// <summary>Author auth token;</summary>
  public string AuthToken { get; set; } = "";
  /// <summary>"username" or "discordId";</summary>
  public string IdentityKind { get; set; } = "username";
  /// <summary>Verified rater identity;</summary>
  public string CreatorIdentity { get; set; } = "";
  /// <summary>Apex session used for the hosted worker job signature;</summary>
  public string AuthSession { get; set; } = "";
  /// <summary>Map event counter.</summary>
  public ulong Version { get; set; }
  /// <summary>Positive rating 1–5 stars.</summary>
  public int? Stars { get; set; }
}
/// <summary>Current-account envelope.</summary>
public sealed class MyMapsResponse {
  /// <summary>Verified creator identity;</summary>
  public string CreatorIdentity { get; set; } = "";
  /// <summary>Map summaries;</summary>
  public List<MapSummary> Maps { get; set; } = [];
}
/// <summary>Favorites sync request.</summary>
public sealed class ProfileSyncRequest {
  /// <summary>Account auth token;</summary>
  public string AuthToken { get; set; } = "";
  /// <summary>"username" or "discordId";</summary>
  public string IdentityKind { get; set; } = "username";
  /// <summary>Identity-bound favorites;</summary>
  public List<string> Favorites { get; set; } = [];
}
/// <summary>Non-secret projection of the cloud save.</summary>
public sealed class ProfileSyncResponse {
    /// <summary>Whether any profile transport material was read.</summary>
    public bool SecretMaterialRead { get; set; }
  /// <summary>Whether provisional identities are rejected;</summary>
  public bool ExactIdentityRequired { get; set; }
  /// <summary>Opaque worker-local instance;</summary>
  public string PersistenceNamespace { get; private set; } = "";
  /// <summary>Verified creator identity;</summary>
  public string CreatorIdentity { get; set; } = "";
  /// <summary>"username" or "discordId";</summary>
  public string IdentityKind { get; set; } = "username";
  /// <summary>Favorites saved for this account;</summary>
  public List<string> Favorites { get; set; } = [];
  /// <summary>Json element value;</summary>
  public List<JsonElement> FormulaReceipts { get; set; } = [];
  /// <summary>Json element value;</summary>
  public List<JsonElement> FormulaStatuses { get; set; } = [];
  /// <summary>Json element value;</summary>
  public List<JsonElement> ReceiptStatuses { get; set; } = [];
  /// <summary>Json element value;</summary>
  public List<JsonElement> FtlPolicyStatuses { get; set; } = [];
  /// <summary>Whether the operation accepted the supplied input;</summary>
  public bool Accepted { get; set; }
  /// <summary>Map-save schema advertised by this endpoint.</summary>
  public string? RussellMapSaveSchema { get; private set; }
  /// <summary>Settings schema advertised by this endpoint.</summary>
  public string? RussellSettingsSchema { get; set; }
  /// <summary>Public save schema version.</summary>
  public int? RussellPublicSaveVersion { get; set; }
  /// <summary>Settings schema version.</summary>
  public int? RussellSettingsVersion { get; set; }
  /// <summary>Opaque identity kind accepted by this deployment.</summary>
  public const string MapScopedIdentityKind = "mapScoped";
  /// <summary>Whether this provisional save is overwritable by its creator.</summary>
  public bool PermanentProvisionalWrites { get; set; }
  }
/// <summary>Single-row cloud save owned by the hosted worker.</summary>
public sealed class CloudSave {
  /// <summary>"username" or "discordId";</summary>
  public string IdentityKind { get; set; } = "username";
  /// <summary>Favorites saved for this account;</summary>
  public List<string>? PublicFavorites { get; set; }
  /// <summary>Json element value;</summary>
  public JsonElement Savegame { get; set; }
  /// <summary>Increments on each save;</summary>
  public int Version { get; set; }
}
