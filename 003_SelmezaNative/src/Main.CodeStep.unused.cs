// Left out of the build (see README.md, "Files left out of the build"): parts of Main.CodeStep.cs that
// nothing calls and that belong to another version; kept here as they were.
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    private enum HudForm { Desktop, Portrait, Landscape }

    private struct RowsScope
    {
        public VBoxContainer rows;
    }

    /// <summary>
    /// Holds the emailed code to check and the identity screen state it reports back to.
    /// </summary>
    private sealed class VerifyScope
    {
        public string code;
        public IdentityScope identity;

        internal async Task VerifyAsync()
        {
            // The "link" intent attaches the verified email to the current sign-in; any other
            // intent only verifies and finishes.
            bool linking = identity.intent == "link";
            if (linking)
            {
                // When linking, signs in to the preferred server first; the link request below
                // sends owner._token as its bearer.
                await identity.owner.Authenticate(identity.owner._prefs.ServerAddress, identity.owner._prefs.PlayerName);
            }

            // The verify request goes to the identity's server with no bearer token; its answer is
            // the email account's session.
            JsonObject session = await identity.owner._network.Request(identity.server, "/v1/auth/email/verify", Godot.HttpClient.Method.Post,
                new JsonObject { ["email"] = identity.email, ["code"] = code }, null);
            // A reply without accessToken ends verification with a localised IOException before
            // any link is tried.
            string verifiedToken = session["accessToken"]?.GetValue<string>()
                ?? throw new IOException(Loc.T("godot.main.error.no_verified_identity"));
            if (linking)
            {
                try
                {
                    // Sends the verified token under the current sign-in's token so the server can
                    // join the two.
                    await identity.owner._network.Request(identity.server, "/v1/auth/link", Godot.HttpClient.Method.Post,
                        new JsonObject { ["verifiedAccessToken"] = verifiedToken }, identity.owner._token);
                }
                catch (ServerConnection.RequestFailure failure) when (failure.Code == "account_has_matches")
                {
                    // An account_has_matches refusal keeps the verified session in identity.taken,
                    // shows the "taken" step and returns without finishing.
                    identity.taken = session;
                    identity.ShowStep("taken", "");
                    return;
                }

                // After a successful link, the verified session's refresh token is exchanged, and
                // the refreshed session replaces the verified one.
                session = await identity.owner._network.Request(identity.server, "/v1/auth/refresh", Godot.HttpClient.Method.Post,
                    new JsonObject { ["refreshToken"] = session["refreshToken"]?.GetValue<string>() }, null);
            }

            // Both paths end here; the linking flag tells FinishIdentity which path produced the
            // session.
            identity.FinishIdentity(session, linking);
        }
    }

    private sealed class ControllerPromptsScope
    {
        public HFlowContainer preview;
        public Main main;
        public string[] styles;

        internal void ShowPreview()
        {
            // The preview is emptied and rebuilt on each call, so a style change redraws all four
            // rows.
            Clear(preview);
            // Each pair is an input action and the label shown beside its controller icon.
            foreach ((string action, string text) in new[] { ("pad_select", "Select"), ("pad_cancel", "Back"), ("pad_build", "Build"), ("pad_undo", "Undo") })
            {
                HBoxContainer row = new();
                preview.AddChild(row);
                // The icon comes from ControllerIcons for the current device and the chosen prompt
                // style, fitted into 28 by 28 with its aspect kept.
                row.AddChild(new TextureRect
                {
                    Texture = main._controllerIcons.ParsePath(action, ControllerIcons.EInputType.CONTROLLER, main._controllerDevice, main.ControllerStyle),
                    CustomMinimumSize = new Vector2(28, 28),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
                });
                Label label = Label(row, text, 11);
                label.VerticalAlignment = VerticalAlignment.Center;
                label.AutowrapMode = TextServer.AutowrapMode.Off;
            }
        }

        internal void SelectStyle(long index)
        {
            // The picker's index is cast to int and read from styles, so it must stay within that
            // array.
            main._prefs.ControllerPrompts = styles[(int)index];
            // The choice is written to preferences at once, before the preview is redrawn.
            main._storage.SavePreferences(main._prefs);
            main._controllerPromptKey = "";
            ShowPreview();
        }
    }
}
