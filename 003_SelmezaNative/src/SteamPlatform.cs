/*
 * Wraps a Godot engine singleton named "Steam" to supply web API auth tickets, rich presence for a
 * room, friend invites and join requests. _Ready probes the OS, the singleton, an app id project
 * setting and the required method and signal, then initializes, leaving a localization key that
 * explains availability. _steam is set only on full success, and most members check it first. A
 * ticket request stores a completion source and handle; the signal that resolves it fires when
 * _Process pumps callbacks each frame, and _Process also runs its timeout.
 */
using System;
using System.IO;
using Godot;
using Selmeza.Core;
using System.Threading;
using System.Threading.Tasks;

namespace Selmeza.Native;

public partial class SteamPlatform : Node, IPlatformIdentity
{
    /// <summary>
    /// Kept when the OS or singleton check fails; Availability translates it on every read.
    /// </summary>
    private string _availabilityKey = "godot.main.steam.not_included";
    private GodotObject _steam;
    private TaskCompletionSource<string> _ticketCompletion;
    /// <summary>
    /// Handle of the outstanding ticket; 0 means none is held.
    /// </summary>
    private long _ticketHandle;
    /// <summary>
    /// Seconds left for the pending ticket request, counted down by frame delta.
    /// </summary>
    private double _timeout;

    public event Action<string> JoinRequested;

    public string Availability => Loc.T(_availabilityKey);

    public bool IsAvailable => _steam != null;

    public override void _Ready()
    {
        if (OS.GetName() is not ("Windows" or "Linux" or "macOS") || !Engine.HasSingleton("Steam"))
            return;

        // Defaults to 0 when the setting is absent, so a missing app id lands in the configure
        // branch.
        var appId = (long)ProjectSettings.GetSetting("platform/steam/app_id", 0);
        if (appId <= 0)
        {
            _availabilityKey = "godot.main.steam.configure_app_id";
            return;
        }

        var steam = Engine.GetSingleton("Steam");
        if (!steam.HasMethod("getAuthTicketForWebApi") || !steam.HasSignal("get_ticket_for_web_api"))
        {
            _availabilityKey = "godot.main.steam.missing_interface";
            return;
        }

        var response = steam.Call("steamInitEx", appId, false).AsGodotDictionary();
        // A response without a status key also counts as a failed init.
        if (!response.TryGetValue("status", out var status) || status.AsInt32() != 0)
        {
            _availabilityKey = "godot.main.steam.init_failed";
            return;
        }

        _steam = steam;
        steam.Connect("get_ticket_for_web_api", Callable.From<long, long, long, byte[]>(TicketReceived));
        // The friend id is dropped; subscribers receive only the link.
        steam.Connect("join_game_requested", Callable.From<long, string>((friend, link) => JoinRequested?.Invoke(link)));
        _availabilityKey = "godot.main.steam.ready";
    }

    private void TicketReceived(long handle, long result, long size, byte[] bytes)
    {
        // Signals for an older or released handle are ignored.
        if (handle != _ticketHandle || _ticketCompletion == null)
            return;

        // Only the first size bytes are used: size 3 from a 5-byte array yields six lowercase hex
        // characters.
        if (result == 1 && size > 0 && size <= bytes.Length)
            _ticketCompletion.TrySetResult(Convert.ToHexString(bytes.AsSpan(0, (int)size)).ToLowerInvariant());
        else
            _ticketCompletion.TrySetException(new IOException(Loc.T("godot.main.steam.ticket_failed", result)));
    }

    public Task<string> GetSteamWebApiTicketAsync(CancellationToken cancellationToken = default)
    {
        if (_steam == null)
            return Task.FromException<string>(new InvalidOperationException(Availability));
        // A pending request is rejected rather than replaced.
        if (_ticketCompletion is { Task.IsCompleted: false }) 
            return Task.FromException<string>(new InvalidOperationException(Loc.T("godot.main.steam.in_progress")));

        ReleaseTicket();
        _ticketCompletion = new TaskCompletionSource<string>();
        _timeout = 20;
        _ticketHandle = _steam.Call("getAuthTicketForWebApi", "selmeza").AsInt64();
        // No handle means no signal will come, so the task faults at once.
        if (_ticketHandle == 0)
            _ticketCompletion.TrySetException(new IOException(Loc.T("godot.main.steam.no_ticket")));

        // The token cancels only this request's completion, and its registration ends with it.
        var completion = _ticketCompletion;
        var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        // Disposing on any completion unhooks the cancellation callback.
        completion.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        return completion.Task;
    }

    public void ReleaseTicket()
    {
        if (_ticketHandle != 0)
            _steam?.Call("cancelAuthTicket", _ticketHandle);
        // Reset even without _steam, so later signals for the old handle are ignored.
        _ticketHandle = 0;
    }

    public void PublishRoom(string link, string code)
    {
        // Checked before either presence call; when Steam is unavailable the calls are skipped.
        if (link.Length > 255)
            throw new ArgumentException(Loc.T("godot.main.steam.link_too_long"));

        _steam?.Call("setRichPresence", "connect", link);
        _steam?.Call("setRichPresence", "status", Loc.T("godot.main.steam.presence", code));
    }

    public bool Invite(ulong friendId, string link)
    {
        if (_steam == null)
            throw new InvalidOperationException(Availability);
        if (link.Length > 255)
            throw new ArgumentException(Loc.T("godot.main.steam.link_too_long"));
        return _steam.Call("inviteUserToGame", friendId, link).AsBool();
    }

    /// <summary>
    /// Ticket and join signals are only delivered from within this call.
    /// </summary>
    public void PumpCallbacks() => _steam?.Call("run_callbacks");

    public override void _Process(double delta)
    {
        PumpCallbacks();
        // The timer only decrements while a request is pending, because the pattern check
        // short-circuits.
        if (_ticketCompletion is { Task.IsCompleted: false } && (_timeout -= delta) <= 0)
            _ticketCompletion.TrySetException(new TimeoutException(Loc.T("godot.main.steam.timeout")));
    }

    public override void _ExitTree()
    {
        ReleaseTicket();
        _steam?.Call("clearRichPresence");
    }
}
