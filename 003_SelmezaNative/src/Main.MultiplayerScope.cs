/*
 * Multiplayer menu actions: listing the player's matches, opening notifications, rejoining a saved
 * room, creating or matchmaking a room, and joining by code. Each action awaits main.Authenticate
 * before any server call, so main._token is set when the request or room connection uses it.
 * Actions that enter a room set main._multiplayer and then call main._network.ConnectRoom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    // The other half of MultiplayerScope (Main.Scopes.cs).
    private sealed partial class MultiplayerScope
    {
    private async Task RefreshMatchesAsync()
    {
        string typed = address.Text;
        await main.Authenticate(typed, name.Text);
        string server = ServerConnection.NormalizeAddress(typed);
        JsonObject dto = await main._network.Request(server, "/v1/me/matches", HttpClient.Method.Get, null, main._token);
        // The awaits can outlast the menu or a retyped address, so stale results are dropped
        // instead of drawn into a freed or outdated list.
        if (!GodotObject.IsInstanceValid(matches) || !matches.IsInsideTree() || address.Text != typed)
        {
            return;
        }
        Clear(matches);
        // Accepts either a "matches" or an "items" array; if both are missing, the list is empty
        // and the no-matches label is shown.
        JsonArray items = (dto["matches"] ?? dto["items"]) as JsonArray ?? new();
        if (items.Count == 0)
        {
            Label(matches, Loc.T("godot.main.multiplayer.no_matches"), 12);
        }
        foreach (JsonNode? row in items)
        {
            // Rows without a "roomId" or "id" cannot be joined, so they are skipped.
            string? id = row?["roomId"]?.GetValue<string>() ?? row?["id"]?.GetValue<string>();
            if (id is null)
            {
                continue;
            }
            // The entry shows the room code, or the id when there is no code, and clicking it
            // reuses the normalized server captured here.
            Button(matches, Loc.T("godot.main.multiplayer.match_entry", ServerConnection.Destination(server).Label, row?["code"]?.GetValue<string>() ?? id, row?["status"]?.GetValue<string>()), () => main.Async(async () =>
            {
                await main.Authenticate(server, name.Text);
                main._multiplayer = true;
                main._network.ConnectRoom(server, id, main._token);
            }), false);
        }
    }

    private async Task OpenNotificationsAsync()
    {
        await main.Authenticate(address.Text, name.Text);
        await main.ShowNotifications(main._prefs.ServerAddress);
    }

    private async Task RejoinAsync()
    {
        // An empty RoomAddress falls back to the saved server address.
        string destination = saved.RoomAddress.Length > 0 ? saved.RoomAddress : saved.ServerAddress;
        await main.Authenticate(destination, name.Text);
        main._multiplayer = true;
        main._network.ConnectRoom(destination, saved.RoomId, main._token);
    }

    private async Task EnterRoomAsync(bool matchmaking = false)
    {
        GameOptions options = new()
        {
            Map = "uncharted",
            Seed = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
            PlayerCount = 4,
            Humans = new List<int> { 0 }
        };
        await main.Authenticate(address.Text, name.Text);
        string server = main._prefs.ServerAddress;
        JsonObject dto = await main._network.Request(server, matchmaking ? "/v1/matchmaking" : "/v1/rooms", HttpClient.Method.Post, new JsonObject
        {
            ["requestId"] = Guid.NewGuid().ToString("N"),
            ["options"] = JsonSerializer.SerializeToNode(options, CoreJsonContext.Default.GameOptions),
            ["mode"] = "live",
            ["turnSeconds"] = 60,
            ["displayName"] = main._prefs.PlayerName
        }, main._token);
        // The room id may sit at any of three places in the reply; without one, entering fails
        // with an IOException.
        string room = dto["roomId"]?.GetValue<string>() ?? dto["id"]?.GetValue<string>() ?? dto["room"]?["id"]?.GetValue<string>() ?? throw new IOException(Loc.T("godot.main.error.missing_room_id"));
        main._multiplayer = true;
        main._network.ConnectRoom(server, room, main._token);
    }

    private async Task JoinRoomAsync() => await main.JoinLocator(code.Text, address.Text, name.Text);
    }
}
