/*
 * Drives the client through map generation, the chart editor, the saved-charts list and map
 * import. Each test starts a ClientHost and sends text commands through Run, asserting on the
 * screen text. Host commands such as fill and pick name a control by the text it currently shows
 * and give it a new value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GodotHost;
using Selmeza.Core;
using Selmeza.Native;

namespace Selmeza.Tests;

[Collection("client")]
public class EditorClientTests
{
	/// <summary>
	/// Chart document used both to seed a saved chart and as an import file.
	/// </summary>
	const string Duel = """{"format":"conqmap.v2","id":"duel","name":"Duel","rows":["..GG...YY..",".G0G.T.Y1Y.","..GG...YY.."]}""";

	/// <summary>
	/// Runs the commands in order and joins their output.
	/// </summary>
	static string Run(Host host, params string[] commands) => string.Concat(commands.Select(host.Run));

	/// <summary>
	/// Depth-first search, through internal children too, for the first node of type T; gives null
	/// when there is none.
	/// </summary>
	static T? Find<T>(Node node) where T : Node => node as T ?? node.GetChildren(true).Select(Find<T>).FirstOrDefault(f => f != null);

	/// <summary>
	/// Writes the text to a new temporary file and returns its path.
	/// </summary>
	static string File(string text) { var path = Path.GetTempFileName(); System.IO.File.WriteAllText(path, text); return path; }

	[Fact]
	public void GeneratorPreviewsPlaysAndExportsTheSameMapForTheSameSeed()
	{
		// Each call runs a whole client from generation to export and returns the exported file's
		// text.
		string Export()
		{
			var host = ClientHost.Start(null, "--seed=start");
			var path = Path.GetTempFileName();
			// The seed field starts as "start" from --seed=start and becomes myseed. With Small
			// size and 3 players, the preview shows 115 tiles.
			var preview = Run(host, "press Uncharted", "fill start=myseed", "pick Medium=Small", "fill 4=3", "submit 3", "press Cargo", "wait 30", "show");
			Assert.Contains("\"115 tiles · 3 players\"", preview);
			// The suggested file name is replaced by the temporary path before export.
			var game = Run(host, "press Export", $"fill selmeza-myseed.conqmap.json={path}", "press OK", "press PLAY", "wait 10", "show");
			Assert.Contains("\"Uncharted myseed\"", game);
			Assert.Contains("\"END TURN\"", game);
			Assert.Empty(host.Errors);
			host.Run("quit");
			return System.IO.File.ReadAllText(path);
		}
		var map = Export();
		// Two separate client runs export identical files.
		Assert.Equal(map, Export());
		var generated = new GameOptions { Map = "uncharted", Seed = "myseed", Size = "small", PlayerCount = 3, ScatteredClaims = true, IonStorms = true, StellarHarvesters = true };
		// Importing the exported file yields the same state hash as creating the game from these
		// options directly.
		Assert.Equal(CoreJson.StateHash(GameEngine.CreateGame(generated)), CoreJson.StateHash(GameEngine.CreateGame(MapExchange.Import(map, "file"))));
	}

	[Fact]
	public void EditorPaintsResizesUndoesChecksSavesAndPlays()
	{
		var user = Directory.CreateTempSubdirectory("selmeza-user-").FullName;
		var host = ClientHost.Start(user);
		Run(host, "press Maps", "press Open map editor", "wait 3");
		// The editor board's first child is the world node. Its global transform turns
		// BoardView.Point hex coordinates into the screen positions the click commands need.
		var world = (Node2D)Find<EditorBoard>(host.Tree.Root)!.GetChild(0);
		string Click(int q, int r) { var at = world.GetGlobalTransform() * BoardView.Point(q, r); return $"click {at.X} {at.Y}"; }
		Run(host, "press Verdant Accord", Click(2, 3), Click(3, 3), "press Colony", Click(3, 3), "press Scout wing", Click(2, 4),
			"press Solar Guild", Click(12, 7), Click(13, 7), "press Colony", Click(13, 7), "press Open space", Click(17, 5));
		// Painting open space at column 17 widens the chart to 17 columns, and Undo takes it back
		// to 16.
		Assert.Contains("2 factions · 17 × 11", Run(host, "show"));
		Assert.Contains("2 factions · 16 × 11", Run(host, "press Undo (Ctrl+Z)", "show"));
		// A third faction's colony at column 16, row 11 is cut off, and the check message naming
		// it moves focus to that system.
		Run(host, "press Empty space", Click(15, 11), Click(16, 10), "press Crimson Pact", "press Colony", Click(16, 11));
		const string isolated = "The colony at column 16, row 11 cannot be reached from the others.";
		Assert.Contains("\"SYSTEM 16, 11\"", Run(host, "press " + isolated, "show"));
		// Undoing that colony makes the chart ready, and Save stores it.
		Assert.Contains("\"Ready to play\"", Run(host, "press Undo (Ctrl+Z)", "press Save", "show"));
		Assert.Contains("\"Skirmish ·\"", Run(host, "press Play test", "wait 5", "show"));
		// The saved chart gets the id new-cluster in charts.v1.json inside the user folder.
		Assert.Contains("\"new-cluster\"", System.IO.File.ReadAllText(Path.Combine(user, "charts.v1.json")));
		Assert.Empty(host.Errors);
		host.Run("quit");
	}

	[Fact]
	public void MyChartsAreListedOpenedRenamedAndDeleted()
	{
		var user = Directory.CreateTempSubdirectory("selmeza-user-").FullName;
		var host = ClientHost.Start(user);
		// Stores a chart through NativeStorage in the client's user folder; the next press of Maps
		// lists it.
		new MyCharts(new NativeStorage()).Save(new SavedChart("duel", "Duel", "", 2, 9, 1, Duel));
		Assert.Contains("Button \"Duel\"", Run(host, "press Maps", "show"));
		// Renaming changes the id field to dual-moons, and the test sets it back to duel before
		// saving.
		var renamed = Run(host, "press Duel", "press Edit", "fill Duel=Dual Moons", "fill dual-moons=duel", "press Save", "press Back", "show");
		Assert.Contains("Button \"Dual Moons\"", renamed);
		Assert.DoesNotContain("\"Dual Moons\"", Run(host, "press Dual Moons", "press Delete", "press OK", "wait 2", "show"));
		// Deleting records the id in deleted-charts.v1.json.
		Assert.Contains("\"duel\"", System.IO.File.ReadAllText(Path.Combine(user, "deleted-charts.v1.json")));
		Assert.Empty(host.Errors);
		host.Run("quit");
	}

	[Fact]
	public void ChartMapDocumentAndReplayAreImportedAndAMalformedFileIsRefused()
	{
		var s = GameEngine.CreateSession(new GameOptions { Map = "greenreach", Seed = "jobs" }, true);
		s = GameEngine.Dispatch(s, 0, new GameAction { Type = "endTurn" });
		// Replay document in selmeza.replay.v1 form, with the base and the one end-turn step.
		var replay = new JsonObject
		{
			["format"] = "selmeza.replay.v1", ["base"] = JsonNode.Parse(CoreJson.SerializeState(s.Rewind!.Base)),
			["steps"] = new JsonArray([.. s.Rewind.Steps.Select(st => new JsonObject { ["action"] = JsonSerializer.SerializeToNode(st.Event!.Action, CoreJsonContext.Default.GameAction) })]),
		}.ToJsonString();
		// Each import runs in a fresh client, so one import leaves nothing behind for the next.
		string Import(string text)
		{
			var host = ClientHost.Start();
			var shown = Run(host, "press Maps", "press Import map…", $"fill ={File(text)}", "press OK", "wait 5", "show");
			host.Run("quit");
			return shown;
		}
		Assert.Contains("\"Duel\"", Import(Duel));
		// A chart without a format field imports as well.
		Assert.Contains("\"Frontier\"", Import("""{"id":"frontier","name":"Frontier","rows":["..GG...YY..",".G0G.T.Y1Y.","..GG...YY.."]}"""));
		Assert.Contains("\"Watching Verdant Accord's game\"", Import(replay));
		// Truncated JSON shows a read error instead of failing.
		Assert.Contains("Label \"The chart could not be read.\"", Import("{ \"rows\": ["));
	}
}
