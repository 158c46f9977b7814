// Left out of the build (see README.md, "Files left out of the build"): parts of Main.cs that
// belong to another version; kept here as they were. ShowIdentity is now the IdentityScope
// version's entry (Main.Dialogs.cs).
using System;
using System.Linq;
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class Main : Node2D
{
	/// <summary>
	/// Builds the identity page through the local function choose, which redraws the whole panel
	/// for one view and note; deleteMaps lives outside it, so the delete checkbox keeps its state
	/// across redraws.
	/// </summary>
	void ShowIdentity(string address, Action back, string intent = "")
	{
		// Every intent except delete asks for the age first; once it is given, this call is
		// repeated with the same arguments.
		if (intent != "delete" && !RequireAge(() => ShowIdentity(address, back, intent))) return;
		var server = ServerConnection.NormalizeAddress(address);
		string email = "", error = null;
		ulong resendAt = 0;
		bool deleteMaps = false;
		string taken = null;
		void choose(string view, string note = "")
		{
			// The email view always gets the link title; otherwise a non-empty note, such as an
			// error, replaces the default title.
			Page(view == "email" ? Loc.T("godot.main.identity.link_email") : note.Length > 0 ? note : Loc.T("godot.main.identity.title"));
			if (!string.IsNullOrEmpty(note) && view != "email")
			{
				var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
				_panel.AddChild(row);
				Label(row, note, 13);
			}
			var identity = SavedIdentity(server);
			// The delete view shows the saved identity, the delete-maps choice and a confirmation,
			// then returns before the other buttons are added.
			if (view == "delete")
			{
				Label(_panel, Loc.T("godot.main.identity.delete"), 16).Modulate = new Color("ff6d6d");
				IdentityTitle(_panel, identity, 15).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				var maps = new CheckBox { Text = Loc.T("godot.main.identity.delete_maps") };
				_panel.AddChild(maps);
				maps.ButtonPressed = deleteMaps;
				maps.Toggled += value => deleteMaps = value;
				var confirm = Button(_panel, Loc.T("godot.main.identity.delete_confirm"), () => Guard(async () =>
				{
					try
					{
						// The deleteMaps value at press time is sent with the delete request.
						await _network.DeleteIdentity(server, deleteMaps);
						if (identity is not null) _controllerTextTarget = null;
						if (_identity == identity) _identity = null;
						// On success the last player id is cleared, and FinishIdentityAction
						// reports "none" when nothing was saved here, otherwise "deleted".
						_prefs.LastPlayerId = "";
						FinishIdentityAction(server, back, identity is null ? Loc.T("godot.main.identity.none") : Loc.T("godot.main.identity.deleted"));
					}
					catch (Exception exception) { choose("delete", exception.Message); }
				}), false);
				confirm.AddThemeColorOverride("font_color", new Color("ff6d6d"));
				// Without a saved identity, back reopens this screen with no intent; with one, it
				// opens the manage screen.
				Button(_panel, identity is null ? Loc.T("process.back") : Loc.T("godot.main.identity_deletion.cancel"), () =>
				{
					if (identity is null) ShowIdentity(server, back);
					else OpenManageIdentity(server, back);
				});
				return;
			}
			var action = IdentityAction(identity);
			IdentityTitle(_panel, identity, 16);
			var details = new RichTextLabel();
			InitRich(details);
			details.FitContent = true;
			details.Text = IdentityHint(identity).Replace("&&", "@");
			details.AddThemeColorOverride("default_color", Ui.Muted);
			_panel.AddChild(details);
			details.CallDeferred(CanvasItem.MethodName.QueueRedraw);
			// Save and sign-in are offered only outside the email view and only when
			// IdentityAction gives no intent.
			if (view != "email" && action.Intent == "")
			{
				Button(_panel, Loc.T("godot.main.identity.save"), () => choose("email"));
				Button(_panel, Loc.T("godot.main.identity.sign_in"), () => ShowRecover(server, back, SavedIdentity(server)));
			}
			if (action.Text != "")
			{
				// With a saved identity, no intent and a non-email view, link is 2 and the flag
				// passed is false; any other case passes true.
				int link = identity is not null && intent == "" && view != "email" ? 2 : 1;
				Button(_panel, action.Text, () => choose("email"), link == 1);
			}
			if (!string.IsNullOrEmpty(note) && view != "email")
			{
				var preview = SelectPlayer(_identityCode.Text);
				if (preview?.Color is string color && LobbyPlayerChip(preview.Color) is { } chip)
				{
					var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.End };
					_panel.AddChild(row);
					row.AddChild(chip);
				}
			}
			// Deleting is offered only for a saved identity that Verified rejects.
			if (identity is not null && !Verified(identity))
				Button(_panel, Loc.T("godot.main.identity.delete"), () => choose("delete"), true);
			// Cancel appears only with no intent or the delete intent, and not while the saved
			// identity has LinkPending set.
			if ((intent == "" || intent == "delete") && identity is not {LinkPending:true}) Button(_panel, Loc.T("process.cancel"), back);
			var features = new HFlowContainer { Alignment = FlowContainer.AlignmentMode.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			_panel.AddChild(features);
			// Adds one server-icon row for each destination _network.Destinations returns.
			foreach (var item in _network.Destinations())
			{
				var box = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
				Icon(box, "Server", 24, Ui.Ink);
				Label(box, item);
				features.AddChild(box);
			}
			FinishPage();
		}
		// An intent opens straight at the email view; no intent opens the choice view.
		choose(intent.Length > 0 ? "email" : "choose", "");
	}
}
