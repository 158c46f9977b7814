/*
 * Drives BotPlanner against GameEngine on the greenreach map with Humans set to an empty list. The
 * first test plays planned turns until round 20 or a winner, dispatching every action and
 * requiring some player's land to change. The second checks that planning the same state twice
 * gives the same actions, and that a plan records the hash, active player and turn id of the state
 * it was planned from. Dispatch returns the session to continue from, so each loop reassigns
 * session after every action.
 */
using Selmeza.Core;

namespace Selmeza.Tests;

public class BotPlannerTests
{
    /// <summary>
    /// Indexed by ActivePlayer % 3, so seats cycle through the levels: seat 0 is relaxed, 1
    /// standard, 2 ruthless, and 3 relaxed again.
    /// </summary>
    static readonly string[] Difficulties = ["relaxed", "standard", "ruthless"];

    [Fact]
    public void BotsPlayGreenreachWithoutARejectedAction()
    {
        var session = GameEngine.CreateSession(new GameOptions { Map = "greenreach", Seed = "bots", Humans = [] });
        // Owned-tile count per player id before play starts, compared after the loop.
        var land = session.State.Players.ToDictionary(p => p.Id, p => session.State.Tiles.Values.Count(t => t.Owner == p.Id));
        // Round 20 caps the game, and a set Winner ends it early.
        while (session.State.Round <= 20 && session.State.Winner is null)
        {
            var plan = BotPlanner.PlanTurn(session.State, Difficulties[session.State.ActivePlayer % 3]);
            Assert.NotEmpty(plan.Actions);
            // Actions are dispatched for the seat the plan names; a refused action throws out of
            // Dispatch and fails the test.
            foreach (var action in plan.Actions) session = GameEngine.Dispatch(session, plan.SourcePlayer, action);
        }
        // At least one player must own a different number of tiles than at the start, so the bots
        // actually took or lost land.
        Assert.Contains(session.State.Players, p => session.State.Tiles.Values.Count(t => t.Owner == p.Id) != land[p.Id]);
    }

    [Fact]
    public void SameStatePlansTheSameTurnAndNamesItsSource()
    {
        var session = GameEngine.CreateSession(new GameOptions { Map = "greenreach", Seed = "bots", Humans = [] });
        // Six standard turns move the game past its opening before planning is compared, and each
        // action goes to whichever seat is active at that moment.
        for (var turn = 0; turn < 6; turn++) foreach (var action in BotPlanner.PlanTurn(session.State, "standard").Actions) session = GameEngine.Dispatch(session, session.State.ActivePlayer, action);
        var first = BotPlanner.PlanTurn(session.State, "ruthless");
        // Plans a cloned state, so matching actions show the plan depends on the state's content
        // and not on which object is passed.
        var second = BotPlanner.PlanTurn(CoreJson.Clone(session.State), "ruthless");
        // The plan carries the hash, active player and turn id of the state it was made from.
        Assert.Equal((CoreJson.StateHash(session.State), session.State.ActivePlayer, session.State.TurnId), (first.SourceHash, first.SourcePlayer, first.SourceTurnId));
        // Candidates is at least the number of chosen actions, and this ruthless plan holds more
        // than one action.
        Assert.True(first.Candidates >= first.Actions.Count && first.Actions.Count > 1);
        // Actions are compared as tuples of their fields, because the two plans hold distinct
        // GameAction objects.
        Assert.Equal(first.Actions.Select(a => (a.Type, a.From, a.To, a.ProvinceId, a.Level)), second.Actions.Select(a => (a.Type, a.From, a.To, a.ProvinceId, a.Level)));
    }
}
