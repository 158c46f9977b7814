using GodotHost;
using Selmeza.Native;

namespace Selmeza.Tests;

[Collection("client")]
public class PlayClientTests
{
	[Fact]
	public void Probe()
	{
		var host = ClientHost.Start();
		host.Run("press Maps"); host.Run("press Twin Reaches"); host.Run("press PLAY"); host.Run("wait 3");
		var board = host.Tree.Root.GetNode("Main").GetChildren().OfType<BoardView>().Single();
		var lines = new List<string> { $"pos {board.Position} scale {board.Scale} vp {host.Tree.Root.GetVisibleRect()}" };
		foreach (var (q, r) in new[] { (2, 0), (1, 0), (3, 0), (2, 1), (4, 5) })
		{
			var p = board.Position + BoardView.Point(q, r) * board.Scale;
			lines.Add($"{q},{r} -> {p} hit {board.CellAt(p)}");
		}
		File.WriteAllLines("/tmp/probe/out.txt", lines);
	}
}
