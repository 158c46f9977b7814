/*
 * Tests the core services around a game on the greenreach map: map catalog, procedural generation,
 * chart checks, replays, timewarp, saves, tutorials, localization, the presentation view model and
 * Konkr import. Each refused operation is checked through English, which compares the
 * RuleException key and resolved message against the embedded English table. The Greenreach, Moved
 * and Hash helpers give tests a common start, a one-move step and state equality by hash.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selmeza.Core;

namespace Selmeza.Tests;

public class CoreJobsTests
{
    /// <summary>
    /// English message table read from the Core assembly's embedded resource; it is the source of
    /// expected texts.
    /// </summary>
    static readonly JsonObject En = JsonNode.Parse(typeof(Loc).Assembly.GetManifestResourceStream("Selmeza.Core.i18n.core.en.json")!)!.AsObject();

    /// <summary>
    /// A key missing from the table throws here, which fails the calling test.
    /// </summary>
    static string Text(string key) => En[key]!.GetValue<string>();

    // A rule error reads as the English file's text for its key.
    static void English(Exception error, string key)
    {
        var e = Assert.IsType<RuleException>(error);
        Assert.Equal(key, e.Key);
        // Message must equal the English template formatted with the exception's own Args.
        Assert.Equal(Loc.Format(Text(key), [.. e.Args]), e.Message);
    }

    /// <summary>
    /// Moves seat 0's first unit, in TileOrder, to its first legal target.
    /// </summary>
    static GameSession Moved(GameSession s)
    {
        var from = s.State.TileOrder.First(id => s.State.Tiles[id] is { Owner: 0, Unit: not null });
        return GameEngine.Dispatch(s, 0, new GameAction { Type = "move", From = from, To = GameEngine.LegalTargets(s.State, from).First() });
    }

    /// <summary>
    /// The tests that use this helper read Rewind from the session it returns.
    /// </summary>
    static GameSession Greenreach() => GameEngine.CreateSession(new GameOptions { Map = "greenreach", Seed = "jobs" }, true);
    static string Hash(GameSession s) => CoreJson.StateHash(s.State);

    [Fact]
    public void CatalogMapsEachCreateAGame()
    {
        var maps = MapCatalog.Maps;
        // The catalog exposes 16 factions.
        Assert.Equal(16, MapCatalog.Factions().Count);
        Assert.Contains(maps, m => m.Kind == "authored" && m.Ordinal > 0);
        Assert.Contains(maps, m => MapCatalog.MapData(m.Id) is { } data && MapCatalog.IsKonkr(data));
        // Maps with a positive width must cover at least three distinct pairs of player count and
        // width.
        Assert.True(maps.Where(m => m.Width > 0).Select(m => (m.PlayerCount, m.Width)).Distinct().Count() >= 3);
        foreach (var map in maps)
        {
            var state = GameEngine.CreateGame(new GameOptions { Map = map.Id, Seed = "catalog" });
            Assert.True(state.Tiles.Count > 0, map.Id);
            Assert.DoesNotContain("content.", map.Name + map.Description + state.Log[0].Text);
            // Procedural maps are left out of the seat-count check.
            if (map.Kind != "procedural") Assert.Equal(map.PlayerCount, GameEngine.Seats(state).Count);
        }
    }

    [Fact]
    public void ProceduralMapsFollowSizeAndSeed()
    {
        // Each size name maps to a width and height; Rows holds one entry per row.
        foreach (var (size, (width, height)) in ProceduralMaps.Sizes)
        {
            var map = ProceduralMaps.Generate(new GameOptions { Seed = "isle", Size = size, PlayerCount = 4 });
            Assert.Equal((width, height), (map.Width, map.Height));
            Assert.Equal(height, map.Rows.Count);
        }
        GameState Game(string seed) => GameEngine.CreateGame(new GameOptions { Map = "uncharted", Seed = seed, Size = "small", PlayerCount = 3 });
        var game = Game("isle");
        Assert.Equal(("uncharted", 3), (game.Map, game.Players.Count));
        // The same seed gives the same hash, and a different seed gives a different one.
        Assert.Equal(CoreJson.StateHash(game), CoreJson.StateHash(Game("isle")));
        Assert.NotEqual(CoreJson.StateHash(game), CoreJson.StateHash(Game("other")));
    }

    [Fact]
    public void ChartsReportPlayableAndBrokenCharts()
    {
        var good = Charts.Inspect("""{"id":"duel","name":"Duel","rows":["..GG...YY..",".G0G.T.Y1Y.","..GG...YY.."]}""");
        // The check messages are joined into the failure text, so a failure names the checks that
        // refused the chart.
        Assert.True(good.Playable, string.Join("; ", good.Checks.Select(c => c.Message)));
        Assert.Equal(2, good.Summary!.FactionCount);
        var bad = Charts.Inspect("""{"id":"Bad Id","name":"Cut","rows":["G0GWY1Y"]}""");
        Assert.False(bad.Playable);
        // An id check failure is not tied to a cell, so its Column is null.
        Assert.Contains(bad.Checks, c => c.Key == "content.chart.id" && c.Column is null);
        var cut = Assert.Single(bad.Checks, c => c.Key == "content.chart.isolated_colony");
        // The isolated-colony check points at column 5, row 0, and its message is the English
        // template filled with "5" and "0".
        Assert.Equal((5, 0, Loc.Format(Text(cut.Key), ["5", "0"])), (cut.Column, cut.Row, cut.Message));
    }

    [Fact]
    public void ReplayOfAPlayedSessionLoadsThroughCreateSession()
    {
        // One move and one end turn, so Rewind holds two steps.
        var played = GameEngine.Dispatch(Moved(Greenreach()), 0, new GameAction { Type = "endTurn" });
        // Builds a replay document: the format tag, the Rewind base state and one step per action.
        string Doc(IEnumerable<GameAction?> actions) => new JsonObject
        {
            ["format"] = "selmeza.replay.v1",
            ["base"] = JsonNode.Parse(CoreJson.SerializeState(played.Rewind!.Base)),
            ["steps"] = new JsonArray([.. actions.Select(a => new JsonObject { ["action"] = JsonSerializer.SerializeToNode(a, CoreJsonContext.Default.GameAction) })]),
        }.ToJsonString();
        var doc = Doc(played.Rewind!.Steps.Select(s => s.Event!.Action));
        Assert.True(Replays.IsReplay(doc));
        Assert.False(Replays.IsReplay(CoreJson.SerializeState(played.State)));
        // A replay passed as MapData with no Map loads as a session in replay mode and reaches the
        // same state as the played one.
        var watched = GameEngine.CreateSession(new GameOptions { MapData = doc }, true);
        Assert.True(watched.Rewind!.Replay);
        Assert.Equal(2, watched.Rewind.Steps.Count);
        Assert.Equal(Hash(played), Hash(watched));
        // Restoring step 1 of a replay gives a session that is no longer in replay mode.
        Assert.False(TimelineEngine.Restore(watched, 1).Rewind!.Replay);
        // A document whose only step is an undo from the base is refused with
        // content.replay.diverged.
        English(Record.Exception(() => Replays.Load(Doc([new GameAction { Type = "undo" }]), new GameOptions())), "content.replay.diverged");
    }

    [Fact]
    public void TimewarpRewindsToAMoveAndSpendsLives()
    {
        var start = Greenreach();
        var moved = Moved(start);
        var free = TimelineEngine.Restore(moved, 0);
        // Restoring the moved session to step 0 gives back the start hash with 3 lives still left.
        Assert.Equal((Hash(start), 3), (Hash(free), free.Rewind!.LivesLeft));
        var ended = GameEngine.Dispatch(moved, 0, new GameAction { Type = "endTurn" });
        Assert.Equal(Hash(moved), Hash(TimelineEngine.Position(ended.Rewind!, 1)));
        // Position 1 rebuilds the state after the move, and advancing from it through step 2
        // rebuilds the ended state.
        Assert.Equal(Hash(ended), Hash(TimelineEngine.Advance(ended.Rewind!, TimelineEngine.Position(ended.Rewind!, 1), 1, 2)));
        // Going back across the one ended turn costs 1. After Restore, lives drop from 3 to 2 and
        // only 1 step remains.
        Assert.Equal(1, TimelineEngine.Cost(ended.State, moved.State));
        var back = TimelineEngine.Restore(ended, 1);
        Assert.Equal((Hash(moved), 2, 1), (Hash(back), back.Rewind!.LivesLeft, back.Rewind.Steps.Count));
        // With charges set to 0, Restore is refused. AddCharge raises them to 1 and is refused
        // while all 3 are left.
        var empty = TimelineEngine.WithCharges(ended, 0);
        English(Record.Exception(() => TimelineEngine.Restore(empty, 1)), "rules.timewarp.no_charges");
        Assert.Equal(1, TimelineEngine.AddCharge(empty).Rewind!.LivesLeft);
        English(Record.Exception(() => TimelineEngine.AddCharge(ended)), "rules.timewarp.charges_full");
    }

    [Fact]
    public void SavesRoundTripRecoverRestartAndRename()
    {
        var start = Greenreach();
        var moved = Moved(start);
        // Save round trip: the session is serialized and deserialized, and recovery reproduces the
        // moved hash.
        var loaded = CoreJson.DeserializeSession(CoreJson.SerializeSession(moved));
        Assert.True(GameEngine.IsSavedSession(loaded));
        Assert.Equal(Hash(moved), Hash(GameEngine.RecoverSavedSession(loaded)));
        loaded.Rewind!.Steps.Clear();
        // With its steps cleared, recovery still returns a session with exactly one step.
        Assert.Single(GameEngine.RecoverSavedSession(loaded).Rewind!.Steps);
        var restarted = GameEngine.RestartSession(moved);
        // Restart returns to the start hash with 3 lives and bumps Revision by one.
        Assert.Equal((Hash(start), 3, moved.Revision + 1), (Hash(restarted), restarted.Rewind!.LivesLeft, restarted.Revision));
        // The name is trimmed, and the returned session carries it while moved keeps its old name.
        var renamed = GameEngine.RenamePlayer(moved, 0, "  Ada  ");
        Assert.Equal("Ada", renamed.State.Players[0].Name);
        Assert.NotEqual("Ada", moved.State.Players[0].Name);
        English(Record.Exception(() => GameEngine.RenamePlayer(moved, 0, " ")), "rules.commander.name_required");
        // An active player of 99 makes the loaded save invalid, and recovery throws
        // rules.save.invalid.
        loaded.State.ActivePlayer = 99;
        Assert.False(GameEngine.IsSavedSession(loaded));
        English(Record.Exception(() => GameEngine.RecoverSavedSession(loaded)), "rules.save.invalid");
    }

    [Fact]
    public void TutorialLessonsPlayStepByStepToCompletion()
    {
        Assert.True(Tutorials.Lessons.Count >= 3);
        foreach (var lesson in Tutorials.Lessons.Select(l => Tutorials.Find(l.Id)!))
        {
            // The lesson id serves as both map and seed.
            var session = GameEngine.CreateSession(new GameOptions { Map = lesson.Id, Seed = lesson.Id }, true);
            Assert.Equal(lesson.Steps[0].Title, Tutorials.Step(session.State)!.Title);
            // Each pass plays seat 0's current step action or a scripted turn for another seat,
            // for at most 40 passes.
            for (var turns = 0; !session.State.Tutorial!.Completed && turns < 40; turns++)
            {
                // While seat 0's step is not a continue step, asking to continue returns the
                // nothing_to_continue key instead of throwing.
                if (session.State.ActivePlayer == 0 && Tutorials.Step(session.State)!.Action.Type != "tutorialContinue")
                    Assert.Equal("content.tutorial.error.nothing_to_continue", Tutorials.ActionError(session.State, 0, new GameAction { Type = "tutorialContinue" }));
                // CopyAction gives Dispatch its own action object instead of the lesson's stored
                // one.
                foreach (var action in session.State.ActivePlayer == 0 ? [GameEngine.CopyAction(Tutorials.Step(session.State)!.Action)] : Tutorials.ScriptedTurn(session.State)!)
                    session = GameEngine.Dispatch(session, session.State.ActivePlayer, action);
            }
            Assert.True(session.State.Tutorial!.Completed, lesson.Id);
            Assert.Null(Tutorials.Step(session.State));
            // Once the lesson is complete, any further action is refused.
            English(Record.Exception(() => GameEngine.Dispatch(session, 0, new GameAction { Type = "move" })), "content.tutorial.error.complete");
        }
    }

    [Fact]
    public void MessagesResolveWithEnglishFallback()
    {
        // A region tag narrows to its language, and an unknown tag or null falls back to en.
        Assert.Equal(("pt", "en", "en"), (Loc.Normalize("pt-BR"), Loc.Normalize("xx"), Loc.Normalize(null)));
        // Keyed formats the English text when the key exists and returns the third argument when
        // it does not.
        Assert.Equal(Loc.Format(Text("content.replay.diverged"), ["4"]), Loc.Keyed("content.replay.diverged", ["4"], "x"));
        Assert.Equal("x", Loc.Keyed("no.such.key", null, "x"));
        // Registers a hu-HU table with one replay message and a plural pair. Locale is static on
        // Loc, so the finally block restores en for later tests.
        Loc.Register("hu-HU", """{"content.replay.invalid":"Hibás visszajátszás.","test.ship.one":"{0} hajó: {1}","test.ship.other":"{0} hajók: {1}"}""");
        Loc.Locale = "hu";
        try
        {
            Assert.Equal("Hibás visszajátszás.", Loc.T("content.replay.invalid"));
            // Plural picks .one for 1 and .other for 3, filling {0} with the count and {1} with
            // the argument.
            Assert.Equal(("1 hajó: Red", "3 hajók: Red"), (Loc.Plural("test.ship", 1, "Red"), Loc.Plural("test.ship", 3, "Red")));
            // A key absent from the hu table falls back to the English text.
            Assert.Equal(Text("rules.timewarp.no_charges"), Loc.T("rules.timewarp.no_charges"));
        }
        finally { Loc.Locale = "en"; }
        Assert.Equal(Text("content.replay.invalid"), Loc.T("content.replay.invalid"));
    }

    [Fact]
    public void PresentationDescribesAGameInProgress()
    {
        var start = Greenreach();
        var unit = start.State.TileOrder.First(id => start.State.Tiles[id] is { Owner: 0, Unit: not null });
        // Presentation for a selected unit lists the same targets as LegalTargets.
        Assert.Equal(GameEngine.LegalTargets(start.State, unit), GameEngine.Presentation(start, unit).LegalTargets);
        var session = Moved(start);
        var view = GameEngine.Presentation(session);
        // Some province of seat 0 has towns and an economy label without '.', so the label is
        // resolved text and not a key.
        Assert.Contains(view.Provinces, p => p.Owner == 0 && p.TownIds.Count > 0 && !p.EconomyLabel.Contains('.'));
        Assert.Equal(session.State.Tiles.Count, view.TileDetails.Count);
        Assert.All(view.ReadyUnitIds, id => Assert.False(session.State.Tiles[id].Unit!.Moved));
        // After one move the timeline has entries 0 and 1.
        Assert.Equal([0, 1], view.Timeline.Select(t => t.Index));
        Assert.DoesNotContain("rules.", view.Timeline[1].Label);
    }

    [Fact]
    public void KonkrDocumentImportsWithFactionsAndRegions()
    {
        // Two factions, with ids 9 and 4, own regions 1 and 2. Region 3 has no faction, and the
        // current phase names faction 4.
        const string json = """{"version":7,"map":{"name":"Strait"},"factions":[{"id":9,"name":"North","regions":[1]},{"id":4,"name":"South","regions":[2]}],"regions":[{"id":1,"name":"Hill","hexes":[0,1,101]},{"id":2,"name":"Shore","hexes":[2,3,102]},{"id":3,"hexes":[103,104]}],"pawns":[{"id":1,"hex":0,"type":"town"},{"id":2,"hex":3,"type":"town"},{"id":3,"hex":1,"type":"villager"}],"currentPhase":{"faction":4,"turnNumber":1}}""";
        // A Konkr map string is the konkrmap.v7. prefix plus Base64 of the UTF-8 JSON, and
        // DecodeKonkr reverses it exactly.
        var data = "konkrmap.v7." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        Assert.True(MapCatalog.IsKonkr(data));
        Assert.Equal(json, MapCatalog.DecodeKonkr(data));
        var state = GameEngine.CreateGame(new GameOptions { Map = "custom", MapData = data });
        Assert.Equal(("Strait", "konkr-v7"), (state.MapName, state.Rules.Source));
        // Faction 4, whose turn the document names, becomes player 0 and the active player.
        // Faction 9 becomes player 1.
        Assert.Equal([(4, "South"), (9, "North")], state.Players.Select(p => (p.SourceFactionId!.Value, p.Name)));
        Assert.Equal(0, state.ActivePlayer);
        // 8 tiles: three hexes each in regions 1 and 2, and two in region 3.
        Assert.Equal(8, state.Tiles.Count);
        Assert.All(state.Tiles.Values.Where(t => t.SourceRegionId == 2), t => Assert.Equal(0, t.Owner));
        Assert.Equal(3, state.Tiles.Values.Count(t => t.SourceRegionId == 1 && t.Owner == 1));
        // The same document marked version 6 is refused.
        var old = "konkrmap.v7." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Replace("\"version\":7", "\"version\":6")));
        English(Record.Exception(() => GameEngine.CreateGame(new GameOptions { Map = "custom", MapData = old })), "content.import.unsupported_state");
        // A Konkr replay of a snapshot followed by one end-turn play leaves player 1 active with
        // TurnId one higher.
        var replay = "konkrreplay.v7." + Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"steps":[{"snapshot":""" + json + """},{"play":{"name":"PLAY.END_TURN"}}]}"""));
        var watched = GameEngine.CreateSession(new GameOptions { MapData = replay }, true);
        Assert.Equal((1, state.TurnId + 1), (watched.State.ActivePlayer, watched.State.TurnId));
    }
}
