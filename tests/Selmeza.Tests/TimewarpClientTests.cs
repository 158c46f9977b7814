/*
 * Tests the training lesson, timewarp rewinds and their charges, charges from ads or won and
 * banked, and replay viewing. Run sends steps in order, and Click maps board cells to screen
 * points. EndTurn ends the turn and waits for "Your turn". Frontier opens a game through Maps and
 * PLAY with extra command-line arguments. Import writes JSON to a temp file, loads it through the
 * Import map dialog and returns the screen. Saved data is checked in preferences.v1.json and
 * wallet.v1.json in the temp user directory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GodotHost;
using Selmeza.Core;
using Selmeza.Native;

namespace Selmeza.Tests;

/// <summary>Lessons, timewarp, charges and replays, played from the main menu on the host.</summary>
[Collection("client")]
public class TimewarpClientTests
{
	static void Run(Host host, params string[] steps) { foreach (var step in steps) host.Run(step); }

	/// <summary>Clicks a cell where BoardView draws it: the board node sits at its camera, scaled by its zoom.</summary>
	static void Click(Host host, double q, double r)
	{
		var board = host.Tree.Root.GetNode("Main").GetChildren().OfType<BoardView>().Single();
		var at = board.Position + BoardView.Point(q, r) * board.Scale;
		host.Run(FormattableString.Invariant($"click {at.X} {at.Y}"));
	}

	/// <summary>Ends the turn (confirming when orders remain) and waits until it is the player's again.</summary>
	static void EndTurn(Host host)
	{
		// Right and Enter are sent even when no confirmation comes up.
		Run(host, "press END TURN", "key Right", "key Enter");
		ClientHost.Until(host, shown => shown.Contains("\"Your turn\""));
	}

	static Host Frontier(string dir, params string[] args)
	{
		// args are passed to the client as command-line flags, such as the monetization switch.
		var host = ClientHost.Start(dir, args);
		Run(host, "press Main menu", "press Maps", "press PLAY", "wait 3");
		return host;
	}

	static string Import(Host host, string text)
	{
		// GetTempFileName creates an empty file, and the text then overwrites it.
		var file = Path.GetTempFileName();
		File.WriteAllText(file, text);
		// "fill =path" puts the file path into the dialog's field before OK.
		Run(host, "press Main menu", "press Maps", "press Import map…", $"fill ={file}", "press OK", "wait 3");
		return host.Run("show");
	}

	static string Dir() => Directory.CreateTempSubdirectory("selmeza-user-").FullName;

	[Fact]
	public void LessonCoachesStepsPlaysTheRivalAndIsCompleted()
	{
		var dir = Dir();
		var host = ClientHost.Start(dir);
		Run(host, "press Training", "press BEGIN", "wait 3");
		Assert.Contains("\"YOUR SECTOR\"", host.Run("show"));
		host.Run("press CONTINUE");
		Assert.Contains("\"Move your ship from the tile next to your colony onto the empty tile to its right.\"", host.Run("show"));
		// This makes the coached move, taking the ship from -1,0 onto 0,0.
		Click(host, -1, 0); Click(host, 0, 0);
		Assert.Contains("\"END THE TURN\"", host.Run("show"));
		host.Run("press END TURN");
		// Until returns once the rival step and the player's turn are both on screen.
		Assert.Contains("\"YOUR RIVAL\"", ClientHost.Until(host, shown => shown.Contains("\"YOUR RIVAL\"") && shown.Contains("\"Your turn\"")));
		// Clicking the tile the rival took shows what is on it.
		Click(host, 3, -2); // the rival's scripted move
		Assert.Matches("Label \"Rival\"\\s+Label \"Open space\"\\s+Label \"Scout wing \\(strength 1\\)\"", host.Run("show"));
		Run(host, "press CONTINUE", "wait 3");
		Assert.Contains("\"Lesson complete\"", host.Run("show"));
		// Finishing the lesson records "moving" in the preferences file.
		Assert.Contains("\"moving\"", File.ReadAllText(Path.Combine(dir, "preferences.v1.json")));
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void TimewarpPreviewsAnEarlierMoveAndRestoresItForALife()
	{
		var host = Frontier(Dir());
		// Two ended turns create earlier rounds to rewind to.
		EndTurn(host); EndTurn(host);
		host.Run("press TIMEWARP");
		Assert.Contains("\"3 charges left\"", host.Run("show"));
		// ← steps the preview back to the start of round 1.
		host.Run("press ←");
		Assert.Contains("OptionButton <Round 1: Start>", host.Run("show"));
		Run(host, "press Resume here (1 charge)", "wait 2");
		// The round is back to 1, and the charge meter shows one of its three marks spent.
		Assert.Matches("Label \"Round\"\\s+Label \"1\"[\\s\\S]*Button \"TIMEWARP\"\\s+Label \"◆◆◇\"", host.Run("show"));
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void WithNoChargeLeftAnAdAddsOneAndAWonChargeIsBanked()
	{
		var dir = Dir();
		// The flag turns on ads and banked charges.
		var host = ClientHost.Start(dir, "--mobile-monetization");
		// An adult who shares usage data (the checkbox, reached by the pad) may watch ads.
		Run(host, "press 18 or older", "press OK", "press Main menu", "press SETTINGS", "pad DpadDown", "pad DpadDown", "pad A", "press 18 or older", "press OK");
		Run(host, "press Main menu", "press Maps", "press PLAY", "wait 3");
		EndTurn(host);
		Run(host, "press TIMEWARP", "press ←", "press Resume here (1 charge)", "wait 2");
		EndTurn(host);
		host.Run("press TIMEWARP");
		// In this mode, one resume leaves no charge.
		Assert.Contains("\"0 charges left\"", host.Run("show"));
		host.Run("press Watch ad for a charge");
		Assert.Contains("\"1 charge left\"", host.Run("show"));
		Run(host, "press Back to the present", "press Menu", "press MAIN MENU");
		// An imported one-move map, where winning earns a charge.
		var won = Import(host, """{"id":"duel","name":"Duel","rows":["0GG1"],"objects":[{"at":[2,0],"unit":{"level":3}}]}""");
		Click(host, 0.5, 0); Click(host, 1.5, 0);
		Assert.Contains("\"Charge banked (1 of 3)\"", host.Run("show"));
		// The banked charge is written to the wallet file, so it survives a restart.
		Assert.Contains("\"BankedCharges\":1", File.ReadAllText(Path.Combine(dir, "wallet.v1.json")));
		host.Run("quit");
		host = Frontier(dir, "--mobile-monetization");
		host.Run("press TIMEWARP");
		// After the restart, the banked charge is shown next to the current one.
		Assert.Contains("\"1 charge left · 1 banked\"", host.Run("show"));
	}

	[Fact]
	public void FinishedGameAndImportedReplayAreWatchedMoveByMove()
	{
		var host = Frontier(Dir());
		EndTurn(host);
		// Review opens the finished game at its first step.
		Run(host, "press Menu", "press Surrender", "press OK", "press Review");
		Assert.Contains("OptionButton <Round 1: Start>", host.Run("show"));
		host.Run("press →");
		Assert.Contains("OptionButton <Round 2: Solar Guild ended the turn>", host.Run("show"));
		// This builds a replay in process. A new session on seed "w" has player 0 end the turn,
		// then player 1 plays its planned actions. Each Dispatch returns the next session.
		var played = GameEngine.Dispatch(GameEngine.CreateSession(new GameOptions { Map = "frontier", Seed = "w" }, true), 0, new GameAction { Type = "endTurn" });
		foreach (var action in BotPlanner.PlanTurn(played.State, "standard").Actions) played = GameEngine.Dispatch(played, 1, action);
		// The replay holds the rewind base state and, for each step, its action serialized with
		// the core JSON context.
		var replay = new JsonObject
		{
			["format"] = "selmeza.replay.v1",
			["base"] = JsonNode.Parse(CoreJson.SerializeState(played.Rewind!.Base)),
			["steps"] = new JsonArray([.. played.Rewind.Steps.Select(s => new JsonObject { ["action"] = JsonSerializer.SerializeToNode(s.Event!.Action, CoreJsonContext.Default.GameAction) })]),
		};
		host.Run("quit");
		// A separate user directory keeps the first game's save out of this import.
		host = ClientHost.Start(Dir());
		var watched = Import(host, replay.ToJsonString());
		Assert.Contains("\"Replay\"", watched);
		Assert.Contains("OptionButton <Round 1: Start of replay>", watched);
		Run(host, "press →", "press →");
		// After two steps the counter reads 3, because it counts from the start position.
		Assert.Contains("Label \"3 / ", host.Run("show"));
		// Play from here turns the replay into a game that can be played, with TIMEWARP.
		host.Run("press Play from here");
		Assert.Contains("Button \"TIMEWARP\"", host.Run("show"));
		Assert.Empty(host.Errors);
	}
}
