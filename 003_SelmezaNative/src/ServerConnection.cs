using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selmeza.Contracts;

namespace Selmeza.Native;

/// <summary>
/// Client boundary for one authorized room connection.
///
/// Every connection is bound to a specific room before it opens. Commands are queued with the room revision
/// they expect.
/// </summary>
public partial class ServerConnection : Node
{
    public RoomSnapshot Room { get; private set; }
    public string PlayerId { get; private set; }
    public bool Connected { get; private set; }
    public bool Pending => _pending.Count > 0;
    public event System.Action<ServerMessage> Received;
    public event System.Action<string> Notice;
    public event System.Action Left;
    private string _leaveRequest;

    /// <summary>The current analytics consent choice, supplied by the app shell.</summary>
    public System.Func<AnalyticsContext> AnalyticsContext { get; set; }

    /// <summary>Tells the server the player's current analytics choice. Only valid while connected.</summary>
    public void SendAnalyticsConsent()
    {
        if (Connected) SendRaw(new ClientMessage { Type = "analyticsConsent", Analytics = AnalyticsContext?.Invoke() });
    }

    private int _joinRetries;
    private WebSocketPeer _socket;
    private bool _authenticatedSent;
    private bool _desired;
    private double _retryIn;
    private double _heartbeat;
    private int _attempt;

    /// <summary>Obtains a renewed session when the one used to join has expired, so it can be tried again.</summary>
    public System.Func<string, System.Threading.Tasks.Task<string>> RefreshAccessToken { get; set; }

    /// <summary>The account itself is no longer valid and cannot be renewed, so there is no secure way forward.</summary>
    public event System.Action AuthenticationExpired;

    public void Cursor(double q, double r, bool visible)
    {
        // Cursor sharing is limited to a connected, playing room where this player's seat has a
        // team. Everything else is dropped silently.
        if (!Connected || Room?.Status != "playing" || Room.Seats.FirstOrDefault(s => s.PlayerId == PlayerId)?.Team is null) return;
        // Remember that the seat showed a cursor, so withdrawing it is sent even once the stream has gone quiet.
        if (!visible && !_cursorVisible && _pendingCursor is null) return;
        _pendingCursor = new CursorPosition { Q = q, R = r, Visible = visible };
        // Visible moves are throttled to one send per 75 ms and later ones just replace the
        // pending position. A hide always goes out at once.
        if (!visible || Time.GetTicksMsec() / 1000d - _lastCursor >= 0.075) FlushCursor();
    }

    /// <summary>
    /// Sends only the latest pending position. A failed send clears the remembered visibility, so a
    /// later hide is not sent for a cursor that never reached the server.
    /// </summary>
    private void FlushCursor()
    {
        CursorPosition position = _pendingCursor;
        if (position is null || !Connected) return;
        // Cleared before sending so a position is never sent twice, even when SendRaw throws.
        _pendingCursor = null;
        try
        {
            SendRaw(new ClientMessage { Type = "cursor", Cursor = position });
            _lastCursor = Time.GetTicksMsec() / 1000d;
            _cursorVisible = position.Visible;
        }
        catch (IOException)
        {
            _cursorVisible = false;
        }
    }

    /// <summary>Remaining time, predicted locally so the display is continuous between snapshots.</summary>
    public double DisplaySeconds
    {
        get
        {
            if (Room is null) return 0;
            // Unpaused, the snapshot's remaining time is deadline minus server now. With no
            // deadline it counts as zero: for example, a deadline 30000 ms past server now gives
            // 30 s.
            long remaining = Room.Clock.Paused ? Room.Clock.RemainingMs : (Room.Clock.DeadlineUnixMs ?? Room.Clock.ServerNowUnixMs) - Room.Clock.ServerNowUnixMs;
            // A paused room holds its time: no elapsed interval is subtracted.
            return Math.Max(0, remaining / 1000d - (Room.Clock.Paused ? 0 : Time.GetTicksMsec() / 1000d - _serverReceivedAt));
        }
    }
    private double _serverReceivedAt;
    private double _lastCursor;
    private CursorPosition _pendingCursor;

    // The pointer should vanish for the other players as soon as it leaves the board, not linger at the edge
    // until something else happens. The renderer already hides it locally; this is what keeps everyone else's
    // view in agreement.
    private bool _cursorVisible;

    public bool IsLeader => Connected && !string.IsNullOrEmpty(PlayerId) && Room?.LeaderPlayerId == PlayerId;
    public int? MySeat => Room?.Seats.FirstOrDefault(s => s.PlayerId == PlayerId)?.Seat;

    /// <summary>Custom servers exist for local and LAN testing only. Release builds expose no entry
    /// point to them, so they can never be reached through the app's own interface.</summary>
    public static bool CustomServersEnabled => OS.IsDebugBuild();

    /// <summary>The destination that would be used for this value.</summary>
    public static RegionDestination Destination(string value) => Regions.Resolve(value, CustomServersEnabled);

    /// <summary>Normalizes a server address to its API origin.</summary>
    public static string NormalizeAddress(string value) => Destination(value).ApiOrigin;

    public string Address { get; private set; } = "";
    private string _accessToken = "";
    private string _roomId = "";
    private readonly Dictionary<string, ClientMessage> _pending = new();

    public sealed class RequestFailure(int status, string message, string code = null) : IOException(message)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }

    /// <summary>Talks to the game's own `/v1` HTTP API. Returns the parsed JSON body, or throws a
    /// RequestFailure carrying the site's error message when the request is rejected.</summary>
    public async Task<JsonObject> Request(string address, string path, HttpClient.Method method, JsonObject body = null, string token = null)
    {
        try
        {
            return await RequestOnce(address, path, method, body, token);
        }
        catch (RequestFailure ex) when (ex.Status == 401 && !string.IsNullOrEmpty(token) && RefreshAccessToken != null)
        {
            // The account session expired mid-session. Renew it once rather than failing the action outright.
            string session = await RefreshAccessToken(NormalizeAddress(address));
            return await RequestOnce(address, path, method, body, session);
        }
    }

    /// <summary>One attempt. Kept separate so an expired session can renew and retry without duplicating any
    /// of the request handling.</summary>
    private async Task<JsonObject> RequestOnce(string address, string path, HttpClient.Method method, JsonObject body, string token)
    {
        // Redirects are refused, so the bearer token only ever goes to the normalized origin. Save
        // and profile calls get 120 s instead of 20 s.
        var http = new HttpRequest { MaxRedirects = 0, Timeout = path.StartsWith("/v1/me/save") || path.StartsWith("/v1/me/profile") ? 120 : 20, BodySizeLimit = 8388608 };
        AddChild(http);
        var completion = new System.Threading.Tasks.TaskCompletionSource<JsonObject>();
        // Every outcome, success or failure, resolves the task and frees the node, so an awaiting
        // caller is never left hanging.
        http.RequestCompleted += (result, status, headers, bytes) =>
        {
            try
            {
                if (result != (long)HttpRequest.Result.Success) throw new IOException(Selmeza.Core.Loc.T("godot.platform.net.unavailable", Destination(address).Label));
                JsonNode parsed = null;
                // An unparseable body becomes a RequestFailure with the HTTP status, so a 401 with
                // a garbled body can still trigger renewal.
                if (bytes.Length > 0) try { parsed = JsonNode.Parse(Encoding.UTF8.GetString(bytes)); } catch (JsonException) { throw new RequestFailure((int)status, Selmeza.Core.Loc.T("godot.platform.net.unavailable", Destination(address).Label)); }
                // A non-object body such as an array is wrapped under "items", so callers always
                // receive an object. An empty body gives an object holding a null "items".
                JsonObject json = parsed as JsonObject ?? new JsonObject { ["items"] = parsed };
                // A non-success status carries the site's own message; surface it rather than failing
                // with a bare status number.
                if (status is < 200 or >= 300)
                {
                    string messageKey = json["messageKey"]?.ToString();
                    List<string> messageArgs = (json["messageArgs"] as JsonArray)?.Select(arg => arg?.ToString() ?? "").ToList();
                    // The fallback message comes from "message", then "error", then a generic text
                    // with the status number. The localized key, when present, takes precedence.
                    string fallback = json["message"]?.GetValue<string>() ?? json["error"]?.ToString() ?? Selmeza.Core.Loc.T("godot.platform.net.http_status", status);
                    throw new RequestFailure((int)status,
                        Selmeza.Core.Loc.Keyed(messageKey, messageArgs, fallback),
                        json["errorCode"]?.ToString());
                }
                completion.TrySetResult(json);
            }
            catch (Exception ex) { completion.TrySetException(ex); }
            finally { http.QueueFree(); }
        };
        var headers = new List<string> { "Content-Type: application/json", "Accept: application/json" };
        if (!string.IsNullOrEmpty(token)) headers.Add("Authorization: Bearer " + token);
        var error = http.Request(NormalizeAddress(address) + path, headers.ToArray(), method, body?.ToJsonString() ?? "");
        // The node was added to the tree but no completion will fire, so it is freed here before
        // throwing.
        if (error != Error.Ok) { http.QueueFree(); throw new IOException(Selmeza.Core.Loc.T("godot.platform.net.request_start", error)); }
        return await completion.Task;
    }

    public void ConnectRoom(string address, string roomId, string accessToken)
    {
        // Any previous room is torn down first, so one instance is only ever bound to one room.
        Disconnect();
        Address = NormalizeAddress(address);
        _roomId = roomId; _accessToken = accessToken; _desired = true;
        Open();
    }

    private void Open()
    {
        // Cursor state starts over for each socket, since the server has no record of a cursor
        // from an earlier connection.
        _pendingCursor = null; _cursorVisible = false;
        _authenticatedSent = false; Connected = false;
        _socket = new WebSocketPeer { InboundBufferSize = 8388608, OutboundBufferSize = 1048576, MaxQueuedPackets = 256 };
        // The socket URL uses the same origin as the API, with the scheme mapped to its WebSocket
        // form. The room id is escaped into a single path segment.
        string url = Address.Replace("https://", "wss://").Replace("http://", "ws://") + "/v1/rooms/" + Uri.EscapeDataString(_roomId) + "/socket";
        var error = _socket.ConnectToUrl(url);
        // A failed connect is retried after 3 seconds instead of being surfaced as a final error.
        if (error != Error.Ok) { Notice?.Invoke(Selmeza.Core.Loc.T("godot.platform.net.connect_failed", error)); _retryIn = 3; }
    }

    public void Disconnect()
    {
        _pendingCursor = null; _cursorVisible = false;
        _desired = false; _socket?.Close(1000, "");
        // Pending commands are dropped with the room. Their revisions belong to a connection that
        // no longer exists.
        _socket = null; Connected = false; Room = null; PlayerId = null; _pending.Clear(); _attempt = 0; _leaveRequest = null;
    }

    public void Leave()
    {
        // Throws like Send when not connected. The returned id is kept so the matching reply can
        // be recognized.
        _leaveRequest = Send(new ClientMessage { Type = "leave" });
    }

    /// <summary>Uses the room's current recovery identity after an authorized REST request renews it.</summary>
    public void UpdateIdentity(string accessToken)
    {
        if (_accessToken == accessToken) return;
        _accessToken = accessToken;
        // Closing with _desired still set and the retry delay at zero makes the next reconnect use
        // the new token at once. Nothing happens when the token is unchanged.
        if (_desired) { _socket?.Close(1000, ""); _retryIn = 0; }
    }

    /// <summary>Queues a command and returns its request id for correlation.</summary>
    public string Send(ClientMessage command)
    {
        if (!Connected || Room is null) throw new InvalidOperationException(Selmeza.Core.Loc.T("godot.platform.net.wait_connection"));
        // Host-only commands are rejected locally before any request id or pending entry is
        // created.
        if (command.Type is "pause" or "configure" or "start" or "newLobby" && !IsLeader) throw new InvalidOperationException(Selmeza.Core.Loc.T("godot.platform.net.host_only"));
        command.RequestId = Guid.NewGuid().ToString("N");
        // Each command carries the revision it was issued against, so it targets the room state
        // the player last saw.
        command.ExpectedRevision = Room.Revision;
        _pending[command.RequestId] = command;
        SendRaw(command);
        return command.RequestId;
    }

    public void Chat(string text, string channel, string recipient)
    {
        if (!Connected) throw new InvalidOperationException(Selmeza.Core.Loc.T("godot.platform.net.reconnect_chat"));
        // Chat is not added to _pending and carries no revision, so it is never held back by a
        // room change.
        SendRaw(new ClientMessage { Type = "chat", RequestId = Guid.NewGuid().ToString("N"), Text = text, Channel = channel, ToPlayerId = recipient });
    }

    public override void _ExitTree() => Disconnect();
}
