/*
 * Plays a game against a bot on Twin Reaches by sending text commands to the client host ("press",
 * "click", "key", "pad", "wait", "show"). The tests then check the HUD text that "show" returns
 * and the campaign save on disk. Play gets a game ready from the main menu, and Click turns board
 * cell coordinates into screen clicks. EndTurn hands the turn to the bot and blocks until control
 * comes back. Saved reads the save back into a GameState, so tests can check tile owners, players
 * and the log against what the screen showed.
 */
using Godot;
using GodotHost;
using Selmeza.Core;
using Selmeza.Native;

namespace Selmeza.Tests;

/// <summary>A game against bots, played from the main menu on Twin Reaches (North Reach, seat 0, against South Reach).</summary>
[Collection("client")]
public class PlayClientTests
{
	static Host Play(string? userDir = null)
	{
		var host = ClientHost.Start(userDir);
		// The final wait gives the board time to load before the caller clicks on it.
		foreach (var step in new[] { "press Maps", "press Twin Reaches", "press PLAY", "wait 3" }) host.Run(step);
		return host;
	}

	/// <summary>Clicks a cell where BoardView draws it: the board node sits at its camera, scaled by its zoom.</summary>
	static void Click(Host host, double q, double r)
	{
		// Single throws when Main has no BoardView child or more than one, so a missing board
		// fails the test at once.
		var board = host.Tree.Root.GetNode("Main").GetChildren().OfType<BoardView>().Single();
		// The sum is the cell's on-screen position. Point gives the cell's position in board-local
		// units, Scale multiplies it per axis, and Position adds the board's offset.
		var at = board.Position + BoardView.Point(q, r) * board.Scale;
		// Invariant formatting keeps '.' as the decimal separator under any culture, so the host
		// can parse the coordinates.
		host.Run(FormattableString.Invariant($"click {at.X} {at.Y}"));
	}

	static void Click(Host host, Tile tile) => Click(host, tile.Q, tile.R);

	static GameState Saved() => CoreJson.DeserializeSession(File.ReadAllText(ProjectSettings.GlobalizePath("user://campaign.v1.json"))).State;

	/// <summary>Ends the turn by keyboard (confirming when orders remain) and waits for the bots.</summary>
	static string EndTurn(Host host)
	{
		host.Run("key Enter");
		// The "Orders remain" prompt appears only when orders are left. Right then Enter moves to
		// its other button and presses it.
		if (host.Run("show").Contains("\"Orders remain\"")) { host.Run("key Right"); host.Run("key Enter"); }
		host.Run("wait 30");
		// The loop stops on "Defeat" as well, so a lost game cannot stall the wait. The HUD text
		// is returned for the caller's asserts.
		return ClientHost.Until(host, hud => hud.Contains("\"Your turn\"") || hud.Contains("\"Defeat\""));
	}

	[Fact]
	public void MapListStartsAGameAgainstBots()
	{
		var host = ClientHost.Start();
		host.Run("press Maps");
		var list = host.Run("show");
		Assert.All(new[] { "Frontier", "Six Crowns", "Tri-Border", "Twin Reaches" }, name => Assert.Contains($"Button \"{name}\"", list));
		host.Run("press Twin Reaches"); host.Run("press PLAY");
		Assert.Contains("\"Your turn\"", host.Run("show"));
		// The save exists as soon as PLAY is pressed. It holds seat 0 as the human and seat 1 as
		// the bot.
		Assert.Equal(["human", "bot"], Saved().Players.Select(p => p.Kind));
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void MouseSelectsMovesRecruitsAndEndsTheTurn()
	{
		var host = Play();
		Click(host, 1, 0);
		Assert.Contains("\"Sector of 7 tiles\"", host.Run("show"));
		// Moving the ship from 2,0 onto 3,0 takes that tile. Recruiting a scout onto 2,1 then
		// grows the sector from 7 to 9 tiles.
		Click(host, 2, 0); Click(host, 3, 0);
		Click(host, 1, 0); host.Run("press Scout wing: Strength 1. Cost 10, upkeep 2. Key 1"); Click(host, 2, 1);
		Assert.Contains("\"Sector of 9 tiles\"", host.Run("show"));
		host.Run("press END TURN");
		// South Reach's turn: the HUD names it, or shows "Fleet in motion" while it plans.
		Assert.Matches("Label \"(South Reach|Fleet in motion)\"", host.Run("show"));
		// Both new tiles belong to player 0, and play has passed to player 1.
		Assert.Equal((0, 0, 1), (Saved().Tiles["3,0"].Owner, Saved().Tiles["2,1"].Owner, Saved().ActivePlayer));
	}

	[Fact]
	public void ControllerAndKeysMoveBuildAndEndTurns()
	{
		var host = Play();
		// The pad alone selects, moves the cursor and confirms, taking one more tile.
		foreach (var step in new[] { "pad A", "pad DpadRight", "pad A", "pad DpadRight", "pad A" }) host.Run(step);
		Assert.Contains("\"Sector of 8 tiles\"", host.Run("show"));
		EndTurn(host); EndTurn(host);
		// Key 5 picks the shield relay. The cursor then moves left, and A places the relay.
		foreach (var step in new[] { "pad A", "key 5", "pad DpadLeft", "pad A" }) host.Run(step);
		var hud = host.Run("show");
		Assert.Contains("\"Relay\"", hud);
		Assert.Contains("Shield relay: Defense 2. Cost 20, upkeep 2. Key 5} [disabled]", hud);
	}

	[Fact]
	public void BotsPlayAndPassTheTurnBack()
	{
		var host = Play();
		var hud = EndTurn(host);
		// The regex needs the round counter at 2 directly before "Your turn".
		Assert.Matches("Label \"Round\"\\s+Label \"2\"\\s+Label \"Your turn\"", hud);
		Assert.Contains(Saved().Log, entry => entry.Text.Contains("South Reach"));
	}

	[Fact]
	public void SurrenderFromTheGameMenuShowsDefeat()
	{
		var host = Play();
		foreach (var step in new[] { "press Menu", "press Surrender", "press OK" }) host.Run(step);
		Assert.Contains("\"Defeat\"", host.Run("show"));
	}

	[Fact]
	public void WinningShowsVictory()
	{
		var host = ClientHost.Start();
		foreach (var step in new[] { "press Maps", "press Twin Reaches", "pick Standard=Relaxed", "press PLAY" }) host.Run(step);
		// The loop runs at most 40 turns and stops early once "Victory" is shown. Each pass asks
		// the "ruthless" bot planner to plan the human's turn, then replays that plan by mouse.
		for (var turn = 0; turn < 40 && !host.Run("show").Contains("\"Victory\""); turn++)
		{
			var state = Saved();
			foreach (var a in BotPlanner.PlanTurn(state, "ruthless").Actions)
			{
				// An endTurn action ends the turn through EndTurn. continue then goes on to the
				// next planned action.
				if (a.Type == "endTurn") { EndTurn(host); continue; }
				// Clearing the selection first means each action starts from the same state.
				Click(host, -30, 0); // off the board: nothing selected
				// The click lands on the unit's own tile when the action has From. Otherwise it
				// lands on the first tile of player 0's province with the action's ProvinceId.
				Click(host, a.From is { } from ? state.Tiles[from] : GameEngine.GetProvinces(state, 0).First(p => p.Id == a.ProvinceId).Tiles[0]);
				// Moves need no key. Towers use key 5, and recruits use the unit level as the key.
				if (a.Type != "move") host.Run($"key {(a.Type == "tower" ? 5 : a.Level)}");
				Click(host, state.Tiles[a.To!]);
			}
		}
		Assert.Contains("\"Victory\"", host.Run("show"));
	}

	[Fact]
	public void ContinueResumesTheSavedGameAfterARestart()
	{
		// A fresh temp user directory means Continue can only find the save this test writes.
		var dir = Directory.CreateTempSubdirectory("selmeza-user-").FullName;
		var host = Play(dir);
		Click(host, 2, 0); Click(host, 3, 0);
		host.Run("quit");
		host = ClientHost.Start(dir);
		host.Run("press Continue");
		// After the restart, the one-tile move made before quitting is still there.
		Assert.Contains("\"Sector of 8 tiles\"", host.Run("show"));
	}

	[Fact]
	public void JournalListsMovesAndFieldGuideOpensAndCloses()
	{
		var host = Play();
		// Key 1 is the keyboard shortcut for the same scout wing that the recruit button buys.
		Click(host, 1, 0); host.Run("key 1"); Click(host, 2, 1);
		host.Run("press JOURNAL");
		Assert.Contains("\"Round 1: North Reach commissioned a scout wing.\"", host.Run("show"));
		host.Run("press Back"); host.Run("press Field guide");
		Assert.Contains("\"Field guide\"", host.Run("show"));
		host.Run("key Escape");
		Assert.DoesNotContain("\"Field guide\"", host.Run("show"));
	}

	[Fact]
	public void IllegalMoveIsRefusedWithTheRulesMessage()
	{
		var host = Play();
		// Cell 4,5 is not next to the sector, so the recruit is refused with the rules text.
		Click(host, 1, 0); host.Run("key 1"); Click(host, 4, 5);
		Assert.Contains("\"Commission inside the sector or on a tile next to it.\"", host.Run("show"));
		// A normal move still works afterwards, so the refused order changed nothing.
		Click(host, 2, 0); Click(host, 3, 0);
		Assert.Contains("\"Sector of 8 tiles\"", host.Run("show"));
	}
}
