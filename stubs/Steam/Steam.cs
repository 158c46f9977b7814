// Stand-in for the engine's "Steam" singleton (the GodotSteam add-on): only what SteamPlatform.cs calls. There is no
// Steam client here: the player is one fixed Steam id, tickets are the bytes "ticket-<id>" (what the server stand-in
// accepts), and rich presence and invitations are printed and recorded. The host registers it with --steam.
using System;
using System.Collections.Generic;
using System.Text;
using Godot;

namespace SteamStandIn;

public partial class Steam : GodotObject
{
	public ulong SteamId { get; init; } = 76561190000000001;
	public Dictionary<string, string> RichPresence { get; } = new();
	public List<(ulong Friend, string Connect)> Invites { get; } = new();
	readonly Queue<Action> _callbacks = new();
	long _lastTicket;

	public event Action<long, long, long, byte[]> GetTicketForWebApi { add => AddSignal("get_ticket_for_web_api", value); remove => RemoveSignal("get_ticket_for_web_api", value); }
	public event Action<long, string> JoinGameRequested { add => AddSignal("join_game_requested", value); remove => RemoveSignal("join_game_requested", value); }

	public Godot.Collections.Dictionary SteamInitEx(long appId, bool embedCallbacks)
	{
		Console.WriteLine($"[steam] init for app {appId}: signed in as {SteamId}");
		return new Godot.Collections.Dictionary { ["status"] = 0, ["verbal"] = "Steamworks active." };
	}

	/// <summary>Answers through get_ticket_for_web_api on the next run_callbacks, as Steam does.</summary>
	public long GetAuthTicketForWebApi(string identity)
	{
		var handle = ++_lastTicket;
		var ticket = Encoding.UTF8.GetBytes("ticket-" + SteamId);
		Console.WriteLine($"[steam] web API ticket {handle} for {identity}");
		_callbacks.Enqueue(() => EmitSignal("get_ticket_for_web_api", handle, 1, ticket.Length, ticket));
		return handle;
	}

	public void CancelAuthTicket(long handle) => Console.WriteLine($"[steam] ticket {handle} cancelled");

	public bool SetRichPresence(string key, string value)
	{
		RichPresence[key] = value;
		Console.WriteLine($"[steam] rich presence {key} = {value}");
		return true;
	}

	public void ClearRichPresence() => RichPresence.Clear();

	public bool InviteUserToGame(ulong friendId, string connect)
	{
		Invites.Add((friendId, connect));
		Console.WriteLine($"[steam] invited {friendId} with {connect}");
		return true;
	}

	public void RunCallbacks()
	{
		while (_callbacks.TryDequeue(out var callback)) callback();
	}
}
