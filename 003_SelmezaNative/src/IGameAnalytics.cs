/*
 * Declares the hooks for a session's start or restart, each accepted action with its actor, a
 * rewind's before and after sessions, and added charges.
 */
using Selmeza.Core;

namespace Selmeza.Native;

/// <summary>The game events a local session reports.</summary>
public interface IGameAnalytics
{
    void Start(GameSession session, GameOptions options, bool restarted);
    void Accepted(GameSession session, int actor, GameAction action);
    void Rewound(GameSession before, GameSession after);
    void ChargeAdded(GameSession session, string funding);
}
