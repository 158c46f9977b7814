/*
 * Builds a lobby form for map settings, keeps a private GameOptions copy in step with its
 * controls, and renders a debounced preview of the resulting board. Each control edit calls
 * Schedule, which bumps a generation counter, withdraws ReadyOptions and restarts a short one-shot
 * timer. When the timer fires, Preview builds the game on a worker thread and publishes
 * ReadyOptions and the chart summary only if no newer edit or tree exit has bumped the generation
 * in the meantime. Accept and MarkSubmitted compare options by a JSON key that ignores seat, team
 * and identity fields, to decide whether incoming settings replace local edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class MultiplayerMapSetup : VBoxContainer
{
    public event Action Changed;
    private Timer _timer; private SubViewport _viewport; private TextureRect _stage; private BoardView _board; private Label _status;
    /// <summary>
    /// Incremented by every Schedule call and on tree exit; a Preview run captures it at the start
    /// and drops its result if it has changed.
    /// </summary>
    private long _generation;
    /// <summary>
    /// JSON of the last accepted options; Dirty is true while the current Options serialize
    /// differently.
    /// </summary>
    private string _initial;
    public GameOptions Options { get; set; }
    public GameOptions AcceptedOptions { get; set; }
    public bool ReadOnly { get; set; }
    public bool Lobby { get; set; }
    public int[] Occupied { get; set; }
    public GameOptions ReadyOptions { get; private set; }
    public bool Dirty { get; private set; }
    private VBoxContainer _random; private TextEdit _import; private OptionButton _maps; private SpinBox _factions;
    private readonly List<string> _mapIds = new();
    /// <summary>
    /// Name, tile count and seat list of the last successful preview; ShowSummary and SetOccupied
    /// need it.
    /// </summary>
    private (string Name, int Tiles, List<int> Seats)? _chart;
    /// <summary>
    /// FormKey of the options last marked submitted, together with the generation at that moment,
    /// so Accept can tell whether the form was edited after submission.
    /// </summary>
    private string _submitted;
    private long _submittedGeneration;

    /// <summary>
    /// Deep copy by a JSON round trip through the source-generated context, so edits to the copy
    /// leave the source untouched.
    /// </summary>
    public static GameOptions Copy(GameOptions options) => System.Text.Json.JsonSerializer.Deserialize(Json(options), CoreJsonContext.Default.GameOptions);
    private static string Json(GameOptions options) => System.Text.Json.JsonSerializer.Serialize(options, CoreJsonContext.Default.GameOptions);
    /// <summary>
    /// Two options that differ only in humans, teams, turn-order seed, player name or bot count
    /// yield the same key.
    /// </summary>
    private static string FormKey(GameOptions options)
    {
        // Seats are live lobby occupancy; other seat assignments are local form state.
        var structural = Copy(options); structural.Humans = new List<int>(); structural.Teams = null;
        structural.TurnOrderSeed = null;
        // The editable prospector identity is not a board structure.
        structural.PlayerName = null;
        // The host decides bot count for the whole room after each seat is resolved.
        structural.BotCount = null;
        return Json(structural);
    }
    public void MarkSubmitted()
    {
        // With no finished preview, the previous submission record is left as it is.
        if (ReadyOptions != null)
        {
            _submitted = FormKey(ReadyOptions);
            _submittedGeneration = _generation;
        }
    }
    public bool Accept(GameOptions accepted)
    {
        var serialized = Json(accepted);
        // An exact match with the last accepted settings needs no change.
        if (serialized == _initial) return true;
        var key = FormKey(accepted);
        // The accepted settings match the submission, but the form has changed since (the
        // generation moved and the structural key now differs). Adopt the accepted JSON as the new
        // baseline, keep the local edits, and mark them as still unsaved.
        if (key == _submitted && _generation != _submittedGeneration && FormKey(Options) != key)
        {
            _initial = serialized; Dirty = true; ShowSummary(); return true;
        }
        // Refused unless the key matches the submission, or the form is clean and already
        // structurally equal; a clean form showing another map therefore rejects the change.
        if (key != _submitted && (Dirty || key != FormKey(Options))) return false;
        // A remote lobby has no local stale-preview boundary, so its side panel uses the
        // same channel to synchronize the authoritative settings into the view.
        _initial = serialized;
        // Clearing the submission stops a later Accept with the same key from taking the
        // keep-local-edits branch.
        _submitted = null;
        Options = Copy(accepted);
        Dirty = false;
        // ReadyOptions is replaced only when a preview had finished, so the published options
        // follow the accepted ones without a new preview.
        if (ReadyOptions != null) ReadyOptions = Copy(accepted);
        ShowSummary();
        Changed?.Invoke();
        return true;
    }
    public void SetOccupied(int[] seats)
    {
        // An unchanged seat list returns early, so no summary refresh follows.
        if (seats.SequenceEqual(Occupied)) return;
        Occupied = seats;
        // The faction minimum must cover the highest occupied seat: seats [0, 3] give max(2, 4) =
        // 4, and an empty list gives DefaultIfEmpty's 0, so max(2, 1) = 2.
        if (_factions != null) _factions.MinValue = Math.Max(2, seats.DefaultIfEmpty().Max() + 1);
        if (ReadyOptions != null && _chart is { } chart)
        {
            // New occupants join the existing humans, duplicates drop out, and seats the previewed
            // chart lacks are filtered away.
            ReadyOptions.Humans = ReadyOptions.Humans.Concat(seats).Distinct().Where(chart.Seats.Contains).ToList();
            ShowSummary();
        }
    }
    private void ShowSummary()
    {
        // Without both a charted preview and ready options, the status label keeps its previous
        // text.
        if (_chart is not var (name, tiles, seats) || ReadyOptions == null) return;
        _status.Text = name + "\n" + Loc.T("godot.platform.lobby.summary", tiles, seats.Count, ReadyOptions.Humans.Count) +
            (Lobby && Dirty ? "\n" + Loc.T("godot.platform.lobby.autosave") : "");
    }
    private Label Caption(string text)
    {
        var label = new Label { Text = text }; label.AddThemeFontSizeOverride("font_size", 11);
        AddChild(label); return label;
    }
    private OptionButton Choice(Node parent, string label, string[] choices, int selected, Action<int> changed)
    {
        parent.AddChild(new Label { Text = label }); var box = new OptionButton(); box.Disabled = ReadOnly;
        foreach (var choice in choices) box.AddItem(choice);
        // IndexOf returns -1 for an unknown stored value, which falls back to the first item.
        box.Selected = Math.Max(0, selected); parent.AddChild(box);
        // Every edit both updates Options and restarts the preview debounce.
        box.ItemSelected += i => { changed((int)i); Schedule(); };
        return box;
    }
    private SpinBox Number(Node parent, string label, int min, int max, int value, Action<int> changed)
    {
        // The start value is clamped so an out-of-range stored option still shows a legal number;
        // it reaches Options only through the handler, which is attached afterwards.
        parent.AddChild(new Label { Text = label }); var box = new SpinBox { MinValue = min, MaxValue = max, Step = 1, Value = Math.Clamp(value, min, max), Editable = !ReadOnly };
        parent.AddChild(box); box.ValueChanged += v => { changed((int)v); Schedule(); };
        return box;
    }
    public override void _Ready()
    {
        // Options is replaced by a copy so form edits leave the caller's instance untouched; the
        // baseline is AcceptedOptions when given, so a differing local form starts out Dirty.
        Options = Copy(Options); _initial = Json(AcceptedOptions ?? Options);
        AddThemeConstantOverride("separation", 8);
        Caption(Loc.T(ReadOnly ? "godot.platform.lobby.map_settings_host" : "godot.platform.lobby.map_settings"));
        // Only maps for two or more players are offered; the extra last entry is the import
        // choice, whose id is custom.
        var realMaps = MapCatalog.Maps.Where(m => m.PlayerCount >= 2).ToArray();
        _mapIds.AddRange(realMaps.Select(m => m.Id)); _mapIds.Add("custom");
        // Leaving the custom map drops any pasted map data, so it isn't carried into other maps.
        _maps = Choice(this, Loc.T("godot.platform.lobby.cluster"), realMaps.Select(m => m.Name).Append(Loc.T("godot.platform.lobby.import_map")).ToArray(),
            _mapIds.IndexOf(Options.Map), i => { Options.Map = _mapIds[i]; if (Options.Map != "custom") Options.MapData = null; UpdateFields(); });
        Choice(this, Loc.T("godot.platform.lobby.bot_command"), [Loc.T("godot.platform.lobby.difficulty.relaxed"), Loc.T("godot.platform.lobby.difficulty.standard"), Loc.T("godot.platform.lobby.difficulty.ruthless")], Array.IndexOf(new[] { "relaxed", "standard", "ruthless" }, Options.Difficulty), i => Options.Difficulty = new[] { "relaxed", "standard", "ruthless" }[i]);
        _random = new VBoxContainer(); _random.AddThemeConstantOverride("separation", 8); AddChild(_random);
        var seedRow = new HBoxContainer(); _random.AddChild(seedRow);
        var seed = new LineEdit { Text = Options.Seed, MaxLength = 64, PlaceholderText = Loc.T("godot.platform.lobby.seed_placeholder"), Editable = !ReadOnly, SizeFlagsHorizontal = SizeFlags.ExpandFill }; seedRow.AddChild(seed); seed.TextChanged += v => { Options.Seed = v; Schedule(); };
        // Reroll takes the first eight hex characters of a new GUID as the seed.
        var reroll = new Button { Text = Loc.T("godot.platform.lobby.reroll"), Disabled = ReadOnly }; seedRow.AddChild(reroll); reroll.Pressed += () => { seed.Text = Guid.NewGuid().ToString("N")[..8]; Options.Seed = seed.Text; Schedule(); };
        Choice(_random, Loc.T("godot.platform.lobby.size"), [Loc.T("godot.platform.lobby.size.small"), Loc.T("godot.platform.lobby.size.medium"), Loc.T("godot.platform.lobby.size.large")], Array.IndexOf(new[] { "small", "medium", "large" }, Options.Size), i => Options.Size = new[] { "small", "medium", "large" }[i]);
        _factions = Number(_random, Loc.T("godot.platform.lobby.factions"), Math.Max(2, Occupied.DefaultIfEmpty().Max() + 1), 16, Options.PlayerCount, v => Options.PlayerCount = v);
        Number(_random, Loc.T("godot.platform.lobby.nebula_coverage"), 0, 24, Options.ForestPercent, v => Options.ForestPercent = v).Step = 2;
        Number(_random, Loc.T("godot.platform.lobby.starting_colonies"), 1, 3, Options.TownsPerFaction, v => Options.TownsPerFaction = v);
        var scatter = new CheckButton { Text = Loc.T("godot.platform.lobby.scattered_claims"), ButtonPressed = Options.ScatteredClaims, Disabled = ReadOnly }; _random.AddChild(scatter);
        scatter.Toggled += v => { Options.ScatteredClaims = v; Schedule(); };
        void Rule(string text, bool value, Action<bool> set) { var b = new CheckButton { Text = text, ButtonPressed = value, Disabled = ReadOnly }; _random.AddChild(b); b.Toggled += v => { set(v); Schedule(); }; }
        Rule(Loc.T("godot.platform.lobby.ion_storms"), Options.IonStorms, v => Options.IonStorms = v);
        Rule(Loc.T("godot.platform.lobby.stellar_harvesters"), Options.StellarHarvesters, v => Options.StellarHarvesters = v);
        Rule(Loc.T("godot.platform.lobby.cargo"), Options.Cargo, v => Options.Cargo = v);
        var raids = new CheckButton { Text = Loc.T("godot.platform.lobby.void_raids"), ButtonPressed = Options.VoidRaids, Disabled = ReadOnly, TooltipText = Loc.T("godot.platform.lobby.void_raids_tip") }; AddChild(raids);
        raids.Toggled += v => { Options.VoidRaids = v; Schedule(); };
        _import = new TextEdit { Text = Options.MapData ?? "", PlaceholderText = Loc.T("godot.platform.lobby.import_placeholder"), CustomMinimumSize = new Vector2(0, 100), Editable = !ReadOnly }; AddChild(_import);
        _import.TextChanged += () => { Options.MapData = _import.Text; Schedule(); };
        // MoveChild places the preview image directly under the caption, above the controls added
        // earlier.
        _stage = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, TextureFilter = CanvasItem.TextureFilterEnum.Linear, CustomMinimumSize = new Vector2(0, 270), MouseFilter = MouseFilterEnum.Ignore }; AddChild(_stage); MoveChild(_stage, 1);
        // The board renders into an offscreen viewport whose texture the TextureRect shows;
        // UpdateMode.Once draws a single frame, so every change must request another.
        _viewport = new SubViewport { TransparentBg = true, Size = new Vector2I(600, 400), RenderTargetUpdateMode = SubViewport.UpdateMode.Once }; _stage.AddChild(_viewport); _stage.Texture = _viewport.GetTexture();
        _board = new BoardView { PreviewArea = true, ReducedMotion = true }; _viewport.AddChild(_board);
        _status = Caption(Loc.T("godot.platform.lobby.charting")); _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _timer = new Timer { WaitTime = 0.22, OneShot = true }; AddChild(_timer); _timer.Timeout += Preview;
        // The first preview is queued through the same debounce as later edits.
        UpdateFields(); Schedule(change: false);
    }
    private void UpdateFields()
    {
        if (_random == null) return;
        // Generator settings show only for the uncharted map and the import box only for custom;
        // the null guard covers calls before _Ready has built the controls.
        _random.Visible = Options.Map == "uncharted"; _import.Visible = Options.Map == "custom";
    }
    private void Schedule(bool change = true)
    {
        if (_timer == null) return;
        // Any result still in flight becomes stale, ready options are withdrawn until a new
        // preview succeeds, and Dirty is recomputed against the accepted JSON.
        _generation++; ReadyOptions = null; Dirty = Json(Options) != _initial; _board.Visible = false;
        _status.Text = Loc.T("godot.platform.lobby.charting");
        // Start restarts a running timer, so rapid edits produce one preview 0.22 seconds after
        // the last.
        Changed?.Invoke(); _timer.Start();
    }
    private async void Preview()
    {
        // Captured before the await; comparing it afterwards discards results overtaken by newer
        // edits or a tree exit.
        var generation = _generation;
        var options = Copy(Options);
        try
        {
            if (string.IsNullOrWhiteSpace(options.Seed) || options.Seed.Length > 64) throw new ArgumentException(Loc.T("godot.platform.lobby.error.seed_length"));
            if (options.Map == "custom" && (string.IsNullOrWhiteSpace(options.MapData) || options.MapData.Length > 750000)) throw new ArgumentException(Loc.T("godot.platform.lobby.error.map_size"));
            var input = Copy(options);
            // The preview makes only seat 0 human and sets no teams, so local seat choices don't
            // affect the generated board.
            input.Humans = new List<int> { 0 };
            input.Teams = null;
            // Game creation and presentation run off the main thread; scene nodes are touched only
            // after the await.
            var preview = await Task.Run(() => { var chart = GameEngine.CreateGame(input); return (chart, CoreSession.Present(chart)); });
            if (!IsInstanceValid(this) || !IsInsideTree() || generation != _generation) return;
            var players = preview.chart.Players.Count;
            var seats = GameEngine.Seats(preview.chart);
            var tiles = preview.chart.Tiles.Count;
            // Boards outside 20 to 2000 tiles are rejected and reported through the catch block.
            if (tiles is < 20 or > 2000) throw new ArgumentException(Loc.T("godot.platform.lobby.error.system_count"));
            if (Occupied.Any(seat => !seats.Contains(seat))) throw new ArgumentException(Loc.T("godot.platform.lobby.error.occupied_seat"));
            options.PlayerCount = players;
            // Example: humans [1, 6], occupied [0] and seats 0 to 3 give [1, 0].
            options.Humans = options.Humans.Concat(Occupied).Distinct().Where(seats.Contains).ToList();
            // When nobody is left, the chart's first seat becomes human, so at least one remains.
            if (options.Humans.Count == 0) options.Humans = new List<int> { seats[0] };
            // Teams are resized to the player count, padding with null and dropping extras.
            options.Teams = options.Teams == null ? null : Enumerable.Range(0, players).Select(i => i < options.Teams.Count ? options.Teams[i] : null).ToList();
            ReadyOptions = options;
            _board.Visible = true;
            _board.ShowPosition(preview.Item2);
            _board.Mark(null, [], false);
            // Requests one fresh frame now that the board shows the new position.
            _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            // The name falls back from the chart's own name to the catalog entry, then to a
            // generic imported label.
            _chart = (preview.chart.MapName ?? MapCatalog.Maps.Find(m => m.Id == options.Map)?.Name ?? Loc.T("godot.platform.lobby.imported_cluster"), preview.chart.Tiles.Count, seats);
            ShowSummary();
            Changed?.Invoke();
        }
        catch (Exception exception)
        {
            // Errors from a stale run are ignored; the current run withdraws ready options and
            // shows the message as status.
            if (IsInstanceValid(this) && IsInsideTree() && generation == _generation)
            {
                ReadyOptions = null;
                _status.Text = exception.Message; Changed?.Invoke();
            }
        }
    }
    public override void _Process(double delta)
    {
        // The canvas transform scale makes the raster follow any zoom or UI scaling applied to the
        // panel.
        var scale = _stage.GetGlobalTransformWithCanvas().Scale.Abs();
        var world = _stage.Size * scale;
        // Redraw in proportion to effort: 1:1 where affordable, a capped, never refused
        // finer raster where the panel stands out at a scale the backing store cannot
        // supply, and inside a rounded-up extent so no page edge falls between pixels.
        var detail = Mathf.Min(2f, 4096f / Mathf.Max(1f, Mathf.Max(world.X, world.Y)));
        Vector2I size = new(Math.Max(1, (int)Math.Ceiling(world.X * detail)), Math.Max(1, (int)Math.Ceiling(world.Y * detail)));
        // Resizing, refitting and redrawing happen only when the target size changes.
        if (_viewport.Size == size) return;
        _viewport.Size = size;
        _board.Fit();
        _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
    }
    /// <summary>
    /// Bumping the generation makes any pending Preview drop its result after the node leaves the
    /// tree.
    /// </summary>
    public override void _ExitTree() => _generation++;
}
