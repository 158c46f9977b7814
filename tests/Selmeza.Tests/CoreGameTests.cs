/*
 * Exercises GameEngine turn rules on greenreach. One human move is checked and then undone, an
 * end-of-turn attempt out of turn is refused, and the turn is then ended. A second test checks how
 * gold moves on a capture, and a third shows that one surrender between two human seats decides
 * the match. States are compared by CoreJson.StateHash.
 */
using Selmeza.Core;

namespace Selmeza.Tests;

public class CoreGameTests
{
    [Fact]
    public void HumanMovesUndoesAndEndsTurnOnGreenreach()
    {
        var session = GameEngine.CreateSession(new GameOptions { Map = "greenreach", Seed = "test", PlayerCount = 4 });
        var start = session.State;
        // With PlayerCount 4 and no Humans option, seat 0 is human and the other three seats are
        // bots.
        Assert.Equal(["human", "bot", "bot", "bot"], start.Players.Select(p => p.Kind));
        Assert.Equal(0, start.ActivePlayer);

        var from = start.TileOrder.First(id => start.Tiles[id].Owner == 0 && start.Tiles[id].Unit is not null);
        // The first legal target not owned by seat 0, so the move is a capture.
        var to = GameEngine.LegalTargets(start, from).First(id => start.Tiles[id].Owner != 0);
        var moved = GameEngine.Dispatch(session, 0, new GameAction { Type = "move", From = from, To = to });
        Assert.Equal(0, moved.State.Tiles[to].Owner);
        Assert.NotNull(moved.State.Tiles[to].Unit);
        Assert.Null(moved.State.Tiles[from].Unit);

        var undone = GameEngine.Dispatch(moved, 0, new GameAction { Type = "undo" });
        // Undo is checked by full state hash, so any field the move changed and undo left
        // unrestored fails here.
        Assert.Equal(CoreJson.StateHash(start), CoreJson.StateHash(undone.State));

        // Seat 1 may not end seat 0's turn. Key holds the message key, and Message holds the
        // resolved text, which must contain no raw "rules." key.
        var refused = Assert.Throws<RuleException>(() => GameEngine.Dispatch(moved, 1, new GameAction { Type = "endTurn" }));
        Assert.Equal("rules.turn.wait", refused.Key);
        Assert.DoesNotContain("rules.", refused.Message);

        var ended = GameEngine.Dispatch(moved, 0, new GameAction { Type = "endTurn" });
        Assert.Equal(1, ended.State.ActivePlayer);
        // TurnId grows by one when a turn ends, and History is emptied.
        Assert.Equal(start.TurnId + 1, ended.State.TurnId);
        Assert.Empty(ended.History);
    }

    [Fact]
    public void CaptureKeepsLooseGoldAndPaysTownGoldOnce()
    {
        var session = GameEngine.CreateSession(new GameOptions { Map = "greenreach", Seed = "test" });
        var state = session.State;
        // state is the session's own State object, so the assignments below change what Dispatch
        // receives.
        var from = state.TileOrder.First(id => state.Tiles[id] is { Owner: 0, Unit: not null });
        var targets = GameEngine.LegalTargets(state, from).Where(id => state.Tiles[id].Owner is null).ToList();
        int TownGold(GameState s) => s.Tiles.Values.Where(t => t is { Owner: 0, Building: "town" }).Sum(t => t.Gold);

        // Five gold is put on a neutral target. After the capture the tile still holds 5 gold, and
        // the total in seat 0's towns is unchanged.
        state.Tiles[targets[0]].Gold = 5;
        var loose = GameEngine.Dispatch(session, 0, new GameAction { Type = "move", From = from, To = targets[0] });
        Assert.Equal((5, TownGold(state)), (loose.State.Tiles[targets[0]].Gold, TownGold(loose.State)));

        var town = state.Tiles[targets[0]];
        (town.Building, town.Gold, town.Objects) = ("town", 10, [new MapObject { Type = "present", Loot = 3 }]);
        state.Tiles[from].Unit!.Level = 4;
        // Dispatches again from the same session, whose state now has the target as a town with 10
        // gold, a present holding 3 loot, and a level 4 moving unit.
        var taken = GameEngine.Dispatch(session, 0, new GameAction { Type = "move", From = from, To = targets[0] });
        // The total in seat 0's towns grows by exactly 13, the town's 10 plus the present's 3.
        Assert.Equal(TownGold(state) + 13, TownGold(taken.State));
    }

    [Fact]
    public void SurrenderOfOneOfTwoHumansEndsTheMatch()
    {
        var session = GameEngine.CreateSession(new GameOptions { Map = "greenreach", Seed = "test", Humans = [0, 1] });
        // With seats 0 and 1 human, seat 1 surrendering sets Winner to 0 at once.
        var left = GameEngine.Dispatch(session, 1, new GameAction { Type = "surrender" });
        Assert.Equal(0, left.State.Winner);
    }
}
