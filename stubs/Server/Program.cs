// Stand-in for the game server (not the real one): answers the REST routes and the room socket the
// client uses, in memory, on 127.0.0.1 only. Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5088
using System.Text.Json;
using System.Text.Json.Nodes;
using Selmeza.Contracts;
using Selmeza.Core;
using Selmeza.Server;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5088";
if (urls.Split(';').Any(url => !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1"))
{
    Console.Error.WriteLine("The server stand-in listens on 127.0.0.1 only, e.g. --urls http://127.0.0.1:5088");
    return 1;
}
builder.WebHost.UseUrls(urls);
Accounts.TokenSeconds = builder.Configuration.GetValue("token-seconds", 3600);
var app = builder.Build();
app.UseWebSockets();

// Every error body carries a message and an error code, as the client's RequestFailure reads them.
static IResult Fail(int status, string message, string code) =>
    Results.Json(new JsonObject { ["message"] = message, ["errorCode"] = code }, statusCode: status);
static IResult Unauthorized()
{
    Console.WriteLine("[account] refused an unknown or expired access token (401)");
    return Fail(401, "Sign in again.", "unauthorized");
}
static Account? Me(HttpContext context) =>
    context.Request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ") ? Accounts.ByAccessToken(header[7..]) : null;
static string? Text(JsonObject body, string name) => body[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

// Accounts and sessions.
app.MapPost("/v1/auth/guest", (JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        var account = Accounts.Create(Text(body, "displayName"));
        Console.WriteLine($"[account] guest {account.Id} ({account.DisplayName})");
        return Results.Json(Accounts.Identity(account));
    }
});
app.MapPost("/v1/auth/refresh", (JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Accounts.TakeRefreshToken(Text(body, "refreshToken")) is not { } account) return Fail(401, "This session has ended; sign in again.", "invalid_refresh_token");
        Console.WriteLine($"[account] session renewed for {account.Id} ({account.DisplayName})");
        return Results.Json(Accounts.Identity(account));
    }
});
app.MapPost("/v1/auth/steam", (JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Accounts.SteamIdOf(Text(body, "ticket")) is not { } steamId) return Fail(401, "Steam did not confirm this ticket.", "invalid_ticket");
        var account = Accounts.BySteamId(steamId) ?? Accounts.Create("Steam " + steamId);
        (account.SteamId, account.IsGuest) = (steamId, false);
        Console.WriteLine($"[account] steam {steamId} signed in as {account.Id}");
        return Results.Json(Accounts.Identity(account));
    }
});
app.MapPost("/v1/auth/email/start", (JsonObject body) =>
{
    if (Text(body, "email")?.Trim() is not { Length: > 0 } email || !email.Contains('@')) return Fail(400, "Enter an email address.", "invalid_email");
    lock (Accounts.Gate) Accounts.SendCode(email, "sign-in");
    return Results.Json(new JsonObject { ["sent"] = true });
});
app.MapPost("/v1/auth/email/verify", (JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        var email = Text(body, "email")?.Trim() ?? "";
        if (!Accounts.TakeCode(email, "sign-in", Text(body, "code"))) return Fail(400, "This code is wrong or has expired.", "invalid_code");
        var account = Accounts.ByEmail(email) ?? Accounts.Create(email.Split('@')[0]);
        (account.Email, account.IsGuest) = (email, false);
        Console.WriteLine($"[account] {email} signed in as {account.Id}");
        return Results.Json(Accounts.Identity(account));
    }
});
// Linking adds the email to the signed-in account; an email already on another account answers "taken"
// with that account's session, so the player can sign in to it instead.
app.MapPost("/v1/auth/email/link", (HttpContext context, JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        var email = Text(body, "email")?.Trim() ?? "";
        if (!Accounts.TakeCode(email, "sign-in", Text(body, "code"))) return Fail(400, "This code is wrong or has expired.", "invalid_code");
        if (Accounts.ByEmail(email) is { } owner && owner != me)
        {
            var taken = Accounts.Identity(owner);
            taken["status"] = "taken";
            return Results.Json(taken);
        }
        (me.Email, me.IsGuest) = (email, false);
        Console.WriteLine($"[account] {email} linked to {me.Id}");
        var identity = Accounts.Identity(me);
        identity["status"] = "linked";
        return Results.Json(identity);
    }
});
app.MapPost("/v1/auth/link", (HttpContext context, JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        if (Accounts.ByAccessToken(Text(body, "verifiedAccessToken")) is not { Email: { } email } verified) return Fail(400, "Verify the email first.", "not_verified");
        if (verified != me)
        {
            if (Rooms.Of(verified.Id).Any()) return Fail(409, "That account already has matches.", "account_has_matches");
            Accounts.Delete(verified);
        }
        (me.Email, me.IsGuest) = (email, false);
        Console.WriteLine($"[account] {email} linked to {me.Id}");
        return Results.Json(new JsonObject { ["status"] = "linked" });
    }
});
app.MapPost("/v1/auth/delete/start", (JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Text(body, "email")?.Trim() is not { Length: > 0 } email || Accounts.ByEmail(email) is null) return Fail(404, "No account uses this email.", "unknown_email");
        Accounts.SendCode(email, "delete");
        return Results.Json(new JsonObject { ["sent"] = true });
    }
});
app.MapPost("/v1/auth/delete", (JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        Account? account;
        if (Text(body, "steamTicket") is { } ticket)
            account = Accounts.SteamIdOf(ticket) is { } steamId ? Accounts.BySteamId(steamId) : null;
        else
            account = Accounts.TakeCode(Text(body, "email"), "delete", Text(body, "code")) ? Accounts.ByEmail(Text(body, "email")!.Trim()) : null;
        if (account is null) return Fail(400, "This code is wrong or has expired.", "invalid_code");
        Accounts.Delete(account);
        return Results.Json(new JsonObject { ["deleted"] = true, ["deleteMaps"] = body["deleteMaps"]?.DeepClone() });
    }
});

// The signed-in player's own data.
app.MapGet("/v1/me/matches", (HttpContext context) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        return Results.Json(new JsonObject
        {
            ["matches"] = new JsonArray([.. Rooms.Of(me.Id).Select(room => (JsonNode)new JsonObject
            {
                ["roomId"] = room.Snapshot.Id, ["code"] = room.Snapshot.Code, ["status"] = room.Snapshot.Status, ["revision"] = room.Snapshot.Revision,
            })]),
        });
    }
});
app.MapGet("/v1/me/notifications", (HttpContext context) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        return Results.Json(new JsonObject
        {
            ["items"] = new JsonArray([.. me.Notifications.Select(n => (JsonNode)new JsonObject
            {
                ["id"] = n.Id, ["roomId"] = n.RoomId, ["read"] = n.Read, ["revision"] = n.Revision,
            })]),
        });
    }
});
app.MapPost("/v1/me/devices", (HttpContext context, JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        me.Devices[Text(body, "deviceId") ?? ""] = body;
        Console.WriteLine($"[device] {me.Id} registered {Text(body, "platform")} device {Text(body, "deviceId")}");
        // The stand-in sends no pushes, so delivery is never enabled.
        return Results.Json(new JsonObject { ["registered"] = true, ["deliveryEnabled"] = false });
    }
});
app.MapPost("/v1/me/profile/sync", (HttpContext context, JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        var request = body.Deserialize(ContractJsonContext.Default.ProfileSyncRequest)!;
        var response = me.Profile.Sync(request);
        if (response.DisplayName is { } name) me.DisplayName = name;
        Console.WriteLine($"[profile] {me.Id}: name {response.DisplayName}, age {response.Age?.Band}, tutorials [{string.Join(", ", response.CompletedTutorials)}], charts {request.Charts.Count} in / {response.Charts.Count} out");
        return Results.Json(response, ContractJsonContext.Default.ProfileSyncResponse);
    }
});
app.MapGet("/v1/me/save", (HttpContext context, long? since) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        // Only a save newer than the caller's revision is sent; otherwise the answer is empty.
        if (me.Save is not { } save || save.Revision <= (since ?? 0)) return Results.Json(new JsonObject());
        Console.WriteLine($"[save] {me.Id} revision {save.Revision} sent to a device that has {since ?? 0}");
        return Results.Json(save, ContractJsonContext.Default.CloudSave);
    }
});
app.MapPut("/v1/me/save", (HttpContext context, JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        var upload = body.Deserialize(ContractJsonContext.Default.CloudSave)!;
        var current = me.Save?.Revision ?? 0;
        // An upload must build on the stored revision unless it is forced (the player chose this device's copy).
        if (!upload.Force && upload.Revision != current)
        {
            Console.WriteLine($"[save] {me.Id} upload on revision {upload.Revision} refused: the cloud has {current} (409)");
            return Fail(409, "The cloud save changed on another device.", "revision_conflict");
        }
        (upload.Revision, upload.Force) = (current + 1, false);
        me.Save = upload;
        Console.WriteLine($"[save] {me.Id} revision {upload.Revision}{(body["force"]?.GetValue<bool>() == true ? " (forced)" : "")}: {upload.MapName} round {upload.Round}");
        return Results.Json(new JsonObject { ["revision"] = upload.Revision });
    }
});

// Rooms.
GameOptions OptionsOf(JsonObject body) => body["options"]?.Deserialize(CoreJsonContext.Default.GameOptions) ?? new GameOptions { PlayerCount = 4 };
app.MapPost("/v1/rooms", (HttpContext context, JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        var room = Rooms.Create(me, OptionsOf(body), Text(body, "mode"), body["turnSeconds"]?.GetValue<int>(), false);
        return Results.Json(new JsonObject { ["roomId"] = room.Snapshot.Id, ["code"] = room.Snapshot.Code });
    }
});
app.MapPost("/v1/matchmaking", (HttpContext context, JsonObject body) =>
{
    lock (Accounts.Gate)
    {
        if (Me(context) is not { } me) return Unauthorized();
        var room = Rooms.Match(me, OptionsOf(body), Text(body, "mode"), body["turnSeconds"]?.GetValue<int>());
        return Results.Json(new JsonObject { ["roomId"] = room.Snapshot.Id, ["code"] = room.Snapshot.Code });
    }
});
app.MapGet("/v1/rooms/resolve/{code}", (string code) =>
{
    lock (Accounts.Gate)
        return Rooms.ByCode(code) is { } room
            ? Results.Json(new ResolveRoomResponse { RoomId = room.Snapshot.Id, RegionId = "local" }, ContractJsonContext.Default.ResolveRoomResponse)
            : Fail(404, "No room has this code.", "room_not_found");
});
app.Map("/v1/rooms/{id}/socket", (HttpContext context, string id) => Rooms.Serve(context, id));

// Analytics events, as NativeAnalytics posts them: recorded and printed.
var analytics = new List<JsonObject>();
app.MapPost("/i/v0/e/", (JsonObject body) =>
{
    lock (Accounts.Gate) analytics.Add(body);
    Console.WriteLine($"[analytics] event {Text(body, "event")} from {Text(body, "distinct_id")}: {body["properties"]?.ToJsonString()}");
    return Results.Json(new JsonObject { ["status"] = 1 });
});

_ = Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
    while (await timer.WaitForNextTickAsync())
        try { Rooms.Tick(); }
        catch (Exception e) { Console.Error.WriteLine("[room] clock: " + e.Message); }
});
Console.WriteLine("Server stand-in (not the real game server) on " + urls);
app.Run();
return 0;
