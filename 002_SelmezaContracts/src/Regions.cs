using System.Web;
using Selmeza.Core;

namespace Selmeza.Contracts;

/// <summary>
/// Where the client talks to: the region's API origin and the ids its accounts and rooms are kept
/// under. IdentityKey names the account service at that origin, for data kept per account.
/// </summary>
public sealed record RegionDestination(string RegionId, string ServiceId, string Label, string ApiOrigin)
{
    public string IdentityKey => $"{ServiceId}|{ApiOrigin}";
}

/// <summary>A room invitation taken apart: the room code and the server that holds the room.</summary>
public sealed record InvitationLink(string Code, RegionDestination Destination);

/// <summary>
/// The listed regions and the rules that turn an address or an invitation into a destination. A
/// "custom" destination is any other http(s) server, allowed only when custom servers are.
/// </summary>
public static class Regions
{
    public const string Custom = "custom";

    public static IReadOnlyList<RegionDestination> Available { get; } =
        [new RegionDestination("local", "local", "Local server", "http://127.0.0.1:5088")];

    public static RegionDestination Default => Available[0];

    /// <summary>
    /// A blank value is the default region; a region id or an address on a listed region's origin is
    /// that region. Anything else must be an http(s) address and custom servers allowed.
    /// </summary>
    public static RegionDestination Resolve(string? value, bool allowCustom)
    {
        var text = value?.Trim() ?? "";
        if (text.Length == 0) return Default;
        if (Available.FirstOrDefault(r => r.RegionId == text) is { } named) return named;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException(Loc.Text("contracts.region.invalid_address", "Not a server address: {0}", text));
        var origin = uri.GetLeftPart(UriPartial.Authority);
        return Available.FirstOrDefault(r => r.ApiOrigin == origin)
            ?? (allowCustom ? new RegionDestination(Custom, Custom, uri.Authority, origin)
                : throw new ArgumentException(Loc.Text("contracts.region.custom_disabled", "Only the listed regions can be used.")));
    }

    /// <summary>Where the accounts of a region live. Each listed region keeps its own accounts.</summary>
    public static RegionDestination AccountDestination(string? value, bool allowCustom) => Resolve(value, allowCustom);

    /// <summary>A resolved room must be held by the region it was looked up in; a custom server answers for itself.</summary>
    public static void ValidateResolution(RegionDestination expected, ResolveRoomResponse response, bool allowCustom)
    {
        if (allowCustom && expected.RegionId == Custom) return;
        if (response.RegionId != expected.RegionId)
            throw new IOException(Loc.Text("contracts.region.room_elsewhere", "This room is in another region."));
    }

    /// <summary>
    /// Takes a room locator apart. A bare room code joins on the fallback server. A link is
    /// https://&lt;web origin&gt;/join/&lt;code&gt; (app links) or selmeza://join/&lt;code&gt; (desktop launches),
    /// with region=&lt;id&gt; or server=&lt;origin&gt; naming the destination; without either it is the fallback.
    /// Anything else throws ArgumentException.
    /// </summary>
    public static InvitationLink Invitation(string? value, string fallback, bool allowCustom)
    {
        var text = value?.Trim() ?? "";
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
            return IsCode(text) ? new InvitationLink(text, Resolve(fallback, allowCustom)) : throw Malformed();
        var path = uri.Scheme is "http" or "https" ? uri.AbsolutePath
            : uri.Scheme == "selmeza" ? "/" + uri.Host + uri.AbsolutePath
            : throw Malformed();
        if (path.Trim('/').Split('/') is not ["join", var code] || !IsCode(code = Uri.UnescapeDataString(code))) throw Malformed();
        var query = HttpUtility.ParseQueryString(uri.Query);
        var destination = query["region"] is { } region ? Available.FirstOrDefault(r => r.RegionId == region) ?? throw Malformed()
            : query["server"] is { } server ? Resolve(server, allowCustom)
            : Resolve(fallback, allowCustom);
        return new InvitationLink(code, destination);
    }

    /// <summary>The invitation link for a room, in the form Invitation reads.</summary>
    public static string Link(RegionDestination destination, string code, string webOrigin) =>
        $"{webOrigin.TrimEnd('/')}/join/{Uri.EscapeDataString(code)}?"
        + (destination.RegionId == Custom ? "server=" + Uri.EscapeDataString(destination.ApiOrigin) : "region=" + Uri.EscapeDataString(destination.RegionId));

    private static bool IsCode(string code) => code.Length > 0 && char.IsAsciiLetterOrDigit(code[0]) && code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private static ArgumentException Malformed() =>
        new(Loc.Text("contracts.region.invalid_invitation", "This is not a room code or invitation link."));
}
