// Stand-in for the game server (not the real one): accounts, sessions, email codes, cloud saves,
// profiles, devices and notifications, all kept in memory while the process runs.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Selmeza.Contracts;

namespace Selmeza.Server;

public sealed class Account
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string AnalyticsId { get; } = Guid.NewGuid().ToString();
    public string DisplayName { get; set; } = "Commander";
    public bool IsGuest { get; set; } = true;
    public string? Email { get; set; }
    public string? SteamId { get; set; }
    public CloudSave? Save { get; set; }
    public Profile Profile { get; } = new();
    public Dictionary<string, JsonObject> Devices { get; } = [];
    public List<Notification> Notifications { get; } = [];
}

/// <summary>A turn waiting in a room, listed at /v1/me/notifications.</summary>
public sealed class Notification
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string RoomId { get; init; } = "";
    public long Revision { get; init; }
    public bool Read { get; set; }
}

/// <summary>What /v1/me/profile/sync keeps per account: newest age and name win, tutorials add up, charts by id.</summary>
public sealed class Profile
{
    AgeDeclaration? _age;
    string? _name;
    long _nameUpdatedAt;
    readonly HashSet<string> _tutorials = [];
    readonly Dictionary<string, (SyncedChart Chart, long Position)> _charts = [];
    long _position;

    public ProfileSyncResponse Sync(ProfileSyncRequest request)
    {
        if (request.Age is { IsValid: true } age && (_age is null || age.UpdatedAt > _age.UpdatedAt)) _age = age;
        if (request.DisplayName is { Length: > 0 } name && request.DisplayNameUpdatedAt > _nameUpdatedAt) (_name, _nameUpdatedAt) = (name, request.DisplayNameUpdatedAt);
        _tutorials.UnionWith(request.CompletedTutorials);
        var pushed = new HashSet<string>();
        foreach (var chart in request.Charts)
            if (!_charts.TryGetValue(chart.Id, out var old) || chart.UpdatedAt > old.Chart.UpdatedAt)
            {
                _charts[chart.Id] = (chart, ++_position);
                pushed.Add(chart.Id);
            }
        // The caller gets back every chart changed after its cursor except the ones it just sent.
        return new ProfileSyncResponse
        {
            Age = _age, Cursor = _position, DisplayName = _name, DisplayNameUpdatedAt = _nameUpdatedAt,
            CompletedTutorials = [.. _tutorials],
            Charts = [.. _charts.Values.Where(c => c.Position > request.Since && !pushed.Contains(c.Chart.Id)).Select(c => c.Chart)],
        };
    }
}

public static class Accounts
{
    /// <summary>One lock for every piece of the stand-in's state.</summary>
    public static readonly object Gate = new();
    public static int TokenSeconds { get; set; } = 3600;

    static readonly Dictionary<string, Account> ById = [];
    static readonly Dictionary<string, (string PlayerId, long ExpiresAt)> AccessTokens = [];
    static readonly Dictionary<string, string> RefreshTokens = [];
    static readonly Dictionary<(string Email, string Purpose), string> Codes = [];

    public static Account? Find(string? id) => id is null ? null : ById.GetValueOrDefault(id);

    public static Account Create(string? displayName)
    {
        var account = new Account();
        if (!string.IsNullOrWhiteSpace(displayName)) account.DisplayName = displayName.Trim();
        ById[account.Id] = account;
        return account;
    }

    public static void Delete(Account account)
    {
        ById.Remove(account.Id);
        foreach (var token in AccessTokens.Where(t => t.Value.PlayerId == account.Id).Select(t => t.Key).ToList()) AccessTokens.Remove(token);
        foreach (var token in RefreshTokens.Where(t => t.Value == account.Id).Select(t => t.Key).ToList()) RefreshTokens.Remove(token);
        Console.WriteLine($"[account] deleted {account.Id} ({account.Email ?? account.SteamId ?? "guest"})");
    }

    /// <summary>A fresh session for the account, in the shape the client's AcceptIdentity reads.</summary>
    public static JsonObject Identity(Account account)
    {
        var access = Token();
        var refresh = Token();
        var expiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TokenSeconds;
        AccessTokens[access] = (account.Id, expiresAt);
        RefreshTokens[refresh] = account.Id;
        return new JsonObject
        {
            ["playerId"] = account.Id, ["accessToken"] = access, ["refreshToken"] = refresh, ["expiresAt"] = expiresAt,
            ["isGuest"] = account.IsGuest, ["analyticsId"] = account.AnalyticsId, ["displayName"] = account.DisplayName,
        };
    }

    /// <summary>The account an unexpired access token was issued for.</summary>
    public static Account? ByAccessToken(string? token) =>
        token is not null && AccessTokens.TryGetValue(token, out var entry) && entry.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            ? Find(entry.PlayerId) : null;

    /// <summary>A refresh token is used once: it is swapped for a new session.</summary>
    public static Account? TakeRefreshToken(string? token) =>
        token is not null && RefreshTokens.Remove(token, out var id) ? Find(id) : null;

    public static Account? ByEmail(string email) => ById.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public static Account? BySteamId(string steamId) => ById.Values.FirstOrDefault(a => a.SteamId == steamId);

    /// <summary>
    /// Steam tickets: the client sends the ticket bytes as lowercase hex. The Steam stand-in issues
    /// the UTF-8 bytes of "ticket-" followed by the Steam id, so a ticket is good when it decodes to that.
    /// </summary>
    public static string? SteamIdOf(string? ticket)
    {
        try
        {
            var text = Encoding.UTF8.GetString(Convert.FromHexString(ticket ?? ""));
            return text.StartsWith("ticket-") && text.Length > 7 && text[7..].All(char.IsAsciiDigit) ? text[7..] : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>Issues a six-digit code and shows it where a mail would go: the console.</summary>
    public static void SendCode(string email, string purpose)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Codes[(email.ToLowerInvariant(), purpose)] = code;
        Console.WriteLine($"[mail] to {email}: your {purpose} code is {code}");
    }

    /// <summary>True when the code is the one last sent for this email and purpose; a good code is used up.</summary>
    public static bool TakeCode(string? email, string purpose, string? code)
    {
        var key = ((email ?? "").Trim().ToLowerInvariant(), purpose);
        if (code is null || Codes.GetValueOrDefault(key) != code) return false;
        Codes.Remove(key);
        return true;
    }

    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
