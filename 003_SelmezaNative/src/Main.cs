/*
 * Keeps the main scene's state and handles player identity text, the age gate, cloud save sync and
 * controller input mode. For cloud sync, RequestSaveUpload sets flags and schedules a profile
 * sync, and SyncCloudSave later either uploads the local save or checks the server for a newer
 * one. Both paths compare a SHA-256 of the local save file with a per-server record of revision
 * and hash kept in the cloud-save file. UseCloudSave writes downloaded data to disk and updates
 * that record. The controller handlers clear the stick direction, end-turn hold and cursors
 * whenever the input type, the connection or the screen changes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main : Node2D
{
	LineEdit _identityCode;
	bool _gameInitialized;
	bool _ageCloudReady;
	bool _ageFeaturesShown;
	Window _ageWindow;
	Action _cancelAge;
	/// <summary>
	/// Holds a JSON object keyed by server identity key, where each entry stores playerId, revision
	/// and the hash of the save last synced.
	/// </summary>
	const string CloudSaveFile = "cloud-save.v1.json";
	const string SaveFile = "campaign.v1.json";
	const string OptionsFile = "campaign-options.v1.json";
	bool _saveUploadPending;
	/// <summary>
	/// Accumulates with |= until SyncCloudSave consumes it, so a later unforced request cannot
	/// cancel an earlier forced one.
	/// </summary>
	bool _saveUploadForced;
	/// <summary>
	/// Makes the other-version notice appear only once, however many newer cloud saves with a
	/// different version arrive.
	/// </summary>
	bool _otherVersionNoticed;
	ControllerIcons _controllerIcons;
	bool _controllerActive;
	bool _controllerAwaitNeutral;
	Vector2 _controllerDirection;
	double _controllerRepeat;
	double _controllerEndHeld;
	bool _controllerEndConsumed;
	string _controllerEndRevision;
	GameState _controllerEndState;
	PanelContainer _controllerBar;
	HFlowContainer _controllerHints;
	Panel _controllerFocusRing;
	Label _controllerHold;
	Slider _controllerSlider;
	Control _controllerKeyboard;
	Control _controllerTextTarget;
	Control _controllerOptions;
	OptionButton _controllerOptionTarget;
	Control _fieldGuide;
	Control _fieldGuideFocus;
	ScrollContainer _fieldGuideScroll;
	Control _hud;
	Button _hudMenu;
	PanelContainer _hudEnergy;
	PanelContainer _hudTurn;
	PanelContainer _hudViews;
	PanelContainer _hudCamera;
	PanelContainer _hudBuild;
	Control _hudTerritory;
	Control _hudLinks;
	Control _hudTimewarp;
	Label _hudReady;
	Label _hudRound;
	Label _hudStatus;
	HBoxContainer _hudTurnRow;
	HBoxContainer _hudCardsRow;
	ScrollContainer _hudCards;
	VBoxContainer _hudMultiplayer;
	float _lessonInset;
	(Vector4, float, bool, float, Vector2) _chartFraming;
	Monetization _monetization;
	NativeAnalytics _analytics;
	StoredIdentity _identity;
	BoardView _board;
	ServerConnection _network;
	SteamPlatform _steam;
	Control _ui;
	VBoxContainer _panel;
	HFlowContainer _bottom;
	Label _notice;
	PanelContainer _hover;
	Control _hoverRow;
	bool _multiplayer;
	bool _timeline;
	bool _playing;
	bool _saving;
	string _selected;
	string _province;
	int _timelineIndex;
	double _playTime;
	double _clockTick;
	LineEdit _roomCode;
	GameState _preview;
	VBoxContainer _chatList;
	AudioStreamPlayer _audio;
	Music _music;
	double _lastPresentMs;
	double _maxPlanningFrameMs;
	bool _refreshingIdentity;
	bool _operationBusy;
	double _identityRefreshIn;
	ulong _continuousDrawUntilMs;
	Control _decision;
	int? _surrenderOfferShown;
	GridContainer _multiplayerColumns;
	MultiplayerMapSetup _lobbySetup;
	string _lobbySubmittedMap;
	string _lobbyShape;
	BoxContainer _lobbyHeader;
	BoxContainer _lobbyHost;
	VBoxContainer _lobbySeats;
	VBoxContainer _lobbySetupSlot;
	Button _lobbyStart;
	ScrollContainer _chatScroll;
	string _chatRoomKey;
	int _chatChannel;
	ulong _saveDueMs;
	bool _roomChatOpen;
	bool _hostControlsOpen;
	Label _roomClock;
	GameState _derivedState;
	GameState _displayedState;
	GameState _presentedBoardState;
	string _presentedRoomKey;
	BoardPosition _presentedPosition;
	PresentationSnapshot _derived;
	PanelContainer _coach;
	VBoxContainer _coachContent;
	VBoxContainer _coachActions;
	VBoxContainer _coachHeader;
	ScrollContainer _coachScroll;
	bool _coachShown;
	Control _focusTarget;
	Control _focusRing;
	Control _resultOverlay;
	string _resultToken;
	string _hoveredTile;
	GameSession _savedSession;
	Control _brand;
	TextureRect _menuChart;
	VBoxContainer _feature;
	PanelContainer _shell;
	PanelContainer _featureShell;
	Control _selectionHeader;
	PanelContainer _selectionBackdrop;
	Label _zoomLabel;
	bool _economyOpen;
	bool _menuHasSave;
	VBoxContainer _featureActions;
	VBoxContainer _shellFooter;
	MapInfo _atlasChoice;
	MapEditor _editor;
	MyCharts _myCharts;
	string _atlasChart;
	bool _editorReturn;
	int _layoutFrames;
	float _fontRenderScale;
	GameState _commandState;
	CommandContextKey? _commandContext;
	ulong _commandsBuiltAt;
	bool _commandsDeferred;
	Vector2 _fittedBrief;
	const string ProfileSyncFile = "profile-sync.v1.json";
	int _profileSyncRequest;
	bool _profileSyncing;
	bool _profileSyncQueued;
	Action _generatorPreview;
	Func<string> _generatorExport;
	HSlider _timewarpSlider;
	OptionButton _timewarpChoice;
	Button _timewarpPrevious;
	Button _timewarpNext;
	Button _timewarpPlay;
	Button _timewarpResume;
	Label _timewarpStatus;
	Label _timewarpCounter;
	bool _chargePending;
	TextureRect _menuShade;
	TextureRect _menuFloor;

	/// <summary>
	/// Reuses the cached identity when it belongs to the same server address. Otherwise it loads
	/// from the vault, and a load failure becomes a warning and a null result.
	/// </summary>
	StoredIdentity SavedIdentity(string address)
	{
		if (_identity?.ServerAddress == address) return _identity;
		try { return _vault.Load(address); }
		catch (Exception exception) { GD.PushWarning("Saved identity unavailable: " + exception.Message); return null; }
	}
	/// <summary>
	/// Counts as verified when either the email or the analytics id is non-empty. Both strings are
	/// read without null checks.
	/// </summary>
	static bool Verified(StoredIdentity identity) => identity.Email.Length > 0 || identity.AnalyticsId.Length > 0;
	static Label IdentityTitle(Node parent, StoredIdentity identity, int size)
	{
		// An email is shown only when one exists. Every other case uses a localized key: no
		// identity gives "none", a verified identity without email gives "verified", and otherwise
		// "guest".
		if (identity is null || identity.Email is not { Length: > 0 } || !Verified(identity))
			return Label(parent, Loc.T("godot.main.identity." + (identity is null ? "none" : Verified(identity) ? "verified" : "guest")), size);
		return SecretText(parent, "godot.main.identity.signed_in_as", identity.Email, SecretKind.Email, size);
	}
	static string IdentityHint(StoredIdentity identity) =>
		Loc.T("godot.main.identity." + (identity is null ? "none_hint" : Verified(identity) ? "verified_hint" : "guest_hint"));
	/// <summary>
	/// The intent is "recover" with no identity, empty when verified, and "link" for a guest.
	/// </summary>
	static (string Text, string Intent) IdentityAction(StoredIdentity identity) =>
		identity is null ? (Loc.T("godot.main.identity.sign_in"), "recover")
		: Verified(identity) ? (Loc.T("godot.main.identity.manage"), "")
		: (Loc.T("godot.main.identity.save"), "link");
	/// <summary>
	/// Keeps at most the first six ASCII digits, so "12-34 56 7" becomes "123456".
	/// </summary>
	static string Digits(string text) => new string(text.Where(char.IsAsciiDigit).Take(6).ToArray());

	/// <summary>
	/// Since &amp;&amp; binds tighter than ||, a teen also needs parental permission. AgeUpdatedAt
	/// &gt; 0 means an age was recorded.
	/// </summary>
	bool AgeEligible => _prefs.AgeUpdatedAt > 0 && (_prefs.AgeBand == "adult" || _prefs.AgeBand == "teen" && _prefs.ParentalPermission);
	bool AdultFeaturesAllowed => _prefs.AgeBand == "adult" && _prefs.AgeUpdatedAt > 0 && _ageCloudReady;

	/// <summary>
	/// Returns true so the caller proceeds at once. Otherwise it opens the gate with next and
	/// returns false, so the caller must stop.
	/// </summary>
	bool RequireAge(Action next)
	{
		if (AgeEligible) return true;
		ShowAgeGate(next);
		return false;
	}

	void ResizeAgeGate()
	{
		if (_ageWindow is null || !IsInstanceValid(_ageWindow)) return;
		var safe = SafeArea.For(GetViewport());
		var scale = InterfaceScale;
		_ageWindow.ContentScaleFactor = scale;
		// Each side is capped at the safe area minus 24. For example, scale 1.5 on a 600-wide safe
		// area gives min(720, 576) = 576. The window is then centred in the safe area.
		_ageWindow.Size = new Vector2I(Mathf.RoundToInt(Mathf.Min(480f * scale, safe.Size.X - 24f)), Mathf.RoundToInt(Mathf.Min(_ageDialogHeight * scale, safe.Size.Y - 24f)));
		_ageWindow.Position = (Vector2I)(safe.Position + (safe.Size - (Vector2)_ageWindow.Size) / 2f);
	}

	void ApplyAgeFeatures()
	{
		// Consent is forced off for anyone not adult before it is applied locally and sent to the
		// server.
		if (_prefs.AgeBand != "adult") _prefs.AnalyticsConsent = false;
		_analytics.SetConsent(_prefs.AnalyticsConsent);
		_network.SendAnalyticsConsent();
		var allowed = AdultFeaturesAllowed;
		// The settings screen is rebuilt only when the adult-feature state differs from the one
		// last shown.
		if (_gameInitialized && _screen == "settings" && _ageFeaturesShown != allowed) ShowSettings();
		_ageFeaturesShown = allowed;
	}

	void RequestSaveUpload(double delay = 2, bool force = false)
	{
		_saveUploadPending = true;
		_saveUploadForced |= force;
		RequestProfileSync(delay);
	}

	async Task SyncCloudSave(string home, string token, string playerId)
	{
		if (_saveUploadPending)
		{
			// The flags are cleared before the await, so any request made during the upload sets
			// them again for the next sync.
			var force = _saveUploadForced;
			_saveUploadPending = _saveUploadForced = false;
			await UploadCloudSave(home, token, playerId, force);
		}
		else if (_menu && !_multiplayer && _decision is null)
			await CheckCloudSave(home, token, playerId);
	}

	async Task CheckCloudSave(string home, string token, string playerId)
	{
		var (revision, hash) = CloudState(home, playerId);
		var response = await _network.Request(home, "/v1/me/save?since=" + revision, HttpClient.Method.Get, null, token);
		var cloud = response.Deserialize(ContractJsonContext.Default.CloudSave);
		if (cloud is null || cloud.Revision <= revision) return;
		// Only schema 1 with rules 4 is accepted. Any other newer save is skipped without moving
		// the local revision.
		if (cloud.SchemaVersion != 1 || cloud.RulesVersion != 4)
		{
			if (!_otherVersionNoticed) Notify(Loc.T("godot.main.cloud_save.other_version"));
			_otherVersionNoticed = true;
			return;
		}
		var saved = _storage.Read(SaveFile);
		// With no local save, or one unchanged since the last sync, the cloud copy is taken
		// without asking. Otherwise the player chooses between a forced immediate upload and
		// loading the cloud copy.
		if (saved is null || Hash(saved) == hash)
		{
			UseCloudSave(home, playerId, cloud);
			return;
		}
		var state = CoreJson.DeserializeSession(saved).State;
		Confirm(Loc.T("godot.main.cloud_save.conflict", NameOf(state.MapName ?? state.Map), state.Round, NameOf(cloud.MapName), cloud.Round),
			() => RequestSaveUpload(0, true),
			Loc.T("godot.main.cloud_save.title"), Loc.T("godot.main.cloud_save.keep_device"), Loc.T("godot.main.cloud_save.use_cloud"),
			() => Guard(() => UseCloudSave(home, playerId, cloud)));
	}

	async Task UploadCloudSave(string home, string token, string playerId, bool force)
	{
		// Saves first so the file read next reflects the current game.
		Save();
		var saved = _storage.Read(SaveFile);
		if (saved is null) return;
		var (revision, hash) = CloudState(home, playerId);
		var localHash = Hash(saved);
		// An unchanged save is not uploaded unless forced.
		if (localHash == hash && !force) return;
		var state = CoreJson.DeserializeSession(saved).State;
		var upload = new CloudSave
		{
			Revision = revision,
			Force = force,
			SchemaVersion = state.SchemaVersion,
			RulesVersion = state.Version,
			MapName = state.MapName ?? state.Map,
			Round = state.Round,
			PlayedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
			Data = Gzip(saved),
		};
		try
		{
			var response = await _network.Request(home, "/v1/me/save", HttpClient.Method.Put, JsonSerializer.SerializeToNode(upload, ContractJsonContext.Default.CloudSave).AsObject(), token);
			var stored = response.Deserialize(ContractJsonContext.Default.CloudSave);
			// Records the revision the server returned, or the old one plus one if the reply lacks
			// it (7 becomes 8), together with the uploaded hash.
			WriteCloudState(home, playerId, stored?.Revision ?? revision + 1, localHash);
		}
		catch (ServerConnection.RequestFailure failure) when (failure.Status == 409 && _decision is null)
		{
			await CheckCloudSave(home, token, playerId);
		}
	}

	void UseCloudSave(string home, string playerId, CloudSave cloud)
	{
		// Reverses Gzip: base64, then gzip, then UTF-8 JSON text.
		using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(cloud.Data)), CompressionMode.Decompress);
		using var reader = new StreamReader(gzip, Encoding.UTF8);
		// The session is recovered and re-serialized, so the stored hash matches the text actually
		// written to disk.
		var session = GameEngine.RecoverSavedSession(CoreJson.DeserializeSession(reader.ReadToEnd()));
		var text = CoreJson.SerializeSession(session);
		_storage.Write(SaveFile, text);
		// The options file is rewritten with the session's map and seed and the current player
		// name.
		_storage.Write(OptionsFile, JsonSerializer.Serialize(new GameOptions { Map = session.State.Map, Seed = session.State.Seed, PlayerName = _prefs.PlayerName }, CoreJsonContext.Default.GameOptions));
		WriteCloudState(home, playerId, cloud.Revision, Hash(text));
		// A running local game is reloaded only when it already has a state.
		if (_local.State is not null)
		{
			_local.Load(text);
			_options = JsonSerializer.Deserialize(_storage.Read(OptionsFile), CoreJsonContext.Default.GameOptions) ?? _options;
		}
		if (_screen == "menu") ShowMenu();
	}

	(long Revision, string Hash) CloudState(string home, string playerId)
	{
		// A missing file parses as "{}", which yields no entry.
		var entry = (JsonNode.Parse(_storage.Read(CloudSaveFile) ?? "{}") as JsonObject)?[ServerConnection.Destination(home).IdentityKey] as JsonObject;
		// A record for another player counts as none. The check then fetches since revision 0, and
		// an existing local save cannot match a null hash.
		if (entry?["playerId"]?.GetValue<string>() != playerId) return (0, null);
		return (entry["revision"].GetValue<long>(), entry["hash"]?.GetValue<string>());
	}

	void WriteCloudState(string home, string playerId, long revision, string hash)
	{
		// Entries for other servers are kept and only this server's key is replaced.
		var all = JsonNode.Parse(_storage.Read(CloudSaveFile) ?? "{}") as JsonObject ?? new JsonObject();
		all[ServerConnection.Destination(home).IdentityKey] = new JsonObject { ["playerId"] = playerId, ["revision"] = revision, ["hash"] = hash };
		_storage.Write(CloudSaveFile, all.ToJsonString());
	}

	/// <summary>
	/// Lowercase hex SHA-256 of the UTF-8 bytes.
	/// </summary>
	static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

	static string Gzip(string text)
	{
		using var buffer = new MemoryStream();
		// The gzip stream is disposed before ToArray so its final block is flushed into the
		// buffer.
		using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal))
			gzip.Write(Encoding.UTF8.GetBytes(text));
		return Convert.ToBase64String(buffer.ToArray());
	}

	/// <summary>
	/// 62 pixels are reserved for the controller bar only while a controller is active.
	/// </summary>
	float ControllerBarHeight => _controllerActive ? 62 : 0;

	/// <summary>
	/// UI navigation applies outside the game and editor screens, or whenever a modal overlay,
	/// keyboard, options list or field guide is open.
	/// </summary>
	bool ControllerUiMode =>
		(_controllerUi || _screen is not ("game" or "editor"))
		|| _decision is not null || _resultOverlay is not null || _controllerKeyboard is not null
		|| _controllerOptions is not null || _fieldGuide is not null;

	void SetupController()
	{
		ControllerActions.Register();
		_controllerIcons = GetNode<ControllerIcons>("/root/ControllerIcons");
		_controllerIcons.Settings.joypad_deadzone = 0.28f;
		_controllerIcons.InputTypeChanged += ControllerInputChanged;
		Input.JoyConnectionChanged += ControllerConnectionChanged;
		BuildControllerOverlay();
		// Applies the current input type immediately instead of waiting for the first change
		// event.
		ControllerInputChanged((int)_controllerIcons.LastInputType, _controllerIcons.LastController);
	}

	void ControllerInputChanged(int type, int device)
	{
		// Input type 2 is treated as a controller, and any other value as mouse and keyboard.
		var active = type == 2;
		var changed = _controllerActive != active;
		_controllerActive = active;
		_controllerDevice = active ? device : -1;
		if (!active) EndControllerSliderEdit();
		// The mouse cursor is hidden while a controller drives the UI.
		Input.MouseMode = active ? Input.MouseModeEnum.Hidden : Input.MouseModeEnum.Visible;
		_controllerPromptKey = "";
		if (!active)
		{
			_controllerDirection = Vector2.Zero;
			CancelControllerEndTurn();
			HideControllerCursors();
		}
		// Layout is redone only on a real switch, and only once the overlay exists.
		if (changed && _controllerBar is not null)
		{
			RefreshResponsiveLayout();
			Layout();
		}
	}

	void ControllerConnectionChanged(long device, bool connected)
	{
		// Only a disconnect of the last used device matters. Connections and other devices are
		// ignored.
		if (connected || device != _controllerLastUsedDevice) return;
		EndControllerSliderEdit();
		_controllerAwaitNeutral = true;
		_controllerDirection = Vector2.Zero;
		CancelControllerEndTurn();
		HideControllerCursors();
		// In multiplayer the message warns that the clock keeps running.
		Notify(_multiplayer ? "Controller disconnected. The multiplayer clock continues." : "Controller disconnected. Reconnect or use mouse and keyboard.");
	}

	void ControllerSurfaceChanging(string screen)
	{
		// Focus is remembered unless the move is from game to game.
		if (_screen != "game" || screen != "game") RememberControllerFocus();
		if (_screen == screen) return;
		EndControllerSliderEdit();
		if (_controllerOptions is not null) CloseControllerOptions();
		// Controller UI mode is on for every screen except game.
		_controllerUi = screen != "game";
		_controllerDirection = Vector2.Zero;
		if (_controllerActive) _controllerAwaitNeutral = true;
		CancelControllerEndTurn();
		_controllerPromptKey = "";
	}
}
