namespace Selmeza.Core;

/// <summary>
/// A bot's turn: the actions to play and the state they were planned from.
/// </summary>
public sealed class BotPlan
{
    public List<GameAction> Actions { get; set; } = [];
    public int Candidates { get; set; }
    public string SourceHash { get; set; } = "";
    public int SourcePlayer { get; set; }
    public int SourceTurnId { get; set; }
}

/// <summary>
/// Plans a bot's whole turn greedily: it weighs every legal move, recruit and structure of its
/// provinces, plays the best one on a copy of the state and weighs again, until nothing is worth
/// doing or its difficulty's action budget is spent, then ends the turn. Only state order breaks
/// ties, so the same state and difficulty give the same plan.
/// </summary>
public static class BotPlanner
{
    /// <summary>
    /// Actions a bot takes per turn before ending it: a relaxed bot leaves most of its options
    /// unused, a ruthless one takes all it finds worth taking.
    /// </summary>
    static int Budget(string difficulty) => difficulty switch { "relaxed" => 2, "ruthless" => 60, _ => 6 };

    public static BotPlan PlanTurn(GameState state, string difficulty)
    {
        var player = state.ActivePlayer;
        var plan = new BotPlan { SourceHash = CoreJson.StateHash(state), SourcePlayer = player, SourceTurnId = state.TurnId };
        if (state.Winner is not null) return plan;
        // One clone is played on in place, so each action is checked against the state the ones
        // before it left.
        var next = CoreJson.Clone(state);
        // In a lesson the rival plays its script instead.
        if (Tutorials.ScriptedTurn(next) is { } scripted) { plan.Actions = scripted; plan.Candidates = scripted.Count; return plan; }
        for (var budget = Budget(difficulty); budget > 0; budget--)
        {
            var options = Options(next, player);
            plan.Candidates += options.Count;
            // OrderByDescending is stable, so among equal scores the first option in state order wins.
            var best = options.Where(o => o.Score > 0).OrderByDescending(o => o.Score).FirstOrDefault();
            if (best.Action is null) break;
            GameEngine.ApplyActionMutable(next, player, best.Action);
            plan.Actions.Add(best.Action);
            // A capture can end the match, and no action (not even ending the turn) follows a winner.
            if (next.Winner is not null) return plan;
        }
        plan.Actions.Add(new GameAction { Type = "endTurn" });
        plan.Candidates++;
        return plan;
    }

    /// <summary>Every legal action of the player's actionable provinces with its worth; 0 or less is not worth taking.</summary>
    static List<(GameAction Action, int Score)> Options(GameState state, int player)
    {
        var options = new List<(GameAction, int)>();
        // Under pick-landing-spot a bot that has not landed yet has no province, only landing spots.
        if (GameEngine.HasPlugin(state, "pick-landing-spot") && !state.Rules.LandedPlayers.GetValueOrDefault(player))
            return GameEngine.LegalDeployments(state, "", 0, "land").Take(1).Select(id => (new GameAction { Type = "land", To = id }, 1)).ToList();
        foreach (var province in GameEngine.ActionableProvinces(state))
        {
            foreach (var from in province.Tiles.Where(t => t.Unit is not null))
                foreach (var to in GameEngine.LegalTargets(state, from.Id, province).Select(id => state.Tiles[id]))
                    // Defending moves bring units from the interior to the front, never along it;
                    // merging is left alone, as a merged unit costs far more upkeep.
                    options.Add((new GameAction { Type = "move", From = from.Id, To = to.Id }, Merges(player, to) || to.Owner == player && Front(state, player, from) ? 0 : Worth(state, player, to)));
            var spare = province.Gold + province.Income - province.Upkeep;
            for (var level = 1; level <= 4; level++)
            {
                var unit = GameEngine.UnitProfile(state, level);
                // A recruit is affordable only when next turn's upkeep is still covered, since a
                // province that cannot pay loses all its units.
                if (province.Gold < unit.Cost || spare - unit.Cost - unit.Upkeep < 0) continue;
                foreach (var id in GameEngine.LegalDeployments(state, province.Id, level, "recruit", [province]))
                    options.Add((new GameAction { Type = "recruit", ProvinceId = province.Id, To = id, Level = level }, Merges(player, state.Tiles[id]) ? 0 : Worth(state, player, state.Tiles[id]) - level));
            }
            foreach (var kind in GameEngine.DreadManaSource(state, province) is null ? ["tower"] : new[] { "tower", "dread" })
            {
                var structure = GameEngine.StructureRules(state, kind);
                if (spare - structure.Cost - structure.Upkeep < 0) continue;
                foreach (var id in GameEngine.LegalDeployments(state, province.Id, 0, kind, [province]))
                {
                    var to = state.Tiles[id];
                    // A tower guards an empty front tile facing a rival with no tower beside it; a
                    // titan is worth what its target is.
                    var worth = kind == "dread" ? Worth(state, player, to) : kind == "tower" && Rival(state, player, to) && !GameEngine.Neighbors(state, to).Any(n => n.Building == "tower") ? 15 : 0;
                    options.Add((new GameAction { Type = kind, ProvinceId = province.Id, To = id }, worth));
                }
            }
        }
        return options;
    }

    /// <summary>
    /// A foreign tile is worth taking, more so a town, a rival's tile or one with a unit on it; an
    /// own tile is worth clearing of a pest or guarding when it is an empty front tile.
    /// </summary>
    static int Worth(GameState state, int player, Tile to) =>
        to.Owner != player ? 100 + (to.Building == "town" ? 200 : 0) + (to.Owner is null ? 0 : 30) + (to.Unit is null ? 0 : 50) :
        GameEngine.IsPest(to.Unit) ? 80 : to.Unit is null && Front(state, player, to) ? 10 : 0;

    static bool Merges(int player, Tile to) => to.Owner == player && to.Unit is not null && !GameEngine.IsPest(to.Unit);

    /// <summary>True when a passable neighbor is held by someone who is not the player or a teammate.</summary>
    static bool Front(GameState state, int player, Tile tile) => GameEngine.Neighbors(state, tile).Any(n => GameEngine.IsPassable(n) && n.Owner != player && !GameEngine.IsTeammate(state, player, n.Owner));

    /// <summary>True when a neighbor belongs to a rival faction.</summary>
    static bool Rival(GameState state, int player, Tile tile) => GameEngine.Neighbors(state, tile).Any(n => n.Owner is not null && n.Owner != player && !GameEngine.IsTeammate(state, player, n.Owner));
}
