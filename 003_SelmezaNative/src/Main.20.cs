using Selmeza.Contracts;
using Selmeza.Core;
using Godot;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    internal enum SecretKind { Email, Code }

    private enum HudForm { Desktop, Portrait, Landscape }

    private struct ay
    {
        public Vector2 s;
        public Main aaw;
        public HudForm form;
    }

    private struct ar
    {
        public VBoxContainer rows;
    }

    private sealed partial class du
    {
        internal void aod()
        {
            // The deletion callback is created once and cached, so repeated presses reuse the same
            // delegate.
            aob.amw(verify, Loc.T("godot.main.identity.deleting", (object?[])[]), aoc ??= aoe);
        }

        internal Task aoe()
        {
            return aob.anf(new JsonObject
            {
                ["email"] = aob.email,
                ["code"] = code.Text
            });
        }

        internal void aof()
        {
            aob.anj(code.Text, verify);
        }

        internal void aog(string text)
        {
            // Normalises typed or pasted input to digits only; the caret is moved to the end
            // because replacing Text would otherwise leave it at a stale column.
            string digits = Digits(text);
            if (digits != code.Text)
            {
                code.Text = digits;
                code.CaretColumn = digits.Length;
            }

            // Verification needs exactly six digits; auto-submit fires once the sixth digit
            // arrives unless a deletion is already in flight.
            verify.Disabled = digits.Length < 6;
            if (digits.Length == 6 && !deleting)
            {
                aob.anj(digits, verify);
            }
        }

        internal void aoh()
        {
            aog(DisplayServer.ClipboardGet());
        }

        internal void aoi()
        {
            aob.ang(aob.email, resend);
        }

        internal void aoj()
        {
            if (!GodotObject.IsInstanceValid(resend) || !resend.IsInsideTree())
            {
                return;
            }

            // Remaining milliseconds until resend is allowed; it is negative once the deadline has
            // passed.
            long remaining = (long)(aob.resendAt - Time.GetTicksMsec());
            resend.Disabled = remaining > 0;
            // Rounds seconds up, so 1 to 1000 ms shows 1 and 1001 ms shows 2; the button never
            // reads 0 while still disabled.
            resend.Text = remaining > 0
                ? Loc.T("godot.main.identity.resend_in", (object?[])[(remaining + 999) / 1000])
                : Loc.T("godot.main.identity.resend", (object?[])[]);
            // Re-arms a one-second timer only while counting down; the validity check above stops
            // the chain once the button leaves the tree.
            if (remaining > 0)
            {
                aob.amm.GetTree().CreateTimer(1).Timeout += aoj;
            }
        }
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

    private async Task ShowNotifications(string server)
    {
        bz scope = new() { afa = this, server = server };
        JsonObject result = await _network.Request(scope.server, "/v1/me/notifications", Godot.HttpClient.Method.Get, null, _token);
        Heading(Loc.T("godot.main.multiplayer.notifications", (object?[])[]), Loc.T("godot.main.notifications.description", (object?[])[]));
        // A missing or non-array "items" field is treated as an empty list.
        JsonArray items = result["items"] as JsonArray ?? [];
        if (items.Count == 0)
        {
            Label(_panel, Loc.T("godot.main.notifications.empty", (object?[])[]), 13);
        }

        foreach (JsonNode? itemNode in items)
        {
            ca item = new() { afb = scope, id = itemNode?["id"]?.GetValue<string>(), room = itemNode?["roomId"]?.GetValue<string>() };
            // Entries lacking an id or room id are skipped because the button needs both to open
            // the room.
            if (item.id is not null && item.room is not null)
            {
                Button(_panel, Loc.T("godot.main.notifications.entry", [itemNode?["read"]?.GetValue<bool>() == true ? Loc.T("godot.main.notifications.read", (object?[])[]) : Loc.T("godot.main.notifications.new", (object?[])[]), itemNode?["revision"]?.ToString()]), item.afd);
            }
        }

        Button(_panel, Loc.T("godot.main.back", (object?[])[]), ShowMultiplayer);
    }
}
