/*
 * Each test drives one or more fresh client hosts with scripted UI commands and checks the result
 * in what the client shows, in files under its user directory, and in the server process's console
 * log. The Server fixture starts that process once for the whole class, so its log holds every
 * earlier test's lines too. Tests therefore take a mark, the log length before acting, and match
 * only the text after it. Sign-in codes are read back from that log, and separate user directories
 * play separate devices signed in with the same email.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Godot;
using GodotHost;
using Selmeza.Native;

namespace Selmeza.Tests;

/// <summary>
/// Accounts, cloud save, profile sync, push registration, Steam and analytics, each from a new user's main menu, against a
/// game server stand-in of these tests' own on 127.0.0.1:5091, whose console (where sign-in codes are "mailed") they read.
/// </summary>
[Collection("client")]
public class AccountClientTests(AccountClientTests.Server server) : IClassFixture<AccountClientTests.Server>
{
	/// <summary>
	/// Runs the project under stubs/Server with dotnet run and collects its standard output in
	/// _log.
	/// </summary>
	public sealed class Server : IDisposable
	{
		public const string Arg = "--server=http://127.0.0.1:5091";
		readonly StringBuilder _log = new();
		readonly Process _process;
		public Server()
		{
			_process = Process.Start(new ProcessStartInfo("dotnet", ["run", "--project", Here() + "/../../stubs/Server", "--", "--urls", "http://127.0.0.1:5091"]) { RedirectStandardOutput = true })!;
			// Output lines arrive on another thread, so the builder is only touched under its own
			// lock, as in Log.
			_process.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
			_process.BeginOutputReadLine();
			// Waits at most 1200 × 100 ms = 120 s for the listening line; if it never comes, the
			// constructor returns anyway and the first Until fails instead.
			for (var i = 0; i < 1200 && !Log.Contains("Now listening"); i++) Thread.Sleep(100);
		}
		/// <summary>
		/// CallerFilePath fills in this source file's path at compile time, so the server project
		/// is found whatever the working directory is.
		/// </summary>
		static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;
		public string Log { get { lock (_log) return _log.ToString(); } }
		/// <summary>
		/// Kill(true) also ends the child processes that dotnet run started.
		/// </summary>
		public void Dispose() => _process.Kill(true);
	}

	/// <summary>
	/// A new empty directory on each call, so every host started on it begins as a first launch.
	/// </summary>
	static string Dir() => Directory.CreateTempSubdirectory("selmeza-user-").FullName;
	static void Run(Host host, params string[] commands) { foreach (var command in commands) host.Run(command); }

	/// <summary>Runs frames, letting replies arrive, until the condition holds.</summary>
	void Until(Host host, Func<bool> seen)
	{
		// Polls at most 600 times, each sleeping 10 ms and running "wait 6" so the host processes
		// replies; the failure message adds the current screen and the last 3000 characters of the
		// log, with Math.Max covering shorter logs.
		for (var i = 0; i < 600 && !seen(); i++) { Thread.Sleep(10); host.Run("wait 6"); }
		Assert.True(seen(), host.Run("show") + server.Log[Math.Max(0, server.Log.Length - 3000)..]);
	}
	void Until(Host host, string shown) => Until(host, () => host.Run("show").Contains(shown));
	/// <summary>
	/// Matching from the mark keeps lines from earlier tests or steps from satisfying the pattern.
	/// </summary>
	void Logged(Host host, int mark, string pattern) => Until(host, () => Regex.IsMatch(server.Log[mark..], pattern));

	/// <summary>Sends a code with the given press and returns the code the stand-in printed for it.</summary>
	string Code(Host host, string press)
	{
		// The mark is taken before the press, so the code found belongs to this request and not to
		// an earlier one.
		var mark = server.Log.Length;
		host.Run(press);
		Until(host, () => server.Log[mark..].Contains("code is") && host.Run("show").Contains("LineEdit (Code)"));
		return Regex.Match(server.Log[mark..], @"code is (\d+)").Groups[1].Value;
	}

	Host SignIn(string dir, string email, params string[] age)
	{
		var host = ClientHost.Start(dir, Server.Arg);
		// Without age presses the account is adult, through "18 or older".
		Run(host, ["press SETTINGS", "press Sign in", .. age.Length > 0 ? age : ["press 18 or older"], "press OK", $"fill Email address={email}"]);
		host.Run("fill Code=" + Code(host, "press SEND CODE"));
		Until(host, "Signed in.");
		Run(host, "press Back");
		return host;
	}

	/// <summary>
	/// Any error the host recorded during the test fails it here, before quitting.
	/// </summary>
	static void Quit(Host host) { Assert.Empty(host.Errors); host.Run("quit"); }
	// The continued game may still be loading: without its END TURN button the press is lost and the keys after it go astray.
	void EndTurn(Host host)
	{
		Until(host, "\"END TURN\"");
		Run(host, "press END TURN", "wait 10", "key Right", "key Enter");
	}

	[Fact]
	public void AGuestSavesProgressWithAnEmailCodeAndDeletesTheAccount()
	{
		var dir = Dir();
		var host = ClientHost.Start(dir);
		Run(host, "press Multiplayer", "press 18 or older", "press OK", "pick Local server=Custom", "fill http://localhost:5088=http://127.0.0.1:5091", "press Use address", "press Refresh");
		Until(host, "Playing as a guest.");
		Run(host, "press Main menu", "press SETTINGS", "press Save progress", "fill Email address=gia@example.com");
		var code = Code(host, "press SEND CODE");
		// Changes only the first digit, by one modulo 10: "4821" becomes "5821" and "9821" becomes
		// "0821". The code keeps its length but is always wrong.
		host.Run("fill Code=" + (char)('0' + (code[0] - '0' + 1) % 10) + code[1..]);
		Until(host, "This code is wrong or has expired.");
		host.Run("fill Code=" + code);
		Until(host, "Email linked.");
		host.Run("press Delete account");
		Run(host, "fill Code=" + Code(host, "press SEND CODE"), "press Delete my account");
		Until(host, "Account deleted.");
		// Deleting the account leaves no stored identity, an empty JSON object.
		Assert.Equal("{}", File.ReadAllText(Path.Combine(dir, "identities.v1.json")));
		// The backreference requires the deleted account to be the same id that was linked.
		Assert.Matches(@"gia@example.com linked to (\S+)[\s\S]*deleted \1 \(gia@example.com\)", server.Log);
		Quit(host);
	}

	[Fact]
	public void TheCampaignReachesAnotherDeviceAndAConflictAsksWhichToKeep()
	{
		string a = Dir(), b = Dir();
		var mark = server.Log.Length;
		// Device a makes the first cloud save, revision 1.
		var host = SignIn(a, "cai@example.com");
		Run(host, "press Main menu", "press Uncharted", "press PLAY");
		Logged(host, mark, "revision 1: Uncharted");
		Quit(host);
		// Device b continues the same campaign and uploads revision 2, so device a's copy at
		// revision 1 is now behind.
		host = SignIn(b, "cai@example.com");
		host.Run("press Main menu");
		Until(host, "\"Continue\"");
		Run(host, "press Continue");
		EndTurn(host);
		Logged(host, mark, "revision 2: Uncharted");
		Quit(host);
		host = ClientHost.Start(a, Server.Arg);
		host.Run("press Continue");
		EndTurn(host);
		Until(host, "Which one do you want to keep?");
		host.Run("press KEEP THIS DEVICE");
		// Keeping device a's save after the 409 uploads it anyway, as revision 3.
		Logged(host, mark, @"upload on revision 1 refused: the cloud has 2 \(409\)[\s\S]*revision 3 \(forced\)");
		Quit(host);
	}

	[Fact]
	public void NameAgeChartsAndLessonsReachASecondDevice()
	{
		string a = Dir(), b = Dir();
		var mark = server.Log.Length;
		Quit(SignIn(b, "pia@example.com", "press 13 to 17", "press A parent or guardian allows me to play."));
		// Two charts too large for one push go in two rounds.
		var wide = new string('.', 2_200_000);
		File.WriteAllText(Path.Combine(a, "charts.v1.json"), $$"""[{"id":"wide-a","name":"Wide A","factionCount":2,"width":1,"height":1,"text":"{{wide}}","updatedAt":1000},{"id":"wide-b","name":"Wide B","factionCount":2,"width":1,"height":1,"text":"{{wide}}","updatedAt":2000}]""");
		var host = SignIn(a, "pia@example.com");
		Run(host, "fill Name=Pia", "press Main menu", "press Maps", "press Open map editor", "press New", "press GENERATE", "press Save", "press Back", "press Main menu");
		Run(host, "press Training", "press BEGIN", "press CONTINUE", "wait 60");
		var board = host.Tree.Root.GetNode("Main").GetChildren().OfType<BoardView>().Single();
		// Converts hexes q = -1 and 0 of row 0 to screen points through the board's position and
		// scale. Invariant formatting keeps a dot as the decimal separator whatever the culture.
		foreach (var q in new[] { -1, 0 }) host.Run(FormattableString.Invariant($"click {board.Position.X + BoardView.Point(q, 0).X * board.Scale.X} {board.Position.Y + BoardView.Point(q, 0).Y * board.Scale.Y}"));
		Until(host, "\"END THE TURN\"");
		Run(host, "press END TURN");
		// CONTINUE is pressed on every poll, so dialogs in front of the completion screen are
		// dismissed.
		Until(host, () => (host.Run("press CONTINUE") + host.Run("show")).Contains("\"Lesson complete\""));
		Logged(host, mark, @"charts 1 in[\s\S]*charts 2 in");
		Logged(host, mark, @"name Pia, age adult, tutorials \[moving\]");
		Quit(host);
		host = ClientHost.Start(b, Server.Arg);
		// Device b gets the name and both charts only through sync after it starts, so both files
		// are polled instead of read once.
		Until(host, () => File.ReadAllText(Path.Combine(b, "preferences.v1.json")).Contains("\"Pia\""));
		Until(host, () => File.ReadAllText(Path.Combine(b, "charts.v1.json")).Contains("wide-b"));
		host.Run("press SETTINGS");
		Assert.Matches("LineEdit \"Pia\"[\\s\\S]*Age group: 18 or older", host.Run("show"));
		Assert.Contains("\"Uncharted ", string.Concat(new[] { "press Main menu", "press Maps", "show" }.Select(host.Run)));
		Assert.Contains("\"PLAY AGAIN\"", string.Concat(new[] { "press Main menu", "press Training", "show" }.Select(host.Run)));
		Quit(host);
	}

	[Fact]
	public void APushTokenFromThePlatformRegistersTheDevice()
	{
		var mark = server.Log.Length;
		var host = SignIn(Dir(), "pua@example.com");
		host.Run("push push-token-1");
		Until(host, "Device registered.");
		Logged(host, mark, @"\[device\] \S+ registered fcm device");
		Quit(host);
	}

	[Fact]
	public void SteamSignsInAndInvitesAFriendToTheRoom()
	{
		var mark = server.Log.Length;
		// Started with --steam, so the Steam singleton's fixed id 76561190000000001 is the account
		// expected in the log below.
		var host = new Host { RealTime = false };
		host.Start(["--steam", "--user-dir", Dir(), "--", Server.Arg]);
		Run(host, "press Multiplayer", "press 18 or older", "press OK", "press CREATE ROOM");
		Until(host, "Invite Steam friend");
		Run(host, "fill Steam friend ID=76561190000000002", "press Invite Steam friend");
		Until(host, "Steam invite sent.");
		var steam = (SteamStandIn.Steam)Engine.GetSingleton("Steam");
		// The single invite must go to the filled-in friend and carry the same connect string as
		// the rich presence.
		Assert.Equal((76561190000000002ul, steam.RichPresence["connect"]), steam.Invites.Single());
		Assert.Matches(@"\[account\] steam 76561190000000001 signed in[\s\S]*created by Steam 76561190000000001", server.Log[mark..]);
		// The room code is taken from the first room line after the mark and must appear in the
		// presence status.
		Assert.Contains(Regex.Match(server.Log[mark..], @"\[room\] (\w+)").Groups[1].Value, steam.RichPresence["status"]);
		Quit(host);
	}

	[Fact]
	public void AnalyticsEventsAreSentOnlyWithConsent()
	{
		// These variables send analytics to the test server; finally clears them so later tests
		// send none.
		Environment.SetEnvironmentVariable("POSTHOG_HOST", "http://127.0.0.1:5091");
		Environment.SetEnvironmentVariable("POSTHOG_PROJECT_TOKEN", "test-token");
		try
		{
			var mark = server.Log.Length;
			var host = ClientHost.Start(Dir(), Server.Arg);
			Run(host, "press SETTINGS", "press Change", "press 18 or older", "press OK");
			static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(c => All(c).Prepend(c));
			var label = All(host.Tree.Root).OfType<Label>().First(l => l.Text == "Share usage data");
			// The centre of the last control in the label's row, two parents up, is clicked to
			// turn on sharing.
			var at = ((Control)label.GetParent().GetParent().GetChildren().Last()).GetGlobalRect().GetCenter();
			Run(host, FormattableString.Invariant($"click {at.X} {at.Y}"), "press Main menu", "press Maps", "press Frontier", "pick Standard=Relaxed", "press PLAY");
			Logged(host, mark, @"\[analytics\] event match_started [^\n]*""difficulty"":""relaxed""[\s\S]*\[analytics\] event match_played");
			Quit(host);
			mark = server.Log.Length;
			host = ClientHost.Start(Dir(), Server.Arg);
			Run(host, "press SETTINGS", "press Change", "press 18 or older", "press OK", "press Main menu", "press Uncharted", "press PLAY");
			// A missing line cannot be waited for, so this runs a fixed 100 polls, about a second,
			// before checking that no event was logged.
			for (var i = 0; i < 100; i++) { Thread.Sleep(10); host.Run("wait 6"); }
			Assert.DoesNotContain("[analytics] event", server.Log[mark..]);
			Quit(host);
		}
		finally { Environment.SetEnvironmentVariable("POSTHOG_HOST", null); Environment.SetEnvironmentVariable("POSTHOG_PROJECT_TOKEN", null); }
	}
}
