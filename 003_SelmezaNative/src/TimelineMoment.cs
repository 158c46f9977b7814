using System.Collections.Generic;
using System.Linq;
using Selmeza.Core;

namespace Selmeza.Native;

/// <summary>
/// One moment of the timewarp timeline as the client offers it: the presentation's timeline entry
/// with what a rewind there would cost (TimelineEngine.Cost) and whether the lives left cover it.
/// </summary>
public sealed record TimelineMoment(int Index, int Round, string Label, int Cost, bool CanResume, bool NeedsCharge)
{
    /// <summary>
    /// Every moment of the session's timeline. In a replay any moment can be taken over for free;
    /// in a game only a human player's earlier moment can be restored, free within the current
    /// player's turn and one life otherwise (TimelineEngine.Cost).
    /// </summary>
    public static List<TimelineMoment> Of(GameSession session)
    {
        var timeline = session.Rewind;
        if (timeline is null) return [];
        var state = session.State;
        return GameEngine.Presentation(session).Timeline.Select(entry =>
        {
            if (timeline.Replay) return new TimelineMoment(entry.Index, entry.Round, entry.Label, 0, true, false);
            bool human = GameEngine.PlayerFor(state, entry.Player)?.Kind == "human";
            bool restorable = human && entry.Index < timeline.Steps.Count;
            // Core's rule reads only the target's players, active player and turn, which the entry holds.
            int cost = TimelineEngine.Cost(state, new GameState { Players = state.Players, ActivePlayer = entry.Player, TurnId = entry.TurnId });
            return new TimelineMoment(entry.Index, entry.Round, entry.Label, cost,
                restorable && timeline.LivesLeft >= cost, restorable && timeline.LivesLeft < cost);
        }).ToList();
    }
}
