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

    private struct ar
    {
        public VBoxContainer rows;
    }

    private sealed class dv
    {
        public string code;
        public dn aok;

        internal async Task aol()
        {
            // For linking, the current account is authenticated first so the link request can
            // carry its token.
            bool linking = aok.intent == "link";
            if (linking)
            {
                await aok.amm.Authenticate(aok.amm._prefs.ServerAddress, aok.amm._prefs.PlayerName);
            }

            JsonObject session = await aok.amm._network.Request(aok.server, "/v1/auth/email/verify", Godot.HttpClient.Method.Post,
                new JsonObject { ["email"] = aok.email, ["code"] = code }, null);
            // A verify response without an access token is treated as a failure rather than
            // continuing without an identity.
            string verifiedToken = session["accessToken"]?.GetValue<string>()
                ?? throw new IOException(Loc.T("godot.main.error.no_verified_identity", (object?[])[]));
            if (linking)
            {
                try
                {
                    await aok.amm._network.Request(aok.server, "/v1/auth/link", Godot.HttpClient.Method.Post,
                        new JsonObject { ["verifiedAccessToken"] = verifiedToken }, aok.amm._token);
                }
                catch (ServerConnection.RequestFailure failure) when (failure.Code == "account_has_matches")
                {
                    aok.taken = session;
                    aok.amq("taken", "");
                    return;
                }

                // After a successful link, the session is refreshed so the returned tokens reflect
                // the linked account.
                session = await aok.amm._network.Request(aok.server, "/v1/auth/refresh", Godot.HttpClient.Method.Post,
                    new JsonObject { ["refreshToken"] = session["refreshToken"]?.GetValue<string>() }, null);
            }

            aok.ann(session, linking);
        }
    }

    private sealed class dx
    {
        public HFlowContainer preview;
        public Main aoo;
        public string[] styles;

        internal void aop()
        {
            Clear(preview);
            foreach ((string action, string text) in new[] { ("pad_select", "Select"), ("pad_cancel", "Back"), ("pad_build", "Build"), ("pad_undo", "Undo") })
            {
                HBoxContainer row = new();
                preview.AddChild(row);
                row.AddChild(new TextureRect
                {
                    Texture = aoo._controllerIcons.ParsePath(action, ControllerIcons.EInputType.CONTROLLER, aoo._controllerDevice, aoo.ControllerStyle),
                    CustomMinimumSize = new Vector2(28, 28),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
                });
                Label label = Label(row, text, 11);
                label.VerticalAlignment = VerticalAlignment.Center;
                label.AutowrapMode = TextServer.AutowrapMode.Off;
            }
        }

        internal void aoq(long index)
        {
            aoo._prefs.ControllerPrompts = styles[(int)index];
            aoo._storage.SavePreferences(aoo._prefs);
            // Clearing the cached prompt key forces prompts to be rebuilt in the newly chosen
            // style.
            aoo._controllerPromptKey = "";
            aop();
        }
    }
}
