/*
 * Tests the settings screen, language choice, age gate and each kind of input through host
 * commands. Most tests use a fresh temp user directory: they quit and start a second host on the
 * same directory, which proves values were saved and loaded again. ClickRow and PadTo find a
 * visible Label by its text. They treat the last child of the label's grandparent as that row's
 * control, and either click its center or press the d-pad down until it has focus. Focused cuts
 * the focused control's lines out of the "show" output.
 */
using Godot;
using GodotHost;
using Selmeza.Core;

namespace Selmeza.Tests;

[Collection("client")]
public class SettingsClientTests
{
	/// <summary>
	/// This walks the tree in pre-order, with each child placed before its own descendants.
	/// GetChildren(true) also includes internal children, while the starting node itself is left
	/// out.
	/// </summary>
	static IEnumerable<Node> All(Node n) => n.GetChildren(true).SelectMany(c => All(c).Prepend(c));

	/// <summary>Clicks the control beside a settings row's title, as a player points at it.</summary>
	static void ClickRow(Host host, string title)
	{
		// IsVisibleInTree skips hidden labels that have the same text. First throws when no
		// visible label matches.
		var label = All(host.Tree.Root).OfType<Label>().First(l => l.Text == title && l.IsVisibleInTree());
		// The row's control is taken to be the last child of the node that holds the label's
		// parent.
		var at = ((Control)label.GetParent().GetParent().GetChildren().Last()).GetGlobalRect().GetCenter();
		host.Run(FormattableString.Invariant($"click {at.X} {at.Y}"));
	}

	/// <summary>Moves focus down with the pad's d-pad until it reaches the control beside a settings row's title.</summary>
	static void PadTo(Host host, string title)
	{
		var label = All(host.Tree.Root).OfType<Label>().First(l => l.Text == title && l.IsVisibleInTree());
		var control = (Control)label.GetParent().GetParent().GetChildren().Last();
		// A limit of 30 presses stops the loop if focus never arrives. The test's later steps then
		// fail instead of hanging.
		for (var i = 0; i < 30 && !control.HasFocus(); i++) host.Run("pad DpadDown");
	}

	/// <summary>The focused control's line in `show` and the labels it holds.</summary>
	static string Focused(Host host)
	{
		var lines = host.Run("show").Split('\n');
		// When no line has "[focus]", FindIndex gives -1. Skip(-1) then skips nothing, so lines
		// from the top are returned.
		var i = Array.FindIndex(lines, l => l.Contains("[focus]"));
		// Six lines take in the labels nested under the focused control.
		return string.Join(" ", lines.Skip(i).Take(6));
	}

	[Fact]
	public void SettingsAreAppliedAndKeptAcrossARestart()
	{
		var dir = Directory.CreateTempSubdirectory("selmeza-user-").FullName;
		var host = ClientHost.Start(dir);
		// Each pick names the option's current text, then the choice to set.
		foreach (var command in new[] { "press SETTINGS", "pick Automatic=150%", "pick Automatic=1920 × 1080", "pick Windowed=Fullscreen", "pick Standard=Relaxed" })
			host.Run(command);
		// Rows below the window are reached with the pad; confirm toggles a box or starts and ends a slider's edit.
		PadTo(host, "Sound");
		// Pressing A here toggles the Sound box, which is saved as Muted true.
		host.Run("pad A");
		PadTo(host, "Music volume");
		// A starts the slider edit, the d-pad nudges the value, and a second A ends the edit.
		foreach (var command in new[] { "pad A", "pad DpadLeft", "pad A" }) host.Run(command);
		PadTo(host, "Volume");
		foreach (var command in new[] { "pad A", "pad DpadRight", "pad A" }) host.Run(command);
		PadTo(host, "Reduce motion");
		host.Run("pad A");
		host.Run("quit");
		host = ClientHost.Start(dir);
		host.Run("press SETTINGS");
		var show = host.Run("show");
		// After the restart, each chosen value must be shown again. The resolution row is shown
		// disabled, and the two sliders show the values the nudges left.
		foreach (var shown in new[] { "<150%>", "<1920 × 1080> [disabled]", "<Fullscreen>", "<Relaxed>", "HSlider 0.59", "HSlider 0.81" })
			Assert.Contains(shown, show);
		// Fullscreen is applied to the real window, not only written to the file.
		Assert.Equal(Window.ModeEnum.Fullscreen, host.Tree.Root.Mode);
		var saved = File.ReadAllText(Path.Combine(dir, "preferences.v1.json"));
		Assert.Contains("\"ReducedMotion\":true", saved);
		Assert.Contains("\"Muted\":true", saved);
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void EachLanguageCanBeChosenAndIsKept()
	{
		var dir = Directory.CreateTempSubdirectory("selmeza-user-").FullName;
		var host = ClientHost.Start(dir);
		// Each pick starts from the text the option shows at that moment, so the chain follows the
		// language chosen by the step before.
		host.Run("pick English=Español");
		host.Run("pick Español=Português");
		host.Run("pick Português=Magyar");
		host.Run("quit");
		host = ClientHost.Start(dir);
		var show = host.Run("show");
		Assert.Contains("<Magyar>", show);
		// The locale code is kept across the restart.
		Assert.Equal("hu", Loc.Locale);
		// No Hungarian messages ship, so every text falls back to English.
		Assert.Contains("\"Maps\"", show);
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void AnUnder13AnswerGatesTheGameAndOnlyAnAdultIsOfferedAnalytics()
	{
		var dir = Directory.CreateTempSubdirectory("selmeza-user-").FullName;
		var host = ClientHost.Start(dir);
		// A first start does not ask for an age group.
		Assert.DoesNotContain("Window \"Age group\"", host.Run("show"));
		// Multiplayer brings up the age question. The under-13 answer is saved before quitting.
		foreach (var command in new[] { "press Multiplayer", "press Under 13", "press OK", "quit" }) host.Run(command);
		host = ClientHost.Start(dir);
		// After the restart, the saved answer blocks the game.
		Assert.Contains("This game is not available for players under 13.", host.Run("show"));
		// A 13 to 17 answer with a guardian's consent lets play go on. The analytics row still
		// stays refused.
		foreach (var command in new[] { "press 13 to 17", "press A parent or guardian allows me to play.", "press OK", "press SETTINGS" }) host.Run(command);
		Assert.Contains("Not available for players under 18.", host.Run("show"));
		foreach (var command in new[] { "press Change", "press 18 or older", "press OK" }) host.Run(command);
		// Only after the answer changes to adult is the analytics box clicked.
		ClickRow(host, "Share usage data");
		host.Run("quit");
		host = ClientHost.Start(dir);
		host.Run("press SETTINGS");
		var show = host.Run("show");
		Assert.Contains("Age group: 18 or older", show);
		// Removing \r makes the check work with either line ending. The box on the line after the
		// description must be ticked.
		Assert.Contains("Anonymous data that helps improve the game.\"\n                  CheckBox [x]", show.Replace("\r", ""));
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void APadAndTheArrowKeysMoveFocusConfirmTypeAndSteerTheBoardCursor()
	{
		var host = ClientHost.Start();
		host.Run("pad DpadDown");
		// The first d-pad press gives focus to Maps.
		Assert.Contains("\"Maps\"", Focused(host));
		host.Run("key Down");
		Assert.Contains("\"Multiplayer\"", Focused(host));
		host.Run("key Up");
		host.Run("key Enter");
		Assert.Contains("\"Choose a map to play.\"", host.Run("show"));
		// Pad up and A open the on-screen keyboard for the name field. Shift and A give a capital,
		// and two n presses finish "Ann".
		foreach (var command in new[] { "press Main menu", "press SETTINGS", "pad DpadUp", "pad A", "press Shift", "press A", "press Shift", "press n", "press n", "press DONE" })
			host.Run(command);
		Assert.Contains("LineEdit \"Ann\" [focus]", host.Run("show"));
		// On the board the cursor moves over cells; select on a free cell beside a ship moves it there.
		foreach (var command in new[] { "press Main menu", "press Maps", "press PLAY", "wait 5", "pad DpadRight", "wait 20" }) host.Run(command);
		Assert.Contains("\"Sector of 7 tiles\"", host.Run("show"));
		host.Run("pad DpadRight");
		// A on a free cell beside a ship moves the ship, which adds a tile and makes Undo
		// available.
		host.Run("pad A");
		var after = host.Run("show");
		Assert.Contains("\"Sector of 8 tiles\"", after);
		Assert.Contains("Button {Undo}\n", after.Replace("\r", ""));
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void TouchLongPressOpensAFieldsMenuAndATapSelectsACell()
	{
		var host = ClientHost.Start();
		host.Run("press SETTINGS");
		var field = All(host.Tree.Root).OfType<LineEdit>().First(l => l.IsVisibleInTree()).GetGlobalRect().GetCenter();
		// The third number holds the touch down, which opens the field's context menu instead of
		// placing the caret.
		host.Run(FormattableString.Invariant($"tap {field.X} {field.Y} 40"));
		Assert.Contains("PopupMenu", host.Run("show"));
		foreach (var command in new[] { "key Escape", "press Main menu", "press Maps", "press PLAY", "wait 5" }) host.Run(command);
		Assert.Contains("\"Sector of 7 tiles\"", host.Run("show"));
		// A tap at a fixed screen point selects a cell, and the HUD changes from the sector to
		// "All sectors".
		host.Run("tap 640 360");
		Assert.Contains("\"All sectors\"", host.Run("show"));
		Assert.Empty(host.Errors);
	}
}
