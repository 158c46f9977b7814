/*
 * Builds several screens of the game shell: a map generator whose option controls feed a debounced
 * preview, a save dialog for an exported map, a grid of training lessons, a one-off map preview,
 * and the timewarp footer for choosing a past moment of the running session. The timewarp members
 * share fields. RefreshTimewarp filters the session's moments into _timewarpMoments and calls
 * DrawTimeline, which builds the footer controls and stores them in fields. UpdateTimewarpControls
 * later brings those controls in line with the current timeline index, the playback flag and the
 * charge state. OfferCharge adds a charge, either banked or after an ad callback, and then redraws
 * the footer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main : Node2D
{
	private void ShowGenerator()
	{
		SetSurface("generator");
		Clear(_panel);
		Clear(_feature);
		Clear(_featureActions);
		_board.Visible = false;
		SelectionHeader(Loc.T("godot.game.generator.title"), Loc.T("godot.game.generator.description"), null);
		var seedRow = new HBoxContainer();
		_feature.AddChild(seedRow);
		// A "--seed=value" user argument wins, and [7..] drops the seven characters of "--seed=".
		// Otherwise the first eight hex digits of a fresh Guid become the seed, such as
		// "3f9a0c1b".
		var startSeed = Array.Find(OS.GetCmdlineUserArgs(), a => a.StartsWith("--seed="))?[7..] ?? Guid.NewGuid().ToString("N")[..8];
		var seed = Entry(seedRow, startSeed, Loc.T("godot.game.generator.seed"));
		seed.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		seed.MaxLength = 64;
		Button(seedRow, Loc.T("godot.game.generator.reroll"), () => { seed.Text = Guid.NewGuid().ToString("N")[..8]; RefreshGeneratorPreview(); }, false);
		Label(_feature, Loc.T("godot.game.generator.size"), 10);
		var sizes = new OptionButton();
		var sizeValues = new[] { "small", "medium", "large" };
		foreach (var size in sizeValues)
			sizes.AddItem(Loc.T("godot.game.generator.size." + size));
		// Index 1 of sizeValues selects "medium" as the default.
		sizes.Selected = 1;
		_feature.AddChild(sizes);
		var grid = new GridContainer { Columns = 2 };
		_feature.AddChild(grid);
		Label(grid, Loc.T("godot.game.generator.commanders"), 10);
		var players = new SpinBox { MinValue = 2, MaxValue = 16, Value = 4, Step = 1 };
		grid.AddChild(players);
		Label(grid, Loc.T("godot.game.generator.nebula_density"), 10);
		// The default density comes from a fresh GameOptions, and it moves in steps of 2 within 0
		// to 24.
		var forests = new SpinBox { MinValue = 0, MaxValue = 24, Value = new GameOptions().ForestPercent, Step = 2 };
		grid.AddChild(forests);
		Label(grid, Loc.T("godot.game.generator.colonies_per_commander"), 10);
		var towns = new SpinBox { MinValue = 1, MaxValue = 3, Value = 1, Step = 1 };
		grid.AddChild(towns);
		var scattered = new CheckButton { Text = Loc.T("godot.game.generator.scattered"), ButtonPressed = true };
		_feature.AddChild(scattered);
		var storms = new CheckButton { Text = Loc.T("godot.game.generator.storms"), ButtonPressed = true, TooltipText = Loc.T("godot.game.generator.storms_tip") };
		_feature.AddChild(storms);
		var harvesters = new CheckButton { Text = Loc.T("godot.game.generator.harvesters"), ButtonPressed = true, TooltipText = Loc.T("godot.game.generator.harvesters_tip") };
		_feature.AddChild(harvesters);
		var cargo = new CheckButton { Text = Loc.T("godot.game.generator.cargo"), ButtonPressed = true, TooltipText = Loc.T("godot.game.generator.cargo_tip") };
		_feature.AddChild(cargo);
		var voidRaids = new CheckButton { Text = Loc.T("godot.game.generator.void_raids"), ButtonPressed = true, TooltipText = Loc.T("godot.game.generator.void_raids_tip") };
		_feature.AddChild(voidRaids);
		DifficultyChoice(_feature);
		// The minimum height follows the shell height, minus 95 when the UI is at most 760 wide
		// and minus 110 otherwise, and never falls below 100. A wide shell 600 tall gives 490.
		var stage = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, CustomMinimumSize = new Vector2(0, Mathf.Max(100, UiSize.X <= 760f ? _shell.Size.Y - 95 : _shell.Size.Y - 110)), MouseFilter = Control.MouseFilterEnum.Ignore };
		_panel.AddChild(stage);
		// The board is drawn into a fixed 700x400 transparent viewport, and the stage shows that
		// texture scaled with its Scale stretch mode.
		var viewport = new SubViewport { TransparentBg = true, Size = new Vector2I(700, 400), RenderTargetUpdateMode = SubViewport.UpdateMode.Once };
		stage.AddChild(viewport);
		stage.Texture = viewport.GetTexture();
		var mapBoard = new BoardView();
		viewport.AddChild(mapBoard);
		// On every stage resize the viewport returns to 700x400 and the board to scale 1, so only
		// the TextureRect's stretching adapts to the new size.
		void FitBoard()
		{
			viewport.Size = new Vector2I(700, 400);
			mapBoard.Scale = Vector2.One;
		}
		stage.Resized += FitBoard;
		Label? caption = null, stats = null;
		caption = Label(_panel, "", 17);
		stats = Label(_panel, "", 10); stats.Modulate = BoardView.Muted;
		// One-shot 0.22 s timer that collapses bursts of option changes into a single preview
		// refresh.
		var debounce = new Timer { WaitTime = .22, OneShot = true };
		_feature.AddChild(debounce);
		// The preview is GeneratorScope's (Main.ScreenScopes.cs): it reads the options from these controls and redraws the board.
		var scope = new GeneratorScope { seed = seed, sizes = sizes, sizeValues = sizeValues, players = players, forests = forests, towns = towns, scattered = scattered, storms = storms, harvesters = harvesters, cargo = cargo, voidRaids = voidRaids, viewport = viewport, stage = stage, owner = this, mapBoard = mapBoard, caption = caption, stats = stats, debounce = debounce };
		void Refresh() => scope.RefreshPreviewGuarded();
		debounce.Timeout += Refresh;
		// Restarting the timer on each change means only the last change in a burst fires Refresh,
		// 0.22 s after it.
		void Trigger() { debounce.Stop(); debounce.Start(); }
		seed.TextChanged += _ => Trigger();
		sizes.ItemSelected += _ => Trigger();
		players.ValueChanged += _ => Trigger();
		forests.ValueChanged += _ => Trigger();
		towns.ValueChanged += _ => Trigger();
		scattered.Toggled += _ => Trigger();
		storms.Toggled += _ => Trigger();
		harvesters.Toggled += _ => Trigger();
		cargo.Toggled += _ => Trigger();
		voidRaids.Toggled += _ => Trigger();
		GoldButton(_featureActions, Loc.T("godot.game.generator.engage"), scope.StartGame, false);
		var exchange = new HBoxContainer();
		_featureActions.AddChild(exchange);
		_generatorExport = scope.ExportText;
		FlatButton(exchange, Loc.T("godot.game.generator.copy"), scope.CopyExport, 10);
		FlatButton(exchange, Loc.T("godot.game.generator.export"), scope.SaveExport, 10);
		// Deferred calls run after this method returns, so _generatorPreview is already set when
		// the first preview is requested.
		CallDeferred(MethodName.RefreshGeneratorPreview);
		_generatorPreview = Refresh;
	}

	private void ExportMap(GameOptions options)
	{
		// The export text is produced before the dialog opens, so it reflects the options as they
		// were at call time.
		var source = MapExchange.Export(options);
		// The file name suggestion keeps only ASCII letters, digits and hyphens from the seed, at
		// most 40, so seed "my map!" suggests "selmeza-mymap.conqmap.json".
		var suggested = new string(options.Seed.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').Take(40).ToArray());
		// The native file dialog is used unless a controller is active.
		var dialog = new FileDialog { FileMode = FileDialog.FileModeEnum.SaveFile, Access = FileDialog.AccessEnum.Filesystem, Filters = new[] { Loc.T("godot.game.generator.export_filter") }, CurrentFile = $"selmeza-{suggested}.conqmap.json", UseNativeDialog = !_controllerActive, Theme = _ui.Theme };
		_ui.AddChild(dialog);
		dialog.FileSelected += path =>
		{
			// The "exported" notice comes after WriteAllText inside the same Guard call, so it is
			// shown only if the write returned.
			Guard(() => { File.WriteAllText(path, source); Notify(Loc.T("godot.game.generator.exported")); });
			dialog.QueueFree();
		};
		dialog.Canceled += dialog.QueueFree;
		dialog.PopupCenteredRatio(0.75f);
	}

	/// <summary>
	/// Does nothing until ShowGenerator has stored a preview delegate.
	/// </summary>
	private void RefreshGeneratorPreview() => _generatorPreview?.Invoke();

	private void ShowTraining()
	{
		_board.Visible = false;
		SetSurface("training");
		Clear(_panel);
		SelectionHeader(Loc.T("godot.game.training.title"), Loc.T("godot.game.training.description"), null);
		// Column count follows UI width: above 1100 gives 3, above 760 gives 2, otherwise 1. A
		// width of 900 gives 2 columns.
		var grid = new GridContainer { Columns = UiSize.X > 1100 ? 3 : UiSize.X > 760 ? 2 : 1 };
		grid.AddThemeConstantOverride("h_separation", 16); grid.AddThemeConstantOverride("v_separation", 16);
		_panel.AddChild(grid);
		int mission = 0;
		foreach (var lesson in Tutorials.Lessons)
		{
			var card = Card(grid, 18); card.GetParent<Control>().SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			// Missions are numbered from 1 and padded to two digits, so the first card reads "01".
			Label(card, Loc.T("godot.game.training.mission", (++mission).ToString("00")), 9).Modulate = BoardView.Gold;
			Label(card, lesson.Name, 24).AddThemeFontOverride("font", Serif);
			Label(card, lesson.Topic, 12);
			Label(card, lesson.Summary, 11).Modulate = BoardView.Muted;
			// Completed lessons offer replay instead of begin. Either way the lesson Id serves as
			// both map and seed.
			GoldButton(card, Loc.T(_prefs.CompletedTutorials.Contains(lesson.Id) ? "godot.game.training.replay" : "godot.game.training.begin"), () => Start(new GameOptions { Map = lesson.Id, Seed = lesson.Id }, false));
		}
	}

	private void PreviewMap(GameOptions options, string title, string description)
	{
		Guard(() =>
		{
			Heading(title, description);
			// A session is created only to read its starting state for the board and the tile and
			// player counts.
			var preview = GameEngine.CreateSession(options, false).State;
			_board.Visible = true;
			_board.ShowPosition(CoreSession.Present(preview, null), true, false);
			_board.Mark(null, Array.Empty<string>(), false, null, null, null);
			Label(_panel, Loc.T("godot.game.generator.stats", preview.Tiles.Count, preview.Players.Count), 13);
			GoldButton(_panel, Loc.T("godot.game.preview.engage"), () => Start(options, false));
			Button(_panel, Loc.T("godot.game.preview.back"), ShowAtlas);
		});
	}

	/// <summary>
	/// Position of the current timeline index within the filtered moments, or -1 when the index is
	/// not among them.
	/// </summary>
	private int TimewarpOrdinal => _timewarpMoments.FindIndex(m => m.Index == _timelineIndex);

	/// <summary>
	/// Keeps resumable moments, plus moments that need a charge when monetization is gated, so
	/// those appear but can be blocked.
	/// </summary>
	private List<TimelineMoment> TimewarpMoments() => TimelineMoment.Of(_local.Session!)
		.Where(m => m.CanResume || (_monetization.Gated && m.NeedsCharge))
		.ToList();

	/// <summary>
	/// False when the current index has no listed moment, or when monetization is not gated.
	/// </summary>
	private bool TimewarpBlocked => _monetization.Gated && _timewarpMoments.Find(m => m.Index == _timelineIndex)?.NeedsCharge == true;

	private void RefreshTimewarp()
	{
		// Skips the work unless timeline mode is on and a session exists.
		if (!_timeline || _local.Session is null) return;
		_timewarpMoments = TimewarpMoments();
		DrawTimeline();
	}

	private void OfferCharge()
	{
		// While an ad is showing, further requests are ignored.
		if (_chargePending) return;
		// A successful Spend adds a banked charge right away without an ad.
		if (_monetization.Spend())
		{
			_local.AddCharge("banked");
			RefreshTimewarp();
			return;
		}
		// RequireAge receives this method as its continuation; a false result ends this call.
		if (!RequireAge(OfferCharge)) return;
		if (!_monetization.CanWatchAd)
		{
			// With no ad available, adults get a notice and the footer is redrawn unchanged.
			if (_prefs.AgeBand == "adult") Notify(Loc.T("age.optional_pending"));
			RefreshTimewarp();
			return;
		}
		// Setting the pending flag before the ad shows disables resume through
		// UpdateTimewarpControls and makes repeat calls return early.
		_chargePending = true;
		UpdateTimewarpControls();
		_monetization.Ads.Show(ok =>
		{
			// The callback clears the flag, adds a charge only on success, and redraws only if the
			// timeline is still open.
			_chargePending = false;
			if (ok) Guard(() => _local.AddCharge("ad"));
			if (_timeline) RefreshTimewarp();
		});
	}

	private void StepTimewarp(int direction)
	{
		_playing = false;
		if (_timewarpMoments.Count is 0) return;
		// Movement is clamped to the list. With 5 moments at ordinal 4, +1 stays at 4. From -1 (no
		// listed moment), either direction lands on ordinal 0.
		Seek(_timewarpMoments[Math.Clamp(TimewarpOrdinal + direction, 0, _timewarpMoments.Count - 1)].Index);
	}

	private void ToggleTimewarpPlayback()
	{
		// Playback needs at least two moments.
		if (_timewarpMoments.Count < 2) return;
		_playing = !_playing; _playTime = 0;
		// Starting play from the last moment jumps back to the first, so playback has somewhere to
		// go.
		if (_playing && TimewarpOrdinal == _timewarpMoments.Count - 1) Seek(_timewarpMoments[0].Index);
		UpdateTimewarpControls();
	}

	private void DrawTimeline()
	{
		SetSurface("timeline");
		Clear(_panel);
		Clear(_shellFooter);
		_shellFooter.AddThemeConstantOverride("separation", 8);
		var top = new HBoxContainer(); _shellFooter.AddChild(top);
		Label(top, Loc.T(Watching ? "godot.game.replay" : "godot.game.common.timewarp"), 28).AddThemeFontOverride("font", Serif);
		((Control)top.GetChild(0)).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		IconButton(top, "X", Loc.T(Watching ? "godot.game.common.main_menu" : "godot.game.timewarp.keep_present"), () => LeaveTimeline());
		var transport = new HBoxContainer(); _shellFooter.AddChild(transport);
		var chargesLeft = _local.Session!.Rewind.LivesLeft;
		if (!Watching)
		{
			// The banked-charges wording is used only when gated and at least one charge is
			// banked.
			var bank = Label(transport, _monetization.Gated && _monetization.Banked > 0 ? Loc.Plural("godot.game.timewarp.charges_banked", chargesLeft, _monetization.Banked) : Loc.Plural("godot.game.timewarp.charges", chargesLeft));
			bank.Modulate = BoardView.Gold;
			bank.AutowrapMode = TextServer.AutowrapMode.Off;
		}
		_timewarpCounter = Label(transport, ""); _timewarpCounter.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; _timewarpCounter.HorizontalAlignment = HorizontalAlignment.Right;
		var speed = new OptionButton { TooltipText = Loc.T("godot.game.timewarp.speed") };
		foreach (var value in new[] { "slow", "normal", "fast" }) speed.AddItem(Loc.T("godot.game.timewarp.speed." + value));
		// Pace maps to the option list: above 1.5 selects slow, below 0.5 selects fast, anything
		// else selects normal. The handler below writes 2.0, 1.1 or 0.4, and each of those selects
		// the same item again.
		speed.Selected = _playPace > 1.5 ? 0 : _playPace < .5 ? 2 : 1; transport.AddChild(speed);
		speed.ItemSelected += i => _playPace = i == 0 ? 2.0 : i == 2 ? .4 : 1.1;
		_timewarpChoice = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 42), FitToLongestItem = false, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, TooltipText = Loc.T("godot.game.timewarp.choose") };
		_shellFooter.AddChild(_timewarpChoice);
		foreach (var moment in _timewarpMoments) _timewarpChoice.AddItem(Loc.T("godot.game.timewarp.moment", moment.Round, moment.Label));
		// The placeholder item appears only when the list is empty. UpdateTimewarpControls then
		// disables the choice, so item indices otherwise match _timewarpMoments.
		if (_timewarpMoments.Count == 0) _timewarpChoice.AddItem(Loc.T("godot.game.timewarp.none"));
		_timewarpChoice.ItemSelected += i => { _playing = false; Seek(_timewarpMoments[(int)i].Index); };
		var play = new HBoxContainer(); _shellFooter.AddChild(play);
		_timewarpPrevious = Button(play, "←", () => StepTimewarp(-1)); _timewarpPrevious.CustomMinimumSize = new Vector2(44, 44); _timewarpPrevious.TooltipText = Loc.T("godot.game.timewarp.previous");
		// Max is never below 0, even with no moments.
		_timewarpSlider = new HSlider { MinValue = 0, MaxValue = Math.Max(0, _timewarpMoments.Count - 1), Step = 1, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 44), TooltipText = Loc.T("godot.game.timewarp.position") };
		play.AddChild(_timewarpSlider);
		_timewarpSlider.ValueChanged += value => { _playing = false; if (_timewarpMoments.Count > 0) Seek(_timewarpMoments[(int)value].Index); };
		_timewarpNext = Button(play, "→", () => StepTimewarp(1)); _timewarpNext.CustomMinimumSize = new Vector2(44, 44); _timewarpNext.TooltipText = Loc.T("godot.game.timewarp.next");
		var actions = new HBoxContainer(); _shellFooter.AddChild(actions);
		_timewarpPlay = Button(actions, Loc.T("godot.game.timewarp.play"), ToggleTimewarpPlayback); _timewarpPlay.CustomMinimumSize = new Vector2(64, 44);
		_timewarpResume = GoldButton(actions, Loc.T("godot.game.timewarp.resume_here"), () => Guard(() =>
		{
			// When the moment needs a charge that is not available, the button asks for a charge
			// instead of restoring.
			if (TimewarpBlocked) { OfferCharge(); return; }
			// Restoring the current index replaces the game state, so the selection and province
			// are cleared before returning to play.
			_playing = false; _local.Restore(_timelineIndex); _selected = null; _province = null; EnterGame();
		}));
		_timewarpResume.AddThemeFontSizeOverride("font_size", 12);
		_timewarpStatus = Label(_shellFooter, ""); _timewarpStatus.Modulate = BoardView.Muted;
		UpdateTimewarpControls();
		_board.Mark(null, Array.Empty<string>(), false, null, null, null);
		Layout();
	}

	private void UpdateTimewarpControls()
	{
		// Controls may not be built yet or may already be freed after leaving the timeline.
		if (_timewarpSlider is null || !GodotObject.IsInstanceValid(_timewarpSlider)) return;
		var ordinal = TimewarpOrdinal; var moment = ordinal >= 0 ? _timewarpMoments[ordinal] : null;
		// Setting the value without a signal keeps this sync from firing ValueChanged, which would
		// stop playback and seek again.
		_timewarpSlider.SetValueNoSignal(Math.Max(0, ordinal));
		_timewarpSlider.Editable = _timewarpMoments.Count > 1;
		_timewarpChoice.Disabled = _timewarpMoments.Count == 0;
		_timewarpChoice.Select(Math.Max(0, ordinal));
		_timewarpPrevious.Disabled = ordinal <= 0;
		// Next is disabled at the present (-1) and at the last moment.
		_timewarpNext.Disabled = ordinal < 0 || ordinal >= _timewarpMoments.Count - 1;
		_timewarpPlay.Disabled = _timewarpMoments.Count < 2;
		_timewarpPlay.Text = Loc.T(_playing ? "godot.game.timewarp.pause" : "godot.game.timewarp.play");
		var blocked = TimewarpBlocked;
		bool offerable = _monetization.Banked > 0 || _monetization.CanOfferAd;
		// Resume is disabled with no moment, during playback, while an ad is pending, or when
		// blocked with neither a banked charge nor an ad to offer.
		_timewarpResume.Disabled = moment is null || _playing || _chargePending || (blocked && !offerable);
		_timewarpResume.Text = !blocked
			? Loc.T(moment?.Cost > 0 ? "godot.game.timewarp.resume_charge" : "godot.game.timewarp.resume_free")
			: _monetization.Banked > 0 ? Loc.T("godot.game.timewarp.use_banked", _monetization.Banked)
			: Loc.T(_monetization.CanOfferAd ? "godot.game.timewarp.watch_ad" : "godot.game.timewarp.out_of_charges");
		// Shows the 1-based position, so ordinal 2 of 5 moments reads 3 of 5.
		_timewarpCounter.Text = moment is null ? Loc.T("godot.game.timewarp.present") : Loc.T("godot.game.timewarp.counter", ordinal + 1, _timewarpMoments.Count);
		// Replay mode replaces the resume and status text and skips the charge status.
		if (Watching)
		{
			_timewarpResume.Text = Loc.T("godot.game.replay.take_over");
			_timewarpStatus.Text = Loc.T("godot.game.replay.hint", _local.State?.Players.FirstOrDefault(p => p.Kind == "human")?.Name ?? "");
			return;
		}
		// Status is chosen in priority order: no moment, pending ad, blocked (banked, can offer,
		// or out), then whether the moment costs a charge.
		_timewarpStatus.Text = Loc.T(moment is null ? "godot.game.timewarp.status.none" : _chargePending ? "godot.game.timewarp.status.ad" : blocked ? (_monetization.Banked > 0 ? "godot.game.timewarp.status.banked" : (offerable ? "godot.game.timewarp.status.no_charges" : "godot.game.timewarp.status.out")) : (moment.Cost > 0 ? "godot.game.timewarp.status.charge" : "godot.game.timewarp.status.free"));
	}
}
