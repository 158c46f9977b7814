using Godot;
using System;
using System.Collections.Generic;

namespace Selmeza.Native;

/// <summary>The draggable, zoomable board. It renders procedurally — hex tiles, symbols
/// and faction colours.</summary>
public partial class BoardView : Node2D
{
    // ---- Tokens: ink #EEE5D2, gold #D9BD8A, muted #91A9B2,
    // casing #0A1A22 (78% alpha), border #07141B. ------------
    public static readonly Color Ink = new("eee5d2");
    public static readonly Color Gold = new("d9bd8a");
    public static readonly Color Muted = new("91a9b2");
    public static readonly Color Cue = new("fff1cd");
    /// <summary>
    /// The last byte, c8, is 200 of 255, about 0.78, so roughly a fifth of what lies beneath still
    /// shows through.
    /// </summary>
    public static readonly Color Casing = new("0a1a22c8"); // 78% alpha
    public static readonly Color BorderInk = new("07141b"); // game-token border
    /// <summary>Sixteen faction colours.</summary>
    public static readonly Color[] Factions = new[] {
        new Color("65d8ad"), new Color("efc363"), new Color("bf9af3"), new Color("66c7f1"),
        new Color("f18f77"), new Color("9298f4"), new Color("ec93be"), new Color("64c9c5"),
        new Color("bcd9eb"), new Color("e3db78"), new Color("ac92d4"), new Color("eeb1a2"),
        new Color("aed779"), new Color("86adf2"), new Color("d899e8"), new Color("ceb7a0"),
    };

    private readonly Dictionary<string, Texture2D> _rulerIcons = new();

    /// <summary>The controller-cursor reticle.</summary>
    private partial class ControllerMarker : Node2D
    {
        public BoardView Board;
    }

    // Cell state
    private BoardPosition _position = new(Array.Empty<CellView>(), Array.Empty<ShieldView>());
    private readonly Dictionary<string, CellView> _cells = new();
    private readonly Dictionary<string, Vector2> _centers = new();
    private readonly Dictionary<string, Vector2[]> _hexes = new();
    /// <summary>
    /// Holds one cell id per (Q, R) pair, so this map can never place two cells at the same
    /// coordinates.
    /// </summary>
    private readonly Dictionary<(int Q, int R), string> _cellAt = new();
    /// <summary>
    /// Unlike the other lookups this field is not readonly, so the whole map can be swapped for a
    /// new one instead of being edited in place.
    /// </summary>
    private Dictionary<string, string> _moveSources = new();

    /// <summary>Remote pointers per player.</summary>
    private readonly Dictionary<string, RemoteCursor> _cursors = new();

    /// <summary>Whose space the cursor overlay follows.</summary>
    private int _cursorViewer = -1;

    /// <summary>Touch points, by pointer id.</summary>
    private readonly Dictionary<int, Vector2> _touches = new();

    /// <summary>Scale of the interface text and icons drawn on the board.</summary>
    public float InterfaceScale { get; set; } = 1f;

    /// <summary>
    /// A value of 1 means no scaling.
    /// </summary>
    private float _zoom = 1f;

    public Vector4 ChartInset { get; set; } = new(32f, 100f, 32f, 170f);
    public float BriefGap { get; set; } = 23f;
}
