using Godot;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selmeza.Contracts;

namespace Selmeza.Native;

/// <summary>
/// The socket half of the room connection: the socket is polled every frame; once open, the first
/// frame authenticates with the access token; every frame from the server is parsed into a
/// ServerMessage. A closed socket is reopened while the room is still wanted, at once after a
/// working connection and then with a growing delay.
/// </summary>
public partial class ServerConnection
{
    private const double HeartbeatSeconds = 25;

    public override void _Process(double delta)
    {
        if (_socket is null)
        {
            if (_desired && (_retryIn -= delta) <= 0) Open();
            return;
        }
        _socket.Poll();
        switch (_socket.GetReadyState())
        {
            case WebSocketPeer.State.Open:
                if (!_authenticatedSent)
                {
                    _authenticatedSent = true;
                    SendText(new JsonObject { ["type"] = "authenticate", ["accessToken"] = _accessToken }.ToJsonString());
                }
                while (_socket is not null && _socket.GetAvailablePacketCount() > 0)
                    Receive(Encoding.UTF8.GetString(_socket.GetPacket()));
                if (!Connected) return;
                // Throttled cursor moves still go out once their 75 ms have passed.
                if (_pendingCursor is not null && Time.GetTicksMsec() / 1000d - _lastCursor >= 0.075) FlushCursor();
                if ((_heartbeat -= delta) <= 0)
                {
                    _heartbeat = HeartbeatSeconds;
                    try { SendRaw(new ClientMessage { Type = "ping" }); } catch (IOException) { }
                }
                break;
            case WebSocketPeer.State.Closed:
                _socket = null; Connected = false;
                // The first retry after a working connection is immediate (a renewed token reconnects
                // at once); each further failure doubles the wait, up to 30 seconds.
                if (_desired) _retryIn = Math.Max(_retryIn, _attempt == 0 ? 0 : Math.Min(30, Math.Pow(2, _attempt)));
                _attempt++;
                break;
        }
    }

    /// <summary>Sends one command frame as JSON; fails with an IOException when the socket cannot take it.</summary>
    private void SendRaw(ClientMessage command) => SendText(JsonSerializer.Serialize(command, ContractJsonContext.Default.ClientMessage));

    private void SendText(string text)
    {
        if (_socket is null || _socket.GetReadyState() != WebSocketPeer.State.Open)
            throw new IOException(Selmeza.Core.Loc.T("godot.platform.net.wait_connection"));
        var error = _socket.SendText(text);
        if (error != Error.Ok) throw new IOException(Selmeza.Core.Loc.T("godot.platform.net.connect_failed", error));
    }

    private void Receive(string text)
    {
        JsonObject raw;
        try { raw = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return; }
        if (raw is null) return;
        if (raw["type"]?.ToString() == "error")
        {
            Refused(raw);
            return;
        }
        var message = raw.Deserialize(ContractJsonContext.Default.ServerMessage);
        if (message is null) return;
        if (message.RequestId is { } requestId)
        {
            _pending.Remove(requestId);
            if (requestId == _leaveRequest)
            {
                Disconnect();
                Left?.Invoke();
                return;
            }
        }
        if (message.Room is { } room)
        {
            Room = room;
            _serverReceivedAt = Time.GetTicksMsec() / 1000d;
        }
        if (message.Type == "authenticated")
        {
            PlayerId = message.PlayerId;
            Connected = true;
            _attempt = 0;
            _heartbeat = HeartbeatSeconds;
            // Commands sent before a reconnect go out again with the revision they were issued
            // against, so the server refuses any it already applied.
            foreach (var command in _pending.Values.ToList()) SendRaw(command);
        }
        Received?.Invoke(message);
    }

    /// <summary>
    /// An error frame carries the site's message like an HTTP error body. A refused session is
    /// renewed once and the socket reopened with it; when it cannot be renewed, the account is no
    /// longer valid.
    /// </summary>
    private async void Refused(JsonObject raw)
    {
        if (raw["requestId"]?.ToString() is { } requestId) _pending.Remove(requestId);
        if (raw["errorCode"]?.ToString() == "unauthorized")
        {
            var address = Address;
            try
            {
                if (RefreshAccessToken is null) throw new IOException();
                string token = await RefreshAccessToken(address);
                if (_desired && Address == address) UpdateIdentity(token);
            }
            catch (Exception)
            {
                Disconnect();
                AuthenticationExpired?.Invoke();
            }
            return;
        }
        var messageArgs = (raw["messageArgs"] as JsonArray)?.Select(arg => arg?.ToString() ?? "").ToList();
        Notice?.Invoke(Selmeza.Core.Loc.Keyed(raw["messageKey"]?.ToString(), messageArgs,
            raw["message"]?.ToString() ?? Selmeza.Core.Loc.T("godot.platform.net.empty_message")));
    }
}
