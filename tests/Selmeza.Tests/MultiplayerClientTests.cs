/*
 * Plays two clients against one game server. One client runs in this process with RealTime on; the
 * other is a Peer process fed commands over standard input. Until polls a run function until text
 * appears, Enter passes the age gate and sets a name, Room builds a two-seat room, and EndTurn
 * ends a turn. The tests cover token renewal, joining by code, matchmaking, a full turn-based
 * game, chat, cursors, notifications and leaving.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using GodotHost;
using Selmeza.Native;

namespace Selmeza.Tests;

/// <summary>
/// Two players through the game server stand-in on 127.0.0.1:5088 (.ci/run starts it): Ann is the client in
/// this process, Bob a second host process driven over its standard input.
/// </summary>
[Collection("client")]
public class MultiplayerClientTests
{
	const string Server = "--server=http://127.0.0.1:5088";

	sealed class Peer : IDisposable
	{
		/// <summary>
		/// Starts the host assembly with dotnet, its own temporary user folder and the server
		/// option, with input and output redirected for Run.
		/// </summary>
		readonly Process _process = Process.Start(new ProcessStartInfo("dotnet", [typeof(Host).Assembly.Location, "--user-dir",
			Directory.CreateTempSubdirectory("selmeza-user-").FullName, "--", Server]) { RedirectStandardInput = true, RedirectStandardOutput = true })!;

		// The host prints nothing after most commands, so each is followed by a press that it answers "no button" to.
		public string Run(string command)
		{
			_process.StandardInput.WriteLine(command + "\npress -end-");
			var text = new StringBuilder();
			// Reads until the sentinel line, so the text belongs to this command only; if the
			// process exits, ReadLine gives null and the loop ends.
			for (string? line; (line = _process.StandardOutput.ReadLine()) is not null and not "no button: -end-";) text.AppendLine(line);
			return text.ToString();
		}

		public void Dispose()
		{
			_process.StandardInput.WriteLine("quit");
			// Waits up to 10 seconds after quit, then kills the process.
			if (!_process.WaitForExit(10000)) _process.Kill();
		}
	}

	static Host Start(string? userDir = null)
	{
		var host = ClientHost.Start(userDir, Server);
		// Real time stays on here, unlike ClientHost.Start, which turns it off.
		host.RealTime = true;
		return host;
	}

	static string Until(Func<string, string> run, string text)
	{
		// Up to 300 looks at the screen with 10 frames between them; then it throws with the last
		// screen shown.
		for (var i = 0; i < 300; i++, run("wait 10"))
			if (run("show") is var shown && shown.Contains(text)) return shown;
		throw new Xunit.Sdk.XunitException($"never shown: {text}\n{run("show")}");
	}

	static void Enter(Func<string, string> run, string name)
	{
		// Opens Multiplayer, answers the age gate with 18 or older, confirms and enters the name.
		foreach (var step in new[] { "press Multiplayer", "press 18 or older", "press OK", $"fill Name={name}" }) run(step);
	}

	/// <summary>Ann creates a room and Bob joins it with the code the lobby shows.</summary>
	static (Host, Peer) Room()
	{
		var (ann, bob) = (Start(), new Peer());
		Enter(ann.Run, "Ann");
		Enter(bob.Run, "Bob");
		ann.Run("press CREATE ROOM");
		Until(ann.Run, "Seat 1: Ann");
		ann.Run("press Show");
		// The code is the six-character label just before the Hide button, shown once Show is
		// pressed.
		bob.Run($"fill Code={Regex.Match(ann.Run("show"), "Label \"(\\w{6})\"\\s+Button \"Hide\"").Groups[1].Value}");
		bob.Run("press JOIN");
		// Each side must see the guest online before the room is used.
		Until(bob.Run, "Seat 2: Bob (online)");
		Until(ann.Run, "Seat 2: Bob (online)");
		return (ann, bob);
	}

	static void EndTurn(Func<string, string> run)
	{
		// The closing quote and line end match the END TURN button text exactly.
		Until(run, "\"END TURN\"\n");
		run("press END TURN");
		// When a prompt about remaining orders appears, Right then Enter chooses its second
		// option.
		if (run("show").Contains("Orders remain")) { run("key Right"); run("key Enter"); }
	}

	[Fact]
	public void GuestSignsInRenewsARefusedTokenAndComesBackAsTheSamePlayer()
	{
		var dir = Directory.CreateTempSubdirectory("selmeza-user-").FullName;
		var ann = Start(dir);
		Enter(ann.Run, "Ann");
		ann.Run("press CREATE ROOM");
		Until(ann.Run, "Seat 1: Ann (online, host)");
		ann.Run("quit");
		var file = Path.Combine(dir, "identities.v1.json");
		var saved = File.ReadAllText(file);
		// The server no longer takes the saved access token (as once it has expired there): the request is refused with 401,
		// and the client renews the session with the saved refresh token and asks again.
		File.WriteAllText(file, Regex.Replace(saved, "\"AccessToken\":\"\\w+\"", "\"AccessToken\":\"refused\""));
		ann = Start(dir);
		ann.Run("press Multiplayer");
		// The name comes back from the saved identity file.
		Assert.Contains("LineEdit \"Ann\"", ann.Run("show"));
		ann.Run("press Refresh");
		Until(ann.Run, "· lobby\"");
		var renewed = File.ReadAllText(file);
		// The player id stays the same after renewal, and the refused token is replaced.
		Assert.Contains(Regex.Match(saved, "\"PlayerId\":\"[^\"]+\"").Value, renewed);
		Assert.DoesNotContain("refused", renewed);
		Assert.Empty(ann.Errors);
		ann.Run("quit");
	}

	[Fact]
	public void RoomsAreCreatedMatchedAndJoinedByCode()
	{
		var (ann, bob) = (Start(), new Peer());
		using var _ = bob;
		Enter(ann.Run, "Ann");
		Enter(bob.Run, "Bob");
		bob.Run("fill Code=NOROOM");
		bob.Run("press JOIN");
		// A code no room has shows an error.
		Until(bob.Run, "No room has this code.");
		ann.Run("press CREATE ROOM");
		Assert.Contains("Seat 2:  (open)", Until(ann.Run, "Seat 1: Ann (online, host)"));
		ann.Run("press Show");
		// The code field still shows NOROOM, so the fill targets it by that text.
		bob.Run($"fill NOROOM={Regex.Match(ann.Run("show"), "Label \"(\\w{6})\"\\s+Button \"Hide\"").Groups[1].Value}");
		bob.Run("press JOIN");
		Until(bob.Run, "Seat 2: Bob (online)");
		ann.Run("press My matches");
		ann.Run("press Find a game");
		Until(ann.Run, "Ann (online");
		bob.Run("press My matches");
		bob.Run("press Find a game");
		// After both press Find a game, each sees the other.
		Assert.Contains("Ann (online", Until(bob.Run, "Bob (online"));
		Assert.Empty(ann.Errors);
		ann.Run("quit");
	}

	[Fact]
	public void TwoPlayersPlayAGameToItsEndAndOpenTheNextLobby()
	{
		var (ann, bob) = Room();
		using var _ = bob;
		ann.Run("fill 4=2");
		ann.Run("submit 2");
		// Sets the eight-character field to mp1, which both players then see as the map title.
		ann.Run($"fill {Regex.Match(Until(ann.Run, "2 seats"), "LineEdit \"(\\w{8})\"").Groups[1].Value}=mp1");
		Until(ann.Run, "Uncharted mp1");
		Until(bob.Run, "Uncharted mp1");
		ann.Run("pick Live=Turn-based");
		// The turn time field showing 86400 is set to 45 seconds.
		ann.Run("fill 86400=45");
		ann.Run("submit 45");
		ann.Run("press Apply");
		Until(bob.Run, "Turn-based · 45 s per turn · Waiting");
		Until(ann.Run, "\"START\"\n");
		ann.Run("press START");
		Until(ann.Run, "Back to the board");
		ann.Run("press Back to the board");
		var clock = Regex.Match(Until(ann.Run, "\"END TURN\""), "\"0:\\d\\d\"").Value;
		ann.Run("wait 90");
		// After 90 frames of real time, the clock text has changed.
		Assert.NotEqual(clock, Regex.Match(ann.Run("show"), "\"0:\\d\\d\"").Value);
		ann.Run("press Host controls");
		ann.Run("press Pause");
		// The pause reaches the peer before the host resumes.
		Until(bob.Run, "\"Paused\"");
		Until(ann.Run, "Button \"Resume\"\n");
		ann.Run("press Resume");
		for (var round = 1; round < 3; round++) { EndTurn(ann.Run); EndTurn(bob.Run); }
		// Waits for a label reading 11, which must show again once the scout move is undone.
		Until(ann.Run, "Label \"11\"");
		// Selects the scout wing, moves right with the pad and confirms with A.
		foreach (var step in new[] { "press Scout wing", "pad DpadRight", "pad A" }) ann.Run(step);
		Until(ann.Run, "Button {Undo}\n");
		ann.Run("press Undo");
		Until(ann.Run, "Label \"11\"");
		EndTurn(ann.Run);
		Until(bob.Run, "\"END TURN\"");
		foreach (var step in new[] { "press Menu", "press Surrender", "press OK" }) bob.Run(step);
		// The peer's surrender gives the host the win in 3 rounds, and the peer sees Defeat.
		Until(ann.Run, "Ann won in 3 rounds.");
		Assert.Contains("\"Defeat\"", Until(bob.Run, "Ann won in 3 rounds."));
		// The new lobby keeps the 45 s turn setting.
		foreach (var step in new[] { "press Explore the map", "press Room settings", "press New lobby" }) ann.Run(step);
		Until(bob.Run, "45 s per turn · Waiting");
		Until(ann.Run, "\"START\"\n");
		ann.Run("press START");
		Until(ann.Run, "Back to the board");
		Until(bob.Run, "\"WAITING\"");
		Assert.Empty(ann.Errors);
		ann.Run("quit");
	}

	[Fact]
	public void PlayersChatShareCursorsFindTheirMatchesAndNotificationsAndLeave()
	{
		var (ann, bob) = Room();
		using var _ = bob;
		ann.Run("fill Write a message=Hello room");
		ann.Run("press Send");
		Until(bob.Run, "Ann [room]: Hello room");
		bob.Run("pick Room=Whisper");
		bob.Run("fill Write a message=Psst Ann");
		bob.Run("press Send");
		Until(ann.Run, "Bob [whisper]: Psst Ann");
		ann.Run("press Pair teams");
		Until(ann.Run, "\"START\"\n");
		ann.Run("press START");
		Until(bob.Run, "\"WAITING\"");
		// The peer's cursor move must reach the host's private BoardView _cursors collection, read
		// through reflection and polled up to 200 times.
		bob.Run("pad DpadRight");
		var board = ann.Tree.Root.GetNode("Main").GetChildren().OfType<BoardView>().Single();
		var cursors = (ICollection)typeof(BoardView).GetField("_cursors", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(board)!;
		for (var i = 0; i < 200 && cursors.Count == 0; i++) ann.Run("wait 5");
		Assert.Single(cursors);
		ann.Run("press Back to the board");
		EndTurn(ann.Run);
		foreach (var step in new[] { "press Host controls", "press Room settings", "press My matches", "press Refresh" }) ann.Run(step);
		// The host's match list shows the room as playing.
		Until(ann.Run, "· playing\"");
		EndTurn(bob.Run);
		ann.Run("press Notifications");
		// Reopens Notifications until it lists a new revision from the peer's ended turn, failing
		// after 30 tries.
		for (var i = 0; !Until(ann.Run, "\"Back\"").Contains("New · revision"); i++)
		{
			Assert.True(i < 30);
			ann.Run("press Back");
			ann.Run("press Notifications");
		}
		ann.Run("press Back");
		ann.Run("press CREATE ROOM");
		Until(ann.Run, "Seat 1: Ann");
		ann.Run("press Leave");
		// Creating a room and then leaving it shows the left-room message.
		Until(ann.Run, "You left the room.");
		Assert.Empty(ann.Errors);
		ann.Run("quit");
	}
}
