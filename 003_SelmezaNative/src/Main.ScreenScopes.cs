/*
 * Holds small per-screen state objects that Main creates and wires to control signals. Each one
 * keeps the controls it reads plus a route back to the owning Main, whose fields it updates. The
 * generator scope turns its control values into GameOptions, restarts a debounce timer on every
 * edit, and draws a preview board into a subviewport. Settings and display handlers write each
 * change into owner._prefs, and most of them persist it through _storage before applying it. The
 * identity scope runs an email-code account flow as a step machine (choose, email, code, taken)
 * that rebuilds the panel on every step and lets only one network operation run at a time through
 * owner._operationBusy.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Godot;
using Selmeza.Core;
using Selmeza.Contracts;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    /// <summary>
    /// Each input handler below only restarts debounce, so a burst of edits keeps resetting the
    /// timer instead of building a new session for every keystroke or spin step.
    /// </summary>
    private sealed class GeneratorScope
    {
        public LineEdit seed;
        /// <summary>
        /// sizeValues is indexed by sizes.Selected, so it must list the option values in the same
        /// order and count as the OptionButton's items.
        /// </summary>
        public OptionButton sizes; public string[] sizeValues;
        public SpinBox players; public SpinBox forests; public SpinBox towns;
        public CheckButton scattered; public CheckButton storms;
        public CheckButton harvesters; public CheckButton cargo; public CheckButton voidRaids;
        public SubViewport viewport;
        public TextureRect stage;
        public Main owner;
        public BoardView mapBoard;
        public Label caption;
        public Label stats;
        public Godot.Timer debounce;
        /// <summary>
        /// Keeps the first 8 of the 32 hex digits a GUID gives in "N" format. TextChanged is
        /// emitted by hand because assigning Text in code does not fire it, and without it the
        /// debounced refresh would not run.
        /// </summary>
        public void RandomizeSeed() { seed.Text = System.Guid.NewGuid().ToString("N")[..8]; seed.EmitSignal(LineEdit.SignalName.TextChanged, seed.Text); }

        /// <summary>
        /// Preview, start and export all read options through here, so the game started or exported
        /// matches the preview. SpinBox values are doubles and are truncated to int, and the map is
        /// always "uncharted".
        /// </summary>
        public GameOptions Options() => new()
        {
            Map = "uncharted", Seed = seed.Text, Size = sizeValues[sizes.Selected],
            PlayerCount = (int)players.Value, ForestPercent = (int)forests.Value, TownsPerFaction = (int)towns.Value,
            ScatteredClaims = scattered.ButtonPressed, IonStorms = storms.ButtonPressed,
            StellarHarvesters = harvesters.ButtonPressed, Cargo = cargo.ButtonPressed, VoidRaids = voidRaids.ButtonPressed
        };
        /// <summary>
        /// Deferred so the stage has its laid-out size before the viewport is sized from it.
        /// </summary>
        public void ResizePreview() => Callable.From(() =>
        {
            // The stage size is multiplied by InterfaceScale so the preview renders at real pixel
            // size. Max(1, …) keeps the viewport at least 1×1 when the stage is collapsed, for
            // example a width of 0 gives 1.
            viewport.Size = new Vector2I(System.Math.Max(1, (int)(stage.Size.X * owner.InterfaceScale)), System.Math.Max(1, (int)(stage.Size.Y * owner.InterfaceScale)));
            mapBoard.Fit();
            // Once renders a single frame, so the viewport does not redraw every frame while the
            // preview is unchanged.
            viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        }).CallDeferred();

        /// <summary>
        /// Does the same work as RefreshPreview, but runs inside owner.Guard.
        /// </summary>
        public void RefreshPreviewGuarded()
        {
            owner.Guard(() =>
            {
                // A whole session is built only to read its starting state, for both the board and
                // the tile and player counts.
                GameState state = GameEngine.CreateSession(Options()).State;
                mapBoard.PreviewArea = true;
                mapBoard.ShowPosition(CoreSession.Present(state), true, false);
                caption.Text = Loc.T("godot.game.generator.uncharted", seed.Text);
                stats.Text = Loc.T("godot.game.generator.stats", state.Tiles.Count, state.Players.Count);
                // The viewport is updated on demand, so without this request the new map would not
                // appear.
                viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            });
        }
        public void RefreshPreview()
        {
            GameState state = GameEngine.CreateSession(Options()).State;
            mapBoard.PreviewArea = true;
            mapBoard.ShowPosition(CoreSession.Present(state), true, false);
            caption.Text = Loc.T("godot.game.generator.uncharted", seed.Text);
            stats.Text = Loc.T("godot.game.generator.stats", state.Tiles.Count, state.Players.Count);
            viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        }
        /// <summary>
        /// Each signature matches its signal's argument type (text string, item index long, spin
        /// value double, toggle bool). The value is ignored because Options rereads every control.
        /// </summary>
        public void RefreshOnSeed(string _) => debounce.Start();
        public void RefreshOnSize(long _) => debounce.Start();
        public void RefreshOnPlayers(double _) => debounce.Start();
        public void RefreshOnForests(double _) => debounce.Start();
        public void RefreshOnTowns(double _) => debounce.Start();
        public void RefreshOnFirstToggle(bool _) => debounce.Start();
        public void RefreshOnSecondToggle(bool _) => debounce.Start();
        public void RefreshOnThirdToggle(bool _) => debounce.Start();
        public void RefreshOnFourthToggle(bool _) => debounce.Start();
        public void StartGame() { owner.Start(Options()); }

        public string ExportText() => MapExchange.Export(Options());
        /// <summary>
        /// The clipboard text comes from owner._generatorExport, not from ExportText directly.
        /// </summary>
        public void CopyExport() => owner.Guard(() => { DisplayServer.ClipboardSet(owner._generatorExport()); owner.Notify(Loc.T("godot.game.generator.copied")); });
        public void SaveExport() => owner.Guard(() => owner.ExportMap(Options()));
    }

    /// <summary>
    /// home and intent are passed through to the identity screen, with ShowSettings as its back
    /// action, so that screen can return here.
    /// </summary>
    private sealed class SettingsScope
    {
        public Main owner;
        public string home;
        public string intent;
        public CheckBox analytics;
        public string[] difficulties; public float[] sizes;
        public void OpenIdentity() => owner.ShowIdentity(home, owner.ShowSettings, intent);
        /// <summary>
        /// The index selects from Loc.Locales. The language refresh is deferred so the UI rebuild
        /// runs after this OptionButton callback returns, not inside it.
        /// </summary>
        public void ChangeLocale(long i) { owner._prefs.Locale = Loc.Locales[(int)i]; owner._storage.SavePreferences(owner._prefs); I18n.Apply(owner._prefs.Locale); Callable.From(owner.RefreshLanguage).CallDeferred(); }
        public void EnableAnalytics()
        {
            // Consent is set only when AdultFeaturesAllowed. Settings are shown again either way,
            // so the checkbox reflects the stored state.
            if (owner.AdultFeaturesAllowed) { owner._prefs.AnalyticsConsent = true; owner._storage.SavePreferences(owner._prefs); owner.ApplyAgeFeatures(); }
            owner.ShowSettings();
        }
        public void ToggleAnalytics(bool enabled)
        {
            // Turning analytics off takes effect and is saved at once, with no age check.
            if (!enabled) { owner._prefs.AnalyticsConsent = false; owner._storage.SavePreferences(owner._prefs); owner.ApplyAgeFeatures(); return; }
            // The box is unchecked without re-firing Toggled. It only ends up checked when
            // EnableAnalytics stores consent and reshows settings.
            analytics.SetPressedNoSignal(false);
            // RequireAge receives EnableAnalytics as its callback. When it returns true, consent
            // is enabled right away.
            if (owner.RequireAge(EnableAnalytics)) EnableAnalytics();
        }
        /// <summary>
        /// These setters change _prefs in memory only. The switch means "sound on", so Muted is its
        /// inverse, and the chime plays as an audible check when sound is turned on.
        /// </summary>
        public void ToggleSound(bool v) { owner._prefs.Muted = !v; if (v) owner.Chime(); }
        public void ToggleMusic(bool v) => owner._prefs.MusicMuted = !v;
        public void SetMusicVolume(float v) => owner._prefs.MusicVolume = v;
        public void SetVolume(float v) => owner._prefs.Volume = v;
        public void SetReducedMotion(bool v) => owner._prefs.ReducedMotion = v;
        public void SetFastRivalTurns(bool v) => owner._prefs.FastRivalTurns = v;
        public void SetShowDefense(bool v) => owner._prefs.ShowDefense = v;
        /// <summary>
        /// The choice is also copied to owner._local so the current local game uses the new
        /// difficulty.
        /// </summary>
        public void SelectDifficulty(long i) { owner._prefs.Difficulty = difficulties[(int)i]; owner._local.Difficulty = owner._prefs.Difficulty; owner._storage.SavePreferences(owner._prefs); }
        /// <summary>
        /// Index 1 maps to "async" and every other index maps to "live".
        /// </summary>
        public void SelectMode(long i) { owner._prefs.PreferredMode = i == 1 ? "async" : "live"; owner._storage.SavePreferences(owner._prefs); }
        /// <summary>
        /// Layout and Fit run right after saving so the new scale shows without a restart.
        /// </summary>
        public void SelectUiScale(long i) { owner._prefs.UiScale = sizes[(int)i]; owner._storage.SavePreferences(owner._prefs); owner.Layout(); owner._board.Fit(); }
        public void OpenAgeGate() => owner.ShowAgeGate(owner.ShowSettings);
    }

    /// <summary>
    /// Reaches Main only through settings.owner, so settings must be assigned before any handler
    /// fires.
    /// </summary>
    private sealed class DisplayScope
    {
        public string[] resolutions;
        public string[] windowModes;
        public OptionButton resolution;
        public Main.SettingsScope settings;
        public void SelectResolution(long i) { settings.owner._prefs.Resolution = resolutions[(int)i]; settings.owner._storage.SavePreferences(settings.owner._prefs); settings.owner.ApplyResolution(); }
        /// <summary>
        /// The resolution picker is enabled only when the mode is exactly "windowed".
        /// </summary>
        public void SelectWindowMode(long i) { settings.owner._prefs.WindowMode = windowModes[(int)i]; settings.owner._storage.SavePreferences(settings.owner._prefs); settings.owner.ApplyWindowMode(settings.owner._prefs.WindowMode); resolution.Disabled = settings.owner._prefs.WindowMode != "windowed"; }
    }

    private sealed class PrivacyScope
    {
        public VBoxContainer slot;
        public Main owner;
        public void AddPrivacyRow()
        {
            // Adds the row at most once. It skips when the slot was freed, already has a child, or
            // the ad service reports that privacy options are not required.
            if (!GodotObject.IsInstanceValid(slot) || slot.GetChildCount() > 0 || !owner._monetization.Ads.PrivacyOptionsRequired) return;
            Button button = new() { Text = Loc.T("godot.main.settings.privacy_open"), CustomMinimumSize = new Vector2(0, 44) };
            // The empty callback means nothing follows once the privacy dialog closes.
            button.Pressed += () => owner._monetization.Ads.ShowPrivacyOptions(() => { });
            owner.SettingRow(slot, Loc.T("godot.main.settings.privacy"), Loc.T("godot.main.settings.privacy_hint"), button);
            slot.Visible = true;
        }
        public void OpenPrivacyOptions() => owner._monetization.Ads.ShowPrivacyOptions(() => { });
    }

    /// <summary>
    /// Drives one menu button's highlight, which is a side bar and an arrow, from its enabled,
    /// focus and hover state.
    /// </summary>
    private sealed class MenuButtonScope
    {
        public ColorRect bar;
        public bool resume;
        public TextureRect arrow;
        public Button b;
        public Action action;
        /// <summary>
        /// An exception from the action is pushed to the Godot error log instead of escaping the
        /// signal callback.
        /// </summary>
        public void Run() { try { action(); } catch (Exception error) { GD.PushError(error.Message); } }
        /// <summary>
        /// The bar stays visible for a resume entry even when the button is not highlighted. The
        /// arrow keeps its gold colour and only its alpha switches between 1 and 0.
        /// </summary>
        public void Highlight(bool on) { bar.Visible = on || resume; arrow.Modulate = Ui.Gold with { A = on ? 1 : 0 }; }
        public void RefreshFromEnabled() => Highlight(!b.Disabled);
        public void RefreshFromFocus() => Highlight(b.HasFocus());
        public void HighlightOn() => Highlight(true);
        public void RefreshFromHover() => Highlight(b.IsHovered());
    }

    private sealed class IdentityScope
    {
        public Main owner;
        public string address;
        public Action back;
        public string intent;
        public string server;
        public Label error;
        public string email;
        public bool deleteMaps;
        /// <summary>
        /// Engine ticks, in milliseconds, after which a code may be sent again.
        /// </summary>
        public ulong resendAt;
        /// <summary>
        /// The server response that reported the email as taken, kept so "sign in instead" can
        /// finish with it without a new request.
        /// </summary>
        public JsonObject taken;
        public void ReopenAtAddress() => owner.ShowIdentity(address, back, intent);

        /// <summary>
        /// Each call writes the heading and adds a fresh set of controls to owner._panel for the
        /// given step.
        /// </summary>
        public void ShowStep(string step, string notice = "")
        {
            owner.Heading(Loc.T("godot.main.identity.title"), "");
            // Cleared on every step so Main does not hold a code field from an earlier step. Only
            // the code step sets it again.
            owner._identityCode = null;
            StoredIdentity saved = owner.SavedIdentity(server);
            VBoxContainer panel = Card(owner._panel, 14);
            IdentityTitle(panel, saved, 16);
            Label(panel, IdentityHint(saved), 12).Modulate = Ui.Muted;
            // With no saved identity only sign-in is offered. An unverified saved identity offers
            // save (link) plus "use another", and a verified one offers "use another" plus delete.
            if (step == "choose")
            {
                if (saved == null) GoldButton(owner._panel, Loc.T("godot.main.identity.sign_in"), () => Begin("recover"));
                else if (!Verified(saved)) GoldButton(owner._panel, Loc.T("godot.main.identity.save"), () => Begin("link"));
                if (saved != null) Button(owner._panel, Loc.T("godot.main.identity.use_another"), () => Begin("recover"));
                if (saved != null && Verified(saved)) Ui.Style<Button>(Button(owner._panel, Loc.T("godot.main.identity.delete"), () => Begin("delete")), Ui.Tone.Danger, 5, 12);
            }
            else
            {
                // The title follows intent. Any intent other than link or delete shows the sign-in
                // title.
                Label(owner._panel, Loc.T(intent == "link" ? "godot.main.identity.save" : intent == "delete" ? "godot.main.identity.delete" : "godot.main.identity.sign_in"), 18);
                // The "code" and "taken" steps are chosen by step name, and any other step falls
                // through to the delete or email form according to intent.
                if (step == "code") ShowCodeStep();
                else if (step == "taken") ShowTakenStep();
                else if (intent == "delete") ShowDeleteStep(saved);
                else ShowEmailStep(saved);
            }
            // The error label is recreated on every step. RunBusy writes failures into whichever
            // label is current.
            error = Label(owner._panel, "", 12); error.Modulate = Ui.Negative; error.Visible = false;
            if (notice.Length > 0) Label(owner._panel, notice, 12).Modulate = Ui.Positive;
            Button(owner._panel, Loc.T("godot.main.back"), back);
            owner.Layout();
        }

        public void BeginSignIn() => Begin("recover");
        public void BeginLink() => Begin("link");
        public void BeginOtherAccount() => Begin("recover");
        public void BeginDelete() => Begin("delete");
        /// <summary>
        /// intent is set before the step is shown because the forms and later requests read it.
        /// </summary>
        public void Begin(string to) { intent = to; ShowStep("email"); }
        /// <summary>
        /// async void, so button handlers can start it without awaiting. It returns at once when
        /// another operation is busy, or, for any intent but delete, when RequireAge returns false,
        /// in which case ReopenAtServer is handed over to reopen this screen.
        /// </summary>
        public async void RunBusy(Button button, string busy, Func<Task> work)
        {
            if (owner._operationBusy || (intent != "delete" && !owner.RequireAge(ReopenAtServer))) return;
            owner._operationBusy = true;
            string label = button.Text;
            bool wasDisabled = button.Disabled;
            // Keeps the button's casing. A label such as "SEND CODE" is all upper case, so the
            // busy text is shown upper-cased as well.
            button.Text = label == label.ToUpper() ? busy.ToUpper() : busy;
            button.Disabled = true;
            if (GodotObject.IsInstanceValid(error)) error.Visible = false;
            try
            {
                await work();
            }
            catch (Exception exception)
            {
                // The step may have been rebuilt during the await, so the error is shown only if
                // the label still exists and is in the tree.
                if (GodotObject.IsInstanceValid(error) && error.IsInsideTree())
                {
                    error.Text = exception.Message;
                    error.Visible = true;
                }
            }
            finally
            {
                // Cleared in finally so a failed request does not leave every later operation
                // blocked.
                owner._operationBusy = false;
                // Restores the button's original text and disabled state only if the button
                // survived the step change.
                if (GodotObject.IsInstanceValid(button) && button.IsInsideTree()) { button.Text = label; button.Disabled = wasDisabled; }
            }
        }

        public void ReopenAtServer() => owner.ShowIdentity(server, back, intent);

        public void ShowEmailStep(StoredIdentity saved)
        {
            Label(owner._panel, Loc.T(intent == "link" ? "godot.main.identity.save_intro" : "godot.main.identity.sign_in_intro"), 12).Modulate = Ui.Muted;
            if (intent == "recover" && saved != null && !Verified(saved)) Label(owner._panel, Loc.T("godot.main.identity.guest_warning"), 12).Modulate = Ui.Negative;
            var field = Entry(owner._panel, email, Loc.T("godot.main.identity.email_placeholder"));
            field.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.EmailAddress;
            Button send = null;
            // send is declared first so the lambda can capture it. The button starts disabled
            // while the field is blank.
            send = GoldButton(owner._panel, Loc.T("godot.main.identity.send_code"), () => SendCode(field.Text, send), field.Text.Trim().Length == 0);
            // Whitespace-only text counts as empty.
            field.TextChanged += text => send.Disabled = text.Trim().Length == 0;
            field.TextSubmitted += text => { if (!send.Disabled) SendCode(text, send); };
            Button(owner._panel, Loc.T("godot.main.identity.cancel"), () => ShowStep("choose"));
            // Focus is grabbed deferred because the field was just added this frame.
            field.CallDeferred(Control.MethodName.GrabFocus);
        }

        public void BackToChoose() => ShowStep("choose");

        public void ShowDeleteStep(StoredIdentity saved)
        {
            // When _steam is available there is no email field, and the deletion is proven with a
            // ticket instead of an emailed code.
            bool steam = owner._steam.IsAvailable;
            Label(owner._panel, Loc.T(steam ? "godot.main.identity.delete_steam_intro" : "godot.main.identity.delete_intro"), 12).Modulate = Ui.Muted;
            Button(owner._panel, Loc.T("godot.main.identity.delete_details"), () => OS.ShellOpen("https://policies.example/free-account-and-free-to-play-account-policy.md"));
            // The prefill uses the email typed earlier, then the saved identity's email, then an
            // empty string.
            var field = steam ? null : Entry(owner._panel, email.Length > 0 ? email : saved?.Email ?? "", Loc.T("godot.main.identity.email_placeholder"));
            var deleteMapsToggle = new CheckBox { Text = Loc.T("godot.main.identity.delete_maps"), ButtonPressed = deleteMaps, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
            // deleteMaps lives on the scope so it survives step rebuilds and is sent with the
            // delete request later.
            deleteMapsToggle.Toggled += on => deleteMaps = on;
            owner._panel.AddChild(deleteMapsToggle);
            Button confirm = null;
            if (field == null) confirm = Ui.Style<Button>(Button(owner._panel, Loc.T("godot.main.identity.delete_confirm"), () => RunBusy(confirm, Loc.T("godot.main.identity.deleting"), DeleteWithSteamAsync)), Ui.Tone.Danger, 5, 12);
            else
            {
                field.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.EmailAddress;
                Button send = null;
                send = GoldButton(owner._panel, Loc.T("godot.main.identity.send_code"), () => SendCode(field.Text, send), field.Text.Trim().Length == 0);
                field.TextChanged += text => send.Disabled = text.Trim().Length == 0;
                field.TextSubmitted += text => { if (!send.Disabled) SendCode(text, send); };
            }
            Button(owner._panel, Loc.T("godot.main.identity.cancel"), () => ShowStep("choose"));
        }
        public async Task DeleteWithSteamAsync()
        {
            string ticket = await owner._steam.GetSteamWebApiTicketAsync();
            // The ticket is released in finally whether the delete succeeds or throws.
            try { await DeleteAccountAsync(new JsonObject { ["steamTicket"] = ticket }); }
            finally { owner._steam.ReleaseTicket(); }
        }
        public async Task DeleteAccountAsync(JsonObject proof)
        {
            // The map-deletion choice is added to whichever proof is sent, whether a ticket or a
            // code.
            proof["deleteMaps"] = deleteMaps;
            await owner._network.Request(server, "/v1/auth/delete", HttpClient.Method.Post, proof);
            // After the server accepts, stored credentials for this server are forgotten. The
            // active session is cleared only if it belongs to the same server.
            owner._vault.Forget(server);
            if (owner._identity?.ServerAddress == server) { owner._identity = null; owner._token = ""; owner._refreshToken = ""; owner._authAddress = ""; owner._analytics.SetAccount(null); }
            // The live connection is dropped only when its account address is this server.
            if (Main.AccountAddress(owner._network.Address) == server) { owner._network.Disconnect(); owner._multiplayer = false; }
            // intent is reset so the next step shows the plain sign-in title.
            intent = ""; ShowStep("choose", Loc.T("godot.main.notice.identity_deleted"));
        }

        public void CancelDelete() => ShowStep("choose");

        public void SendCode(string to, Button button)
        {
            RunBusy(button, Loc.T("godot.main.identity.sending"), async () =>
            {
                email = to.Trim();
                // Deletion uses its own start endpoint, and every other intent uses the email
                // start endpoint.
                await owner._network.Request(server, intent == "delete" ? "/v1/auth/delete/start" : "/v1/auth/email/start", HttpClient.Method.Post, new JsonObject { ["email"] = email });
                // 60000 ms puts the next allowed resend 60 seconds from now.
                resendAt = Time.GetTicksMsec() + 60000;
                // Reached only on success. A failure leaves the email step in place with the error
                // shown.
                ShowStep("code");
            });
        }
        public void ShowCodeStep()
        {
            // The scope carries this step's controls to CodeStepScope's handlers.
            var scope = new CodeStepScope { identity = this };
            SecretText(owner._panel, "godot.main.identity.code_sent", email, SecretKind.Email, 12).Modulate = Ui.Muted;
            var row = new HBoxContainer(); row.AddThemeConstantOverride("separation", 8); owner._panel.AddChild(row);
            scope.code = Entry(row, "", Loc.T("godot.main.identity.code_placeholder")); scope.code.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // owner._identityCode gives Main access to the code field, and the context menu is
            // turned off for it.
            scope.code.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number; scope.code.ContextMenuEnabled = false; owner._identityCode = scope.code;
            scope.deleting = intent == "delete";
            scope.verify = null;
            // The button is created disabled (the true argument). For deletion it gets the danger
            // style and calls ConfirmDelete instead of Verify.
            scope.verify = scope.deleting ? Ui.Style<Button>(Button(owner._panel, Loc.T("godot.main.identity.delete_confirm"), scope.ConfirmDelete, true), Ui.Tone.Danger, 5, 12)
                : GoldButton(owner._panel, Loc.T("godot.main.identity.verify"), scope.Verify, true);
            scope.code.TextChanged += scope.OnCodeChanged;
            // The paste button appears only when the platform supports the clipboard.
            if (DisplayServer.HasFeature(DisplayServer.Feature.Clipboard)) Button(row, Loc.T("godot.main.identity.paste"), scope.Paste).CustomMinimumSize = new Vector2(0, 42);
            scope.resend = null;
            // The resend button is created with no text, and UpdateResend fills it in on the next
            // line.
            scope.resend = Button(owner._panel, "", scope.Resend);
            scope.UpdateResend(); Button(owner._panel, Loc.T("godot.main.identity.change_email"), () => ShowStep("email"));
            scope.code.CallDeferred(Control.MethodName.GrabFocus);
        }
        public void VerifyCode(string code, Button button)
        {
            RunBusy(button, Loc.T("godot.main.identity.verifying"), async () =>
            {
                bool linking = intent == "link";
                // Linking is done for the signed-in account, so its session is made ready first and its token sent.
                if (linking) await owner.Authenticate(owner._prefs.ServerAddress, owner._prefs.PlayerName);
                // Linking sends the account token, and plain verification sends no token.
                JsonObject response = await owner._network.Request(server, linking ? "/v1/auth/email/link" : "/v1/auth/email/verify", HttpClient.Method.Post,
                    new JsonObject { ["email"] = email, ["code"] = code }, linking ? owner._token : null);
                // A "taken" status is kept and leads to the taken step. Any other response
                // completes the identity.
                if (response["status"]?.GetValue<string>() == "taken") { taken = response; ShowStep("taken"); }
                else FinishIdentity(response, linking);
            });
        }
        public void ShowTakenStep()
        {
            Label(owner._panel, Loc.T("godot.main.identity.taken"), 12).Modulate = Ui.Negative;
            Button signIn = null;
            // Finishes with the stored taken response as a sign-in (linking false). It goes
            // through RunBusy for the busy guard and error display.
            signIn = GoldButton(owner._panel, Loc.T("godot.main.identity.sign_in_instead"), () => RunBusy(signIn, Loc.T("godot.main.identity.verifying"), () => { FinishIdentity(taken, false); return Task.CompletedTask; }));
            Button(owner._panel, Loc.T("godot.main.identity.cancel"), () => ShowStep("choose"));
        }

        public void FinishIdentity(JsonObject response, bool linking)
        {
            owner.AcceptIdentity(response, server, linking, email);
            bool sameServer = Main.AccountAddress(owner._network.Address) == server;
            // The connection is kept, with its token updated, only when in multiplayer, on the
            // same account server, and linking. Otherwise it is disconnected and multiplayer is
            // turned off.
            if (owner._multiplayer && sameServer && linking) owner._network.UpdateIdentity(owner._token);
            else { owner._network.Disconnect(); owner._multiplayer = false; }
            ShowStep("choose", Loc.T(linking ? "godot.main.notice.identity_linked" : "godot.main.notice.identity_recovered"));
        }
    }

    private sealed partial class CodeStepScope
    {
        public Button verify;
        public LineEdit code;
        public bool deleting;
        public Button resend;
        /// <summary>
        /// Links the code step back to the identity flow whose email, intent and server its
        /// handlers use.
        /// </summary>
        public Main.IdentityScope identity;
    }
}
