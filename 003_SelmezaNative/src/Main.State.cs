/*
 * Holds the main node's state (screen and menu flags, sign-in tokens, controller focus data,
 * caches) and gives each focusable control keys for controller navigation. FocusRegion places a
 * control in one of five regions by which container holds it. The three helpers take a (control,
 * order) pair and give its region, row and order within the row.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    private bool _menu = true;
    private string _tool = "move";
    private int _level = 1;
    private string _token = "";
    private string _refreshToken = "";
    private string _authAddress = "";
    private readonly NativeStorage _storage = new();
    private readonly CoreSession _local = new();
    private readonly NativePlatformHooks _platform = new();
    private readonly IdentityVault _vault = new();
    private Preferences _prefs = new();
    private float _ageDialogHeight = 460;
    private bool _controllerUi = true;
    private int _controllerDevice = -1;
    private int _controllerLastUsedDevice = -1;
    private string _controllerPromptKey = "";
    private readonly Dictionary<string, string> _controllerFocusMemory = new();
    private GameOptions _options = new();
    private Dictionary<string, string> _moveSources = new();
    private readonly List<ChatMessage> _chat = [];
    private double _playPace = 1.1;
    /// <summary>
    /// Created with a count of one, so only one holder at a time can pass.
    /// </summary>
    private readonly SemaphoreSlim _authenticationGate = new(1, 1);
    private string _chatDraft = "";
    private readonly Dictionary<string, Dictionary<string, string>> _targetCache = [];
    private readonly Dictionary<string, string[]> _deploymentCache = [];
    private bool _coachOpen = true;
    private readonly Dictionary<string, Control> _focusTargets = new();
    private readonly Dictionary<string, AudioStreamWav> _sounds = new();
    private long _soundRevision = -1;
    private string _screen = "menu";
    private bool _recruitExpanded = true;
    private int _responsiveBucket = -1;
    private long _commandRevision = -1;
    private List<TimelineMoment> _timewarpMoments = [];

    /// <summary>
    /// Static, so it is shared by every Main instance.
    /// </summary>
    private static readonly HashSet<string> RevealedSecrets = [];

    private int FocusRegion(Control control)
    {
        // Checks run in order and the first match wins, so a control inside the coach gets 0 even
        // if it is also under the HUD.
        if (_coach!.IsAncestorOf(control))
            return 0;
        if (_hudBuild?.IsAncestorOf(control) ?? false)
            return 1;
        // Tested before the general HUD check, so the timewarp control and the turn row get 2, not
        // 3.
        if (control == _hudTimewarp || (_hudTurnRow?.IsAncestorOf(control) ?? false))
            return 2;
        return _hud!.IsAncestorOf(control) ? 3 : 4;
    }

    private int FocusRegionOf((Control Control, int Order) entry) => FocusRegion(entry.Control);

    private int FocusRowOf((Control Control, int Order) entry)
    {
        if (FocusRegion(entry.Control) != 3)
            return 0;
        // HUD controls split at a global Y of 200: a control at Y=250 is row 1, one at Y=120 is
        // row 0.
        return entry.Control.GetGlobalRect().Position.Y > 200 ? 1 : 0;
    }

    private float FocusOrderOf((Control Control, int Order) entry)
    {
        if (FocusRegion(entry.Control) != 3)
            return entry.Order;
        // Within the HUD, the given Order is ignored: a control at X=80 comes before one at X=340.
        return entry.Control.GetGlobalRect().Position.X;
    }
}
