/*
 * Builds and refreshes the in-game interface of Main: the tutorial coach panel with its pulsing
 * focus ring, the desktop tile tooltip, tile selection, the end-of-game result overlay and
 * synthesized sound cues. UpdateTooltip rebuilds the tooltip's children from the derived snapshot
 * of the current state. LayoutTooltip then wraps them into rows, and PositionTooltip anchors the
 * panel near the bottom-right corner. CheckResult keeps a token in _resultToken so each outcome
 * builds its overlay once, and InspectTile and ClearSelection do nothing while that overlay
 * exists. Sounds are generated on first use and cached in _sounds by kind, and AcceptedCue plays
 * them only when the session or room revision changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main
{
    /// <summary>
    /// Creates the hidden coach panel (header, vertically scrolling content, action strip) and a
    /// separate focus ring, both under _ui; UpdateCoach later fills the three containers, so this
    /// must run first.
    /// </summary>
    private void BuildCoach()
    {
        _coach = new PanelContainer { Visible = false };
        _ui.AddChild(_coach);
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 6);
        _coach.AddChild(root);
        _coachHeader = new VBoxContainer();
        root.AddChild(_coachHeader);
        _coachScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto
        };
        root.AddChild(_coachScroll);
        _coachContent = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _coachScroll.AddChild(_coachContent);
        _coachActions = new VBoxContainer();
        root.AddChild(_coachActions);
        // ZIndex 50 draws the ring above sibling controls, and ignoring the mouse keeps clicks
        // reaching what it outlines.
        _focusRing = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 50 };
        _ui.AddChild(_focusRing);
        _focusRing.Draw += () =>
        {
            // With reduced motion the pulse stays at 1; otherwise sin(t·3) maps to 0..1 with a
            // period of about 2.1 s, so the fill alpha moves between 0.1 and 0.2 and the border
            // alpha between 0.5 and 0.95.
            var pulse = _prefs.ReducedMotion
                ? 1f
                : (float)(0.5 + 0.5 * Math.Sin(Time.GetTicksMsec() / 1000.0 * 3.0));
            var rect = new Rect2(Vector2.Zero, _focusRing.Size);
            _focusRing.DrawRect(rect, Ui.Gold with { A = 0.1f + 0.1f * pulse });
            _focusRing.DrawRect(rect, Ui.GoldHi with { A = 0.5f + 0.45f * pulse }, false, 2f);
        };
    }

    /// <summary>
    /// Widths of 1200 and up sit 300 px in from the right and 16 px up from the bottom; narrower
    /// views sit 16 px from the right and 160 px up. Example: a 1920x1080 view with a 200x60
    /// tooltip gives (1420, 1004).
    /// </summary>
    private void PositionTooltip()
    {
        if (_hover is null) return;
        var size = UiSize;
        var desktop = size.X >= 1200;
        _hover.Position = desktop
            ? new Vector2(size.X - 300 - _hover.Size.X, size.Y - 16 - _hover.Size.Y)
            : new Vector2(size.X - 16 - _hover.Size.X, size.Y - 160 - _hover.Size.Y);
    }

    /// <summary>
    /// Greedily wraps _hoverRow's children into rows with 12 px between items and 4 px between
    /// rows, centring each item vertically in its row. On desktop the limit is UiSize.X−1000
    /// clamped to 160..520, minus the 28 px padding added back later; for example, a width of 1400
    /// gives 400−28 = 372. Narrower views use 272−28 = 244.
    /// </summary>
    private void LayoutTooltip()
    {
        if (_hoverRow is null) return;
        (Control control, Vector2 size)[] items = [.. _hoverRow.GetChildren().OfType<Control>().ToArray()
            .Select(c => (control: c, size: MeasureNatural(c)))];
        var maxWidth = (UiSize.X >= 1200 ? Mathf.Max(160f, Mathf.Min(520f, UiSize.X - 1000)) : 272) - 28;
        var rows = new List<List<(Control control, Vector2 size)>>();
        var row = new List<(Control control, Vector2 size)>();
        float rowWidth = 0;
        foreach (var item in items)
        {
            // A row breaks only when it already has an item, so an item wider than the limit gets
            // a row to itself instead of being lost.
            if (row.Count > 0 && rowWidth + 12 + item.size.X > maxWidth)
            {
                rows.Add(row);
                row = [];
                rowWidth = 0;
            }
            rowWidth += (row.Count == 0 ? 0 : 12) + item.size.X;
            row.Add(item);
        }
        if (row.Count > 0) rows.Add(row);
        // Width of the widest row, gaps included.
        var textWidth = rows.Count == 0 ? 0 : rows.Max(r => r.Sum(i => i.size.X) + (r.Count - 1) * 12);
        float y = 0;
        foreach (var lineItems in rows)
        {
            var height = lineItems.Max(i => i.size.Y);
            float x = 0;
            foreach (var item in lineItems)
            {
                item.control.Position = new Vector2(x, y + (height - item.size.Y) / 2);
                item.control.Size = item.size;
                x += item.size.X + 12;
            }
            y += height + 4;
        }
        // Subtracting 4 drops the gap after the last row; Max keeps the height at 0 when there are
        // no rows.
        var contentSize = new Vector2(textWidth, Mathf.Max(0, y - 4));
        var minimumHeight = UiSize.X >= 1200 ? 60 : 0;
        // The 60 px desktop minimum includes 16 px of vertical padding, so content is at least 44
        // px tall; the panel then adds 28x16 of padding.
        _hoverRow.CustomMinimumSize = contentSize with { Y = Mathf.Max(contentSize.Y, minimumHeight - 16) };
        _hover.Size = _hoverRow.CustomMinimumSize + new Vector2(28, 16);
        // Extra height is split evenly above and below: 20 px of content on desktop is raised to
        // 44, so every item moves down 12.
        var centerOffset = (_hoverRow.CustomMinimumSize.Y - contentSize.Y) / 2;
        if (centerOffset > 0) foreach (var item in items) item.control.Position += new Vector2(0, centerOffset);
        PositionTooltip();
    }

    /// <summary>
    /// Stores the hovered id and sets visibility first, then clears old children even when it
    /// returns early for a null id or missing tile. It adds an owner group (colour dot and name),
    /// the building or terrain name, an optional unit line and an optional defense group, then runs
    /// the layout.
    /// </summary>
    private void UpdateTooltip(string? id)
    {
        _hoveredTile = id;
        _hover.Visible = id is not null && _screen == "game" && Form == HudForm.Desktop;
        Clear(_hoverRow);
        var state = Current;
        if (state is null || id is null || !state.Tiles.TryGetValue(id, out var tile)) return;
        var snapshot = Derived(state);
        var owner = snapshot.Factions.Find(p => p.Id == tile.Owner);
        var details = snapshot.TileDetails.GetValueOrDefault(id);
        var owning = WithIcon(_hoverRow);
        var dot = new Control { CustomMinimumSize = new Vector2(8, 8), MouseFilter = Control.MouseFilterEnum.Ignore };
        owning.AddChild(dot);
        // Unowned tiles, or owners missing from the snapshot, draw the dot in the muted colour.
        var dotColor = owner is null ? BoardView.Muted : new Color(owner.Color);
        // The sliver is kept while the dot lives, as the queued draw renders from it after the callback.
        ImageTexture? sliver = null;
        // The right half is a solid rect; the left half stretches a 1x4 texture whose pixels step
        // from full colour to transparent. The texture is rebuilt on each draw, and Resized queues
        // a redraw so the dot follows its new size.
        dot.Draw += () =>
        {
            using var image = Image.CreateEmpty(1, 4, false, Image.Format.Rgba8);
            image.SetPixel(0, 0, dotColor);
            image.SetPixel(0, 1, dotColor with { A = 0.24f });
            image.SetPixel(0, 2, dotColor with { A = dotColor.A * 0.24f });
            image.SetPixel(0, 3, dotColor with { A = 0 });
            sliver = ImageTexture.CreateFromImage(image);
            dot.DrawRect(new Rect2(dot.Size.X / 2, 0, Mathf.Max(1, dot.Size.X / 2), dot.Size.Y), dotColor);
            dot.DrawTextureRect(sliver, new Rect2(0, 0, dot.Size.X / 2, dot.Size.Y), false);
        };
        dot.Resized += () => dot.QueueRedraw();
        // Labels are unwrapped, shrink-fitted and ignore the mouse, so their measured size is
        // exactly their single line of text.
        Label Text(Node parent, string value, int size, Color color)
        {
            var label = Label(parent, value, size);
            label.AutowrapMode = TextServer.AutowrapMode.Off;
            label.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            label.AddThemeColorOverride("font_color", color);
            label.MouseFilter = Control.MouseFilterEnum.Ignore;
            return label;
        }
        // Lays a group out left to right with 7 px gaps and sizes it to the total width minus the
        // last gap. Labels are measured from font metrics and other controls by their combined
        // minimum size. Max needs at least one child, which both groups here always have.
        void Arrange(Control group)
        {
            var items = group.GetChildren().OfType<Control>().ToArray();
            var itemSizes = items.Select(item => item is Label label
                ? new Vector2(Mathf.Ceil(label.GetThemeFont("font").GetStringSize(label.Text,
                    HorizontalAlignment.Left, -1, label.GetThemeFontSize("font_size")).X),
                    Mathf.Ceil(label.GetThemeFont("font").GetHeight(label.GetThemeFontSize("font_size"))))
                : item.GetCombinedMinimumSize()).ToArray();
            var height = itemSizes.Max(size => size.Y);
            float x = 0;
            for (var index = 0; index < items.Length; index++)
            {
                items[index].Position = new Vector2(x, (height - itemSizes[index].Y) / 2);
                items[index].Size = itemSizes[index];
                x += itemSizes[index].X + 7;
            }
            group.CustomMinimumSize = new Vector2(x - 7, height);
            group.Size = group.CustomMinimumSize;
        }
        // An owner id with no matching faction reads as the unknown faction, and no owner reads as
        // unclaimed; a team, when the faction has one, is added through the owner_team string.
        var ownerName = tile.Owner is not null
            ? owner?.Name ?? Loc.T("godot.game.common.unknown_faction")
            : Loc.T("godot.game.tooltip.unclaimed");
        Text(owning, owner?.Team is { } team ? Loc.T("godot.game.tooltip.owner_team", ownerName, team) : ownerName, 12, Ui.Ink)
            .AddThemeFontOverride("font", Ui.Face(650, 100));
        Arrange(owning);
        var info = Ui.Muted;
        // A building, when present, is named instead of the terrain.
        Text(_hoverRow, NameOf(tile.Building ?? tile.Terrain), 12, info);
        if (tile.Unit is not null)
            Text(_hoverRow, Loc.T("godot.game.tooltip.unit", NameOf(GameEngine.UnitType(state, tile.Unit) ?? ""), tile.Unit.Level), 12, info);
        if (_prefs.ShowDefense)
        {
            var defense = WithIcon(_hoverRow);
            var icon = Picture(defense, "res://Assets/UI/Shield.svg", new Vector2(15, 15));
            icon.Modulate = info;
            icon.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            Text(defense, Loc.T("godot.game.tooltip.defense", snapshot.Defense.GetValueOrDefault(id)), 12, info);
            Arrange(defense);
        }
        LayoutTooltip();
    }

    /// <summary>
    /// Ignored while the menu, timeline or result overlay is up, or off the game screen. The
    /// province is selected only when the province at the tile belongs to Viewer, and the tool
    /// resets to move.
    /// </summary>
    private void InspectTile(string id)
    {
        if (_menu || _timeline || _screen != "game" || _resultOverlay != null) return;
        _selected = id;
        _province = GameEngine.ProvinceAt(Current, id) is { Owner: var owner } province
            && owner == Viewer
                ? province.Id
                : null;
        _tool = "move";
        ShowCommands();
    }

    /// <summary>
    /// Unlike InspectTile this does not check _menu, and it also empties the pending move sources.
    /// </summary>
    private void ClearSelection()
    {
        if (_screen != "game" || _timeline || _resultOverlay != null) return;
        _selected = null;
        _province = null;
        _tool = "move";
        _moveSources.Clear();
        ShowCommands();
    }

    /// <summary>
    /// The coach shows only on the game screen for an unfinished tutorial that has a derived step.
    /// When visibility flips, the board is refitted; when hidden, the tutorial inset and focus
    /// target are dropped.
    /// </summary>
    private void UpdateCoach(GameState state)
    {
        Clear(_coachHeader);
        Clear(_coachContent);
        Clear(_coachActions);
        var step = Derived(state).Tutorial;
        _coach.Visible = _screen == "game"
            && state.Tutorial is { Completed: false }
            && step is not null;
        if (!_coach.Visible) _focusTarget = null;
        // The comparison must happen before _coachShown is updated, or a change would never be
        // seen.
        var layoutChanged = _coachShown != _coach.Visible;
        _coachShown = _coach.Visible;
        if (!_coach.Visible) _board.TutorialInset = 0;
        if (layoutChanged) _board.Fit();
        if (!_coach.Visible) return;
        var compact = Form != HudForm.Desktop;
        var style = Ui.Chamfer(Ui.Plate, cut: 8, padX: compact ? 12 : 18, padY: compact ? 9 : 12);
        style.SetBorderWidthAll(1);
        style.BorderColor = new Color("f2c16355");
        _coach.AddThemeStyleboxOverride("panel", style);
        var toggle = Ui.Style(new Button
        {
            Text = step.Title.ToUpper(),
            Icon = Ui.Glyph(_coachOpen ? "ChevronDown" : "ChevronRight"),
            IconAlignment = HorizontalAlignment.Right,
            Alignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(0, 24),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        }, Ui.Tone.Row);
        toggle.AddThemeFontOverride("font", Ui.Caps);
        toggle.AddThemeFontSizeOverride("font_size", 12);
        toggle.AddThemeConstantOverride("icon_max_width", 13);
        toggle.AddThemeConstantOverride("h_separation", 8);
        foreach (var name in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            toggle.AddThemeColorOverride(name, Ui.Gold with { A = 0.85f });
        foreach (var name in new[] { "icon_normal_color", "icon_hover_color", "icon_pressed_color", "icon_focus_color" })
            toggle.AddThemeColorOverride(name, Ui.Muted);
        toggle.AddThemeStyleboxOverride("hover", Ui.Flat(Colors.Transparent, 0));
        toggle.AddThemeStyleboxOverride("pressed", Ui.Flat(Colors.Transparent, 0));
        // Flipping _coachOpen takes effect through the chevron and scroll visibility, which are
        // read from it when the coach is next built.
        toggle.Pressed += () => { _coachOpen = !_coachOpen; ShowCommands(); };
        _coachHeader.AddChild(toggle);
        _coachScroll.Visible = _coachOpen;
        var copy = Label(_coachContent, step.Text, compact ? 13 : 14);
        copy.HorizontalAlignment = HorizontalAlignment.Center;
        copy.AddThemeFontOverride("font", Ui.Tight(Ui.Body, compact ? 13 : 14, 1.5f));
        copy.AddThemeColorOverride("font_color", Ui.Ink);
        // Only steps whose action is tutorialContinue get a button; the last argument is whether
        // GameEngine.ActionError reports an error for that action from player index 0.
        if (step.Action.Type == "tutorialContinue")
        {
            var proceed = GoldButton(_coachActions, Loc.T("godot.game.lesson.continue"),
                () => Command(new GameAction { Type = "tutorialContinue" }),
                GameEngine.ActionError(state, 0, new GameAction { Type = "tutorialContinue" }) != null);
            proceed.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            proceed.CustomMinimumSize = new Vector2(0, 32);
            proceed.AddThemeFontSizeOverride("font_size", 11);
        }
        // Each rebuild starts the lesson text at the top.
        _coachScroll.ScrollVertical = 0;
    }

    /// <summary>
    /// Defeat counts only in single player, and only if the viewer has not also won. Without a
    /// finished lesson or defeat, a result needs a non-tutorial game with a winner; otherwise the
    /// token is cleared so a later outcome can show.
    /// </summary>
    private void CheckResult(GameState state)
    {
        if (_menu || _timeline || Watching || _screen != "game") return;
        var lessonDone = state.Tutorial?.Completed == true;
        var defeated = !_multiplayer
            && GameEngine.IsDefeated(state, Viewer)
            && !GameEngine.HasWon(state, Viewer);
        if (!lessonDone && !defeated && (state.Tutorial is not null || state.Winner is null))
        {
            _resultToken = null;
            return;
        }
        // The token names the outcome, for example "winner:3". Repeat calls with the same outcome
        // return here without replaying the cue or rebuilding the overlay.
        var token = lessonDone
            ? "lesson:" + state.Tutorial!.Id
            : !defeated ? "winner:" + state.Winner : "defeated:" + Viewer;
        if (_resultToken == token) return;
        _resultToken = token;
        var victory = lessonDone || GameEngine.HasWon(state, Viewer);
        PlayCue(victory ? "victory" : "defeat");
        // Any earlier overlay is freed before the new one replaces it.
        _resultOverlay?.QueueFree();
        var overlay = new ColorRect
        {
            Color = new Color("020b12b0"),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        _ui.AddChild(overlay);
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _resultOverlay = overlay;
        var center = new CenterContainer();
        overlay.AddChild(center);
        center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var card = new PanelContainer { CustomMinimumSize = new Vector2(Mathf.Min(460, UiSize.X - 30), 0) };
        card.AddThemeStyleboxOverride("panel", PanelStyle("10232e", 24));
        center.AddChild(card);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 14);
        card.AddChild(box);
        // Winner ids below zero use portrait 0; others wrap modulo 16, so winner 18 shows town-2.
        if (!lessonDone && state.Winner is { } portraitWinner)
            Picture(box, $"res://Assets/Art/town-{Math.Max(0, portraitWinner) % 16}.svg", new Vector2(72, 80))
                .SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        Label(box, Loc.T(lessonDone ? "godot.game.result.lesson_title"
            : victory ? "godot.game.result.victory_title" : "godot.game.result.defeat_title"), 30)
            .AddThemeFontOverride("font", Serif);
        if (lessonDone)
        {
            var lessons = Tutorials.Lessons.ToList();
            var index = lessons.FindIndex(item => item.Id == state.Tutorial!.Id);
            // Add is true only when the lesson id is newly recorded, so preferences are saved and
            // a sync is requested only the first time.
            if (_prefs.CompletedTutorials.Add(state.Tutorial!.Id))
            {
                _storage.SavePreferences(_prefs);
                RequestProfileSync(2);
            }
            // A next lesson is offered when this one is found and is not the last; an unknown id
            // also falls through to the school-complete line.
            if (index >= 0 && index + 1 < lessons.Count)
            {
                var next = lessons[index + 1];
                Label(box, Loc.T("godot.game.result.next", next.Name), 13);
                GoldButton(box, Loc.T("godot.game.result.next_lesson"), () =>
                {
                    _prefs.TutorialId = next.Id;
                    _storage.SavePreferences(_prefs);
                    Open("game");
                });
            }
            else Label(box, Loc.T("godot.game.result.school_complete"), 13);
        }
        else
        {
            Label(box, !defeated
                ? Loc.Plural("godot.game.result.prevailed", state.Round,
                    GameEngine.PlayerFor(state, state.Winner)?.Name)
                : Loc.T(_monetization.Gated && _local.Session?.Rewind?.LivesLeft == 0
                    ? "godot.game.result.fallen_review"
                    : "godot.game.result.fallen_retry"), 13);
            // A charge is banked only on a single-player victory with rewind data, and the line
            // shows only when Earn accepts the hash of the rewind base state.
            if (victory && !_multiplayer && _local.Session?.Rewind is { } earned
                && _monetization.Earn(CoreJson.StateHash(earned.Base)))
                Label(box, Loc.T("godot.game.result.charge_banked", _monetization.Banked, Monetization.MaxBanked), 11)
                    .Modulate = BoardView.Gold;
            // Exploring removes the overlay but keeps _resultToken, so CheckResult will not reopen
            // it for the same outcome.
            Button(box, Loc.T("godot.game.result.explore"), () =>
            {
                overlay.QueueFree();
                _resultOverlay = null;
                ShowCommands();
            });
            if (!_multiplayer) Button(box, Loc.T("godot.game.result.review"),
                () => ReviewWinner(state, victory, lessonDone));
            // Restart clears the result screen (ResetGameView) when it starts the game again.
            if (!_multiplayer) Button(box, Loc.T("godot.game.result.restart"), Restart);
        }
        GoldButton(box, Loc.T("godot.game.result.back"), () => Open("menu")).GrabFocus();
    }

    /// <summary>
    /// Does nothing when muted or for tutorialContinue. Other kinds are synthesized once as 16-bit
    /// mono little-endian PCM at 22050 Hz and then reused from _sounds.
    /// </summary>
    private void PlayCue(string? kind)
    {
        if (_prefs.Muted || kind == "tutorialContinue") return;
        if (!_sounds.TryGetValue(kind!, out var sound))
        {
            var resultCue = kind is "victory" or "defeat";
            var length = resultCue ? 1.25 : .22;
            // Two bytes per sample: 1.25 s gives 27562 samples (55124 bytes), and 0.22 s gives
            // 4851 samples.
            var data = new byte[(int)(22050 * length) * 2];
            // Four frequencies in Hz, rising for victory and falling for defeat.
            double[] chord = kind == "victory" ? [392, 493.88, 587.33, 783.99] : [392, 349.23, 293.66, 196];
            double phase = 0;
            for (var index = 0; index < data.Length / 2; index++)
            {
                var time = index / 22050.0;
                double amplitude = 0;
                if (resultCue)
                {
                    for (var tone = 0; tone < chord.Length; tone++)
                    {
                        // Notes start 0.18 s apart and each lasts 0.65 s, with a 25 ms linear
                        // attack and exp(−7t) decay; the last starts at 0.54 s and ends at 1.19 s,
                        // inside the 1.25 s buffer.
                        var noteTime = time - tone * .18;
                        if (noteTime is >= 0 and < .65)
                            amplitude += Math.Sin(2 * Math.PI * chord[tone] * noteTime)
                                * .085 * Math.Min(1, noteTime / .025) * Math.Exp(-noteTime * 7);
                    }
                }
                else
                {
                    // Other cues glide over 0.1 s (392→587.33 Hz for endTurn, 520→660 Hz
                    // otherwise) and then hold. Phase is accumulated so the waveform stays
                    // continuous as the frequency changes.
                    var frequency = (kind == "endTurn" ? 392 : 520)
                        * Math.Pow(kind == "endTurn" ? 587.33 / 392 : 660.0 / 520, Math.Min(1, time / .1));
                    phase += 2 * Math.PI * frequency / 22050;
                    amplitude = Math.Sin(phase) * .07 * Math.Exp(-time * 21);
                }
                var sample = (short)(Math.Clamp(amplitude, -1, 1) * short.MaxValue);
                data[index * 2] = (byte)sample;
                data[index * 2 + 1] = (byte)(sample >> 8);
            }
            sound = new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = 22050, Data = data };
            _sounds[kind!] = sound;
        }
        // Zero or negative volume maps to −80 dB; otherwise linear volume is converted to
        // decibels.
        _audio.VolumeDb = _prefs.Volume <= 0 ? -80 : Mathf.LinearToDb(_prefs.Volume);
        _audio.Stream = sound;
        _audio.Play();
    }

    /// <summary>
    /// The revision comes from the local session or the network room, or −1 without one. The cue
    /// plays only when the revision changed, outside the timeline, and when the previously
    /// displayed state had Viewer active, so the displayed state is updated last.
    /// </summary>
    private void AcceptedCue(GameAction? action, GameState? state)
    {
        var revision = !_multiplayer ? _local.Session?.Revision ?? -1
            : _network.Room?.Revision ?? -1;
        if (!_timeline && action is not null && revision != _soundRevision && _displayedState?.ActivePlayer == Viewer)
        {
            _soundRevision = revision;
            PlayCue(action.Type);
        }
        _displayedState = state;
    }

    /// <summary>
    /// Created once on first access; its callback requests a profile sync.
    /// </summary>
    private MyCharts _charts => _myCharts ??= new MyCharts(_storage, () => RequestProfileSync(2));
    /// <summary>
    /// On Android and iOS the scale is DPI/160 (at least 1) times the user scale, capped by the
    /// safe area divided by 360. Elsewhere a user scale wins; otherwise min(w/1707, h/960) is
    /// clamped to 1..2, and the result is capped by min(w/620, h/540). Example: 3414x1920 gives 2,
    /// under a cap of 3.55.
    /// </summary>
    private float InterfaceScale
    {
        get
        {
            var size = SafeArea.For(GetViewport()).Size;
            if (OS.GetName() is "Android" or "iOS")
                return Mathf.Clamp(Mathf.Max(1, DisplayServer.ScreenGetDpi() / 160.0f)
                    * (_prefs.UiScale > 0 ? _prefs.UiScale : 1), 1, Mathf.Max(1, Mathf.Min(size.X / 360.0f, size.Y / 360.0f)));
            return Mathf.Clamp(_prefs.UiScale > 0 ? _prefs.UiScale
                : Mathf.Clamp(Mathf.Min(size.X / 1707.0f, size.Y / 960.0f), 1, 2), 1,
                Mathf.Max(1, Mathf.Min(size.X / 620.0f, size.Y / 540.0f)));
        }
    }
}
