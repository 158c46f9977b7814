using System.Threading;
using System.Threading.Tasks;

namespace Selmeza.Native;

/// <summary>
/// A store platform that can vouch for the player: whether it is running, and a ticket for the
/// game server's sign-in, released once used.
/// </summary>
public interface IPlatformIdentity
{
    bool IsAvailable { get; }
    Task<string> GetSteamWebApiTicketAsync(CancellationToken cancellationToken = default);
    void ReleaseTicket();
}
