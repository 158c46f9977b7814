/*
 * Builds, shows and positions the interface's Godot control tree for each named screen. Small
 * static factories make the shared cards, buttons, rules and pictures. BuildInterface creates the
 * persistent containers once and ends with a first Layout. SetSurface records the screen in
 * _screen, toggles which containers are visible and restyles the command shell. Layout places
 * everything from UiSize in scaled units. RefreshResponsiveLayout re-runs Layout and rebuilds the
 * active page only when the width band or HUD form changes.
 */
using Godot;
using System;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Selmeza.Core;

namespace Selmeza.Native;

public partial class Main : Node2D
{
	/// <summary>
	/// True only for a wide view at most 540 units tall: 960x540 qualifies, 960x600 and 540x960 do
	/// not.
	/// </summary>
	bool CompactLandscape => UiSize.X > UiSize.Y && UiSize.Y <= 540f;

	/// <summary>
	/// Compares the OS.GetName string, so every platform except iOS reports that it can quit.
	/// </summary>
	static bool CanQuit => OS.GetName() != "iOS";

	// The interface's size in its own scaled units, less the on-screen controller bar.
	Vector2 UiSize => SafeArea.For(GetViewport()).Size / InterfaceScale - new Vector2(0, ControllerBarHeight);

	// The headline typeface.
	static Font Serif => Ui.Heading;

	// The panel style every card takes, with a hairline border (the map editor picks its own corner radius).
	internal static StyleBoxFlat PanelStyle(string color = "0b1c24f2", int padding = 12, bool border = true, int radius = 8)
		=> Ui.Chamfer(new Color(color), radius: radius, padding: padding, vertical: padding, border: border);

	// A file from Assets/UI placed in a parent, shrunk rather than stretched.
	static TextureRect Picture(Node parent, string path, Vector2 size)
	{
		// IgnoreSize lets the rect shrink below the texture's own size, and KeepAspectCentered
		// letterboxes it instead of distorting it. Ignoring the mouse lets clicks fall through to
		// whatever lies underneath.
		var rect = new TextureRect { Texture = GD.Load<Texture2D>(path), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = size, MouseFilter = Control.MouseFilterEnum.Ignore };
		parent.AddChild(rect);
		return rect;
	}

	/// <summary>
	/// A one-unit-high separator whose width comes from the container it is added to.
	/// </summary>
	static void Rule(Node parent)
	{
		var line = new ColorRect { Color = Ui.Line, CustomMinimumSize = new Vector2(0, 1), MouseFilter = Control.MouseFilterEnum.Ignore };
		parent.AddChild(line);
	}

	// A card: a dark panel with a hairline border.
	static VBoxContainer Card(Node parent, int padding = 12)
	{
		// Returns the inner column, not the panel, so callers add their content straight into the
		// padded card.
		var panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		panel.AddThemeStyleboxOverride("panel", PanelStyle("0b1c24f2", padding: padding));
		parent.AddChild(panel);
		var column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", 8);
		panel.AddChild(column);
		return column;
	}

	/// <summary>
	/// Like Card, but the panel also fills vertically and the column sits inside a scroll with
	/// horizontal scrolling disabled. Long content therefore scrolls vertically, while the
	/// ExpandFill column tracks the scroll's width.
	/// </summary>
	static VBoxContainer ScrollCard(Node parent, int padding = 14)
	{
		var panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		panel.AddThemeStyleboxOverride("panel", PanelStyle("0b1c24f2", padding: padding));
		parent.AddChild(panel);
		var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		panel.AddChild(scroll);
		var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		column.AddThemeConstantOverride("separation", 8);
		scroll.AddChild(column);
		return column;
	}

	static Button FlatButton(Node parent, string text, Action action, int font = 12)
	{
		var button = Ui.Style(Button(parent, text, action), Ui.Tone.Icon, padding: 5, horizontal: 6, vertical: 4);
		button.AddThemeFontSizeOverride("font_size", font);
		return button;
	}

	// The whole row of an accordion: a flat button with the section's caret type bound to its right edge.
	static Button Disclosure(Node parent, string title, bool expanded, Action action, int font = 10)
	{
		// The button's own text stays empty; the title is drawn by a label in an overlaid row, so
		// the caret can sit at the right edge.
		var button = FlatButton(parent, "", action, font);
		button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		button.AddChild(row);
		// Fills the button with 6 units of inset on each side.
		row.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		row.OffsetLeft = 6;
		row.OffsetRight = -6;
		var text = Label(row, title, font);
		text.VerticalAlignment = VerticalAlignment.Center;
		text.MouseFilter = Control.MouseFilterEnum.Ignore;
		// No wrapping plus ellipsis trimming keeps a long title to one line inside the row.
		text.AutowrapMode = TextServer.AutowrapMode.Off;
		text.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		var caret = new Control
		{
			CustomMinimumSize = new Vector2(16, 16),
			SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
			SizeFlagsVertical = Control.SizeFlags.Fill,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		row.AddChild(caret);
		// The expanded state is captured when the button is made, so flipping the caret means
		// building a new button. When expanded, dir is -1 and the points run (-4,+2), (0,-2),
		// (4,+2) about the centre, which is an apex pointing up.
		caret.Draw += () =>
		{
			var center = caret.Size / 2;
			var dir = expanded ? -1f : 1f; // points up when open, down when shut
			caret.DrawPolyline(new[] { center + new Vector2(-4, -2 * dir), center + new Vector2(0, 2 * dir), center + new Vector2(4, -2 * dir) }, BoardView.Muted, 1.5f, true);
		};
		// The caret's centre depends on its size, so every resize must trigger a redraw.
		caret.Resized += caret.QueueRedraw;
		return button;
	}

	// The primary call to action: a full-width, upper-case button.
	internal static Button GoldButton(Node parent, string text, Action action, bool disabled = false)
	{
		var button = Ui.Style(Button(parent, text.ToUpper(), action, disabled), Ui.Tone.Primary, padding: 5, horizontal: 14, vertical: 6);
		button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		// A minimum height of 44 keeps the button a comfortable touch target whatever the text is.
		button.CustomMinimumSize = new Vector2(0, 44);
		button.AddThemeFontOverride("font", Ui.Face(700, 82, letters: 1));
		button.AddThemeFontSizeOverride("font_size", 14);
		return button;
	}

	// A vector icon in a square button, from the glyph set when it has one.
	internal static Button IconButton(Node parent, string icon, string description, Action action)
	{
		// A glyph of that name delegates to Ui.GlyphButton at 36 units with an 18-unit icon.
		// Otherwise the icon is loaded from the Assets/UI root and styled by hand below.
		if (ResourceLoader.Exists("res://Assets/UI/Glyphs/" + icon + ".svg"))
			return Ui.GlyphButton(parent, icon, description, action, Ui.Tone.Secondary, 36, 18);
		var button = Ui.Style(Button(parent, "", action), Ui.Tone.Secondary, padding: 5, horizontal: 0, vertical: 0);
		button.Icon = GD.Load<Texture2D>("res://Assets/UI/" + icon + ".svg");
		button.ExpandIcon = true;
		button.IconAlignment = HorizontalAlignment.Center;
		button.VerticalIconAlignment = VerticalAlignment.Center;
		button.AddThemeConstantOverride("icon_max_width", 18);
		button.AddThemeConstantOverride("h_separation", 0);
		button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
		button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		// All four icon states get white, so the icon's colour does not change with hover, press
		// or focus.
		foreach (var name in new[] { "icon_normal_color", "icon_hover_color", "icon_pressed_color", "icon_focus_color" })
			button.AddThemeColorOverride(name, Colors.White);
		// Both the minimum and the current size are set, so the button is square at 36 before any
		// container lays it out.
		button.CustomMinimumSize = new Vector2(36, 36);
		button.Size = new Vector2(36, 36);
		button.TooltipText = description;
		return button;
	}

	void BuildInterface()
	{
		// The CanvasLayer draws the interface apart from the Node2D's canvas transform. Children
		// added later draw on top, so the hover tooltip added last covers everything else here.
		var layer = new CanvasLayer();
		AddChild(layer);
		_ui = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
		layer.AddChild(_ui);
		// The theme is set on the root so every control below inherits it.
		_ui.Theme = Ui.BuildTheme();
		_menuChart = Picture(_ui, "res://Assets/UI/menu-chart.svg", Vector2.Zero);
		_menuChart.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
		_selectionBackdrop = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		_selectionBackdrop.AddThemeStyleboxOverride("panel", PanelStyle("10232cea", padding: 0));
		_ui.AddChild(_selectionBackdrop);
		_brand = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
		_ui.AddChild(_brand);

		// The HUD starts hidden; SetSurface shows it only for the game screen.
		_hud = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
		_ui.AddChild(_hud);
		_hudMultiplayer = new VBoxContainer { Visible = false };
		_hudMultiplayer.AddThemeConstantOverride("separation", 8);
		_ui.AddChild(_hudMultiplayer);

		// The command shell holds a scrolling _panel (ExpandFill, so it takes the spare height)
		// plus a footer outside that scroll.
		_shell = new PanelContainer { Name = "CommandPanel" };
		_ui.AddChild(_shell);
		var shellOuter = new VBoxContainer();
		_shell.AddChild(shellOuter);
		var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		shellOuter.AddChild(scroll);
		_panel = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_panel.AddThemeConstantOverride("separation", 8);
		scroll.AddChild(_panel);
		// Pinned below the scroll area: the timeline scrolls its list, never the drag slider.
		_shellFooter = new VBoxContainer();
		shellOuter.AddChild(_shellFooter);
		_bottom = new HFlowContainer();
		_bottom.AddThemeConstantOverride("h_separation", 8);
		_ui.AddChild(_bottom);
		_selectionHeader = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
		_ui.AddChild(_selectionHeader);

		// Follows the same pattern as the shell: scrolled content in _feature, with
		// _featureActions kept below the scroll.
		_featureShell = new PanelContainer();
		_featureShell.AddThemeStyleboxOverride("panel", PanelStyle("0b1c24f2", padding: 12));
		_ui.AddChild(_featureShell);
		var featureOuter = new VBoxContainer();
		_featureShell.AddChild(featureOuter);
		var featureScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		featureOuter.AddChild(featureScroll);
		_feature = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_feature.AddThemeConstantOverride("separation", 12);
		featureScroll.AddChild(_feature);
		_featureActions = new VBoxContainer();
		featureOuter.AddChild(_featureActions);

		_notice = new Label { Modulate = BoardView.Gold, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = Control.MouseFilterEnum.Ignore };
		_notice.AddThemeFontSizeOverride("font_size", 12);
		_ui.AddChild(_notice);

		// The tile hover label: what this point of the map is standing on, under the cursor.
		_hover = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
		_hover.AddThemeStyleboxOverride("panel", Ui.Chamfer(Ui.Plate, radius: 5, padding: 14, vertical: 8));
		_ui.AddChild(_hover);
		_hoverRow = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
		_hover.AddChild(_hoverRow);
		// Repositions the tooltip whenever its content changes size.
		_hover.Resized += PositionTooltip;
		BuildTitleBackdrop();
		BuildCoach();
		// Runs only after every field is assigned; Layout returns early until _shell exists.
		Layout();
	}

	void SetSurface(string screen)
	{
		// Called before _screen changes, so it sees the outgoing screen still recorded.
		ControllerSurfaceChanging(screen);
		var previous = _screen;
		_screen = screen;
		_hud.Visible = _hudMultiplayer.Visible = screen == "game";
		_shell.Visible = screen != "game" && screen != "editor";
		// Restores the default separation in case a page changed it.
		_panel.AddThemeConstantOverride("separation", 8);
		if (_editor != null) _editor.Visible = screen == "editor";
		_board.SetCursorActive(screen == "game", Viewer);
		// The property pattern is false when Current or its Tutorial is null, so the coach shows
		// only for an unfinished tutorial.
		if (_coach != null) _coach.Visible = screen == "game" && Current?.Tutorial is { Completed: false };
		_layoutFrames = 4; // anchors settle a frame late; re-layout then
		// The timeline swaps the scroll out for the footer; the next two lines undo any scroll
		// mode or vertical fill that a page left behind.
		_shellFooter.Visible = screen == "timeline";
		var scroll = _panel.GetParent<ScrollContainer>();
		scroll.Visible = screen != "timeline";
		scroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
		_panel.SizeFlagsVertical = Control.SizeFlags.Fill;
		_menuChart.Visible = screen == "menu";
		_brand.Visible = screen == "menu";
		_bottom.Visible = screen == "menu";
		_selectionHeader.Visible = screen is "atlas" or "generator" or "training" or "multiplayer" or "settings" or "room";
		// The settings and lobby screens draw their own card, which would double up on top of this.
		_selectionBackdrop.Visible = _selectionHeader.Visible && screen != "settings" && screen != "room";
		_featureShell.Visible = screen is "atlas" or "generator";
		// The tooltip shows only in game, with a hovered tile and the desktop form.
		_hover.Visible = screen == "game" && _hoveredTile != null && Form == HudForm.Desktop;
		// The listed screens get a transparent, borderless shell; every other screen gets a filled
		// card with padding 20, which the next two cases may override.
		_shell.AddThemeStyleboxOverride("panel", screen is "menu" or "game" or "atlas" or "generator" or "training" or "settings" or "multiplayer" ? PanelStyle("00000000", padding: 0, border: false) : PanelStyle("10232cf2", padding: 20));
		// The timeline's side rail keeps a card of its own.
		if (screen == "timeline") _shell.AddThemeStyleboxOverride("panel", PanelStyle("10232cf2"));
		// The settings card wears the plate, with an inset that grows with the width.
		if (screen == "settings")
		{
			// Widths up to 800 get 22. Wider ones get 5% clamped to 25..52, so 900 gives 45 and
			// 1280 gives 52.
			var inset = UiSize.X <= 800 ? 22 : Mathf.RoundToInt(Mathf.Clamp(UiSize.X * 0.05f, 25, 52));
			_shell.AddThemeStyleboxOverride("panel", Ui.Chamfer(Ui.Plate, radius: 8, padding: inset, vertical: inset));
		}
		// The notice is cleared only on a real change of screen, so re-entering the same screen
		// keeps its message.
		if (previous != screen) _notice.Text = "";
		Layout();
	}

	void Layout()
	{
		// Guards calls that arrive before BuildInterface has run.
		if (_shell == null) return;
		var scale = InterfaceScale;
		// Font oversampling is reset only when the scale actually changes.
		if (!Mathf.IsEqualApprox(_fontRenderScale, scale))
		{
			Ui.Saira.Oversampling = scale;
			_fontRenderScale = scale;
		}
		var safeRect = SafeArea.For(GetViewport());
		// _ui sits at the safe-area origin and is scaled, so every position below is in unscaled
		// interface units.
		_ui.Position = safeRect.Position;
		_ui.Scale = Vector2.One * InterfaceScale;
		_ui.Size = UiSize;
		_board.InterfaceScale = InterfaceScale;
		_board.FocusOwner = Viewer;
		var size = UiSize;
		var phone = size.X <= 620;
		var small = size.X <= 760;
		switch (_screen)
		{
			// These screens place their content in LayoutTitle and LayoutHud after the switch.
			case "menu" or "game":
				break;
			case "timeline":
				// Narrow means a portrait phone; the rail then docks along the bottom instead of
				// the left.
				var narrow = size.X <= 620 && size.X < size.Y;
				_shell.Size = new Vector2(narrow ? size.X - 20 : Mathf.Min(320, size.X * 0.42f), 0);
				_shell.Position = new Vector2(narrow ? 10 : 18, narrow ? size.Y - _shell.Size.Y - 10 : 18);
				// The board area lies above the rail when narrow and to its right otherwise, at
				// least 80 on each side. At 1280x720 the rail is 320 wide at (18,18), giving an
				// area at x 354 that is 910 wide and 688 tall.
				var area = narrow
					? new Rect2(12, 12, size.X - 24, Mathf.Max(80, _shell.Position.Y - 24))
					: new Rect2(_shell.Position.X + _shell.Size.X + 16, 16, Mathf.Max(80, size.X - _shell.Size.X - 50), Mathf.Max(80, size.Y - 32));
				// The board is refit only when its area moves, since Layout runs repeatedly.
				if (_board.TimewarpArea != area) { _board.TimewarpArea = area; _board.Fit(); }
				break;
			case "atlas" or "generator" or "training":
				// Wide layout: a 145-unit header, then the shell from x 52 with the 360-wide
				// feature column ending 52 from the right. The shell width X-504 leaves a 40-unit
				// gap between the two.
				_selectionBackdrop.Position = new Vector2(26, 26); _selectionBackdrop.Size = size - new Vector2(52, 52);
				_selectionHeader.Position = new Vector2(phone ? 2 : 26, phone ? 10 : 26); _selectionHeader.Size = new Vector2(phone ? size.X - 4 : size.X - 52, 145);
				_shell.Position = new Vector2(52, 194); _shell.Size = new Vector2(size.X <= 760 ? size.X - 104 : size.X - 504, size.Y - 246);
				_featureShell.Position = new Vector2(size.X - 412, 194);
				_featureShell.Size = new Vector2(360, size.Y - 246);
				// Narrow widths stack the feature shell 8 units below the shell. A 700x900
				// training view gets a shell (900-222)*0.3 = 203.4 tall before the training
				// override.
				if (small)
				{
					_selectionBackdrop.Position = new Vector2(12, 12); _selectionBackdrop.Size = size - new Vector2(24, 24);
					_shell.Position = new Vector2(28, 164); _shell.Size = new Vector2(size.X - 56, _screen == "atlas" ? size.Y - 435 : (size.Y - 222) * .3f);
					_featureShell.Position = new Vector2(28, 172 + _shell.Size.Y); _featureShell.Size = new Vector2(size.X - 56, size.Y - _featureShell.Position.Y - 28);
				}
				if (_screen == "generator" && small && !CompactLandscape) // mirror the side-by-side proportion: editor on top, commands below
				{
					// The editor height is capped at 320 or 38% of the height, and the commands
					// take the rest.
					_shell.Size = new Vector2(size.X - 56, Mathf.Min(320, size.Y * .38f));
					_featureShell.Position = new Vector2(28, 172 + _shell.Size.Y);
					_featureShell.Size = new Vector2(size.X - 56, size.Y - _featureShell.Position.Y - 28);
				}
				// The whole training screen is the board now: the scroll fills below the header.
				if (_screen == "training") _shell.Size = size.X <= 760 ? new Vector2(size.X - 56, size.Y - 192) : new Vector2(size.X - 104, size.Y - 246);
				break;
			case "room":
				LayoutLobby(size);
				break;
			case "multiplayer":
				{
					// The card is at most 1160 wide and centred, with 24 units above and below.
					var multiplayerWidth = Mathf.Min(1160, size.X - 32);
					_shell.Position = new Vector2((size.X - multiplayerWidth) / 2, 24);
					_shell.Size = new Vector2(multiplayerWidth, size.Y - 48);
					// The columns' width is only known now.
					if (_multiplayerColumns != null && GodotObject.IsInstanceValid(_multiplayerColumns))
						_multiplayerColumns.Columns = size.X >= 1050 ? 2 : 1;
					break;
				}
			default:
				// Other screens get a centred column at most 560 wide, starting at 8% of the
				// height. At 1280x720 that is x 360, y 57.6 and height 604.8.
				_shell.Position = new Vector2(Mathf.Max(12, (size.X - Mathf.Min(560, size.X - 24)) * .5f), Mathf.Max(20, size.Y * .08f));
				_shell.Size = new Vector2(Mathf.Min(560, size.X - 24), size.Y - Mathf.Max(40, size.Y * .16f));
				break;
		}
		// A short landscape view overrides the cases above: a 48-unit header and two equal
		// columns. At 960x540, half is 444, so the shell sits at x 24 and the feature shell at x
		// 492, each 444 wide.
		if (CompactLandscape && _screen is "atlas" or "generator" or "training")
		{
			_selectionBackdrop.Position = new Vector2(12, 12); _selectionBackdrop.Size = size - new Vector2(24, 24);
			_selectionHeader.Position = new Vector2(12, 12); _selectionHeader.Size = new Vector2(size.X - 24, 48);
			var half = (size.X - 72) * .5f;
			_shell.Position = new Vector2(24, 70); _shell.Size = new Vector2(half, size.Y - 94);
			_featureShell.Position = new Vector2(48 + half, 70); _featureShell.Size = new Vector2(size.X - half - 72, size.Y - 94);
			if (_screen == "training") _shell.Size = new Vector2(size.X - 48, size.Y - 94);
		}
		if (_screen == "settings")
		{
			// Widths up to 800 use a margin of 16; wider ones use 5% clamped to 22..80.
			var margin = size.X <= 800 ? 16 : Mathf.Clamp(size.X * 0.05f, 22, 80);
			var insets = SafeInsets();
			// Whatever the top safe inset does not already cover is made up to 16, plus a gap of 4
			// or 10. With inset 0 at width 1280 that gives 26; with inset 30 it gives 10.
			var top = Mathf.Max(16, insets.Top) - insets.Top + (size.X <= 800 ? 4 : 10);
			_selectionHeader.Position = new Vector2(margin, top);
			_selectionHeader.Size = new Vector2(size.X - margin * 2, 40);
			var outerWidth = Mathf.Min(660, size.X - margin * 2);
			var outerTop = top + 40 + (CompactLandscape ? 10 : 22);
			// Fold the plate's own padding into the height, or its rules come up short of the copy.
			var plate = _shell.GetThemeStylebox("panel").GetMinimumSize().Y;
			_shell.Position = new Vector2((size.X - outerWidth) / 2, outerTop);
			// The card's height follows its content plus the plate's padding, capped by the room
			// left below it and never under 120.
			_shell.Size = new Vector2(outerWidth, Mathf.Min(_panel.GetCombinedMinimumSize().Y + plate, Mathf.Max(120, size.Y - outerTop - 16)));
		}
		else if (_screen == "multiplayer")
		{
			var pad = size.X <= 760 ? 12 : 26;
			var header = CompactLandscape ? 48 : 145;
			_selectionBackdrop.Position = new Vector2(pad, pad); _selectionBackdrop.Size = size - Vector2.One * pad * 2;
			var headerSize = new Vector2(size.X - pad * 2, header);
			var relaid = _selectionHeader.Size != headerSize; // Layout runs every frame; only fit on change
			_selectionHeader.Position = new Vector2(pad, pad); _selectionHeader.Size = headerSize;
			// A card with an inset from its backdrop and a gap under its header.
			var inset = _screen == "settings" ? Mathf.Clamp(size.X * 0.03f, 12, 48) : 0;
			// The shell sits 12 units inside the backdrop and 12 below the header.
			_shell.Position = new Vector2(pad + 12 + inset, pad + header + 12);
			_shell.Size = new Vector2(size.X - pad * 2 - 24 - inset * 2, Mathf.Max(80, size.Y - _shell.Position.Y - pad - 12));
			if (relaid) { if (_screen == "settings") SettingsHeader(); else SelectionHeader(Loc.T("godot.game.menu.multiplayer.title"), Loc.T("godot.game.multiplayer.description")); }
		}
		// These run for every screen, after the per-screen placement.
		LayoutTitle();
		// The notice sits 110 above the bottom. On a phone it spans the width less 20; otherwise
		// it starts at 330 and is X-610 wide, never under 120.
		_notice.Position = new Vector2(phone ? 10 : 330, size.Y - 110);
		_notice.Size = new Vector2(Mathf.Max(120, size.X - (phone ? 20 : 610)), 60);
		LayoutCoach();
		LayoutHud();
		LayoutTooltip();
	}

	void RefreshResponsiveLayout()
	{
		var size = UiSize;
		var width = size.X;
		// Width bands 0..5 are offset by 10 per form value, so the bucket changes with either the
		// width band or the HUD form. With form 0, a width of 700 falls in bucket 2.
		var bucket = (width <= 420 ? 0 : width <= 620 ? 1 : width <= 760 ? 2 : width <= 900 ? 3 : width <= 1100 ? 4 : 5) + 10 * (int)Form;
		Layout();
		if (bucket != _responsiveBucket)
		{
			_responsiveBucket = bucket;
			// Rebuild the active page so controls switch between compact and full-control layouts.
			switch (_screen)
			{
			case "menu": ShowMenu(); break;
			case "game": ShowCommands(); break;
			case "atlas": ShowAtlas(); break;
			case "generator": ShowGenerator(); break;
			case "timeline": DrawTimeline(); break;
			case "training": ShowTraining(); break;
			}
		}
		else if (_screen == "menu") Brand(true);
		// The board is refit on every refresh while it is visible.
		if (_board.Visible) _board.Fit();
	}
}
