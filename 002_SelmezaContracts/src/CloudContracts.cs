/*
 * Holds the age declaration and analytics context records, each with an IsValid check that accepts
 * only fixed value sets.
 */
namespace Selmeza.Contracts;
public sealed class AgeDeclaration
{
    public string Band { get; set; } = "";
    public long UpdatedAt { get; set; }
    public bool IsValid => Band is "teen" or "adult" && UpdatedAt > 0;
}
public sealed class AnalyticsContext
{
    public string AnonymousPlayerId { get; set; } = "";
    public string? AccountAnalyticsId { get; set; }
    /// <summary>
    /// Prefers the account id and falls back to the anonymous player id.
    /// </summary>
    public string DistinctId => AccountAnalyticsId ?? AnonymousPlayerId;
    public string? AgeBand { get; set; }
    public string SessionId { get; set; } = "";
    public string Platform { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Environment { get; set; } = "production";

    /// <summary>
    /// Any age band other than adult, including teen or null, makes the context invalid, so
    /// Envelope emits nothing for it.
    /// </summary>
    public bool IsValid =>
        AgeBand == "adult"
        && Guid.TryParse(AnonymousPlayerId, out _)
        && Guid.TryParse(SessionId, out _)
        && (AccountAnalyticsId is null || Guid.TryParse(AccountAnalyticsId, out _))
        && Platform is "web" or "android" or "ios" or "steam" or "windows" or "macos" or "linux"
        && AppVersion is { Length: > 0 and <= 64 } && AppVersion.All(c => char.IsAsciiLetterOrDigit(c) || ".-+_".Contains(c))
        && Environment is "production" or "development";
}
