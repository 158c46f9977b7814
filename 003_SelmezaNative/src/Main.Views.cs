/*
 * Rebuilds the whole in-game HUD from one game state. It empties the HUD containers, then creates
 * in order the menu button, the turn and round plate, a territory bar, the desktop-only links,
 * view toggles, camera controls, the commission deck of unit and structure cards, the energy
 * strip, the timewarp button, a ready-ship count and the end-turn row. Each part branches on
 * whether the form is desktop or a phone layout. Toggle buttons flip a UI flag
 * (`_recruitExpanded`, `_economyOpen`) and call `Refresh`. Controls that other code needs are kept
 * in fields or registered in `_focusTargets` under string keys such as "undo", "endTurn" and
 * "recruit:2".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Selmeza.Contracts;
using Selmeza.Core;

namespace Selmeza.Native;

public partial class Main
{
    /// <summary>
    /// Only reads the state. Fields for optional controls (`_hudLinks`, `_hudCards`,
    /// `_hudCardsRow`, `_hudTimewarp`, `_hudReady`) are reset to null before their branch, so after
    /// a build in which a control is not created, the field holds null and not a control from an
    /// earlier build.
    /// </summary>
    private void BuildHud(GameState state)
    {
        // Both containers are emptied first so that calling this again does not pile new controls
        // on top of old ones.
        Clear(_hud);
        Clear(_hudMultiplayer);
        // Every form other than Desktop counts as a phone layout, so Portrait and Landscape both
        // take the compact branches below.
        bool phone = Form != HudForm.Desktop;
        int viewer = Viewer;
        PresentationSnapshot derived = Derived(state);
        Player me = GameEngine.PlayerFor(state, viewer);
        Province selected = _selected == null ? null : GameEngine.ProvinceAt(state, _selected);
        // Only provinces with at least one town count toward the summed treasury figures.
        Province[] provinces = GameEngine.GetProvinces(state, viewer).Where(item => item.Towns.Count > 0).ToArray();
        // Economy figures use the selected province only when the viewer owns it. Otherwise they
        // are totals across all of the viewer's provinces with towns. For example, with no
        // selection and two provinces holding 10 and 5 gold, the HUD shows 15.
        Province economyProvince = selected != null && selected.Owner == viewer ? selected : null;
        int gold = economyProvince?.Gold ?? provinces.Sum(item => item.Gold);
        int income = economyProvince?.Income ?? provinces.Sum(item => item.Income);
        int upkeep = economyProvince?.Upkeep ?? provinces.Sum(item => item.Upkeep);
        // Recruit and tower cards depend on this. It needs the viewer able to act and an owned
        // selected province with towns, so summed totals never enable building.
        bool tools = CanAct() && economyProvince != null && economyProvince.Towns.Count > 0;

        _hudMenu = Ui.GlyphButton(_hud, "Menu", Loc.T("godot.game.brand.open_menu"), ShowGameMenu, Ui.Tone.Plate, phone ? 48 : 48, phone ? 20 : 20);
        _hudTurn = HudPlate(_hud, phone ? 14 : 22, phone ? 0 : 8, phone ? 14 : 22, phone ? 0 : 22, 8);
        VBoxContainer turnFace = new() { Alignment = BoxContainer.AlignmentMode.Center };
        turnFace.AddThemeConstantOverride("separation", phone ? 0 : 3);
        _hudTurn.AddChild(turnFace);
        HBoxContainer mode = null;
        if (!phone)
        {
            mode = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
            mode.AddThemeConstantOverride("separation", 6);
            turnFace.AddChild(mode);
            // The mode eyebrow reads as skirmish unless the state carries a tutorial, in which
            // case it reads as flight school.
            Ui.Eyebrow(mode, Loc.T(state.Tutorial == null ? "godot.game.hud.mode_skirmish" : "godot.game.hud.mode_flight_school") + " ·").HorizontalAlignment = HorizontalAlignment.Center;
            Ui.Eyebrow(mode, derived.MapName, Ui.Ink).HorizontalAlignment = HorizontalAlignment.Center;
        }

        HBoxContainer roundRow = new() { Alignment = phone ? BoxContainer.AlignmentMode.End : BoxContainer.AlignmentMode.Center };
        roundRow.AddThemeConstantOverride("separation", 4);
        // On phone the round row and status label stack straight inside `turnFace`. On desktop
        // they sit side by side in a new horizontal host with 14 px spacing, which is then added
        // to `turnFace`.
        BoxContainer roundHost = phone ? turnFace : new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        if (!phone)
        {
            ((HBoxContainer)roundHost).AddThemeConstantOverride("separation", 14);
            turnFace.AddChild(roundHost);
        }
        roundHost.AddChild(roundRow);
        Ui.Text(roundRow, Loc.T("godot.game.hud.round_label"), phone ? 11 : 13, Ui.Face(FontWeight.Medium, 80, Tracking.Wide), Ui.Muted).Uppercase = true;
        _hudRound = Ui.Text(roundRow, "", phone ? 15 : 22, Ui.Face(FontWeight.Bold, 100), Ui.Ink);
        _hudStatus = Ui.Text(roundHost, "", phone ? 17 : 18, Ui.Face(FontWeight.SemiBold, 84, Tracking.Wide));
        _hudStatus.Uppercase = true;
        if (phone)
        {
            roundRow.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
            _hudStatus.HorizontalAlignment = HorizontalAlignment.Right;
            turnFace.Alignment = BoxContainer.AlignmentMode.Center;
        }
        // The round and status labels are created with empty text and filled by `UpdateTurnLabel`
        // here. The width measured just below therefore already includes that text.
        UpdateTurnLabel(state);
        if (mode != null)
        {
            // Each of the two mode labels gets a minimum width of half the round host's width,
            // less the 6 px row spacing, so the row is split evenly. A 206 px host gives each
            // label 100 px. Negative results are clamped to 0.
            float divided = (roundHost.GetCombinedMinimumSize().X - 6) / 2;
            foreach (Label half in mode.GetChildren(false).OfType<Label>())
            {
                half.CustomMinimumSize = new Vector2(Mathf.Max(divided, 0), 0);
            }
        }

        // Gives one share per player: its colour, its land count (0 when it has no stats entry)
        // and whether it is the viewer.
        _hudTerritory = new TerritoryBar
        {
            Shares = state.Players.Select(
                faction => (ArgbRgb(faction.Color), derived.PlayerStats.GetValueOrDefault(faction.Id)?.Land ?? 0, faction.Id == viewer)).ToArray(),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The percentage is the viewer's land times 100 over the total land of all stats entries,
        // with the divisor floored at 1 so an empty map does not divide by zero. For example, 12
        // of 40 gives 30.
        _hudTerritory.TooltipText = Loc.Plural("godot.game.hud.control_share", derived.PlayerStats.GetValueOrDefault(viewer)?.Land ?? 0,
            Math.Round((derived.PlayerStats.GetValueOrDefault(viewer)?.Land ?? 0) * 100.0 / Math.Max(1, derived.PlayerStats.Values.Sum(p => p.Land))));
        _hud.AddChild(_hudTerritory);

        _hudLinks = null;
        if (!phone)
        {
            HBoxContainer doctrine = new();
            doctrine.AddThemeConstantOverride("separation", 6);
            _hud.AddChild(doctrine);
            _hudLinks = doctrine;
            // At 1100 px width or less, the company button drops its text and keeps only the icon.
            bool narrowHud = UiSize.X <= 1100f;
            Button company = Ui.Style(new Button
            {
                Text = narrowHud ? "" : Loc.T(_multiplayer ? "godot.game.hud.company" : "godot.game.brand.play_with_friends"),
                Icon = Ui.Glyph("res://Assets/UI/versus.svg"),
                ExpandIcon = false,
                CustomMinimumSize = new Vector2(40, 40),
                TooltipText = Loc.T("godot.game.brand.play_with_friends"),
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            }, Ui.Tone.Plate, pad: 5, font: narrowHud ? 11 : 12);
            company.AddThemeFontOverride("font", Ui.Face(FontWeight.Medium, 100));
            company.AddThemeFontSizeOverride("font_size", 13);
            company.AddThemeConstantOverride("icon_max_width", 18);
            company.AddThemeConstantOverride("h_separation", 8);
            Ui.Untinted(company);
            company.Pressed += ShowMultiplayer;
            doctrine.AddChild(company);
            Ui.GlyphButton(doctrine, "Ship", Loc.T("godot.game.common.field_guide"), ShowHelp, Ui.Tone.Plate, 40, 18);
        }
        _hudViews = HudPlate(_hud, 2, 2, 2, 2, 5);
        HBoxContainer views = new();
        views.AddThemeConstantOverride("separation", 2);
        _hudViews.AddChild(views);
        Button defense = Ui.GlyphButton(views, "Shield", Loc.T("godot.game.hud.show_defense"), ToggleRanges, Ui.Tone.Icon, 36, 18);
        // The defense toggle starts pressed when the saved preference shows ranges.
        Ui.Pressed(defense, _prefs.ShowDefense);
        _focusTargets["defense"] = defense;
        if (!phone)
        {
            // The glyph and pressed look both follow the mute preference at build time.
            Ui.Pressed(Ui.GlyphButton(views, _prefs.Muted ? "VolumeX" : "Volume2", Loc.T("godot.game.hud.toggle_sound"), ToggleSound, Ui.Tone.Icon, 36, 18), _prefs.Muted);
            string platform = OS.GetName();
            // Fullscreen is offered only when `OS.GetName` reports neither Android nor iOS.
            if (platform != "Android" && platform != "iOS")
            {
                Ui.GlyphButton(views, "Maximize", Loc.T("godot.game.hud.fullscreen"), ToggleFullscreen, Ui.Tone.Icon, 36, 18);
            }
            Button dossier = Ui.Style(new Button
            {
                Text = Loc.T("godot.game.common.journal").ToUpper(),
                Icon = Ui.Glyph("ChevronDown"),
                IconAlignment = HorizontalAlignment.Right,
                CustomMinimumSize = new Vector2(0, 36),
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            }, Ui.Tone.Icon, pad: 5, font: 10);
            dossier.AddThemeFontOverride("font", Ui.Face(FontWeight.Medium, 85, Tracking.Wide));
            dossier.AddThemeFontSizeOverride("font_size", 12);
            dossier.AddThemeConstantOverride("icon_max_width", 14);
            dossier.AddThemeConstantOverride("h_separation", 6);
            dossier.Pressed += ShowJournal;
            views.AddChild(dossier);
        }

        _hudCamera = HudPlate(_hud, 2, 2, 2, 2, 5);
        HBoxContainer frame = new();
        frame.AddThemeConstantOverride("separation", 2);
        _hudCamera.AddChild(frame);
        // Zoom in and zoom out use 1.1 and its inverse, so one press of each returns to the same
        // zoom.
        Ui.GlyphButton(frame, "Plus", Loc.T("godot.game.hud.zoom_in"), () => _board.ZoomBy(1.1f), Ui.Tone.Icon, 36, 14);
        // The percentage divides board zoom by the interface scale, floored at 0.01, so 100% means
        // zoom equals that scale. A zoom of 1.5 at scale 1.25 shows 120%.
        _zoomLabel = Ui.Text(frame, $"{Mathf.RoundToInt(_board.Zoom / Mathf.Max(0.01f, InterfaceScale) * 100)}%", 12, Ui.Face(FontWeight.Medium, 100), Ui.Muted);
        _zoomLabel.CustomMinimumSize = new Vector2(40, 36);
        _zoomLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _zoomLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        Ui.GlyphButton(frame, "Minus", Loc.T("godot.game.hud.zoom_out"), () => _board.ZoomBy(1 / 1.1f), Ui.Tone.Icon, 36, 14);
        Ui.GlyphButton(frame, "LocateFixed", Loc.T("godot.game.hud.center"), _board.Fit, Ui.Tone.Icon, 36, 14);

        _hudBuild = HudPlate(_hud, phone ? 6 : 8, phone ? 6 : 0, phone ? 6 : 8, phone ? 6 : 8, 8);
        VBoxContainer decks = new();
        decks.AddThemeConstantOverride("separation", 0);
        _hudBuild.AddChild(decks);
        // True when tools are available and the province's gold covers the cost of at least one of
        // ranks 1 to 4. It only colours the header and sets its tooltip.
        bool buildOpen = tools && Enumerable.Range(1, 4).Any(r => economyProvince.Gold >= GameEngine.UnitRules(state, r).Cost);

        if (!phone)
        {
            Button head = Ui.Style(new Button
            {
                Text = Loc.T("godot.game.hud.commission").ToUpper(),
                Icon = Ui.Glyph("ChevronDown"),
                IconAlignment = HorizontalAlignment.Right,
                Alignment = HorizontalAlignment.Left,
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
                CustomMinimumSize = new Vector2(0, 30),
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            }, Ui.Tone.Row, pad: 0, font: 4);
            head.AddThemeFontOverride("font", Ui.Caps);
            head.AddThemeFontSizeOverride("font_size", 11);
            head.AddThemeConstantOverride("icon_max_width", 14);
            head.AddThemeConstantOverride("h_separation", 8);
            Color headInk = buildOpen ? Ui.Gold : Ui.Muted;
            // All text and icon states get the same colour, so the header keeps gold or muted ink
            // through hover, press and focus.
            foreach (string colorName in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color", "icon_normal_color", "icon_hover_color", "icon_pressed_color", "icon_focus_color" })
            {
                head.AddThemeColorOverride(colorName, headInk);
            }
            // A left chevron marks the collapsed deck. The default down chevron stays when it is
            // expanded.
            if (!_recruitExpanded)
            {
                head.Icon = Ui.Glyph("ChevronLeft");
            }
            if (buildOpen)
            {
                head.TooltipText = Loc.T("godot.game.hud.commission_available");
            }
            // Flips the expanded flag and calls `Refresh`, so the deck appears or disappears on
            // the next build.
            head.Pressed += () => { _recruitExpanded = !_recruitExpanded; Refresh(); };
            decks.AddChild(head);
            _focusTargets["recruit"] = head;
        }

        _hudCards = null;
        _hudCardsRow = null;
        // Cards are always built on phone. On desktop they are built only while the commission
        // header is expanded.
        if (_recruitExpanded || phone)
        {
            _hudCards = new ScrollContainer
            {
                VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
                HorizontalScrollMode = phone ? ScrollContainer.ScrollMode.ShowNever : ScrollContainer.ScrollMode.Auto,
                FollowFocus = true,
            };
            decks.AddChild(_hudCards);
            _hudCardsRow = new HBoxContainer();
            _hudCardsRow.AddThemeConstantOverride("separation", 4);
            _hudCards.AddChild(_hudCardsRow);
            // Ranks 1 to 4 each get one card.
            for (int rank = 1; rank <= 4; rank++)
            {
                // The copy gives each click lambda its own rank. A C# `for` variable is shared
                // across iterations, so capturing `rank` would make every card select rank 5.
                int cardRank = rank;
                UnitDefinition rule = GameEngine.UnitRules(state, cardRank);
                // Art is chosen by the viewer id modulo 16, so viewers 3 and 19 get the same ship
                // art. A card is highlighted when the recruit tool is active at its rank. It is
                // disabled when tools are off or the province cannot pay its cost.
                _focusTargets["recruit:" + cardRank] = BuildCard(_hudCardsRow, rule.Name, Loc.T("godot.game.common.strength", cardRank), rule.Cost, rule.Upkeep,
                    "res://Assets/Art/ship-" + viewer % 16 + "-" + cardRank + ".svg",
                    cardRank, () => { _tool = "recruit"; _level = cardRank; Refresh(); }, _tool == "recruit" && _level == cardRank, !tools || economyProvince.Gold < rule.Cost);
            }
            StructureDefinition beaconRule = GameEngine.StructureRules(state, "tower");
            // The tower card passes 5 in the slot where ship cards pass their rank. It is disabled
            // under the same gold and tool rule as the ships.
            _focusTargets["tower"] = BuildCard(_hudCardsRow, Loc.T("godot.game.hud.shield_relay"), Loc.T("godot.game.hud.defense_two"), beaconRule.Cost, beaconRule.Upkeep,
                "res://Assets/Art/tower.svg", 5, () => { _tool = "tower"; Refresh(); }, _tool == "tower", !tools || economyProvince.Gold < beaconRule.Cost);
            foreach (string type in new[] { "town", "present", "dread", "land" })
            {
                // `&&` binds tighter than `||`, so each clause tests one type. A town card needs
                // buy-towns or low-upkeep, present needs buy-gifts, land needs pick-landing-spot,
                // and dread needs Konkr rules.
                if (type == "town" && !GameEngine.HasPlugin(state, "buy-towns") && !GameEngine.HasPlugin(state, "low-upkeep")
                    || type == "present" && !GameEngine.HasPlugin(state, "buy-gifts")
                    || type == "land" && !GameEngine.HasPlugin(state, "pick-landing-spot")
                    || type == "dread" && !GameEngine.UsesKonkrRules(state))
                {
                    continue;
                }
                string commandType = type;
                // A card is shown only if the command has at least one legal target right now.
                if (CanAct() && GameEngine.LegalDeployments(state, _province ?? "", 1, commandType).Count > 0)
                {
                    // Only town and present have structure rules. Dread and land pass a cost of -1
                    // and upkeep 0, and these special cards are never built disabled.
                    StructureDefinition rule = type is "town" or "present" ? GameEngine.StructureRules(state, type) : null;
                    _focusTargets[type] = BuildCard(_hudCardsRow, NameOf(type), "", rule?.Cost ?? -1, rule?.Upkeep ?? 0,
                        type == "town" ? "res://Assets/Art/town-" + viewer % 16 + ".svg" : type == "present" ? "res://Assets/Art/cargo.svg" : type == "dread" ? "res://Assets/Art/ship-0-4.svg" : "res://Assets/UI/Target.svg",
                        0, () => SetTool(commandType), _tool == commandType, false);
                }
            }
            // The present tool gets the cargo hint, any tool other than move gets the deploy hint,
            // and move shows no hint. Only the move case can show the relations list.
            string hint = _tool == "present" ? Loc.T("godot.game.hud.cargo_hint") : _tool != "move" ? Loc.T("godot.game.hud.deploy_hint") : null;
            if (hint != null)
            {
                Label hintLabel = Ui.Text(decks, hint, 12, null, _tool == "present" ? Ui.Gold : Ui.Muted);
                hintLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                hintLabel.CustomMinimumSize = new Vector2(0, 24);
            }
            else if (GameEngine.HasPlugin(state, "buy-gifts"))
            {
                // Attitudes of the other players still holding land, under the commission rack.
                HFlowContainer relations = new();
                relations.AddThemeConstantOverride("h_separation", 12);
                decks.AddChild(relations);
                foreach (Player other in derived.Factions.Where(item => item.Id != viewer))
                {
                    // `is not > 0` also matches a missing stats entry, so players without stats or
                    // without land are skipped.
                    if (derived.PlayerStats.GetValueOrDefault(other.Id)?.Land is not > 0)
                    {
                        continue;
                    }
                    // An attitude is shown only when the viewer has a diplomacy entry toward that
                    // player. The label is lower-cased and coloured from the stance.
                    if (derived.Diplomacy.GetValueOrDefault(viewer)?.GetValueOrDefault(other.Id) is { } stance)
                    {
                        Ui.Text(relations, Loc.T("godot.game.hud.attitude", other.Name, stance.Label.ToLowerInvariant()), 12, null, new Color(stance.Color));
                    }
                }
            }
        }

        _hudEnergy = HudPlate(_hud, Form == HudForm.Landscape ? 12 : 12, phone ? 3 : 9, phone ? 12 : 14, 0, 8);
        if (_economyOpen)
        {
            // The panel stylebox is duplicated before editing, so the solid background and 1 px
            // border change only this plate and not other plates that share the original resource.
            StyleBoxFlat solid = (StyleBoxFlat)_hudEnergy.GetThemeStylebox("panel").Duplicate();
            solid.BgColor = Ui.PlateSolid;
            solid.SetBorderWidthAll(1);
            solid.BorderColor = Ui.Line;
            _hudEnergy.AddThemeStyleboxOverride("panel", solid);
        }
        VBoxContainer strip = new();
        strip.AddThemeConstantOverride("separation", 0);
        _hudEnergy.AddChild(strip);

        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 22);
        strip.AddChild(row);
        if (!phone)
        {
            VBoxContainer companyBlock = new() { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            companyBlock.AddThemeConstantOverride("separation", 3);
            row.AddChild(companyBlock);
            HBoxContainer compassRow = new();
            compassRow.AddThemeConstantOverride("separation", 9);
            companyBlock.AddChild(compassRow);
            Picture(compassRow, "res://Assets/UI/compass.svg", new Vector2(26, 26)).SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            Ui.Text(compassRow, me?.Name ?? Loc.T("godot.game.hud.observer"), 18, Ui.Face(FontWeight.Bold, 86), null, 1.1f);
            // The scope line says which province is in view and its tile count, or that all
            // sectors are shown.
            Label scopeLine = Ui.Text(companyBlock, economyProvince != null ? Loc.T("godot.game.hud.sector_selected", economyProvince.Tiles.Count) : Loc.T("godot.game.hud.all_sectors"), 12, null, Ui.Muted);
            scopeLine.CustomMinimumSize = new Vector2(0, 16);
            MarginContainer scopeRow = new();
            scopeRow.AddThemeConstantOverride("margin_left", 35);
            // The scope line is moved into a margin container with 35 px left margin. That equals
            // the 26 px compass plus 9 px row spacing, so the text lines up under the company
            // name.
            companyBlock.RemoveChild(scopeLine);
            scopeRow.AddChild(scopeLine);
            companyBlock.AddChild(scopeRow);
        }

        HBoxContainer treasury = new() { SizeFlagsHorizontal = phone ? Control.SizeFlags.ShrinkBegin : Control.SizeFlags.ShrinkEnd | Control.SizeFlags.ExpandFill, Alignment = phone ? BoxContainer.AlignmentMode.Begin : BoxContainer.AlignmentMode.End };
        treasury.AddThemeConstantOverride("separation", phone ? 7 : 8);
        row.AddChild(treasury);
        Ui.GlyphRect(treasury, "Energy", phone ? 18 : 22, Ui.Gold);
        // This shows the province or summed gold chosen at the top of the method.
        Ui.Text(treasury, gold.ToString(), phone ? 26 : 32, Ui.Face(FontWeight.Bold), null, 1f);
        VBoxContainer takeHome = new() { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        takeHome.AddThemeConstantOverride("separation", phone ? 0 : -2);
        treasury.AddChild(takeHome);
        // Net change per turn. The format "+0;-0;+0" prints +5, -3 and +0 for zero, and only a
        // negative value takes the negative colour.
        int delta = income - upkeep;
        Ui.Text(takeHome, delta.ToString("+0;-0;+0") + " ↑", phone ? 13 : 15, Ui.Face(FontWeight.Bold), delta < 0 ? Ui.Negative : Ui.Positive,
            phone ? 1.15f : 0f);
        Ui.Text(takeHome, Loc.T("godot.game.hud.next_turn"), phone ? 10 : 11, null, Ui.Muted, phone ? 1.15f : 0f);
        if (!phone)
        {
            // The separator is created first, but the 8 px spacer is added before it, so a gap
            // comes first and then the line.
            ColorRect separator = new() { Color = Ui.Line, CustomMinimumSize = new Vector2(0, 1), MouseFilter = Control.MouseFilterEnum.Ignore };
            Control breath = new() { CustomMinimumSize = new Vector2(0, 8), MouseFilter = Control.MouseFilterEnum.Ignore };
            strip.AddChild(breath);
            strip.AddChild(separator);
        }
        Button withdraw = Ui.Style(new Button
        {
            Text = Loc.T("godot.game.hud.energy_details"),
            Icon = Ui.Glyph(_economyOpen ? "CaretDown" : "CaretRight"),
            Alignment = HorizontalAlignment.Left,
            CustomMinimumSize = new Vector2(0, phone ? 18 : 30),
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        }, Ui.Tone.Row, pad: 0, font: 0);
        withdraw.AddThemeFontSizeOverride("font_size", phone ? 11 : 12);
        if (phone)
        {
            withdraw.AddThemeFontOverride("font", Ui.Tight(Ui.Body, 11, 1.3f));
        }
        withdraw.AddThemeConstantOverride("icon_max_width", 17);
        withdraw.AddThemeConstantOverride("h_separation", 3);
        foreach (string key in new[] { "font_color", "font_focus_color", "icon_normal_color", "icon_focus_color" })
        {
            withdraw.AddThemeColorOverride(key, Ui.Dim);
        }
        // Transparent hover and pressed boxes keep the details toggle looking like plain text.
        withdraw.AddThemeStyleboxOverride("hover", Ui.Flat(Colors.Transparent, 0, 0));
        withdraw.AddThemeStyleboxOverride("pressed", Ui.Flat(Colors.Transparent, 0, 0));
        // Flips the economy flag and calls `Refresh`, which also drives the solid plate styling
        // above and the final reordering below.
        withdraw.Pressed += () => { _economyOpen = !_economyOpen; Refresh(); };
        strip.AddChild(withdraw);
        _focusTargets["economy"] = withdraw;
        if (_economyOpen)
        {
            VBoxContainer balanceSheet = new();
            balanceSheet.AddThemeConstantOverride("separation", 2);
            strip.AddChild(balanceSheet);
            AddBuildReportLine(balanceSheet, Loc.T("godot.game.hud.systems_income"), income.ToString(), Ui.Ink);
            // Upkeep is written with a leading minus sign character in front of the number.
            AddBuildReportLine(balanceSheet, Loc.T("godot.game.hud.fleet_upkeep"), $"−{upkeep}", Ui.Ink);
            // The warning appears when gold plus income minus upkeep is below zero. For example, 3
            // gold, 4 income and 9 upkeep gives -2.
            if (gold + income - upkeep < 0)
            {
                Label warning = Ui.Text(balanceSheet, Loc.T("godot.game.hud.shortfall"), 11, null, Ui.Negative);
                warning.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            }
            balanceSheet.AddChild(new Control { CustomMinimumSize = new Vector2(0, phone ? 8 : 7), MouseFilter = Control.MouseFilterEnum.Ignore });
        }

        _hudTimewarp = null;
        _hudReady = null;
        if (!_multiplayer)
        {
            // Without a session or rewind data the count falls back to 3. It is gated only when
            // monetization is gated and no lives remain.
            int timewarpLives = _local.Session?.Rewind?.LivesLeft ?? 3;
            bool timewarpGated = _monetization.Gated && timewarpLives == 0;
            Button timewarp = Ui.Style(new Button
            {
                Text = Form == HudForm.Portrait && UiSize.X <= 420f ? "" : Loc.T("godot.game.common.timewarp").ToUpper(),
                Icon = Ui.Glyph("Timewarp"),
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(0, Form == HudForm.Landscape ? 28 + 8 : phone ? 32 + 8 : 30 + 8),
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            }, Ui.Tone.Secondary, pad: 5, font: phone && UiSize.X <= 420f ? 10 : 12);
            timewarp.AddThemeFontOverride("font", Ui.Face(FontWeight.Bold, 85, Tracking.Wide));
            timewarp.AddThemeFontSizeOverride("font_size", 13);
            timewarp.AddThemeConstantOverride("icon_max_width", 16);
            timewarp.AddThemeConstantOverride("h_separation", 7);
            timewarp.Pressed += ShowTimeline;
            _hud.AddChild(timewarp);
            _hudTimewarp = timewarp;
            _focusTargets["rewind"] = timewarp;
            // A gated button shows "+". Otherwise it shows filled diamonds for remaining lives,
            // capped at three, and hollow ones for the rest, so one life gives ◆◇◇.
            Label lives = Ui.Text(timewarp, timewarpGated ? "+" : new string('◆', Math.Min(3, timewarpLives)) + new string('◇', Math.Max(0, 3 - timewarpLives)), 14, null, Ui.Gold);
            // The diamonds are pinned inside the button's right edge between 60 and 12 px from it.
            lives.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.RightWide);
            lives.OffsetLeft = -60;
            lives.OffsetRight = -12;
            lives.HorizontalAlignment = HorizontalAlignment.Right;
            // The minimum width grows by the diamonds' width plus 16 px so the label and the
            // diamonds do not overlap.
            timewarp.CustomMinimumSize = new Vector2(timewarp.GetCombinedMinimumSize().X + lives.GetCombinedMinimumSize().X + 16, timewarp.CustomMinimumSize.Y);
        }
        if (!phone)
        {
            // The ready-ship count is shown only on the viewer's own turn. It reads 0 on other
            // turns.
            int mineShips = state.ActivePlayer == viewer ? derived.ReadyUnitIds.Count : 0;
            _hudReady = Ui.Text(_hud, Loc.Plural("godot.game.hud.ships_ready", mineShips), 12, null, Ui.Muted);
            _hudReady.HorizontalAlignment = HorizontalAlignment.Right;
        }

        _hudTurnRow = new HBoxContainer();
        _hudTurnRow.AddThemeConstantOverride("separation", 6);
        _hud.AddChild(_hudTurnRow);
        // Row height and button size are 46 px in Landscape, 52 in Portrait and 60 on Desktop.
        int btn = Form == HudForm.Landscape ? 46 : phone ? 52 : 60;
        Button undo = Ui.GlyphButton(_hudTurnRow, "Undo2", Loc.T("godot.game.hud.undo"), Undo, Ui.Tone.Secondary, btn, 20);
        _hudUndo = undo;
        // Undo is disabled when the viewer cannot act or there is nothing to undo: room undo depth
        // in multiplayer, local history count otherwise. If the room or session is null, the
        // lifted comparison with 0 is false, so that clause alone does not disable it.
        undo.Disabled = !CanAct() || (_multiplayer
            ? _network.Room?.UndoDepth == 0
            : _local.Session?.History.Count == 0);
        Dim(undo);
        _focusTargets["undo"] = undo;
        bool skip = CanSkip;
        // Label priority is skip, then end turn when the viewer can act, then fleet in motion
        // while local planning runs, then waiting.
        Button next = new() { Text = Loc.T(skip ? "godot.game.hud.skip" : CanAct() ? "godot.game.hud.end_turn" : _local.Planning ? "godot.game.hud.fleet_in_motion" : "godot.game.hud.waiting").ToUpper() };
        // The button stays enabled whenever skipping is possible, even when the viewer cannot act.
        next.Disabled = !CanAct() && !skip;
        next.Alignment = HorizontalAlignment.Left;
        next.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        next.CustomMinimumSize = new Vector2(0, btn);
        next.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        Button endTurn = Ui.Style(next, Ui.Tone.Primary, pad: 5, font: phone ? 14 + 2 : 14 + 4);
        endTurn.AddThemeFontOverride("font", Ui.Face(FontWeight.Bold, 80, Tracking.Wide));
        endTurn.AddThemeFontSizeOverride("font_size", phone ? 18 : 20);
        endTurn.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // Exactly one handler is attached. A skip press calls `SkipBotDelays`, any other press
        // calls `EndTurn`.
        if (skip)
        {
            endTurn.Pressed += SkipBotDelays;
        }
        else
        {
            endTurn.Pressed += EndTurn;
        }
        _hudTurnRow.AddChild(endTurn);
        Dim(endTurn);
        _focusTargets["endTurn"] = endTurn;
        // The ↵ keycap is shown only when the UI is not touch-first. It is a 26 px square centred
        // vertically and inset 16 px on phone or 18 px on desktop from the button's right edge.
        if (!TouchFirst)
        {
            PanelContainer keycap = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
            keycap.AddThemeStyleboxOverride("panel", Ui.Flat(new Color("0000001f")));
            endTurn.AddChild(keycap);
            // The key mark uses disabled ink when the end-turn button is disabled.
            Label mark = Ui.Text(keycap, "↵", 15, null, endTurn.Disabled ? Ui.DisabledInk : Ui.GoldInk);
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.CustomMinimumSize = new Vector2(26, 26);
            keycap.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterRight);
            keycap.OffsetLeft = -(phone ? 16 : 18) - 26;
            keycap.OffsetRight = -(phone ? 16 : 18);
            keycap.OffsetTop = -13;
            keycap.OffsetBottom = 13;
        }

        if (_multiplayer)
        {
            // Multiplayer turn controls are added only after the turn row exists.
            BuildMultiplayerTurnControls();
        }

        if (_economyOpen)
        {
            // Moving the open energy plate to the last child draws it after every other HUD child,
            // so the expanded balance sheet sits on top of its neighbours.
            _hud.MoveChild(_hudEnergy, -1);
        }
    }
}
