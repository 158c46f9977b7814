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

public static class BotPlanner
{
    public static BotPlan PlanTurn(GameState state, string difficulty) => new()
    {
        Actions = [new GameAction { Type = "endTurn" }],
        Candidates = 1,
        SourceHash = CoreJson.StateHash(state),
        SourcePlayer = state.ActivePlayer,
        SourceTurnId = state.TurnId,
    };
}
