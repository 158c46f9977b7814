/*
 * Runs an in-game hex map editor as a Godot control that holds one immutable MapDraft, an undo and
 * redo history of earlier drafts, and the panels that edit it. Each edit goes through Change,
 * which normalizes the new draft, records history and calls Refresh. Refresh reformats the draft
 * to text and revalidates it with Charts.Inspect whenever the draft instance has changed, then
 * pushes the result into the board, toolbar, inspector and check list. Save, campaign save, export
 * and playtest all work from that formatted text and the latest report, and saving and playtest
 * are blocked while the report is not playable. About 0.3 seconds after the latest full refresh,
 * _Process writes the text and save state to a draft backup that the constructor restores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class MapEditor : Control
{
    /// <summary>
    /// Absolute path of the campaign data folder, resolved relative to the project directory. It is
    /// set only when the running build has the "editor" feature and is null otherwise, which hides
    /// campaign listing and saving.
    /// </summary>
    static readonly string? Campaign = OS.HasFeature("editor")
        ? Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "../selmeza-server/shared/data/campaign")) : null;
    /// <summary>
    /// Campaign file names are two or more digits, a hyphen, then lowercase letters, digits and
    /// hyphens, ending in .json, for example 03-north-ring.json. Only matching files are listed,
    /// and their leading number decides the number of the next new save.
    /// </summary>
    static readonly Regex CampaignFile = new(@"^\d{2,}-[a-z0-9-]+\.json$");
    /// <summary>
    /// Checked on each use, so a folder created or removed while the editor runs is noticed at the
    /// next menu open or save.
    /// </summary>
    static bool DiskAvailable => Campaign != null && Directory.Exists(Campaign);
    /// <summary>
    /// Storage key for the autosaved backup, a JSON object holding the text, the source id and the
    /// saved text.
    /// </summary>
    const string DraftFile = "editor-draft.v1.json";
    /// <summary>
    /// Set by the owner; when it returns true, file dialogs use Godot's own dialog instead of the
    /// native one.
    /// </summary>
    public Func<bool> ControllerActive = () => false;
    readonly NativeStorage _storage;
    readonly MyCharts _charts;
    /// <summary>
    /// Undo and redo stacks of whole drafts. _past grows at the end and Change trims it to 100
    /// entries; _future keeps the most recently undone draft at index 0.
    /// </summary>
    readonly List<MapDraft> _past = [], _future = [];
    MapDraft _draft;
    /// <summary>
    /// Active paint brush; null means the select tool. The editor starts with grass terrain.
    /// </summary>
    Brush? _brush = new("terrain", "grass", 0);
    ChartHex? _selected;
    /// <summary>
    /// Owner index applied by claim, town and ship brushes; null means neutral.
    /// </summary>
    int? _faction = 0;
    /// <summary>
    /// Id of the saved chart or campaign entry the draft was loaded from or last saved as. Saving
    /// back to that id skips the overwrite prompt.
    /// </summary>
    string? _sourceId;
    /// <summary>
    /// _savedText is the formatted text at the last load or save, and _text is the formatted
    /// current draft. The unsaved marker and the discard prompts compare the two.
    /// </summary>
    string _savedText, _text = "";
    /// <summary>
    /// _stroke is true while a paint drag merges cell edits into one undo step. _syncing is true
    /// while Refresh writes into the text fields, so their change handlers make no edit.
    /// </summary>
    bool _stroke, _inspectorOpen, _syncing;
    ChartReport _report = new();
    /// <summary>
    /// The draft instance that _text and _report were last computed from, so Refresh revalidates
    /// only after a different draft instance is set.
    /// </summary>
    MapDraft? _validatedDraft;
    /// <summary>
    /// Seconds left until the next backup write; a negative value means no write is pending.
    /// </summary>
    double _backupIn = -1;
    /// <summary>
    /// Faction that the faction-dependent palette art was last drawn for. It starts at -1, unlike
    /// _faction's 0, so the first Refresh paints that art.
    /// </summary>
    int? _artFaction = -1;
    /// <summary>
    /// Incremented by every toast, so an older toast's timer does not hide a newer message.
    /// </summary>
    int _toastId;
    /// <summary>
    /// Last content shown in the system panel and in the check list. Refresh compares against these
    /// to skip rebuilding controls when nothing changed.
    /// </summary>
    object? _systemShown, _checksShown;
    /// <summary>
    /// Ship level names; level n uses index n - 1.
    /// </summary>
    static readonly string[] Levels = ["villager", "pikeman", "knight", "hero"];
    static readonly Color Gold = BoardView.Gold, Muted = BoardView.Muted, Alert = new("d78676");
    readonly EditorBoard _board = new();
    readonly PanelContainer _top = new(), _palette = new(), _inspector = new(), _camera = new(),
        _newMenu = new(), _openMenu = new(), _toast = new();
    Label _title, _dirty, _brushName, _zoom, _keys, _stats, _systemHeading, _toastText;
    Button _undo, _redo, _copy, _save, _saveCampaign, _play, _settings;
    LineEdit _name, _id, _seed;
    TextEdit _intro;
    VBoxContainer _system, _checkList, _openList;
    OptionButton _size, _factions;
    /// <summary>
    /// Top bar buttons paired with their labels, so Layout can drop the text on narrow screens.
    /// </summary>
    readonly List<(Button button, string label)> _actions = [];
    /// <summary>
    /// Every palette button with two tests. Selected means the button matches the active brush, and
    /// for claims also the active faction. Current marks the active faction's claim button even
    /// while another brush is in use.
    /// </summary>
    readonly List<(Button button, Func<bool> selected, Func<bool> current)> _items = [];
    /// <summary>
    /// Palette buttons whose art depends on the active faction; they are repainted when the faction
    /// changes.
    /// </summary>
    readonly List<PaletteButton> _factionArt = [];
    /// <summary>
    /// Claim buttons; CycleBrush keeps only the one for the active faction.
    /// </summary>
    readonly List<Button> _claims = [];
    public event Action? Back;
    public event Action<string, int>? Playtest;

    partial class PaletteButton : Button
    {
        /// <summary>
        /// Builds the button's picture, used both for the palette image and for the drag preview.
        /// </summary>
        public Func<Control>? Picture;
        /// <summary>
        /// Yields the brush a drag carries; it is evaluated when the drag starts.
        /// </summary>
        public Func<Brush?>? Carried;

        /// <summary>
        /// Replaces any earlier picture with a fresh one inset by 5 pixels on each side. A button
        /// with an icon texture keeps its icon and never gets a picture.
        /// </summary>
        public void Paint()
        {
            if (Picture == null || Icon != null) return;
            // RemoveChild takes the old picture out of the child list at once, because QueueFree
            // only deletes it at the end of the frame.
            foreach (Node old in GetChildren())
            {
                RemoveChild(old);
                old.QueueFree();
            }
            Control picture = Picture();
            // Ignoring the mouse lets clicks and drags reach the button underneath.
            picture.MouseFilter = MouseFilterEnum.Ignore;
            AddChild(picture);
            picture.SetAnchorsPreset(LayoutPreset.FullRect);
            picture.OffsetLeft = picture.OffsetTop = 5;
            picture.OffsetRight = picture.OffsetBottom = -5;
        }

        /// <summary>
        /// Starts a brush drag from the palette. The preview is a 48-pixel picture, centred on the
        /// pointer by its -24 offset, and the payload is a BrushDrag holding the brush Carried
        /// returns at this moment. Without both delegates, nothing is dragged.
        /// </summary>
        public override Variant _GetDragData(Vector2 at)
        {
            if (Picture == null || Carried == null) return default;
            Control preview = new();
            Control marker = Picture();
            marker.Size = new Vector2(48, 48);
            marker.Position = new Vector2(-24, -24);
            preview.AddChild(marker);
            SetDragPreview(preview);
            return new BrushDrag { Brush = Carried() };
        }
    }

    partial class HexIcon : Control
    {
        /// <summary>
        /// Optional fill and centre dot; a null value skips that part of the drawing.
        /// </summary>
        public Color? Fill, Dot;
        public bool Dashed;
        public Color Stroke = new("9fb4b8");

        /// <summary>
        /// Draws a pointy-topped hexagon defined in a 72-unit box and scaled to the smaller side.
        /// For example, a 42 by 42 control gives a scale of about 0.58, so the 56-unit-wide hexagon
        /// draws about 33 pixels wide. Line width, dash length and dot radius scale the same way.
        /// </summary>
        public override void _Draw()
        {
            float scale = Mathf.Min(Size.X, Size.Y) / 72;
            Vector2 center = Size / 2;
            Vector2[] points = new Vector2[] { new(28, -16), new(28, 16), new(0, 32), new(-28, 16), new(-28, -16), new(0, -32) }
                .Select(p => center + p * scale).ToArray();
            if (Fill is { } fill) DrawColoredPolygon(points, fill);
            for (int i = 0; i < 6; i++)
            {
                // The (i + 1) % 6 index joins the last vertex back to the first.
                if (Dashed) DrawDashedLine(points[i], points[(i + 1) % 6], Stroke, 2.5f * scale, 6 * scale, true);
                else DrawLine(points[i], points[(i + 1) % 6], Stroke, 2 * scale, true);
            }
            if (Dot is { } dot) DrawCircle(center, 6 * scale, dot);
        }

        /// <summary>
        /// Redraws on resize because the drawing depends on Size.
        /// </summary>
        public override void _Notification(int what)
        {
            if (what == NotificationResized) QueueRedraw();
        }
    }

    /// <summary>
    /// Starts from a new empty draft whose formatted text counts as saved, then tries to restore
    /// the backup. Any exception is swallowed, so a missing or unreadable backup leaves the empty
    /// draft. Build must run before Refresh, because Refresh writes into the controls that Build
    /// creates.
    /// </summary>
    public MapEditor(NativeStorage storage, MyCharts charts)
    {
        _storage = storage;
        _charts = charts;
        _draft = MapModel.New();
        _savedText = MapModel.Format(_draft);
        try
        {
            string? saved = storage.Read(DraftFile);
            // The backup is restored only when it is a JSON object whose text member is a string.
            if (saved != null && JsonNode.Parse(saved) is JsonObject backup && backup["text"]?.GetValue<string>() is string text)
            {
                _draft = MapModel.Normalize(MapModel.Parse(text));
                _sourceId = backup["sourceId"]?.GetValue<string>();
                _savedText = backup["savedText"]?.GetValue<string>();
            }
        }
        catch (Exception) { }
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Build();
        Refresh();
    }

    /// <summary>
    /// Applies update to the current draft, normalizes the result, and records the old draft for
    /// undo, keeping the newest 100 and clearing redo. With coalesce set during a stroke, only the
    /// first edit records history, so a whole drag undoes in one step: PaintStarted clears _stroke,
    /// the first Paint records and sets it, and later Paints skip recording. A coalesced change
    /// refreshes without validation.
    /// </summary>
    void Change(Func<MapDraft, MapDraft> update, bool coalesce = false)
    {
        MapDraft next = MapModel.Normalize(update(_draft));
        // An update that yields the same instance changes nothing and leaves history and the
        // stroke flag as they were.
        if (ReferenceEquals(next, _draft)) return;
        if (!coalesce || !_stroke)
        {
            _past.Add(_draft);
            if (_past.Count > 100) _past.RemoveAt(0);
            _future.Clear();
        }
        _stroke = coalesce;
        _draft = next;
        Refresh(coalesce);
    }

    /// <summary>
    /// Edits the cell at hex. A hex outside the draft makes the update return the draft as it was.
    /// </summary>
    void EditCell(ChartHex hex, Func<MapCell, MapCell> update, bool coalesce = false)
    {
        Change(d => MapModel.IndexAt(d, hex) is { } index ? MapModel.SetCell(d, index, update(d.Cells[index])) : d, coalesce);
    }

    /// <summary>
    /// Paints with the active brush and faction, merging into the current stroke; the select tool
    /// paints nothing.
    /// </summary>
    void Paint(ChartHex hex)
    {
        if (_brush is { } brush) EditCell(hex, c => MapModel.Apply(c, brush, _faction), true);
    }

    public void UndoEdit() => Undo();

    /// <summary>
    /// Moves the current draft to the front of redo and restores the newest past draft. Resetting
    /// _stroke makes the next paint open a fresh undo step.
    /// </summary>
    void Undo()
    {
        if (_past.Count == 0) return;
        _stroke = false;
        _future.Insert(0, _draft);
        _draft = _past[^1];
        _past.RemoveAt(_past.Count - 1);
        Refresh();
    }

    /// <summary>
    /// Mirrors Undo: takes the front redo draft and pushes the current draft onto the past.
    /// </summary>
    void Redo()
    {
        if (_future.Count == 0) return;
        _stroke = false;
        _past.Add(_draft);
        _draft = _future[0];
        _future.RemoveAt(0);
        Refresh();
    }

    void Pick(Brush? brush)
    {
        _brush = brush;
        Refresh();
    }

    /// <summary>
    /// Also moves the board cursor; a null hex clears the selection.
    /// </summary>
    void Select(ChartHex? hex)
    {
        _selected = hex;
        _board.PlaceCursor(hex);
        Refresh();
    }

    /// <summary>
    /// Replaces the draft and starts a clean session. History and selection are cleared, the loaded
    /// text counts as saved, and the board is refitted.
    /// </summary>
    void Load(MapDraft next, string? source)
    {
        _draft = MapModel.Normalize(next);
        _past.Clear();
        _future.Clear();
        _selected = null;
        _sourceId = source;
        _savedText = MapModel.Format(_draft);
        Refresh();
        _board.Fit();
    }

    /// <summary>
    /// Runs action at once when there are no unsaved changes; otherwise it runs only after the user
    /// confirms.
    /// </summary>
    void DiscardOk(string message, Action action)
    {
        if (_text == _savedText) action();
        else Confirm(message, action);
    }

    void StartNew()
    {
        _newMenu.Visible = false;
        DiscardOk(Loc.T("godot.editor.new_confirm"), () => Load(MapModel.New(), null));
    }

    /// <summary>
    /// Builds a generated map from the seed and the New menu choices, then loads it unsaved, with
    /// no source and an id made from its generated name. An empty seed does nothing. A generator or
    /// parse error is shown as an error toast and keeps the current draft.
    /// </summary>
    void Generate()
    {
        string seed = _seed.Text.Trim();
        if (seed.Length == 0) return;
        DiscardOk(Loc.T("godot.editor.new_confirm"), () =>
        {
            try
            {
                // The faction list starts at two, so entry 2 asks for 4 players; size entries 0 to
                // 2 map to small, medium and large.
                MapDraft draft = MapModel.Parse(MapExchange.Export(new GameOptions
                {
                    Map = "uncharted",
                    Seed = seed,
                    Size = new[] { "small", "medium", "large" }[_size.Selected],
                    PlayerCount = _factions.Selected + 2,
                    ForestPercent = 10,
                    TownsPerFaction = 1,
                    ScatteredClaims = true,
                    IonStorms = true,
                    StellarHarvesters = true,
                    Cargo = true
                }));
                Load(draft with { Id = MapModel.Slug(draft.Name) }, null);
                _newMenu.Visible = false;
            }
            catch (Exception error) { Toast(Loc.T("godot.editor.seed.failed", error.Message), true); }
        });
    }

    public void OpenChart(SavedChart chart) => OpenText(chart.Text, chart.Name, chart.Id);

    /// <summary>
    /// Parses before asking, so an unreadable file is reported without a discard prompt. Only
    /// whether source is null matters. A non-null source makes the parsed draft's own id the source
    /// id, and a null source leaves the draft without one.
    /// </summary>
    void OpenText(string content, string label, string? source = null)
    {
        try
        {
            MapDraft parsed = MapModel.Parse(content);
            DiscardOk(Loc.T("godot.editor.open_confirm", label), () => Load(parsed, source == null ? null : parsed.Id));
            // The open menu closes right away, even while the discard prompt is still waiting.
            _openMenu.Visible = false;
        }
        catch (Exception error) { Toast(Loc.T("godot.editor.open_failed", error.Message), true); }
    }

    /// <summary>
    /// Lists campaign files that match the name pattern, in ordinal order, reading the id and name
    /// from each file's JSON. A missing id or name becomes an empty string. It throws if the folder
    /// or any file cannot be read or parsed, and callers turn that into a toast.
    /// </summary>
    static List<(string file, string id, string name)> CampaignEntries() =>
        Directory.GetFiles(Campaign!).Select(Path.GetFileName).Where(f => CampaignFile.IsMatch(f!))
        .Order(StringComparer.Ordinal)
        .Select(file =>
        {
            JsonNode node = JsonNode.Parse(File.ReadAllText(Path.Combine(Campaign!, file!)))!;
            return (file: file!, id: node["id"]?.GetValue<string>() ?? "", name: node["name"]?.GetValue<string>() ?? "");
        }).ToList();

    /// <summary>
    /// Toggles the Open menu and rebuilds its list of saved charts and campaign files each time it
    /// opens. With no campaign folder and no saved charts, it goes straight to the file dialog.
    /// </summary>
    void ToggleOpen()
    {
        _newMenu.Visible = false;
        if (_openMenu.Visible) { _openMenu.Visible = false; return; }
        List<SavedChart> mine = _charts.List();
        if (!DiskAvailable && mine.Count == 0) { OpenFile(); return; }
        foreach (Node old in _openList.GetChildren()) old.QueueFree();
        if (mine.Count > 0) Eyebrow(_openList, Loc.T("godot.editor.open.mine"));
        // Deleting a chart clears the source id if the draft came from that chart, then reopens
        // the menu to show the shorter list.
        foreach (SavedChart chart in mine)
            OpenRow(chart.Name, () => OpenChart(chart), () => Confirm(Loc.T("godot.game.atlas.delete_confirm", chart.Name), () =>
            { try { _charts.Delete(chart.Id); Forget(chart.Id); ReopenMenu(); } catch (Exception error) { Toast(Loc.T("godot.editor.save.failed", error.Message), true); } }));
        // A campaign read error shows a toast but still opens the menu with the saved charts.
        if (DiskAvailable) try
        {
            Eyebrow(_openList, Loc.T("godot.editor.open.campaign"));
            List<(string file, string id, string name)> campaign = CampaignEntries();
            if (campaign.Count == 0) Hint(_openList, Loc.T("godot.editor.open.empty"));
            foreach ((string file, string id, string name) in campaign)
                OpenRow($"{name}   ·   {file}", () =>
                {
                    string content = File.ReadAllText(Path.Combine(Campaign!, file));
                    // The name passed as source is never null, so the loaded draft takes its
                    // parsed id as its source.
                    OpenText(content, name, name);
                }, () => Confirm(Loc.T("godot.editor.open.delete_campaign", file), () =>
                { try { File.Delete(Path.Combine(Campaign!, file)); Forget(id); ReopenMenu(); } catch (Exception error) { Toast(Loc.T("godot.editor.save.failed", error.Message), true); } }));
        }
        catch (Exception error) { Toast(Loc.T("godot.editor.open_failed", error.Message), true); }
        _openMenu.Visible = true;
    }

    /// <summary>
    /// Adds a row with a left-aligned open button that fills the width, clips long text and shows
    /// the full text as a tooltip, followed by a trash button.
    /// </summary>
    void OpenRow(string text, Action open, Action delete)
    {
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 4);
        _openList.AddChild(row);
        Button button = Main.Button(row, text, open);
        button.Alignment = HorizontalAlignment.Left;
        button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        button.ClipText = true;
        button.TooltipText = text;
        Main.IconButton(row, "Trash2", Loc.T("godot.editor.open.delete"), delete);
    }

    void Forget(string id) { if (_sourceId == id) _sourceId = null; }

    /// <summary>
    /// Hides the Open menu and toggles it again, so ToggleOpen rebuilds the list.
    /// </summary>
    void ReopenMenu()
    {
        _openMenu.Visible = false;
        ToggleOpen();
    }

    /// <summary>
    /// Opens a file picker. A file over 524,288 × 16 = 8,388,608 bytes is refused with a toast
    /// before it is read.
    /// </summary>
    void OpenFile()
    {
        FileDialog dialog = Dialog(FileDialog.FileModeEnum.OpenFile);
        dialog.FileSelected += path =>
        {
            if (new FileInfo(path).Length > 524_288 * 16) Toast(Loc.T("godot.editor.open_failed", Loc.T("godot.main.import.too_large")), true);
            else OpenText(File.ReadAllText(path), Path.GetFileName(path));
        };
    }

    /// <summary>
    /// Saves to the player's charts, only while the report is playable. The name and intro are
    /// trimmed, and the size and faction count come from the report summary. Overwriting a chart
    /// with the same id needs confirmation unless the draft came from that chart.
    /// </summary>
    void Save()
    {
        if (!_report.Playable) return;
        ChartSummary summary = _report.Summary!;
        SavedChart chart = new(_draft.Id, _draft.Name.Trim(), _draft.Intro.Trim(), summary.FactionCount,
            summary.Width, summary.Height, _text, 0);
        if (_charts.Find(chart.Id) != null && _sourceId != chart.Id)
        {
            Confirm(Loc.T("godot.editor.save.overwrite", chart.Id), () => SaveCore(chart));
            return;
        }
        SaveCore(chart);
    }

    /// <summary>
    /// Writes the draft into the campaign folder, reusing the file that already holds this id or
    /// creating a new numbered one. Overwriting another entry with the same id needs confirmation
    /// unless the draft came from it.
    /// </summary>
    void SaveCampaign()
    {
        if (!DiskAvailable || !_report.Playable) return;
        try
        {
            // Find on a list of tuples yields a default tuple when nothing matches, so file is
            // then null and a new file is created.
            string? existing = CampaignEntries().Find(e => e.id == _draft.Id).file;
            if (existing != null && _sourceId != _draft.Id)
                Confirm(Loc.T("godot.editor.save_campaign.overwrite", _draft.Id), () => SaveCampaignCore(existing));
            else SaveCampaignCore(existing);
        }
        catch (Exception error) { Toast(Loc.T("godot.editor.save.failed", error.Message), true); }
    }

    void SaveCampaignCore(string? existing)
    {
        try
        {
            // A new file takes the highest existing number plus one, padded to two digits. With
            // 01-a.json and 07-b.json present, the name is 08-<id>.json. An empty folder gives
            // 01-<id>.json, because DefaultIfEmpty supplies 0.
            string file = existing ?? $"{CampaignEntries().Select(e => int.Parse(e.file[..e.file.IndexOf('-')]))
                .DefaultIfEmpty().Max() + 1:00}-{_draft.Id}.json";
            File.WriteAllText(Path.Combine(Campaign!, file), _text);
            _sourceId = _draft.Id;
            _savedText = _text;
            Refresh();
            Toast(Loc.T("godot.editor.save_campaign.saved", file, Loc.T("godot.game.atlas.title")));
        }
        catch (Exception error) { Toast(Loc.T("godot.editor.save.failed", error.Message), true); }
    }

    /// <summary>
    /// Stores the chart, then marks its text as saved with this chart as the source. A storage
    /// failure becomes an error toast and leaves the saved state unchanged.
    /// </summary>
    void SaveCore(SavedChart chart)
    {
        try
        {
            _charts.Save(chart);
            _sourceId = chart.Id;
            _savedText = chart.Text;
            Refresh();
            Toast(Loc.T("godot.editor.save.saved", Loc.T("godot.game.atlas.title")));
        }
        catch (Exception error) { Toast(Loc.T("godot.editor.save.failed", error.Message), true); }
    }

    /// <summary>
    /// Exports the current text to a chosen file, with the default name taken from the id or
    /// "cluster" when the id is empty. The text is captured now, so edits made while the dialog is
    /// open are not written. The written text then counts as saved.
    /// </summary>
    void Export()
    {
        string text = _text;
        FileDialog dialog = Dialog(FileDialog.FileModeEnum.SaveFile, (_draft.Id.Length > 0 ? _draft.Id : "cluster") + ".json");
        dialog.FileSelected += path =>
        {
            try
            {
                File.WriteAllText(path, text);
                _savedText = text;
                Refresh();
                Toast(Loc.T("godot.editor.exported", Path.GetFileName(path)));
            }
            catch (Exception error) { Toast(error.Message, true); }
        };
    }

    void Copy()
    {
        DisplayServer.ClipboardSet(_text);
        Toast(Loc.T("godot.editor.copied"));
    }

    /// <summary>
    /// Hands the text and faction count to the Playtest listener, only while the report is
    /// playable.
    /// </summary>
    void PlayTest()
    {
        if (_report.Playable) Playtest?.Invoke(_text, _report.Summary!.FactionCount);
    }

    /// <summary>
    /// The id follows a rename only while it still equals the slug of the old name; an id edited by
    /// hand is kept.
    /// </summary>
    void Rename(string name) => Change(d => d with { Name = name, Id = d.Id == MapModel.Slug(d.Name) ? MapModel.Slug(name) : d.Id });

    /// <summary>
    /// Counts _backupIn down by frame time and writes the backup once it drops below zero. It stays
    /// negative afterwards, so nothing more is written until the next Refresh sets it to 0.3 again.
    /// Write errors are ignored.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_backupIn < 0 || (_backupIn -= delta) >= 0) return;
        try
        {
            _storage.Write(DraftFile, new JsonObject { ["text"] = _text, ["sourceId"] = _sourceId, ["savedText"] = _savedText }.ToJsonString());
        }
        catch (Exception) { }
    }

    public EditorBoard Board => _board;
    public ChartHex? Selection => _selected;
    public bool Painting => _brush != null;
    public string BrushLabel => _brushName.Text;

    /// <summary>
    /// Reports whether a control is one of this editor's palette or tool buttons.
    /// </summary>
    public bool IsPaletteItem(Control control)
    {
        return _items.Any(item => item.button == control);
    }

    /// <summary>
    /// Handles keys that focused controls did not consume. With Ctrl or Cmd, Z undoes, Shift+Z and
    /// Y redo, S saves, and other command keys are left unhandled. Escape closes the menus and
    /// picks the select tool, V selects, E picks the eraser, and Delete or Backspace erase the
    /// selected cell. Only keys acted on are marked handled.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent input)
    {
        if (!IsVisibleInTree() || input is not InputEventKey key || !key.Pressed) return;
        bool command = key.CtrlPressed || key.MetaPressed;
        if (command && key.Keycode == Key.Z) { if (key.ShiftPressed) Redo(); else Undo(); }
        else if (command && key.Keycode == Key.Y) Redo();
        else if (command && key.Keycode == Key.S) Save();
        else if (command) return;
        else if (key.Keycode == Key.Escape) { _newMenu.Visible = _openMenu.Visible = false; Pick(null); }
        else if (key.Keycode == Key.V) Pick(null);
        else if (key.Keycode == Key.E) Pick(new Brush("erase"));
        else if (key.Keycode is Key.Delete or Key.Backspace && _selected is { } hex) EditCell(hex, c => MapModel.Apply(c, new Brush("erase"), null));
        else return;
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Presses the palette button step places from the selected one, wrapping around. Claim buttons
    /// other than the active faction's are left out, so factions are reached through a single claim
    /// entry. For example, with 5 entries, selected index 4 and step 1 give (4 + 1 + 5) % 5 = 0.
    /// With nothing selected, counting starts from 0, and adding the count keeps step -1 from going
    /// negative.
    /// </summary>
    public void CycleBrush(int step)
    {
        List<(Button button, Func<bool> selected, Func<bool> current)> cycle = [.. _items.Where(item => !_claims.Contains(item.button) || item.current())];
        int current = cycle.FindIndex(item => item.selected());
        cycle[((current < 0 ? 0 : current) + step + cycle.Count) % cycle.Count].button
            .EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Closes the open menus first and otherwise the mobile inspector, one layer per call, and
    /// returns whether anything was closed.
    /// </summary>
    public bool CloseMenus()
    {
        if (_newMenu.Visible || _openMenu.Visible)
        {
            _newMenu.Visible = _openMenu.Visible = false;
            return true;
        }
        if (Mobile && _inspectorOpen)
        {
            _inspectorOpen = false;
            Layout();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Pushes the draft into every view. A deferred refresh, used during paint strokes, only
    /// redraws the board without check markers and skips formatting and validation. Otherwise the
    /// draft is formatted and inspected once per new instance, every panel, button and field is
    /// updated, and a backup is scheduled 0.3 seconds later.
    /// </summary>
    void Refresh(bool deferValidation = false)
    {
        if (deferValidation)
        {
            _board.Show(_draft, _brush != null, _selected, []);
            return;
        }
        if (!ReferenceEquals(_validatedDraft, _draft))
        {
            _text = MapModel.Format(_draft);
            _report = Charts.Inspect(_text);
            _validatedDraft = _draft;
        }
        bool blocked = !_report.Playable;
        // Cells named by located checks are marked on the board; checks without a column are left
        // out.
        _board.Show(_draft, _brush != null, _selected, _report.Checks.Where(c => c.Column != null).Select(CellOf).ToHashSet());
        _title.Text = _draft.Name.Length > 0 ? _draft.Name : Loc.T("godot.editor.untitled");
        _dirty.Visible = _text != _savedText;
        _undo.Disabled = _past.Count == 0;
        _redo.Disabled = _future.Count == 0;
        _save.Disabled = _saveCampaign.Disabled = _play.Disabled = blocked;
        _save.TooltipText = blocked ? Loc.T("godot.editor.save.blocked") : Loc.T("godot.editor.save.hint") + " (Ctrl+S)";
        _saveCampaign.TooltipText = blocked ? Loc.T("godot.editor.save.blocked") : Loc.T("godot.editor.save_campaign.hint");
        _play.TooltipText = blocked ? Loc.T("godot.editor.playtest.blocked") : "";
        _brushName.Text = BrushName(_brush);
        foreach ((Button button, Func<bool> selected, Func<bool> current) in _items) Style(button, selected(), current());
        // Faction-dependent art is redrawn only when the faction differs from the one it was last
        // drawn for.
        if (_faction != _artFaction) { _artFaction = _faction; foreach (PaletteButton button in _factionArt) button.Paint(); }
        _keys.Text = Loc.T(_brush == null ? "godot.editor.hint.select" : "godot.editor.hint.paint");
        // While _syncing is set, the field handlers make no edit, so writing the draft back into
        // the fields cannot loop into Change. Each field is written only when its text differs
        // from the draft.
        _syncing = true;
        if (_name.Text != _draft.Name) _name.Text = _draft.Name;
        if (_id.Text != _draft.Id) _id.Text = _draft.Id;
        if (_intro.Text != _draft.Intro) _intro.Text = _draft.Intro;
        _syncing = false;
        // Counts space cells and shows the width and height minus 2. The faction count falls back
        // to 2 when there is no summary.
        _stats.Text = Loc.T("godot.editor.stats", _draft.Cells.Count(c => c.Space), _report.Summary?.FactionCount ?? 2,
            _draft.Width - 2, _draft.Height - 2);
        ShowSystem();
        ShowChecks();
        _backupIn = .3;
    }

    /// <summary>
    /// Label for the brush panel. Claims name the active faction or neutral, ships look up their
    /// level name, and harvester and cargo use the gold-mine and chest names. Any kind not listed
    /// reads as erase.
    /// </summary>
    string BrushName(Brush? brush) => brush?.Kind switch
    {
        null => Loc.T("godot.editor.tool.select"),
        "void" => Loc.T("godot.editor.item.void"),
        "terrain" or "building" => Loc.T("presentation.name." + brush.Value),
        "claim" => _faction is { } owner ? Loc.T("godot.editor.item.claim", MapModel.FactionNames[owner]) : Loc.T("godot.editor.item.neutral"),
        "ship" => Loc.T("presentation.name." + Levels[brush.Level - 1]),
        "bandit" => Loc.T("presentation.name.bandit"),
        "harvester" => Loc.T("presentation.name.gold-mine"),
        "cargo" => Loc.T("presentation.name.chest"),
        _ => Loc.T("godot.editor.tool.erase"),
    };

    /// <summary>
    /// The inspector's section for the selected system: its terrain, owner, structure with gold and
    /// timer, fleet and resources, each edited in place. Rebuilt only when the selection or the
    /// cell changes, and hidden on void or with nothing selected.
    /// </summary>
    void ShowSystem()
    {
        // The selected cell, or null when nothing is selected or the hex lies outside the draft.
        MapCell? cell = _selected is { } hex && MapModel.IndexAt(_draft, hex) is { } index ? _draft.Cells[index] : null;
        // The (hex, cell) pair is compared with Equals, so a new selection, or a cell that no
        // longer equals the one shown, rebuilds the panel while repeated refreshes do not.
        if (Equals(_systemShown, (_selected, cell))) return;
        _systemShown = (_selected, cell);
        foreach (Node old in _system.GetChildren()) old.QueueFree();
        // Only space cells get a panel; void cells and an empty selection hide it.
        _systemHeading.Visible = _system.Visible = cell is { Space: true };
        if (cell is not { Space: true } || _selected is not { } at) return;
        _systemHeading.Text = Loc.T("godot.editor.system", at.Q, at.R).ToUpperInvariant();
        string none = Loc.T("godot.editor.field.none");
        Choice(_system, Loc.T("godot.editor.palette.space"), [.. MapModel.Terrains.Select(t => Loc.T("presentation.name." + t))],
            Array.IndexOf(MapModel.Terrains, cell.Terrain), i => EditCell(at, c => c with { Terrain = MapModel.Terrains[i] }));
        // Entry 0 is neutral, so owner n sits at entry n + 1. Owner 0 shows as entry 1, and
        // picking entry 1 stores owner 0.
        Choice(_system, Loc.T("godot.editor.palette.factions"), [Loc.T("godot.editor.item.neutral"), .. MapModel.FactionNames],
            (cell.Owner ?? -1) + 1, i => EditCell(at, c => c with { Owner = i == 0 ? null : i - 1 }));
        // IndexOf gives -1 for no building, so adding 1 selects the none entry.
        Choice(_system, Loc.T("godot.editor.palette.structures"), [none, .. MapModel.Buildings.Select(b => Loc.T("presentation.name." + b))],
            Array.IndexOf(MapModel.Buildings, cell.Building) + 1, i => EditCell(at, c => MapModel.WithBuilding(c, i == 0 ? null : MapModel.Buildings[i - 1])));
        if (cell.Building != null) Number(_system, Loc.T("godot.editor.field.gold"), cell.Gold, 0, 999, v => EditCell(at, c => c with { Gold = v }));
        // The timer field appears only when the cell allows a positive limit; a value of 0 is
        // stored as no timer.
        if (MapModel.TimerLimit(cell) is > 0 and var limit)
            Number(_system, Loc.T("godot.editor.field.timer"), cell.Timer ?? 0, 0, limit, v => EditCell(at, c => c with { Timer = v == 0 ? null : v }));
        // Fleet entries: none, a bandit, then levels 1 to 4.
        Choice(_system, Loc.T("godot.editor.palette.fleets"), [none, Loc.T("presentation.name.bandit"), .. Levels.Select(l => Loc.T("presentation.name." + l))],
            cell.Unit is not { } unit ? 0 : unit.Pirate ? 1 : unit.Level + 1,
            i => EditCell(at, c => MapModel.WithUnit(c, i == 0 ? null : i == 1 ? new MapUnit(true, 0) : new MapUnit(false, i - 1))));
        Divider(_system, Loc.T("godot.editor.palette.resources"));
        Check(_system, Loc.T("presentation.name.gold-mine"), cell.Harvester, v => EditCell(at, c => c with { Harvester = v }));
        // A cargo count of 0 is stored as null, the same as the timer.
        Number(_system, Loc.T("presentation.name.chest"), cell.Cargo ?? 0, 0, 99, v => EditCell(at, c => c with { Cargo = v == 0 ? null : v }));
    }

    /// <summary>
    /// Rebuilds the check list only when the checks change. Changes are detected by joining each
    /// check's error flag, key, arguments and position into one signature string. A playable report
    /// leads with a ready row, and checks that have a position become buttons that select their
    /// cell.
    /// </summary>
    void ShowChecks()
    {
        string signature = string.Join("\n", _report.Checks.Select(c => $"{c.Error}{c.Key}{string.Join(",", c.Args)}{c.Column},{c.Row}"));
        if (Equals(_checksShown, signature)) return;
        _checksShown = signature;
        foreach (Node old in _checkList.GetChildren()) old.QueueFree();
        if (_report.Playable) Row(_checkList, "CircleCheck", new Color("8fd3b4"), Loc.T("godot.editor.check.ready"), null);
        foreach (ChartCheck check in _report.Checks)
        {
            int? cell = check.Column is { } ? CellOf(check) : null;
            Row(_checkList, "TriangleAlert", check.Error ? Alert : Gold, check.Message,
                cell is not { } at ? null : () => Select(MapModel.HexOf(_draft, at)));
        }
    }

    /// <summary>
    /// Converts a check's row and column into a row-major cell index; for example, width 12, row 3
    /// and column 5 give 3 × 12 + 5 = 41. It needs checks that have both a row and a column.
    /// </summary>
    int CellOf(ChartCheck check) => check.Row!.Value * _draft.Width + check.Column!.Value;

    /// <summary>
    /// Selected buttons get a darker fill with a full gold border and gold text. Current buttons
    /// that are not selected get a gold border at 45% alpha. Pressed reuses the normal box, so
    /// clicks do not flash.
    /// </summary>
    static void Style(Button button, bool selected, bool current)
    {
        StyleBoxFlat normal = Main.PanelStyle(selected ? "30464b" : "10232cbb", radius: 4);
        if (selected || current) normal.BorderColor = selected ? Gold : Gold with { A = .45f };
        StyleBoxFlat hover = Main.PanelStyle("25413f", radius: 4);
        hover.BorderColor = normal.BorderColor;
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", normal);
        button.AddThemeColorOverride("font_color", selected ? Gold : BoardView.Ink);
    }

    /// <summary>
    /// Runs the layout on resize once Build has filled the header, because Layout measures the
    /// header.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationResized && _top.GetChildCount() > 0) Layout();
    }
    /// <summary>
    /// Widths up to 800 pixels use the phone layout.
    /// </summary>
    bool Mobile => Size.X <= 800;

    /// <summary>
    /// Places every panel by hand from the control size. On desktop the palette sits left and the
    /// inspector right, both full height below the header. On mobile the palette takes the bottom
    /// 34%, and the inspector covers the top 56% only when toggled. The board insets are reset to
    /// match, then the board refits.
    /// </summary>
    void Layout()
    {
        Vector2 size = Size;
        bool mobile = Mobile;
        float pad = mobile ? 8 : 18, paletteWidth = mobile ? size.X - 2 * pad : 252, inspectorWidth = mobile ? size.X - 2 * pad : 272;
        // Below 1100 pixels wide, the top actions show icons only.
        foreach ((Button button, string label) in _actions) button.Text = size.X <= 1100 ? "" : label;
        _redo.Visible = _copy.Visible = _undo.Visible = !mobile;
        _settings.Visible = mobile;
        // The header height is its minimum size, so the panels below follow it as buttons hide or
        // show.
        float headerBottom = _top.GetCombinedMinimumSize().Y;
        _top.Position = new Vector2(pad, mobile ? 8 : 14);
        _top.Size = new Vector2(size.X - 2 * pad, headerBottom);
        float top = _top.Position.Y + headerBottom + 8;
        float panelHeight = mobile ? size.Y * .34f : size.Y - top - 18;
        _palette.Position = mobile ? new Vector2(8, size.Y - panelHeight - 8) : new Vector2(18, top);
        _palette.Size = new Vector2(paletteWidth, panelHeight);
        _inspector.Visible = !mobile || _inspectorOpen;
        _inspector.Position = mobile ? new Vector2(8, top) : new Vector2(size.X - 18 - inspectorWidth, top);
        _inspector.Size = new Vector2(inspectorWidth, mobile ? size.Y * .56f : size.Y - top - 18);
        // Zeroing the size lets the panel shrink to its minimum before it is measured for
        // centring.
        _camera.Size = Vector2.Zero;
        _camera.Position = new Vector2((size.X - _camera.GetCombinedMinimumSize().X) / 2,
            (mobile ? size.Y - panelHeight - 16 : size.Y - 18) - _camera.GetCombinedMinimumSize().Y);
        _keys.Visible = !mobile;
        // The hint bar is the width minus 600, kept between 100 and 620 pixels; at 1000 pixels it
        // is 400.
        _keys.Size = new Vector2(Mathf.Max(100, Mathf.Min(620, size.X - 600)), 0);
        _keys.Position = new Vector2((size.X - _keys.Size.X) / 2, _camera.Position.Y - 8 - _keys.GetCombinedMinimumSize().Y);
        foreach (PanelContainer menu in (PanelContainer[])[_newMenu, _openMenu]) { menu.Size = new Vector2(Mathf.Min(320, size.X - 16), 0); menu.Position = new Vector2(size.X - pad - menu.Size.X, top); }
        _toast.Size = new Vector2(Mathf.Min(440, size.X - 24), 0);
        _toast.Position = new Vector2((size.X - _toast.Size.X) / 2, top);
        // Insets are computed from the board's size. On mobile the bottom inset is 34% of that
        // height plus 64, to clear the palette.
        _board.Insets = size =>
        {
            var value = mobile ? (left: 12, top: 68, right: 12, bottom: size.Y * .34f + 64) :
                (left: 290, top: 92, right: 300, bottom: 64f);
            return (value.left, value.top, value.right, value.bottom);
        };
        _board.Fit();
    }


    /// <summary>
    /// Creates the board and wires its events to editing, then builds the panels. The board is
    /// added first, so the panels added after it draw on top of it.
    /// </summary>
    void Build()
    {
        AddChild(_board);
        // A new drag clears _stroke, so its first paint opens a fresh undo step. The drag's end
        // clears the flag again and runs the full refresh the stroke skipped.
        _board.PaintStarted += cell => { _stroke = false; Paint(cell); };
        _board.Painted += Paint;
        _board.PaintEnded += () => { _stroke = false; Refresh(); };
        _board.SelectRequested += Select;
        // A move is one undo step covering both cells. It happens only when both hexes are inside
        // the draft and MapModel.Move allows it, and the selection follows to the target.
        _board.MoveRequested += (from, to) =>
        {
            if (MapModel.IndexAt(_draft, from) is not { } a || MapModel.IndexAt(_draft, to) is not { } b ||
                MapModel.Move(_draft.Cells[a], _draft.Cells[b]) is not { } moved) return;
            Change(d => MapModel.SetCell(MapModel.SetCell(d, a, moved.Source), b, moved.Target));
            Select(to);
        };
        // A brush dropped from the palette paints one cell without stroke merging and then selects
        // that cell.
        _board.Dropped += (hex, brush) =>
        {
            if (MapModel.IndexAt(_draft, hex) == null) return;
            EditCell(hex, c => MapModel.Apply(c, brush, _faction));
            Select(hex);
        };
        _board.CameraChanged += () => _zoom.Text = $"{Mathf.RoundToInt(_board.Zoom * 100)}%";
        foreach (PanelContainer panel in (PanelContainer[])[_top, _palette, _inspector, _camera, _newMenu, _openMenu, _toast])
        { panel.AddThemeStyleboxOverride("panel", Main.PanelStyle("10232cf2", radius: 12)); AddChild(panel); }
        _camera.AddThemeStyleboxOverride("panel", Main.PanelStyle("10232cf2", radius: 4));
        _newMenu.Visible = _openMenu.Visible = _toast.Visible = false;
        BuildTop();
        BuildMenus();
        BuildPalette();
        BuildInspector();
        // Deferred, so Layout runs after the header has finished resizing.
        _top.MinimumSizeChanged += () => Callable.From(Layout).CallDeferred();
        HBoxContainer camera = new(); _camera.AddChild(camera);
        Main.IconButton(camera, "Plus", Loc.T("godot.editor.camera.zoom_in"), () => _board.ZoomBy(1.2f));
        _zoom = Main.Label(camera, "100%", 11);
        _zoom.CustomMinimumSize = new Vector2(44, 0);
        _zoom.HorizontalAlignment = HorizontalAlignment.Center;
        _zoom.VerticalAlignment = VerticalAlignment.Center;
        // 0.83333334 is 1 / 1.2, so zooming in and then out returns to the same zoom.
        Main.IconButton(camera, "Minus", Loc.T("godot.editor.camera.zoom_out"), () => _board.ZoomBy(.83333334f));
        Main.IconButton(camera, "Maximize", Loc.T("godot.editor.camera.fit"), _board.Fit);
        _keys = new Label { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = Muted, MouseFilter = MouseFilterEnum.Ignore };
        _keys.AddThemeFontSizeOverride("font_size", 11);
        AddChild(_keys);
        HBoxContainer notice = new(); _toast.AddChild(notice);
        _toastText = Main.Label(notice, "", 12); _toastText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        Main.IconButton(notice, "X", Loc.T("godot.editor.dismiss"), () => _toast.Visible = false);
    }

    /// <summary>
    /// Builds the header: back, the title with its unsaved dot, undo and redo, then the labelled
    /// actions. The campaign save button shows only when the campaign folder exists. The playtest
    /// button gets its own light style, including a disabled look.
    /// </summary>
    void BuildTop()
    {
        HBoxContainer bar = new(); bar.AddThemeConstantOverride("separation", 8); _top.AddChild(bar);
        Main.IconButton(bar, "ArrowLeft", Loc.T("godot.editor.back"), () => Back?.Invoke());
        VBoxContainer titles = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill }; titles.AddThemeConstantOverride("separation", 0); bar.AddChild(titles);
        HBoxContainer titleRow = new(); titles.AddChild(titleRow);
        _title = Main.Label(titleRow, "", 20);
        _title.AutowrapMode = TextServer.AutowrapMode.Off;
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _title.AddThemeFontOverride("font", Ui.Heading);
        _title.ClipText = true;
        _dirty = Main.Label(titleRow, "●", 10);
        _dirty.AutowrapMode = TextServer.AutowrapMode.Off;
        _dirty.Modulate = Gold;
        _dirty.TooltipText = Loc.T("godot.editor.unsaved");
        _dirty.MouseFilter = MouseFilterEnum.Stop;
        _dirty.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _undo = Main.IconButton(bar, "Undo2", Loc.T("godot.editor.undo") + " (Ctrl+Z)", Undo);
        _redo = Main.IconButton(bar, "Redo2", Loc.T("godot.editor.redo") + " (Ctrl+Shift+Z)", Redo);
        TopAction(bar, "FilePlus2", "godot.editor.new", () => { _openMenu.Visible = false; _newMenu.Visible = !_newMenu.Visible; });
        TopAction(bar, "FolderOpen", "godot.editor.open", ToggleOpen);
        _save = TopAction(bar, "Save", "godot.editor.save", Save);
        _saveCampaign = TopAction(bar, "Map", "godot.editor.save_campaign", SaveCampaign);
        _saveCampaign.Visible = DiskAvailable;
        TopAction(bar, "Download", "godot.editor.export", Export).TooltipText = Loc.T("godot.editor.export.hint");
        _copy = Main.IconButton(bar, "Copy", Loc.T("godot.editor.copy"), Copy);
        _play = TopAction(bar, "Play", "godot.editor.playtest", PlayTest);
        string[] moods = ["normal", "hover", "pressed"];
        foreach (string mood in moods) _play.AddThemeStyleboxOverride(mood, Main.PanelStyle(mood == "hover" ? "e7d1a6" : "d5bd90", radius: 8));
        _play.AddThemeStyleboxOverride("disabled", Main.PanelStyle("5d5a4f", radius: 8));
        foreach (string role in (string[])["font_color", "font_hover_color", "font_pressed_color"])
            _play.AddThemeColorOverride(role, new Color("152a32"));
        _settings = Main.IconButton(bar, "SlidersHorizontal", Loc.T("godot.editor.settings"), () => { _inspectorOpen = !_inspectorOpen; Layout(); });
    }

    /// <summary>
    /// Labelled icon button, also recorded in _actions so Layout can hide its text.
    /// </summary>
    Button TopAction(Node parent, string icon, string key, Action action)
    {
        Button button = Main.Button(parent, Loc.T(key), action);
        button.Icon = GD.Load<Texture2D>("res://Assets/UI/" + icon + ".svg");
        button.ExpandIcon = true;
        button.AddThemeConstantOverride("icon_max_width", 18);
        button.CustomMinimumSize = new Vector2(36, 36);
        button.TooltipText = Loc.T(key);
        _actions.Add((button, Loc.T(key)));
        return button;
    }

    /// <summary>
    /// Builds the New menu, with a blank map or a seed, size and faction count for generation. It
    /// also builds the Open menu, whose list ToggleOpen fills and whose from-file button is always
    /// present.
    /// </summary>
    void BuildMenus()
    {
        VBoxContainer create = Column(_newMenu);
        Main.Button(create, Loc.T("godot.editor.new.blank"), StartNew).TooltipText = Loc.T("godot.editor.new.blank.hint");
        Hint(create, Loc.T("godot.editor.new.blank.hint"));
        Eyebrow(create, Loc.T("godot.editor.seed.title"));
        Main.Label(create, Loc.T("godot.editor.seed.seed"), 10).Modulate = Muted;
        HBoxContainer seedRow = new(); create.AddChild(seedRow);
        _seed = new LineEdit { Text = RandomSeed(), SizeFlagsHorizontal = SizeFlags.ExpandFill, MaxLength = 64 };
        seedRow.AddChild(_seed);
        _seed.TextSubmitted += _ => Generate();
        Main.IconButton(seedRow, "Dices", Loc.T("godot.editor.seed.new_seed"), () => _seed.Text = RandomSeed());
        Main.Label(create, Loc.T("godot.game.generator.size"), 10).Modulate = Muted;
        _size = new OptionButton();
        foreach (string choice in (string[])["small", "medium", "large"]) _size.AddItem(Loc.T("godot.game.generator.size." + choice));
        // Defaults are medium size and, because the list starts at 2, four factions.
        _size.Selected = 1;
        create.AddChild(_size);
        Main.Label(create, Loc.T("godot.editor.palette.factions"), 10).Modulate = Muted;
        _factions = new OptionButton();
        for (int count = 2; count <= MapModel.FactionNames.Length; count++) _factions.AddItem(Loc.T("godot.editor.seed.factions", count));
        _factions.Selected = 2;
        create.AddChild(_factions);
        Button go = Main.GoldButton(create, Loc.T("godot.editor.seed.generate"), Generate);
        go.Icon = GD.Load<Texture2D>("res://Assets/UI/Sparkles.svg");
        go.ExpandIcon = true;
        go.AddThemeConstantOverride("icon_max_width", 18);
        Hint(create, Loc.T("godot.editor.seed.hint"));
        VBoxContainer open = Column(_openMenu);
        _openList = new();
        _openList.AddThemeConstantOverride("separation", 5);
        open.AddChild(_openList);
        Button fromFile = Main.Button(open, Loc.T("godot.editor.open.file"), OpenFile);
        fromFile.Icon = GD.Load<Texture2D>("res://Assets/UI/FolderOpen.svg");
        fromFile.ExpandIcon = true;
        fromFile.AddThemeConstantOverride("icon_max_width", 16);
        fromFile.CustomMinimumSize = new Vector2(0, 40);
    }

    /// <summary>
    /// Builds the palette: the tools, the current brush label, then sections for space, factions,
    /// structures, fleets and resources.
    /// </summary>
    void BuildPalette()
    {
        VBoxContainer list = Scrolling(_palette);
        HBoxContainer tools = new(); list.AddChild(tools);
        Tool(tools, "MousePointer2", "godot.editor.tool.select", "V", null);
        Tool(tools, "Eraser", "godot.editor.tool.erase", "E", new Brush("erase"));
        HBoxContainer current = new(); list.AddChild(current);
        Main.Label(current, Loc.T("godot.editor.brush"), 11).Modulate = Muted;
        _brushName = Main.Label(current, "", 12);
        _brushName.HorizontalAlignment = HorizontalAlignment.Right;
        _brushName.Modulate = Gold;

        HFlowContainer space = Section(list, "godot.editor.palette.space");
        Item(space, Loc.T("godot.editor.item.void"), new Brush("void"), () => new HexIcon { Dashed = true });
        Item(space, Loc.T("presentation.name.grass"), new Brush("terrain", "grass"),
            () => new HexIcon { Fill = new Color("34434b"), Dot = new Color("a1acb5") });
        foreach ((string terrain, string art) in new[] { ("forest", "forest"), ("swamp", "ion-storm"), ("grave", "grave") })
            Item(space, Loc.T("presentation.name." + terrain), new Brush("terrain", terrain), () => Picture(art));

        HFlowContainer factions = Section(list, "godot.editor.palette.factions");
        // Neutral comes first, then one claim button per faction.
        foreach (int? owner in new int?[] { null }.Concat(Enumerable.Range(0, MapModel.FactionNames.Length).Select(i => (int?)i)))
        {
            string label = owner is not { } index ? Loc.T("godot.editor.item.neutral") : MapModel.FactionNames[index];
            // Dragging a faction tile also makes that faction active before the claim brush is
            // carried.
            PaletteButton button = Palette(factions, label, () => owner is not { } faction ? new HexIcon() :
                new HexIcon { Fill = BoardView.OwnerColor(faction), Stroke = BoardView.BorderInk }, () => { _faction = owner; Refresh(); return new Brush("claim"); });
            button.Pressed += () => { _faction = owner; Pick(new Brush("claim")); };
            _items.Add((button, () => _faction == owner && _brush?.Kind == "claim", () => _faction == owner));
            _claims.Add(button);
        }
        HFlowContainer structures = Section(list, "godot.editor.palette.structures");
        // Town art follows the active faction, using faction 0 for neutral, and is registered for
        // repaint.
        foreach (string building in MapModel.Buildings)
            Item(structures, Loc.T("presentation.name." + building), new Brush("building", building), () =>
                Picture(building == "town" ? $"town-{_faction ?? 0}" : building), building == "town");
        HFlowContainer forces = Section(list, "godot.editor.palette.fleets");
        for (int level = 1; level <= 4; level++)
        {
            // Copies the loop variable so that each closure keeps its own level.
            int value = level;
            Item(forces, Loc.T("presentation.name." + Levels[value - 1]), new Brush("ship", null, value), () => Picture($"ship-{_faction ?? 0}-{value}"), true);
        }
        Item(forces, Loc.T("presentation.name.bandit"), new Brush("bandit"), () => Picture("bandit"));
        HFlowContainer resources = Section(list, "godot.editor.palette.resources");
        Item(resources, Loc.T("presentation.name.gold-mine"), new Brush("harvester"), () => Picture("gold-mine"));
        Item(resources, Loc.T("presentation.name.chest"), new Brush("cargo"), () => Picture("cargo"));
        Label hint = Hint(list, Loc.T("godot.editor.palette.hint"));
        // The hint shows only outside the phone layout and is rechecked whenever the palette
        // resizes.
        _palette.Resized += () => hint.Visible = !Mobile;
    }

    /// <summary>
    /// Tool buttons show their icon and label. A tool with a brush can also be dragged, with its
    /// icon as the preview. The select tool has a null brush, so it is selected whenever no brush
    /// is active.
    /// </summary>
    void Tool(Node parent, string icon, string key, string shortcut, Brush? brush)
    {
        PaletteButton button = new()
        {
            Text = Loc.T(key),
            Icon = GD.Load<Texture2D>("res://Assets/UI/" + icon + ".svg"),
            ExpandIcon = true,
            TooltipText = Loc.T(key) + " (" + shortcut + ")",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 36),
            MouseDefaultCursorShape = CursorShape.PointingHand,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        button.AddThemeConstantOverride("icon_max_width", 16);
        button.AddThemeFontSizeOverride("font_size", 11);
        if (brush != null)
        {
            button.Picture = () => new TextureRect { Texture = button.Icon, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize };
            button.Carried = () => brush;
        }
        button.Pressed += () => Pick(brush);
        parent.AddChild(button);
        _items.Add((button, () => _brush == brush, () => false));
    }

    /// <summary>
    /// Palette entry that picks its brush on click and carries it on drag.
    /// </summary>
    void Item(Node parent, string label, Brush brush, Func<Control> icon, bool followsFaction = false)
    {
        PaletteButton button = Palette(parent, label, icon, () => brush);
        button.Pressed += () => Pick(brush);
        _items.Add((button, () => _brush == brush, () => false));
        if (followsFaction) _factionArt.Add(button);
    }

    /// <summary>
    /// Creates the button and draws its picture at once.
    /// </summary>
    static PaletteButton Palette(Node parent, string label, Func<Control> icon, Func<Brush?> carried)
    {
        PaletteButton button = new()
        {
            TooltipText = label,
            CustomMinimumSize = new Vector2(42, 42),
            MouseDefaultCursorShape = CursorShape.PointingHand,
            Picture = icon,
            Carried = carried
        };
        parent.AddChild(button);
        button.Paint();
        return button;
    }

    /// <summary>
    /// Builds the inspector form: the name, id and intro fields that edit the draft, the stats
    /// line, the system panel and the check list.
    /// </summary>
    void BuildInspector()
    {
        VBoxContainer form = Scrolling(_inspector);
        Divider(form, Loc.T("godot.editor.chart"));
        _name = Field(form, "godot.editor.field.name", 60);
        _name.TextChanged += name => { if (!_syncing) Rename(name); };
        _id = Field(form, "godot.editor.field.id", 48);
        // Keeps the id lowercase. The draft gets the lowered text, and when the typed text
        // differed, the field is rewritten and the caret is put back where it was.
        _id.TextChanged += id =>
        {
            if (_syncing) return;
            string lower = id.ToLowerInvariant();
            int caret = _id.CaretColumn;
            Change(d => d with { Id = lower });
            if (lower != id)
            {
                _id.Text = lower;
                _id.CaretColumn = caret;
            }
        };
        Main.Label(form, Loc.T("godot.editor.field.intro"), 10).Modulate = Muted;
        _intro = new TextEdit { CustomMinimumSize = new Vector2(0, 76), WrapMode = TextEdit.LineWrappingMode.Boundary };
        form.AddChild(_intro);
        // Cuts the intro to 400 characters and moves the caret to the end of the last line; every
        // change becomes an edit.
        _intro.TextChanged += () =>
        {
            if (_syncing) return;
            if (_intro.Text.Length > 400)
            {
                _intro.Text = _intro.Text[..400];
                _intro.SetCaretLine(_intro.GetLineCount() - 1);
                _intro.SetCaretColumn(_intro.GetLine(_intro.GetLineCount() - 1).Length);
            }
            Change(d => d with { Intro = _intro.Text });
        };
        _stats = Main.Label(form, "", 11);
        _stats.Modulate = Muted;
        _systemHeading = Divider(form, "");
        _system = new VBoxContainer();
        _system.AddThemeConstantOverride("separation", 6);
        form.AddChild(_system);
        Divider(form, Loc.T("godot.editor.checks"));
        _checkList = new VBoxContainer();
        _checkList.AddThemeConstantOverride("separation", 4);
        form.AddChild(_checkList);
    }

    /// <summary>
    /// Eight random characters drawn from digits and uppercase letters.
    /// </summary>
    static string RandomSeed() => new(Enumerable.Range(0, 8).Select(_ => "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[Random.Shared.Next(36)]).ToArray());

    static VBoxContainer Column(PanelContainer panel)
    {
        VBoxContainer column = new();
        column.AddThemeConstantOverride("separation", 8);
        panel.AddChild(column);
        return column;
    }

    static VBoxContainer Scrolling(PanelContainer panel)
    {
        ScrollContainer scroll = new() { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        panel.AddChild(scroll);
        VBoxContainer column = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(column);
        return column;
    }

    static Label Eyebrow(Node parent, string text)
    {
        Label label = Main.Label(parent, text.ToUpperInvariant(), 9);
        label.Modulate = Gold;
        return label;
    }

    static Label Hint(Node parent, string text)
    {
        Label label = Main.Label(parent, text, 11);
        label.Modulate = Muted;
        return label;
    }

    static Label Divider(Node parent, string text)
    {
        Label label = Main.Label(parent, text.ToUpperInvariant(), 9);
        label.Modulate = Muted;
        parent.AddChild(new ColorRect { Color = new Color("a9c4c225"), CustomMinimumSize = new Vector2(0, 1), MouseFilter = MouseFilterEnum.Ignore });
        return label;
    }

    static HFlowContainer Section(Node parent, string key)
    {
        Divider(parent, Loc.T(key));
        HFlowContainer grid = new();
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        parent.AddChild(grid);
        return grid;
    }

    static TextureRect Picture(string art) => new()
    {
        Texture = EditorBoard.Art(art),
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize
    };

    static LineEdit Field(Node parent, string key, int length)
    {
        Main.Label(parent, Loc.T(key), 10).Modulate = Muted;
        LineEdit field = new() { MaxLength = length, CustomMinimumSize = new Vector2(0, 36) };
        parent.AddChild(field);
        return field;
    }

    /// <summary>
    /// Labelled drop-down that passes the chosen index to chosen. The initial index is set before
    /// the handler is attached, so setting it makes no edit.
    /// </summary>
    static OptionButton Choice(Node parent, string label, string[] options, int selected, Action<int> chosen)
    {
        Main.Label(parent, label, 10).Modulate = Muted;
        OptionButton picker = new();
        foreach (string text in options) picker.AddItem(text);
        picker.Selected = selected;
        parent.AddChild(picker);
        picker.ItemSelected += index => chosen((int)index);
        return picker;
    }

    /// <summary>
    /// Labelled spin box held between min and max that passes whole values to changed. The start
    /// value is set before the handler is attached.
    /// </summary>
    static void Number(Node parent, string label, int value, int min, int max, Action<int> changed)
    {
        Main.Label(parent, label, 10).Modulate = Muted;
        SpinBox box = new() { MinValue = min, MaxValue = max, Step = 1, Rounded = true, Value = value };
        parent.AddChild(box);
        box.ValueChanged += v => changed((int)v);
    }

    static void Check(Node parent, string label, bool on, Action<bool> toggled)
    {
        CheckBox box = new() { Text = label, ButtonPressed = on };
        parent.AddChild(box);
        box.Toggled += v => toggled(v);
    }

    /// <summary>
    /// A check row: an icon tinted by severity plus the text, which becomes a flat button when an
    /// action is given.
    /// </summary>
    static void Row(Node parent, string icon, Color color, string text, Action? action)
    {
        HBoxContainer row = new(); row.AddThemeConstantOverride("separation", 6); parent.AddChild(row);
        TextureRect symbol = new()
        {
            Texture = GD.Load<Texture2D>("res://Assets/UI/" + icon + ".svg"),
            CustomMinimumSize = new Vector2(16, 16),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
        };
        symbol.Modulate = color;
        symbol.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        row.AddChild(symbol);
        if (action == null) Main.Label(row, text, 12);
        else
        {
            Button button = new()
            {
                Text = text,
                Flat = true,
                Alignment = HorizontalAlignment.Left,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseDefaultCursorShape = CursorShape.PointingHand
            };
            button.AddThemeFontSizeOverride("font_size", 12);
            button.Pressed += action;
            row.AddChild(button);
        }
    }

    /// <summary>
    /// Opens a file dialog with the export filter, native unless a controller is active, and frees
    /// it after a choice or a cancel. Callers attach their own FileSelected handler to the returned
    /// dialog.
    /// </summary>
    FileDialog Dialog(FileDialog.FileModeEnum mode, string file = "")
    {
        FileDialog dialog = new()
        {
            FileMode = mode,
            Access = FileDialog.AccessEnum.Filesystem,
            Filters = [Loc.T("godot.game.generator.export_filter")],
            UseNativeDialog = !ControllerActive(),
            CurrentFile = file
        };
        AddChild(dialog);
        dialog.FileSelected += _ => dialog.QueueFree();
        dialog.Canceled += dialog.QueueFree;
        dialog.PopupCenteredRatio();
        return dialog;
    }

    /// <summary>
    /// Shows a confirmation dialog 420 pixels wide. The accepted action runs only on confirm, and
    /// the dialog is freed either way.
    /// </summary>
    void Confirm(string text, Action accepted)
    {
        ConfirmationDialog dialog = new() { Title = Loc.T("godot.main.confirm.title"), DialogText = text, OkButtonText = Loc.T("godot.main.confirm.accept"), CancelButtonText = Loc.T("godot.main.confirm.cancel"), DialogAutowrap = true };
        AddChild(dialog);
        dialog.Confirmed += () => { dialog.QueueFree(); accepted(); };
        dialog.Canceled += dialog.QueueFree;
        dialog.PopupCentered(new Vector2I(420, 0));
    }

    /// <summary>
    /// Shows a message, tinted red for errors, and hides it after 7 seconds of real time unless a
    /// newer toast has replaced it by then.
    /// </summary>
    public async void Toast(string text, bool error = false)
    {
        int id = ++_toastId;
        _toastText.Text = text;
        _toast.Visible = true;
        _toast.AddThemeStyleboxOverride("panel", Main.PanelStyle(error ? "321e20f5" : "10232cf2", radius: 12));
        await ToSignal(GetTree().CreateTimer(7, ignoreTimeScale: true), SceneTreeTimer.SignalName.Timeout);
        if (id == _toastId) _toast.Visible = false;
    }
}
