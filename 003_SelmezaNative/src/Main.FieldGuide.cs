/*
 * Builds the in-game field guide as a modal overlay entirely from code, and adds helpers that
 * classify the screen shape and platform for the HUD. ShowHelp stacks a full-screen shade, a panel
 * shell, a header with a close button and a scrolling column of rule, unit and terrain cards. The
 * cards come from GuideRule, GuideUnit and GuideParagraph. The overlay is stored in _fieldGuide,
 * which also blocks a second copy. LayoutFieldGuide is subscribed to size changes so the shell is
 * re-placed whenever the header or viewport changes.
 */
using Selmeza.Contracts;
using Selmeza.Core;
using System.IO.Compression;
using System.Text.Json;
using Godot;
using System;
using System.Linq;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    /// <summary>The field guide in the paint used for the rest of the interface.</summary>
    private void ShowHelp()
    {
        // Returns early while a guide is already open, so repeated help requests never stack
        // overlays.
        if (_fieldGuide != null) return;
        // Records the control that had focus before the close button takes it.
        _fieldGuideFocus = GetViewport().GuiGetFocusOwner();
        // MouseFilter Stop keeps clicks from reaching the board beneath, and ZIndex 100 draws the
        // shade above the rest of the interface.
        var shade = new ColorRect { Color = new Color("020b1299"), MouseFilter = Control.MouseFilterEnum.Stop, ZIndex = 100 };
        _ui.AddChild(shade);
        shade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _fieldGuide = shade;
        var shell = new Panel { ClipContents = true };
        shell.AddThemeStyleboxOverride("panel", PanelStyle("10232dfc", 24));
        shade.AddChild(shell);
        var header = new HBoxContainer();
        shell.AddChild(header);
        var titles = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        header.AddChild(titles);
        Label(titles, Loc.T("godot.game.guide.title"), 36).AddThemeFontOverride("font", Serif);
        var close = IconButton(header, "X", Loc.T("godot.game.guide.close"), CloseFieldGuide);
        close.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin; close.CustomMinimumSize = new Vector2(44, 44);
        // Only vertical scrolling is allowed, so the content column is laid out to the scroll
        // width.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _fieldGuideScroll = scroll;
        shell.AddChild(scroll);
        var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 20);
        scroll.AddChild(content);
        var rules = new GridContainer { Columns = 3 };
        rules.AddThemeConstantOverride("h_separation", 22); rules.AddThemeConstantOverride("v_separation", 16);
        content.AddChild(rules);
        GuideRule(rules, "Flag", Loc.T("godot.game.guide.movement.title"), Loc.T("godot.game.guide.movement.body"));
        GuideRule(rules, "Shield", Loc.T("godot.game.guide.attack.title"), Loc.T("godot.game.guide.attack.body"));
        GuideRule(rules, "Energy", Loc.T("godot.game.guide.production.title"), Loc.T("godot.game.guide.production.body"));
        Rule(content);
        var fleet = new GridContainer { Columns = 4 };
        fleet.AddThemeConstantOverride("h_separation", 12); fleet.AddThemeConstantOverride("v_separation", 16);
        content.AddChild(fleet);
        var tiers = new[] { Loc.T("godot.game.guide.unit.scout_wing"), Loc.T("godot.game.guide.unit.frigate"), Loc.T("godot.game.guide.unit.cruiser"), Loc.T("godot.game.guide.unit.dreadnought") };
        // These are the fallback upkeep values for tiers 1–4, each three times the previous, used
        // when no game state supplies unit rules.
        var dues = new[] { 2, 6, 18, 54 };
        for (var tier = 1; tier <= 4; tier++)
        {
            // In the menu there is no live game, so rule is null and every value falls back. Tier
            // 3 then shows tiers[2], cost 3*10 = 30 and upkeep dues[2] = 18.
            var state = _menu ? null : Current;
            var rule = state == null ? null : GameEngine.UnitRules(state, tier);
            // Math.Max clamps a negative Viewer to 0 before the modulo, so Viewer -1 gives
            // "ship-0-2" and Viewer 17 gives "ship-1-2" for tier 2.
            GuideUnit(fleet, $"ship-{Math.Max(0, Viewer) % 16}-{tier}", rule?.Name ?? tiers[tier - 1],
                Loc.T("godot.game.common.strength", tier), Loc.T("godot.game.guide.unit_cost", rule?.Cost ?? tier * 10, rule?.Upkeep ?? dues[tier - 1]));
        }
        Rule(content);
        GuideParagraph(content, Loc.T("godot.game.guide.commission.paragraph"));
        GuideParagraph(content, Loc.T("godot.game.guide.terrain.paragraph"));
        var terrain = new GridContainer { Columns = 3 };
        terrain.AddThemeConstantOverride("h_separation", 12);
        content.AddChild(terrain);
        GuideUnit(terrain, "ion-storm", Loc.T("godot.game.guide.ion_storm"), Loc.T("godot.game.guide.ion_storm.production"), Loc.T("godot.game.guide.ion_storm.restriction"));
        GuideUnit(terrain, "gold-mine", Loc.T("godot.game.guide.harvester"), Loc.T("godot.game.guide.harvester.production"), Loc.T("godot.game.guide.harvester.bonus"));
        GuideUnit(terrain, "cargo", Loc.T("godot.game.guide.cargo"), Loc.T("godot.game.guide.cargo.description"), Loc.T("godot.game.guide.cargo.collect"));
        GuideParagraph(content, Loc.T("godot.game.guide.hazards.paragraph"));
        var pirates = new GridContainer { Columns = 2 };
        content.AddChild(pirates);
        GuideUnit(pirates, "bandit", Loc.T("godot.game.guide.pirate"), Loc.T("godot.game.guide.pirate.role"), Loc.T("godot.game.guide.pirate.clear"));
        GuideUnit(pirates, "camp", Loc.T("godot.game.guide.pirate_base"), Loc.T("godot.game.guide.pirate_base.defense"), Loc.T("godot.game.guide.pirate_base.capture"));
        GuideParagraph(content, Loc.T("godot.game.guide.pirates.paragraph"));
        GuideParagraph(content, Loc.T("godot.game.guide.bases.paragraph"));
        var voids = new GridContainer { Columns = 4 };
        voids.AddThemeConstantOverride("h_separation", 12);
        content.AddChild(voids);
        GuideUnit(voids, "grave", Loc.T("godot.game.guide.wreckage"), Loc.T("godot.game.guide.wreckage.role"), Loc.T("godot.game.guide.wreckage.note"));
        GuideUnit(voids, "zombie", Loc.T("godot.game.guide.creature"), Loc.T("godot.game.guide.creature.role"), Loc.T("godot.game.guide.creature.note"));
        GuideUnit(voids, "haunted-town", Loc.T("godot.game.guide.derelict"), Loc.T("godot.game.guide.derelict.role"), Loc.T("godot.game.guide.derelict.note"));
        GuideUnit(voids, "dread-knight", Loc.T("godot.game.guide.titan"), Loc.T("godot.game.guide.titan.role"), Loc.T("godot.game.guide.titan.note"));
        GuideParagraph(content, Loc.T("godot.game.guide.void.paragraph"));
        GuideParagraph(content, Loc.T("godot.game.guide.undo.paragraph"));
        Rule(content);
        GuideParagraph(content, Loc.T("godot.game.guide.shortcuts"));
        // Layout reruns when the header's minimum size changes or the shade resizes. The direct
        // call performs the first placement.
        header.MinimumSizeChanged += LayoutFieldGuide;
        shade.Resized += LayoutFieldGuide; LayoutFieldGuide();
        // Focus moves to the close button so keyboard users land on a usable control inside the
        // overlay.
        close.GrabFocus();
    }

    private static void GuideParagraph(Node parent, string text)
    {
        // Paragraphs use size 12, the muted tint and extra line spacing, which sets them apart
        // from card titles.
        var paragraph = Label(parent, text, 12);
        paragraph.Modulate = BoardView.Muted;
        paragraph.AddThemeConstantOverride("line_spacing", 5);
    }

    private static void GuideRule(Node parent, string icon, string title, string text)
    {
        var stack = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", 10);
        parent.AddChild(stack);
        // The glyph name picks an SVG under the UI glyph folder, drawn at 22×22 and tinted gold.
        Picture(stack, "res://Assets/UI/Glyphs/" + icon + ".svg", new Vector2(22, 22)).Modulate = BoardView.Gold;
        Label(stack, title, 14);
        GuideParagraph(stack, text);
    }

    private static void GuideUnit(Node parent, string art, string title, string strength, string cost)
    {
        var stack = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", 6);
        parent.AddChild(stack);
        // The art name picks an SVG under the art folder, drawn at 50×60 above three centred text
        // lines.
        Picture(stack, "res://Assets/Art/" + art + ".svg", new Vector2(50, 60));
        foreach (var text in new[] { title, strength, cost })
        {
            // The title line is size 13 at full brightness. Strength and cost lines are size 11
            // and muted.
            var label = Label(stack, text, text == title ? 13 : 11);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            if (text != title) label.Modulate = BoardView.Muted;
        }
    }

    private enum HudForm { Portrait, Landscape, Desktop }
    /// <summary>
    /// A short landscape screen is checked first, so 960×540 is Landscape. Otherwise a narrow or
    /// short screen is Portrait: 540×960 and 500×500 both are. Anything wider than 800 and taller
    /// than 540, such as 1280×720, is Desktop.
    /// </summary>
    private HudForm Form
    {
        get
        {
            var size = UiSize;
            if (size.Y <= 540 && size.X > size.Y) return HudForm.Landscape;
            if (size.X <= 800 || size.Y <= 540) return HudForm.Portrait;
            return HudForm.Desktop;
        }
    }
    private static bool TouchFirst
    {
        get {
            // True only when the OS name is Android or iOS. Every other platform counts as not
            // touch-first.
            var os = OS.GetName();
            return os == "Android" || os == "iOS"; }
    }
    /// <summary>Platform safety insets in the Main.cs panel coordinate plane.</summary>
    private (float Left, float Top, float Right, float Bottom) SafeInsets()
    {
        // The safe area comes in viewport pixels and is divided by InterfaceScale to reach panel
        // units. Right and bottom are the gaps from the safe area's end to the visible edge. A
        // 2400-wide view with the safe area ending at 2300 and scale 2 gives Right 50.
        var size = GetViewport().GetVisibleRect().Size; var area = SafeArea.For(GetViewport()); var scale = InterfaceScale;
        return (area.Position.X / scale, area.Position.Y / scale, (size.X - area.End.X) / scale, (size.Y - area.End.Y) / scale);
    }
    private static PanelContainer HudPlate(Node parent, int left, int top, int right, int bottom, int cut = 8)
    {
        // The four content margins are set per side on a chamfered plate style. cut defaults to 8
        // when callers omit it.
        var plate = new PanelContainer(); var style = Ui.Chamfer(Ui.Plate, cut, 0, 0, true);
        style.ContentMarginLeft = left; style.ContentMarginTop = top; style.ContentMarginRight = right; style.ContentMarginBottom = bottom;
        plate.AddThemeStyleboxOverride("panel", style); parent.AddChild(plate); return plate;
    }
    private static void Dim(BaseButton button)
    {
        // Only disabled buttons are faded to 45% alpha. Enabled buttons keep whatever Modulate
        // they already had.
        if (button.Disabled) button.Modulate = new Color(1, 1, 1, 0.45f);
    }
}
