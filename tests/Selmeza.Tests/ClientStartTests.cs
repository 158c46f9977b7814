/*
 * Starts a client and checks that the main menu lists every entry, shows no raw "godot." text and
 * logs no errors.
 */
namespace Selmeza.Tests;

[Collection("client")]
public class ClientStartTests
{
	[Fact]
	public void StartsToTheMainMenu()
	{
		var host = ClientHost.Start();
		var menu = host.Run("show");
		foreach (var entry in new[] { "Uncharted", "Maps", "Multiplayer", "Training", "FIELD GUIDE", "SETTINGS", "QUIT" })
			Assert.Contains($"\"{entry}\"", menu);
		Assert.DoesNotContain("godot.", menu);
		Assert.Empty(host.Errors);
		host.Run("quit");
	}
}
