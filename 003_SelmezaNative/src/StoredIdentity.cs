namespace Selmeza.Native;

/// <summary>
/// The local stored identity record, kept in a client cache and read at startup to resume a session.
/// </summary>
public sealed class StoredIdentity
{
    /// <summary>
    /// Empty-string defaults mean a record missing these fields still deserializes with no nulls.
    /// </summary>
    public string ServerAddress { get; set; } = "";
    public string PlayerId { get; set; } = "";

    /// <summary>The service account that owns the bundle.</summary>
    public string ServiceId { get; set; } = "";

    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";

    /// <summary>The room this player is in, persisted so a restart can restore the same room. Empty for older records.</summary>
    public string RoomId { get; set; } = "";

    /// <summary>The room's current network address ("host:port"). Empty for older records.</summary>
    public string RoomAddress { get; set; } = "";

    /// <summary>The pseudonymous analytics id.</summary>
    public string AnalyticsId { get; set; } = "";

    /// <summary>Cached email account display. Empty = pseudonymous.</summary>
    public string Email { get; set; } = "";

    /// <summary>True once this identity has adopted its origin data.</summary>
    public bool OriginAdopted { get; set; }

    /// <summary>Expiry time as a millisecond epoch.</summary>
    public long ExpiresAt { get; set; }

    /// <summary>Persisted user-level soft-delete hold.</summary>
    public bool Deleted { get; set; }

    /// <summary>The account's age band as the server last reported it; "unknown" until then.</summary>
    public string AgeBand { get; set; } = "unknown";
}
