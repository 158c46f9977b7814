using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Selmeza.Native;

/// Editor hexes: hexes, terrain, contents, fleets, territory.
public partial class EditorBoard : Control
{
    /// <summary>
    /// Art loaded once per name and kept for the node's whole process lifetime, shared by every
    /// board.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Texture2D> Textures =
        new System.Collections.Generic.Dictionary<string, Texture2D>();

    public static Texture2D Art(string name)
    {
        if (!Textures.TryGetValue(name, out Texture2D texture))
        {
            texture = GD.Load<Texture2D>("res://Assets/Art/" + name + ".svg");
            Textures[name] = texture;
        }
        return texture;
    }

    /// Art for what occupies a cell; a fleet's variant by its owner and
    /// strongest ship, so the editor reads like the match does.
    public static string ContentArt(MapCell cell)
    {
        // Checked in this order, so a unit hides a building, cargo or harvester on the same cell.
        if (cell.Unit is MapUnit unit)
        {
            // Owner colours cycle every 16 players, so owner 17 uses the same art as owner 1. An
            // unowned fleet uses colour 0.
            return unit.Pirate
                ? "bandit"
                : "ship-" + ((cell.Owner ?? 0) % 16) + "-" + unit.Level;
        }
        if (cell.Building is string building)
        {
            return building == "town"
                ? "town-" + ((cell.Owner ?? 0) % 16)
                : building;
        }
        if (cell.Cargo != null)
        {
            return "cargo";
        }
        return cell.Harvester ? "gold-mine" : null;
    }

    private MapDraft _draft = MapModel.New(18, 13);
    private bool _painting;
    private System.Collections.Generic.HashSet<int> _flagged =
        new System.Collections.Generic.HashSet<int>();
    private ChartHex? _selected;
    private ChartHex? _hover;
    private ChartHex? _dropTarget;
    private (ChartHex From, Vector2 Position, ChartHex Hex)? _carry;
    private ChartHex? _cursor;
    private readonly Node2D _world = new Node2D();
    private readonly Layer _tiles = new Layer();
    private readonly Layer _marks = new Layer();
    private float _zoom = 1f;

    public float Zoom => _zoom;

    /// Where the next paint came from, so only a committed stroke - not an
    /// aborted swipe - leaves an undo step.
    public event System.Action<ChartHex> PaintStarted;
    public event System.Action<ChartHex> Painted;
    public event System.Action PaintEnded;
    public event System.Action CameraChanged;
    public event System.Action<ChartHex?> SelectRequested;
    public event System.Action<ChartHex, ChartHex> MoveRequested;
    /// A discovery brush dropped here (brush panel drag and drop).
    public event System.Action<ChartHex, Brush> Dropped;

    /// Space while the editor is shown (another scene frees this node, so the
    /// poll stops by itself).
    public override void _UnhandledKeyInput(InputEvent input)
    {
        // Keys echoed by auto-repeat are ignored, so holding space fires one press and one
        // release.
        if (!IsVisibleInTree()
            || !(input is InputEventKey key)
            || key.Keycode != Key.Space
            || key.Echo)
        {
            return;
        }
        // Space held makes every new left press pan, even over contents or while painting.
        _spaceHeld = key.Pressed;
        MouseDefaultCursorShape = _spaceHeld
            ? CursorShape.Drag
            : _painting ? CursorShape.Cross : CursorShape.Arrow;

        GetViewport().SetInputAsHandled();
    }

    public EditorBoard()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        //  Mouse stays here for hover even while a swipe pans elsewhere.
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        _tiles.Drawn = DrawTiles;
        _marks.Drawn = DrawMarks;
        _world.AddChild(_tiles);
        _world.AddChild(_marks);
        AddChild(_world);
    }

    /// Called when the scene's drawing changes - fit and zoom only rescale
    /// the world, which already redraws.
    public void Show(
        MapDraft draft,
        bool painting,
        ChartHex? selected,
        System.Collections.Generic.HashSet<int> flagged)
    {
        // Tiles redraw only when a different draft object arrives; marks redraw on every call.
        if (!ReferenceEquals(draft, _draft))
        {
            _draft = draft;
            _tiles.QueueRedraw();
        }
        _painting = painting;
        _selected = selected;
        _flagged = flagged;
        // Painting mode drops a pad carry, so a pad press in painting mode paints rather than
        // setting something down.
        if (painting)
        {
            PadCancel();
        }
        KeepCursorOnGrid();
        MouseDefaultCursorShape = painting ? CursorShape.Cross : CursorShape.Arrow;
        _marks.QueueRedraw();
    }

    // ----- Camera -------------------------------------------------------

    private Vector2 ToWorld(Vector2 local) =>
        (local - _world.Position) / _zoom;

    /// Cube hex under a world point.
    private static ChartHex HexAtWorld(Vector2 p)
    {
        // Inverse of the pointy-top layout with 33-pixel hexes: rows sit 1.5 × 33 = 49.5 apart and
        // columns √3 × 33 ≈ 57.16 apart, with each row shifted half a column.
        float r = p.Y / 49.5f;
        float q = p.X / (Mathf.Sqrt(3f) * BoardView.Radius) - r / 2f;
        float x = q, z = r, y = -x - z;
        // Cube rounding: each axis is rounded on its own, then the axis that moved furthest is
        // rebuilt from the other two, so the three still sum to zero and the point lands in the
        // hex that truly holds it.
        var rx = Mathf.Round(x);
        var rz = Mathf.Round(z);
        var ry = Mathf.Round(y);
        float dx = Mathf.Abs(rx - x), dz = Mathf.Abs(rz - z), dy = Mathf.Abs(ry - y);
        if (dx > dz && dx > dy)
        {
            rx = -rz - ry;
        }
        else if (dz > dy)
        {
            rz = -rx - ry;
        }
        // Only the first two rounded values go into the hex; the third exists only to settle the
        // rounding.
        return new ChartHex((int)rx, (int)rz);
    }

    /// Cube hex under a viewport point.
    private ChartHex HexAt(Vector2 local) => HexAtWorld(ToWorld(local));

    private MapCell CellAt(ChartHex hex)
    {
        int? index = MapModel.IndexAt(_draft, hex);
        return index == null ? null : _draft.Cells[index.Value];
    }

    private static Vector2 Center(ChartHex hex) => BoardView.Point(hex.Q, hex.R);

    private void Apply()
    {
        _world.Scale = Vector2.One * _zoom;
        CameraChanged?.Invoke();
    }

    /// Shows every space cell, so a narrow board in a wide view is not a thin
    /// strip crossing the space - and so content hung off the edge of an edit
    /// is still in view where the editor can reach it.
    public void Fit()
    {
        var list = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Range(0, _draft.Cells.Length),
                    i => _draft.Cells[i].Space),
                i => Center(MapModel.HexOf(_draft, i))));
        // A draft with no space cells still frames the whole grid rather than taking the min and
        // max of nothing.
        if (list.Count == 0)
        {
            list = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Range(0, _draft.Cells.Length),
                    i => Center(MapModel.HexOf(_draft, i))));
        }
        Vector2 lo = new Vector2(
            System.Linq.Enumerable.Min(list, p => p.X),
            System.Linq.Enumerable.Min(list, p => p.Y)) - Vector2.One * BoardView.Radius;
        Vector2 hi = new Vector2(
            System.Linq.Enumerable.Max(list, p => p.X),
            System.Linq.Enumerable.Max(list, p => p.Y)) + Vector2.One * BoardView.Radius;

        var (left, top, right, bottom) = Insets(Size);
        // At least one pixel each way, so chrome wider than the control cannot give a zero or
        // negative size.
        Vector2 free = new Vector2(
            Mathf.Max(1f, Size.X - left - right),
            Mathf.Max(1f, Size.Y - top - bottom));
        // The zoom fits the space cells' bounds, padded by one hex radius, into the clear area. A
        // 600 × 400 clear area around a 1200 × 400 board gives min(0.5, 1) = 0.5. The upper limit
        // here is 1.4, below the 2.5 allowed by hand, so a tiny board is not blown up to fill the
        // view.
        _zoom = Mathf.Clamp(
            Mathf.Min(free.X / (hi.X - lo.X), free.Y / (hi.Y - lo.Y)),
            0.12f,
            1.4f);
        // Centres the board's middle in the clear area, not in the whole control, so banners inset
        // through Insets do not hide one side.
        _world.Position = new Vector2(left, top)
            + free / 2f
            - (lo + hi) / 2f * _zoom;
        Apply();
    }

    /// Zooms, keeping the world point under `at` fixed so pinches and the
    /// wheel anchor where the player pointed.
    public void ZoomAround(float zoom, Vector2 at)
    {
        // The world point is taken before the zoom changes, then the world is shifted so the same
        // point is back under `at`.
        Vector2 world = ToWorld(at);
        _zoom = Mathf.Clamp(zoom, 0.12f, 2.5f);
        _world.Position = at - world * _zoom;
        Apply();
    }

    public void ZoomBy(float factor) => ZoomAround(_zoom * factor, Size / 2f);

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            Fit();
        }
        if (what == NotificationMouseExit)
        {
            _dropTarget = null;
            SetHover(null);
        }
        // Losing window focus can swallow the space release, so the hold is cleared here rather
        // than left stuck on.
        if (what == NotificationApplicationFocusOut)
        {
            _spaceHeld = false;
        }
        if (what == NotificationDragEnd && _dropTarget != null)
        {
            _dropTarget = null;
            _marks.QueueRedraw();
        }
    }

    private void SetHover(ChartHex? hex)
    {
        if (_hover != hex)
        {
            _hover = hex;
            _marks.QueueRedraw();
        }
    }

    public override bool _CanDropData(Vector2 at, Variant data)
    {
        if (!(data.Obj is BrushDrag))
        {
            return false;
        }
        ChartHex hex = HexAt(at);
        // The drop target is updated on every hover position, including hexes off the board, while
        // only a hex on the board accepts the drop.
        if (_dropTarget != hex)
        {
            _dropTarget = hex;
            _marks.QueueRedraw();
        }
        return CellAt(hex) != null;
    }

    public override void _DropData(Vector2 at, Variant data)
    {
        _dropTarget = null;
        _marks.QueueRedraw();
        if (data.Obj is BrushDrag drag)
        {
            Dropped?.Invoke(HexAt(at), drag.Brush);
        }
    }

    // ----- Gestures -----------------------------------------------------
    //
    // Every pointer is reported here, so a pinch is inferred rather than
    // signalled: two live touches mean zoom whatever sent them. The mouse
    // is pointer -1; mouse events emulated from a touch are dropped, as the
    // touch itself is reported.

    private readonly System.Collections.Generic.Dictionary<int, Vector2> _pointers =
        new System.Collections.Generic.Dictionary<int, Vector2>();

    private abstract class Gesture { }

    private sealed class Pan : Gesture
    {
        /// Who grabs at the start keeps any cell they are over and the click.
        public readonly ChartHex? Select;
        public float Moved;

        public Pan(ChartHex? select)
        {
            Select = select;
        }
    }

    private sealed class Paint : Gesture
    {
        public ChartHex Last;
        public Vector2 World;
        /// A touch stroke begins once the finger has moved a little or lifts,
        /// so a second finger can still turn it into a pinch.
        public bool Started;
        public readonly Vector2 Origin;
        public Paint(ChartHex last, Vector2 world, bool started, Vector2 origin)
        {
            Last = last;
            World = world;
            Started = started;
            Origin = origin;
        }
    }

    private sealed class Carry : Gesture
    {
        public readonly ChartHex From;
        public float Moved;
        public Vector2? World;

        public Carry(ChartHex from)
        {
            From = from;
        }
    }

    private sealed class Pinch : Gesture
    {
        public readonly float Distance;
        public readonly float Scale;
        public readonly Vector2 World;
        public Pinch(float distance, float scale, Vector2 world)
        {
            Distance = distance;
            Scale = scale;
            World = world;
        }
    }

    private Gesture _gesture;
    private bool _spaceHeld;
    private MouseButton _button;

    public override void _GuiInput(InputEvent input)
    {
        switch (input)
        {
            // Mouse events from device -1 are the ones emulated from a touch, and the touch
            // already arrives as a screen event, so acting on both would press twice. This -1 is
            // the event's device, not the pointer key -1 the real mouse uses below.
            case InputEventMouse mouse when mouse.Device == -1:
                return;
            case InputEventMouseButton button
                when button.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle:
                if (button.Pressed)
                {
                    Down(-1, button.Position, button.ButtonIndex, false);
                }
                else
                {
                    Up(-1, false, button.ButtonIndex);
                }
                break;
            case InputEventMouseButton wheel
                when wheel.ButtonIndex == MouseButton.WheelUp && wheel.Pressed:
                ZoomAround(_zoom * 1.12f, wheel.Position);
                break;
            case InputEventMouseButton wheel
                when wheel.ButtonIndex == MouseButton.WheelDown && wheel.Pressed:
                ZoomAround(_zoom * (1f / 1.12f), wheel.Position);
                break;
            case InputEventMouseButton:
                return;
            case InputEventMouseMotion motion when _pointers.ContainsKey(-1):
                Moved(-1, motion.Position, motion.Relative);
                break;
            case InputEventMouseMotion motion:
                //  The button tools' preview brush follows the mouse even
                //  while no button is held.
                SetHover(HexAt(motion.Position));
                break;
            case InputEventScreenTouch touch:
                if (touch.Pressed)
                {
                    Down(touch.Index, touch.Position, MouseButton.Left, true);
                }
                else
                {
                    Up(touch.Index, touch.Canceled);
                }
                break;
            case InputEventScreenDrag drag:
                Moved(drag.Index, drag.Position, drag.Relative);
                break;
            // Trackpad gestures are ignored while any pointer is down, so they cannot fight a
            // pinch or a drag in progress.
            case InputEventMagnifyGesture magnify:
                if (_pointers.Count != 0)
                {
                    return;
                }
                ZoomAround(_zoom * magnify.Factor, magnify.Position);
                break;
            case InputEventPanGesture pan:
                if (_pointers.Count != 0)
                {
                    return;
                }
                // The pan delta is in trackpad units, scaled by 18 into pixels.
                _world.Position -= pan.Delta * 18f;
                Apply();
                break;
            default:
                return;
        }
        AcceptEvent();
    }

    private void FinishPaint()
    {
        if (_gesture is Paint paint && paint.Started)
        {
            PaintEnded?.Invoke();
        }
    }

    private void Down(int pointer, Vector2 at, MouseButton button, bool touch)
    {
        // A pointer already down (say a second press from the same finger) is refused here, so
        // each pointer starts at most one gesture.
        if (!_pointers.TryAdd(pointer, at))
        {
            //  A second finger on a live touch is plain noise.
            return;
        }
        _button = button;

        // Two live pointers always mean a pinch, whatever tool is on. Any stroke is closed first
        // so its undo step still lands, and any carry is dropped. The pinch records the starting
        // distance, zoom and midpoint world point, so later frames scale from the start rather
        // than compounding.
        if (_pointers.Count == 2)
        {
            //  A second finger is a pinch, not another brush stroke.
            FinishPaint();
            _carry = null;
            var pair = System.Linq.Enumerable.ToArray(_pointers.Values);
            _gesture = new Pinch(pair[0].DistanceTo(pair[1]), _zoom, ToWorld((pair[0] + pair[1]) / 2f));
            _marks.QueueRedraw();
            return;
        }
        // A third or later finger is tracked but starts nothing, so the pinch keeps working from
        // the first two.
        if (_pointers.Count > 2)
        {
            return;
        }

        ChartHex hex = HexAt(at);
        MapCell cell = CellAt(hex);
        if (button != MouseButton.Left || _spaceHeld || cell == null)
        {
            //  The editor's view controls: right or middle drag, the wheel,
            //  and for touch a second finger. (Left is for tapping, and space
            //  for a mouse to pan, as it is in every map editor.)
            _gesture = new Pan(null);
        }
        else if (_painting)
        {
            // A mouse stroke starts at once. A touch stroke waits for 8 pixels of movement or a
            // lift, so that a second finger arriving in that window can still turn it into a pinch
            // without leaving a stray dab.
            var paint = new Paint(hex, ToWorld(at), !touch, at);
            _gesture = paint;
            if (paint.Started)
            {
                PaintStarted?.Invoke(hex);
            }
        }
        else if (MapModel.HasContents(cell))
        {
            _gesture = new Carry(hex);
            //  Selected at once; a drag that follows carries the contents.
            SelectRequested?.Invoke(hex);
        }
        else
        {
            //  A tap on an empty hex selects it; a drag pans instead.
            _gesture = new Pan(hex);
        }

        if (_gesture is Pan)
        {
            MouseDefaultCursorShape = CursorShape.Drag;
        }
    }

    private void Moved(int pointer, Vector2 at, Vector2 relative)
    {
        if (!_pointers.ContainsKey(pointer))
        {
            return;
        }
        _pointers[pointer] = at;

        switch (_gesture)
        {
            case Pinch pinch when _pointers.Count == 2:
                var pair = System.Linq.Enumerable.ToArray(_pointers.Values);
                // Zoom is the start zoom times the ratio of the finger spread now to the spread
                // then. Fingers 100 px apart at zoom 1 that spread to 150 px give 1.5. The divisor
                // is at least 1 so fingers pressed together cannot divide by zero, and the result
                // is clamped to 0.12–2.5 like every other zoom.
                _zoom = Mathf.Clamp(pinch.Scale * pair[0].DistanceTo(pair[1])
                    / Mathf.Max(1f, pinch.Distance), 0.12f, 2.5f);
                //  The world point under the fingers' start stays under
                //  their midpoint now, which is what "zoom where you're
                //  pinching" means, even as the hand shifts sideways.
                _world.Position = (pair[0] + pair[1]) / 2f - pinch.World * _zoom;
                Apply();
                break;
            case Pan pan:
                pan.Moved += relative.Length();
                _world.Position += relative;
                Apply();
                break;
            case Paint paint:
                if (!paint.Started)
                {
                    if (at.DistanceTo(paint.Origin) < 8f)
                    {
                        return;
                    }
                    paint.Started = true;
                    PaintStarted?.Invoke(paint.Last);
                }
                Vector2 point = ToWorld(at);
                //  Cell by cell along the way, so a swipe neither skips nor
                //  stutters on long drags.
                int steps = Mathf.CeilToInt(
                    point.DistanceTo(paint.World) / 16.5f);
                for (int step = 1; step <= steps; step++)
                {
                    ChartHex stepped = HexAtWorld(
                        paint.World.Lerp(point, step / (float)steps));
                    if (stepped != paint.Last)
                    {
                        paint.Last = stepped;
                        Painted?.Invoke(stepped);
                    }
                }
                // Stored in world space, not screen space, so the next segment starts where this
                // one ended even if the view moved in between.
                paint.World = point;
                SetHover(paint.Last);
                break;
            case Carry carry:
                carry.Moved += relative.Length();
                // Under 5 pixels of travel the press is still a click on the selected contents.
                // Past that, the carried art follows the pointer and the target hex is shown.
                if (carry.Moved > 5f)
                {
                    carry.World = ToWorld(at);
                    _carry = (carry.From, carry.World.Value, HexAtWorld(carry.World.Value));
                    _marks.QueueRedraw();
                }
                break;
        }
    }

    private void Up(int pointer, bool canceled, MouseButton button = MouseButton.Left)
    {
        // A mouse release of a button other than the one that started the gesture is ignored, so
        // letting go of the right button mid-drag does not end a left-button carry or stroke. A
        // release for a pointer never recorded is also ignored.
        if ((pointer == -1 && button != _button) || !_pointers.Remove(pointer))
        {
            return;
        }

        // A canceled touch (the system took it away) ends the gesture without its click, select or
        // move.
        if (!canceled)
        {
            switch (_gesture)
            {
                case Paint paint:
                    if (!paint.Started)
                    {
                        //  A tap the brush never reached still paints the
                        //  cell it was over, as a click does.
                        paint.Started = true;
                        PaintStarted?.Invoke(paint.Last);
                    }
                    break;
                case Pan pan:
                    // Only a nearly still left press selects. Pan.Select is null for a press off
                    // the board or with space held, so such a click clears the selection.
                    if (pan.Moved < 5f && button == MouseButton.Left)
                    {
                        SelectRequested?.Invoke(pan.Select);
                    }
                    break;
                case Carry carry:
                    // A carry that never passed its drag threshold has no World and moves nothing.
                    // A drop back on its own hex moves nothing either.
                    if (carry.World is Vector2 where)
                    {
                        ChartHex to = HexAtWorld(where);
                        if (to != carry.From)
                        {
                            MoveRequested?.Invoke(carry.From, to);
                        }
                    }
                    break;
            }
        }
        FinishPaint();

        // A pinch ends as soon as either finger lifts, even if one is still down, so the remaining
        // finger does not suddenly pan the view or paint from where it rests.
        if (_pointers.Count == 0 || _gesture is Pinch)
        {
            _gesture = null;
            _carry = null;
            _marks.QueueRedraw();
            MouseDefaultCursorShape = _spaceHeld
                ? CursorShape.Drag
                : _painting ? CursorShape.Cross : CursorShape.Arrow;
        }
    }

    // ----- Drawing ------------------------------------------------------

    private void DrawTiles(Node2D canvas)
    {
        var draft = _draft;
        const float radius = BoardView.Radius;
        var centers = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Range(0, draft.Cells.Length),
                i => Center(MapModel.HexOf(draft, i))));

        //  Hexes - space tinted by their territory, the rest outlined.
        for (int i = 0; i < draft.Cells.Length; i++)
        {
            MapCell cell = draft.Cells[i];
            Vector2[] points = BoardView.Hex(centers[i], radius);
            Vector2[] closed = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Append(points, points[0]));
            if (!cell.Space)
            {
                canvas.DrawPolyline(closed, new Color("71889124"), 1f, true);
                continue;
            }
            Color fill = BoardView.OwnerColor(cell.Owner);
            //  The painted terrain reads under whatever owns the hex: tinted
            //  by whoever claims it, texture under cold terrain.
            Color colour = cell.Owner == null
                ? (cell.Terrain == "forest"
                    ? new Color("252e40") with { A = 0.38f }
                    : new Color("34434b") with { A = 0.38f })
                : new Color(fill.R * 0.68f, fill.G * 0.68f, fill.B * 0.68f, 0.92f);
            canvas.DrawColoredPolygon(points, colour);
            canvas.DrawPolyline(
                closed,
                cell.Owner != null
                    ? new Color(BoardView.BorderInk, 0.22f)
                    : new Color(fill, 0.2f),
                0.8f,
                true);
        }

        //  Shared borders between hexes of one owner.
        for (int index = 0; index < draft.Cells.Length; index++)
        {
            MapCell cell = draft.Cells[index];
            if (!cell.Space || cell.Owner is not int o || cell.Terrain == "forest")
            {
                continue;
            }
            // Sides 0–2 only: each link between two hexes is drawn once, from one of its ends,
            // instead of twice.
            for (int side = 0; side < 3; side++)
            {
                MapCell other = Neighbor(index, side);
                if (other != null && other.Space && other.Owner == o
                    && other.Terrain != "forest")
                {
                    canvas.DrawLine(
                        centers[index],
                        centers[MapModel.Neighbor(draft, index, side).Value],
                        new Color(BoardView.OwnerColor(o), 0.45f),
                        1.1f,
                        true);
                }
            }
        }

        //  Owned territory: light outside, heavy at its own frontier - a
        //  trace edge first so a border under another territory still shows.
        foreach (bool heavy in new[] { false, true })
        {
            for (int index = 0; index < draft.Cells.Length; index++)
            {
                MapCell cell = draft.Cells[index];
                if (!cell.Space || cell.Owner is not int owner)
                {
                    continue;
                }
                Vector2[] points = BoardView.Hex(centers[index], heavy ? radius - 3f : radius);
                for (int side = 0; side < 6; side++)
                {
                    MapCell other = Neighbor(index, side);
                    if (other != null && other.Space && other.Owner == owner)
                    {
                        continue;
                    }
                    canvas.DrawLine(
                        points[side],
                        points[(side + 1) % 6],
                        heavy ? BoardView.OwnerColor(cell.Owner) : BoardView.BorderInk,
                        heavy ? 2f : 3.5f,
                        true);
                }
            }
        }

        //  Contents.
        for (int index = 0; index < draft.Cells.Length; index++)
        {
            MapCell cell = draft.Cells[index];
            Vector2 p = centers[index];

            if (!cell.Space)
            {
                continue;
            }

            if (cell.Terrain == "forest")
            {
                Draw("forest", p);
            }
            else
            {
                if (cell.Terrain == "swamp")
                {
                    Draw("ion-storm", p);
                }
                //  Bare hexes get a varied star, as in the match.
                var coord = MapModel.HexOf(draft, index);
                int variation = MapModel.Variation(coord.Q, coord.R);
                Color ink = BoardView.OwnerColor(cell.Owner);
                canvas.DrawArc(
                    p,
                    20 + variation,
                    0f,
                    Mathf.Tau,
                    40,
                    new Color(ink, cell.Owner == null ? 0.6f : 0.35f),
                    0.85f,
                    true);
                Vector2[] orb = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Range(0, 41),
                        k => p + new Vector2(
                            Mathf.Cos(k * Mathf.Tau / 40) * 26f,
                            Mathf.Sin(k * Mathf.Tau / 40) * 11f).Rotated(
                                Mathf.DegToRad(variation * 37 - 25))));
                canvas.DrawPolyline(orb, new Color("dcd3b821"), 0.5f, true);
                //  A sun unless there's something to draw on it; everything
                //  else is the player's to paint.
                if (cell.Unit == null && cell.Building == null)
                {
                    canvas.DrawCircle(
                        p,
                        cell.Owner != null ? 5.2f : 3.5f,
                        ink);
                    canvas.DrawCircle(p, 1.7f, new Color("fff2d3"));
                    canvas.DrawCircle(
                        p + new Vector2(-16, -11),
                        1f,
                        new Color("e9e1c980"));
                }
            }

            if (cell.Building is string building)
            {
                Draw(building == "town" ? "town-" + (cell.Owner ?? 0) % 16 : building, p);
            }
            if (cell.Terrain == "grave")
            {
                Draw("grave", p, 0.7f);
            }
            if (cell.Cargo != null)
            {
                Draw("cargo", p, 0.65f);
            }
            if (cell.Harvester)
            {
                Draw("gold-mine", p);
            }

            if (cell.Unit is MapUnit unit)
            {
                // The building is cleared so the art comes from the unit alone; the building was
                // already drawn under it.
                Draw(ContentArt(cell with { Building = null }), p);
                Vector2 badge = p + new Vector2(19f, 12f);
                var backing = new StyleBoxFlat
                {
                    BgColor = new Color("18332f"),
                    BorderColor = new Color("f1e4ba"),
                    CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5,
                    CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5,
                };
                backing.SetBorderWidthAll(1);
                canvas.DrawStyleBox(backing, new Rect2(badge - new Vector2(8, 9), new Vector2(16, 18)));
                BoardView.CompactNumber(
                    canvas,
                    unit.Pirate ? 0 : unit.Level,
                    badge,
                    0.8f,
                    new Color("fff4d3"));
            }
            // The local function below lives inside the loop body, so each pass ends here before
            // reaching it.
            continue;

            void Draw(string name, Vector2 center, float scale = 1f)
            {
                canvas.DrawTextureRect(
                    Art(name),
                    new Rect2(center - new Vector2(36, 40) * scale, new Vector2(72, 80) * scale),
                    false);
            }
        }

        MapCell Neighbor(int index, int side)
        {
            int? other = MapModel.Neighbor(draft, index, side);
            return other == null ? null : draft.Cells[other.Value];
        }
    }

    private void DrawMarks(Node2D canvas)
    {
        Color gold = new Color("f4dfa8");
        foreach (int index in _flagged)
        {
            Mark(MapModel.HexOf(_draft, index), new Color("d78676"), 2.5f);
        }
        // Drawn in this order, so the drop or carry target sits above the selection and the flags
        // beneath both.
        Mark(_selected, gold with { A = 0.95f }, 2.5f, 0.1f);
        Mark(_carry?.Hex ?? _dropTarget, gold, 3f, 0.15f);
        //  On a controller the cue marks the cell instead of the hover ring.
        if (_carry == null && _dropTarget == null && !CursorActive)
        {
            Mark(_hover, gold with { A = 0.55f }, 2f);
        }
        DrawCursor(canvas);
        if (_carry is { } carry
            && CellAt(carry.From) is MapCell carrying
            && ContentArt(carrying) is string art)
        {
            canvas.DrawTextureRect(
                Art(art),
                new Rect2(carry.Position - new Vector2(36f, 40f), new Vector2(72f, 80f)),
                false,
                new Color(1f, 1f, 1f, 0.7f));
        }

        void Mark(
            ChartHex? hex,
            Color color,
            float width,
            float fill = 0f)
        {
            // Marks for hexes off the board, or no hex at all, draw nothing.
            if (hex == null || MapModel.IndexAt(_draft, hex.Value) == null)
            {
                return;
            }
            Vector2[] points = BoardView.Hex(Center(hex.Value), 28f);
            if (fill > 0f)
            {
                canvas.DrawColoredPolygon(points, new Color("f4dfa8", fill));
            }
            canvas.DrawPolyline(
                System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Append(points, points[0])),
                color,
                width,
                true);
        }
    }

    // ----- Cursor -------------------------------------------------------
    //
    // The page sets this while a controller is driving. It changes what the
    // mouse affects and what the view shows, and in nothing else.

    public bool CursorActive { get; private set; }

    public void SetCursor(bool active, ChartHex? preferred = null)
    {
        // Repeated calls with the same state do nothing, so the cue is not refocused and the
        // camera does not jump on every controller event.
        if (active == CursorActive)
        {
            return;
        }
        CursorActive = active;
        if (active)
        {
            if (_cursor is ChartHex hex && CellAt(hex) != null)
            {
                //  Where the cursor was before the mouse came along, so
                //  switching back does not throw the player across the map.
                FocusCursor(hex);
            }
            else if (preferred is ChartHex place && CellAt(place) != null)
            {
                FocusCursor(place);
            }
            else
            {
                //  The middle of what a player can reach, so the cue opens
                //  on ground it will not cover.
                FocusCursor(NearestCell(ToWorld(ClearCenter())));
            }
        }
        else
        {
            // Switching to the mouse ends any pad stroke (sending its PaintEnded) and drops any
            // pad carry, so neither lingers where the mouse cannot see or end it.
            PadRelease();
            PadCancel();
            _marks.QueueRedraw();
        }
    }

    /// Snaps the cue to a hex, or leaves it where it is. The host does this
    /// from a click or a discovery, so the cue is always on what the last
    /// input pointed at.
    public void PlaceCursor(ChartHex? hex)
    {
        if (hex != null)
        {
            _cursor = hex;
        }
    }

    /// Steps to the nearest hex lying ahead, by distance in the direction of
    /// the stick with a penalty for how far off to the side it is - which is
    /// what makes falling off a spur a choice between arms rather than a toss.
    public void MoveCursor(Vector2 direction)
    {
        if (_cursor is not ChartHex from || direction.IsZeroApprox())
        {
            return;
        }
        Godot.Vector2 start = Center(from);
        Godot.Vector2 bearing = direction.Normalized();
        ChartHex? best = null;
        float score = float.MaxValue;
        for (int index = 0; index < _draft.Cells.Length; index++)
        {
            ChartHex hex = MapModel.HexOf(_draft, index);
            Godot.Vector2 offset = Center(hex) - start;
            float distance = offset.Length();
            // Skips the cue's own hex.
            if (distance < 0.01f)
            {
                continue;
            }
            // Cosine of the angle between the stick and the hex. Below 0.45 (about 63° off) a hex
            // does not count as ahead, so a mostly sideways hex never wins.
            float alongside = offset.Dot(bearing) / distance;
            if (alongside < 0.45f)
            {
                continue;
            }
            // The side penalty multiplies distance: a hex 57 away dead ahead scores 57, while one
            // 57 away at cosine 0.5 scores 57 × 3 = 171, so a straight neighbour beats a diagonal
            // one at the same range.
            float ranked = distance * (1f + 4f * (1f - alongside));
            if (ranked < score)
            {
                score = ranked;
                best = hex;
            }
        }
        if (best is not ChartHex to)
        {
            return;
        }
        FocusCursor(to);
        //  A held A is a drag, and a drag paints as it goes.
        if (_padStroke)
        {
            Painted?.Invoke(to);
        }
    }

    //  A's paint stroke, kept apart from the mouse's own.
    private bool _padStroke;

    /// A: a click under the cue. With brush or erase painting on, it paints
    /// for as long as A is held, so holding it and walking is a stroke.
    public void PadPress()
    {
        if (_cursor is not ChartHex at)
        {
            return;
        }
        MapCell cell = CellAt(at);
        if (cell == null)
        {
            return;
        }
        // While the pad holds contents, A puts them down instead of painting or selecting. Setting
        // down on the same hex just lets go.
        if (_padCarry is ChartHex carried)
        {
            //  A second A sets the last one down. Stepping off it would have
            //  moved it on, which is what a first A does.
            PadCancel();
            if (carried != at)
            {
                MoveRequested?.Invoke(carried, at);
            }
            return;
        }
        if (_painting)
        {
            _padStroke = true;
            PaintStarted?.Invoke(at);
        }
        else
        {
            SelectRequested?.Invoke(at);
            if (MapModel.HasContents(cell))
            {
                //  Picking a thing up before knowing where it goes, which is
                //  what the drag the mouse does is trying to work out. A
                //  first A takes it and the next sets it down, because holding
                //  the button to carry something costs a hand.
                _padCarry = at;
            }
        }
    }

    /// A let go - the stroke ends with the button, whichever press began it.
    public void PadRelease()
    {
        if (_padStroke)
        {
            _padStroke = false;
            PaintEnded?.Invoke();
        }
    }

    /// B: lets go of whatever the cue is holding, where it came from.
    public bool PadCancel()
    {
        if (_padCarry == null)
        {
            return false;
        }
        _padCarry = null;
        _carry = null;
        _marks.QueueRedraw();
        return true;
    }

    private ChartHex? _padCarry;

    /// Moves the view 600 pixels a second in the direction the stick asks for.
    public void PadPan(Vector2 direction, float delta)
    {
        // Scaled by delta, so speed is independent of frame rate. The world moves against the
        // stick so the view travels with it.
        _world.Position -= direction * 600f * delta;
        Apply();
    }

    /// Zooms about the cue, so it stays where it was looking: what you were
    /// pointing at is what you asked for, as with the wheel over the mouse.
    public void PadZoom(float amount, float delta)
    {
        // The cue's hex centre in control coordinates, so the zoom holds it still. Without a cue,
        // the clear area's middle is used.
        var pivot = _cursor is ChartHex hex
            ? _world.Position + Center(hex) * _zoom
            : ClearCenter();
        // Exponential in time, so zoom speed is the same per second at any frame rate. Holding
        // amount 1 for one second multiplies the zoom by e^1.5 ≈ 4.5, before clamping.
        ZoomAround(_zoom * Mathf.Exp(amount * 1.5f * delta), pivot);
    }

    private Vector2 ClearCenter()
    {
        var (left, top, right, bottom) = Insets(Size);
        // Midpoint of the rectangle left after insets: (left + (width − right)) / 2 on each axis.
        return new Vector2(left + Size.X - right, top + Size.Y - bottom) / 2f;
    }

    /// <summary>
    /// Throws if the draft has no cells; every caller relies on a board of at least one cell.
    /// </summary>
    private ChartHex NearestCell(Vector2 world) =>
        System.Linq.Enumerable.MinBy(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Range(0, _draft.Cells.Length),
                i => MapModel.HexOf(_draft, i)),
            hex => Center(hex).DistanceSquaredTo(world));

    private void FocusCursor(ChartHex hex)
    {
        _cursor = hex;
        var (left, top, right, bottom) = Insets(Size);
        float pad = BoardView.Radius * _zoom;
        Vector2 lo = new Vector2(left, top) + Vector2.One * pad;
        Vector2 hi = Size - new Vector2(right, bottom) - Vector2.One * pad;
        Vector2 at = _world.Position + Center(hex) * _zoom;
        // When the clear area is narrower than a hex of padding on both sides, the cue is centred
        // on that axis rather than clamped into an inverted range.
        Vector2 to = new Vector2(
            hi.X < lo.X ? (lo.X + hi.X) / 2 : Mathf.Clamp(at.X, lo.X, hi.X),
            hi.Y < lo.Y ? (lo.Y + hi.Y) / 2 : Mathf.Clamp(at.Y, lo.Y, hi.Y));
        // The view moves only as far as needed to bring the cue inside the padded clear area; a
        // cue already in view does not move the camera.
        _world.Position += to - at;
        Apply();
        if (_padCarry is ChartHex carried)
        {
            // The ghost of pad-carried contents follows the cue, except while the cue is back on
            // the hex it came from.
            _carry = carried == hex ? null : (carried, Center(hex), hex);
        }
        _marks.QueueRedraw();
    }

    /// Resizing, painting over the cue, or leaving content somewhere with
    /// nothing on it can take the hex the cue is on off the board - and a cue
    /// that reads back a cell that is not there would render nothing and act
    /// on nothing while carrying on as if it had.
    private void KeepCursorOnGrid()
    {
        // Only applied while the cue is showing; a cue left off the board while inactive is
        // checked again when it returns in SetCursor.
        if (CursorActive
            && _cursor is ChartHex gone
            && CellAt(gone) == null)
        {
            _cursor = NearestCell(Center(gone));
        }
    }

    private void DrawCursor(Node2D canvas)
    {
        if (!CursorActive || _cursor is not ChartHex hex)
        {
            return;
        }
        //  Wider than the hover ring, and outlined - the thing that says
        //  which hand moved this rings every hex around its target.
        Vector2[] points = BoardView.Hex(Center(hex), 37f);
        Vector2[] closed = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Append(points, points[0]));
        // Widths are divided by zoom because the world node is scaled, which keeps the cue's ring
        // the same on-screen thickness at any zoom.
        canvas.DrawPolyline(closed, BoardView.Casing, 7f / _zoom, true);
        canvas.DrawPolyline(closed, BoardView.Cue, 3f / _zoom, true);
    }

    /// Hosts with chrome drawn over the map (the editor's banners) inset it
    /// here, so a board painted into the top-left is not hidden behind them.
    /// Returns the clear margin per edge, in pixels.
    public System.Func<Vector2, (float Left, float Top, float Right, float Bottom)>
        Insets = _ => (12f, 12f, 12f, 12f);

    private partial class Layer : Node2D
    {
        public System.Action<Node2D> Drawn = _ => { };
        public override void _Draw() => Drawn(this);
    }
}
