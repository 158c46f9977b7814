/*
 * Checks JSON contracts with the source-generated ContractJsonContext, taking client and server
 * room messages through a full serialize and deserialize round trip. It also parses invitation
 * links and filters analytics envelopes against an event catalog.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Selmeza.Contracts;
using Selmeza.Core;

namespace Selmeza.Tests;

public class ContractsTests
{
    [Fact]
    public void RoomMessagesRoundTripInCamelCase()
    {
        // The string prefix fixes both the camelCase names and the property order, so renaming or
        // reordering ClientMessage members breaks this assertion.
        var command = JsonSerializer.Serialize(new ClientMessage { Type = "action", ExpectedRevision = 3, Action = new GameAction { Type = "endTurn" } }, ContractJsonContext.Default.ClientMessage);
        Assert.StartsWith("""{"type":"action","expectedRevision":3,"action":{"type":"endTurn",""", command);
        Assert.Equal(3, JsonSerializer.Deserialize(command, ContractJsonContext.Default.ClientMessage)!.ExpectedRevision);

        var state = GameEngine.CreateGame(new GameOptions { Map = "greenreach", Seed = "test", PlayerCount = 4 });
        var reply = JsonSerializer.Serialize(new ServerMessage { Type = "room", Room = new RoomSnapshot { Code = "ABCD", Status = "playing", State = state, Seats = [new RoomSeat { Seat = 0, PlayerId = "p1", Team = 1 }] } }, ContractJsonContext.Default.ServerMessage);
        // A whole GameState nested in the room snapshot serializes with camelCase keys such as
        // tileOrder.
        Assert.NotNull(JsonNode.Parse(reply)!["room"]!["state"]!["tileOrder"]);
        var room = JsonSerializer.Deserialize(reply, ContractJsonContext.Default.ServerMessage)!.Room!;
        Assert.Equal(1, room.Seats[0].Team);
        // State hashes are compared rather than objects, so any game field the contract drops or
        // alters on the way back fails here.
        Assert.Equal(CoreJson.StateHash(state), CoreJson.StateHash(room.State!));
    }

    [Fact]
    public void InvitationTakesALinkApartAndRefusesAMalformedOne()
    {
        // The room code comes from the /join/ path and the server origin from the URL-encoded
        // server query value, which replaces the default origin.
        var invitation = Regions.Invitation("https://rooms.example/join/ABCD?server=http%3A%2F%2F127.0.0.1%3A5099", Regions.Default.ApiOrigin, true);
        Assert.Equal("ABCD", invitation.Code);
        Assert.Equal("http://127.0.0.1:5099", invitation.Destination.ApiOrigin);
        // A link whose path uses /rooms/ instead of /join/ throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Regions.Invitation("https://rooms.example/rooms/ABCD", Regions.Default.ApiOrigin, true));
    }

    [Fact]
    public void EnvelopeKeepsCatalogEventsOnly()
    {
        var context = new AnalyticsContext { AgeBand = "adult", AnonymousPlayerId = Guid.NewGuid().ToString(), SessionId = Guid.NewGuid().ToString(), Platform = "linux", AppVersion = "0.1.0" };
        // Properties outside the event's catalog entry are dropped: start_type stays and secret
        // disappears.
        var envelope = AnalyticsEvents.Envelope(context, "godot_client", "match_started", new JsonObject { ["start_type"] = "new", ["secret"] = "x" });
        Assert.Equal("new", envelope!["properties"]!["start_type"]!.GetValue<string>());
        Assert.Null(envelope["properties"]!["secret"]);
        // An event name missing from the catalog gives null instead of an envelope.
        Assert.Null(AnalyticsEvents.Envelope(context, "godot_client", "unlisted_event", []));
    }
}
