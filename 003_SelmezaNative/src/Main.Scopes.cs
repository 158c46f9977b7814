/*
 * Nested helper classes that hold the state UI callbacks and async work need inside Main. Most
 * keep a reference back to Main or to a parent scope, plus the values one handler needs, and
 * expose methods that are wired to Godot signals or handed to Main.Async, Guard or Confirm. The
 * game menu flips preferences and saves them at once. The age gate checks the chosen band, saves
 * it (restoring the old values if saving fails) and then either resets to the menu or runs a
 * continuation. ReadyScope turns local game actions into save timing and handles identity refresh,
 * room exits, deep links and push registration. The atlas scopes rebuild a filtered map list and
 * start previews or lessons.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main : Node2D
{
	private sealed partial class GameMenuScope
	{
		internal void ToggleSound()
		{
			// Mute is flipped and saved before the chime, so the chime plays only when sound has
			// just been turned on. Clearing _commandContext comes before ShowCommands and
			// ShowGameMenu so both are shown again after the change.
			main._prefs.Muted = !main._prefs.Muted;
			main._storage.SavePreferences(main._prefs);
			if (!main._prefs.Muted)
			{
				main.Chime();
			}
			main._commandContext = null;
			main.ShowCommands();
			main.ShowGameMenu();
		}

		internal void ToggleMusic()
		{
			main._prefs.MusicMuted = !main._prefs.MusicMuted;
			main._storage.SavePreferences(main._prefs);
			main.ShowGameMenu();
		}

		internal void ConfirmRestart()
		{
			main.Confirm(Loc.T("godot.game.game_menu.restart_confirm"), main.Restart);
		}

		internal void ConfirmSurrender()
		{
			main.Confirm(Loc.T("godot.game.game_menu.surrender_confirm"), GuardSurrender);
		}

		internal void GuardSurrender()
		{
			// The delegate is cached in sendSurrender on first use, so later calls pass the same
			// instance to Guard.
			main.Guard(sendSurrender ?? (sendSurrender = SendSurrender));
		}

		internal void SendSurrender()
		{
			// In multiplayer the surrender goes to the server as an action message; offline, the
			// local game surrenders for Viewer.
			if (main._multiplayer)
			{
				main._network.Send(new ClientMessage
				{
					Type = "action",
					Action = new GameAction
					{
						Type = "surrender"
					}
				});
			}
			else
			{
				main._local.Surrender(main.Viewer);
			}
		}

		internal void AddFooterButton(string text, Action action)
		{
			// Each button gets its own scope so its Pressed handler keeps that button's action;
			// pressing closes any open decision, then runs the action.
			FooterButtonScope scope = new FooterButtonScope();
			scope.menu = this;
			scope.action = action;
			Button button = Ui.Style<Button>(new Button
			{
				Text = text.ToUpper(),
				CustomMinimumSize = new Vector2(0f, 36f),
				MouseDefaultCursorShape = Control.CursorShape.PointingHand
			}, Ui.Tone.Icon, 5, 10);
			button.AddThemeFontOverride("font", Ui.Face(600, 85));
			button.AddThemeFontSizeOverride("font_size", 12);
			// Normal and focused text both use Ui.Muted, so focus does not change the label
			// colour.
			foreach (string item in new string[2] { "font_color", "font_focus_color" })
			{
				button.AddThemeColorOverride(item, Ui.Muted);
			}
			button.Pressed += scope.Press;
			footer.AddChild(button);
		}

		internal void SaveAndQuit()
		{
			// The game and the preferences are both saved before the tree quits.
			main.Save();
			main._storage.SavePreferences(main._prefs);
			main.GetTree().Quit();
		}
	}

	private sealed class DecisionChoiceScope
	{
		public Action action;

		public GameMenuScope menu;

		internal void Choose()
		{
			// Closing first means a decision that the action itself opens stays open.
			menu.main.CloseDecision();
			action();
		}
	}

	private sealed class FooterButtonScope
	{
		public Action action;

		public GameMenuScope menu;

		internal void Press()
		{
			menu.main.CloseDecision();
			action();
		}
	}

	private sealed class AgeGateScope
	{
		public Main main;

		public Window window;

		public bool blocked;

		public Action next;

		internal void Close()
		{
			// Main's references are cleared before the window is freed. Local play is then enabled
			// only when no menu, multiplayer session or timeline is active.
			main._ageWindow = null;
			main._cancelAge = null;
			window.Hide();
			window.QueueFree();
			main._local.SetEnabled(!main._menu && !main._multiplayer && !main._timeline);
		}

		internal void CloseIfAllowed()
		{
			// While blocked is set, this does nothing and the gate stays open.
			if (!blocked)
			{
				Close();
			}
		}

		internal void Cancel()
		{
			main._cancelAge?.Invoke();
		}

		internal void HandleInput(InputEvent input)
		{
			// The event is marked handled on the window before the same cancel callback as Cancel
			// runs.
			if (input.IsActionPressed("ui_cancel"))
			{
				window.SetInputAsHandled();
				main._cancelAge?.Invoke();
			}
		}

		internal void Quit()
		{
			main.GetTree().Quit();
		}
	}

	private sealed class AgeFormScope
	{
		public HBoxContainer permissionRow;

		public string selected;

		public Button proceed;

		public CheckBox permission;

		public Label failure;

		public AgeGateScope gate;

		internal void Refresh()
		{
			// Only the "teen" band shows the permission row and uses the taller dialog (590
			// instead of 460). Proceed stays disabled when no band is chosen, or when "teen" is
			// chosen and the permission box is unticked.
			permissionRow.Visible = selected == "teen";
			gate.main._ageDialogHeight = ((selected == "teen") ? 590 : 460);
			gate.main.ResizeAgeGate();
			if (proceed != null)
			{
				proceed.Disabled = selected.Length == 0 || (selected == "teen" && !permission.ButtonPressed);
			}
		}

		internal void OnPermissionToggled(bool pressed)
		{
			Refresh();
		}

		internal void Submit()
		{
			// Submit checks the same rule as Refresh again, so it holds whatever state the button
			// is in.
			if (selected.Length != 0 && (selected != "teen" || permission.ButtonPressed))
			{
				(string AgeBand, long AgeUpdatedAt, bool ParentalPermission, bool AnalyticsConsent) snapshot = (gate.main._prefs.AgeBand, gate.main._prefs.AgeUpdatedAt, gate.main._prefs.ParentalPermission, gate.main._prefs.AnalyticsConsent);
				gate.main._prefs.AgeBand = selected;
				gate.main._prefs.AgeUpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				gate.main._prefs.ParentalPermission = selected == "teen" && permission.ButtonPressed;
				// Analytics consent is reset to false on every age submission.
				gate.main._prefs.AnalyticsConsent = false;
				try
				{
					gate.main._storage.SavePreferences(gate.main._prefs);
				}
				catch
				{
					gate.main._prefs.AgeBand = snapshot.AgeBand;
					gate.main._prefs.AgeUpdatedAt = snapshot.AgeUpdatedAt;
					gate.main._prefs.ParentalPermission = snapshot.ParentalPermission;
					gate.main._prefs.AnalyticsConsent = snapshot.AnalyticsConsent;
					failure.Text = Loc.T("age.storage_error");
					failure.Visible = true;
					return;
				}
				gate.Close();
				gate.main.ApplyAgeFeatures();
				// If the new band is not eligible, the game is saved, the network is disconnected,
				// multiplayer is turned off, and the menu and age gate are shown again. Otherwise
				// the profile syncs, timewarp refreshes and the stored continuation runs.
				if (!gate.main.AgeEligible)
				{
					gate.main.Save();
					gate.main._network.Disconnect();
					gate.main._multiplayer = false;
					gate.main.ShowMenu();
					gate.main.ShowAgeGate();
				}
				else
				{
					gate.main.RequestProfileSync();
					gate.main.RefreshTimewarp();
					gate.next?.Invoke();
				}
			}
		}
	}

	private sealed class AgeBandScope
	{
		public string band;

		public AgeFormScope form;

		internal void OnToggled(bool pressed)
		{
			if (pressed)
			{
				// Only the toggle being pressed acts; changing band clears the permission box, so
				// a teen must tick it again.
				form.selected = band;
				form.permission.ButtonPressed = false;
				form.Refresh();
			}
		}
	}

	private sealed class ReadyScope
	{
		public Main main;

		public Sprite2D background;

		public Action saveIdentity;

		internal bool CanUseAdultFeatures()
		{
			return main.AdultFeaturesAllowed;
		}

		internal bool AgeNotSet()
		{
			// An AgeUpdatedAt of zero or less counts as no age recorded.
			return main._prefs.AgeUpdatedAt <= 0;
		}

		internal bool CanUseAdultFeaturesOnline()
		{
			return main.AdultFeaturesAllowed;
		}

		internal void SendCursor(double q, double r, bool visible)
		{
			if (main._multiplayer)
			{
				main._network.Cursor(q, r, visible);
			}
		}

		internal void ExpireIdentity()
		{
			// The identity is expired only if its server matches the current network address as
			// normalised by AccountAddress; both the expiry and the refresh countdown are zeroed.
			if (main._identity?.ServerAddress == AccountAddress(main._network.Address))
			{
				main._identity.ExpiresAt = 0L;
				main._identityRefreshIn = 0.0;
			}
		}

		internal async Task<string> RefreshTokenAsync(string address)
		{
			// Refreshing needs a stored identity for the same account address, or it throws. The
			// expiry is zeroed before Authenticate, then the new _token is passed to the network
			// and returned.
			if (main._identity?.ServerAddress != AccountAddress(address))
			{
				throw new IOException(Loc.T("godot.main.error.recover_identity_first"));
			}
			main._identity.ExpiresAt = 0L;
			await main.Authenticate(address, main._prefs.PlayerName);
			main._network.UpdateIdentity(main._token);
			return main._token;
		}

		internal void LeaveRoom()
		{
			// The stored identity's RoomId is blanked and saved through Guard, using a cached
			// delegate.
			main._multiplayer = false;
			main._board.ClearCursors();
			if (main._identity != null)
			{
				main._identity.RoomId = "";
				main.Guard(saveIdentity ?? (saveIdentity = SaveIdentity));
			}
			main.ShowMultiplayer();
			main.Notify(Loc.T("godot.main.notice.left_room"));
		}

		internal void SaveIdentity()
		{
			main._vault.Save(main._identity);
		}

		internal bool CanUseAdultAnalytics()
		{
			return main.AdultFeaturesAllowed;
		}

		internal AnalyticsContext GetAnalyticsContext()
		{
			return main._analytics.Context;
		}

		internal void OnLocalAction(GameAction action)
		{
			if (main._multiplayer)
			{
				return;
			}
			main.Present(action);
			// Save timing: when the action is null (a load or restore), an endTurn with
			// RivalAction false, or any rival action with no bots active, the game saves now and
			// the pending deadline is cleared. Other actions with RivalAction false push the
			// deadline 3000 ms ahead; for example, tick 10000 gives 13000. Rival actions while
			// bots are active set no deadline.
			if (action == null || (action.Type == "endTurn" && !main._local.RivalAction) || (main._local.RivalAction && !main._local.BotsActive))
			{
				main._saveDueMs = 0uL;
				main.Save();
			}
			else if (!main._local.RivalAction)
			{
				main._saveDueMs = Time.GetTicksMsec() + 3000;
			}
			// A load/restore or any endTurn also requests a save upload.
			if (action == null || action.Type == "endTurn")
			{
				main.RequestSaveUpload(2, false);
			}
			// The trace line prints only with the --trace user argument; null-conditionals let it
			// print before a state or session exists.
			if (OS.GetCmdlineUserArgs().Contains("--trace"))
			{
				GD.Print($"Local action={action?.Type ?? "load/restore"}; from={action?.From}; to={action?.To}; turn={main._local.State?.TurnId}; active={main._local.State?.ActivePlayer}; undo={main._local.Session?.History.Count}; lives={main._local.Session?.Rewind?.LivesLeft}; hash={((main._local.State != null) ? CoreJson.StateHash(main._local.State) : "")}; botMs={main._local.LastBotMilliseconds:F2}; planningMaxFrameMs={main._maxPlanningFrameMs:F2}");
			}
		}

		internal void OnJoinRequested(string locator)
		{
			JoinFromLocator(locator);
		}

		internal void JoinFromLocator(string locator)
		{
			JoinLocatorScope join = new JoinLocatorScope();
			join.ready = this;
			join.locator = locator;
			// Retry is passed so the join can run again later with the same locator; the join
			// starts now only if RequireAge returns true.
			if (main.RequireAge(join.Retry))
			{
				main.Async(join.JoinAsync);
			}
		}

		internal void ReceiveDeepLink(string link)
		{
			main._platform.ReceiveDeepLink(link);
		}

		internal void RegisterPushToken(string token)
		{
			PushTokenScope push = new PushTokenScope();
			push.ready = this;
			push.token = token;
			main.Async(push.RegisterAsync);
		}

		internal void OnRecoveryLink(string link)
		{
			// The identity screen opens in recover mode only when the code field is not already
			// valid and in the tree; the notice is shown either way.
			if (!GodotObject.IsInstanceValid(main._identityCode) || !main._identityCode.IsInsideTree())
			{
				main.ShowIdentity(AccountAddress(main._prefs.ServerAddress), main.ShowMultiplayer, "recover");
			}
			main.Notify(Loc.T("godot.main.notice.enter_recovery_code"));
		}

		internal void OnViewportResized()
		{
			// The background is scaled per axis to fill the viewport; for example, a 1920x1080
			// viewport over a 960x540 texture gives a scale of (2, 2).
			background.Scale = main.GetViewportRect().Size / background.Texture.GetSize();
			main.RefreshResponsiveLayout();
			main.DrawContinuously(1500uL);
		}
	}

	private sealed class JoinLocatorScope
	{
		public string locator;

		public ReadyScope ready;

		internal void Retry()
		{
			ready.JoinFromLocator(locator);
		}

		internal async Task JoinAsync()
		{
			ready.main.ShowMultiplayer();
			if (ready.main._roomCode != null)
			{
				ready.main._roomCode.Text = locator;
			}
			await ready.main.JoinLocator(locator, ready.main._prefs.ServerAddress, ready.main._prefs.PlayerName);
		}
	}

	private sealed class PushTokenScope
	{
		public string token;

		public ReadyScope ready;

		internal async Task RegisterAsync()
		{
			// Registration is skipped when the player is not age eligible or has no token. A
			// missing deliveryEnabled field counts as false.
			if (!ready.main.AgeEligible || ready.main._token.Length == 0)
			{
				return;
			}
			// "apns" is used on iOS and "fcm" on every other OS.
			string platform = ((OS.GetName() != "iOS") ? "fcm" : "apns");
			JsonObject response = await ready.main._network.Request(ready.main._prefs.ServerAddress, "/v1/me/devices", HttpClient.Method.Post, new JsonObject
			{
				["platform"] = platform,
				["deviceId"] = OS.GetUniqueId(),
				["token"] = token
			}, ready.main._token);
			ready.main.Notify(Loc.T((response["deliveryEnabled"]?.GetValue<bool>() ?? false) ? "godot.main.notice.notifications_enabled" : "godot.main.notice.device_registered"));
		}
	}

	private sealed class AtlasScope
	{
		public Main main;

		public VBoxContainer list;

		public MapInfo[] maps;

		internal void Filter(string query)
		{
			AtlasQueryScope scope = new AtlasQueryScope();
			scope.atlas = this;
			scope.query = query;
			Clear(list);
			using IEnumerator<MapInfo> enumerator = System.Linq.Enumerable.Where(maps, scope.matches ?? (scope.matches = scope.Matches)).GetEnumerator();
			while (enumerator.MoveNext())
			{
				AtlasMapScope entry = new AtlasMapScope();
				entry.search = scope;
				entry.map = enumerator.Current;
				(Button(list, (entry.map.Id == "greenreach") ? Loc.T("godot.main.atlas.map.greenreach") : entry.map.Name, entry.Preview, disabled: false)).TooltipText = entry.map.Description ?? "";
			}
		}
	}

	private sealed class LessonScope
	{
		public TutorialLesson lesson;

		public AtlasScope atlas;

		internal void StartLesson()
		{
			// The lesson id serves as both the map and the seed, so a lesson plays out the same
			// way each time.
			atlas.main.Start(new GameOptions
			{
				Map = lesson.Id,
				Seed = lesson.Id
			}, false);
		}
	}

	private sealed class AtlasQueryScope
	{
		public string query;

		public AtlasScope atlas;

		public Func<MapInfo, bool> matches;

		internal bool Matches(MapInfo m)
		{
			return m.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class AtlasMapScope
	{
		public MapInfo map;

		public AtlasQueryScope search;

		internal void Preview()
		{
			// The map id also serves as the seed, and the player count comes from the map.
			search.atlas.main.PreviewMap(new GameOptions
			{
				Map = map.Id,
				Seed = map.Id,
				PlayerCount = map.PlayerCount
			}, map.Name, map.Description ?? "");
		}
	}

	private sealed class ProvinceScope
	{
		public Main main;

		public HashSet<string> visibleTargets;

		internal bool IsSelected(ProvinceSummary p)
		{
			return p.Id == main._province;
		}

		internal bool IsVisibleTarget(KeyValuePair<string, string> p)
		{
			return visibleTargets.Contains(p.Key);
		}
	}

	private sealed class OwnProvincesScope
	{
		public HashSet<string> own;

		internal bool IsForeign(string id)
		{
			// Any id not in own counts as foreign.
			return !own.Contains(id);
		}
	}

	private sealed partial class MultiplayerScope
	{
		public Main main;

		public LineEdit code;

		public LineEdit address;

		public LineEdit name;

		public VBoxContainer matches;

		public StoredIdentity saved;

		public string intent;

		public Func<Task> refreshMatches;

		public Func<Task> joinWithCode;

		public Func<Task> openNotifications;

		public Func<Task> rejoin;

		public Func<Task> joinRoom;

		public Func<Task> findMatch;

		public Func<Task> privateRoom;

		public Action showIdentityAction;

		internal void RefreshMatches()
		{
			// Each command caches its async delegate on first use and hands it to main.Async,
			// which runs the work.
			main.Async(refreshMatches ?? (refreshMatches = RefreshMatchesAsync));
		}

		internal void OnCodeSubmitted(string text)
		{
			main.Async(joinWithCode ?? (joinWithCode = JoinWithCodeAsync));
		}

		internal async Task JoinWithCodeAsync()
		{
			await main.JoinLocator(code.Text, address.Text, name.Text);
		}

		internal void OpenNotifications()
		{
			main.Async(openNotifications ?? (openNotifications = OpenNotificationsAsync));
		}

		internal void Rejoin()
		{
			main.Async(rejoin ?? (rejoin = RejoinAsync));
		}

		internal void JoinRoom()
		{
			main.Async(joinRoom ?? (joinRoom = JoinRoomAsync));
		}

		internal void FindMatch()
		{
			main.Async(findMatch ?? (findMatch = FindMatchAsync));
		}

		internal Task FindMatchAsync()
		{
			return EnterRoomAsync(matchmaking: true);
		}

		internal void EnterPrivateRoom()
		{
			main.Async(privateRoom ?? (privateRoom = EnterPrivateRoomAsync));
		}

		internal Task EnterPrivateRoomAsync()
		{
			return EnterRoomAsync(matchmaking: false);
		}

		internal void OpenIdentity()
		{
			// The address and name fields are stored before Guard opens the identity screen, so
			// the screen uses the values just typed.
			main._prefs.ServerAddress = address.Text;
			main.SetPlayerName(name.Text);
			main.Guard(ShowIdentity);
		}

		internal void ShowIdentity()
		{
			// The account address comes from the field text; the screen returns to the multiplayer
			// view and receives intent.
			main.ShowIdentity(AccountAddress(address.Text), main.ShowMultiplayer, intent);
		}
	}
}
