/*
 * Recognises and loads replays in two formats: encoded Konkr replays, which MapCatalog inflates to
 * JSON, and Selmeza JSON replays. Load sends trimmed text that starts with '{' to FromSelmeza and
 * everything else to FromKonkr. Both paths start a GameSession and a Replay timeline at the base
 * state, then apply the steps in order. Actions are dispatched through GameEngine, but a Konkr
 * step that carries a snapshot has its state built from that snapshot instead. Player 0 is treated
 * as the human and all others as bots.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selmeza.Core;

public static class Replays
{
    public static bool IsReplay([NotNullWhen(true)] string? data) =>
        data is not null && (data.TrimStart().StartsWith(MapCatalog.KonkrReplayPrefix, StringComparison.Ordinal) || IsSelmeza(data));
    /// <summary>
    /// Matches the raw text without parsing it: an opening brace, the key "format", a colon and
    /// "selmeza.replay.v1", with whitespace allowed before each. It returns false if format is not
    /// the first property.
    /// </summary>
    internal static bool IsSelmeza([NotNullWhen(true)] string? data)
    {
        var text = data.AsSpan().TrimStart();
        if (!text.StartsWith("{")) return false;
        text = text[1..].TrimStart();
        if (!text.StartsWith("\"format\"")) return false;
        text = text["\"format\"".Length..].TrimStart();
        return text.StartsWith(":")
            && text[1..].TrimStart().StartsWith("\"selmeza.replay.v1\"");
    }
    public static GameSession Load(string data, GameOptions options)
    {
        data = data.Trim();
        try
        {
            // Only a leading '{' is tested here, so any JSON object is read as a Selmeza replay.
            return data.StartsWith('{')
                ? FromSelmeza(JsonNode.Parse(data)!.AsObject())
                : FromKonkr(data, options);
        }
        catch (JsonException)
        {
            // Only parse errors are mapped here; RuleExceptions thrown by either path propagate
            // unchanged.
            throw new RuleException("content.replay.invalid");
        }
    }
    /// <summary>
    /// Recruit levels for Konkr pawn types; for example, "knight" recruits at Level 3.
    /// </summary>
    static readonly Dictionary<string, int> KonkrLevels = new()
    {
        ["villager"] = 1,
        ["pikeman"] = 2,
        ["knight"] = 3,
        ["hero"] = 4,
    };
    /// <summary>
    /// Players whose Id is in humans become "human" and all others "bot", overriding the kind
    /// stored in the base.
    /// </summary>
    internal static GameState SelmezaBase(string data, List<int> humans)
    {
        var state = CoreJson.DeserializeState(JsonNode.Parse(data)!["base"]!.ToJsonString());
        foreach (var player in state.Players)
            player.Kind = humans.Contains(player.Id) ? "human" : "bot";
        return state;
    }
    static GameSession FromKonkr(string encoded, GameOptions options)
    {
        var replay = JsonNode.Parse(MapCatalog.InflateKonkr(encoded));
        var steps = replay?["steps"] as JsonArray ?? throw new RuleException("content.import.unsupported_state");
        var first = steps.FirstOrDefault();
        var baseSnapshot = MapCatalog.KonkrSnapshot(replay!, first)!;
        // Only the seed is taken from options; the map is custom and only player 0 is human, which
        // matches Kind.
        var values = new GameOptions { Map = "custom", Seed = options.Seed, Humans = [0] };
        var session = new GameSession
        {
            State = GameEngine.CreateGame(values, baseSnapshot),
        };
        session.Rewind = new Timeline { Base = session.State, Replay = true };
        // turn advances for every PLAY.END_TURN step, whether or not it has a snapshot. A snapshot
        // state therefore gets the base TurnId plus the end turns seen so far: base 1 after two
        // end turns gives 3.
        var turn = session.State.TurnId;
        foreach (var step in steps.Skip(1))
        {
            var play = step?["play"];
            var name = play?["name"]?.GetValue<string>();
            if (name == "PLAY.END_TURN") turn++;
            if (step?["snapshot"] is JsonObject)
            {
                // A snapshot is taken as the result of the step. The play is translated only to
                // label LastAction and the timeline entry, and only the first candidate is kept.
                var next = GameEngine.CreateGame(values, MapCatalog.KonkrSnapshot(replay!, step!))!;
                var action = (name == "PLAY.END_TURN"
                    ? new GameAction { Type = "endTurn", Player = session.State.ActivePlayer }
                    : Translate(session.State, play!)?.FirstOrDefault());
                next.TurnId = turn;
                next.LastAction = action;
                // The previous state is kept for undo only while TurnId and ActivePlayer stay the
                // same; otherwise the history starts empty.
                var sameTurn = next.TurnId == session.State.TurnId
                    && next.ActivePlayer == session.State.ActivePlayer;
                var nextSession = new GameSession
                {
                    State = next,
                    History = sameTurn
                        ? [.. session.History, session.State]
                        : [],
                    Revision = session.Revision + 1,
                };
                nextSession.Rewind = TimelineEngine.Record(session.Rewind, session, nextSession, action);
                session = nextSession;
            }
            else
            {
                // An end-turn is dispatched as one; for other plays each candidate is tried in order
                // and the first one that dispatches wins; if every candidate throws one of the
                // caught exception types, or Translate returns null, the step is dropped and replay
                // continues.
                var actions = name == "PLAY.END_TURN" ? [new GameAction { Type = "endTurn" }] : Translate(session.State, play!);
                if (actions is not null) foreach (var item in actions)
                    try { session = GameEngine.Dispatch(session, session.State.ActivePlayer, item); break; }
                    catch (Exception e) when (e is InvalidOperationException or ArgumentException or KeyNotFoundException) { }
            }
        }
        return session;
    }
    /// <summary>
    /// Maps a Konkr play to candidate actions, or returns null if it cannot be mapped. The
    /// destination hex must match a tile's SourceHex. BUY_PAWN yields one action per province of
    /// the active player, with provinces that contain the buyer's region first; OrderBy is stable,
    /// so the rest keep their order.
    /// </summary>
    static List<GameAction>? Translate(GameState state, JsonNode play)
    {
        var payload = play?["payload"];
        var hex = payload?["destinationHexId"]?.GetValue<int>();
        var to = hex.HasValue ? state.Tiles.Values.FirstOrDefault(t => t.SourceHex == hex)?.Id : null;
        if (to is null) return null;
        switch (play!["name"]?.GetValue<string>())
        {
            case "PLAY.MOVE_PAWN":
            {
                int? pawn = payload?["pawnId"]?.GetValue<int>();
                var from = state.Tiles.Values.FirstOrDefault(t => t.Unit?.SourceId == pawn
                    && t.Owner == state.ActivePlayer)?.Id;
                if (from is null) return null;
                return [new GameAction { Type = "move", From = from, To = to }];
            }
            case "PLAY.BUY_PAWN":
            {
                var type = payload?["pawnType"]?.GetValue<string>() ?? "";
                int? region = payload?["buyerRegionId"]?.GetValue<int>();
                var provinces = GameEngine.GetProvinces(state, state.ActivePlayer)
                    .OrderBy(p => p.Tiles.Any(t => t.SourceRegionId == region) ? 0 : 1).ToList();
                if (provinces.Count == 0) return null;
                if (type is not "castle" and not "town" && !KonkrLevels.ContainsKey(type)) return null;
                return provinces.Select(p => type switch
                {
                    "castle" => new GameAction { Type = "tower", To = to, ProvinceId = p.Id },
                    "town" => new GameAction { Type = "town", To = to, ProvinceId = p.Id },
                    _ => new GameAction { Type = "recruit", To = to, ProvinceId = p.Id, Level = KonkrLevels.GetValueOrDefault(type, 1) },
                }).ToList();
            }
        }
        // Other play names yield null, so such steps are dropped unless they carry a snapshot.
        return null;
    }
    static GameSession FromSelmeza(JsonObject replay)
    {
        var state = CoreJson.DeserializeState(replay["base"]?.ToJsonString()
            ?? throw new RuleException("content.replay.invalid"));
        var session = new GameSession { State = state, Rewind = new Timeline { Base = state, Replay = true } };
        // Steps without an action are still counted, so the diverged error reports the 1-based
        // index in the steps array.
        var stepNumber = 0;
        foreach (var step in replay["steps"] as JsonArray ?? [])
        {
            stepNumber++;
            var action = step?["action"] is { } node
                ? JsonSerializer.Deserialize(node, CoreJsonContext.Default.GameAction)
                : null;
            if (action is null) continue;
            try
            {
                // An action that names its player is dispatched as that player; otherwise the
                // current active player acts.
                session = GameEngine.Dispatch(session, action.Player ?? session.State.ActivePlayer, action);
            }
            catch (RuleException)
            {
                throw new RuleException("content.replay.diverged", stepNumber);
            }
        }
        // After replay, kinds are reset on the history, the current state and the timeline base,
        // and also in the players JSON stored in each timeline step.
        foreach (var item in session.History.Append(session.State).Append(session.Rewind.Base))
            foreach (var player in item.Players) player.Kind = Kind(player.Id);
        foreach (var step in session.Rewind.Steps)
            if (step.Fields["players"] is JsonArray players)
                foreach (var player in players.OfType<JsonObject>()) player["kind"] = Kind(player["id"]!.GetValue<int>());
        return session;
    }
    internal static string Kind(int id) => id == 0 ? "human" : "bot";
}
