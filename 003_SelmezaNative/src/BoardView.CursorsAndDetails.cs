/*
 * Drives the board's pointer-facing behaviour: a gamepad cursor that hops between cell centres and
 * keeps the camera framing it, diplomacy buttons and info ribbons over rival provinces, other
 * players' cursors with fading trails, the tinted native mouse cursor, and the hex coordinates
 * reported through PointerMoved. Screen positions follow screen = _camera + world * _zoom, and the
 * controller, zoom and pointer code all invert or apply that mapping against the shared _cells and
 * _centers tables. Details must first run after _diplomacyLayer exists, and SetCursorActive builds
 * the cursor textures before UpdateNativeCursor hands them to Input. Cached icon and cursor
 * textures are detached from their users before _ExitTree disposes them.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Selmeza.Core;

namespace Selmeza.Native;

public partial class BoardView : Node2D
{
    /// <summary>
    /// Hex radius in world units. PublishPointer uses Radius * 1.5 as row spacing and Radius *
    /// sqrt(3) as column width when turning a screen point into axial coordinates.
    /// </summary>
    public const float Radius = 33f;

    public bool ControllerCursorActive { get; private set; }
    public float ControllerBottomInset { get; set; }
    public string? ControllerCell { get; private set; }
    /// <summary>
    /// Created on the first SetControllerCursor(true) and then kept; later calls only toggle its
    /// visibility.
    /// </summary>
    private ControllerMarker? _controllerMarker;
    private Node2D? _diplomacyLayer;
    private GameState? _detailState;
    private PresentationSnapshot? _details;
    private int _viewer;
    /// <summary>
    /// _inspection is the selected cell id, _speaking the province whose diplomacy ribbon is shown,
    /// and _diplomacySignature the rival province:owner list the current buttons were built from.
    /// </summary>
    private string? _inspection, _speaking, _diplomacySignature;
    private double _frameTime, _heartbeat;
    /// <summary>
    /// True when the last PointerMoved call reported a visible pointer, so a hide event is sent
    /// once rather than on every move.
    /// </summary>
    private bool _pointerVisible;
    private Texture2D? _arrowCursor, _dragCursor;
    /// <summary>
    /// Mirror of _dragging at the last native cursor update, letting UpdateNativeCursor skip calls
    /// that would change nothing.
    /// </summary>
    private bool _cursorDragging;
    private Vector2 _touchOrigin;
    private bool _touchMoved;
    private ulong _ignoreGesturesUntil;
    private double _gridQ, _gridR;
    private BoardGeometry _geometry = null!, _orbits = null!, _features = null!;
    private int? _orbitKey;
    private BoardMarks _marks = null!;
    private BoardUnits _units = null!;
    private BoardReadyUnits _readyUnits = null!;
    private Vector2 _press;
    private bool _dragging, _pressed;
    private string? _hovered, _animatedTo;
    private MovingFleet? _moving;
    private Tween? _animation;
    private Node2D _captures = null!;
    /// <summary>
    /// Screen offset of the board origin; a world point w appears at _camera + w * _zoom.
    /// </summary>
    private Vector2 _camera;
    /// <summary>
    /// Turns the gamepad cursor on or off. `became` is true only when the state actually flips, so
    /// repeated activation doesn't re-centre the camera on a cell that is already focused.
    /// </summary>
    public void SetControllerCursor(bool active, string? preferred = null)
    {
        var became = ControllerCursorActive != active;
        ControllerCursorActive = active;
        if (active)
        {
            if (_controllerMarker is null)
            {
                _controllerMarker = new ControllerMarker { Board = this };
                AddChild(_controllerMarker);
            }
            // The start cell is the preferred id if it exists, otherwise the first town owned by
            // FocusOwner, otherwise the first cell. With no cells at all the id is null and
            // FocusControllerCell returns without doing anything.
            if (ControllerCell is null || !_cells.ContainsKey(ControllerCell))
                FocusControllerCell(
                    preferred is not null && _cells.ContainsKey(preferred) ? preferred :
                    (_position.Cells.FirstOrDefault(c => c.Owner == FocusOwner && c.Building == "town") ?? _position.Cells.FirstOrDefault())?.Id);
            else if (became)
                FocusControllerCell(ControllerCell);
        }
        else if (became)
        {
            // Deactivation clears hover and reports the pointer as hidden, so listeners stop
            // showing a cell under a cursor that is gone.
            _hovered = null;
            CellHovered?.Invoke(null);
            PointerMoved?.Invoke(0, 0, false);
            _pointerVisible = false;
            _readyUnits.QueueRedraw();
        }
        if (_controllerMarker is not null) _controllerMarker.Visible = active;
    }
    /// <summary>
    /// Moves focus to a cell and pans only as far as needed to bring its screen point inside
    /// ControllerArea. For example, with the area spanning x 100..500 and the cell at x 600, the
    /// clamp gives 500 and the camera shifts by -100. A point already inside causes no shift.
    /// </summary>
    public void FocusControllerCell(string? id)
    {
        if (id is null || !_cells.TryGetValue(id, out var c)) return;
        ControllerCell = id; _hovered = id;
        var area = ControllerArea(); var point = _camera + _centers[id] * _zoom;
        _camera += new Vector2(Mathf.Clamp(point.X, area.Position.X, area.End.X), Mathf.Clamp(point.Y, area.Position.Y, area.End.Y)) - point;
        UpdateCamera(); CellHovered?.Invoke(id); _readyUnits.QueueRedraw(); _controllerMarker?.QueueRedraw();
        if (ControllerCursorActive) { PointerMoved?.Invoke(c.Q, c.R, true); _pointerVisible = true; }
    }
    /// <summary>
    /// Picks the next cell in a stick direction. Facing is the cosine between the direction and
    /// each offset. Cells more than about 63° off (cosine below .45) are ignored, and the rest are
    /// scored as distance * (1 + 4 * (1 - facing)). A cell 57 away dead ahead scores 57, while one
    /// at the same distance with facing .5 scores 171, so alignment outweighs small distance gains.
    /// If nothing qualifies, focus stays put.
    /// </summary>
    public void NavigateController(Vector2 direction)
    {
        if (ControllerCell is null || !_cells.ContainsKey(ControllerCell) || direction.IsZeroApprox()) return;
        var origin = _centers[ControllerCell]; direction = direction.Normalized();
        string? best = null; var bestScore = float.MaxValue;
        foreach (var id in _cells.Keys)
        {
            var delta = _centers[id] - origin; var distance = delta.Length();
            // The near-zero distance check skips the origin cell itself and avoids dividing by
            // zero.
            if (distance < .01f) continue; var facing = delta.Dot(direction) / distance;
            if (facing < .45f) continue;
            var score = distance * (1 + 4 * (1 - facing));
            if (score < bestScore) { bestScore = score; best = id; }
        }
        if (best is not null) FocusControllerCell(best);
    }
    /// <summary>
    /// Screen rectangle the focused cell is kept inside. Margins are chosen in logical units
    /// (screen / InterfaceScale) to leave room for side panels, then scaled back. For example, a
    /// logical 800×600 screen gets left 280 and right 220, leaving 300 wide.
    /// </summary>
    private Rect2 ControllerArea()
    {
        var safe = SafeArea.For(GetViewport());
        var logical = safe.Size / InterfaceScale;
        // A short landscape screen (height at most 540) gets equal 240 margins on both sides.
        var landscapeTablet = logical.X > logical.Y && logical.Y <= 540;
        var left = logical.X <= 620 ? 45 : landscapeTablet ? 240 : logical.X <= 900 ? 280 : 330;
        var right = logical.X <= 620 ? 45 : landscapeTablet ? 240 : logical.X <= 900 ? 220 : 270;
        var top = TutorialInset > 0 ? TutorialInset + 40 : 100;
        var bottom = 170 + ControllerBottomInset / InterfaceScale;
        // If the margins would leave under 100 logical units, they fall back to small fixed
        // values. Max(80, …) then guarantees a non-degenerate area.
        if (logical.X - left - right < 100) { left = 40; right = 40; }
        if (logical.Y - top - bottom < 100) { top = 60; bottom = 100; }
        return new Rect2(safe.Position + new Vector2(left, top) * InterfaceScale, new Vector2(Mathf.Max(80, logical.X - left - right), Mathf.Max(80, logical.Y - top - bottom)) * InterfaceScale);
    }
    /// <summary>
    /// Scrolls 600 logical pixels per second scaled by the frame delta. Subtracting moves the board
    /// content opposite to the stick.
    /// </summary>
    public void PanController(Vector2 direction, float delta)
    {
        _camera -= direction * 600 * InterfaceScale * delta; UpdateCamera();
    }
    /// <summary>
    /// Zooms about an anchor that stays fixed on screen: the focused cell, or the centre of
    /// ControllerArea. The exponential makes equal opposite inputs cancel. For example, amount 1 at
    /// 60 fps multiplies zoom by exp(.025) ≈ 1.025 per frame, clamped to .18..3.
    /// </summary>
    public void ZoomController(float amount, float delta)
    {
        Vector2 anchor = ControllerCell is not null && _centers.TryGetValue(ControllerCell, out var center) ? _camera + center * _zoom : ControllerArea().GetCenter();
        // The anchor is converted to world space before zooming, so the camera can be solved
        // afterwards to put that same world point back under the anchor.
        var world = (anchor - _camera) / _zoom;
        _zoom = Mathf.Clamp(_zoom * Mathf.Exp(amount * 1.5f * delta), .18f, 3);
        _camera = anchor - world * _zoom;
        UpdateCamera(); _controllerMarker?.QueueRedraw();
    }
    public bool ReducedMotion { get; set; }
    public float TutorialInset { get; set; }
    public float TutorialFooter { get; set; }
    public bool CursorActive { get; private set; }
    /// <summary>
    /// Engine time in seconds, used to stamp and age remote cursor trail points.
    /// </summary>
    private static double Now => Time.GetTicksMsec() / 1000.0;
    /// <summary>
    /// Stops any fleet move animation and frees its moving node, clearing the target so a new move
    /// can start from scratch.
    /// </summary>
    private void CancelMove()
    {
        _animation?.Kill();
        _animation = null;
        _moving?.QueueFree();
        _moving = null;
        _animatedTo = null;
    }
    /// <summary>
    /// Stores the inspection target and move sources on every call, but rebuilds the diplomacy
    /// buttons only when the state object or viewer changes and the rival province:owner signature
    /// differs. For example, "p3:2|p5:4" is the signature for two rival provinces.
    /// </summary>
    public void Details(GameState state, PresentationSnapshot details, int viewer, string? selected, System.Collections.Generic.Dictionary<string,string>? sources)
    {
        _inspection = selected;
        _moveSources = sources;
        if (!ReferenceEquals(_detailState, state) || _viewer != viewer)
        {
            _detailState = state;
            _details = details;
            _viewer = viewer;
            var provinces = details.Provinces.Where(p => p.Owner != viewer).ToList();
            var signature = string.Join("|", provinces.Select(p => p.Id + ":" + p.Owner));
            if (signature != _diplomacySignature)
            {
                _diplomacySignature = signature;
                _speaking = null;
                // Relies on _diplomacyLayer already being created. Children are detached before
                // QueueFree so the old buttons leave the layer immediately, even though freeing is
                // deferred.
                foreach (var child in _diplomacyLayer!.GetChildren())
                {
                    _diplomacyLayer.RemoveChild(child);
                    child.QueueFree();
                }
                foreach (var province in provinces)
                {
                    // A rival province's first town anchors the button; a province without a town
                    // (a scattered claim) gets none.
                    if (province.TownIds.Count == 0) continue;
                    // A town id must be a key of _centers here, since the indexer throws for an
                    // unknown key.
                    var town = _centers[province.TownIds[0]];
                    var attitude = Attitude(province.Owner);
                    var button = new Button
                    {
                        Position = town + new Vector2(-16, -64), Size = new Vector2(32, 40),
                        Text = attitude.Mood == "happy" ? "✓" : attitude.Mood == "angry" ? "×" : "−",
                        TooltipText = FactionName(province.Owner) + " · " + attitude.Label,
                        MouseDefaultCursorShape = Control.CursorShape.PointingHand
                    };
                    var style = new StyleBoxFlat { BgColor = new Color("10232e"), BorderColor = new Color(attitude.Color), CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10 };
                    style.SetBorderWidthAll(1);
                    button.AddThemeStyleboxOverride("normal", style);
                    button.AddThemeColorOverride("font_color", new Color(attitude.Color));
                    // Icon textures are cached by attitude label and shared by every button with
                    // that label. _ExitTree disposes them.
                    if (!_rulerIcons.TryGetValue(attitude.Label, out var icon))
                    {
                        var line = attitude.Mood == "happy" ? "m-5 0 3 3 7-7" : attitude.Mood == "angry" ? "m-5-4 10 8m0-8-10 8" : "M-5 0H5";
                        using var image = new Image();
                        // The SVG is rasterised at scale 3, and ExpandIcon fits it back into the
                        // 32×40 button, which keeps it sharp when zoomed.
                        image.LoadSvgFromString($"<svg xmlns='http://www.w3.org/2000/svg' width='32' height='40'><g transform='translate(16 24)' stroke='{attitude.Color}' stroke-width='1.4' stroke-linejoin='round'><path d='m0-14 12 7v14L0 14-12-7V-7Z' fill='#10232e'/><circle r='8' fill='none' stroke-opacity='.35'/><path d='{line}' fill='none'/><circle cy='-18' r='1.5' fill='{attitude.Color}' stroke='none'/></g></svg>", 3);
                        _rulerIcons[attitude.Label] = icon = ImageTexture.CreateFromImage(image);
                    }
                    // The icon replaces the text glyph, and the empty styleboxes remove the framed
                    // background, so the button shows only the icon.
                    button.Text = "";
                    button.Icon = icon;
                    button.ExpandIcon = true;
                    button.IconAlignment = HorizontalAlignment.Center;
                    button.VerticalIconAlignment = VerticalAlignment.Center;
                    foreach (var style_name in new[] { "normal", "hover", "pressed", "disabled", "focus" }) button.AddThemeStyleboxOverride(style_name, new StyleBoxEmpty());
                    foreach (var color_name in new[] { "icon_normal_color", "icon_hover_color", "icon_pressed_color", "icon_focus_color" }) button.AddThemeColorOverride(color_name, Colors.White);
                    // Pressing, hovering or focusing a button names its province as the speaker.
                    // Leaving it clears the speaker, and each change asks the layer to redraw.
                    button.Pressed += () => { _speaking = province.Id; _diplomacyLayer.QueueRedraw(); };
                    button.MouseEntered += () => { _speaking = province.Id; _diplomacyLayer.QueueRedraw(); };
                    button.FocusEntered += () => { _speaking = province.Id; _diplomacyLayer.QueueRedraw(); };
                    button.MouseExited += () => { _speaking = null; _diplomacyLayer.QueueRedraw(); };
                    button.FocusExited += () => { _speaking = null; _diplomacyLayer.QueueRedraw(); };
                    _diplomacyLayer.AddChild(button);
                }
            }
        }
        _readyUnits.QueueRedraw();
        _marks.QueueRedraw();
    }
    /// <summary>
    /// Looks up how the rival owner feels toward the current viewer. It returns null if either
    /// dictionary level has no entry.
    /// </summary>
    private DiplomaticAttitude? Attitude(int owner) => _details?.Diplomacy.GetValueOrDefault(_viewer)?.GetValueOrDefault(owner);
    private string FactionName(int owner) => _details?.Factions.Find(f => f.Id == owner)?.Name ?? "Unknown faction";
    /// <summary>
    /// Draws nothing unless details exist, the cursor is active and neither timeline nor preview
    /// mode is on. The speaking province falls back to the inspected rival province, so selecting a
    /// rival town alone shows its diplomacy ribbon.
    /// </summary>
    private void DrawInspection(Node2D draw)
    {
        if (_details is null || TimelineView || PreviewArea || !CursorActive) return;
        var inspected = _details.Provinces.Find(p => p.Owner != _viewer && p.TownIds.Contains(_inspection ?? ""));
        var speaking = _details.Provinces.Find(p => p.Id == (_speaking ?? inspected?.Id));
        // The diplomacy ribbon appears only for bot-controlled owners with a known attitude, 84
        // units above the province's first town.
        if (speaking is not null && speaking.TownIds.Count > 0 && _detailState?.Players.Find(f => f.Id == speaking.Owner)?.Kind == "bot" && Attitude(speaking.Owner) is { } attitude && _centers.TryGetValue(speaking.TownIds[0], out var anchor)) DiplomacyRibbon(draw, anchor + new Vector2(0, -84), FactionName(speaking.Owner), attitude);
        // Empty economy lines are dropped so the ribbon height fits the lines that remain.
        // With no line left, no ribbon is drawn.
        if (inspected is not null && new[] { inspected.EconomyForecast, inspected.EconomyLabel, inspected.EconomyWarning }.Where(s => s.Length > 0).ToArray() is { Length: > 0 } lines && _centers.TryGetValue(inspected.TownIds.Contains(_inspection ?? "") ? _inspection! : inspected.TownIds.FirstOrDefault() ?? _inspection ?? "", out var at)) Ribbon(draw, at + new Vector2(0, 35), lines, false);
    }
    /// <summary>
    /// Sizes a box to its widest line plus 24 of padding, with a minimum width of 180. Height is 18
    /// per line plus 12, so two lines give 48. The lines array must be non-empty because Max throws
    /// on an empty sequence.
    /// </summary>
    private static void Ribbon(Node2D draw, Vector2 anchor, string[] lines, bool paper)
    {
        var font = ThemeDB.FallbackFont;
        var width = Mathf.Max(180, lines.Max(line => font.GetStringSize(line, fontSize: 12).X) + 24);
        var style = new StyleBoxFlat { BgColor = paper ? new Color("f4eedd") : new Color("10232ef2"), BorderColor = new Color("897962") };
        style.SetBorderWidthAll(1);
        draw.DrawStyleBox(style, new Rect2(anchor - new Vector2(width / 2, 0), new Vector2(width, lines.Length * 18 + 12)));
        for (var i = 0; i < lines.Length; ++i) draw.DrawString(font, anchor + new Vector2(-width / 2 + 12, 18 + i * 18), lines[i], HorizontalAlignment.Center, width - 24, 12, paper ? new Color("1c2a31") : Ink);
    }
    /// <summary>
    /// Draws a number with atlas digit glyphs on an 8-unit advance, centred on `center`. For
    /// example, 42 at scale 1 is 14 wide, so drawing starts at center - (7, 6). Non-digit
    /// characters such as a minus sign take space but draw nothing.
    /// </summary>
    internal static void CompactNumber(Node2D draw, int number, Vector2 center, float scale, Color color)
    {
        var text = number.ToString();
        var from = center - new Vector2((text.Length * 8 - 2) * scale / 2, 6 * scale);
        for (var i = 0; i < text.Length; ++i) if (char.IsAsciiDigit(text[i])) draw.DrawTextureRect(BoardAtlas.Digit(text[i] - '0'), new Rect2(from + new Vector2(i * 8 - 1, -1) * scale, new Vector2(8, 14) * scale), false, color);
    }
    /// <summary>
    /// Puts a 16×17 shield centred on p, with the defence value overlaid at .62 scale.
    /// </summary>
    private static void DrawDefense(Node2D draw, Vector2 p, int defense)
    {
        draw.DrawTextureRect(BoardAtlas.Regions["shield"], new Rect2(p - new Vector2(8, 8), new Vector2(16, 17)), false);
        CompactNumber(draw, defense, p, .62f, new Color("edf2d9"));
    }
    /// <summary>
    /// The 86-tall card sits with its bottom edge on the anchor. Width covers the faction heading
    /// and the quote plus 32, with a minimum of 190. The label line is not measured and is clipped
    /// to the same width.
    /// </summary>
    private static void DiplomacyRibbon(Node2D draw, Vector2 anchor, string faction, DiplomaticAttitude attitude)
    {
        var heading = Ui.Face(700, 86);
        var body = Ui.Body;
        var width = Mathf.Max(190, Mathf.Max(heading.GetStringSize(faction, fontSize: 19).X, body.GetStringSize(attitude.Quote, fontSize: 12).X) + 32);
        var style = new StyleBoxFlat { BgColor = new Color("f4eedd"), BorderColor = new Color("897962"), CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6 };
        style.SetBorderWidthAll(1);
        var position = anchor - new Vector2(width / 2, 86);
        draw.DrawStyleBox(style, new Rect2(position, new Vector2(width, 86)));
        draw.DrawString(heading, position + new Vector2(16, 25), faction, HorizontalAlignment.Center, width - 32, 19, new Color("1c2a31"));
        draw.DrawString(body, position + new Vector2(16, 45), attitude.Label, HorizontalAlignment.Center, width - 32, 10, new Color("52605b"));
        draw.DrawString(body, position + new Vector2(16, 68), attitude.Quote, HorizontalAlignment.Center, width - 32, 12, new Color("1c2a31"));
    }
    /// <summary>
    /// Updates or removes another player's cursor, keyed by id. Axial q and r are converted to a
    /// world point. Unless reduced motion is on, a trail of the last 12 timestamped points is kept.
    /// </summary>
    public void Cursor(string id, double q, double r, string name, int seat, bool visible)
    {
        if (!visible)
        {
            _cursors.Remove(id);
            _marks.QueueRedraw();
            return;
        }
        if (!_cursors.TryGetValue(id, out var cursor))
            _cursors[id] = cursor = new RemoteCursor();
        var point = Point(q, r);
        cursor.Point = point;
        cursor.Name = name;
        cursor.Color = OwnerColor(seat);
        cursor.Received = Now;
        if (!ReducedMotion)
        {
            cursor.Trail.Add((point, Now));
            if (cursor.Trail.Count > 12)
                cursor.Trail.RemoveAt(0);
        }
        _marks.QueueRedraw();
    }
    public void ClearCursors()
    {
        _cursors.Clear();
        _marks.QueueRedraw();
    }
    public void RetainCursors(System.Collections.Generic.HashSet<string> ids)
    {
        // Keys are copied with ToArray first because the dictionary cannot be modified while it is
        // being enumerated.
        foreach (var id in _cursors.Keys.Where(id => !ids.Contains(id)).ToArray()) _cursors.Remove(id);
        _marks.QueueRedraw();
    }
    /// <summary>
    /// Each trail segment fades over .22 s according to the age of its start point, going from
    /// alpha .5 down to 0. Sizes divided by _zoom keep the arrow, outline and name the same size on
    /// screen at any zoom.
    /// </summary>
    private void DrawRemoteCursors(Node2D draw)
    {
        foreach (var cursor in _cursors.Values)
        {
            if (!ReducedMotion)
                for (var i = 1; i < cursor.Trail.Count; ++i)
                {
                    var age = Now - cursor.Trail[i - 1].At;
                    if (age < .22)
                    {
                        var color = cursor.Color;
                        color.A = .5f * (float)(1 - age / .22);
                        draw.DrawLine(cursor.Trail[i - 1].Point, cursor.Trail[i].Point, color, 1.75f / _zoom, true);
                    }
                }
            var scale = 1 / _zoom;
            // Same arrow outline as the native cursor SVG in CursorTexture, so remote and local
            // cursors look alike.
            var points = new[] { new Vector2(0, 0), new Vector2(5, 22), new Vector2(10, 14), new Vector2(19, 11) }.Select(p => cursor.Point + p * scale).ToArray();
            draw.DrawColoredPolygon(points, cursor.Color);
            draw.DrawPolyline(points.Append(points[0]).ToArray(), Ink, 1.5f / _zoom, true);
            // The temporary transform scales the label by 1/_zoom. It is reset afterwards so later
            // drawing is not affected.
            draw.DrawSetTransform(cursor.Point + new Vector2(20, 22) * scale, 0, Vector2.One * scale);
            draw.DrawString(ThemeDB.FallbackFont, Vector2.Zero, cursor.Name, width: 180, fontSize: 12, modulate: cursor.Color);
            draw.DrawSetTransform(Vector2.Zero);
        }
    }
    /// <summary>
    /// Does nothing if neither the active state nor the viewer changed. Otherwise it discards the
    /// old textures and builds new ones in the viewer's colour. The forced UpdateNativeCursor then
    /// applies or removes them even when the drag state is unchanged.
    /// </summary>
    public void SetCursorActive(bool active, int viewer = 0)
    {
        if (CursorActive == active && _cursorViewer == viewer) return;
        ReleaseCursorTextures();
        CursorActive = active;
        _cursorViewer = viewer;
        if (_diplomacyLayer is not null) _diplomacyLayer.Visible = active;
        if (active)
        {
            _arrowCursor = CursorTexture(OwnerColor(viewer));
            _dragCursor = CursorTexture(OwnerColor(viewer), true);
        }
        UpdateNativeCursor(true);
        // Turning off also drops hover, press and drag state, and hides the published pointer.
        if (!active)
        {
            _pointerVisible = false;
            PointerMoved?.Invoke(0, 0, false);
            _hovered = null;
            _pressed = _dragging = false;
            _readyUnits.QueueRedraw();
        }
    }
    /// <summary>
    /// The custom cursors are unset before disposing, so Input no longer points at textures that
    /// are being released.
    /// </summary>
    private void ReleaseCursorTextures()
    {
        if (_arrowCursor is null && _dragCursor is null) return;
        foreach (var shape in new[] { Input.CursorShape.Arrow, Input.CursorShape.PointingHand, Input.CursorShape.Drag })
            Input.SetCustomMouseCursor(null, shape);
        _arrowCursor?.Dispose(); _dragCursor?.Dispose();
        _arrowCursor = _dragCursor = null;
    }
    public override void _ExitTree()
    {
        _animation?.Kill();
        _animation = null;
        ReleaseCursorTextures();
        CursorActive = false;
        if (_diplomacyLayer is not null && GodotObject.IsInstanceValid(_diplomacyLayer))
            foreach (var button in _diplomacyLayer.GetChildren(false).OfType<Button>())
                button.Icon = null;
        foreach (var icon in _rulerIcons.Values) icon.Dispose();
        _rulerIcons.Clear();
    }
    /// <summary>
    /// Draws the cursor arrow offset by (5, 4), which matches the hotspot passed in
    /// UpdateNativeCursor. The drag variant adds a four-way move badge in the lower right.
    /// </summary>
    private static Texture2D CursorTexture(Color color, bool drag = false)
    {
        var stroke = "#" + color.ToHtml(false);
        var extra = drag ? $"<g fill='none' stroke='{stroke}' stroke-width='1.5'><circle cx='27' cy='27' r='9' fill='#13232b' stroke='#f3f1e9'/><path d='M27 21v12M21 27h12M25 23l2-2 2 2M25 31l2 2 2-2M23 25l-2 2 2 2M31 25l2 2-2 2'/></g>" : "";
        using var image = new Image();
        image.LoadSvgFromString($"<svg xmlns='http://www.w3.org/2000/svg' width='40' height='40'><path d='M0 0 5 22 10 14 19 11Z' transform='translate(5 4)' fill='{stroke}' stroke='#f3f1e9' stroke-width='1.5' stroke-linejoin='round'/>{extra}</svg>");
        return ImageTexture.CreateFromImage(image);
    }
    /// <summary>
    /// Applies the same texture to the arrow, pointing-hand and drag shapes, so hovering controls
    /// doesn't switch back to the system cursor. When inactive it passes null, which restores the
    /// defaults.
    /// </summary>
    private void UpdateNativeCursor(bool force = false)
    {
        if (!force && _cursorDragging == _dragging) return;
        _cursorDragging = _dragging;
        foreach (var shape in new[] { Input.CursorShape.Arrow, Input.CursorShape.PointingHand, Input.CursorShape.Drag })
            Input.SetCustomMouseCursor(CursorActive ? (_dragging ? _dragCursor : _arrowCursor) : null, shape, new Vector2(5, 4));
    }
    /// <summary>
    /// In controller mode it reports the focused cell's exact coordinates. Otherwise the pointer
    /// counts as active only when the cursor is enabled, the board is visible, the window is
    /// focused, the point is inside the viewport and no GUI control is hovered.
    /// </summary>
    private void PublishPointer(Vector2 screen)
    {
        if (ControllerCursorActive && ControllerCell is { } controllerCell && _cells.TryGetValue(controllerCell, out var cell))
        {
            PointerMoved?.Invoke(cell.Q, cell.R, true);
            _pointerVisible = true; return;
        }
        var active = CursorActive && IsVisibleInTree() && DisplayServer.WindowIsFocused() &&
            GetViewport().GetVisibleRect().HasPoint(screen) && GetViewport().GuiGetHoveredControl() is null;
        var local = (screen - _camera) / _zoom;
        // Inverts the camera and then converts to fractional axial coordinates without rounding.
        // For example, local (0, 99) gives r = 99 / 49.5 = 2 and q = 0 - 2/2 = -1.
        var r = local.Y / (Radius * 1.5);
        var q = local.X / (Radius * Mathf.Sqrt(3)) - r / 2;
        // A hide event is sent only on the transition from visible, not on every move while
        // inactive.
        if (active || _pointerVisible) PointerMoved?.Invoke(q, r, active);
        _pointerVisible = active;
    }
}
