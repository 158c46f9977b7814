/*
 * Records a game as a timeline of compact steps and rebuilds earlier moments from them. Record
 * compares the states before and after a move and stores what changed: the serialized fields that
 * differ, the tiles that changed or vanished, the journal past the shared prefix, and a localized
 * label. Advance replays those steps forward from the base state, layering each step onto a copy
 * and rebuilding the undo list from the recorded undo depth. Restore and TakeOver cut the timeline
 * at a chosen step, and Restore charges rewind lives through Cost. WithCharges and AddCharge set
 * or refill those lives.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selmeza.Core;

public static class TimelineEngine
{
    /// <summary>Most rewind lives a game holds. A rewind that changes the
    /// player or the turn costs one, other rewinds are free.</summary>
    public const int RewindLives = 3;
    /// <summary>
    /// Register the state transition as one step of the timeline: what changed
    /// in the state outside its journal, the tiles in question and the log tail
    /// the move added.
    /// </summary>
    public static Timeline Record(
        Timeline timeline, GameSession before, GameSession after, GameAction? action = null)
    {
        // Both states are serialized to the same JSON shape, so fields can be compared key by key
        // without hand-written equality for each property.
        JsonObject beforeFields = JsonSerializer.SerializeToNode(
            TimelineFields.From(before.State), TimelineJsonContext.Default.TimelineFields)!.AsObject();
        JsonObject afterFields = JsonSerializer.SerializeToNode(
            TimelineFields.From(after.State), TimelineJsonContext.Default.TimelineFields)!.AsObject();
        JsonObject changed = new();
        foreach (KeyValuePair<string, JsonNode?> pair in afterFields)
        {
            string key = pair.Key;
            JsonNode? value = pair.Value;
            // Tiles and the journal are stored separately below, so any such key is kept out of
            // the field diff.
            if (key is "tiles" or "log")
            {
                continue;
            }
            if (!JsonNode.DeepEquals(beforeFields[key], value))
            {
                changed[key] = value?.DeepClone();
            }
        }
        // A key that is present before but absent after is recorded as null, and Advance reads a
        // null value as removing that key.
        foreach (KeyValuePair<string, JsonNode?> pair in beforeFields)
        {
            string key = pair.Key;
            if (!afterFields.ContainsKey(key) && key is not ("tiles" or "log"))
            {
                changed[key] = null;
            }
        }

        // This finds the longest shared journal prefix. If before has 5 entries and after has 6,
        // with the first 5 equal, the prefix is 5 and the tail holds one entry. If entry 3
        // differs, the prefix stops at 3 and the tail carries everything from there.
        int logPrefix = 0;
        while (logPrefix < before.State.Log.Count
            && logPrefix < after.State.Log.Count
            && JournalEqual(before.State.Log[logPrefix], after.State.Log[logPrefix]))
        {
            logPrefix++;
        }
        // These are the tiles that are new in the after state or differ from their old version, in
        // the engine's tile order. Copies are stored so that later changes to the session cannot
        // alter the step.
        List<string> changedTiles = GameEngine.OrderedTiles(after.State)
            .Where(t => !before.State.Tiles.TryGetValue(t.Id, out Tile? old) || !GameEngine.TileEqual(old, t))
            .Select(t => t.Id)
            .ToList();
        string summaryKey;
        object[] summaryArgs;
        (summaryKey, summaryArgs) = Describe(before, after, action);
        // UndoDepth is the length of the undo list after the move, and Advance uses it to rebuild
        // history. LabelArgs are kept as invariant-culture strings alongside the already localized
        // Label.
        TimelineStep step = new()
        {
            Fields = changed,
            Tiles = changedTiles.ToDictionary(id => id, id => after.State.Tiles[id].Copy(), StringComparer.Ordinal),
            RemovedTiles = before.State.Tiles.Keys.Except(after.State.Tiles.Keys).ToList(),
            LogPrefix = logPrefix,
            LogTail = after.State.Log.Skip(logPrefix).ToList(),
            UndoDepth = after.History.Count,
            Round = after.State.Round,
            TurnId = after.State.TurnId,
            Player = after.State.ActivePlayer,
            Event = GameEngine.EventsBetween(before.State, after.State, action, changedTiles).FirstOrDefault(),
            LabelKey = summaryKey,
            LabelArgs = summaryArgs.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "").ToList(),
            Label = Loc.T(summaryKey, summaryArgs),
        };
        // A new Timeline is returned and the given one is left untouched, so other holders of it
        // keep their step list.
        return new Timeline
        {
            Base = timeline.Base,
            Steps = [.. timeline.Steps, step],
            LivesLeft = timeline.LivesLeft,
            Replay = timeline.Replay,
        };
    }

    /// <summary>
    /// Args must either both be null or hold equal elements in the same order.
    /// </summary>
    private static bool JournalEqual(JournalEntry a, JournalEntry b) => a.Text == b.Text && a.Key == b.Key && a.Player == b.Player && a.Round == b.Round
        && (a.Args is null ? b.Args is null : b.Args is not null && a.Args.SequenceEqual(b.Args));
    private static (string Key, object[] Args) Describe(GameSession before, GameSession after, GameAction? action)
    {
        object[] none = [];
        // An undo list that shrinks within the same turn marks the move as an undo, whatever
        // action was passed.
        if (after.History.Count < before.History.Count && before.State.TurnId == after.State.TurnId)
        {
            return ("rules.timeline.undo", none);
        }
        // Without an explicit action, the after state's last action names the move. An unknown or
        // missing type falls back to the generic saved label.
        GameAction? a = action ?? after.State.LastAction;
        return a?.Type switch
        {
            "move" => ("rules.timeline.move", [a.From, a.To]),
            "recruit" => ("rules.timeline.commission", [GameEngine.UnitRules(after.State, a.Level).Name, a.To]),
            "endTurn" => ("rules.timeline.end_turn", [GameEngine.PlayerFor(before.State, before.State.ActivePlayer)?.Name]),
            "tower" => ("rules.timeline.relay", [a.To]),
            "town" => ("rules.timeline.colony", [a.To]),
            "land" => ("rules.timeline.land", [a.To]),
            "present" => ("rules.timeline.gift", [a.To]),
            "dread" => ("rules.timeline.titan", [a.To]),
            "surrender" => ("rules.timeline.surrender", none),
            "offerSurrender" => ("rules.timeline.surrender_offered", [GameEngine.PlayerFor(before.State, before.State.ActivePlayer)?.Name]),
            "acceptSurrender" => ("rules.timeline.surrender_accepted", none),
            "declineSurrender" => ("rules.timeline.surrender_declined", none),
            "tutorialContinue" => ("rules.timeline.tutorial_continue", none),
            _ => ("rules.timeline.saved", none),
        };
    }

    /// <summary>The session at step <paramref name="index"/> of the timeline: 0 is the
    /// starting state.</summary>
    public static GameSession Position(Timeline timeline, int index)
        => Advance(timeline, new GameSession { State = CoreJson.Clone(timeline.Base) }, 0, index);

    /// <summary>Plays <paramref name="position"/>, standing at step
    /// <paramref name="fromIndex"/>, on through the steps up to
    /// <paramref name="index"/>, keeping the moment's own journal and undo list
    /// on the way.
    /// </summary>
    public static GameSession Advance(Timeline timeline, GameSession position, int fromIndex, int index)
    {
        // Here index may equal the step count, which means the latest recorded moment.
        GameEngine.Require(index >= 0 && index <= timeline.Steps.Count, "rules.timewarp.choose_moment");
        GameEngine.Require(fromIndex >= 0 && fromIndex <= index, "rules.timewarp.forward_only");
        GameState state = position.State;
        // The history is copied so that adding or cutting entries leaves the caller's session
        // unchanged.
        List<GameState> history = new(position.History);
        for (int i = fromIndex; i < index; i++)
        {
            TimelineStep step = timeline.Steps[i];
            // Each step is a diff against the moment before it. Steps must therefore be applied in
            // order, starting from a position that truly stands at fromIndex.
            JsonObject node = JsonSerializer.SerializeToNode(
                TimelineFields.From(state), TimelineJsonContext.Default.TimelineFields)!.AsObject();
            foreach (KeyValuePair<string, JsonNode?> pair in step.Fields)
            {
                string key = pair.Key;
                JsonNode? value = pair.Value;
                if (value is null)
                {
                    node.Remove(key);
                }
                else
                {
                    node[key] = value.DeepClone();
                }
            }
            // The journal is left out of the clone because it is rebuilt from the prefix and tail
            // below.
            GameState next = CoreJson.CloneWithoutLog(state);
            JsonSerializer.Deserialize(node, TimelineJsonContext.Default.TimelineFields)!.ApplyTo(next);
            foreach (KeyValuePair<string, Tile> pair in step.Tiles)
            {
                string id = pair.Key;
                Tile tile = pair.Value;
                next.Tiles[id] = tile.Copy();
            }
            foreach (string id in step.RemovedTiles)
            {
                next.Tiles.Remove(id);
            }
            next.Log =
            [
                .. state.Log.Take(step.LogPrefix),
                .. step.LogTail,
            ];
            // The undo list carries on only when the player and turn stay the same and the depth
            // is nonzero. With 2 entries, depth 3 pushes the previous state (a move), depth 2
            // keeps both, and depth 1 trims to the first (an undo). Depth 4 would need a state
            // that was never recorded, so it fails.
            if (next.TurnId == state.TurnId && next.ActivePlayer == state.ActivePlayer && step.UndoDepth > 0)
            {
                if (step.UndoDepth == history.Count + 1)
                {
                    history.Add(state);
                }
                else if (step.UndoDepth <= history.Count)
                {
                    history = history.Take(step.UndoDepth).ToList();
                }
                else
                {
                    throw new RuleException("rules.timewarp.incomplete_history");
                }
            }
            else
            {
                // A new turn or player, or a depth of 0, starts an empty undo list.
                history.Clear();
            }
            state = next;
        }
        return new GameSession { State = state, History = history };
    }

    /// <summary>
    /// What a rewind to <paramref name="target"/> costs: 0 if both moments are
    /// a human player's and share the same player and turn, 1 otherwise.
    /// </summary>
    public static int Cost(GameState current, GameState target)
        => (GameEngine.PlayerFor(current, current.ActivePlayer)?.Kind == "human"
            && GameEngine.PlayerFor(target, target.ActivePlayer)?.Kind == "human"
            && current.ActivePlayer == target.ActivePlayer && current.TurnId == target.TurnId) ? 0 : 1;

    /// <summary>
    /// Rewinds to the recorded step <paramref name="index"/>, discarding the
    /// timeline after it and spending the rewind's cost from the lives left.
    /// In a view of a recording the rewind takes over play at that moment.
    /// </summary>
    public static GameSession Restore(GameSession session, int index)
    {
        Timeline timeline = session.Rewind ?? throw new RuleException("rules.timewarp.unavailable");
        // A recording being viewed goes to TakeOver, which skips the last-step, human-turn and
        // lives checks below.
        if (timeline.Replay)
        {
            return TakeOver(session, index);
        }
        // Rewinding to the step count would land on the current moment, so it is refused. A
        // negative index is caught later by Advance.
        GameEngine.Require(index < timeline.Steps.Count, "rules.timewarp.already_here");
        GameSession restored = Position(timeline, index);
        GameEngine.Require(
            GameEngine.PlayerFor(restored.State, restored.State.ActivePlayer)?.Kind == "human",
            "rules.timewarp.own_turn");
        // The cost compares the live state with the target. A rewind within the human's current
        // turn is free, while going back to an earlier turn or another player costs one life.
        int cost = Cost(session.State, restored.State);
        GameEngine.Require(timeline.LivesLeft >= cost, "rules.timewarp.no_charges");
        // The revision goes up by one on every rewind, as it also does in TakeOver and
        // WithCharges.
        restored.Revision = session.Revision + 1;
        // Steps from index on are dropped, so the restored moment becomes the end of the timeline
        // and new moves append after it.
        restored.Rewind = new Timeline
        {
            Base = timeline.Base,
            Steps = timeline.Steps.Take(index).ToList(),
            LivesLeft = timeline.LivesLeft - cost,
        };
        return restored;
    }

    /// <summary>
    /// Takes over at a moment of a recording: the session plays on from there
    /// as a game, its timeline cut at that moment and its lives kept.
    /// </summary>
    private static GameSession TakeOver(GameSession session, int index)
    {
        Timeline timeline = session.Rewind!;
        // Unlike Restore, this allows index to equal the step count, so play can take over at the
        // recording's last moment.
        GameEngine.Require(index >= 0 && index <= timeline.Steps.Count, "rules.timewarp.choose_moment");
        GameSession restored = Position(timeline, index);
        restored.Revision = session.Revision + 1;
        restored.Rewind = new Timeline
        {
            Base = timeline.Base,
            Steps = timeline.Steps.Take(index).ToList(),
            LivesLeft = timeline.LivesLeft,
        };
        return restored;
    }

    /// <summary>The session with its rewind lives set to <paramref name="charges"/>,
    /// held between 0 and <see cref="RewindLives"/>.</summary>
    public static GameSession WithCharges(GameSession session, int charges)
    {
        // The new session shares State and History with the old one. Only the session and timeline
        // objects are rebuilt.
        Timeline timeline = session.Rewind ?? throw new RuleException("rules.timewarp.unavailable");
        return new GameSession
        {
            State = session.State,
            History = session.History,
            Revision = session.Revision + 1,
            Rewind = new Timeline
            {
                Base = timeline.Base,
                Steps = timeline.Steps,
                LivesLeft = Math.Clamp(charges, 0, RewindLives),
                Replay = timeline.Replay,
            },
        };
    }

    /// <summary>Gives the session one more rewind life, up to <see cref="RewindLives"/>.</summary>
    public static GameSession AddCharge(GameSession session)
    {
        // This also fails when no timeline exists, and then it reports the same full-charges
        // message.
        GameEngine.Require(
            session.Rewind is not null && session.Rewind.LivesLeft < RewindLives,
            "rules.timewarp.charges_full");
        return WithCharges(session, session.Rewind!.LivesLeft + 1);
    }
}

/// <summary>
/// The parts of a game state a timeline step records field by field.
/// </summary>
internal sealed class TimelineFields
{
    /// <summary>
    /// Only references are copied, not contents. Callers serialize the result at once, which
    /// snapshots the values.
    /// </summary>
    public static TimelineFields From(GameState s) => new()
    {
        SchemaVersion = s.SchemaVersion,
        Version = s.Version,
        Seed = s.Seed,
        Map = s.Map,
        MapName = s.MapName,
        Rules = s.Rules,
        TileOrder = s.TileOrder,
        Players = s.Players,
        Diplomacy = s.Diplomacy,
        ActivePlayer = s.ActivePlayer,
        Round = s.Round,
        TurnId = s.TurnId,
        TurnOrder = s.TurnOrder,
        Winner = s.Winner,
        LastAction = s.LastAction,
        TurnConquests = s.TurnConquests,
        ScriptState = s.ScriptState,
        Surrendered = s.Surrendered,
        SurrenderOffer = s.SurrenderOffer,
        SurrenderDeclined = s.SurrenderDeclined,
        DefeatedPawns = s.DefeatedPawns,
        Tutorial = s.Tutorial,
    };

    /// <summary>
    /// Every recorded field is assigned onto s, replacing its lists and objects with the ones held
    /// here. Tiles and the journal are left for the caller to set.
    /// </summary>
    public void ApplyTo(GameState s)
    {
        s.SchemaVersion = SchemaVersion;
        s.Version = Version;
        s.Seed = Seed;
        s.Map = Map;
        s.MapName = MapName;
        s.Rules = Rules;
        s.TileOrder = TileOrder;
        s.Players = Players;
        s.Diplomacy = Diplomacy;
        s.ActivePlayer = ActivePlayer;
        s.Round = Round;
        s.TurnId = TurnId;
        s.TurnOrder = TurnOrder;
        s.Winner = Winner;
        s.LastAction = LastAction;
        s.TurnConquests = TurnConquests;
        s.ScriptState = ScriptState;
        s.Surrendered = Surrendered;
        s.SurrenderOffer = SurrenderOffer;
        s.SurrenderDeclined = SurrenderDeclined;
        s.DefeatedPawns = DefeatedPawns;
        s.Tutorial = Tutorial;
    }

    public int SchemaVersion { get; set; }
    public int Version { get; set; }
    public string Seed { get; set; } = "";
    public string Map { get; set; } = "";
    public string? MapName { get; set; }
    public RuleSet Rules { get; set; } = new();
    public List<string> TileOrder { get; set; } = [];
    public List<Player> Players { get; set; } = [];
    public Dictionary<int, Dictionary<int, Relationship>> Diplomacy { get; set; } = [];
    public int ActivePlayer { get; set; }
    public int Round { get; set; }
    public int TurnId { get; set; }
    public List<int>? TurnOrder { get; set; }
    public int? Winner { get; set; }
    public GameAction? LastAction { get; set; }
    public Dictionary<int, int> TurnConquests { get; set; } = [];
    public JsonObject ScriptState { get; set; } = new();
    public Dictionary<int, bool>? Surrendered { get; set; } = [];
    public int? SurrenderOffer { get; set; }
    public bool? SurrenderDeclined { get; set; }
    public Dictionary<int, DefeatedPawn>? DefeatedPawns { get; set; } = [];
    public TutorialProgress? Tutorial { get; set; }
}
