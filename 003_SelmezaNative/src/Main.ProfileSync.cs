/*
 * Lays out the tutorial coach panel and the ring that highlights one control, and rebuilds the
 * game command HUD only when its context key, room revision or game state has changed. It also
 * runs a debounced, one-at-a-time profile sync against the account server. That sync pushes
 * locally edited charts in bounded batches, reconciles age band, completed tutorials and display
 * name by their timestamps, and keeps a per-server cursor file; the cloud save is synced only
 * after all charts are pushed. It also builds the map editor entry, masked secret labels,
 * selection headers and the atlas screen, which lists saved charts and catalog maps behind a
 * search filter next to a feature panel for the chosen one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using Selmeza.Core;
using Selmeza.Contracts;
namespace Selmeza.Native;
/// <summary>Menu, board, inspector, lessons, customization, and local multiplayer scene.</summary>
public partial class Main : Node2D
{
    /// <summary>
    /// Sizes and places the coach panel for the current HUD form, then publishes its bottom edge as
    /// the lesson inset and the board's tutorial inset.
    /// </summary>
    void LayoutCoach()
    {
        if (_coach == null) return;
        var vp = UiSize; var f = Form; var si = SafeInsets();
        // Max(10, t) - t leaves the part of a 10 pixel margin that the safe inset does not already
        // cover, e.g. an inset of 4 gives 6 and an inset of 30 gives 0; left and right work the
        // same way.
        var top = Mathf.Max(10f, si.Top) - si.Top;
        var hudH = f == HudForm.Landscape ? 46 : 52;
        var left = Mathf.Max(10f, si.Left) - si.Left;
        var right = Mathf.Max(10f, si.Right) - si.Right;
        // Desktop width grows with the viewport but stays between 240 and 480, e.g. vp.X 1280
        // gives Min(480, 640) = 480 and vp.X 800 gives Max(240, 160) = 240; portrait spans the
        // full width between the margins.
        var w = f == HudForm.Desktop ? Mathf.Max(240f, Mathf.Min(480f, vp.X - 640f)) : f == HudForm.Landscape ? Mathf.Min(460f, vp.X - 290f) : vp.X - left - right;
        // Caps the scroll area's height, e.g. on desktop with vp.Y 800 it is Min(150, 208) = 150
        // pixels.
        var maxH = f == HudForm.Desktop ? Mathf.Min(150f, vp.Y * 0.26f) : f == HudForm.Landscape ? 84f : Mathf.Min(96f, vp.Y * 0.18f);
        var coachOpen = _coach.Visible;
        // The scroll area takes its content's height up to maxH, and 0 when hidden, so a closed
        // scroll adds no height to the coach.
        _coachScroll!.CustomMinimumSize = new Vector2(0, _coachScroll.Visible ? Mathf.Min(_coachContent!.GetCombinedMinimumSize().Y, maxH) : 0);
        // Height 0 lets Godot clamp the panel to its minimum size, so Size.Y below reflects the
        // content just measured.
        _coach.Size = new Vector2(w, 0);
        var y = f == HudForm.Portrait ? 112f : top + hudH + 8;
        _coach.Position = new Vector2(f == HudForm.Portrait ? (vp.X - w) / 2f : left, y);
        var coachBottom = y + _coach.Size.Y;
        // The lesson inset applies only outside portrait, but the board is pushed down whenever
        // the coach is open.
        _lessonInset = coachOpen && f != HudForm.Portrait ? coachBottom : 0;
        _board.TutorialInset = coachOpen ? coachBottom : 0;
        _board.TutorialFooter = 0;
        // The ring depends on the coach's visibility, so it is repositioned after every coach
        // layout.
        PositionFocusRing();
    }
    void PositionFocusRing()
    {
        // The ring shows only for a live target that is visible in the tree while the coach is
        // visible.
        var show = _focusTarget != null && GodotObject.IsInstanceValid(_focusTarget) && _focusTarget.IsVisibleInTree() && _coach!.Visible;
        _focusRing!.Visible = show;
        if (!show) return;
        // Converts the target's global rectangle into _ui's local space, then pads it by 4 pixels
        // on each side, so the size grows by 8.
        var inv = _ui.GetGlobalTransform().AffineInverse();
        var r = _focusTarget!.GetGlobalRect();
        var position = inv * r.Position; var end = inv * r.End;
        _focusRing.Position = position - Vector2.One * 4;
        _focusRing.Size = end - position + Vector2.One * 8;
        _focusRing.QueueRedraw();
    }
    void ShowEditor()
    {
        // Saves the game before leaving it, then turns off the menu, timeline, playback, local
        // play and the board.
        Save();
        _menu = true; _timeline = false; _playing = false;
        _local.SetEnabled(false); _board.Visible = false;
        _editorReturn = true;
        // The editor is created once and reused, so its Back and Playtest handlers are subscribed
        // only once.
        if (_editor == null) {
            _editor = new MapEditor(_storage, _charts) { ControllerActive = () => _controllerActive };
            _ui.AddChild(_editor);
            _editor.Back += LeaveEditor;
            _editor.Playtest += (map, factions) => {
                Start(new GameOptions { Map = "custom", MapData = map, Seed = "imported", PlayerCount = factions });
                // If the screen is still the editor after Start, the current notice text is shown
                // as an editor toast.
                if (_screen == "editor") _editor!.Toast(_notice.Text, true);
            };
        }
        SetSurface("editor");
    }
    void LeaveEditor()
    { _editorReturn = false; ShowMenu(); ShowAtlas(); }
    /// <summary>
    /// Gathers every value the command HUD depends on; ShowCommands compares the cached key with ==
    /// against a fresh one to decide whether to rebuild.
    /// </summary>
    CommandContextKey CommandContext() => new(
        _screen, _menu, _selected, _province, _tool, _level,
        _recruitExpanded, _economyOpen, _coachOpen, _hostControlsOpen, _roomChatOpen,
        _prefs.Muted, _prefs.Locale, _responsiveBucket, Viewer,
        CanAct(), _network.Pending, _network.IsLeader, _network.Address,
        _network.Room?.Id, _network.Room?.Status, _network.Room?.Clock.Mode,
        _network.Room?.Clock.Paused, _network.Room?.Clock.TurnSeconds);
    void ShowCommands()
    {
        var g = Current; if (g == null) return;
        // In local games with bots running, rebuilds are throttled to once per 500 ms: if the last
        // build was at 10,000 ms, a call at 10,300 only updates the turn label and clock and sets
        // the deferred flag.
        if (!_multiplayer && _screen == "game" && _local.BotsActive && (Time.GetTicksMsec() < _commandsBuiltAt + 500)) {
            _commandsDeferred = true; UpdateTurnLabel(g); UpdateRoomClock(); return;
        }
        _commandsDeferred = false; _commandsBuiltAt = Time.GetTicksMsec();
        // Local games and rooms without a revision use -1, so the revision check only matters in
        // multiplayer.
        var revision = _multiplayer ? _network.Room?.Revision ?? -1 : -1;
        var context = CommandContext();
        // Skips the full rebuild when the context is unchanged and either the room revision
        // (multiplayer) or the game state object (local) is the same as at the last build.
        if (_screen == "game" && _commandContext == context &&
            (_multiplayer ? _commandRevision == revision : _commandState == g)) {
            UpdateTurnLabel(g); UpdateRoomClock(); return;
        }
        // Remembers controller focus before clearing the targets, because BuildHud fills
        // _focusTargets again.
        RememberControllerFocus();
        _focusTargets.Clear();
        // The card strip's horizontal scroll is read before the rebuild and restored once layout
        // has settled.
        var scroll = _hudCards != null && GodotObject.IsInstanceValid(_hudCards) ? _hudCards.ScrollHorizontal : 0;
        SetSurface("game");
        BuildHud(g); UpdateCoach(g);
        if (_coach!.Visible && Derived(g).Tutorial is { } tut && tut.Focus != null) {
            // Maps the tutorial action to a specific HUD target, e.g. recruiting at level 2 gives
            // "recruit:2"; when there is no key or no matching target, the tutorial's own Focus
            // name is used.
            string? key = tut.Action.Type switch {
                "recruit" or "dread" => $"recruit:{tut.Action.Level}",
                "tower" or "town" or "present" => tut.Action.Type,
                _ => null,
            };
            _focusTarget = key != null && _focusTargets.GetValueOrDefault(key) is { } explicitTarget ? explicitTarget : _focusTargets.GetValueOrDefault(tut.Focus);
        }
        else _focusTarget = null;
        SettleCommandLayout();
        if (_hudCards != null) _hudCards.ScrollHorizontal = scroll;
        // The context key is taken after the build, so values changed while building are the ones
        // compared on the next call.
        MarkTargets(); CheckResult(g); _commandState = g;
        _commandRevision = revision;
        _commandContext = CommandContext();
    }
    void SettleCommandLayout() {
        // Runs five rounds of measure, layout and sort, so the sizes of nested containers can
        // settle through several levels of dependency before the board is fitted.
        for (var pass = 0; pass < 4; pass++) {
            MeasureCommandControls(_ui); Layout();
            SortCommandControls(_ui);
        }
        MeasureCommandControls(_ui); Layout();
        SortCommandControls(_ui);
        _layoutFrames = 0;
        var brief = new Vector2(_board.TutorialInset, _board.TutorialFooter);
        // The board is refitted only when the tutorial inset or footer changed, e.g. when the
        // inset goes from 0 to 180 as the coach opens.
        if (_fittedBrief != brief) {
            _fittedBrief = brief;
            if (_board.Visible) _board.Fit();
        }
        PositionFocusRing();
    }
    /// <summary>
    /// Walks the tree children first, so each parent recomputes its minimum size from children that
    /// are already updated; hidden subtrees are skipped.
    /// </summary>
    static void MeasureCommandControls(Node node) {
        if (node is Control { Visible: false }) return;
        foreach (Node child in node.GetChildren()) MeasureCommandControls(child);
        if (node is Control c) c.UpdateMinimumSize();
    }
    /// <summary>
    /// Sorts parents before children, so each child container gets its final size before it
    /// arranges its own children.
    /// </summary>
    static void SortCommandControls(Node node) {
        if (node is Control { Visible: false }) return;
        if (node is Container c) c.Notification((int)Container.NotificationSortChildren);
        foreach (Node child in node.GetChildren()) SortCommandControls(child);
    }
    /// <summary>
    /// Debounces sync requests: each call takes a new number, and only the timer whose number is
    /// still the latest runs the sync. With calls at t=0 and t=1 and delay 2, the first timer fires
    /// at 2 and is ignored, and the second runs at 3.
    /// </summary>
    void RequestProfileSync(double delay = 2) {
        var request = ++_profileSyncRequest;
        GetTree().CreateTimer(delay).Timeout += () => {
            if (request == _profileSyncRequest) RunProfileSync();
        };
    }
    async void RunProfileSync() {
        if (!AgeEligible) return;
        // Only one sync runs at a time; a request made during a run is remembered and triggers one
        // immediate rerun when the run finishes.
        if (_profileSyncing) { _profileSyncQueued = true; return; }
        _profileSyncing = true;
        try { await SyncProfile(); }
        catch (Exception error) { GD.Print("Selmeza: profile sync failed: " + error.Message); }
        finally {
            _profileSyncing = false;
            if (_profileSyncQueued) { _profileSyncQueued = false; RequestProfileSync(0); }
        }
    }
    void SetPlayerName(string name) {
        // An unchanged name does nothing; a new one gets a millisecond edit stamp, is saved, and a
        // sync is scheduled with the default 2 second delay.
        if (name == _prefs.PlayerName) return;
        _prefs.PlayerName = name;
        _prefs.PlayerNameUpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _storage.SavePreferences(_prefs);
        RequestProfileSync();
    }
    async Task SyncProfile() {
        var home = AccountAddress(_prefs.ServerAddress);
        var session = await ProfileSession(home);
        if (session is not { token: { } token, playerId: { } playerId }) {
            // Without a session, cloud features are marked ready only when the vault holds no
            // identity for this server.
            _ageCloudReady = _vault.Load(home) == null;
            ApplyAgeFeatures(); return;
        }
        // The state file maps each server's identity key to its playerId, cursor and pushedAt; a
        // missing or non-object file starts empty, and a different account restarts both cursor
        // and since at 0, which pushes every chart again.
        var states = JsonNode.Parse(_storage.Read(ProfileSyncFile) ?? "{}") as JsonObject ?? new JsonObject();
        var key = ServerConnection.Destination(home).IdentityKey;
        var state = states[key] as JsonObject;
        bool sameAccount = state?["playerId"]?.GetValue<string>() == playerId;
        var cursor = sameAccount ? state!["cursor"]!.GetValue<long>() : 0L;
        // Baseline for local charts; wider re-sync if the file ever
        // vanishes.
        var since = sameAccount ? state!["pushedAt"]!.GetValue<long>() : 0L;
        while (AgeEligible) {
            // Taken before reading edits, so an edit made during the round is newer than the
            // baseline it produces.
            var startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var tail = _charts.Edits(since);
            var batch = new List<SyncedChart>();
            var chars = 0;
            foreach (var chart in tail) {
                // Bounded per push; the skipped tail syncs on later
                // pushes.
                if (batch.Count == 60
                    || (batch.Count > 0 && chars + chart.Text.Length > 4194304)) break;
                batch.Add(chart);
                chars += chart.Text.Length;
            }
            // The sent age is kept so that, after the await, the code can tell whether the local
            // age changed while the request was in flight.
            var sentAge = new AgeDeclaration { Band = _prefs.AgeBand, UpdatedAt = _prefs.AgeUpdatedAt };
            var request = new ProfileSyncRequest {
                Age = sentAge, Since = cursor,
                DisplayName = string.IsNullOrWhiteSpace(_prefs.PlayerName) ? null : _prefs.PlayerName.Trim(),
                DisplayNameUpdatedAt = NameEditedAt(),
                CompletedTutorials = _prefs.CompletedTutorials.ToList(),
                Charts = batch,
            };
            var result = JsonSerializer.Deserialize<ProfileSyncResponse>(
                await _network.Request(home, "/v1/me/profile/sync", HttpClient.Method.Post,
                    JsonSerializer.SerializeToNode(request, ContractJsonContext.Default.ProfileSyncRequest)!.AsObject(),
                    token),
                ContractJsonContext.Default.ProfileSyncResponse)
                ?? throw new System.IO.IOException(Loc.T("godot.platform.net.empty_message"));
            _charts.Merge(result.Charts, startedAt);
            bool setupChanged = false;
            // Cloud features depend only on the server reporting a valid adult band.
            _ageCloudReady = result.Age is { IsValid: true, Band: "adult" };
            // The account's age is adopted when it is newer, on a tie when it is teen, or when the
            // local age is still exactly what was sent; parental permission survives only when
            // both the account and the local band are teen.
            if (result.Age is { IsValid: true } account
                && (account.UpdatedAt > _prefs.AgeUpdatedAt
                    || (account.UpdatedAt == _prefs.AgeUpdatedAt && account.Band == "teen")
                    || (sentAge.UpdatedAt == _prefs.AgeUpdatedAt && sentAge.Band == _prefs.AgeBand))) {
                _prefs.ParentalPermission = account.Band == "teen" && _prefs.AgeBand == "teen" && _prefs.ParentalPermission;
                _prefs.AgeBand = account.Band;
                _prefs.AgeUpdatedAt = account.UpdatedAt;
                setupChanged = true;
            }
            ApplyAgeFeatures();
            // Once the player is no longer eligible, preferences are saved, any multiplayer
            // session is left, and the round ends without writing the cursor file.
            if (!AgeEligible) {
                _storage.SavePreferences(_prefs);
                if (_multiplayer || _screen == "multiplayer") { Save(); _network.Disconnect(); _multiplayer = false; ShowMenu(); }
                return;
            }
            // Merges remote tutorials into the local set; any Add that reports a new entry marks
            // the preferences as changed.
            foreach (var tutorial in result.CompletedTutorials)
                setupChanged |= _prefs.CompletedTutorials.Add(tutorial);
            // Newest non-empty nickname edit wins. An edit typed during
            // this round keeps its own, newer clock and is delivered by
            // the next request.
            if (result.DisplayName is { Length: > 0 } remoteName
                && result.DisplayNameUpdatedAt > NameEditedAt()) {
                _prefs.PlayerName = remoteName;
                _prefs.PlayerNameUpdatedAt = result.DisplayNameUpdatedAt;
                setupChanged = true;
            } else if (result.DisplayName == _prefs.PlayerName.Trim()
                && result.DisplayNameUpdatedAt != _prefs.PlayerNameUpdatedAt) {
                // Nothing to adopt; just converge the account clock
                // with a peer that edited to the same effective name.
                _prefs.PlayerNameUpdatedAt = result.DisplayNameUpdatedAt;
                setupChanged = true;
            }
            if (setupChanged) _storage.SavePreferences(_prefs);
            // More remain when the batch was cut short by its limits.
            var more = tail.Count > batch.Count;
            cursor = result.Cursor;
            // With charts still left, back up one millisecond before the first unsent edit so that
            // edits sharing its timestamp are picked up by the next round. Example: first unsent at
            // 5000 gives since = 4999. Once everything is pushed, the round's start time becomes
            // the new baseline.
            since = more ? tail[batch.Count].UpdatedAt - 1 : startedAt;
            // Progress is persisted after every round, so an interrupted sync resumes from the
            // last completed batch.
            states[key] = new JsonObject { ["playerId"] = playerId, ["cursor"] = cursor, ["pushedAt"] = since };
            _storage.Write(ProfileSyncFile, states.ToJsonString());
            if (more) continue;
            // No chart remains unpushed; sync the cloud save after the
            // charts.
            await SyncCloudSave(home, token, playerId);
            break;
        }
    }
    /// <summary>
    /// Uses the stored edit stamp when there is one; otherwise a non-default name counts as edited
    /// at 1 ms, which beats a server stamp of 0 but loses to any real remote edit time.
    /// </summary>
    long NameEditedAt() => _prefs.PlayerNameUpdatedAt > 0
        ? _prefs.PlayerNameUpdatedAt
        : (_prefs.PlayerName != new Preferences().PlayerName ? 1L : 0L);
    // Valid access token plus the account id it was minted for. Stored
    // sessions are reused and silently refreshed near expiry.
    async Task<(string token, string playerId)?> ProfileSession(string home) {
        // Serialize callers so concurrent refreshes never present the
        // same refresh token twice.
        await _authenticationGate.WaitAsync();
        // Waiting on the gate keeps refreshes strictly one after another; the finally block
        // releases it on every path, including early returns and throws.
        try {
            if (!AgeEligible) return null;
            // Prefers the in-memory identity when it belongs to this server, otherwise loads the
            // one stored in the vault.
            var identity = _identity?.ServerAddress == home ? _identity : _vault.Load(home);
            if (identity == null || identity.PlayerId.Length == 0) return null;
            // Refreshes once less than 60 seconds remain: with ExpiresAt 1000 and a current time
            // of 950 seconds, 1010 >= 1000, so a refresh happens.
            if (identity.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60) {
                if (identity.RefreshToken.Length == 0) return null;
                var refreshed = await _network.Request(home, "/v1/auth/refresh", HttpClient.Method.Post,
                    new JsonObject { ["refreshToken"] = identity.RefreshToken });
                // A refresh answered for a different player is rejected instead of being stored
                // under this identity.
                if (refreshed["playerId"]?.GetValue<string>() != identity.PlayerId)
                    throw new System.IO.IOException(Loc.T("godot.main.error.refresh_mismatch"));
                identity.AccessToken = refreshed["accessToken"]?.GetValue<string>()
                    ?? throw new System.IO.IOException(Loc.T("godot.main.error.missing_access_token"));
                // Keeps the old refresh token when none is returned; a missing expiry becomes 0,
                // which forces another refresh on the next call.
                identity.RefreshToken = refreshed["refreshToken"]?.GetValue<string>() ?? identity.RefreshToken;
                identity.ExpiresAt = refreshed["expiresAt"]?.GetValue<long>() ?? 0;
                _vault.Save(identity);
                // The live token fields are updated only when this is the active identity for the
                // current auth server.
                if (identity == _identity && _authAddress == home) {
                    _token = identity.AccessToken; _refreshToken = identity.RefreshToken;
                }
            }
            return (identity.AccessToken, identity.PlayerId);
        }
        finally { _authenticationGate.Release(); }
    }
    // Email keeps the last character of the local part and of the domain's
    // second-level label: ****p@**c.org.
    internal static string Mask(string value, SecretKind kind) {
        var at = value.LastIndexOf('@');
        if (kind == SecretKind.Email && at > 0) {
            var host = value[(at + 1)..];
            var dot = host.LastIndexOf('.');
            var reg = dot > 0 ? host[..dot] : host;
            return $"****{value[at - 1]}@**{(reg.Length > 0 ? reg[^1..] : "")}{(dot > 0 ? host[dot..] : "")}";
        }
        // Other values keep only their last two characters, e.g. "secret99" gives "******99"; a
        // one-character value is appended whole, and an empty one gives "******".
        return "******" + (value.Length >= 2 ? value[^2..] : value);
    }
    /// <summary>
    /// Builds a label and an eye toggle; the revealed state lives in the shared RevealedSecrets set
    /// under the key, so rebuilt rows with the same key open in the same state.
    /// </summary>
    static Label SecretText(Node parent, string key, string value, SecretKind kind, int size) {
        var row = new HFlowContainer(); row.AddThemeConstantOverride("h_separation", 6); parent.AddChild(row);
        Label? label = null;
        Button? toggle = null;
        // Show uses label and toggle, which are assigned further down, so it may run only after
        // both exist.
        void Show() {
            var shown = RevealedSecrets.Contains(key);
            label!.Text = shown ? value : Main.Mask(value, kind);
            toggle!.Text = Loc.T(shown ? "godot.game.common.hide" : "godot.game.common.show");
            // The glyph-only affordance needs a state-specific accessible name
            // distinct from the visible button label.
            toggle.Set("accessibility_name", Loc.T(shown ? "godot.game.common.hide_named" : "godot.game.common.show_named", new Godot.Collections.Dictionary { ["item"] = Loc.T(key) }));
        }
        label = Label(row, "", size);
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        label.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        toggle = Ui.GlyphButton(row, "Eye", "", () => {
            // If Add returns false, the key was already revealed, so the click hides it again.
            if (!RevealedSecrets.Add(key)) RevealedSecrets.Remove(key);
            Show();
        }, Ui.Tone.Icon, size >= 24 ? 40 : 30, size >= 24 ? 22 : 16);
        Show();
        return label;
    }
    void SelectionHeader(string title, string description, Action? backAction = null, string? backText = null)
    {
        // Defaults to going back to the main menu with the main menu label.
        var back = backAction ?? ShowMenu;
        backText ??= Loc.T("godot.game.common.main_menu");
        // Compact landscape gets a single 40-pixel row with only the back link and title; the
        // description and rule are left out.
        if (CompactLandscape) {
            Clear(_selectionHeader!);
            var row = new HBoxContainer { Position = new Vector2(12, 4),
                                          Size = new Vector2(_selectionHeader!.Size.X - 24, 40) };
            row.AddThemeConstantOverride("separation", 12);
            _selectionHeader.AddChild(row);
            BackLink(row, backText, back);
            Label(row, title, 20).VerticalAlignment = VerticalAlignment.Center;
            return;
        }
        Clear(_selectionHeader!);
        var box = new VBoxContainer {
            Position = new Vector2(26, 16), Size = new Vector2(_selectionHeader.Size.X - 52, 0),
        };
        box.AddThemeConstantOverride("separation", 12);
        _selectionHeader.AddChild(box);
        var nav = new HBoxContainer(); box.AddChild(nav);
        BackLink(nav, backText, back);
        // The title shrinks from 30 to 24 on viewports 620 wide or narrower.
        Label(box, title, UiSize.X <= 620 ? 24 : 30);
        Label(box, description, 12).Modulate = BoardView.Muted;
        Rule(box);
    }
    void ShowAtlas()
    {
        _board.Visible = false;
        SetSurface("atlas");
        Clear(_panel); Clear(_feature!);
        // Catalog entries with zero width are left out of the atlas; maps[0] is the default
        // selection when none has been chosen.
        var maps = MapCatalog.Maps.Where(m => m.Width > 0).ToArray();
        SelectionHeader(Loc.T("godot.game.atlas.title"), Loc.T("godot.game.atlas.description"));
        var filter = Entry(_panel, "", Loc.T("godot.game.atlas.search"));
        var list = new VBoxContainer(); list.AddThemeConstantOverride("separation", 0); _panel.AddChild(list);
        // One disk read when the tab is entered; keystrokes filter in memory.
        var charts = _charts.List();
        LineEdit.TextChangedEventHandler refill = q => {
            Clear(list);
            // Both filters ignore case, and maps also match on their kind name, so searching a
            // kind lists every map of that kind.
            var allCharts = charts.Where(c => q == "" || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToArray();
            var allMaps = maps.Where(c => q == "" || (AtlasKindName(c.Kind) + " " + c.Name).Contains(q, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Sections are told apart by their localized titles: imported holds saved charts,
            // official holds "authored" maps, and inspired holds maps of kind "imported"; empty
            // sections are skipped.
            foreach (var section in new[] { Loc.T("godot.game.atlas.imported"), Loc.T("godot.game.atlas.official"), Loc.T("godot.game.atlas.inspired") }) {
                var entries = section == Loc.T("godot.game.atlas.imported") ? allCharts.Cast<object>().ToArray()
                    : allMaps.Where(m => section == Loc.T("godot.game.atlas.official") ? m.Kind == "authored" : m.Kind == "imported").Cast<object>().ToArray();
                if (entries.Length == 0) continue;
                Label(list, section, 12);
                foreach (var entry in entries) {
                    if (UiSize.X > 760) Divider(list, 8);
                    if (entry is SavedChart sc) ListRow(list, sc.Name, c => { c.Modulate = _atlasChart == sc.Id ? Ui.GoldHi : BoardView.Ink; }, () => ChartFeature(sc));
                    else { var m = (MapInfo)entry; ListRow(list, m.Name, c => { c.CustomMinimumSize = new Vector2(0, UiSize.X <= 560 ? 30 : 48); c.Modulate = (_atlasChoice ?? maps[0]) == m ? Ui.GoldHi : BoardView.Ink; },
                        () => AtlasFeature(m), AtlasIcon(m)); }
                }
            }
        };
        filter.TextChanged += refill;
        refill("");
        FlatButton(_panel, Loc.T("godot.game.atlas.import"), ImportMap);
        FlatButton(_panel, Loc.T("godot.game.atlas.import_clipboard"), () => ShowEditor());
        // Reopens the previously open chart if it still exists, otherwise the chosen map or the
        // first one.
        var open = charts.Find(c => c.Id == _atlasChart);
        if (open != null) ChartFeature(open);
        else AtlasFeature(_atlasChoice ?? maps[0]);
    }
    void ChartFeature(SavedChart chart)
    {
        // Recording _atlasChart makes the atlas list highlight this chart and reopen it on the
        // next visit.
        Clear(_feature!); Clear(_featureActions!); _atlasChart = chart.Id;
        _feature!.AddThemeConstantOverride("separation", UiSize.X <= 620 ? 6 : 12);
        if (UiSize.X > 760 && !CompactLandscape) Picture(_feature, "res://Assets/UI/island.svg", new Vector2(0, 165));
        Label(_feature, chart.Name, 24);
        if (UiSize.X > 760 && chart.Intro.Length > 0) Label(_feature, chart.Intro, 11).Modulate = BoardView.Muted;
        Rule(_feature); Label(_feature, Loc.T("godot.game.atlas.size_rules", chart.Width, chart.Height), 10).Modulate = BoardView.Muted;
        DifficultyChoice(_feature);
        GoldButton(_featureActions, Loc.T("godot.game.atlas.engage"), () => Start(new GameOptions { Map = "custom", MapData = chart.Text, Seed = "imported", PlayerCount = chart.FactionCount }));
        var row = new HBoxContainer(); _featureActions.AddChild(row);
        // ShowEditor runs first because it creates the editor on first use, which OpenChart needs.
        Button(row, Loc.T("godot.game.atlas.edit_chart"), () => { ShowEditor(); _editor!.OpenChart(chart); }).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var del = Button(row, Loc.T("godot.game.atlas.delete_chart"), () => {
            // Deletion needs confirmation, then clears the selection and rebuilds the atlas so the
            // removed chart disappears from the list.
            Confirm(Loc.T("godot.game.atlas.delete_confirm", chart.Name), () =>
                Guard(() => { _charts.Delete(chart.Id); _atlasChart = null; ShowAtlas(); }));
        });
        del.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        del.AddThemeColorOverride("font_color", new Color("e39b94"));
        del.AddThemeColorOverride("font_hover_color", new Color("ffc1b8"));
    }
    void DifficultyChoice(Node parent) {
        Label(parent, Loc.T("godot.game.difficulty.label"), 10);
        var pick = new OptionButton();
        pick.AddItem(Loc.T("godot.game.difficulty.relaxed")); pick.AddItem(Loc.T("godot.game.difficulty.standard"));
        // Any stored value other than "relaxed" shows as standard, and choosing it writes
        // "standard".
        pick.Selected = _prefs.Difficulty == "relaxed" ? 0 : 1;
        pick.CustomMinimumSize = new Vector2(0, 38);
        parent.AddChild(pick);
        pick.ItemSelected += i => {
            _prefs.Difficulty = i == 0 ? "relaxed" : "standard";
            // A change is applied to local play at once and saved to preferences.
            _local.Difficulty = _prefs.Difficulty;
            _storage.SavePreferences(_prefs);
        };
    }
    void AtlasFeature(MapInfo map)
    {
        Clear(_feature!); Clear(_featureActions!); _atlasChoice = map;
        _feature!.AddThemeConstantOverride("separation", UiSize.X <= 620 ? 6 : 12);
        if (UiSize.X > 760 && !CompactLandscape) Picture(_feature, "res://Assets/UI/island.svg", new Vector2(0, 165));
        Label(_feature, map.Name, 24);
        if (UiSize.X > 760) Label(_feature, map.Description ?? Loc.T("godot.game.atlas.default_description"), 11).Modulate = BoardView.Muted;
        Rule(_feature); Label(_feature, Loc.T("godot.game.atlas.size_rules", map.Width, map.Height), 10).Modulate = BoardView.Muted;
        DifficultyChoice(_feature);
        // The map id is also used as the seed, so starting the same catalog map always uses the
        // same seed.
        GoldButton(_featureActions, Loc.T("godot.game.atlas.engage"), () => Start(new GameOptions { Map = map.Id, Seed = map.Id, PlayerCount = map.PlayerCount }));
    }
}
