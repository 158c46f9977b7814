using System;
using System.Linq;
using System.Threading.Tasks;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

// Main's dialogs (the decision overlay, the game menu, the age question) and small members the other Main files share.
public partial class Main : Node2D
{
    /// <summary>The names CallDeferred is given for Main's own methods.</summary>
    public new class MethodName : Node2D.MethodName
    {
        public static readonly StringName RefreshGeneratorPreview = "RefreshGeneratorPreview";
        public static readonly StringName Capture = "Capture";
    }

    /// <summary>
    /// The identity screen, in the IdentityScope version (Main.ScreenScopes.cs, Main.CodeStep.cs). Deleting needs
    /// no age answer; every other intent asks for it first and comes back here once it is given.
    /// </summary>
    void ShowIdentity(string address, Action back, string intent = "")
    {
        var scope = new IdentityScope { owner = this, address = address, back = back, intent = intent, email = "" };
        if (intent != "delete" && !RequireAge(scope.ReopenAtAddress)) return;
        scope.server = ServerConnection.NormalizeAddress(address);
        scope.ShowStep(intent.Length > 0 ? "email" : "choose");
    }

    /// <summary>The decision overlay (one at a time): a dimmed screen with a centred panel; returns the panel's box.</summary>
    VBoxContainer DecisionBox(int separation)
    {
        CloseDecision();
        var overlay = new ColorRect { Color = new Color("020b12a0"), MouseFilter = Control.MouseFilterEnum.Stop, ZIndex = 100 };
        _ui.AddChild(overlay);
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _decision = overlay;
        var center = new CenterContainer();
        overlay.AddChild(center);
        center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(Mathf.Min(430, UiSize.X - 32), 0) };
        panel.AddThemeStyleboxOverride("panel", PanelStyle("0B2029FA", 28, true));
        center.AddChild(panel);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", separation);
        panel.AddChild(box);
        return box;
    }

    /// <summary>The in-game menu: a decision overlay of choices, with a footer of toggles and exits.</summary>
    void ShowGameMenu()
    {
        if (Current is null) return;
        var menu = new GameMenuScope { main = this };
        var box = DecisionBox(10);
        Label(box, Loc.T("godot.game.game_menu.title"), 32).AddThemeFontOverride("font", Serif);
        void Choice(string text, Action action) => Button(box, text, new DecisionChoiceScope { menu = menu, action = action }.Choose);
        Choice(Loc.T("godot.game.game_menu.resume"), () => { });
        Choice(Loc.T("godot.game.common.journal"), ShowJournal);
        Choice(Loc.T("godot.game.common.field_guide"), ShowHelp);
        if (!_multiplayer && !Watching) Choice(Loc.T("godot.game.game_menu.restart"), menu.ConfirmRestart);
        if (!Watching && Current.Winner is null) Choice(Loc.T("godot.game.game_menu.surrender"), menu.ConfirmSurrender);
        menu.footer = new HFlowContainer { Alignment = FlowContainer.AlignmentMode.Center };
        box.AddChild(menu.footer);
        menu.AddFooterButton(Loc.T(_prefs.Muted ? "godot.game.game_menu.sound_off" : "godot.game.game_menu.sound_on"), menu.ToggleSound);
        menu.AddFooterButton(Loc.T(_prefs.MusicMuted ? "godot.game.game_menu.music_off" : "godot.game.game_menu.music_on"), menu.ToggleMusic);
        menu.AddFooterButton(Loc.T("godot.game.common.settings"), ShowSettings);
        menu.AddFooterButton(Loc.T("godot.game.common.main_menu"), ShowMenu);
        if (CanQuit) menu.AddFooterButton(Loc.T("godot.game.game_menu.save_quit"), menu.SaveAndQuit);
        box.GetChild<Button>(1).GrabFocus();
    }

    private sealed partial class GameMenuScope
    {
        public Main main;
        public Action sendSurrender;
        public HFlowContainer footer;
    }

    /// <summary>
    /// The age question (AgeGateScope, AgeFormScope and AgeBandScope in Main.Scopes.cs). An under-13
    /// answer blocks the gate: it can be answered again or the game quit, not closed.
    /// </summary>
    void ShowAgeGate(Action next = null)
    {
        // One gate at a time: the open one keeps its own next step.
        if (_ageWindow is not null && IsInstanceValid(_ageWindow)) return;
        var gate = new AgeGateScope { main = this, next = next, blocked = _prefs.AgeBand == "under13" };
        gate.window = _ageWindow = new Window { Title = Loc.T("age.group"), Theme = _ui.Theme };
        _cancelAge = gate.CloseIfAllowed;
        gate.window.CloseRequested += gate.CloseIfAllowed;
        gate.window.WindowInput += gate.HandleInput;
        _local.SetEnabled(false);
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", PanelStyle("0B2029FA", 24));
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        gate.window.AddChild(panel);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 12);
        panel.AddChild(box);
        Label(box, Loc.T(gate.blocked ? "age.blocked" : "age.question"), 16);
        var form = new AgeFormScope { gate = gate, selected = "" };
        var bands = new ButtonGroup();
        foreach (var band in new[] { "under13", "teen", "adult" })
        {
            var choice = new CheckBox { Text = Loc.T("age." + band), ButtonGroup = bands };
            choice.Toggled += new AgeBandScope { band = band, form = form }.OnToggled;
            box.AddChild(choice);
        }
        form.permissionRow = new HBoxContainer();
        box.AddChild(form.permissionRow);
        form.permission = new CheckBox { Text = Loc.T("age.parental_permission") };
        form.permission.Toggled += form.OnPermissionToggled;
        form.permissionRow.AddChild(form.permission);
        form.failure = Label(box, "", 12);
        form.failure.Modulate = Ui.Negative;
        form.failure.Visible = false;
        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        box.AddChild(actions);
        if (gate.blocked) Button(actions, Loc.T("godot.game.common.quit"), gate.Quit);
        else Button(actions, Loc.T("process.cancel"), gate.Cancel);
        form.proceed = GoldButton(actions, Loc.T("godot.main.confirm.accept"), form.Submit, true);
        _ui.AddChild(gate.window);
        form.Refresh();
    }

    /// <summary>Fades a hover cue in or out; with reduced motion it is set at once.</summary>
    void Hover(CanvasItem item, float alpha)
    {
        if (_prefs.ReducedMotion) { item.Modulate = item.Modulate with { A = alpha }; return; }
        CreateTween().TweenProperty(item, "modulate:a", alpha, 0.12);
    }

    /// <summary>Sizes the field guide's card inside its shade: the header on top, the scrolling rules below.</summary>
    void LayoutFieldGuide()
    {
        if (_fieldGuide is null || !IsInstanceValid(_fieldGuide)) return;
        var shell = _fieldGuide.GetChild<Control>(0);
        var header = shell.GetChild<Control>(0);
        var scroll = shell.GetChild<Control>(1);
        var size = _fieldGuide.Size;
        // 24 is the padding of the card's own style (ShowHelp's PanelStyle).
        const float pad = 24;
        var margin = size.X <= 800 ? 10 : 40;
        var width = Mathf.Min(1000, size.X - margin * 2);
        var height = Mathf.Max(0, size.Y - margin * 2);
        shell.Position = new Vector2((size.X - width) / 2, margin);
        shell.Size = new Vector2(width, height);
        var headerHeight = header.GetCombinedMinimumSize().Y;
        header.Position = new Vector2(pad, pad);
        header.Size = new Vector2(width - pad * 2, headerHeight);
        scroll.Position = new Vector2(pad, pad + headerHeight + 16);
        scroll.Size = new Vector2(width - pad * 2, Mathf.Max(0, height - headerHeight - pad * 2 - 16));
    }

    /// <summary>Shows the current state again: the board, the HUD and the marked targets.</summary>
    void Refresh() => Present();

    /// <summary>A group in the tile tooltip's row, laid out by hand (UpdateTooltip's Arrange).</summary>
    static Control WithIcon(Node parent)
    {
        var group = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        parent.AddChild(group);
        return group;
    }

    /// <summary>Leaves the result screen for the menu, or for the game of the lesson chosen next.</summary>
    void Open(string screen)
    {
        _resultOverlay?.QueueFree();
        _resultOverlay = null;
        if (screen == "game") Start(new GameOptions { Map = _prefs.TutorialId, Seed = _prefs.TutorialId }, false);
        else ShowMenu();
    }

    /// <summary>Leaves the result screen to look back over the game in the timeline, from its start.</summary>
    void ReviewWinner(GameState state, bool victory, bool lessonDone)
    {
        _resultOverlay?.QueueFree();
        _resultOverlay = null;
        ShowTimeline(0);
    }

    /// <summary>A row of the map list: a flat, left-aligned button with an optional glyph.</summary>
    static Button ListRow(Node parent, string text, Action<Control> style, Action pressed, string icon = null)
    {
        var row = FlatButton(parent, text, pressed, 14);
        row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.Alignment = HorizontalAlignment.Left;
        if (icon is not null) row.Icon = Ui.Glyph(icon);
        style(row);
        return row;
    }

    static void Divider(Node parent, int height) =>
        parent.AddChild(new Control { CustomMinimumSize = new Vector2(0, height), MouseFilter = Control.MouseFilterEnum.Ignore });

    static string AtlasKindName(string kind) => Loc.Text("godot.game.atlas.kind." + kind, kind);

    static string AtlasIcon(MapInfo map) => map.Kind == "procedural" ? "Cluster" : "Constellation";

    /// <summary>A "#RRGGBB" or "#AARRGGBB" colour; Godot reads eight digits as RRGGBBAA, so alpha moves to the end.</summary>
    static Color ArgbRgb(string color) => new(color.Length == 9 ? "#" + color[3..] + color[1..3] : color);

    /// <summary>A line of the economy sheet: the label on the left, the amount on the right.</summary>
    static void AddBuildReportLine(Node parent, string label, string value, Color color)
    {
        var line = new HBoxContainer();
        parent.AddChild(line);
        Ui.Text(line, label, 12, null, Ui.Muted).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        Ui.Text(line, value, 12, Ui.Face(700), color).HorizontalAlignment = HorizontalAlignment.Right;
    }

    Button _hudUndo;

    void Undo() => Command(new GameAction { Type = "undo" });

    /// <summary>Picks a deployment tool whose card has no level (town, present, dread, land).</summary>
    void SetTool(string tool)
    {
        _tool = tool;
        MarkTargets();
        ShowCommands();
    }

    void ToggleRanges()
    {
        _prefs.ShowDefense = !_prefs.ShowDefense;
        _storage.SavePreferences(_prefs);
        // The defense toggle is not part of the command context, so the HUD is rebuilt by hand.
        _commandContext = null;
        ShowCommands();
    }

    void ToggleSound()
    {
        _prefs.Muted = !_prefs.Muted;
        _storage.SavePreferences(_prefs);
        if (!_prefs.Muted) Chime();
        ShowCommands();
    }

    private sealed partial class CodeStepScope
    {
        public Func<Task> deleteAccount;
    }

    // The notification list's scopes (ShowNotifications, Main.CodeStep.cs).
    private sealed class NotificationListScope
    {
        public Main main;
        public string server;
    }

    private sealed class NotificationScope
    {
        public NotificationListScope list;
        public string id;
        public string room;

        /// <summary>Opens the notification's room on the server the list came from.</summary>
        internal void OpenRoom() => list.main.Async(async () =>
        {
            await list.main.Authenticate(list.server, list.main._prefs.PlayerName);
            list.main._multiplayer = true;
            list.main._network.ConnectRoom(list.server, room, list.main._token);
        });
    }
}
