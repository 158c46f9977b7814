using Selmeza.Core;
namespace Selmeza.Tests;
public class PlayProbe
{
    [Fact]
    public void Rounds()
    {
        var lines = new List<string>();
        foreach (var map in MapCatalog.Maps.Where(m => m.Width > 0))
        foreach (var d in new[] { "relaxed", "standard" })
        {
            var session = GameEngine.CreateSession(new GameOptions { Map = map.Id, Seed = map.Id, PlayerCount = map.PlayerCount, Humans = [] });
            int actions = 0;
            while (session.State.Round <= 60 && session.State.Winner is null)
            {
                var plan = BotPlanner.PlanTurn(session.State, session.State.ActivePlayer == 0 ? "ruthless" : d);
                foreach (var action in plan.Actions) { session = GameEngine.Dispatch(session, plan.SourcePlayer, action); if (plan.SourcePlayer == 0) actions++; }
            }
            lines.Add($"{map.Id} {d}: round {session.State.Round} winner {session.State.Winner} p0actions {actions}");
        }
        File.WriteAllLines("/tmp/probe/rounds.txt", lines);
    }
}
